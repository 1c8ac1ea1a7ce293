/*
 * Checks how TOptions reads SoundLoader.cfg, the settings dialog opened from menuItem20, and
 * TDigitalTextBox. Each configuration row gives the file's lines joined by '|', the values
 * expected afterwards, the error shown if any, and whether the file remains. The defaults are
 * COM1, 19200 and level 300.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CommClass;
using SoundLoader;
using Xunit;

namespace Tests
{
	public class SettingsTests
	{
		const string Errors = "В файле конфигурации содержаться ошибки ";

		[Theory]
		[InlineData("Comm=COM5|CommSpeed=33600|NormalizeLevel=0700", "COM5", COMSpeed.s33600, 700, null, true)]
		[InlineData("CommSpeed=12345", "COM1", COMSpeed.s19200, 300, null, true)]
		[InlineData("Comm=COMX", "COM1", COMSpeed.s19200, 300, Errors + "(1)", true)]
		[InlineData("Comm=COM5|CommSpeed=1x200|NormalizeLevel=0700", "COM5", COMSpeed.s19200, 300, Errors + "(1)", false)]
		[InlineData("XommSpeed=19200", "COM1", COMSpeed.s19200, 300, Errors + "(3)", false)]
		[InlineData("NormalizeLevelX0300", "COM1", COMSpeed.s19200, 300, Errors + "(5)", false)]
		[InlineData("NormalizeLevel=0x00", "COM1", COMSpeed.s19200, 300, Errors + "(6)", false)]
		public void Configuration_file_lines(string lines, string comm, COMSpeed speed, int level, string error, bool kept)
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(lines.Split('|'));
				using (Dialogs d = new Dialogs())
				{
					TOptions options = new TOptions();
					// Comparing the three values as strings makes a single failure show all of
					// them.
					Assert.Equal(new[] { comm, speed.ToString(), level.ToString() },
							new[] { options.nComm, options.commSpeed.ToString(), options.normalizeLevel.ToString() });
					Assert.Equal(error == null ? new string[0] : new[] { error }, d.Messages);
					Assert.Equal(kept, File.Exists("SoundLoader.cfg"));
				}
			});
		}

		[Fact]
		public void Settings_offer_the_exchange_port_and_Apply_saves_them_for_the_next_start()
		{
			Ui.Run(() =>
			{
				// COM1 is configured, but only the exchange's COM2 ends up enabled and selected in
				// the dialog.
				Ui.NewFolder("Comm=COM1", "CommSpeed=33600", "NormalizeLevel=0300");
				Process ats = Ui.StartExchange("COM2");
				try
				{
					string wav = Wave.Write("two.wav", Wave.Tone(2));
					bool[] enabled = null, selected = null;
					string speed = null, level = null;
					Action<Form> answer = f =>
					{
						RadioButton[] ports = Enumerable.Range(1, 8).Select(i => Ui.Get<RadioButton>(f, "comm" + i + "RadioButton")).ToArray();
						enabled = ports.Select(p => p.Enabled).ToArray();
						selected = ports.Select(p => p.Checked).ToArray();
						speed = (string)Ui.Get<ComboBox>(f, "commSpeedComboBox").SelectedItem;
						TextBox box = Ui.Get<TextBox>(f, "tDigitalTextBox4");
						level = box.Text;
						// The level is changed before OK, so applying must save 1000.
						box.Text = "1000";
						Ui.Get<Button>(f, "okButton").PerformClick();
					};
					using (Dialogs d = new Dialogs(answer, wav))
					{
						MainForm form = new MainForm();
						form.Show();
						Ui.Click(form, "menuItem20");
						bool[] com2 = { false, true, false, false, false, false, false, false };
						Assert.Equal(com2, enabled);
						Assert.Equal(com2, selected);
						Assert.Equal("33600", speed);
						Assert.Equal("300", level);
						Assert.Equal(new[] { "Comm=COM2", "CommSpeed=33600", "NormalizeLevel=1000" }, File.ReadAllLines("SoundLoader.cfg"));
						// Status bar panel 3 shows the new port straight away.
						Assert.Equal("COM2", form.mainStatusBar.Panels[3].Text);

						Ui.Click(form, "menuItem4");
						Ui.Click(form, "menuItem5");
						// Compressing now uses the level just saved.
						Assert.Contains("  RIFF, A-law, 8 bit, 8 kHz, MONO, коэфф. нормализации - 1000", MainFormTests.Lines(form));
						form.Close();
						// A new TOptions reads the saved file back, with the speed still 33600.
						Assert.Equal(COMSpeed.s33600, new TOptions().commSpeed);
						Assert.Empty(d.Messages);
					}
				}
				finally
				{
					Ui.Stop(ats);
				}
			});
		}

		[Fact]
		public void Settings_without_a_port_say_so_and_Apply_keeps_the_speed()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(MainFormTests.Cfg);
				using (Dialogs d = new Dialogs(f => Ui.Get<Button>(f, "okButton").PerformClick()))
				{
					MainForm form = new MainForm();
					form.Show();
					Ui.Click(form, "menuItem20");
					// With no port to offer, the dialog says so, and OK then leaves the
					// configuration file exactly as it was.
					Assert.Equal(new[] { "У Вас нет ни одного доступного СОМ-порта" }, d.Messages);
					Assert.Equal(MainFormTests.Cfg, File.ReadAllLines("SoundLoader.cfg"));
					form.Close();
				}
			});
		}

		/// <summary>
		/// Puts the caret at the end, calls the protected OnKeyPress by reflection and reports
		/// whether the key was swallowed.
		/// </summary>
		static bool Refused(TextBox box, string text, char key)
		{
			box.Text = text;
			box.SelectionStart = text.Length;
			KeyPressEventArgs e = new KeyPressEventArgs(key);
			Ui.Call(box, "OnKeyPress", e);
			return e.Handled;
		}

		[Fact]
		public void Level_box_takes_digits_up_to_its_maximum()
		{
			Ui.Run(() =>
			{
				TDigitalTextBox.TDigitalTextBox box = new TDigitalTextBox.TDigitalTextBox();
				box.Max = 5000;
				// 500 plus 0 gives 5000, which equals Max and is taken, while 5000 plus 1 gives
				// 50001 and is refused. A letter is refused, and backspace passes because control
				// characters are never checked.
				Assert.False(Refused(box, "500", '0'));
				Assert.True(Refused(box, "500", 'x'));
				Assert.True(Refused(box, "5000", '1'));
				Assert.False(Refused(box, "5000", '\b'));
			});
		}
	}
}
