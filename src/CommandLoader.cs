/*
 * Builds the application's command bar controls, control help texts and ribbon tabs from three XML
 * files, each validated against a matching schema in the data directory's Schemas folder. The XML
 * comes either from an assembly, where a localized file beside the assembly wins over the embedded
 * resource, or from a directory. Each Load overload first sets the shared static flags and then
 * loads controls, help texts and ribbon tabs in that order. The order matters because help texts
 * and ribbon groups find controls by id in UIEnvironment.CommandBarControls. Controls load in two
 * passes: top-level controls are created and registered first, then child lists are resolved level
 * by level.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

using ABB.Robotics.RobotStudio.Environment;

using ABBInternal.GUISupport;

namespace RobotStudio
{
	/// <summary>
	/// Class with static methods for loading RobotStudio command bar controls,
	/// help texts and ribbon tabs from XML.
	/// </summary>
	internal static partial class CommandLoader
	{
		#region Constants

		/// <summary>
		/// Each name is used both to find the XML and, with ".xml" replaced by ".xsd", to name its
		/// schema; for example "Ribbon.xml" is validated against Schemas/Ribbon.xsd under
		/// AppConfiguration.DataDirectory.
		/// </summary>
		private const string controlsFileName = "CommandBarControls.xml";
		private const string helpTextFileName = "ControlHelpTexts.xml";
		private const string ribbonFileName = "Ribbon.xml";

		#endregion

		#region Private data

		/// <summary>
		/// Set at the start of every Load call and kept until the next one, since the class is
		/// static.
		/// </summary>
		private static bool _internalUse;
		/// <summary>
		/// When true, a duplicate control id or a help text for an unknown control raises
		/// ApplicationException; when false, loading goes on past those cases.
		/// </summary>
		private static bool _throwOnError;

		#endregion

		#region Public Methods

		/// <summary>
		/// Loads configuration from XML files in an assembly's manifest resources
		/// </summary>
		/// <param name="resourceAssembly">The assembly with the resources</param>
		/// <param name="xmlPrefix">The prefix of the XML file resource names</param>
		/// <param name="imagePrefix">The prefix of the image resource names</param>
		/// <param name="internalUse">Whether the controls are for internal use only</param>
		public static void Load(Assembly resourceAssembly, string xmlPrefix, string imagePrefix, bool internalUse)
		{
			// Loading from resources is lenient: the error cases above do not throw.
			_internalUse = internalUse;
			_throwOnError = false;

			// Controls must be registered before help texts and ribbon groups, which look them up
			// by id.
			LoadCommandBarControls(resourceAssembly, xmlPrefix, imagePrefix);
			LoadHelpTexts(resourceAssembly, xmlPrefix);
			LoadRibbonTabs(resourceAssembly, xmlPrefix);
		}

		/// <summary>
		/// Loads configuration from XML files in a directory
		/// </summary>
		/// <param name="baseDir">The directory with the resource files</param>
		public static void Load(string baseDir, List<CommandBarControl> loadedControls)
		{
			// Loading from a directory is strict, so bad ids in the files stop the load with an
			// exception.
			_internalUse = false;
			_throwOnError = true;

			// loadedControls, if not null, collects every top-level control this directory
			// defines, so the caller can tell which controls it added.
			LoadCommandBarControls(baseDir, loadedControls);
			LoadHelpTexts(baseDir);
			LoadRibbonTabs(baseDir);
		}

		#endregion

		#region Private XML loading methods for RobotStudio command bar controls

		/// <summary>
		/// Collects the images from the manifest resources whose names start with imagePrefix,
		/// keyed by id, then parses the embedded or side-by-side controls XML.
		/// </summary>
		private static void LoadCommandBarControls(Assembly resourceAssembly, string xmlPrefix, string imagePrefix)
		{
			// Loading the images.
			Dictionary<string, Image> resources = new Dictionary<string, Image>();

			foreach (string s in resourceAssembly.GetManifestResourceNames().Where(n => n.StartsWith(imagePrefix)))
			{
				string ext = Path.GetExtension(s);
				if (String.Compare(ext, ".png", true) == 0 || String.Compare(ext, ".bmp", true) == 0)
				{
					// For example, resource "P.Images.Save.Large.png" gives name
					// "P.Images.Save.Large", then suffix ".Large" and name "P.Images.Save", so the
					// id is "Save" and the key is "Save.Large".
					string name = Path.GetFileNameWithoutExtension(s);

					string suffix = "";
					if (name.EndsWith(".Large"))
					{
						suffix = ".Large";
						name = Path.GetFileNameWithoutExtension(name);
					}

					// Only the last dot-separated segment is kept, so the folder part of the
					// resource name does not appear in the key.
					string id = name.Substring(name.LastIndexOf('.') + 1);

					Bitmap image = new Bitmap(resourceAssembly.GetManifestResourceStream(s));
					if (s.EndsWith(".bmp", System.StringComparison.OrdinalIgnoreCase))
					{
						// BMP files have no alpha channel, so the bitmap's default transparent
						// color is made transparent.
						image.MakeTransparent();
					}

					// Dictionary.Add throws ArgumentException when two resources give the same
					// key, for example "Save.png" in two different resource folders.
					resources.Add(id + suffix, image);
				}
			}

			// Open the XML file and start to load
			List<CommandBarControl> loadedControls = null;
			// Opened through LoadLocalizedXML and disposed by the using block once parsing ends.
			using (Stream xmlStream = LoadLocalizedXML(resourceAssembly, xmlPrefix, controlsFileName))
			{
				// loadedControls is null here, so no list of controls is collected on this path.
				LoadCommandBarControls(xmlStream, resources, loadedControls);
			}
		}

		/// <summary>
		/// Loads command bar controls from the XML and image files in a directory
		/// </summary>
		/// <param name="baseDir">The directory with the XML and image files</param>
		/// <param name="loadedControls">List that receives the loaded controls, or null</param>
		private static void LoadCommandBarControls(string baseDir, List<CommandBarControl> loadedControls)
		{
			// Open the XML file. Stop if no file found.
			Stream xmlStream = LoadLocalizedXML(baseDir, controlsFileName);
			// Without a controls file nothing is loaded, and the images are not read.
			if (xmlStream == null)
			{
				return;
			}

			// The stream is disposed even when an image fails to load.
			try
			{
				// Loading the images
				Dictionary<string, Image> images = new Dictionary<string, Image>();

				if (Directory.Exists(baseDir))
				{
					// Directory.GetFiles lists only the top directory, so images in subfolders are
					// ignored.
					foreach (string file in Directory.GetFiles(baseDir))
					{
						string ext = Path.GetExtension(file).ToLowerInvariant();
						if (ext == ".png" || ext == ".bmp")
						{
							// Unlike the resource path, the whole file name without extension is
							// the key, so "a.b.png" is keyed "a.b" and "Save.Large.png" is keyed
							// "Save.Large".
							string name = Path.GetFileNameWithoutExtension(file);

							string suffix = "";
							if (name.EndsWith(".Large"))
							{
								suffix = ".Large";
								name = Path.GetFileNameWithoutExtension(name);
							}

							Bitmap image = new Bitmap(file);
							if (ext == ".bmp")
							{
								image.MakeTransparent();
							}

							// The indexer is used, so a later file with the same key replaces an
							// earlier one instead of throwing.
							images[name + suffix] = image;
						}
					}
				}

				// Start to load the XML file.
				LoadCommandBarControls(xmlStream, images, loadedControls);
			}
			finally
			{
				xmlStream.Dispose();
			}
		}

		/// <summary>
		/// Loads configuration from an XML file in a stream
		/// </summary>
		/// <param name="xmlStream">The stream with the XML resource</param>
		/// <param name="images">Dictionary of images used for the controls; maps image IDs to images</param>
		private static void LoadCommandBarControls(Stream xmlStream,
			Dictionary<string, Image> images,
			List<CommandBarControl> loadedControls)
		{
			// Maps each child collection to an iterator over its not-yet-added child nodes.
			// Filling it during the first pass and draining it afterwards lets a Control reference
			// point to any top-level control, wherever that control appears in the file.
			Dictionary<CommandBarControlCollection, XPathNodeIterator> childControls =
				new Dictionary<CommandBarControlCollection, XPathNodeIterator>();

			// Settings
			var settings = new XmlReaderSettings();
			// With schema validation and no ValidationEventHandler, an invalid file throws
			// XmlSchemaValidationException while the XPathDocument is built, before any control is
			// created.
			settings.Schemas.Add("urn:abb-robotics-robotstudio-commandbarcontrols",
				Path.Combine(AppConfiguration.DataDirectory, "Schemas", controlsFileName.Replace(".xml", ".xsd")));
			settings.ValidationType = ValidationType.Schema;

			//Reading xml
			XPathDocument doc;
			using (XmlReader reader = XmlReader.Create(xmlStream, settings))
			{
				// The whole document is read and validated here; the reader does not close
				// xmlStream, so the caller disposes it.
				doc = new XPathDocument(reader);
			}

			//Create the required XML NavigatorObjects for this document
			XPathNavigator nav = doc.CreateNavigator();
			XmlNamespaceManager ns = new XmlNamespaceManager(nav.NameTable);
			ns.AddNamespace("ns", "urn:abb-robotics-robotstudio-commandbarcontrols");

			XPathNodeIterator itControls = nav.Select("/ns:CommandBarControls/*", ns);

			//Set the first level of controls
			string nodeName;
			string nodeId, imageId;
			CommandBarControl ctr;
			while (itControls.MoveNext())
			{
				// Name is the qualified name, so the plain-name comparisons below match only
				// elements written without a prefix.
				nodeName = itControls.Current.Name;

				// Context popups are taken from UIEnvironment by their type instead of being
				// created. They only get a caption, a default button and queued children, and
				// continue skips the common attributes, the image lookup and registration.
				if (nodeName == "CommandBarContextPopup")
				{
					// Hack: This is just a CommandBarPopup, but its behavior is different when it's shown
					CommandBarContextPopup cmd = UIEnvironment.GetContextMenu(itControls.Current.GetAttribute("type", string.Empty));
					cmd.Caption = itControls.Current.GetAttribute("caption", string.Empty);

					string defaultButton = itControls.Current.GetAttribute("defaultButton", string.Empty);
					if (!string.IsNullOrEmpty(defaultButton))
					{
						// defaultButton must name a control that is already registered, and the
						// cast needs it to be a CommandBarButton.
						cmd.DefaultButton = (CommandBarButton)UIEnvironment.CommandBarControls[defaultButton];
					}

					XPathNodeIterator children = itControls.Current.Select("ns:Controls/*", ns);
					childControls.Add(cmd.Controls, children);
					continue;
				}

				nodeId = itControls.Current.GetAttribute("id", string.Empty);
				imageId = itControls.Current.GetAttribute("imageId", string.Empty);
				if (String.IsNullOrEmpty(imageId))
				{
					imageId = nodeId;
				}

				// Only non-blank ids are checked, because blank-id controls are never registered
				// below.
				if (!String.IsNullOrWhiteSpace(nodeId) && UIEnvironment.CommandBarControls.Contains(nodeId))
				{
					string msg = String.Format("Control with id '{0}' already exists", nodeId);
					if (_throwOnError)
					{
						throw new ApplicationException(msg);
					}
				}

				ctr = null;
				switch (nodeName)
				{
					case "CommandBarButton":
						CommandBarButton btn = new CommandBarButton(nodeId);
						ctr = btn;

						string keys = itControls.Current.GetAttribute("keys", string.Empty);
						if (!string.IsNullOrEmpty(keys))
						{
							// Each ';'-separated token is parsed as a Keys value, and Enum.Parse
							// also accepts comma-joined flags, so "F5;Control, S" gives two
							// shortcuts: F5 and Ctrl+S. An unknown name throws ArgumentException.
							string[] toksKeys = keys.Split(new char[] { ';' });
							System.Windows.Forms.Keys[] keyArr = new System.Windows.Forms.Keys[toksKeys.Length];
							for (int i = 0; i < toksKeys.Length; i++)
							{
								keyArr[i] = (System.Windows.Forms.Keys)Enum.Parse(typeof(System.Windows.Forms.Keys), toksKeys[i]);
							}
							btn.KeyboardShortcuts = keyArr;
						}

						string attribute = itControls.Current.GetAttribute("displayAsCheckBox", string.Empty);
						// Only the exact text "true" sets the flag; a missing attribute or "True"
						// gives false, so buttons start disabled unless defaultEnabled="true".
						btn.DisplayAsCheckBox = attribute == "true";

						attribute = itControls.Current.GetAttribute("defaultEnabled", string.Empty);
						btn.DefaultEnabled = attribute == "true";

						attribute = itControls.Current.GetAttribute("tag", string.Empty);
						if (!String.IsNullOrEmpty(attribute))
						{
							btn.Tag = attribute;
						}

						attribute = itControls.Current.GetAttribute("licenseFeature", string.Empty);
						if (!String.IsNullOrEmpty(attribute))
						{
							btn.LicenseFeature = attribute;
						}

						break;

					case "CommandBarPopup":
						CommandBarPopup cmd = new CommandBarPopup(nodeId);
						string popupClickButton = itControls.Current.GetAttribute("clickButton", string.Empty);
						// The click button is looked up by id, and the as cast gives null when
						// that control is not a CommandBarButton.
						cmd.ClickButton = UIEnvironment.CommandBarControls[popupClickButton] as CommandBarButton;
						ctr = cmd;

						XPathNodeIterator forChildren = itControls.Current.Select("ns:Controls/*", ns);
						childControls.Add(cmd.Controls, forChildren);

						// When the popup's own id has no small image, it borrows the click
						// button's image id, which also changes the large-image lookup below.
						if (!images.ContainsKey(imageId) && !string.IsNullOrEmpty(popupClickButton))
						{
							imageId = popupClickButton;
						}

						if (itControls.Current.GetAttribute("alwaysEnabled", string.Empty) == "true")
						{
							cmd.Enabled = ABB.Robotics.RobotStudio.Environment.CommandBarPopupEnableMode.True;
						}

						break;

					case "CommandBarButtonGroup":
						ctr = new CommandBarButtonGroup(nodeId);
						break;

					case "CommandBarGalleryPopup":
						CommandBarGalleryPopup cmdGallery = new CommandBarGalleryPopup(nodeId);
						string galleryClickButton = itControls.Current.GetAttribute("clickButton", string.Empty);
						cmdGallery.ClickButton = UIEnvironment.CommandBarControls[galleryClickButton] as CommandBarButton;
						ctr = cmdGallery;

						forChildren = itControls.Current.Select("ns:Controls/*", ns);
						childControls.Add(cmdGallery.Controls, forChildren);

						// A gallery has two child lists, and both are queued for the second pass.
						forChildren = itControls.Current.Select("ns:GalleryControls/*", ns);
						childControls.Add(cmdGallery.GalleryControls, forChildren);

						string strGallerySize = itControls.Current.GetAttribute("numColumns", string.Empty);
						// Defaults to one column; Convert.ToInt32 throws FormatException on
						// non-numeric text.
						cmdGallery.NumberOfColumns = string.IsNullOrEmpty(strGallerySize) ? 1 : Convert.ToInt32(strGallerySize);

						// Lowercased, so the match is case-insensitive; any other value leaves the
						// default position.
						string strGalleryTextPos = itControls.Current.GetAttribute("textPos", string.Empty).ToLowerInvariant();
						switch (strGalleryTextPos)
						{
							case "notext":
								cmdGallery.GalleryTextPosition = ABB.Robotics.RobotStudio.Environment.GalleryTextPosition.HideText;
								break;
							case "below":
								cmdGallery.GalleryTextPosition = ABB.Robotics.RobotStudio.Environment.GalleryTextPosition.BelowImage;
								break;
							case "right":
								cmdGallery.GalleryTextPosition = ABB.Robotics.RobotStudio.Environment.GalleryTextPosition.RightOfImage;
								break;
						}

						// Size is a struct, so cmdSize is a copy that must be assigned back after
						// each change to take effect.
						Size cmdSize = cmdGallery.GalleryItemSize;

						string strWidth = itControls.Current.GetAttribute("itemWidth", string.Empty);
						if (!string.IsNullOrEmpty(strWidth))
						{
							cmdSize.Width = Convert.ToInt32(strWidth);
							cmdGallery.GalleryItemSize = cmdSize;
						}

						string strHeight = itControls.Current.GetAttribute("itemHeight", string.Empty);
						if (!string.IsNullOrEmpty(strHeight))
						{
							cmdSize.Height = Convert.ToInt32(strHeight);
							cmdGallery.GalleryItemSize = cmdSize;
						}

						string strLines = itControls.Current.GetAttribute("numTextLines", string.Empty);
						if (!string.IsNullOrEmpty(strLines))
						{
							cmdGallery.NumberOfTextLines = Convert.ToInt32(strLines);
						}

						// Unlike popups, galleries fall back to the click button only when neither
						// a small nor a large image exists for their own id.
						if (!images.ContainsKey(imageId) && !images.ContainsKey(imageId + ".Large") && !string.IsNullOrEmpty(galleryClickButton))
						{
							imageId = galleryClickButton;
						}

						break;

					case "CommandBarComboBox":
						ctr = new CommandBarComboBox(nodeId);

						String sWidth = itControls.Current.GetAttribute("width", string.Empty);
						if (!String.IsNullOrEmpty(sWidth))
						{
							(ctr as CommandBarComboBox).Width = int.Parse(sWidth);
						}

						// Only Item elements become entries; an empty tag uses the caption-only
						// constructor.
						XPathNodeIterator itItems = itControls.Current.Select("ns:Items/*", ns);
						while (itItems.MoveNext())
						{
							nodeName = itItems.Current.Name;
							if (nodeName == "Item")
							{
								string caption = itItems.Current.GetAttribute("caption", string.Empty);
								string tag = itItems.Current.GetAttribute("tag", string.Empty);
								CommandBarComboBoxItem item = String.IsNullOrEmpty(tag) ?
									new CommandBarComboBoxItem(caption) : new CommandBarComboBoxItem(caption, tag);
								(ctr as CommandBarComboBox).Items.Add(item);
							}
						}

						break;

					case "CommandBarCustomControl":
						// Create the custom control
						ctr = new CommandBarCustomControl(nodeId);
						break;
				}

				// Add common attributes
				ctr.Caption = itControls.Current.GetAttribute("caption", string.Empty).Replace('@', '&');

				Image image = null;
				// TryGetValue sets image to null when the key is missing, so a control without an
				// image gets null rather than a leftover value.
				images.TryGetValue(imageId, out image);
				ctr.Image = image;

				image = null;
				images.TryGetValue(imageId + ".Large", out image);
				ctr.LargeImage = image;

				// Controls with a blank id are not registered, so they can't be referenced by id;
				// they reach the caller only through loadedControls.
				if (!String.IsNullOrWhiteSpace(nodeId))
				{
					UIEnvironment.CommandBarControls.Add(ctr);
				}

				// Every top-level control except context popups is added, registered or not.
				if (loadedControls != null)
				{
					loadedControls.Add(ctr);
				}
			}

			// Breadth-first: each round adds the children of all queued collections, and nested
			// popups queue their own children for the next round. The loop ends when a round
			// queues nothing.
			while (childControls.Count > 0)
			{
				Dictionary<CommandBarControlCollection, XPathNodeIterator> newChildren =
					new Dictionary<CommandBarControlCollection, XPathNodeIterator>();

				foreach (var it in childControls)
				{
					XPathNodeIterator iterator = it.Value;

					while (iterator.MoveNext())
					{
						nodeName = iterator.Current.Name;
						switch (nodeName)
						{
							case "Control":
								string idAsRef = iterator.Current.GetAttribute("id", string.Empty);
								// References are resolved from the registry, so the same control
								// instance can appear in several menus.
								it.Key.Add(UIEnvironment.CommandBarControls[idAsRef]);
								break;

							case "Separator":
								it.Key.Add(new CommandBarSeparator());
								break;

							case "Header":
								// Header captions keep '@' as it is, unlike control and popup
								// captions.
								string caption = iterator.Current.GetAttribute("caption", string.Empty);
								CommandBarHeader header = new CommandBarHeader(caption);
								it.Key.Add(header);
								break;

							case "CommandBarPopup":
								string popupId = iterator.Current.GetAttribute("id", string.Empty);
								imageId = iterator.Current.GetAttribute("imageId", string.Empty);
								// Nested popups are built inline, with an empty id passed as null,
								// and are not registered in CommandBarControls.
								CommandBarPopup popup = new CommandBarPopup(String.IsNullOrEmpty(popupId) ? null : popupId);
								popup.Caption = iterator.Current.GetAttribute("caption", string.Empty).Replace('@', '&');

								Image popupImage = null;
								// Uses imageId if given, else the popup id; nested popups get no
								// large image.
								images.TryGetValue(String.IsNullOrEmpty(imageId) ? popupId : imageId, out popupImage);
								popup.Image = popupImage;

								if (iterator.Current.GetAttribute("alwaysEnabled", string.Empty) == "true")
								{
									popup.Enabled = ABB.Robotics.RobotStudio.Environment.CommandBarPopupEnableMode.True;
								}

								it.Key.Add(popup);

								XPathNodeIterator children = iterator.Current.Select("ns:Controls/*", ns);
								newChildren.Add(popup.Controls, children);

								break;
						}
					}
				}

				childControls = newChildren;
			}
		}

		#endregion

		#region Private XML loading methods for RobotStudio help texts

		private static void LoadHelpTexts(Assembly resourceAssembly, string xmlPrefix)
		{
			LoadHelpTexts(LoadLocalizedXML(resourceAssembly, xmlPrefix, helpTextFileName));
		}

		private static void LoadHelpTexts(string baseDir)
		{
			LoadHelpTexts(LoadLocalizedXML(baseDir, helpTextFileName));
		}

		/// <summary>
		/// Sets the HelpText of each registered control from a Control element's text; elements
		/// with blank text are skipped. The stream is disposed on every path after the null check.
		/// </summary>
		private static void LoadHelpTexts(Stream xmlStream)
		{
			if (xmlStream == null)
			{
				return;
			}
			try
			{
				//Settings
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.Schemas.Add("urn:abb-robotics-robotstudio-controlhelptexts",
					Path.Combine(AppConfiguration.DataDirectory, "Schemas", helpTextFileName.Replace(".xml", ".xsd")));
				settings.ValidationType = ValidationType.Schema;

				//Reading xml
				XPathDocument doc;
				using (XmlReader reader = XmlReader.Create(xmlStream, settings))
				{
					doc = new XPathDocument(reader);
				}

				//Create the required XML NavigatorObjects for this document
				XPathNavigator nav = doc.CreateNavigator();
				XmlNamespaceManager ns = new XmlNamespaceManager(nav.NameTable);
				ns.AddNamespace("ns", "urn:abb-robotics-robotstudio-controlhelptexts");

				XPathNodeIterator it = nav.Select("/ns:Controls/ns:Control", ns);
				while (it.MoveNext())
				{
					string controlId = it.Current.GetAttribute("id", string.Empty);
					// Value joins all descendant text, so surrounding whitespace and line breaks
					// from the XML layout are trimmed off.
					string helpText = it.Current.Value.Trim();
					if (!string.IsNullOrEmpty(helpText))
					{
						CommandBarControl ctrl = UIEnvironment.CommandBarControls[controlId];
						// Ids with no registered control throw only in strict mode; otherwise they
						// are skipped.
						if (ctrl != null)
						{
							ctrl.HelpText = helpText;
						}
						else
						{
							string msg = string.Format("Control with ID '{0}' not found", controlId);
							if (_throwOnError)
							{
								throw new ApplicationException(msg);
							}
						}
					}
				}
			}
			finally
			{
				xmlStream.Dispose();
			}
		}

		#endregion

		#region Private XML loading methods for RobotStudio ribbon tabs

		private static void LoadRibbonTabs(Assembly resourceAssembly, string xmlPrefix)
		{
			LoadRibbonTabs(LoadLocalizedXML(resourceAssembly, xmlPrefix, ribbonFileName));
		}

		private static void LoadRibbonTabs(string baseDir)
		{
			LoadRibbonTabs(LoadLocalizedXML(baseDir, ribbonFileName));
		}

		/// <summary>
		/// Loads shared groups, then tabs, then contextual tab groups. Shared groups come first so
		/// tabs can refer to them by id.
		/// </summary>
		private static void LoadRibbonTabs(Stream xmlStream)
		{
			if (xmlStream == null)
			{
				return;
			}
			try
			{
				//Settings
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.Schemas.Add("urn:abb-robotics-robotstudio-ribbon",
					Path.Combine(AppConfiguration.DataDirectory, "Schemas", ribbonFileName.Replace(".xml", ".xsd")));
				settings.ValidationType = ValidationType.Schema;

				//Reading xml
				XPathDocument doc;
				using (XmlReader reader = XmlReader.Create(xmlStream, settings))
				{
					doc = new XPathDocument(reader);
				}

				//Create the required XML NavigatorObjects for this document
				XPathNavigator nav = doc.CreateNavigator();
				XmlNamespaceManager ns = new XmlNamespaceManager(nav.NameTable);
				ns.AddNamespace("ns", "urn:abb-robotics-robotstudio-ribbon");

				// Get shared groups. Every group is added to the RibbonGroups collection of its
				// parent tab. Should we be concerned about sharing groups and control instances
				// between tabs? If we do, it's a question of how to preserve the hierarchy of tabs,
				// groups and controls, and at the same time making them shared between tabs.
				Dictionary<string, RibbonGroup> allGroups = new Dictionary<string, RibbonGroup>();
				XPathNodeIterator itSharedGroups = nav.Select("/ns:Ribbon/ns:SharedGroups/ns:Group", ns);
				while (itSharedGroups.MoveNext())
				{
					// A null tab makes LoadGroup always create a new group; a later shared group
					// with the same id replaces the earlier one in the dictionary.
					RibbonGroup rbg = LoadGroup(null, itSharedGroups);
					allGroups[rbg.Id] = rbg;
				}

				// Go through tabs
				XPathNodeIterator itTabs = nav.Select("/ns:Ribbon/ns:Tabs/ns:Tab", ns);
				while (itTabs.MoveNext())
				{
					// LoadTab may return an already registered tab with the same id, so a later
					// file can add groups to it; the Contains check keeps it from being registered
					// twice.
					RibbonTab tab = LoadTab(itTabs.Current, ns, allGroups);
					if (!UIEnvironment.RibbonTabs.Contains(tab))
					{
						UIEnvironment.RibbonTabs.Add(tab);
					}
				}

				// Go through context groups
				XPathNodeIterator itContextGroups = nav.Select("/ns:Ribbon/ns:ContextGroups/ns:ContextGroup", ns);
				while (itContextGroups.MoveNext())
				{
					RibbonContextTabGroup group = new RibbonContextTabGroup();
					group.Caption = itContextGroups.Current.GetAttribute("caption", string.Empty);

					string strSelectionTypes = itContextGroups.Current.GetAttribute("type", string.Empty);
					// An absent attribute yields one empty string, so SelectionTypes always has at
					// least one entry.
					string[] toksSelectionTypes = strSelectionTypes.Split(new char[] { ';' });

					object[] arrSelectionTypes = new object[toksSelectionTypes.Length];
					for (int i = 0; i < toksSelectionTypes.Length; i++)
					{
						arrSelectionTypes[i] = toksSelectionTypes[i];
					}
					group.SelectionTypes = arrSelectionTypes;

					string strColor = itContextGroups.Current.GetAttribute("color", string.Empty);
					if (!string.IsNullOrEmpty(strColor))
					{
						group.Color = Color.FromName(strColor);

						// Color.FromName returns a ArgbTransparent if the color is not found.
						if (group.Color.A == 0)
						{
							// A color that is not a known name may be given as "r;g;b":
							// "255;128;0" fails FromName, has alpha 0, and becomes opaque
							// RGB(255,128,0). FromArgb throws ArgumentException for parts outside
							// 0–255, and other token counts leave the color transparent.
							string[] toksArgb = strColor.Split(new char[] { ';' });
							if (toksArgb.Length == 3)
							{
								int r = int.Parse(toksArgb[0].Trim());
								int g = int.Parse(toksArgb[1].Trim());
								int b = int.Parse(toksArgb[2].Trim());
								group.Color = Color.FromArgb(r, g, b);
							}
						}
					}

					XPathNodeIterator it = itContextGroups.Current.Select("ns:Tab", ns);
					while (it.MoveNext())
					{
						// Contextual tabs go into their group, not into UIEnvironment.RibbonTabs,
						// though LoadTab still reuses a registered tab with the same id.
						RibbonTab contextTab = LoadTab(it.Current, ns, allGroups);
						group.RibbonTabs.Add(contextTab);
					}

					UIEnvironment.RibbonContextualTabs.Add(group);
				}
			}
			finally
			{
				xmlStream.Dispose();
			}
		}

		/// <summary>
		/// Loads a ribbon tab and its groups from XML.
		/// </summary>
		/// <param name="nav">Navigator for the current tab node.</param>
		/// <param name="ns">XML namespace manager for evaluating XPath queries.</param>
		/// <param name="sharedGroups">Dictionary with all IDs and groups of shared groups.</param>
		/// <returns>The loaded tab.</returns>
		private static RibbonTab LoadTab(XPathNavigator nav, XmlNamespaceManager ns, Dictionary<string, RibbonGroup> sharedGroups)
		{
			string id = nav.GetAttribute("id", string.Empty);
			// An existing tab keeps its caption; the caption attribute is read only for a new tab.
			RibbonTab tab = UIEnvironment.RibbonTabs[id];
			if (tab == null)
			{
				string caption = nav.GetAttribute("caption", string.Empty).Replace('@', '&');
				tab = new RibbonTab(id, caption);
			}

			// Maps the group ids of this tab alone, for resolving CompactingOrder below.
			Dictionary<string, RibbonGroup> allGroups = new Dictionary<string, RibbonGroup>();
			string visible = nav.GetAttribute("visible", string.Empty);
			// Only a case-insensitive "false" hides the tab; other values leave Visible as it is,
			// so a hidden existing tab stays hidden.
			if (String.Compare(visible, "false", true) == 0)
			{
				tab.Visible = false;
			}

			XPathNodeIterator itGroups = nav.Select("ns:Group", ns);
			while (itGroups.MoveNext())
			{
				string groupId = itGroups.Current.GetAttribute("id", string.Empty);
				RibbonGroup group;
				if (sharedGroups.TryGetValue(groupId, out group))
				{
					// Shared groups are added without a Contains check, and the same instance can
					// belong to several tabs.
					tab.Groups.Add(group);
				}
				else
				{
					group = LoadGroup(tab, itGroups);
					if (!tab.Groups.Contains(group))
					{
						tab.Groups.Add(group);
					}
				}

				allGroups[groupId] = group;
			}

			XPathNavigator itComGroup = nav.SelectSingleNode("ns:CompactingOrder", ns);
			if (itComGroup != null)
			{
				// A ';'-separated list of this tab's group ids, for example "Edit;Tools". An id
				// not among this tab's groups throws KeyNotFoundException.
				string[] toksGroupNames = itComGroup.Value.Trim().Split(new char[] { ';' });
				foreach (string gid in toksGroupNames)
				{
					tab.GroupCompactingOrder.Add(allGroups[gid]);
				}
			}

			return tab;
		}

		/// <summary>
		/// Loads a ribbon group and its controls from XML.
		/// </summary>
		/// <param name="tab">The tab of the group, or null for a shared group.</param>
		/// <param name="it">Iterator positioned on the group node.</param>
		/// <returns>The tab's group with the same id, extended, or a new group.</returns>
		private static RibbonGroup LoadGroup(RibbonTab tab, XPathNodeIterator it)
		{
			// Builds its own namespace manager from the node's name table, because callers do not
			// pass theirs in.
			XmlNamespaceManager ns = new XmlNamespaceManager(it.Current.NameTable);
			ns.AddNamespace("ns", "urn:abb-robotics-robotstudio-ribbon");

			string id = it.Current.GetAttribute("id", string.Empty);
			// For a real tab, a group already on it with the same id is reused and the new
			// controls are appended after its existing ones.
			RibbonGroup group = (tab != null) ? tab.Groups[id] : null;
			if (group == null)
			{
				group = new RibbonGroup(id, it.Current.GetAttribute("caption", string.Empty).Replace('@', '&'));
			}

			// Controls are referenced by id and must already be registered.
			XPathNodeIterator itControls = it.Current.Select("ns:*", ns);
			while (itControls.MoveNext())
			{
				// LocalName ignores any prefix; every child element other than Separator is
				// treated as a control reference by its id attribute.
				if (itControls.Current.LocalName == "Separator")
				{
					group.Controls.Add(new CommandBarSeparator());
				}
				else
				{
					group.Controls.Add(UIEnvironment.CommandBarControls[itControls.Current.GetAttribute("id", string.Empty)]);
				}
			}

			return group;
		}

		#endregion

		#region Private helpers

		/// <summary>
		/// A localized file in the assembly's directory takes priority, so a file on disk overrides
		/// the embedded resource. Otherwise the resource is named prefix + "." + fileName, for
		/// example "P.Ribbon.xml".
		/// </summary>
		private static Stream LoadLocalizedXML(Assembly resourceAssembly, string resourcePrefix, string fileName)
		{
			return LoadLocalizedXML(Path.GetDirectoryName(resourceAssembly.Location), fileName) ??
				resourceAssembly.GetManifestResourceStream(resourcePrefix + "." + fileName);
		}

		private static Stream LoadLocalizedXML(string baseDir, string fileName)
		{
			// The returned path is opened only if the file exists; otherwise null is returned, so
			// callers can skip a missing file.
			string file = AppConfiguration.FindLocalizedFile(baseDir, fileName);
			if (File.Exists(file))
			{
				// Opened read-only with FileShare.Read, so other readers can open the file at the
				// same time.
				return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
			}

			return null;
		}

		#endregion
	} // CommandLoader
}
