// Stand-in for the host application's API: stations read from a plain XML station file (the
// README gives its format), and the vector type they use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Environment;

namespace ABB.Robotics.RobotStudio.Stations
{
	public class ProjectObject
	{
		public string Name { get; internal set; }
	}

	public class GraphicComponent : ProjectObject
	{
	}

	public class Attachment
	{
		public ProjectObject AttachmentChild { get; internal set; }
	}

	public class Camera : ProjectObject
	{
		public Vector3 LookAt { get; internal set; }
		public Vector3 LookFrom { get; internal set; }
	}

	/// <summary>A saved view of the station: what StationsHelper loads.</summary>
	public class StationView : Camera
	{
		public string Info { get; internal set; }
	}

	public class ProjectObjectTag : ProjectObject
	{
		bool _visible;
		internal Station Station;

		public bool Visible
		{
			get { return _visible; }
			set
			{
				_visible = value;
				Station?.Changed?.Invoke(Station, EventArgs.Empty);
			}
		}
	}

	public class StationDocument : ProjectObject
	{
		internal byte[] Data;

		public byte[] GetData()
		{
			return Data;
		}
	}

	public class Station : ProjectObject
	{
		/// <summary>Raised when something the graphics show changes, e.g. a tag's visibility.</summary>
		internal EventHandler Changed;
		internal readonly List<StationView> Views = new List<StationView>();
		public List<Attachment> Attachments { get; } = new List<Attachment>();
		public IdCollection<StationDocument> Documents { get; } = new IdCollection<StationDocument>(d => d.Name);
		public List<Camera> Cameras { get; } = new List<Camera>();
		public List<ProjectObjectTag> Tags { get; } = new List<ProjectObjectTag>();
		public Dictionary<string, object> Attributes { get; } = new Dictionary<string, object>();

		public static Task<Station> LoadAsync(string fileName, bool option1, object context, bool option2, CancellationToken cancellationToken)
		{
			return Task.Run(() => Load(fileName), cancellationToken);
		}

		static Station Load(string fileName)
		{
			if (!File.Exists(fileName))
			{
				throw new FileNotFoundException("Station file not found", fileName);
			}
			XElement root = XDocument.Load(fileName).Root;
			var station = new Station { Name = (string)root.Attribute("name") };
			foreach (XElement element in root.Elements())
			{
				string name = (string)element.Attribute("name");
				switch (element.Name.LocalName)
				{
					case "Camera":
						station.Cameras.Add(new Camera { Name = name, LookAt = Point(element, "lookAt"), LookFrom = Point(element, "lookFrom") });
						break;
					case "View":
						station.Views.Add(new StationView { Info = (string)element.Attribute("info"), LookAt = Point(element, "lookAt"), LookFrom = Point(element, "lookFrom") });
						break;
					case "Tag":
						station.Tags.Add(new ProjectObjectTag { Name = name, Station = station, Visible = (bool)element.Attribute("visible") });
						break;
					case "Attachment":
						var child = (string)element.Attribute("kind") == "GraphicComponent" ? new GraphicComponent() : new ProjectObject();
						child.Name = name;
						station.Attachments.Add(new Attachment { AttachmentChild = child });
						break;
					case "Attribute":
						string value = (string)element.Attribute("value");
						station.Attributes[name] = (string)element.Attribute("type") == "Boolean" ? (object)Boolean.Parse(value) : value;
						break;
					case "Document":
						station.Documents.Add(new StationDocument { Name = name, Data = Encoding.UTF8.GetBytes(element.Value) });
						break;
				}
			}
			return station;
		}

		static Vector3 Point(XElement element, string attribute)
		{
			return Vector3.Parse((string)element.Attribute(attribute));
		}

		public void Close()
		{
			Changed = null;
		}
	}
}

namespace ABB.Robotics.Math
{
	public struct Vector3
	{
		public double x, y, z;

		public Vector3(double x, double y, double z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		/// <summary>Reads "x,y,z" in the invariant culture.</summary>
		public static Vector3 Parse(string text)
		{
			double[] v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
			return new Vector3(v[0], v[1], v[2]);
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator *(Vector3 a, double f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
		public static double Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
		public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
		public double Length { get { return System.Math.Sqrt(Dot(this, this)); } }
		public Vector3 Normalized() { return this * (1 / Length); }

		public override string ToString()
		{
			return String.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", x, y, z);
		}
	}
}
