// Stand-in for the host application's API: its start-up and configuration, and the simulation
// recorder, which reads a plain text recording (the README gives its format).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Stations;
using ABBInternal.GUISupport;
using RobotStudio.Services.Graphics;
using RobotStudio.Services.Simulation;

namespace RobotStudio.API.Internal
{
	public static class RobotStudioAPI
	{
		public static void Initialize(string dataDirectory)
		{
			AppConfiguration.DataDirectory = dataDirectory;
		}

		public static void Shutdown()
		{
			ApiServices.Graphics = null;
		}
	}

	public static class ApiServices
	{
		public static GfxService Graphics { get; set; }
	}

	public static class ApiConfiguration
	{
		/// <summary>The appSettings key "BuildTag" of the exe's config, "Release" when absent.</summary>
		public static string BuildTag
		{
			get { return ConfigurationManager.AppSettings["BuildTag"] ?? "Release"; }
		}
	}

	public static class SimRecorder
	{
		public enum SimEventType
		{
			ViewpointChanged,
			StopWatchChanged
		}

		public class SimEvent
		{
			public double Time { get; internal set; }
			public SimEventType Event { get; internal set; }
			public object Object { get; internal set; }
			public string Data { get; internal set; }
		}

		public class SimStep
		{
			public double Time { get; internal set; }
			public List<SimEvent> Events { get; internal set; }
		}

		public class SimRecording
		{
			public double StartTime { get; internal set; }
			public double EndTime { get; internal set; }
			public double StepLength { get; internal set; }
			public List<SimStep> Steps { get; internal set; }
		}

		/// <summary>Reads a recording: a first line "start end stepLength" in ms, then a line an
		/// event, "time type object data". A malformed line throws.</summary>
		public static Task<SimRecording> LoadRecording(Station station, Stream stream)
		{
			string[] lines = new StreamReader(stream).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			double[] head = lines[0].Split(' ').Select(Number).ToArray();
			var stopwatches = new Dictionary<string, SimulationStopwatch>();
			var events = lines.Skip(1).Select(line => line.Split(new[] { ' ' }, 4)).Select(f => new SimEvent
			{
				Time = Number(f[0]),
				Event = (SimEventType)Enum.Parse(typeof(SimEventType), f[1]),
				Object = f[1] == "StopWatchChanged" ? Stopwatch(stopwatches, f[2]) : null,
				Data = f[3]
			}).ToList();
			return Task.FromResult(new SimRecording
			{
				StartTime = head[0],
				EndTime = head[1],
				StepLength = head[2],
				Steps = events.GroupBy(e => e.Time).OrderBy(g => g.Key).Select(g => new SimStep { Time = g.Key, Events = g.ToList() }).ToList()
			});
		}

		/// <summary>The events with from &lt; time &lt;= to in time order, or, going backwards,
		/// those with to &lt; time &lt;= from in reverse order.</summary>
		public static void PlayEvents(Station station, SimRecording recording, double from, double to, out SimEvent[] events)
		{
			IEnumerable<SimEvent> all = recording.Steps.SelectMany(s => s.Events);
			events = to >= from ? all.Where(e => from < e.Time && e.Time <= to).ToArray()
				: all.Where(e => to < e.Time && e.Time <= from).Reverse().ToArray();
		}

		static double Number(string text)
		{
			return double.Parse(text, CultureInfo.InvariantCulture);
		}

		static SimulationStopwatch Stopwatch(Dictionary<string, SimulationStopwatch> stopwatches, string name)
		{
			if (!stopwatches.TryGetValue(name, out SimulationStopwatch stopwatch))
			{
				stopwatches[name] = stopwatch = new SimulationStopwatch { Name = name };
			}
			return stopwatch;
		}
	}
}

namespace RobotStudio.Services.Simulation
{
	public class SimulationStopwatch
	{
		public string Name { get; internal set; }
	}

	/// <summary>A timer whose ticks come on the UI thread.</summary>
	public class HiResTimer : System.Windows.Forms.Timer
	{
	}
}
