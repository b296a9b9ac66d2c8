using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MUGPDAFingerImportUIMi3c;
using MUGPDAIFImportUI;
using Xunit;

namespace MUGPDAFingerImportTests
{
	/// <summary>
	/// Each test opens the dialog through Display(), as a caller does, and drives it from a WinForms
	/// timer: a step waits until its condition holds, then acts. The scanner stand-in reads the finger
	/// from the bitmap named by MI3C_FINGER.
	/// </summary>
	public class clsFingerImportTests : IDisposable
	{
		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnOpenCameraFP();

		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnCloseCameraFP();

		private static readonly string m_sFolder = Path.GetDirectoryName(typeof(frmFingerImport).Assembly.Location);
		private static readonly string m_sRidgedFinger = Path.Combine(m_sFolder, "finger.bmp");
		private static readonly string m_sBlankFinger = Path.Combine(m_sFolder, "blank.bmp");
		private static readonly string m_sConfigFile = Path.Combine(m_sFolder, "FPConfig.cfg");

		public clsFingerImportTests()
		{
			using (Bitmap oBlank = new Bitmap(250, 250))
			{
				using (Graphics oGraphics = Graphics.FromImage(oBlank)) { oGraphics.Clear(Color.White); }
				oBlank.Save(m_sBlankFinger, ImageFormat.Bmp);
			}
			File.Delete(m_sConfigFile);
			Environment.SetEnvironmentVariable("MI3C_FINGER", m_sRidgedFinger);
		}

		public void Dispose()
		{
			File.Delete(m_sConfigFile);
		}

		private static (Func<bool> Ready, Action Act) Step(Func<bool> oReady, Action oAct)
		{
			return (oReady, oAct);
		}

		private static void Show(frmFingerImport oForm, params (Func<bool> Ready, Action Act)[] aSteps)
		{
			int iStep = 0;
			DateTime dtLimit = DateTime.Now.AddSeconds(60);
			Timer oTimer = new Timer();
			oTimer.Interval = 50;
			oTimer.Tick += (s, e) =>
			{
				// The step counter moves on before the action, which may open a modal box whose
				// message loop runs the next steps.
				if (iStep < aSteps.Length && aSteps[iStep].Ready()) { aSteps[iStep++].Act(); }
				else if (DateTime.Now > dtLimit)
				{
					oTimer.Stop();
					foreach (Form oOpen in Application.OpenForms.Cast<Form>().Reverse().ToList()) { oOpen.Close(); }
				}
			};
			oTimer.Start();
			oForm.Display();
			oTimer.Stop();
			oTimer.Dispose();
			Assert.Equal(aSteps.Length, iStep);
		}

		private static Form OpenBox(string sTitle)
		{
			return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == sTitle && !(f is frmFingerImport));
		}

		private static bool Captured(frmFingerImport oForm)
		{
			return oForm.btnOK.Enabled && oForm.btnAction.Text == "Re-capture";
		}

		private static string Status(frmFingerImport oForm)
		{
			return oForm.Controls["lblStatus"].Visible ? oForm.Controls["lblStatus"].Text : "";
		}

		private static void ClickFingerLabel(frmFingerImport oForm)
		{
			typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oForm.Controls["txtFinger"], new object[] { EventArgs.Empty });
		}

		/// <summary>
		/// Reads the format of clsMUGPDAHuffman: length, 256 code lengths, canonical codes.
		/// </summary>
		private static byte[] HuffmanDecode(byte[] cData)
		{
			Dictionary<(int, ulong), byte> cSymbols = new Dictionary<(int, ulong), byte>();
			byte[] cOutput = new byte[BitConverter.ToInt64(cData, 0)];
			ulong lCode = 0;
			int iLength = 0;

			for (int iCodeLength = 1; iCodeLength < 64; iCodeLength++, lCode <<= 1)
			{
				for (int i = 0; i < 256; i++)
				{
					if (cData[8 + i] == iCodeLength) { cSymbols[(iCodeLength, lCode++)] = (byte)i; }
				}
			}
			lCode = 0;
			for (long iBit = 0, iOut = 0; iOut < cOutput.Length; iBit++)
			{
				lCode = (lCode << 1) | (ulong)(cData[264 + iBit / 8] >> (int)(7 - iBit % 8) & 1);
				if (cSymbols.TryGetValue((++iLength, lCode), out byte b)) { cOutput[iOut++] = b; lCode = 0; iLength = 0; }
			}
			return cOutput;
		}

		[Fact]
		public void CaptureReturnsThePrintAndReleasesTheScanner()
		{
			using (frmFingerImport oForm = new frmFingerImport())
			{
				oForm.m_bReturnImageByteArrayToCaller = true;
				Show(oForm,
					Step(() => Captured(oForm), () => Assert.True(oForm.Controls["lblCaptured"].Visible)),
					Step(() => true, () => oForm.btnOK.PerformClick()));
				Assert.True(oForm.m_bOK);
				Assert.Equal("RI", oForm.m_sFinger);
				Assert.Equal(File.ReadAllBytes(m_sRidgedFinger), oForm.m_oImageByteArray);
				Assert.NotEqual(0, fnOpenCameraFP());
			}
		}

		[Fact]
		public void CancelStopsThePreviewThenCloses()
		{
			Environment.SetEnvironmentVariable("MI3C_FINGER", null);
			using (frmFingerImport oForm = new frmFingerImport())
			{
				oForm.m_bReturnImageByteArrayToCaller = true;
				Show(oForm,
					Step(() => Status(oForm) == "Place finger on scanner" && oForm.btnCancel.Enabled, () => oForm.btnCancel.PerformClick()),
					Step(() => Status(oForm) == "Cancelled", () => Assert.Equal("Capture", oForm.btnAction.Text)),
					Step(() => true, () => oForm.btnCancel.PerformClick()));
				Assert.False(oForm.m_bOK);
				Assert.Null(oForm.m_oImageByteArray);
			}
		}

		[Fact]
		public void ScannerFaultEndsLiveModeAndGivesTheButtonsBack()
		{
			File.WriteAllText(Path.Combine(m_sFolder, "fault.txt"), "not a bitmap");
			Environment.SetEnvironmentVariable("MI3C_FINGER", Path.Combine(m_sFolder, "fault.txt"));
			using (frmFingerImport oForm = new frmFingerImport())
			{
				Show(oForm,
					Step(() => OpenBox("") != null, () => OpenBox("").Close()),
					Step(() => oForm.btnAction.Enabled && oForm.btnAction.Text == "Capture" && !oForm.btnOK.Enabled, () => oForm.btnCancel.PerformClick()));
				Assert.StartsWith("Error (fnCaptureFP)", oForm.m_sLastError);
			}
		}

		[Fact]
		public void KeepAliveLeavesTheScannerInitialisedUntilDisposed()
		{
			frmFingerImport oForm = new frmFingerImport();
			oForm.m_bKeepAlive = true;
			oForm.m_bReturnImageByteArrayToCaller = true;
			Show(oForm, Step(() => Captured(oForm), () => oForm.btnOK.PerformClick()));
			Assert.True(oForm.m_bOK);
			Assert.Equal(0, fnOpenCameraFP());
			Assert.Equal(0, fnCloseCameraFP());
			oForm.Dispose();
			Assert.NotEqual(0, fnOpenCameraFP());
		}
	}
}
