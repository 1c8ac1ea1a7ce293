/*
 * Plays the compressed fragment through menuItem12 and stops it through menuItem13. It reads
 * standard error to check that aLawFile.tmp is played looping in the compressed format, then that
 * closing the form deletes that file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SoundLoader;
using Xunit;

namespace Tests
{
	public class PreviewTests
	{
		[DllImport("libc")]
		static extern int dup(int fd);
		[DllImport("libc")]
		static extern int dup2(int fd, int fd2);

		[Fact]
		public void Play_and_stop_reach_the_sound_device_and_closing_removes_the_preview_file()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(MainFormTests.Cfg);
				string wav = Wave.Write("two.wav", Wave.Tone(2));
				using (Dialogs d = new Dialogs(wav))
				{
					MainForm form = MainFormTests.Open(true);
					// The sound device's stand-in reports on standard error, which goes to a file here.
					int saved = dup(2);
					using (FileStream err = File.Create("stderr.txt"))
					{
						// dup2 points descriptor 2 at the file, so native writes to standard error
						// land there.
						dup2((int)err.SafeFileHandle.DangerousGetHandle(), 2);
						try
						{
							Ui.Click(form, "menuItem12");
							Assert.True(File.Exists("aLawFile.tmp"));
							Ui.Click(form, "menuItem13");
						}
						finally
						{
							dup2(saved, 2);
						}
					}
					Assert.Equal(new[] {
						"PlaySound: " + Path.GetFullPath("aLawFile.tmp") + ", format 6, 1 channel(s), 8000 Hz, 8 bits, 16000 samples, looping",
						"PlaySound: playback stopped" }, File.ReadAllLines("stderr.txt"));
					Assert.Contains("Слушаем файл " + wav, MainFormTests.Lines(form));
					Assert.Contains("Проигрывание файла " + wav + " остановлено", MainFormTests.Lines(form));
					Assert.Empty(d.Messages);
					form.Close();
					Assert.False(File.Exists("aLawFile.tmp"));
				}
			});
		}
	}
}
