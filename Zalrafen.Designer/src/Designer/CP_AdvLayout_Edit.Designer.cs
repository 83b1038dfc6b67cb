namespace Zalrafen.Designer
{
	partial class CP_AdvLayout_Edit
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.btCancel = new System.Windows.Forms.Button();
			this.btOk = new System.Windows.Forms.Button();
			this.lScene = new System.Windows.Forms.Label();
			this.pbImage = new System.Windows.Forms.PictureBox();
			this.lImage = new System.Windows.Forms.Label();
			this.btScene = new System.Windows.Forms.Button();
			this.lDescription = new System.Windows.Forms.Label();
			this.btImage = new System.Windows.Forms.Button();
			this.lDisplayName = new System.Windows.Forms.Label();
			this.tbScene = new System.Windows.Forms.TextBox();
			this.tbDescription = new System.Windows.Forms.TextBox();
			this.tbDisplayName = new System.Windows.Forms.TextBox();
			this.pButtons = new System.Windows.Forms.Panel();
			this.tabs = new TD.SandDock.TabControl();
			this.tabGeneral = new TD.SandDock.TabPage();
			this.tabD3D = new TD.SandDock.TabPage();
			this.devCfgControl1 = new Zalrafen.Config.DevCfgControl();
			((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
			this.pButtons.SuspendLayout();
			this.tabs.SuspendLayout();
			this.tabGeneral.SuspendLayout();
			this.tabD3D.SuspendLayout();
			this.SuspendLayout();
			// 
			// btCancel
			// 
			this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.Location = new System.Drawing.Point(209, 4);
			this.btCancel.Name = "btCancel";
			this.btCancel.Size = new System.Drawing.Size(75, 23);
			this.btCancel.TabIndex = 1;
			this.btCancel.Text = "Cancel";
			this.btCancel.UseVisualStyleBackColor = true;
			// 
			// btOk
			// 
			this.btOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.Location = new System.Drawing.Point(128, 4);
			this.btOk.Name = "btOk";
			this.btOk.Size = new System.Drawing.Size(75, 23);
			this.btOk.TabIndex = 1;
			this.btOk.Text = "Ok";
			this.btOk.UseVisualStyleBackColor = true;
			// 
			// lScene
			// 
			this.lScene.AutoSize = true;
			this.lScene.Location = new System.Drawing.Point(13, 44);
			this.lScene.Name = "lScene";
			this.lScene.Size = new System.Drawing.Size(38, 13);
			this.lScene.TabIndex = 2;
			this.lScene.Text = "Scene";
			// 
			// pbImage
			// 
			this.pbImage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pbImage.Image = global::Zalrafen.Designer.Properties.Resources._10;
			this.pbImage.Location = new System.Drawing.Point(90, 206);
			this.pbImage.Name = "pbImage";
			this.pbImage.Size = new System.Drawing.Size(18, 18);
			this.pbImage.TabIndex = 3;
			this.pbImage.TabStop = false;
			// 
			// lImage
			// 
			this.lImage.AutoSize = true;
			this.lImage.Location = new System.Drawing.Point(13, 208);
			this.lImage.Name = "lImage";
			this.lImage.Size = new System.Drawing.Size(28, 13);
			this.lImage.TabIndex = 2;
			this.lImage.Text = "Icon";
			// 
			// btScene
			// 
			this.btScene.Location = new System.Drawing.Point(243, 40);
			this.btScene.Name = "btScene";
			this.btScene.Size = new System.Drawing.Size(24, 22);
			this.btScene.TabIndex = 4;
			this.btScene.Text = "...";
			this.btScene.UseVisualStyleBackColor = true;
			this.btScene.Click += new System.EventHandler(this.btScene_Click);
			// 
			// lDescription
			// 
			this.lDescription.AutoSize = true;
			this.lDescription.Location = new System.Drawing.Point(13, 74);
			this.lDescription.Name = "lDescription";
			this.lDescription.Size = new System.Drawing.Size(60, 13);
			this.lDescription.TabIndex = 2;
			this.lDescription.Text = "Description";
			// 
			// btImage
			// 
			this.btImage.Location = new System.Drawing.Point(110, 204);
			this.btImage.Name = "btImage";
			this.btImage.Size = new System.Drawing.Size(39, 22);
			this.btImage.TabIndex = 4;
			this.btImage.Text = "Load";
			this.btImage.UseVisualStyleBackColor = true;
			this.btImage.Click += new System.EventHandler(this.btImage_Click);
			// 
			// lDisplayName
			// 
			this.lDisplayName.AutoSize = true;
			this.lDisplayName.Location = new System.Drawing.Point(13, 14);
			this.lDisplayName.Name = "lDisplayName";
			this.lDisplayName.Size = new System.Drawing.Size(35, 13);
			this.lDisplayName.TabIndex = 2;
			this.lDisplayName.Text = "Name";
			// 
			// tbScene
			// 
			this.tbScene.Location = new System.Drawing.Point(90, 41);
			this.tbScene.Name = "tbScene";
			this.tbScene.ReadOnly = true;
			this.tbScene.Size = new System.Drawing.Size(152, 20);
			this.tbScene.TabIndex = 1;
			// 
			// tbDescription
			// 
			this.tbDescription.Location = new System.Drawing.Point(90, 71);
			this.tbDescription.Multiline = true;
			this.tbDescription.Name = "tbDescription";
			this.tbDescription.Size = new System.Drawing.Size(176, 119);
			this.tbDescription.TabIndex = 1;
			// 
			// tbDisplayName
			// 
			this.tbDisplayName.Location = new System.Drawing.Point(90, 11);
			this.tbDisplayName.Name = "tbDisplayName";
			this.tbDisplayName.Size = new System.Drawing.Size(176, 20);
			this.tbDisplayName.TabIndex = 1;
			// 
			// pButtons
			// 
			this.pButtons.Controls.Add(this.btCancel);
			this.pButtons.Controls.Add(this.btOk);
			this.pButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.pButtons.Location = new System.Drawing.Point(0, 308);
			this.pButtons.Name = "pButtons";
			this.pButtons.Size = new System.Drawing.Size(288, 32);
			this.pButtons.TabIndex = 2;
			// 
			// tabs
			// 
			this.tabs.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
			this.tabs.Controls.Add(this.tabGeneral);
			this.tabs.Controls.Add(this.tabD3D);
			this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabs.Location = new System.Drawing.Point(0, 0);
			this.tabs.Name = "tabs";
			this.tabs.Renderer = new TD.SandDock.Rendering.Office2007Renderer();
			this.tabs.Size = new System.Drawing.Size(288, 308);
			this.tabs.TabIndex = 3;
			this.tabs.TabLayout = TD.SandDock.TabLayout.SingleLineAutoSize;
			// 
			// tabGeneral
			// 
			this.tabGeneral.Controls.Add(this.tbDescription);
			this.tabGeneral.Controls.Add(this.lScene);
			this.tabGeneral.Controls.Add(this.lDisplayName);
			this.tabGeneral.Controls.Add(this.pbImage);
			this.tabGeneral.Controls.Add(this.btImage);
			this.tabGeneral.Controls.Add(this.tbDisplayName);
			this.tabGeneral.Controls.Add(this.lDescription);
			this.tabGeneral.Controls.Add(this.lImage);
			this.tabGeneral.Controls.Add(this.tbScene);
			this.tabGeneral.Controls.Add(this.btScene);
			this.tabGeneral.Location = new System.Drawing.Point(3, 26);
			this.tabGeneral.Name = "tabGeneral";
			this.tabGeneral.Size = new System.Drawing.Size(282, 279);
			this.tabGeneral.TabIndex = 0;
			this.tabGeneral.Text = "General";
			// 
			// tabD3D
			// 
			this.tabD3D.Controls.Add(this.devCfgControl1);
			this.tabD3D.Location = new System.Drawing.Point(3, 26);
			this.tabD3D.Name = "tabD3D";
			this.tabD3D.Padding = new System.Windows.Forms.Padding(5);
			this.tabD3D.Size = new System.Drawing.Size(282, 279);
			this.tabD3D.TabIndex = 1;
			this.tabD3D.Text = "D3D Overrides";
			// 
			// devCfgControl1
			// 
			this.devCfgControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.devCfgControl1.Location = new System.Drawing.Point(5, 5);
			this.devCfgControl1.Name = "devCfgControl1";
			this.devCfgControl1.Size = new System.Drawing.Size(272, 269);
			this.devCfgControl1.TabIndex = 1;
			// 
			// CP_AdvLayout_Edit
			// 
			this.AcceptButton = this.btOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(288, 340);
			this.ControlBox = false;
			this.Controls.Add(this.tabs);
			this.Controls.Add(this.pButtons);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CP_AdvLayout_Edit";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Edit Layout Properties";
			((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
			this.pButtons.ResumeLayout(false);
			this.tabs.ResumeLayout(false);
			this.tabGeneral.ResumeLayout(false);
			this.tabGeneral.PerformLayout();
			this.tabD3D.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		private Zalrafen.Config.DevCfgControl devCfgControl1;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		private System.Windows.Forms.TextBox tbDescription;
		private System.Windows.Forms.Label lScene;
		private System.Windows.Forms.PictureBox pbImage;
		private System.Windows.Forms.TextBox tbDisplayName;
		private System.Windows.Forms.Label lImage;
		private System.Windows.Forms.Button btScene;
		private System.Windows.Forms.TextBox tbScene;
		private System.Windows.Forms.Label lDescription;
		private System.Windows.Forms.Button btImage;
		private System.Windows.Forms.Label lDisplayName;
		private System.Windows.Forms.Panel pButtons;
		private TD.SandDock.TabControl tabs;
		private TD.SandDock.TabPage tabGeneral;
		private TD.SandDock.TabPage tabD3D;
	}
}
