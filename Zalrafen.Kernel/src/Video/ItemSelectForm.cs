/*
 * Dialog that lets the user pick one or more items from a list and confirm with Add or Cancel.
 * SetItems fills the list and resets the selection, the selection handler keeps Add enabled only
 * while something is selected, and GetItems copies whatever is selected when it is called.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Video
{
	public class ItemSelectForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox listBox1;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel btPanel;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btAdd;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ItemSelectForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		public void SetItems(Array items)
		{
			listBox1.BeginUpdate();
			listBox1.Items.Clear();
			foreach(object o in items)
				listBox1.Items.Add(o);

			listBox1.EndUpdate();
			// Clearing the selection and disabling Add leaves nothing to confirm until the user
			// selects an item.
			listBox1.SelectedIndex = -1;
			btAdd.Enabled = false;
		}

		public object[] GetItems()
		{
			// Returns a new array of the selected items; an empty selection gives an empty array.
			object[] list = new object[listBox1.SelectedItems.Count];
			listBox1.SelectedItems.CopyTo(list, 0);
			return list;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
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
			this.listBox1 = new System.Windows.Forms.ListBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.btPanel = new System.Windows.Forms.Panel();
			this.btCancel = new System.Windows.Forms.Button();
			this.btAdd = new System.Windows.Forms.Button();
			this.panel1.SuspendLayout();
			this.btPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// listBox1
			// 
			this.listBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listBox1.Location = new System.Drawing.Point(8, 8);
			this.listBox1.Name = "listBox1";
			this.listBox1.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.listBox1.Size = new System.Drawing.Size(256, 173);
			this.listBox1.TabIndex = 0;
			this.listBox1.DoubleClick += new System.EventHandler(this.listBox1_DoubleClick);
			this.listBox1.SelectedIndexChanged += new System.EventHandler(this.listBox1_SelectedIndexChanged);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.listBox1);
			this.panel1.Controls.Add(this.btPanel);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.DockPadding.All = 8;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(272, 222);
			this.panel1.TabIndex = 1;
			// 
			// btPanel
			// 
			this.btPanel.Controls.Add(this.btCancel);
			this.btPanel.Controls.Add(this.btAdd);
			this.btPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.btPanel.Location = new System.Drawing.Point(8, 182);
			this.btPanel.Name = "btPanel";
			this.btPanel.Size = new System.Drawing.Size(256, 32);
			this.btPanel.TabIndex = 2;
			// 
			// btCancel
			// 
			this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btCancel.Location = new System.Drawing.Point(180, 8);
			this.btCancel.Name = "btCancel";
			this.btCancel.TabIndex = 1;
			this.btCancel.Text = "Cancel";
			// 
			// btAdd
			// 
			this.btAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btAdd.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btAdd.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btAdd.Location = new System.Drawing.Point(100, 8);
			this.btAdd.Name = "btAdd";
			this.btAdd.TabIndex = 1;
			this.btAdd.Text = "Add";
			// 
			// ItemSelectForm
			// 
			this.AcceptButton = this.btAdd;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(272, 222);
			this.ControlBox = false;
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "ItemSelectForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Select Video Input Devices";
			this.panel1.ResumeLayout(false);
			this.btPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void listBox1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Runs on every selection change, so Add follows the selection count.
			btAdd.Enabled = (listBox1.SelectedItems.Count > 0);
		}

		private void listBox1_DoubleClick(object sender, System.EventArgs e)
		{
			// A double-click confirms like Add, but only when a selection exists; otherwise it
			// does nothing.
			if(listBox1.SelectedItems.Count > 0)
			{
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
		}
	}
}
