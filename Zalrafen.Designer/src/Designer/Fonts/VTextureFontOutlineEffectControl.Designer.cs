namespace Zalrafen.Designer.Fonts
{
    partial class VTextureFontOutlineEffectControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.rbBlurLow = new System.Windows.Forms.RadioButton();
            this.rbBlurMedium = new System.Windows.Forms.RadioButton();
            this.rbBlurHigh = new System.Windows.Forms.RadioButton();
            this.rbBlurNone = new System.Windows.Forms.RadioButton();
            this.rbLight = new System.Windows.Forms.RadioButton();
            this.rbNormal = new System.Windows.Forms.RadioButton();
            this.rbBold = new System.Windows.Forms.RadioButton();
            this.rbExtraBold = new System.Windows.Forms.RadioButton();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // rbBlurLow
            // 
            this.rbBlurLow.AutoSize = true;
            this.rbBlurLow.Location = new System.Drawing.Point(6, 30);
            this.rbBlurLow.Name = "rbBlurLow";
            this.rbBlurLow.Size = new System.Drawing.Size(45, 17);
            this.rbBlurLow.TabIndex = 11;
            this.rbBlurLow.TabStop = true;
            this.rbBlurLow.Text = "Low";
            this.rbBlurLow.UseVisualStyleBackColor = true;
            this.rbBlurLow.CheckedChanged += new System.EventHandler(this.rbLowMediumHigh_CheckedChanged);
            // 
            // rbBlurMedium
            // 
            this.rbBlurMedium.AutoSize = true;
            this.rbBlurMedium.Location = new System.Drawing.Point(6, 45);
            this.rbBlurMedium.Name = "rbBlurMedium";
            this.rbBlurMedium.Size = new System.Drawing.Size(62, 17);
            this.rbBlurMedium.TabIndex = 12;
            this.rbBlurMedium.TabStop = true;
            this.rbBlurMedium.Text = "Medium";
            this.rbBlurMedium.UseVisualStyleBackColor = true;
            this.rbBlurMedium.CheckedChanged += new System.EventHandler(this.rbLowMediumHigh_CheckedChanged);
            // 
            // rbBlurHigh
            // 
            this.rbBlurHigh.AutoSize = true;
            this.rbBlurHigh.Location = new System.Drawing.Point(6, 60);
            this.rbBlurHigh.Name = "rbBlurHigh";
            this.rbBlurHigh.Size = new System.Drawing.Size(47, 17);
            this.rbBlurHigh.TabIndex = 13;
            this.rbBlurHigh.TabStop = true;
            this.rbBlurHigh.Text = "High";
            this.rbBlurHigh.UseVisualStyleBackColor = true;
            this.rbBlurHigh.CheckedChanged += new System.EventHandler(this.rbLowMediumHigh_CheckedChanged);
            // 
            // rbBlurNone
            // 
            this.rbBlurNone.AutoSize = true;
            this.rbBlurNone.Location = new System.Drawing.Point(6, 15);
            this.rbBlurNone.Name = "rbBlurNone";
            this.rbBlurNone.Size = new System.Drawing.Size(51, 17);
            this.rbBlurNone.TabIndex = 11;
            this.rbBlurNone.TabStop = true;
            this.rbBlurNone.Text = "None";
            this.rbBlurNone.UseVisualStyleBackColor = true;
            this.rbBlurNone.CheckedChanged += new System.EventHandler(this.rbLowMediumHigh_CheckedChanged);
            // 
            // rbLight
            // 
            this.rbLight.AutoSize = true;
            this.rbLight.Location = new System.Drawing.Point(6, 13);
            this.rbLight.Name = "rbLight";
            this.rbLight.Size = new System.Drawing.Size(48, 17);
            this.rbLight.TabIndex = 11;
            this.rbLight.TabStop = true;
            this.rbLight.Text = "Light";
            this.rbLight.UseVisualStyleBackColor = true;
            this.rbLight.CheckedChanged += new System.EventHandler(this.rbLowMediumHigh_CheckedChanged);
            // 
            // rbNormal
            // 
            this.rbNormal.AutoSize = true;
            this.rbNormal.Location = new System.Drawing.Point(6, 28);
            this.rbNormal.Name = "rbNormal";
            this.rbNormal.Size = new System.Drawing.Size(58, 17);
            this.rbNormal.TabIndex = 11;
            this.rbNormal.TabStop = true;
            this.rbNormal.Text = "Normal";
            this.rbNormal.UseVisualStyleBackColor = true;
            this.rbNormal.CheckedChanged += new System.EventHandler(this.rbLowMediumHigh_CheckedChanged);
            // 
            // rbBold
            // 
            this.rbBold.AutoSize = true;
            this.rbBold.Location = new System.Drawing.Point(6, 43);
            this.rbBold.Name = "rbBold";
            this.rbBold.Size = new System.Drawing.Size(46, 17);
            this.rbBold.TabIndex = 12;
            this.rbBold.TabStop = true;
            this.rbBold.Text = "Bold";
            this.rbBold.UseVisualStyleBackColor = true;
            this.rbBold.CheckedChanged += new System.EventHandler(this.rbLowMediumHigh_CheckedChanged);
            // 
            // rbExtraBold
            // 
            this.rbExtraBold.AutoSize = true;
            this.rbExtraBold.Location = new System.Drawing.Point(6, 58);
            this.rbExtraBold.Name = "rbExtraBold";
            this.rbExtraBold.Size = new System.Drawing.Size(70, 17);
            this.rbExtraBold.TabIndex = 13;
            this.rbExtraBold.TabStop = true;
            this.rbExtraBold.Text = "ExtraBold";
            this.rbExtraBold.UseVisualStyleBackColor = true;
            this.rbExtraBold.CheckedChanged += new System.EventHandler(this.rbLowMediumHigh_CheckedChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.rbBlurNone);
            this.groupBox1.Controls.Add(this.rbBlurLow);
            this.groupBox1.Controls.Add(this.rbBlurMedium);
            this.groupBox1.Controls.Add(this.rbBlurHigh);
            this.groupBox1.Location = new System.Drawing.Point(120, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(110, 78);
            this.groupBox1.TabIndex = 15;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Blur Level";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.rbLight);
            this.groupBox2.Controls.Add(this.rbExtraBold);
            this.groupBox2.Controls.Add(this.rbBold);
            this.groupBox2.Controls.Add(this.rbNormal);
            this.groupBox2.Location = new System.Drawing.Point(0, 0);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(110, 78);
            this.groupBox2.TabIndex = 16;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Outline Weight";
            // 
            // VTextureFontOutlineEffectControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "VTextureFontOutlineEffectControl";
            this.Size = new System.Drawing.Size(239, 78);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        #region Controls

        private System.Windows.Forms.RadioButton rbBlurLow;
        private System.Windows.Forms.RadioButton rbBlurMedium;
        private System.Windows.Forms.RadioButton rbBlurHigh;
        private System.Windows.Forms.RadioButton rbBlurNone;
        private System.Windows.Forms.RadioButton rbLight;
        private System.Windows.Forms.RadioButton rbNormal;
        private System.Windows.Forms.RadioButton rbBold;
        private System.Windows.Forms.RadioButton rbExtraBold;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;

        #endregion
    }
}
