// Stand-in for the host application's API: the application framework (a plain WinForms main
// window whose menus are built from the loaded command bars, and the options dialog), the
// options store, configuration and the progress dialog.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;

namespace ABBInternal.StudioAppFramework
{
	/// <summary>
	/// Initialize creates the main window and registers an Options button, which opens a dialog
	/// with a tab for each registered options page type. InitialCommandSetupDone has to come after
	/// command setup, because BuildMenus then builds the File, ribbon-tab and Help menus and the
	/// toolbar from the controls registered at that point. Run refreshes toolbar items from
	/// QueryState on each idle, and a menu's items are refreshed when it opens. In ProcessCmdKey,
	/// F1 runs HelpCommand and any other key runs the first registered button with that shortcut,
	/// if it is enabled. Options keeps values in memory under "section.key" and falls back to their
	/// defaults.
	/// </summary>
	public static class StudioAppFrameworkHost
	{
		/// <summary>The button that the window offers as Help, also on F1.</summary>
		public static CommandBarButton HelpCommand { get; set; }

		public static void Initialize(string appName, Icon icon)
		{
			UIEnvironment.MainWindow = new ApplicationWindow { Caption = appName, Icon = icon };
			var options = new CommandBarButton("Options") { Caption = "&Options...", DefaultEnabled = true };
			options.ExecuteCommand += (s, e) =>
			{
				using (var dialog = new OptionsDialog())
				{
					dialog.ShowDialog(UIEnvironment.MainWindow);
				}
			};
			UIEnvironment.CommandBarControls.Add(options);
		}

		public static void InitialCommandSetupDone()
		{
			UIEnvironment.MainWindow.BuildMenus();
		}

		public static void ShowMainForm()
		{
			UIEnvironment.MainWindow.Show();
		}

		public static void Run()
		{
			Application.Idle += (s, e) => UIEnvironment.MainWindow.UpdateToolBar();
			Application.Run(UIEnvironment.MainWindow);
		}
	}

	/// <summary>The main window: a File menu, a menu per visible ribbon tab, a Help menu, the
	/// quick access toolbar, the document area and the status bar.</summary>
	public class ApplicationWindow : Form
	{
		readonly MenuStrip _menu = new MenuStrip();
		readonly ToolStrip _toolBar = new ToolStrip();

		public ApplicationWindow()
		{
			ClientSize = new Size(1000, 700);
			Controls.Add(Documents);
			Controls.Add(_toolBar);
			Controls.Add(_menu);
			Controls.Add(StatusBar);
			MainMenuStrip = _menu;
			ApplyTheme();
		}

		public string Caption
		{
			get { return Text; }
			set { Text = value; }
		}

		public StatusBarArea StatusBar { get; } = new StatusBarArea();
		public DocumentArea Documents { get; } = new DocumentArea { Dock = DockStyle.Fill };

		internal void ApplyTheme()
		{
			Color color = UIEnvironment.VisualStyle.GetThemeColor(ThemeColor.PanelItemBgSelected);
			BackColor = _menu.BackColor = _toolBar.BackColor = StatusBar.BackColor = color;
			ForeColor = _menu.ForeColor = _toolBar.ForeColor = StatusBar.ForeColor = color.GetBrightness() < 0.5 ? Color.White : Color.Black;
		}

		internal void BuildMenus()
		{
			var file = new ToolStripMenuItem("&File");
			AddItems(file, UIEnvironment.ApplicationMenu.Controls);
			_menu.Items.Add(file);
			foreach (RibbonTab tab in UIEnvironment.RibbonTabs.Where(t => t.Visible))
			{
				var menu = new ToolStripMenuItem(tab.Caption);
				_menu.Items.Add(menu);
				foreach (RibbonGroup group in tab.Groups)
				{
					if (menu.DropDownItems.Count > 0)
					{
						menu.DropDownItems.Add(new ToolStripSeparator());
					}
					AddItems(menu, group.Controls);
				}
			}
			var help = new ToolStripMenuItem("&Help");
			AddItems(help, new[] { StudioAppFrameworkHost.HelpCommand });
			_menu.Items.Add(help);
			foreach (CommandBarControl control in UIEnvironment.QuickAccessToolBar.Controls)
			{
				_toolBar.Items.Add(Item(control));
			}
		}

		void AddItems(ToolStripMenuItem menu, IEnumerable<CommandBarControl> controls)
		{
			foreach (CommandBarControl control in controls.Where(c => c != null))
			{
				ToolStripItem item = Item(control);
				// A custom control (the clock) sits on the menu strip itself, so that it is seen.
				(item is ToolStripControlHost ? _menu.Items : menu.DropDownItems).Add(item);
			}
			menu.DropDownOpening += (s, e) => UpdateItems(menu.DropDownItems);
		}

		ToolStripItem Item(CommandBarControl control)
		{
			if (control is CommandBarSeparator)
			{
				return new ToolStripSeparator();
			}
			if (control is CommandBarCustomControl custom)
			{
				return new ControlItem(custom.Control);
			}
			var item = new ToolStripMenuItem(control.Caption, control.Image) { ToolTipText = control.HelpText, Tag = control };
			if (control is CommandBarButton button)
			{
				item.Click += (s, e) => button.Execute();
				if (button.KeyboardShortcuts?.Length > 0)
				{
					item.ShortcutKeyDisplayString = String.Join(", ", button.KeyboardShortcuts.Select(k => new KeysConverter().ConvertToString(k)));
				}
			}
			else if (control is CommandBarButtonGroup group)
			{
				// Filled from the group's owner each time it opens.
				item.DropDownItems.Add(new ToolStripMenuItem());
				item.DropDownOpening += (s, e) =>
				{
					item.DropDownItems.Clear();
					foreach (ToolStripMenuItem entry in group.Display())
					{
						entry.Click += (s2, e2) => group.Execute(entry.Tag);
						item.DropDownItems.Add(entry);
					}
				};
			}
			else if (control is CommandBarPopup popup)
			{
				AddItems(item, popup.Controls);
			}
			else
			{
				item.Enabled = false;
			}
			return item;
		}

		static void UpdateItems(ToolStripItemCollection items)
		{
			foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>().Where(i => i.Tag is CommandBarButton))
			{
				UpdateCommandUIEventArgs state = ((CommandBarButton)item.Tag).QueryState();
				item.Enabled = state.Enabled;
				item.Checked = state.Checked;
			}
		}

		internal void UpdateToolBar()
		{
			UpdateItems(_toolBar.Items);
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			CommandBarButton button = keyData == Keys.F1 ? StudioAppFrameworkHost.HelpCommand :
				UIEnvironment.CommandBarControls.OfType<CommandBarButton>().FirstOrDefault(b => b.KeyboardShortcuts?.Contains(keyData) == true);
			if (button == null || !button.QueryState().Enabled)
			{
				return base.ProcessCmdKey(ref msg, keyData);
			}
			button.Execute();
			return true;
		}
	}

	/// <summary>A control on a tool strip, sized and shown as the control is.</summary>
	class ControlItem : ToolStripControlHost
	{
		public ControlItem(Control control) : base(control)
		{
			Visible = control.Visible;
			control.VisibleChanged += (s, e) => Visible = control.Visible;
		}

		public override Size GetPreferredSize(Size constrainingSize)
		{
			return Control.Size;
		}
	}

	/// <summary>The host's options dialog: a tab for each registered page.</summary>
	class OptionsDialog : Form
	{
		public OptionsDialog()
		{
			Text = "Options";
			var pages = UIEnvironment.ApplicationMenu.OptionsPages.Select(t => (IOptionsPage)Activator.CreateInstance(t)).ToList();
			var tabs = new TabControl { Dock = DockStyle.Fill };
			foreach (IOptionsPage page in pages)
			{
				var tab = new TabPage(page.GroupCaption + " - " + page.Caption);
				tab.Controls.Add(page.PageControl);
				tabs.TabPages.Add(tab);
			}
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			AddButton(buttons, "Cancel", DialogResult.Cancel, () => { });
			AddButton(buttons, "OK", DialogResult.OK, () => pages.Where(p => p.Modified).ToList().ForEach(p => p.Apply()));
			AddButton(buttons, "Defaults", DialogResult.None, () => pages.ForEach(p => p.SetDefault()));
			Controls.Add(tabs);
			Controls.Add(buttons);
			ClientSize = new Size(pages.Max(p => p.PageControl.Width) + 16, pages.Max(p => p.PageControl.Height) + 80);
		}

		static void AddButton(FlowLayoutPanel panel, string text, DialogResult result, Action action)
		{
			var button = new Button { Text = text, DialogResult = result };
			button.Click += (s, e) => action();
			panel.Controls.Add(button);
		}
	}
}

namespace ABB.Robotics.RobotStudio
{
	/// <summary>Option values by section and key; they live for the run.</summary>
	public static class Options
	{
		static readonly Dictionary<string, object> _values = new Dictionary<string, object>();
		static readonly Dictionary<string, object> _defaults = new Dictionary<string, object> { { "RobotStudio.Language", "en-US" } };

		/// <summary>Raised by SetValue with the section and the key's part before its first '.'.</summary>
		public static event EventHandler<SectionChangedEventArgs> SectionChanged;

		public static string Language
		{
			get { return (string)GetValue("RobotStudio", "Language"); }
			set { SetValue("RobotStudio", "Language", value); }
		}

		public static void SetDefaultValue(string section, string key, object value)
		{
			_defaults[section + "." + key] = value;
		}

		public static object GetDefaultValue(string section, string key)
		{
			_defaults.TryGetValue(section + "." + key, out object value);
			return value;
		}

		public static object GetValue(string section, string key)
		{
			return _values.TryGetValue(section + "." + key, out object value) ? value : GetDefaultValue(section, key);
		}

		public static void SetValue(string section, string key, object value)
		{
			_values[section + "." + key] = value;
			SectionChanged?.Invoke(null, new SectionChangedEventArgs { Section = section + "." + key.Split('.')[0] });
		}
	}

	public class SectionChangedEventArgs : EventArgs
	{
		public string Section { get; internal set; }
	}

	public static class Project
	{
		public static UndoContext UndoContext { get; } = new UndoContext();
	}

	public class UndoContext
	{
		public int QueueSize { get; set; }
	}
}

namespace ABB.Robotics.RobotStudio.Forms
{
	/// <summary>A small modeless window that shows the state it is given.</summary>
	public class ProgressDialog : Form
	{
		readonly Label _state = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

		ProgressDialog()
		{
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(260, 60);
			Controls.Add(_state);
		}

		public static Task<ProgressDialog> ShowThreaded(IWin32Window owner)
		{
			var dialog = new ProgressDialog();
			dialog.Show(owner);
			return Task.FromResult(dialog);
		}

		public bool SupportsProgress { get; set; }

		public void SetState(string text)
		{
			_state.Text = text;
		}
	}
}

namespace ABBInternal.GUISupport
{
	public static class AppConfiguration
	{
		/// <summary>The exe's folder until the API's Initialize sets it.</summary>
		public static string DataDirectory { get; internal set; } = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>baseDir/culture/fileName, else baseDir/parent culture/fileName, else baseDir/fileName.</summary>
		public static string FindLocalizedFile(string baseDir, string fileName)
		{
			CultureInfo culture = CultureInfo.CurrentUICulture;
			foreach (string name in new[] { culture.Name, culture.Parent.Name }.Where(n => n != ""))
			{
				string file = Path.Combine(baseDir, name, fileName);
				if (File.Exists(file))
				{
					return file;
				}
			}
			return Path.Combine(baseDir, fileName);
		}
	}
}
