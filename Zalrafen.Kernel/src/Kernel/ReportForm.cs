/*
 * Gathers an optional user name, message and system diagnostics for an error report in a fixed
 * modal dialog. The caller assigns the exception, shows the form, then reads the text properties
 * and the two XML documents. Pressing OK with the checkbox set fills both documents through
 * DxDiagDialog before the form closes. View Details shows the full exception text, and the text
 * properties read and write the text boxes directly.
 */
using System;
using System.Drawing;
using System.Resources;
using System.ComponentModel;
using System.Security.Principal;
using System.Windows.Forms;
using Zalrafen.Kernel.Sys;
using System.Xml;
using System.Xml.Serialization;

namespace Zalrafen.Kernel {
	/// <summary>
	/// Error report dialog. The caller sets Ex, shows the dialog, and after OK reads TxtUser,
	/// TxtMessage and the diagnostics documents.
	/// </summary>
	sealed internal class ReportForm : System.Windows.Forms.Form
	{
    private TextBox tbUser;
    private Label label1;
    private Label label2;
    /// <summary>
    /// Starts checked, so diagnostics are collected on OK unless the user clears it.
    /// </summary>
    private CheckBox cbSysInfo;
    private Button btCancel;
    private System.Windows.Forms.Button btOk;
    private System.Windows.Forms.TextBox tbMsg;
    private Button btDetails;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    private Exception _Ex;
    /// <summary>
    /// Written only through the out parameters in btOk_Click, so a second successful OK press on
    /// the same form replaces both documents.
    /// </summary>
    private XmlDocument capsDoc;
    private XmlDocument diagDoc;

    /// <summary>
    /// The controls exist only after InitializeComponent, so TxtUser and TxtMessage can be set
    /// right after construction and before the dialog is shown.
    /// </summary>
    public ReportForm()
		{
			InitializeComponent();
		}

    #region public data
    public Exception Ex
    {
      get { return _Ex; }
      set { _Ex = value; }
    }

    #endregion // public data

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      // On the finalizer path disposing is false, so the managed components container is left
      // alone and only the base class cleans up.
      if( disposing )
      {
        if(components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.tbUser = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.tbMsg = new System.Windows.Forms.TextBox();
      this.cbSysInfo = new System.Windows.Forms.CheckBox();
      this.btCancel = new System.Windows.Forms.Button();
      this.btOk = new System.Windows.Forms.Button();
      this.btDetails = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // tbUser
      // 
      this.tbUser.Location = new System.Drawing.Point(16, 32);
      this.tbUser.Name = "tbUser";
      this.tbUser.Size = new System.Drawing.Size(376, 20);
      this.tbUser.TabIndex = 0;
      // 
      // label1
      // 
      this.label1.Location = new System.Drawing.Point(16, 8);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(296, 23);
      this.label1.TabIndex = 1;
      this.label1.Text = "Zalrafen Forum Username or EMail Address (optional)";
      this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // label2
      // 
      this.label2.Location = new System.Drawing.Point(16, 64);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(224, 23);
      this.label2.TabIndex = 1;
      this.label2.Text = "Message (optional)";
      this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // tbMsg
      // 
      this.tbMsg.Location = new System.Drawing.Point(16, 88);
      this.tbMsg.MaxLength = 1000;
      this.tbMsg.Multiline = true;
      this.tbMsg.Name = "tbMsg";
      this.tbMsg.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.tbMsg.Size = new System.Drawing.Size(376, 104);
      this.tbMsg.TabIndex = 0;
      // 
      // cbSysInfo
      // 
      this.cbSysInfo.Checked = true;
      this.cbSysInfo.CheckState = System.Windows.Forms.CheckState.Checked;
      this.cbSysInfo.Location = new System.Drawing.Point(16, 208);
      this.cbSysInfo.Name = "cbSysInfo";
      this.cbSysInfo.Size = new System.Drawing.Size(208, 24);
      this.cbSysInfo.TabIndex = 2;
      this.cbSysInfo.Text = "Attach SystemDiagnostics (optional)";
      // 
      // btCancel
      // 
      this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btCancel.Location = new System.Drawing.Point(320, 208);
      this.btCancel.Name = "btCancel";
      this.btCancel.Size = new System.Drawing.Size(75, 23);
      this.btCancel.TabIndex = 3;
      this.btCancel.Text = "Cancel";
      this.btCancel.UseVisualStyleBackColor = true;
      // 
      // btOk
      // 
      this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.btOk.Location = new System.Drawing.Point(232, 208);
      this.btOk.Name = "btOk";
      this.btOk.Size = new System.Drawing.Size(75, 23);
      this.btOk.TabIndex = 3;
      this.btOk.Text = "Ok";
      this.btOk.UseVisualStyleBackColor = true;
      this.btOk.Click += new System.EventHandler(this.btOk_Click);
      // 
      // btDetails
      // 
      this.btDetails.Location = new System.Drawing.Point(320, 240);
      this.btDetails.Name = "btDetails";
      this.btDetails.Size = new System.Drawing.Size(75, 23);
      this.btDetails.TabIndex = 4;
      this.btDetails.Text = "View Details";
      this.btDetails.UseVisualStyleBackColor = true;
      this.btDetails.Click += new System.EventHandler(this.btDetails_Click);
      // 
      // ReportForm
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(408, 272);
      this.ControlBox = false;
      this.Controls.Add(this.btDetails);
      this.Controls.Add(this.btCancel);
      this.Controls.Add(this.cbSysInfo);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.tbUser);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.tbMsg);
      this.Controls.Add(this.btOk);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Name = "ReportForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Report Error";
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion

    /// <summary>
    /// Stays null unless OK was pressed with diagnostics checked and collection succeeded.
    /// </summary>
    public XmlDocument XmlCapsDoc
    {
      get { return capsDoc; }
    }
    public XmlDocument XmlDiagDoc
    {
      get { return diagDoc; }
    }


    public string TxtUser
    {
      get { return tbUser.Text; }
      set { tbUser.Text = value; }
    }

    public string TxtMessage
    {
      get { return tbMsg.Text; }
      set { tbMsg.Text = value; }
    }

    #region event handlers

    private void btOk_Click(object sender, EventArgs e)
    {
      // Diagnostics are gathered here, before the OK DialogResult closes the form. A failure is
      // only shown in a message box, and the dialog still closes with OK.
      if (cbSysInfo.Checked)
      {
        try
        {
            DxDiagDialog.GetDiagnostics(this, out capsDoc, out diagDoc);
        }
        catch (Exception x)
        {
          MessageBox.Show(x.Message);
        }
      }
    }

    private void btDetails_Click(object sender, EventArgs e)
    {
      // Details exist only when an exception was assigned.
      if (_Ex != null)
        MessageBox.Show(this, _Ex.ToString(), "Error Details", MessageBoxButtons.OK);
    }

        #endregion // event handlers
    }
}
