/*
 * Checks the playback rules of the loaded simulation, whose range runs from 1000 to 5000 ms, as
 * the assertions show. Each test drives commands, sets the time through SetSimTime or writes the
 * private speed field, then reads back the time and whether the simulation timer runs.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static RobotStudio.Tests.App;

namespace RobotStudio.Tests
{
	/// <summary>The playback rules: clamping, ends, directions, slider mapping.</summary>
	public class SimulationTests
	{
		public SimulationTests()
		{
			Ensure();
		}

		static bool Playing
		{
			// Playback counts as running while the simulation timer is enabled.
			get { return Ui(() => ((Timer)Get("m_simTimer")).Enabled); }
		}

		static TrackBar Slider
		{
			get { return (TrackBar)Get("_slider"); }
		}

		static void Mouse(string handler)
		{
			// Calls the protected Control handler on the slider by reflection, as a left click at
			// 0,0 would, without any real mouse input.
			Ui(() => typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Slider, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) }));
		}

		[Fact]
		public void StepStopsAdvancesOneStepAndClampsAtTheEnd()
		{
			OpenSimulation();
			Execute("SimulationPlay");
			// Step stops playback and moves the time 100 ms: 1000 + 100 = 1100.
			Execute("SimulationStep");
			Assert.False(Playing);
			Assert.Equal(1100.0, Time);
			Call("SetSimTime", 4950.0, false);
			// From 4950, a full step would reach 5050, so it clamps to 5000.
			Execute("SimulationStep");
			Assert.Equal(5000.0, Time);
		}

		[Fact]
		public void ResetGoesToTheStartAndKeepsThePlayState()
		{
			OpenSimulation();
			Call("SetSimTime", 3000.0, false);
			// Reset returns to 1000 and leaves playback stopped or running, as it was.
			Execute("SimulationReset");
			Assert.Equal(1000.0, Time);
			Assert.False(Playing);
			Execute("SimulationPlay");
			Call("SetSimTime", 3000.0, false);
			Execute("SimulationReset");
			Assert.Equal(1000.0, Time);
			Assert.True(Playing);
			Execute("SimulationStop");
		}

		[Fact]
		public void TheEndStopsOrRestartsInContinuousModeAndPlayThereStartsOver()
		{
			OpenSimulation();
			Call("SetSimTime", 4900.0, false);
			Execute("SimulationPlay");
			// 200 ms from 4900 would pass 5000, so in single cycle mode the time stops at the end
			// and playback ends.
			Tick(200);
			Assert.Equal(5000.0, Time);
			Assert.False(Playing);
			// Play at the end starts over from 1000.
			Execute("SimulationPlay");
			Assert.Equal(1000.0, Time);
			Assert.True(Playing);
			Execute("ControllerRunModeContinuous");
			Call("SetSimTime", 4900.0, false);
			// In continuous mode, passing the end wraps the time to 1000 and playback keeps going.
			Tick(200);
			Assert.Equal(1000.0, Time);
			Assert.True(Playing);
			Execute("SimulationStop");
		}

		[Fact]
		public void PlayingBackwardsToTheStartStopsAndSetsFullSpeed()
		{
			OpenSimulation();
			Call("SetSimTime", 1100.0, false);
			// The speed is written straight into the field.
			Set("m_simSpeed", -2.0);
			Execute("SimulationPlay");
			// At -200%, 200 ms moves 400 ms back, from 1100 toward 700, so the time clamps at
			// 1000, playback stops and the speed returns to 1.0.
			Tick(200);
			Assert.Equal(1000.0, Time);
			Assert.False(Playing);
			Assert.Equal(1.0, (double)Get("m_simSpeed"));
		}

		[Fact]
		public void ViewpointGoingBackwardRestoresTheEarlierViewUnlessTheCameraIsOff()
		{
			OpenSimulation("2000 ViewpointChanged - 0,0,0;1,0,0;0,0,-1|0,0,0;0,2,0;0,0,-1\n");
			Call("SetSimTime", 3000.0, true);
			// Going back before 2000 restores the event's first view.
			Call("SetSimTime", 1500.0, true);
			Assert.Equal("1,0,0", Gfx.LookFrom.ToString());
			// With the camera off, crossing the event again leaves the view alone.
			Execute("SimulationUseCamera");
			Assert.False(State("SimulationUseCamera").Checked);
			Call("SetSimTime", 3000.0, true);
			Assert.Equal("1,0,0", Gfx.LookFrom.ToString());
		}

		[Fact]
		public void SliderFollowsTheTimeAndPausesPlaybackWhileHeld()
		{
			OpenSimulation();
			// 2001 ms maps to slider value 500, and the clock shows the 1.001 s since the start as
			// 1.0 s.
			Call("SetSimTime", 2001.0, false);
			Assert.Equal(500, Ui(() => Slider.Value));
			Assert.Equal("1.0 s", Ui(() => ((TextBox)Get("m_Clock")).Text));
			Execute("SimulationPlay");
			// Holding the slider pauses playback, and releasing it resumes playback only if it was
			// playing when pressed.
			Mouse("OnMouseDown");
			Assert.False(Playing);
			Mouse("OnMouseUp");
			Assert.True(Playing);
			Execute("SimulationStop");
			Mouse("OnMouseDown");
			Mouse("OnMouseUp");
			Assert.False(Playing);
		}
	}
}
