/*
 * Dialog that checks a module's external items for remote stub generation and can write a stub
 * assembly to a chosen folder. The constructor collects the module's externals once. On load,
 * those externals go through the generator's check: each reported problem is appended to the text
 * box, and a count line follows. Saving reuses the same externals for generation.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
	public class RemoteStubCheck : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox messages;
		private System.Windows.Forms.Panel bPanel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button bClose;
		private VModule module;
		private System.Windows.Forms.Button bSaveDLL;
		private Syncfusion.Windows.Forms.FolderBrowser folderBrowser1;
		private VExternalCollection externals;

		public RemoteStubCheck(VModule module)
		{
			this.module = module;
			// Collected before the form is built and kept in a field, so the check on load and the
			// later save both use the same set.
			this.externals = module.CollectExternals();
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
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
			this.components = new System.ComponentModel.Container();
			this.messages = new System.Windows.Forms.TextBox();
			this.bPanel = new System.Windows.Forms.Panel();
			this.bClose = new System.Windows.Forms.Button();
			this.bSaveDLL = new System.Windows.Forms.Button();
			this.folderBrowser1 = new Syncfusion.Windows.Forms.FolderBrowser(this.components);
			this.bPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// messages
			// 
			this.messages.Dock = System.Windows.Forms.DockStyle.Fill;
			this.messages.Location = new System.Drawing.Point(0, 0);
			this.messages.Multiline = true;
			this.messages.Name = "messages";
			this.messages.Size = new System.Drawing.Size(584, 278);
			this.messages.TabIndex = 0;
			this.messages.Text = "";
			// 
			// bPanel
			// 
			this.bPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.bSaveDLL,
																				 this.bClose});
			this.bPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.bPanel.Location = new System.Drawing.Point(0, 278);
			this.bPanel.Name = "bPanel";
			this.bPanel.Size = new System.Drawing.Size(584, 40);
			this.bPanel.TabIndex = 1;
			// 
			// bClose
			// 
			this.bClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.bClose.Location = new System.Drawing.Point(504, 8);
			this.bClose.Name = "bClose";
			this.bClose.TabIndex = 0;
			this.bClose.Text = "Close";
			this.bClose.Click += new System.EventHandler(this.bClose_Click);
			// 
			// bSaveDLL
			// 
			this.bSaveDLL.Location = new System.Drawing.Point(8, 8);
			this.bSaveDLL.Name = "bSaveDLL";
			this.bSaveDLL.Size = new System.Drawing.Size(96, 23);
			this.bSaveDLL.TabIndex = 1;
			this.bSaveDLL.Text = "Save Stub DLL";
			this.bSaveDLL.Click += new System.EventHandler(this.bSaveDLL_Click);
			// 
			// folderBrowser1
			// 
			this.folderBrowser1.Description = "Select Folder for Assembly";
			this.folderBrowser1.StartLocation = Syncfusion.Windows.Forms.FolderBrowserFolder.Desktop;
			this.folderBrowser1.Style = Syncfusion.Windows.Forms.FolderBrowserStyles.RestrictToFilesystem;
			// 
			// RemoteStubCheck
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(584, 318);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.messages,
																		  this.bPanel});
			this.Name = "RemoteStubCheck";
			this.Text = "Remote Stub";
			this.Load += new System.EventHandler(this.RemoteStubCheck_Load);
			this.bPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void RemoteStubCheck_Load(object sender, System.EventArgs e)
		{
			messages.Clear();
			VRemotingStubGenerator gen = new VRemotingStubGenerator();
			int errors, warnings;
			// Error runs for each reported issue during Check, so every issue line comes before
			// the totals.
			gen.Check(this.externals, new VStubErrorHandler(Error), out errors, out warnings);
			messages.AppendText(string.Format("{0} Errors, {1} Warnings", errors, warnings));
		}

		private void Error(object sender, VStubErrorEventArgs e)
		{
			// The text comes from the event args' string form.
			messages.AppendText(string.Format("{0}\r\n", e));
		}

		private void bClose_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void bSaveDLL_Click(object sender, System.EventArgs e)
		{
			if (folderBrowser1.ShowDialog() == DialogResult.OK)
			{
				VRemotingStubGenerator gen = new VRemotingStubGenerator();
				Hashtable dictEnumMap;
				Type type;
				// The enum map and type outputs are discarded here.
				gen.Generate(this.module, this.externals, out dictEnumMap, out type, folderBrowser1.DirectoryPath);
			}
		}
	}
}
