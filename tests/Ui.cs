using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
	/// <summary>
	/// Runs a test's forms on a thread of their own, within a time bound, in a new working folder,
	/// as the program runs in the folder it is started from.
	/// </summary>
	static class Ui
	{
		const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		// The working folder of the running test, removed when it ends.
		static string folder;

		public static void Run(Action body, int seconds = 60)
		{
			Exception error = null;
			Thread thread = new Thread(() =>
			{
				try { body(); }
				catch (Exception e) { error = e; }
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			if (!thread.Join(seconds * 1000))
			{
				// Ends the hung thread, so that its dialogs stop answering those of later tests.
				thread.Abort();
				thread.Join(5000);
				throw new TimeoutException("The forms did not finish within " + seconds + " s.");
			}
			if (folder != null)
			{
				Directory.SetCurrentDirectory(Path.GetTempPath());
				Directory.Delete(folder, true);
				folder = null;
			}
			if (error != null)
				ExceptionDispatchInfo.Capture(error is TargetInvocationException ? error.InnerException : error).Throw();
		}

		/// <summary>
		/// A new empty working folder, with a SoundLoader.cfg when cfg is given.
		/// </summary>
		public static string NewFolder(params string[] cfg)
		{
			string dir = Path.Combine(Path.GetTempPath(), "soundloader-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Directory.SetCurrentDirectory(dir);
			folder = dir;
			if (cfg.Length > 0)
				File.WriteAllLines("SoundLoader.cfg", cfg);
			return dir;
		}

		public static T Get<T>(object o, string name)
		{
			return (T)Field(o.GetType(), name).GetValue(o);
		}

		public static object Call(object o, string name, params object[] args)
		{
			try
			{
				return o.GetType().GetMethod(name, Members).Invoke(o, args);
			}
			catch (TargetInvocationException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		public static void Click(object form, string menuItem)
		{
			Get<MenuItem>(form, menuItem).PerformClick();
		}

		static FieldInfo Field(Type t, string name)
		{
			for (; t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, Members | BindingFlags.DeclaredOnly);
				if (f != null)
					return f;
			}
			throw new MissingFieldException(name);
		}

		/// <summary>
		/// Starts the exchange stand-in on port, in the working folder, and waits for its link.
		/// </summary>
		public static Process StartExchange(string port)
		{
			string ats = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ats");
			Process p = Process.Start(new ProcessStartInfo(ats, port) { UseShellExecute = false });
			Stopwatch sw = Stopwatch.StartNew();
			while (!File.Exists(port))
			{
				if (sw.ElapsedMilliseconds > 5000)
					throw new TimeoutException("The exchange stand-in did not start.");
				Thread.Sleep(20);
			}
			return p;
		}

		public static void Stop(Process p)
		{
			if (!p.HasExited)
				p.Kill();
			p.WaitForExit(5000);
		}
	}

	/// <summary>
	/// Answers the modal dialogs that open while it lives, as a user would: a message box is read
	/// and closed, a file dialog gets the next file name, and any other dialog goes to onForm.
	/// </summary>
	sealed class Dialogs : IDisposable
	{
		public readonly List<string> Messages = new List<string>();
		readonly Queue<string> files;
		readonly Action<Form> onForm;
		readonly HashSet<Form> pending = new HashSet<Form>();
		Exception error;
		readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

		public Dialogs(Action<Form> onForm, params string[] files)
		{
			this.onForm = onForm;
			this.files = new Queue<string>(files);
			timer.Interval = 50;
			timer.Tick += Tick;
			timer.Start();
		}

		public Dialogs(params string[] files) : this(null, files)
		{
		}

		void Tick(object sender, EventArgs e)
		{
			foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
			{
				if (!f.Visible || !f.Modal || pending.Contains(f))
					continue;
				if (f.GetType().Name == "MessageBoxForm")
				{
					Messages.Add(Ui.Get<string>(f, "msgbox_text"));
					f.Close();
				}
				else if (f.GetType().Name == "DialogForm")
				{
					FileDialog d = Ui.Get<FileDialog>(f, "owner");
					Ui.Get<ComboBox>(d, "fileNameComboBox").Text = files.Dequeue();
					Ui.Get<Button>(d, "openSaveButton").PerformClick();
				}
				else if (onForm != null)
				{
					// Later, from the dialog's own loop: a timer does not tick again while its
					// handler runs, and onForm may open more dialogs.
					Form form = f;
					pending.Add(form);
					f.BeginInvoke((Action)(() =>
					{
						try { onForm(form); }
						catch (Exception ex) { error = ex; form.Close(); }
						pending.Remove(form);
					}));
				}
			}
		}

		/// <summary>
		/// Stops answering; what onForm threw is thrown here.
		/// </summary>
		public void Dispose()
		{
			timer.Dispose();
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}
	}
}
