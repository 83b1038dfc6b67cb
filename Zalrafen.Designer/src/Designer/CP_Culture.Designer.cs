#pragma warning disable 1591
namespace Zalrafen.Designer
{
    partial class CP_Culture
    {
        /// <summary> 
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components;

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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CP_Culture));
            this.cbCulture = new System.Windows.Forms.ComboBox();
            this.cbGroup = new System.Windows.Forms.GroupBox();
            this.flowCharacterSets = new System.Windows.Forms.FlowLayoutPanel();
            this.gbCulture = new System.Windows.Forms.GroupBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.cbGroup.SuspendLayout();
            this.gbCulture.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbCulture
            // 
            this.cbCulture.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCulture.Location = new System.Drawing.Point(20, 19);
            this.cbCulture.MaxDropDownItems = 16;
            this.cbCulture.Name = "cbCulture";
            this.cbCulture.Size = new System.Drawing.Size(186, 21);
            this.cbCulture.TabIndex = 7;
            this.toolTip.SetToolTip(this.cbCulture, resources.GetString("cbCulture.ToolTip"));
            // 
            // cbGroup
            // 
            this.cbGroup.Controls.Add(this.flowCharacterSets);
            this.cbGroup.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbGroup.Location = new System.Drawing.Point(3, 59);
            this.cbGroup.Name = "cbGroup";
            this.cbGroup.Size = new System.Drawing.Size(261, 186);
            this.cbGroup.TabIndex = 11;
            this.cbGroup.TabStop = false;
            this.cbGroup.Text = "Character Sets";
            // 
            // flowCharacterSets
            // 
            this.flowCharacterSets.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowCharacterSets.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowCharacterSets.Location = new System.Drawing.Point(3, 16);
            this.flowCharacterSets.Name = "flowCharacterSets";
            this.flowCharacterSets.Size = new System.Drawing.Size(255, 167);
            this.flowCharacterSets.TabIndex = 0;
            // 
            // gbCulture
            // 
            this.gbCulture.Controls.Add(this.cbCulture);
            this.gbCulture.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.gbCulture.Location = new System.Drawing.Point(3, 3);
            this.gbCulture.Name = "gbCulture";
            this.gbCulture.Size = new System.Drawing.Size(261, 50);
            this.gbCulture.TabIndex = 12;
            this.gbCulture.TabStop = false;
            this.gbCulture.Text = "Culture";
            // 
            // CP_Culture
            // 
            this.Controls.Add(this.gbCulture);
            this.Controls.Add(this.cbGroup);
            this.Name = "CP_Culture";
            this.Size = new System.Drawing.Size(272, 248);
            this.cbGroup.ResumeLayout(false);
            this.gbCulture.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ComboBox cbCulture;
        private System.Windows.Forms.GroupBox cbGroup;
        private System.Windows.Forms.FlowLayoutPanel flowCharacterSets;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.GroupBox gbCulture;
    }
}
#pragma warning restore 1591
