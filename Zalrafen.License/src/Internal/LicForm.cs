/*
 * Builds the activation dialog: the name, company and email boxes, the code entry control, the
 * buttons and the labels sit inside panel1, below the clickable lHeader panel. Each text box and
 * the code control is wired to a handler that re-runs validation, so the Activate button follows
 * the input. The tooltip is owned by the components container, which Dispose releases.
 */
#pragma warning disable 1591
namespace Zalrafen.License.Internal
{
    partial class LicForm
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
            // components is only set once InitializeComponent has run, so it is checked for null.
            // Managed parts are released only when disposing is true.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicForm));
            this.tbName = new System.Windows.Forms.TextBox();
            this.tbCompany = new System.Windows.Forms.TextBox();
            this.tbEMail = new System.Windows.Forms.TextBox();
            this.lic1 = new Desaware.MachineLicense.CodeEntryControl();
            this.lLicTitle = new System.Windows.Forms.Label();
            this.btCancel = new System.Windows.Forms.Button();
            this.btActivate = new System.Windows.Forms.Button();
            this.btTrial = new System.Windows.Forms.Button();
            this.btPaste1 = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.lHeader = new System.Windows.Forms.Panel();
            this.lDongle = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel1.SuspendLayout();
            this.SuspendLayout();            
            // 
            // tbName
            // 
            this.tbName.Location = new System.Drawing.Point(84, 55);
            this.tbName.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tbName.Name = "tbName";
            this.tbName.Size = new System.Drawing.Size(277, 20);
            this.tbName.TabIndex = 0;
            this.toolTip1.SetToolTip(this.tbName, "Name of the Licensee");
            this.tbName.TextChanged += new System.EventHandler(this.tb_TextChanged);
            // 
            // tbCompany
            // 
            this.tbCompany.Location = new System.Drawing.Point(84, 81);
            this.tbCompany.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tbCompany.Name = "tbCompany";
            this.tbCompany.Size = new System.Drawing.Size(277, 20);
            this.tbCompany.TabIndex = 1;
            this.toolTip1.SetToolTip(this.tbCompany, "Licensee company name");
            this.tbCompany.TextChanged += new System.EventHandler(this.tb_TextChanged);
            // 
            // tbEMail
            // 
            this.tbEMail.Location = new System.Drawing.Point(84, 107);
            this.tbEMail.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tbEMail.Name = "tbEMail";
            this.tbEMail.Size = new System.Drawing.Size(277, 20);
            this.tbEMail.TabIndex = 2;
            this.toolTip1.SetToolTip(this.tbEMail, "Licensee contact email address");
            this.tbEMail.TextChanged += new System.EventHandler(this.tb_TextChanged);
            // 
            // lic1
            // 
            this.lic1.License = null;
            this.lic1.Location = new System.Drawing.Point(9, 161);
            this.lic1.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.lic1.Name = "lic1";
            this.lic1.Size = new System.Drawing.Size(353, 20);
            this.lic1.TabIndex = 4;
            this.toolTip1.SetToolTip(this.lic1, "License Code (e.g. AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-X");
            this.lic1.LicenseCodeEntered += new Desaware.MachineLicense.CodeEntryControl.LicenseCodeEnteredEventHandler(this.lic1_LicenseCodeEntered);
            // 
            // lLicTitle
            // 
            this.lLicTitle.AutoSize = true;
            this.lLicTitle.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lLicTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(0)))));
            this.lLicTitle.Location = new System.Drawing.Point(8, 182);
            this.lLicTitle.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lLicTitle.Name = "lLicTitle";
            this.lLicTitle.Size = new System.Drawing.Size(0, 14);
            this.lLicTitle.TabIndex = 6;
            // 
            // btCancel
            // 
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btCancel.Location = new System.Drawing.Point(287, 232);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 23);
            this.btCancel.TabIndex = 9;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            // 
            // btActivate
            // 
            this.btActivate.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btActivate.Location = new System.Drawing.Point(206, 232);
            this.btActivate.Name = "btActivate";
            this.btActivate.Size = new System.Drawing.Size(75, 23);
            this.btActivate.TabIndex = 8;
            this.btActivate.Text = "Activate";
            this.toolTip1.SetToolTip(this.btActivate, "You need an active internet connection to activate the license!");
            this.btActivate.UseVisualStyleBackColor = true;
            this.btActivate.Click += new System.EventHandler(this.btActivate_Click);
            // 
            // btTrial
            // 
            this.btTrial.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btTrial.Location = new System.Drawing.Point(7, 232);
            this.btTrial.Name = "btTrial";
            this.btTrial.Size = new System.Drawing.Size(193, 23);
            this.btTrial.TabIndex = 7;
            this.btTrial.Text = "Request Professional PLE License";
            this.toolTip1.SetToolTip(this.btTrial, "Request 30 days evaluation period for Zalrafen 2008 Basic Designer");
            this.btTrial.UseVisualStyleBackColor = true;
            this.btTrial.Click += new System.EventHandler(this.btTrial_Click);
            // 
            // btPaste1
            // 
            this.btPaste1.FlatAppearance.BorderSize = 0;
            this.btPaste1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btPaste1.Image = global::Zalrafen.License.Properties.Resources.paste;
            this.btPaste1.Location = new System.Drawing.Point(360, 159);
            this.btPaste1.Name = "btPaste1";
            this.btPaste1.Size = new System.Drawing.Size(20, 20);
            this.btPaste1.TabIndex = 3;
            this.toolTip1.SetToolTip(this.btPaste1, "Paste from Clipboard");
            this.btPaste1.UseVisualStyleBackColor = false;
            this.btPaste1.Click += new System.EventHandler(this.btPaste1_Click);
            // 
            // toolTip1
            // 
            this.toolTip1.AutoPopDelay = 60000;
            this.toolTip1.InitialDelay = 100;
            this.toolTip1.ReshowDelay = 100;
            this.toolTip1.ShowAlways = true;
            this.toolTip1.Popup += new System.Windows.Forms.PopupEventHandler(this.toolTip1_Popup);
            // 
            // lHeader
            // 
            this.lHeader.BackColor = System.Drawing.Color.Transparent;
            this.lHeader.Location = new System.Drawing.Point(0, 0);
            this.lHeader.Name = "lHeader";
            this.lHeader.Size = new System.Drawing.Size(200, 44);
            this.lHeader.TabIndex = 13;
            this.lHeader.Click += new System.EventHandler(this.lHeader_Click);
            // 
            // lDongle
            // 
            this.lDongle.AutoSize = true;
            this.lDongle.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lDongle.Location = new System.Drawing.Point(4, 236);
            this.lDongle.Name = "lDongle";
            this.lDongle.Size = new System.Drawing.Size(38, 14);
            this.lDongle.TabIndex = 10;
            this.lDongle.Text = "label1";
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.Transparent;
            this.panel1.Controls.Add(this.tbName);
            this.panel1.Controls.Add(this.lDongle);
            this.panel1.Controls.Add(this.tbCompany);
            this.panel1.Controls.Add(this.btTrial);
            this.panel1.Controls.Add(this.tbEMail);
            this.panel1.Controls.Add(this.lic1);
            this.panel1.Controls.Add(this.btPaste1);
            this.panel1.Controls.Add(this.btActivate);
            this.panel1.Controls.Add(this.btCancel);
            this.panel1.Controls.Add(this.lLicTitle);
            this.panel1.ForeColor = System.Drawing.Color.DimGray;
            this.panel1.Location = new System.Drawing.Point(0, 45);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(381, 266);
            this.panel1.TabIndex = 12;
            // 
            // LicForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = new System.Drawing.Size(384, 311);
            this.Controls.Add(this.lHeader);
            this.Controls.Add(this.panel1);
            this.ForeColor = System.Drawing.SystemColors.ButtonShadow;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LicForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Zalrafen License Activation";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.LicForm_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TextBox tbName;
        private System.Windows.Forms.TextBox tbCompany;
        private System.Windows.Forms.TextBox tbEMail;
        /// <summary>
        /// Paste assumes this control holds six TextBox children and fills them from index 5 down
        /// to 0.
        /// </summary>
        private Desaware.MachineLicense.CodeEntryControl lic1;
        private System.Windows.Forms.Label lLicTitle;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Button btActivate;
        private System.Windows.Forms.Button btTrial;
        private System.Windows.Forms.Button btPaste1;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Label lDongle;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel lHeader;

        
    }
}
#pragma warning restore 1591
