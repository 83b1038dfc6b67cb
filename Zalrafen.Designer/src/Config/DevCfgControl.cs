/*
 * Edits one render device configuration through a three-page user control covering windowed size
 * and placement, fullscreen resolution, rate and placement, and the adapter, multisampling and
 * pointer options. Activate turns its argument into a working DevCfg and assigns it to Config,
 * whose setter clones it and runs the Setup methods in a fixed order to push every value into the
 * controls. Each control handler writes its one change into CFG and calls the matching Setup
 * method, which normalizes the stored values, re-selects combo entries and adjusts Enabled and
 * Visible states. The updating counter keeps these control writes from feeding back into CFG, and
 * in override mode cboItsMe does the same for the override boxes. Choosing an adapter refills the
 * resolution, rate and multisampling lists for it, and Deactivate hands the edited result back in
 * the same form Activate received.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Linq;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using SlimDX.Direct3D9;
using Syncfusion.Windows.Forms.Tools;

namespace Zalrafen.Config
{
	/// <summary>
	/// Editor for one render configuration. It works either on a plain DevCfg or on an
	/// OverrideDevCfg, whose flagged fields replace the base values. All edits go to a private
	/// clone, which is handed back from Deactivate.
	/// </summary>
	[Description("Rendering options and advanced Direct3D settings.\nDefine here the actual render Resolutions, Fullscreen and Performance settings.")]
	public class DevCfgControl : System.Windows.Forms.UserControl, Zalrafen.Kernel.IConfigEditor
	{


		/// <summary>
		/// Designer-built editors and their groups. Each value group here pairs with one of the cbo
		/// override boxes declared further down, and SetupOverrideMode enables or disables the
		/// group's controls as a unit.
		/// </summary>
		private System.Windows.Forms.ComboBox cmbSizePresets;
		private System.Windows.Forms.NumericUpDown numSizeWidth;
		private System.Windows.Forms.NumericUpDown numSizeHeight;
		private System.Windows.Forms.GroupBox gbSize;
		private System.Windows.Forms.ComboBox cmbFullscreenSizes;
		private System.Windows.Forms.CheckBox cbFullscreenOrLower;
		private System.Windows.Forms.CheckBox cbFullscreenOrHigher;
		private System.Windows.Forms.NumericUpDown numFullscreenHeight;
		private System.Windows.Forms.NumericUpDown numFullscreenWidth;
		private System.Windows.Forms.GroupBox gbAdapter;
		private System.Windows.Forms.ComboBox cmbAdapter;
		private System.Windows.Forms.CheckBox cbSizeWinShrinkable;
		private System.Windows.Forms.CheckBox cbSizeWinKeepAspect;
		private System.Windows.Forms.CheckBox cbSizeWinEnlargable;
		private System.Windows.Forms.CheckBox cbSizeFsShrinkable;
		private System.Windows.Forms.CheckBox cbSizeFsEnlargable;
		private System.Windows.Forms.CheckBox cbSizeFsKeepAspect;
		private System.Windows.Forms.ComboBox cmbFullscreenRates;
		private System.Windows.Forms.NumericUpDown numFullscreenRate;
		private System.Windows.Forms.GroupBox gbFullscreenRes;
		private System.Windows.Forms.CheckBox cbFullscreenRateOrHigher;
		private System.Windows.Forms.CheckBox cbFullscreenRateOrLower;
		private System.Windows.Forms.GroupBox gbSizeWindowMode;
		private System.Windows.Forms.GroupBox gbSizeFullscreenMode;
		private System.Windows.Forms.GroupBox gbMultisampling;
		private System.Windows.Forms.ComboBox cmbMultisampling;
		private System.Windows.Forms.NumericUpDown numMultisampling;
		private System.Windows.Forms.CheckBox cbMultisamplingOrHigher;
		private System.Windows.Forms.CheckBox cbMultisamplingOrLower;
		/// <summary>
		/// Three pages: tab1 holds the windowed size, resize and placement groups, tab2 the
		/// fullscreen settings, and tab3 the adapter, multisampling and pointer options.
		/// </summary>
		private TD.SandDock.TabControl tabs;
		private TD.SandDock.TabPage tab1;
		private TD.SandDock.TabPage tab2;
		private TD.SandDock.TabPage tab3;
		/// <summary>
		/// Fullscreen placement grid. Each button maps to one DevCfgPlacement value in
		/// SetupPlacementFS and cbPlacementFSMC_GroupCheckChanged, for example FSTL to TopLeft and
		/// FSBR to BottomRight.
		/// </summary>
		private System.Windows.Forms.RadioButton cbPlacementFSTC;
		private System.Windows.Forms.RadioButton cbPlacementFSML;
		private System.Windows.Forms.RadioButton cbPlacementFSBR;
		private System.Windows.Forms.RadioButton cbPlacementFSBL;
		private System.Windows.Forms.RadioButton cbPlacementFSTR;
		private System.Windows.Forms.RadioButton cbPlacementFSMR;
		private System.Windows.Forms.RadioButton cbPlacementFSMC;
		private System.Windows.Forms.RadioButton cbPlacementFSTL;
		private System.Windows.Forms.RadioButton cbPlacementFSBC;
		private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lbAspectLabel;
		private System.Windows.Forms.Label lbAspect;
		private System.Windows.Forms.Label lbPixelsLabel;
		private System.Windows.Forms.Label lbPixels;


		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Virtual fullscreen flag. While it is set, SetupFullscreen forces the fullscreen size to
		/// 0 x 0 and the rate to 0.
		/// </summary>
		private System.Windows.Forms.CheckBox cbSizeFsVirtual;
		private System.Windows.Forms.GroupBox gbOptions;
		private System.Windows.Forms.CheckBox cbPointer;
        private System.Windows.Forms.CheckBox cbBorder;
		/// <summary>
		/// Shown and enabled only while CFG.Border is set. Its ColorSelected handler copies the
		/// picked color into CFG.BorderColor.
		/// </summary>
		private Syncfusion.Windows.Forms.ColorPickerButton borderColor;
		/// <summary>
		/// Holds boxed ints 1 to 3 once the constructor has replaced the designer's string items.
		/// </summary>
		private System.Windows.Forms.ComboBox cbBackbufferCount;
		private System.Windows.Forms.Label lBackbufferCount;
		private System.Windows.Forms.Label lFPS;
        private System.Windows.Forms.CheckBox cbPreventQueuing;
        /// <summary>
        /// Four fixed entries whose indexes are mapped to VClusterTiming values in SetupAdapter and
        /// in cbFPS_SelectedIndexChanged.
        /// </summary>
        private System.Windows.Forms.ComboBox cbFPS;
        /// <summary>
        /// Override boxes. Each is a 10x10 image check box that the designer hides and
        /// SetupOverrideMode shows only in override mode, and its Tag carries the DevCfgField it
        /// toggles.
        /// </summary>
        private CheckBoxAdv cboSizeModeWindowed;
        private CheckBoxAdv cboSize;
        private System.Windows.Forms.GroupBox gbWinPlacement;
        private CheckBoxAdv cboPlacement;
        private System.Windows.Forms.Label lbPlacement;
        private System.Windows.Forms.RadioButton cbPlacementBC;
        private System.Windows.Forms.RadioButton cbPlacementTL;
        private System.Windows.Forms.RadioButton cbPlacementTC;
        private System.Windows.Forms.RadioButton cbPlacementMC;
        private System.Windows.Forms.RadioButton cbPlacementML;
        private System.Windows.Forms.RadioButton cbPlacementMR;
        private System.Windows.Forms.RadioButton cbPlacementBR;
        private System.Windows.Forms.RadioButton cbPlacementTR;
        private System.Windows.Forms.RadioButton cbPlacementBL;
        private System.Windows.Forms.GroupBox gbFullscreenRate;
        private CheckBoxAdv cboFullscreenSize;
        private System.Windows.Forms.GroupBox gbFsPlacement;
        private CheckBoxAdv cboFullscreenRate;
        private CheckBoxAdv cboSizeModeFullscreen;
        private CheckBoxAdv cboFullscreenIsVirtual;
        private CheckBoxAdv cboPlacementFS;
        private CheckBoxAdv cboPreventQueuing;
        private CheckBoxAdv cboClusterTiming;
        private CheckBoxAdv cboBackbufferCount;
        private CheckBoxAdv cboAdapter;
        private CheckBoxAdv cboBorder;
        private CheckBoxAdv cboMultisampling;
        private CheckBoxAdv cboShowPointer;
        private System.Windows.Forms.ToolTip toolTip1;
		/// <summary>
		/// The working copy being edited. It is only ever assigned by the Config setter, as a
		/// clone, and every handler writes its change here.
		/// </summary>
		private Zalrafen.Kernel.Gfx.DevCfg CFG;
        /// <summary>
        /// Set while SetupOverrideMode writes the override check boxes, so cbo_CheckStateChanged
        /// ignores those programmatic changes. Without it, each write would rebuild Config while
        /// Config is still being set up.
        /// </summary>
        private bool cboItsMe = false;

		public DevCfgControl()
		{
			InitializeComponent();
            // The designer fills this list with strings. They are replaced by boxed ints because
            // cbBackbufferCount_SelectedIndexChanged casts SelectedItem to int. SetupAdapter also
            // selects by an int value, which would never match a string item.
            cbBackbufferCount.Items.Clear();
            cbBackbufferCount.Items.Add(1);
            cbBackbufferCount.Items.Add(2);
            cbBackbufferCount.Items.Add(3);
            // Presets must be in the combo before any SetupSize runs, or the preset lookup finds
            // nothing.
            FillSizePresets();
            // The adapter list is built once here from the Direct3D manager. Unlike the
            // resolution, rate and multisampling combos, it is not refilled when the adapter
            // changes.
            FillAdapter();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        #region Override MODE

        /// <summary>
        /// Syncs every override box and its controls with overrideDevCfg.fields. This runs first in
        /// the Config setter, so the later Setup methods see the right Enabled states.
        /// </summary>
        private void SetupOverrideMode()
        {
            cboItsMe = true;

            // Each group box gets its title here, with or without the two-space indent. Controls
            // that have no group of their own pass null for gb and text, so no title is changed
            // for them.
            SetupOverrideMode(cboSize, gbSize, "Render Size", DevCfgField.Size, cmbSizePresets, numSizeWidth, numSizeHeight);

            SetupOverrideMode(cboSizeModeWindowed, gbSizeWindowMode, "Resize", DevCfgField.SizeModeWin, cbSizeWinShrinkable, cbSizeWinEnlargable, cbSizeWinKeepAspect);
            SetupOverrideMode(cboPlacement, gbWinPlacement, "Placement", DevCfgField.Placement, cbPlacementBC, cbPlacementBL, cbPlacementBR, cbPlacementTC, cbPlacementTL, cbPlacementTR, cbPlacementMC, cbPlacementML, cbPlacementMR);

            SetupOverrideMode(cboFullscreenSize, gbFullscreenRes, "Resolution", DevCfgField.Fullscreen, cmbFullscreenSizes, numFullscreenWidth, numFullscreenHeight, cbFullscreenOrLower, cbFullscreenOrHigher);
            SetupOverrideMode(cboFullscreenRate, gbFullscreenRate, "Rate", DevCfgField.FullscreenRate, cmbFullscreenRates, numFullscreenRate, cbFullscreenRateOrLower, cbFullscreenRateOrHigher);
            SetupOverrideMode(cboSizeModeFullscreen, gbSizeFullscreenMode, "Resize", DevCfgField.SizeModeFS, cbSizeFsShrinkable, cbSizeFsEnlargable, cbSizeFsKeepAspect);
            SetupOverrideMode(cboPlacementFS, gbFsPlacement, "Placement", DevCfgField.PlacementFS, cbPlacementFSBC, cbPlacementFSBL, cbPlacementFSBR, cbPlacementFSTC, cbPlacementFSTL, cbPlacementFSTR, cbPlacementFSMC, cbPlacementFSML, cbPlacementFSMR);
            SetupOverrideMode(cboFullscreenIsVirtual, null, null, DevCfgField.FullscreenIsVirtual, cbSizeFsVirtual);
            SetupOverrideMode(cboBorder, null, null, DevCfgField.BorderFlag, cbBorder);

            // The adapter options each have their own box beside the control and no group title to
            // change, so gbAdapter keeps its plain "Adapter" title in both modes.
            SetupOverrideMode(cboAdapter, null, null, DevCfgField.Adapter, cmbAdapter);
            SetupOverrideMode(cboBackbufferCount, null, null, DevCfgField.BackbufferCount, cbBackbufferCount);
            SetupOverrideMode(cboClusterTiming, null, null, DevCfgField.ClusterTiming, cbFPS);
            SetupOverrideMode(cboPreventQueuing, null, null, DevCfgField.PreventQueuing, cbPreventQueuing);
            SetupOverrideMode(cboMultisampling, null, null, DevCfgField.Multisampling, cmbMultisampling, numMultisampling, cbMultisamplingOrLower, cbMultisamplingOrHigher);
            SetupOverrideMode(cboShowPointer, null, null, DevCfgField.ShowPointer, cbPointer);
            SetupOverrideMode(cboBorder, null, null, DevCfgField.BorderFlag, cbBorder);

            // Cleared so that later clicks on the boxes by the user are handled again.
            cboItsMe = false;
        }

        /// <summary>
        /// In plain mode the small override box is hidden and all controls are enabled. In override
        /// mode the controls are enabled only while this field's bit is set. The two leading spaces
        /// in the group title leave room for the 10x10 box drawn at (2,1) over the caption.
        /// </summary>
        private void SetupOverrideMode(CheckBoxAdv cbo, GroupBox gb, string text, DevCfgField field, params Control[] controls)
        {
            // The tag carries the field, so one shared handler can tell which bit to toggle.
            cbo.Tag  = field;
            
            if (overrideDevCfg == null)
            {
                cbo.Visible = false;
                if (gb != null)
                    gb.Text = text;
                if (controls != null)
                    foreach (var c in controls)
                        c.Enabled = true;
            }
            else
            {
                cbo.Visible = true;
                if (gb != null)
                    gb.Text = "  " + text;

                // For example, with fields holding Size and Adapter, the size controls and the
                // adapter combo are enabled and every other group listed here stays disabled.
                var overridden = (overrideDevCfg.fields & field) != 0;
                cbo.Checked = overridden;
                if (controls != null)
                    foreach (var c in controls)
                        c.Enabled = overridden;
            }
        }

        /// <summary>
        /// Turning an override on or off rebuilds the whole editor. The current edits become the
        /// overrides, and the merged result is loaded again through Config.
        /// </summary>
        private void cbo_CheckStateChanged(object sender, EventArgs e)
        {
            // Plain mode has no bits to toggle, and writes made during SetupOverrideMode must not
            // rebuild the editor.
            if (overrideDevCfg == null || cboItsMe)
                return;

            // Only a box tagged by SetupOverrideMode can name a field, so any other sender is
            // ignored.
            if (!(sender is CheckBoxAdv) || !(((CheckBoxAdv)sender).Tag is DevCfgField))
                return;

            var cbo = (CheckBoxAdv)sender;
            var f = (DevCfgField)cbo.Tag;

            // The original value is copied in before the bit is set. A newly overridden field
            // therefore starts from the base value, not from a stale earlier override.
            if (cbo.Checked)
            {
                overrideDevCfg.CopyFromOriginal(f);
                overrideDevCfg.fields |= f;
            }
            else
            {
                // With the bit cleared, the merge takes this field from the base again, so the
                // value edited so far is dropped from the result.
                overrideDevCfg.fields &= ~f;
            }
            // Assign the overrides before calling GetResult, or the merged result misses the edits
            // made so far.
            overrideDevCfg.overrides = this.Config;
            // The setter clones the merged result and re-runs every Setup method, starting with
            // SetupOverrideMode, so the toggled group's Enabled state follows the new bit.
            this.Config = overrideDevCfg.GetResult();
        }
        #endregion

        #region Begin / End Update
        /// <summary>
        /// A nesting counter, not a flag. A handler calls BeginUpdate and then a Setup method calls
        /// it again, giving 2. Every handler returns early while it is above 0, so control writes
        /// made during Setup never feed back into CFG.
        /// </summary>
        private int updating = 0;

		/// <summary>
		/// Every caller pairs this with EndUpdate in a finally block, so an exception inside a
		/// Setup method cannot leave the counter raised.
		/// </summary>
		private void BeginUpdate()
		{
			updating ++;
		}

		private void EndUpdate()
		{
			updating --;
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DevCfgControl));
            this.cmbSizePresets = new System.Windows.Forms.ComboBox();
            this.numSizeWidth = new System.Windows.Forms.NumericUpDown();
            this.numSizeHeight = new System.Windows.Forms.NumericUpDown();
            this.cbSizeWinShrinkable = new System.Windows.Forms.CheckBox();
            this.cbSizeWinKeepAspect = new System.Windows.Forms.CheckBox();
            this.cbSizeWinEnlargable = new System.Windows.Forms.CheckBox();
            this.gbSize = new System.Windows.Forms.GroupBox();
            this.cboSize = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.lbPixels = new System.Windows.Forms.Label();
            this.lbAspectLabel = new System.Windows.Forms.Label();
            this.lbAspect = new System.Windows.Forms.Label();
            this.lbPixelsLabel = new System.Windows.Forms.Label();
            this.cmbFullscreenSizes = new System.Windows.Forms.ComboBox();
            this.numFullscreenHeight = new System.Windows.Forms.NumericUpDown();
            this.numFullscreenWidth = new System.Windows.Forms.NumericUpDown();
            this.cbFullscreenOrLower = new System.Windows.Forms.CheckBox();
            this.cbFullscreenOrHigher = new System.Windows.Forms.CheckBox();
            this.gbAdapter = new System.Windows.Forms.GroupBox();
            this.cboPreventQueuing = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.cboClusterTiming = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.cboBackbufferCount = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.cboAdapter = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.cbPreventQueuing = new System.Windows.Forms.CheckBox();
            this.cbFPS = new System.Windows.Forms.ComboBox();
            this.lFPS = new System.Windows.Forms.Label();
            this.lBackbufferCount = new System.Windows.Forms.Label();
            this.cmbAdapter = new System.Windows.Forms.ComboBox();
            this.cbBackbufferCount = new System.Windows.Forms.ComboBox();
            this.cbSizeFsShrinkable = new System.Windows.Forms.CheckBox();
            this.cbSizeFsEnlargable = new System.Windows.Forms.CheckBox();
            this.cbSizeFsKeepAspect = new System.Windows.Forms.CheckBox();
            this.cmbFullscreenRates = new System.Windows.Forms.ComboBox();
            this.numFullscreenRate = new System.Windows.Forms.NumericUpDown();
            this.gbFullscreenRes = new System.Windows.Forms.GroupBox();
            this.cboFullscreenSize = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.cbFullscreenRateOrHigher = new System.Windows.Forms.CheckBox();
            this.cbFullscreenRateOrLower = new System.Windows.Forms.CheckBox();
            this.gbSizeFullscreenMode = new System.Windows.Forms.GroupBox();
            this.cboSizeModeFullscreen = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.cbPlacementFSTC = new System.Windows.Forms.RadioButton();
            this.cbPlacementFSML = new System.Windows.Forms.RadioButton();
            this.cbPlacementFSBR = new System.Windows.Forms.RadioButton();
            this.cbPlacementFSBL = new System.Windows.Forms.RadioButton();
            this.cbPlacementFSTR = new System.Windows.Forms.RadioButton();
            this.cbPlacementFSMR = new System.Windows.Forms.RadioButton();
            this.cbPlacementFSMC = new System.Windows.Forms.RadioButton();
            this.cbPlacementFSTL = new System.Windows.Forms.RadioButton();
            this.cbPlacementFSBC = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.cbBorder = new System.Windows.Forms.CheckBox();
            this.gbSizeWindowMode = new System.Windows.Forms.GroupBox();
            this.cboSizeModeWindowed = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.gbMultisampling = new System.Windows.Forms.GroupBox();
            this.cboMultisampling = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.cbMultisamplingOrHigher = new System.Windows.Forms.CheckBox();
            this.cbMultisamplingOrLower = new System.Windows.Forms.CheckBox();
            this.numMultisampling = new System.Windows.Forms.NumericUpDown();
            this.cmbMultisampling = new System.Windows.Forms.ComboBox();
            this.tabs = new TD.SandDock.TabControl();
            this.tab1 = new TD.SandDock.TabPage();
            this.gbWinPlacement = new System.Windows.Forms.GroupBox();
            this.cboPlacement = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.lbPlacement = new System.Windows.Forms.Label();
            this.cbPlacementBC = new System.Windows.Forms.RadioButton();
            this.cbPlacementTL = new System.Windows.Forms.RadioButton();
            this.cbPlacementTC = new System.Windows.Forms.RadioButton();
            this.cbPlacementMC = new System.Windows.Forms.RadioButton();
            this.cbPlacementML = new System.Windows.Forms.RadioButton();
            this.cbPlacementMR = new System.Windows.Forms.RadioButton();
            this.cbPlacementBR = new System.Windows.Forms.RadioButton();
            this.cbPlacementTR = new System.Windows.Forms.RadioButton();
            this.cbPlacementBL = new System.Windows.Forms.RadioButton();
            this.tab2 = new TD.SandDock.TabPage();
            this.cboBorder = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.cboFullscreenIsVirtual = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.gbFsPlacement = new System.Windows.Forms.GroupBox();
            this.cboPlacementFS = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.gbFullscreenRate = new System.Windows.Forms.GroupBox();
            this.cboFullscreenRate = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.borderColor = new Syncfusion.Windows.Forms.ColorPickerButton();
            this.cbSizeFsVirtual = new System.Windows.Forms.CheckBox();
            this.tab3 = new TD.SandDock.TabPage();
            this.gbOptions = new System.Windows.Forms.GroupBox();
            this.cboShowPointer = new Syncfusion.Windows.Forms.Tools.CheckBoxAdv();
            this.cbPointer = new System.Windows.Forms.CheckBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.numSizeWidth)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numSizeHeight)).BeginInit();
            this.gbSize.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboSize)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFullscreenHeight)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFullscreenWidth)).BeginInit();
            this.gbAdapter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboPreventQueuing)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboClusterTiming)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboBackbufferCount)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboAdapter)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFullscreenRate)).BeginInit();
            this.gbFullscreenRes.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboFullscreenSize)).BeginInit();
            this.gbSizeFullscreenMode.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboSizeModeFullscreen)).BeginInit();
            this.gbSizeWindowMode.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboSizeModeWindowed)).BeginInit();
            this.gbMultisampling.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboMultisampling)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMultisampling)).BeginInit();
            this.tabs.SuspendLayout();
            this.tab1.SuspendLayout();
            this.gbWinPlacement.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboPlacement)).BeginInit();
            this.tab2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboBorder)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboFullscreenIsVirtual)).BeginInit();
            this.gbFsPlacement.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboPlacementFS)).BeginInit();
            this.gbFullscreenRate.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboFullscreenRate)).BeginInit();
            this.tab3.SuspendLayout();
            this.gbOptions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboShowPointer)).BeginInit();
            this.SuspendLayout();
            // 
            // cmbSizePresets
            // 
            this.cmbSizePresets.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSizePresets.DropDownWidth = 180;
            this.cmbSizePresets.Location = new System.Drawing.Point(8, 24);
            this.cmbSizePresets.MaxDropDownItems = 25;
            this.cmbSizePresets.Name = "cmbSizePresets";
            this.cmbSizePresets.Size = new System.Drawing.Size(240, 21);
            this.cmbSizePresets.TabIndex = 0;
            this.toolTip1.SetToolTip(this.cmbSizePresets, "define the desired render size in pixels and aspect.\r\nThis setting is only a requ" +
        "est and gets adjusted by the window and fullscreen resize modes.");
            this.cmbSizePresets.SelectedIndexChanged += new System.EventHandler(this.cmbSizePresets_SelectedIndexChanged);
            // 
            // numSizeWidth
            // 
            this.numSizeWidth.Location = new System.Drawing.Point(8, 48);
            this.numSizeWidth.Maximum = new decimal(new int[] {
            24000,
            0,
            0,
            0});
            this.numSizeWidth.Name = "numSizeWidth";
            this.numSizeWidth.Size = new System.Drawing.Size(62, 20);
            this.numSizeWidth.TabIndex = 1;
            this.numSizeWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.numSizeWidth, "define the desired render width in pixels.\r\nThis setting is only a request and ge" +
        "ts adjusted by the window and fullscreen resize modes.");
            this.numSizeWidth.ValueChanged += new System.EventHandler(this.numSizeWidth_ValueChanged);
            this.numSizeWidth.Leave += new System.EventHandler(this.numSizeWidth_ValueChanged);
            // 
            // numSizeHeight
            // 
            this.numSizeHeight.Location = new System.Drawing.Point(75, 48);
            this.numSizeHeight.Maximum = new decimal(new int[] {
            24000,
            0,
            0,
            0});
            this.numSizeHeight.Name = "numSizeHeight";
            this.numSizeHeight.Size = new System.Drawing.Size(61, 20);
            this.numSizeHeight.TabIndex = 2;
            this.numSizeHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.numSizeHeight, "define the desired render height in pixels.\r\nThis setting is only a request and " +
        "gets adjusted by the window and fullscreen resize modes.");
            this.numSizeHeight.ValueChanged += new System.EventHandler(this.numSizeHeight_ValueChanged);
            this.numSizeHeight.Leave += new System.EventHandler(this.numSizeHeight_ValueChanged);
            // 
            // cbSizeWinShrinkable
            // 
            this.cbSizeWinShrinkable.Location = new System.Drawing.Point(8, 24);
            this.cbSizeWinShrinkable.Name = "cbSizeWinShrinkable";
            this.cbSizeWinShrinkable.Size = new System.Drawing.Size(88, 16);
            this.cbSizeWinShrinkable.TabIndex = 10;
            this.cbSizeWinShrinkable.Text = "Shrinkable";
            this.toolTip1.SetToolTip(this.cbSizeWinShrinkable, "allows the requested render size to be shrinked to fit the window");
            this.cbSizeWinShrinkable.CheckStateChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
            // 
            // cbSizeWinKeepAspect
            // 
            this.cbSizeWinKeepAspect.Location = new System.Drawing.Point(8, 56);
            this.cbSizeWinKeepAspect.Name = "cbSizeWinKeepAspect";
            this.cbSizeWinKeepAspect.Size = new System.Drawing.Size(88, 18);
            this.cbSizeWinKeepAspect.TabIndex = 12;
            this.cbSizeWinKeepAspect.Text = "Keep Aspect";
            this.toolTip1.SetToolTip(this.cbSizeWinKeepAspect, "the requested aspect is kept while the request render size gets shrinked or enlar" +
        "ged");
            this.cbSizeWinKeepAspect.CheckStateChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
            // 
            // cbSizeWinEnlargable
            // 
            this.cbSizeWinEnlargable.Location = new System.Drawing.Point(8, 40);
            this.cbSizeWinEnlargable.Name = "cbSizeWinEnlargable";
            this.cbSizeWinEnlargable.Size = new System.Drawing.Size(88, 16);
            this.cbSizeWinEnlargable.TabIndex = 11;
            this.cbSizeWinEnlargable.Text = "Enlargable";
            this.toolTip1.SetToolTip(this.cbSizeWinEnlargable, "allows the requested render size to be enlarged to fit the window");
            this.cbSizeWinEnlargable.CheckStateChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
            // 
            // gbSize
            // 
            this.gbSize.Controls.Add(this.cboSize);
            this.gbSize.Controls.Add(this.lbPixels);
            this.gbSize.Controls.Add(this.lbAspectLabel);
            this.gbSize.Controls.Add(this.cmbSizePresets);
            this.gbSize.Controls.Add(this.numSizeHeight);
            this.gbSize.Controls.Add(this.numSizeWidth);
            this.gbSize.Controls.Add(this.lbAspect);
            this.gbSize.Controls.Add(this.lbPixelsLabel);
            this.gbSize.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.gbSize.Location = new System.Drawing.Point(8, 8);
            this.gbSize.Name = "gbSize";
            this.gbSize.Size = new System.Drawing.Size(256, 112);
            this.gbSize.TabIndex = 3;
            this.gbSize.TabStop = false;
            this.gbSize.Text = "  Render Size";
            // 
            // cboSize
            // 
            this.cboSize.BackColor = System.Drawing.Color.Transparent;
            this.cboSize.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboSize.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboSize.CheckedImage = Properties.Resources.cbc;
            this.cboSize.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboSize.GradientStart = System.Drawing.SystemColors.Control;
            this.cboSize.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboSize.ImageCheckBox = true;
            this.cboSize.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboSize.Location = new System.Drawing.Point(2, 1);
            this.cboSize.Name = "cboSize";
            this.cboSize.ShadowColor = System.Drawing.Color.Black;
            this.cboSize.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboSize.Size = new System.Drawing.Size(10, 10);
            this.cboSize.StretchImage = false;
            this.cboSize.TabIndex = 30;
            this.cboSize.ThemesEnabled = false;
            this.cboSize.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboSize.UncheckedImage")));
            this.cboSize.Visible = false;
            this.cboSize.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // lbPixels
            // 
            this.lbPixels.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lbPixels.Location = new System.Drawing.Point(56, 88);
            this.lbPixels.Name = "lbPixels";
            this.lbPixels.Size = new System.Drawing.Size(80, 16);
            this.lbPixels.TabIndex = 3;
            this.lbPixels.Text = "0";
            this.lbPixels.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbAspectLabel
            // 
            this.lbAspectLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lbAspectLabel.Location = new System.Drawing.Point(9, 72);
            this.lbAspectLabel.Name = "lbAspectLabel";
            this.lbAspectLabel.Size = new System.Drawing.Size(48, 16);
            this.lbAspectLabel.TabIndex = 2;
            this.lbAspectLabel.Text = "Aspect:";
            this.lbAspectLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbAspect
            // 
            this.lbAspect.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lbAspect.Location = new System.Drawing.Point(56, 72);
            this.lbAspect.Name = "lbAspect";
            this.lbAspect.Size = new System.Drawing.Size(80, 16);
            this.lbAspect.TabIndex = 2;
            this.lbAspect.Text = "0:0";
            this.lbAspect.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.toolTip1.SetToolTip(this.lbAspect, "The resulting aspect (in square pixels) defined by width and height");
            // 
            // lbPixelsLabel
            // 
            this.lbPixelsLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lbPixelsLabel.Location = new System.Drawing.Point(9, 88);
            this.lbPixelsLabel.Name = "lbPixelsLabel";
            this.lbPixelsLabel.Size = new System.Drawing.Size(48, 16);
            this.lbPixelsLabel.TabIndex = 2;
            this.lbPixelsLabel.Text = "Pixels:";
            this.lbPixelsLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cmbFullscreenSizes
            // 
            this.cmbFullscreenSizes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbFullscreenSizes.Location = new System.Drawing.Point(8, 24);
            this.cmbFullscreenSizes.Name = "cmbFullscreenSizes";
            this.cmbFullscreenSizes.Size = new System.Drawing.Size(128, 21);
            this.cmbFullscreenSizes.TabIndex = 0;
            this.toolTip1.SetToolTip(this.cmbFullscreenSizes, resources.GetString("cmbFullscreenSizes.ToolTip"));
            this.cmbFullscreenSizes.SelectedIndexChanged += new System.EventHandler(this.cmbFullscreenSizes_SelectedIndexChanged);
            // 
            // cbPlacementTC
            // 
            this.cbPlacementTC.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementTC.Location = new System.Drawing.Point(212, 24);
            this.cbPlacementTC.Name = "cbPlacementTC";
            this.cbPlacementTC.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementTC.TabIndex = 21;
            this.toolTip1.SetToolTip(this.cbPlacementTC, "if the resulting rendering size is smaller than the actual window size this optio" +
        "n defines the placement of the rendering frame\r\n");
            this.cbPlacementTC.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementTL
            // 
            this.cbPlacementTL.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementTL.Location = new System.Drawing.Point(196, 24);
            this.cbPlacementTL.Name = "cbPlacementTL";
            this.cbPlacementTL.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementTL.TabIndex = 20;
            this.toolTip1.SetToolTip(this.cbPlacementTL, "if the resulting rendering size is smaller than the actual window size this optio" +
        "n defines the placement of the rendering frame\r\n");
            this.cbPlacementTL.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // numFullscreenHeight
            // 
            this.numFullscreenHeight.Location = new System.Drawing.Point(75, 48);
            this.numFullscreenHeight.Maximum = new decimal(new int[] {
            24000,
            0,
            0,
            0});
            this.numFullscreenHeight.Name = "numFullscreenHeight";
            this.numFullscreenHeight.Size = new System.Drawing.Size(61, 20);
            this.numFullscreenHeight.TabIndex = 2;
            this.numFullscreenHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.numFullscreenHeight, "requested fullscreen height");
            this.numFullscreenHeight.ValueChanged += new System.EventHandler(this.numFullscreenHeight_ValueChanged);
            this.numFullscreenHeight.Leave += new System.EventHandler(this.numFullscreenHeight_ValueChanged);
            // 
            // numFullscreenWidth
            // 
            this.numFullscreenWidth.Location = new System.Drawing.Point(8, 48);
            this.numFullscreenWidth.Maximum = new decimal(new int[] {
            24000,
            0,
            0,
            0});
            this.numFullscreenWidth.Name = "numFullscreenWidth";
            this.numFullscreenWidth.Size = new System.Drawing.Size(62, 20);
            this.numFullscreenWidth.TabIndex = 1;
            this.numFullscreenWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.numFullscreenWidth, "requested fullscreen width");
            this.numFullscreenWidth.ValueChanged += new System.EventHandler(this.numFullscreenWidth_ValueChanged);
            this.numFullscreenWidth.Leave += new System.EventHandler(this.numFullscreenWidth_ValueChanged);
            // 
            // cbFullscreenOrLower
            // 
            this.cbFullscreenOrLower.Location = new System.Drawing.Point(8, 72);
            this.cbFullscreenOrLower.Name = "cbFullscreenOrLower";
            this.cbFullscreenOrLower.Size = new System.Drawing.Size(96, 16);
            this.cbFullscreenOrLower.TabIndex = 3;
            this.cbFullscreenOrLower.Text = "or Smaller";
            this.toolTip1.SetToolTip(this.cbFullscreenOrLower, "enable this option to allow Zalrafen to find a smaller resolution supported by the" +
        " local graphics board and connected screen");
            this.cbFullscreenOrLower.CheckStateChanged += new System.EventHandler(this.cbFullscreenConstraints_CheckedChanged);
            // 
            // cbFullscreenOrHigher
            // 
            this.cbFullscreenOrHigher.Location = new System.Drawing.Point(8, 88);
            this.cbFullscreenOrHigher.Name = "cbFullscreenOrHigher";
            this.cbFullscreenOrHigher.Size = new System.Drawing.Size(96, 16);
            this.cbFullscreenOrHigher.TabIndex = 4;
            this.cbFullscreenOrHigher.Text = "or Larger";
            this.toolTip1.SetToolTip(this.cbFullscreenOrHigher, "enable this option to allow Zalrafen to find a larger resolution supported by the l" +
        "ocal graphics board and connected screen");
            this.cbFullscreenOrHigher.CheckStateChanged += new System.EventHandler(this.cbFullscreenConstraints_CheckedChanged);
            // 
            // cbPlacementTR
            // 
            this.cbPlacementTR.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementTR.Location = new System.Drawing.Point(228, 24);
            this.cbPlacementTR.Name = "cbPlacementTR";
            this.cbPlacementTR.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementTR.TabIndex = 22;
            this.toolTip1.SetToolTip(this.cbPlacementTR, "if the resulting rendering size is smaller than the actual window size this optio" +
        "n defines the placement of the rendering frame\r\n");
            this.cbPlacementTR.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementMR
            // 
            this.cbPlacementMR.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementMR.Location = new System.Drawing.Point(228, 40);
            this.cbPlacementMR.Name = "cbPlacementMR";
            this.cbPlacementMR.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementMR.TabIndex = 25;
            this.toolTip1.SetToolTip(this.cbPlacementMR, "if the resulting rendering size is smaller than the actual window size this optio" +
        "n defines the placement of the rendering frame\r\n");
            this.cbPlacementMR.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementMC
            // 
            this.cbPlacementMC.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementMC.Location = new System.Drawing.Point(212, 40);
            this.cbPlacementMC.Name = "cbPlacementMC";
            this.cbPlacementMC.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementMC.TabIndex = 24;
            this.toolTip1.SetToolTip(this.cbPlacementMC, "if the resulting rendering size is smaller than the actual window size this optio" +
        "n defines the placement of the rendering frame\r\n");
            this.cbPlacementMC.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementML
            // 
            this.cbPlacementML.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementML.Location = new System.Drawing.Point(196, 40);
            this.cbPlacementML.Name = "cbPlacementML";
            this.cbPlacementML.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementML.TabIndex = 23;
            this.toolTip1.SetToolTip(this.cbPlacementML, "if the resulting rendering size is smaller than the actual window size this optio" +
        "n defines the placement of the rendering frame\r\n");
            this.cbPlacementML.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementBL
            // 
            this.cbPlacementBL.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementBL.Location = new System.Drawing.Point(196, 56);
            this.cbPlacementBL.Name = "cbPlacementBL";
            this.cbPlacementBL.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementBL.TabIndex = 26;
            this.toolTip1.SetToolTip(this.cbPlacementBL, "if the resulting rendering size is smaller than the actual window size this optio" +
        "n defines the placement of the rendering frame\r\n");
            this.cbPlacementBL.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementBC
            // 
            this.cbPlacementBC.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementBC.Location = new System.Drawing.Point(212, 56);
            this.cbPlacementBC.Name = "cbPlacementBC";
            this.cbPlacementBC.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementBC.TabIndex = 27;
            this.toolTip1.SetToolTip(this.cbPlacementBC, "if the resulting rendering size is smaller than the actual window size this optio" +
        "n defines the placement of the rendering frame\r\n");
            this.cbPlacementBC.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementBR
            // 
            this.cbPlacementBR.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementBR.Location = new System.Drawing.Point(228, 56);
            this.cbPlacementBR.Name = "cbPlacementBR";
            this.cbPlacementBR.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementBR.TabIndex = 28;
            this.toolTip1.SetToolTip(this.cbPlacementBR, "if the resulting rendering size is smaller than the actual window size this optio" +
        "n defines the placement of the rendering frame\r\n");
            this.cbPlacementBR.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // gbAdapter
            // 
            this.gbAdapter.Controls.Add(this.cboPreventQueuing);
            this.gbAdapter.Controls.Add(this.cboClusterTiming);
            this.gbAdapter.Controls.Add(this.cboBackbufferCount);
            this.gbAdapter.Controls.Add(this.cboAdapter);
            this.gbAdapter.Controls.Add(this.cbPreventQueuing);
            this.gbAdapter.Controls.Add(this.cbFPS);
            this.gbAdapter.Controls.Add(this.lFPS);
            this.gbAdapter.Controls.Add(this.lBackbufferCount);
            this.gbAdapter.Controls.Add(this.cmbAdapter);
            this.gbAdapter.Controls.Add(this.cbBackbufferCount);
            this.gbAdapter.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.gbAdapter.Location = new System.Drawing.Point(8, 7);
            this.gbAdapter.Name = "gbAdapter";
            this.gbAdapter.Size = new System.Drawing.Size(256, 97);
            this.gbAdapter.TabIndex = 5;
            this.gbAdapter.TabStop = false;
            this.gbAdapter.Text = "Adapter";
            // 
            // cboPreventQueuing
            // 
            this.cboPreventQueuing.BackColor = System.Drawing.Color.Transparent;
            this.cboPreventQueuing.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboPreventQueuing.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboPreventQueuing.CheckedImage = Properties.Resources.cbc;
            this.cboPreventQueuing.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboPreventQueuing.GradientStart = System.Drawing.SystemColors.Control;
            this.cboPreventQueuing.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboPreventQueuing.ImageCheckBox = true;
            this.cboPreventQueuing.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboPreventQueuing.Location = new System.Drawing.Point(110, 74);
            this.cboPreventQueuing.Name = "cboPreventQueuing";
            this.cboPreventQueuing.ShadowColor = System.Drawing.Color.Black;
            this.cboPreventQueuing.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboPreventQueuing.Size = new System.Drawing.Size(10, 10);
            this.cboPreventQueuing.StretchImage = false;
            this.cboPreventQueuing.TabIndex = 37;
            this.cboPreventQueuing.ThemesEnabled = false;
            this.cboPreventQueuing.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboPreventQueuing.UncheckedImage")));
            this.cboPreventQueuing.Visible = false;
            this.cboPreventQueuing.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // cboClusterTiming
            // 
            this.cboClusterTiming.BackColor = System.Drawing.Color.Transparent;
            this.cboClusterTiming.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboClusterTiming.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboClusterTiming.CheckedImage = Properties.Resources.cbc;
            this.cboClusterTiming.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboClusterTiming.GradientStart = System.Drawing.SystemColors.Control;
            this.cboClusterTiming.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboClusterTiming.ImageCheckBox = true;
            this.cboClusterTiming.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboClusterTiming.Location = new System.Drawing.Point(4, 72);
            this.cboClusterTiming.Name = "cboClusterTiming";
            this.cboClusterTiming.ShadowColor = System.Drawing.Color.Black;
            this.cboClusterTiming.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboClusterTiming.Size = new System.Drawing.Size(10, 10);
            this.cboClusterTiming.StretchImage = false;
            this.cboClusterTiming.TabIndex = 36;
            this.cboClusterTiming.ThemesEnabled = false;
            this.cboClusterTiming.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboClusterTiming.UncheckedImage")));
            this.cboClusterTiming.Visible = false;
            this.cboClusterTiming.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // cboBackbufferCount
            // 
            this.cboBackbufferCount.BackColor = System.Drawing.Color.Transparent;
            this.cboBackbufferCount.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboBackbufferCount.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboBackbufferCount.CheckedImage = Properties.Resources.cbc;
            this.cboBackbufferCount.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboBackbufferCount.GradientStart = System.Drawing.SystemColors.Control;
            this.cboBackbufferCount.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboBackbufferCount.ImageCheckBox = true;
            this.cboBackbufferCount.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboBackbufferCount.Location = new System.Drawing.Point(4, 47);
            this.cboBackbufferCount.Name = "cboBackbufferCount";
            this.cboBackbufferCount.ShadowColor = System.Drawing.Color.Black;
            this.cboBackbufferCount.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboBackbufferCount.Size = new System.Drawing.Size(10, 10);
            this.cboBackbufferCount.StretchImage = false;
            this.cboBackbufferCount.TabIndex = 35;
            this.cboBackbufferCount.ThemesEnabled = false;
            this.cboBackbufferCount.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboBackbufferCount.UncheckedImage")));
            this.cboBackbufferCount.Visible = false;
            this.cboBackbufferCount.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // cboAdapter
            // 
            this.cboAdapter.BackColor = System.Drawing.Color.Transparent;
            this.cboAdapter.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboAdapter.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboAdapter.CheckedImage = Properties.Resources.cbc;
            this.cboAdapter.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboAdapter.GradientStart = System.Drawing.SystemColors.Control;
            this.cboAdapter.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboAdapter.ImageCheckBox = true;
            this.cboAdapter.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboAdapter.Location = new System.Drawing.Point(4, 22);
            this.cboAdapter.Name = "cboAdapter";
            this.cboAdapter.ShadowColor = System.Drawing.Color.Black;
            this.cboAdapter.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboAdapter.Size = new System.Drawing.Size(10, 10);
            this.cboAdapter.StretchImage = false;
            this.cboAdapter.TabIndex = 34;
            this.cboAdapter.ThemesEnabled = false;
            this.cboAdapter.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboAdapter.UncheckedImage")));
            this.cboAdapter.Visible = false;
            this.cboAdapter.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // cbPreventQueuing
            // 
            this.cbPreventQueuing.AutoSize = true;
            this.cbPreventQueuing.Location = new System.Drawing.Point(123, 73);
            this.cbPreventQueuing.Name = "cbPreventQueuing";
            this.cbPreventQueuing.Size = new System.Drawing.Size(131, 17);
            this.cbPreventQueuing.TabIndex = 16;
            this.cbPreventQueuing.Text = "Prevent D3D Queuing";
            this.cbPreventQueuing.UseVisualStyleBackColor = true;
            this.cbPreventQueuing.CheckedChanged += new System.EventHandler(this.cbPreventQueuing_CheckedChanged);
            // 
            // cbFPS
            // 
            this.cbFPS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFPS.Items.AddRange(new object[] {
            "Auto",
            "50.00",
            "59.94",
            "60.00"});
            this.cbFPS.Location = new System.Drawing.Point(17, 68);
            this.cbFPS.Name = "cbFPS";
            this.cbFPS.Size = new System.Drawing.Size(59, 21);
            this.cbFPS.TabIndex = 15;
            this.cbFPS.SelectedIndexChanged += new System.EventHandler(this.cbFPS_SelectedIndexChanged);
            // 
            // lFPS
            // 
            this.lFPS.Location = new System.Drawing.Point(75, 68);
            this.lFPS.Name = "lFPS";
            this.lFPS.Size = new System.Drawing.Size(46, 24);
            this.lFPS.TabIndex = 14;
            this.lFPS.Text = "FPS";
            this.lFPS.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lBackbufferCount
            // 
            this.lBackbufferCount.Location = new System.Drawing.Point(75, 43);
            this.lBackbufferCount.Name = "lBackbufferCount";
            this.lBackbufferCount.Size = new System.Drawing.Size(100, 24);
            this.lBackbufferCount.TabIndex = 14;
            this.lBackbufferCount.Text = "Backbuffer Count";
            this.lBackbufferCount.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cmbAdapter
            // 
            this.cmbAdapter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbAdapter.Location = new System.Drawing.Point(17, 18);
            this.cmbAdapter.MaxDropDownItems = 9;
            this.cmbAdapter.Name = "cmbAdapter";
            this.cmbAdapter.Size = new System.Drawing.Size(230, 21);
            this.cmbAdapter.TabIndex = 0;
            this.toolTip1.SetToolTip(this.cmbAdapter, "select the graphics device/output to be used.");
            this.cmbAdapter.SelectedIndexChanged += new System.EventHandler(this.cmbAdapter_SelectedIndexChanged);
            // 
            // cbBackbufferCount
            // 
            this.cbBackbufferCount.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbBackbufferCount.Items.AddRange(new object[] {
            "1",
            "2",
            "3"});
            this.cbBackbufferCount.Location = new System.Drawing.Point(17, 43);
            this.cbBackbufferCount.Name = "cbBackbufferCount";
            this.cbBackbufferCount.Size = new System.Drawing.Size(59, 21);
            this.cbBackbufferCount.TabIndex = 13;
            this.toolTip1.SetToolTip(this.cbBackbufferCount, resources.GetString("cbBackbufferCount.ToolTip"));
            this.cbBackbufferCount.SelectedIndexChanged += new System.EventHandler(this.cbBackbufferCount_SelectedIndexChanged);
            // 
            // cbSizeFsShrinkable
            // 
            this.cbSizeFsShrinkable.Location = new System.Drawing.Point(8, 24);
            this.cbSizeFsShrinkable.Name = "cbSizeFsShrinkable";
            this.cbSizeFsShrinkable.Size = new System.Drawing.Size(96, 16);
            this.cbSizeFsShrinkable.TabIndex = 10;
            this.cbSizeFsShrinkable.Text = "Shrinkable";
            this.toolTip1.SetToolTip(this.cbSizeFsShrinkable, "allows the requested render size to be skrinked to fit the screen");
            this.cbSizeFsShrinkable.CheckStateChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
            // 
            // cbSizeFsEnlargable
            // 
            this.cbSizeFsEnlargable.Location = new System.Drawing.Point(8, 40);
            this.cbSizeFsEnlargable.Name = "cbSizeFsEnlargable";
            this.cbSizeFsEnlargable.Size = new System.Drawing.Size(96, 16);
            this.cbSizeFsEnlargable.TabIndex = 11;
            this.cbSizeFsEnlargable.Text = "Enlargable";
            this.toolTip1.SetToolTip(this.cbSizeFsEnlargable, "allows the requested render size to be enlarged to fit the screen");
            this.cbSizeFsEnlargable.CheckStateChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
            // 
            // cbSizeFsKeepAspect
            // 
            this.cbSizeFsKeepAspect.Location = new System.Drawing.Point(8, 56);
            this.cbSizeFsKeepAspect.Name = "cbSizeFsKeepAspect";
            this.cbSizeFsKeepAspect.Size = new System.Drawing.Size(96, 18);
            this.cbSizeFsKeepAspect.TabIndex = 12;
            this.cbSizeFsKeepAspect.Text = "Keep Aspect";
            this.toolTip1.SetToolTip(this.cbSizeFsKeepAspect, "the requested aspect is kept while the request render size gets shrinked or enlar" +
        "ged");
            this.cbSizeFsKeepAspect.CheckStateChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
            // 
            // cmbFullscreenRates
            // 
            this.cmbFullscreenRates.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbFullscreenRates.Location = new System.Drawing.Point(16, 24);
            this.cmbFullscreenRates.Name = "cmbFullscreenRates";
            this.cmbFullscreenRates.Size = new System.Drawing.Size(64, 21);
            this.cmbFullscreenRates.TabIndex = 5;
            this.toolTip1.SetToolTip(this.cmbFullscreenRates, resources.GetString("cmbFullscreenRates.ToolTip"));
            this.cmbFullscreenRates.SelectedIndexChanged += new System.EventHandler(this.cmbFullscreenRates_SelectedIndexChanged);
            // 
            // numFullscreenRate
            // 
            this.numFullscreenRate.Location = new System.Drawing.Point(16, 48);
            this.numFullscreenRate.Maximum = new decimal(new int[] {
            400,
            0,
            0,
            0});
            this.numFullscreenRate.Name = "numFullscreenRate";
            this.numFullscreenRate.Size = new System.Drawing.Size(64, 20);
            this.numFullscreenRate.TabIndex = 6;
            this.numFullscreenRate.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.numFullscreenRate, "requested fullscreen refresh rate");
            this.numFullscreenRate.ValueChanged += new System.EventHandler(this.numFullscreenRate_ValueChanged);
            this.numFullscreenRate.Leave += new System.EventHandler(this.numFullscreenRate_ValueChanged);
            // 
            // gbFullscreenRes
            // 
            this.gbFullscreenRes.Controls.Add(this.cboFullscreenSize);
            this.gbFullscreenRes.Controls.Add(this.numFullscreenWidth);
            this.gbFullscreenRes.Controls.Add(this.numFullscreenHeight);
            this.gbFullscreenRes.Controls.Add(this.cmbFullscreenSizes);
            this.gbFullscreenRes.Controls.Add(this.cbFullscreenOrHigher);
            this.gbFullscreenRes.Controls.Add(this.cbFullscreenOrLower);
            this.gbFullscreenRes.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.gbFullscreenRes.Location = new System.Drawing.Point(8, 8);
            this.gbFullscreenRes.Name = "gbFullscreenRes";
            this.gbFullscreenRes.Size = new System.Drawing.Size(145, 112);
            this.gbFullscreenRes.TabIndex = 10;
            this.gbFullscreenRes.TabStop = false;
            this.gbFullscreenRes.Text = "  Resolution";
            // 
            // cboFullscreenSize
            // 
            this.cboFullscreenSize.BackColor = System.Drawing.Color.Transparent;
            this.cboFullscreenSize.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboFullscreenSize.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboFullscreenSize.CheckedImage = Properties.Resources.cbc;
            this.cboFullscreenSize.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboFullscreenSize.GradientStart = System.Drawing.SystemColors.Control;
            this.cboFullscreenSize.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboFullscreenSize.ImageCheckBox = true;
            this.cboFullscreenSize.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboFullscreenSize.Location = new System.Drawing.Point(2, 1);
            this.cboFullscreenSize.Name = "cboFullscreenSize";
            this.cboFullscreenSize.ShadowColor = System.Drawing.Color.Black;
            this.cboFullscreenSize.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboFullscreenSize.Size = new System.Drawing.Size(10, 10);
            this.cboFullscreenSize.StretchImage = false;
            this.cboFullscreenSize.TabIndex = 31;
            this.cboFullscreenSize.ThemesEnabled = false;
            this.cboFullscreenSize.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboFullscreenSize.UncheckedImage")));
            this.cboFullscreenSize.Visible = false;
            this.cboFullscreenSize.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // cbFullscreenRateOrHigher
            // 
            this.cbFullscreenRateOrHigher.Location = new System.Drawing.Point(16, 88);
            this.cbFullscreenRateOrHigher.Name = "cbFullscreenRateOrHigher";
            this.cbFullscreenRateOrHigher.Size = new System.Drawing.Size(70, 16);
            this.cbFullscreenRateOrHigher.TabIndex = 8;
            this.cbFullscreenRateOrHigher.Text = "or More";
            this.toolTip1.SetToolTip(this.cbFullscreenRateOrHigher, "enable this option to allow Zalrafen to find a higher refresh rate supported by the" +
        " local graphics board and connected screen");
            this.cbFullscreenRateOrHigher.CheckStateChanged += new System.EventHandler(this.cbFullscreenRateConstraints_CheckedChanged);
            // 
            // cbFullscreenRateOrLower
            // 
            this.cbFullscreenRateOrLower.Location = new System.Drawing.Point(16, 72);
            this.cbFullscreenRateOrLower.Name = "cbFullscreenRateOrLower";
            this.cbFullscreenRateOrLower.Size = new System.Drawing.Size(70, 16);
            this.cbFullscreenRateOrLower.TabIndex = 7;
            this.cbFullscreenRateOrLower.Text = "or Less";
            this.toolTip1.SetToolTip(this.cbFullscreenRateOrLower, "enable this option to allow Zalrafen to find a lower refresh rate supported by the" +
        " local graphics board and connected screen");
            this.cbFullscreenRateOrLower.CheckStateChanged += new System.EventHandler(this.cbFullscreenRateConstraints_CheckedChanged);
            // 
            // gbSizeFullscreenMode
            // 
            this.gbSizeFullscreenMode.Controls.Add(this.cboSizeModeFullscreen);
            this.gbSizeFullscreenMode.Controls.Add(this.cbSizeFsEnlargable);
            this.gbSizeFullscreenMode.Controls.Add(this.cbSizeFsShrinkable);
            this.gbSizeFullscreenMode.Controls.Add(this.cbSizeFsKeepAspect);
            this.gbSizeFullscreenMode.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.gbSizeFullscreenMode.Location = new System.Drawing.Point(8, 128);
            this.gbSizeFullscreenMode.Name = "gbSizeFullscreenMode";
            this.gbSizeFullscreenMode.Size = new System.Drawing.Size(110, 80);
            this.gbSizeFullscreenMode.TabIndex = 5;
            this.gbSizeFullscreenMode.TabStop = false;
            this.gbSizeFullscreenMode.Text = "  Resize";
            // 
            // cboSizeModeFullscreen
            // 
            this.cboSizeModeFullscreen.BackColor = System.Drawing.Color.Transparent;
            this.cboSizeModeFullscreen.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboSizeModeFullscreen.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboSizeModeFullscreen.CheckedImage = Properties.Resources.cbc;
            this.cboSizeModeFullscreen.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboSizeModeFullscreen.GradientStart = System.Drawing.SystemColors.Control;
            this.cboSizeModeFullscreen.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboSizeModeFullscreen.ImageCheckBox = true;
            this.cboSizeModeFullscreen.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboSizeModeFullscreen.Location = new System.Drawing.Point(2, 1);
            this.cboSizeModeFullscreen.Name = "cboSizeModeFullscreen";
            this.cboSizeModeFullscreen.ShadowColor = System.Drawing.Color.Black;
            this.cboSizeModeFullscreen.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboSizeModeFullscreen.Size = new System.Drawing.Size(10, 10);
            this.cboSizeModeFullscreen.StretchImage = false;
            this.cboSizeModeFullscreen.TabIndex = 32;
            this.cboSizeModeFullscreen.ThemesEnabled = false;
            this.cboSizeModeFullscreen.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboSizeModeFullscreen.UncheckedImage")));
            this.cboSizeModeFullscreen.Visible = false;
            this.cboSizeModeFullscreen.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // cbPlacementFSTC
            // 
            this.cbPlacementFSTC.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementFSTC.Location = new System.Drawing.Point(93, 23);
            this.cbPlacementFSTC.Name = "cbPlacementFSTC";
            this.cbPlacementFSTC.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementFSTC.TabIndex = 21;
            this.toolTip1.SetToolTip(this.cbPlacementFSTC, "if the resulting rendering size is smaller than the actual fullscreen resolution " +
        "this option defines the placement of the rendering frame");
            this.cbPlacementFSTC.CheckedChanged += new System.EventHandler(this.cbPlacementFSMC_GroupCheckChanged);
            // 
            // cbPlacementFSML
            // 
            this.cbPlacementFSML.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementFSML.Location = new System.Drawing.Point(77, 39);
            this.cbPlacementFSML.Name = "cbPlacementFSML";
            this.cbPlacementFSML.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementFSML.TabIndex = 23;
            this.toolTip1.SetToolTip(this.cbPlacementFSML, "if the resulting rendering size is smaller than the actual fullscreen resolution " +
        "this option defines the placement of the rendering frame");
            this.cbPlacementFSML.CheckedChanged += new System.EventHandler(this.cbPlacementFSMC_GroupCheckChanged);
            // 
            // cbPlacementFSBR
            // 
            this.cbPlacementFSBR.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementFSBR.Location = new System.Drawing.Point(109, 55);
            this.cbPlacementFSBR.Name = "cbPlacementFSBR";
            this.cbPlacementFSBR.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementFSBR.TabIndex = 28;
            this.toolTip1.SetToolTip(this.cbPlacementFSBR, "if the resulting rendering size is smaller than the actual fullscreen resolution " +
        "this option defines the placement of the rendering frame");
            this.cbPlacementFSBR.CheckedChanged += new System.EventHandler(this.cbPlacementFSMC_GroupCheckChanged);
            // 
            // cbPlacementFSBL
            // 
            this.cbPlacementFSBL.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementFSBL.Location = new System.Drawing.Point(77, 55);
            this.cbPlacementFSBL.Name = "cbPlacementFSBL";
            this.cbPlacementFSBL.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementFSBL.TabIndex = 26;
            this.toolTip1.SetToolTip(this.cbPlacementFSBL, "if the resulting rendering size is smaller than the actual fullscreen resolution " +
        "this option defines the placement of the rendering frame");
            this.cbPlacementFSBL.CheckedChanged += new System.EventHandler(this.cbPlacementFSMC_GroupCheckChanged);
            // 
            // cbPlacementFSTR
            // 
            this.cbPlacementFSTR.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementFSTR.Location = new System.Drawing.Point(109, 23);
            this.cbPlacementFSTR.Name = "cbPlacementFSTR";
            this.cbPlacementFSTR.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementFSTR.TabIndex = 22;
            this.toolTip1.SetToolTip(this.cbPlacementFSTR, "if the resulting rendering size is smaller than the actual fullscreen resolution " +
        "this option defines the placement of the rendering frame");
            this.cbPlacementFSTR.CheckedChanged += new System.EventHandler(this.cbPlacementFSMC_GroupCheckChanged);
            // 
            // cbPlacementFSMR
            // 
            this.cbPlacementFSMR.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementFSMR.Location = new System.Drawing.Point(109, 39);
            this.cbPlacementFSMR.Name = "cbPlacementFSMR";
            this.cbPlacementFSMR.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementFSMR.TabIndex = 25;
            this.toolTip1.SetToolTip(this.cbPlacementFSMR, "if the resulting rendering size is smaller than the actual fullscreen resolution " +
        "this option defines the placement of the rendering frame");
            this.cbPlacementFSMR.CheckedChanged += new System.EventHandler(this.cbPlacementFSMC_GroupCheckChanged);
            // 
            // cbPlacementFSMC
            // 
            this.cbPlacementFSMC.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementFSMC.Location = new System.Drawing.Point(93, 39);
            this.cbPlacementFSMC.Name = "cbPlacementFSMC";
            this.cbPlacementFSMC.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementFSMC.TabIndex = 24;
            this.toolTip1.SetToolTip(this.cbPlacementFSMC, "if the resulting rendering size is smaller than the actual fullscreen resolution " +
        "this option defines the placement of the rendering frame");
            this.cbPlacementFSMC.CheckedChanged += new System.EventHandler(this.cbPlacementFSMC_GroupCheckChanged);
            // 
            // cbPlacementFSTL
            // 
            this.cbPlacementFSTL.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementFSTL.Location = new System.Drawing.Point(77, 23);
            this.cbPlacementFSTL.Name = "cbPlacementFSTL";
            this.cbPlacementFSTL.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementFSTL.TabIndex = 20;
            this.toolTip1.SetToolTip(this.cbPlacementFSTL, "if the resulting rendering size is smaller than the actual fullscreen resolution " +
        "this option defines the placement of the rendering frame");
            this.cbPlacementFSTL.CheckedChanged += new System.EventHandler(this.cbPlacementFSMC_GroupCheckChanged);
            // 
            // cbPlacementFSBC
            // 
            this.cbPlacementFSBC.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementFSBC.Location = new System.Drawing.Point(93, 55);
            this.cbPlacementFSBC.Name = "cbPlacementFSBC";
            this.cbPlacementFSBC.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementFSBC.TabIndex = 27;
            this.toolTip1.SetToolTip(this.cbPlacementFSBC, "if the resulting rendering size is smaller than the actual fullscreen resolution " +
        "this option defines the placement of the rendering frame");
            this.cbPlacementFSBC.CheckedChanged += new System.EventHandler(this.cbPlacementFSMC_GroupCheckChanged);
            // 
            // label1
            // 
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label1.Location = new System.Drawing.Point(14, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 16);
            this.label1.TabIndex = 19;
            this.label1.Text = "Position";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cbBorder
            // 
            this.cbBorder.Location = new System.Drawing.Point(134, 216);
            this.cbBorder.Name = "cbBorder";
            this.cbBorder.Size = new System.Drawing.Size(60, 16);
            this.cbBorder.TabIndex = 12;
            this.cbBorder.Text = "Border";
            this.toolTip1.SetToolTip(this.cbBorder, "If a requested rendering resolution is smaller than the actual used fullscreen r" +
        "esolution.\r\nthis option fill the resulting borders with a certain color.");
            this.cbBorder.CheckStateChanged += new System.EventHandler(this.cbBorder_CheckedChanged);
            // 
            // gbSizeWindowMode
            // 
            this.gbSizeWindowMode.Controls.Add(this.cboSizeModeWindowed);
            this.gbSizeWindowMode.Controls.Add(this.cbSizeWinEnlargable);
            this.gbSizeWindowMode.Controls.Add(this.cbSizeWinShrinkable);
            this.gbSizeWindowMode.Controls.Add(this.cbSizeWinKeepAspect);
            this.gbSizeWindowMode.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.gbSizeWindowMode.Location = new System.Drawing.Point(8, 128);
            this.gbSizeWindowMode.Name = "gbSizeWindowMode";
            this.gbSizeWindowMode.Size = new System.Drawing.Size(110, 80);
            this.gbSizeWindowMode.TabIndex = 4;
            this.gbSizeWindowMode.TabStop = false;
            this.gbSizeWindowMode.Text = "  Resize";
            // 
            // cboSizeModeWindowed
            // 
            this.cboSizeModeWindowed.BackColor = System.Drawing.Color.Transparent;
            this.cboSizeModeWindowed.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboSizeModeWindowed.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboSizeModeWindowed.CheckedImage = Properties.Resources.cbc;
            this.cboSizeModeWindowed.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboSizeModeWindowed.GradientStart = System.Drawing.SystemColors.Control;
            this.cboSizeModeWindowed.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboSizeModeWindowed.ImageCheckBox = true;
            this.cboSizeModeWindowed.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboSizeModeWindowed.Location = new System.Drawing.Point(2, 1);
            this.cboSizeModeWindowed.Name = "cboSizeModeWindowed";
            this.cboSizeModeWindowed.ShadowColor = System.Drawing.Color.Black;
            this.cboSizeModeWindowed.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboSizeModeWindowed.Size = new System.Drawing.Size(10, 10);
            this.cboSizeModeWindowed.StretchImage = false;
            this.cboSizeModeWindowed.TabIndex = 5;
            this.cboSizeModeWindowed.ThemesEnabled = false;
            this.cboSizeModeWindowed.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboSizeModeWindowed.UncheckedImage")));
            this.cboSizeModeWindowed.Visible = false;
            this.cboSizeModeWindowed.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // gbMultisampling
            // 
            this.gbMultisampling.Controls.Add(this.cboMultisampling);
            this.gbMultisampling.Controls.Add(this.cbMultisamplingOrHigher);
            this.gbMultisampling.Controls.Add(this.cbMultisamplingOrLower);
            this.gbMultisampling.Controls.Add(this.numMultisampling);
            this.gbMultisampling.Controls.Add(this.cmbMultisampling);
            this.gbMultisampling.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.gbMultisampling.Location = new System.Drawing.Point(8, 110);
            this.gbMultisampling.Name = "gbMultisampling";
            this.gbMultisampling.Size = new System.Drawing.Size(256, 69);
            this.gbMultisampling.TabIndex = 6;
            this.gbMultisampling.TabStop = false;
            this.gbMultisampling.Text = "Multisampling";
            // 
            // cboMultisampling
            // 
            this.cboMultisampling.BackColor = System.Drawing.Color.Transparent;
            this.cboMultisampling.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboMultisampling.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboMultisampling.CheckedImage = Properties.Resources.cbc;
            this.cboMultisampling.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboMultisampling.GradientStart = System.Drawing.SystemColors.Control;
            this.cboMultisampling.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboMultisampling.ImageCheckBox = true;
            this.cboMultisampling.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboMultisampling.Location = new System.Drawing.Point(4, 22);
            this.cboMultisampling.Name = "cboMultisampling";
            this.cboMultisampling.ShadowColor = System.Drawing.Color.Black;
            this.cboMultisampling.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboMultisampling.Size = new System.Drawing.Size(10, 10);
            this.cboMultisampling.StretchImage = false;
            this.cboMultisampling.TabIndex = 37;
            this.cboMultisampling.ThemesEnabled = false;
            this.cboMultisampling.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboMultisampling.UncheckedImage")));
            this.cboMultisampling.Visible = false;
            this.cboMultisampling.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // cbMultisamplingOrHigher
            // 
            this.cbMultisamplingOrHigher.Location = new System.Drawing.Point(129, 43);
            this.cbMultisamplingOrHigher.Name = "cbMultisamplingOrHigher";
            this.cbMultisamplingOrHigher.Size = new System.Drawing.Size(71, 16);
            this.cbMultisamplingOrHigher.TabIndex = 13;
            this.cbMultisamplingOrHigher.Text = "or More";
            this.toolTip1.SetToolTip(this.cbMultisamplingOrHigher, "allow Zalrafen to select more than the request multisamples if the local graphics " +
        "hardware doesn\'t support it");
            this.cbMultisamplingOrHigher.CheckStateChanged += new System.EventHandler(this.cbMultisamplingConstraints_CheckedChanged);
            // 
            // cbMultisamplingOrLower
            // 
            this.cbMultisamplingOrLower.Location = new System.Drawing.Point(69, 43);
            this.cbMultisamplingOrLower.Name = "cbMultisamplingOrLower";
            this.cbMultisamplingOrLower.Size = new System.Drawing.Size(63, 16);
            this.cbMultisamplingOrLower.TabIndex = 12;
            this.cbMultisamplingOrLower.Text = "or Less";
            this.toolTip1.SetToolTip(this.cbMultisamplingOrLower, "allow Zalrafen to select less than the request multisamples if the local graphics " +
        "hardware doesn\'t support it");
            this.cbMultisamplingOrLower.CheckStateChanged += new System.EventHandler(this.cbMultisamplingConstraints_CheckedChanged);
            // 
            // numMultisampling
            // 
            this.numMultisampling.Location = new System.Drawing.Point(17, 42);
            this.numMultisampling.Maximum = new decimal(new int[] {
            400,
            0,
            0,
            0});
            this.numMultisampling.Name = "numMultisampling";
            this.numMultisampling.Size = new System.Drawing.Size(46, 20);
            this.numMultisampling.TabIndex = 11;
            this.numMultisampling.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.numMultisampling, "number of multisamples to be used for antialiasing");
            this.numMultisampling.ValueChanged += new System.EventHandler(this.numMultisampling_ValueChanged);
            this.numMultisampling.Leave += new System.EventHandler(this.numMultisampling_ValueChanged);
            // 
            // cmbMultisampling
            // 
            this.cmbMultisampling.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMultisampling.Location = new System.Drawing.Point(17, 17);
            this.cmbMultisampling.Name = "cmbMultisampling";
            this.cmbMultisampling.Size = new System.Drawing.Size(171, 21);
            this.cmbMultisampling.TabIndex = 10;
            this.toolTip1.SetToolTip(this.cmbMultisampling, "select the multisampling (antialiasing) to be used.\r\nyou can either select a cons" +
        "traint ot explicitly define a sample count.");
            this.cmbMultisampling.SelectedIndexChanged += new System.EventHandler(this.cmbMultisampling_SelectedIndexChanged);
            // 
            // tabs
            // 
            this.tabs.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.tabs.Controls.Add(this.tab1);
            this.tabs.Controls.Add(this.tab2);
            this.tabs.Controls.Add(this.tab3);
            this.tabs.Location = new System.Drawing.Point(0, 0);
            this.tabs.Name = "tabs";
            this.tabs.Renderer = new TD.SandDock.Rendering.Office2007Renderer();
            this.tabs.Size = new System.Drawing.Size(272, 268);
            this.tabs.TabIndex = 17;
            this.tabs.TabLayout = TD.SandDock.TabLayout.SingleLineScrollable;
            // 
            // tab1
            // 
            this.tab1.Controls.Add(this.gbWinPlacement);
            this.tab1.Controls.Add(this.gbSize);
            this.tab1.Controls.Add(this.gbSizeWindowMode);
            this.tab1.Location = new System.Drawing.Point(3, 26);
            this.tab1.Name = "tab1";
            this.tab1.Size = new System.Drawing.Size(266, 239);
            this.tab1.TabIndex = 1;
            this.tab1.Text = "Size";
            // 
            // gbWinPlacement
            // 
            this.gbWinPlacement.Controls.Add(this.cboPlacement);
            this.gbWinPlacement.Controls.Add(this.lbPlacement);
            this.gbWinPlacement.Controls.Add(this.cbPlacementBC);
            this.gbWinPlacement.Controls.Add(this.cbPlacementTL);
            this.gbWinPlacement.Controls.Add(this.cbPlacementTC);
            this.gbWinPlacement.Controls.Add(this.cbPlacementMC);
            this.gbWinPlacement.Controls.Add(this.cbPlacementML);
            this.gbWinPlacement.Controls.Add(this.cbPlacementMR);
            this.gbWinPlacement.Controls.Add(this.cbPlacementBR);
            this.gbWinPlacement.Controls.Add(this.cbPlacementTR);
            this.gbWinPlacement.Controls.Add(this.cbPlacementBL);
            this.gbWinPlacement.Location = new System.Drawing.Point(124, 128);
            this.gbWinPlacement.Name = "gbWinPlacement";
            this.gbWinPlacement.Size = new System.Drawing.Size(140, 80);
            this.gbWinPlacement.TabIndex = 5;
            this.gbWinPlacement.TabStop = false;
            this.gbWinPlacement.Text = "  Placement";
            // 
            // cboPlacement
            // 
            this.cboPlacement.BackColor = System.Drawing.Color.Transparent;
            this.cboPlacement.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboPlacement.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboPlacement.CheckedImage = Properties.Resources.cbc;
            this.cboPlacement.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboPlacement.GradientStart = System.Drawing.SystemColors.Control;
            this.cboPlacement.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboPlacement.ImageCheckBox = true;
            this.cboPlacement.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboPlacement.Location = new System.Drawing.Point(2, 1);
            this.cboPlacement.Name = "cboPlacement";
            this.cboPlacement.ShadowColor = System.Drawing.Color.Black;
            this.cboPlacement.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboPlacement.Size = new System.Drawing.Size(10, 10);
            this.cboPlacement.StretchImage = false;
            this.cboPlacement.TabIndex = 29;
            this.cboPlacement.ThemesEnabled = false;
            this.cboPlacement.UncheckedImage = Properties.Resources.cb;
            this.cboPlacement.Visible = false;
            this.cboPlacement.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // lbPlacement
            // 
            this.lbPlacement.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lbPlacement.Location = new System.Drawing.Point(14, 23);
            this.lbPlacement.Name = "lbPlacement";
            this.lbPlacement.Size = new System.Drawing.Size(56, 16);
            this.lbPlacement.TabIndex = 9;
            this.lbPlacement.Text = "Position";
            this.lbPlacement.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cbPlacementBC
            // 
            this.cbPlacementBC.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementBC.Location = new System.Drawing.Point(93, 55);
            this.cbPlacementBC.Name = "cbPlacementBC";
            this.cbPlacementBC.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementBC.TabIndex = 27;
            this.cbPlacementBC.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementTL
            // 
            this.cbPlacementTL.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementTL.Location = new System.Drawing.Point(77, 23);
            this.cbPlacementTL.Name = "cbPlacementTL";
            this.cbPlacementTL.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementTL.TabIndex = 20;
            this.cbPlacementTL.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementTC
            // 
            this.cbPlacementTC.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementTC.Location = new System.Drawing.Point(93, 23);
            this.cbPlacementTC.Name = "cbPlacementTC";
            this.cbPlacementTC.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementTC.TabIndex = 21;
            this.cbPlacementTC.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementMC
            // 
            this.cbPlacementMC.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementMC.Location = new System.Drawing.Point(93, 39);
            this.cbPlacementMC.Name = "cbPlacementMC";
            this.cbPlacementMC.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementMC.TabIndex = 24;
            this.cbPlacementMC.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementML
            // 
            this.cbPlacementML.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementML.Location = new System.Drawing.Point(77, 39);
            this.cbPlacementML.Name = "cbPlacementML";
            this.cbPlacementML.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementML.TabIndex = 23;
            this.cbPlacementML.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementMR
            // 
            this.cbPlacementMR.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementMR.Location = new System.Drawing.Point(109, 39);
            this.cbPlacementMR.Name = "cbPlacementMR";
            this.cbPlacementMR.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementMR.TabIndex = 25;
            this.cbPlacementMR.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementBR
            // 
            this.cbPlacementBR.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementBR.Location = new System.Drawing.Point(109, 55);
            this.cbPlacementBR.Name = "cbPlacementBR";
            this.cbPlacementBR.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementBR.TabIndex = 28;
            this.cbPlacementBR.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementTR
            // 
            this.cbPlacementTR.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementTR.Location = new System.Drawing.Point(109, 23);
            this.cbPlacementTR.Name = "cbPlacementTR";
            this.cbPlacementTR.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementTR.TabIndex = 22;
            this.cbPlacementTR.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // cbPlacementBL
            // 
            this.cbPlacementBL.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbPlacementBL.Location = new System.Drawing.Point(77, 55);
            this.cbPlacementBL.Name = "cbPlacementBL";
            this.cbPlacementBL.Size = new System.Drawing.Size(16, 16);
            this.cbPlacementBL.TabIndex = 26;
            this.cbPlacementBL.CheckedChanged += new System.EventHandler(this.cbPlacementMC_GroupCheckChanged);
            // 
            // tab2
            // 
            this.tab2.Controls.Add(this.cboBorder);
            this.tab2.Controls.Add(this.cboFullscreenIsVirtual);
            this.tab2.Controls.Add(this.gbFsPlacement);
            this.tab2.Controls.Add(this.gbFullscreenRate);
            this.tab2.Controls.Add(this.borderColor);
            this.tab2.Controls.Add(this.cbSizeFsVirtual);
            this.tab2.Controls.Add(this.gbFullscreenRes);
            this.tab2.Controls.Add(this.gbSizeFullscreenMode);
            this.tab2.Controls.Add(this.cbBorder);
            this.tab2.Location = new System.Drawing.Point(3, 26);
            this.tab2.Name = "tab2";
            this.tab2.Size = new System.Drawing.Size(266, 239);
            this.tab2.TabIndex = 1;
            this.tab2.Text = "Fullscreen";
            // 
            // cboBorder
            // 
            this.cboBorder.BackColor = System.Drawing.Color.Transparent;
            this.cboBorder.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboBorder.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboBorder.CheckedImage = Properties.Resources.cbc;
            this.cboBorder.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboBorder.GradientStart = System.Drawing.SystemColors.Control;
            this.cboBorder.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboBorder.ImageCheckBox = true;
            this.cboBorder.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboBorder.Location = new System.Drawing.Point(121, 217);
            this.cboBorder.Name = "cboBorder";
            this.cboBorder.ShadowColor = System.Drawing.Color.Black;
            this.cboBorder.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboBorder.Size = new System.Drawing.Size(10, 10);
            this.cboBorder.StretchImage = false;
            this.cboBorder.TabIndex = 35;
            this.cboBorder.ThemesEnabled = false;
            this.cboBorder.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboBorder.UncheckedImage")));
            this.cboBorder.Visible = false;
            this.cboBorder.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // cboFullscreenIsVirtual
            // 
            this.cboFullscreenIsVirtual.BackColor = System.Drawing.Color.Transparent;
            this.cboFullscreenIsVirtual.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboFullscreenIsVirtual.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboFullscreenIsVirtual.CheckedImage = Properties.Resources.cbc;
            this.cboFullscreenIsVirtual.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboFullscreenIsVirtual.GradientStart = System.Drawing.SystemColors.Control;
            this.cboFullscreenIsVirtual.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboFullscreenIsVirtual.ImageCheckBox = true;
            this.cboFullscreenIsVirtual.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboFullscreenIsVirtual.Location = new System.Drawing.Point(3, 217);
            this.cboFullscreenIsVirtual.Name = "cboFullscreenIsVirtual";
            this.cboFullscreenIsVirtual.ShadowColor = System.Drawing.Color.Black;
            this.cboFullscreenIsVirtual.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboFullscreenIsVirtual.Size = new System.Drawing.Size(10, 10);
            this.cboFullscreenIsVirtual.StretchImage = false;
            this.cboFullscreenIsVirtual.TabIndex = 34;
            this.cboFullscreenIsVirtual.ThemesEnabled = false;
            this.cboFullscreenIsVirtual.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboFullscreenIsVirtual.UncheckedImage")));
            this.cboFullscreenIsVirtual.Visible = false;
            this.cboFullscreenIsVirtual.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // gbFsPlacement
            // 
            this.gbFsPlacement.Controls.Add(this.cboPlacementFS);
            this.gbFsPlacement.Controls.Add(this.cbPlacementFSTC);
            this.gbFsPlacement.Controls.Add(this.cbPlacementFSTR);
            this.gbFsPlacement.Controls.Add(this.cbPlacementFSML);
            this.gbFsPlacement.Controls.Add(this.label1);
            this.gbFsPlacement.Controls.Add(this.cbPlacementFSBR);
            this.gbFsPlacement.Controls.Add(this.cbPlacementFSBC);
            this.gbFsPlacement.Controls.Add(this.cbPlacementFSBL);
            this.gbFsPlacement.Controls.Add(this.cbPlacementFSTL);
            this.gbFsPlacement.Controls.Add(this.cbPlacementFSMC);
            this.gbFsPlacement.Controls.Add(this.cbPlacementFSMR);
            this.gbFsPlacement.Location = new System.Drawing.Point(124, 128);
            this.gbFsPlacement.Name = "gbFsPlacement";
            this.gbFsPlacement.Size = new System.Drawing.Size(140, 80);
            this.gbFsPlacement.TabIndex = 31;
            this.gbFsPlacement.TabStop = false;
            this.gbFsPlacement.Text = "  Placement";
            // 
            // cboPlacementFS
            // 
            this.cboPlacementFS.BackColor = System.Drawing.Color.Transparent;
            this.cboPlacementFS.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboPlacementFS.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboPlacementFS.CheckedImage = Properties.Resources.cbc;
            this.cboPlacementFS.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboPlacementFS.GradientStart = System.Drawing.SystemColors.Control;
            this.cboPlacementFS.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboPlacementFS.ImageCheckBox = true;
            this.cboPlacementFS.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboPlacementFS.Location = new System.Drawing.Point(2, 1);
            this.cboPlacementFS.Name = "cboPlacementFS";
            this.cboPlacementFS.ShadowColor = System.Drawing.Color.Black;
            this.cboPlacementFS.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboPlacementFS.Size = new System.Drawing.Size(10, 10);
            this.cboPlacementFS.StretchImage = false;
            this.cboPlacementFS.TabIndex = 33;
            this.cboPlacementFS.ThemesEnabled = false;
            this.cboPlacementFS.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboPlacementFS.UncheckedImage")));
            this.cboPlacementFS.Visible = false;
            this.cboPlacementFS.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // gbFullscreenRate
            // 
            this.gbFullscreenRate.Controls.Add(this.cboFullscreenRate);
            this.gbFullscreenRate.Controls.Add(this.cmbFullscreenRates);
            this.gbFullscreenRate.Controls.Add(this.cbFullscreenRateOrLower);
            this.gbFullscreenRate.Controls.Add(this.cbFullscreenRateOrHigher);
            this.gbFullscreenRate.Controls.Add(this.numFullscreenRate);
            this.gbFullscreenRate.Location = new System.Drawing.Point(156, 8);
            this.gbFullscreenRate.Name = "gbFullscreenRate";
            this.gbFullscreenRate.Size = new System.Drawing.Size(107, 112);
            this.gbFullscreenRate.TabIndex = 30;
            this.gbFullscreenRate.TabStop = false;
            this.gbFullscreenRate.Text = "  Rate";
            // 
            // cboFullscreenRate
            // 
            this.cboFullscreenRate.BackColor = System.Drawing.Color.Transparent;
            this.cboFullscreenRate.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboFullscreenRate.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboFullscreenRate.CheckedImage = Properties.Resources.cbc;
            this.cboFullscreenRate.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboFullscreenRate.GradientStart = System.Drawing.SystemColors.Control;
            this.cboFullscreenRate.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboFullscreenRate.ImageCheckBox = true;
            this.cboFullscreenRate.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboFullscreenRate.Location = new System.Drawing.Point(2, 1);
            this.cboFullscreenRate.Name = "cboFullscreenRate";
            this.cboFullscreenRate.ShadowColor = System.Drawing.Color.Black;
            this.cboFullscreenRate.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboFullscreenRate.Size = new System.Drawing.Size(10, 10);
            this.cboFullscreenRate.StretchImage = false;
            this.cboFullscreenRate.TabIndex = 32;
            this.cboFullscreenRate.ThemesEnabled = false;
            this.cboFullscreenRate.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboFullscreenRate.UncheckedImage")));
            this.cboFullscreenRate.Visible = false;
            this.cboFullscreenRate.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // borderColor
            // 
            this.borderColor.BackColor = System.Drawing.Color.Black;
            this.borderColor.ColorUISize = new System.Drawing.Size(208, 230);
            this.borderColor.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.borderColor.Location = new System.Drawing.Point(202, 213);
            this.borderColor.Name = "borderColor";
            this.borderColor.SelectedAsBackcolor = true;
            this.borderColor.SelectedColor = System.Drawing.Color.Black;
            this.borderColor.SelectedColorGroup = Syncfusion.Windows.Forms.ColorUISelectedGroup.StandardColors;
            this.borderColor.Size = new System.Drawing.Size(54, 20);
            this.borderColor.TabIndex = 29;
            this.toolTip1.SetToolTip(this.borderColor, "select the color potential fullscreen borders gets filled");
            this.borderColor.UseVisualStyleBackColor = false;
            this.borderColor.ColorSelected += new System.EventHandler(this.borderColor_ColorSelected);
            // 
            // cbSizeFsVirtual
            // 
            this.cbSizeFsVirtual.Location = new System.Drawing.Point(16, 216);
            this.cbSizeFsVirtual.Name = "cbSizeFsVirtual";
            this.cbSizeFsVirtual.Size = new System.Drawing.Size(110, 16);
            this.cbSizeFsVirtual.TabIndex = 11;
            this.cbSizeFsVirtual.Text = "virtual Fullscreen";
            this.toolTip1.SetToolTip(this.cbSizeFsVirtual, resources.GetString("cbSizeFsVirtual.ToolTip"));
            this.cbSizeFsVirtual.CheckStateChanged += new System.EventHandler(this.cbSizeFsVirtual_CheckedChanged);
            // 
            // tab3
            // 
            this.tab3.Controls.Add(this.gbOptions);
            this.tab3.Controls.Add(this.gbAdapter);
            this.tab3.Controls.Add(this.gbMultisampling);
            this.tab3.Location = new System.Drawing.Point(3, 26);
            this.tab3.Name = "tab3";
            this.tab3.Size = new System.Drawing.Size(266, 239);
            this.tab3.TabIndex = 3;
            this.tab3.Text = "Advanced";
            // 
            // gbOptions
            // 
            this.gbOptions.Controls.Add(this.cboShowPointer);
            this.gbOptions.Controls.Add(this.cbPointer);
            this.gbOptions.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.gbOptions.Location = new System.Drawing.Point(8, 185);
            this.gbOptions.Name = "gbOptions";
            this.gbOptions.Size = new System.Drawing.Size(256, 42);
            this.gbOptions.TabIndex = 7;
            this.gbOptions.TabStop = false;
            this.gbOptions.Text = "Options";
            // 
            // cboShowPointer
            // 
            this.cboShowPointer.BackColor = System.Drawing.Color.Transparent;
            this.cboShowPointer.BorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboShowPointer.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cboShowPointer.CheckedImage = Properties.Resources.cbc;
            this.cboShowPointer.GradientEnd = System.Drawing.SystemColors.ControlDark;
            this.cboShowPointer.GradientStart = System.Drawing.SystemColors.Control;
            this.cboShowPointer.HotBorderColor = System.Drawing.SystemColors.WindowFrame;
            this.cboShowPointer.ImageCheckBox = true;
            this.cboShowPointer.ImageCheckBoxSize = new System.Drawing.Size(8, 8);
            this.cboShowPointer.Location = new System.Drawing.Point(4, 20);
            this.cboShowPointer.Name = "cboShowPointer";
            this.cboShowPointer.ShadowColor = System.Drawing.Color.Black;
            this.cboShowPointer.ShadowOffset = new System.Drawing.Point(2, 2);
            this.cboShowPointer.Size = new System.Drawing.Size(10, 10);
            this.cboShowPointer.StretchImage = false;
            this.cboShowPointer.TabIndex = 37;
            this.cboShowPointer.ThemesEnabled = false;
            this.cboShowPointer.UncheckedImage = ((System.Drawing.Image)(resources.GetObject("cboShowPointer.UncheckedImage")));
            this.cboShowPointer.Visible = false;
            this.cboShowPointer.CheckStateChanged += new System.EventHandler(this.cbo_CheckStateChanged);
            // 
            // cbPointer
            // 
            this.cbPointer.Location = new System.Drawing.Point(18, 19);
            this.cbPointer.Name = "cbPointer";
            this.cbPointer.Size = new System.Drawing.Size(96, 16);
            this.cbPointer.TabIndex = 12;
            this.cbPointer.Text = "Show Pointer";
            this.toolTip1.SetToolTip(this.cbPointer, "enable the mouse pointer to be show on the rendering output");
            this.cbPointer.CheckStateChanged += new System.EventHandler(this.cbPointer_CheckedChanged);
            // 
            // DevCfgControl
            // 
            this.Controls.Add(this.tabs);
            this.Name = "DevCfgControl";
            this.Size = new System.Drawing.Size(272, 268);
            ((System.ComponentModel.ISupportInitialize)(this.numSizeWidth)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numSizeHeight)).EndInit();
            this.gbSize.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboSize)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFullscreenHeight)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFullscreenWidth)).EndInit();
            this.gbAdapter.ResumeLayout(false);
            this.gbAdapter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboPreventQueuing)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboClusterTiming)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboBackbufferCount)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboAdapter)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFullscreenRate)).EndInit();
            this.gbFullscreenRes.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboFullscreenSize)).EndInit();
            this.gbSizeFullscreenMode.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboSizeModeFullscreen)).EndInit();
            this.gbSizeWindowMode.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboSizeModeWindowed)).EndInit();
            this.gbMultisampling.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboMultisampling)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMultisampling)).EndInit();
            this.tabs.ResumeLayout(false);
            this.tab1.ResumeLayout(false);
            this.gbWinPlacement.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboPlacement)).EndInit();
            this.tab2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboBorder)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboFullscreenIsVirtual)).EndInit();
            this.gbFsPlacement.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboPlacementFS)).EndInit();
            this.gbFullscreenRate.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboFullscreenRate)).EndInit();
            this.tab3.ResumeLayout(false);
            this.gbOptions.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboShowPointer)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

		#region Adapter handling

		/// <summary>
		/// The combos are filled before the Setup calls. Setup selects entries by value, and an
		/// empty or stale list would leave the selection on "Custom".
		/// </summary>
		private void FillAdapterDepCombos()
        {
            // Both fill methods read currAdapter, which SetupAdapter sets before it calls here.
            FillResolutionRateCombos();
            FillMultisamplingCombos();

            // Clearing the items drops the current selection, so the two setups run again to
            // re-select the stored values in the new lists.
            SetupFullscreen();
            SetupMultisampling();
        }

        /// <summary>
        /// There are always 8 adapter slots after "Automatic", present or not. This keeps the combo
        /// index at adapter + 1, for example adapter 2 at index 3.
        /// </summary>
        private void FillAdapter()
        {
            // Its index layout is what SetupAdapter and cmbAdapter_SelectedIndexChanged convert to
            // and from with the plus or minus one.
            cmbAdapter.Items.Clear();
			cmbAdapter.Items.Add("Automatic");
            for (int i = 0; i < 8; i++)
            {
                // Slots past the detected adapter count stay selectable as "<not present>", so a
                // stored adapter number such as 5 still shows on a machine with one adapter.
                if (i < Zalrafen.Kernel.Gfx.Manager.Direct3D.Adapters.Count)
                    cmbAdapter.Items.Add(string.Format("#{0}: {1}", i, Zalrafen.Kernel.Gfx.Manager.Direct3D.Adapters[i].Details.Description));
                else
                    cmbAdapter.Items.Add(string.Format("#{0}: <not present>", i));
            }
        }

		private void SetupAdapter()
		{
		    // The combo and check box writes below raise their change events, which return at once
		    // while the counter is raised.
		    BeginUpdate();
			try
			{
				// Any value outside 0..7 is stored back as -1, meaning Automatic at index 0.
				if(CFG.Adapter < 0 || CFG.Adapter >= 8)
				{
					// For example, a stored 9 is rewritten to -1 and shows as Automatic.
					CFG.Adapter = -1;
					cmbAdapter.SelectedIndex = 0;
				}
				else
				{
					// Adapter 0 shows at index 1 and adapter 7 at index 8, the last slot.
					cmbAdapter.SelectedIndex = CFG.Adapter + 1;
				}

			    // The resolution, rate and multisampling lists below are built for this adapter.
			    if (CFG.Adapter >= 0 && CFG.Adapter < Zalrafen.Kernel.Gfx.Manager.Direct3D.Adapters.Count)
			        currAdapter = CFG.Adapter;
			    else
			        currAdapter = Zalrafen.Kernel.Sys.Direct3DManager.GetAutomaticAdapter(this, true, false);
                // Refilled on every SetupAdapter call, that is on each Config assignment and each
                // adapter change. When the stored adapter is -1 or not present, the lists come
                // from the adapter that GetAutomaticAdapter picks.
                FillAdapterDepCombos();

				// Selection is by boxed int. A count outside 1..3 leaves SelectedItem null and
				// falls back to 1.
				cbBackbufferCount.SelectedItem = CFG.BackbufferCount;
                if (cbBackbufferCount.SelectedItem == null)
				    cbBackbufferCount.SelectedItem = 1;

				// The index mapping must match the order of the cbFPS items ("Auto", "50.00",
				// "59.94", "60.00") and the reverse switch in cbFPS_SelectedIndexChanged. Any
				// other timing shows as Auto.
				switch (CFG.ClusterTiming)
				{
                    case VClusterTiming.FPS_50_00:
                        cbFPS.SelectedIndex = 1;
                        break;
                    case VClusterTiming.FPS_59_94:
                        cbFPS.SelectedIndex = 2;
                        break;
                    case VClusterTiming.FPS_60_00:
                        cbFPS.SelectedIndex = 3;
                        break;
                    default:
                        cbFPS.SelectedIndex = 0;
                        break;
				}

                cbPreventQueuing.Checked = CFG.PreventQueuing;
			}
			finally
			{
				EndUpdate();
			}
		}

		private void cmbAdapter_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			// Index 0 ("Automatic") becomes -1. SetupAdapter then refills the dependent combos for
			// the new choice.
			int adapter = cmbAdapter.SelectedIndex-1;
			if(adapter < 0)
				adapter = -1;
			// -1 stands for Automatic, the same value SetupAdapter writes for an out-of-range
			// number.
			CFG.Adapter = adapter;
			// Rebuilds the resolution, rate and multisampling lists for the new adapter and
			// re-selects the stored values, which fall back to the Custom entries when the new
			// lists lack them.
			SetupAdapter();
		}

		/// <summary>
		/// Stores the chosen buffer count. No Setup call follows, since no other control depends on
		/// this value.
		/// </summary>
		private void cbBackbufferCount_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// This relies on the items being ints, as set up in the constructor.
				CFG.BackbufferCount = (int)cbBackbufferCount.SelectedItem;
			}
			finally
			{
				EndUpdate();
			}
		}

        /// <summary>
        /// Index 0 and any unexpected index store Automatic, mirroring the default branch in
        /// SetupAdapter.
        /// </summary>
        private void cbFPS_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (updating > 0)
                return;
            BeginUpdate();
            try
            {
                var idx = cbFPS.SelectedIndex;
                switch (idx)
                {
                    case 1:
                        CFG.ClusterTiming = VClusterTiming.FPS_50_00;
                        break;
                    case 2:
                        CFG.ClusterTiming = VClusterTiming.FPS_59_94;
                        break;
                    case 3:
                        CFG.ClusterTiming = VClusterTiming.FPS_60_00;
                        break;
                    default:
                        CFG.ClusterTiming = VClusterTiming.Automatic;
                        break;
                }
            }
            finally
            {
                EndUpdate();
            }
        }
        /// <summary>
        /// Copies the check box straight into CFG. No other control depends on this flag.
        /// </summary>
        private void cbPreventQueuing_CheckedChanged(object sender, System.EventArgs e)
        {
            if (updating > 0)
                return;
            BeginUpdate();
            try
            {
                CFG.PreventQueuing = cbPreventQueuing.Checked;
            }
            finally
            {
                EndUpdate();
            }
        }


		#endregion

		#region Size

	    /// <summary>
	    /// If Presets.xml is missing or unreadable, this falls back to the list embedded in the
	    /// assembly. The warning pops up at most once per session. "Custom" sits at index 0 ahead
	    /// of the presets.
	    /// </summary>
	    private void FillSizePresets()
	    {
            try
            {
                var file = System.IO.Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH, "Presets.xml");
                // The using block closes the file even when Load throws, before the catch falls
                // back to the embedded list.
                using(var r = System.IO.File.OpenRead(file))
                    sizePresets = SizePresets.Load(r);
            }
            catch(Exception ex)
            {
                VLog.Warning("Config", "Couldn't load Presets.xml", ex, VPopup.OnceSession);
                // The fallback is read from a resource in the assembly that holds VLog, not from
                // this control's assembly.
                sizePresets = SizePresets.Load(typeof(VLog).Assembly.GetManifestResourceStream("Config.Resolutions.xml"));
            }

            cmbSizePresets.Items.Clear();
            cmbSizePresets.Items.Add("Custom");
            // The SizePreset items follow "Custom", so a preset's combo index is its list position
            // plus one.
            cmbSizePresets.Items.AddRange(sizePresets.List);
        }

		/// <summary>
		/// Pushes the render size and resize modes into the controls and recomputes the preset,
		/// aspect and pixel labels. Both sizes must lie in 0..24000, because NumericUpDown throws
		/// on values outside its range.
		/// </summary>
		public void SetupSize()
		{
			BeginUpdate();
			try
			{
				numSizeWidth.Value = CFG.SizeWidth;
				numSizeHeight.Value = CFG.SizeHeight;
				
				// Each flag is tested on its own, so the three boxes show any combination stored
				// in SizeModeWindowed.
				cbSizeWinShrinkable.Checked = ((CFG.SizeModeWindowed & DevCfgSizeModes.Shrinkable)!=0);
				cbSizeWinEnlargable.Checked = ((CFG.SizeModeWindowed & DevCfgSizeModes.Enlargable)!=0);
				cbSizeWinKeepAspect.Checked = ((CFG.SizeModeWindowed & DevCfgSizeModes.KeepAspect)!=0);

                // An unflagged field in override mode keeps Keep Aspect disabled. Otherwise this
                // line would re-enable a control that SetupOverrideMode turned off. Keep Aspect
                // only makes sense when shrinking or enlarging is allowed.
                if (overrideDevCfg != null && (overrideDevCfg.fields & Zalrafen.Kernel.Gfx.DevCfgField.SizeModeWin) == 0)
                    cbSizeWinKeepAspect.Enabled = false;
                else
                    cbSizeWinKeepAspect.Enabled = ((CFG.SizeModeWindowed & (DevCfgSizeModes.Shrinkable | DevCfgSizeModes.Enlargable))!=0);

				// The fullscreen resize flags use the same DevCfgSizeModes bits as the windowed
				// ones.
				cbSizeFsShrinkable.Checked = ((CFG.SizeModeFullscreen & DevCfgSizeModes.Shrinkable)!=0);
				cbSizeFsEnlargable.Checked = ((CFG.SizeModeFullscreen & DevCfgSizeModes.Enlargable)!=0);
				cbSizeFsKeepAspect.Checked = ((CFG.SizeModeFullscreen & DevCfgSizeModes.KeepAspect)!=0);

                if (overrideDevCfg != null && (overrideDevCfg.fields & Zalrafen.Kernel.Gfx.DevCfgField.SizeModeFS) == 0)
                    cbSizeFsKeepAspect.Enabled = false;
                else
                    cbSizeFsKeepAspect.Enabled = ((CFG.SizeModeFullscreen & (DevCfgSizeModes.Shrinkable | DevCfgSizeModes.Enlargable)) != 0);

				// Index 0 ("Custom") stays selected when no preset matches the current size.
				int count = cmbSizePresets.Items.Count; 
				// Custom is selected first, so a size that matches no preset never keeps a stale
				// preset selected.
				cmbSizePresets.SelectedIndex = 0;
				// The "Custom" string fails the SizePreset cast and is skipped. If two presets
				// share a size, the first one wins.
				for(int i=0; i<count; i++)
				{
					SizePreset o = cmbSizePresets.Items[i] as SizePreset;
					if(o!=null && o.Compare(CFG.SizeWidth, CFG.SizeHeight))
					{
						cmbSizePresets.SelectedIndex = i;
						break;
					}
				}
				// For example, 1280 x 1024 is exactly 1.25 and shows "5:4".
				lbAspect.Text = GetAspect(CFG.SizeWidth, CFG.SizeHeight);
				// For example, 1920 x 1080 shows "2,073,600". A zero product shows an empty label,
				// because "#" digits print nothing for 0. The largest product, 24000 x 24000 =
				// 576,000,000, still fits in an int.
				lbPixels.Text = string.Format("{0:#,###,###}", 
					CFG.SizeWidth * CFG.SizeHeight);
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// Returns "" for a non-positive side. All exact matches are tried before any approximate
		/// one. In each pass the first candidate in the list wins. For example, 1366 x 768 gives "~
		/// 16:9". A ratio of 1.62 gives "&lt; 5:3", even though 16:10 is also within tolerance.
		/// 2560 x 1080 matches nothing and gives "2.37".
		/// </summary>
		public static string GetAspect(int w, int h)
		{
			// Guards the division below against a zero height and rules out negative sides.
			if(w<=0 || h<=0)
				return "";

			// For example, 1024 x 600 gives about 1.7067.
			double a = (double)w/(double)h;
			// tol 0 is the exact pass and tol 1 the approximate pass.
			for(int tol=0; tol<2; tol++)
			{
			    string result;
                // Continuing 1024 x 600: nothing matches exactly, so the approximate pass runs and
                // 5:3 lies within 3% (a difference of 0.04 against a limit of 0.05), giving ">
                // 5:3" before 16:9 is ever tried.
                if (TryAspect(a, 1.0, "1:1", tol == 1, out result))
                    return result;
                if (TryAspect(a, 0.5, "1:2", tol == 1, out result))
                    return result;
                if (TryAspect(a, 2.0, "2:1", tol == 1, out result))
                    return result;
                if (TryAspect(a, 4.0 / 3.0, "4:3", tol == 1, out result))
                    return result;
                if (TryAspect(a, 3.0 / 4.0, "3:4", tol == 1, out result))
                    return result;
                if (TryAspect(a, 5.0 / 3.0, "5:3", tol == 1, out result))
                    return result;
                if (TryAspect(a, 5.0 / 4.0, "5:4", tol == 1, out result))
                    return result;
                if (TryAspect(a, 16.0 / 9.0, "16:9", tol == 1, out result))
                    return result;
                if (TryAspect(a, 16.0 / 10.0, "16:10", tol == 1, out result))
                    return result;
                if (TryAspect(a, 15.0 / 9.0, "15:9", tol == 1, out result))
                    return result;
                if (TryAspect(a, 15.0 / 10.0, "15:10", tol == 1, out result))
                    return result;
			}

            // Shows up to three decimals with the current culture's decimal separator. For
            // example, 1000 x 300 matches no candidate and gives "3.333".
            return string.Format("{0:0.###}", a);
		}
        /// <summary>
        /// The tolerance is relative to the target. Within 3% it returns "&lt;" or "&gt;" plus the
        /// name, and within 0.1% it returns "~" plus the name. "&lt;" means the actual ratio is
        /// below the target. Exact equality works for sizes like 1920 x 1080, because both
        /// divisions round the same real quotient.
        /// </summary>
        private static bool TryAspect(double a, double t, string name, bool tol, out string result)
        {
            // An exact double comparison. It holds only when w/h yields the very same double as
            // the target expression.
            if (a == t)
            {
                result = name;
                return true;
            }
            // In the exact pass a near miss is no match, so GetAspect goes on to the next
            // candidate.
            if (!tol)
            {
                result = null;
                return false;
            }
            // Positive when the actual ratio lies below the target, which selects "<" further
            // down.
            double diff = t - a;
            // The limits scale with the target. For 16:9 (1.7778) the 3% band is about 0.0533 and
            // the 0.1% band about 0.0018, so 1366 x 768, at 1.7786 and only 0.0009 above, gets "~
            // 16:9".
            if (Math.Abs(diff) < t / 100 * 3)
            {
                if (Math.Abs(diff) < t/1000)
                    result = string.Format("~ {0}", name);
                else
                    result = string.Format("{0} {1}", diff > 0 ? '<' : '>', name);
                return true;
            }

            result = null;
            return false;
        }

		/// <summary>
		/// Picking "Custom" leaves the size as it is. SetupSize then selects whichever entry
		/// matches.
		/// </summary>
		private void cmbSizePresets_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// "Custom" is a string, so the cast yields null and the stored size is kept.
				SizePreset o = cmbSizePresets.SelectedItem as SizePreset;
				if(o!=null)
				{
					CFG.SizeWidth = o.Width;
					CFG.SizeHeight = o.Height;
				}
				// SetupSize refreshes the width and height boxes and the aspect and pixel labels
				// for the new size.
				SetupSize();
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// Also wired to the box's Leave event, so it runs again when focus moves away. The same
		/// width is then just stored and re-synced.
		/// </summary>
		private void numSizeWidth_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// A new width can match a preset, and SetupSize then switches the combo from
				// "Custom" to that preset.
				CFG.SizeWidth = (int)numSizeWidth.Value;
				SetupSize();
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// Follows the same path as the width handler, including the Leave wiring, for the height.
		/// </summary>
		private void numSizeHeight_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				CFG.SizeHeight = (int)numSizeHeight.Value;
				SetupSize();
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// Both the windowed and the fullscreen rules below run on every call, whichever box sent
		/// the event. Keep Aspect is cleared whenever neither Shrinkable nor Enlargable remains
		/// set.
		/// </summary>
		private void cbSizeModes_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// Only the box that raised the event changes its bit, and the other bits keep
				// their stored values.
				if(sender == cbSizeWinShrinkable)
				{
					if(cbSizeWinShrinkable.Checked)
						CFG.SizeModeWindowed |= DevCfgSizeModes.Shrinkable;
					else
						CFG.SizeModeWindowed &= ~DevCfgSizeModes.Shrinkable;
				}
				else if(sender == cbSizeWinEnlargable)
				{
					if(cbSizeWinEnlargable.Checked)
						CFG.SizeModeWindowed |= DevCfgSizeModes.Enlargable;
					else
						CFG.SizeModeWindowed &= ~DevCfgSizeModes.Enlargable;
				}
				else if(sender == cbSizeWinKeepAspect)
				{
					if(cbSizeWinKeepAspect.Checked)
						CFG.SizeModeWindowed |= DevCfgSizeModes.KeepAspect;
					else
						CFG.SizeModeWindowed &= ~DevCfgSizeModes.KeepAspect;
				}

				// For example, if SizeModeWindowed holds Shrinkable and KeepAspect, unchecking
				// Shrinkable leaves neither resize bit, so KeepAspect is dropped from CFG and its
				// box is unchecked.
				if((CFG.SizeModeWindowed & (DevCfgSizeModes.Enlargable | DevCfgSizeModes.Shrinkable))==0)
				{
					CFG.SizeModeWindowed &= ~DevCfgSizeModes.KeepAspect;
					// This write happens inside the update, so it does not re-enter this handler.
					cbSizeWinKeepAspect.Checked = false;
				}

				// The fullscreen block applies the same rules to SizeModeFullscreen and its three
				// boxes.
				if(sender == cbSizeFsShrinkable)
				{
					if(cbSizeFsShrinkable.Checked)
						CFG.SizeModeFullscreen |= DevCfgSizeModes.Shrinkable;
					else
						CFG.SizeModeFullscreen &= ~DevCfgSizeModes.Shrinkable;
				}
				else if(sender == cbSizeFsEnlargable)
				{
					if(cbSizeFsEnlargable.Checked)
						CFG.SizeModeFullscreen |= DevCfgSizeModes.Enlargable;
					else
						CFG.SizeModeFullscreen &= ~DevCfgSizeModes.Enlargable;
				}
				else if(sender == cbSizeFsKeepAspect)
				{
					if(cbSizeFsKeepAspect.Checked)
						CFG.SizeModeFullscreen |= DevCfgSizeModes.KeepAspect;
					else
						CFG.SizeModeFullscreen &= ~DevCfgSizeModes.KeepAspect;
				}

				if((CFG.SizeModeFullscreen & (DevCfgSizeModes.Enlargable | DevCfgSizeModes.Shrinkable))==0)
				{
					CFG.SizeModeFullscreen &= ~DevCfgSizeModes.KeepAspect;
					cbSizeFsKeepAspect.Checked = false;
				}

				// SetupSize re-derives the Enabled state of both Keep Aspect boxes and disables
				// either one once its mode has no resize bit left.
				SetupSize();
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// Checks exactly the radio button that matches CFG.Placement.
		/// </summary>
		private void SetupPlacement()
		{
			// Each assignment raises CheckedChanged on every button it changes, and the handler
			// ignores those while the counter is raised. A Placement outside the nine values
			// leaves every button unchecked.
			BeginUpdate();
			try
			{
				cbPlacementTL.Checked = (CFG.Placement == DevCfgPlacement.TopLeft);
				cbPlacementTC.Checked = (CFG.Placement == DevCfgPlacement.TopCenter);
				cbPlacementTR.Checked = (CFG.Placement == DevCfgPlacement.TopRight);
				cbPlacementML.Checked = (CFG.Placement == DevCfgPlacement.MiddleLeft);
				cbPlacementMC.Checked = (CFG.Placement == DevCfgPlacement.MiddleCenter);
				cbPlacementMR.Checked = (CFG.Placement == DevCfgPlacement.MiddleRight);
				cbPlacementBL.Checked = (CFG.Placement == DevCfgPlacement.BottomLeft);
				cbPlacementBC.Checked = (CFG.Placement == DevCfgPlacement.BottomCenter);
				cbPlacementBR.Checked = (CFG.Placement == DevCfgPlacement.BottomRight);
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// The placement is taken from the first checked button in a fixed order. SetupPlacement
		/// then re-syncs all nine.
		/// </summary>
		private void cbPlacementMC_GroupCheckChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// Reads the checked state of all nine buttons rather than the sender. If none is
				// checked, Placement keeps its stored value.
				if(cbPlacementTL.Checked)
					CFG.Placement = DevCfgPlacement.TopLeft;
				else if(cbPlacementTC.Checked)
					CFG.Placement = DevCfgPlacement.TopCenter;
				else if(cbPlacementTR.Checked)
					CFG.Placement = DevCfgPlacement.TopRight;
				else if(cbPlacementML.Checked)
					CFG.Placement = DevCfgPlacement.MiddleLeft;
				else if(cbPlacementMC.Checked)
					CFG.Placement = DevCfgPlacement.MiddleCenter;
				else if(cbPlacementMR.Checked)
					CFG.Placement = DevCfgPlacement.MiddleRight;
				else if(cbPlacementBL.Checked)
					CFG.Placement = DevCfgPlacement.BottomLeft;
				else if(cbPlacementBC.Checked)
					CFG.Placement = DevCfgPlacement.BottomCenter;
				else if(cbPlacementBR.Checked)
					CFG.Placement = DevCfgPlacement.BottomRight;

				// Writes the stored value back so the grid shows exactly CFG.Placement again.
				SetupPlacement();
			}
			finally
			{
				EndUpdate();
			}
		}
		/// <summary>
		/// Mirrors SetupPlacement for the fullscreen grid and CFG.PlacementFS.
		/// </summary>
		private void SetupPlacementFS()
		{
			BeginUpdate();
			try
			{
				cbPlacementFSTL.Checked = (CFG.PlacementFS == DevCfgPlacement.TopLeft);
				cbPlacementFSTC.Checked = (CFG.PlacementFS == DevCfgPlacement.TopCenter);
				cbPlacementFSTR.Checked = (CFG.PlacementFS == DevCfgPlacement.TopRight);
				cbPlacementFSML.Checked = (CFG.PlacementFS == DevCfgPlacement.MiddleLeft);
				cbPlacementFSMC.Checked = (CFG.PlacementFS == DevCfgPlacement.MiddleCenter);
				cbPlacementFSMR.Checked = (CFG.PlacementFS == DevCfgPlacement.MiddleRight);
				cbPlacementFSBL.Checked = (CFG.PlacementFS == DevCfgPlacement.BottomLeft);
				cbPlacementFSBC.Checked = (CFG.PlacementFS == DevCfgPlacement.BottomCenter);
				cbPlacementFSBR.Checked = (CFG.PlacementFS == DevCfgPlacement.BottomRight);
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// Unlike the windowed group, the new value is taken from the sender, not from the checked
		/// state.
		/// </summary>
		private void cbPlacementFSMC_GroupCheckChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// A sender that is none of the nine buttons leaves PlacementFS unchanged.
				if(sender == cbPlacementFSTL)
					CFG.PlacementFS = DevCfgPlacement.TopLeft;
				else if(sender == cbPlacementFSTC)
					CFG.PlacementFS = DevCfgPlacement.TopCenter;
				else if(sender == cbPlacementFSTR)
					CFG.PlacementFS = DevCfgPlacement.TopRight;
				else if(sender == cbPlacementFSML)
					CFG.PlacementFS = DevCfgPlacement.MiddleLeft;
				else if(sender == cbPlacementFSMC)
					CFG.PlacementFS = DevCfgPlacement.MiddleCenter;
				else if(sender == cbPlacementFSMR)
					CFG.PlacementFS = DevCfgPlacement.MiddleRight;
				else if(sender == cbPlacementFSBL)
					CFG.PlacementFS = DevCfgPlacement.BottomLeft;
				else if(sender == cbPlacementFSBC)
					CFG.PlacementFS = DevCfgPlacement.BottomCenter;
				else if(sender == cbPlacementFSBR)
					CFG.PlacementFS = DevCfgPlacement.BottomRight;

				SetupPlacementFS();
			}
			finally
			{
				EndUpdate();
			}
		}

		#endregion

		#region Multisampling

		/// <summary>
		/// NONE, MEDIUM and BEST are fixed at indexes 0 to 2 and "Custom" at 3. The adapter's
		/// sample counts for X8R8G8B8 follow. SetupMultisampling depends on index 3 being "Custom".
		/// </summary>
		private void FillMultisamplingCombos()
		{
            // The modes depend on currAdapter, so this list is rebuilt each time
            // FillAdapterDepCombos runs. Each returned mode adds one entry built from its sample
            // count.
            var m = Zalrafen.Kernel.Gfx.DeviceSelector.GetMultisamplingModes(currAdapter, true, true, Format.X8R8G8B8);

			cmbMultisampling.Items.Clear();
			cmbMultisampling.Items.Add(FSMS.NONE);
            cmbMultisampling.Items.Add(FSMS.MEDIUM);
            cmbMultisampling.Items.Add(FSMS.BEST);
			cmbMultisampling.Items.Add("Custom");
			// A null result leaves only the four fixed entries.
			if(m!=null)
				for(int i=0; i<m.Length; i++)
					cmbMultisampling.Items.Add(new FSMS(m[i].Samples));
		}


		private void SetupMultisampling()
		{
			BeginUpdate();
			try
			{
                // 0, -1 and -2 are treated as non-numeric modes. The count field and the
                // constraint boxes are disabled, and the constraints are cleared.
                if (CFG.Multisampling == 0 || CFG.Multisampling == -1 || CFG.Multisampling == -2)
				{
					// 0 is written because -1 and -2 lie below the box's default minimum of 0.
					numMultisampling.Value = 0;
					numMultisampling.Enabled = false;
					cbMultisamplingOrHigher.Enabled = false;
					cbMultisamplingOrLower.Enabled = false;
					// The constraints are cleared in CFG itself, so the two boxes set further down
					// show them unchecked too.
					CFG.MultisamplingConstraints = DevCfgConstraints.None;
				}
				else
				{
					// Any other value is clamped to 0..16, even though the numeric box allows up
					// to 400. For example, 32 is stored as 16.
					if(CFG.Multisampling<0)
						CFG.Multisampling = 0;
					if(CFG.Multisampling>16)
						CFG.Multisampling = 16;

					numMultisampling.Value = CFG.Multisampling;
					numMultisampling.Enabled = true;
					cbMultisamplingOrHigher.Enabled = true;
					cbMultisamplingOrLower.Enabled = true;
				}
				int count = cmbMultisampling.Items.Count;
				// Custom is the fallback selection when no FSMS entry compares equal to the stored
				// value.
				cmbMultisampling.SelectedIndex = 3;
				for(int i=0; i<count; i++)
				{
					// The "Custom" string fails the cast and is skipped. The first entry whose
					// Compare accepts the stored value wins.
					FSMS o = cmbMultisampling.Items[i] as FSMS;
					if(o!=null && o.Compare(CFG.Multisampling))
					{
						cmbMultisampling.SelectedIndex = i;
						break;
					}
				}

				cbMultisamplingOrHigher.Checked = ((CFG.MultisamplingConstraints & DevCfgConstraints.OrHigher)!=0);
                cbMultisamplingOrLower.Checked = ((CFG.MultisamplingConstraints & DevCfgConstraints.OrLower) != 0);
			}
			finally
			{
				EndUpdate();
			}
		}

		private void cmbMultisampling_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				FSMS o = cmbMultisampling.SelectedItem as FSMS;
				if(o != null)
				{
					// Picking a preset entry stores its Quality. Picking "Custom" keeps a positive
					// count.
					CFG.Multisampling = o.Quality;
				}
				else if(CFG.Multisampling <= 0)
				{
					CFG.Multisampling = 1;//better than 0 => "none"
				}
				// SetupMultisampling enables or disables the count box and the constraint boxes
				// for the new value and re-selects the combo entry.
				SetupMultisampling();
			}
			finally
			{
				EndUpdate();
			}
		}

		private void numMultisampling_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// For example, typing 20 stores 20, SetupMultisampling clamps it to 16 and the box
				// shows 16. Typing 0 selects the non-numeric case and disables the box.
				CFG.Multisampling = (int)numMultisampling.Value;
				SetupMultisampling();
			}
			finally
			{
				EndUpdate();
			}
		}

		private void cbMultisamplingConstraints_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// Only the sender's bit changes, and the other constraint bit keeps its stored
				// value.
				if(sender == cbMultisamplingOrLower)
				{
					if(cbMultisamplingOrLower.Checked)
						CFG.MultisamplingConstraints |= DevCfgConstraints.OrLower;
					else
						CFG.MultisamplingConstraints &= ~DevCfgConstraints.OrLower;
				}
                else if (sender == cbMultisamplingOrHigher)
				{
					if(cbMultisamplingOrHigher.Checked)
                        CFG.MultisamplingConstraints |= DevCfgConstraints.OrHigher;
					else
                        CFG.MultisamplingConstraints &= ~DevCfgConstraints.OrHigher;
				}
				SetupMultisampling();
			}
			finally
			{
				EndUpdate();
			}
		}

		#endregion

		#region Fullscreen

		// FS is based on Size encoding values:
		//	Width = 0, Height = 0		virtual fullscreen mode, dont change rendering size and scale it up to fit the whole screen
		//								or, in case of multiple screens fit on this screen
		//	Width = -1, Height = -1		original behaviour. Dont alter rendering size or aspect and try to find the best screen resolution
		//								or, in case of multiple screens fit on this screen
		//	Width = ..., Height = ...	try find this (or best fitting screen resolution). Constraints can allow other resolutions, too
		private void FillResolutionRateCombos()
		{
            // Index 0 is Desktop (0 x 0), index 1 is Best Fit (-1 x -1) and index 2 is "Custom".
            // The adapter's modes follow. SetupFullscreen falls back to index 2.
            var r = Zalrafen.Kernel.Gfx.DeviceSelector.GetResolutions(currAdapter);

			cmbFullscreenSizes.Items.Clear();
			cmbFullscreenSizes.Items.Add(FSRes.DESKTOP);
			cmbFullscreenSizes.Items.Add(FSRes.BESTFIT);
			cmbFullscreenSizes.Items.Add("Custom");
			// A null result leaves only Desktop, Best Fit and Custom, so any explicit size then
			// selects Custom.
			if(r!=null)
				for(int i=0; i<r.Length; i++)
					cmbFullscreenSizes.Items.Add(new FSRes(r[i]));

            // Index 0 is Desktop (0 Hz) and index 1 is "Custom", followed by the adapter's rates.
            var f = Zalrafen.Kernel.Gfx.DeviceSelector.GetRates(currAdapter);

			cmbFullscreenRates.Items.Clear();
			cmbFullscreenRates.Items.Add(FSRate.DESKTOP);
			cmbFullscreenRates.Items.Add("Custom");
			// A null result leaves only Desktop and Custom.
			if(f!=null)
				for(int i=0; i<f.Length; i++)
					cmbFullscreenRates.Items.Add(new FSRate(f[i]));
		}

		/// <summary>
		/// One entry in the resolution list. DESKTOP and BESTFIT carry the 0 and -1 encodings
		/// described above.
		/// </summary>
		private class FSRes
		{
			/// <summary>
			/// Null for adapter modes, which makes ToString build "width x height" instead.
			/// </summary>
			public string Text;
		    /// <summary>
		    /// 0 x 0 and -1 x -1 are the Desktop and Best Fit codes, and any other pair is an
		    /// adapter mode.
		    /// </summary>
		    public int Width, Height;
			/// <summary>
			/// Shared instances, so each refill of the list adds the same DESKTOP and BESTFIT
			/// objects.
			/// </summary>
			public static readonly FSRes DESKTOP = new FSRes("Desktop", 0);
			public static readonly FSRes BESTFIT = new FSRes("Best Fit", -1);

			/// <summary>
			/// Used only for the two named entries, and it writes the same value into width and
			/// height.
			/// </summary>
			private FSRes(string text, int v)
			{
				Text = text;
				Width = Height = v;
			}
            public FSRes(System.Drawing.Size s)
                : this(s.Width, s.Height)
			{}
		    public FSRes(int w, int h)
			{
				Text = null;
				Width = w;
				Height = h;
			}

			/// <summary>
			/// SetupFullscreen uses this to find the entry for the stored size.
			/// </summary>
			public bool Compare(int w, int h)
			{
				return Width == w && Height == h;
			}
            /// <summary>
            /// The combo shows this text. For example, an adapter mode of 1920 x 1080 reads "1920 x
            /// 1080".
            /// </summary>
            public override string ToString()
            {
                if (Text == null)
                    return String.Format("{0} x {1}", Width, Height);
                else
                    return Text;
            }
            /// <summary>
            /// Entries are equal when width and height match, whatever their text, so DESKTOP
            /// equals any entry sized 0 x 0.
            /// </summary>
            public override bool Equals(object o)
			{
				FSRes f = o as FSRes;
				return (f!=null) && f.Width==Width && f.Height==Height;
			}
			/// <summary>
			/// For example, 1920 x 1080 gives 0x07800438. This matches Equals, which compares width
			/// and height only.
			/// </summary>
			public override int GetHashCode()
			{
				return (Width<<16) | Height;
			}
		}

		/// <summary>
		/// One entry in the rate list. DESKTOP uses 0 Hz, matching the rate encoding in
		/// SetupFullscreen.
		/// </summary>
		private class FSRate
		{
			/// <summary>
			/// Null for adapter rates, which makes ToString show the number followed by " Hz".
			/// </summary>
			public string Text;
			/// <summary>
			/// 0 is the Desktop code, and any other value is a rate in Hz.
			/// </summary>
			public int Rate;
            public FSRate(int rate)
            {
                Text = null;
                Rate = rate;
            }
			/// <summary>
			/// Shared instance for the Desktop entry, added again on each refill.
			/// </summary>
			public static readonly FSRate DESKTOP = new FSRate("Desktop", 0);
			private FSRate(string text, int rate)
			{
				Text = text;
				Rate = rate;
			}


			/// <summary>
			/// SetupFullscreen uses this to find the entry for the stored rate.
			/// </summary>
			public bool Compare(int rate)
			{
				return Rate == rate;
			}
			/// <summary>
			/// For example, an adapter rate of 60 reads "60 Hz".
			/// </summary>
			public override string ToString()
			{
                if (Text == null)
                    return String.Format("{0} Hz", Rate);
                else
                    return Text;
			}
			/// <summary>
			/// Entries are equal when their rates match, whatever their text.
			/// </summary>
			public override bool Equals(object o)
			{
				FSRate f = o as FSRate;
                return (f != null) && f.Rate == Rate;
			}
			/// <summary>
			/// Hashes by rate alone, consistent with Equals.
			/// </summary>
			public override int GetHashCode()
			{
				return Rate;
			}
		}

		/// <summary>
		/// Normalizes the fullscreen size and rate to their encodings and shows the numeric fields
		/// only for explicit values. Constraints are cleared whenever a sentinel is in force.
		/// </summary>
		private void SetupFullscreen()
		{
			BeginUpdate();
			try
			{
				// The virtual flag goes into its box before the branches below read
				// CFG.FullscreenIsVirtual.
				cbSizeFsVirtual.Checked = CFG.FullscreenIsVirtual;

			    cbBorder.Checked = CFG.Border;
			    if (CFG.Border)
			    {
			        // The color is loaded even while hidden, so the picker keeps the stored value
			        // when Border is turned on again.
			        borderColor.Visible = true;
			        borderColor.Enabled = true;
			        borderColor.SelectedColor = CFG.BorderColor;
			    }
			    else
			    {
			        borderColor.Visible = false;
			        borderColor.Enabled = false;
			        borderColor.SelectedColor = CFG.BorderColor;
			    }
				// The 0 case is tested first. A mixed pair such as 0 x -1 becomes 0 x 0, and a
				// mixed pair such as 800 x -1 becomes -1 x -1.
				if(CFG.FullscreenIsVirtual || CFG.FullscreenWidth == 0 || CFG.FullscreenHeight == 0)
				{
					// For example, turning virtual fullscreen on with a stored 1920 x 1080
					// rewrites it to 0 x 0, and the size stays 0 x 0 when the flag is cleared
					// later.
					CFG.FullscreenWidth = 0;
					CFG.FullscreenHeight = 0;
					// The boxes are zeroed and hidden, since the combo alone shows the Desktop
					// code.
					numFullscreenWidth.Value = 0;
					numFullscreenHeight.Value = 0;
					numFullscreenWidth.Enabled = false;
					numFullscreenWidth.Visible = false;
					numFullscreenHeight.Enabled = false;
					numFullscreenHeight.Visible = false;
					cbFullscreenOrHigher.Enabled = false;
					cbFullscreenOrHigher.Visible = false;
					cbFullscreenOrLower.Enabled = false;
					cbFullscreenOrLower.Visible = false;
					// Cleared in CFG, so the constraint boxes also read unchecked further down.
					CFG.FullscreenConstraints = DevCfgConstraints.None;
				}
                else if (CFG.FullscreenWidth == -1 || CFG.FullscreenHeight == -1)
				{
					CFG.FullscreenWidth = -1;
					CFG.FullscreenHeight = -1;
					// -1 lies below the boxes' default minimum of 0, so they get 0 while they are
					// hidden.
					numFullscreenWidth.Value = 0;
					numFullscreenHeight.Value = 0;
					numFullscreenWidth.Enabled = false;
					numFullscreenWidth.Visible = false;
					numFullscreenHeight.Enabled = false;
					numFullscreenHeight.Visible = false;
					cbFullscreenOrHigher.Enabled = false;
					cbFullscreenOrHigher.Visible = false;
					cbFullscreenOrLower.Enabled = false;
					cbFullscreenOrLower.Visible = false;
					CFG.FullscreenConstraints = DevCfgConstraints.None;
				}
				else
				{
					// Clamped to 0..24000, the Maximum of the numeric boxes, so the Value writes
					// below cannot throw.
					if(CFG.FullscreenWidth < 0)
						CFG.FullscreenWidth = 0;
					if(CFG.FullscreenWidth > 24000)
						CFG.FullscreenWidth = 24000;
					if(CFG.FullscreenHeight < 0)
						CFG.FullscreenHeight = 0;
					if(CFG.FullscreenHeight > 24000)
						CFG.FullscreenHeight = 24000;

					numFullscreenWidth.Value = CFG.FullscreenWidth;
					numFullscreenHeight.Value = CFG.FullscreenHeight;
					numFullscreenWidth.Enabled = true;
					numFullscreenWidth.Visible = true;
					numFullscreenHeight.Enabled = true;
					numFullscreenHeight.Visible = true;
					cbFullscreenOrHigher.Enabled = true;
					cbFullscreenOrHigher.Visible = true;
					cbFullscreenOrLower.Enabled = true;
					cbFullscreenOrLower.Visible = true;
				}
				int count = cmbFullscreenSizes.Items.Count; 
				// Custom is selected first, so a size missing from the adapter's list falls back
				// to it. The loop then moves to the first entry whose Compare matches, including
				// Desktop for 0 x 0 and Best Fit for -1 x -1.
				cmbFullscreenSizes.SelectedIndex = 2;//custom
				for(int i=0; i<count; i++)
				{
					FSRes o = cmbFullscreenSizes.Items[i] as FSRes;
					if(o!=null && o.Compare(CFG.FullscreenWidth, CFG.FullscreenHeight))
					{
						cmbFullscreenSizes.SelectedIndex = i;
						break;
					}
				}

				// Read after the branches above, which may already have cleared the constraints.
				cbFullscreenOrHigher.Checked = ((CFG.FullscreenConstraints & DevCfgConstraints.OrHigher)!=0);
				cbFullscreenOrLower.Checked = ((CFG.FullscreenConstraints & DevCfgConstraints.OrLower)!=0);

                // Rate 0 means Desktop, and virtual fullscreen always forces it.
                if (CFG.FullscreenIsVirtual || CFG.FullscreenRate == 0)
				{
					CFG.FullscreenRate = 0;
					numFullscreenRate.Value = 0;
					numFullscreenRate.Enabled = false;
					numFullscreenRate.Visible = false;
					cbFullscreenRateOrHigher.Enabled = false;
					cbFullscreenRateOrHigher.Visible = false;
					cbFullscreenRateOrLower.Enabled = false;
					cbFullscreenRateOrLower.Visible = false;
					CFG.FullscreenRateConstraints = DevCfgConstraints.None;
				}
				else
				{
					// Clamped to 0..400, the Maximum of numFullscreenRate.
					if(CFG.FullscreenRate < 0)
						CFG.FullscreenRate = 0;
					if(CFG.FullscreenRate > 400)
						CFG.FullscreenRate = 400;

					numFullscreenRate.Value = CFG.FullscreenRate;
					numFullscreenRate.Enabled = true;
					numFullscreenRate.Visible = true;
					cbFullscreenRateOrHigher.Enabled = true;
					cbFullscreenRateOrHigher.Visible = true;
					cbFullscreenRateOrLower.Enabled = true;
					cbFullscreenRateOrLower.Visible = true;
				}
				count = cmbFullscreenRates.Items.Count; 
				// Custom is the fallback when the rate is not in the adapter's list. Rate 0 finds
				// Desktop at index 0.
				cmbFullscreenRates.SelectedIndex = 1;//custom
				for(int i=0; i<count; i++)
				{
					FSRate o = cmbFullscreenRates.Items[i] as FSRate;
					if(o!=null && o.Compare(CFG.FullscreenRate))
					{
						cmbFullscreenRates.SelectedIndex = i;
						break;
					}
				}
				cbFullscreenRateOrHigher.Checked = ((CFG.FullscreenRateConstraints & DevCfgConstraints.OrHigher)!=0);
				cbFullscreenRateOrLower.Checked = ((CFG.FullscreenRateConstraints & DevCfgConstraints.OrLower)!=0);
			}
			finally
			{
				EndUpdate();
			}
		}

		private void cmbFullscreenSizes_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// "Custom" is a string, so the cast yields null.
				FSRes o = cmbFullscreenSizes.SelectedItem as FSRes;
				if(o != null)
				{
					// Desktop and Best Fit store their 0 x 0 and -1 x -1 codes, and
					// SetupFullscreen then hides the numeric boxes and clears the constraints.
					CFG.FullscreenWidth = o.Width;
					CFG.FullscreenHeight = o.Height;
				}
				else if(CFG.FullscreenWidth <= 0)
				{
					// Switching to "Custom" from Desktop or Best Fit needs a concrete size first.
					// Otherwise SetupFullscreen would see the sentinel again and jump back. Only
					// the width is tested.
					CFG.FullscreenWidth = 1280;
					CFG.FullscreenHeight = 1024;
				}
				// For example, picking Custom while Desktop is stored gives 1280 x 1024, which
				// takes the explicit branch and leaves Custom selected unless the adapter lists
				// that mode.
				SetupFullscreen();
			}
			finally
			{
				EndUpdate();
			}
		}

		private void cmbFullscreenRates_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				FSRate o = cmbFullscreenRates.SelectedItem as FSRate;
				if(o != null)
				{
					// Desktop stores 0 Hz, and SetupFullscreen then hides the rate box and clears
					// the rate constraints.
					CFG.FullscreenRate = o.Rate;
				}
				else if(CFG.FullscreenRate <= 0)
				{
					// Same as for the size: "Custom" from Desktop starts at 60 Hz, so the explicit
					// branch is taken.
					CFG.FullscreenRate = 60;
				}
				SetupFullscreen();
			}
			finally
			{
				EndUpdate();
			}
		}

		private void numFullscreenWidth_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// Typing 0 here counts as Desktop: SetupFullscreen zeroes the height as well and
				// hides both boxes.
				CFG.FullscreenWidth = (int)numFullscreenWidth.Value;
				SetupFullscreen();
			}
			finally
			{
				EndUpdate();
			}
		}

		private void numFullscreenHeight_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// As with the width, a height of 0 switches the pair to Desktop.
				CFG.FullscreenHeight = (int)numFullscreenHeight.Value;
				SetupFullscreen();
			}
			finally
			{
				EndUpdate();
			}
		}

		private void numFullscreenRate_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// A rate of 0 switches to Desktop and hides the box along with the rate
				// constraints.
				CFG.FullscreenRate = (int)numFullscreenRate.Value;
				SetupFullscreen();
			}
			finally
			{
				EndUpdate();
			}
		}

        private void cbFullscreenConstraints_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// Only the sender's bit changes. SetupFullscreen then re-syncs the boxes and
				// clears both bits again while a Desktop or Best Fit code is stored.
				if(sender == cbFullscreenOrLower)
				{
					if(cbFullscreenOrLower.Checked)
						CFG.FullscreenConstraints |= DevCfgConstraints.OrLower;
					else
						CFG.FullscreenConstraints &= ~DevCfgConstraints.OrLower;
				}
                else if (sender == cbFullscreenOrHigher)
				{
					if(cbFullscreenOrHigher.Checked)
                        CFG.FullscreenConstraints |= DevCfgConstraints.OrHigher;
					else
                        CFG.FullscreenConstraints &= ~DevCfgConstraints.OrHigher;
				}
				SetupFullscreen();
			}
			finally
			{
				EndUpdate();
			}
		}

		private void cbFullscreenRateConstraints_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
                // Follows the same scheme as the resolution constraints, applied to
                // FullscreenRateConstraints.
                if (sender == cbFullscreenRateOrLower)
				{
                    if (cbFullscreenRateOrLower.Checked)
                        CFG.FullscreenRateConstraints |= DevCfgConstraints.OrLower;
					else
                        CFG.FullscreenRateConstraints &= ~DevCfgConstraints.OrLower;
				}
                else if (sender == cbFullscreenRateOrHigher)
				{
                    if (cbFullscreenRateOrHigher.Checked)
                        CFG.FullscreenRateConstraints |= DevCfgConstraints.OrHigher;
					else
                        CFG.FullscreenRateConstraints &= ~DevCfgConstraints.OrHigher;
				}
				SetupFullscreen();
			}
			finally
			{
				EndUpdate();
			}
		}

		private void cbSizeFsVirtual_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				// Turning this on makes SetupFullscreen rewrite both the size and the rate to
				// their Desktop codes.
				CFG.FullscreenIsVirtual = cbSizeFsVirtual.Checked;
				SetupFullscreen();
			}
			finally
			{
				EndUpdate();
			}
		}
		#endregion


		#region IConfigEditor Members

		/// <summary>
		/// In override mode, only the flagged fields of the edited clone are written into the
		/// overrides, and the OverrideDevCfg itself is returned. In plain mode the edited clone is
		/// returned.
		/// </summary>
		public object Deactivate()
		{
            if (overrideDevCfg != null)
            {
                overrideDevCfg.overrides.Override(CFG, overrideDevCfg.fields);
                return overrideDevCfg;
            }
            else if (format != null)
            {
                // Only the render size is copied back, so every other setting edited on the page
                // is left out of the result.
                format.Width = CFG.SizeWidth;
                format.Height = CFG.SizeHeight;
                return format;
            }
            else
                return this.Config;
		}

		/// <summary>
		/// Accepts a DevCfg, an OverrideDevCfg or the project's CFG_Format and throws ArgumentException for anything else. In
		/// the override case the field is set before Config, because the setup reads it.
		/// </summary>
		public void Activate(object data)
		{
		    // The format cast comes first so the later branches can test it, and it is null for
		    // any other type.
		    format = data as Zalrafen.Kernel.Sys.ProjectConfig.CFG_Format;
		    if (data is DevCfg)
		    {
		        this.Config = (DevCfg) data;
		        overrideDevCfg = null;
		    }
		    else if (format != null)
		    {
		        // The project's Format keeps only the size: it is edited as a device configuration of that size.
		        overrideDevCfg = null;
		        // Every field but the size keeps whatever a new DevCfg starts with.
		        this.Config = new DevCfg { SizeWidth = format.Width, SizeHeight = format.Height };
		    }
		    else if (data is OverrideDevCfg)
		    {
		        overrideDevCfg = (OverrideDevCfg) data;
		        // The controls show the merged result. In the code shown, the overrides themselves
		        // change only in cbo_CheckStateChanged, Reset and Deactivate.
		        this.Config = overrideDevCfg.GetResult();
		    }
		    else
		        throw new ArgumentException("No Config Data");
		}


		/// <summary>
		/// Reloads through Config so every control reflects the reset values. Does nothing before
		/// the first Activate.
		/// </summary>
		public void Reset()
		{
		    if (overrideDevCfg != null)
		    {
		        // Resets the override object itself, and the following GetResult reloads its
		        // merged values.
		        overrideDevCfg.Reset();
		        this.Config = overrideDevCfg.GetResult();
		    }
		    else if (CFG != null)
		    {
		        CFG.Reset();
		        // The setter clones the reset CFG, so CFG is replaced by a fresh copy and every
		        // control is re-synced.
		        this.Config = CFG;
		    }
		}

		#endregion

	    private void SetupOptions()
		{
			BeginUpdate();
			try
			{
				// The pointer flag is the only setting in the Options group.
				cbPointer.Checked = CFG.ShowPointer;
			}
			finally
			{
				EndUpdate();
			}
		}

		private void cbPointer_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				CFG.ShowPointer = cbPointer.Checked;
			}
			finally
			{
				EndUpdate();
			}
		}

		private void cbBorder_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0)
				return;
			BeginUpdate();
			try
			{
				CFG.Border = cbBorder.Checked;
                // Called to show or hide the color picker to match the flag.
                SetupFullscreen();
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// No update bracket is needed here, since this only stores the color and triggers no other
		/// handler.
		/// </summary>
		private void borderColor_ColorSelected(object sender, EventArgs e)
		{
			if(updating > 0)
				return;
            CFG.BorderColor = borderColor.SelectedColor;
		}

        #region Override / Per View Configuration

        /// <summary>
        /// The setter stores a clone, so the caller's object is untouched until Deactivate.
        /// SetupOverrideMode runs first to set Enabled states. SetupAdapter runs before the
        /// fullscreen and multisampling setup because it fills their combos for currAdapter.
        /// </summary>
        private Zalrafen.Kernel.Gfx.DevCfg Config
        {
            get { return CFG; }
            set
            {
                // A null value throws here, before any setup runs.
                CFG = (Zalrafen.Kernel.Gfx.DevCfg)value.Clone();
                SetupOverrideMode();
                SetupAdapter();
                // The remaining steps read CFG and may normalize it, for example SetupFullscreen
                // rewriting a mixed size code.
                SetupSize();
                SetupPlacement();
                SetupPlacementFS();
                SetupFullscreen();
                SetupMultisampling();
                SetupOptions();
            }
        }

        /// <summary>
        /// The adapter the resolution, rate and multisampling lists were built for.
        /// </summary>
        private int currAdapter = 0;
        /// <summary>
        /// Filled once in the constructor, either from Presets.xml or from the embedded fallback
        /// list.
        /// </summary>
        private SizePresets sizePresets;
        /// <summary>
        /// Null means plain mode, with no override boxes shown.
        /// </summary>
        private OverrideDevCfg overrideDevCfg;
        /// <summary>The project's Format when the page edits one (ProjectConfig's Format entry), else null.</summary>
        private Zalrafen.Kernel.Sys.ProjectConfig.CFG_Format format;
        #endregion

    }
}
