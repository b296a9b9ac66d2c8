/*
 * Runs a modal fingerprint capture dialog that drives a scanner through native DLL entry points.
 * On load, a one-shot timer runs DisplayInit, which reads the config, lays out the controls,
 * builds the finger list and initializes the camera, and then starts live preview. During preview
 * TimerLive polls single captures and counts consecutive good frames; once enough are seen, Freeze
 * or auto-capture closes the camera, saves a bitmap and can score its quality. OK either converts
 * and optionally compresses that bitmap into the caller's byte array or enrolls it through a comm
 * object, and Display returns m_bOK. The flags m_bLive, m_bCameraInited, m_iNumGoodPreviews,
 * m_bImageCaptured and m_bPrintsSaved carry the state between these handlers.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using MUGPDAIFImportUI;

namespace MUGPDAFingerImportUIMi3c
{
	public class frmFingerImport : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Its Enabled state is saved on load, switched off during DisplayInit, and put back by
		/// Display after the dialog closes.
		/// </summary>
		private Microsoft.WindowsCE.Forms.InputPanel inputPanel1;
		/// <summary>
		/// One-shot timer that defers DisplayInit until after Load, so the form can appear before
		/// the camera is initialized.
		/// </summary>
		private System.Windows.Forms.Timer Timer1;
		internal System.Windows.Forms.Button btnAction;
		internal System.Windows.Forms.Button btnOK;
		internal System.Windows.Forms.Button btnCancel;
		internal System.Windows.Forms.PictureBox pbImage;
		private System.Windows.Forms.Label lblStatus;

		/// <summary>
		/// Read from the assembly directory. If the file is missing, the quality settings keep
		/// their field defaults.
		/// </summary>
		private const string m_sFPConfigFileName = "FPConfig.cfg";
		/// <summary>
		/// Assembly directory with a trailing separator. It prefixes the config file and the
		/// capture work files.
		/// </summary>
		private string m_sPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
		/// <summary>
		/// Extensionless base path. ".bmp", the converted extension and ".cmp" are appended to it
		/// for the capture, converted and compressed files.
		/// </summary>
		private string m_sFileName;
		/// <summary>
		/// Relative name of the file that fnSaveToFileFP is expected to produce.
		/// WriteCameraImageToFile moves it to m_sFileName + ".bmp".
		/// </summary>
		private string m_sDeviceFingerFileName = "Mi3cFinger.bmp";
		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnGetLastError (string sErrorStr, Int64 lErrorStrSize);

		/// <summary>
		/// fnInitFP gets pbImage's window handle and writes the image width and height back through
		/// the ref arguments. As the callers treat them, every entry point returns 0 on success.
		/// </summary>
		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnInitFP(IntPtr hWnd, ref ushort lImageWidth, ref ushort lImageHeight);

		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnDeInitFP();

		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnOpenCameraFP();

		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnCloseCameraFP();

		/// <summary>
		/// Grabs one preview frame. CaptureOnePrint treats a return of -25 as a non-fatal "place
		/// finger" state and any other nonzero value as an error.
		/// </summary>
		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnCaptureFP();

		[DllImport("MUGPDACogentMi3c.dll")]
		private static extern int fnSaveToFileFP();

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem mnuAction;
		private System.Windows.Forms.MenuItem mnuCancel;
		private System.Windows.Forms.Timer TimerLive;
		/// <summary>
		/// Connection and record settings the caller sets before Display. They are used only when
		/// SaveFingerprint enrolls to the database.
		/// </summary>
		public string m_sCommURL;
		public string m_sSQLServer;
		public string m_sDSN;
		public string m_sDBUserName;
		public string m_sDBPassword;
		public string m_sSite;
		public string m_sSI_ID;
		public string m_sUserName;
		public string m_sPassword;
		public string m_sTop_D_ID;
		public string m_sParent_D_ID;
		public string m_sD_ID;
		public string m_sTop_R_ID = "";
		public string m_sParent_R_ID = "";
		public string m_sR_ID = "";
		public string m_sF_ID;
		public string m_sFI_ID;
		/// <summary>
		/// Ten finger codes built by FillFingerprintFieldLocal during DisplayInit. They are the
		/// lookup table for GetTextForFinger and GetFingerForText, so they must exist before either
		/// is called.
		/// </summary>
		private System.Collections.ArrayList m_cCodes;
		/// <summary>
		/// True puts the saved image into m_oImageByteArray and m_sFinger for the caller. False
		/// sends it to the database through EnrollFingerprint.
		/// </summary>
		public bool m_bReturnImageByteArrayToCaller;
		public byte[] m_oImageByteArray;
		/// <summary>
		/// Target format for conversion. It also selects the file extension SaveFingerprint looks
		/// for.
		/// </summary>
		public clsIFImportUI.MUGPDAImageType m_eImageType;
		/// <summary>
		/// Input is the finger code to preselect, where empty means "RI". In byte-array mode it
		/// returns the code of the finger that was saved.
		/// </summary>
		public string m_sFinger = "";
		public bool m_bCompress;
		public bool m_bLocal;
		/// <summary>
		/// When true, OK and Cancel leave the camera initialized, and it is released only when the
		/// form is disposed.
		/// </summary>
		public bool m_bKeepAlive;
		public bool m_bLimitFingers;
		public string[] m_sLimitedFingers;
		public int m_iNumLimitedFingers;
		/// <summary>
		/// Loaded from the config file and used to seed chkQuality.
		/// </summary>
		private bool m_bFPQualityCheck;
		/// <summary>
		/// Counts quality failures. From the second one on, the quality checkbox is shown so the
		/// user can switch scoring off.
		/// </summary>
		private int m_iFPQualityNumAttempts;
		/// <summary>
		/// -1 disables the score test. Likewise, a -1 in m_iFPQualityMinutiaePoints disables the
		/// minutiae test.
		/// </summary>
		private int m_iFPQualityThreshold = -1;
		private int m_iFPQualityMinutiaePoints = -1;
		/// <summary>
		/// Consecutive successful frames needed before a freeze is honoured. At the 10 ms re-poll
		/// interval this is at least five ticks.
		/// </summary>
		private int m_iNumGoodPreviewsRequired = 5;
		/// <summary>
		/// True while the camera is open and TimerLive is polling. DoAction uses it to decide
		/// between starting and freezing.
		/// </summary>
		private bool m_bLive;
		/// <summary>
		/// Guards fnInitFP and fnDeInitFP, so repeated InitCamera or DeInitCamera calls do nothing.
		/// </summary>
		private bool m_bCameraInited;
		/// <summary>
		/// Reset to 0 by every nonzero capture result, so only an unbroken run of good frames
		/// reaches m_iNumGoodPreviewsRequired.
		/// </summary>
		private int m_iNumGoodPreviews;
		/// <summary>
		/// Set only when a frozen print passes any quality check. It gates OK in byte-array mode
		/// and the F5 shortcut.
		/// </summary>
		private bool m_bImageCaptured;
		/// <summary>
		/// Set after a successful database enrollment. OK and Cancel report it as m_bOK in database
		/// mode.
		/// </summary>
		private bool m_bPrintsSaved;
		private MUGPDADisplayStatus.clsMUGPDADisplayStatus m_oMUGPDADisplayStatus = new MUGPDADisplayStatus.clsMUGPDADisplayStatus();
		private bool m_bInputPanelEnabled;
		/// <summary>
		/// Set by Cancel during live preview. The next TimerLive tick acts on it, because that tick
		/// owns closing the camera.
		/// </summary>
		private bool m_bCancelled;
		private System.Windows.Forms.CheckBox chkAutoCapture;
		private System.Windows.Forms.Label lblAutoCapture;
		private System.Windows.Forms.Label lblCaptured;
		private System.Windows.Forms.LinkLabel txtFinger;
		private System.Windows.Forms.Label lblScore;
		private System.Windows.Forms.Label lblQuality;
		private System.Windows.Forms.CheckBox chkQuality;
		public bool m_bOK;
		public string m_sLastError = "";
		/// <summary>
		/// Overlaid on pbImage and brought to the front to hide the picture box while the camera
		/// opens or closes.
		/// </summary>
		internal System.Windows.Forms.PictureBox pbBlank;
		/// <summary>
		/// Set by the OK and key paths. txtFinger_Click ignores the next click while it is set and
		/// clears it.
		/// </summary>
		private bool m_bOKClicked;
		/// <summary>
		/// 250×250 defaults, overwritten by fnInitFP. Only their ratio is used, to size pbImage.
		/// </summary>
		ushort m_iImageWidth = 250;
		ushort m_iImageHeight = 250;

		public frmFingerImport()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// All capture files share this base name in the assembly directory.
			m_sFileName = m_sPath + "MUGPDAFinger";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
			this.Timer1 = new System.Windows.Forms.Timer();
			this.btnAction = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.pbImage = new System.Windows.Forms.PictureBox();
			this.lblStatus = new System.Windows.Forms.Label();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuAction = new System.Windows.Forms.MenuItem();
			this.mnuCancel = new System.Windows.Forms.MenuItem();
			this.TimerLive = new System.Windows.Forms.Timer();
			this.chkAutoCapture = new System.Windows.Forms.CheckBox();
			this.lblAutoCapture = new System.Windows.Forms.Label();
			this.lblCaptured = new System.Windows.Forms.Label();
			this.txtFinger = new System.Windows.Forms.LinkLabel();
			this.lblScore = new System.Windows.Forms.Label();
			this.lblQuality = new System.Windows.Forms.Label();
			this.chkQuality = new System.Windows.Forms.CheckBox();
			this.pbBlank = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// Timer1
			// 
			this.Timer1.Tick += new System.EventHandler(this.Timer1_Tick);
			// 
			// btnAction
			// 
			this.btnAction.Location = new System.Drawing.Point(4, 3);
			this.btnAction.Name = "btnAction";
			this.btnAction.Size = new System.Drawing.Size(76, 30);
			this.btnAction.TabIndex = 19;
			this.btnAction.Text = "Capture";
			this.btnAction.Click += new System.EventHandler(this.btnAction_Click);
			this.btnAction.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DoKeyDown);
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(4, 38);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(76, 50);
			this.btnOK.TabIndex = 20;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			this.btnOK.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DoKeyDown);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(4, 159);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(76, 30);
			this.btnCancel.TabIndex = 21;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			this.btnCancel.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DoKeyDown);
			// 
			// pbImage
			// 
			this.pbImage.Location = new System.Drawing.Point(86, 3);
			this.pbImage.Name = "pbImage";
			this.pbImage.Size = new System.Drawing.Size(151, 151);
			this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pbImage.Click += new System.EventHandler(this.pbImage_Click);
			// 
			// lblStatus
			// 
			this.lblStatus.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
			this.lblStatus.Location = new System.Drawing.Point(11, 221);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(226, 41);
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.mnuAction);
			this.mainMenu1.MenuItems.Add(this.mnuCancel);
			// 
			// mnuAction
			// 
			this.mnuAction.Text = "Capture";
			this.mnuAction.Click += new System.EventHandler(this.mnuAction_Click);
			// 
			// mnuCancel
			// 
			this.mnuCancel.Text = "Cancel";
			this.mnuCancel.Click += new System.EventHandler(this.mnuCancel_Click);
			// 
			// TimerLive
			// 
			this.TimerLive.Tick += new System.EventHandler(this.TimerLive_Tick);
			// 
			// chkAutoCapture
			// 
			this.chkAutoCapture.Checked = true;
			this.chkAutoCapture.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkAutoCapture.Location = new System.Drawing.Point(3, 133);
			this.chkAutoCapture.Name = "chkAutoCapture";
			this.chkAutoCapture.Size = new System.Drawing.Size(23, 24);
			this.chkAutoCapture.TabIndex = 24;
			this.chkAutoCapture.Visible = false;
			this.chkAutoCapture.CheckStateChanged += new System.EventHandler(this.chkAutoCapture_CheckStateChanged);
			this.chkAutoCapture.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DoKeyDown);
			// 
			// lblAutoCapture
			// 
			this.lblAutoCapture.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblAutoCapture.Location = new System.Drawing.Point(4, 122);
			this.lblAutoCapture.Name = "lblAutoCapture";
			this.lblAutoCapture.Size = new System.Drawing.Size(74, 15);
			this.lblAutoCapture.Text = "AutoCapture:";
			this.lblAutoCapture.Visible = false;
			// 
			// lblCaptured
			// 
			this.lblCaptured.BackColor = System.Drawing.Color.WhiteSmoke;
			this.lblCaptured.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
			this.lblCaptured.ForeColor = System.Drawing.Color.Green;
			this.lblCaptured.Location = new System.Drawing.Point(11, 221);
			this.lblCaptured.Name = "lblCaptured";
			this.lblCaptured.Size = new System.Drawing.Size(226, 25);
			this.lblCaptured.Text = "Fingerprint Captured";
			this.lblCaptured.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.lblCaptured.Visible = false;
			// 
			// txtFinger
			// 
			this.txtFinger.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Underline);
			this.txtFinger.Location = new System.Drawing.Point(4, 195);
			this.txtFinger.Name = "txtFinger";
			this.txtFinger.Size = new System.Drawing.Size(233, 25);
			this.txtFinger.TabIndex = 35;
			this.txtFinger.Text = "<finger>";
			this.txtFinger.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.txtFinger.Click += new System.EventHandler(this.txtFinger_Click);
			this.txtFinger.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DoKeyDown);
			// 
			// lblScore
			// 
			this.lblScore.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
			this.lblScore.Location = new System.Drawing.Point(11, 248);
			this.lblScore.Name = "lblScore";
			this.lblScore.Size = new System.Drawing.Size(226, 15);
			this.lblScore.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.lblScore.Visible = false;
			// 
			// lblQuality
			// 
			this.lblQuality.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblQuality.Location = new System.Drawing.Point(6, 89);
			this.lblQuality.Name = "lblQuality";
			this.lblQuality.Size = new System.Drawing.Size(74, 15);
			this.lblQuality.Text = "Quality:";
			this.lblQuality.Visible = false;
			// 
			// chkQuality
			// 
			this.chkQuality.Location = new System.Drawing.Point(5, 100);
			this.chkQuality.Name = "chkQuality";
			this.chkQuality.Size = new System.Drawing.Size(23, 24);
			this.chkQuality.TabIndex = 41;
			this.chkQuality.Visible = false;
			// 
			// pbBlank
			// 
			this.pbBlank.Location = new System.Drawing.Point(86, 3);
			this.pbBlank.Name = "pbBlank";
			this.pbBlank.Size = new System.Drawing.Size(151, 151);
			this.pbBlank.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			// 
			// frmFingerImport
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.ControlBox = false;
			this.Controls.Add(this.pbBlank);
			this.Controls.Add(this.lblQuality);
			this.Controls.Add(this.chkQuality);
			this.Controls.Add(this.lblScore);
			this.Controls.Add(this.txtFinger);
			this.Controls.Add(this.lblCaptured);
			this.Controls.Add(this.lblAutoCapture);
			this.Controls.Add(this.chkAutoCapture);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.btnAction);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.pbImage);
			this.Menu = this.mainMenu1;
			this.Name = "frmFingerImport";
			this.Text = "Mi3c Finger Import";
			this.Load += new System.EventHandler(this.frmFingerImport_Load);
			this.Closed += new System.EventHandler(this.frmFingerImport_Closed);
			this.Disposed += new System.EventHandler(this.frmFingerImport_Disposed);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DoKeyDown);
			this.HandleDestroyed += new System.EventHandler(this.frmFingerImport_HandleDestroyed);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// ShowDialog blocks until one of the Close calls. Only then is the input panel restored
		/// and m_bOK returned.
		/// </summary>
		public bool Display()
		{
			this.ShowDialog();
			this.inputPanel1.Enabled = m_bInputPanelEnabled;
			return m_bOK;
		}

		private void frmFingerImport_Load(object sender, System.EventArgs e)
		{
			// Saved before DisplayInit turns the panel off, so Display can restore it afterwards.
			m_bInputPanelEnabled = this.inputPanel1.Enabled;
			txtFinger.Text = "";
			// A 5 ms interval lets the form finish showing before the blocking initialization
			// runs.
			Timer1.Interval = 5;
			this.Timer1.Enabled = true;
		}

		private void frmFingerImport_Closed(object sender, System.EventArgs e)
		{
			// Clears the preview when the dialog closes.
			pbImage.Image = null;
			pbImage.Refresh();
		}

		/// <summary>
		/// In keep-alive mode the camera is released here. If HandleDestroyed already released it,
		/// m_bCameraInited is false and DeInitCamera skips the native call.
		/// </summary>
		private void frmFingerImport_Disposed(object sender, System.EventArgs e)
		{
			int iRC = 0;
			if (m_bKeepAlive)
			{
				iRC = DeInitCamera();
				if (iRC != 0)
				{
					MessageBox.Show(m_sLastError, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
				}
			}
		}

		private void frmFingerImport_HandleDestroyed(object sender, System.EventArgs e)
		{
			int iRC = 0;
			// Mono destroys a modal dialog's handle when it closes: the kept-alive scanner is
			// released only when the handle goes with the dialog itself.
			if (m_bKeepAlive && this.Disposing)
			{
				iRC = DeInitCamera();
				if (iRC != 0)
				{
					MessageBox.Show(m_sLastError, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
				}
			}
		}

		/// <summary>
		/// The timer switches itself off first so initialization runs once. On failure only Cancel
		/// is enabled, since DisplayInit has disabled the other buttons.
		/// </summary>
		private void Timer1_Tick(object sender, System.EventArgs e)
		{
			int iRC;
			
			this.Timer1.Enabled = false;
			iRC = DisplayInit();
			if (iRC != 0)
			{
				MessageBox.Show(m_sLastError, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
				this.btnCancel.Enabled = true;
				return;
			}
			// With m_bLive still false, this starts live preview as if Capture had been pressed.
			this.btnAction_Click(sender, e);
		}

		/// <summary>
		/// Returns the same fixed text for every scanner failure, so error messages carry only the
		/// function name from the caller.
		/// </summary>
		private string GetLastScannerError()
		{
			return "FP Camera error occured.";
		}

		/// <summary>
		/// The order matters: the config must load before chkQuality is set, the codes must exist
		/// before GetTextForFinger, and the camera must be initialized before pbImage is resized
		/// from the dimensions fnInitFP reports. Every failure hides the status window and returns
		/// 1, leaving m_sLastError as set by the failing step.
		/// </summary>
		private int DisplayInit()
		{
			string sFinger = "";
			int iRC = 0;

			try
			{
				m_oMUGPDADisplayStatus.DisplayStatus(this.Text, "Initializing");
				this.pbImage.Image = null;
				pbImage.Refresh();
				m_bImageCaptured = false;
				this.inputPanel1.Enabled = false;
				iRC = DisableButtons();
				if (iRC != 0)
				{
					m_oMUGPDADisplayStatus.HideStatus();
					return 1;
				}
				iRC = ReadFPConfig();
				if (iRC != 0)
				{
					m_oMUGPDADisplayStatus.HideStatus();
					return 1;
				}
				chkQuality.Checked = m_bFPQualityCheck;
				m_iFPQualityNumAttempts = 0;
				PlaceControls();
				iRC = FillFingerprintFieldLocal();
				if (iRC != 0)
				{
					m_oMUGPDADisplayStatus.HideStatus();
					return 1;
				}
				sFinger = m_sFinger;
				// An empty code defaults to right index. A code not among the ten leaves txtFinger
				// blank, and SaveFingerprint then refuses to save.
				if (sFinger == "")
				{
					sFinger = "RI";
				}
				txtFinger.Text = GetTextForFinger(sFinger);
				// The resize that follows sets height to width × height/width. For example, a
				// 151-pixel-wide box with a reported 250×250 image stays 151 high, and a 200-wide
				// by 300-high image gives 226.
				iRC = InitCamera();
				if (iRC != 0)
				{
					m_oMUGPDADisplayStatus.HideStatus();
					return 1;
				}

				// size the picturebox
				this.pbImage.Height = (int)(this.pbImage.Width * ((double)m_iImageHeight / m_iImageWidth));
					
				// blank out the picturebox
				this.pbImage.Image = null;
				pbImage.Refresh();

				// cover the picturebox with a picture control
				pbBlank.Top = pbImage.Top;
				// The overlay follows pbImage's new size so it still covers it completely when
				// brought to the front.
				pbBlank.Left = pbImage.Left;
				pbBlank.Height = pbImage.Height;
				pbBlank.Width = pbImage.Width;

				iRC = EnableButtons();
				if (iRC != 0)
				{
					m_oMUGPDADisplayStatus.HideStatus();
					return 1;
				}
				m_oMUGPDADisplayStatus.HideStatus();
				return 0;
			}
			catch (Exception ex)
			{
				m_oMUGPDADisplayStatus.HideStatus();
				m_sLastError = "frmFingerImport.DisplayInit: " + ex.Message;
				return 1;
			}
		}

		/// <summary>
		/// A missing file returns 0 and keeps the defaults: quality check off and both thresholds
		/// -1. Only a load failure or an exception returns 1.
		/// </summary>
		private int ReadFPConfig()
		{
			MUGPDAClass.clsConfigData oConfigData;
			string sConfigValue;
			string sConfigKey;
			string sConfigFullFilePath;
			int iRC = 0;

			try
			{
				oConfigData = new MUGPDAClass.clsConfigData();
				sConfigFullFilePath = m_sPath + m_sFPConfigFileName;
				sConfigKey = "";
				sConfigValue = "";

				if (!File.Exists(sConfigFullFilePath))
				{
					return 0;
				}

				iRC = oConfigData.LoadDataFromFile(sConfigFullFilePath);
				if (iRC != 0)
				{
					m_sLastError = "Error reading FP config file (" + sConfigFullFilePath + "): " + oConfigData.GetConfigLastError();
					return 1;
				}
				sConfigKey = "FP Quality Check";
				// Missing keys come back as the "KEY NOT FOUND!" text, compared after ToUpper.
				// Missing or empty means FALSE, and any value other than TRUE also turns the check
				// off.
				sConfigValue = oConfigData.GetValue(sConfigKey).ToUpper();
				if (sConfigValue == "KEY NOT FOUND!" || sConfigValue == "") { sConfigValue = "FALSE"; }
				m_bFPQualityCheck = (sConfigValue == "TRUE");
				sConfigKey = "FP Quality Threshold";
				sConfigValue = oConfigData.GetValue(sConfigKey).ToUpper();
				// A non-numeric value, or one outside Int16 range, throws. The catch then fails
				// the whole DisplayInit.
				if (sConfigValue == "KEY NOT FOUND!" || sConfigValue == "") { m_iFPQualityThreshold = -1; }
				else { m_iFPQualityThreshold = Convert.ToInt16(sConfigValue); }
				sConfigKey = "FP Quality Minutiae Points";
				sConfigValue = oConfigData.GetValue(sConfigKey).ToUpper();
				if (sConfigValue == "KEY NOT FOUND!" || sConfigValue == "") { m_iFPQualityMinutiaePoints = -1; }
				else { m_iFPQualityMinutiaePoints = Convert.ToInt16(sConfigValue); }
			}
			catch (Exception ex)
			{
				m_sLastError = "frmFingerImport.ReadFPConfig: " + ex.Message;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Stacks the controls from the client height, subtracting the non-client height (Height −
		/// ClientSize.Height) once more. Example: client 268, non-client 26, finger label 25 gives
		/// a finger-label top of 268−26−25−4−50 = 163 and an image height of 163−8−4 = 151. Errors
		/// are shown here rather than returned, so DisplayInit continues.
		/// </summary>
		private void PlaceControls()
		{
			int iClientHeight = this.ClientSize.Height;

			try
			{
				btnAction.Top = 4;
				btnOK.Top = btnAction.Top + btnAction.Height + 4;
				txtFinger.Top = iClientHeight - (this.Height - iClientHeight) - txtFinger.Height - 4 - txtFinger.Height * 2;
				
				// position image
				pbImage.Top = btnAction.Top;
				pbImage.Left = btnAction.Left + btnAction.Width + 8;
				pbImage.Height = (txtFinger.Top - 8) - pbImage.Top;

				// cover the picturebox with a picture control
				pbBlank.Top = pbImage.Top;
				pbBlank.Left = pbImage.Left;
				pbBlank.Height = pbImage.Height;
				pbBlank.Width = pbImage.Width;

				// position cancel button
				btnCancel.Top = pbImage.Top + pbImage.Height - btnCancel.Height;

				// Continuing the example, the status label starts at 163+25+4 = 192 and is
				// 268−26−192−8 = 42 high. lblCaptured and lblScore are then aligned to it.
				lblStatus.Top = txtFinger.Top + txtFinger.Height + 4;
				lblStatus.Height = iClientHeight - (this.Height - iClientHeight) - lblStatus.Top - 8;
				
				lblCaptured.Top = lblStatus.Top;
				lblCaptured.Left = lblStatus.Left;
				lblCaptured.Width = lblStatus.Width;

				lblScore.Top = lblCaptured.Top + lblCaptured.Height + 4;
				lblScore.Left = lblCaptured.Left;
				lblScore.Width = lblCaptured.Width;

				btnAction.Refresh();
				btnOK.Refresh();
				txtFinger.Refresh();
				pbImage.Refresh();
				btnCancel.Refresh();
				lblStatus.Refresh();
				// Lets the moved controls repaint before the blocking camera initialization.
				Application.DoEvents();
			}
			catch (Exception ex)
			{
				m_oMUGPDADisplayStatus.HideStatus();
				MessageBox.Show("frmFingerImport.PlaceControls: " + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
				return;
			}

		}

		private int DisableButtons()
		{
			try
			{
				btnAction.Enabled = false;
				btnOK.Enabled = false;
				btnCancel.Enabled = false;
			}
			catch (Exception ex)
			{
				m_sLastError = "frmFingerImport.DisableButtons: " + ex.Message;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Restores the action label according to whether a print is held. btnOK's Enabled state is
		/// left for the caller to set.
		/// </summary>
		private int EnableButtons()
		{
			try
			{
				if (m_bImageCaptured)
				{
					btnAction.Text = "Re-capture";
					mnuAction.Text = "Re-capture";
				}
				else
				{
					btnAction.Text = "Capture";
					mnuAction.Text = "Capture";
				}
				btnAction.Enabled = true;
				btnOK.Text = "OK";
				btnCancel.Enabled = true;
			}
			catch (Exception ex)
			{
				m_sLastError = "frmFingerImport.EnableButtons: " + ex.Message;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// The flag is set only after fnInitFP succeeds, so a failed initialization is retried the
		/// next time this runs.
		/// </summary>
		private int InitCamera()
		{
			string sFunction = "begin";
			int iRC = 0;

			try
			{
				if (!m_bCameraInited)
				{
					sFunction = "fnInitFP";
					iRC = fnInitFP(this.pbImage.Handle, ref m_iImageWidth, ref m_iImageHeight);
					if (iRC != 0)
					{
						m_sLastError = "Error (fnInitFP): " + GetLastScannerError();
						return iRC;
					}
					m_bCameraInited = true;
				}
			}
			catch (Exception ex)
			{
				m_sLastError = "frmFingerImport.InitCamera: Error while initializing the camera - please reboot if the problem persists.\n\n - " + ex.Message + "\n\n" + sFunction;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// A nonzero fnDeInitFP result is shown directly, but the flag is still cleared and 0
		/// returned. Only an exception returns 1.
		/// </summary>
		public int DeInitCamera()
		{
			string sFunction = "begin";
			int iRC = 0;

			try
			{
				if (m_bCameraInited)
				{
					sFunction = "deinit";
					iRC = fnDeInitFP();
					if (iRC != 0)
					{
						m_sLastError = "Error (fnDeInitFP): " + GetLastScannerError();
						MessageBox.Show(m_sLastError);
					}
					m_bCameraInited = false;
				}
			}
			catch (Exception ex)
			{
				m_sLastError = "frmFingerImport.DeInitCamera: Error while deinitializing the camera - please reboot if the problem persists.\n\n - " + ex.Message + "\n\n" + sFunction;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Each code pairs a two-letter Code with the Description shown in txtFinger. The list is
		/// rebuilt from scratch on every call.
		/// </summary>
		private int FillFingerprintFieldLocal()
		{
			MUGPDAClass.clsCode oCode;

			try
			{
				m_cCodes = new System.Collections.ArrayList();

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "1";
				oCode.Code = "LT";
				oCode.Description = "Left Thumb";
				m_cCodes.Add(oCode);

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "2";
				oCode.Code = "LI";
				oCode.Description = "Left Index";
				m_cCodes.Add(oCode);

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "3";
				oCode.Code = "LM";
				oCode.Description = "Left Middle";
				m_cCodes.Add(oCode);

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "4";
				oCode.Code = "LR";
				oCode.Description = "Left Ring";
				m_cCodes.Add(oCode);

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "5";
				oCode.Code = "LL";
				oCode.Description = "Left Little";
				m_cCodes.Add(oCode);

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "6";
				oCode.Code = "RT";
				oCode.Description = "Right Thumb";
				m_cCodes.Add(oCode);

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "7";
				oCode.Code = "RI";
				oCode.Description = "Right Index";
				m_cCodes.Add(oCode);

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "8";
				oCode.Code = "RM";
				oCode.Description = "Right Middle";
				m_cCodes.Add(oCode);

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "9";
				oCode.Code = "RR";
				oCode.Description = "Right Ring";
				m_cCodes.Add(oCode);

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "10";
				oCode.Code = "RL";
				oCode.Description = "Right Little";
				m_cCodes.Add(oCode);

			}
			catch (Exception ex)
			{
				m_sLastError = "frmFingerImport.FillFingerprintFieldLocal: " + ex.Message;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// A blank code is inserted first, so the first combo entry means "none". The error text
		/// comes back through sError.
		/// </summary>
		private int FillCodeList(ComboBox oComboBox, System.Collections.ArrayList cCodes, out string sError)
		{
			MUGPDAClass.clsCode oCode;

			try
			{
				oComboBox.Items.Clear();

				oCode = new MUGPDAClass.clsCode();
				oCode.C_ID = "";
				oCode.Code = "";
				oCode.Description = "";
				oComboBox.Items.Add(oCode);

				foreach (MUGPDAClass.clsCode oListCode in cCodes)
				{
					oComboBox.Items.Add(oListCode);
				}
				sError = "";
				return 0;
			}
			catch (Exception ex)
			{
				sError = "frmFingerImport.FillCodeList: " + ex.Message;
				return 1;
			}
		}

		/// <summary>
		/// The Enabled check matters because the menu, Timer1, TimerLive and F5 also call this
		/// without the button's own guard.
		/// </summary>
		private void btnAction_Click(object sender, System.EventArgs e)
		{
			int iRC = 0;
			try
			{
				if (!btnAction.Enabled) { return; }
				iRC = DoAction();
				if (iRC != 0)
				{
					lblStatus.Text = "";
					lblCaptured.Visible = false;
					lblScore.Visible = false;
					lblStatus.Visible = true;

					MessageBox.Show(m_sLastError, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("frmFingerImport.btnAction_Click: " + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
			}
		}

		/// <summary>
		/// Works as a toggle. When idle it opens the camera and starts polling. When live it
		/// freezes only once enough consecutive good frames have been counted; an early Freeze does
		/// nothing and polling continues.
		/// </summary>
		private int DoAction()
		{
			bool bCaptured = false;
			bool bFPQualityBelowThreshold = false;
			Int64 lQualityScore = 0;
			Int64 lMinutiaCount = 0;
			int iRC = 0;
			try
			{
				if (!m_bLive)
				{
					lblStatus.Text = "Place finger on scanner";
					lblCaptured.Visible = false;
					lblScore.Visible = false;
					lblStatus.Visible = true;
					lblStatus.Refresh();
					DisableButtons();
					btnAction.Text = "Freeze";
					mnuAction.Text = "Freeze";
					m_bImageCaptured = false;
					m_iNumGoodPreviews = 0;
					m_bLive = true;
					btnCancel.Enabled = true;
					btnAction.Enabled = true;
					// Disposes the previous capture bitmap before dropping the reference.
					if (pbImage.Image != null) { pbImage.Image.Dispose(); }
					pbImage.Image = null;
					pbImage.Refresh();
					pbBlank.BringToFront();

					// On failure it returns to idle, with Capture re-enabled through
					// EnableButtons.
					iRC = fnOpenCameraFP();
					if (iRC != 0)
					{
						m_bLive = false;
						EnableButtons();
						m_sLastError = "Error opening camera.";
						return iRC;
					}
					TimerLive.Interval = 100;
					TimerLive.Enabled = true;
					pbImage.Image = null;
					pbImage.Refresh();
					pbBlank.SendToBack();
				}
				else
				{
					if (m_iNumGoodPreviews >= m_iNumGoodPreviewsRequired)
					{
						// The timer stops before the camera closes, so no tick captures from a
						// closed device.
						TimerLive.Enabled = false;
						m_bLive = false;
						pbBlank.BringToFront();
						iRC = fnCloseCameraFP();
						if (iRC != 0)
						{
							m_sLastError = "Error closing camera";
							return iRC;
						}
						pbImage.Image = null;
						pbImage.Refresh();
						btnAction.Text = "Re-capture";
						mnuAction.Text = "Re-capture";
						lblStatus.Text = "";
						lblCaptured.Visible = false;
						lblScore.Visible = false;
						lblStatus.Visible = true;
						lblStatus.Refresh();
						// The saved bitmap is the input for both ScoreFingerprint and
						// SaveFingerprint.
						iRC = WriteCameraImageToFile();
						if (iRC != 0) { return iRC; }
						pbBlank.SendToBack();
						bCaptured = true;
						if (chkQuality.Checked)
						{
							m_oMUGPDADisplayStatus.DisplayStatus(this.Text, "Scoring Print");
							iRC = ScoreFingerprint(ref lQualityScore, ref lMinutiaCount);
							if (iRC != 0)
							{
								m_oMUGPDADisplayStatus.HideStatus();
								return iRC;
							}
							m_oMUGPDADisplayStatus.HideStatus();
							lblScore.Text = "Score: " + lQualityScore.ToString() + "; " + lMinutiaCount.ToString() + " min. points";
							lblScore.Visible = true;
							// Either test can fail the print. For example, with a threshold of 40
							// and minutiae set to -1, a score of 35 is poor whatever its minutiae
							// count.
							if (m_iFPQualityThreshold > -1 && lQualityScore < m_iFPQualityThreshold) bFPQualityBelowThreshold = true;
							if (m_iFPQualityMinutiaePoints > -1 && lMinutiaCount < m_iFPQualityMinutiaePoints) bFPQualityBelowThreshold = true;
							if (bFPQualityBelowThreshold)
							{
								m_iFPQualityNumAttempts++;
								bCaptured = false;
								lblStatus.Text = "Poor Quality; retake print";
								lblStatus.Visible = true;
								if (m_iFPQualityNumAttempts >= 2)
								{
									chkQuality.Visible = true;
									lblQuality.Visible = true;
								}
							}
						}
						// lblCaptured and lblStatus share one position, so exactly one of them is
						// shown.
						lblCaptured.Visible = bCaptured;
						lblStatus.Visible = !bCaptured;
						m_bImageCaptured = bCaptured;
						EnableButtons();
						// btnOK_Click branches on this text: "Save" enrolls to the database, and
						// "OK" closes.
						if (m_bReturnImageByteArrayToCaller)
						{
							btnOK.Text = "OK";
						}
						else
						{
							btnOK.Text = "Save";
						}
						btnOK.Enabled = bCaptured;
					}
				}
			}
			catch (Exception ex)
			{
				m_oMUGPDADisplayStatus.HideStatus();
				m_sLastError = "frmFingerImport.DoAction: " + ex.Message;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Any nonzero result resets the good-frame count. -25 only shows the prompt and returns 0
		/// so polling continues, while other codes are returned as errors.
		/// </summary>
		private int CaptureOnePrint()
		{
			int iRC = 0;

			try
			{
				iRC = fnCaptureFP();
				if (iRC != 0)
				{
					m_iNumGoodPreviews = 0;
					if (iRC == -25)
					{
						lblStatus.Text = "Place finger on scanner";
						lblCaptured.Visible = false;
						lblScore.Visible = false;
						lblStatus.Visible = true;
						lblStatus.Refresh();
						pbImage.Refresh();

					}
					else
					{
						m_sLastError = "Error (fnCaptureFP):" + GetLastScannerError();
						pbImage.Refresh();
						return iRC;
					}
				}
				else
				{
					m_iNumGoodPreviews++;
				}
			}
			catch (Exception ex)
			{
				m_sLastError = "btnAction: Error capturing image.\n\n - " + ex.Message;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Byte-array mode saves and closes in one press. Database mode saves while the button
		/// reads "Save" and closes on the next press, which reads "OK".
		/// </summary>
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (!btnOK.Enabled) { return; }
				m_bOKClicked = true;
				// Reached only through paths that skip the capture gate, since DoAction enables
				// btnOK only after a capture.
				if (m_bReturnImageByteArrayToCaller && !m_bImageCaptured)
				{
					MessageBox.Show("Please capture a fingerprint or click Cancel.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
					return;
				}

				int iRC;
				if (m_bReturnImageByteArrayToCaller && m_bImageCaptured)
				{
					iRC = SaveFingerprint();
					if (iRC != 0)
					{
						MessageBox.Show(m_sLastError, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
						return;
					}
					if (!m_bKeepAlive)
					{
						iRC = DeInitCamera();
						if (iRC != 0)
						{
							MessageBox.Show(m_sLastError, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
						}
					}
					m_bOK = true;
					this.Close();
				}
				else
				{
					if (btnOK.Text == "OK")
					{
						if (!m_bKeepAlive)
						{
							iRC = DeInitCamera();
							if (iRC != 0)
							{
								MessageBox.Show(m_sLastError, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
							}
						}
						// Cancelling after a save still reports success, because m_bPrintsSaved
						// stays true.
						m_bOK = m_bPrintsSaved;
						this.Close();
					}
					else
					{
						iRC = SaveFingerprint();
						if (iRC != 0)
						{
							MessageBox.Show(m_sLastError, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
							return;
						}
						// The next press closes the dialog. A re-capture sets the text back to
						// "Save".
						btnOK.Text = "OK";
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("frmFingerImport.btnOK_Click: " + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
			}
		}

		/// <summary>
		/// The pipeline converts the bitmap to m_eImageType, optionally encodes it to ".cmp", reads
		/// the result into memory, then stores it for the caller or enrolls it. sFunction records
		/// the current step for the error text.
		/// </summary>
		private int SaveFingerprint()
		{
			MUGPDAImageConvert.clsMUGPDAImageConvert oImageConvert = new MUGPDAImageConvert.clsMUGPDAImageConvert();
			string sExtension;
			FileStream oFile;
			byte[] cFileContents;
			MUGPDACommXML.clsMUGPDACommXML oSQLServer;
			MUGPDAHuffman.clsMUGPDAHuffman oHuffman = new MUGPDAHuffman.clsMUGPDAHuffman();
			int iRC;
			double dblScalePercentage = 0;
			string sFunction = "begin";

			try
			{
				// txtFinger is blank when no known finger is selected.
				if (txtFinger.Text == "")
				{
					m_sLastError = "Select the finger being printed.";
					return 1;
				}

				sExtension = oImageConvert.GetImageTypeFileExtension(m_eImageType);
				sFunction = "extension check";
				// A stale converted file is deleted so the existence check after conversion
				// reflects this run. A BMP target is not deleted, because it is also the
				// conversion source.
				if (sExtension.ToUpper() != "BMP" && File.Exists(m_sFileName + "." + sExtension)) { File.Delete(m_sFileName + "." + sExtension); }

				m_oMUGPDADisplayStatus.DisplayStatus(this.Text, "Saving Image");

				m_oMUGPDADisplayStatus.DisplayStatus(this.Text, "Processing Image");
				// Reads m_sFileName.bmp, and the output is expected at m_sFileName plus the target
				// extension.
				iRC = oImageConvert.ConvertImage(m_sFileName + ".bmp", clsIFImportUI.MUGPDAImageType.MUGPDAImageTypeBMP, m_eImageType, 0, 0, 0, 0, ref dblScalePercentage);
				if (iRC != 0)
				{
					m_oMUGPDADisplayStatus.HideStatus();
					m_sLastError = oImageConvert.LastError();
					return 1;
				}
				if (!File.Exists(m_sFileName + "." + sExtension))
				{
					m_oMUGPDADisplayStatus.HideStatus();
					m_sLastError = sExtension + " conversion failed.  " + sExtension + " file does not exist.";
					return 1;
				}
				if (m_bCompress)
				{
					m_oMUGPDADisplayStatus.DisplayStatus(this.Text, "Compressing Image");
					iRC = oHuffman.EncodeFile(m_sFileName + "." + sExtension, m_sFileName + "." + sExtension + ".cmp");
					if (iRC != 0)
					{
						m_oMUGPDADisplayStatus.HideStatus();
						m_sLastError = oHuffman.LastError();
						return 1;
					}
					if (!File.Exists(m_sFileName + "." + sExtension + ".cmp"))
					{
						m_oMUGPDADisplayStatus.HideStatus();
						m_sLastError = "Image Compression failed.  Compressed file does not exist.";
						return 1;
					}
				}
				if (m_bCompress)
				{
					oFile = new FileStream(m_sFileName + "." + sExtension + ".cmp", FileMode.Open, FileAccess.Read);
				}
				else
				{
					oFile = new FileStream(m_sFileName + "." + sExtension, FileMode.Open, FileAccess.Read);
				}

				sFunction = "new byte";
				// The whole chosen file, compressed or not, is loaded into one array.
				cFileContents = new byte[oFile.Length];

				sFunction = "read";
				oFile.Read(cFileContents, 0, (int)oFile.Length);

				sFunction = "close";
				oFile.Close();

				if (m_bReturnImageByteArrayToCaller)
				{
					m_oImageByteArray = cFileContents;
					m_sFinger = GetFingerForText(txtFinger.Text);
				}
				else if (!m_bReturnImageByteArrayToCaller)
				{
					// Enrollment uses the connection fields and record identifiers set by the
					// caller, plus the finger code and extension.
					m_oMUGPDADisplayStatus.DisplayStatus(this.Text, "Sending Print to Database");
					oSQLServer = new MUGPDACommXML.clsMUGPDACommXML();
					oSQLServer.CommURL = m_sCommURL;
					oSQLServer.SQLServer = m_sSQLServer;
					oSQLServer.DSN = m_sDSN;
					oSQLServer.DBUserName = m_sDBUserName;
					oSQLServer.DBPassword = m_sDBPassword;
					iRC = oSQLServer.EnrollFingerprint(m_sSite, m_sSI_ID, m_sUserName, m_sTop_D_ID, m_sParent_D_ID, m_sD_ID, m_sTop_R_ID, m_sParent_R_ID, m_sR_ID, m_sF_ID, m_sFI_ID, GetFingerForText(txtFinger.Text), sExtension, cFileContents);

					if (iRC != 0)
					{
						m_oMUGPDADisplayStatus.HideStatus();
						m_sLastError = oSQLServer.LastError();
						return 1;
					}
					// Set only after enrollment succeeds.
					m_bPrintsSaved = true;
				}
				m_oMUGPDADisplayStatus.HideStatus();
				return 0;
			}
			catch (Exception ex)
			{
				m_sLastError = "frmFingerImport.SaveFingerprint (" + sFunction + "): " + ex.Message;
				return 1;
			}
		}

		/// <summary>
		/// Both files are deleted first: File.Move fails if the target exists, and the moved file
		/// must come from this save.
		/// </summary>
		private int WriteCameraImageToFile()
		{
			int iRC = 0;
			string sFunction = "begin";

			try
			{
				if (File.Exists(m_sFileName + ".bmp")) { File.Delete(m_sFileName + ".bmp"); }
				if (File.Exists(m_sDeviceFingerFileName)) { File.Delete(m_sDeviceFingerFileName); }

				sFunction = "fnSaveToFileFP";
				iRC = fnSaveToFileFP();
				if (iRC != 0)
				{
					m_sLastError = "Error (fnSaveToFileFP): " + GetLastScannerError();
					return iRC;
				}

				sFunction = "move file";
				File.Move(m_sDeviceFingerFileName, m_sFileName + ".bmp");

				sFunction = "pb image";
				// The preview gets a copy, so the file is not held open for the next capture's delete.
				using (Bitmap oBitmap = new Bitmap(m_sFileName + ".bmp")) { pbImage.Image = new Bitmap(oBitmap); }
				
				sFunction = "done";
				return 0;
			}
			catch (OutOfMemoryException ex)
			{
				m_sLastError = "frmFingerImport.WriteCameraImageToFile (" + sFunction + "): Out of memory - " + ex.Message;
				return 1;
			}
			catch (Exception ex)
			{
				m_sLastError = "frmFingerImport.WriteCameraImageToFile (" + sFunction + "): " + ex.Message;
				return 1;
			}
		}

		/// <summary>
		/// Scores the saved bitmap. The caller uses only the score and minutiae count, and the
		/// bad-sector and other return values are discarded.
		/// </summary>
		private int ScoreFingerprint(ref Int64 lQualityScore, ref Int64 lMinutiaCount)
		{
			MUGPDAFPQualityCheck.clsMUGPDAFPQualityCheck oQualityCheck;
			string sFingerprintFile = "";
			Int64 lBadSectors = 0;
			Int64 lAppendixG0020ReturnCodes = 0;
			int iRC = 0;

			try
			{
				sFingerprintFile = m_sFileName + ".bmp";
				oQualityCheck = new MUGPDAFPQualityCheck.clsMUGPDAFPQualityCheck();
				iRC = oQualityCheck.QualityCheckFC2(sFingerprintFile, ref lQualityScore, ref lMinutiaCount, ref lBadSectors, ref lAppendixG0020ReturnCodes);
				if (iRC != 0)
				{
					m_sLastError = oQualityCheck.LastError();
					oQualityCheck = null;
					return 1;
				}
				oQualityCheck = null;
			}
			catch (Exception ex)
			{
				m_sLastError = "frmFingerImport.ScoreFingerprint: " + ex.Message;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// During live preview only the flag is set and TimerLive finishes the cancel while the
		/// dialog stays open. When idle the dialog closes, returning false in byte-array mode or
		/// the save status in database mode.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			int iRC;
			try
			{
				if (!btnCancel.Enabled) { return; }
				if (m_bLive)
				{
					m_bCancelled = true;
				}
				else
				{
					if (m_bReturnImageByteArrayToCaller)
					{
						m_bOK = false;
					}
					else
					{
						m_bOK = m_bPrintsSaved;
					}
					if (!m_bKeepAlive)
					{
						iRC = DeInitCamera();
						if (iRC != 0)
						{
							MessageBox.Show(m_sLastError, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
						}
					}
					this.Close();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("frmFingerImport.btnCancel_Click: " + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
			}
		}

		/// <summary>
		/// Enter always goes to OK. F5 goes to OK when a print is held and preview is off, and
		/// otherwise to Capture or Freeze. Both mark m_bOKClicked.
		/// </summary>
		private void DoKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == System.Windows.Forms.Keys.Enter)
			{
				e.Handled = true;
				m_bOKClicked = true;
				btnOK_Click(null, null);
				return;
			}
			if (e.KeyCode == System.Windows.Forms.Keys.F5)
			{
				if (m_bImageCaptured && !m_bLive)
				{
					e.Handled = true;
					m_bOKClicked = true;
					btnOK_Click(null, null);
					return;
				}
				e.Handled = true;
				m_bOKClicked = true;
				btnAction_Click(null, null);
				return;
			}
		}

		private void mnuAction_Click(object sender, System.EventArgs e)
		{
			// Menu entry with the same checks as the button.
			this.btnAction_Click(sender, e);
			return;
		}

		private void mnuCancel_Click(object sender, System.EventArgs e)
		{
			this.btnCancel_Click(sender, e);
			return;
		}

		/// <summary>
		/// The timer disables itself on entry so a slow capture cannot overlap the next tick. It is
		/// re-armed only when polling should continue.
		/// </summary>
		private void TimerLive_Tick(object sender, EventArgs e)
		{
			int iRC = 0;

			TimerLive.Enabled = false;
			try
			{
				iRC = CaptureOnePrint();
				if (iRC != 0)
				{
					// Any capture error leaves live mode, closes the camera and discards the preview,
					// and the user must press Capture to start again.
					pbImage.Image = null;
					
					m_bCancelled = false;

					m_bLive = false;
					m_bImageCaptured = false;
					m_iNumGoodPreviews = 0;
					// The close result is not checked on this error path.
					fnCloseCameraFP();

					lblStatus.Text = "";
					lblCaptured.Visible = false;
					lblScore.Visible = false;
					lblStatus.Visible = true;

					EnableButtons();
					MessageBox.Show(m_sLastError);
					return;
				}

				// A cancel request is handled only after the current frame's capture returns.
				if (m_bCancelled)
				{
					pbImage.Image = null;

					m_bCancelled = false;

					m_bLive = false;
					m_bImageCaptured = false;
					m_iNumGoodPreviews = 0;

					lblStatus.Text = "Cancelled";
					lblCaptured.Visible = false;
					lblScore.Visible = false;
					lblStatus.Visible = true;

					iRC = fnCloseCameraFP();
					if (iRC != 0)
					{
						m_sLastError = "Error closing camera";
						MessageBox.Show(m_sLastError);
						return;
					}
					EnableButtons();
				}
				else
				{
					if (chkAutoCapture.Checked)
					{
						if (m_iNumGoodPreviews >= m_iNumGoodPreviewsRequired)
						{
							lblStatus.Text = "Autocapturing ...";
							lblStatus.Refresh();
							// DoAction sees m_bLive and enough good frames, so it freezes, closes
							// the camera and stops the timer.
							iRC = DoAction();
							if (iRC != 0)
							{
								pbImage.Image = null;
								MessageBox.Show(m_sLastError);
								return;
							}
						}
						else
						{
							TimerLive.Interval = 10;
							TimerLive.Enabled = true;
						}
					}
					else
					{
						// With auto-capture off, polling continues until the user presses Freeze.
						TimerLive.Interval = 10;
						TimerLive.Enabled = true;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("frmFingerImport.TimerLive: " + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
			}
		}

		private void chkAutoCapture_CheckStateChanged(object sender, System.EventArgs e)
		{
			// Moves focus back to the form after the checkbox changes.
			this.Focus();
		}

		/// <summary>
		/// Linear search that returns an empty string for an unknown code. It needs m_cCodes to be
		/// filled first.
		/// </summary>
		private string GetTextForFinger(string sFinger)
		{
			foreach (MUGPDAClass.clsCode oCode in m_cCodes)
			{
				if (oCode.Code == sFinger) { return (oCode.Description); }
			}
			return ("");
		}

		private string GetFingerForText(string sText)
		{
			foreach (MUGPDAClass.clsCode oCode in m_cCodes)
			{
				if (oCode.Description == sText) { return (oCode.Code); }
			}
			return ("");
		}

		/// <summary>
		/// Pauses polling while the modal finger selector is open, then resumes it only if preview
		/// is still live. Cancelling the selector or choosing no finger keeps the current finger.
		/// </summary>
		private void txtFinger_Click(object sender, System.EventArgs e)
		{
			MUGPDAFingerSelect.clsMUGPDAFingerSelect oFingerSelect = new MUGPDAFingerSelect.clsMUGPDAFingerSelect();
			bool bOK = false;

			if (m_bOKClicked) { m_bOKClicked = false; return; }

			if (m_bLive)
			{
				TimerLive.Enabled = false;
			}
			oFingerSelect.Finger = GetFingerForText(txtFinger.Text);
			oFingerSelect.LimitFingers = m_bLimitFingers;
			oFingerSelect.LimitedFingers = m_sLimitedFingers;
			oFingerSelect.NumLimitedFingers = m_iNumLimitedFingers;
			bOK = oFingerSelect.Display();
			if (!bOK)
			{
				TimerLive.Enabled = m_bLive;
				return;
			}
			if (oFingerSelect.Finger == "")
			{
				TimerLive.Enabled = m_bLive;
				return;
			}
			txtFinger.Text = GetTextForFinger(oFingerSelect.Finger);
			TimerLive.Enabled = m_bLive;
		}

		private void pbImage_Click(object sender, EventArgs e)
		{
			// Clicking the image is another way to reveal the quality checkbox.
			lblQuality.Visible = true;
			chkQuality.Visible = true;
		}
	}
}
