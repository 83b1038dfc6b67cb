using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel;
using static Zalrafen.Kernel.Sys.ProjectConfig;
using SceneModel = Zalrafen.Remoting4.SceneModel;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Config page for the project data (CFG_ProjectData): the items of the project's data model, which the
    /// project's data channels (ProjectData) are made of and remote clients read and set. Items are added by
    /// type, removed, and edited in a property grid.
    /// </summary>
    [Description("The project's data items, which remote clients read and set for all of its scenes")]
    public class CP_ProjectData : UserControl, IConfigEditor
    {
        // The item types offered (Enum is not: its Elements array is not written to the project file's XAML here).
        static readonly Type[] ItemTypes = { typeof(SceneModel.Trigger), typeof(SceneModel.Boolean), typeof(SceneModel.Integer), typeof(SceneModel.Float), typeof(SceneModel.Double), typeof(SceneModel.String), typeof(SceneModel.Color) };

        private ListBox lbItems;
        private ComboBox cbType;
        private Button btAdd;
        private Button btRemove;
        private PropertyGrid pgItem;
        private CFG_ProjectData projectData;

        public CP_ProjectData()
        {
            this.lbItems = new ListBox { Location = new Point(0, 0), Size = new Size(160, 256), Name = "lbItems", FormattingEnabled = true };
            this.lbItems.Format += (sender, e) => e.Value = ((SceneModel.DataItem)e.ListItem).Name + " (" + e.ListItem.GetType().Name + ")";
            this.lbItems.SelectedIndexChanged += (sender, e) => this.pgItem.SelectedObject = this.lbItems.SelectedItem;
            this.cbType = new ComboBox { Location = new Point(0, 262), Size = new Size(160, 21), Name = "cbType", DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (Type type in ItemTypes)
                this.cbType.Items.Add(type.Name);
            this.cbType.SelectedIndex = 0;
            this.btAdd = new Button { Location = new Point(0, 289), Size = new Size(77, 23), Name = "btAdd", Text = "Add", UseVisualStyleBackColor = true };
            this.btAdd.Click += new EventHandler(this.btAdd_Click);
            this.btRemove = new Button { Location = new Point(83, 289), Size = new Size(77, 23), Name = "btRemove", Text = "Remove", UseVisualStyleBackColor = true };
            this.btRemove.Click += new EventHandler(this.btRemove_Click);
            this.pgItem = new PropertyGrid { Location = new Point(168, 0), Size = new Size(262, 312), Name = "pgItem", ToolbarVisible = false, HelpVisible = false };
            // A renamed item shows its new name in the list.
            this.pgItem.PropertyValueChanged += (sender, e) => this.lbItems.Items[this.lbItems.SelectedIndex] = this.lbItems.SelectedItem;
            this.Controls.AddRange(new Control[] { this.lbItems, this.cbType, this.btAdd, this.btRemove, this.pgItem });
            this.Name = "CP_ProjectData";
            this.Size = new Size(430, 316);
        }

        private void btAdd_Click(object sender, EventArgs e)
        {
            var item = (SceneModel.DataItem)Activator.CreateInstance(ItemTypes[cbType.SelectedIndex]);
            // The first free name of the type: Boolean1, Boolean2, ...
            int n = 1;
            while (projectData.ProjectDataModel.Items[item.GetType().Name + n] != null) n++;
            item.Name = item.GetType().Name + n;
            projectData.ProjectDataModel.Items.Add(item);
            lbItems.SelectedIndex = lbItems.Items.Add(item);
        }

        private void btRemove_Click(object sender, EventArgs e)
        {
            var item = lbItems.SelectedItem as SceneModel.DataItem;
            if (item == null) return;
            projectData.ProjectDataModel.Items.Remove(item);
            lbItems.Items.Remove(item);
        }

        public void Activate(object data)
        {
            if (!(data is CFG_ProjectData))
                throw new ArgumentException("No Config Data");
            projectData = (CFG_ProjectData)data;
            UpdateAll();
        }

        public void Reset()
        {
            if (projectData != null)
            {
                projectData.Reset();
                UpdateAll();
            }
        }

        /// <summary>The items are edited in the section's own model, which the page hands back.</summary>
        public object Deactivate()
        {
            return projectData;
        }

        private void UpdateAll()
        {
            lbItems.Items.Clear();
            pgItem.SelectedObject = null;
            foreach (SceneModel.DataItem item in projectData.ProjectDataModel.Items)
                lbItems.Items.Add(item);
        }
    }
}
