// Stand-in for the host application's API: the UI environment and its command bars, ribbon,
// status bar and options pages, kept as plain data that the stand-in main window shows as menus.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ABBInternal.StudioAppFramework;

namespace ABB.Robotics.RobotStudio.Environment
{
	/// <summary>
	/// Command bar controls are registered by id in UIEnvironment.CommandBarControls, and the other
	/// collections (menus, ribbon groups, popups) add a control by looking its id up there;
	/// IdCollection's indexer gives null for an id no item has, so adding an unregistered id adds a
	/// null entry. Buttons and button groups act only through their events: QueryState, Display and
	/// Execute build event args, raise the matching event and return what the handler left in them.
	/// Adding or removing a status bar pane adds or removes its label in the strip, inserting it at
	/// the same index. Setting the theme recolours the main window once one exists.
	/// </summary>
	public static class UIEnvironment
	{
		public static ApplicationWindow MainWindow { get; internal set; }
		public static bool BackstageVisible { get; set; }
		public static StatusBarArea StatusBar { get { return MainWindow.StatusBar; } }
		public static DocumentArea Windows { get { return MainWindow.Documents; } }
		public static VisualStyle VisualStyle { get; } = new VisualStyle();
		public static CommandBarControlCollection CommandBarControls { get; } = new CommandBarControlCollection();
		public static MenuControls ApplicationMenu { get; } = new MenuControls();
		public static MenuControls QuickAccessToolBar { get; } = new MenuControls();
		public static IdCollection<RibbonTab> RibbonTabs { get; } = new IdCollection<RibbonTab>(t => t.Id);
		public static List<RibbonContextTabGroup> RibbonContextualTabs { get; } = new List<RibbonContextTabGroup>();
		static readonly Dictionary<string, CommandBarContextPopup> _contextMenus = new Dictionary<string, CommandBarContextPopup>();

		public static CommandBarContextPopup GetContextMenu(string type)
		{
			if (!_contextMenus.TryGetValue(type, out CommandBarContextPopup menu))
			{
				_contextMenus[type] = menu = new CommandBarContextPopup(type);
			}
			return menu;
		}
	}

	/// <summary>A list that also finds its items by id; [id] is null when no item has it.</summary>
	public class IdCollection<T> : Collection<T> where T : class
	{
		readonly Func<T, string> _id;

		public IdCollection(Func<T, string> id)
		{
			_id = id;
		}

		public T this[string id]
		{
			get { return this.FirstOrDefault(x => x != null && _id(x) == id); }
		}

		public bool Contains(string id)
		{
			return this[id] != null;
		}
	}

	public class MenuControls
	{
		public CommandBarControlCollection Controls { get; } = new CommandBarControlCollection();
		public List<Type> OptionsPages { get; } = new List<Type>();
	}

	public class CommandBarControlCollection : IdCollection<CommandBarControl>
	{
		public CommandBarControlCollection() : base(c => c.Id)
		{
		}

		public void Add(string id)
		{
			Add(UIEnvironment.CommandBarControls[id]);
		}

		public void Remove(string id)
		{
			Remove(this[id]);
		}
	}

	public abstract class CommandBarControl
	{
		protected CommandBarControl(string id)
		{
			Id = id;
		}

		public string Id { get; }
		public string Caption { get; set; }
		public Image Image { get; set; }
		public Image LargeImage { get; set; }
		public string HelpText { get; set; }

		protected static T Find<T>(string id) where T : CommandBarControl
		{
			return UIEnvironment.CommandBarControls[id] as T;
		}
	}

	public class CommandBarButton : CommandBarControl
	{
		public CommandBarButton(string id) : base(id)
		{
		}

		public static CommandBarButton FromID(string id)
		{
			return Find<CommandBarButton>(id);
		}

		public Keys[] KeyboardShortcuts { get; set; }
		public bool DisplayAsCheckBox { get; set; }
		public bool DefaultEnabled { get; set; }
		public object Tag { get; set; }
		public string LicenseFeature { get; set; }
		public event EventHandler<ExecuteCommandEventArgs> ExecuteCommand;
		public event EventHandler<UpdateCommandUIEventArgs> UpdateCommandUI;

		/// <summary>Asks the owner for the state the button is shown with. The stand-in grants no
		/// licence, so a button that needs a licence feature stays disabled.</summary>
		public UpdateCommandUIEventArgs QueryState()
		{
			var e = new UpdateCommandUIEventArgs { Id = Id, Enabled = DefaultEnabled };
			UpdateCommandUI?.Invoke(this, e);
			e.Enabled &= LicenseFeature == null;
			return e;
		}

		/// <summary>Runs the command as a click does; the task is the one the handler left.</summary>
		public Task Execute()
		{
			var e = new ExecuteCommandEventArgs { Id = Id };
			ExecuteCommand?.Invoke(this, e);
			return e.CompletionTask ?? Task.FromResult(0);
		}
	}

	public class ExecuteCommandEventArgs : EventArgs
	{
		public string Id { get; internal set; }
		public Task CompletionTask { get; set; }
	}

	public class UpdateCommandUIEventArgs : EventArgs
	{
		public string Id { get; internal set; }
		public bool Enabled { get; set; }
		public bool Checked { get; set; }
	}

	public class CommandBarButtonGroup : CommandBarControl
	{
		public CommandBarButtonGroup(string id) : base(id)
		{
		}

		public static CommandBarButtonGroup FromID(string id)
		{
			return Find<CommandBarButtonGroup>(id);
		}

		public event EventHandler<DisplayCommandGroupEventArgs> DisplayCommandGroup;
		public event EventHandler<CommandGroupExecuteCommandEventArgs> ExecuteCommand;

		/// <summary>Asks the owner for the group's items, as the host does each time it opens.</summary>
		public List<ToolStripMenuItem> Display()
		{
			var e = new DisplayCommandGroupEventArgs { Id = Id };
			DisplayCommandGroup?.Invoke(this, e);
			return e.Items;
		}

		public void Execute(object tag)
		{
			ExecuteCommand?.Invoke(this, new CommandGroupExecuteCommandEventArgs { Id = Id, Tag = tag });
		}
	}

	public class DisplayCommandGroupEventArgs : EventArgs
	{
		internal readonly List<ToolStripMenuItem> Items = new List<ToolStripMenuItem>();
		public string Id { get; internal set; }

		public void AddItem(string caption, object tag)
		{
			AddItem(caption, tag, null, false, true);
		}

		public void AddItem(string caption, object tag, bool isChecked)
		{
			AddItem(caption, tag, null, isChecked, true);
		}

		public void AddItem(string caption, object tag, Image image, bool isChecked, bool enabled)
		{
			Items.Add(new ToolStripMenuItem(caption, image) { Tag = tag, Checked = isChecked, Enabled = enabled });
		}
	}

	public class CommandGroupExecuteCommandEventArgs : EventArgs
	{
		public string Id { get; internal set; }
		public object Tag { get; internal set; }
	}

	public enum CommandBarPopupEnableMode
	{
		Auto,
		True
	}

	public class CommandBarPopup : CommandBarControl
	{
		public CommandBarPopup(string id) : base(id)
		{
		}

		public static CommandBarPopup FromID(string id)
		{
			return Find<CommandBarPopup>(id);
		}

		public CommandBarButton ClickButton { get; set; }
		public CommandBarControlCollection Controls { get; } = new CommandBarControlCollection();
		public CommandBarPopupEnableMode Enabled { get; set; }
	}

	public class CommandBarContextPopup : CommandBarPopup
	{
		public CommandBarContextPopup(string type) : base(type)
		{
		}

		public CommandBarButton DefaultButton { get; set; }
	}

	public enum GalleryTextPosition
	{
		BelowImage,
		RightOfImage,
		HideText
	}

	public class CommandBarGalleryPopup : CommandBarPopup
	{
		public CommandBarGalleryPopup(string id) : base(id)
		{
		}

		public CommandBarControlCollection GalleryControls { get; } = new CommandBarControlCollection();
		public int NumberOfColumns { get; set; }
		public GalleryTextPosition GalleryTextPosition { get; set; }
		public Size GalleryItemSize { get; set; }
		public int NumberOfTextLines { get; set; }
	}

	public class CommandBarComboBox : CommandBarControl
	{
		public CommandBarComboBox(string id) : base(id)
		{
		}

		public int Width { get; set; }
		public List<CommandBarComboBoxItem> Items { get; } = new List<CommandBarComboBoxItem>();
	}

	public class CommandBarComboBoxItem
	{
		public CommandBarComboBoxItem(string caption) : this(caption, null)
		{
		}

		public CommandBarComboBoxItem(string caption, object tag)
		{
			Caption = caption;
			Tag = tag;
		}

		public string Caption { get; }
		public object Tag { get; }
	}

	public class CommandBarCustomControl : CommandBarControl
	{
		public CommandBarCustomControl(string id) : base(id)
		{
		}

		public static CommandBarCustomControl FromID(string id)
		{
			return Find<CommandBarCustomControl>(id);
		}

		public Control Control { get; set; }
	}

	public class CommandBarSeparator : CommandBarControl
	{
		public CommandBarSeparator() : base(null)
		{
		}
	}

	public class CommandBarHeader : CommandBarControl
	{
		public CommandBarHeader(string caption) : base(null)
		{
			Caption = caption;
		}
	}

	public class RibbonTab
	{
		public RibbonTab(string id, string caption)
		{
			Id = id;
			Caption = caption;
		}

		public string Id { get; }
		public string Caption { get; }
		public bool Visible { get; set; } = true;
		public IdCollection<RibbonGroup> Groups { get; } = new IdCollection<RibbonGroup>(g => g.Id);
		public List<RibbonGroup> GroupCompactingOrder { get; } = new List<RibbonGroup>();
	}

	public class RibbonGroup
	{
		public RibbonGroup(string id, string caption)
		{
			Id = id;
			Caption = caption;
		}

		public string Id { get; }
		public string Caption { get; }
		public CommandBarControlCollection Controls { get; } = new CommandBarControlCollection();
	}

	public class RibbonContextTabGroup
	{
		public string Caption { get; set; }
		public object[] SelectionTypes { get; set; }
		public Color Color { get; set; }
		public List<RibbonTab> RibbonTabs { get; } = new List<RibbonTab>();
	}

	public interface IOptionsPage
	{
		string Caption { get; }
		string Description { get; }
		string GroupCaption { get; }
		bool HasErrors();
		string Id { get; }
		bool Modified { get; }
		Control PageControl { get; }
		void Apply();
		void Reset();
		void SetDefault();
	}

	public enum Theme
	{
		Blue,
		Black,
		Silver
	}

	public enum ThemeColor
	{
		PanelItemBgSelected
	}

	public class VisualStyle
	{
		Theme _theme;

		/// <summary>The colour theme; setting it recolours the main window at once.</summary>
		public Theme Theme
		{
			get { return _theme; }
			set
			{
				_theme = value;
				UIEnvironment.MainWindow?.ApplyTheme();
			}
		}

		public Color GetThemeColor(ThemeColor color)
		{
			switch (Theme)
			{
				case Theme.Black: return Color.FromArgb(96, 96, 96);
				case Theme.Silver: return Color.FromArgb(222, 226, 232);
				default: return Color.FromArgb(196, 221, 250);
			}
		}
	}

	public class StatusBarPane
	{
		internal readonly ToolStripStatusLabel Label = new ToolStripStatusLabel();

		public StatusBarPane(string name)
		{
			Label.Name = name;
		}

		public string Text
		{
			get { return Label.Text; }
			set { Label.Text = value; }
		}

		public bool AutoSize
		{
			get { return Label.AutoSize; }
			set { Label.AutoSize = value; }
		}

		public AutoSizeMode AutoSizeMode { get; set; }

		public HorizontalAlignment TextAlignment
		{
			set { Label.TextAlign = value == HorizontalAlignment.Left ? ContentAlignment.MiddleLeft : value == HorizontalAlignment.Right ? ContentAlignment.MiddleRight : ContentAlignment.MiddleCenter; }
		}
	}

	/// <summary>The main window's status strip; its panes are the strip's labels.</summary>
	public class StatusBarArea : StatusStrip
	{
		public PaneCollection Panes { get; }

		public StatusBarArea()
		{
			Panes = new PaneCollection(this);
		}

		public class PaneCollection : Collection<StatusBarPane>
		{
			readonly StatusStrip _strip;

			internal PaneCollection(StatusStrip strip)
			{
				_strip = strip;
			}

			protected override void InsertItem(int index, StatusBarPane item)
			{
				base.InsertItem(index, item);
				_strip.Items.Insert(index, item.Label);
			}

			protected override void RemoveItem(int index)
			{
				_strip.Items.Remove(this[index].Label);
				base.RemoveItem(index);
			}
		}
	}

	public class DocumentWindow
	{
		public DocumentWindow(string id, Control control, string caption)
		{
			Control = control;
		}

		public Control Control { get; }
	}

	/// <summary>The main window's document area: the control of the window added last fills it.</summary>
	public class DocumentArea : Panel
	{
		public void Add(DocumentWindow window)
		{
			window.Control.Dock = DockStyle.Fill;
			Controls.Add(window.Control);
			window.Control.BringToFront();
		}
	}
}
