namespace Zalrafen.Designer.Fonts
{
    partial class VFontStyleControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pStyleEditor = new System.Windows.Forms.Panel();
            this.gbQuality = new System.Windows.Forms.GroupBox();
            this.rbQualityVeryHigh = new System.Windows.Forms.RadioButton();
            this.rbQualityHigh = new System.Windows.Forms.RadioButton();
            this.rbQualityMedium = new System.Windows.Forms.RadioButton();
            this.rbQualityLow = new System.Windows.Forms.RadioButton();
            this.gbQuality.SuspendLayout();
            this.SuspendLayout();
            // 
            // pStyleEditor
            // 
            this.pStyleEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pStyleEditor.Location = new System.Drawing.Point(0, 59);
            this.pStyleEditor.Name = "pStyleEditor";
            this.pStyleEditor.Size = new System.Drawing.Size(220, 326);
            this.pStyleEditor.TabIndex = 0;
            // 
            // gbQuality
            // 
            this.gbQuality.Controls.Add(this.rbQualityVeryHigh);
            this.gbQuality.Controls.Add(this.rbQualityHigh);
            this.gbQuality.Controls.Add(this.rbQualityMedium);
            this.gbQuality.Controls.Add(this.rbQualityLow);
            this.gbQuality.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbQuality.Location = new System.Drawing.Point(0, 0);
            this.gbQuality.Name = "gbQuality";
            this.gbQuality.Size = new System.Drawing.Size(220, 59);
            this.gbQuality.TabIndex = 11;
            this.gbQuality.TabStop = false;
            this.gbQuality.Text = "Quality";
            // 
            // rbQualityVeryHigh
            // 
            this.rbQualityVeryHigh.AutoSize = true;
            this.rbQualityVeryHigh.ForeColor = System.Drawing.Color.Red;
            this.rbQualityVeryHigh.Location = new System.Drawing.Point(135, 38);
            this.rbQualityVeryHigh.Name = "rbQualityVeryHigh";
            this.rbQualityVeryHigh.Size = new System.Drawing.Size(71, 17);
            this.rbQualityVeryHigh.TabIndex = 3;
            this.rbQualityVeryHigh.TabStop = true;
            this.rbQualityVeryHigh.Text = "Very High";
            this.rbQualityVeryHigh.UseVisualStyleBackColor = true;
            this.rbQualityVeryHigh.CheckedChanged += new System.EventHandler(this.rbQuality_CheckedChanged);
            // 
            // rbQualityHigh
            // 
            this.rbQualityHigh.AutoSize = true;
            this.rbQualityHigh.Location = new System.Drawing.Point(135, 19);
            this.rbQualityHigh.Name = "rbQualityHigh";
            this.rbQualityHigh.Size = new System.Drawing.Size(47, 17);
            this.rbQualityHigh.TabIndex = 2;
            this.rbQualityHigh.TabStop = true;
            this.rbQualityHigh.Text = "High";
            this.rbQualityHigh.UseVisualStyleBackColor = true;
            this.rbQualityHigh.CheckedChanged += new System.EventHandler(this.rbQuality_CheckedChanged);
            // 
            // rbQualityMedium
            // 
            this.rbQualityMedium.AutoSize = true;
            this.rbQualityMedium.Location = new System.Drawing.Point(67, 19);
            this.rbQualityMedium.Name = "rbQualityMedium";
            this.rbQualityMedium.Size = new System.Drawing.Size(62, 17);
            this.rbQualityMedium.TabIndex = 1;
            this.rbQualityMedium.TabStop = true;
            this.rbQualityMedium.Text = "Medium";
            this.rbQualityMedium.UseVisualStyleBackColor = true;
            this.rbQualityMedium.CheckedChanged += new System.EventHandler(this.rbQuality_CheckedChanged);
            // 
            // rbQualityLow
            // 
            this.rbQualityLow.AutoSize = true;
            this.rbQualityLow.Location = new System.Drawing.Point(16, 19);
            this.rbQualityLow.Name = "rbQualityLow";
            this.rbQualityLow.Size = new System.Drawing.Size(45, 17);
            this.rbQualityLow.TabIndex = 0;
            this.rbQualityLow.TabStop = true;
            this.rbQualityLow.Text = "Low";
            this.rbQualityLow.UseVisualStyleBackColor = true;
            this.rbQualityLow.CheckedChanged += new System.EventHandler(this.rbQuality_CheckedChanged);
            // 
            // VFontStyleControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pStyleEditor);
            this.Controls.Add(this.gbQuality);
            this.Name = "VFontStyleControl";
            this.Size = new System.Drawing.Size(220, 385);
            this.gbQuality.ResumeLayout(false);
            this.gbQuality.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Panel pStyleEditor;
        private System.Windows.Forms.GroupBox gbQuality;
        private System.Windows.Forms.RadioButton rbQualityVeryHigh;
        private System.Windows.Forms.RadioButton rbQualityHigh;
        private System.Windows.Forms.RadioButton rbQualityMedium;
        private System.Windows.Forms.RadioButton rbQualityLow;
    }
}
