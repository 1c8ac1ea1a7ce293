/*
 * Keeps the program's COM-port, port-speed and normalization settings in a SoundLoader.cfg text
 * file in the current directory, and lets the user edit them in a dialog. TOptions reads the file
 * when it is constructed, or writes a default file if there is none. Its SaveParam writes the
 * values back in the same key=value form the reader parses. TOptionsForm builds its own TOptions,
 * fills its controls on Load from that object and from the port list CHiLevelIO reports, and
 * copies them back and saves on apply. TRecoveryFormsParam saves and restores one form's window
 * state, position and size in a file named after the form.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using HiLevelIO;
using Types;
using TDigitalTextBox;
using System.Text;


namespace SoundLoader
{
	/// <summary>
	/// Settings object: the constructor loads the file, and SaveParam persists the fields the
	/// caller has changed.
	/// </summary>
	public class TOptions
	{
		public ushort normalizeLevel;
		public string nComm;
		public string startDir;
		public string cfgFileName;
		public CommClass.COMSpeed commSpeed;

		public TOptions()
		{
			nComm = "COM1";
			normalizeLevel = 300;
			commSpeed = CommClass.COMSpeed.s19200;

			// startDir is the current directory, so the relative File.Exists check below looks at
			// the same file as cfgFileName.
			startDir = System.IO.Directory.GetCurrentDirectory();
			cfgFileName = startDir + "\\SoundLoader.cfg";

			if(File.Exists("SoundLoader.cfg"))
			{
				StreamReader SR=new StreamReader(cfgFileName,System.Text.Encoding.GetEncoding(1251));
				string S;
				while((S=SR.ReadLine())!=null) 
				{
					// Strips every space, so "Comm = COM3" reads as "Comm=COM3" and the line
					// length alone picks the key.
					while(S.IndexOf(" ")>=0)
					{
						int i = S.IndexOf(" ");
						S=S.Remove(i,1);
					}

					// Each key has a fixed line length: 9 for "Comm=COM3", 15 for
					// "CommSpeed=19200", 19 for "NormalizeLevel=0300". Lines of any other length
					// are skipped, and their fields keep the defaults set above.
					switch (S.Length)
					{
						case 9:
							// Only one digit fits, so COM1 to COM9. A bad Comm line only warns and
							// reading goes on, unlike the other keys.
							if ((S.Substring(0,8) == "Comm=COM") && (char.IsDigit(S[8])))
							{
								nComm = "COM" + S[8].ToString();
							}
							else
							{
								MessageBox.Show("В файле конфигурации содержаться ошибки (1)");
							}
							break;
						case 15:
							if (S.Substring(0,10) == "CommSpeed=")
							{
								try
								{
									// The value is the enum's numeric value, as SaveParam writes
									// it. A number that is neither speed is ignored and the
									// default stays. Non-numeric text throws, and the handler
									// deletes the file.
									if ((Convert.ToUInt16(S.Substring(10,5)) == (ushort)CommClass.COMSpeed.s19200) ||
										(Convert.ToUInt16(S.Substring(10,5)) == (ushort)CommClass.COMSpeed.s33600))
									{
										commSpeed = (CommClass.COMSpeed)Convert.ToInt32(S.Substring(10,5));
									}
								}
								catch(Exception)
								{
									// Deleting the file means the next construction takes the
									// first-run path and writes defaults. Fields read before the
									// bad line keep their loaded values.
									MessageBox.Show("В файле конфигурации содержаться ошибки (1)");
									SR.Close();
									File.Delete("SoundLoader.cfg");
									return;
								}
							}
							else
							{
								MessageBox.Show("В файле конфигурации содержаться ошибки (3)");
								SR.Close();
								File.Delete("SoundLoader.cfg");
								return;
							}
							break;
						case 19:
							if (S.Substring(0, 15) == "NormalizeLevel=")
							{
								try
								{
									 // Exactly four digits are taken, which is why SaveParam pads
									 // with zeros. Levels of 10000 or more would give a
									 // 20-character line and be skipped.
									 normalizeLevel = Convert.ToUInt16(S.Substring(15, 4));
								}
								catch (Exception)
								{
									MessageBox.Show("В файле конфигурации содержаться ошибки (6)"); 
									SR.Close();
									File.Delete("SoundLoader.cfg");
									return;
								}
							}
							else
							{
								MessageBox.Show("В файле конфигурации содержаться ошибки (5)");
								SR.Close();
								File.Delete("SoundLoader.cfg");
								return;
							}
							break;
					}
				}
				SR.Close();
				return;
			}
			else // нет файла настроек.
			{
				try
				{				
					MessageBox.Show("Нет файла конфигурации. Возможно, это первый запуск программы. По умолчанию, для связи с АТС установлен 1-й СОМ-порт.", "Уведомление");					
					StreamWriter SW=new StreamWriter(cfgFileName);
					SW.WriteLine("Comm=COM1");
					// "NormalizeLevel=300" is 18 characters, so on the next read it matches no
					// case, and the default 300 applies anyway.
					SW.WriteLine("CommSpeed=19200");
					SW.WriteLine("NormalizeLevel=300");
					SW.Close();
				}		
				catch(Exception e)
				{
					MessageBox.Show(e.Message);
				}
			}
		}

		public void SaveParam()
		{
			StreamWriter SW=null;
			try 
			{
				SW=new StreamWriter(cfgFileName,false);
				SW.WriteLine("Comm=" + nComm);
				// Written as the enum's number so the constructor can compare it against the two
				// speed values.
				SW.WriteLine("CommSpeed=" + (int)commSpeed);
				string lvl = Convert.ToString(normalizeLevel);
				// Left-pads to four digits: 300 becomes "0300", giving the 19-character line the
				// reader expects.
				while (lvl.Length < 4)
				{
					lvl = lvl.Insert(0, "0");			
				}
				SW.WriteLine("NormalizeLevel=" + lvl);
				SW.Close();
			}
			catch(Exception e)
			{
				// The file is released; closing may fail again on what could not be written.
				if (SW!=null)
					try { SW.Close(); } catch(Exception) {}
				MessageBox.Show(e.Message);
			}
		}
	}

	/// <summary>
	/// Dialog that edits a TOptions. The changes reach the file only through okButton_Click.
	/// </summary>
	public class TOptionsForm : System.Windows.Forms.Form
	{	
		public TOptions options;
		public CHiLevelIO hiLevelIO;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.GroupBox nCommGroupBox;
		private System.Windows.Forms.RadioButton comm8RadioButton;
		private System.Windows.Forms.RadioButton comm7RadioButton;
		private System.Windows.Forms.RadioButton comm6RadioButton;
		private System.Windows.Forms.RadioButton comm5RadioButton;
		private System.Windows.Forms.RadioButton comm4RadioButton;
		private System.Windows.Forms.RadioButton comm3RadioButton;
		private System.Windows.Forms.RadioButton comm2RadioButton;
		private System.Windows.Forms.RadioButton comm1RadioButton;
		private TDigitalTextBox.TDigitalTextBox tDigitalTextBox1;
		private TDigitalTextBox.TDigitalTextBox tDigitalTextBox2;
		private TDigitalTextBox.TDigitalTextBox tDigitalTextBox4;
		private System.Windows.Forms.Button refreshButton;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.GroupBox commSpeedGroupBox;
		private System.Windows.Forms.ComboBox commSpeedComboBox;

		// Required designer variable.
		private System.ComponentModel.IContainer components = null;

		public TOptionsForm()
		{
			// Required for Windows Form Designer support
			InitializeComponent();
			// Constructing TOptions reads the configuration file here, and may show its messages
			// before the form is shown.
			options=new TOptions();
		}		

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(TOptionsForm));
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.tDigitalTextBox4 = new TDigitalTextBox.TDigitalTextBox();
			this.tDigitalTextBox2 = new TDigitalTextBox.TDigitalTextBox();
			this.tDigitalTextBox1 = new TDigitalTextBox.TDigitalTextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.nCommGroupBox = new System.Windows.Forms.GroupBox();
			this.comm8RadioButton = new System.Windows.Forms.RadioButton();
			this.comm7RadioButton = new System.Windows.Forms.RadioButton();
			this.comm6RadioButton = new System.Windows.Forms.RadioButton();
			this.comm5RadioButton = new System.Windows.Forms.RadioButton();
			this.comm4RadioButton = new System.Windows.Forms.RadioButton();
			this.comm3RadioButton = new System.Windows.Forms.RadioButton();
			this.comm2RadioButton = new System.Windows.Forms.RadioButton();
			this.comm1RadioButton = new System.Windows.Forms.RadioButton();
			this.refreshButton = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.commSpeedGroupBox = new System.Windows.Forms.GroupBox();
			this.commSpeedComboBox = new System.Windows.Forms.ComboBox();
			this.groupBox2.SuspendLayout();
			this.nCommGroupBox.SuspendLayout();
			this.commSpeedGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.tDigitalTextBox4);
			this.groupBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.groupBox2.Location = new System.Drawing.Point(8, 116);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(273, 48);
			this.groupBox2.TabIndex = 7;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Коффициент нормализации ( < 5000)";
			this.groupBox2.Enter += new System.EventHandler(this.groupBox2_Enter);
			// 
			// tDigitalTextBox4
			// 
			this.tDigitalTextBox4.Location = new System.Drawing.Point(12, 19);
			this.tDigitalTextBox4.Max = 5000;
			this.tDigitalTextBox4.Min = 0;
			this.tDigitalTextBox4.Name = "tDigitalTextBox4";
			this.tDigitalTextBox4.TabIndex = 0;
			this.tDigitalTextBox4.Text = "";
			// 
			// tDigitalTextBox2
			// 
			this.tDigitalTextBox2.BackColor = System.Drawing.SystemColors.Window;
			this.tDigitalTextBox2.Location = new System.Drawing.Point(16, 16);
			this.tDigitalTextBox2.Max = 100;
			this.tDigitalTextBox2.Min = 0;
			this.tDigitalTextBox2.Name = "tDigitalTextBox2";
			this.tDigitalTextBox2.TabIndex = 0;
			this.tDigitalTextBox2.Text = "";
			// 
			// tDigitalTextBox1
			// 
			this.tDigitalTextBox1.BackColor = System.Drawing.SystemColors.Window;
			this.tDigitalTextBox1.Location = new System.Drawing.Point(32, 16);
			this.tDigitalTextBox1.Max = 100;
			this.tDigitalTextBox1.Min = 0;
			this.tDigitalTextBox1.Name = "tDigitalTextBox1";
			this.tDigitalTextBox1.TabIndex = 0;
			this.tDigitalTextBox1.Text = "";
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(184, 173);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(96, 23);
			this.okButton.TabIndex = 6;
			this.okButton.Text = "Применить";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(8, 173);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(64, 23);
			this.cancelButton.TabIndex = 5;
			this.cancelButton.Text = "Уйти";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// nCommGroupBox
			// 
			this.nCommGroupBox.Controls.Add(this.comm8RadioButton);
			this.nCommGroupBox.Controls.Add(this.comm7RadioButton);
			this.nCommGroupBox.Controls.Add(this.comm6RadioButton);
			this.nCommGroupBox.Controls.Add(this.comm5RadioButton);
			this.nCommGroupBox.Controls.Add(this.comm4RadioButton);
			this.nCommGroupBox.Controls.Add(this.comm3RadioButton);
			this.nCommGroupBox.Controls.Add(this.comm2RadioButton);
			this.nCommGroupBox.Controls.Add(this.comm1RadioButton);
			this.nCommGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.nCommGroupBox.Location = new System.Drawing.Point(8, 4);
			this.nCommGroupBox.Name = "nCommGroupBox";
			this.nCommGroupBox.Size = new System.Drawing.Size(272, 67);
			this.nCommGroupBox.TabIndex = 4;
			this.nCommGroupBox.TabStop = false;
			this.nCommGroupBox.Text = "Номер СОМ-порта";
			this.nCommGroupBox.Enter += new System.EventHandler(this.nCommGroupBox_Enter);
			// 
			// comm8RadioButton
			// 
			this.comm8RadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.comm8RadioButton.Location = new System.Drawing.Point(200, 40);
			this.comm8RadioButton.Name = "comm8RadioButton";
			this.comm8RadioButton.Size = new System.Drawing.Size(64, 24);
			this.comm8RadioButton.TabIndex = 7;
			this.comm8RadioButton.Text = "COM8";
			// 
			// comm7RadioButton
			// 
			this.comm7RadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.comm7RadioButton.Location = new System.Drawing.Point(200, 20);
			this.comm7RadioButton.Name = "comm7RadioButton";
			this.comm7RadioButton.Size = new System.Drawing.Size(56, 16);
			this.comm7RadioButton.TabIndex = 6;
			this.comm7RadioButton.Text = "COM7";
			// 
			// comm6RadioButton
			// 
			this.comm6RadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.comm6RadioButton.Location = new System.Drawing.Point(136, 40);
			this.comm6RadioButton.Name = "comm6RadioButton";
			this.comm6RadioButton.Size = new System.Drawing.Size(56, 24);
			this.comm6RadioButton.TabIndex = 5;
			this.comm6RadioButton.Text = "COM6";
			// 
			// comm5RadioButton
			// 
			this.comm5RadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.comm5RadioButton.Location = new System.Drawing.Point(136, 16);
			this.comm5RadioButton.Name = "comm5RadioButton";
			this.comm5RadioButton.Size = new System.Drawing.Size(56, 24);
			this.comm5RadioButton.TabIndex = 4;
			this.comm5RadioButton.Text = "COM5";
			// 
			// comm4RadioButton
			// 
			this.comm4RadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.comm4RadioButton.Location = new System.Drawing.Point(72, 40);
			this.comm4RadioButton.Name = "comm4RadioButton";
			this.comm4RadioButton.Size = new System.Drawing.Size(64, 24);
			this.comm4RadioButton.TabIndex = 3;
			this.comm4RadioButton.Text = "COM4";
			// 
			// comm3RadioButton
			// 
			this.comm3RadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.comm3RadioButton.Location = new System.Drawing.Point(72, 16);
			this.comm3RadioButton.Name = "comm3RadioButton";
			this.comm3RadioButton.Size = new System.Drawing.Size(64, 24);
			this.comm3RadioButton.TabIndex = 2;
			this.comm3RadioButton.Text = "COM3";
			// 
			// comm2RadioButton
			// 
			this.comm2RadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.comm2RadioButton.Location = new System.Drawing.Point(8, 40);
			this.comm2RadioButton.Name = "comm2RadioButton";
			this.comm2RadioButton.Size = new System.Drawing.Size(64, 24);
			this.comm2RadioButton.TabIndex = 1;
			this.comm2RadioButton.Text = "COM2";
			// 
			// comm1RadioButton
			// 
			this.comm1RadioButton.Checked = true;
			this.comm1RadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.comm1RadioButton.Location = new System.Drawing.Point(8, 16);
			this.comm1RadioButton.Name = "comm1RadioButton";
			this.comm1RadioButton.Size = new System.Drawing.Size(64, 24);
			this.comm1RadioButton.TabIndex = 0;
			this.comm1RadioButton.TabStop = true;
			this.comm1RadioButton.Text = "COM1";
			// 
			// refreshButton
			// 
			this.refreshButton.Location = new System.Drawing.Point(80, 173);
			this.refreshButton.Name = "refreshButton";
			this.refreshButton.Size = new System.Drawing.Size(95, 23);
			this.refreshButton.TabIndex = 8;
			this.refreshButton.Text = "Обновить";
			this.toolTip1.SetToolTip(this.refreshButton, "Обновить информацию о СОМ-портах");
			this.refreshButton.Click += new System.EventHandler(this.refreshButton_Click);
			// 
			// commSpeedGroupBox
			// 
			this.commSpeedGroupBox.Controls.Add(this.commSpeedComboBox);
			this.commSpeedGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.commSpeedGroupBox.Location = new System.Drawing.Point(8, 72);
			this.commSpeedGroupBox.Name = "commSpeedGroupBox";
			this.commSpeedGroupBox.Size = new System.Drawing.Size(272, 42);
			this.commSpeedGroupBox.TabIndex = 9;
			this.commSpeedGroupBox.TabStop = false;
			this.commSpeedGroupBox.Text = "Скорость обмена по СОМ-порту";
			this.commSpeedGroupBox.Enter += new System.EventHandler(this.commSpeedGroupBox_Enter);
			// 
			// commSpeedComboBox
			// 
			this.commSpeedComboBox.DisplayMember = "1";
			this.commSpeedComboBox.Enabled = false;
			this.commSpeedComboBox.Items.AddRange(new object[] {
																   "19200",
																   "33600"});
			this.commSpeedComboBox.Location = new System.Drawing.Point(13, 15);
			this.commSpeedComboBox.Name = "commSpeedComboBox";
			this.commSpeedComboBox.Size = new System.Drawing.Size(121, 21);
			this.commSpeedComboBox.TabIndex = 0;
			// 
			// TOptionsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(287, 199);
			this.Controls.Add(this.commSpeedGroupBox);
			this.Controls.Add(this.refreshButton);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.nCommGroupBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "TOptionsForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Настройки программы";
			this.Load += new System.EventHandler(this.TOptionsForm_Load);
			this.groupBox2.ResumeLayout(false);
			this.nCommGroupBox.ResumeLayout(false);
			this.commSpeedGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		private void nCommGroupBox_Enter(object sender, System.EventArgs e)
		{
		
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			// The text box accepts 0 to 5000, so the value fits the ushort field.
			options.normalizeLevel = Convert.ToUInt16(tDigitalTextBox4.Text);        
            // Radio buttons in one group box exclude each other, so at most one of these
            // assignments applies.
            if (comm1RadioButton.Checked) 
			{
				options.nComm = "COM1";
			}
			if (comm2RadioButton.Checked) 
			{
				options.nComm = "COM2";
			}
			if (comm3RadioButton.Checked) 
			{
				options.nComm = "COM3";
			}
			if (comm4RadioButton.Checked) 
			{
				options.nComm = "COM4";
			}
			if (comm5RadioButton.Checked) 
			{
				options.nComm = "COM5";
			}
			if (comm6RadioButton.Checked) 
			{
				options.nComm = "COM6";
			}
			if (comm7RadioButton.Checked) 
			{
				options.nComm = "COM7";
			}
			if (comm8RadioButton.Checked) 
			{
				options.nComm = "COM8";
			}

			// The speed is read back from the combo text. With no port available the combo has no
			// selected item, and the speed stays as it was.
			if (this.commSpeedComboBox.SelectedItem != null)
				options.commSpeed = (CommClass.COMSpeed)Convert.ToInt32(this.commSpeedComboBox.SelectedItem.ToString());
			options.SaveParam();
			Close();
		}

		/// <summary>
		/// Enables one radio button per COM port that CHiLevelIO lists, then selects the saved port
		/// and speed, falling back to an available port.
		/// </summary>
		private void RefreshCommInfo()
		{
			
			// Created lazily, so the refresh button reuses the same instance.
			if (hiLevelIO == null)
			{
				hiLevelIO = new CHiLevelIO();
			}

			TStringList lst = this.hiLevelIO.GetCOMPortList();

			string Comm;
			string S;
			for (int i = 1; i < 9; ++i)
			{
				Comm = "comm" + i.ToString();
				S = "COM" + i.ToString();

				foreach (Control c in this.nCommGroupBox.Controls)
				{
					// The first five characters of a name like "comm3RadioButton" are "comm3",
					// matching the loop's number.
					if (c is RadioButton && c.Name.Substring(0,5) == Comm)
					{						
						c.Enabled = (!(lst.FindIndexOf(S, 0) == -1));
					}
				}				
			}

			
			bool allDisable = true;

			foreach (Control c in this.nCommGroupBox.Controls)
			{
				if (c is RadioButton && c.Enabled)
				{						
					allDisable = false;
				}
			}				

			if (allDisable)
			{
				MessageBox.Show("У Вас нет ни одного доступного СОМ-порта", "ВНИМАНИЕ !");
				// Returns before the speed is selected, which leaves the combo box with no
				// selection.
				return;
			}
			
			if (options.nComm == "COM1") 
			{ 
				this.comm1RadioButton.Checked = true;						
			}
			if (options.nComm == "COM2") 
			{ 
				this.comm2RadioButton.Checked = true; 
			}
			if (options.nComm == "COM3") 
			{ 
				this.comm3RadioButton.Checked = true;   	     
			}
			if (options.nComm == "COM4") 
			{ 
				this.comm4RadioButton.Checked = true; 
			}
			if (options.nComm == "COM5") 
			{ 
				this.comm5RadioButton.Checked = true;     
			}
			if (options.nComm == "COM6") 
			{ 
				this.comm6RadioButton.Checked = true;   	     
			}
			if (options.nComm == "COM7") 
			{ 
				this.comm7RadioButton.Checked = true; 
			}
			if (options.nComm == "COM8") 
			{ 
				this.comm8RadioButton.Checked = true; 
			}

			foreach (Control c in this.nCommGroupBox.Controls)
			{
				// The saved port is unavailable. Every enabled button is checked in turn, so the
				// last one in Controls order wins. Controls were added from COM8 down to COM1, so
				// the lowest enabled port ends selected. Example: saved COM3 with COM2 and COM5
				// present ends on COM2.
				if ((c is RadioButton) && (((RadioButton)c).Checked) && (!c.Enabled))
				{
					foreach (Control cc in this.nCommGroupBox.Controls)
					{
						if (cc is RadioButton && cc.Enabled)
						{
							((RadioButton)cc).Checked = true;
							// The character at index 4 of "comm5RadioButton" is '5', giving
							// "COM5".
							options.nComm = "COM" + cc.Name.Substring(4,1);
						}
					}
				}
			}

			// Combo index 0 is "19200" and index 1 is "33600", matching the designer's item order.
			// Other speeds leave it unselected.
			switch (options.commSpeed) 
			{
				case CommClass.COMSpeed.s19200: { this.commSpeedComboBox.SelectedIndex = 0; break;}
				case CommClass.COMSpeed.s33600: { this.commSpeedComboBox.SelectedIndex = 1; break;}
				default : break;
			}
		}

		private void TOptionsForm_Load(object sender, System.EventArgs e)
		{
			// Fills the level before the refresh, which can return early when no port is
			// available.
			this.tDigitalTextBox4.Text = Convert.ToString(options.normalizeLevel);
			this.RefreshCommInfo();
		}

		private void refreshButton_Click(object sender, System.EventArgs e)
		{
			this.RefreshCommInfo();

		}

		private void groupBox2_Enter(object sender, System.EventArgs e)
		{
		
		}

		private void commSpeedGroupBox_Enter(object sender, System.EventArgs e)
		{
		
		}
	}

	/// <summary>
	/// Persists a form's window state and bounds in a file named after form.Name in the start
	/// directory, with no extension.
	/// </summary>
	public class TRecoveryFormsParam
	{
		private string fName_;
		private System.Windows.Forms.Form form;

		public TRecoveryFormsParam(TOptions options,System.Windows.Forms.Form form)
		{
			fName_=options.startDir+"\\"+form.Name;
			this.form=form;
		}

		public void SaveParam() 
		{
			try 
			{
				// Five lines in fixed order: state, top, left, width, height. LoadParam reads them
				// back in the same order.
				StreamWriter SW=new StreamWriter(fName_);
				SW.WriteLine(form.WindowState.ToString());	
				SW.WriteLine(form.Top);
				SW.WriteLine(form.Left);
				SW.WriteLine(form.Width);
				SW.WriteLine(form.Height);
				SW.Close();
			}
			catch(Exception E) 
			{
				MessageBox.Show(E.ToString());
			}
		}

		public void LoadParam() 
		{
			StreamReader SR=null;
			try 
			{
				SR=new StreamReader(fName_);
				string S=SR.ReadLine();
				if(S=="Normal") form.WindowState=FormWindowState.Normal;
				if(S=="Maximized") form.WindowState=FormWindowState.Maximized;
				if(S=="Minimized") form.WindowState=FormWindowState.Minimized;
				// Convert.ToInt16 throws on values outside -32768 to 32767 or on a missing line.
				// The catch then leaves any fields already applied in place.
				form.Top=Convert.ToInt16(SR.ReadLine());
				form.Left=Convert.ToInt16(SR.ReadLine());
				form.Width=Convert.ToInt16(SR.ReadLine());
				form.Height=Convert.ToInt16(SR.ReadLine());
				// The saved place stands, where the start position would otherwise be applied after Load.
				form.StartPosition=FormStartPosition.Manual;
				SR.Close();
			}
			catch(Exception E)  
			{
				if (SR!=null) SR.Close();
				// A missing file, as on first run, passes silently. This depends on the exception
				// message text. Other errors are shown.
				if (E.Message.IndexOf("Could not find file")==-1)
					MessageBox.Show(E.Message);
			}
		}

	}
}
