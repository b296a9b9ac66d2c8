/*
 * Shows a modal list of fingers that is rebuilt on every Display call. The caller sets Finger and
 * the limit fields first, then reads Finger back after a true return. Cancel, or Escape through
 * CancelButton, returns false and leaves Finger untouched. The list items are clsCode objects, so
 * the list shows their descriptions while Code holds the value handed back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MUGPDAClass;

namespace MUGPDAFingerSelect
{
	/// <summary>
	/// Modal finger picker: lists the ten finger codes by description, or only the first
	/// NumLimitedFingers of LimitedFingers when LimitFingers is set, with Finger selected.
	/// </summary>
	public class clsMUGPDAFingerSelect
	{
		public string Finger = "";
		public bool LimitFingers;
		public string[] LimitedFingers;
		public int NumLimitedFingers;

		/// <summary>
		/// The two arrays run in parallel: index i of m_sCodes pairs with index i of
		/// m_sDescriptions, and C_ID becomes i + 1, so "LT" has C_ID 1.
		/// </summary>
		private static readonly string[] m_sCodes = { "LT", "LI", "LM", "LR", "LL", "RT", "RI", "RM", "RR", "RL" };
		private static readonly string[] m_sDescriptions = { "Left Thumb", "Left Index", "Left Middle", "Left Ring", "Left Little", "Right Thumb", "Right Index", "Right Middle", "Right Ring", "Right Little" };

		public bool Display()
		{
			using (Form oForm = new Form())
			{
				ListBox lstFingers = new ListBox();
				Button btnOK = new Button();
				Button btnCancel = new Button();
				clsCode oCode;

				oForm.Text = "Select Finger";
				oForm.ClientSize = new Size(240, 268);
				oForm.ControlBox = false;
				lstFingers.Name = "lstFingers";
				lstFingers.Font = new Font("Tahoma", 12F, FontStyle.Regular);
				lstFingers.Location = new Point(4, 4);
				lstFingers.Size = new Size(232, 220);
				for (int i = 0; i < m_sCodes.Length; i++)
				{
					// Only the first NumLimitedFingers entries of LimitedFingers are searched, so
					// that count must not exceed the array's length. For example, {"LI","RI","LT"}
					// with a count of 2 lists Left Index and Right Index but not Left Thumb.
					if (LimitFingers && Array.IndexOf(LimitedFingers, m_sCodes[i], 0, NumLimitedFingers) < 0) { continue; }
					oCode = new clsCode();
					oCode.C_ID = (i + 1).ToString();
					oCode.Code = m_sCodes[i];
					oCode.Description = m_sDescriptions[i];
					lstFingers.Items.Add(oCode);
					// A Finger that is unknown or filtered out leaves nothing selected.
					if (oCode.Code == Finger) { lstFingers.SelectedItem = oCode; }
				}
				btnOK.Name = "btnOK";
				btnOK.Text = "OK";
				btnOK.DialogResult = DialogResult.OK;
				btnOK.Location = new Point(4, 232);
				btnCancel.Name = "btnCancel";
				btnCancel.Text = "Cancel";
				btnCancel.DialogResult = DialogResult.Cancel;
				btnCancel.Location = new Point(160, 232);
				oForm.Controls.AddRange(new Control[] { lstFingers, btnOK, btnCancel });
				oForm.AcceptButton = btnOK;
				oForm.CancelButton = btnCancel;
				// OK comes from the OK button or from Enter through AcceptButton; anything else
				// returns false before Finger is read.
				if (oForm.ShowDialog() != DialogResult.OK) { return false; }
				// OK with nothing selected hands back an empty code, which leaves the finger as it was.
				Finger = lstFingers.SelectedItem == null ? "" : ((clsCode)lstFingers.SelectedItem).Code;
				return true;
			}
		}
	}
}
