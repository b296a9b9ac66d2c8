using System;
using System.Drawing;
using System.Windows.Forms;

namespace MUGPDADisplayStatus
{
	/// <summary>
	/// Shows the current step (e.g. "Initializing") in a small bordered box over the form opened last.
	/// The box lives inside that form rather than in a window of its own: under Mono a window shown
	/// over a modal dialog keeps the keyboard from the dialog.
	/// </summary>
	public class clsMUGPDADisplayStatus
	{
		private Label m_lblStatus;

		public void DisplayStatus(string sTitle, string sStatus)
		{
			if (Application.OpenForms.Count == 0) { return; }
			Form oForm = Application.OpenForms[Application.OpenForms.Count - 1];
			if (m_lblStatus == null)
			{
				m_lblStatus = new Label();
				m_lblStatus.BorderStyle = BorderStyle.FixedSingle;
				m_lblStatus.BackColor = SystemColors.Info;
				m_lblStatus.Font = new Font("Tahoma", 9F, FontStyle.Bold);
				m_lblStatus.TextAlign = ContentAlignment.MiddleCenter;
				m_lblStatus.Size = new Size(200, 50);
			}
			if (m_lblStatus.Parent != oForm) { oForm.Controls.Add(m_lblStatus); }
			m_lblStatus.Location = new Point((oForm.ClientSize.Width - m_lblStatus.Width) / 2, (oForm.ClientSize.Height - m_lblStatus.Height) / 2);
			m_lblStatus.Text = sTitle + "\n" + sStatus;
			m_lblStatus.BringToFront();
			// Paint at once: the caller goes on with slow work without pumping messages.
			m_lblStatus.Refresh();
		}

		public void HideStatus()
		{
			if (m_lblStatus != null && m_lblStatus.Parent != null) { m_lblStatus.Parent.Controls.Remove(m_lblStatus); }
		}
	}
}
