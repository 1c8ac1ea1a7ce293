/*
 * A small fixed tool window with no control box and no taskbar button. Its one control is a label
 * that fills the client area and shows the message centred.
 */
using System;
using System.Windows.Forms;

namespace SoundLoader
{
	/// <summary>
	/// The small window that MainForm shows during long work. Controls[0] is the label with the
	/// message.
	/// </summary>
	public class TWaitWindow : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label messageLabel;

		public TWaitWindow()
		{
			InitializeComponent();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.messageLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// messageLabel
			// 
			this.messageLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// TWaitWindow
			// 
			this.ClientSize = new System.Drawing.Size(200, 40);
			this.ControlBox = false;
			this.Controls.Add(this.messageLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "TWaitWindow";
			this.ShowInTaskbar = false;
			this.Text = "SoundLoader";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
