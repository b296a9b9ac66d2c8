using System;
using System.IO;
using System.Reflection;
using MUGPDAFingerImportUIMi3c;

namespace MUGPDAFingerImportExample
{
	/// <summary>
	/// The caller's part: sets the dialog's public fields from field=value arguments (a comma list for
	/// string[], a member name for the image type), shows it and prints what it hands back.
	/// save=FILE writes the returned image bytes to FILE.
	/// </summary>
	public class clsExample
	{
		[STAThread]
		public static int Main(string[] args)
		{
			string sSaveFile = "";

			using (frmFingerImport oForm = new frmFingerImport())
			{
				foreach (string sArg in args)
				{
					string sName = sArg.Substring(0, sArg.IndexOf('='));
					string sValue = sArg.Substring(sArg.IndexOf('=') + 1);
					if (sName == "save") { sSaveFile = sValue; continue; }
					FieldInfo oField = typeof(frmFingerImport).GetField(sName);
					if (oField == null) { Console.Error.WriteLine("Unknown field: " + sName); return 2; }
					if (oField.FieldType == typeof(string[])) { oField.SetValue(oForm, sValue.Split(',')); }
					else if (oField.FieldType.IsEnum) { oField.SetValue(oForm, Enum.Parse(oField.FieldType, sValue)); }
					else { oField.SetValue(oForm, Convert.ChangeType(sValue, oField.FieldType)); }
				}
				oForm.Display();
				Console.WriteLine("m_bOK=" + oForm.m_bOK);
				Console.WriteLine("m_sFinger=" + oForm.m_sFinger);
				Console.WriteLine("m_oImageByteArray=" + (oForm.m_oImageByteArray == null ? "(none)" : oForm.m_oImageByteArray.Length + " bytes"));
				Console.WriteLine("m_sLastError=" + oForm.m_sLastError);
				if (sSaveFile != "" && oForm.m_oImageByteArray != null) { File.WriteAllBytes(sSaveFile, oForm.m_oImageByteArray); }
			}
			return 0;
		}
	}
}
