/*
 * Checks how opening a station sets the caption, shows comments, chooses where the recording comes
 * from and reports a missing file, and how the options page shows, resets and applies the stored
 * options. Stations are written as XML and loaded through the App helpers, and any message raised
 * during a load is closed before that load is awaited.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio;
using RobotStudio.Properties;
using Xunit;
using static RobotStudio.Tests.App;

namespace RobotStudio.Tests
{
	/// <summary>The rules of opening a station, and of the options page.</summary>
	public class StationTests
	{
		public StationTests()
		{
			Ensure();
		}

		static string Caption
		{
			get { return Ui(() => Window.Text); }
		}

		static string Comments(string show, string text)
		{
			// Builds a station whose two attributes switch the comments on or off and give their
			// text.
			return "<Station name=\"C\"><Attribute name=\"ViewerShowComments\" type=\"Boolean\" value=\"" + show + "\"/><Attribute name=\"ViewerComments\" value=\"" + text + "\"/></Station>";
		}

		[Fact]
		public void CaptionFallsBackToTheStationNameThenTheFirstViewsInfo()
		{
			// A caption passed to Start wins over the station name.
			Wait(Start(Write("<Station name=\"Named\"/>"), "Given"));
			Assert.Equal("Station Viewer - Given", Caption);
			Open("<Station name=\"Named\"/>");
			Assert.Equal("Station Viewer - Named", Caption);
			// Without a name, the caption uses the text of the first view's info before the colon;
			// with neither, it is the bare title.
			Open("<Station><View info=\"Line 3: welding\" lookAt=\"0,0,0\" lookFrom=\"1,1,1\"/></Station>");
			Assert.Equal("Station Viewer - Line 3", Caption);
			Open("<Station/>");
			Assert.Equal("Station Viewer", Caption);
		}

		[Fact]
		public void CommentsShowOnlyWhenEnabledAndNotEmptyAndAboutForgetsOldOnes()
		{
			// Comments appear during loading, so the message is closed before waiting for the
			// load.
			var load = Start(Write(Comments("true", "Old note")));
			Assert.Equal("Old note", CloseDialog(Message));
			Wait(load);
			// Disabled comments and empty text show nothing, and About no longer carries the
			// earlier note.
			Open(Comments("false", "Hidden"));
			Open(Comments("true", ""));
			Ui(() => Window.BeginInvoke((Action)(() => Execute("HelpAbout"))));
			Assert.DoesNotContain("note", CloseDialog(Message));
		}

		[Fact]
		public void RecordingComesFromTheStationDocumentUnlessAFileIsBesideIt()
		{
			// With no file beside the station, its embedded SimRecording.dat document is used, and
			// the time starts at 2000.
			Open("<Station name=\"Doc\"><Document name=\"SimRecording.dat\">2000 3000 50</Document></Station>");
			Assert.Equal(2000.0, Time);
			Assert.True(State("SimulationPlay").Enabled);
			// A file beside the station wins over the document; this one fails to load, so the
			// recording stays null, Play is disabled and the clock is hidden, while the station
			// itself still opens.
			var load = Start(Write("<Station name=\"Broken\"><Document name=\"SimRecording.dat\">2000 3000 50</Document></Station>", "0 1000\n"));
			Assert.StartsWith("Failed to load recording", CloseDialog(Message));
			Wait(load);
			Assert.Null(Get("_recording"));
			Assert.False(State("SimulationPlay").Enabled);
			Assert.False(Ui(() => ((TextBox)Get("m_Clock")).Visible));
			Assert.Equal("Station Viewer - Broken", Caption);
		}

		[Fact]
		public void AMissingStationIsNamedInAMessageAndTheProgramStaysUp()
		{
			OpenSimulation();
			var load = Start(Path.Combine(Dir, "missing.rsstn"));
			// The message names the file alone, not its full path.
			Assert.Equal(Resources.FileNotFound + Environment.NewLine + "missing.rsstn", CloseDialog(Message));
			Wait(load);
			// The viewer still takes slider input after the error, and another station still
			// opens.
			Ui(() => ((TrackBar)Get("_slider")).Value = 700);
			Open("<Station name=\"Next\"/>");
			Assert.Equal("Station Viewer - Next", Caption);
		}

		static string Show(OptionsPage page)
		{
			// An unmodified page joins an empty last word, which is why some expected strings end
			// in a space.
			return String.Join(" ", ((ComboBox)Field(page, "comboTheme")).SelectedItem, ((ComboBox)Field(page, "comboBoxAppLanguage")).SelectedItem,
				((RadioButton)Field(page, "radioButtonTheme")).Checked ? "theme" : "station", page.Modified ? "modified" : "");
		}

		[Fact]
		public void OptionsPageResetShowsStoredValuesAndSetDefaultLeavesItModified()
		{
			var shown = Ui(() =>
			{
				// The stored values differ from the defaults, so Reset and SetDefault can be told
				// apart.
				Options.SetValue("RobotStudio", "Appearance.ColorTheme", "Silver");
				Options.SetValue("RobotStudio", "Graphics.BackgroundTheme", false);
				Options.Language = "de-DE";
				var page = new OptionsPage();
				string created = Show(page);
				((ComboBox)Field(page, "comboTheme")).SelectedIndex = 0;
				string changed = Show(page);
				page.Reset();
				string reset = Show(page);
				// SetDefault fills in Blue, English and the theme background without storing them,
				// so the page stays modified until Apply.
				page.SetDefault();
				string defaults = Show(page);
				((ComboBox)Field(page, "comboBoxAppLanguage")).SelectedItem = "Français";
				page.Apply();
				return new[] { created, changed, reset, defaults, Show(page) };
			});
			Assert.Equal(new[] { "Silver Deutsch station ", "Blue Deutsch station modified", "Silver Deutsch station ", "Blue English theme modified", "Blue Français theme " }, shown);
			Assert.Equal("fr-FR", Options.Language, ignoreCase: true);
			Assert.Equal(true, Options.GetValue("RobotStudio", "Graphics.BackgroundTheme"));
			// The language is set back to English once the test is done.
			Ui(() => Options.Language = "en-US");
		}
	}
}
