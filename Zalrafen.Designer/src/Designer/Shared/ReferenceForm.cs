/*
 * A borderless strip form that shows a "Reference" check box and a "Home" button pinned to its
 * top-right corner. Setup moves both controls, CBEnabled switches them on or off together, and
 * clicking Home raises HomeClicked.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Designer.Shared
{
	public class ReferenceForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.CheckBox cbReference;
		private System.Windows.Forms.Button btHome;
		private System.ComponentModel.Container components = null;

		public ReferenceForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Keeps width pixels plus a 6-pixel gap free at the right edge and places the check box
		/// 108 pixels left of that spot. With Width 240, width 20 and the box 96 wide:
		/// 240-20-6-108-96 = 10.
		/// </summary>
		public void Setup(int width)
		{
			cbReference.Location = new Point(Width - width - 6 - 108 - cbReference.Width, 0);
			btHome.Location = new Point(Width - width - 6 - btHome.Width, 0);
		}

		public bool CBEnabled
		{
			get
			{
				return cbReference.Enabled;
			}
			set
			{
				cbReference.Enabled = value;
				btHome.Enabled = value;
				// Disabling also clears the check, so CBChecked reads false while the controls are
				// off.
				if(!value)
					cbReference.Checked = false;
			}
		}

		public bool CBChecked
		{
			get
			{
				return cbReference.Checked;
			}
			set
			{
				cbReference.Checked = value;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
			this.cbReference = new System.Windows.Forms.CheckBox();
			this.btHome = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// cbReference
			// 
			this.cbReference.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.cbReference.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.cbReference.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbReference.Location = new System.Drawing.Point(65, 0);
			this.cbReference.Name = "cbReference";
			this.cbReference.Size = new System.Drawing.Size(96, 24);
			this.cbReference.TabIndex = 0;
			this.cbReference.Text = "Reference";
			this.cbReference.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// btHome
			// 
			this.btHome.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.btHome.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btHome.Location = new System.Drawing.Point(165, 0);
			this.btHome.Name = "btHome";
			this.btHome.TabIndex = 1;
			this.btHome.Text = "Home";
			this.btHome.Click += new System.EventHandler(this.btHome_Click);
			// 
			// ReferenceForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(240, 24);
			this.Controls.Add(this.btHome);
			this.Controls.Add(this.cbReference);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "ReferenceForm";
			this.Text = "ReferenceForm";
			this.ResumeLayout(false);

		}
		#endregion

		private void btHome_Click(object sender, EventArgs e)
		{
			// Handlers receive null as the EventArgs.
			if(HomeClicked != null)
				HomeClicked(this, null);
		}

		public event EventHandler HomeClicked;
	}
}
