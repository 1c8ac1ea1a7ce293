/*
 * A fixed-size About dialog centred on its parent. Its label joins the program name with
 * Application.ProductVersion, and OK or Enter closes it.
 */
using System;
using System.Windows.Forms;

namespace SoundLoader
{
	/// <summary>
	/// Help → About: the program's name and version.
	/// </summary>
	public class TAbout : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.Button okButton;

		public TAbout()
		{
			InitializeComponent();
			// This runs after InitializeComponent because that call creates the label.
			this.nameLabel.Text = "SoundLoader ver. " + Application.ProductVersion;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.nameLabel = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// nameLabel
			// 
			this.nameLabel.Location = new System.Drawing.Point(8, 12);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Size = new System.Drawing.Size(264, 20);
			this.nameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(100, 44);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(80, 23);
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// TAbout
			// 
			this.AcceptButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(280, 76);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.nameLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TAbout";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "О программе";
			this.ResumeLayout(false);
		}
		#endregion

		private void okButton_Click(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
