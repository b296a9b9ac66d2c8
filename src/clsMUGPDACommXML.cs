/*
 * Sends one fingerprint enrolment to the comm server as XML over HTTP. It returns 0 on success and
 * 1 on failure, keeping the reason for LastError. The database properties must be set before
 * EnrollFingerprint is called, because every request copies them into its own elements.
 */
using System;
using System.Net;
using System.Xml.Linq;

namespace MUGPDACommXML
{
	/// <summary>
	/// Client of the comm server: one XML request is POSTed to CommURL and the server's XML answer
	/// is read back. The request is &lt;Request Function="…"&gt; with one element for each database
	/// setting and argument; the answer is &lt;Response&gt;&lt;Result&gt;0 or 1&lt;/Result&gt;&lt;Error&gt;…&lt;/Error&gt;&lt;/Response&gt;.
	/// </summary>
	public class clsMUGPDACommXML
	{
		public string CommURL { get; set; }
		public string SQLServer { get; set; }
		public string DSN { get; set; }
		public string DBUserName { get; set; }
		public string DBPassword { get; set; }
		private string m_sLastError = "";

		public string LastError()
		{
			return m_sLastError;
		}

		public int EnrollFingerprint(string sSite, string sSI_ID, string sUserName, string sTop_D_ID, string sParent_D_ID, string sD_ID, string sTop_R_ID, string sParent_R_ID, string sR_ID, string sF_ID, string sFI_ID, string sFinger, string sExtension, byte[] cImage)
		{
			// The request is built before the try. Each setting and argument becomes one element,
			// and the image travels as Base64 text.
			XElement oRequest = new XElement("Request", new XAttribute("Function", "EnrollFingerprint"),
				new XElement("SQLServer", SQLServer), new XElement("DSN", DSN), new XElement("DBUserName", DBUserName), new XElement("DBPassword", DBPassword),
				new XElement("Site", sSite), new XElement("SI_ID", sSI_ID), new XElement("UserName", sUserName),
				new XElement("Top_D_ID", sTop_D_ID), new XElement("Parent_D_ID", sParent_D_ID), new XElement("D_ID", sD_ID),
				new XElement("Top_R_ID", sTop_R_ID), new XElement("Parent_R_ID", sParent_R_ID), new XElement("R_ID", sR_ID),
				new XElement("F_ID", sF_ID), new XElement("FI_ID", sFI_ID), new XElement("Finger", sFinger), new XElement("Extension", sExtension),
				new XElement("Image", Convert.ToBase64String(cImage)));
			XElement oResponse;

			try
			{
				using (WebClient oClient = new WebClient())
				{
					oClient.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
					// UploadString POSTs the body and returns the reply text. A reply that is not
					// XML throws in Parse and is reported by the catch, just as a network error
					// would be.
					oResponse = XElement.Parse(oClient.UploadString(CommURL, oRequest.ToString(SaveOptions.DisableFormatting)));
				}
				// A missing Result element reads as null, which is not "0", so it counts as a
				// failure; a missing Error element then leaves LastError null.
				if ((string)oResponse.Element("Result") != "0")
				{
					m_sLastError = (string)oResponse.Element("Error");
					return 1;
				}
			}
			catch (Exception ex)
			{
				// The URL is part of the message, so a wrong address shows up in the error text.
				m_sLastError = "clsMUGPDACommXML.EnrollFingerprint (" + CommURL + "): " + ex.Message;
				return 1;
			}
			return 0;
		}
	}
}
