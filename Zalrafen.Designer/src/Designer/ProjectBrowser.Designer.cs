namespace Zalrafen.Designer
{
    partial class ProjectBrowser
    {
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Button btOk;
        private Zalrafen.Designer.BarBrowser browser;
        private Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem pbiContextMenu;
        private TD.SandDock.TabControl tabs;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btNew;
        private System.Windows.Forms.Button btOpen;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ToolTip toolTip1;
        private Syncfusion.Windows.Forms.Tools.SuperToolTip superToolTip;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btCancel = new System.Windows.Forms.Button();
            this.btOk = new System.Windows.Forms.Button();
            this.pbiContextMenu = new Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem();
            this.tabs = new TD.SandDock.TabControl();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btOpen = new System.Windows.Forms.Button();
            this.btNew = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.browser = new Zalrafen.Designer.BarBrowser();
            this.superToolTip = new Syncfusion.Windows.Forms.Tools.SuperToolTip(this);
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btCancel
            // 
            this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btCancel.BackColor = System.Drawing.Color.Transparent;
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(351, 3);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 23);
            this.btCancel.TabIndex = 2;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            // 
            // btOk
            // 
            this.btOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btOk.BackColor = System.Drawing.Color.Transparent;
            this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOk.Location = new System.Drawing.Point(267, 3);
            this.btOk.Name = "btOk";
            this.btOk.Size = new System.Drawing.Size(78, 23);
            this.btOk.TabIndex = 1;
            this.btOk.Text = "Ok";
            this.toolTip1.SetToolTip(this.btOk, "Open selected project");
            this.btOk.UseVisualStyleBackColor = true;
            this.btOk.Click += new System.EventHandler(this.ctxMenu_Click);
            // 
            // pbiContextMenu
            // 
            this.pbiContextMenu.Office2007Theme = Syncfusion.Windows.Forms.Office2007Theme.Blue;
            this.pbiContextMenu.Style = Syncfusion.Windows.Forms.VisualStyle.Office2007;
            // 
            // tabs
            // 
            this.tabs.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.tabs.Location = new System.Drawing.Point( 0, 30 );
            this.tabs.Name = "tabs";
            this.tabs.Renderer = new TD.SandDock.Rendering.Office2007Renderer();
            this.tabs.Size = new System.Drawing.Size( 434, 50 );
            this.tabs.TabIndex = 5;
            this.toolTip1.SetToolTip(this.tabs, "Projects are grouped by their category name.\r\nChange the category by editing the " +
        "project properties.");
            this.tabs.SelectedPageChanged += new System.EventHandler( this.tabs_SelectedPageChanged );
            this.tabs.SizeChanged += new System.EventHandler(this.tabs_SizeChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btOpen);
            this.panel1.Controls.Add(this.btNew);
            this.panel1.Controls.Add(this.btOk);
            this.panel1.Controls.Add(this.btCancel);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 522);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(434, 29);
            this.panel1.TabIndex = 8;
            // 
            // btOpen
            // 
            this.btOpen.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btOpen.Location = new System.Drawing.Point(87, 3);
            this.btOpen.Name = "btOpen";
            this.btOpen.Size = new System.Drawing.Size(78, 23);
            this.btOpen.TabIndex = 1;
            this.btOpen.Text = "Browse";
            this.toolTip1.SetToolTip(this.btOpen, "Browse for existing project");
            this.btOpen.UseVisualStyleBackColor = true;
            this.btOpen.Click += new System.EventHandler(this.ctxMenu_Click);
            // 
            // btNew
            // 
            this.btNew.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btNew.Location = new System.Drawing.Point(3, 3);
            this.btNew.Name = "btNew";
            this.btNew.Size = new System.Drawing.Size(78, 23);
            this.btNew.TabIndex = 1;
            this.btNew.Text = "New";
            this.toolTip1.SetToolTip(this.btNew, "Create new project");
            this.btNew.UseVisualStyleBackColor = true;
            this.btNew.Click += new System.EventHandler(this.ctxMenu_Click);
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(434, 30);
            this.label1.TabIndex = 9;
            this.label1.Text = "Create new project, browse for existing or select project from recently used lis" +
                "t.\r\nA project holds the scenes you want to work on.";
            // 
            // browser
            // 
            this.browser.Location = new System.Drawing.Point( 0, 102 );
            this.browser.Name = "browser";
            this.browser.ShowIcons = true;
            this.browser.Size = new System.Drawing.Size(434, 259);
            this.browser.TabIndex = 0;
            // 
            // ProjectBrowser
            // 
            this.AcceptButton = this.btOk;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btCancel;
            this.ClientSize = new System.Drawing.Size(434, 551);
            this.ControlBox = false;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.browser);
            this.Controls.Add(this.tabs);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MinimumSize = new System.Drawing.Size(296, 152);
            this.Name = "ProjectBrowser";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Select Project";
            this.Load += new System.EventHandler(this.ProjectBrowser_Load);
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.ProjectBrowser_Layout);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ProjectBrowser_FormClosing);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
