/*
 * Edits a graphics device configuration on three tabs: render size and window placement;
 * fullscreen resolution, rate, placement and border; adapter, back buffers, multisampling and
 * pointer. Activate stores a clone of the given DevCfg in CFG and runs the Setup methods, which
 * normalize CFG and push it into the controls; Deactivate returns CFG. Each event handler writes
 * one change into CFG, then calls the matching Setup method to clamp values, clear dependent flags
 * and refresh the controls. The updating counter makes every handler return early while code sets
 * control values, so refreshes never feed back into CFG.
 */
namespace Zalrafen.Config
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Activate must run before the user edits anything: CFG stays null until then, every handler
	/// reads it, and the constructor only fills lists without selecting anything.
	/// </summary>
	public class DevCfgControl : System.Windows.Forms.UserControl, Zalrafen.Kernel.IConfigEditor
	{
		private System.Windows.Forms.ComboBox cmbSizePresets;
		private Syncfusion.Windows.Forms.Tools.NumericUpDownExt numSizeWidth;
		private Syncfusion.Windows.Forms.Tools.NumericUpDownExt numSizeHeight;
		private System.Windows.Forms.GroupBox gbSize;
		private System.Windows.Forms.ComboBox cmbFullscreenSizes;
		private System.Windows.Forms.CheckBox cbFullscreenOrLower;
		private System.Windows.Forms.CheckBox cbFullscreenOrHigher;
		private Syncfusion.Windows.Forms.Tools.NumericUpDownExt numFullscreenHeight;
		private Syncfusion.Windows.Forms.Tools.NumericUpDownExt numFullscreenWidth;
		private System.Windows.Forms.GroupBox gbAdapter;
		private System.Windows.Forms.ComboBox cmbAdapter;	
		private System.Windows.Forms.RadioButton cbPlacementTL;
		private System.Windows.Forms.RadioButton cbPlacementTR;
		private System.Windows.Forms.RadioButton cbPlacementMR;
		private System.Windows.Forms.RadioButton cbPlacementML;
		private System.Windows.Forms.RadioButton cbPlacementBL;
		private System.Windows.Forms.RadioButton cbPlacementBR;
		private System.Windows.Forms.CheckBox cbSizeWinShrinkable;
		private System.Windows.Forms.CheckBox cbSizeWinKeepAspect;
		private System.Windows.Forms.CheckBox cbSizeWinEnlargable;
		private System.Windows.Forms.CheckBox cbSizeFsShrinkable;
		private System.Windows.Forms.CheckBox cbSizeFsEnlargable;
		private System.Windows.Forms.CheckBox cbSizeFsKeepAspect;
		private System.Windows.Forms.ComboBox cmbFullscreenRates;
		private Syncfusion.Windows.Forms.Tools.NumericUpDownExt numFullscreenRate;
		private System.Windows.Forms.GroupBox gbFullscreenRes;
		private System.Windows.Forms.CheckBox cbFullscreenRateOrHigher;
		private System.Windows.Forms.CheckBox cbFullscreenRateOrLower;
		private System.Windows.Forms.GroupBox gbSizeWindowMode;
		private System.Windows.Forms.GroupBox gbSizeFullscreenMode;
		private System.Windows.Forms.Label lbPlacement;
		private System.Windows.Forms.RadioButton cbPlacementMC;
		private System.Windows.Forms.RadioButton cbPlacementTC;
		private System.Windows.Forms.RadioButton cbPlacementBC;
		private System.Windows.Forms.GroupBox gbMultisampling;
		private System.Windows.Forms.ComboBox cmbMultisampling;
		private Syncfusion.Windows.Forms.Tools.NumericUpDownExt numMultisampling;
		private System.Windows.Forms.CheckBox cbMultisamplingOrHigher;
		private System.Windows.Forms.CheckBox cbMultisamplingOrLower;
		private Syncfusion.Windows.Forms.Tools.TabControlAdv tabs;
		private Syncfusion.Windows.Forms.Tools.TabPageAdv tab1;
		private Syncfusion.Windows.Forms.Tools.TabPageAdv tab2;
		private Syncfusion.Windows.Forms.Tools.TabPageAdv tab3;
		private System.Windows.Forms.RadioButton cbPlacementFSTC;
		private System.Windows.Forms.RadioButton cbPlacementFSML;
		private System.Windows.Forms.RadioButton cbPlacementFSBR;
		private System.Windows.Forms.RadioButton cbPlacementFSBL;
		private System.Windows.Forms.RadioButton cbPlacementFSTR;
		private System.Windows.Forms.RadioButton cbPlacementFSMR;
		/// <summary>
		/// Taken from CFG.Adapter when a present adapter is chosen; otherwise DeviceSelector
		/// resolves it, as when "Automatic" is chosen. Resolutions, rates and multisampling modes
		/// are listed for this adapter.
		/// </summary>
		private System.Windows.Forms.RadioButton cbPlacementFSMC;
		private System.Windows.Forms.RadioButton cbPlacementFSTL;
		private System.Windows.Forms.RadioButton cbPlacementFSBC;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label lbAspectLabel;
		private System.Windows.Forms.Label lbAspect;
		private System.Windows.Forms.Label lbPixelsLabel;
		private System.Windows.Forms.Label lbPixels;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.CheckBox cbSizeFsVirtual;
		private System.Windows.Forms.GroupBox gbOptions;
		private System.Windows.Forms.CheckBox cbPointer;
		private System.Windows.Forms.CheckBox cbBorder;
		private Syncfusion.Windows.Forms.ColorPickerButton borderColor;
		private System.Windows.Forms.ComboBox cbBackbufferCount;
		private System.Windows.Forms.Label lBackbufferCount;

		/// <summary>
		/// Working copy that all handlers and Setup methods read and write; it is also the object
		/// Deactivate hands back.
		/// </summary>
		Zalrafen.Kernel.Gfx.DevCfg CFG;

		/// <summary>
		/// The setter stores value.Clone(), not value, so edits land on the object held in CFG; the
		/// getter returns that same CFG instance without cloning again.
		/// </summary>
		private Zalrafen.Kernel.Gfx.DevCfg Config
		{
			get => CFG;
            set {
				CFG = (Zalrafen.Kernel.Gfx.DevCfg)value.Clone();
				// SetupAdapter runs first because it sets currAdapter and fills the resolution,
				// rate and multisampling lists that SetupFullscreen and SetupMultisampling search;
				// it already calls those two, so they run a second time below on the same CFG.
				SetupAdapter();

				SetupSize();
				SetupPlacement();
				SetupPlacementFS();			
				SetupFullscreen();
				SetupMultisampling();
				SetupOptions();
			}
		}

		/// <summary>
		/// A counter rather than a flag so nested pairs work: a handler raises it to 1, the Setup
		/// method it calls raises it to 2 and back to 1, and only the handler's own EndUpdate
		/// returns it to 0, keeping events muted until the outermost step ends.
		/// </summary>
		int updating = 0;
		/// <summary>
		/// Unlike CFG.Adapter, which keeps -1 for Automatic or a slot number with no adapter behind
		/// it, this is the index handed to the DeviceSelector lookups; it is 0 before the first
		/// SetupAdapter.
		/// </summary>
		int currAdapter = 0;
		/// <summary>
		/// Loaded once in the constructor; its List fills the preset combo after the "Custom"
		/// entry.
		/// </summary>
		SizePresets sizePresets;

		public DevCfgControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// The designer filled this combo with the strings "1", "2" and "3"; they are replaced
			// by ints because the handler unboxes SelectedItem with (int), which a string item
			// would fail, and SetupAdapter selects by an int value.
			this.cbBackbufferCount.Items.Clear();
			this.cbBackbufferCount.Items.Add(1);
			this.cbBackbufferCount.Items.Add(2);
			this.cbBackbufferCount.Items.Add(3);

			// Only lists that need no config are filled here; the resolution, rate and
			// multisampling lists depend on currAdapter and are filled by SetupAdapter once a
			// config arrives.
			FillSizePresets();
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
			base.Dispose(disposing);
		}

		/// <summary>
		/// Every caller pairs this with EndUpdate in a finally block, so an exception inside cannot
		/// leave the counter raised and silence all handlers for good.
		/// </summary>
		void BeginUpdate()
		{
			updating++;
		}

		void EndUpdate()
		{
			updating--;
		}

		#region Designer

		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Builds the three tabs and wires each input control to its handler. The numeric boxes
		/// send both ValueChanged and Leave to the same handler, so the value is read again when
		/// focus leaves the box. Their Maximum of 24000 for sizes and 400 for the rate matches the
		/// clamps in SetupFullscreen.
		/// </summary>
		private void InitializeComponent() {
			this.cmbSizePresets = new System.Windows.Forms.ComboBox();
			this.numSizeWidth = new Syncfusion.Windows.Forms.Tools.NumericUpDownExt();
			this.numSizeHeight = new Syncfusion.Windows.Forms.Tools.NumericUpDownExt();
			this.cbSizeWinShrinkable = new System.Windows.Forms.CheckBox();
			this.cbSizeWinKeepAspect = new System.Windows.Forms.CheckBox();
			this.cbSizeWinEnlargable = new System.Windows.Forms.CheckBox();
			this.gbSize = new System.Windows.Forms.GroupBox();
			this.lbPixels = new System.Windows.Forms.Label();
			this.lbAspectLabel = new System.Windows.Forms.Label();
			this.lbAspect = new System.Windows.Forms.Label();
			this.lbPixelsLabel = new System.Windows.Forms.Label();
			this.cmbFullscreenSizes = new System.Windows.Forms.ComboBox();
			this.cbPlacementTC = new System.Windows.Forms.RadioButton();
			this.cbPlacementTL = new System.Windows.Forms.RadioButton();
			this.numFullscreenHeight = new Syncfusion.Windows.Forms.Tools.NumericUpDownExt();
			this.numFullscreenWidth = new Syncfusion.Windows.Forms.Tools.NumericUpDownExt();
			this.cbFullscreenOrLower = new System.Windows.Forms.CheckBox();
			this.cbFullscreenOrHigher = new System.Windows.Forms.CheckBox();
			this.cbPlacementTR = new System.Windows.Forms.RadioButton();
			this.cbPlacementMR = new System.Windows.Forms.RadioButton();
			this.cbPlacementMC = new System.Windows.Forms.RadioButton();
			this.cbPlacementML = new System.Windows.Forms.RadioButton();
			this.cbPlacementBL = new System.Windows.Forms.RadioButton();
			this.cbPlacementBC = new System.Windows.Forms.RadioButton();
			this.cbPlacementBR = new System.Windows.Forms.RadioButton();
			this.gbAdapter = new System.Windows.Forms.GroupBox();
			this.lBackbufferCount = new System.Windows.Forms.Label();
			this.cmbAdapter = new System.Windows.Forms.ComboBox();
			this.cbBackbufferCount = new System.Windows.Forms.ComboBox();
			this.cbSizeFsShrinkable = new System.Windows.Forms.CheckBox();
			this.cbSizeFsEnlargable = new System.Windows.Forms.CheckBox();
			this.cbSizeFsKeepAspect = new System.Windows.Forms.CheckBox();
			this.cmbFullscreenRates = new System.Windows.Forms.ComboBox();
			this.numFullscreenRate = new Syncfusion.Windows.Forms.Tools.NumericUpDownExt();
			this.gbFullscreenRes = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this.cbFullscreenRateOrHigher = new System.Windows.Forms.CheckBox();
			this.cbFullscreenRateOrLower = new System.Windows.Forms.CheckBox();
			this.lbPlacement = new System.Windows.Forms.Label();
			this.gbSizeFullscreenMode = new System.Windows.Forms.GroupBox();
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
			this.gbMultisampling = new System.Windows.Forms.GroupBox();
			this.cbMultisamplingOrHigher = new System.Windows.Forms.CheckBox();
			this.cbMultisamplingOrLower = new System.Windows.Forms.CheckBox();
			this.numMultisampling = new Syncfusion.Windows.Forms.Tools.NumericUpDownExt();
			this.cmbMultisampling = new System.Windows.Forms.ComboBox();
			this.tabs = new Syncfusion.Windows.Forms.Tools.TabControlAdv();
			this.tab1 = new Syncfusion.Windows.Forms.Tools.TabPageAdv();
			this.tab2 = new Syncfusion.Windows.Forms.Tools.TabPageAdv();
			this.borderColor = new Syncfusion.Windows.Forms.ColorPickerButton();
			this.cbSizeFsVirtual = new System.Windows.Forms.CheckBox();
			this.tab3 = new Syncfusion.Windows.Forms.Tools.TabPageAdv();
			this.gbOptions = new System.Windows.Forms.GroupBox();
			this.cbPointer = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.numSizeWidth)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSizeHeight)).BeginInit();
			this.gbSize.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numFullscreenHeight)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numFullscreenWidth)).BeginInit();
			this.gbAdapter.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numFullscreenRate)).BeginInit();
			this.gbFullscreenRes.SuspendLayout();
			this.gbSizeFullscreenMode.SuspendLayout();
			this.gbSizeWindowMode.SuspendLayout();
			this.gbMultisampling.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numMultisampling)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.tabs)).BeginInit();
			this.tabs.SuspendLayout();
			this.tab1.SuspendLayout();
			this.tab2.SuspendLayout();
			this.tab3.SuspendLayout();
			this.gbOptions.SuspendLayout();
			this.SuspendLayout();
			// 
			// cmbSizePresets
			// 
			this.cmbSizePresets.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbSizePresets.DropDownWidth = 180;
			this.cmbSizePresets.Location = new System.Drawing.Point(8, 24);
			this.cmbSizePresets.MaxDropDownItems = 25;
			this.cmbSizePresets.Name = "cmbSizePresets";
			this.cmbSizePresets.Size = new System.Drawing.Size(180, 21);
			this.cmbSizePresets.TabIndex = 0;
			this.cmbSizePresets.SelectedIndexChanged += new System.EventHandler(this.cmbSizePresets_SelectedIndexChanged);
			// 
			// numSizeWidth
			// 
			this.numSizeWidth.BorderColor = System.Drawing.Color.Black;
			this.numSizeWidth.Location = new System.Drawing.Point(8, 48);
			this.numSizeWidth.Maximum = new Decimal(new int[] {
                                                                  24000,
                                                                  0,
                                                                  0,
                                                                  0});
			this.numSizeWidth.Name = "numSizeWidth";
			this.numSizeWidth.Size = new System.Drawing.Size(64, 20);
			this.numSizeWidth.TabIndex = 1;
			this.numSizeWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numSizeWidth.ThemesEnabled = true;
			this.numSizeWidth.Leave += new System.EventHandler(this.numSizeWidth_ValueChanged);
			this.numSizeWidth.ValueChanged += new System.EventHandler(this.numSizeWidth_ValueChanged);
			// 
			// numSizeHeight
			// 
			this.numSizeHeight.BorderColor = System.Drawing.Color.Black;
			this.numSizeHeight.Location = new System.Drawing.Point(72, 48);
			this.numSizeHeight.Maximum = new Decimal(new int[] {
                                                                   24000,
                                                                   0,
                                                                   0,
                                                                   0});
			this.numSizeHeight.Name = "numSizeHeight";
			this.numSizeHeight.Size = new System.Drawing.Size(64, 20);
			this.numSizeHeight.TabIndex = 2;
			this.numSizeHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numSizeHeight.ThemesEnabled = true;
			this.numSizeHeight.Leave += new System.EventHandler(this.numSizeHeight_ValueChanged);
			this.numSizeHeight.ValueChanged += new System.EventHandler(this.numSizeHeight_ValueChanged);
			// 
			// cbSizeWinShrinkable
			// 
			this.cbSizeWinShrinkable.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbSizeWinShrinkable.Location = new System.Drawing.Point(16, 24);
			this.cbSizeWinShrinkable.Name = "cbSizeWinShrinkable";
			this.cbSizeWinShrinkable.Size = new System.Drawing.Size(88, 16);
			this.cbSizeWinShrinkable.TabIndex = 10;
			this.cbSizeWinShrinkable.Text = "Shrinkable";
			this.cbSizeWinShrinkable.CheckedChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
			// 
			// cbSizeWinKeepAspect
			// 
			this.cbSizeWinKeepAspect.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbSizeWinKeepAspect.Location = new System.Drawing.Point(16, 56);
			this.cbSizeWinKeepAspect.Name = "cbSizeWinKeepAspect";
			this.cbSizeWinKeepAspect.Size = new System.Drawing.Size(88, 16);
			this.cbSizeWinKeepAspect.TabIndex = 12;
			this.cbSizeWinKeepAspect.Text = "Keep Aspect";
			this.cbSizeWinKeepAspect.CheckedChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
			// 
			// cbSizeWinEnlargable
			// 
			this.cbSizeWinEnlargable.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbSizeWinEnlargable.Location = new System.Drawing.Point(16, 40);
			this.cbSizeWinEnlargable.Name = "cbSizeWinEnlargable";
			this.cbSizeWinEnlargable.Size = new System.Drawing.Size(88, 16);
			this.cbSizeWinEnlargable.TabIndex = 11;
			this.cbSizeWinEnlargable.Text = "Enlargable";
			this.cbSizeWinEnlargable.CheckedChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
			// 
			// gbSize
			// 
			this.gbSize.Controls.Add(this.lbPixels);
			this.gbSize.Controls.Add(this.lbAspectLabel);
			this.gbSize.Controls.Add(this.cmbSizePresets);
			this.gbSize.Controls.Add(this.numSizeHeight);
			this.gbSize.Controls.Add(this.numSizeWidth);
			this.gbSize.Controls.Add(this.lbAspect);
			this.gbSize.Controls.Add(this.lbPixelsLabel);
			this.gbSize.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.gbSize.Location = new System.Drawing.Point(8, 8);
			this.gbSize.Name = "gbSize";
			this.gbSize.Size = new System.Drawing.Size(256, 112);
			this.gbSize.TabIndex = 3;
			this.gbSize.TabStop = false;
			this.gbSize.Text = "Render Size";
			// 
			// lbPixels
			// 
			this.lbPixels.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lbPixels.Location = new System.Drawing.Point(56, 88);
			this.lbPixels.Name = "lbPixels";
			this.lbPixels.Size = new System.Drawing.Size(80, 16);
			this.lbPixels.TabIndex = 3;
			this.lbPixels.Text = "0";
			this.lbPixels.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// lbAspectLabel
			// 
			this.lbAspectLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lbAspectLabel.Location = new System.Drawing.Point(8, 72);
			this.lbAspectLabel.Name = "lbAspectLabel";
			this.lbAspectLabel.Size = new System.Drawing.Size(48, 16);
			this.lbAspectLabel.TabIndex = 2;
			this.lbAspectLabel.Text = "Aspect:";
			this.lbAspectLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// lbAspect
			// 
			this.lbAspect.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lbAspect.Location = new System.Drawing.Point(56, 72);
			this.lbAspect.Name = "lbAspect";
			this.lbAspect.Size = new System.Drawing.Size(80, 16);
			this.lbAspect.TabIndex = 2;
			this.lbAspect.Text = "0:0";
			this.lbAspect.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// lbPixelsLabel
			// 
			this.lbPixelsLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lbPixelsLabel.Location = new System.Drawing.Point(8, 88);
			this.lbPixelsLabel.Name = "lbPixelsLabel";
			this.lbPixelsLabel.Size = new System.Drawing.Size(48, 16);
			this.lbPixelsLabel.TabIndex = 2;
			this.lbPixelsLabel.Text = "Pixels:";
			this.lbPixelsLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// cmbFullscreenSizes
			// 
			this.cmbFullscreenSizes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbFullscreenSizes.Location = new System.Drawing.Point(8, 24);
			this.cmbFullscreenSizes.Name = "cmbFullscreenSizes";
			this.cmbFullscreenSizes.Size = new System.Drawing.Size(128, 21);
			this.cmbFullscreenSizes.TabIndex = 0;
			this.cmbFullscreenSizes.SelectedIndexChanged += new System.EventHandler(this.cmbFullscreenSizes_SelectedIndexChanged);
			// 
			// cbPlacementTC
			// 
			this.cbPlacementTC.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementTC.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementTC.Location = new System.Drawing.Point(216, 24);
			this.cbPlacementTC.Name = "cbPlacementTC";
			this.cbPlacementTC.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementTC.TabIndex = 21;
			this.cbPlacementTC.TabStop = true;
			this.cbPlacementTC.CheckedChanged += new System.EventHandler(this.cbPlacement_CheckedChanged);
			// 
			// cbPlacementTL
			// 
			this.cbPlacementTL.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementTL.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementTL.Location = new System.Drawing.Point(200, 24);
			this.cbPlacementTL.Name = "cbPlacementTL";
			this.cbPlacementTL.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementTL.TabIndex = 20;
			this.cbPlacementTL.TabStop = true;
			this.cbPlacementTL.CheckedChanged += new System.EventHandler(this.cbPlacement_CheckedChanged);
			// 
			// numFullscreenHeight
			// 
			this.numFullscreenHeight.BorderColor = System.Drawing.Color.Black;
			this.numFullscreenHeight.Location = new System.Drawing.Point(72, 48);
			this.numFullscreenHeight.Maximum = new Decimal(new int[] {
                                                                         24000,
                                                                         0,
                                                                         0,
                                                                         0});
			this.numFullscreenHeight.Name = "numFullscreenHeight";
			this.numFullscreenHeight.Size = new System.Drawing.Size(64, 20);
			this.numFullscreenHeight.TabIndex = 2;
			this.numFullscreenHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numFullscreenHeight.ThemesEnabled = true;
			this.numFullscreenHeight.Leave += new System.EventHandler(this.numFullscreenHeight_ValueChanged);
			this.numFullscreenHeight.ValueChanged += new System.EventHandler(this.numFullscreenHeight_ValueChanged);
			// 
			// numFullscreenWidth
			// 
			this.numFullscreenWidth.BorderColor = System.Drawing.Color.Black;
			this.numFullscreenWidth.Location = new System.Drawing.Point(8, 48);
			this.numFullscreenWidth.Maximum = new Decimal(new int[] {
                                                                        24000,
                                                                        0,
                                                                        0,
                                                                        0});
			this.numFullscreenWidth.Name = "numFullscreenWidth";
			this.numFullscreenWidth.Size = new System.Drawing.Size(64, 20);
			this.numFullscreenWidth.TabIndex = 1;
			this.numFullscreenWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numFullscreenWidth.ThemesEnabled = true;
			this.numFullscreenWidth.Leave += new System.EventHandler(this.numFullscreenWidth_ValueChanged);
			this.numFullscreenWidth.ValueChanged += new System.EventHandler(this.numFullscreenWidth_ValueChanged);
			// 
			// cbFullscreenOrLower
			// 
			this.cbFullscreenOrLower.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbFullscreenOrLower.Location = new System.Drawing.Point(8, 72);
			this.cbFullscreenOrLower.Name = "cbFullscreenOrLower";
			this.cbFullscreenOrLower.Size = new System.Drawing.Size(72, 16);
			this.cbFullscreenOrLower.TabIndex = 3;
			this.cbFullscreenOrLower.Text = "or Smaller";
			this.cbFullscreenOrLower.CheckedChanged += new System.EventHandler(this.cbFullscreenConstraints_CheckedChanged);
			// 
			// cbFullscreenOrHigher
			// 
			this.cbFullscreenOrHigher.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbFullscreenOrHigher.Location = new System.Drawing.Point(8, 88);
			this.cbFullscreenOrHigher.Name = "cbFullscreenOrHigher";
			this.cbFullscreenOrHigher.Size = new System.Drawing.Size(64, 16);
			this.cbFullscreenOrHigher.TabIndex = 4;
			this.cbFullscreenOrHigher.Text = "or Larger";
			this.cbFullscreenOrHigher.CheckedChanged += new System.EventHandler(this.cbFullscreenConstraints_CheckedChanged);
			// 
			// cbPlacementTR
			// 
			this.cbPlacementTR.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementTR.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementTR.Location = new System.Drawing.Point(232, 24);
			this.cbPlacementTR.Name = "cbPlacementTR";
			this.cbPlacementTR.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementTR.TabIndex = 22;
			this.cbPlacementTR.TabStop = true;
			this.cbPlacementTR.CheckedChanged += new System.EventHandler(this.cbPlacement_CheckedChanged);
			// 
			// cbPlacementMR
			// 
			this.cbPlacementMR.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementMR.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementMR.Location = new System.Drawing.Point(232, 40);
			this.cbPlacementMR.Name = "cbPlacementMR";
			this.cbPlacementMR.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementMR.TabIndex = 25;
			this.cbPlacementMR.TabStop = true;
			this.cbPlacementMR.CheckedChanged += new System.EventHandler(this.cbPlacement_CheckedChanged);
			// 
			// cbPlacementMC
			// 
			this.cbPlacementMC.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementMC.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementMC.Location = new System.Drawing.Point(216, 40);
			this.cbPlacementMC.Name = "cbPlacementMC";
			this.cbPlacementMC.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementMC.TabIndex = 24;
			this.cbPlacementMC.TabStop = true;
			this.cbPlacementMC.CheckedChanged += new System.EventHandler(this.cbPlacement_CheckedChanged);
			// 
			// cbPlacementML
			// 
			this.cbPlacementML.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementML.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementML.Location = new System.Drawing.Point(200, 40);
			this.cbPlacementML.Name = "cbPlacementML";
			this.cbPlacementML.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementML.TabIndex = 23;
			this.cbPlacementML.TabStop = true;
			this.cbPlacementML.CheckedChanged += new System.EventHandler(this.cbPlacement_CheckedChanged);
			// 
			// cbPlacementBL
			// 
			this.cbPlacementBL.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementBL.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementBL.Location = new System.Drawing.Point(200, 56);
			this.cbPlacementBL.Name = "cbPlacementBL";
			this.cbPlacementBL.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementBL.TabIndex = 26;
			this.cbPlacementBL.TabStop = true;
			this.cbPlacementBL.CheckedChanged += new System.EventHandler(this.cbPlacement_CheckedChanged);
			// 
			// cbPlacementBC
			// 
			this.cbPlacementBC.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementBC.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementBC.Location = new System.Drawing.Point(216, 56);
			this.cbPlacementBC.Name = "cbPlacementBC";
			this.cbPlacementBC.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementBC.TabIndex = 27;
			this.cbPlacementBC.TabStop = true;
			this.cbPlacementBC.CheckedChanged += new System.EventHandler(this.cbPlacement_CheckedChanged);
			// 
			// cbPlacementBR
			// 
			this.cbPlacementBR.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementBR.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementBR.Location = new System.Drawing.Point(232, 56);
			this.cbPlacementBR.Name = "cbPlacementBR";
			this.cbPlacementBR.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementBR.TabIndex = 28;
			this.cbPlacementBR.TabStop = true;
			this.cbPlacementBR.CheckedChanged += new System.EventHandler(this.cbPlacement_CheckedChanged);
			// 
			// gbAdapter
			// 
			this.gbAdapter.Controls.Add(this.lBackbufferCount);
			this.gbAdapter.Controls.Add(this.cmbAdapter);
			this.gbAdapter.Controls.Add(this.cbBackbufferCount);
			this.gbAdapter.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.gbAdapter.Location = new System.Drawing.Point(8, 8);
			this.gbAdapter.Name = "gbAdapter";
			this.gbAdapter.Size = new System.Drawing.Size(256, 80);
			this.gbAdapter.TabIndex = 5;
			this.gbAdapter.TabStop = false;
			this.gbAdapter.Text = "Adapter";
			// 
			// lBackbufferCount
			// 
			this.lBackbufferCount.Location = new System.Drawing.Point(8, 48);
			this.lBackbufferCount.Name = "lBackbufferCount";
			this.lBackbufferCount.Size = new System.Drawing.Size(100, 24);
			this.lBackbufferCount.TabIndex = 14;
			this.lBackbufferCount.Text = "Backbuffer Count";
			this.lBackbufferCount.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// cmbAdapter
			// 
			this.cmbAdapter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbAdapter.Location = new System.Drawing.Point(8, 24);
			this.cmbAdapter.MaxDropDownItems = 9;
			this.cmbAdapter.Name = "cmbAdapter";
			this.cmbAdapter.Size = new System.Drawing.Size(240, 21);
			this.cmbAdapter.TabIndex = 0;
			this.cmbAdapter.SelectedIndexChanged += new System.EventHandler(this.cmbAdapter_SelectedIndexChanged);
			// 
			// cbBackbufferCount
			// 
			this.cbBackbufferCount.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbBackbufferCount.Items.AddRange(new object[] {
                                                                   "1",
                                                                   "2",
                                                                   "3"});
			this.cbBackbufferCount.Location = new System.Drawing.Point(112, 48);
			this.cbBackbufferCount.Name = "cbBackbufferCount";
			this.cbBackbufferCount.Size = new System.Drawing.Size(56, 21);
			this.cbBackbufferCount.TabIndex = 13;
			this.cbBackbufferCount.SelectedIndexChanged += new System.EventHandler(this.cbBackbufferCount_SelectedIndexChanged);
			// 
			// cbSizeFsShrinkable
			// 
			this.cbSizeFsShrinkable.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbSizeFsShrinkable.Location = new System.Drawing.Point(16, 24);
			this.cbSizeFsShrinkable.Name = "cbSizeFsShrinkable";
			this.cbSizeFsShrinkable.Size = new System.Drawing.Size(88, 16);
			this.cbSizeFsShrinkable.TabIndex = 10;
			this.cbSizeFsShrinkable.Text = "Shrinkable";
			this.cbSizeFsShrinkable.CheckedChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
			// 
			// cbSizeFsEnlargable
			// 
			this.cbSizeFsEnlargable.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbSizeFsEnlargable.Location = new System.Drawing.Point(16, 40);
			this.cbSizeFsEnlargable.Name = "cbSizeFsEnlargable";
			this.cbSizeFsEnlargable.Size = new System.Drawing.Size(88, 16);
			this.cbSizeFsEnlargable.TabIndex = 11;
			this.cbSizeFsEnlargable.Text = "Enlargable";
			this.cbSizeFsEnlargable.CheckedChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
			// 
			// cbSizeFsKeepAspect
			// 
			this.cbSizeFsKeepAspect.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbSizeFsKeepAspect.Location = new System.Drawing.Point(16, 56);
			this.cbSizeFsKeepAspect.Name = "cbSizeFsKeepAspect";
			this.cbSizeFsKeepAspect.Size = new System.Drawing.Size(88, 16);
			this.cbSizeFsKeepAspect.TabIndex = 12;
			this.cbSizeFsKeepAspect.Text = "Keep Aspect";
			this.cbSizeFsKeepAspect.CheckedChanged += new System.EventHandler(this.cbSizeModes_CheckedChanged);
			// 
			// cmbFullscreenRates
			// 
			this.cmbFullscreenRates.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbFullscreenRates.Location = new System.Drawing.Point(184, 24);
			this.cmbFullscreenRates.Name = "cmbFullscreenRates";
			this.cmbFullscreenRates.Size = new System.Drawing.Size(64, 21);
			this.cmbFullscreenRates.TabIndex = 5;
			this.cmbFullscreenRates.SelectedIndexChanged += new System.EventHandler(this.cmbFullscreenRates_SelectedIndexChanged);
			// 
			// numFullscreenRate
			// 
			this.numFullscreenRate.BorderColor = System.Drawing.Color.Black;
			this.numFullscreenRate.Location = new System.Drawing.Point(184, 48);
			this.numFullscreenRate.Maximum = new Decimal(new int[] {
                                                                       400,
                                                                       0,
                                                                       0,
                                                                       0});
			this.numFullscreenRate.Name = "numFullscreenRate";
			this.numFullscreenRate.Size = new System.Drawing.Size(64, 20);
			this.numFullscreenRate.TabIndex = 6;
			this.numFullscreenRate.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numFullscreenRate.ThemesEnabled = true;
			this.numFullscreenRate.Leave += new System.EventHandler(this.numFullscreenRate_ValueChanged);
			this.numFullscreenRate.ValueChanged += new System.EventHandler(this.numFullscreenRate_ValueChanged);
			// 
			// gbFullscreenRes
			// 
			this.gbFullscreenRes.Controls.Add(this.label2);
			this.gbFullscreenRes.Controls.Add(this.numFullscreenWidth);
			this.gbFullscreenRes.Controls.Add(this.numFullscreenHeight);
			this.gbFullscreenRes.Controls.Add(this.cmbFullscreenSizes);
			this.gbFullscreenRes.Controls.Add(this.cbFullscreenOrHigher);
			this.gbFullscreenRes.Controls.Add(this.cbFullscreenOrLower);
			this.gbFullscreenRes.Controls.Add(this.cmbFullscreenRates);
			this.gbFullscreenRes.Controls.Add(this.numFullscreenRate);
			this.gbFullscreenRes.Controls.Add(this.cbFullscreenRateOrHigher);
			this.gbFullscreenRes.Controls.Add(this.cbFullscreenRateOrLower);
			this.gbFullscreenRes.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.gbFullscreenRes.Location = new System.Drawing.Point(8, 8);
			this.gbFullscreenRes.Name = "gbFullscreenRes";
			this.gbFullscreenRes.Size = new System.Drawing.Size(256, 112);
			this.gbFullscreenRes.TabIndex = 10;
			this.gbFullscreenRes.TabStop = false;
			this.gbFullscreenRes.Text = "Resolution / Refresh Rate";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(144, 24);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(40, 23);
			this.label2.TabIndex = 9;
			this.label2.Text = "Rate";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// cbFullscreenRateOrHigher
			// 
			this.cbFullscreenRateOrHigher.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbFullscreenRateOrHigher.Location = new System.Drawing.Point(184, 88);
			this.cbFullscreenRateOrHigher.Name = "cbFullscreenRateOrHigher";
			this.cbFullscreenRateOrHigher.Size = new System.Drawing.Size(58, 16);
			this.cbFullscreenRateOrHigher.TabIndex = 8;
			this.cbFullscreenRateOrHigher.Text = "or More";
			this.cbFullscreenRateOrHigher.CheckedChanged += new System.EventHandler(this.cbFullscreenRateConstraints_CheckedChanged);
			// 
			// cbFullscreenRateOrLower
			// 
			this.cbFullscreenRateOrLower.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbFullscreenRateOrLower.Location = new System.Drawing.Point(184, 72);
			this.cbFullscreenRateOrLower.Name = "cbFullscreenRateOrLower";
			this.cbFullscreenRateOrLower.Size = new System.Drawing.Size(64, 16);
			this.cbFullscreenRateOrLower.TabIndex = 7;
			this.cbFullscreenRateOrLower.Text = "or Less";
			this.cbFullscreenRateOrLower.CheckedChanged += new System.EventHandler(this.cbFullscreenRateConstraints_CheckedChanged);
			// 
			// lbPlacement
			// 
			this.lbPlacement.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lbPlacement.Location = new System.Drawing.Point(152, 24);
			this.lbPlacement.Name = "lbPlacement";
			this.lbPlacement.Size = new System.Drawing.Size(56, 16);
			this.lbPlacement.TabIndex = 9;
			this.lbPlacement.Text = "Position";
			this.lbPlacement.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// gbSizeFullscreenMode
			// 
			this.gbSizeFullscreenMode.Controls.Add(this.cbPlacementFSTC);
			this.gbSizeFullscreenMode.Controls.Add(this.cbPlacementFSML);
			this.gbSizeFullscreenMode.Controls.Add(this.cbPlacementFSBR);
			this.gbSizeFullscreenMode.Controls.Add(this.cbPlacementFSBL);
			this.gbSizeFullscreenMode.Controls.Add(this.cbPlacementFSTR);
			this.gbSizeFullscreenMode.Controls.Add(this.cbPlacementFSMR);
			this.gbSizeFullscreenMode.Controls.Add(this.cbPlacementFSMC);
			this.gbSizeFullscreenMode.Controls.Add(this.cbPlacementFSTL);
			this.gbSizeFullscreenMode.Controls.Add(this.cbPlacementFSBC);
			this.gbSizeFullscreenMode.Controls.Add(this.label1);
			this.gbSizeFullscreenMode.Controls.Add(this.cbSizeFsEnlargable);
			this.gbSizeFullscreenMode.Controls.Add(this.cbSizeFsShrinkable);
			this.gbSizeFullscreenMode.Controls.Add(this.cbSizeFsKeepAspect);
			this.gbSizeFullscreenMode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.gbSizeFullscreenMode.Location = new System.Drawing.Point(8, 128);
			this.gbSizeFullscreenMode.Name = "gbSizeFullscreenMode";
			this.gbSizeFullscreenMode.Size = new System.Drawing.Size(256, 80);
			this.gbSizeFullscreenMode.TabIndex = 5;
			this.gbSizeFullscreenMode.TabStop = false;
			this.gbSizeFullscreenMode.Text = "Resize / Placement in Fullscreen Mode";
			// 
			// cbPlacementFSTC
			// 
			this.cbPlacementFSTC.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementFSTC.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementFSTC.Location = new System.Drawing.Point(216, 24);
			this.cbPlacementFSTC.Name = "cbPlacementFSTC";
			this.cbPlacementFSTC.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementFSTC.TabIndex = 21;
			this.cbPlacementFSTC.TabStop = true;
			this.cbPlacementFSTC.CheckedChanged += new System.EventHandler(this.cbPlacementFS_CheckedChanged);
			// 
			// cbPlacementFSML
			// 
			this.cbPlacementFSML.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementFSML.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementFSML.Location = new System.Drawing.Point(200, 40);
			this.cbPlacementFSML.Name = "cbPlacementFSML";
			this.cbPlacementFSML.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementFSML.TabIndex = 23;
			this.cbPlacementFSML.TabStop = true;
			this.cbPlacementFSML.CheckedChanged += new System.EventHandler(this.cbPlacementFS_CheckedChanged);
			// 
			// cbPlacementFSBR
			// 
			this.cbPlacementFSBR.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementFSBR.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementFSBR.Location = new System.Drawing.Point(232, 56);
			this.cbPlacementFSBR.Name = "cbPlacementFSBR";
			this.cbPlacementFSBR.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementFSBR.TabIndex = 28;
			this.cbPlacementFSBR.TabStop = true;
			this.cbPlacementFSBR.CheckedChanged += new System.EventHandler(this.cbPlacementFS_CheckedChanged);
			// 
			// cbPlacementFSBL
			// 
			this.cbPlacementFSBL.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementFSBL.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementFSBL.Location = new System.Drawing.Point(200, 56);
			this.cbPlacementFSBL.Name = "cbPlacementFSBL";
			this.cbPlacementFSBL.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementFSBL.TabIndex = 26;
			this.cbPlacementFSBL.TabStop = true;
			this.cbPlacementFSBL.CheckedChanged += new System.EventHandler(this.cbPlacementFS_CheckedChanged);
			// 
			// cbPlacementFSTR
			// 
			this.cbPlacementFSTR.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementFSTR.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementFSTR.Location = new System.Drawing.Point(232, 24);
			this.cbPlacementFSTR.Name = "cbPlacementFSTR";
			this.cbPlacementFSTR.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementFSTR.TabIndex = 22;
			this.cbPlacementFSTR.TabStop = true;
			this.cbPlacementFSTR.CheckedChanged += new System.EventHandler(this.cbPlacementFS_CheckedChanged);
			// 
			// cbPlacementFSMR
			// 
			this.cbPlacementFSMR.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementFSMR.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementFSMR.Location = new System.Drawing.Point(232, 40);
			this.cbPlacementFSMR.Name = "cbPlacementFSMR";
			this.cbPlacementFSMR.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementFSMR.TabIndex = 25;
			this.cbPlacementFSMR.TabStop = true;
			this.cbPlacementFSMR.CheckedChanged += new System.EventHandler(this.cbPlacementFS_CheckedChanged);
			// 
			// cbPlacementFSMC
			// 
			this.cbPlacementFSMC.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementFSMC.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementFSMC.Location = new System.Drawing.Point(216, 40);
			this.cbPlacementFSMC.Name = "cbPlacementFSMC";
			this.cbPlacementFSMC.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementFSMC.TabIndex = 24;
			this.cbPlacementFSMC.TabStop = true;
			this.cbPlacementFSMC.CheckedChanged += new System.EventHandler(this.cbPlacementFS_CheckedChanged);
			// 
			// cbPlacementFSTL
			// 
			this.cbPlacementFSTL.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementFSTL.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementFSTL.Location = new System.Drawing.Point(200, 24);
			this.cbPlacementFSTL.Name = "cbPlacementFSTL";
			this.cbPlacementFSTL.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementFSTL.TabIndex = 20;
			this.cbPlacementFSTL.TabStop = true;
			this.cbPlacementFSTL.CheckedChanged += new System.EventHandler(this.cbPlacementFS_CheckedChanged);
			// 
			// cbPlacementFSBC
			// 
			this.cbPlacementFSBC.CheckAlign = System.Drawing.ContentAlignment.TopCenter;
			this.cbPlacementFSBC.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPlacementFSBC.Location = new System.Drawing.Point(216, 56);
			this.cbPlacementFSBC.Name = "cbPlacementFSBC";
			this.cbPlacementFSBC.Size = new System.Drawing.Size(16, 16);
			this.cbPlacementFSBC.TabIndex = 27;
			this.cbPlacementFSBC.TabStop = true;
			this.cbPlacementFSBC.CheckedChanged += new System.EventHandler(this.cbPlacementFS_CheckedChanged);
			// 
			// label1
			// 
			this.label1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.label1.Location = new System.Drawing.Point(152, 24);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(56, 16);
			this.label1.TabIndex = 19;
			this.label1.Text = "Position";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// cbBorder
			// 
			this.cbBorder.Location = new System.Drawing.Point(136, 216);
			this.cbBorder.Name = "cbBorder";
			this.cbBorder.Size = new System.Drawing.Size(64, 16);
			this.cbBorder.TabIndex = 12;
			this.cbBorder.Text = "Border";
			this.cbBorder.CheckedChanged += new System.EventHandler(this.cbBorder_CheckedChanged);
			// 
			// gbSizeWindowMode
			// 
			this.gbSizeWindowMode.Controls.Add(this.cbSizeWinKeepAspect);
			this.gbSizeWindowMode.Controls.Add(this.cbSizeWinEnlargable);
			this.gbSizeWindowMode.Controls.Add(this.cbSizeWinShrinkable);
			this.gbSizeWindowMode.Controls.Add(this.cbPlacementTC);
			this.gbSizeWindowMode.Controls.Add(this.cbPlacementML);
			this.gbSizeWindowMode.Controls.Add(this.cbPlacementBR);
			this.gbSizeWindowMode.Controls.Add(this.cbPlacementBL);
			this.gbSizeWindowMode.Controls.Add(this.cbPlacementTR);
			this.gbSizeWindowMode.Controls.Add(this.cbPlacementMR);
			this.gbSizeWindowMode.Controls.Add(this.cbPlacementMC);
			this.gbSizeWindowMode.Controls.Add(this.cbPlacementTL);
			this.gbSizeWindowMode.Controls.Add(this.cbPlacementBC);
			this.gbSizeWindowMode.Controls.Add(this.lbPlacement);
			this.gbSizeWindowMode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.gbSizeWindowMode.Location = new System.Drawing.Point(8, 128);
			this.gbSizeWindowMode.Name = "gbSizeWindowMode";
			this.gbSizeWindowMode.Size = new System.Drawing.Size(256, 80);
			this.gbSizeWindowMode.TabIndex = 4;
			this.gbSizeWindowMode.TabStop = false;
			this.gbSizeWindowMode.Text = "Resize / Placement in Window Mode";
			// 
			// gbMultisampling
			// 
			this.gbMultisampling.Controls.Add(this.cbMultisamplingOrHigher);
			this.gbMultisampling.Controls.Add(this.cbMultisamplingOrLower);
			this.gbMultisampling.Controls.Add(this.numMultisampling);
			this.gbMultisampling.Controls.Add(this.cmbMultisampling);
			this.gbMultisampling.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.gbMultisampling.Location = new System.Drawing.Point(8, 96);
			this.gbMultisampling.Name = "gbMultisampling";
			this.gbMultisampling.Size = new System.Drawing.Size(256, 80);
			this.gbMultisampling.TabIndex = 6;
			this.gbMultisampling.TabStop = false;
			this.gbMultisampling.Text = "Multisampling";
			// 
			// cbMultisamplingOrHigher
			// 
			this.cbMultisamplingOrHigher.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbMultisamplingOrHigher.Location = new System.Drawing.Point(144, 51);
			this.cbMultisamplingOrHigher.Name = "cbMultisamplingOrHigher";
			this.cbMultisamplingOrHigher.Size = new System.Drawing.Size(80, 16);
			this.cbMultisamplingOrHigher.TabIndex = 13;
			this.cbMultisamplingOrHigher.Text = "or More";
			this.cbMultisamplingOrHigher.CheckedChanged += new System.EventHandler(this.cbMultisamplingConstraints_CheckedChanged);
			// 
			// cbMultisamplingOrLower
			// 
			this.cbMultisamplingOrLower.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbMultisamplingOrLower.Location = new System.Drawing.Point(80, 51);
			this.cbMultisamplingOrLower.Name = "cbMultisamplingOrLower";
			this.cbMultisamplingOrLower.Size = new System.Drawing.Size(80, 16);
			this.cbMultisamplingOrLower.TabIndex = 12;
			this.cbMultisamplingOrLower.Text = "or Less";
			this.cbMultisamplingOrLower.CheckedChanged += new System.EventHandler(this.cbMultisamplingConstraints_CheckedChanged);
			// 
			// numMultisampling
			// 
			this.numMultisampling.BorderColor = System.Drawing.Color.Black;
			this.numMultisampling.Location = new System.Drawing.Point(8, 48);
			this.numMultisampling.Maximum = new Decimal(new int[] {
                                                                      400,
                                                                      0,
                                                                      0,
                                                                      0});
			this.numMultisampling.Name = "numMultisampling";
			this.numMultisampling.Size = new System.Drawing.Size(64, 20);
			this.numMultisampling.TabIndex = 11;
			this.numMultisampling.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numMultisampling.ThemesEnabled = true;
			this.numMultisampling.Leave += new System.EventHandler(this.numMultisampling_ValueChanged);
			this.numMultisampling.ValueChanged += new System.EventHandler(this.numMultisampling_ValueChanged);
			// 
			// cmbMultisampling
			// 
			this.cmbMultisampling.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbMultisampling.Location = new System.Drawing.Point(8, 24);
			this.cmbMultisampling.Name = "cmbMultisampling";
			this.cmbMultisampling.Size = new System.Drawing.Size(160, 21);
			this.cmbMultisampling.TabIndex = 10;
			this.cmbMultisampling.SelectedIndexChanged += new System.EventHandler(this.cmbMultisampling_SelectedIndexChanged);
			// 
			// tabs
			// 
			this.tabs.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tabs.Controls.Add(this.tab1);
			this.tabs.Controls.Add(this.tab2);
			this.tabs.Controls.Add(this.tab3);
			this.tabs.Location = new System.Drawing.Point(0, 0);
			this.tabs.Name = "tabs";
			this.tabs.RotateTextWhenVertical = true;
			this.tabs.Size = new System.Drawing.Size(272, 268);
			this.tabs.TabIndex = 17;
			this.tabs.ThemesEnabled = true;
			// 
			// tab1
			// 
			this.tab1.Controls.Add(this.gbSize);
			this.tab1.Controls.Add(this.gbSizeWindowMode);
			this.tab1.Location = new System.Drawing.Point(2, 27);
			this.tab1.Name = "tab1";
			this.tab1.Size = new System.Drawing.Size(268, 239);
			this.tab1.TabIndex = 0;
			this.tab1.Text = "Size";
			this.tab1.ThemesEnabled = false;
			// 
			// tab2
			// 
			this.tab2.Controls.Add(this.borderColor);
			this.tab2.Controls.Add(this.cbSizeFsVirtual);
			this.tab2.Controls.Add(this.gbFullscreenRes);
			this.tab2.Controls.Add(this.gbSizeFullscreenMode);
			this.tab2.Controls.Add(this.cbBorder);
			this.tab2.Location = new System.Drawing.Point(2, 27);
			this.tab2.Name = "tab2";
			this.tab2.Size = new System.Drawing.Size(268, 239);
			this.tab2.TabIndex = 1;
			this.tab2.Text = "Fullscreen";
			this.tab2.ThemesEnabled = false;
			// 
			// borderColor
			// 
			this.borderColor.BackColor = System.Drawing.Color.Black;
			this.borderColor.ColorUISize = new System.Drawing.Size(208, 230);
			this.borderColor.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
			this.borderColor.Location = new System.Drawing.Point(208, 213);
			this.borderColor.Name = "borderColor";
			this.borderColor.SelectedAsBackcolor = true;
			this.borderColor.SelectedColor = System.Drawing.Color.Black;
			this.borderColor.SelectedColorGroup = Syncfusion.Windows.Forms.ColorUISelectedGroup.ARGB;
			this.borderColor.Size = new System.Drawing.Size(54, 20);
			this.borderColor.TabIndex = 29;
			this.borderColor.ColorSelected += new System.EventHandler(this.borderColor_ColorSelected);
			// 
			// cbSizeFsVirtual
			// 
			this.cbSizeFsVirtual.Location = new System.Drawing.Point(8, 216);
			this.cbSizeFsVirtual.Name = "cbSizeFsVirtual";
			this.cbSizeFsVirtual.Size = new System.Drawing.Size(120, 16);
			this.cbSizeFsVirtual.TabIndex = 11;
			this.cbSizeFsVirtual.Text = "virtual Fullscreen";
			this.cbSizeFsVirtual.CheckedChanged += new System.EventHandler(this.cbSizeFsVirtual_CheckedChanged);
			// 
			// tab3
			// 
			this.tab3.Controls.Add(this.gbOptions);
			this.tab3.Controls.Add(this.gbAdapter);
			this.tab3.Controls.Add(this.gbMultisampling);
			this.tab3.Location = new System.Drawing.Point(2, 27);
			this.tab3.Name = "tab3";
			this.tab3.Size = new System.Drawing.Size(268, 239);
			this.tab3.TabIndex = 3;
			this.tab3.Text = "Advanced";
			this.tab3.ThemesEnabled = false;
			// 
			// gbOptions
			// 
			this.gbOptions.Controls.Add(this.cbPointer);
			this.gbOptions.Location = new System.Drawing.Point(8, 184);
			this.gbOptions.Name = "gbOptions";
			this.gbOptions.Size = new System.Drawing.Size(256, 48);
			this.gbOptions.TabIndex = 7;
			this.gbOptions.TabStop = false;
			this.gbOptions.Text = "Options";
			// 
			// cbPointer
			// 
			this.cbPointer.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbPointer.Location = new System.Drawing.Point(16, 24);
			this.cbPointer.Name = "cbPointer";
			this.cbPointer.Size = new System.Drawing.Size(96, 16);
			this.cbPointer.TabIndex = 12;
			this.cbPointer.Text = "Show Pointer";
			this.cbPointer.CheckedChanged += new System.EventHandler(this.cbPointer_CheckedChanged);
			// 
			// DevCfgControl
			// 
			this.Controls.Add(this.tabs);
			this.Name = "DevCfgControl";
			this.Size = new System.Drawing.Size(272, 268);
			((System.ComponentModel.ISupportInitialize)(this.numSizeWidth)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSizeHeight)).EndInit();
			this.gbSize.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numFullscreenHeight)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numFullscreenWidth)).EndInit();
			this.gbAdapter.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numFullscreenRate)).EndInit();
			this.gbFullscreenRes.ResumeLayout(false);
			this.gbSizeFullscreenMode.ResumeLayout(false);
			this.gbSizeWindowMode.ResumeLayout(false);
			this.gbMultisampling.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numMultisampling)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.tabs)).EndInit();
			this.tabs.ResumeLayout(false);
			this.tab1.ResumeLayout(false);
			this.tab2.ResumeLayout(false);
			this.tab3.ResumeLayout(false);
			this.gbOptions.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		#region Adapter
		/// <summary>
		/// Fill must come before Setup: clearing a combo drops its selection, and the Setup methods
		/// then pick the item matching CFG in the new lists.
		/// </summary>
		void FillAdapterDepCombos()
		{
			FillResolutionRateCombos();
			FillMultisamplingCombos();

			SetupFullscreen();
			SetupMultisampling();
		}

		/// <summary>
		/// Adds nine items, "Automatic" then slots #0 to #7, marking missing slots as not present,
		/// so item index = adapter index + 1 stays valid for every CFG.Adapter from 0 to 7 whatever
		/// the machine has.
		/// </summary>
		void FillAdapter()
		{
			cmbAdapter.Items.Clear();
			cmbAdapter.Items.Add("Automatic");
			for(int i=0; i<8; i++) {
				if(i < Microsoft.DirectX.Direct3D.Manager.Adapters.Count) {
					cmbAdapter.Items.Add(string.Format("#{0}: {1}", i, Microsoft.DirectX.Direct3D.Manager.Adapters[i].Information.Description));
				} else {
					cmbAdapter.Items.Add(string.Format("#{0}: <not present>", i));
				}
			}
		}

		void SetupAdapter()
		{
			BeginUpdate();
			try {
				// set the unsafe selected index
				if(CFG.Adapter < 0 || CFG.Adapter >= 8){
					CFG.Adapter = -1;
					cmbAdapter.SelectedIndex = 0;
				} else {
					cmbAdapter.SelectedIndex = CFG.Adapter + 1;
				}

				// A slot can be chosen without an adapter behind it, e.g. CFG.Adapter 3 on a
				// machine with two adapters: CFG keeps 3 and the combo shows "#3: <not present>",
				// but the lists are built for the automatically picked adapter.
				if(CFG.Adapter >= 0 && CFG.Adapter < Microsoft.DirectX.Direct3D.Manager.Adapters.Count) {
					currAdapter = CFG.Adapter;
				} else {
					currAdapter = Zalrafen.Kernel.Gfx.DeviceSelector.GetAutomaticAdapter(this, true, false);
				}

				FillAdapterDepCombos();

				// When CFG.BackbufferCount is not 1, 2 or 3, no item matches and SelectedItem
				// stays null, so 1 is shown; the handler is muted here, so CFG keeps its value
				// until the user picks an entry.
				cbBackbufferCount.SelectedItem = CFG.BackbufferCount;
				if(cbBackbufferCount.SelectedItem == null) {
					cbBackbufferCount.SelectedItem = 1;
				}
			} finally {
				EndUpdate();
			}
		}

		private void cmbAdapter_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			// Item index minus one gives the adapter slot: item 3 gives adapter 2, and item 0
			// ("Automatic") gives -1. No BeginUpdate is needed here because SetupAdapter raises
			// the counter before touching any control.
			int nIdx = cmbAdapter.SelectedIndex-1;
			if(nIdx < 0) {	// automatic
				nIdx = -1;
			}
			CFG.Adapter = nIdx;
			SetupAdapter();
		}

		private void cbBackbufferCount_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			BeginUpdate();
			try {
				CFG.BackbufferCount = (int)cbBackbufferCount.SelectedItem;
			} finally {
				EndUpdate();
			}
		}
		#endregion
		#region Size
		/// <summary>
		/// Reads Presets.xml from the application folder; any exception while opening or loading it
		/// is logged as a warning and the embedded Resolutions.xml resource is loaded instead.
		/// "Custom" is item 0 and the presets follow, which SetupSize relies on when it falls back
		/// to index 0.
		/// </summary>
		void FillSizePresets()
		{
			try {
				string strPath = System.IO.Path.Combine(Application.StartupPath, "Presets.xml");
				using(System.IO.FileStream tFS = System.IO.File.OpenRead(strPath)) {
					sizePresets = SizePresets.Load(tFS);	
				}			
			} catch(System.Exception ex) {
				Zalrafen.Kernel.VLog.Warning("Config", "Couldn't load Presets.xml", ex);
				sizePresets = SizePresets.Load(GetType().Assembly.GetManifestResourceStream("Resolutions.xml"));
			}

			this.cmbSizePresets.Items.Clear();
			this.cmbSizePresets.Items.Add("Custom");
			this.cmbSizePresets.Items.AddRange(sizePresets.List);
		}

		/// <summary>
		/// Public, unlike the other Setup methods; it refreshes the size tab from CFG and is called
		/// again by each size handler after it writes to CFG.
		/// </summary>
		public void SetupSize()
		{
			BeginUpdate();
			try {
				numSizeWidth.Value = CFG.SizeWidth;
				numSizeHeight.Value = CFG.SizeHeight;

				cbSizeWinShrinkable.Checked = (0 < (CFG.SizeModeWindowed & Zalrafen.Kernel.Gfx.DevCfgSizeModes.Shrinkable));
				cbSizeWinEnlargable.Checked = (0 < (CFG.SizeModeWindowed & Zalrafen.Kernel.Gfx.DevCfgSizeModes.Enlargable));
				cbSizeWinKeepAspect.Checked = (0 < (CFG.SizeModeWindowed & Zalrafen.Kernel.Gfx.DevCfgSizeModes.KeepAspect));
				// KeepAspect can only be ticked while Shrinkable or Enlargable is set; after a
				// user change, cbSizeModes_CheckedChanged also clears the KeepAspect bit when both
				// are off.
				cbSizeWinKeepAspect.Enabled = (0 != (CFG.SizeModeWindowed & (Zalrafen.Kernel.Gfx.DevCfgSizeModes.Enlargable | Zalrafen.Kernel.Gfx.DevCfgSizeModes.Shrinkable)));

				cbSizeFsShrinkable.Checked = (0 < (CFG.SizeModeFullscreen & Zalrafen.Kernel.Gfx.DevCfgSizeModes.Shrinkable));
				cbSizeFsEnlargable.Checked = (0 < (CFG.SizeModeFullscreen & Zalrafen.Kernel.Gfx.DevCfgSizeModes.Enlargable));
				cbSizeFsKeepAspect.Checked = (0 < (CFG.SizeModeFullscreen & Zalrafen.Kernel.Gfx.DevCfgSizeModes.KeepAspect));
				cbSizeFsKeepAspect.Enabled = (0 != (CFG.SizeModeFullscreen & (Zalrafen.Kernel.Gfx.DevCfgSizeModes.Enlargable | Zalrafen.Kernel.Gfx.DevCfgSizeModes.Shrinkable)));

				int l = cmbSizePresets.Items.Count;
				// "Custom" is the default; the loop selects the first preset whose Compare accepts
				// the current width and height, and item 0 is skipped because the as-cast yields
				// null for the string.
				cmbSizePresets.SelectedIndex = 0;
				for(int i=0; i<l; ++i) {
					SizePreset segType = cmbSizePresets.Items[i] as SizePreset;
					if(segType != null && segType.Compare(CFG.SizeWidth, CFG.SizeHeight)){
						cmbSizePresets.SelectedIndex = i;
						break;
					}
				}

				lbAspect.Text = System.Convert.ToString(GetAspect(CFG.SizeWidth, CFG.SizeHeight));
				// The "#,###,###" pattern inserts group separators, e.g. 1280 x 1024 shows
				// 1,310,720 in an English culture; a product of 0 formats as an empty string.
				lbPixels.Text = System.Convert.ToString(string.Format("{0:#,###,###}", CFG.SizeWidth * CFG.SizeHeight));
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// Makes two passes over the same list of ratios: the first needs exact equality, the
		/// second accepts 3% deviation, so an exact match anywhere beats a near match earlier in
		/// the list. Non-positive sizes give "", and a ratio near none of them is printed with up
		/// to three decimals, e.g. 1000 x 300 gives "3.333". For 1366 x 768, a is about 1.7786; the
		/// first ratio within 3% in list order is 16:9 (1.7778), and the gap of about 0.0009 is
		/// under 0.1%, so the result is "~ 16:9".
		/// </summary>
		public static string GetAspect(int w, int h)
		{
			if(w <= 0 || h <= 0) {
				return "";
			}
			// Sizes with the same reduced ratio divide to the same double, so 1920 x 1080 equals
			// 16.0 / 9.0 exactly and matches in the first pass.
			double a = (double)w / (double)h;

			// In the tolerant pass the first ratio within range wins, not the closest: 1630 x 1000
			// (1.63) is 0.037 below 5:3 and 0.03 above 16:10, yet yields "< 5:3" because 5:3 is
			// tested first.
			for(int tol = 0; tol < 2; ++tol) {
				string result;
				if(TryAspect(a, 1.0, "1:1", tol == 1, out result)) return result;
				if(TryAspect(a, 0.5, "1:2", tol == 1, out result)) return result;
				if(TryAspect(a, 2.0, "2:1", tol == 1, out result)) return result;
				if(TryAspect(a, 4.0 / 3.0, "4:3", tol == 1, out result)) return result;
				if(TryAspect(a, 3.0 / 4.0, "3:4", tol == 1, out result)) return result;
				if(TryAspect(a, 5.0 / 3.0, "5:3", tol == 1, out result)) return result;
				if(TryAspect(a, 5.0 / 4.0, "5:4", tol == 1, out result)) return result;
				if(TryAspect(a, 16.0 / 9.0, "16:9", tol == 1, out result)) return result;
				if(TryAspect(a, 16.0 / 10.0, "16:10", tol == 1, out result)) return result;
				if(TryAspect(a, 15.0 / 9.0, "15:9", tol == 1, out result)) return result;
				if(TryAspect(a, 15.0 / 10.0, "15:10", tol == 1, out result)) return result;
			}
			return string.Format("{0:0.###}", a);
		}

		/// <summary>
		/// Within 3% of the target t the name is returned with a marker: "~" when the gap is under
		/// 0.1% of t, otherwise "&lt;" when the actual ratio is below t and "&gt;" when above. For
		/// 1360 x 768 (1.7708) against 16:9 the gap is about 0.0069, inside 3% (0.053) but not 0.1%
		/// (0.0018), giving "&lt; 16:9". With tol false only exact equality counts.
		/// </summary>
		static bool TryAspect(double a, double t, string name, bool tol, out string result)
		{
			if(a == t) {
				result = name;
				return true;
			}

			if(tol) {
				double d = t - a;
				if(Math.Abs(d) < (t / 100.0 * 3.0)) {
					if(Math.Abs(d) < t / 1000.0) {
						result = string.Format("~ {0}", name);
					} else {
						result = string.Format("{0} {1}", d > 0.0 ? '<' : '>', name);
					}
					return true;
				}
			}

			result = null;
			return false;
		}

		/// <summary>
		/// Choosing "Custom" leaves the size untouched; SetupSize then reselects any preset
		/// matching the size, so "Custom" stays selected only for sizes not in the list.
		/// </summary>
		private void cmbSizePresets_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			BeginUpdate();
			try {
				SizePreset s = cmbSizePresets.SelectedItem as SizePreset;
				if(s != null){
					CFG.SizeWidth = s.Width;
					CFG.SizeHeight = s.Height;
				}

				SetupSize();
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// Runs on both ValueChanged and Leave; the new width goes into CFG and SetupSize redraws
		/// the aspect, pixel count and preset choice.
		/// </summary>
		private void numSizeWidth_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;

			BeginUpdate();
			try {
				CFG.SizeWidth = (int)numSizeWidth.Value;
				SetupSize();
			} finally {
				EndUpdate();
			}
		}

		private void numSizeHeight_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;

			BeginUpdate();
			try {
				CFG.SizeHeight = (int)numSizeHeight.Value;
				SetupSize();
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// One handler serves all six size-mode boxes; the sender decides which bit of which mode
		/// changes. The KeepAspect cleanup below runs for both modes whichever box was clicked,
		/// e.g. clearing Enlargable while Shrinkable is off also drops KeepAspect.
		/// </summary>
		private void cbSizeModes_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;

			BeginUpdate();
			try {
				if(sender == cbSizeWinShrinkable) {
					if(cbSizeWinShrinkable.Checked) {
						this.CFG.SizeModeWindowed |= Zalrafen.Kernel.Gfx.DevCfgSizeModes.Shrinkable;
					} else {
						this.CFG.SizeModeWindowed &= ~Zalrafen.Kernel.Gfx.DevCfgSizeModes.Shrinkable;
					}
				} else if(sender == cbSizeWinEnlargable) {
					if(cbSizeWinEnlargable.Checked) {
						this.CFG.SizeModeWindowed |= Zalrafen.Kernel.Gfx.DevCfgSizeModes.Enlargable;
					} else {
						this.CFG.SizeModeWindowed &= ~Zalrafen.Kernel.Gfx.DevCfgSizeModes.Enlargable;
					}
				} else if(sender == cbSizeWinKeepAspect) {
					if(cbSizeWinKeepAspect.Checked) {
						this.CFG.SizeModeWindowed |= Zalrafen.Kernel.Gfx.DevCfgSizeModes.KeepAspect;
					} else {
						this.CFG.SizeModeWindowed &= ~Zalrafen.Kernel.Gfx.DevCfgSizeModes.KeepAspect;
					}
				}
				
				if(0 == (this.CFG.SizeModeWindowed & (Zalrafen.Kernel.Gfx.DevCfgSizeModes.Shrinkable | Zalrafen.Kernel.Gfx.DevCfgSizeModes.Enlargable))) {
					this.CFG.SizeModeWindowed &= ~Zalrafen.Kernel.Gfx.DevCfgSizeModes.KeepAspect;
					// Setting Checked here raises CheckedChanged again, which returns at once
					// because updating is above zero.
					cbSizeWinKeepAspect.Checked = false;
				}

				if(sender == cbSizeFsShrinkable) {
					if(cbSizeFsShrinkable.Checked) {
						this.CFG.SizeModeFullscreen |= Zalrafen.Kernel.Gfx.DevCfgSizeModes.Shrinkable;
					} else {
						this.CFG.SizeModeFullscreen &= ~Zalrafen.Kernel.Gfx.DevCfgSizeModes.Shrinkable;
					}
				} else if(sender == cbSizeFsEnlargable) {
					if(cbSizeFsEnlargable.Checked) {
						this.CFG.SizeModeFullscreen |= Zalrafen.Kernel.Gfx.DevCfgSizeModes.Enlargable;
					} else {
						this.CFG.SizeModeFullscreen &= ~Zalrafen.Kernel.Gfx.DevCfgSizeModes.Enlargable;
					}
				} else if(sender == cbSizeFsKeepAspect) {
					if(cbSizeFsKeepAspect.Checked) {
						this.CFG.SizeModeFullscreen |= Zalrafen.Kernel.Gfx.DevCfgSizeModes.KeepAspect;
					} else {
						this.CFG.SizeModeFullscreen &= ~Zalrafen.Kernel.Gfx.DevCfgSizeModes.KeepAspect;
					}
				}

				if(0 == (this.CFG.SizeModeFullscreen & (Zalrafen.Kernel.Gfx.DevCfgSizeModes.Shrinkable | Zalrafen.Kernel.Gfx.DevCfgSizeModes.Enlargable))) {
					this.CFG.SizeModeFullscreen &= ~Zalrafen.Kernel.Gfx.DevCfgSizeModes.KeepAspect;
					cbSizeFsKeepAspect.Checked = false;
				}

				SetupSize();
			} finally {
				EndUpdate();
			}
		}
		#endregion
		#region Placement

		/// <summary>
		/// Checks the one radio whose position equals CFG.Placement and unchecks the rest; a value
		/// matching none leaves all nine unchecked.
		/// </summary>
		void SetupPlacement()
		{
			BeginUpdate();
			try {
				cbPlacementTL.Checked = CFG.Placement == Zalrafen.Kernel.Gfx.DevCfgPlacement.TopLeft;
				cbPlacementTC.Checked = CFG.Placement == Zalrafen.Kernel.Gfx.DevCfgPlacement.TopCenter;
				cbPlacementTR.Checked = CFG.Placement == Zalrafen.Kernel.Gfx.DevCfgPlacement.TopRight;

				cbPlacementML.Checked = CFG.Placement == Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleLeft;
				cbPlacementMC.Checked = CFG.Placement == Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleCenter;
				cbPlacementMR.Checked = CFG.Placement == Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleRight;

				cbPlacementBL.Checked = CFG.Placement == Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomLeft;
				cbPlacementBC.Checked = CFG.Placement == Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomCenter;
				cbPlacementBR.Checked = CFG.Placement == Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomRight;
			} finally {
				EndUpdate();
			}
		}

		private void cbPlacement_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;

			BeginUpdate();
			try {
				// The position comes from which button raised the event, not from its Checked
				// state; SetupPlacement then re-checks exactly the button matching CFG.Placement.
				// The window and fullscreen grids sit in separate group boxes, so their radio
				// buttons do not uncheck each other.
				if(sender == cbPlacementTL) {
					CFG.Placement = Zalrafen.Kernel.Gfx.DevCfgPlacement.TopLeft;
				} else if(sender == cbPlacementTC) {
					CFG.Placement = Zalrafen.Kernel.Gfx.DevCfgPlacement.TopCenter;
				} else if(sender == cbPlacementTR) {
					CFG.Placement = Zalrafen.Kernel.Gfx.DevCfgPlacement.TopRight;
				
				} else if(sender == cbPlacementML) {
					CFG.Placement = Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleLeft;
				} else if(sender == cbPlacementMC) {
					CFG.Placement = Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleCenter;
				} else if(sender == cbPlacementMR) {
					CFG.Placement = Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleRight;
				
				} else if(sender == cbPlacementBL) {
					CFG.Placement = Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomLeft;
				} else if(sender == cbPlacementBC) {
					CFG.Placement = Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomCenter;
				} else if(sender == cbPlacementBR) {
					CFG.Placement = Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomRight;
				}

				SetupPlacement();
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// Same mapping as SetupPlacement, but for CFG.PlacementFS and the grid on the fullscreen
		/// tab.
		/// </summary>
		void SetupPlacementFS()
		{
			BeginUpdate();
			try {
				cbPlacementFSTL.Checked = CFG.PlacementFS == Zalrafen.Kernel.Gfx.DevCfgPlacement.TopLeft;
				cbPlacementFSTC.Checked = CFG.PlacementFS == Zalrafen.Kernel.Gfx.DevCfgPlacement.TopCenter;
				cbPlacementFSTR.Checked = CFG.PlacementFS == Zalrafen.Kernel.Gfx.DevCfgPlacement.TopRight;

				cbPlacementFSML.Checked = CFG.PlacementFS == Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleLeft;
				cbPlacementFSMC.Checked = CFG.PlacementFS == Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleCenter;
				cbPlacementFSMR.Checked = CFG.PlacementFS == Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleRight;

				cbPlacementFSBL.Checked = CFG.PlacementFS == Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomLeft;
				cbPlacementFSBC.Checked = CFG.PlacementFS == Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomCenter;
				cbPlacementFSBR.Checked = CFG.PlacementFS == Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomRight;
			} finally {
				EndUpdate();
			}
		}

		private void cbPlacementFS_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;

			BeginUpdate();
			try {
				if(sender == cbPlacementFSTL) {
					CFG.PlacementFS = Zalrafen.Kernel.Gfx.DevCfgPlacement.TopLeft;
				} else if(sender == cbPlacementFSTC) {
					CFG.PlacementFS = Zalrafen.Kernel.Gfx.DevCfgPlacement.TopCenter;
				} else if(sender == cbPlacementFSTR) {
					CFG.PlacementFS = Zalrafen.Kernel.Gfx.DevCfgPlacement.TopRight;
				
				} else if(sender == cbPlacementFSML) {
					CFG.PlacementFS = Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleLeft;
				} else if(sender == cbPlacementFSMC) {
					CFG.PlacementFS = Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleCenter;
				} else if(sender == cbPlacementFSMR) {
					CFG.PlacementFS = Zalrafen.Kernel.Gfx.DevCfgPlacement.MiddleRight;
				
				} else if(sender == cbPlacementFSBL) {
					CFG.PlacementFS = Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomLeft;
				} else if(sender == cbPlacementFSBC) {
					CFG.PlacementFS = Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomCenter;
				} else if(sender == cbPlacementFSBR) {
					CFG.PlacementFS = Zalrafen.Kernel.Gfx.DevCfgPlacement.BottomRight;
				}

				SetupPlacementFS();
			} finally {
				EndUpdate();
			}
		}

		#endregion
		#region Multisampling
		/// <summary>
		/// Items 0 to 2 are the NONE, MEDIUM and BEST presets and item 3 is the "Custom" string,
		/// followed by one entry per mode the current adapter reports for the X8R8G8B8 format;
		/// SetupMultisampling depends on "Custom" being at index 3. A null result leaves only the
		/// four fixed items.
		/// </summary>
		void FillMultisamplingCombos()
		{
			Zalrafen.Kernel.Gfx.MultisamplingMode[] tModes = 
				Zalrafen.Kernel.Gfx.DeviceSelector.GetMultisamplingModes(currAdapter, true, true, Microsoft.DirectX.Direct3D.Format.X8R8G8B8);

			cmbMultisampling.Items.Clear();
			cmbMultisampling.Items.Add(Zalrafen.Kernel.Gfx.FSMS.NONE);
			cmbMultisampling.Items.Add(Zalrafen.Kernel.Gfx.FSMS.MEDIUM);
			cmbMultisampling.Items.Add(Zalrafen.Kernel.Gfx.FSMS.BEST);
			cmbMultisampling.Items.Add("Custom");

			if(tModes != null) {
				for(int i=0; i<tModes.Length; i++){
					cmbMultisampling.Items.Add(new Zalrafen.Kernel.Gfx.FSMS(tModes[i].Samples));
				}
			}
		}

		void SetupMultisampling()
		{
			BeginUpdate();
			try {
				// 0, -1 and -2 are handled as fixed settings: the spin box shows 0 and is
				// disabled, and the or-less and or-more constraints are cleared.
				if(CFG.Multisampling == 0 || CFG.Multisampling == -1 || CFG.Multisampling == -2) {
					this.numMultisampling.Value = 0;
					this.numMultisampling.Enabled = false;
					this.cbMultisamplingOrHigher.Enabled = false;
					this.cbMultisamplingOrLower.Enabled = false;
					CFG.MultisamplingConstraints = Zalrafen.Kernel.Gfx.DevCfgConstraints.None;
				} else {
					// Other values are clamped to 0..16, e.g. 20 becomes 16 and -5 becomes 0; a
					// value clamped to 0 is shown with the box enabled until the next call, which
					// then takes the branch above.
					if(CFG.Multisampling < 0) {
						CFG.Multisampling = 0;
					}
					if(CFG.Multisampling > 16) {
						CFG.Multisampling = 16;
					}
					this.numMultisampling.Value = CFG.Multisampling;
					this.numMultisampling.Enabled = true;
					this.cbMultisamplingOrHigher.Enabled = true;
					this.cbMultisamplingOrLower.Enabled = true;
				}
				int l = cmbMultisampling.Items.Count;
				// Falls back to "Custom" at index 3 when no entry's Compare accepts
				// CFG.Multisampling; the first matching entry wins, and the presets come first in
				// the list.
				cmbMultisampling.SelectedIndex = 3;
				for(int i=0; i<l; ++i) {
					Zalrafen.Kernel.Gfx.FSMS segType = cmbMultisampling.Items[i] as Zalrafen.Kernel.Gfx.FSMS;
					if(segType != null && segType.Compare(CFG.Multisampling)){
						cmbMultisampling.SelectedIndex = i;
						break;
					}
				}
				
				cbMultisamplingOrHigher.Checked = (0 < (CFG.MultisamplingConstraints & Zalrafen.Kernel.Gfx.DevCfgConstraints.OrHigher));
				cbMultisamplingOrLower.Checked = (0 < (CFG.MultisamplingConstraints & Zalrafen.Kernel.Gfx.DevCfgConstraints.OrLower));
			} finally {
				EndUpdate();
			}
		}
		
		/// <summary>
		/// Picking an FSMS entry copies its Quality; picking "Custom" raises a value of 0 or below
		/// to 1, which moves SetupMultisampling into the enabled branch so the spin box can be
		/// used.
		/// </summary>
		private void cmbMultisampling_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			BeginUpdate();
			try {
				if(this.cmbMultisampling.SelectedItem is Zalrafen.Kernel.Gfx.FSMS) {
					CFG.Multisampling = ((Zalrafen.Kernel.Gfx.FSMS)this.cmbMultisampling.SelectedItem).Quality;
				} else {
					if(CFG.Multisampling <= 0) {
						CFG.Multisampling = 1;
					}
				}
				SetupMultisampling();
			} finally {
				EndUpdate();
			}
		}

		private void numMultisampling_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			BeginUpdate();
			try {
				// Typing 0 disables the spin box again through the first branch of
				// SetupMultisampling.
				CFG.Multisampling = (int)this.numMultisampling.Value;
				SetupMultisampling();
			} finally {
				EndUpdate();
			}
		}

		private void cbMultisamplingConstraints_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;

			BeginUpdate();
			try {
				// Each box toggles only its own bit; SetupMultisampling then clears both bits
				// again whenever the value is 0, -1 or -2.
				if(sender == cbMultisamplingOrLower) {
					if(this.cbMultisamplingOrLower.Checked) {
						CFG.MultisamplingConstraints |= Zalrafen.Kernel.Gfx.DevCfgConstraints.OrLower;
					} else {
						CFG.MultisamplingConstraints &= ~Zalrafen.Kernel.Gfx.DevCfgConstraints.OrLower;
					}
				} else if(sender == cbMultisamplingOrHigher) {
					if(this.cbMultisamplingOrHigher.Checked) {
						CFG.MultisamplingConstraints |= Zalrafen.Kernel.Gfx.DevCfgConstraints.OrHigher;
					} else {
						CFG.MultisamplingConstraints &= ~Zalrafen.Kernel.Gfx.DevCfgConstraints.OrHigher;
					}
				}

				SetupMultisampling();
			} finally {
				EndUpdate();
			}
		}
		#endregion
		#region Fullscreen

		/// <summary>
		/// Sizes list: 0 Desktop, 1 Best Fit, 2 Custom, then adapter modes; rates list: 0 Desktop,
		/// 1 Custom, then adapter rates. SetupFullscreen falls back to index 2 and index 1, so
		/// these positions must stay. A null result from DeviceSelector leaves just the fixed
		/// items.
		/// </summary>
		void FillResolutionRateCombos()
		{
			System.Drawing.Size[] tModes = 
				Zalrafen.Kernel.Gfx.DeviceSelector.GetResolutions(currAdapter);

			cmbFullscreenSizes.Items.Clear();
			cmbFullscreenSizes.Items.Add(FSRes.DESKTOP);
			cmbFullscreenSizes.Items.Add(FSRes.BESTFIT);
			cmbFullscreenSizes.Items.Add("Custom");

			if(tModes != null){
				for(int i=0; i<tModes.Length; i++){
					cmbFullscreenSizes.Items.Add(new FSRes(tModes[i]));
				}
			}

			int[] tRates = Zalrafen.Kernel.Gfx.DeviceSelector.GetRates(currAdapter);

			this.cmbFullscreenRates.Items.Clear();
			this.cmbFullscreenRates.Items.Add(FSRate.DESKTOP);
			this.cmbFullscreenRates.Items.Add("Custom");
			if(tRates != null) {
				for(int i=0; i<tRates.Length; ++i) {
					this.cmbFullscreenRates.Items.Add(new FSRate(tRates[i]));
				}
			}
		}

		/// <summary>
		/// Combo item for a fullscreen size; Desktop is stored as 0 x 0 and Best Fit as -1 x -1,
		/// the same sentinel values SetupFullscreen tests CFG against. Equality and hash use only
		/// width and height, so a named item equals an unnamed one of the same size.
		/// </summary>
		private class FSRes
		{
			public static readonly FSRes DESKTOP = new FSRes("Desktop", 0);
			public static readonly FSRes BESTFIT = new FSRes("Best Fit", -1);

			public string Text;
			public int Width;
			public int Height;

			private FSRes(string text, int v)
			{
				Text = text;
				Width = v;
				Height = v;
			}

			public FSRes(System.Drawing.Size s) : this(s.Width, s.Height) {}

			public FSRes(int w, int h)
			{
				Text = null;
				Width = w;
				Height = h;
			}

			public bool Compare(int w, int h)
			{
				return Width == w && Height == h;
			}

			/// <summary>
			/// Named items show their text; others show e.g. "1280 x 1024", which is what the combo
			/// displays.
			/// </summary>
			public override string ToString()
			{
				if(Text == null) {
					return string.Format("{0} x {1}", Width, Height);
				} else {
					return Text;
				}
			}

			public override bool Equals(object obj)
			{
				FSRes o = obj as FSRes;
				return o != null && o.Width == Width && o.Height == Height;
			}

			public override int GetHashCode()
			{
				// Packs width into the upper 16 bits, e.g. 1280 x 1024 gives (1280 << 16) | 1024 =
				// 83887104; a height of -1 makes the result -1 whatever the width.
				return (Width << 16) | Height;
			}
		}

		/// <summary>
		/// Combo item for a refresh rate; Desktop is rate 0, the value SetupFullscreen answers with
		/// a disabled spin box, and equality uses the rate alone.
		/// </summary>
		private class FSRate 
		{
			public static readonly FSRate DESKTOP = new FSRate("Desktop", 0);

			public string Text;
			public int Rate;

			public FSRate(int rate)
			{
				Text = null;
				Rate = rate;
			}

			private FSRate(string text, int rate)
			{
				Text = text;
				Rate = rate;
			}

			public bool Compare(int rate)
			{
				return Rate == rate;
			}

			public override string ToString()
			{
				if(Text != null) {
					return Text;
				} else {
					return string.Format("{0} Hz", Rate);
				}
			}

			public override bool Equals(object obj)
			{
				FSRate o = obj as FSRate;
				return o != null && o.Rate == Rate;
			}

			public override int GetHashCode()
			{
				return Rate;
			}
		}

		void SetupFullscreen()
		{
			BeginUpdate();
			try {
				this.cbSizeFsVirtual.Checked = CFG.FullscreenIsVirtual;
				this.cbBorder.Checked = CFG.Border;
				// The colour is loaded in both branches so the picker holds CFG.BorderColor when
				// the border is switched on again; Color.FromArgb reads the int as packed ARGB,
				// the same form borderColor_ColorSelected stores with ToArgb.
				if(CFG.Border) {
					this.borderColor.Visible = true;
					this.borderColor.Enabled = true;
					this.borderColor.SelectedColor = Color.FromArgb(CFG.BorderColor);
				} else {
					this.borderColor.Visible = false;
					this.borderColor.Enabled = false;
					this.borderColor.SelectedColor = Color.FromArgb(CFG.BorderColor);
				}
				// Virtual fullscreen or a 0 dimension means Desktop: both sides become 0, the
				// boxes are disabled and the constraints cleared, e.g. 1024 x 0 becomes 0 x 0.
				// Checking virtual therefore overwrites any custom size in CFG, and unchecking it
				// later keeps Desktop.
				if(CFG.FullscreenIsVirtual || CFG.FullscreenWidth == 0 || CFG.FullscreenHeight == 0) {
					CFG.FullscreenWidth = 0;
					CFG.FullscreenHeight = 0;
					this.numFullscreenWidth.Value = 0;
					this.numFullscreenHeight.Value = 0;
					this.numFullscreenWidth.Enabled = false;
					this.numFullscreenHeight.Enabled = false;
					this.cbFullscreenOrHigher.Enabled = false;
					this.cbFullscreenOrLower.Enabled = false;
					CFG.FullscreenConstraints = Zalrafen.Kernel.Gfx.DevCfgConstraints.None;
				} else if(CFG.FullscreenWidth == -1 || CFG.FullscreenHeight == -1) {
					CFG.FullscreenWidth = -1;
					CFG.FullscreenHeight = -1;
					this.numFullscreenWidth.Value = 0;
					this.numFullscreenHeight.Value = 0;
					this.numFullscreenWidth.Enabled = false;
					this.numFullscreenHeight.Enabled = false;
					this.cbFullscreenOrHigher.Enabled = false;
					this.cbFullscreenOrLower.Enabled = false;
					CFG.FullscreenConstraints = Zalrafen.Kernel.Gfx.DevCfgConstraints.None;
				} else {
					// Otherwise each side is clamped to 0..24000, the boxes' range; a side clamped
					// to 0 is shown until the next call, which then treats the size as Desktop.
					if(CFG.FullscreenWidth < 0) {
						CFG.FullscreenWidth = 0;
					}
					if(CFG.FullscreenWidth > 24000) {
						CFG.FullscreenWidth = 24000;
					}

					if(CFG.FullscreenHeight < 0) {
						CFG.FullscreenHeight = 0;
					}
					if(CFG.FullscreenHeight > 24000) {
						CFG.FullscreenHeight = 24000;
					}

					this.numFullscreenWidth.Value = CFG.FullscreenWidth;
					this.numFullscreenHeight.Value = CFG.FullscreenHeight;

					this.numFullscreenWidth.Enabled = true;
					this.numFullscreenHeight.Enabled = true;
					this.cbFullscreenOrHigher.Enabled = true;
					this.cbFullscreenOrLower.Enabled = true;
				}
				int l = cmbFullscreenSizes.Items.Count;
				// "Custom" at index 2 is the fallback; Desktop (0 x 0) and Best Fit (-1 x -1)
				// match their own items because their stored sizes equal the CFG sentinels.
				cmbFullscreenSizes.SelectedIndex = 2;
				for(int i=0; i<l; ++i) {
					FSRes segType = cmbFullscreenSizes.Items[i] as FSRes;
					if(segType != null && segType.Compare(CFG.FullscreenWidth, CFG.FullscreenHeight)){
						cmbFullscreenSizes.SelectedIndex = i;
						break;
					}
				}

				cbFullscreenOrHigher.Checked = (0 < (CFG.FullscreenConstraints & Zalrafen.Kernel.Gfx.DevCfgConstraints.OrHigher));
				cbFullscreenOrLower.Checked = (0 < (CFG.FullscreenConstraints & Zalrafen.Kernel.Gfx.DevCfgConstraints.OrLower));

				// Rate 0 or virtual fullscreen selects Desktop with the box disabled and
				// constraints cleared; other values are clamped to 0..400, e.g. 500 becomes 400.
				if(CFG.FullscreenIsVirtual || CFG.FullscreenRate == 0) {
					CFG.FullscreenRate = 0;
					this.numFullscreenRate.Value = 0;
					this.numFullscreenRate.Enabled = false;
					this.cbFullscreenRateOrHigher.Enabled = false;
					this.cbFullscreenRateOrLower.Enabled = false;
					CFG.FullscreenRateConstraints = Zalrafen.Kernel.Gfx.DevCfgConstraints.None;
				} else {
					if(CFG.FullscreenRate < 0) {
						CFG.FullscreenRate = 0;
					}
					if(CFG.FullscreenRate > 400) {
						CFG.FullscreenRate = 400;
					}
					this.numFullscreenRate.Value = CFG.FullscreenRate;
					this.numFullscreenRate.Enabled = true;
					this.cbFullscreenRateOrHigher.Enabled = true;
					this.cbFullscreenRateOrLower.Enabled = true;
				}
				l = cmbFullscreenRates.Items.Count;
				// "Custom" at index 1 is the fallback when no listed rate equals
				// CFG.FullscreenRate.
				cmbFullscreenRates.SelectedIndex = 1;
				for(int i=0; i<l; ++i) {
					FSRate segType = cmbFullscreenRates.Items[i] as FSRate;
					if(segType != null && segType.Compare(CFG.FullscreenRate)){
						cmbFullscreenRates.SelectedIndex = i;
						break;
					}
				}

				cbFullscreenRateOrHigher.Checked = (0 < (CFG.FullscreenRateConstraints & Zalrafen.Kernel.Gfx.DevCfgConstraints.OrHigher));
				
				cbFullscreenRateOrLower.Checked = (0 < (CFG.FullscreenRateConstraints & Zalrafen.Kernel.Gfx.DevCfgConstraints.OrLower));
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// Picking Desktop or Best Fit writes its sentinel size; picking "Custom" turns a width of
		/// 0 or below into 1280 x 1024 so SetupFullscreen enables the spin boxes, and leaves a
		/// positive width as it is.
		/// </summary>
		private void cmbFullscreenSizes_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			BeginUpdate();
			try {
				if(cmbFullscreenSizes.SelectedItem is FSRes) {
					FSRes s = (FSRes)cmbFullscreenSizes.SelectedItem;
					CFG.FullscreenWidth = s.Width;
					CFG.FullscreenHeight = s.Height;
				} else {
					if(CFG.FullscreenWidth <= 0) {
						CFG.FullscreenWidth = 1280;
						CFG.FullscreenHeight = 1024;
					}
				}
				SetupFullscreen();
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// "Custom" with a rate of 0 or below starts at 60 so the spin box becomes enabled; a
		/// positive rate is kept.
		/// </summary>
		private void cmbFullscreenRates_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			BeginUpdate();
			try {
				if(cmbFullscreenRates.SelectedItem is FSRate) {
					FSRate r = (FSRate)cmbFullscreenRates.SelectedItem;
					CFG.FullscreenRate = r.Rate;
				} else {
					if(CFG.FullscreenRate <= 0) {
						CFG.FullscreenRate = 60;
					}
				}
				SetupFullscreen();
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// Entering 0 in either box sends the whole size back to Desktop through the first branch
		/// of SetupFullscreen, clearing the other side too.
		/// </summary>
		private void numFullscreenWidth_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			BeginUpdate();
			try {
				CFG.FullscreenWidth = (int)numFullscreenWidth.Value;
				SetupFullscreen();
			} finally {
				EndUpdate();
			}
		}

		private void numFullscreenHeight_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			BeginUpdate();
			try {
				CFG.FullscreenHeight = (int)numFullscreenHeight.Value;
				SetupFullscreen();
			} finally {
				EndUpdate();
			}
		}

		private void numFullscreenRate_ValueChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			BeginUpdate();
			try {
				CFG.FullscreenRate = (int)numFullscreenRate.Value;
				SetupFullscreen();
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// Each box toggles only its own bit; SetupFullscreen clears both bits again while the size
		/// is Desktop or Best Fit.
		/// </summary>
		private void cbFullscreenConstraints_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;

			BeginUpdate();
			try {
				if(sender == cbFullscreenOrLower) {
					if(this.cbFullscreenOrLower.Checked) {
						CFG.FullscreenConstraints |= Zalrafen.Kernel.Gfx.DevCfgConstraints.OrLower;
					} else {
						CFG.FullscreenConstraints &= ~Zalrafen.Kernel.Gfx.DevCfgConstraints.OrLower;
					}
				} else if(sender == cbFullscreenOrHigher) {
					if(this.cbFullscreenOrHigher.Checked) {
						CFG.FullscreenConstraints |= Zalrafen.Kernel.Gfx.DevCfgConstraints.OrHigher;
					} else {
						CFG.FullscreenConstraints &= ~Zalrafen.Kernel.Gfx.DevCfgConstraints.OrHigher;
					}
				}

				SetupFullscreen();
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// Same pattern for the rate; the bits are cleared again while the rate is 0 or virtual
		/// fullscreen is on.
		/// </summary>
		private void cbFullscreenRateConstraints_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			BeginUpdate();
			try {
				if(sender == cbFullscreenRateOrLower) {
					if(this.cbFullscreenRateOrLower.Checked) {
						CFG.FullscreenRateConstraints |= Zalrafen.Kernel.Gfx.DevCfgConstraints.OrLower;
					} else {
						CFG.FullscreenRateConstraints &= ~Zalrafen.Kernel.Gfx.DevCfgConstraints.OrLower;
					}
				} else if(sender == cbFullscreenRateOrHigher) {
					if(this.cbFullscreenRateOrHigher.Checked) {
						CFG.FullscreenRateConstraints |= Zalrafen.Kernel.Gfx.DevCfgConstraints.OrHigher;
					} else {
						CFG.FullscreenRateConstraints &= ~Zalrafen.Kernel.Gfx.DevCfgConstraints.OrHigher;
					}
				}

				SetupFullscreen();
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// Turning virtual fullscreen on resets CFG to Desktop size and rate with no constraints;
		/// those values stay after it is turned off.
		/// </summary>
		private void cbSizeFsVirtual_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;

			BeginUpdate();
			try {
				CFG.FullscreenIsVirtual = cbSizeFsVirtual.Checked;
				SetupFullscreen();
			} finally {
				EndUpdate();
			}
		}
		#endregion
		#region IConfigEditor
		/// <summary>
		/// Returns the working instance itself, so later edits in this control still change the
		/// returned object.
		/// </summary>
		public object Deactivate()
		{
			return this.Config;
		}

		/// <summary>
		/// Throws ArgumentException for null or any object that is not a DevCfg; otherwise the
		/// Config setter clones it and refreshes every tab.
		/// </summary>
		public void Activate(object data)
		{
			if(!(data is Zalrafen.Kernel.Gfx.DevCfg)) {
				throw new System.ArgumentException("No Config Data");
			}
			this.Config = (Zalrafen.Kernel.Gfx.DevCfg)data;
		}
		#endregion
		#region DevCfg
		/// <summary>
		/// Only the pointer option is refreshed here; the border settings are refreshed by
		/// SetupFullscreen.
		/// </summary>
		void SetupOptions()
		{
			BeginUpdate();
			try {
				cbPointer.Checked = CFG.ShowPointer;
			} finally {
				EndUpdate();
			}
		}

		private void cbPointer_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;

			BeginUpdate();
			try {
				CFG.ShowPointer = cbPointer.Checked;
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// The border flag sits on the fullscreen tab, so SetupFullscreen runs to show or hide the
		/// colour picker.
		/// </summary>
		private void cbBorder_CheckedChanged(object sender, System.EventArgs e)
		{
			if(updating > 0) return;

			BeginUpdate();
			try {
				CFG.Border= cbBorder.Checked;
				SetupFullscreen();
			} finally {
				EndUpdate();
			}
		}

		/// <summary>
		/// Stores the colour as a packed ARGB int without any refresh; the guard skips the event if
		/// the picker reports a selection while a Setup method is assigning SelectedColor.
		/// </summary>
		private void borderColor_ColorSelected(object sender, System.EventArgs e)
		{
			if(updating > 0) return;
			CFG.BorderColor = borderColor.SelectedColor.ToArgb();
		}
		#endregion
	}
}
