/*
 * An options page that lets the user pick the application language, a color theme and whether the
 * graphics background follows that theme or the station. Reset loads the stored values into the
 * controls, SetDefault loads the default values, and Apply writes the selections back through
 * Options. Every control change goes through control_Changed, which sets the modified flag that
 * Reset and Apply clear. Languages appear by display name and are mapped back to culture ids
 * through idToString.
 */
namespace RobotStudio
{
    using System;
    using System.Drawing;
    using ABB.Robotics.RobotStudio.Environment;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Collections.Specialized;

    public class OptionsPage : UserControl, IOptionsPage
    {
        /// <summary>
        /// Set by control_Changed and cleared only by Apply and Reset. SetDefault leaves it set if
        /// any selection it changes fires a change event.
        /// </summary>
        private bool modified = false;
        private IContainer components;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private Label label2;
        private ComboBox comboTheme;
        private Label label1;
        private ComboBox comboBoxAppLanguage;
        private Label label4;
        private RadioButton radioButtonStation;
        private RadioButton radioButtonTheme;
        private FlowLayoutPanel flowLayoutPanel2;
        /// <summary>
        /// Maps culture id to display name. StringDictionary keys are case-insensitive and
        /// enumerate in lower case, so "fr-FR" comes back from Keys as "fr-fr".
        /// </summary>
        StringDictionary idToString = new StringDictionary();

        public OptionsPage()
        {
            this.InitializeComponent();
            if (ABB.Robotics.RobotStudio.Options.Language.ToLowerInvariant()=="fr-fr")
            {
                // Widens the page by 24 pixels only when the current language is French, whatever
                // its letter case.
                this.Width += 24;
            }
            this.idToString.Add("en-US", "English");
            this.idToString.Add("de-DE", "Deutsch");
            this.idToString.Add("es-ES_tradnl", "Español");
            this.idToString.Add("fr-FR", "Français");
            this.idToString.Add("it-IT", "Italiano");
            this.idToString.Add("ja-JP", "日本語");
            this.idToString.Add("zh-CN", "简体中文");
            // Sorting the display names puts the list in alphabetical order by name, not by id.
            // Selection is always made by name, so the item order never matters elsewhere.
            System.Collections.ArrayList valueList = new System.Collections.ArrayList(this.idToString.Values);
            valueList.Sort();
            this.comboBoxAppLanguage.Items.AddRange(valueList.ToArray());
            // Must run after the items are added, because Reset selects an item by its display
            // name.
            this.Reset();
        }

        public string Caption
        {
            get
            {
                return RobotStudio.Properties.Resources.OptionsCaption;
            }
        }

        public string Description
        {
            get
            {
                return RobotStudio.Properties.Resources.OptionsCaption;
            }
        }

        public string GroupCaption
        {
            get
            {
                return RobotStudio.Properties.Resources.ShortName;
            }
        }

        public bool HasErrors()
        {
            return false;
        }

        public string Id
        {
            get
            {
                return "StationViewer";
            }
        }

        public bool Modified
        {
            get
            {
                return this.modified;
            }
        }

        public Control PageControl
        {
            get
            {
                return this;
            }
        }

        public void Apply()
        {
            foreach (string s in this.idToString.Keys)
            {
                // Reverse lookup by linear search. If nothing is selected or no name matches, the
                // language stays unchanged.
                if (this.idToString[s] == (string)this.comboBoxAppLanguage.SelectedItem)
                {
                    ABB.Robotics.RobotStudio.Options.Language = s;
                    break;
                }
            }
            // Stores the Theme enum name for the selected index, so combo item order must match
            // the enum values. For example, index 1 is stored as the name of Theme value 1, and
            // Reset parses it back.
            ABB.Robotics.RobotStudio.Options.SetValue("RobotStudio", "Appearance.ColorTheme", ((Theme)this.comboTheme.SelectedIndex).ToString());
            // True means radioButtonTheme is checked, so the background follows the theme. False
            // means the station background.
            ABB.Robotics.RobotStudio.Options.SetValue("RobotStudio", "Graphics.BackgroundTheme", this.radioButtonTheme.Checked);
            this.modified = false;
        }

        public void Reset()
        {
            // The indexer returns null for an id not in the table, so an unknown language falls
            // back to "English".
            this.comboBoxAppLanguage.SelectedItem = this.idToString[ABB.Robotics.RobotStudio.Options.Language] ?? "English";
            // Enum.Parse throws if the stored string is not a Theme name.
            this.comboTheme.SelectedIndex = (int)Enum.Parse(typeof(Theme), (string)ABB.Robotics.RobotStudio.Options.GetValue("RobotStudio", "Appearance.ColorTheme"));
            
            if((bool)ABB.Robotics.RobotStudio.Options.GetValue("RobotStudio", "Graphics.BackgroundTheme"))
            {
                this.radioButtonTheme.Checked = true;
            }
            else
            {
                this.radioButtonStation.Checked = true;
            }
            this.modified = false;
        }

        public void SetDefault()
        {
            // Mirrors Reset with default values, but leaves modified unchanged.
            this.comboBoxAppLanguage.SelectedItem = this.idToString[(string)ABB.Robotics.RobotStudio.Options.GetDefaultValue("RobotStudio", "Language")] ?? "English";
            this.comboTheme.SelectedIndex = (int)Enum.Parse(typeof(Theme), (string)ABB.Robotics.RobotStudio.Options.GetDefaultValue("RobotStudio", "Appearance.ColorTheme"));
            if ((bool)ABB.Robotics.RobotStudio.Options.GetDefaultValue("RobotStudio", "Graphics.BackgroundTheme"))
            {
                this.radioButtonTheme.Checked = true;
            }
            else
            {
                this.radioButtonStation.Checked = true;
            }
        }

        /// <summary>
        /// Shared by both combo boxes and both radio buttons.
        /// </summary>
        private void control_Changed(object sender, EventArgs e)
        {
            this.modified = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OptionsPage));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            this.radioButtonTheme = new System.Windows.Forms.RadioButton();
            this.radioButtonStation = new System.Windows.Forms.RadioButton();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.comboTheme = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBoxAppLanguage = new System.Windows.Forms.ComboBox();
            this.groupBox1.SuspendLayout();
            this.flowLayoutPanel2.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.flowLayoutPanel2);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // flowLayoutPanel2
            // 
            resources.ApplyResources(this.flowLayoutPanel2, "flowLayoutPanel2");
            this.flowLayoutPanel2.Controls.Add(this.radioButtonTheme);
            this.flowLayoutPanel2.Controls.Add(this.radioButtonStation);
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            // 
            // radioButtonTheme
            // 
            resources.ApplyResources(this.radioButtonTheme, "radioButtonTheme");
            this.radioButtonTheme.Name = "radioButtonTheme";
            this.radioButtonTheme.UseVisualStyleBackColor = true;
            this.radioButtonTheme.CheckedChanged += new System.EventHandler(this.control_Changed);
            // 
            // radioButtonStation
            // 
            resources.ApplyResources(this.radioButtonStation, "radioButtonStation");
            this.radioButtonStation.Name = "radioButtonStation";
            this.radioButtonStation.UseVisualStyleBackColor = true;
            this.radioButtonStation.CheckedChanged += new System.EventHandler(this.control_Changed);
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // groupBox2
            // 
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.comboTheme);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.comboBoxAppLanguage);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // comboTheme
            // 
            this.comboTheme.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboTheme.FormattingEnabled = true;
            this.comboTheme.Items.AddRange(new object[] {
            resources.GetString("comboTheme.Items"),
            resources.GetString("comboTheme.Items1"),
            resources.GetString("comboTheme.Items2")});
            resources.ApplyResources(this.comboTheme, "comboTheme");
            this.comboTheme.Name = "comboTheme";
            this.comboTheme.SelectedIndexChanged += new System.EventHandler(this.control_Changed);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // comboBoxAppLanguage
            // 
            this.comboBoxAppLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxAppLanguage.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxAppLanguage, "comboBoxAppLanguage");
            this.comboBoxAppLanguage.Name = "comboBoxAppLanguage";
            this.comboBoxAppLanguage.SelectedIndexChanged += new System.EventHandler(this.control_Changed);
            // 
            // OptionsPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "OptionsPage";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.flowLayoutPanel2.ResumeLayout(false);
            this.flowLayoutPanel2.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
