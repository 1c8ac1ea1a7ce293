/*
 * Checks the serial link at two levels: TCommClass used directly on COM2, and CHiLevelIO and the
 * MainForm upload built on it. Most tests run inside WithExchange, which makes a new working
 * folder, starts the ats process on COM2 there and stops it when the body ends. The upload tests
 * drive MainForm through its menu fields and answer its dialogs with Dialogs. They then compare
 * COM2.fragment in the folder with the byte-pair-swapped A-law array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CommClass;
using COMM500;
using HiLevelIO;
using SoundLoader;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The serial link, against the exchange stand-in on COM2 in the test's own folder.
	/// </summary>
	public class LinkTests
	{
		static void WithExchange(Action body, params string[] cfg)
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(cfg);
				Process ats = Ui.StartExchange("COM2");
				// The finally block ends the process even when an assertion in the body fails.
				try { body(); }
				finally { Ui.Stop(ats); }
			});
		}

		static TCommClass OpenCom2(int timeout)
		{
			TCommClass port = new TCommClass();
			// This opens at 33600 and uses the caller's time-out for both reads and writes, where
			// CHiLevelIO always uses 1000 ms.
			port.Initialize("COM2", COMSpeed.s33600, Parity.None, ByteSize.sz8, StopBits.One, timeout, timeout);
			port.Open(Kiddy.Yes);
			return port;
		}

		[Fact]
		public void Initialize_takes_the_speed_and_refuses_a_wrong_port_name_and_long_time_outs()
		{
			TCommClass port = new TCommClass();
			port.Initialize("COM2", COMSpeed.s28800, Parity.None, ByteSize.sz8, StopBits.One, 100, 100);
			Assert.Equal(28800, port.baudRate);
			// Initialize itself throws on this name, so no Open is needed to see the error.
			Exception e = Assert.Throws<Exception>(() => port.Initialize("COM9", COMSpeed.s19200, Parity.None, ByteSize.sz8, StopBits.One, 100, 100));
			Assert.Contains("Неправильное имя СОМ-порта", e.Message);
			// A 2000 ms read time-out is the limit that CHiLevelIO's constants must stay below.
			e = Assert.Throws<Exception>(() => port.Initialize("COM2", COMSpeed.s19200, Parity.None, ByteSize.sz8, StopBits.One, 2000, 100));
			Assert.Contains("Timeout", e.Message);
		}

		[Fact]
		public void A_request_frame_gets_the_exchange_status_and_a_closed_port_refuses_reads()
		{
			WithExchange(() =>
			{
				TCommClass port = OpenCom2(300);
				// In CHiLevelIO's layout this frame is code1 0x1082, code2 0 and a data length of
				// 0.
				port.Write(new byte[] { 0x82, 0x10, 0, 0, 0, 0 });
				byte[] reply = port.Read();
				port.CloseComm();
				// The reply echoes both codes and gives a data length of 12, so 6 head bytes plus
				// 12 data bytes make the 18 checked below.
				Assert.Equal(new byte[] { 0x82, 0x10, 0, 0, 12, 0, 1, 0 }, reply.Take(8));
				Assert.Equal(18, reply.Length);
				// After CloseComm, Read throws instead of returning an empty array.
				Assert.Throws<ApplicationException>(() => port.Read());
			});
		}

		[Fact]
		public void Open_that_the_line_refuses_leaves_the_port_closed()
		{
			Ui.Run(() =>
			{
				// A plain file is no serial line, so its settings cannot be applied.
				Ui.NewFolder();
				File.WriteAllText("COM3", "");
				TCommClass port = new TCommClass();
				port.Initialize("COM3", COMSpeed.s19200, Parity.None, ByteSize.sz8, StopBits.One, 100, 100);
				// A failed Open must leave the port closed, so Read throws just as it does after
				// CloseComm.
				Assert.Throws<ApplicationException>(() => port.Open(Kiddy.Yes));
				Assert.Throws<ApplicationException>(() => port.Read());
			});
		}

		[Fact]
		public void GetByte_times_out_on_a_silent_line()
		{
			WithExchange(() =>
			{
				TCommClass port = OpenCom2(100);
				Stopwatch sw = Stopwatch.StartNew();
				// Three attempts of up to 100 ms each mean the throw cannot come before about 300
				// ms, and the lower bound of 280 allows for timer slack.
				Exception e = Assert.Throws<Exception>(() => port.GetByte(3));
				port.CloseComm();
				Assert.Contains("time out", e.Message);
				Assert.InRange(sw.ElapsedMilliseconds, 280, 2000);
			});
		}

		[Fact]
		public void A_request_the_exchange_does_not_take_throws()
		{
			WithExchange(() =>
			{
				CHiLevelIO link = new CHiLevelIO();
				Assert.Equal("", link.Open("COM2", TypeOfConnect.AsyncComm, COMSpeed.s19200));
				// The reply to this code is an error or names another code, so WriteTable_500
				// throws, and the next request still works on the same link.
				Assert.Throws<Exception>(() => link.ReadTable_500(TCOMM500.MUSIC_GET_INFO_1, 0));
				link.ReadTable_500(TCOMM500.MUSIC_GET_STATUS_1, 0);
				link.Close();
				// atsArr holds only the 12 data bytes named by the reply's length field, not the
				// 6-byte head.
				Assert.Equal(12, link.atsArr.Length);
			});
		}

		/// <summary>
		/// Clicks "Записать в АТС" in the upload dialog, noting what its erase label shows, and
		/// closes the dialog.
		/// </summary>
		static Action<Form> Burn(List<string> labels)
		{
			return dialog =>
			{
				// The handler is attached before the click so that each text the label takes
				// during the burn is recorded.
				Ui.Get<Label>(dialog, "deleteLabel").TextChanged += (s, e) => labels.Add(((Label)s).Text);
				Ui.Get<Button>(dialog, "burnButton").PerformClick();
				dialog.Close();
			};
		}

		/// <summary>
		/// Swaps each pair of bytes, so 0x11,0x22,0x33 becomes 0x22,0x11,0x33, and an odd last byte
		/// stays where it is.
		/// </summary>
		static byte[] PairsSwapped(ArrayList aLaw)
		{
			byte[] b = aLaw.Cast<byte>().ToArray();
			for (int i = 0; i + 1 < b.Length; i += 2)
			{
				byte t = b[i];
				b[i] = b[i + 1];
				b[i + 1] = t;
			}
			return b;
		}

		const string Finished = "Загрузка звукового фрагмента в АТС закончена.";
		/// <summary>
		/// The upload configuration points at COM2, where the exchange runs, at 33600.
		/// </summary>
		static readonly string[] Com2 = { "Comm=COM2", "CommSpeed=33600", "NormalizeLevel=0300" };

		[Fact]
		public void Upload_sends_the_compressed_fragment_and_a_second_waits_for_the_earlier_to_be_erased()
		{
			WithExchange(() =>
			{
				string wav = Wave.Write("three.wav", Wave.Tone(3));
				List<string> labels = new List<string>();
				using (Dialogs d = new Dialogs(Burn(labels), wav))
				{
					MainForm form = MainFormTests.Open(true);
					byte[] sent = PairsSwapped(Ui.Get<ArrayList>(form, "aLawArr"));
					Ui.Click(form, "menuItem8");
					Assert.Equal(new[] { Finished }, d.Messages);
					Assert.Equal(sent, File.ReadAllBytes("COM2.fragment"));
					// The first upload has nothing to erase, so the label never changes.
					Assert.Empty(labels);

					Ui.Click(form, "menuItem8");
					Assert.Equal(new[] { Finished, Finished }, d.Messages);
					// The second upload shows the erase text and then clears it, and Distinct
					// drops the repeats of each text.
					Assert.Equal(new[] { "Идет стирание старого звукового фрагмента.", "" }, labels.Distinct());
					Assert.Equal(sent, File.ReadAllBytes("COM2.fragment"));
					form.Close();
				}
			}, Com2);
		}

		[Fact]
		public void Upload_without_the_exchange_shows_why_the_port_did_not_open()
		{
			Ui.Run(() =>
			{
				Ui.NewFolder(Com2);
				string wav = Wave.Write("two.wav", Wave.Tone(2));
				using (Dialogs d = new Dialogs(Burn(new List<string>()), wav))
				{
					MainForm form = MainFormTests.Open(true);
					Ui.Click(form, "menuItem8");
					// With no exchange running COM2 cannot be opened, and the upload shows only
					// the Open error text.
					Assert.Equal(new[] { " : TCommClass->Open - Comm Port Can Not Be Opened : " }, d.Messages);
					form.Close();
				}
			});
		}
	}
}
