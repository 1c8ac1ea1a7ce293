/*
 * Drives MainForm through its menu items, reached by field name through Ui. It checks the info
 * list, the arrays pcmArr, pcmNormalArr and aLawArr, the files written and the messages that
 * Dialogs collects. Each test runs in a new folder, most of them with Cfg as SoundLoader.cfg.
 * Open(true) is the common path: it opens a wav, then normalizes and compresses it. A two-second
 * Wave.Tone yields 16000 samples in pcmArr.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SoundLoader;
using Xunit;

namespace Tests
{
	public class MainFormTests
	{
		/// <summary>
		/// COM1 runs no exchange in these tests, and the level 0300 is read as 300.
		/// </summary>
		public static readonly string[] Cfg = { "Comm=COM1", "CommSpeed=19200", "NormalizeLevel=0300" };

		public static string[] Lines(MainForm form)
		{
			return Ui.Get<ListBox>(form, "infoListBox").Items.Cast<string>().ToArray();
		}

		/// <summary>
		/// A main window, shown, with wav opened through "Открыть файл" and, when compress is
		/// set, normalized and compressed. The dialogs must have wav as their next file.
		/// </summary>
		public static MainForm Open(bool compress)
		{
			MainForm form = new MainForm();
			form.Show();
			// menuItem4 takes its file name from the next entry that Dialogs holds, and menuItem5
			// both normalizes and compresses.
			Ui.Click(form, "menuItem4");
			if (compress)
				Ui.Click(form, "menuItem5");
			return form;
		}

		static double Rms(ArrayList samples)
		{
			// Squares are taken as doubles so that large shorts cannot overflow.
			return Math.Sqrt(samples.Cast<short>().Average(s => (double)s * s));
		}

		[Fact]
		public void First_start_writes_the_configuration_and_the_next_restores_the_layout()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder();
				using (Dialogs d = new Dialogs())
				{
					MainForm form = new MainForm();
					form.Show();
					// With no SoundLoader.cfg, the first start reports this once, writes a
					// configuration and creates the audio folder.
					Assert.StartsWith("Нет файла конфигурации.", d.Messages.Single());
					Assert.StartsWith("SoundLoader ver. ", form.Text);
					Assert.True(File.Exists("SoundLoader.cfg"));
					Assert.True(Directory.Exists("audio"));
					// The bounds are set before Close so that the place saved on closing is this
					// one.
					form.SetBounds(30, 40, 600, 300);
					form.Close();

					form = new MainForm();
					form.Show();
					// The second start finds the configuration, so no new message is added.
					Assert.Single(d.Messages);
					Assert.Equal(new System.Drawing.Rectangle(30, 40, 600, 300), form.Bounds);
					form.Close();
				}
			});
		}

		[Fact]
		public void Exit_closes_the_window_and_saves_its_place()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				MainForm form = new MainForm();
				form.Show();
				Ui.Click(form, "menuItem10");
				Assert.True(form.IsDisposed);
				// Closing through the menu writes the window's place to a file named MainForm of
				// five lines.
				Assert.Equal(5, File.ReadAllLines("MainForm").Length);
			});
		}

		[Fact]
		public void Open_lists_the_file_with_its_length()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				string wav = Wave.Write("two.wav", Wave.Tone(2));
				using (Dialogs d = new Dialogs(wav))
				{
					MainForm form = Open(false);
					Assert.Empty(d.Messages);
					Assert.Contains("Загружен файл " + wav, Lines(form));
					Assert.Contains("  Длительность - 2 секунд.", Lines(form));
					Assert.Equal(16000, Ui.Get<ArrayList>(form, "pcmArr").Count);
					Assert.True(form.Enabled);
					form.Close();
				}
			});
		}

		/// <summary>
		/// The first four rows each spoil one header field: the RIFF tag, the format code, the rate
		/// or the 16-bit sample size. The last row has a valid header but lasts 64 seconds, which
		/// is already refused.
		/// </summary>
		[Theory]
		[InlineData("RIFX", 1, 8000u, 1, "Неправильный формат заголовка WAV-файла(RIFF).")]
		[InlineData("RIFF", 6, 8000u, 1, "Неправильный формат заголовка WAV-файла(type).")]
		[InlineData("RIFF", 1, 16000u, 1, "Неправильный формат заголовка WAV-файла(freg).")]
		[InlineData("RIFF", 1, 8000u, 1, "Неправильный формат заголовка WAV-файла(bits).", 8)]
		[InlineData("RIFF", 1, 8000u, 64, "Длительность фрагмента более 64-х секунд, файл не будет загружен.")]
		public void Open_refuses_a_file_it_cannot_take(string riff, ushort format, uint rate, int seconds, string message,
				ushort bits = 16)
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				// bits defaults to 16, and only the fourth row sets it to 8.
				string wav = Wave.Write("bad.wav", new short[seconds * 8000], riff, format, rate, bits);
				using (Dialogs d = new Dialogs(wav))
				{
					MainForm form = Open(false);
					Assert.Equal(new[] { message }, d.Messages);
					// A refused file leaves pcmArr empty.
					Assert.Empty(Ui.Get<ArrayList>(form, "pcmArr"));
					Assert.True(form.Enabled);
					form.Close();
				}
			});
		}

		[Fact]
		public void Commands_without_a_file_say_what_is_missing()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				using (Dialogs d = new Dialogs())
				{
					MainForm form = new MainForm();
					form.Show();
					// These are compress, both saves, play and upload, each clicked with nothing
					// loaded, and the messages are matched in this order.
					foreach (string item in new[] { "menuItem5", "saveNormMenuItem", "saveNormCompressMenuItem", "menuItem12", "menuItem8" })
						Ui.Click(form, item);
					Assert.Equal(new[] {
						"Нет исходного массива, загрузите файл.",
						"Отсутствует нормализованный массив. Нормализуйте исходный файл и повторите.",
						"Отсутствует нормализованный и сжатый массив. Нормализуйте исходный файл и повторите.",
						"Сжатый фрагмент отсутствует",
						"Нет нормализованного файла. Запись начать нельзя." }, d.Messages);
					Assert.True(form.Enabled);
					form.Close();
				}
			});
		}

		[Fact]
		public void Compress_normalizes_to_the_level_and_lists_it()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				string wav = Wave.Write("two.wav", Wave.Tone(2));
				using (Dialogs d = new Dialogs(wav))
				{
					MainForm form = Open(true);
					Assert.Empty(d.Messages);
					Assert.Contains("  RIFF, A-law, 8 bit, 8 kHz, MONO, коэфф. нормализации - 300", Lines(form));
					// The RMS after scaling equals the level when rounded to a whole number.
					Assert.Equal(300, Rms(Ui.Get<ArrayList>(form, "pcmNormalArr")), 0);
					// A-law keeps one byte per sample, so the count stays at 16000.
					Assert.Equal(16000, Ui.Get<ArrayList>(form, "aLawArr").Count);
					form.Close();
				}
			});
		}

		[Fact]
		public void Compress_of_a_silent_file_says_it_cannot_and_leaves_the_window_usable()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				string wav = Wave.Write("silent.wav", new short[8000]);
				using (Dialogs d = new Dialogs(wav))
				{
					MainForm form = Open(true);
					// Every sample is 0, so the mean square is 0, normalizing is refused and both
					// output arrays stay empty.
					Assert.StartsWith("Файл не удалось нормализовать: ", d.Messages.Single());
					Assert.Empty(Ui.Get<ArrayList>(form, "pcmNormalArr"));
					Assert.Empty(Ui.Get<ArrayList>(form, "aLawArr"));
					Assert.True(form.Enabled);
					form.Close();
				}
			});
		}

		[Fact]
		public void Normalization_takes_the_whole_mean_square_and_rounds_up()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				MainForm form = new MainForm();
				// The level and the two samples are set directly, with no file loaded.
				Ui.Get<TOptions>(form, "options").normalizeLevel = 1000;
				Ui.Get<ArrayList>(form, "pcmArr").AddRange(new short[] { 3, -4 });
				// 1000 / √12 is about 288.68, so 3 gives 866.03, rounded up to 867, and -4 gives
				// -1154.70, rounded up to -1154.
				Ui.Call(form, "NormalizeArr");
				// The mean square 25 / 2 is taken as 12, so each sample is scaled by 1000 / √12.
				Assert.Equal(new short[] { 867, -1154 }, Ui.Get<ArrayList>(form, "pcmNormalArr").Cast<short>());
				form.Dispose();
			});
		}

		[Theory]
		[InlineData(0, 0xD5)]
		[InlineData(100, 0xFC)]
		[InlineData(-100, 0x7C)]
		[InlineData(0x1000, 0xAA)]
		public void ALaw_codes(short sample, byte code)
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				MainForm form = new MainForm();
				// AnyLin_A is private, so Ui.Call reaches it by reflection, and its result is a
				// single A-law byte.
				Assert.Equal(code, (byte)Ui.Call(form, "AnyLin_A", sample));
				form.Dispose();
			});
		}

		[Fact]
		public void Save_normalized_writes_a_16_bit_PCM_wave()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				string wav = Wave.Write("two.wav", Wave.Tone(2));
				using (Dialogs d = new Dialogs(wav, Path.GetFullPath("norm.wav")))
				{
					MainForm form = Open(true);
					Ui.Click(form, "saveNormMenuItem");
					byte[] data;
					// The data is 16000 samples of 2 bytes, or 32000 bytes, and 36 + 32000 is the
					// RIFF size with a 16-byte fmt chunk. The byte rate of 16000 is 8000 Hz times
					// the block size of 2.
					Assert.Equal(new uint[] { 36 + 32000, 16, 1, 1, 8000, 16000, 2, 16, 32000 }, Wave.ReadHeader("norm.wav", out data));
					short[] samples = new short[16000];
					// BlockCopy reinterprets the data bytes as shorts so they can be compared
					// sample by sample.
					Buffer.BlockCopy(data, 0, samples, 0, data.Length);
					Assert.Equal(Ui.Get<ArrayList>(form, "pcmNormalArr").Cast<short>(), samples);
					Assert.Empty(d.Messages);
					form.Close();
				}
			});
		}

		[Fact]
		public void Save_compressed_writes_an_ALaw_wave()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				string wav = Wave.Write("two.wav", Wave.Tone(2));
				using (Dialogs d = new Dialogs(wav, Path.GetFullPath("alaw.wav")))
				{
					MainForm form = Open(true);
					Ui.Click(form, "saveNormCompressMenuItem");
					byte[] data;
					// There is one byte per sample, so the data size and the byte rate equal the
					// sample count and the rate, and the RIFF size is 50 plus the 16000 data
					// bytes.
					Assert.Equal(new uint[] { 50 + 16000, 18, 6, 1, 8000, 8000, 1, 8, 16000 }, Wave.ReadHeader("alaw.wav", out data));
					Assert.Equal(Ui.Get<ArrayList>(form, "aLawArr").Cast<byte>(), data);
					Assert.Empty(d.Messages);
					form.Close();
				}
			});
		}

		[Fact]
		public void About_shows_the_version()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Cfg);
				MainForm form = new MainForm();
				form.Show();
				Ui.Click(form, "menuItem17");
				// Single also asserts that the click left exactly one TAbout open.
				TAbout about = Application.OpenForms.OfType<TAbout>().Single();
				Assert.Equal("SoundLoader ver. " + Application.ProductVersion, Ui.Get<Label>(about, "nameLabel").Text);
				about.Close();
				form.Close();
			});
		}
	}
}
