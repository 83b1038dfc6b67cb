/*
 * Lists the assemblies returned by Gac.GetAssemblies in a dialog and lets the user pick one. When
 * the form loads, UpdateList fills a details list view with one GacAssemblyItem row per assembly,
 * each row holding its GacAssembly, and then syncs the Ok button. Selection changes enable Ok only
 * while a row is selected, and Ok and Cancel close the dialog with their DialogResult. A caller
 * can then read SelectedAssemblyName, which reads the current selection and checkbox state built
 * once by InitializeComponent in the constructor.
 */
using System;

using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Zalrafen.Kernel;

namespace Zalrafen.Designer.ScriptEditor
{
    public class GacForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        public GacForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        private void GacForm_Load(object sender, System.EventArgs e)
        {
            UpdateList();
        }

        private void UpdateList()
        {
            listView1.BeginUpdate();
            listView1.Items.Clear();

            // The finally block resumes drawing even if reading the cache throws.
            try
            {				
                // If this returns no assemblies, the list stays empty and Ok stays disabled.
                GacAssembly[] gaa = Gac.GetAssemblies();

                foreach (GacAssembly ga in gaa)
                    listView1.Items.Add(new GacAssemblyItem(ga));

                // Widths are sized after the rows are added so they fit the real content.
                listView1.Columns[0].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                listView1.Columns[1].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                listView1.Columns[2].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
            }
            finally
            {
                listView1.EndUpdate();
            }
            // Clear dropped any selection, so this leaves Ok disabled until a row is picked.
            listView1_SelectedIndexChanged(this, null);
        }

        /// <summary>
        /// Holds the listed assembly alongside its row. Subitems follow the column order Name,
        /// Version, FullName.
        /// </summary>
        private class GacAssemblyItem : System.Windows.Forms.ListViewItem
        {
            GacAssembly ga;
            public GacAssemblyItem(GacAssembly ga)
                : base(ga.Name)
            {
                this.ga = ga;
                SubItems.Add(ga.Version.ToString(4));
                SubItems.Add(ga.FullName);
            }

            public GacAssembly Assembly { get { return ga; } }
        }

        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colVersion;
        private System.Windows.Forms.ColumnHeader colFullName;
        private System.Windows.Forms.Panel pButtons;
        private System.Windows.Forms.CheckBox cbSpecVersion;
        private System.Windows.Forms.Button bOk;
        private System.Windows.Forms.Button bCancel;
    
        /// <summary>
        /// The picked assembly: its full name when Specific Version is checked, else its short name;
        /// null with no row selected.
        /// </summary>
        public string SelectedAssemblyName
        {
            get
            {
                // The cast holds because UpdateList adds only GacAssemblyItem rows; if several
                // rows are selected, only the first is used.
                GacAssemblyItem item = listView1.SelectedItems.Count > 0 ? (GacAssemblyItem)listView1.SelectedItems[0] : null;
                if (item == null) return null;
                return cbSpecVersion.Checked ? item.Assembly.FullName : item.Assembly.Name;
            }
        }

        private void listView1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Ok can only confirm when a row is selected.
            bOk.Enabled = (listView1.SelectedIndices.Count > 0);
        }
    

        /// <summary>
        /// listView1 is added before pButtons, so the panel docks to the bottom first and the list
        /// fills only the space left above it.
        /// </summary>
        private void InitializeComponent()
        {
            this.listView1 = new System.Windows.Forms.ListView();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colVersion = new System.Windows.Forms.ColumnHeader();
            this.colFullName = new System.Windows.Forms.ColumnHeader();
            this.pButtons = new System.Windows.Forms.Panel();
            this.bCancel = new System.Windows.Forms.Button();
            this.bOk = new System.Windows.Forms.Button();
            this.cbSpecVersion = new System.Windows.Forms.CheckBox();
            this.pButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // listView1
            // 
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colName,
            this.colVersion,
            this.colFullName});
            this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView1.FullRowSelect = true;
            this.listView1.HideSelection = false;
            this.listView1.Location = new System.Drawing.Point(0, 0);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(458, 343);
            this.listView1.TabIndex = 0;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
            // 
            // colName
            // 
            this.colName.Text = "Name";
            this.colName.Width = 200;
            // 
            // colVersion
            // 
            this.colVersion.Text = "Version";
            this.colVersion.Width = 100;
            // 
            // colFullName
            // 
            this.colFullName.Text = "FullName";
            this.colFullName.Width = 400;
            // 
            // pButtons
            // 
            this.pButtons.Controls.Add(this.cbSpecVersion);
            this.pButtons.Controls.Add(this.bOk);
            this.pButtons.Controls.Add(this.bCancel);
            this.pButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pButtons.Location = new System.Drawing.Point(0, 343);
            this.pButtons.Name = "pButtons";
            this.pButtons.Size = new System.Drawing.Size(458, 34);
            this.pButtons.TabIndex = 1;
            // 
            // bCancel
            // 
            this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Right)));
            this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bCancel.Location = new System.Drawing.Point(375, 6);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new System.Drawing.Size(75, 23);
            this.bCancel.TabIndex = 0;
            this.bCancel.Text = "Cancel";
            this.bCancel.UseVisualStyleBackColor = true;
            // 
            // bOk
            // 
            this.bOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Right)));
            this.bOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.bOk.Location = new System.Drawing.Point(294, 6);
            this.bOk.Name = "bOk";
            this.bOk.Size = new System.Drawing.Size(75, 23);
            this.bOk.TabIndex = 1;
            this.bOk.Text = "Ok";
            this.bOk.UseVisualStyleBackColor = true;
            // 
            // cbSpecVersion
            // 
            this.cbSpecVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Right)));
            this.cbSpecVersion.AutoSize = true;
            this.cbSpecVersion.Location = new System.Drawing.Point(176, 10);
            this.cbSpecVersion.Name = "cbSpecVersion";
            this.cbSpecVersion.Size = new System.Drawing.Size(102, 17);
            this.cbSpecVersion.TabIndex = 2;
            this.cbSpecVersion.Text = "Specific Version";
            this.cbSpecVersion.UseVisualStyleBackColor = true;
            this.cbSpecVersion.Visible = false;
            // 
            // GacForm
            // 
            this.AcceptButton = this.bOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.bCancel;
            this.ClientSize = new System.Drawing.Size(458, 377);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.pButtons);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MinimumSize = new System.Drawing.Size(349, 175);
            this.Name = "GacForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Global Assembly Cache";
            this.Load += new System.EventHandler(this.GacForm_Load);
            this.pButtons.ResumeLayout(false);
            this.pButtons.PerformLayout();
            this.ResumeLayout(false);

        }
    
        
        /// <summary>
        /// The designer container is freed only on an explicit Dispose; the base call then disposes
        /// the form and its child controls.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
    }
}
