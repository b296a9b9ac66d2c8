using System;
using System.Drawing;
using System.Windows.Forms;

namespace MUGPDADisplayStatus
{
	/// <summary>
	/// A small borderless window that shows the current step (e.g. "Initializing") over the dialog.
	/// </summary>
	public class clsMUGPDADisplayStatus
	{
		private Form m_oForm;
		private Label m_oLabel;

		public void DisplayStatus(string sTitle, string sStatus)
		{
			if (m_oForm == null || m_oForm.IsDisposed)
			{
				m_oForm = new Form();
				m_oForm.FormBorderStyle = FormBorderStyle.FixedToolWindow;
				m_oForm.StartPosition = FormStartPosition.CenterScreen;
				m_oForm.ClientSize = new Size(200, 40);
				m_oForm.ShowInTaskbar = false;
				m_oForm.TopMost = true;
				m_oLabel = new Label();
				m_oLabel.Dock = DockStyle.Fill;
				m_oLabel.Font = new Font("Tahoma", 10F, FontStyle.Bold);
				m_oLabel.TextAlign = ContentAlignment.MiddleCenter;
				m_oForm.Controls.Add(m_oLabel);
			}
			m_oForm.Text = sTitle;
			m_oLabel.Text = sStatus;
			m_oForm.Show();
			// Paint at once: the caller goes on with slow work without pumping messages.
			m_oForm.Refresh();
		}

		public void HideStatus()
		{
			if (m_oForm != null && !m_oForm.IsDisposed) { m_oForm.Hide(); }
		}
	}
}
