// Stand-in for the host application's API: the graphics window. Not a renderer: it paints its
// background gradient and, as text, what it shows (station, camera, representation, lighting,
// stereo mode, visible tags); the view calls compute the camera from their arguments.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;

namespace ABB.Robotics.RobotStudio.Stations.Forms
{
	public enum GraphicRepresentation
	{
		Surface,
		Wire,
		SurfaceAndWire,
		HiddenLineRemoval
	}

	public enum GraphicStereoMode
	{
		Off,
		OculusRift,
		OpenVR,
		SideBySide
	}

	public class GraphicControlSettings
	{
		public int MultiSampleCount { get; set; }
	}

	public class GraphicView
	{
		readonly GraphicControl _control;
		Color _top = Color.White, _bottom = Color.Gray;

		internal GraphicView(GraphicControl control)
		{
			_control = control;
		}

		public Color BackgroundColorTop
		{
			get { return _top; }
			set { _top = value; _control.Invalidate(); }
		}

		public Color BackgroundColorBottom
		{
			get { return _bottom; }
			set { _bottom = value; _control.Invalidate(); }
		}

		public void FlyTo(Vector3 lookAt, Vector3 lookFrom, double time, Vector3 zoomDirection)
		{
			_control.LookAt = lookAt;
			_control.LookFrom = lookFrom;
		}
	}

	public class GraphicControl : Control
	{
		static readonly List<GraphicControl> _all = new List<GraphicControl>();
		static readonly Vector3 _up = new Vector3(0, 0, 1);
		readonly GraphicView _view;
		object _root;
		GraphicRepresentation _representation;
		bool _advancedLighting;
		GraphicStereoMode _stereoMode;
		Vector3 _lookAt, _lookFrom = new Vector3(4, 3, 2);

		public GraphicControl(GraphicControlSettings settings)
		{
			_view = new GraphicView(this);
			DoubleBuffered = true;
			ResizeRedraw = true;
			_all.Add(this);
		}

		public static bool RenderDynamic { get; set; }

		public static class Capabilities
		{
			public static bool SupportsAdvancedLighting { get { return true; } }
		}

		public static GraphicControl[] GetAllGraphicControls()
		{
			return _all.ToArray();
		}

		public bool PickingEnabled { get; set; }
		public RectangleF FloorSize { get; set; }

		public object RootObject
		{
			get { return _root; }
			set
			{
				if (_root is Station old)
				{
					old.Changed -= StationChanged;
				}
				_root = value;
				if (_root is Station station)
				{
					station.Changed += StationChanged;
				}
				Invalidate();
			}
		}

		public GraphicRepresentation Representation
		{
			get { return _representation; }
			set { _representation = value; Invalidate(); }
		}

		public bool AdvancedLighting
		{
			get { return _advancedLighting; }
			set { _advancedLighting = value; Invalidate(); }
		}

		public GraphicStereoMode StereoMode
		{
			get { return _stereoMode; }
			set { _stereoMode = value; Invalidate(); }
		}

		public Vector3 LookAt
		{
			get { return _lookAt; }
			set { _lookAt = value; Invalidate(); }
		}

		public Vector3 LookFrom
		{
			get { return _lookFrom; }
			set { _lookFrom = value; Invalidate(); }
		}

		public GraphicView GetView()
		{
			return _view;
		}

		/// <summary>Looks at the origin along the current viewing direction.</summary>
		public void ViewAll(float time)
		{
			ViewAll(LookAt - LookFrom, time);
		}

		/// <summary>Looks at the origin along the given viewing direction, from the current distance.</summary>
		public void ViewAll(Vector3 direction, float time)
		{
			double distance = (LookFrom - LookAt).Length;
			LookAt = new Vector3(0, 0, 0);
			LookFrom = direction.Normalized() * -distance;
		}

		/// <summary>Moves look-from toward look-at by the given percentage of their distance.</summary>
		public void Zoom(double percent, float time)
		{
			LookFrom = LookAt + (LookFrom - LookAt) * (1 - percent / 100);
		}

		/// <summary>Orbits look-from about look-at: horizontally about the up axis, vertically
		/// about the view's right axis, by the given degrees.</summary>
		public void Rotate(double horizontal, double vertical, float time)
		{
			Vector3 eye = Turn(LookFrom - LookAt, _up, horizontal);
			LookFrom = LookAt + Turn(eye, Across(eye), vertical);
		}

		/// <summary>Shifts look-at and look-from sideways and up by percentages of their distance.</summary>
		public void Pan(double horizontal, double vertical, float time)
		{
			Vector3 direction = LookAt - LookFrom;
			Vector3 right = Across(direction);
			Vector3 up = Vector3.Cross(right, direction).Normalized();
			Vector3 shift = (right * horizontal - up * vertical) * (direction.Length / 100);
			_lookAt = LookAt + shift;
			LookFrom = LookFrom + shift;
		}

		public void SyncCamera(Camera camera, bool animate, int time)
		{
			LookAt = camera.LookAt;
			LookFrom = camera.LookFrom;
		}

		/// <summary>The unit axis across v and the up axis; a fixed horizontal axis when v lies along the up axis.</summary>
		static Vector3 Across(Vector3 v)
		{
			Vector3 axis = Vector3.Cross(v, _up);
			return axis.Length > 1e-9 * v.Length ? axis.Normalized() : new Vector3(0, 1, 0);
		}

		static Vector3 Turn(Vector3 v, Vector3 axis, double degrees)
		{
			double angle = degrees * System.Math.PI / 180, cos = System.Math.Cos(angle), sin = System.Math.Sin(angle);
			return v * cos + Vector3.Cross(axis, v) * sin + axis * (Vector3.Dot(axis, v) * (1 - cos));
		}

		void StationChanged(object sender, EventArgs e)
		{
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (ClientSize.Width > 0 && ClientSize.Height > 0)
			{
				using (var brush = new LinearGradientBrush(ClientRectangle, _view.BackgroundColorTop, _view.BackgroundColorBottom, 90f))
				{
					e.Graphics.FillRectangle(brush, ClientRectangle);
				}
			}
			var station = RootObject as Station;
			string text = String.Format("Station: {0}\nLook from: {1}\nLook at: {2}\nRepresentation: {3}\nAdvanced lighting: {4}\nStereo: {5}\nVisible tags: {6}",
				station?.Name, LookFrom, LookAt, Representation, AdvancedLighting ? "on" : "off", StereoMode,
				String.Join(", ", station?.Tags.Where(t => t.Visible).Select(t => t.Name) ?? new string[0]));
			e.Graphics.DrawString(text, Font, Brushes.Black, 12, 12);
		}

		protected override void Dispose(bool disposing)
		{
			_all.Remove(this);
			base.Dispose(disposing);
		}
	}

	public static class StationsHelper
	{
		public static int NumViews(Station station)
		{
			return station.Views.Count;
		}

		/// <summary>Puts the saved view's camera on the graphics and gives its info.</summary>
		public static void LoadView(Station station, int index, GraphicControl graphics, float time, out string info)
		{
			StationView view = station.Views[index];
			graphics.LookAt = view.LookAt;
			graphics.LookFrom = view.LookFrom;
			info = view.Info;
		}
	}
}

namespace RobotStudio.Services.Graphics
{
	public class GfxService
	{
		public GfxService(bool initialize)
		{
		}

		/// <summary>The stand-in offers every stereo mode.</summary>
		public bool IsStereoModeAvailable(GraphicStereoMode mode)
		{
			return true;
		}
	}
}
