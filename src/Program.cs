/*
 * Opens a station file, shows it in a graphics window and, when the station carries a simulation
 * recording, replays that recording with a timer, a time slider and a clock. Main sets up the host
 * framework, the ribbon commands and the graphics service, then posts LoadStation so that a
 * station named on the command line opens once the message loop runs. All state lives in static
 * fields shared by the handlers: btn_UpdateCommandUI and btn_ExecuteCommand switch on the command
 * id, while the timer tick, the slider and the step and reset commands all move playback through
 * SetSimTime. SetSimTime clamps the time, replays recorded events and refreshes the slider, clock
 * and stopwatch panes. Option changes flow through LoadOptions into the colour theme and the
 * graphics background.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Forms;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using ABB.Robotics.Math;
using RobotStudio.Properties;
using ABBInternal.GUISupport;
using RobotStudio.API.Internal;
using static RobotStudio.API.Internal.SimRecorder;
using System.Threading;
using RobotStudio.Services.Simulation;
using RobotStudio.Services.Graphics;
using ABBInternal.StudioAppFramework;

namespace RobotStudio
{
	static class Program
	{
		/// <summary>
		/// The open station. LoadStation closes the previous one before replacing it, and the group
		/// handlers return early while it is still null.
		/// </summary>
		static Station _stn;
		/// <summary>
		/// Text from the station's ViewerComments attribute, kept so the About box can repeat it;
		/// null when the station has none or it is not shown.
		/// </summary>
		static String _stnComments;
		/// <summary>
		/// Created on the first load that gets this far and reused for every later station; most
		/// view commands are disabled while it is null.
		/// </summary>
		static GraphicControl _gfx;
		/// <summary>
		/// Scrub bar over the recording with positions 0 to 2000, set in LoadStation; a position
		/// maps linearly onto StartTime..EndTime of the recording.
		/// </summary>
		static TrackBar _slider;
        /// <summary>
        /// Current playback time in milliseconds, the unit of the recording's times. SetSimTime
        /// keeps it within StartTime..EndTime; only right after a load is it set past the end.
        /// </summary>
        static Double _curSimTime;
        /// <summary>
        /// Multiplier applied to elapsed wall-clock milliseconds on each tick. Negative values play
        /// backward; for example, -0.5 moves back 20 ms for every 40 ms that pass.
        /// </summary>
        private static Double m_simSpeed = 1.0;
        /// <summary>
        /// When true, reaching the end restarts playback from the start instead of stopping there.
        /// </summary>
        private static Boolean m_Continuous = false;
        /// <summary>
        /// Read-only clock hosted in the ribbon by InitializeRibbon; hidden until a station with a
        /// recording loads.
        /// </summary>
        static TextBox m_Clock = null;
        /// <summary>
        /// True when any step of the loaded recording holds a viewpoint event; this alone enables
        /// the use-camera toggle.
        /// </summary>
        private static Boolean m_hasSimCamera = false;
        /// <summary>
        /// User toggle; when false, recorded viewpoint events are skipped and the camera stays
        /// where the user put it.
        /// </summary>
        private static Boolean m_enableSimCamera = true;
        /// <summary>
        /// One status-bar pane per stopwatch found in the recording, keyed by the stopwatch so
        /// SetSimTime can find a pane from an event.
        /// </summary>
        static Dictionary<SimulationStopwatch, StatusBarPane> _stopWatchPanes = new Dictionary<SimulationStopwatch, StatusBarPane>();
        /// <summary>
        /// Wall-clock time of the previous tick, or of the last start or resume; the time elapsed
        /// since then decides how far each tick advances playback.
        /// </summary>
        private static DateTime m_lastTick;
        /// <summary>
        /// Playback timer. Its Enabled state also serves as the 'playing' flag for the command UI
        /// and for slider resume.
        /// </summary>
        private static HiResTimer m_simTimer;
        /// <summary>
        /// Records whether playback was running when the slider was grabbed, so that releasing it
        /// can resume.
        /// </summary>
        static Boolean _resumeTimer = false;
        /// <summary>
        /// Re-entrancy guard that SetSimTime holds while it runs; the tick and slider handlers
        /// return at once while it is set.
        /// </summary>
        static Boolean m_inTick = false;
        /// <summary>
        /// Loaded recording; null means the station has no simulation, which is all that
        /// HasSimulation tests.
        /// </summary>
        static SimRecorder.SimRecording _recording;

        /// <summary>
        /// Marks the process as DPI aware so that Windows does not bitmap-scale the window on
        /// high-DPI displays.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetProcessDPIAware();

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// Any exception that escapes setup or the message loop ends up in the catch below and
			// is shown in a message box before Main returns.
			try
			{
                SetProcessDPIAware();
				// The UI culture comes from the language option, so resource strings load in that
				// language on threads that take the default culture.
				System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo(ABB.Robotics.RobotStudio.Options.Language);

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				// look in the arguments for a stationfilename
                String exeName = null;
				// Both values are chosen by file extension alone. If several arguments match, the
				// last one wins. The exe name without its extension later becomes the window
				// caption in place of the station name.
				String stationFileName = null;
				foreach (String arg in args)
				{
					if (arg.EndsWith(".rsstn", StringComparison.InvariantCultureIgnoreCase))
					{
						stationFileName = arg;
					}
                    if (arg.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                    {
                        exeName = Path.GetFileNameWithoutExtension(arg);
                    }
				}

                // The icon is an embedded resource resolved relative to Program's namespace. The
                // framework must be initialised before the ribbon commands are loaded.
                Icon icon = new Icon(typeof(Program), "App.ico");
                StudioAppFrameworkHost.Initialize(RobotStudio.Properties.Resources.ApplicationName, icon);

                InitializeRibbon();

				// add options
				UIEnvironment.ApplicationMenu.OptionsPages.Add(typeof(OptionsPage));
                // InitialCommandSetupDone comes only after the ribbon, the application menu and
                // the help command have all been set up.
                StudioAppFrameworkHost.HelpCommand = CommandBarButton.FromID("HelpAbout");
                StudioAppFrameworkHost.InitialCommandSetupDone();

                string executionPath = AppDomain.CurrentDomain.BaseDirectory;
                // In a development tree the data folder sits four levels above the output
                // directory. When that folder does not exist, the executable's own folder is
                // passed instead.
                string datPath = Path.GetFullPath(Path.Combine(executionPath, @"..\..\..\..\Deploy\Components\Data"));
				RobotStudioAPI.Initialize(Directory.Exists(datPath) ? datPath : executionPath);

                try
                {
                    // Creating the graphics service throws DllNotFoundException when its native
                    // runtime is absent. The handler then offers to open a download page in the
                    // browser and returns from Main without ever showing the UI.
                    RobotStudio.API.Internal.ApiServices.Graphics = new GfxService(true);
                }
				catch (DllNotFoundException)
                {
                    // The message is filled with "(x64)" or "(x86)" to match the bitness of the
                    // running process.
                    String dllMsg = string.Format(RobotStudio.Properties.Resources.VcRuntimeMsg, Environment.Is64BitProcess ? "(x64)" : "(x86)");
                    if (MessageBox.Show(null, dllMsg, Resources.ApplicationName, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.OK)
                    {
                        System.Diagnostics.Process.Start("http://services.vendor.example/redirect/vc2015redist");
                    }
                    return;
                }

                // Defaults must be registered before LoadOptions reads them. Passing null applies
                // every section; later edits arrive one section at a time through SectionChanged.
                SetupOptions();
                LoadOptions(null);
                Options.SectionChanged += Options_SectionChanged;

				// show main window
                StudioAppFrameworkHost.ShowMainForm();

				// Only an existing file is opened. Posting defers LoadStation until Run pumps
				// messages, and by then m_simTimer has been created below; LoadStation reads it
				// when it sets the timer interval.
				if (stationFileName != null && File.Exists(stationFileName))
				{
					// load station after ABB.Robotics.RobotStudio.Environment.UIEnvironment.MainWindow is running!
                    SynchronizationContext.Current.Post(async (_) => await LoadStation(stationFileName, exeName), null);
				}

                // The tick handler advances playback; the interval is set per recording in
                // LoadStation.
                m_simTimer = new HiResTimer();
                m_simTimer.Tick += simTimer_Tick;

                // run UI
                StudioAppFrameworkHost.Run();
				// Runs only after Run returns, when the main window has closed.
				RobotStudioAPI.Shutdown();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Station Viewer - Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Replaces the current station with the one in fileName, reusing the graphics window, then
		/// looks for a recording and prepares playback. When caption is given, it names the window
		/// instead of the station. Errors are shown in a message box rather than thrown, and the
		/// finally block closes the progress dialog and restores the cursor on every path.
		/// </summary>
		static async Task LoadStation(String fileName, String caption = null)
		{
            // clear stations stopwatches
            _stopWatchPanes.Values.ToList().ForEach(p => UIEnvironment.StatusBar.Panes.Remove(p));
            // Panes left by the previous station's stopwatches are removed first, so a load that
            // fails later leaves no stale panes behind.
            _stopWatchPanes.Clear();

            // close backstage
            UIEnvironment.BackstageVisible = false;
			// show progress
			ProgressDialog dlg = await ProgressDialog.ShowThreaded(UIEnvironment.MainWindow);
			dlg.SupportsProgress = false;
			dlg.SetState(RobotStudio.Properties.Resources.OpeningStation);
			Cursor.Current = Cursors.WaitCursor;

			try
			{
                // The undo queue is limited to zero entries.
                Project.UndoContext.QueueSize = 0;
                // State from the previous station is reset before loading. If the load throws,
                // HasSimulation is then false and the playback commands stay disabled.
                _recording = null;
                m_hasSimCamera = false;
                _stnComments = null;

                // close any old stations
                if (_gfx != null)
                {
                    // The old station is detached from the graphics control before it is closed.
                    _gfx.RootObject = null;
                }

                if (_stn != null)
                {
                    _stn.Close();
                }
                _stn = null;

                // open new stn
                _stn = await Station.LoadAsync(fileName, true, null, false, CancellationToken.None);

                // The exe name from the command line takes priority over the station name; if both
                // are empty, the saved view below may still supply one.
                String name = caption ?? _stn.Name;

                // remove any graphic components
                foreach (Attachment att in _stn.Attachments.ToArray())
                {
                    if (att.AttachmentChild is GraphicComponent)
                    {
                        _stn.Attachments.Remove(att);
                    }
                }
                
				// create graphics window if necessary
				if (_gfx == null)
				{
					// Built only once: a graphics control with 4x multisampling and picking off,
					// and a slider, both placed in one panel inside a document window.
					_gfx = new GraphicControl(new GraphicControlSettings() { MultiSampleCount = 4 });
					_gfx.PickingEnabled = false;
					_gfx.Dock = DockStyle.Fill;

                    _slider = new TrackBar();
                    _slider.AutoSize = false;
                    _slider.Height = 26;
                    _slider.Dock = DockStyle.Top;
                    _slider.Minimum = 0;
                    // 2000 positions give the playback time resolution; SetSimTime and the
                    // ValueChanged handler both scale by Maximum.
                    _slider.Maximum = 2000;
                    _slider.TickStyle = TickStyle.None;
                    _slider.BackColor = UIEnvironment.VisualStyle.GetThemeColor(ThemeColor.PanelItemBgSelected);
                    _slider.ValueChanged += _slider_ValueChanged;
                    _slider.MouseDown += _slider_MouseDown;
                    _slider.MouseUp += _slider_MouseUp;

                    Panel panel = new Panel();
                    panel.Controls.Add(_gfx);
                    panel.Controls.Add(_slider);

					var doc = new DocumentWindow("GraphicWindow", panel, RobotStudio.Properties.Resources.WindowName);
                    UIEnvironment.Windows.Add(doc);

                    // setup graphics options
                    LoadGfxOptions(_gfx);
				}

				// set station to graphics
                _gfx.RootObject = _stn;
                // Floor rectangle spans -1 to 1 on both axes.
                _gfx.FloorSize = new RectangleF(-1, -1, 2, 2);

				// load initial camera, or ViewAll
                if (StationsHelper.NumViews(_stn) > 0)
                {
                    String info;
                    // The station's first saved view sets the camera. When no name is known yet,
                    // the text of the view info before its first ':' becomes the name, or the
                    // whole string if it has no ':'.
                    StationsHelper.LoadView(_stn, 0, _gfx, 1f, out info);
                    if (String.IsNullOrEmpty(name))
                    {
                        name = info.Split(':')[0];
                    }
                }
                else
                {
                    // A station without saved views is framed as a whole instead.
                    _gfx.ViewAll(1f);
                }

                dlg.SupportsProgress = false;

                // look for simulation
                String recName = Path.Combine(Path.GetDirectoryName(fileName), "SimRecording.dat");
                var stnRec = _stn.Documents["SimRecording.dat"];

                if (File.Exists(recName) || stnRec != null)
                {
                    Stream stream = File.Exists(recName) ? new FileStream(recName, FileMode.Open, FileAccess.Read) : new MemoryStream(stnRec.GetData());
                    using (stream)
                    {
                        try
                        {
                            // A failed recording load is reported but is not fatal. _recording
                            // stays null and the station opens without playback.
                            _recording = await SimRecorder.LoadRecording(_stn, stream);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Failed to load recording: " + Environment.NewLine + ex.ToString());
                        }
                    }
                }

                if (_recording != null)
                {
                    // Placing the current time past the last step means the SetInitialState call
                    // below plays from beyond the end all the way back to StartTime.
                    _curSimTime = _recording.EndTime + 1;

                    // The timer interval is the recording's step length, truncated to whole
                    // milliseconds.
                    m_simTimer.Interval = (Int32)_recording.StepLength;
                    HashSet<SimulationStopwatch> sws = new HashSet<SimulationStopwatch>();
                    // A single pass over every step: any viewpoint event enables the camera
                    // toggle, and the HashSet keeps each stopwatch once however many events it
                    // has.
                    foreach (var s in _recording.Steps)
                    {
                        foreach (var e in s.Events)
                        {
                            if (e.Event == SimEventType.ViewpointChanged)
                            {
                                m_hasSimCamera = true;
                            }
                            if (e.Event == SimEventType.StopWatchChanged)
                            {
                                sws.Add(e.Object as SimulationStopwatch);
                            }
                        }
                    }

                    // setup stop watches
                    if (sws.Count > 0)
                    {
                        // Replaces the dictionary cleared at the start of the load; panes grow to
                        // fit their text and never shrink.
                        _stopWatchPanes = sws.ToDictionary(sw => sw, sw => new StatusBarPane(sw.Name) { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, TextAlignment = HorizontalAlignment.Left });
                        foreach (var p in _stopWatchPanes.Values)
                        {
                            UIEnvironment.StatusBar.Panes.Add(p);
                        }
                    }
                }

                // The clock and the slider are shown only with a recording, so loading a station
                // without one hides both again.
                m_Clock.Visible = HasSimulation;
                _slider.Visible = HasSimulation;

                if (HasSimulation)
                {
                    // Rewinds to StartTime, so the station starts in its recorded initial state
                    // with the slider at 0.
                    SetInitialState();
                }
                
				// update title
				UIEnvironment.MainWindow.Caption = Resources.ApplicationName;

				if (!String.IsNullOrEmpty(name))
				{
                    UIEnvironment.MainWindow.Caption += " - " + name;
				}

				// Closing and clearing the dialog here keeps the finally block from closing it a
				// second time.
				dlg.Close();
				dlg = null;

                // The comment is shown only when ViewerShowComments is a Boolean true and
                // ViewerComments is a non-empty string. A missing attribute or one of another type
                // skips it without notice.
                if (_stn.Attributes.TryGetValue("ViewerComments", out object comVal) && _stn.Attributes.TryGetValue("ViewerShowComments", out object comShow)
                    && comShow is Boolean && (Boolean)comShow && comVal is String && !String.IsNullOrEmpty((String)comVal))
                {
                    _stnComments = (String)comVal;
                    MessageBox.Show(UIEnvironment.MainWindow, (String)comVal, Resources.Notice, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
			}
			catch (FileNotFoundException exp)
			{
				// Only the file name part of the missing path is reported.
				MessageBox.Show(RobotStudio.Properties.Resources.FileNotFound + Environment.NewLine + Path.GetFileName(exp.FileName), Resources.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Station Viewer - Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// hide progress dialog
				if (dlg != null)
				{
					dlg.Close();
				}
				Cursor.Current = Cursors.Default;
			}
		}

        /// <summary>
        /// Loads the command definitions embedded in this assembly, adds shortcuts, then attaches
        /// the shared handlers to each button and group. Main calls it before
        /// InitialCommandSetupDone.
        /// </summary>
        private static void InitializeRibbon()
        {
            // initialize commands
            CommandLoader.Load(System.Reflection.Assembly.GetExecutingAssembly(), "RobotStudio.StationViewer", "RobotStudio.CommandImages", false);

            // shortcut commands
            UIEnvironment.ApplicationMenu.Controls.Add("FileOpen");
            UIEnvironment.ApplicationMenu.Controls.Add("Options");
            UIEnvironment.QuickAccessToolBar.Controls.Add("FileOpen");

            // setup event handling of commands
            RegisterCommand("ViewRotateUp");
            RegisterCommand("ViewRotateDown");
            RegisterCommand("ViewRotateLeft");
            RegisterCommand("ViewRotateRight");
            RegisterCommand("ViewPanUp");
            RegisterCommand("ViewPanDown");
            RegisterCommand("ViewPanLeft");
            RegisterCommand("ViewPanRight");
            RegisterCommand("ViewZoomIn");
            RegisterCommand("ViewZoomOut");
            RegisterCommand("ViewViewAll");

            RegisterCommand("ViewViewFront");
            RegisterCommand("ViewViewRight");
            RegisterCommand("ViewViewTop");
            RegisterCommand("ViewViewBack");
            RegisterCommand("ViewViewLeft");
            RegisterCommand("ViewViewBottom");
            // Command groups fill their items each time they are displayed, through
            // grp_DisplayCommandGroup.
            RegisterCommandGroup("ViewCameraList");

            RegisterCommand("ViewRepresentationSurface");
            RegisterCommand("ViewRepresentationWire");
            RegisterCommand("ViewRepresentationSurfaceAndWire");
            RegisterCommand("ViewRepresentationHiddenLineRemoval");
            RegisterCommand("ViewAdvancedLighting");

            RegisterCommand("StereoModeOculusRift");
            RegisterCommand("StereoModeOpenVR");
            RegisterCommand("StereoModeOff");

            RegisterCommand("SimulationPlay");
            RegisterCommand("SimulationStop");
            RegisterCommand("SimulationReset");
            RegisterCommand("SimulationStep");
            RegisterCommand("ControllerRunModeContinuous");
            RegisterCommand("ControllerRunModeSingleCycle");
            RegisterCommand("SimulationUseCamera");
            RegisterCommand("SimulationShowSlider");
            RegisterCommandGroup("SimulationSpeedList");
            // The clock is created here so that LoadStation and SetSimTime can use it; it stays
            // hidden until a recording is loaded.
            m_Clock = new TextBox();
            m_Clock.ReadOnly = true;
            m_Clock.Width = 75;
            m_Clock.TextAlign = HorizontalAlignment.Right;
            m_Clock.BackColor = Color.Black;
            m_Clock.ForeColor = Color.Lime;
            m_Clock.Visible = false;
            CommandBarCustomControl.FromID("SimulationTime").Control = m_Clock;

            RegisterCommandGroup("TagVisibilityList");

            RegisterCommand("FileOpen");
            RegisterCommand("HelpAbout");

            // The side-by-side stereo command is wired only when the build tag is "Developer";
            // otherwise it is removed from the stereo menu, if that menu exists.
            if (ApiConfiguration.BuildTag == "Developer")
            {
                RegisterCommand("StereoModeSideBySide");
            }
            else
            {
                var cbp = CommandBarPopup.FromID("MenuStereoMode");
                if (cbp != null)
                {
                    cbp.Controls.Remove("StereoModeSideBySide");
                }
            }
        }

        /// <summary>
        /// The id must exist among the loaded commands, since the result of FromID is used without
        /// a check.
        /// </summary>
        static void RegisterCommand(String id)
        {
            CommandBarButton btn = CommandBarButton.FromID(id);
            btn.ExecuteCommand += btn_ExecuteCommand;
            btn.UpdateCommandUI += btn_UpdateCommandUI;
        }

        static void RegisterCommandGroup(String id)
        {
            CommandBarButtonGroup grp = CommandBarButtonGroup.FromID(id);
            grp.DisplayCommandGroup += grp_DisplayCommandGroup;
            grp.ExecuteCommand += grp_ExecuteCommand;
        }

        /// <summary>
        /// Called by the framework to refresh a button's enabled and checked state. Each case reads
        /// the static fields fresh, so the buttons follow loads and playback without being told.
        /// </summary>
        static void btn_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e)
        {
            switch (e.Id)
            {
                case "HelpAbout":
                    e.Enabled = true;
                    break;
                case "ViewRotateUp":
                case "ViewRotateDown":
                case "ViewRotateLeft":
                case "ViewRotateRight":
                case "ViewPanUp":
                case "ViewPanDown":
                case "ViewPanLeft":
                case "ViewPanRight":
                case "ViewZoomIn":
                case "ViewZoomOut":
                case "ViewViewAll":
                case "ViewViewFront":
                case "ViewViewRight":
                case "ViewViewTop":
                case "ViewViewBack":
                case "ViewViewLeft":
                case "ViewViewBottom":
                    e.Enabled = (_gfx != null);
                    break;
                case "ViewRepresentationSurface":
                    e.Enabled = (_gfx != null);
                    e.Checked = (_gfx != null && _gfx.Representation == GraphicRepresentation.Surface);
                    break;
                case "ViewRepresentationWire":
                    e.Enabled = (_gfx != null);
                    e.Checked = (_gfx != null && _gfx.Representation == GraphicRepresentation.Wire);
                    break;
                case "ViewRepresentationSurfaceAndWire":
                    e.Enabled = (_gfx != null);
                    e.Checked = (_gfx != null && _gfx.Representation == GraphicRepresentation.SurfaceAndWire);
                    break;
                case "ViewRepresentationHiddenLineRemoval":
                    e.Enabled = (_gfx != null);
                    e.Checked = (_gfx != null && _gfx.Representation == GraphicRepresentation.HiddenLineRemoval);
                    break;
                case "FileOpen":
                    // Opening a file is blocked while playback runs, so the station is never
                    // replaced under a running timer.
                    e.Enabled = !m_simTimer.Enabled;
                    break;
                case "SimulationPlay":
                    e.Enabled = HasSimulation && !m_simTimer.Enabled;
                    break;
                case "SimulationStop":
                    e.Enabled = m_simTimer.Enabled;
                    break;
                case "SimulationReset":
                    // The && operators ensure _recording is read only when HasSimulation is true.
                    // Reset is enabled once time has moved past the start, and Step until it
                    // reaches the end.
                    e.Enabled = HasSimulation && (_curSimTime > _recording.StartTime);
                    break;
                case "SimulationStep":
                    e.Enabled = HasSimulation && (_curSimTime < _recording.EndTime);
                    break;
                case "ControllerRunModeContinuous":
                    e.Enabled = HasSimulation;
                    e.Checked = m_Continuous;
                    break;
                case "ControllerRunModeSingleCycle":
                    e.Enabled = HasSimulation;
                    e.Checked = !m_Continuous;
                    break;
                case "SimulationUseCamera":
                    e.Enabled = m_hasSimCamera;
                    // Shown as checked only when a recording exists, even if the toggle itself is
                    // still on.
                    e.Checked = m_enableSimCamera && HasSimulation;
                    break;
                case "SimulationShowSlider":
                    e.Enabled = (_slider != null && HasSimulation);
                    e.Checked = (_slider != null && _slider.Visible);
                    break;
                case "ViewAdvancedLighting":
                    e.Enabled = (_gfx != null && GraphicControl.Capabilities.SupportsAdvancedLighting);
                    e.Checked = (_gfx != null && _gfx.AdvancedLighting);
                    break;
                case "StereoModeOculusRift":
                    // The null-conditional call yields null when no graphics service is set, and
                    // "== true" turns that into false.
                    e.Enabled = (_gfx != null && ApiServices.Graphics?.IsStereoModeAvailable(GraphicStereoMode.OculusRift) == true);
                    e.Checked = (_gfx != null && _gfx.StereoMode == GraphicStereoMode.OculusRift);
                    break;
                case "StereoModeOpenVR":
                    e.Enabled = (_gfx != null && ApiServices.Graphics?.IsStereoModeAvailable(GraphicStereoMode.OpenVR) == true);
                    e.Checked = (_gfx != null && _gfx.StereoMode == GraphicStereoMode.OpenVR);
                    break;
                case "StereoModeSideBySide":
                    e.Enabled = (_gfx != null && ApiServices.Graphics?.IsStereoModeAvailable(GraphicStereoMode.SideBySide) == true);
                    e.Checked = (_gfx != null && _gfx.StereoMode == GraphicStereoMode.SideBySide);
                    break;
                case "StereoModeOff":
                    e.Enabled = (_gfx != null);
                    e.Checked = (_gfx != null && _gfx.StereoMode == GraphicStereoMode.Off);
                    break;
            }
        }

        /// <summary>
        /// Carries out a button command against the graphics control or the playback state. The
        /// view cases use _gfx without a null check and rely on btn_UpdateCommandUI having disabled
        /// them while it is null.
        /// </summary>
        static void btn_ExecuteCommand(object sender, ExecuteCommandEventArgs e)
		{
            // Animation time passed to the camera moves; the whole-view fits use twice this, 0.4.
            const float smoothTime = 0.2f;
			switch (e.Id)
			{
                case "HelpAbout":
                    String str = Resources.ApplicationName + Environment.NewLine +
                                 System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + Environment.NewLine +
                                 Resources.Copyright;
                    if (!String.IsNullOrEmpty(_stnComments))
                    {
                        str += Environment.NewLine + Environment.NewLine + _stnComments;
                    }
                    MessageBox.Show(UIEnvironment.MainWindow, str, Resources.About, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    break;
				case "ViewZoomIn":
					_gfx.Zoom(20, smoothTime);
					break;
				case "ViewZoomOut":
					_gfx.Zoom(-25, smoothTime);
					break;
				case "ViewViewAll":
                    _gfx.ViewAll(smoothTime*2);
					break;
				case "ViewRotateUp":
					_gfx.Rotate(0, -20, smoothTime);
					break;
				case "ViewRotateDown":
					_gfx.Rotate(0, 20, smoothTime);
					break;
				case "ViewRotateLeft":
					_gfx.Rotate(20, 0, smoothTime);
					break;
				case "ViewRotateRight":
					_gfx.Rotate(-20, 0, smoothTime);
					break;
				case "ViewPanUp":
					_gfx.Pan(0, -20, smoothTime);
					break;
				case "ViewPanDown":
					_gfx.Pan(0, 20, smoothTime);
					break;
				case "ViewPanLeft":
					_gfx.Pan(-20, 0, smoothTime);
					break;
				case "ViewPanRight":
					_gfx.Pan(20, 0, smoothTime);
					break;
                case "ViewViewFront":
                    // Each fixed view fits the whole station along an axis vector, and opposite
                    // views use opposite signs of that vector.
                    _gfx.ViewAll(new Vector3(-1, 0, 0), smoothTime*2);
                    break;
                case "ViewViewBack":
                    _gfx.ViewAll(new Vector3(1, 0, 0), smoothTime * 2);
                    break;
                case "ViewViewRight":
                    _gfx.ViewAll(new Vector3(0, -1, 0), smoothTime * 2);
                    break;
                case "ViewViewLeft":
                    _gfx.ViewAll(new Vector3(0, 1, 0), smoothTime * 2);
                    break;
                case "ViewViewTop":
                    _gfx.ViewAll(new Vector3(0, 0, -1), smoothTime * 2);
                    break;
                case "ViewViewBottom":
                    _gfx.ViewAll(new Vector3(0, 0, 1), smoothTime * 2);
                    break;
                case "ViewRepresentationSurface":
                    _gfx.Representation = GraphicRepresentation.Surface;
                    break;
                case "ViewRepresentationWire":
                    _gfx.Representation = GraphicRepresentation.Wire;
                    break;
                case "ViewRepresentationSurfaceAndWire":
                    _gfx.Representation = GraphicRepresentation.SurfaceAndWire;
                    break;
                case "ViewRepresentationHiddenLineRemoval":
                    _gfx.Representation = GraphicRepresentation.HiddenLineRemoval;
                    break;
                case "FileOpen":
                    // Handing back the task lets the framework track the asynchronous open.
                    e.CompletionTask = OpenStationUI();
                    break;
                case "SimulationPlay":
                    // Pressing Play at or past the end rewinds first, so playback starts again
                    // from the beginning.
                    if (_curSimTime >= _recording.EndTime) SetInitialState();
                    StartSimulation();
                    break;
                case "SimulationStop":
                    StopSimulation();
                    break;
                case "SimulationReset":
                {
                    // Reset remembers whether playback was running, rewinds, then resumes it; when
                    // stopped, it only redraws.
                    Boolean enabled = m_simTimer.Enabled;
                    StopSimulation();
                    SetInitialState();
                    if (enabled) StartSimulation();
                    else _gfx.Update();
                    break;
                }
                case "SimulationStep":
                    StopSimulation();
                    // Step stops playback and moves ahead one step length. At the end SetSimTime
                    // clamps the time, after which btn_UpdateCommandUI disables Step.
                    SetSimTime(_curSimTime + _recording.StepLength, true);
                    break;
                case "ControllerRunModeContinuous":
                    m_Continuous = true;
                    break;
                case "ControllerRunModeSingleCycle":
                    m_Continuous = false;
                    break;
                case "SimulationUseCamera":
                    m_enableSimCamera = !m_enableSimCamera;
                    break;
                case "SimulationShowSlider":
                    {
                        _slider.Visible = !_slider.Visible;
                        break;
                    }
                case "ViewAdvancedLighting":
                    _gfx.AdvancedLighting = !_gfx.AdvancedLighting;
                    break;
                case "StereoModeOculusRift":
                    _gfx.StereoMode = (_gfx.StereoMode == GraphicStereoMode.OculusRift) ? GraphicStereoMode.Off : GraphicStereoMode.OculusRift;
                    break;
                case "StereoModeOpenVR":
                    // Before OpenVR is switched on or off, the camera is moved to the origin,
                    // looking along +X.
                    _gfx.LookAt = new Vector3(1, 0, 0);
                    _gfx.LookFrom = new Vector3(0, 0, 0);
                    _gfx.StereoMode = (_gfx.StereoMode == GraphicStereoMode.OpenVR) ? GraphicStereoMode.Off : GraphicStereoMode.OpenVR;
                    break;
                case "StereoModeSideBySide":
                    _gfx.StereoMode = (_gfx.StereoMode == GraphicStereoMode.SideBySide) ? GraphicStereoMode.Off : GraphicStereoMode.SideBySide;
                    break;
                case "StereoModeOff":
                    _gfx.StereoMode = GraphicStereoMode.Off;
                    break;
			}
		}

        /// <summary>
        /// Moves playback to StartTime without applying viewpoint or stopwatch display events,
        /// while SimRecorder still plays the station events in between.
        /// </summary>
        private static void SetInitialState()
        {
            SetSimTime(_recording.StartTime, false);
        }

        /// <summary>
        /// m_lastTick is reset so that the first tick measures from now rather than from the last
        /// stop, which would otherwise cause a jump.
        /// </summary>
        private static void StartSimulation()
        {
            m_lastTick = DateTime.Now;
            m_simTimer.Start();
            GraphicControl.RenderDynamic = true;
        }

        private static void StopSimulation()
        {
            m_simTimer.Stop();
            GraphicControl.RenderDynamic = false;
        }

        /// <summary>
        /// Rebuilds the item list of a command group each time it is shown; camera and tag lists
        /// stay empty while no station is loaded.
        /// </summary>
        static void grp_DisplayCommandGroup(object sender, DisplayCommandGroupEventArgs e)
        {
            switch (e.Id)
            {
                case "ViewCameraList":
                    if (_stn == null) return;
                    foreach (var cam in _stn.Cameras)
                    {
                        e.AddItem(cam.Name, cam);
                    }
                    break;
                case "SimulationSpeedList":
                    // Speeds are listed as percentages, with negative ones playing backward. An
                    // item is checked when p * 0.01 equals m_simSpeed, the same product that
                    // grp_ExecuteCommand stores; for example, 50 gives 0.5. Items are enabled only
                    // when a recording is loaded.
                    foreach (int p in new int[] { 200, 100, 50, 20, -20, -50, -100, -200 })
                    {
                        e.AddItem(p.ToString() + "%", p, null, p * 0.01 == m_simSpeed, HasSimulation);
                    }
                    break;
                case "TagVisibilityList":
                    if (_stn == null) return;
                    foreach (ProjectObjectTag tag in _stn.Tags)
                    {
                        e.AddItem(tag.Name, tag, tag.Visible);
                    }
                    break;
            }
        }

        static void grp_ExecuteCommand(object sender, CommandGroupExecuteCommandEventArgs e)
        {
            switch (e.Id)
            {
                case "ViewCameraList":
                    if (e.Tag is Camera cam)
                    {
                        // Moves the view to the chosen station camera.
                        _gfx.SyncCamera(cam, true, 1);
                    }
                    break;
                case "SimulationSpeedList":
                    // The tag holds the percentage that grp_DisplayCommandGroup attached to the
                    // item, so 200 becomes 2.0.
                    m_simSpeed = 0.01 * (Int32)e.Tag;
                    break;
                case "TagVisibilityList":
                    if (e.Tag is ProjectObjectTag tag)
                    {
                        // Flips the visibility of the tag; the check marks come from tag.Visible
                        // the next time the list is shown.
                        tag.Visible = !tag.Visible;
                    }
                    break;
            }
        }

        static Boolean HasSimulation
        {
            get { return _recording != null; }
        }

        /// <summary>
        /// Resumes only if playback was running when the slider was grabbed. m_lastTick is reset so
        /// that the time spent dragging is not added to the simulation.
        /// </summary>
        private static void _slider_MouseUp(object sender, MouseEventArgs e)
        {
            if (_resumeTimer)
            {
                m_lastTick = DateTime.Now;
                m_simTimer.Start();
            }
        }

        private static void _slider_MouseDown(object sender, MouseEventArgs e)
        {
            // Playback pauses while dragging, so timer ticks do not fight the slider.
            _resumeTimer = m_simTimer.Enabled;
            m_simTimer.Stop();
        }

        private static void _slider_ValueChanged(object sender, EventArgs e)
        {
            // SetSimTime writes _slider.Value, which raises ValueChanged again; the flag, which
            // SetSimTime holds while it runs, stops that feedback loop and also stops a timer tick
            // from overlapping a drag. Without a recording, as after a failed load, the slider
            // does nothing.
            if (m_inTick || !HasSimulation) return;
            // For example, with StartTime 0, EndTime 10000 and the slider at 500 of 2000, the time
            // becomes 0 + 500 / 2000 * 10000 = 2500 ms.
            SetSimTime(_recording.StartTime + _slider.Value / (Double)_slider.Maximum * (_recording.EndTime - _recording.StartTime), true);
        }

        /// <summary>
        /// Advances playback by the elapsed wall-clock time scaled by m_simSpeed, then handles
        /// reaching either end of the recording.
        /// </summary>
        private static void simTimer_Tick(object sender, EventArgs e)
        {
            if (m_inTick) return;

            DateTime now = DateTime.Now;

            // For example, 40 ms since the last tick at speed 0.5 advances 20 ms; at -1.0 it moves
            // back 40 ms. SetSimTime clamps the result.
            SetSimTime(_curSimTime + m_simSpeed * (now - m_lastTick).TotalMilliseconds, true);
            m_lastTick = now;

            // Because of that clamp, the end is reached exactly. With m_Continuous set, playback
            // rewinds and starts again; otherwise it stops.
            if (_curSimTime >= _recording.EndTime)
            {
                StopSimulation();

                if (m_Continuous)
                {
                    SetInitialState();
                    StartSimulation();
                }
            }
            else if (_curSimTime <= _recording.StartTime)
            {
                // Backward playback that reaches the start stops there and resets the speed to
                // 1.0, so the next Play runs forward.
                StopSimulation();
                m_simSpeed = 1.0;
            }
        }

        /// <summary>
        /// Moves playback to simTime in milliseconds. It clamps the time into the recording, lets
        /// SimRecorder apply to the station the events between the old and new time, and updates
        /// the slider and clock. Viewpoint and stopwatch events are shown only when playEvents is
        /// true.
        /// </summary>
        private static void SetSimTime(Double simTime, Boolean playEvents)
        {
            // Set for every caller, so that the slider update below does not come back through
            // ValueChanged and move the time to the truncated slider position.
            m_inTick = true;
            // Clamping makes out-of-range requests land exactly on EndTime or StartTime, which the
            // tick handler's end checks depend on.
            simTime = Math.Min(simTime, _recording.EndTime);
            simTime = Math.Max(simTime, _recording.StartTime);

            SimRecorder.PlayEvents(_stn, _recording, _curSimTime, simTime, out SimEvent[] events);
            // The direction is taken before _curSimTime changes and picks which half of a
            // viewpoint event's data applies.
            var back = simTime < _curSimTime;
            _curSimTime = simTime;
            // For example, 2500 ms of a 0..10000 recording sets the slider to (2500 / 10000) *
            // 2000 = 500, truncated to an integer.
            _slider.Value = (Int32)((_curSimTime - _recording.StartTime) / (_recording.EndTime - _recording.StartTime) * _slider.Maximum);

            if (playEvents)
            {
                foreach (var e in events)
                {
                    if (e.Event == SimEventType.ViewpointChanged && m_enableSimCamera)
                    {
                        // Viewpoint data holds two halves separated by '|': the first is used when
                        // moving backward, the second when moving forward. Each half holds
                        // look-at, look-from and zoom-direction vectors separated by ';', and the
                        // camera jumps to them with zero animation time.
                        var vals = e.Data.Split('|')[back ? 0 : 1].Split(';');
                        Vector3 lookAt = Vector3.Parse(vals[0]);
                        Vector3 lookFrom = Vector3.Parse(vals[1]);
                        Vector3 zoomDir = Vector3.Parse(vals[2]);
                        _gfx.GetView().FlyTo(lookAt, lookFrom, 0.0, zoomDir);
                    }
                    if (e.Event == SimEventType.StopWatchChanged)
                    {
                        var sw = e.Object as SimulationStopwatch;
                        // Only stopwatches collected in LoadStation have a pane; events for any
                        // others are skipped. The event data supplies three ';'-separated values
                        // for the format.
                        if (_stopWatchPanes.TryGetValue(sw, out var pane))
                        {
                            var vals = e.Data.Split(';');
                            pane.Text = String.Format(Properties.Resources.StopwatchFormat, sw.Name, vals[0], vals[1], vals[2]);
                        }
                    }
                }
            }

            // Shows time since the start in seconds with one decimal; for example, 12345 ms gives
            // "12.3 s".
            m_Clock.Text = ((_curSimTime - _recording.StartTime) * 0.001).ToString("F01") + " s";
            _gfx.Update();
            m_inTick = false;
        }

        /// <summary>
        /// Asks for a station file through the open-file dialog and loads it; cancelling does
        /// nothing.
        /// </summary>
        private static async Task OpenStationUI()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = Resources.OpenStationFilter;
            ofd.AutoUpgradeEnabled = true;
            if (ofd.ShowDialog(UIEnvironment.MainWindow) == DialogResult.OK)
            {
                await LoadStation(ofd.FileName);
            }
        }

        private static void SetupOptions()
        {
            // Defaults are used when the user has saved no value; LoadOptions and LoadGfxOptions
            // cast the results to String and Boolean.
            Options.SetDefaultValue("RobotStudio", "Appearance.ColorTheme", "Blue");
            Options.SetDefaultValue("RobotStudio", "Graphics.BackgroundTheme", true);
            Options.SetDefaultValue("RobotStudio", "Graphics.Rift.Mirror", true);
            Options.SetDefaultValue("RobotStudio", "Graphics.Rift.Quality", 100);
            Options.SetDefaultValue("RobotStudio", "Graphics.Stereo.ForceAdvancedLighting", true);
            Options.SetDefaultValue("RobotStudio", "Graphics.Stereo.DisableAA", true);
        }

        private static void Options_SectionChanged(object sender, SectionChangedEventArgs e)
        {
            LoadOptions(e.Section);
        }

        private static void LoadOptions(String section)
        {
            // A null section means that every section applies, as at startup. An appearance change
            // sets the theme parsed from the stored name and recolours the slider, if one exists.
            if (section == null || section == "RobotStudio.Appearance")
            {
                UIEnvironment.VisualStyle.Theme = (Theme)Enum.Parse(typeof(Theme), (String)Options.GetValue("RobotStudio", "Appearance.ColorTheme"));
                if (_slider != null)
                {
                    _slider.BackColor = UIEnvironment.VisualStyle.GetThemeColor(ThemeColor.PanelItemBgSelected);
                }
            }
            // Appearance changes also count here, because the background colours depend on the
            // colour theme.
            if (section == null || section == "RobotStudio.Appearance" || section == "RobotStudio.Graphics")
            {
                foreach (var gc in GraphicControl.GetAllGraphicControls())
                {
                    LoadGfxOptions(gc);
                }
            }
        }

        private static void LoadGfxOptions(GraphicControl gc)
        {
            // The themed gradient is applied only when the background-theme option is on, and only
            // for the three themes listed; any other theme leaves the background as it was.
            if ((Boolean)Options.GetValue("RobotStudio", "Graphics.BackgroundTheme"))
            {
                switch ((String)Options.GetValue("RobotStudio", "Appearance.ColorTheme"))
                {
                    case "Blue":
                        gc.GetView().BackgroundColorTop = Color.FromArgb(214, 233, 255);
                        gc.GetView().BackgroundColorBottom = Color.FromArgb(179, 195, 214);
                        break;
                    case "Black":
                        gc.GetView().BackgroundColorTop = Color.FromArgb(207, 207, 207);
                        gc.GetView().BackgroundColorBottom = Color.FromArgb(119, 119, 119);
                        break;
                    case "Silver":
                        gc.GetView().BackgroundColorTop = Color.FromArgb(234, 237, 241);
                        gc.GetView().BackgroundColorBottom = Color.FromArgb(209, 211, 214);
                        break;
                }
            }
        }

    }
}
