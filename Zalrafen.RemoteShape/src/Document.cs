/*
 * Edits one Shape in a form that hosts a ShapeEditor control and a hidden ShortcutTools toolbar.
 * The constructor copies the shape's data into the editor, and edits go back to the Shape when the
 * editor raises PatchCreated or when Reset runs. Before each edit the editor raises BeginModify,
 * and the current data is serialized into an UndoBuffer. Undo and redo write bytes back into that
 * same ShapeData object. Toolbar buttons toggle editor overlays and pick among three test modes
 * (none, wireframe, pattern), which are forwarded to the Shape.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using SD=System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.RemoteShape 
{
	public class Document : System.Windows.Forms.Form
	{
		/// <summary>
		/// Holds serialized ShapeData snapshots. It is created in the constructor, so SaveUndo and
		/// the undo handlers work only once construction has finished.
		/// </summary>
		private UndoBuffer		undo = null;

		private Shape	shape = null;
		private ShapeEditor shapeEditor1;
		private ShortcutTools tools;
		private System.Windows.Forms.ToolStripButton tsLoad;
		private System.Windows.Forms.ToolStripButton tsSave;
		private System.Windows.Forms.ToolStripSeparator tsSep1;
		private System.Windows.Forms.ToolStripButton tsImport;
		private System.Windows.Forms.ToolStripButton tsExport;
		private System.Windows.Forms.ToolStripSeparator tsSep2;
		private System.Windows.Forms.ToolStripButton tsUndo;
		private System.Windows.Forms.ToolStripButton tsRedo;
		private System.Windows.Forms.ToolStripSeparator tsSep3;
		private System.Windows.Forms.ToolStripButton tsControlGrid;
		private System.Windows.Forms.ToolStripButton tsControlPoints;
		private System.Windows.Forms.ToolStripButton tsShapeGrid;
		private System.Windows.Forms.ToolStripButton tsShapeTest;
		private System.Windows.Forms.ToolStripButton tsReset;
		private System.Windows.Forms.ToolStripSeparator tsSep4;
		/// <summary>
		/// Names cycled by tsTestPattern_Click. May be null, which that handler treats as an empty
		/// list.
		/// </summary>
		private string[] testPatterns = null;
		private System.Windows.Forms.ToolStripSplitButton tsPattern;
		private System.Windows.Forms.ToolStripMenuItem tsPattern1;
		private System.Windows.Forms.ToolStripMenuItem tsPattern2;
		private System.Windows.Forms.ToolStripMenuItem tsPattern3;
		private System.Windows.Forms.ToolStripMenuItem tsPattern4;
		private System.Windows.Forms.ToolStripMenuItem tsPattern5;
		private System.Windows.Forms.ToolStripMenuItem tsPattern6;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem tsPattern7;
		private System.Windows.Forms.ToolStripMenuItem tsPattern8;

		#region API

		public System.Windows.Forms.ToolStrip	Tools
		{ get { return tools; } }

		public Shape	Shape
		{ get { return shape; } }

		/// <summary>
		/// Reads and replaces the editor's data only. The Shape is not updated until SetShapeData
		/// is called, as biEditReset_Click does.
		/// </summary>
		public ShapeData CurrentShapeData
		{
			get { return shapeEditor1.ShapeData; }
			set { shapeEditor1.ShapeData = value; }
		}

		public event MouseEventHandler EdgeContext;

		public int OverSoftEdge
		{ get { return this.shapeEditor1.OverSoftEdge; } }

		public void Save()
		{ shape.Save(); }

		public void CreatePatch()
		{ shapeEditor1.CreatePatch(false); }

		/// <summary>
		/// Snapshots the data before it changes, so a later Undo can return to this state.
		/// </summary>
		public void SaveUndo()
		{
			undo.Save(this.CurrentShapeData.ToBytes());
		}

		public event EventHandler UpdateProperties;

		#endregion

		/// <summary>
		/// Position in testPatterns; -1 means no pattern is shown.
		/// </summary>
		private int testIndex = -1;

		/// <summary>
		/// _Max is not a mode but the count of modes, which ToggleTestMode uses to wrap around.
		/// </summary>
		private enum TestMode { None, Wireframe, Pattern, _Max };
		private TestMode currentMode = TestMode.None;

		public Document(Shape shape, string[] testPatterns)
		{
			this.shape = shape;
			this.shape.ErrorStatusChanged += new EventHandler(shape_ErrorStatusChanged);
			this.testPatterns = testPatterns;

			InitializeComponent();

			this.BackColor = Zalrafen.Kernel.ZalrafenStyle.DocumentBackground;
            this.ForeColor = Zalrafen.Kernel.ZalrafenStyle.DefaultForeColor;

			// Each Tag now holds a Keys value. For the pattern items this replaces the name
			// strings set by InitializeComponent, so pattern names come from GetPattern by item
			// identity instead.
			this.tsLoad.Tag = Keys.L | Keys.Control;
			this.tsSave.Tag = Keys.S | Keys.Control;
			this.tsImport.Tag = Keys.I | Keys.Control;
			this.tsExport.Tag = Keys.E | Keys.Control;

			this.tsUndo.Tag = Keys.Z | Keys.Control;
			this.tsRedo.Tag = Keys.Y | Keys.Control;

			this.tsControlGrid.Tag		= Keys.G;
			this.tsControlPoints.Tag	= Keys.P;
			this.tsShapeGrid.Tag		= Keys.S;
			this.tsShapeTest.Tag		= Keys.T;
			this.tsReset.Tag			= Keys.R | Keys.Control;

			this.tsPattern1.Tag = Keys.LButton | Keys.ShiftKey | Keys.Space | Keys.Control;
			this.tsPattern2.Tag = Keys.RButton | Keys.ShiftKey | Keys.Space | Keys.Control;
			this.tsPattern3.Tag = Keys.LButton | Keys.RButton | Keys.ShiftKey | Keys.Space | Keys.Control;
			this.tsPattern4.Tag = Keys.MButton | Keys.ShiftKey | Keys.Space | Keys.Control;
			this.tsPattern5.Tag = Keys.LButton | Keys.MButton | Keys.ShiftKey | Keys.Space | Keys.Control;
			this.tsPattern6.Tag = Keys.RButton | Keys.MButton | Keys.ShiftKey | Keys.Space | Keys.Control;
			this.tsPattern7.Tag = Keys.LButton | Keys.RButton | Keys.MButton | Keys.ShiftKey | Keys.Space | Keys.Control;
			this.tsPattern8.Tag = Keys.Back | Keys.ShiftKey | Keys.Space | Keys.Control;

			// These match the editor's initial View flags from InitializeComponent, so the first
			// click on each button turns its overlay off.
			this.tsControlGrid.Checked = true;
			this.tsControlPoints.Checked = true;
			this.tsShapeGrid.Checked = true;

			undo = new UndoBuffer();
			undo.Update += new EventHandler(undo_Update);

			// Called once by hand so the undo and redo buttons start with the right enabled state
			// before any snapshot exists.
			undo_Update(this, null);

			this.shapeEditor1.ShapeData = shape.GetShapeData();
			this.Text = this.shape.DisplayName;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Clears the subscriber lists so the disposed form no longer calls out to them.
			if( disposing )
			{
				EdgeContext = null;
				UpdateProperties = null;
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Document));
			this.shapeEditor1 = new Zalrafen.RemoteShape.ShapeEditor();
			this.tools = new ShortcutTools();
			this.tsLoad = new System.Windows.Forms.ToolStripButton();
			this.tsSave = new System.Windows.Forms.ToolStripButton();
			this.tsSep1 = new System.Windows.Forms.ToolStripSeparator();
			this.tsImport = new System.Windows.Forms.ToolStripButton();
			this.tsExport = new System.Windows.Forms.ToolStripButton();
			this.tsSep2 = new System.Windows.Forms.ToolStripSeparator();
			this.tsUndo = new System.Windows.Forms.ToolStripButton();
			this.tsRedo = new System.Windows.Forms.ToolStripButton();
			this.tsSep3 = new System.Windows.Forms.ToolStripSeparator();
			this.tsControlGrid = new System.Windows.Forms.ToolStripButton();
			this.tsControlPoints = new System.Windows.Forms.ToolStripButton();
			this.tsShapeGrid = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.tsShapeTest = new System.Windows.Forms.ToolStripButton();
			this.tsPattern = new System.Windows.Forms.ToolStripSplitButton();
			this.tsPattern1 = new System.Windows.Forms.ToolStripMenuItem();
			this.tsPattern2 = new System.Windows.Forms.ToolStripMenuItem();
			this.tsPattern3 = new System.Windows.Forms.ToolStripMenuItem();
			this.tsPattern4 = new System.Windows.Forms.ToolStripMenuItem();
			this.tsPattern5 = new System.Windows.Forms.ToolStripMenuItem();
			this.tsPattern6 = new System.Windows.Forms.ToolStripMenuItem();
			this.tsPattern7 = new System.Windows.Forms.ToolStripMenuItem();
			this.tsPattern8 = new System.Windows.Forms.ToolStripMenuItem();
			this.tsSep4 = new System.Windows.Forms.ToolStripSeparator();
			this.tsReset = new System.Windows.Forms.ToolStripButton();
			((System.ComponentModel.ISupportInitialize)(this.shapeEditor1)).BeginInit();
			this.tools.SuspendLayout();
			this.SuspendLayout();
			// 
			// shapeEditor1
			// 
			this.shapeEditor1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.shapeEditor1.Location = new System.Drawing.Point(0, 25);
			this.shapeEditor1.Name = "shapeEditor1";
			this.shapeEditor1.ScrollArrow = 10;
			this.shapeEditor1.ScrollPadding = 50;
			this.shapeEditor1.ScrollPage = 40;
			this.shapeEditor1.ShapeData = null;
			this.shapeEditor1.Size = new System.Drawing.Size(619, 366);
			this.shapeEditor1.TabIndex = 0;
			this.shapeEditor1.ViewControlGrid = true;
			this.shapeEditor1.ViewControlPoints = true;
			this.shapeEditor1.ViewShapeGrid = true;
			this.shapeEditor1.EdgeContext += new MouseEventHandler(shapeEditor1_EdgeContext);
			this.shapeEditor1.BeginModify += new EventHandler(shapeEditor1_BeginModify);
			this.shapeEditor1.PatchCreated += new EventHandler(shapeEditor1_PatchCreated);
			// 
			// tools
			// 
			this.tools.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.tools.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {this.tsLoad,
            this.tsSave,
            this.tsSep1,
            this.tsImport,
            this.tsExport,
            this.tsSep2,
            this.tsUndo,
            this.tsRedo,
            this.tsSep3,
            this.tsControlGrid,
            this.tsControlPoints,
            this.tsShapeGrid,
            this.toolStripSeparator1,
            this.tsShapeTest,
            this.tsPattern,
            this.tsSep4,
            this.tsReset});
			this.tools.Location = new System.Drawing.Point(0, 0);
			this.tools.Name = "tools";
			this.tools.Size = new System.Drawing.Size(619, 25);
			this.tools.TabIndex = 11;
			this.tools.Visible = false;
			// 
			// tsLoad
			// 
			this.tsLoad.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsLoad.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.folder));
			this.tsLoad.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsLoad.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.tsLoad.Name = "tsLoad";
			this.tsLoad.Size = new System.Drawing.Size(23, 22);
			this.tsLoad.Text = "Load";
			this.tsLoad.Click += new System.EventHandler(this.biFileLoad_Click);
			// 
			// tsSave
			// 
			this.tsSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsSave.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.disk_blue));
			this.tsSave.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsSave.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.tsSave.Name = "tsSave";
			this.tsSave.Size = new System.Drawing.Size(23, 22);
			this.tsSave.Text = "Save";
			this.tsSave.Click += new System.EventHandler(this.biFileSave_Click);
			// 
			// tsSep1
			// 
			this.tsSep1.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.tsSep1.Name = "tsSep1";
			this.tsSep1.Size = new System.Drawing.Size(6, 25);
			// 
			// tsImport
			// 
			this.tsImport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsImport.Enabled = false;
			this.tsImport.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.import1));
			this.tsImport.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsImport.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.tsImport.Name = "tsImport";
			this.tsImport.Size = new System.Drawing.Size(23, 22);
			this.tsImport.Text = "Import";
			// 
			// tsExport
			// 
			this.tsExport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsExport.Enabled = false;
			this.tsExport.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.export1));
			this.tsExport.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsExport.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.tsExport.Name = "tsExport";
			this.tsExport.Size = new System.Drawing.Size(23, 22);
			this.tsExport.Text = "Export";
			// 
			// tsSep2
			// 
			this.tsSep2.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.tsSep2.Name = "tsSep2";
			this.tsSep2.Size = new System.Drawing.Size(6, 25);
			// 
			// tsUndo
			// 
			this.tsUndo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsUndo.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.undo));
			this.tsUndo.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsUndo.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.tsUndo.Name = "tsUndo";
			this.tsUndo.Size = new System.Drawing.Size(23, 22);
			this.tsUndo.Text = "Undo";
			this.tsUndo.Click += new System.EventHandler(this.biEditUndo_Click);
			// 
			// tsRedo
			// 
			this.tsRedo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsRedo.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.redo));
			this.tsRedo.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsRedo.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.tsRedo.Name = "tsRedo";
			this.tsRedo.Size = new System.Drawing.Size(23, 22);
			this.tsRedo.Text = "Redo";
			this.tsRedo.Click += new System.EventHandler(this.biEditRedo_Click);
			// 
			// tsSep3
			// 
			this.tsSep3.Name = "tsSep3";
			this.tsSep3.Size = new System.Drawing.Size(6, 25);
			// 
			// tsControlGrid
			// 
			this.tsControlGrid.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsControlGrid.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.ControlGrid));
			this.tsControlGrid.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsControlGrid.Name = "tsControlGrid";
			this.tsControlGrid.Size = new System.Drawing.Size(23, 22);
			this.tsControlGrid.Text = "Control Grid";
			this.tsControlGrid.Click += new System.EventHandler(this.biViewControlGrid_Click);
			// 
			// tsControlPoints
			// 
			this.tsControlPoints.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsControlPoints.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.ControlPoint));
			this.tsControlPoints.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsControlPoints.Name = "tsControlPoints";
			this.tsControlPoints.Size = new System.Drawing.Size(23, 22);
			this.tsControlPoints.Text = "Control Points";
			this.tsControlPoints.Click += new System.EventHandler(this.biViewControlPoints_Click);
			// 
			// tsShapeGrid
			// 
			this.tsShapeGrid.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsShapeGrid.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.ShapeGrid));
			this.tsShapeGrid.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsShapeGrid.Name = "tsShapeGrid";
			this.tsShapeGrid.Size = new System.Drawing.Size(23, 22);
			this.tsShapeGrid.Text = "Shape Grid";
			this.tsShapeGrid.Click += new System.EventHandler(this.biViewShapeGrid_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// tsShapeTest
			// 
			this.tsShapeTest.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsShapeTest.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.ShapeTest));
			this.tsShapeTest.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsShapeTest.Name = "tsShapeTest";
			this.tsShapeTest.Size = new System.Drawing.Size(23, 22);
			this.tsShapeTest.Text = "Show Wireframe";
			this.tsShapeTest.Click += new System.EventHandler(this.biViewTest_Click);
			// 
			// tsPattern
			// 
			this.tsPattern.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsPattern.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsPattern1,
            this.tsPattern2,
            this.tsPattern3,
            this.tsPattern4,
            this.tsPattern5,
            this.tsPattern6,
            this.tsPattern7,
            this.tsPattern8});
			this.tsPattern.Image = ((System.Drawing.Image)(Zalrafen.RemoteShape.Properties.Resources.TestPattern));
			this.tsPattern.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsPattern.Name = "tsPattern";
			this.tsPattern.Size = new System.Drawing.Size(32, 22);
			this.tsPattern.Text = "Show Test Pattern";
			this.tsPattern.ButtonClick += new System.EventHandler(this.tsPattern_ButtonClick);
			// 
			// tsPattern1
			// 
			this.tsPattern1.Checked = true;
			this.tsPattern1.CheckState = System.Windows.Forms.CheckState.Checked;
			this.tsPattern1.Image = Zalrafen.RemoteShape.Properties.Resources.GammaH;
			this.tsPattern1.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.tsPattern1.Name = "tsPattern1";
			this.tsPattern1.ShortcutKeyDisplayString = "Ctrl+1";
			this.tsPattern1.Size = new System.Drawing.Size(230, 38);
			this.tsPattern1.Tag = "GammaH";
			this.tsPattern1.Text = "Gamma Ramp H";
			this.tsPattern1.Click += new System.EventHandler(this.tsPattern1_Click);
			// 
			// tsPattern2
			// 
			this.tsPattern2.Image = Zalrafen.RemoteShape.Properties.Resources.GammaV;
			this.tsPattern2.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.tsPattern2.Name = "tsPattern2";
			this.tsPattern2.ShortcutKeyDisplayString = "Ctrl+2";
			this.tsPattern2.Size = new System.Drawing.Size(230, 38);
			this.tsPattern2.Tag = "GammaV";
			this.tsPattern2.Text = "Gamma Ramp V";
			this.tsPattern2.Click += new System.EventHandler(this.tsPattern1_Click);
			// 
			// tsPattern3
			// 
			this.tsPattern3.Image = Zalrafen.RemoteShape.Properties.Resources.CB100H;
			this.tsPattern3.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.tsPattern3.Name = "tsPattern3";
			this.tsPattern3.ShortcutKeyDisplayString = "Ctrl+3";
			this.tsPattern3.Size = new System.Drawing.Size(230, 38);
			this.tsPattern3.Tag = "CB100H";
			this.tsPattern3.Text = "100% Color Bars H";
			this.tsPattern3.Click += new System.EventHandler(this.tsPattern1_Click);
			// 
			// tsPattern4
			// 
			this.tsPattern4.Image = Zalrafen.RemoteShape.Properties.Resources.CB100V;
			this.tsPattern4.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.tsPattern4.Name = "tsPattern4";
			this.tsPattern4.ShortcutKeyDisplayString = "Ctrl+4";
			this.tsPattern4.Size = new System.Drawing.Size(230, 38);
			this.tsPattern4.Tag = "CB100V";
			this.tsPattern4.Text = "100% Color Bars V";
			this.tsPattern4.Click += new System.EventHandler(this.tsPattern1_Click);
			// 
			// tsPattern5
			// 
			this.tsPattern5.Image = Zalrafen.RemoteShape.Properties.Resources.GridHV;
			this.tsPattern5.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.tsPattern5.Name = "tsPattern5";
			this.tsPattern5.ShortcutKeyDisplayString = "Ctrl+5";
			this.tsPattern5.Size = new System.Drawing.Size(230, 38);
			this.tsPattern5.Tag = "GridHV";
			this.tsPattern5.Text = "Grid";
			this.tsPattern5.Click += new System.EventHandler(this.tsPattern1_Click);
			// 
			// tsPattern6
			// 
			this.tsPattern6.Image = Zalrafen.RemoteShape.Properties.Resources.GridDIA;
			this.tsPattern6.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.tsPattern6.Name = "tsPattern6";
			this.tsPattern6.ShortcutKeyDisplayString = "Ctrl+6";
			this.tsPattern6.Size = new System.Drawing.Size(230, 38);
			this.tsPattern6.Tag = "GridDIA";
			this.tsPattern6.Text = "Grid Diagonal";
			this.tsPattern6.Click += new System.EventHandler(this.tsPattern1_Click);
			// 
			// tsPattern7
			// 
			this.tsPattern7.Image = Zalrafen.RemoteShape.Properties.Resources.RGB;
			this.tsPattern7.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.tsPattern7.Name = "tsPattern7";
			this.tsPattern7.ShortcutKeyDisplayString = "Ctrl+7";
			this.tsPattern7.Size = new System.Drawing.Size(230, 38);
			this.tsPattern7.Tag = "RGB";
			this.tsPattern7.Text = "RGB Corners";
			this.tsPattern7.Click += new System.EventHandler(this.tsPattern1_Click);
			// 
			// tsPattern8
			// 
			this.tsPattern8.Image = ((System.Drawing.Image)(resources.GetObject("tsPattern8.Image")));
			this.tsPattern8.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.tsPattern8.Name = "tsPattern8";
			this.tsPattern8.ShortcutKeyDisplayString = "Ctrl+8";
			this.tsPattern8.Size = new System.Drawing.Size(230, 38);
			this.tsPattern8.Tag = "GammaHV";
			this.tsPattern8.Text = "Gamma HV";
			this.tsPattern8.Click += new System.EventHandler(this.tsPattern1_Click);
			// 
			// tsSep4
			// 
			this.tsSep4.Name = "tsSep4";
			this.tsSep4.Size = new System.Drawing.Size(6, 25);
			// 
			// tsReset
			// 
			this.tsReset.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.tsReset.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsReset.Name = "tsReset";
			this.tsReset.Size = new System.Drawing.Size(39, 22);
			this.tsReset.Text = "Reset";
			this.tsReset.Click += new System.EventHandler(this.biEditReset_Click);
			// 
			// Document
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(619, 391);
			this.Controls.Add(this.shapeEditor1);
			this.Controls.Add(this.tools);
			this.Name = "Document";
			this.Text = "Document";
			((System.ComponentModel.ISupportInitialize)(this.shapeEditor1)).EndInit();
			this.tools.ResumeLayout(false);
			this.tools.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		#region Events

		private void biViewControlGrid_Click(object sender, System.EventArgs e)
		{
			// The button's check state is flipped first and then copied to the editor, so the
			// button and the overlay stay in step.
			tsControlGrid.Checked = !tsControlGrid.Checked;
			shapeEditor1.ViewControlGrid = tsControlGrid.Checked;
		}

		private void biViewControlPoints_Click(object sender, System.EventArgs e)
		{
			tsControlPoints.Checked = !tsControlPoints.Checked;
			shapeEditor1.ViewControlPoints = tsControlPoints.Checked;
		}

		private void biViewShapeGrid_Click(object sender, System.EventArgs e)
		{
			tsShapeGrid.Checked = !tsShapeGrid.Checked;
			shapeEditor1.ViewShapeGrid = tsShapeGrid.Checked;
		}

		/// <summary>
		/// Raised before the editor changes its data, so the snapshot holds the state from before
		/// the edit.
		/// </summary>
		private void shapeEditor1_BeginModify(object sender, System.EventArgs e)
		{ SaveUndo(); }

		/// <summary>
		/// Re-raises the editor's event with the form as sender.
		/// </summary>
		private void shapeEditor1_EdgeContext(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (EdgeContext != null)
				EdgeContext(this, e);
		}

		private void undo_Update(object sender, System.EventArgs e)
		{
			tsUndo.Enabled = undo.CanUndo;
			tsRedo.Enabled = undo.CanRedo;
		}

		/// <summary>
		/// Undo receives the current bytes along with the request and returns the earlier snapshot,
		/// which is loaded into the existing ShapeData object.
		/// </summary>
		private void biEditUndo_Click(object sender, System.EventArgs e)
		{
			if (undo.CanUndo && shapeEditor1.ShapeData != null)
			{
				shapeEditor1.ShapeData.FromBytes(undo.Undo(shapeEditor1.ShapeData.ToBytes()));
				// Reassigning the same object runs the property setter again so the editor takes
				// up the changed contents. Recalc then rebuilds from it.
				shapeEditor1.ShapeData = shapeEditor1.ShapeData;
				shapeEditor1.Recalc(false);
				OnNewShapeData();
			}
		}

		private void biEditRedo_Click(object sender, System.EventArgs e)
		{
			if (undo.CanRedo && shapeEditor1.ShapeData != null)
			{
				// Unlike Undo, Redo is called without the current bytes.
				shapeEditor1.ShapeData.FromBytes(undo.Redo());
				shapeEditor1.ShapeData = shapeEditor1.ShapeData;
				shapeEditor1.Recalc(false);
				OnNewShapeData();
			}
		}

		/// <summary>
		/// After each new patch, the editor's data object is handed to the Shape.
		/// </summary>
		private void shapeEditor1_PatchCreated(object sender, System.EventArgs e)
		{ shape.SetShapeData(shapeEditor1.ShapeData); }

		/// <summary>
		/// Reloads the Shape, replaces the editor data with what GetShapeData returns, and notifies
		/// listeners.
		/// </summary>
		private void biFileLoad_Click(object sender, System.EventArgs e)
		{
			shape.Load();
			shapeEditor1.ShapeData = shape.GetShapeData();
			OnNewShapeData();
		}

		/// <summary>
		/// Raised after undo, redo and load so that listeners can refresh from the new data.
		/// </summary>
		private void OnNewShapeData()
		{
			if (NewShapeData != null)
				NewShapeData(this, null);
		}
		public event EventHandler NewShapeData;

		private void biFileSave_Click(object sender, System.EventArgs e)
		{ shape.Save(); }

		/// <summary>
		/// A snapshot is taken first so the reset can be undone. CreateDefault keeps the current
		/// control point counts, so a 5 by 4 grid stays 5 by 4. The new data goes to both the
		/// editor and the Shape, a patch is built, and UpdateProperties lets listeners refresh.
		/// </summary>
		private void biEditReset_Click(object sender, System.EventArgs e)
		{
			SaveUndo();
			ShapeData	shapeData = ShapeData.CreateDefault(CurrentShapeData.ControlPointsX, 
				CurrentShapeData.ControlPointsY, null);
			CurrentShapeData = shapeData;
			this.Shape.SetShapeData(shapeData);
			CreatePatch();
			if (UpdateProperties != null)
				UpdateProperties(this, EventArgs.Empty);
		}

		/// <summary>
		/// Copies the Shape's error status into the editor whenever the Shape reports a change.
		/// </summary>
		private void shape_ErrorStatusChanged(object sender, EventArgs e)
		{ shapeEditor1.ErrorStatus = shape.ErrorStatus; }

		private void tsTestPattern_Click(object sender, System.EventArgs e)
		{
			int testCount = (testPatterns != null) ? testPatterns.Length : 0;
			// With two names, successive calls move testIndex from -1 to 0 and then to 1. On the
			// next call it reaches 2, the count, so it resets to -1 and clears the pattern. With a
			// null list, every call clears.
			if (++testIndex >= testCount)
			{
				testIndex = -1;
				shape.SetTestPattern(null);
			}
			else
				shape.SetTestPattern(testPatterns[testIndex]);
		}

		private void biViewTest_Click(object sender, System.EventArgs e)
		{	ToggleTestMode();	}

		/// <summary>
		/// Shared by all eight pattern items. Only the sender stays checked, and then the form
		/// switches into pattern mode.
		/// </summary>
		private void tsPattern1_Click(object sender, System.EventArgs e)
		{
			foreach (ToolStripItem tsi in this.tsPattern.DropDown.Items)
				if (tsi is ToolStripMenuItem)
					((ToolStripMenuItem)tsi).Checked = (sender == tsi);
			SetTest(TestMode.Pattern);
		}

		private void tsPattern_ButtonClick(object sender, EventArgs e)
		{	SetTest(TestMode.Pattern); 	}


		/// <summary>
		/// _Max is 3, so modes cycle None, Wireframe, Pattern and back to None. Clicking while in
		/// Pattern mode turns testing off.
		/// </summary>
		private void ToggleTestMode()
		{	SetTest((TestMode)((((int)currentMode) + 1) % (int)TestMode._Max)); }

		/// <summary>
		/// Every branch first clears the pattern and sets the wireframe flag, so the two tests are
		/// never on together. In Pattern mode, the first checked drop-down item with a known name
		/// is applied; if none is checked, no pattern is shown.
		/// </summary>
		private void SetTest(TestMode mode)
		{
			this.currentMode = mode;

			switch (mode)
			{
				case TestMode.None:
					shape.SetTestPattern(null);
					shape.SetWireframeTest(false);
					this.tsShapeTest.Checked = false;
					break;
				case TestMode.Wireframe:
					shape.SetTestPattern(null);
					shape.SetWireframeTest(true);
					this.tsShapeTest.Checked = true;
					break;
				case TestMode.Pattern:
					shape.SetTestPattern(null);
					shape.SetWireframeTest(false);
					this.tsShapeTest.Checked = false;
					foreach (ToolStripItem ts in this.tsPattern.DropDown.Items)
					{
						if ((ts == null) || (!(ts is ToolStripMenuItem)) || 
							(!((ToolStripMenuItem)ts).Checked)) continue;
						string pattern = GetPattern(ts);
						if (pattern != null)
						{
							shape.SetTestPattern(pattern);
							break;
						}
					}
					break;
					
			}
		}

		/// <summary>
		/// Maps items by reference rather than by Tag, since Tag now holds a shortcut key. Returns
		/// null for any other item.
		/// </summary>
		private string GetPattern(ToolStripItem ts)
		{
			if (ts == tsPattern1)
				return "GammaH";
			if (ts == tsPattern2)
				return "GammaV";
			if (ts == tsPattern3)
				return "CB100H";
			if (ts == tsPattern4)
				return "CB100V";
			if (ts == tsPattern5)
				return "GridHV";
			if (ts == tsPattern6)
				return "GridDIA";
			if (ts == tsPattern7)
				return "RGB";
			if (ts == tsPattern8)
				return "GammaHV";

			return null;
		}

		#endregion
	}
}
