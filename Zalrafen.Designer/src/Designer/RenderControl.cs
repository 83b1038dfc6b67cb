/*
 * Hosts a WindowedRenderControl that fills the area beside a vertical tool strip docked on the
 * left, with a label laid over the render area. The constructor shows that label, carrying a mouse
 * hint, only in the Preview edition, and only when the machine's video output is neither in
 * preview mode nor DVI. Entering the control or the label with the mouse, or pressing a button on
 * either, gives keyboard focus to this control. RenderPane is a focusable panel that takes key
 * messages in PreProcessMessage and raises its own KeyDown and KeyUp for them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Repository;
using Zalrafen.License;




namespace Zalrafen.Designer
{
	// --- Render Panel ---------------------------

	internal class RenderControl : System.Windows.Forms.UserControl
	{

		#region Constructors and Destructors
		public RenderControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();


			if ( LicInfo.Edition == LicEdition.Preview) // Preview
			{
				// The label is docked to fill the render area and covers it completely. That is
				// why it is hidden whenever video is already shown some other way.
				if ( MachineConfig.CONFIG.VideoOut.Preview || MachineConfig.CONFIG.VideoOut.IsDVI)
				{
					this.label1.Visible = false;
				}
				else
				{
					this.label1.Visible = true;
					this.label1.Text = "Move mouse here\nto send keyboard commands";
				}
			}
			else
			{
				this.label1.Visible = false;
			}
		}
		#endregion
		#region Protected Methods

		protected override void OnLoad(EventArgs e)
		{
		}

		#endregion
		#region Clean Up

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tools = new System.Windows.Forms.ToolStrip();
			this.RC = new Zalrafen.Kernel.Gfx.WindowedRenderControl();
			this.label1 = new System.Windows.Forms.Label();
			this.RC.SuspendLayout();
			this.SuspendLayout();
			// 
			// tools
			// 
			this.tools.Dock = System.Windows.Forms.DockStyle.Left;
			this.tools.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.tools.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.VerticalStackWithOverflow;
			this.tools.Location = new System.Drawing.Point(0, 0);
			this.tools.Name = "tools";
			this.tools.Size = new System.Drawing.Size(26, 232);
			this.tools.TabIndex = 7;
			this.tools.Text = "toolStrip1";
			// 
			// RC
			// 
			this.RC.AutoScroll = true;
			this.RC.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(100)))), ((int)(((byte)(100)))), ((int)(((byte)(110)))));
			this.RC.Controls.Add(this.label1);
			this.RC.Dock = System.Windows.Forms.DockStyle.Fill;
			this.RC.Location = new System.Drawing.Point(26, 0);
			this.RC.Name = "RC";
			this.RC.Size = new System.Drawing.Size(468, 232);
			this.RC.TabIndex = 6;
			this.RC.UsePaintEvents = false;
			// 
			// label1
			// 
			this.label1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(100)))), ((int)(((byte)(100)))), ((int)(((byte)(110)))));
			this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.label1.ForeColor = System.Drawing.SystemColors.Control;
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(468, 232);
			this.label1.TabIndex = 1;
			this.label1.Text = "Broadcast Text";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.label1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.renderWindow_Focus);
			this.label1.MouseEnter += new System.EventHandler(this.RenderControl_MouseEnter);
			// 
			// RenderControl
			// 
			this.AutoScroll = true;
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(100)))), ((int)(((byte)(100)))), ((int)(((byte)(110)))));
			this.Controls.Add(this.RC);
			this.Controls.Add(this.tools);
			this.Name = "RenderControl";
			this.Size = new System.Drawing.Size(494, 232);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.renderWindow_Focus);
			this.MouseEnter += new System.EventHandler(this.RenderControl_MouseEnter);
			this.RC.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ToolStrip tools;
		/// <summary>
		/// Gives other code access to the left-docked tool strip. Its items are not created in this
		/// class.
		/// </summary>
		internal System.Windows.Forms.ToolStrip GetTools() { return tools; }

		private WindowedRenderControl RC;

		#region Properties

		public System.Windows.Forms.Control RenderPane
		{
			// Returns whatever control the hosted WindowedRenderControl reports as its drawing
			// surface, not this control.
			get { return RC.GetRenderControl(); }
		}

		#endregion

		/// <summary>
		/// Wired to MouseDown on both the label and this control, so a click anywhere in the panel
		/// takes focus.
		/// </summary>
		private void renderWindow_Focus (object sender, MouseEventArgs e)
		{
			this.Focus();
		}

		/// <summary>
		/// Focusing on mouse enter means a user only has to move the pointer here before typing,
		/// which matches the label's hint.
		/// </summary>
		private void RenderControl_MouseEnter (object sender, EventArgs e)
		{
			this.Focus();
		}

	}


	// --- Render Pane -------------------------------
	internal class RenderPane : System.Windows.Forms.Panel
	{
		public RenderPane()
		{
			// Without the Selectable style the panel cannot take focus, and so it would receive no
			// key messages to preprocess.
			this.SetStyle(ControlStyles.Selectable, true);
		}

		public override bool PreProcessMessage(ref System.Windows.Forms.Message msg)
		{
			int message = msg.Msg;
			switch (message)
			{
				case 256:
				case 260:
					// The key code comes from WParam and is combined with the modifiers held at
					// that moment. For example, A pressed with Shift held gives Keys.A |
					// Keys.Shift. Returning true marks the message as handled, so no further key
					// processing sees it.
					this.OnKeyDown(new KeyEventArgs(((Keys)(int)msg.WParam) | Control.ModifierKeys));
					return true;

				case 257:
				case 261:
					this.OnKeyUp(new KeyEventArgs(((Keys)(int)msg.WParam) | Control.ModifierKeys));
					return true;

				// These codes, and any other message, fall through to the base handling unchanged.
				case 258:
				case 259:
				case 262:
				case 263:
				case 264:
				case 265:
				case 266:
				case 267:
				case 268:
				case 269:
				case 270:
				case 271:
				case 272:
					return base.PreProcessMessage(ref msg);
			}
			return base.PreProcessMessage(ref msg);
		}
	}
}
