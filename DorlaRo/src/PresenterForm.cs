/*
 * Hosts a render control in a window and, when broadcast features are licensed and the broadcast
 * log window is not switched off, rebuilds the layout around it with a license status strip and a
 * log view. Without video preview the render area shrinks to a header image with a project icon;
 * with preview, a splitter separates the render area from the log. Minimizing hides the window
 * behind a tray icon and turns broadcast preview off, and double-clicking the icon restores it.
 * Closing is cancelled under broadcast features unless close is requested three times in quick
 * succession.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;

using Zalrafen.Kernel;

namespace DorlaRo
{
	public class PresenterForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		internal Zalrafen.Kernel.Gfx.WindowedRenderControl winRenderControl;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private Zalrafen.Kernel.VLogView logView;

        private PictureBox projectPB = null;

        /// <summary>
        /// Has no effect unless the constructor built projectPB, which happens only in the
        /// broadcast log-window layout; the first image set also makes the icon visible.
        /// </summary>
        public Bitmap ProjectImage
        {
            set
            {
                if (projectPB != null)
                {
                    projectPB.Image = value;
                    projectPB.Visible = true;
                }
            }
        }
#region Window Code
		public PresenterForm()
		{
			//
			// Required for Windows Form Designer support
			//
			
			InitializeComponent();

            // When this is false the form keeps the plain layout from InitializeComponent, with
            // the render control filling the window.
            if(Zalrafen.License.LicInfo.BroadcastFeatures && !StartUp.NoBroadcastLogWindow)
            {
    			// Nice little status strip with license info:
    			this.SuspendLayout();
    		
    			System.Windows.Forms.StatusStrip ss = new System.Windows.Forms.StatusStrip();
    			ss.Dock = System.Windows.Forms.DockStyle.Bottom;
    			ToolStripStatusLabel item = new ToolStripStatusLabel();
    			item.Text = Zalrafen.License.LicInfo.GetProductString(this);
    			ss.Items.Add(item);
    			this.Controls.Add(ss);
    			this.Controls.SetChildIndex(ss, 0);
    			
    			// LogWindow in the middle

    			VLog.MaxLevel = VLevel.Debug;
    			logView = new VLogView();
    			logView.GridLines = true;
    			logView.Level = VLevel.Debug;
    			logView.Dock = DockStyle.Fill;
    			
    			// Switches the render control from Fill to Top so the log view, which is docked
    			// Fill, takes the remaining space.
    			winRenderControl.Dock = DockStyle.Top;
    			winRenderControl.AutoScroll = false;
    			this.Controls.Add(logView);
    			this.Controls.SetChildIndex(logView, 0);
    			this.ResumeLayout();

    			MinimizeBox = true;
    			MaximizeBox = true;

    			winRenderControl.BackColor = Color.DarkGray;
                winRenderControl.UsePaintEvents = false;

                PictureBox pb = new PictureBox();
    			// The header image's size sets the picture box size and, below, the render control
    			// height, so the header strip fits it exactly.
    			pb.Image = Image.FromStream(typeof(PresenterForm).Assembly.GetManifestResourceStream("bchdr.png"));
    			pb.Location = new Point(0,0);
    			pb.Size = pb.Image.Size;
                pb.MouseEnter += new EventHandler(pb_MouseEnter);

                winRenderControl.Height = pb.Height;

                projectPB = new PictureBox();
                projectPB.Size = new Size(48, 48);
                // Places the 48x48 icon at the header's right edge, centred vertically; for a
                // 600x64 header it lands at (552, 8).
                projectPB.Location = new Point(pb.Size.Width - 48, (pb.Height - 48) / 2);
                projectPB.Visible = false;

                if (Zalrafen.Kernel.Sys.MachineConfig.CONFIG.VideoOut.Preview == false)
                {
                    // Broadcast control, put it on the control
                    winRenderControl.Controls.Add(projectPB);

                    winRenderControl.Controls.Add(pb);
                    winRenderControl.Controls.SetChildIndex(winRenderControl.Controls[0], 2);
                    // The width is the header width plus 40, and the same size is used as the
                    // minimum so the window cannot shrink below the header.
                    this.Size = new Size(pb.Size.Width + 40, 264);
                    this.MinimumSize = new Size(pb.Size.Width + 40, 264);

                    winRenderControl.BackColor = Color.White;
                }
                else
                {
                    Splitter splitter = new Splitter();
                    splitter.Dock = DockStyle.Bottom;
                    logView.Dock = DockStyle.Bottom;
        			winRenderControl.Dock = DockStyle.Fill;
        			winRenderControl.MinimumSize = new Size(16, 16);
                    
        			// Controls are re-added in this order because WinForms docks the last-added
        			// control first: the status strip takes the bottom edge, the log view sits
        			// above it, the splitter sits just above the log so it can resize it, and the
        			// render control fills the rest.
        			Controls.Clear();
        			Controls.Add(winRenderControl);
        			Controls.Add(splitter);
        			Controls.Add(logView);
        			logView.Height = 100;
        		    Controls.Add(ss);
                    this.ClientSize = new Size(800, 600);
                }
    			
    			// Sends VLog output to this view from now on.
    			VLog.SetLogView(this.logView);
    			System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.High;
    			
    			this.ResumeLayout(true);
            }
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

        private void PresenterForm_Load(object sender, EventArgs e)
        {
            if (Zalrafen.License.LicInfo.BroadcastFeatures)
            {
                if (!StartUp.NoBroadcastLogWindow)
                {
                    // A form that starts minimized shows only its tray icon.
                    notifyIcon.Visible = this.WindowState == FormWindowState.Minimized;
                    this.Visible = this.WindowState != FormWindowState.Minimized;
                }
                notifyIcon.Text = this.Text;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            if (Zalrafen.License.LicInfo.BroadcastFeatures)
            {
                if (!StartUp.NoBroadcastLogWindow)
                {
                    notifyIcon.Visible = this.WindowState == FormWindowState.Minimized;
                    this.Visible = this.WindowState != FormWindowState.Minimized;

                    // Broadcast preview stays off for as long as the window is minimized.
                    Zalrafen.Kernel.Sys.Broadcast.BroadcastManager.DisablePreview = (this.WindowState == FormWindowState.Minimized);
                }
            }
            base.OnResize(e);
        }

		private void notifyIcon_DoubleClick(object sender, System.EventArgs e)
		{
			if(Zalrafen.License.LicInfo.BroadcastFeatures && !StartUp.NoBroadcastLogWindow)
			{
				this.Visible = true;
				this.WindowState = FormWindowState.Normal;
			}
		}

		private void PresenterForm_TextChanged(object sender, System.EventArgs e)
		{
			if(Zalrafen.License.LicInfo.BroadcastFeatures)
			{
				notifyIcon.Text = this.Text;
			}
		}

		/// <summary>
		/// Returns the inner control from GetRenderControl rather than the wrapper field.
		/// </summary>
		public Control WinRenderControl { get { return winRenderControl.GetRenderControl(); } }

		public event EventHandler ToggleFullscreen;

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// KeyPreview is set in InitializeComponent, so the form sees Alt+Enter before child
			// controls do; exceptions thrown by ToggleFullscreen handlers are swallowed.
			if(e.Modifiers == Keys.Alt && e.KeyCode == Keys.Return)
			{
				e.Handled = true;
				try
				{
					if(this.ToggleFullscreen != null)
						ToggleFullscreen(this, null);
				}
				catch
				{
				}
			}
			else
				base.OnKeyDown(e);
		}

		/// <summary>
		/// The three most recent close attempts, shifted left on each attempt; until set they hold
		/// DateTime's default value, so the first two attempts can never close the form.
		/// </summary>
		private DateTime close1, close2, close3;
		private bool tripleWarning = false;
		private void PresenterForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (Zalrafen.License.LicInfo.BroadcastFeatures)
			{
				e.Cancel = true;
			    close1 = close2;
		        close2 = close3;
		        close3 = DateTime.Now;

				// Close attempts at 0.0, 0.4 and 0.8 seconds give gaps of 0.4 and 0.4, so the
				// third attempt closes the form; any gap of one second or more keeps it open.
				if ((close3 - close2).TotalSeconds < 1 && (close2 - close1).TotalSeconds < 1)
				{
					e.Cancel = false;
				}
				else
				{
					// The hint is logged only the first time a close is refused.
					if (tripleWarning == false) VLog.Warning("Main", "Triple click on close button to close Zalrafen");
					tripleWarning = true;
				}
			}
		}
#endregion //  Window Code

        #region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PresenterForm));
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.winRenderControl = new Zalrafen.Kernel.Gfx.WindowedRenderControl();
			this.SuspendLayout();
			// 
			// notifyIcon
			// 
			this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
			this.notifyIcon.Text = "notifyIcon";
			this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
			// 
			// winRenderControl
			// 
			this.winRenderControl.AutoScroll = true;
			this.winRenderControl.BackColor = System.Drawing.Color.DimGray;
			this.winRenderControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.winRenderControl.Location = new System.Drawing.Point(0, 0);
			this.winRenderControl.Name = "winRenderControl";
			this.winRenderControl.Size = new System.Drawing.Size(671, 424);
			this.winRenderControl.TabIndex = 0;
			this.winRenderControl.UsePaintEvents = true;
			// 
			// PresenterForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(671, 424);
			this.Controls.Add(this.winRenderControl);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.Name = "PresenterForm";
			this.ShowInTaskbar = false;
			this.Text = "DorlaRo";
			this.Load += new System.EventHandler(this.PresenterForm_Load);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.PresenterForm_Closing);
			this.TextChanged += new System.EventHandler(this.PresenterForm_TextChanged);
			this.ResumeLayout(false);

		}
		#endregion

        // Mouse Enter event
        private void pb_MouseEnter(object sender, EventArgs e)
        {
            // Hovering over the header image gives focus to the render control.
            winRenderControl.DoFocus();
        }
    }
}
