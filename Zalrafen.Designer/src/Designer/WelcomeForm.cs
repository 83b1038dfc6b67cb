/*
 * Shows a borderless welcome screen that is drawn entirely into an off-screen 32-bit ARGB bitmap
 * and pushed to a layered window, so it has per-pixel transparency. Mouse moves, presses and
 * releases update the hover and pressed state, and each change calls Draw. Draw repaints the
 * bitmap and recomputes the hit rectangles that the mouse handlers test against. The static
 * Display method shows the dialog only in the free edition, and only while a per-user registry
 * value is below 1. It reads the dialog's result afterwards to store the opt-out or start the
 * intro video.
 */
namespace Zalrafen.Designer
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class WelcomeForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Owns the tooltip, so disposing it in Dispose also releases the tooltip.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ToolTip toolTip1;
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.SuspendLayout();
			// 
			// WelcomeForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6, 13);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(117, 140);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WelcomeForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "";
			this.ShowInTaskbar = false;
			this.ResumeLayout(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) 
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		private const string DISABLE_TEXT = "Don't show this screen again!";
		private const string VLC_TEXT = "Enable Learning Center";
        
		private const int WIDTH = 570;
		private const int HEIGHT = 700;
        
		private const int INTRO_Y = 206;
		private const int INTRO_TEXT = 26;
		private const int START_Y = 430;
		private const int DISABLE_Y = 570;
		private const int VLC_Y = 500;
		private const int WELCOME_VERSION = 1;
		
		/// <summary>
		/// Stays 0 when the form is closed with Escape; 1 means the intro area was clicked and 2
		/// the start area.
		/// </summary>
		private int result = 0;
		private bool disable = false;
		private bool vlc = false;

		public int Result
		{
			get { return this.result;	}
		}

		public bool Disable
		{
			get { return this.disable; }
		}

		public bool VLC
		{
			get { return this.vlc; }
			// Redraws at once so the layered window reflects the new value without waiting for a
			// mouse event.
			set { this.vlc = value; Draw(); }
		}


		/// <summary>
		/// Area codes shared by the mouse handlers and Draw: 0 none, 1 intro, 2 start, 3 disable, 4
		/// the learning-center area; over is the area under the cursor and mouse the area pressed
		/// with the left button.
		/// </summary>
		private int over = 0;
		private int mouse = 0;
		System.Drawing.Image windowImage;

		System.Drawing.Rectangle introButton;
		System.Drawing.Rectangle startButton;
		System.Drawing.Rectangle disableButton;
		System.Drawing.Rectangle vlcButton;

		private StringFormat stringFormat;

		#region WIN32 UpdateLayeredWindow

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
        public struct POINT
        {
			public int x;
			public int y;

			public POINT(int x, int y)
			{
				this.x = x;
				this.y = y;
			}
		}

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible"), CLSCompliant(false)]
		public struct SIZE
		{
			public int cx;
			public int cy;

			public SIZE(int cx, int cy)
			{
				this.cx = cx;
				this.cy = cy;
			}
		}

        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		public static extern IntPtr GetDC(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling=true)]
		public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		public static extern bool DeleteDC(IntPtr hdc);
        [System.Runtime.InteropServices.DllImport("gdi32.dll", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		public static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [System.Runtime.InteropServices.DllImport("gdi32.dll", ExactSpelling=true)]
		public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [System.Runtime.InteropServices.DllImport("gdi32.dll", ExactSpelling=true, SetLastError=true)]
		public static extern bool DeleteObject(IntPtr hObject);
        
        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling=true, SetLastError=true)]
		public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize, IntPtr hdcSrc, ref POINT pprSrc, Int32 crKey, ref Int32 pblend, Int32 dwFlags);
#endregion

		#region Form Methods

		public WelcomeForm()
		{
			this.InitializeComponent();
			// Replaces the designer size with WIDTH x HEIGHT before the bitmap is created, so the
			// bitmap matches the area Draw paints.
			this.ClientSize = new Size(WIDTH, HEIGHT);
			
			this.SetStyle(ControlStyles.UserPaint, true);
			this.SetStyle(ControlStyles.DoubleBuffer, true);
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);

			this.stringFormat = (StringFormat) StringFormat.GenericTypographic.Clone();
			this.stringFormat.Alignment = StringAlignment.Center;
			this.stringFormat.LineAlignment = StringAlignment.Center;
   
			this.windowImage = new Bitmap(
				this.ClientSize.Width, 
				this.ClientSize.Height, 
				System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			
			// UpdateLayeredWindow reads this.Handle, so this first draw also forces the window
			// handle to be created.
			this.Draw();
		}

		protected override System.Windows.Forms.CreateParams CreateParams
		{
			get 
			{
				System.Windows.Forms.CreateParams cp = base.CreateParams;
				// Adds the Win32 layered extended style, which UpdateLayeredWindow requires on the
				// target window.
				cp.ExStyle |= 0x00080000;
				return cp;
			}
		}

		#endregion

		#region Mouse Handling
		protected override void OnMouseDown(MouseEventArgs e)
		{
			if(e.Button == MouseButtons.Left && this.over > 0)
			{
				this.mouse = this.over;

				this.Draw();
				
				this.Invalidate();
			}

			base.OnMouseDown (e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if(e.Button == MouseButtons.Left)
			{
				// A click counts only when the button is released over the same area it was
				// pressed on; dragging off cancels it.
				if(this.mouse > 0 && this.over == this.mouse)
				{
					switch (this.mouse) 
					{
						case 1: // Intro

							this.result = 1;
							this.Close();
							break;

						case 2:	// Start

							this.result = 2;
							this.Close();
							break;

						case 3:	// Disable

							// Only toggles the flag; the form stays open, and Display reads it
							// after the dialog closes.
							this.disable = !this.disable;
							break;


						case 4:	// VLC

							this.vlc = !this.vlc;
							break;


					}
				}

				this.mouse = 0;

				this.Draw();
				
				this.Invalidate();
			}
		}
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if(keyData == Keys.Escape) 
				this.Close();
			
			return base.ProcessCmdKey (ref msg, keyData);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			int do_over = 0;
			// Checks run in order, so if rectangles overlap the later area wins.
			if(this.introButton.Contains(e.Location))
			{
				do_over = 1;
			}
			
			if(this.startButton.Contains(e.Location))
			{
				do_over = 2;
			}

			if(this.disableButton.Contains(e.Location))
			{
				do_over = 3;
			}

			if(this.vlcButton.Contains(e.Location))
			{
				do_over = 4;
			}

			// Redraws only when the hovered area changes, which avoids re-uploading the bitmap on
			// every mouse move.
			if(this.over != do_over)
			{
				this.over = do_over;
				
				this.Draw();
				
				this.Invalidate();
				
				this.Cursor = this.over > 0 ? Cursors.Hand : Cursors.Default;
				
				switch (this.over) 
				{
					case 1: // Intro
						this.toolTip1.SetToolTip(this, "Show the Zalrafen Introduction Video with Windows Media Player.\nYou need an active internet connection to watch this video.\nAlternatively you can download the video at the support area on www.vendor.example"); 
						break;

					case 2:	// Start
						this.toolTip1.SetToolTip(this, "Close this screen and start working with Zalrafen");
						break;

					case 3:	// Disable
						this.toolTip1.SetToolTip(this, "Check this box to not showing this screen on next time you're starting Zalrafen");
						break;

					case 4:	// VLC
						this.toolTip1.SetToolTip(this, "The Zalrafen Learning Center supports you with usefull hints and dynamic help to become a Zalrafen Artist.\nYou also can enable this option later by pressing Shift-F1 while working with Zalrafen Designer.");
						break;

					default:
						this.toolTip1.SetToolTip(this, null);
						break;

				}
			}
			
			base.OnMouseMove (e);
		}

		#endregion

		#region Paint Handling

		void Draw()
		{
			Graphics gg = Graphics.FromImage(this.windowImage); 
			try
			{
				// SourceCopy overwrites alpha as well as colour, so the previous frame's pixels
				// are replaced instead of blended under the new background.
				gg.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
				gg.DrawImage(Zalrafen.Designer.Properties.Resources.welcomeBGD, new Rectangle(0, 0, WIDTH, HEIGHT), 0, 0, WIDTH, HEIGHT, GraphicsUnit.Pixel);

				gg.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
				
				Size sz;
				Image img;
				Rectangle r;
					
				/// INTRO
				img = this.over == 1 && (this.mouse == this.over || this.mouse == 0) ? Zalrafen.Designer.Properties.Resources.welcomeIntroBtnHot : Zalrafen.Designer.Properties.Resources.welcomeIntroBtn;
				sz = img.Size;
				// The intro image is drawn in two parts: its top 26-pixel strip at INTRO_Y, and
				// the rest below it. Only the lower part is shifted by the pressed offset.
				this.introButton = new Rectangle((WIDTH - sz.Width) / 2, INTRO_Y + 26, sz.Width, sz.Height - 26);
				r = this.introButton;
				// The hit area is the lower part shrunk by 42 pixels on each side horizontally and
				// 30 vertically, then moved up 20. For an image W x H this leaves a (W-84) x
				// (H-86) area.
				this.introButton.Inflate(-42, -30);
				this.introButton.Offset(0, -20);
				// A one-pixel shift down-right gives the pressed look; the hit rectangle was
				// already copied out, so it does not move.
				if(this.mouse == 1 && this.over == 1) r.Offset(1, 1);
				gg.DrawImage(img, r, 0, 26, sz.Width, sz.Height-26, GraphicsUnit.Pixel);

				r = new Rectangle((WIDTH - sz.Width) / 2, INTRO_Y, sz.Width, 26);
				gg.DrawImage(img, r, 0, 0, sz.Width, 26, GraphicsUnit.Pixel);
					
				/// START
				img = this.over == 2 && (this.mouse == this.over || this.mouse == 0) ? Zalrafen.Designer.Properties.Resources.welcomeStartBtnHot : Zalrafen.Designer.Properties.Resources.welcomeStartBtn;
				sz = img.Size;
				this.startButton = new Rectangle((WIDTH - sz.Width) / 2, START_Y, sz.Width, sz.Height);
				r = this.startButton;
				this.startButton.Inflate(-18, -18);
				if(this.mouse == 2 && this.over == 2) r.Offset(1, 1);
				gg.DrawImage(img, r, 0, 0, sz.Width, sz.Height, GraphicsUnit.Pixel);

				/// checkbox
				img = this.disable ? Zalrafen.Designer.Properties.Resources.welcomeChecked : Zalrafen.Designer.Properties.Resources.welcomeUnchecked;
				/// string
				gg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
				Size strSize = gg.MeasureString(DISABLE_TEXT, this.Font).ToSize();
				strSize.Width += 5;
				// Centres the text, then shifts it right by half the checkbox width. The later
				// shift left by the full width puts the box just before the text. Example: text
				// width 200+5=205 and box width 20 place x at 182, the text at 192 and the box at
				// 172.
				r = new Rectangle((WIDTH - strSize.Width) / 2, DISABLE_Y, strSize.Width, strSize.Height);
				r.Offset(img.Width / 2, 0);
				gg.DrawString(DISABLE_TEXT, this.Font, Brushes.White, r, this.stringFormat);

				r.Offset(-img.Width, 0);
				// Captured before the resize, so the clickable area starts at the checkbox and
				// keeps the text's width and height.
				this.disableButton = r;
				r.Size = img.Size;
				gg.DrawImage(img, r, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);

			}
			finally
			{
				if(gg != null) gg.Dispose();
			}

			// Every redraw is pushed fully opaque; the per-pixel alpha of the bitmap still gives
			// the transparent parts.
			this.UpdateLayeredWindow(255);
		}

		private void UpdateLayeredWindow(int opaticy)
		{
			Bitmap b = (System.Drawing.Bitmap) this.windowImage;


			IntPtr screenDc= GetDC(IntPtr.Zero);
			IntPtr memDc=CreateCompatibleDC(screenDc);
			IntPtr hBitmap=IntPtr.Zero;
			IntPtr hOldBitmap=IntPtr.Zero;

			try
			{
				// Converts to a GDI bitmap handle that must be freed with DeleteObject; the
				// background colour is fully transparent black.
				hBitmap = b.GetHbitmap(System.Drawing.Color.FromArgb(0));
				hOldBitmap = SelectObject(memDc, hBitmap);
				SIZE size = new SIZE(b.Width, b.Height);
				POINT pointSource = new POINT(0,0);
				POINT topPos = new POINT(this.Left, this.Top);

				// Packs the blend settings into one int, byte by byte from the low end: operation
				// 0, flags 0, constant alpha, and alpha format 1, which uses the bitmap's
				// per-pixel alpha. For opacity 255: 256|255 = 0x1FF, shifted by 16 gives
				// 0x01FF0000. Values above 255 would spill into the alpha-format byte.
				Int32 blend = 256;
				blend |= opaticy; 
				blend <<= 16;

				// The final 2 is the Win32 flag that uses the blend settings; the window is
				// positioned at its current Left/Top with the bitmap's full size.
				UpdateLayeredWindow(this.Handle, screenDc, ref topPos, ref size, memDc, ref pointSource, 0, ref blend, 2);
			}
			finally
			{
				ReleaseDC(IntPtr.Zero ,screenDc);
				if (hBitmap != IntPtr.Zero) 
				{
					// The old bitmap is selected back into the memory DC before the new one is
					// deleted, so the bitmap is no longer selected when it is freed.
					SelectObject(memDc, hOldBitmap);
					DeleteObject(hBitmap);
				}
				DeleteDC(memDc);
			}
		}

		#endregion

		public static void Display(IWin32Window owner)
		{
			if (Zalrafen.License.LicInfo.Edition == Zalrafen.License.LicEdition.Free)
			{
				int x = -1;
				try
				{
					// A missing key makes OpenSubKey return null, and a non-integer value fails
					// the cast. Either exception is swallowed and x stays -1, so the screen is
					// shown.
					x = (int) Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Zalrafen Technology Group\Zalrafen 2008").GetValue("WelcomeScreen");
				}
				catch{}

				// Any stored value of 1 or more suppresses the screen; 1 is the value written
				// below when the user opts out.
				if (x < 1)
				{
					WelcomeForm f = new WelcomeForm();
					
					// The learning center is always enabled in the free edition
					f.toolTip1.Active = false;
					f.VLC = true;
                
					f.ShowDialog(owner);
                
					if(f.Disable)
					{
						try
						{
							Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Zalrafen Technology Group\Zalrafen 2008").SetValue("WelcomeScreen", 1, Microsoft.Win32.RegistryValueKind.DWord);
						}
						catch{}
					}

					if(f.Result == 1)
						try
						{
							// Starts the player as a separate process without waiting; a failure
							// to start is reported in a message box instead of being thrown.
							System.Diagnostics.Process.Start("wmplayer", "/fullscreen http://www.vendor.example/download/files/videotutorials/The_Basics_Tutorial.wmv");
						}
						catch(Exception ex)
						{
							MessageBox.Show(ex.Message, "Error starting Video");
						}
				}
			}
		}
	}
}
