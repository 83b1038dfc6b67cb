/*
 * Edits a project description held in a CFG_Description object through a multiline text box that
 * fills the control. Activate stores the object and copies its Description into the box. Reset
 * lets the object restore its own default and then refreshes the box. Deactivate writes the box
 * text back and returns the same object, so Activate has to come first.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using static Zalrafen.Kernel.Sys.ProjectConfig;

namespace Zalrafen.Designer
{
	[Description("The Project Description should contain a few lines of text describing your project to improve collaborative work and archiving")]
	public class CP_ProjectDesc : System.Windows.Forms.UserControl, Zalrafen.Kernel.IConfigEditor
	{
		private System.Windows.Forms.TextBox tbDesc;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public CP_ProjectDesc()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null ) 
			{
				components.Dispose();
			}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tbDesc = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// tbDesc
			// 
			this.tbDesc.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tbDesc.Location = new System.Drawing.Point(0, 0);
			this.tbDesc.Multiline = true;
			this.tbDesc.Name = "tbDesc";
			this.tbDesc.Size = new System.Drawing.Size(272, 248);
			this.tbDesc.TabIndex = 0;
			this.tbDesc.Text = "";
			// 
			// CP_ProjectDesc
			// 
			this.Controls.Add(this.tbDesc);
			this.Name = "CP_ProjectDesc";
			this.Size = new System.Drawing.Size(272, 248);
			this.ResumeLayout(false);

		}
		#endregion

		#region IConfigEditor Members

		CFG_Description cfgDescription;

		public void Activate(object data)
		{
			// The is test also fails for null, so a null argument is rejected as well as any other
			// type.
			if ( !(data is CFG_Description) )
				throw new ArgumentException("No Config Data");
			cfgDescription = (CFG_Description)data;

			UpdateAll();
		}

		public void Reset()
		{
			// Before any Activate there is nothing to reset, so the call does nothing.
			if (cfgDescription == null) return;
			cfgDescription.Reset();
			UpdateAll();
		}

		public object Deactivate()
		{
			// This needs an earlier Activate, and typing in the box reaches the config object only
			// at this point.
			cfgDescription.Description = tbDesc.Text;

			return cfgDescription;
		}

		#endregion


		private void UpdateAll()
		{
			tbDesc.Text = cfgDescription.Description;
		}

	}
}
