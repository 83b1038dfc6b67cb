namespace Zalrafen.Designer.DH {
partial class LCBar {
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

    internal System.Drawing.Image GetDefaultImage() {
        return this.helpImage.Image;
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LCBar));
        this.helpLine1 = new System.Windows.Forms.Label();
        this.layout = new System.Windows.Forms.TableLayoutPanel();
        this.movieImage = new System.Windows.Forms.PictureBox();
        this.helpLine2 = new System.Windows.Forms.Label();
        this.helpImage = new System.Windows.Forms.PictureBox();
        this.f1LabelTop = new System.Windows.Forms.Label();
        this.f1LabelBottom = new System.Windows.Forms.Label();
        this.f1Image = new System.Windows.Forms.PictureBox();
        this.gradient = new Syncfusion.Windows.Forms.Tools.GradientPanel();
        this.layout.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.movieImage)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.helpImage)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.f1Image)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.gradient)).BeginInit();
        this.gradient.SuspendLayout();
        this.SuspendLayout();
        // 
        // helpLine1
        // 
        this.helpLine1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.helpLine1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.helpLine1.Location = new System.Drawing.Point(37, 0);
        this.helpLine1.Name = "helpLine1";
        this.helpLine1.Size = new System.Drawing.Size(798, 17);
        this.helpLine1.TabIndex = 1;
        this.helpLine1.Text = "This is the Title of the available Help";
        this.helpLine1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // layout
        // 
        this.layout.BackColor = System.Drawing.Color.Transparent;
        this.layout.ColumnCount = 5;
        this.layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        this.layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        this.layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        this.layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 64F));
        this.layout.Controls.Add(this.movieImage, 2, 0);
        this.layout.Controls.Add(this.helpLine2, 1, 1);
        this.layout.Controls.Add(this.helpImage, 0, 0);
        this.layout.Controls.Add(this.helpLine1, 1, 0);
        this.layout.Controls.Add(this.f1LabelTop, 4, 0);
        this.layout.Controls.Add(this.f1LabelBottom, 4, 1);
        this.layout.Controls.Add(this.f1Image, 3, 0);
        this.layout.Dock = System.Windows.Forms.DockStyle.Fill;
        this.layout.Location = new System.Drawing.Point(0, 0);
        this.layout.Name = "layout";
        this.layout.RowCount = 2;
        this.layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
        this.layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
        this.layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.layout.Size = new System.Drawing.Size(970, 34);
        this.layout.TabIndex = 2;
        // 
        // movieImage
        // 
        this.movieImage.Image = global::Zalrafen.Designer.Properties.Resources.movieicon_small;
        this.movieImage.Location = new System.Drawing.Point(839, 1);
        this.movieImage.Margin = new System.Windows.Forms.Padding(1);
        this.movieImage.Name = "movieImage";
        this.layout.SetRowSpan(this.movieImage, 2);
        this.movieImage.Size = new System.Drawing.Size(32, 32);
        this.movieImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
        this.movieImage.TabIndex = 7;
        this.movieImage.TabStop = false;
        // 
        // helpLine2
        // 
        this.helpLine2.Dock = System.Windows.Forms.DockStyle.Fill;
        this.helpLine2.Location = new System.Drawing.Point(37, 17);
        this.helpLine2.Name = "helpLine2";
        this.helpLine2.Size = new System.Drawing.Size(798, 17);
        this.helpLine2.TabIndex = 3;
        this.helpLine2.Text = "Here comes the short ToolTip text describing the item in a short manner";
        this.helpLine2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // helpImage
        // 
        this.helpImage.Dock = System.Windows.Forms.DockStyle.Fill;
        this.helpImage.Image = ((System.Drawing.Image)(resources.GetObject("helpImage.Image")));
        this.helpImage.Location = new System.Drawing.Point(1, 1);
        this.helpImage.Margin = new System.Windows.Forms.Padding(1);
        this.helpImage.Name = "helpImage";
        this.layout.SetRowSpan(this.helpImage, 2);
        this.helpImage.Size = new System.Drawing.Size(32, 32);
        this.helpImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
        this.helpImage.TabIndex = 0;
        this.helpImage.TabStop = false;
        // 
        // f1LabelTop
        // 
        this.f1LabelTop.Dock = System.Windows.Forms.DockStyle.Fill;
        this.f1LabelTop.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.f1LabelTop.Location = new System.Drawing.Point(909, 0);
        this.f1LabelTop.Name = "f1LabelTop";
        this.f1LabelTop.Size = new System.Drawing.Size(58, 17);
        this.f1LabelTop.TabIndex = 4;
        this.f1LabelTop.Text = "Press F1";
        this.f1LabelTop.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
        // 
        // f1LabelBottom
        // 
        this.f1LabelBottom.Dock = System.Windows.Forms.DockStyle.Fill;
        this.f1LabelBottom.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.f1LabelBottom.Location = new System.Drawing.Point(909, 17);
        this.f1LabelBottom.Name = "f1LabelBottom";
        this.f1LabelBottom.Size = new System.Drawing.Size(58, 17);
        this.f1LabelBottom.TabIndex = 5;
        this.f1LabelBottom.Text = "for more";
        this.f1LabelBottom.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        // 
        // f1Image
        // 
        this.f1Image.Image = ((System.Drawing.Image)(resources.GetObject("f1Image.Image")));
        this.f1Image.Location = new System.Drawing.Point(873, 1);
        this.f1Image.Margin = new System.Windows.Forms.Padding(1);
        this.f1Image.Name = "f1Image";
        this.layout.SetRowSpan(this.f1Image, 2);
        this.f1Image.Size = new System.Drawing.Size(32, 32);
        this.f1Image.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
        this.f1Image.TabIndex = 6;
        this.f1Image.TabStop = false;
        // 
        // gradient
        // 
        this.gradient.BackgroundColor = new Syncfusion.Drawing.BrushInfo(Syncfusion.Drawing.GradientStyle.BackwardDiagonal, System.Drawing.Color.Gold, System.Drawing.Color.FromArgb(255, 255, 192));
        this.gradient.BorderColor = System.Drawing.Color.DarkOrange;
        this.gradient.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.gradient.Controls.Add(this.layout);
        this.gradient.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gradient.Location = new System.Drawing.Point(0, 0);
        this.gradient.Name = "gradient";
        this.gradient.Size = new System.Drawing.Size(972, 36);
        this.gradient.TabIndex = 3;
        // 
        // LCBar
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.FromArgb(255, 255, 192);
        this.Controls.Add(this.gradient);
        this.Name = "LCBar";
        this.Size = new System.Drawing.Size(972, 36);
        this.layout.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.movieImage)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.helpImage)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.f1Image)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.gradient)).EndInit();
        this.gradient.ResumeLayout(false);
        this.ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.PictureBox helpImage;
    private System.Windows.Forms.TableLayoutPanel layout;
    private System.Windows.Forms.Label helpLine1;
    private System.Windows.Forms.Label helpLine2;
    private System.Windows.Forms.Label f1LabelBottom;
    private System.Windows.Forms.Label f1LabelTop;
    private Syncfusion.Windows.Forms.Tools.GradientPanel gradient;
    private System.Windows.Forms.PictureBox f1Image;
    private System.Windows.Forms.PictureBox movieImage;
}
}
