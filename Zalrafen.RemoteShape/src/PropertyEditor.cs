/*
 * Edits the ShapeData of the assigned document: grid size and tesselation boxes, per-edge softedge
 * size, tesselation and low-ramp boxes, an inner ramp shared by all edges, and a four-point
 * CurveEdit per edge shown inside popups. UpdateEditors copies the data into the controls while
 * the itsMe flag is set, and num_ValueChanged, hooked to nearly every control, copies everything
 * back, keeps curves and boxes in step and asks the document to CreatePatch. Grid size changes
 * wait for the Apply button, which saves undo, builds new default data and rebuilds the patch.
 * Each popup takes an undo snapshot before it opens and commits the box values when it closes.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.Tools;
using System.ComponentModel;
using System.Windows.Forms;
using Syncfusion.Windows.Forms;
using Zalrafen.Kernel;

namespace Zalrafen.RemoteShape
{
	/// <summary>
	/// Holds no shape values of its own besides the document reference; every edit is written
	/// straight into the document's CurrentShapeData.
	/// </summary>
	public class PropertyEditor : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// The four boxes numSEl, numSEr, numSEt and numSEb hold the left, right, top and bottom
		/// softedge size in percent, 0 to 50 with two decimals.
		/// </summary>
		private System.Windows.Forms.NumericUpDown numSEl;
		private System.Windows.Forms.NumericUpDown numSEr;
		private System.Windows.Forms.NumericUpDown numSEt;
		private System.Windows.Forms.NumericUpDown numSEb;
		/// <summary>
		/// The numSET boxes hold each edge's tesselation, from 1 to 32.
		/// </summary>
		private System.Windows.Forms.NumericUpDown numSETt;
		private System.Windows.Forms.NumericUpDown numSETl;
		private System.Windows.Forms.NumericUpDown numSETr;
		private System.Windows.Forms.NumericUpDown numSETb;
		/// <summary>
		/// The numSIZE boxes range from 4 to 64 and feed only the Apply button; the numTESS boxes
		/// range from 1 to 32 and are written to the data on every change.
		/// </summary>
		private System.Windows.Forms.NumericUpDown numSIZEx;
		private System.Windows.Forms.NumericUpDown numSIZEy;
		private System.Windows.Forms.NumericUpDown numTESSx;
		private System.Windows.Forms.NumericUpDown numTESSy;
		private System.Windows.Forms.GroupBox gbSE;
		private System.Windows.Forms.GroupBox gbCP;
		private System.Windows.Forms.ToolTip toolTips;
		private System.Windows.Forms.Button button1;
		/// <summary>
		/// Among the ramp boxes, only the numSEH ones carry an edge Tag, which num_ValueChanged
		/// uses to pick which box sets RampInner.
		/// </summary>
		private System.Windows.Forms.NumericUpDown numSELt;
		private System.Windows.Forms.NumericUpDown numSEHt;
		private System.Windows.Forms.NumericUpDown numSELl;
		private System.Windows.Forms.NumericUpDown numSEHl;
		private System.Windows.Forms.NumericUpDown numSELr;
		private System.Windows.Forms.NumericUpDown numSEHr;
		private System.Windows.Forms.NumericUpDown numSELb;
		private System.Windows.Forms.NumericUpDown numSEHb;
		private System.Windows.Forms.Panel panel1;
		private Syncfusion.Windows.Forms.PopupControlContainer popupTop;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Button btTop;
		private Syncfusion.Windows.Forms.PopupControlContainer popupRight;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label10;
		private Syncfusion.Windows.Forms.PopupControlContainer popupBottom;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Label label15;
		private Syncfusion.Windows.Forms.PopupControlContainer popupLeft;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.Label label17;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.Label label19;
		private System.Windows.Forms.Label label20;
		private System.Windows.Forms.Button btLeft;
		private System.Windows.Forms.Button btBottom;
		private System.Windows.Forms.Button btRight;
		/// <summary>
		/// Each curve's Tag is its edge letter, L, R, T or B, which num_ValueChanged, bLinear_Click
		/// and bReset_Click switch on.
		/// </summary>
		private CurveEdit curveL;
		private CurveEdit curveB;
		private CurveEdit curveR;
		private CurveEdit curveT;
		private System.Windows.Forms.Button bResetB;
		private System.Windows.Forms.Button bLinearB;
		private System.Windows.Forms.Button bResetL;
		private System.Windows.Forms.Button bLinearL;
		private System.Windows.Forms.Button bResetR;
		private System.Windows.Forms.Button bLinearR;
		private System.Windows.Forms.Button bResetT;
		private System.Windows.Forms.Button bLinearT;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;


		/// <summary>
		/// Null means no document is shown; UpdateEditors then fills defaults and disables every
		/// input.
		/// </summary>
		private Document document;
		/// <summary>
		/// True only while UpdateEditors pushes data into the controls, so that num_ValueChanged
		/// ignores the events this raises.
		/// </summary>
		private bool itsMe;

		public PropertyEditor()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			// With document still null, this fills the default values and starts with all inputs
			// and Apply disabled.
			UpdateEditors();
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Document Document
		{
			get{ return document; }
			// Reloads only when the reference changes. After changing the data of the same
			// document, call UpdateEditors directly.
			set
			{
				// Assigning null clears the editor the same way a missing document does.
				if (document != value)
				{
					document = value;
					UpdateEditors();
				}
			}
		}


		/// <summary> 
		/// Clean up any resources being used.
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

		#region Vom Komponenten-Designer generierter Code
		/// <summary> 
		/// Erforderliche Methode für die Designer-Unterstützung. 
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertyEditor));
			this.numSEl = new System.Windows.Forms.NumericUpDown();
			this.numSEr = new System.Windows.Forms.NumericUpDown();
			this.numSEt = new System.Windows.Forms.NumericUpDown();
			this.gbSE = new System.Windows.Forms.GroupBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.btTop = new System.Windows.Forms.Button();
			this.btLeft = new System.Windows.Forms.Button();
			this.btBottom = new System.Windows.Forms.Button();
			this.btRight = new System.Windows.Forms.Button();
			this.popupLeft = new Syncfusion.Windows.Forms.PopupControlContainer();
			this.bResetL = new System.Windows.Forms.Button();
			this.bLinearL = new System.Windows.Forms.Button();
			this.curveL = new Zalrafen.RemoteShape.CurveEdit();
			this.label16 = new System.Windows.Forms.Label();
			this.label17 = new System.Windows.Forms.Label();
			this.label18 = new System.Windows.Forms.Label();
			this.label19 = new System.Windows.Forms.Label();
			this.label20 = new System.Windows.Forms.Label();
			this.numSEHl = new System.Windows.Forms.NumericUpDown();
			this.numSETl = new System.Windows.Forms.NumericUpDown();
			this.numSELl = new System.Windows.Forms.NumericUpDown();
			this.popupBottom = new Syncfusion.Windows.Forms.PopupControlContainer();
			this.bResetB = new System.Windows.Forms.Button();
			this.bLinearB = new System.Windows.Forms.Button();
			this.curveB = new Zalrafen.RemoteShape.CurveEdit();
			this.label12 = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.label13 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.label15 = new System.Windows.Forms.Label();
			this.numSETb = new System.Windows.Forms.NumericUpDown();
			this.numSELb = new System.Windows.Forms.NumericUpDown();
			this.numSEHb = new System.Windows.Forms.NumericUpDown();
			this.numSEb = new System.Windows.Forms.NumericUpDown();
			this.popupRight = new Syncfusion.Windows.Forms.PopupControlContainer();
			this.bResetR = new System.Windows.Forms.Button();
			this.bLinearR = new System.Windows.Forms.Button();
			this.curveR = new Zalrafen.RemoteShape.CurveEdit();
			this.label6 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.numSELr = new System.Windows.Forms.NumericUpDown();
			this.numSETr = new System.Windows.Forms.NumericUpDown();
			this.numSEHr = new System.Windows.Forms.NumericUpDown();
			this.popupTop = new Syncfusion.Windows.Forms.PopupControlContainer();
			this.bResetT = new System.Windows.Forms.Button();
			this.bLinearT = new System.Windows.Forms.Button();
			this.curveT = new Zalrafen.RemoteShape.CurveEdit();
			this.label1 = new System.Windows.Forms.Label();
			this.numSEHt = new System.Windows.Forms.NumericUpDown();
			this.numSELt = new System.Windows.Forms.NumericUpDown();
			this.numSETt = new System.Windows.Forms.NumericUpDown();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.gbCP = new System.Windows.Forms.GroupBox();
			this.button1 = new System.Windows.Forms.Button();
			this.numSIZEx = new System.Windows.Forms.NumericUpDown();
			this.numSIZEy = new System.Windows.Forms.NumericUpDown();
			this.numTESSx = new System.Windows.Forms.NumericUpDown();
			this.numTESSy = new System.Windows.Forms.NumericUpDown();
			this.toolTips = new System.Windows.Forms.ToolTip(this.components);
			((System.ComponentModel.ISupportInitialize)(this.numSEl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSEr)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSEt)).BeginInit();
			this.gbSE.SuspendLayout();
			this.panel1.SuspendLayout();
			this.popupLeft.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numSEHl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSETl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSELl)).BeginInit();
			this.popupBottom.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numSETb)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSELb)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSEHb)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSEb)).BeginInit();
			this.popupRight.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numSELr)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSETr)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSEHr)).BeginInit();
			this.popupTop.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numSEHt)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSELt)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSETt)).BeginInit();
			this.gbCP.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numSIZEx)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numSIZEy)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numTESSx)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numTESSy)).BeginInit();
			this.SuspendLayout();
			// 
			// numSEl
			// 
			this.numSEl.DecimalPlaces = 2;
			this.numSEl.Location = new System.Drawing.Point(96, 32);
			this.numSEl.Maximum = new decimal(new int[] {
															50,
															0,
															0,
															0});
			this.numSEl.Name = "numSEl";
			this.numSEl.Size = new System.Drawing.Size(64, 20);
			this.numSEl.TabIndex = 17;
			this.numSEl.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSEl, "Left Softedge Size in %");
			this.numSEl.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSEr
			// 
			this.numSEr.DecimalPlaces = 2;
			this.numSEr.Location = new System.Drawing.Point(96, 32);
			this.numSEr.Maximum = new decimal(new int[] {
															50,
															0,
															0,
															0});
			this.numSEr.Name = "numSEr";
			this.numSEr.Size = new System.Drawing.Size(64, 20);
			this.numSEr.TabIndex = 9;
			this.numSEr.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSEr, "Right Softedge Size in %");
			this.numSEr.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSEt
			// 
			this.numSEt.DecimalPlaces = 2;
			this.numSEt.Location = new System.Drawing.Point(96, 32);
			this.numSEt.Maximum = new decimal(new int[] {
															50,
															0,
															0,
															0});
			this.numSEt.Name = "numSEt";
			this.numSEt.Size = new System.Drawing.Size(64, 20);
			this.numSEt.TabIndex = 5;
			this.numSEt.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSEt, "Top Softedge Size in %");
			this.numSEt.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// gbSE
			// 
			this.gbSE.Controls.Add(this.panel1);
			this.gbSE.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.gbSE.Location = new System.Drawing.Point(8, 120);
			this.gbSE.Name = "gbSE";
			this.gbSE.Size = new System.Drawing.Size(152, 128);
			this.gbSE.TabIndex = 1;
			this.gbSE.TabStop = false;
			this.gbSE.Text = "Softedges Size / Tesselation";
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.SystemColors.Info;
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Controls.Add(this.btTop);
			this.panel1.Controls.Add(this.btLeft);
			this.panel1.Controls.Add(this.btBottom);
			this.panel1.Controls.Add(this.btRight);
			this.panel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.panel1.Location = new System.Drawing.Point(8, 24);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(136, 96);
			this.panel1.TabIndex = 12;
			// 
			// btTop
			// 
			this.btTop.BackColor = System.Drawing.SystemColors.Info;
			this.btTop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btTop.Image = ((System.Drawing.Image)(resources.GetObject("btTop.Image")));
			this.btTop.Location = new System.Drawing.Point(15, -1);
			this.btTop.Name = "btTop";
			this.btTop.Size = new System.Drawing.Size(104, 17);
			this.btTop.TabIndex = 22;
			this.toolTips.SetToolTip(this.btTop, "Top Edge");
			this.btTop.UseVisualStyleBackColor = false;
			this.btTop.Click += new System.EventHandler(this.btTop_Click);
			// 
			// btLeft
			// 
			this.btLeft.BackColor = System.Drawing.SystemColors.Info;
			this.btLeft.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btLeft.Image = ((System.Drawing.Image)(resources.GetObject("btLeft.Image")));
			this.btLeft.Location = new System.Drawing.Point(-1, 15);
			this.btLeft.Name = "btLeft";
			this.btLeft.Size = new System.Drawing.Size(17, 64);
			this.btLeft.TabIndex = 26;
			this.toolTips.SetToolTip(this.btLeft, "Left Edge");
			this.btLeft.UseVisualStyleBackColor = false;
			this.btLeft.Click += new System.EventHandler(this.btLeft_Click);
			// 
			// btBottom
			// 
			this.btBottom.BackColor = System.Drawing.SystemColors.Info;
			this.btBottom.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btBottom.Image = ((System.Drawing.Image)(resources.GetObject("btBottom.Image")));
			this.btBottom.Location = new System.Drawing.Point(15, 78);
			this.btBottom.Name = "btBottom";
			this.btBottom.Size = new System.Drawing.Size(104, 17);
			this.btBottom.TabIndex = 27;
			this.toolTips.SetToolTip(this.btBottom, "Bottom Edge");
			this.btBottom.UseVisualStyleBackColor = false;
			this.btBottom.Click += new System.EventHandler(this.btBottom_Click);
			// 
			// btRight
			// 
			this.btRight.BackColor = System.Drawing.SystemColors.Info;
			this.btRight.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btRight.Image = ((System.Drawing.Image)(resources.GetObject("btRight.Image")));
			this.btRight.Location = new System.Drawing.Point(118, 15);
			this.btRight.Name = "btRight";
			this.btRight.Size = new System.Drawing.Size(17, 64);
			this.btRight.TabIndex = 28;
			this.toolTips.SetToolTip(this.btRight, "Right Edge");
			this.btRight.UseVisualStyleBackColor = false;
			this.btRight.Click += new System.EventHandler(this.btRight_Click);
			// 
			// popupLeft
			// 
			this.popupLeft.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.popupLeft.Controls.Add(this.bResetL);
			this.popupLeft.Controls.Add(this.bLinearL);
			this.popupLeft.Controls.Add(this.curveL);
			this.popupLeft.Controls.Add(this.label16);
			this.popupLeft.Controls.Add(this.label17);
			this.popupLeft.Controls.Add(this.label18);
			this.popupLeft.Controls.Add(this.label19);
			this.popupLeft.Controls.Add(this.label20);
			this.popupLeft.Controls.Add(this.numSEl);
			this.popupLeft.Controls.Add(this.numSEHl);
			this.popupLeft.Controls.Add(this.numSETl);
			this.popupLeft.Controls.Add(this.numSELl);
			this.popupLeft.Location = new System.Drawing.Point(520, 178);
			this.popupLeft.Name = "popupLeft";
			this.popupLeft.Size = new System.Drawing.Size(321, 164);
			this.popupLeft.TabIndex = 25;
			this.popupLeft.Visible = false;
			this.popupLeft.BeforePopup += new System.ComponentModel.CancelEventHandler(this.popup_BeforePopup);
			this.popupLeft.CloseUp += new Syncfusion.Windows.Forms.PopupClosedEventHandler(this.popup_CloseUp);
			// 
			// bResetL
			// 
			this.bResetL.Location = new System.Drawing.Point(26, 130);
			this.bResetL.Name = "bResetL";
			this.bResetL.Size = new System.Drawing.Size(64, 23);
			this.bResetL.TabIndex = 23;
			this.bResetL.Tag = "L";
			this.bResetL.Text = "Reset";
			this.bResetL.UseVisualStyleBackColor = true;
			this.bResetL.Click += new System.EventHandler(this.bReset_Click);
			// 
			// bLinearL
			// 
			this.bLinearL.Location = new System.Drawing.Point(96, 130);
			this.bLinearL.Name = "bLinearL";
			this.bLinearL.Size = new System.Drawing.Size(64, 23);
			this.bLinearL.TabIndex = 22;
			this.bLinearL.Tag = "L";
			this.bLinearL.Text = "Linear";
			this.bLinearL.UseVisualStyleBackColor = true;
			this.bLinearL.Click += new System.EventHandler(this.bLinear_Click);
			// 
			// curveL
			// 
			this.curveL.CurveColor = System.Drawing.Color.IndianRed;
			this.curveL.ForeColor = System.Drawing.Color.Gray;
			this.curveL.FrameColor = System.Drawing.Color.LightGray;
			this.curveL.HandleColor = System.Drawing.Color.Black;
			this.curveL.Location = new System.Drawing.Point(166, 9);
			this.curveL.Name = "curveL";
			this.curveL.Size = new System.Drawing.Size(144, 144);
			this.curveL.TabIndex = 21;
			this.curveL.Tag = "L";
			this.curveL.Tesselation = 2;
			this.curveL.PointChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(8, 32);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(88, 16);
			this.label16.TabIndex = 9;
			this.label16.Text = "Softedge in %";
			this.label16.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label17
			// 
			this.label17.Location = new System.Drawing.Point(8, 56);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(88, 16);
			this.label17.TabIndex = 9;
			this.label17.Text = "Tesselation";
			this.label17.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label18
			// 
			this.label18.Location = new System.Drawing.Point(8, 80);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(88, 16);
			this.label18.TabIndex = 9;
			this.label18.Text = "Ramp Outer";
			this.label18.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(8, 104);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(88, 16);
			this.label19.TabIndex = 9;
			this.label19.Text = "Ramp Inner";
			this.label19.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label20
			// 
			this.label20.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label20.Location = new System.Drawing.Point(8, 8);
			this.label20.Name = "label20";
			this.label20.Size = new System.Drawing.Size(88, 16);
			this.label20.TabIndex = 9;
			this.label20.Text = "Left Edge";
			this.label20.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numSEHl
			// 
			this.numSEHl.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.numSEHl.DecimalPlaces = 2;
			this.numSEHl.Increment = new decimal(new int[] {
															   1,
															   0,
															   0,
															   65536});
			this.numSEHl.Location = new System.Drawing.Point(96, 104);
			this.numSEHl.Maximum = new decimal(new int[] {
															 2000,
															 0,
															 0,
															 65536});
			this.numSEHl.Minimum = new decimal(new int[] {
															 1000,
															 0,
															 0,
															 -2147418112});
			this.numSEHl.Name = "numSEHl";
			this.numSEHl.Size = new System.Drawing.Size(64, 20);
			this.numSEHl.TabIndex = 20;
			this.numSEHl.Tag = "L";
			this.numSEHl.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSEHl, "Linear Ramp high in %");
			this.numSEHl.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSETl
			// 
			this.numSETl.BackColor = System.Drawing.SystemColors.Info;
			this.numSETl.Location = new System.Drawing.Point(96, 56);
			this.numSETl.Maximum = new decimal(new int[] {
															 32,
															 0,
															 0,
															 0});
			this.numSETl.Minimum = new decimal(new int[] {
															 1,
															 0,
															 0,
															 0});
			this.numSETl.Name = "numSETl";
			this.numSETl.Size = new System.Drawing.Size(64, 20);
			this.numSETl.TabIndex = 18;
			this.numSETl.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSETl, "Left Softedge Tesselation");
			this.numSETl.Value = new decimal(new int[] {
														   1,
														   0,
														   0,
														   0});
			this.numSETl.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSELl
			// 
			this.numSELl.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.numSELl.DecimalPlaces = 2;
			this.numSELl.Increment = new decimal(new int[] {
															   1,
															   0,
															   0,
															   65536});
			this.numSELl.Location = new System.Drawing.Point(96, 80);
			this.numSELl.Maximum = new decimal(new int[] {
															 2000,
															 0,
															 0,
															 65536});
			this.numSELl.Minimum = new decimal(new int[] {
															 1000,
															 0,
															 0,
															 -2147418112});
			this.numSELl.Name = "numSELl";
			this.numSELl.Size = new System.Drawing.Size(64, 20);
			this.numSELl.TabIndex = 19;
			this.numSELl.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSELl, "Linear Ramp low in %");
			this.numSELl.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// popupBottom
			// 
			this.popupBottom.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.popupBottom.Controls.Add(this.bResetB);
			this.popupBottom.Controls.Add(this.bLinearB);
			this.popupBottom.Controls.Add(this.curveB);
			this.popupBottom.Controls.Add(this.label12);
			this.popupBottom.Controls.Add(this.label11);
			this.popupBottom.Controls.Add(this.label13);
			this.popupBottom.Controls.Add(this.label14);
			this.popupBottom.Controls.Add(this.label15);
			this.popupBottom.Controls.Add(this.numSETb);
			this.popupBottom.Controls.Add(this.numSELb);
			this.popupBottom.Controls.Add(this.numSEHb);
			this.popupBottom.Controls.Add(this.numSEb);
			this.popupBottom.Location = new System.Drawing.Point(193, 8);
			this.popupBottom.Name = "popupBottom";
			this.popupBottom.Size = new System.Drawing.Size(321, 164);
			this.popupBottom.TabIndex = 24;
			this.popupBottom.Visible = false;
			this.popupBottom.BeforePopup += new System.ComponentModel.CancelEventHandler(this.popup_BeforePopup);
			this.popupBottom.CloseUp += new Syncfusion.Windows.Forms.PopupClosedEventHandler(this.popup_CloseUp);
			// 
			// bResetB
			// 
			this.bResetB.Location = new System.Drawing.Point(26, 129);
			this.bResetB.Name = "bResetB";
			this.bResetB.Size = new System.Drawing.Size(64, 23);
			this.bResetB.TabIndex = 19;
			this.bResetB.Tag = "B";
			this.bResetB.Text = "Reset";
			this.bResetB.UseVisualStyleBackColor = true;
			this.bResetB.Click += new System.EventHandler(this.bReset_Click);
			// 
			// bLinearB
			// 
			this.bLinearB.Location = new System.Drawing.Point(96, 129);
			this.bLinearB.Name = "bLinearB";
			this.bLinearB.Size = new System.Drawing.Size(64, 23);
			this.bLinearB.TabIndex = 19;
			this.bLinearB.Tag = "B";
			this.bLinearB.Text = "Linear";
			this.bLinearB.UseVisualStyleBackColor = true;
			this.bLinearB.Click += new System.EventHandler(this.bLinear_Click);
			// 
			// curveB
			// 
			this.curveB.CurveColor = System.Drawing.Color.IndianRed;
			this.curveB.ForeColor = System.Drawing.Color.Gray;
			this.curveB.FrameColor = System.Drawing.Color.LightGray;
			this.curveB.HandleColor = System.Drawing.Color.Black;
			this.curveB.Location = new System.Drawing.Point(166, 8);
			this.curveB.Name = "curveB";
			this.curveB.Size = new System.Drawing.Size(144, 144);
			this.curveB.TabIndex = 17;
			this.curveB.Tag = "B";
			this.curveB.Tesselation = 2;
			this.curveB.PointChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(8, 56);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(88, 16);
			this.label12.TabIndex = 9;
			this.label12.Text = "Tesselation";
			this.label12.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(8, 32);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(88, 16);
			this.label11.TabIndex = 9;
			this.label11.Text = "Softedge in %";
			this.label11.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(8, 80);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(88, 16);
			this.label13.TabIndex = 9;
			this.label13.Text = "Ramp Outer";
			this.label13.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(8, 104);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(88, 16);
			this.label14.TabIndex = 9;
			this.label14.Text = "Ramp Inner";
			this.label14.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label15
			// 
			this.label15.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label15.Location = new System.Drawing.Point(8, 8);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(88, 16);
			this.label15.TabIndex = 9;
			this.label15.Text = "Bottom Edge";
			this.label15.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numSETb
			// 
			this.numSETb.BackColor = System.Drawing.SystemColors.Info;
			this.numSETb.Location = new System.Drawing.Point(96, 56);
			this.numSETb.Maximum = new decimal(new int[] {
															 32,
															 0,
															 0,
															 0});
			this.numSETb.Minimum = new decimal(new int[] {
															 1,
															 0,
															 0,
															 0});
			this.numSETb.Name = "numSETb";
			this.numSETb.Size = new System.Drawing.Size(64, 20);
			this.numSETb.TabIndex = 14;
			this.numSETb.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSETb, "Bottom Softedge Tesselation");
			this.numSETb.Value = new decimal(new int[] {
														   1,
														   0,
														   0,
														   0});
			this.numSETb.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSELb
			// 
			this.numSELb.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.numSELb.DecimalPlaces = 2;
			this.numSELb.Increment = new decimal(new int[] {
															   1,
															   0,
															   0,
															   65536});
			this.numSELb.Location = new System.Drawing.Point(96, 80);
			this.numSELb.Maximum = new decimal(new int[] {
															 2000,
															 0,
															 0,
															 65536});
			this.numSELb.Minimum = new decimal(new int[] {
															 1000,
															 0,
															 0,
															 -2147418112});
			this.numSELb.Name = "numSELb";
			this.numSELb.Size = new System.Drawing.Size(64, 20);
			this.numSELb.TabIndex = 15;
			this.numSELb.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSELb, "Linear Ramp low in %");
			this.numSELb.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSEHb
			// 
			this.numSEHb.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.numSEHb.DecimalPlaces = 2;
			this.numSEHb.Increment = new decimal(new int[] {
															   1,
															   0,
															   0,
															   65536});
			this.numSEHb.Location = new System.Drawing.Point(96, 104);
			this.numSEHb.Maximum = new decimal(new int[] {
															 2000,
															 0,
															 0,
															 65536});
			this.numSEHb.Minimum = new decimal(new int[] {
															 1000,
															 0,
															 0,
															 -2147418112});
			this.numSEHb.Name = "numSEHb";
			this.numSEHb.Size = new System.Drawing.Size(64, 20);
			this.numSEHb.TabIndex = 16;
			this.numSEHb.Tag = "B";
			this.numSEHb.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSEHb, "Linear Ramp high in %");
			this.numSEHb.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSEb
			// 
			this.numSEb.DecimalPlaces = 2;
			this.numSEb.Location = new System.Drawing.Point(96, 32);
			this.numSEb.Maximum = new decimal(new int[] {
															50,
															0,
															0,
															0});
			this.numSEb.Name = "numSEb";
			this.numSEb.Size = new System.Drawing.Size(64, 20);
			this.numSEb.TabIndex = 13;
			this.numSEb.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSEb, "Bottom Softedge Size in %");
			this.numSEb.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// popupRight
			// 
			this.popupRight.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.popupRight.Controls.Add(this.bResetR);
			this.popupRight.Controls.Add(this.bLinearR);
			this.popupRight.Controls.Add(this.curveR);
			this.popupRight.Controls.Add(this.label6);
			this.popupRight.Controls.Add(this.label7);
			this.popupRight.Controls.Add(this.label8);
			this.popupRight.Controls.Add(this.label9);
			this.popupRight.Controls.Add(this.label10);
			this.popupRight.Controls.Add(this.numSELr);
			this.popupRight.Controls.Add(this.numSETr);
			this.popupRight.Controls.Add(this.numSEr);
			this.popupRight.Controls.Add(this.numSEHr);
			this.popupRight.Location = new System.Drawing.Point(193, 178);
			this.popupRight.Name = "popupRight";
			this.popupRight.Size = new System.Drawing.Size(321, 164);
			this.popupRight.TabIndex = 23;
			this.popupRight.Visible = false;
			this.popupRight.BeforePopup += new System.ComponentModel.CancelEventHandler(this.popup_BeforePopup);
			this.popupRight.CloseUp += new Syncfusion.Windows.Forms.PopupClosedEventHandler(this.popup_CloseUp);
			// 
			// bResetR
			// 
			this.bResetR.Location = new System.Drawing.Point(26, 130);
			this.bResetR.Name = "bResetR";
			this.bResetR.Size = new System.Drawing.Size(64, 23);
			this.bResetR.TabIndex = 23;
			this.bResetR.Tag = "R";
			this.bResetR.Text = "Reset";
			this.bResetR.UseVisualStyleBackColor = true;
			this.bResetR.Click += new System.EventHandler(this.bReset_Click);
			// 
			// bLinearR
			// 
			this.bLinearR.Location = new System.Drawing.Point(96, 130);
			this.bLinearR.Name = "bLinearR";
			this.bLinearR.Size = new System.Drawing.Size(64, 23);
			this.bLinearR.TabIndex = 22;
			this.bLinearR.Tag = "R";
			this.bLinearR.Text = "Linear";
			this.bLinearR.UseVisualStyleBackColor = true;
			this.bLinearR.Click += new System.EventHandler(this.bLinear_Click);
			// 
			// curveR
			// 
			this.curveR.CurveColor = System.Drawing.Color.IndianRed;
			this.curveR.ForeColor = System.Drawing.Color.Gray;
			this.curveR.FrameColor = System.Drawing.Color.LightGray;
			this.curveR.HandleColor = System.Drawing.Color.Black;
			this.curveR.Location = new System.Drawing.Point(166, 9);
			this.curveR.Name = "curveR";
			this.curveR.Size = new System.Drawing.Size(144, 144);
			this.curveR.TabIndex = 18;
			this.curveR.Tag = "R";
			this.curveR.Tesselation = 2;
			this.curveR.PointChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(8, 32);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(88, 16);
			this.label6.TabIndex = 9;
			this.label6.Text = "Softedge in %";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(8, 56);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(88, 16);
			this.label7.TabIndex = 9;
			this.label7.Text = "Tesselation";
			this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(8, 80);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(88, 16);
			this.label8.TabIndex = 9;
			this.label8.Text = "Ramp Outer";
			this.label8.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(8, 104);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(88, 16);
			this.label9.TabIndex = 9;
			this.label9.Text = "Ramp Inner";
			this.label9.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label10
			// 
			this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label10.Location = new System.Drawing.Point(8, 8);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(88, 16);
			this.label10.TabIndex = 9;
			this.label10.Text = "Right Edge";
			this.label10.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numSELr
			// 
			this.numSELr.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.numSELr.DecimalPlaces = 2;
			this.numSELr.Increment = new decimal(new int[] {
															   1,
															   0,
															   0,
															   65536});
			this.numSELr.Location = new System.Drawing.Point(96, 80);
			this.numSELr.Maximum = new decimal(new int[] {
															 2000,
															 0,
															 0,
															 65536});
			this.numSELr.Minimum = new decimal(new int[] {
															 1000,
															 0,
															 0,
															 -2147418112});
			this.numSELr.Name = "numSELr";
			this.numSELr.Size = new System.Drawing.Size(64, 20);
			this.numSELr.TabIndex = 11;
			this.numSELr.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSELr, "Linear Ramp low in %");
			this.numSELr.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSETr
			// 
			this.numSETr.BackColor = System.Drawing.SystemColors.Info;
			this.numSETr.Location = new System.Drawing.Point(96, 56);
			this.numSETr.Maximum = new decimal(new int[] {
															 32,
															 0,
															 0,
															 0});
			this.numSETr.Minimum = new decimal(new int[] {
															 1,
															 0,
															 0,
															 0});
			this.numSETr.Name = "numSETr";
			this.numSETr.Size = new System.Drawing.Size(64, 20);
			this.numSETr.TabIndex = 10;
			this.numSETr.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSETr, "Right Softedge Tesselation");
			this.numSETr.Value = new decimal(new int[] {
														   1,
														   0,
														   0,
														   0});
			this.numSETr.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSEHr
			// 
			this.numSEHr.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.numSEHr.DecimalPlaces = 2;
			this.numSEHr.Increment = new decimal(new int[] {
															   1,
															   0,
															   0,
															   65536});
			this.numSEHr.Location = new System.Drawing.Point(96, 104);
			this.numSEHr.Maximum = new decimal(new int[] {
															 2000,
															 0,
															 0,
															 65536});
			this.numSEHr.Minimum = new decimal(new int[] {
															 1000,
															 0,
															 0,
															 -2147418112});
			this.numSEHr.Name = "numSEHr";
			this.numSEHr.Size = new System.Drawing.Size(64, 20);
			this.numSEHr.TabIndex = 12;
			this.numSEHr.Tag = "R";
			this.numSEHr.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSEHr, "Linear Ramp high in %");
			this.numSEHr.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// popupTop
			// 
			this.popupTop.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.popupTop.Controls.Add(this.bResetT);
			this.popupTop.Controls.Add(this.bLinearT);
			this.popupTop.Controls.Add(this.curveT);
			this.popupTop.Controls.Add(this.label1);
			this.popupTop.Controls.Add(this.numSEHt);
			this.popupTop.Controls.Add(this.numSEt);
			this.popupTop.Controls.Add(this.numSELt);
			this.popupTop.Controls.Add(this.numSETt);
			this.popupTop.Controls.Add(this.label2);
			this.popupTop.Controls.Add(this.label3);
			this.popupTop.Controls.Add(this.label4);
			this.popupTop.Controls.Add(this.label5);
			this.popupTop.Location = new System.Drawing.Point(520, 8);
			this.popupTop.Name = "popupTop";
			this.popupTop.Size = new System.Drawing.Size(321, 164);
			this.popupTop.TabIndex = 21;
			this.popupTop.Visible = false;
			this.popupTop.BeforePopup += new System.ComponentModel.CancelEventHandler(this.popup_BeforePopup);
			this.popupTop.CloseUp += new Syncfusion.Windows.Forms.PopupClosedEventHandler(this.popup_CloseUp);
			// 
			// bResetT
			// 
			this.bResetT.Location = new System.Drawing.Point(26, 129);
			this.bResetT.Name = "bResetT";
			this.bResetT.Size = new System.Drawing.Size(64, 23);
			this.bResetT.TabIndex = 21;
			this.bResetT.Tag = "T";
			this.bResetT.Text = "Reset";
			this.bResetT.UseVisualStyleBackColor = true;
			this.bResetT.Click += new System.EventHandler(this.bReset_Click);
			// 
			// bLinearT
			// 
			this.bLinearT.Location = new System.Drawing.Point(96, 129);
			this.bLinearT.Name = "bLinearT";
			this.bLinearT.Size = new System.Drawing.Size(64, 23);
			this.bLinearT.TabIndex = 20;
			this.bLinearT.Tag = "T";
			this.bLinearT.Text = "Linear";
			this.bLinearT.UseVisualStyleBackColor = true;
			this.bLinearT.Click += new System.EventHandler(this.bLinear_Click);
			// 
			// curveT
			// 
			this.curveT.CurveColor = System.Drawing.Color.IndianRed;
			this.curveT.ForeColor = System.Drawing.Color.Gray;
			this.curveT.FrameColor = System.Drawing.Color.LightGray;
			this.curveT.HandleColor = System.Drawing.Color.Black;
			this.curveT.Location = new System.Drawing.Point(166, 8);
			this.curveT.Name = "curveT";
			this.curveT.Size = new System.Drawing.Size(144, 144);
			this.curveT.TabIndex = 18;
			this.curveT.Tag = "T";
			this.curveT.Tesselation = 2;
			this.curveT.PointChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 32);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(88, 16);
			this.label1.TabIndex = 9;
			this.label1.Text = "Softedge in %";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numSEHt
			// 
			this.numSEHt.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.numSEHt.DecimalPlaces = 2;
			this.numSEHt.Increment = new decimal(new int[] {
															   1,
															   0,
															   0,
															   65536});
			this.numSEHt.Location = new System.Drawing.Point(96, 104);
			this.numSEHt.Maximum = new decimal(new int[] {
															 2000,
															 0,
															 0,
															 65536});
			this.numSEHt.Minimum = new decimal(new int[] {
															 1000,
															 0,
															 0,
															 -2147418112});
			this.numSEHt.Name = "numSEHt";
			this.numSEHt.Size = new System.Drawing.Size(64, 20);
			this.numSEHt.TabIndex = 8;
			this.numSEHt.Tag = "T";
			this.numSEHt.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSEHt, "Linear Ramp high in %");
			this.numSEHt.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSELt
			// 
			this.numSELt.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.numSELt.DecimalPlaces = 2;
			this.numSELt.Increment = new decimal(new int[] {
															   1,
															   0,
															   0,
															   65536});
			this.numSELt.Location = new System.Drawing.Point(96, 80);
			this.numSELt.Maximum = new decimal(new int[] {
															 2000,
															 0,
															 0,
															 65536});
			this.numSELt.Minimum = new decimal(new int[] {
															 1000,
															 0,
															 0,
															 -2147418112});
			this.numSELt.Name = "numSELt";
			this.numSELt.Size = new System.Drawing.Size(64, 20);
			this.numSELt.TabIndex = 7;
			this.numSELt.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSELt, "Linear Ramp low in %");
			this.numSELt.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numSETt
			// 
			this.numSETt.BackColor = System.Drawing.SystemColors.Info;
			this.numSETt.Location = new System.Drawing.Point(96, 56);
			this.numSETt.Maximum = new decimal(new int[] {
															 32,
															 0,
															 0,
															 0});
			this.numSETt.Minimum = new decimal(new int[] {
															 1,
															 0,
															 0,
															 0});
			this.numSETt.Name = "numSETt";
			this.numSETt.Size = new System.Drawing.Size(64, 20);
			this.numSETt.TabIndex = 6;
			this.numSETt.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSETt, "Top Softedge Tesselation");
			this.numSETt.Value = new decimal(new int[] {
														   1,
														   0,
														   0,
														   0});
			this.numSETt.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 56);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(88, 16);
			this.label2.TabIndex = 9;
			this.label2.Text = "Tesselation";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 80);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(88, 16);
			this.label3.TabIndex = 9;
			this.label3.Text = "Ramp Outer";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 104);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(88, 16);
			this.label4.TabIndex = 9;
			this.label4.Text = "Ramp Inner";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label5.Location = new System.Drawing.Point(8, 8);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(88, 16);
			this.label5.TabIndex = 9;
			this.label5.Text = "Top Edge";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// gbCP
			// 
			this.gbCP.Controls.Add(this.button1);
			this.gbCP.Controls.Add(this.numSIZEx);
			this.gbCP.Controls.Add(this.numSIZEy);
			this.gbCP.Controls.Add(this.numTESSx);
			this.gbCP.Controls.Add(this.numTESSy);
			this.gbCP.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.gbCP.Location = new System.Drawing.Point(8, 8);
			this.gbCP.Name = "gbCP";
			this.gbCP.Size = new System.Drawing.Size(152, 104);
			this.gbCP.TabIndex = 2;
			this.gbCP.TabStop = false;
			this.gbCP.Text = "Control Points / Tesselation";
			// 
			// button1
			// 
			this.button1.BackColor = System.Drawing.SystemColors.Control;
			this.button1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.button1.Location = new System.Drawing.Point(8, 48);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(136, 20);
			this.button1.TabIndex = 4;
			this.button1.Text = "Apply";
			this.toolTips.SetToolTip(this.button1, "Press Ok to apply change of ControlGrid. THIS WILL RESET ALL PREVIOUS CONTROLPOIN" +
						"TS!");
			this.button1.UseVisualStyleBackColor = false;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// numSIZEx
			// 
			this.numSIZEx.Location = new System.Drawing.Point(8, 24);
			this.numSIZEx.Maximum = new decimal(new int[] {
															  64,
															  0,
															  0,
															  0});
			this.numSIZEx.Minimum = new decimal(new int[] {
															  4,
															  0,
															  0,
															  0});
			this.numSIZEx.Name = "numSIZEx";
			this.numSIZEx.Size = new System.Drawing.Size(64, 20);
			this.numSIZEx.TabIndex = 0;
			this.numSIZEx.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSIZEx, "Number of Control Point in X (changes will reset the shape to default)");
			this.numSIZEx.Value = new decimal(new int[] {
															4,
															0,
															0,
															0});
			this.numSIZEx.ValueChanged += new System.EventHandler(this.numSIZExy_ValueChanged);
			// 
			// numSIZEy
			// 
			this.numSIZEy.Location = new System.Drawing.Point(80, 24);
			this.numSIZEy.Maximum = new decimal(new int[] {
															  64,
															  0,
															  0,
															  0});
			this.numSIZEy.Minimum = new decimal(new int[] {
															  4,
															  0,
															  0,
															  0});
			this.numSIZEy.Name = "numSIZEy";
			this.numSIZEy.Size = new System.Drawing.Size(64, 20);
			this.numSIZEy.TabIndex = 2;
			this.numSIZEy.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numSIZEy, "Number of Control Point in Y (changes will reset the shape to default)");
			this.numSIZEy.Value = new decimal(new int[] {
															4,
															0,
															0,
															0});
			this.numSIZEy.ValueChanged += new System.EventHandler(this.numSIZExy_ValueChanged);
			// 
			// numTESSx
			// 
			this.numTESSx.BackColor = System.Drawing.SystemColors.Info;
			this.numTESSx.Location = new System.Drawing.Point(8, 72);
			this.numTESSx.Maximum = new decimal(new int[] {
															  32,
															  0,
															  0,
															  0});
			this.numTESSx.Minimum = new decimal(new int[] {
															  1,
															  0,
															  0,
															  0});
			this.numTESSx.Name = "numTESSx";
			this.numTESSx.Size = new System.Drawing.Size(64, 20);
			this.numTESSx.TabIndex = 1;
			this.numTESSx.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numTESSx, "Tesselation in X");
			this.numTESSx.Value = new decimal(new int[] {
															1,
															0,
															0,
															0});
			this.numTESSx.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// numTESSy
			// 
			this.numTESSy.BackColor = System.Drawing.SystemColors.Info;
			this.numTESSy.Location = new System.Drawing.Point(80, 72);
			this.numTESSy.Maximum = new decimal(new int[] {
															  32,
															  0,
															  0,
															  0});
			this.numTESSy.Minimum = new decimal(new int[] {
															  1,
															  0,
															  0,
															  0});
			this.numTESSy.Name = "numTESSy";
			this.numTESSy.Size = new System.Drawing.Size(64, 20);
			this.numTESSy.TabIndex = 3;
			this.numTESSy.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTips.SetToolTip(this.numTESSy, "Tesselation in Y");
			this.numTESSy.Value = new decimal(new int[] {
															1,
															0,
															0,
															0});
			this.numTESSy.ValueChanged += new System.EventHandler(this.num_ValueChanged);
			// 
			// toolTips
			// 
			this.toolTips.ShowAlways = true;
			// 
			// PropertyEditor
			// 
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add(this.popupLeft);
			this.Controls.Add(this.gbCP);
			this.Controls.Add(this.popupTop);
			this.Controls.Add(this.popupRight);
			this.Controls.Add(this.popupBottom);
			this.Controls.Add(this.gbSE);
			this.Name = "PropertyEditor";
			this.Size = new System.Drawing.Size(856, 355);
			this.Load += new System.EventHandler(this.PropertyEditor_Load);
			((System.ComponentModel.ISupportInitialize)(this.numSEl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSEr)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSEt)).EndInit();
			this.gbSE.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.popupLeft.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numSEHl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSETl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSELl)).EndInit();
			this.popupBottom.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numSETb)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSELb)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSEHb)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSEb)).EndInit();
			this.popupRight.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numSELr)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSETr)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSEHr)).EndInit();
			this.popupTop.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numSEHt)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSELt)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSETt)).EndInit();
			this.gbCP.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numSIZEx)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numSIZEy)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numTESSx)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numTESSy)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion


		/// <summary>
		/// Loads the controls from the current shape data. With no data, each box falls back to its
		/// minimum, the low ramps to 0 and the inner ramp to 100. All inputs are then disabled.
		/// </summary>
		public void UpdateEditors()
		{
			// The data is read fresh from the document on each call, so a replaced
			// CurrentShapeData is picked up.
			ShapeData data = (document!=null)?(document.CurrentShapeData):(null);
			itsMe = true;
			// Setting Value outside a box's Minimum to Maximum throws, so data values must fit the
			// designer ranges; a ControlPointsX of 70 against a maximum of 64 would throw here,
			// with itsMe still true.
			numSIZEx.Value = (data!=null)?(data.ControlPointsX):((ushort)numSIZEx.Minimum);
			numSIZEy.Value = (data!=null)?(data.ControlPointsY):((ushort)numSIZEy.Minimum);
			numTESSx.Value = (data!=null)?(data.TesselationX):((ushort)numTESSx.Minimum);
			numTESSy.Value = (data!=null)?(data.TesselationY):((ushort)numTESSy.Minimum);
			numSEl.Value = (data!=null)?((decimal)data.SoftedgeLeft):(numSEl.Minimum);
			numSEr.Value = (data!=null)?((decimal)data.SoftedgeRight):(numSEr.Minimum);
			numSEt.Value = (data!=null)?((decimal)data.SoftedgeTop):(numSEt.Minimum);
			numSEb.Value = (data!=null)?((decimal)data.SoftedgeBottom):(numSEb.Minimum);
			numSETl.Value = (data!=null)?(data.TesselationSoftedgeLeft):((ushort)numSETl.Minimum);
			numSETr.Value = (data!=null)?(data.TesselationSoftedgeRight):((ushort)numSETr.Minimum);
			numSETt.Value = (data!=null)?(data.TesselationSoftedgeTop):((ushort)numSETt.Minimum);
			numSETb.Value = (data!=null)?(data.TesselationSoftedgeBottom):((ushort)numSETb.Minimum);
			numSELl.Value = (data!=null)?((decimal)data.RampLowLeft):((decimal)0);
			numSELr.Value = (data!=null)?((decimal)data.RampLowRight):((decimal)0);
			numSELt.Value = (data!=null)?((decimal)data.RampLowTop):((decimal)0);
			numSELb.Value = (data!=null)?((decimal)data.RampLowBottom):((decimal)0);
			numSEHl.Value = (data!=null)?((decimal)data.RampInner):((decimal)100);
			numSEHr.Value = (data!=null)?((decimal)data.RampInner):((decimal)100);
			numSEHt.Value = (data!=null)?((decimal)data.RampInner):((decimal)100);
			numSEHb.Value = (data!=null)?((decimal)data.RampInner):((decimal)100);

			// Points 0 and 3 are the curve ends, pinned at X 0 with only Y taken from the data.
			// Points 1 and 2 are the free handles.
			if (data!=null){
				// Percent becomes a curve fraction, so a RampLowLeft of 25 sets point 0 to Y 0.25.
				curveL.Curve.SetPoint(0, 0, data.RampLowLeft / 100f);
				curveL.Curve.SetPoint(1, data.RampLX1 / 100f, data.RampLY1 / 100f);
				curveL.Curve.SetPoint(2, data.RampLX2 / 100f, data.RampLY2 / 100f);
				curveL.Curve.SetPoint(3, 0, data.RampInner / 100f);

				curveR.Curve.SetPoint(0, 0, data.RampLowRight / 100f);
				curveR.Curve.SetPoint(1, data.RampRX1 / 100f, data.RampRY1 / 100f);
				curveR.Curve.SetPoint(2, data.RampRX2 / 100f, data.RampRY2 / 100f);
				curveR.Curve.SetPoint(3, 0, data.RampInner / 100f);

				curveT.Curve.SetPoint(0, 0, data.RampLowTop / 100f);
				curveT.Curve.SetPoint(1, data.RampTX1 / 100f, data.RampTY1 / 100f);
				curveT.Curve.SetPoint(2, data.RampTX2 / 100f, data.RampTY2 / 100f);
				curveT.Curve.SetPoint(3, 0, data.RampInner / 100f);

				curveB.Curve.SetPoint(0, 0, data.RampLowBottom / 100f);
				curveB.Curve.SetPoint(1, data.RampBX1 / 100f, data.RampBY1 / 100f);
				curveB.Curve.SetPoint(2, data.RampBX2 / 100f, data.RampBY2 / 100f);
				curveB.Curve.SetPoint(3, 0, data.RampInner / 100f);

				// The curve views draw with the same tesselation as their edge boxes.
				curveL.Tesselation = data.TesselationSoftedgeLeft;
				curveR.Tesselation = data.TesselationSoftedgeRight;
				curveT.Tesselation = data.TesselationSoftedgeTop;
				curveB.Tesselation = data.TesselationSoftedgeBottom;

			}else {
				// The curve tesselation is left as it was in this case.
				curveL.Curve = new Curve();
				curveR.Curve = new Curve();
				curveT.Curve = new Curve();
				curveB.Curve = new Curve();
			}



			// Every input is enabled only while there is data to write to.
			numSIZEx.Enabled = (data!=null);
			numSIZEy.Enabled = (data!=null);
			numTESSx.Enabled = (data!=null);
			numTESSy.Enabled = (data!=null);
			numSEl.Enabled = (data!=null);
			numSEr.Enabled = (data!=null);
			numSEt.Enabled = (data!=null);
			numSEb.Enabled = (data!=null);
			numSETl.Enabled = (data!=null);
			numSETr.Enabled = (data!=null);
			numSETt.Enabled = (data!=null);
			numSETb.Enabled = (data!=null);
			numSELl.Enabled = (data!=null);
			numSELr.Enabled = (data!=null);
			numSELt.Enabled = (data!=null);
			numSELb.Enabled = (data!=null);
			numSEHl.Enabled = (data!=null);
			numSEHr.Enabled = (data!=null);
			numSEHt.Enabled = (data!=null);
			numSEHb.Enabled = (data!=null);
			btLeft.Enabled = (data!=null);
			btRight.Enabled = (data!=null);
			btTop.Enabled = (data!=null);
			btBottom.Enabled = (data!=null);
			// Cleared only after every control is set. Clearing it earlier would let the remaining
			// assignments rebuild the patch.
			itsMe = false;

			// Runs after itsMe is cleared; it reads the grid size boxes just loaded.
			UpdateButton();
		}

		/// <summary>
		/// Apply is enabled only when the requested grid size differs from the current data,
		/// because applying resets all control points.
		/// </summary>
		private void UpdateButton()
		{
			// With no document or no data, Apply stays disabled.
			ShapeData data = (document!=null)?(document.CurrentShapeData):(null);
			if (data==null) {
				button1.Enabled = false;
				return;
			}

			// With 4 by 4 data, changing numSIZEy to 6 enables Apply; setting it back to 4
			// disables it again.
			button1.Enabled = 
				data.ControlPointsX!=(ushort)numSIZEx.Value
				||
				data.ControlPointsY!=(ushort)numSIZEy.Value;
		}

		/// <summary>
		/// A grid size change is not applied here; it waits for Apply.
		/// </summary>
		private void numSIZExy_ValueChanged(object sender, System.EventArgs e)
		{
			// The size boxes are hooked here rather than to num_ValueChanged, so they never write
			// into the data directly.
			UpdateButton();			
		}



		/// <summary>
		/// Shared handler for every box, every curve's PointChanged and every popup's CloseUp. A
		/// CurveEdit sender makes the curve the source of RampInner and of that edge's low ramp.
		/// Any other sender makes the boxes the source, and the curve endpoints are moved to match.
		/// </summary>
		private void num_ValueChanged(object sender, System.EventArgs e)
		{
			// curve is set only for a CurveEdit sender; curveType stays null for an untagged
			// sender, and then neither switch below matches.
			CurveEdit curve = (sender as CurveEdit);
			string curveType = null;
			if (sender is Control) curveType = (sender as Control).Tag as string;

			ShapeData data = (document!=null)?(document.CurrentShapeData):(null);
			if (data==null) return;
			// This returns after the null check, so events raised while UpdateEditors is loading
			// never write half-loaded values back into the data.
			if (itsMe) return;

			try{
				// Every box value is copied on every call, whichever control fired.
				data.TesselationX = (ushort)numTESSx.Value;
				data.TesselationY = (ushort)numTESSy.Value;
				data.SoftedgeLeft = (float)numSEl.Value;
				data.SoftedgeRight = (float)numSEr.Value;
				data.SoftedgeTop = (float)numSEt.Value;
				data.SoftedgeBottom = (float)numSEb.Value;
				data.TesselationSoftedgeLeft = (ushort)numSETl.Value;
				data.TesselationSoftedgeRight = (ushort)numSETr.Value;
				data.TesselationSoftedgeTop = (ushort)numSETt.Value;
				data.TesselationSoftedgeBottom = (ushort)numSETb.Value;
				PointF p;
				if (curve != null){
					// Point 3 of the curve that fired is the inner end.
					p = curve.Curve.GetPoint(3);
					// Curves hold fractions and ShapeData holds percent: a point Y of 0.25 is
					// stored as 25.
					data.RampInner = p.Y*100f;
					// RampInner is shared by all four edges, so dragging the inner point of one
					// curve moves it for every edge.
					switch (curveType){
						case "L": 
							p = curve.Curve.GetPoint(0);
							data.RampLowLeft = p.Y*100f;
							break;
						case "R": 
							p = curve.Curve.GetPoint(0);
							data.RampLowRight = p.Y*100f;
							break;
						case "T": 
							p = curve.Curve.GetPoint(0);
							data.RampLowTop = p.Y*100f;
							break;
						case "B": 
							p = curve.Curve.GetPoint(0);
							data.RampLowBottom = p.Y*100f;
							break;						
					}
					// These assignments raise ValueChanged whenever a value differs, and itsMe is
					// false here, so the handler runs again on the numeric path before this call
					// returns. That run copies the low-ramp boxes back into the data, so they are
					// set first.
					numSELl.Value = (decimal)data.RampLowLeft;
					// If a curve end gives a percent outside a box's range, the assignment throws,
					// and the catch below skips CreatePatch.
					numSELr.Value = (decimal)data.RampLowRight;
					numSELt.Value = (decimal)data.RampLowTop;
					numSELb.Value = (decimal)data.RampLowBottom;
					numSEHl.Value = (decimal)data.RampInner;
					numSEHr.Value = (decimal)data.RampInner;
					numSEHt.Value = (decimal)data.RampInner;
					// Each of these changes that differs runs the handler again, so one curve edit
					// can rebuild the patch several times.
					numSEHb.Value = (decimal)data.RampInner;
				}else {
					// Only the numSEH boxes carry a Tag, so a low-ramp box or a popup sender
					// leaves RampInner unchanged. The four low ramps are always copied.
					switch (curveType){
						case "L":
							data.RampInner = (float)numSEHl.Value; break;
						case "R":
							data.RampInner = (float)numSEHr.Value; break;
						case "T":
							data.RampInner = (float)numSEHt.Value; break;
						case "B":
							data.RampInner = (float)numSEHb.Value; break;
					}
					data.RampLowLeft = (float)numSELl.Value;
					data.RampLowRight = (float)numSELr.Value;
					data.RampLowTop = (float)numSELt.Value;
					data.RampLowBottom = (float)numSELb.Value;
					// The curve ends follow the boxes: point 0 takes the edge's low ramp and point
					// 3 the shared inner value, both divided by 100.
					curveL.Curve.SetPoint(0, 0, data.RampLowLeft / 100f);
					curveL.Curve.SetPoint(3, 0, data.RampInner / 100f);
					curveR.Curve.SetPoint(0, 0, data.RampLowRight / 100f);
					curveR.Curve.SetPoint(3, 0, data.RampInner / 100f);
					curveT.Curve.SetPoint(0, 0, data.RampLowTop / 100f);
					curveT.Curve.SetPoint(3, 0, data.RampInner / 100f);
					curveB.Curve.SetPoint(0, 0, data.RampLowBottom / 100f);
					curveB.Curve.SetPoint(3, 0, data.RampInner / 100f);
					// Invalidate makes the four curve views repaint with their moved ends.
					curveL.Invalidate();
					curveR.Invalidate();
					curveT.Invalidate();
					curveB.Invalidate();
				}
				// The two middle handles, X and Y, are always read back from all four curves,
				// whichever control fired.
				p = curveL.Curve.GetPoint(1);
				// Handle coordinates go from fractions to percent, so a handle at X 0.4, Y 0.6 is
				// stored as 40 and 60.
				data.RampLX1 = p.X*100f;
				data.RampLY1 = p.Y*100f;
				p = curveL.Curve.GetPoint(2);
				data.RampLX2 = p.X*100f;
				data.RampLY2 = p.Y*100f;

				p = curveR.Curve.GetPoint(1);
				data.RampRX1 = p.X*100f;
				data.RampRY1 = p.Y*100f;
				p = curveR.Curve.GetPoint(2);
				data.RampRX2 = p.X*100f;
				data.RampRY2 = p.Y*100f;

				p = curveT.Curve.GetPoint(1);
				data.RampTX1 = p.X*100f;
				data.RampTY1 = p.Y*100f;
				p = curveT.Curve.GetPoint(2);
				data.RampTX2 = p.X*100f;
				data.RampTY2 = p.Y*100f;

				p = curveB.Curve.GetPoint(1);
				data.RampBX1 = p.X*100f;
				data.RampBY1 = p.Y*100f;
				p = curveB.Curve.GetPoint(2);
				data.RampBX2 = p.X*100f;
				data.RampBY2 = p.Y*100f;

				// The curve views take their tesselation from the data written above.
				curveL.Tesselation = data.TesselationSoftedgeLeft;
				curveR.Tesselation = data.TesselationSoftedgeRight;
				curveT.Tesselation = data.TesselationSoftedgeTop;
				curveB.Tesselation = data.TesselationSoftedgeBottom;
				
				// The patch is rebuilt only after every value has been written to the data.
				document.CreatePatch();
			}
			catch(Exception ex)
			{
				// An exception is only written to the console. Data keeps whatever was assigned
				// before the throw, and CreatePatch is skipped.
				Console.WriteLine( ex.Message );
			}
		}

		/// <summary>
		/// Applies the requested control point grid, replacing all existing control points.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			ShapeData data = (document!=null)?(document.CurrentShapeData):(null);
			if (data==null) return;
			
			// The undo state is saved before the shape data is replaced, so the previous control
			// points can be restored.
			document.SaveUndo();

			// Both counts lie between 4 and 64, the range of the size boxes.
			int cntX = (int)numSIZEx.Value;
			int cntY = (int)numSIZEy.Value;

			// The new data is built from the requested counts and the current data. It must be set
			// on both the document and its shape before the patch is rebuilt.
			ShapeData newData = ShapeData.CreateDefault(cntX, cntY, data);
			document.CurrentShapeData = newData;
			document.Shape.SetShapeData(newData);
			document.CreatePatch();

			// Compares the boxes with the new data to decide whether Apply stays enabled.
			UpdateButton();
		}

		/// <summary>
		/// edge 1 to 4 opens the left, right, top or bottom popup. Any other value does nothing.
		/// </summary>
		public void ShowEdgePopup(int edge, int x, int y)
		{
			// Goes through the same click handlers as the four edge buttons, so behavior matches a
			// button click.
			switch(edge){
				case 1 : btLeft_Click(this, EventArgs.Empty); break;
				case 2 : btRight_Click(this, EventArgs.Empty); break;
				case 3 : btTop_Click(this, EventArgs.Empty); break;
				case 4 : btBottom_Click(this, EventArgs.Empty); break;
			}
		}


		private void btTop_Click(object sender, System.EventArgs e)
		{
			// The popup appears at the current screen position of the mouse, not next to the
			// button.
			popupTop.ShowPopup(MousePosition);
		}

		private void btRight_Click(object sender, System.EventArgs e)
		{
			popupRight.ShowPopup(MousePosition);
		}

		private void btBottom_Click(object sender, System.EventArgs e)
		{
			popupBottom.ShowPopup(MousePosition);
		}

		private void btLeft_Click(object sender, System.EventArgs e)
		{
			popupLeft.ShowPopup(MousePosition);	
		}

		/// <summary>
		/// Shared by all four popups; the sender is the popup about to open.
		/// </summary>
		private void popup_BeforePopup(object sender, System.ComponentModel.CancelEventArgs e)
		{
			((PopupControlContainer)sender).BackColor = SystemColors.Window;
			// The edge's values change live while the popup is open, so the undo snapshot is
			// taken before it opens.
			if (document != null)
				document.SaveUndo();
		}

		private void popup_CloseUp(object sender, Syncfusion.Windows.Forms.PopupClosedEventArgs e)
		{
			// The popup container is the sender and has no Tag, so this takes the numeric path and
			// commits the boxes as they stand on close.
			num_ValueChanged(sender, e);	
		}

		private void PropertyEditor_Load(object sender, System.EventArgs e)
		{
			// Shrinks the control from its designer size of 856x355 so that the four popup
			// containers, placed at x 193 and 520, lie outside the visible area and only show
			// through ShowPopup.
			this.Size = new Size(176,256);
		}

		/// <summary>
		/// Replaces the tagged edge's curve with a straight ramp; an unknown or missing Tag does
		/// nothing.
		/// </summary>
		private void bLinear_Click(object sender, System.EventArgs e)
		{
			string curveType = null;
			if (sender is Control) curveType = (sender as Control).Tag as string;

			ShapeData data = (document!=null)?(document.CurrentShapeData):(null);
			if (data==null) return;
			switch (curveType){
				case "L": 
					// Replaces the edge curve with a straight ramp from its low value to the
					// shared inner value. Passing the curve as sender stores the new handles.
					curveL.Curve = new Curve(data.RampLowLeft / 100f, data.RampInner / 100f);
					num_ValueChanged(curveL, EventArgs.Empty);
					break;
				case "R": 
					// Same steps for the right edge, using its low ramp and the shared inner
					// value.
					curveR.Curve = new Curve(data.RampLowRight / 100f, data.RampInner / 100f);
					num_ValueChanged(curveR, EventArgs.Empty);
					break;
				case "T": 
					curveT.Curve = new Curve(data.RampLowTop / 100f, data.RampInner / 100f);
					num_ValueChanged(curveT, EventArgs.Empty);
					break;
				case "B": 
					curveB.Curve = new Curve(data.RampLowBottom / 100f, data.RampInner / 100f);
					num_ValueChanged(curveB, EventArgs.Empty);
					break;
			}
		}

		/// <summary>
		/// Puts the tagged edge's curve back to a new default Curve; an unknown or missing Tag does
		/// nothing.
		/// </summary>
		private void bReset_Click(object sender, System.EventArgs e)
		{
			string curveType = null;
			if (sender is Control) curveType = (sender as Control).Tag as string;

			ShapeData data = (document!=null)?(document.CurrentShapeData):(null);
			if (data==null) return;
			switch (curveType){
				case "L": 
					// The default curve's end points then overwrite this edge's low ramp and the
					// shared RampInner for all edges.
					curveL.Curve = new Curve();
					num_ValueChanged(curveL, EventArgs.Empty);
					break;
				case "R": 
					// Same reset for the right edge; like the others, it also changes RampInner
					// for every edge.
					curveR.Curve = new Curve();
					num_ValueChanged(curveR, EventArgs.Empty);
					break;
				case "T": 
					curveT.Curve = new Curve();
					num_ValueChanged(curveT, EventArgs.Empty);
					break;
				case "B": 
					curveB.Curve = new Curve();
					num_ValueChanged(curveB, EventArgs.Empty);
					break;
			}		}
	}
}
