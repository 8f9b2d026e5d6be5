using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Stations.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RobotStudio.Tests
{
	/// <summary>
	/// The program as a user starts it: Program.Main with a station and a name.exe argument, on its
	/// own UI thread, once for all tests. Its private members are reached by reflection.
	/// </summary>
	static class App
	{
		const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Static;
		public static readonly string Dir = Path.Combine(Path.GetTempPath(), "viewer-tests-" + Guid.NewGuid().ToString("N"));
		public static readonly string StartCaption;
		static int _files;

		/// <summary>A recording from 1 s to 5 s in steps of 100 ms.</summary>
		public const string Recording = "1000 5000 100\n";

		static App()
		{
			string station = Write("<Station name=\"First\"/>", Recording);
			var thread = new Thread(() => typeof(Program).GetMethod("Main", Flags).Invoke(null, new object[] { new[] { station, "Cell Viewer.exe" } })) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			// The test domain's unload aborts threads: the program is closed as a user closes it first.
			AppDomain.CurrentDomain.DomainUnload += (s, e) =>
			{
				UIEnvironment.MainWindow.BeginInvoke((Action)UIEnvironment.MainWindow.Close);
				thread.Join(10000);
			};
			for (int i = 0; i < 1500 && (Window == null || !Window.IsHandleCreated || Get("_stn") == null); i++)
			{
				Thread.Sleep(20);
			}
			// Not through Ui: the UI thread must not wait for this class's initialization.
			StartCaption = (string)UIEnvironment.MainWindow.Invoke((Func<string>)(() => UIEnvironment.MainWindow.Text));
		}

		/// <summary>Starts the program, if it is not running yet.</summary>
		public static void Ensure()
		{
		}

		public static Form Window
		{
			get { return UIEnvironment.MainWindow; }
		}

		public static T Ui<T>(Func<T> func)
		{
			return (T)Window.Invoke(func);
		}

		public static void Ui(Action action)
		{
			Window.Invoke(action);
		}

		public static object Get(string field)
		{
			return typeof(Program).GetField(field, Flags).GetValue(null);
		}

		public static void Set(string field, object value)
		{
			Ui(() => typeof(Program).GetField(field, Flags).SetValue(null, value));
		}

		public static object Call(string method, params object[] args)
		{
			return Ui(() => typeof(Program).GetMethod(method, Flags).Invoke(null, args));
		}

		public static double Time
		{
			get { return (double)Get("_curSimTime"); }
		}

		public static GraphicControl Gfx
		{
			get { return (GraphicControl)Get("_gfx"); }
		}

		public static void OpenSimulation(string events = "")
		{
			Open("<Station name=\"Sim\"/>", Recording + events);
			Execute("SimulationStop");
			Set("m_simSpeed", 1.0);
			Set("m_Continuous", false);
			Set("m_enableSimCamera", true);
		}

		/// <summary>A timer tick after the given wall-clock time.</summary>
		public static void Tick(int milliseconds)
		{
			Ui(() =>
			{
				Set("m_lastTick", DateTime.Now.AddMilliseconds(-milliseconds));
				Call("simTimer_Tick", null, EventArgs.Empty);
			});
		}

		/// <summary>Writes a station file, and a SimRecording.dat beside it when one is given.</summary>
		public static string Write(string station, string recording = null)
		{
			string dir = Path.Combine(Dir, (++_files).ToString());
			Directory.CreateDirectory(dir);
			if (recording != null)
			{
				File.WriteAllText(Path.Combine(dir, "SimRecording.dat"), recording);
			}
			string file = Path.Combine(dir, "station.rsstn");
			File.WriteAllText(file, station);
			return file;
		}

		/// <summary>Opens a station as FileOpen does, and waits until it is open.</summary>
		public static void Open(string station, string recording = null)
		{
			Wait(Start(Write(station, recording)));
		}

		/// <summary>Starts LoadStation without waiting on it, since it may show a modal box before
		/// its first wait.</summary>
		public static Task Start(string file, string caption = null)
		{
			var started = new TaskCompletionSource<Task>();
			Window.BeginInvoke((Action)(() => started.SetResult((Task)typeof(Program).GetMethod("LoadStation", Flags).Invoke(null, new object[] { file, caption }))));
			return started.Task.Unwrap();
		}

		public static void Wait(Task task)
		{
			for (int i = 0; i < 500 && !task.IsCompleted; i++)
			{
				Thread.Sleep(20);
			}
			Assert.True(task.IsCompleted, "still waiting: " + Ui(() => Dialog()?.Text));
			task.GetAwaiter().GetResult();
		}

		public static Task Execute(string id)
		{
			return Ui(() => CommandBarButton.FromID(id).Execute());
		}

		public static UpdateCommandUIEventArgs State(string id)
		{
			return Ui(() => CommandBarButton.FromID(id).QueryState());
		}

		static Form Dialog()
		{
			return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
		}

		/// <summary>Waits for the modal dialog that the program shows, reads it and closes it.</summary>
		public static T CloseDialog<T>(Func<Form, T> read)
		{
			Form dialog = null;
			for (int i = 0; i < 500 && dialog == null; i++)
			{
				Thread.Sleep(20);
				dialog = Ui(() => Dialog());
			}
			Assert.NotNull(dialog);
			T value = Ui(() => read(dialog));
			// A dialog closed before its modal loop runs stays open: it is closed until it is gone.
			for (int i = 0; i < 500 && Ui(() => { dialog.Close(); return Application.OpenForms.Cast<Form>().Contains(dialog); }); i++)
			{
				Thread.Sleep(20);
			}
			return value;
		}

		/// <summary>The text of a message box.</summary>
		public static string Message(Form box)
		{
			return (string)Field(box, "msgbox_text");
		}

		public static object Field(object target, string name)
		{
			return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}
	}
}
