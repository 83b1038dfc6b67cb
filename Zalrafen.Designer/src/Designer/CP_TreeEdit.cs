/*
 * Edits tree editor settings held in a CFG_TreeEdit object, using check boxes, radio buttons and a
 * numeric box. Activate stores the object it is given and copies its values into the controls.
 * Deactivate writes the control states back into that same object and returns it, so Activate must
 * come first. Reset restores the object's defaults and refreshes the controls. The right-mouse
 * group is hidden, yet its choice and pixel distance are still copied both ways.
 */
namespace Zalrafen.Designer
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// TreeEdit Options User Control.
	/// </summary>
	[System.ComponentModel.Description("Editing options for the Editors of a Scene")]
	public class CP_TreeEdit : UserControl , Zalrafen.Kernel.IConfigEditor
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.RadioButton rbRightMouseColAndMove;
		private System.Windows.Forms.NumericUpDown numRightMouseMove;
		private System.Windows.Forms.RadioButton rbRightMouseCol;
		private System.Windows.Forms.CheckBox chBoxSnp2GridEnabled;
		private System.Windows.Forms.GroupBox gbSnapToGrid;
		private System.Windows.Forms.GroupBox gbRightMouse;
		private System.Windows.Forms.GroupBox gbUndo;
		private System.Windows.Forms.CheckBox cbUndoEnabled;
		private System.Windows.Forms.CheckBox cbSmallIcons;
		private System.Windows.Forms.GroupBox gbHE;
		private System.Windows.Forms.CheckBox cbFavFilter;
		private System.Windows.Forms.ToolTip toolTip1;
		/// <summary>
		/// Config object shared with the caller; it stays null until Activate runs.
		/// </summary>
		private Zalrafen.Designer.Shared.CFG_TreeEdit	treeEdit;
		#region ConstructorDestructor
		public CP_TreeEdit()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) ) 
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion ConstructorDestructor
		#region Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CP_TreeEdit));
			this.rbRightMouseColAndMove = new System.Windows.Forms.RadioButton();
			this.numRightMouseMove = new System.Windows.Forms.NumericUpDown();
			this.rbRightMouseCol = new System.Windows.Forms.RadioButton();
			this.chBoxSnp2GridEnabled = new System.Windows.Forms.CheckBox();
			this.gbSnapToGrid = new System.Windows.Forms.GroupBox();
			this.cbSmallIcons = new System.Windows.Forms.CheckBox();
			this.gbRightMouse = new System.Windows.Forms.GroupBox();
			this.gbUndo = new System.Windows.Forms.GroupBox();
			this.cbUndoEnabled = new System.Windows.Forms.CheckBox();
			this.gbHE = new System.Windows.Forms.GroupBox();
			this.cbFavFilter = new System.Windows.Forms.CheckBox();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			((System.ComponentModel.ISupportInitialize)(this.numRightMouseMove)).BeginInit();
			this.gbSnapToGrid.SuspendLayout();
			this.gbRightMouse.SuspendLayout();
			this.gbUndo.SuspendLayout();
			this.gbHE.SuspendLayout();
			this.SuspendLayout();
			// 
			// rbRightMouseColAndMove
			// 
			this.rbRightMouseColAndMove.Location = new System.Drawing.Point(6, 12);
			this.rbRightMouseColAndMove.Name = "rbRightMouseColAndMove";
			this.rbRightMouseColAndMove.Size = new System.Drawing.Size(176, 24);
			this.rbRightMouseColAndMove.TabIndex = 1;
			this.rbRightMouseColAndMove.Text = "Collapse, Context Menu after";
			this.toolTip1.SetToolTip(this.rbRightMouseColAndMove, ((string)(resources.GetObject("rbRightMouseColAndMove.ToolTip"))));
			this.rbRightMouseColAndMove.CheckedChanged += new System.EventHandler(this.rbRightMouseColAndMove_CheckedChanged);
			// 
			// numRightMouseMove
			// 
			this.numRightMouseMove.Location = new System.Drawing.Point(36, 33);
			this.numRightMouseMove.Maximum = new decimal(new int[] {
																	   10,
																	   0,
																	   0,
																	   0});
			this.numRightMouseMove.Minimum = new decimal(new int[] {
																	   1,
																	   0,
																	   0,
																	   0});
			this.numRightMouseMove.Name = "numRightMouseMove";
			this.numRightMouseMove.Size = new System.Drawing.Size(40, 20);
			this.numRightMouseMove.TabIndex = 2;
			this.numRightMouseMove.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTip1.SetToolTip(this.numRightMouseMove, "distance the mouse pointer has to move while the right mouse button is pressed to " +
				"let the node\'s context menu appear");
			this.numRightMouseMove.Value = new decimal(new int[] {
																	 10,
																	 0,
																	 0,
																	 0});
			// 
			// rbRightMouseCol
			// 
			this.rbRightMouseCol.Location = new System.Drawing.Point(6, 33);
			this.rbRightMouseCol.Name = "rbRightMouseCol";
			this.rbRightMouseCol.Size = new System.Drawing.Size(150, 21);
			this.rbRightMouseCol.TabIndex = 4;
			this.rbRightMouseCol.Text = "Context Menu";
			this.toolTip1.SetToolTip(this.rbRightMouseCol, "check this option to let the context menu appear on a normal click with the right" +
				" mouse button");
			this.rbRightMouseCol.CheckedChanged += new System.EventHandler(this.rbRightMouseCol_CheckedChanged);
			// 
			// chBoxSnp2GridEnabled
			// 
			this.chBoxSnp2GridEnabled.Location = new System.Drawing.Point(141, 20);
			this.chBoxSnp2GridEnabled.Name = "chBoxSnp2GridEnabled";
			this.chBoxSnp2GridEnabled.Size = new System.Drawing.Size(99, 21);
			this.chBoxSnp2GridEnabled.TabIndex = 7;
			this.chBoxSnp2GridEnabled.Text = "Snap to Grid";
			this.toolTip1.SetToolTip(this.chBoxSnp2GridEnabled, "Snap to grid aligns the nodes in the Content Editor to a virtual grid.\r\nThis makes" +
				" it easier to create properly lined-up content logics");
			// 
			// gbSnapToGrid
			// 
			this.gbSnapToGrid.Controls.Add(this.cbSmallIcons);
			this.gbSnapToGrid.Controls.Add(this.chBoxSnp2GridEnabled);
			this.gbSnapToGrid.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.gbSnapToGrid.Location = new System.Drawing.Point(8, 43);
			this.gbSnapToGrid.Name = "gbSnapToGrid";
			this.gbSnapToGrid.Size = new System.Drawing.Size(256, 48);
			this.gbSnapToGrid.TabIndex = 8;
			this.gbSnapToGrid.TabStop = false;
			this.gbSnapToGrid.Text = "Content Editor";
			// 
			// cbSmallIcons
			// 
			this.cbSmallIcons.Location = new System.Drawing.Point(24, 18);
			this.cbSmallIcons.Name = "cbSmallIcons";
			this.cbSmallIcons.Size = new System.Drawing.Size(111, 24);
			this.cbSmallIcons.TabIndex = 6;
			this.cbSmallIcons.Text = "Allow small icons";
			this.toolTip1.SetToolTip(this.cbSmallIcons, ((string)(resources.GetObject("cbSmallIcons.ToolTip"))));
			// 
			// gbRightMouse
			// 
			this.gbRightMouse.Controls.Add(this.rbRightMouseColAndMove);
			this.gbRightMouse.Controls.Add(this.numRightMouseMove);
			this.gbRightMouse.Controls.Add(this.rbRightMouseCol);
			this.gbRightMouse.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.gbRightMouse.Location = new System.Drawing.Point(76, 188);
			this.gbRightMouse.Name = "gbRightMouse";
			this.gbRightMouse.Size = new System.Drawing.Size(188, 57);
			this.gbRightMouse.TabIndex = 9;
			this.gbRightMouse.TabStop = false;
			this.gbRightMouse.Text = "Right Mouse Click (disabled R5.19)";
			this.gbRightMouse.Visible = false;
			// 
			// gbUndo
			// 
			this.gbUndo.Controls.Add(this.cbUndoEnabled);
			this.gbUndo.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.gbUndo.Location = new System.Drawing.Point(8, 94);
			this.gbUndo.Name = "gbUndo";
			this.gbUndo.Size = new System.Drawing.Size(256, 48);
			this.gbUndo.TabIndex = 10;
			this.gbUndo.TabStop = false;
			this.gbUndo.Text = "Undo";
			// 
			// cbUndoEnabled
			// 
			this.cbUndoEnabled.Location = new System.Drawing.Point(24, 16);
			this.cbUndoEnabled.Name = "cbUndoEnabled";
			this.cbUndoEnabled.Size = new System.Drawing.Size(150, 21);
			this.cbUndoEnabled.TabIndex = 7;
			this.cbUndoEnabled.Text = "Enabled";
			this.toolTip1.SetToolTip(this.cbUndoEnabled, "Undo is a very memory consuming feature.\r\nDisable it if your scenes become very l" +
				"arge and you\'re facing memory problems.");
			this.cbUndoEnabled.CheckStateChanged += new System.EventHandler(this.cbUndoEnabled_CheckedChanged);
			// 
			// gbHE
			// 
			this.gbHE.Controls.Add(this.cbFavFilter);
			this.gbHE.Location = new System.Drawing.Point(8, 1);
			this.gbHE.Name = "gbHE";
			this.gbHE.Size = new System.Drawing.Size(256, 40);
			this.gbHE.TabIndex = 11;
			this.gbHE.TabStop = false;
			this.gbHE.Text = "Hierarchy Editor";
			// 
			// cbFavFilter
			// 
			this.cbFavFilter.Location = new System.Drawing.Point(24, 12);
			this.cbFavFilter.Name = "cbFavFilter";
			this.cbFavFilter.Size = new System.Drawing.Size(198, 24);
			this.cbFavFilter.TabIndex = 6;
			this.cbFavFilter.Text = "Show only \"favorized\" Properties";
			this.toolTip1.SetToolTip(this.cbFavFilter, ((string)(resources.GetObject("cbFavFilter.ToolTip"))));
			// 
			// CP_TreeEdit
			// 
			this.Controls.Add(this.gbHE);
			this.Controls.Add(this.gbUndo);
			this.Controls.Add(this.gbRightMouse);
			this.Controls.Add(this.gbSnapToGrid);
			this.Name = "CP_TreeEdit";
			this.Size = new System.Drawing.Size(272, 248);
			((System.ComponentModel.ISupportInitialize)(this.numRightMouseMove)).EndInit();
			this.gbSnapToGrid.ResumeLayout(false);
			this.gbRightMouse.ResumeLayout(false);
			this.gbUndo.ResumeLayout(false);
			this.gbHE.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion Designer generated code
		#region ConfigEditor members
		/// <summary>
		/// Any argument that is not a CFG_TreeEdit, null included, throws ArgumentException before
		/// any state changes.
		/// </summary>
		public void Activate(Object data)
		{
			if	(!(data is Zalrafen.Designer.Shared.CFG_TreeEdit))
				throw (new ArgumentException("No Config Data"));

			treeEdit = (Zalrafen.Designer.Shared.CFG_TreeEdit) data;
			UpdateAll();

		}
		/// <summary>
		/// Does nothing before Activate, since there is no object to reset yet.
		/// </summary>
		public void Reset()
		{
			if	(treeEdit != null)
			{
				treeEdit.Reset();
				this.UpdateAll();
			}
		}
		/// <summary>
		/// Returns the object given to Activate after changing it in place, not a copy.
		/// </summary>
		public Object Deactivate()
		{
			treeEdit.RightMouseCollapse			= rbRightMouseColAndMove.Checked;
			// The numeric box allows only whole values from 1 to 10, so this cast loses nothing.
			treeEdit.RightMouseContextPixels	= (int) numRightMouseMove.Value;
			treeEdit.SnapToGrid					= chBoxSnp2GridEnabled.Checked;
			treeEdit.UndoEnabled				= cbUndoEnabled.Checked;
			treeEdit.CESmallIcons				= cbSmallIcons.Checked;
			treeEdit.HEFavoredOnly				= cbFavFilter.Checked;
			return	treeEdit;
		}
		#endregion ConfigEditor members
		#region GUI Update
		private void UpdateAll()
		{
			UpdateRightMouse();
			UpdateHierarchyEditor();
			UpdateContentEditor();
			UpdateUndo();
		}
		/// <summary>
		/// The config's pixel value must lie within 1 to 10, or setting Value throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		private void UpdateRightMouse()
		{
			rbRightMouseColAndMove.Checked	= treeEdit.RightMouseCollapse;
			// Sets both buttons explicitly, so the controls show the config even if the buttons
			// are not grouped.
			rbRightMouseCol.Checked			= !treeEdit.RightMouseCollapse;
			numRightMouseMove.Enabled		= treeEdit.RightMouseCollapse;
			numRightMouseMove.Value			= treeEdit.RightMouseContextPixels;
		}
		private void UpdateHierarchyEditor()
		{
			cbFavFilter.Checked = treeEdit.HEFavoredOnly;
		}
		private void UpdateContentEditor()
		{
			chBoxSnp2GridEnabled.Checked	= treeEdit.SnapToGrid;
			cbSmallIcons.Checked			= treeEdit.CESmallIcons;
		}
		private void UpdateUndo()
		{
			cbUndoEnabled.Checked			= treeEdit.UndoEnabled;
		}
		#endregion GUI Update

		#region GUI Interaction
		private void rbRightMouseColAndMove_CheckedChanged(object sender, System.EventArgs e)
		{
			// The distance box can be changed only while "collapse, context menu after" is chosen.
			numRightMouseMove.Enabled = rbRightMouseColAndMove.Checked;
		}
		private void rbRightMouseCol_CheckedChanged(object sender, System.EventArgs e)
		{
			// Uses the other button's state, so either change gives the same result.
			numRightMouseMove.Enabled = rbRightMouseColAndMove.Checked;
		}
		private void cbUndoEnabled_CheckedChanged(object sender, System.EventArgs e)
		{
		}
		#endregion
	}
}
