// Replacement for the comm server behind m_sCommURL, which can't be had here. It answers the
// EnrollFingerprint request of MUGPDACommXML.clsMUGPDACommXML over HTTP: a request whose DBUserName
// or DBPassword differs from the ones it was started with is refused, like a database refusing a
// login; otherwise the print is stored under its folder, in a subfolder per DSN, as a file named
// from the IDs, the finger and the extension, with the request's fields (all but the image and the password) beside
// it as a .xml record.
// Start: mono CommServer.exe http://127.0.0.1:8085/ FOLDER USER PASSWORD
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace MUGPDACommServer
{
	public class clsCommServer
	{
		private HttpListener m_oListener = new HttpListener();
		private string m_sFolder;
		private string m_sDBUserName;
		private string m_sDBPassword;

		public static void Main(string[] args)
		{
			new clsCommServer().Start(args[0], args[1], args[2], args[3]);
			Console.WriteLine("Comm server listening on " + args[0] + ", storing prints under " + Path.GetFullPath(args[1]));
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start(string sPrefix, string sFolder, string sDBUserName, string sDBPassword)
		{
			m_sFolder = sFolder;
			m_sDBUserName = sDBUserName;
			m_sDBPassword = sDBPassword;
			m_oListener.Prefixes.Add(sPrefix);
			m_oListener.Start();
			new Thread(Listen) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			m_oListener.Close();
		}

		private void Listen()
		{
			HttpListenerContext oContext;
			string sError;
			byte[] cAnswer;

			while (true)
			{
				try { oContext = m_oListener.GetContext(); }
				catch (Exception) { return; }
				try
				{
					using (StreamReader oReader = new StreamReader(oContext.Request.InputStream, Encoding.UTF8))
					{
						sError = Enroll(XElement.Parse(oReader.ReadToEnd()));
					}
				}
				catch (Exception ex)
				{
					sError = "Comm server: " + ex.Message;
				}
				cAnswer = Encoding.UTF8.GetBytes(new XElement("Response", new XElement("Result", sError == "" ? 0 : 1), new XElement("Error", sError)).ToString());
				oContext.Response.ContentType = "text/xml; charset=utf-8";
				oContext.Response.OutputStream.Write(cAnswer, 0, cAnswer.Length);
				oContext.Response.Close();
			}
		}

		/// <summary>
		/// Stores one print; returns "" or why it was refused.
		/// </summary>
		private string Enroll(XElement oRequest)
		{
			string sName;
			string sFolder;

			if ((string)oRequest.Attribute("Function") != "EnrollFingerprint") { return "Unknown function: " + (string)oRequest.Attribute("Function"); }
			if ((string)oRequest.Element("DBUserName") != m_sDBUserName || (string)oRequest.Element("DBPassword") != m_sDBPassword)
			{
				return "Login failed for user '" + (string)oRequest.Element("DBUserName") + "'.";
			}
			sName = string.Join("_", new string[] { "Site", "SI_ID", "Top_D_ID", "Parent_D_ID", "D_ID", "Top_R_ID", "Parent_R_ID", "R_ID", "F_ID", "FI_ID", "Finger" }.Select(sField => (string)oRequest.Element(sField)));
			sFolder = Path.Combine(m_sFolder, (string)oRequest.Element("DSN"));
			Directory.CreateDirectory(sFolder);
			File.WriteAllBytes(Path.Combine(sFolder, sName + "." + (string)oRequest.Element("Extension")), Convert.FromBase64String((string)oRequest.Element("Image")));
			oRequest.Element("Image").Remove();
			oRequest.Element("DBPassword").Remove();
			oRequest.Save(Path.Combine(sFolder, sName + ".xml"));
			return "";
		}
	}
}
