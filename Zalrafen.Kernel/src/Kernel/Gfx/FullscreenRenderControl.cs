/*
 * Borderless, top-most form that a renderer draws into in fullscreen mode. Initialize shows the
 * form and stores the bounds of the device's virtual fullscreen screen, and OnResize keeps
 * snapping the window back to those bounds. While UsePaintEvents is on, WM_PAINT messages are
 * turned into RenderFrame events instead of normal painting. Alt+Enter, or Escape in designer
 * mode, raises ToggleFullscreen. The pointer setting is kept until the window exists and is
 * applied again on Load.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// Borderless top-most form used as the fullscreen render target.
	/// </summary>
	public class FullscreenRenderControl : 
        System.Windows.Forms.Form, IWindowedRenderControl, IRenderControl, IUsePaintEvents, IFSControl
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;
        /// <summary>
        /// When true, closing the form is cancelled and Escape also raises ToggleFullscreen.
        /// </summary>
        private bool designer;
		public FullscreenRenderControl(Form owner, bool designer) 
		{
            this.designer = designer;
			
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            if (owner != null)
                Owner = owner;

            this.Owner = owner;			
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        private bool usePaintEvents;

        /// <summary>
        /// If set to <c>true</c>, WndProc will recieve <c>WM_PAINT</c> windows messages and raise
        /// the <see cref="RenderFrame"/> event.  Makes the framework call <see cref="Control.SetStyle"/>
        /// to tell Windows that we <i>do</i> want to use the specified paint messages.
        /// </summary>
        public bool UsePaintEvents
        {
            get { return usePaintEvents; }
            set 
            { 
                usePaintEvents = value;
                // User painting is switched on only while paint events are in use, so that
                // WM_PAINT reaches WndProc and becomes RenderFrame.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, usePaintEvents); 
                // ResizeRedraw is always cleared, so a resize does not by itself invalidate and
                // repaint the form.
                SetStyle(ControlStyles.ResizeRedraw, false); 
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancel is set before base.OnClosing raises the Closing event, so Closing handlers
            // see it already set.
            if (designer) e.Cancel = true;
            base.OnClosing(e);
        }

        protected override void WndProc(ref Message m) 
        {
            if (usePaintEvents)
            {
                switch (m.Msg)
                {
                    // Returning here skips base.WndProc, so the default paint handling never runs;
                    // RenderFrame is raised with null event args.
                    case 0x000f: // WM_PAINT
                        if (RenderFrame != null) RenderFrame(this, null);
                        return;
                }
            }

            base.WndProc(ref m);
        }

        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            if (e.Modifiers == Keys.Menu) 
            {
                // disallow activiation of the "Alt" menu
                e.Handled = true;
            } 
            else if (e.Modifiers == Keys.Alt && e.KeyCode == Keys.Return || (designer && e.KeyCode == Keys.Escape))
            {
                // The condition reads as Alt+Return, or Escape in designer mode, because && binds
                // tighter than ||. Any exception thrown by a ToggleFullscreen handler is
                // swallowed, so the key press never throws out of OnKeyDown.
                e.Handled = true;
                try
                {
                    if (ToggleFullscreen != null) ToggleFullscreen(this, null); 
                }
                catch
                {
                }
            }
            else
            {
                base.OnKeyDown(e);
            }
        }

        public event System.EventHandler ToggleFullscreen;
        #region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(100, 100);
            this.ControlBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FullscreenRenderControl";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Zalrafen Renderer";
            this.TopMost = true;
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;

            this.Load += new System.EventHandler(this.FullscreenRenderControl_Load);
		}
		#endregion

        public void Initialize(DevCreateParams devParams)
        {
            Visible = true;
            // OnResize is called directly so the stored bounds are applied at once, without
            // waiting for a real resize.
            fsBounds = devParams.VirtualFSScreen.Bounds;
            OnResize( EventArgs.Empty );
        }

        Rectangle fsBounds;
        bool itsMe;
        protected override void OnResize(EventArgs e)
        {
            // itsMe blocks re-entry, because setting WindowState, Bounds and Size raises OnResize
            // again. The snap is skipped before the handle exists, while fsBounds is empty (before
            // Initialize), and while minimized. Forcing Normal undoes the Maximized state set in
            // InitializeComponent, so the explicit Bounds take effect.
            if( !itsMe && Created && !fsBounds.IsEmpty && WindowState != System.Windows.Forms.FormWindowState.Minimized )
            {
                itsMe = true;
                WindowState = System.Windows.Forms.FormWindowState.Normal;
                Bounds = fsBounds;
                Size = fsBounds.Size;
                itsMe = false;
            }

            base.OnResize( e );
        }

        public void Uninitialize()
        {
            // Only hides the form; fsBounds stays set, so the next resize still snaps to it.
            Visible = false;
        }

        public  Control GetOwner()
        {
            return Owner;
        }

        bool showPointer;
        public bool ShowPointer { set {
            showPointer = value;
            // Before the form is created the value is only stored; FullscreenRenderControl_Load
            // applies it later. A null Cursor clears the form's own cursor; otherwise
            // VRenderer.NULL_CURSOR is used.
            if( Created )
            {
                if( showPointer )
                    this.Cursor = null;
                else
                    this.Cursor = VRenderer.NULL_CURSOR;
            }
        } }

        private void FullscreenRenderControl_Load(object sender, EventArgs e)
        {
            this.ShowPointer = showPointer;
        }

        #region IWindowedRenderControl Members

        public event System.EventHandler RenderFrame;

        #endregion
    }
}
