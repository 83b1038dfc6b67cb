#pragma warning disable 1591

namespace Zalrafen.Designer
{
    partial class CP_ProjectInfo
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Komponenten-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbPublisher = new System.Windows.Forms.Label();
            this.tbPublisher = new System.Windows.Forms.TextBox();
            this.lbCopyright = new System.Windows.Forms.Label();
            this.btChange = new System.Windows.Forms.Button();
            this.picIcon = new System.Windows.Forms.PictureBox();
            this.lbName = new System.Windows.Forms.Label();
            this.tbName = new System.Windows.Forms.TextBox();
            this.lbImage = new System.Windows.Forms.Label();
            this.tbCopyright = new System.Windows.Forms.TextBox();
            this.btRemove = new System.Windows.Forms.Button();
            this.picBraces = new System.Windows.Forms.PictureBox();
            this.lbCat = new System.Windows.Forms.Label();
            this.tbCat = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.picIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picBraces)).BeginInit();
            this.SuspendLayout();
            // 
            // lbPublisher
            // 
            this.lbPublisher.BackColor = System.Drawing.Color.Transparent;
            this.lbPublisher.Location = new System.Drawing.Point(0, 48);
            this.lbPublisher.Name = "lbPublisher";
            this.lbPublisher.Size = new System.Drawing.Size(60, 23);
            this.lbPublisher.TabIndex = 20;
            this.lbPublisher.Text = "Author";
            this.lbPublisher.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tbPublisher
            // 
            this.tbPublisher.Location = new System.Drawing.Point(64, 48);
            this.tbPublisher.Name = "tbPublisher";
            this.tbPublisher.Size = new System.Drawing.Size(200, 20);
            this.tbPublisher.TabIndex = 3;
            // 
            // lbCopyright
            // 
            this.lbCopyright.BackColor = System.Drawing.Color.Transparent;
            this.lbCopyright.Location = new System.Drawing.Point(0, 72);
            this.lbCopyright.Name = "lbCopyright";
            this.lbCopyright.Size = new System.Drawing.Size(60, 23);
            this.lbCopyright.TabIndex = 19;
            this.lbCopyright.Text = "Copyright";
            this.lbCopyright.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btChange
            // 
            this.btChange.Location = new System.Drawing.Point(128, 104);
            this.btChange.Name = "btChange";
            this.btChange.Size = new System.Drawing.Size(75, 23);
            this.btChange.TabIndex = 5;
            this.btChange.Text = "Change";
            this.btChange.UseVisualStyleBackColor = true;
            this.btChange.Click += new System.EventHandler(this.btChange_Click);
            // 
            // picIcon
            // 
            this.picIcon.BackColor = System.Drawing.Color.Transparent;
            this.picIcon.Location = new System.Drawing.Point(67, 107);
            this.picIcon.Name = "picIcon";
            this.picIcon.Size = new System.Drawing.Size(48, 48);
            this.picIcon.TabIndex = 15;
            this.picIcon.TabStop = false;
            // 
            // lbName
            // 
            this.lbName.BackColor = System.Drawing.Color.Transparent;
            this.lbName.Location = new System.Drawing.Point(0, 0);
            this.lbName.Name = "lbName";
            this.lbName.Size = new System.Drawing.Size(60, 23);
            this.lbName.TabIndex = 11;
            this.lbName.Text = "Name";
            this.lbName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tbName
            // 
            this.tbName.Location = new System.Drawing.Point(64, 0);
            this.tbName.Name = "tbName";
            this.tbName.Size = new System.Drawing.Size(200, 20);
            this.tbName.TabIndex = 1;
            // 
            // lbImage
            // 
            this.lbImage.BackColor = System.Drawing.Color.Transparent;
            this.lbImage.Location = new System.Drawing.Point(0, 104);
            this.lbImage.Name = "lbImage";
            this.lbImage.Size = new System.Drawing.Size(60, 23);
            this.lbImage.TabIndex = 13;
            this.lbImage.Text = "Image";
            this.lbImage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tbCopyright
            // 
            this.tbCopyright.Location = new System.Drawing.Point(64, 72);
            this.tbCopyright.Name = "tbCopyright";
            this.tbCopyright.Size = new System.Drawing.Size(200, 20);
            this.tbCopyright.TabIndex = 4;
            // 
            // btRemove
            // 
            this.btRemove.Location = new System.Drawing.Point(128, 136);
            this.btRemove.Name = "btRemove";
            this.btRemove.Size = new System.Drawing.Size(75, 23);
            this.btRemove.TabIndex = 6;
            this.btRemove.Text = "Remove";
            this.btRemove.UseVisualStyleBackColor = true;
            this.btRemove.Click += new System.EventHandler(this.btRemove_Click);
            // 
            // picBraces
            // 
            this.picBraces.BackColor = System.Drawing.Color.Transparent;
            this.picBraces.Location = new System.Drawing.Point(64, 104);
            this.picBraces.Name = "picBraces";
            this.picBraces.Size = new System.Drawing.Size(54, 54);
            this.picBraces.TabIndex = 21;
            this.picBraces.TabStop = false;
            // 
            // lbCat
            // 
            this.lbCat.BackColor = System.Drawing.Color.Transparent;
            this.lbCat.Location = new System.Drawing.Point(0, 24);
            this.lbCat.Name = "lbCat";
            this.lbCat.Size = new System.Drawing.Size(60, 23);
            this.lbCat.TabIndex = 12;
            this.lbCat.Text = "Category";
            this.lbCat.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tbCat
            // 
            this.tbCat.Location = new System.Drawing.Point(64, 24);
            this.tbCat.Name = "tbCat";
            this.tbCat.Size = new System.Drawing.Size(200, 20);
            this.tbCat.TabIndex = 2;
            // 
            // CP_ProjectInfo
            // 
            this.Controls.Add(this.lbPublisher);
            this.Controls.Add(this.tbPublisher);
            this.Controls.Add(this.lbCopyright);
            this.Controls.Add(this.btChange);
            this.Controls.Add(this.picIcon);
            this.Controls.Add(this.lbName);
            this.Controls.Add(this.tbName);
            this.Controls.Add(this.lbImage);
            this.Controls.Add(this.tbCopyright);
            this.Controls.Add(this.btRemove);
            this.Controls.Add(this.picBraces);
            this.Controls.Add(this.lbCat);
            this.Controls.Add(this.tbCat);
            this.Name = "CP_ProjectInfo";
            this.Size = new System.Drawing.Size(272, 248);
            ((System.ComponentModel.ISupportInitialize)(this.picIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picBraces)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lbPublisher;
        private System.Windows.Forms.TextBox tbPublisher;
        private System.Windows.Forms.Label lbCopyright;
        private System.Windows.Forms.Button btChange;
        private System.Windows.Forms.PictureBox picIcon;
        private System.Windows.Forms.Label lbName;
        private System.Windows.Forms.TextBox tbName;
        private System.Windows.Forms.Label lbImage;
        private System.Windows.Forms.TextBox tbCopyright;
        private System.Windows.Forms.Button btRemove;
        private System.Windows.Forms.PictureBox picBraces;
        private System.Windows.Forms.Label lbCat;
        private System.Windows.Forms.TextBox tbCat;
    }
}

#pragma warning restore 1591
