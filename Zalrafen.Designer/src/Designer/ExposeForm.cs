/*
 * A modal dialog in which a user edits how a node property, method or event is published. A caller
 * chooses one of the two ShowExposeDialog overloads. The overload sets interface or expose mode in
 * SetupExposeOrInterface, stores the target, picks the tabs and then calls UpdateAll, which runs
 * each Inherit handler to fill the controls. Edits are committed field by field in the Leave
 * handlers, and btOk_Click runs all of them again. Property values pass through AsString and
 * FromString, which use the property's TypeConverter and the "Min"/"Max" type-limit tokens. All
 * handlers share formType, the current target and the cached descriptor data, so the overload must
 * set these before UpdateAll runs.
 */
using System;
using System.ComponentModel;
using System.Drawing;

using System.Windows.Forms;
using Zalrafen.Kernel;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Edits how one node property, or one method or event, is published. Property mode works on an
    /// ExposeAttributes value and method/event mode on an IMethodEventAttributes object. Each field
    /// has an "Inherit" box, and while it is checked the field follows the underlying member.
    /// </summary>
    internal sealed class ExposeForm : Form
    {
        #region Types
        /// <summary>
        /// Chooses which of ex or exMethodEvent the handlers read and write. Every handler branches
        /// on it, so the other target is never touched.
        /// </summary>
        private enum FormType
        {
            Property   = 0,
            MethodEvent = 1
        }

        [Flags]
        private enum Tab
        {
            /// <summary>
            /// Bit flags combined in SetTabVisibility. METHOD_EVENT leaves out Edit, so methods,
            /// events and properties without min/max support get no Edit tab.
            /// </summary>
            Name = 1,
            Edit = 2,
            Descr = 4,
            ALL = 1|2|4,
            METHOD_EVENT = 1 | 4
        }
        #endregion

        #region Windows Form Designer generated code
		    /// <summary>
		    /// InitializeComponent creates and places these controls. Each "cb" Inherit box sits in
		    /// one group box with the "tb" text box it governs, such as cbName with tbName in
		    /// gbName.
		    /// </summary>
		    private System.Windows.Forms.CheckBox cbCategory;
        private System.Windows.Forms.CheckBox cbName;
        private System.Windows.Forms.TextBox tbName;
        private System.Windows.Forms.CheckBox cbEdit;
        private System.Windows.Forms.CheckBox cbDefault;
        private System.Windows.Forms.TextBox tbDefault;
        private System.Windows.Forms.Button btOk;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Button btUnexpose;
        private System.Windows.Forms.TextBox tbEditMin;
        private System.Windows.Forms.TextBox tbEditMax;
        private System.Windows.Forms.TextBox tbCategory;
        private System.Windows.Forms.Label lbEditMin;
        private System.Windows.Forms.Label lbEditMax;
        private System.Windows.Forms.GroupBox gbEditDisplay;
        private System.Windows.Forms.RadioButton rbEditDisplayBar;
        private System.Windows.Forms.RadioButton rbEditDisplayLine;
        private System.Windows.Forms.RadioButton rbEditDisplayNone;
        private System.Windows.Forms.GroupBox gbEditSpeed;
        private System.Windows.Forms.CheckBox cbDescription;
        private System.Windows.Forms.TextBox tbDescription;
        private System.Windows.Forms.Panel panelButtons;
        private System.Windows.Forms.GroupBox gbLimit;
        private System.Windows.Forms.GroupBox gbName;
        private System.Windows.Forms.GroupBox gbDefault;
        private System.Windows.Forms.GroupBox gbCategory;
        private System.Windows.Forms.GroupBox gbDescription;
        private System.Windows.Forms.TextBox tbEditStep;
        private TD.SandDock.TabPage tabName;
        private TD.SandDock.TabPage tabDescription;
        private TD.SandDock.TabPage tabEdit;
        private TD.SandDock.TabControl tabControl;
        private System.Windows.Forms.CheckBox cbPercentage;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;
        #endregion

        /// <summary>
        /// Set by each ShowExposeDialog overload before UpdateAll, because every handler branches
        /// on it and touches only the matching target.
        /// </summary>
        private FormType formType = FormType.Property;
        /// <summary>
        /// Property-mode target, changed directly by the handlers. It is assigned back to the
        /// caller's ref argument only when the dialog returns OK.
        /// </summary>
        private Zalrafen.Kernel.CModel.ExposeAttributes ex;
        /// <summary>
        /// Method/event target. The handlers write straight into the object passed in, and the
        /// overload has no write-back step, so these writes are not undone by Cancel.
        /// </summary>
        private Zalrafen.Kernel.CModel.IMethodEventAttributes exMethodEvent;
        /// <summary>
        /// Source of the inherited Name, Category and Description, the property type and its
        /// attributes. The method/event overload sets it to null.
        /// </summary>
        private Zalrafen.Kernel.CModel.VPropertyDescriptor vpd;
        
        /// <summary>
        /// True when MinMaxAttribute supports the property type. It gates the Edit tab, the cbEdit
        /// refresh in UpdateAll and the Min, Max and Step Leave handlers.
        /// </summary>
        private bool haveEdit = false;
        /// <summary>
        /// Mirrors haveEdit in property mode and is false in method/event mode. It controls whether
        /// gbDefault is shown and whether tbDefault_Leave commits.
        /// </summary>
        private bool canDefault = false;
        private bool isAnimControl = false;

        /// <summary>
        /// Null when the property type cannot convert both to and from string. AsString and
        /// FromString then fall back to placeholders and to the previous value.
        /// </summary>
        TypeConverter typeConverter = null;
        /// <summary>
        /// The descriptor's DefaultValueAttribute. When it is null, GetDefault yields
        /// ExposeAttributes.NO_VALUE.
        /// </summary>
        DefaultValueAttribute defaultValueAttribute = null;        
        /// <summary>
        /// The declared MinMaxAttribute, or one built for the type. When Edit is inherited,
        /// cbEdit_CheckedChanged copies Min, Max, Speed and DisplayMode from it.
        /// </summary>
        Zalrafen.Kernel.CModel.MinMaxAttribute minMaxAttribute = null;        
        /// <summary>
        /// Computed with the same IsSupportedType test as haveEdit. It enables the "Min"/"Max"
        /// token matching in AsString.
        /// </summary>
        bool canMinMax = false;
        /// <summary>
        /// Type limits from MinMaxAttribute.GetMinMax. They back the "Min" and "Max" tokens shown
        /// and accepted in the text boxes.
        /// </summary>
        object _MinValue = null, _MaxValue = null;
        
        #region Constructor & Dispose
        public ExposeForm()
        {
            InitializeComponent();

            // Theme colours must come after InitializeComponent, which sets its own ForeColor and
            // tab renderer that would otherwise stay.
            this.BackColor = ZalrafenStyle.ToolWindowBackground;
            this.ForeColor = ZalrafenStyle.DefaultForeColor;

            tabControl.Renderer         = ZalrafenStyle.TabRenderer;
            tabControl.BackColor        = ZalrafenStyle.TabContainerBackground;
            tabDescription.BackColor    = ZalrafenStyle.TabPageBackground;
            tabEdit.BackColor           = ZalrafenStyle.TabPageBackground;
            tabName.BackColor           = ZalrafenStyle.TabPageBackground;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tbCategory = new System.Windows.Forms.TextBox();
            this.cbCategory = new System.Windows.Forms.CheckBox();
            this.cbName = new System.Windows.Forms.CheckBox();
            this.tbName = new System.Windows.Forms.TextBox();
            this.cbEdit = new System.Windows.Forms.CheckBox();
            this.tbEditMin = new System.Windows.Forms.TextBox();
            this.tbEditMax = new System.Windows.Forms.TextBox();
            this.cbDefault = new System.Windows.Forms.CheckBox();
            this.tbDefault = new System.Windows.Forms.TextBox();
            this.btOk = new System.Windows.Forms.Button();
            this.btCancel = new System.Windows.Forms.Button();
            this.btUnexpose = new System.Windows.Forms.Button();
            this.lbEditMin = new System.Windows.Forms.Label();
            this.lbEditMax = new System.Windows.Forms.Label();
            this.gbEditDisplay = new System.Windows.Forms.GroupBox();
            this.cbPercentage = new System.Windows.Forms.CheckBox();
            this.rbEditDisplayLine = new System.Windows.Forms.RadioButton();
            this.rbEditDisplayBar = new System.Windows.Forms.RadioButton();
            this.rbEditDisplayNone = new System.Windows.Forms.RadioButton();
            this.gbEditSpeed = new System.Windows.Forms.GroupBox();
            this.tbEditStep = new System.Windows.Forms.TextBox();
            this.gbCategory = new System.Windows.Forms.GroupBox();
            this.gbDefault = new System.Windows.Forms.GroupBox();
            this.gbName = new System.Windows.Forms.GroupBox();
            this.gbDescription = new System.Windows.Forms.GroupBox();
            this.tbDescription = new System.Windows.Forms.TextBox();
            this.cbDescription = new System.Windows.Forms.CheckBox();
            this.gbLimit = new System.Windows.Forms.GroupBox();
            this.panelButtons = new System.Windows.Forms.Panel();
            this.tabControl = new TD.SandDock.TabControl();
            this.tabName = new TD.SandDock.TabPage();
            this.tabEdit = new TD.SandDock.TabPage();
            this.tabDescription = new TD.SandDock.TabPage();
            this.gbEditDisplay.SuspendLayout();
            this.gbEditSpeed.SuspendLayout();
            this.gbCategory.SuspendLayout();
            this.gbDefault.SuspendLayout();
            this.gbName.SuspendLayout();
            this.gbDescription.SuspendLayout();
            this.gbLimit.SuspendLayout();
            this.panelButtons.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.tabName.SuspendLayout();
            this.tabEdit.SuspendLayout();
            this.tabDescription.SuspendLayout();
            this.SuspendLayout();
            // 
            // tbCategory
            // 
            this.tbCategory.Location = new System.Drawing.Point(112, 24);
            this.tbCategory.Name = "tbCategory";
            this.tbCategory.Size = new System.Drawing.Size(216, 20);
            this.tbCategory.TabIndex = 6;
            this.tbCategory.Leave += new System.EventHandler(this.tbCategory_Leave);
            // 
            // cbCategory
            // 
            this.cbCategory.Location = new System.Drawing.Point(8, 24);
            this.cbCategory.Name = "cbCategory";
            this.cbCategory.Size = new System.Drawing.Size(96, 24);
            this.cbCategory.TabIndex = 5;
            this.cbCategory.Text = "Inherit";
            this.cbCategory.CheckStateChanged += new System.EventHandler(this.cbCategory_CheckedChanged);
            // 
            // cbName
            // 
            this.cbName.Location = new System.Drawing.Point(8, 24);
            this.cbName.Name = "cbName";
            this.cbName.Size = new System.Drawing.Size(96, 24);
            this.cbName.TabIndex = 2;
            this.cbName.Text = "Inherit";
            this.cbName.CheckStateChanged += new System.EventHandler(this.cbName_CheckedChanged);
            // 
            // tbName
            // 
            this.tbName.Location = new System.Drawing.Point(112, 24);
            this.tbName.Name = "tbName";
            this.tbName.Size = new System.Drawing.Size(216, 20);
            this.tbName.TabIndex = 3;
            this.tbName.Leave += new System.EventHandler(this.tbName_Leave);
            // 
            // cbEdit
            // 
            this.cbEdit.Location = new System.Drawing.Point(8, 8);
            this.cbEdit.Name = "cbEdit";
            this.cbEdit.Size = new System.Drawing.Size(72, 24);
            this.cbEdit.TabIndex = 1;
            this.cbEdit.Text = "Inherit";
            this.cbEdit.CheckStateChanged += new System.EventHandler(this.cbEdit_CheckedChanged);
            // 
            // tbEditMin
            // 
            this.tbEditMin.Location = new System.Drawing.Point(24, 40);
            this.tbEditMin.Name = "tbEditMin";
            this.tbEditMin.Size = new System.Drawing.Size(128, 20);
            this.tbEditMin.TabIndex = 3;
            this.tbEditMin.Leave += new System.EventHandler(this.tbEditMin_Leave);
            // 
            // tbEditMax
            // 
            this.tbEditMax.Location = new System.Drawing.Point(176, 40);
            this.tbEditMax.Name = "tbEditMax";
            this.tbEditMax.Size = new System.Drawing.Size(128, 20);
            this.tbEditMax.TabIndex = 4;
            this.tbEditMax.Leave += new System.EventHandler(this.tbEditMax_Leave);
            // 
            // cbDefault
            // 
            this.cbDefault.Location = new System.Drawing.Point(8, 24);
            this.cbDefault.Name = "cbDefault";
            this.cbDefault.Size = new System.Drawing.Size(88, 24);
            this.cbDefault.TabIndex = 8;
            this.cbDefault.Text = "Inherit";
            this.cbDefault.CheckStateChanged += new System.EventHandler(this.cbDefault_CheckedChanged);
            // 
            // tbDefault
            // 
            this.tbDefault.Location = new System.Drawing.Point(112, 24);
            this.tbDefault.Name = "tbDefault";
            this.tbDefault.Size = new System.Drawing.Size(216, 20);
            this.tbDefault.TabIndex = 9;
            this.tbDefault.Leave += new System.EventHandler(this.tbDefault_Leave);
            // 
            // btOk
            // 
            this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOk.Location = new System.Drawing.Point(192, 8);
            this.btOk.Name = "btOk";
            this.btOk.Size = new System.Drawing.Size(75, 23);
            this.btOk.TabIndex = 50;
            this.btOk.Text = "Ok";
            this.btOk.UseVisualStyleBackColor = true;
            this.btOk.Click += new System.EventHandler(this.btOk_Click);
            // 
            // btCancel
            // 
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(272, 8);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 23);
            this.btCancel.TabIndex = 51;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            // 
            // btUnexpose
            // 
            this.btUnexpose.DialogResult = System.Windows.Forms.DialogResult.Abort;
            this.btUnexpose.Location = new System.Drawing.Point(8, 8);
            this.btUnexpose.Name = "btUnexpose";
            this.btUnexpose.Size = new System.Drawing.Size(75, 23);
            this.btUnexpose.TabIndex = 52;
            this.btUnexpose.Text = "Unexpose";
            this.btUnexpose.UseVisualStyleBackColor = true;
            this.btUnexpose.Click += new System.EventHandler(this.btUnexpose_Click);
            // 
            // lbEditMin
            // 
            this.lbEditMin.Location = new System.Drawing.Point(24, 24);
            this.lbEditMin.Name = "lbEditMin";
            this.lbEditMin.Size = new System.Drawing.Size(24, 20);
            this.lbEditMin.TabIndex = 1;
            this.lbEditMin.Text = "Min";
            this.lbEditMin.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbEditMax
            // 
            this.lbEditMax.Location = new System.Drawing.Point(176, 24);
            this.lbEditMax.Name = "lbEditMax";
            this.lbEditMax.Size = new System.Drawing.Size(32, 20);
            this.lbEditMax.TabIndex = 1;
            this.lbEditMax.Text = "Max";
            this.lbEditMax.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // gbEditDisplay
            // 
            this.gbEditDisplay.Controls.Add(this.cbPercentage);
            this.gbEditDisplay.Controls.Add(this.rbEditDisplayLine);
            this.gbEditDisplay.Controls.Add(this.rbEditDisplayBar);
            this.gbEditDisplay.Controls.Add(this.rbEditDisplayNone);
            this.gbEditDisplay.Location = new System.Drawing.Point(8, 104);
            this.gbEditDisplay.Name = "gbEditDisplay";
            this.gbEditDisplay.Size = new System.Drawing.Size(336, 56);
            this.gbEditDisplay.TabIndex = 5;
            this.gbEditDisplay.TabStop = false;
            this.gbEditDisplay.Text = "Display";
            // 
            // cbPercentage
            // 
            this.cbPercentage.Location = new System.Drawing.Point(224, 24);
            this.cbPercentage.Name = "cbPercentage";
            this.cbPercentage.Size = new System.Drawing.Size(88, 24);
            this.cbPercentage.TabIndex = 9;
            this.cbPercentage.Text = "Percentage";
            this.cbPercentage.CheckStateChanged += new System.EventHandler(this.cbPercentage_CheckedChanged);
            // 
            // rbEditDisplayLine
            // 
            this.rbEditDisplayLine.Location = new System.Drawing.Point(144, 24);
            this.rbEditDisplayLine.Name = "rbEditDisplayLine";
            this.rbEditDisplayLine.Size = new System.Drawing.Size(48, 24);
            this.rbEditDisplayLine.TabIndex = 8;
            this.rbEditDisplayLine.Text = "Line";
            this.rbEditDisplayLine.CheckedChanged += new System.EventHandler(this.rbEditDisplay_CheckedChanged);
            // 
            // rbEditDisplayBar
            // 
            this.rbEditDisplayBar.Location = new System.Drawing.Point(88, 24);
            this.rbEditDisplayBar.Name = "rbEditDisplayBar";
            this.rbEditDisplayBar.Size = new System.Drawing.Size(48, 24);
            this.rbEditDisplayBar.TabIndex = 7;
            this.rbEditDisplayBar.Text = "Bar";
            this.rbEditDisplayBar.CheckedChanged += new System.EventHandler(this.rbEditDisplay_CheckedChanged);
            // 
            // rbEditDisplayNone
            // 
            this.rbEditDisplayNone.Location = new System.Drawing.Point(24, 24);
            this.rbEditDisplayNone.Name = "rbEditDisplayNone";
            this.rbEditDisplayNone.Size = new System.Drawing.Size(64, 24);
            this.rbEditDisplayNone.TabIndex = 6;
            this.rbEditDisplayNone.Text = "Default";
            this.rbEditDisplayNone.CheckedChanged += new System.EventHandler(this.rbEditDisplay_CheckedChanged);
            // 
            // gbEditSpeed
            // 
            this.gbEditSpeed.Controls.Add(this.tbEditStep);
            this.gbEditSpeed.Location = new System.Drawing.Point(8, 168);
            this.gbEditSpeed.Name = "gbEditSpeed";
            this.gbEditSpeed.Size = new System.Drawing.Size(336, 72);
            this.gbEditSpeed.TabIndex = 10;
            this.gbEditSpeed.TabStop = false;
            this.gbEditSpeed.Text = "Speed";
            // 
            // tbEditStep
            // 
            this.tbEditStep.Location = new System.Drawing.Point(24, 32);
            this.tbEditStep.Name = "tbEditStep";
            this.tbEditStep.Size = new System.Drawing.Size(128, 20);
            this.tbEditStep.TabIndex = 11;
            this.tbEditStep.Leave += new System.EventHandler(this.tbEditStep_Leave);
            // 
            // gbCategory
            // 
            this.gbCategory.Controls.Add(this.tbCategory);
            this.gbCategory.Controls.Add(this.cbCategory);
            this.gbCategory.Location = new System.Drawing.Point(8, 88);
            this.gbCategory.Name = "gbCategory";
            this.gbCategory.Size = new System.Drawing.Size(336, 56);
            this.gbCategory.TabIndex = 4;
            this.gbCategory.TabStop = false;
            this.gbCategory.Text = "Category";
            // 
            // gbDefault
            // 
            this.gbDefault.Controls.Add(this.cbDefault);
            this.gbDefault.Controls.Add(this.tbDefault);
            this.gbDefault.Location = new System.Drawing.Point(8, 168);
            this.gbDefault.Name = "gbDefault";
            this.gbDefault.Size = new System.Drawing.Size(336, 56);
            this.gbDefault.TabIndex = 7;
            this.gbDefault.TabStop = false;
            this.gbDefault.Text = "Default Value";
            // 
            // gbName
            // 
            this.gbName.Controls.Add(this.cbName);
            this.gbName.Controls.Add(this.tbName);
            this.gbName.Location = new System.Drawing.Point(8, 8);
            this.gbName.Name = "gbName";
            this.gbName.Size = new System.Drawing.Size(336, 56);
            this.gbName.TabIndex = 1;
            this.gbName.TabStop = false;
            this.gbName.Text = "Name";
            // 
            // gbDescription
            // 
            this.gbDescription.Controls.Add(this.tbDescription);
            this.gbDescription.Controls.Add(this.cbDescription);
            this.gbDescription.Location = new System.Drawing.Point(8, 8);
            this.gbDescription.Name = "gbDescription";
            this.gbDescription.Size = new System.Drawing.Size(336, 232);
            this.gbDescription.TabIndex = 1;
            this.gbDescription.TabStop = false;
            this.gbDescription.Text = "Description";
            // 
            // tbDescription
            // 
            this.tbDescription.Location = new System.Drawing.Point(8, 40);
            this.tbDescription.Multiline = true;
            this.tbDescription.Name = "tbDescription";
            this.tbDescription.Size = new System.Drawing.Size(320, 184);
            this.tbDescription.TabIndex = 3;
            this.tbDescription.Leave += new System.EventHandler(this.tbDescription_Leave);
            // 
            // cbDescription
            // 
            this.cbDescription.Location = new System.Drawing.Point(8, 16);
            this.cbDescription.Name = "cbDescription";
            this.cbDescription.Size = new System.Drawing.Size(124, 24);
            this.cbDescription.TabIndex = 2;
            this.cbDescription.Text = "Inherit";
            this.cbDescription.CheckStateChanged += new System.EventHandler(this.cbDescription_CheckedChanged);
            // 
            // gbLimit
            // 
            this.gbLimit.Controls.Add(this.tbEditMax);
            this.gbLimit.Controls.Add(this.tbEditMin);
            this.gbLimit.Controls.Add(this.lbEditMax);
            this.gbLimit.Controls.Add(this.lbEditMin);
            this.gbLimit.Location = new System.Drawing.Point(8, 32);
            this.gbLimit.Name = "gbLimit";
            this.gbLimit.Size = new System.Drawing.Size(336, 72);
            this.gbLimit.TabIndex = 2;
            this.gbLimit.TabStop = false;
            this.gbLimit.Text = "Limit";
            // 
            // panelButtons
            // 
            this.panelButtons.Controls.Add(this.btOk);
            this.panelButtons.Controls.Add(this.btCancel);
            this.panelButtons.Controls.Add(this.btUnexpose);
            this.panelButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelButtons.Location = new System.Drawing.Point(0, 280);
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Size = new System.Drawing.Size(360, 40);
            this.panelButtons.TabIndex = 8;
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabName);
            this.tabControl.Controls.Add(this.tabEdit);
            this.tabControl.Controls.Add(this.tabDescription);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.Renderer = new TD.SandDock.Rendering.WhidbeyRenderer();
            this.tabControl.Size = new System.Drawing.Size(360, 280);
            this.tabControl.TabIndex = 9;
            this.tabControl.TabLayout = TD.SandDock.TabLayout.SingleLineFixed;
            this.tabControl.SelectedPageChanged += new System.EventHandler(this.tabControl_SelectedPageChanged);
            // 
            // tabName
            // 
            this.tabName.Controls.Add(this.gbCategory);
            this.tabName.Controls.Add(this.gbDefault);
            this.tabName.Controls.Add(this.gbName);
            this.tabName.Location = new System.Drawing.Point(4, 24);
            this.tabName.Name = "tabName";
            this.tabName.Size = new System.Drawing.Size(352, 252);
            this.tabName.TabIndex = 1;
            this.tabName.Text = "Name";
            // 
            // tabEdit
            // 
            this.tabEdit.Controls.Add(this.gbEditDisplay);
            this.tabEdit.Controls.Add(this.cbEdit);
            this.tabEdit.Controls.Add(this.gbEditSpeed);
            this.tabEdit.Controls.Add(this.gbLimit);
            this.tabEdit.Location = new System.Drawing.Point(4, 24);
            this.tabEdit.Name = "tabEdit";
            this.tabEdit.Size = new System.Drawing.Size(352, 252);
            this.tabEdit.TabIndex = 4;
            this.tabEdit.Text = "Edit";
            // 
            // tabDescription
            // 
            this.tabDescription.Controls.Add(this.gbDescription);
            this.tabDescription.Location = new System.Drawing.Point(4, 24);
            this.tabDescription.Name = "tabDescription";
            this.tabDescription.Size = new System.Drawing.Size(352, 252);
            this.tabDescription.TabIndex = 1;
            this.tabDescription.Text = "Description";
            // 
            // ExposeForm
            // 
            this.AcceptButton = this.btOk;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btCancel;
            this.ClientSize = new System.Drawing.Size(360, 320);
            this.ControlBox = false;
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.panelButtons);
            this.ForeColor = System.Drawing.Color.FromArgb(122, 122, 122);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "ExposeForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Expose as ...";
            this.gbEditDisplay.ResumeLayout(false);
            this.gbEditSpeed.ResumeLayout(false);
            this.gbEditSpeed.PerformLayout();
            this.gbCategory.ResumeLayout(false);
            this.gbCategory.PerformLayout();
            this.gbDefault.ResumeLayout(false);
            this.gbDefault.PerformLayout();
            this.gbName.ResumeLayout(false);
            this.gbName.PerformLayout();
            this.gbDescription.ResumeLayout(false);
            this.gbDescription.PerformLayout();
            this.gbLimit.ResumeLayout(false);
            this.gbLimit.PerformLayout();
            this.panelButtons.ResumeLayout(false);
            this.tabControl.ResumeLayout(false);
            this.tabName.ResumeLayout(false);
            this.tabEdit.ResumeLayout(false);
            this.tabDescription.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        #region Show/setup
        /// <summary>
        /// Rebuilds the tab strip from a flag mask. For example, Tab.METHOD_EVENT is 1|4 = 5, and 5
        /// &amp; 2 is 0, so Name and Description are added and Edit is skipped.
        /// </summary>
        private void SetTabVisibility(Tab tabs)
        {
            // The clear and the re-adds are grouped under one SuspendLayout/ResumeLayout pair, so
            // the strip lays out once.
            tabControl.SuspendLayout();
            // Pages are removed and re-added in the fixed order Name, Edit, Description, whatever
            // was shown before.
            tabControl.Controls.Clear();
            
            if ((tabs & Tab.Name) != 0)
            {
                tabControl.Controls.Add(tabName);
            }
            if ((tabs & Tab.Edit) != 0)
            {
                tabControl.Controls.Add(tabEdit);
            }
            if ((tabs & Tab.Descr) != 0)
            {
                tabControl.Controls.Add(tabDescription);
            }
            
            tabControl.ResumeLayout();
        }
        
        /// <summary>
        /// asInterface switches the captions and hides the Inherit boxes. deletable matters only in
        /// interface mode; in expose mode the Unexpose button is always visible.
        /// </summary>
        private void SetupExposeOrInterface(bool asInterface, bool deletable)
        {
            // Re-derives the default button from the page currently selected, since the designer
            // sets btOk.
            this.AcceptButton = null;
            tabControl_SelectedPageChanged(this, null);

            if (asInterface)
            {
                this.Text = "Edit Interface Attributes";
                this.btUnexpose.Text = "Exclude";
                
                // When the member is not deletable, the Exclude button is hidden and the dialog
                // offers only Ok and Cancel.
                this.btUnexpose.Visible = deletable;
            }
            else
            {
                this.btUnexpose.Visible = true;
                this.Text = "Edit Expose Attributes";
                this.btUnexpose.Text = "Unexpose";
            }

            // Interface members cannot inherit, so the inherit boxes are hidden and disabled and
            // the fields keep whatever state UpdateAll gives them.
            this.cbName.Enabled = !asInterface;
            this.cbCategory.Enabled = !asInterface;
            this.cbDefault.Enabled = !asInterface;
            this.cbEdit.Enabled = !asInterface;
            this.cbDescription.Enabled = !asInterface;

            // The boxes are hidden as well as disabled, so interface fields show no inherit option
            // at all.
            this.cbName.Visible = !asInterface;
            this.cbCategory.Visible = !asInterface;
            this.cbDefault.Visible = !asInterface;
            this.cbEdit.Visible = !asInterface;
            this.cbDescription.Visible = !asInterface;
        }

        /// <summary>
        /// Method/event overload. haveEdit and canDefault are cleared so that the Edit and Default
        /// paths stay inactive, and the ShowDialog result is returned with no copy-back.
        /// </summary>
        public DialogResult ShowExposeDialog(Zalrafen.Kernel.CModel.IMethodEventAttributes exposedMethodEvent)
        {
            // Interface mode applies when the member has any interface status. Exclude is offered
            // only for scene-port members or plain interface Members.
            SetupExposeOrInterface(
                (exposedMethodEvent is Zalrafen.Kernel.CModel.IInterfaceMember) && (((Zalrafen.Kernel.CModel.IInterfaceMember)exposedMethodEvent).InterfaceMemberStatus != Zalrafen.Kernel.CModel.VInterfaceMemberStatus.None),
                (exposedMethodEvent is Zalrafen.Kernel.CModel.IInterfaceMember) && ((((Zalrafen.Kernel.CModel.IInterfaceMember) exposedMethodEvent).Owner is Zalrafen.Kernel.Sys.IScenePort)
                                                                                    || (((Zalrafen.Kernel.CModel.IInterfaceMember) exposedMethodEvent).InterfaceMemberStatus == Zalrafen.Kernel.CModel.VInterfaceMemberStatus.Member)));

            // These assignments must come before UpdateAll, because UpdateAll and every handler
            // read formType and exMethodEvent.
            this.formType = FormType.MethodEvent;
            this.vpd = null;
            this.exMethodEvent = exposedMethodEvent;

            this.haveEdit    = false;
            this.canDefault  = false;

            SetTabVisibility(Tab.METHOD_EVENT);
            UpdateAll();
            return this.ShowDialog();
        }

        /// <summary>
        /// Property overload. vpd must be non-null, because its VProperty is dereferenced at once
        /// to choose the mode.
        /// </summary>
        public DialogResult ShowExposeDialog(ref Zalrafen.Kernel.CModel.ExposeAttributes ex, Zalrafen.Kernel.CModel.VPropertyDescriptor vpd)
        {
            SetupExposeOrInterface(
                (vpd.VProperty.InterfaceMemberStatus != Zalrafen.Kernel.CModel.VInterfaceMemberStatus.None),
                (vpd.VProperty.Owner is Zalrafen.Kernel.Sys.IScenePort) || (vpd.VProperty.InterfaceMemberStatus == Zalrafen.Kernel.CModel.VInterfaceMemberStatus.Member));

            this.formType = FormType.Property;
            this.ex = ex;
            this.exMethodEvent = null;
            this.vpd = vpd;

            // The Edit tab and the Default box share one test: only types MinMaxAttribute supports
            // get them.
            this.haveEdit = Zalrafen.Kernel.CModel.MinMaxAttribute.IsSupportedType(vpd.PropertyType);
            this.canDefault  = this.haveEdit;

            this.isAnimControl = vpd.PropertyType == typeof(Zalrafen.Kernel.Animation.IAnimationController);

            // Read once per call. cbDefault_CheckedChanged uses it through GetDefault whenever
            // Default is inherited.
            defaultValueAttribute = (DefaultValueAttribute)this.vpd.Attributes[typeof(DefaultValueAttribute)];

            if (haveEdit)
            {
                minMaxAttribute = 
                    (Zalrafen.Kernel.CModel.MinMaxAttribute)this.vpd.Attributes[typeof(Zalrafen.Kernel.CModel.MinMaxAttribute)];

                // Types with no declared MinMaxAttribute get a fresh one for the type, so the
                // inherit branch of cbEdit_CheckedChanged always has limits to copy.
                if (minMaxAttribute == null)
                {
                    minMaxAttribute =
                        new Zalrafen.Kernel.CModel.MinMaxAttribute(vpd.PropertyType);
                }

                // Tab.ALL is 1|2|4, so all three pages are shown: Name, Edit and Description.
                SetTabVisibility(Tab.ALL);
            }
            else
            {
                SetTabVisibility(Tab.METHOD_EVENT);
            }

            TypeConverter tc = Zalrafen.Kernel.CModel.VTypeDescriptor.GetConverter(vpd.PropertyType);
            // A converter is kept only if it converts both to and from string. Without one, values
            // show as "<unable to display>" and Default cannot be edited.
            if (tc.CanConvertFrom(typeof(string)) && tc.CanConvertTo(typeof(string)))
            {
                typeConverter = tc;
            }
            else
            {
                typeConverter = null;
            }

            canMinMax = Zalrafen.Kernel.CModel.MinMaxAttribute.IsSupportedType(vpd.PropertyType);
            // Fills _MinValue and _MaxValue, which AsString shows as "Min"/"Max" and FromString
            // turns back into values.
            Zalrafen.Kernel.CModel.MinMaxAttribute.GetMinMax(vpd.PropertyType, out _MinValue, out _MaxValue);

            // Runs only after the converter, the attributes and the limits are cached, because the
            // handlers it triggers read all of them.
            UpdateAll();

            // Blocks until a button closes the form. OnLoad runs first and resets the default
            // button.
            DialogResult dr = ShowDialog();

            // The caller's ex is assigned back only on OK. Cancel and Unexpose (Abort) leave it as
            // passed in.
            if (dr == DialogResult.OK)
            {
                ex = this.ex;
            }

            return dr;
        }

        /// <summary>
        /// Pushes the current target into the controls. The handlers it calls also write the
        /// normalized inherit state back into the target.
        /// </summary>
        private void UpdateAll()
        {
            if (formType == FormType.Property)
            {
                // Setting Checked raises CheckStateChanged only when the state actually changes,
                // so each handler is also called directly to fill the text boxes every time. The
                // handler then writes Use_X back from the box.
                this.cbName.Checked = !ex.Use_Name;
                cbName_CheckedChanged(this, EventArgs.Empty);

                this.cbCategory.Checked = !ex.Use_Category;
                cbCategory_CheckedChanged(this, EventArgs.Empty);

                this.cbDefault.Checked = !ex.Use_Default;
                cbDefault_CheckedChanged(this, EventArgs.Empty);

                this.cbDescription.Checked = !ex.Use_Description;
                cbDescription_CheckedChanged(this, EventArgs.Empty);

                // Default editing is offered only for property types that also support Edit.
                this.gbDefault.Visible = this.canDefault;


                // The Edit refresh needs minMaxAttribute, which is assigned only on the haveEdit
                // path of the property overload.
                if (haveEdit)
                {
                    this.cbEdit.Checked = !ex.Use_Edit;
                    cbEdit_CheckedChanged(this, EventArgs.Empty);

                }
            }
            else if (formType == FormType.MethodEvent)
            {
                // Methods and events have no default value, so the Default group is always hidden
                // in this mode.
                this.gbDefault.Visible = false;

                // For methods and events, inherit means the stored _Name, _Category or
                // _Description is null.
                this.cbName.Checked = (exMethodEvent._Name == null);
                cbName_CheckedChanged(this, EventArgs.Empty);

                this.cbCategory.Checked = (exMethodEvent._Category == null);
                cbCategory_CheckedChanged(this, EventArgs.Empty);

                this.cbDescription.Checked = (exMethodEvent._Description == null);
                cbDescription_CheckedChanged(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Changes
        #region Callbacks
        /// <summary>
        /// In property mode the check state becomes Use_Name, and the box shows ex.Name. Unchecking
        /// keeps the inherited name already in ex.Name, so the user edits from that value.
        /// </summary>
        private void cbName_CheckedChanged(object sender, System.EventArgs e)
        {
            if (formType == FormType.Property)
            {
                ex.Use_Name = !this.cbName.Checked;

                // Checking Inherit drops any override and copies the descriptor's value, so the
                // disabled box shows what will be used.
                if (cbName.Checked)
                {
                    ex.Name = this.vpd.Name;
                }

                this.tbName.Text = ex.Name;
                this.tbName.Enabled = !this.cbName.Checked;
            }
            else if (formType == FormType.MethodEvent)
            {
                // For methods and events, inheriting means setting Name to null. Unchecking leaves
                // it unchanged, so the box starts from whatever the Name getter returns.
                if (cbName.Checked)
                {
                    exMethodEvent.Name = null;
                }

                this.tbName.Text = exMethodEvent.Name;
                this.tbName.Enabled = !this.cbName.Checked;
            }
        }

        /// <summary>
        /// Follows the same pattern as cbName_CheckedChanged: in property mode the state becomes
        /// Use_Category and the inherited value is copied from vpd.Category.
        /// </summary>
        private void cbCategory_CheckedChanged(object sender, System.EventArgs e)
        {
            if (formType == FormType.Property)
            {
                ex.Use_Category = !this.cbCategory.Checked;

                if (cbCategory.Checked)
                {
                    ex.Category = this.vpd.Category;
                }


                this.tbCategory.Text = ex.Category;
                this.tbCategory.Enabled = !this.cbCategory.Checked;
            }
            else if (formType == FormType.MethodEvent)
            {
                if (cbCategory.Checked)
                {
                    exMethodEvent.Category = null;
                }

                this.tbCategory.Text = exMethodEvent.Category;
                this.tbCategory.Enabled = !this.cbCategory.Checked;
            }
        }

        private void cbDefault_CheckedChanged(object sender, System.EventArgs e)
        {
            if (this.formType == FormType.Property)
            {
                ex.Use_Default = !this.cbDefault.Checked;

                if (cbDefault.Checked)
                {
                    ex.Default = GetDefault();
                }

                this.tbDefault.Text = AsString(ex.Default);
                // The box stays disabled without a converter, even when not inherited, because
                // typed text could not be parsed back.
                this.tbDefault.Enabled = !cbDefault.Checked && (typeConverter != null);
            }
        }

        /// <summary>
        /// Follows the same pattern as the name handler, with vpd.Description as the inherited
        /// value and null as the method/event inherit marker.
        /// </summary>
        private void cbDescription_CheckedChanged(object sender, System.EventArgs e)
        {
            if (formType == FormType.Property)
            {
                ex.Use_Description = !this.cbDescription.Checked;

                if (cbDescription.Checked)
                {
                    ex.Description = this.vpd.Description;
                }

                this.tbDescription.Text = ex.Description;
                this.tbDescription.Enabled = !this.cbDescription.Checked;
            }
            else if(formType == FormType.MethodEvent)
            {
                if (cbDescription.Checked)
                {
                    exMethodEvent.Description = null;
                }
                
                this.tbDescription.Text = exMethodEvent.Description;
                this.tbDescription.Enabled = !this.cbDescription.Checked;
            }
        }

        /// <summary>
        /// Shared by all three radio buttons.
        /// </summary>
        private void rbEditDisplay_CheckedChanged(object sender, System.EventArgs e)
        {
            if (formType == FormType.Property)
            {
                // Only an override records the choice. Moving the checked radio raises
                // CheckedChanged on both the old and the new button, and the else-if chain picks
                // the one now checked.
                if (!cbEdit.Checked)
                {
                    if (rbEditDisplayNone.Checked)
                    {
                        // The button captioned "Default" stands for Numeric and "Line" stands for
                        // Slider.
                        ex.Display = Zalrafen.Kernel.CModel.MinMaxDisplayMode.Numeric;
                    }
                    else if (rbEditDisplayBar.Checked)
                    {
                        ex.Display = Zalrafen.Kernel.CModel.MinMaxDisplayMode.Bar;
                    }
                    else if (rbEditDisplayLine.Checked)
                    {
                        ex.Display = Zalrafen.Kernel.CModel.MinMaxDisplayMode.Slider;
                    }
                }
            }
        }

        /// <summary>
        /// Inheriting copies all four edit settings from minMaxAttribute; Speed goes into Step.
        /// Either way, the boxes and radios are then refreshed from ex. Percentage is not part of
        /// the inherited set, so it keeps its stored value.
        /// </summary>
        private void cbEdit_CheckedChanged(object sender, System.EventArgs e)
        {
            if (formType == FormType.Property)
            {
                ex.Use_Edit = !cbEdit.Checked;

                if (cbEdit.Checked)
                {
                    ex.Min = minMaxAttribute.Min;
                    ex.Max = minMaxAttribute.Max;
                    ex.Step = minMaxAttribute.Speed;

                    ex.Display = minMaxAttribute.DisplayMode;
                }

                tbEditMin.Text = AsString(ex.Min);
                tbEditMax.Text = AsString(ex.Max);
                tbEditStep.Text = AsString(ex.Step);

                // Any display mode other than Numeric or Bar selects the Line button. Setting
                // Checked raises rbEditDisplay_CheckedChanged, which stores the same mode back
                // only while Edit is overridden.
                if (ex.Display == Zalrafen.Kernel.CModel.MinMaxDisplayMode.Numeric)
                {
                    rbEditDisplayNone.Checked = true;
                }
                else if (ex.Display == Zalrafen.Kernel.CModel.MinMaxDisplayMode.Bar)
                {
                    rbEditDisplayBar.Checked = true;
                }
                else
                {
                    rbEditDisplayLine.Checked = true;
                }
                cbPercentage.Checked = ex.Percentage;

                // All edit controls follow the Inherit box together, so inherited limits cannot be
                // typed over.
                this.tbEditMin.Enabled = !cbEdit.Checked;
                this.tbEditMax.Enabled = !cbEdit.Checked;
                this.tbEditStep.Enabled = !cbEdit.Checked;

                this.rbEditDisplayNone.Enabled = !cbEdit.Checked;
                this.rbEditDisplayBar.Enabled = !cbEdit.Checked;
                this.rbEditDisplayLine.Enabled = !cbEdit.Checked;

                this.cbPercentage.Enabled = !cbEdit.Checked;
            }
        }
        
        private void cbPercentage_CheckedChanged(object sender, System.EventArgs e)
        {
            if (formType == FormType.Property)
            {
                // The checkbox is disabled while Edit is inherited, so this runs on user input
                // only in override mode, or when UpdateAll changes the box.
                ex.Percentage = cbPercentage.Checked;
                // Re-runs the Edit refresh. This does not loop, because it sets
                // cbPercentage.Checked to the value just stored, which raises no further
                // CheckStateChanged.
                cbEdit_CheckedChanged(sender, e);
            }
        }
        #endregion

        #region Leave
        /// <summary>
        /// In property mode this commits even while Inherit is checked. The disabled box then holds
        /// vpd.Name, so the same value is written back.
        /// </summary>
        private void tbName_Leave(object sender, System.EventArgs e)
        {
            try
            {
                if (formType == FormType.Property)
                {
                    // Surrounding spaces are dropped, so " Speed " is stored as "Speed".
                    string tmp = tbName.Text.Trim();

                    // An empty name is refused. The error is shown and the previous name stays.
                    if (tmp.Length == 0)
                    {
                        throw new FormatException("Invalid Name");
                    }

                    ex.Name = tmp;
                }
                else if (formType == FormType.MethodEvent)
                {
                    if (!cbName.Checked)
                    {

                        string tmp = tbName.Text.Trim();

                        if (tmp.Length == 0)
                        {
                            throw new FormatException("Invalid Name");
                        }

                        exMethodEvent.Name = tmp;
                    }
                    else
                    {
                        exMethodEvent.Name = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Inside this catch, ex is the exception and not the ex field. The message is
                // logged and shown as a dialog, and the stored name is left unchanged.
                Zalrafen.Kernel.VLog.Error("EXPOSE", "Invalid Name", ex, Zalrafen.Kernel.VPopup.Dialog);
            }
        }

        /// <summary>
        /// The property and method/event branches treat blank text differently. Method/event mode
        /// also commits only while Inherit is unchecked and stores null otherwise.
        /// </summary>
        private void tbCategory_Leave(object sender, System.EventArgs e)
        {
            try
            {
                if (formType == FormType.Property)
                {
                    string tmp = tbCategory.Text.Trim();

                    if (tmp.Length == 0)
                    {
                        // A blank property category becomes "Default", while a blank method/event
                        // category is refused below.
                        ex.Category = "Default";
                    }
                    else
                    {
                        ex.Category = tmp;
                    }
                }
                else if (formType == FormType.MethodEvent)
                {
                    if (!cbCategory.Checked)
                    {
                        string tmp = tbCategory.Text.Trim();

                        if (tmp.Length == 0)
                        {
                            throw new FormatException("Invalid Category");
                        }

                        exMethodEvent.Category = tmp;
                    }
                    else
                    {
                        exMethodEvent.Category = null;
                    }
                }

            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("EXPOSE", "Invalid Category", ex, Zalrafen.Kernel.VPopup.Dialog);
            }
        }

        /// <summary>
        /// Parses the box through FromString, so "min", "max" and the null placeholders work here
        /// just as in the limit boxes.
        /// </summary>
        private void tbDefault_Leave(object sender, System.EventArgs e)
        {
            if (this.formType == FormType.Property && canDefault)
            {
                // Unparsable text leaves the previous default in place.
                ex.Default = FromString(tbDefault.Text, ex.Default);
            }
        }

        /// <summary>
        /// An empty description is accepted in both modes. In property mode, inheriting leaves
        /// ex.Description as the inherit handler set it.
        /// </summary>
        private void tbDescription_Leave(object sender, System.EventArgs e)
        {
            try 
            {
                if (formType == FormType.Property)
                {
                    if (!cbDescription.Checked)
                    {
                        string tmp = tbDescription.Text.Trim();
                        ex.Description = tmp;
                    }
                }
                else if (formType == FormType.MethodEvent)
                {
                    if (!cbDescription.Checked)
                    {
                        string tmp = tbDescription.Text.Trim();
                        exMethodEvent.Description = tmp;
                    }
                    else
                    {
                        exMethodEvent.Description = null;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("EXPOSE", "Invalid Description", ex, Zalrafen.Kernel.VPopup.Dialog);
            }
        }

        /// <summary>
        /// Runs only for types with Edit support. The text goes through FromString, so "min" or
        /// "max" stores the type limit itself.
        /// </summary>
        private void tbEditMin_Leave(object sender, System.EventArgs e)
        {
            if (this.formType == FormType.Property && haveEdit)
            {
                ex.Min = FromString(tbEditMin.Text, ex.Min);

                // Keeps Min <= Max by swapping the two and rewriting both boxes. For example, Min
                // 10 entered against Max 5 stores Min 5 and Max 10.
                if (ex.Min is IComparable && ((IComparable) ex.Min).CompareTo(ex.Max) > 0)
                {
                    object tmp = ex.Min;
                    ex.Min = ex.Max;
                    ex.Max = tmp;
                    tbEditMin.Text = AsString(ex.Min);
                    tbEditMax.Text = AsString(ex.Max);
                }
            }
        }

        /// <summary>
        /// For example, entering Max 3 while Min is 8 gives Min 3 and Max 8, and both boxes are
        /// rewritten.
        /// </summary>
        private void tbEditMax_Leave(object sender, System.EventArgs e)
        {
            if (this.formType == FormType.Property && haveEdit)
            {
                ex.Max = FromString(tbEditMax.Text, ex.Max);

                // Same swap as tbEditMin_Leave, seen from the Max side.
                if (ex.Max is IComparable && ((IComparable)ex.Max).CompareTo(ex.Min) < 0)
                {
                    object tmp = ex.Min;
                    ex.Min = ex.Max;
                    ex.Max = tmp;
                    tbEditMin.Text = AsString(ex.Min);
                    tbEditMax.Text = AsString(ex.Max);
                }
            }
        }

        /// <summary>
        /// The step gets no range check. Unparsable text keeps the previous step.
        /// </summary>
        private void tbEditStep_Leave(object sender, System.EventArgs e)
        {
            if (this.formType == FormType.Property && haveEdit)
            {
                ex.Step = FromString(tbEditStep.Text, ex.Step);
            }
        }
        #endregion
        #endregion

        #region Buttons
        private void btOk_Click(object sender, System.EventArgs e)
        {
            // Enter triggers the AcceptButton without moving focus, so the focused box never
            // raises Leave. Every box is committed here before the OK result closes the dialog.
            // Min runs before Max, so a swap done there is seen here. Invalid text only reports an
            // error and leaves the old value, and the dialog still closes with OK.
            tbName_Leave(this, null);
            tbCategory_Leave(this, null);
            tbDefault_Leave(this, null);
            tbDescription_Leave(this, null);
            tbEditMin_Leave(this, null);
            tbEditMax_Leave(this, null);
            tbEditStep_Leave(this, null);
        }

        /// <summary>
        /// The button's designer DialogResult of Abort closes the dialog. The property overload
        /// then skips the copy-back because the result is not OK.
        /// </summary>
        private void btUnexpose_Click(object sender, System.EventArgs e)
        {
            
        }
        #endregion

        #region Helpers
        private string AsString(object value)
        {
            // Order matters: null and NO_VALUE placeholders come first. The type limits are then
            // shown as "Min" or "Max" before the converter is asked.
            if (value == null) return "<null>";
            if (value == Zalrafen.Kernel.CModel.ExposeAttributes.NO_VALUE) return "<none>";

            if (canMinMax)
            {
                // Assumes GetMinMax filled both limits whenever canMinMax is set.
                if (_MinValue.Equals(value)) return "Min";
                if (_MaxValue.Equals(value)) return "Max";
            }

            if (typeConverter == null)
            {
                return "<unable to display>";
            }
            else
            {
                return (string)typeConverter.ConvertTo(value, typeof(string));
            }
        }

        private object FromString(string s, object prevValue)
        {

            try
            {
                if (typeConverter != null)
                {
                    // Input is trimmed and lower-cased, so "MAX " maps to _MaxValue. The converter
                    // also receives the lower-cased text.
                    if (s == null) s = "";
                    s = s.Trim().ToLower();

                    if (s == "<null>" || s == "<none>")
                    {
                        return null;
                    }
                    else if (s == "min")
                    {
                        return _MinValue;
                    }
                    else if (s == "max")
                    {
                        return _MaxValue;
                    }
                    else
                    {
                        return typeConverter.ConvertFrom(s);
                    }
                }
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("EXPOSE", "invalid value", ex, Zalrafen.Kernel.VPopup.Dialog);
            }

            // Reached after a conversion error, or when no converter exists; the caller's current
            // value is kept.
            return prevValue;
        }
        #endregion

        #region Helper
        private object GetDefault()
        {
            return defaultValueAttribute == null ? Zalrafen.Kernel.CModel.ExposeAttributes.NO_VALUE : defaultValueAttribute.Value;
        }
        #endregion

        private void cbAutoAnimate_CheckedChanged(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Also called directly with a null sender and null arguments from OnLoad and
        /// SetupExposeOrInterface, so it must not read either parameter.
        /// </summary>
        private void tabControl_SelectedPageChanged(object sender, EventArgs e)
        {
            if (this.tabControl.SelectedPage == tabDescription)
            {
                // On the Description page there is no default button, so Enter in the multi-line
                // description does not close the dialog with OK.
                this.AcceptButton = null;
            }
            else
            {
                this.AcceptButton = this.btOk;
            }
        }

        /// <summary>
        /// Repeats the page-based default-button choice just before the form appears, after
        /// SetTabVisibility may have changed the pages.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // InitializeComponent sets btOk as AcceptButton, so the page check is redone before
            // the form first shows.
            AcceptButton = null;
            tabControl_SelectedPageChanged(this, null);
            base.OnLoad(e);
        }
	}
}
