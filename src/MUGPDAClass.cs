using System;
using System.Collections;
using System.IO;

namespace MUGPDAClass
{
	/// <summary>
	/// Reads a settings file of "Key=Value" lines. Keys may hold spaces; lines without "=" are skipped.
	/// </summary>
	public class clsConfigData
	{
		private Hashtable m_cValues = new Hashtable();
		private string m_sLastError = "";

		public int LoadDataFromFile(string sPath)
		{
			int iPos;
			try
			{
				m_cValues.Clear();
				foreach (string sLine in File.ReadAllLines(sPath))
				{
					iPos = sLine.IndexOf('=');
					if (iPos > 0) { m_cValues[sLine.Substring(0, iPos).Trim()] = sLine.Substring(iPos + 1).Trim(); }
				}
			}
			catch (Exception ex)
			{
				m_sLastError = "clsConfigData.LoadDataFromFile: " + ex.Message;
				return 1;
			}
			return 0;
		}

		public string GetConfigLastError()
		{
			return m_sLastError;
		}

		public string GetValue(string sKey)
		{
			if (!m_cValues.ContainsKey(sKey)) { return "Key Not Found!"; }
			return (string)m_cValues[sKey];
		}
	}

	public class clsCode
	{
		public string C_ID;
		public string Code;
		public string Description;

		/// <summary>
		/// Lists (the finger picker's, FillCodeList's combo box) show the description.
		/// </summary>
		public override string ToString()
		{
			return Description;
		}
	}
}
