using System;
using System.Windows.Forms;

namespace TDigitalTextBox
{
	/// <summary>
	/// A text box for a whole number: it takes digits only, and refuses a keystroke that would
	/// take the number past Max.
	/// </summary>
	public class TDigitalTextBox : System.Windows.Forms.TextBox
	{
		public int Min;
		public int Max;

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			if (!char.IsControl(e.KeyChar))
			{
				// The text as it would stand with the typed digit in place of the selection.
				string s = Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, e.KeyChar.ToString());
				long n;
				if (!char.IsDigit(e.KeyChar) || !long.TryParse(s, out n) || n > Max)
					e.Handled = true;
			}
			base.OnKeyPress(e);
		}
	}
}
