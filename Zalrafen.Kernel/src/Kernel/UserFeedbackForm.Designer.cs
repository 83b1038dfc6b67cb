namespace Zalrafen.Kernel
{
	partial class UserFeedbackForm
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

		private void InitializeComponent()
		{
			System.Windows.Forms.Panel pBottom;
			System.ComponentModel.ComponentResourceManager resources = new Zalrafen.License.Names.NamesComponentResourceManager(typeof(UserFeedbackForm));
			this.privacyPolicyLink = new System.Windows.Forms.LinkLabel();
			this.btSend = new System.Windows.Forms.Button();
			this.lType = new System.Windows.Forms.Label();
			this.cbType = new System.Windows.Forms.ComboBox();
			this.tbEmail = new System.Windows.Forms.TextBox();
			this.tbMessage = new System.Windows.Forms.TextBox();
			this.pCenter = new System.Windows.Forms.Panel();
			pBottom = new System.Windows.Forms.Panel();
			System.Windows.Forms.Button btCancel = new System.Windows.Forms.Button();
			System.Windows.Forms.Label lEmail = new System.Windows.Forms.Label();
			System.Windows.Forms.Label lMessage = new System.Windows.Forms.Label();
			System.Windows.Forms.Panel pTop = new System.Windows.Forms.Panel();
			pBottom.SuspendLayout();
			pTop.SuspendLayout();
			this.pCenter.SuspendLayout();
			this.SuspendLayout();
			// 
			// pBottom
			// 
			pBottom.Controls.Add(this.privacyPolicyLink);
			pBottom.Controls.Add(this.btSend);
			pBottom.Controls.Add(btCancel);
			resources.ApplyResources(pBottom, "pBottom");
			pBottom.Name = "pBottom";
			// 
			// privacyPolicyLink
			// 
			resources.ApplyResources(this.privacyPolicyLink, "privacyPolicyLink");
			this.privacyPolicyLink.Name = "privacyPolicyLink";
			this.privacyPolicyLink.TabStop = true;
			this.privacyPolicyLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.privacyPolicyLink_LinkClicked);
			// 
			// btSend
			// 
			resources.ApplyResources(this.btSend, "btSend");
			this.btSend.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btSend.Name = "btSend";
			this.btSend.UseVisualStyleBackColor = true;
			// 
			// btCancel
			// 
			resources.ApplyResources(btCancel, "btCancel");
			btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			btCancel.Name = "btCancel";
			btCancel.UseVisualStyleBackColor = true;
			// 
			// lType
			// 
			resources.ApplyResources(this.lType, "lType");
			this.lType.Name = "lType";
			// 
			// cbType
			// 
			resources.ApplyResources(this.cbType, "cbType");
			this.cbType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbType.FormattingEnabled = true;
			this.cbType.Items.AddRange(new object[] {
				resources.GetString("cbType.Items"),
				resources.GetString("cbType.Items1"),
				resources.GetString("cbType.Items2"),
				resources.GetString("cbType.Items3"),
				resources.GetString("cbType.Items4")});
			this.cbType.Name = "cbType";
			this.cbType.SelectedIndexChanged += new System.EventHandler(this.cbType_SelectedIndexChanged);
			// 
			// lEmail
			// 
			resources.ApplyResources(lEmail, "lEmail");
			lEmail.Name = "lEmail";
			// 
			// tbEmail
			// 
			resources.ApplyResources(this.tbEmail, "tbEmail");
			this.tbEmail.Name = "tbEmail";
			// 
			// lMessage
			// 
			resources.ApplyResources(lMessage, "lMessage");
			lMessage.Name = "lMessage";
			// 
			// tbMessage
			// 
			this.tbMessage.AcceptsReturn = true;
			this.tbMessage.AcceptsTab = true;
			resources.ApplyResources(this.tbMessage, "tbMessage");
			this.tbMessage.Name = "tbMessage";
			this.tbMessage.TextChanged += new System.EventHandler(this.tbMessage_TextChanged);
			// 
			// pTop
			// 
			pTop.Controls.Add(this.tbEmail);
			pTop.Controls.Add(lEmail);
			pTop.Controls.Add(this.cbType);
			pTop.Controls.Add(this.lType);
			resources.ApplyResources(pTop, "pTop");
			pTop.Name = "pTop";
			// 
			// pCenter
			// 
			this.pCenter.Controls.Add(this.tbMessage);
			this.pCenter.Controls.Add(lMessage);
			resources.ApplyResources(this.pCenter, "pCenter");
			this.pCenter.Name = "pCenter";
			// 
			// UserFeedbackForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ControlBox = false;
			this.Controls.Add(this.pCenter);
			this.Controls.Add(pTop);
			this.Controls.Add(pBottom);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UserFeedbackForm";
			this.ShowInTaskbar = false;
			pBottom.ResumeLayout(false);
			pBottom.PerformLayout();
			pTop.ResumeLayout(false);
			pTop.PerformLayout();
			this.pCenter.ResumeLayout(false);
			this.pCenter.PerformLayout();
			this.ResumeLayout(false);
		}

		private System.Windows.Forms.ComboBox cbType;
		private System.Windows.Forms.TextBox tbEmail;
		private System.Windows.Forms.TextBox tbMessage;
		private System.Windows.Forms.Button btSend;
		private System.Windows.Forms.LinkLabel privacyPolicyLink;
		private System.Windows.Forms.Label lType;
		private System.Windows.Forms.Panel pCenter;
	}
}
