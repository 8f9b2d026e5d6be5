/*
 * Drives the running viewer through the shared App helpers and checks one job per test: the
 * startup layout, opening a station, loading a recording, playback, speed and run mode, the view
 * and camera commands, representation, lighting, stereo, tags, the About box, the options page and
 * command states. Each test first opens a station or a simulation. It then executes commands by id
 * and reads the results back on the window's thread through Ui. Commands that raise a modal dialog
 * are posted with BeginInvoke, so that the test thread stays free to close the dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.Properties;
using Xunit;
using static RobotStudio.Tests.App;

namespace RobotStudio.Tests
{
	/// <summary>One test for each job the program offers, through the program as Main joins it.</summary>
	public class JobTests
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so Ensure runs before each one.
		/// </summary>
		public JobTests()
		{
			Ensure();
		}

		[Fact]
		public void StartOpensTheWindowWithMenusRibbonAndOptions()
		{
			Assert.Equal("Station Viewer - Cell Viewer", StartCaption);
			// The application menu must hold exactly these two controls, in this order.
			Assert.Equal(new[] { "FileOpen", "Options" }, UIEnvironment.ApplicationMenu.Controls.Select(c => c.Id));
			Assert.Equal("HelpAbout", ABBInternal.StudioAppFramework.StudioAppFrameworkHost.HelpCommand.Id);
			Assert.Contains(typeof(OptionsPage), UIEnvironment.ApplicationMenu.OptionsPages);
			// Menu items are read through Ui because WinForms controls belong to the window's
			// thread.
			Assert.Equal(new[] { "&File", "&View", "&Simulation", "&Help" }, Ui(() => Window.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray()));
			// These are defaults, not current values, which other tests change.
			Assert.Equal("Blue", Options.GetDefaultValue("RobotStudio", "Appearance.ColorTheme"));
			Assert.Equal(true, Options.GetDefaultValue("RobotStudio", "Graphics.BackgroundTheme"));
		}

		[Fact]
		public void OpenStationShowsItWithoutGraphicComponents()
		{
			// The control is kept so the test can prove that opening a station reuses it rather
			// than making a new one.
			GraphicControl before = Gfx;
			// The GraphicComponent attachment must be dropped, while the Tool attachment stays.
			Open("<Station name=\"Cell\"><View info=\"Top: x\" lookAt=\"1,0,0\" lookFrom=\"1,0,9\"/>" +
				"<Attachment name=\"Marker\" kind=\"GraphicComponent\"/><Attachment name=\"Tool\" kind=\"Tool\"/></Station>");
			var station = (Station)Get("_stn");
			Assert.Equal(new[] { "Tool" }, station.Attachments.Select(a => a.AttachmentChild.Name));
			Assert.Same(before, Gfx);
			Assert.Same(station, Gfx.RootObject);
			// The view element's lookFrom is applied, and the caption uses the station name rather
			// than the view's info.
			Assert.Equal("1,0,9", Gfx.LookFrom.ToString());
			Assert.Equal("Station Viewer - Cell", Ui(() => Window.Text));

			// FileOpen shows a modal dialog, so it is posted with BeginInvoke; run through Ui, it
			// would block until the dialog closed, and CloseDialog could never run.
			Ui(() => Window.BeginInvoke((Action)(() => Execute("FileOpen"))));
			// The file dialog's filter is read before the dialog is closed.
			Assert.Equal("Station files (*.rsstn)|*.rsstn", CloseDialog(f => ((FileDialog)Field(f, "owner")).Filter));
		}

		[Fact]
		public void RecordingBesideTheStationShowsClockSliderAndStopwatches()
		{
			// Stopwatch events at 2000 and 3000 ms with two different names must give two status
			// bar panes.
			Open("<Station name=\"Sim\"/>", Recording + "2000 StopWatchChanged Cycle 1;1;1\n3000 StopWatchChanged Weld 1;1;1\n");
			Assert.True(Ui(() => ((TextBox)Get("m_Clock")).Visible && ((TrackBar)Get("_slider")).Visible));
			Assert.Equal(2, Ui(() => UIEnvironment.StatusBar.Panes.Count));
			// Right after loading, the time sits at the start of the recording, 1000 ms.
			Assert.Equal(1000.0, Time);
			// A recording that another reader holds open, sharing it for reading only, is read as well.
			string held = Write("<Station name=\"Held\"/>", Recording);
			// This handle shares reading only, so the program's own open can succeed only if it
			// asks for read access and allows the existing reader.
			using (File.Open(Path.Combine(Path.GetDirectoryName(held), "SimRecording.dat"), FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// The load runs inside the using block, so the file is still held while it is
				// read.
				Wait(Start(held));
			}
			Assert.NotNull(Get("_recording"));
		}

		[Fact]
		public void PlayAdvancesByWallClockTimeAndStopStops()
		{
			OpenSimulation();
			Execute("SimulationPlay");
			Assert.True(Ui(() => ((Timer)Get("m_simTimer")).Enabled));
			// Tick(500) at 100% speed adds 500 ms of wall clock: 1000 + 500 = 1500, and the upper
			// bound allows for extra time spent around the timer.
			Tick(500);
			Assert.InRange(Time, 1500, 1600);
			// The clock counts seconds from the start, so 500 ms reads as 0.5.
			Assert.StartsWith("0.5", Ui(() => ((TextBox)Get("m_Clock")).Text));
			Execute("SimulationStop");
			Assert.False(Ui(() => ((Timer)Get("m_simTimer")).Enabled));
		}

		[Fact]
		public void SpeedListChecksTheCurrentSpeedAndNegativePlaysBackwards()
		{
			OpenSimulation();
			var speeds = CommandBarButtonGroup.FromID("SimulationSpeedList");
			// Executing -50 selects that speed, and Display then rebuilds the list with its check
			// mark.
			Ui(() => speeds.Execute(-50));
			var items = Ui(() => speeds.Display());
			Assert.Equal(new[] { "200%", "100%", "50%", "20%", "-20%", "-50%", "-100%", "-200%" }, items.Select(i => i.Text));
			Assert.Equal("-50%", items.Single(i => i.Checked).Text);
			Call("SetSimTime", 3000.0, false);
			// At -50%, 1000 ms of wall clock moves back 500 ms: 3000 - 500 = 2500, with 50 ms
			// allowed below for extra elapsed time.
			Tick(1000);
			Assert.InRange(Time, 2450, 2500);
		}

		[Fact]
		public void RunModeChecksOneOfContinuousAndSingleCycle()
		{
			OpenSimulation();
			// The two run modes act like radio items: checking one clears the other.
			Execute("ControllerRunModeContinuous");
			Assert.True(State("ControllerRunModeContinuous").Checked);
			Assert.False(State("ControllerRunModeSingleCycle").Checked);
			Execute("ControllerRunModeSingleCycle");
			Assert.False(State("ControllerRunModeContinuous").Checked);
			Assert.True(State("ControllerRunModeSingleCycle").Checked);
		}

		[Fact]
		public void SliderSetsTheTimeAndShowSliderHidesIt()
		{
			OpenSimulation();
			// Moving the slider sets the time: value 500 must give 2000 ms.
			Ui(() => ((TrackBar)Get("_slider")).Value = 500);
			Assert.Equal(2000.0, Time);
			// ShowSlider toggles, so running it twice restores visibility.
			Execute("SimulationShowSlider");
			Assert.False(Ui(() => ((TrackBar)Get("_slider")).Visible));
			Execute("SimulationShowSlider");
			Assert.True(Ui(() => ((TrackBar)Get("_slider")).Visible));
		}

		[Fact]
		public void ViewpointEventFliesTheViewToItsSecondHalfGoingForward()
		{
			// One viewpoint event at 2000 ms holds two views split by |; passing it going forward
			// must apply the second view, whose middle triple is the expected LookFrom.
			OpenSimulation("2000 ViewpointChanged - 0,0,0;1,0,0;0,0,-1|0,0,0;0,2,0;0,0,-1\n");
			Call("SetSimTime", 2500.0, true);
			Assert.Equal("0,2,0", Gfx.LookFrom.ToString());
		}

		[Fact]
		public void StopwatchEventSetsItsPaneText()
		{
			OpenSimulation("2000 StopWatchChanged Cycle 1.5;0.5;3\n");
			Call("SetSimTime", 2000.0, true);
			// The three values split by ; fill the format in order after the stopwatch name, and a
			// single event gives exactly one pane.
			Assert.Equal(String.Format(Resources.StopwatchFormat, "Cycle", "1.5", "0.5", "3"), Ui(() => UIEnvironment.StatusBar.Panes.Single().Text));
		}

		[Theory]
		[InlineData("ViewViewFront", "1,0,0")]
		[InlineData("ViewViewBack", "-1,0,0")]
		[InlineData("ViewViewRight", "0,1,0")]
		[InlineData("ViewViewLeft", "0,-1,0")]
		[InlineData("ViewViewTop", "0,0,1")]
		[InlineData("ViewViewBottom", "0,0,-1")]
		public void ViewCommandsLookFromTheirSide(string command, string side)
		{
			// LookAt is the origin, so after each command LookFrom divided by its length is the
			// unit vector of the side; the start 1,1,0 matches no side.
			Open("<Station name=\"Cell\"><View lookAt=\"0,0,0\" lookFrom=\"1,1,0\"/></Station>");
			Assert.True(State(command).Enabled);
			Execute(command);
			Assert.Equal(side, (Gfx.LookFrom * (1 / Gfx.LookFrom.Length)).ToString());
		}

		[Fact]
		public void NavigationCommandsMoveTheView()
		{
			Open("<Station name=\"Cell\"><View lookAt=\"0,0,0\" lookFrom=\"10,0,0\"/></Station>");
			// Zoom in goes from 10 to 8, which is 0.8 of the distance, and zoom out restores 10, a
			// factor of 1.25.
			Execute("ViewZoomIn");
			Assert.Equal("8,0,0", Gfx.LookFrom.ToString());
			Execute("ViewZoomOut");
			Assert.Equal("10,0,0", Gfx.LookFrom.ToString());
			// Rotating keeps the distance to the target at 10, to six decimals, and swings toward
			// positive y.
			Execute("ViewRotateLeft");
			Assert.Equal(10, Gfx.LookFrom.Length, 6);
			Assert.True(Gfx.LookFrom.y > 0);
			// Panning moves the target, and ViewAll brings it back to the origin for this empty
			// station.
			Execute("ViewPanUp");
			Assert.NotEqual("0,0,0", Gfx.LookAt.ToString());
			Execute("ViewViewAll");
			Assert.Equal("0,0,0", Gfx.LookAt.ToString());
		}

		[Fact]
		public void CameraListMovesTheViewToTheChosenCamera()
		{
			Open("<Station name=\"Cell\"><Camera name=\"Front\" lookAt=\"0,0,0\" lookFrom=\"4,0,1\"/><Camera name=\"Side\" lookAt=\"1,1,1\" lookFrom=\"1,5,1\"/></Station>");
			var cameras = CommandBarButtonGroup.FromID("ViewCameraList");
			// Items come in the station's camera order, and each item's Tag is what Execute takes
			// to pick a camera.
			var items = Ui(() => cameras.Display());
			Assert.Equal(new[] { "Front", "Side" }, items.Select(i => i.Text));
			Ui(() => cameras.Execute(items[1].Tag));
			Assert.Equal("1,5,1", Gfx.LookFrom.ToString());
			Assert.Equal("1,1,1", Gfx.LookAt.ToString());
		}

		[Fact]
		public void RepresentationIsSetAndChecked()
		{
			Open("<Station name=\"Cell\"/>");
			foreach (var mode in new[] { "Wire", "SurfaceAndWire", "HiddenLineRemoval", "Surface" })
			{
				// Each pass must leave exactly one representation command checked, the one just
				// executed.
				Execute("ViewRepresentation" + mode);
				Assert.Equal(mode, Gfx.Representation.ToString());
				Assert.Equal(new[] { "ViewRepresentation" + mode }, new[] { "Surface", "Wire", "SurfaceAndWire", "HiddenLineRemoval" }
					.Select(m => "ViewRepresentation" + m).Where(id => State(id).Checked));
			}
		}

		[Fact]
		public void AdvancedLightingToggles()
		{
			Open("<Station name=\"Cell\"/>");
			// The test starts from the current value and toggles twice, so it holds whichever way
			// it starts.
			bool before = Gfx.AdvancedLighting;
			Execute("ViewAdvancedLighting");
			Assert.Equal(!before, Gfx.AdvancedLighting);
			Assert.Equal(!before, State("ViewAdvancedLighting").Checked);
			Execute("ViewAdvancedLighting");
			Assert.Equal(before, Gfx.AdvancedLighting);
		}

		[Fact]
		public void StereoModesAndOff()
		{
			Open("<Station name=\"Cell\"/>");
			Execute("StereoModeOculusRift");
			Assert.Equal(GraphicStereoMode.OculusRift, Gfx.StereoMode);
			Assert.True(State("StereoModeOculusRift").Checked);
			Execute("StereoModeOff");
			Assert.Equal(GraphicStereoMode.Off, Gfx.StereoMode);
			Assert.True(State("StereoModeOff").Checked);
			// OpenVR also resets the view to look from the origin toward 1,0,0.
			Execute("StereoModeOpenVR");
			Assert.Equal(GraphicStereoMode.OpenVR, Gfx.StereoMode);
			Assert.Equal("1,0,0", Gfx.LookAt.ToString());
			Assert.Equal("0,0,0", Gfx.LookFrom.ToString());
			Execute("StereoModeOff");
			// The stereo menu offers Off but not SideBySide.
			Assert.False(CommandBarPopup.FromID("MenuStereoMode").Controls.Contains("StereoModeSideBySide"));
			Assert.True(CommandBarPopup.FromID("MenuStereoMode").Controls.Contains("StereoModeOff"));
		}

		[Fact]
		public void TagListShowsVisibilityAndToggles()
		{
			Open("<Station name=\"Cell\"><Tag name=\"Fences\" visible=\"true\"/><Tag name=\"Conveyor\" visible=\"false\"/></Station>");
			var tags = CommandBarButtonGroup.FromID("TagVisibilityList");
			var items = Ui(() => tags.Display());
			// Each item shows the tag name, with the tag's visibility as its check state.
			Assert.Equal(new[] { "Fences:True", "Conveyor:False" }, items.Select(i => i.Text + ":" + i.Checked));
			// Executing the item of the hidden Conveyor tag makes that tag visible.
			Ui(() => tags.Execute(items[1].Tag));
			Assert.True(((ProjectObjectTag)items[1].Tag).Visible);
		}

		[Fact]
		public void AboutShowsNameVersionCopyrightAndComments()
		{
			// With comments enabled, the station shows them in a message while it loads, so the
			// load is started first, the message is closed, and then the load is awaited.
			var load = Start(Write("<Station name=\"Cell\"><Attribute name=\"ViewerShowComments\" type=\"Boolean\" value=\"true\"/>" +
				"<Attribute name=\"ViewerComments\" value=\"Mind the fence\"/></Station>"));
			Assert.Equal("Mind the fence", CloseDialog(Message));
			Wait(load);
			// About is modal too, so it is posted rather than run through Ui.
			Ui(() => Window.BeginInvoke((Action)(() => Execute("HelpAbout"))));
			string about = CloseDialog(Message);
			Assert.Equal(String.Join(Environment.NewLine, Resources.ApplicationName, typeof(Program).Assembly.GetName().Version,
				Resources.Copyright, "", "Mind the fence"), about);
		}

		[Fact]
		public void OptionsPageAppliesTheThemeAtOnce()
		{
			Open("<Station name=\"Cell\"/>");
			// Apply stores the theme and applies it at once, leaving the page unmodified.
			Assert.False(Ui(() =>
			{
				var page = new OptionsPage();
				((ComboBox)Field(page, "comboTheme")).SelectedIndex = (int)Theme.Black;
				page.Apply();
				return page.Modified;
			}));
			Assert.Equal("Black", Options.GetValue("RobotStudio", "Appearance.ColorTheme"));
			Assert.Equal(Theme.Black, UIEnvironment.VisualStyle.Theme);
			// The top background color of the graphic view follows the theme: Black gives
			// 207,207,207.
			Assert.Equal(Color.FromArgb(207, 207, 207), Gfx.GetView().BackgroundColorTop);
			// Setting the option directly, without the page, also recolors the view, and it leaves
			// the theme Blue again.
			Ui(() => Options.SetValue("RobotStudio", "Appearance.ColorTheme", "Blue"));
			Assert.Equal(Color.FromArgb(214, 233, 255), Gfx.GetView().BackgroundColorTop);
		}

		[Fact]
		public void CommandsAreLoadedFromTheEmbeddedXml()
		{
			// The caption, shortcut and help text all come from the command definitions.
			var open = CommandBarButton.FromID("FileOpen");
			Assert.Equal("&Open Station...", open.Caption);
			Assert.Equal(new[] { Keys.Control | Keys.O }, open.KeyboardShortcuts);
			Assert.Equal("Opens a station file.", open.HelpText);
			Assert.True(CommandBarButton.FromID("StereoModeOff").DisplayAsCheckBox);
			Assert.NotNull(CommandBarCustomControl.FromID("SimulationTime").Control);
			var view = UIEnvironment.RibbonTabs["View"];
			// The Help group is a single object shared by the View and Simulation tabs.
			Assert.Same(view.Groups["Help"], UIEnvironment.RibbonTabs["Simulation"].Groups["Help"]);
			Assert.Same(CommandBarButtonGroup.FromID("ViewCameraList"), view.Groups["Views"].Controls["ViewCameraList"]);
		}

		[Fact]
		public void CommandStatesFollowThePlayback()
		{
			OpenSimulation();
			// During playback FileOpen and Play are disabled, while Stop is enabled.
			Assert.True(State("FileOpen").Enabled);
			Execute("SimulationPlay");
			Assert.False(State("FileOpen").Enabled);
			Assert.False(State("SimulationPlay").Enabled);
			Assert.True(State("SimulationStop").Enabled);
			Execute("SimulationStop");
			// At the end, 5000 ms, Step is disabled but Reset stays enabled.
			Call("SetSimTime", 5000.0, false);
			Assert.False(State("SimulationStep").Enabled);
			Assert.True(State("SimulationReset").Enabled);
		}
	}
}
