namespace Zalrafen.Designer.ScriptEditor {
partial class ReferencesControl {
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.Windows.Forms.TreeNode treeNode1 = new System.Windows.Forms.TreeNode("GAC Assemblies");
        System.Windows.Forms.TreeNode treeNode2 = new System.Windows.Forms.TreeNode("Local Assemblies");
        System.Windows.Forms.TreeNode treeNode3 = new System.Windows.Forms.TreeNode("Project Assemblies");
        System.Windows.Forms.TreeNode treeNode4 = new System.Windows.Forms.TreeNode("Native Code");
        System.Windows.Forms.TreeNode treeNode5 = new System.Windows.Forms.TreeNode("Other Files");
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReferencesControl));
        this.ctxGacAsm = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.tsAddRef = new System.Windows.Forms.ToolStripMenuItem();
        this.tsRemoveRef = new System.Windows.Forms.ToolStripMenuItem();
        this.tree = new System.Windows.Forms.TreeView();
        this.images = new System.Windows.Forms.ImageList(this.components);
        this.ctxGacAsm.SuspendLayout();
        this.SuspendLayout();
        // 
        // ctxGacAsm
        // 
        this.ctxGacAsm.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.tsAddRef,
        this.tsRemoveRef});
        this.ctxGacAsm.Name = "ctxGacAsm";
        this.ctxGacAsm.Size = new System.Drawing.Size(167, 48);
        // 
        // tsAddRef
        // 
        this.tsAddRef.Enabled = false;
        this.tsAddRef.Name = "tsAddRef";
        this.tsAddRef.Size = new System.Drawing.Size(166, 22);
        this.tsAddRef.Text = "Add Reference";
        this.tsAddRef.ToolTipText = "Add an File/Assembly Reference to your script\r\n(this feature is not available yet!)";
        this.tsAddRef.Click += new System.EventHandler(this.tsAddGacAsm_Click);
        // 
        // tsRemoveRef
        // 
        this.tsRemoveRef.Enabled = false;
        this.tsRemoveRef.Name = "tsRemoveRef";
        this.tsRemoveRef.Size = new System.Drawing.Size(166, 22);
        this.tsRemoveRef.Text = "Remove Reference";
        this.tsRemoveRef.ToolTipText = "Remove the selected Reference";
        // 
        // tree
        // 
        this.tree.ContextMenuStrip = this.ctxGacAsm;
        this.tree.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tree.ImageIndex = 0;
        this.tree.ImageList = this.images;
        this.tree.Location = new System.Drawing.Point(0, 0);
        this.tree.Name = "tree";
        treeNode1.ContextMenuStrip = this.ctxGacAsm;
        treeNode1.Name = "#Global#";
        treeNode1.Text = "GAC Assemblies";
        treeNode2.Name = "#Local#";
        treeNode2.Text = "Local Assemblies";
        treeNode3.Name = "#Project#";
        treeNode3.Text = "Project Assemblies";
        treeNode4.Name = "#Native#";
        treeNode4.Text = "Native Code";
        treeNode5.Name = "#Other#";
        treeNode5.Text = "Other Files";
        this.tree.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
        treeNode1,
        treeNode2,
        treeNode3,
        treeNode4,
        treeNode5});
        this.tree.SelectedImageIndex = 0;
        this.tree.ShowNodeToolTips = true;
        this.tree.Size = new System.Drawing.Size(178, 333);
        this.tree.TabIndex = 0;
        this.tree.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.tree_AfterExpand);
        this.tree.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.tree_AfterExpand);
        // 
        // images
        // 
        this.images.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("images.ImageStream")));
        this.images.TransparentColor = System.Drawing.Color.Transparent;
        this.images.Images.SetKeyName(0, "folder_closed.png");
        this.images.Images.SetKeyName(1, "folder_opened.png");
        this.images.Images.SetKeyName(2, "reference.png");
        // 
        // ReferencesControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.tree);
        this.Name = "ReferencesControl";
        this.Size = new System.Drawing.Size(178, 333);
        this.ctxGacAsm.ResumeLayout(false);
        this.ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.TreeView tree;
    private System.Windows.Forms.ContextMenuStrip ctxGacAsm;
    private System.Windows.Forms.ToolStripMenuItem tsAddRef;
    private System.Windows.Forms.ImageList images;
    private System.Windows.Forms.ToolStripMenuItem tsRemoveRef;
}
}
