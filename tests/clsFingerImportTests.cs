/*
 * Drives the finger import dialog through whole user sessions and checks what it hands back to the
 * caller: the print bytes, the finger code, m_bOK and the error text. The constructor writes a
 * white 250x250 bitmap and deletes the quality config file, and Dispose deletes that file again,
 * so a test has quality settings only if it writes them itself. Each test passes Show an ordered
 * list of Step pairs, and each step waits for a condition on the dialog's controls or on an open
 * box before it acts. The enrolment tests start a local comm server on a free port. HuffmanDecode
 * reads compressed output back so it can be compared with the input.
 */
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
		/// <summary>
		/// The tests call these directly after the dialog has closed. Their results are only
		/// compared with 0, and keep-alive and disposal make that comparison come out differently.
		/// </summary>
		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnOpenCameraFP();

		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnCloseCameraFP();

		/// <summary>
		/// The bitmaps and config file sit beside the dialog's assembly. finger.bmp is only ever
		/// read here, never written.
		/// </summary>
		private static readonly string m_sFolder = Path.GetDirectoryName(typeof(frmFingerImport).Assembly.Location);
		private static readonly string m_sRidgedFinger = Path.Combine(m_sFolder, "finger.bmp");
		private static readonly string m_sBlankFinger = Path.Combine(m_sFolder, "blank.bmp");
		private static readonly string m_sConfigFile = Path.Combine(m_sFolder, "FPConfig.cfg");

		public clsFingerImportTests()
		{
			// A plain white print with no ridges, which the quality tests use as the poor print.
			using (Bitmap oBlank = new Bitmap(250, 250))
			{
				using (Graphics oGraphics = Graphics.FromImage(oBlank)) { oGraphics.Clear(Color.White); }
				oBlank.Save(m_sBlankFinger, ImageFormat.Bmp);
			}
			// Deleted first, so a config file left behind by an earlier test cannot switch quality
			// checking on.
			File.Delete(m_sConfigFile);
			// Every test starts from the ridged print; tests that need another file, or none,
			// change the variable after construction.
			Environment.SetEnvironmentVariable("MI3C_FINGER", m_sRidgedFinger);
		}

		public void Dispose()
		{
			File.Delete(m_sConfigFile);
		}

		/// <summary>
		/// Only pairs the two lambdas, so that steps read as Step(ready, act) at the call site.
		/// </summary>
		private static (Func<bool> Ready, Action Act) Step(Func<bool> oReady, Action oAct)
		{
			return (oReady, oAct);
		}

		/// <summary>
		/// Display blocks until the dialog closes, so every step runs from timer ticks inside its
		/// message loop.
		/// </summary>
		private static void Show(frmFingerImport oForm, params (Func<bool> Ready, Action Act)[] aSteps)
		{
			int iStep = 0;
			Exception oError = null;
			// A single 30-second limit covers the whole test, not each step.
			DateTime dtLimit = DateTime.Now.AddSeconds(30);
			Timer oTimer = new Timer();
			oTimer.Interval = 50;
			// Keeps only the first exception and closes every open form, newest first, so nested
			// modal boxes end before the dialog and Display can return. The list is copied first
			// because closing a form removes it from OpenForms.
			Action<Exception> Fail = ex =>
			{
				oError = oError ?? ex;
				oTimer.Stop();
				foreach (Form oOpen in Application.OpenForms.Cast<Form>().Reverse().ToList()) { oOpen.Close(); }
			};
			oTimer.Tick += (s, e) =>
			{
				// Steps run strictly in order. iStep moves on in the tick, before the action runs,
				// so a later tick cannot start the same step twice.
				if (iStep < aSteps.Length && aSteps[iStep].Ready())
				{
					Action oAct = aSteps[iStep++].Act;
					// The action runs after the tick: Mono holds a timer's ticks back while its handler
					// runs, and the action may open a modal box whose message loop runs the next steps.
					oForm.BeginInvoke((MethodInvoker)(() => { try { oAct(); } catch (Exception ex) { Fail(ex); } }));
				}
				else if (DateTime.Now > dtLimit) { Fail(new TimeoutException("step " + iStep + " never became ready")); }
			};
			oTimer.Start();
			oForm.Display();
			oTimer.Stop();
			oTimer.Dispose();
			if (oError != null) { throw oError; }
			// A dialog that closed before its last step became ready fails here.
			Assert.Equal(aSteps.Length, iStep);
		}

		private static Form OpenBox(string sTitle)
		{
			// Finds a visible box by its title and never the dialog itself, because the message
			// boxes in these tests carry the dialog's own title.
			return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == sTitle && !(f is frmFingerImport));
		}

		private static bool Captured(frmFingerImport oForm)
		{
			// A print counts as taken once OK is enabled and the action button reads Re-capture.
			return oForm.btnOK.Enabled && oForm.btnAction.Text == "Re-capture";
		}

		private static string Status(frmFingerImport oForm)
		{
			// A hidden status label counts as empty, so leftover text cannot satisfy a step.
			return oForm.Controls["lblStatus"].Visible ? oForm.Controls["lblStatus"].Text : "";
		}

		/// <summary>
		/// Raises a control's own event (Click, KeyDown) as a user's click or key would.
		/// </summary>
		private static void Raise(Control oControl, string sMethod, EventArgs oArgs)
		{
			// OnClick and OnKeyDown are protected members of Control, so they are reached through
			// reflection.
			typeof(Control).GetMethod(sMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oControl, new object[] { oArgs });
		}

		private static string StartCommServer(string sFolder, out MUGPDACommServer.clsCommServer oServer)
		{
			// Port 0 lets the system choose a free port; its number is read and the port is
			// released for the server.
			TcpListener oFreePort = new TcpListener(IPAddress.Loopback, 0);
			oFreePort.Start();
			string sURL = "http://127.0.0.1:" + ((IPEndPoint)oFreePort.LocalEndpoint).Port + "/";
			oFreePort.Stop();
			// Clearing the folder stops files from an earlier run from passing or failing the
			// checks.
			if (Directory.Exists(sFolder)) { Directory.Delete(sFolder, true); }
			oServer = new MUGPDACommServer.clsCommServer();
			// The server accepts only this user name and password, which each test then copies to
			// the dialog or changes.
			oServer.Start(sURL, sFolder, "user", "password");
			return sURL;
		}

		/// <summary>
		/// Reads the format of clsMUGPDAHuffman: length, 256 code lengths, canonical codes.
		/// </summary>
		private static byte[] HuffmanDecode(byte[] cData)
		{
			// The key holds the length as well as the value, because one number stands for
			// different bit strings at different lengths: 1 is "1" at length 1 but "01" at length
			// 2.
			Dictionary<(int, ulong), byte> cSymbols = new Dictionary<(int, ulong), byte>();
			byte[] cOutput = new byte[BitConverter.ToInt64(cData, 0)];
			ulong lCode = 0;
			int iLength = 0;

			// Rebuilds the codes exactly as EncodeFile hands them out: by byte value within each
			// length, then shifted left one bit for the next length. Lengths 1, 2 and 2 give 0, 10
			// and 11.
			for (int iCodeLength = 1; iCodeLength < 64; iCodeLength++, lCode <<= 1)
			{
				for (int i = 0; i < 256; i++)
				{
					if (cData[8 + i] == iCodeLength) { cSymbols[(iCodeLength, lCode++)] = (byte)i; }
				}
			}
			lCode = 0;
			// Reads bits from offset 264 (8 length bytes plus 256 code lengths), most significant
			// bit first. It stops on the output count, so the zero padding is never decoded and an
			// empty output skips the loop.
			for (long iBit = 0, iOut = 0; iOut < cOutput.Length; iBit++)
			{
				lCode = (lCode << 1) | (ulong)(cData[264 + iBit / 8] >> (int)(7 - iBit % 8) & 1);
				// The current code grows one bit at a time until it matches; since no code is a
				// prefix of another, the first match is the right one.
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
					Step(() => Captured(oForm) && oForm.Controls["lblCaptured"].Visible, () => oForm.btnOK.PerformClick()));
				Assert.True(oForm.m_bOK);
				// RI is the finger the dialog starts with when the caller sets none.
				Assert.Equal("RI", oForm.m_sFinger);
				// With neither JPG nor compression chosen, the returned bytes equal the scanned
				// BMP file byte for byte.
				Assert.Equal(File.ReadAllBytes(m_sRidgedFinger), oForm.m_oImageByteArray);
				// Checked before Dispose: without m_bKeepAlive this call must return nonzero here,
				// whereas the kept-alive test gets 0 at the same point.
				Assert.NotEqual(0, fnOpenCameraFP());
			}
		}

		[Fact]
		public void CancelStopsThePreviewThenCloses()
		{
			// With no finger file the status stays at "Place finger on scanner". The first Cancel
			// only moves it to "Cancelled" and sets the action button back to Capture; the second
			// Cancel closes the dialog.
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
			// A text file gives the scan a file it cannot load as a bitmap.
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
		public void CameraThatFailsToOpenLeavesCaptureAndCancelWorking()
		{
			using (frmFingerImport oForm = new frmFingerImport())
			{
				Show(oForm,
					Step(() => Captured(oForm), () => { oForm.DeInitCamera(); oForm.btnAction.PerformClick(); }),
					Step(() => OpenBox(oForm.Text) != null, () => OpenBox(oForm.Text).Close()),
					Step(() => OpenBox(oForm.Text) == null && oForm.btnAction.Text == "Capture", () => oForm.btnCancel.PerformClick()));
				Assert.Equal("Error opening camera.", oForm.m_sLastError);
				Assert.False(oForm.m_bOK);
			}
		}

		[Fact]
		public void KeepAliveLeavesTheScannerInitialisedUntilDisposed()
		{
			frmFingerImport oForm = new frmFingerImport();
			oForm.m_bKeepAlive = true;
			oForm.m_bReturnImageByteArrayToCaller = true;
			// F5 on a captured print is OK.
			Show(oForm, Step(() => Captured(oForm), () => Raise(oForm.btnAction, "OnKeyDown", new KeyEventArgs(Keys.F5))));
			Assert.True(oForm.m_bOK);
			// While the kept-alive form is still undisposed, both calls return 0; after Dispose
			// the open call no longer does.
			Assert.Equal(0, fnOpenCameraFP());
			Assert.Equal(0, fnCloseCameraFP());
			oForm.Dispose();
			Assert.NotEqual(0, fnOpenCameraFP());
		}

		[Fact]
		public void ReturnsTheJpegHuffmanCompressed()
		{
			using (frmFingerImport oForm = new frmFingerImport())
			{
				oForm.m_bReturnImageByteArrayToCaller = true;
				oForm.m_eImageType = clsIFImportUI.MUGPDAImageType.MUGPDAImageTypeJPG;
				oForm.m_bCompress = true;
				Show(oForm, Step(() => Captured(oForm), () => oForm.btnOK.PerformClick()));
				Assert.True(oForm.m_bOK);
				// Decoding and then loading the bytes must give a 250x250 JPEG, so the compressed
				// bytes are those of the converted file, not of the BMP.
				using (Bitmap oImage = new Bitmap(new MemoryStream(HuffmanDecode(oForm.m_oImageByteArray))))
				{
					Assert.Equal(ImageFormat.Jpeg, oImage.RawFormat);
					Assert.Equal(new Size(250, 250), oImage.Size);
				}
			}
		}

		[Fact]
		public void UnknownFingerIsRefusedAndTheDialogStaysOpen()
		{
			using (frmFingerImport oForm = new frmFingerImport())
			{
				oForm.m_bReturnImageByteArrayToCaller = true;
				// XX is none of the ten finger codes, so OK brings up an error box and the dialog
				// stays open.
				oForm.m_sFinger = "XX";
				Show(oForm,
					Step(() => Captured(oForm), () => oForm.btnOK.PerformClick()),
					Step(() => OpenBox(oForm.Text) != null, () => OpenBox(oForm.Text).Close()),
					Step(() => OpenBox(oForm.Text) == null && oForm.Visible, () => oForm.btnCancel.PerformClick()));
				Assert.Equal("Select the finger being printed.", oForm.m_sLastError);
				Assert.False(oForm.m_bOK);
				Assert.Null(oForm.m_oImageByteArray);
			}
		}

		[Fact]
		public void HuffmanCodesAnEmptyFileAndOneRepeatedByte()
		{
			MUGPDAHuffman.clsMUGPDAHuffman oHuffman = new MUGPDAHuffman.clsMUGPDAHuffman();
			string sInput = Path.Combine(m_sFolder, "huffman.in");
			string sOutput = Path.Combine(m_sFolder, "huffman.cmp");

			// Empty input gives only the 264-byte header. 1000 'A' bytes use one bit each: 264 +
			// (1000 + 7) / 8 = 389 bytes.
			foreach (byte[] cInput in new byte[][] { new byte[0], Enumerable.Repeat((byte)'A', 1000).ToArray() })
			{
				File.WriteAllBytes(sInput, cInput);
				Assert.Equal(0, oHuffman.EncodeFile(sInput, sOutput));
				Assert.Equal(cInput, HuffmanDecode(File.ReadAllBytes(sOutput)));
				// One bit for each byte of a lone value, after the 264-byte header.
				Assert.Equal(264 + (cInput.Length + 7) / 8, new FileInfo(sOutput).Length);
			}
		}

		[Fact]
		public void EnrolsThePrintThroughTheCommServer()
		{
			string sFolder = Path.Combine(m_sFolder, "enrolled");
			MUGPDACommServer.clsCommServer oServer;
			using (frmFingerImport oForm = new frmFingerImport())
			{
				// Every request field not set here stays empty and shows up as an empty part in
				// the stored file name.
				oForm.m_sCommURL = StartCommServer(sFolder, out oServer);
				oForm.m_sDSN = "MUGPDA";
				oForm.m_sDBUserName = "user";
				oForm.m_sDBPassword = "password";
				oForm.m_sSite = "1";
				oForm.m_sD_ID = "3";
				oForm.m_sF_ID = "4";
				// With a comm URL set, OK first reads Save. After a successful save it turns to
				// OK, and a second click closes the dialog.
				Show(oForm,
					Step(() => Captured(oForm) && oForm.btnOK.Text == "Save", () => oForm.btnOK.PerformClick()),
					Step(() => oForm.btnOK.Text == "OK", () => oForm.btnOK.PerformClick()));
				oServer.Stop();
				Assert.True(oForm.m_bOK);
			}
			// The name joins Site, SI_ID, Top_D_ID, Parent_D_ID, D_ID, Top_R_ID, Parent_R_ID,
			// R_ID, F_ID, FI_ID and Finger with underscores inside the DSN folder; here that is
			// 1____3____4__RI.
			string sName = Path.Combine(sFolder, "MUGPDA", string.Join("_", "1", "", "", "", "3", "", "", "", "4", "", "RI"));
			// The .bmp extension comes from the default image type, and the stored bytes must
			// equal the scanned file.
			Assert.Equal(File.ReadAllBytes(m_sRidgedFinger), File.ReadAllBytes(sName + ".bmp"));
			Assert.Contains("<D_ID>3</D_ID>", File.ReadAllText(sName + ".xml"));
		}

		[Fact]
		public void WrongDatabasePasswordIsRefusedAndNothingStored()
		{
			string sFolder = Path.Combine(m_sFolder, "refused");
			MUGPDACommServer.clsCommServer oServer;
			using (frmFingerImport oForm = new frmFingerImport())
			{
				oForm.m_sCommURL = StartCommServer(sFolder, out oServer);
				oForm.m_sDBUserName = "user";
				oForm.m_sDBPassword = "wrong";
				Show(oForm,
					Step(() => Captured(oForm), () => oForm.btnOK.PerformClick()),
					Step(() => OpenBox(oForm.Text) != null, () => OpenBox(oForm.Text).Close()),
					Step(() => OpenBox(oForm.Text) == null, () => oForm.btnCancel.PerformClick()));
				oServer.Stop();
				Assert.Equal("Login failed for user 'user'.", oForm.m_sLastError);
				Assert.False(oForm.m_bOK);
			}
			// The server checks the login before it creates any folder, so a refusal leaves
			// nothing on disk.
			Assert.False(Directory.Exists(sFolder));
		}

		[Fact]
		public void PickedFingerIsReturned()
		{
			using (frmFingerImport oForm = new frmFingerImport())
			{
				oForm.m_bReturnImageByteArrayToCaller = true;
				Show(oForm,
					Step(() => Captured(oForm), () => Raise(oForm.Controls["txtFinger"], "OnClick", EventArgs.Empty)),
					Step(() => OpenBox("Select Finger") != null, () =>
					{
						((ListBox)OpenBox("Select Finger").Controls["lstFingers"]).SelectedIndex = 0;
						((Button)OpenBox("Select Finger").Controls["btnOK"]).PerformClick();
					}),
					Step(() => OpenBox("Select Finger") == null, () => oForm.btnOK.PerformClick()));
				Assert.Equal("LT", oForm.m_sFinger);
			}
		}

		[Fact]
		public void PickerListsOnlyTheLimitedFingersAndCancelKeepsTheFinger()
		{
			string[] sListed = null;
			using (frmFingerImport oForm = new frmFingerImport())
			{
				oForm.m_bReturnImageByteArrayToCaller = true;
				oForm.m_bLimitFingers = true;
				oForm.m_sLimitedFingers = new string[] { "LI", "RI", "LT" };
				oForm.m_iNumLimitedFingers = 2;
				Show(oForm,
					Step(() => Captured(oForm), () => Raise(oForm.Controls["txtFinger"], "OnClick", EventArgs.Empty)),
					Step(() => OpenBox("Select Finger") != null, () =>
					{
						ListBox lstFingers = (ListBox)OpenBox("Select Finger").Controls["lstFingers"];
						// Records the listed descriptions plus the selection before Cancel closes
						// the picker.
						sListed = lstFingers.Items.Cast<object>().Select(o => o.ToString()).Concat(new string[] { "selected " + lstFingers.SelectedItem }).ToArray();
						((Button)OpenBox("Select Finger").Controls["btnCancel"]).PerformClick();
					}),
					Step(() => OpenBox("Select Finger") == null, () => oForm.btnOK.PerformClick()));
				// Only LI and RI are listed because the count is 2, and RI starts selected as the
				// dialog's current finger.
				Assert.Equal(new string[] { "Left Index", "Right Index", "selected Right Index" }, sListed);
				Assert.Equal("RI", oForm.m_sFinger);
			}
		}

		[Fact]
		public void PoorPrintIsRefusedTwiceThenAGoodOneAccepted()
		{
			string sScore = "";
			// Quality checking is on with a threshold of 50 and at least 10 minutiae. The blank
			// print has no varying blocks, so it scores 0 and fails.
			File.WriteAllText(m_sConfigFile, "FP Quality Check=TRUE\nFP Quality Threshold=50\nFP Quality Minutiae Points=10\n");
			Environment.SetEnvironmentVariable("MI3C_FINGER", m_sBlankFinger);
			using (frmFingerImport oForm = new frmFingerImport())
			{
				oForm.m_bReturnImageByteArrayToCaller = true;
				// The first refusal keeps chkQuality hidden and the second shows it; the finger
				// file then switches to the ridged print before the recapture.
				Show(oForm,
					Step(() => Status(oForm) == "Poor Quality; retake print" && !oForm.btnOK.Enabled && !oForm.Controls["chkQuality"].Visible, () => oForm.btnAction.PerformClick()),
					Step(() => Status(oForm) == "Poor Quality; retake print" && !oForm.btnOK.Enabled && oForm.Controls["chkQuality"].Visible, () =>
					{
						Environment.SetEnvironmentVariable("MI3C_FINGER", m_sRidgedFinger);
						oForm.btnAction.PerformClick();
					}),
					Step(() => Captured(oForm), () =>
					{
						sScore = oForm.Controls["lblScore"].Text;
						oForm.btnOK.PerformClick();
					}));
				Assert.True(oForm.m_bOK);
				// The score text must show at least 50 and a two-digit minutiae count, in line
				// with the thresholds.
				Assert.Matches(@"^Score: ([5-9]\d|100); \d\d+ min\. points$", sScore);
			}
		}

		[Fact]
		public void QualityConfigMissingFileMissingKeysAndBadNumber()
		{
			Environment.SetEnvironmentVariable("MI3C_FINGER", m_sBlankFinger);
			// No file: no scoring. Check on, no thresholds: scored, nothing to fail. Either way the blank print is taken.
			foreach (string sConfig in new string[] { null, "FP Quality Check=TRUE" })
			{
				if (sConfig != null) { File.WriteAllText(m_sConfigFile, sConfig); }
				using (frmFingerImport oForm = new frmFingerImport())
				{
					oForm.m_bReturnImageByteArrayToCaller = true;
					// The score label must be visible exactly when a config file was written.
					Show(oForm, Step(() => Captured(oForm) && oForm.Controls["lblScore"].Visible == (sConfig != null), () => oForm.btnOK.PerformClick()));
					Assert.True(oForm.m_bOK);
				}
			}
			// A threshold that is not a number makes reading the config fail: an error box
			// appears, then only Cancel stays enabled.
			File.WriteAllText(m_sConfigFile, "FP Quality Check=TRUE\nFP Quality Threshold=abc\n");
			using (frmFingerImport oForm = new frmFingerImport())
			{
				Show(oForm,
					Step(() => OpenBox(oForm.Text) != null, () => OpenBox(oForm.Text).Close()),
					Step(() => oForm.btnCancel.Enabled && !oForm.btnAction.Enabled, () => oForm.btnCancel.PerformClick()));
				Assert.StartsWith("frmFingerImport.ReadFPConfig", oForm.m_sLastError);
			}
		}
	}
}
