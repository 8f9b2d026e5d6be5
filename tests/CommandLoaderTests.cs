/*
 * xUnit tests for CommandLoader. Each test writes command-bar, help-text and ribbon XML, plus
 * small images, into a new directory, loads it, and checks what lands in the static UIEnvironment
 * registry. That registry is shared by all tests and keeps growing, so each test uses its own id
 * prefix (T1 to T5) and must not depend on load order across tests. The last test instead loads
 * from the test assembly, with a file written beside it and deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Schema;
using ABB.Robotics.RobotStudio.Environment;
using Xunit;

namespace RobotStudio.Tests
{
	public class CommandLoaderTests
	{
		/// <summary>
		/// Static so the count carries over between test instances. xUnit builds a new instance for
		/// every test method, and an instance field would restart at zero and reuse directories.
		/// </summary>
		static int _dirs;

		public CommandLoaderTests()
		{
			// Runs before every test, since xUnit constructs the class anew for each one.
			App.Ensure();
		}

		/// <summary>Loads command XML from a new directory; ids are unique to each test.</summary>
		static List<CommandBarControl> Load(string controls, string help = null, string ribbon = null, params string[] images)
		{
			// The pre-increment makes the first directory "commands1". Every Load call gets a
			// fresh directory, so files from an earlier call never leak in.
			string dir = Path.Combine(App.Dir, "commands" + ++_dirs);
			Directory.CreateDirectory(dir);
			// The wrapper's namespace is the one the loader validates against. Tests that pass a
			// bad fragment rely on this to get a schema exception.
			File.WriteAllText(Path.Combine(dir, "CommandBarControls.xml"), "<CommandBarControls xmlns=\"urn:abb-robotics-robotstudio-commandbarcontrols\">" + controls + "</CommandBarControls>");
			if (help != null)
			{
				File.WriteAllText(Path.Combine(dir, "ControlHelpTexts.xml"), "<Controls xmlns=\"urn:abb-robotics-robotstudio-controlhelptexts\">" + help + "</Controls>");
			}
			// The ribbon and help files are written only when given, so most tests load controls
			// alone.
			if (ribbon != null)
			{
				File.WriteAllText(Path.Combine(dir, "Ribbon.xml"), "<Ribbon xmlns=\"urn:abb-robotics-robotstudio-ribbon\">" + ribbon + "</Ribbon>");
			}
			foreach (string image in images)
			{
				// Only the file name matters here. For example, "T1Save.Large.bmp" is expected to
				// become T1Save's LargeImage and "T1Save.png" its Image.
				new Bitmap(2, 2).Save(Path.Combine(dir, image));
			}
			var loaded = new List<CommandBarControl>();
			CommandLoader.Load(dir, loaded);
			return loaded;
		}

		[Fact]
		public void ButtonsTakeTheirAttributesImagesKeysAndHelpTexts()
		{
			// The test expects these conversions: "@Save" becomes "&Save", and "Control, S;F2"
			// splits on ';' into two key values. It also expects the capitalised "True" on T1Plain
			// to leave DisplayAsCheckBox false.
			var loaded = Load("<CommandBarButton id=\"T1Save\" caption=\"@Save\" keys=\"Control, S;F2\" displayAsCheckBox=\"true\" defaultEnabled=\"true\" tag=\"x\" licenseFeature=\"Pro\"/>" +
				"<CommandBarButton id=\"T1Plain\" imageId=\"T1Save\" displayAsCheckBox=\"True\"/>",
				"<Control id=\"T1Save\"> Saves. </Control><Control id=\"T1Plain\"> </Control>", null, "T1Save.png", "T1Save.Large.bmp");
			var save = CommandBarButton.FromID("T1Save");
			var plain = CommandBarButton.FromID("T1Plain");
			// The loaded list must hold exactly the two buttons, in file order.
			Assert.Equal(new CommandBarControl[] { save, plain }, loaded);
			Assert.Equal("&Save", save.Caption);
			Assert.Equal(new[] { Keys.Control | Keys.S, Keys.F2 }, save.KeyboardShortcuts);
			Assert.True(save.DisplayAsCheckBox && save.DefaultEnabled);
			Assert.Equal("x", save.Tag);
			Assert.Equal("Pro", save.LicenseFeature);
			// Surrounding spaces are expected to be trimmed, and a help text of only spaces
			// (T1Plain) to give null.
			Assert.Equal("Saves.", save.HelpText);
			Assert.NotNull(save.Image);
			Assert.NotNull(save.LargeImage);
			// imageId makes T1Plain share the very Image instance of T1Save, not a copy.
			Assert.Same(save.Image, plain.Image);
			Assert.False(plain.DisplayAsCheckBox || plain.DefaultEnabled);
			Assert.Null(plain.HelpText);
		}

		[Fact]
		public void DirectoryLoadingThrowsOnDuplicateIdsUnknownHelpIdsAndBrokenSchema()
		{
			// "FileOpen" is expected to be registered already, so loading it again must throw.
			Assert.Throws<ApplicationException>(() => Load("<CommandBarButton id=\"FileOpen\"/>"));
			// The help text names an id that no control has.
			Assert.Throws<ApplicationException>(() => Load("", "<Control id=\"T2Nothing\">Text</Control>"));
			Assert.Throws<XmlSchemaValidationException>(() => Load("<CommandBarButton id=\"T2Button\" colour=\"red\"/>"));
			Assert.Throws<XmlSchemaValidationException>(() => Load("", null, "<Tabs><Tab id=\"T2Tab\"><Button/></Tab></Tabs>"));
			// A file that fails validation must register none of its controls.
			Assert.Null(UIEnvironment.CommandBarControls["T2Button"]);
		}

		[Fact]
		public void PopupsResolveClickButtonsImagesAndNestedControls()
		{
			// T3Later is referenced inside the popup before its own element appears. The test
			// expects the reference to resolve anyway.
			Load("<CommandBarButton id=\"T3Open\"/>" +
				"<CommandBarPopup id=\"T3Menu\" caption=\"Menu\" clickButton=\"T3Open\" alwaysEnabled=\"true\"><Controls><Control id=\"T3Open\"/><Separator/>" +
				"<Header caption=\"Recent\"/><CommandBarPopup id=\"T3Sub\" caption=\"@Sub\"><Controls><Control id=\"T3Later\"/></Controls></CommandBarPopup></Controls></CommandBarPopup>" +
				"<CommandBarButton id=\"T3Later\"/>", null, null, "T3Open.png");
			var menu = CommandBarPopup.FromID("T3Menu");
			Assert.Same(CommandBarButton.FromID("T3Open"), menu.ClickButton);
			Assert.Same(CommandBarButton.FromID("T3Open").Image, menu.Image);
			Assert.Equal(CommandBarPopupEnableMode.True, menu.Enabled);
			// "CommandBarButton:" means the referenced button's caption is empty rather than null.
			// The separator's caption is null, so no colon is added.
			Assert.Equal(new[] { "CommandBarButton:", "CommandBarSeparator", "CommandBarHeader:Recent", "CommandBarPopup:&Sub" },
				menu.Controls.Select(c => c.GetType().Name + (c.Caption == null ? "" : ":" + c.Caption)));
			// Index 3 is the nested popup T3Sub. Its only control must be the later-declared
			// T3Later.
			Assert.Same(CommandBarButton.FromID("T3Later"), ((CommandBarPopup)menu.Controls[3]).Controls.Single());
		}

		[Fact]
		public void GalleriesComboBoxesCustomControlsAndContextPopupsAreLoaded()
		{
			var loaded = Load("<CommandBarButton id=\"T4Item\"/>" +
				"<CommandBarGalleryPopup id=\"T4Gallery\" numColumns=\"3\" textPos=\"Below\" itemWidth=\"40\" itemHeight=\"30\" numTextLines=\"2\"><GalleryControls><Control id=\"T4Item\"/></GalleryControls></CommandBarGalleryPopup>" +
				"<CommandBarGalleryPopup id=\"T4Plain\"/>" +
				"<CommandBarComboBox id=\"T4Combo\" width=\"80\"><Items><Item caption=\"A\"/><Item caption=\"B\" tag=\"b\"/></Items></CommandBarComboBox>" +
				"<CommandBarCustomControl id=\"T4Custom\"/>" +
				"<CommandBarContextPopup type=\"T4Type\" caption=\"Context\" defaultButton=\"T4Item\"><Controls><Control id=\"T4Item\"/></Controls></CommandBarContextPopup>");
			// The expected mappings are: "Below" becomes BelowImage, and itemWidth 40 with
			// itemHeight 30 becomes Size(40, 30).
			var gallery = (CommandBarGalleryPopup)UIEnvironment.CommandBarControls["T4Gallery"];
			Assert.Equal(3, gallery.NumberOfColumns);
			Assert.Equal(GalleryTextPosition.BelowImage, gallery.GalleryTextPosition);
			Assert.Equal(new Size(40, 30), gallery.GalleryItemSize);
			Assert.Equal(2, gallery.NumberOfTextLines);
			Assert.Equal("T4Item", gallery.GalleryControls.Single().Id);
			// A gallery without numColumns is expected to default to 1 column.
			Assert.Equal(1, ((CommandBarGalleryPopup)UIEnvironment.CommandBarControls["T4Plain"]).NumberOfColumns);
			var combo = (CommandBarComboBox)UIEnvironment.CommandBarControls["T4Combo"];
			Assert.Equal(80, combo.Width);
			// An item without a tag prints as "A:", because a null tag adds nothing after the
			// colon.
			Assert.Equal(new[] { "A:", "B:b" }, combo.Items.Select(i => i.Caption + ":" + i.Tag));
			Assert.NotNull(CommandBarCustomControl.FromID("T4Custom"));
			var context = UIEnvironment.GetContextMenu("T4Type");
			Assert.Equal("Context", context.Caption);
			Assert.Same(CommandBarButton.FromID("T4Item"), context.DefaultButton);
			Assert.Equal("T4Item", context.Controls.Single().Id);
			// A context popup is reached by its type through GetContextMenu and is not reported
			// among the loaded controls.
			Assert.DoesNotContain(context, loaded);
		}

		[Fact]
		public void RibbonSharesGroupsOrdersCompactingAndExtendsTabsLoadedAgain()
		{
			// The group shared under SharedGroups is defined once and referenced by id from two
			// tabs. "FALSE" is expected to hide the tab, and "10;20;30" to give the RGB colour
			// checked below.
			Load("<CommandBarButton id=\"T5A\"/>", null,
				"<SharedGroups><Group id=\"T5Shared\"><Control id=\"T5A\"/></Group></SharedGroups>" +
				"<Tabs><Tab id=\"T5Tab\" caption=\"@Tab\" visible=\"FALSE\"><Group id=\"T5Shared\"/><Group id=\"T5Local\" caption=\"Local\"><Control id=\"T5A\"/><Separator/></Group>" +
				"<CompactingOrder>T5Local;T5Shared</CompactingOrder></Tab><Tab id=\"T5Other\"><Group id=\"T5Shared\"/></Tab></Tabs>" +
				"<ContextGroups><ContextGroup caption=\"Selection\" type=\"a;b\" color=\"10;20;30\"><Tab id=\"T5Context\"/></ContextGroup></ContextGroups>");
			RibbonTab tab = UIEnvironment.RibbonTabs["T5Tab"];
			Assert.Equal("&Tab", tab.Caption);
			Assert.False(tab.Visible);
			Assert.Same(tab.Groups["T5Shared"], UIEnvironment.RibbonTabs["T5Other"].Groups["T5Shared"]);
			Assert.Equal(new[] { "T5Local", "T5Shared" }, tab.GroupCompactingOrder.Select(g => g.Id));
			// Last() is used because contextual tab groups accumulate across every load in the
			// run.
			var context = UIEnvironment.RibbonContextualTabs.Last();
			Assert.Equal(Color.FromArgb(10, 20, 30), context.Color);
			Assert.Equal(new object[] { "a", "b" }, context.SelectionTypes);
			Assert.Equal("T5Context", context.RibbonTabs.Single().Id);

			// This second load names an existing tab and group. It must extend them in place, with
			// no duplicate tab and the group order unchanged.
			Load("<CommandBarButton id=\"T5B\"/>", null, "<Tabs><Tab id=\"T5Tab\"><Group id=\"T5Local\"><Control id=\"T5B\"/></Group></Tab></Tabs>");
			Assert.Single(UIEnvironment.RibbonTabs, t => t.Id == "T5Tab");
			Assert.Equal(new[] { "T5Shared", "T5Local" }, tab.Groups.Select(g => g.Id));
			// The separator has a null id, so the ids read T5A, null, T5B, and T5B is appended
			// after the earlier controls.
			Assert.Equal(new[] { "T5A", null, "T5B" }, tab.Groups["T5Local"].Controls.Select(c => c.Id));
		}

		[Fact]
		public void ResourceLoadingTakesImagesByLastSegmentAndPrefersAFileBesideTheAssembly()
		{
			string file = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "CommandBarControls.xml");
			// The file beside the assembly defines Probe's caption. The test expects this file to
			// be preferred when loading from the assembly.
			File.WriteAllText(file, "<CommandBarControls xmlns=\"urn:abb-robotics-robotstudio-commandbarcontrols\"><CommandBarButton id=\"Probe\" caption=\"Beside\"/></CommandBarControls>");
			try
			{
				CommandLoader.Load(typeof(App).Assembly, "None", "StationViewer.Tests.Images", false);
			}
			finally
			{
				// Deleted in finally, so a failing load cannot leave the file to affect later
				// runs.
				File.Delete(file);
			}
			var probe = CommandBarButton.FromID("Probe");
			Assert.Equal("Beside", probe.Caption);
			// The test expects Probe's small image to be 2 pixels wide and its large one 4.
			Assert.Equal(2, probe.Image.Width);
			Assert.Equal(4, probe.LargeImage.Width);
		}
	}
}
