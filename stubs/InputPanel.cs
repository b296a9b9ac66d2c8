// Stand-in for the handheld's soft keyboard (Microsoft.WindowsCE.Forms.InputPanel of the
// .NET Compact Framework), which a desktop does not have: it keeps the Enabled flag the
// dialog saves, turns off and restores, and shows nothing.
namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		public bool Enabled { get; set; }
	}
}
