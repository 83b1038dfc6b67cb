/*
 * Shows a borderless, topmost splash window with per-pixel alpha while the application starts, and
 * holds the program's entry point. Main builds the Splash, shows it, registers it as
 * LicInfo.ApplicationForm and passes it to Launch.MainLaunch, which runs the application. The
 * constructor fills a list of labels from license data and picks a background image by edition.
 * Every handled assembly load changes a status label and advances a progress bar. Each change ends
 * in Draw, which repaints an off-screen bitmap and pushes it to the screen through
 * UpdateLayeredWindow rather than through normal form painting.
 */
namespace Launcher {
    using System;
    using System.Collections;
    using System.Drawing;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Windows.Forms.VisualStyles;
    using System.Runtime.InteropServices;

    internal class Splash : Form {
        /// <summary>
        /// Text item painted into the splash bitmap at a fixed position. A width and height of 0
        /// anchor the text at a point; any other size aligns the text inside that box. Setting Text
        /// or Color through the properties invalidates the owner form, while the constructors and
        /// the public text field change values without doing so.
        /// </summary>
        private class LABEL {
            Splash splash;
            int x, y, w, h;
            public string text;
            Color color;
            public StringAlignment Alignment;
            public Font FONT;

            public Color Color {
                get { return this.color; }
                set {
                    this.color = value;
                    this.splash.Invalidate();
                }
            }

            public string Text {
                get { return this.text; }
                set {
                    this.text = value;
                    this.splash.Invalidate();
                }
            }

            /// <summary>
            /// Width and height 0 select the point-anchored DrawString branch in Paint.
            /// </summary>
            public LABEL(Splash splash, int x, int y, string text, Color c) : this(splash, x, y, 0, 0, text, c) {; }
            public LABEL(Splash splash, int x, int y, int w, int h, string text, Color c) {
                this.x = x;
                this.y = y;
                this.w = w;
                this.h = h;
                this.text = text;
                this.color = c;
                this.splash = splash;
            }

            /// <summary>
            /// Fades the label colour by the given alpha. An empty text draws nothing, so labels
            /// such as _lbDesc and _lbLicType stay invisible until they are given text.
            /// </summary>
            public void Paint(Graphics g, int alpha) {
                if (this.text == "") return;
                Font f = (this.FONT != null) ? this.FONT : splash.Font;
                // Draw sets SourceCopy on this same Graphics for the background. Without
                // SourceOver here, the semi-transparent edges of antialiased text would replace
                // the background pixels, including their alpha, instead of blending over them.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
                SolidBrush b = new SolidBrush(Color.FromArgb(alpha, this.color));
                // A boxed label gets its horizontal position from Alignment and is always centred
                // vertically within its height.
                if (this.w == 0 && this.h == 0) {
                    g.DrawString(this.text, f, b, this.x, this.y);
                } else {
                    using(StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone()) {
                        sf.Alignment = this.Alignment;
                        sf.LineAlignment = StringAlignment.Center;
                        g.DrawString(this.text, f, b, new Rectangle(this.x, this.y, this.w, this.h), sf);
                    }
                }
            }
        }

        System.ComponentModel.Container components = null;

        /// <summary>
        /// WS_EX_LAYERED is added in CreateParams so the window accepts UpdateLayeredWindow.
        /// ULW_ALPHA makes that call use the blend value instead of a colour key.
        /// </summary>
        const int WS_EX_LAYERED = 0x80000;
        const int ULW_ALPHA = 2;

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize, IntPtr hdcSrc, ref POINT pprSrc, Int32 crKey, ref Int32 pblend, Int32 dwFlags);
        /// <summary>
        /// Sequential layout with Pack=1 gives the Win32 POINT and SIZE layout of two 32-bit
        /// integers, passed by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct POINT
        {
            public Int32 x;
            public Int32 y;
            public POINT(Int32 x, Int32 y) { this.x = x; this.y = y; }
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SIZE
        {
            public Int32 cx;
            public Int32 cy;
            public SIZE(Int32 cx, Int32 cy) { this.cx = cx; this.cy = cy; }
        }
        [DllImport("gdi32.dll", ExactSpelling = true)]
        public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern bool DeleteObject(IntPtr hObject);
        
        /// <summary>
        /// Draw paints these labels in insertion order, so a label added later lands on top of
        /// earlier ones.
        /// </summary>
        ArrayList labels = new ArrayList();
        /// <summary>
        /// These labels are kept in fields so their text can be changed after construction.
        /// _lbPartner is put into the list only when a partner logo has loaded.
        /// </summary>
        LABEL _lbLicType, _lbName, _lbCompany, _lbDesc, _lbVersion, _lbPartner;

        /// <summary>
        /// logoDraw is the off-screen frame that Draw repaints and UpdateLayeredWindow copies to
        /// the screen. Draw creates it on its first call.
        /// </summary>
        Image logoDraw;
        Image partnerLogo;
        Image productImage, x64beta;

        /// <summary>
        /// cntAss counts handled assembly loads. Once it reaches cntAssMax, further loads are
        /// ignored, and the ratio of the two sets the progress bar width. alpha is applied both to
        /// label text and as the window's constant opacity.
        /// </summary>
        int cntAss = 0, cntAssMax = 33, alpha = 255;

        public Splash() {
            // From here on, each assembly load in the domain drives the status text and progress
            // bar, until cntAssMax loads have been handled.
            AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(this.CurrentDomain_AssemblyLoad);
            InitializeComponent();
            this.Icon = Resource1.ICON;
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);

            Color gray = Color.FromArgb(42, 42, 42);
            // The status text box starts at the same x (389) as the progress bar that Draw fills
            // at y 436.
            Rectangle labCopyRight = new Rectangle(389, 455, 360, 20);

            this.labels.Add(this._lbDesc = new LABEL(this, labCopyRight.Left, labCopyRight.Top, labCopyRight.Width, labCopyRight.Height, "", gray));
            this._lbDesc.Alignment = StringAlignment.Near;
            this.labels.Add(new LABEL(this, 75, 455, 300, 20, "© 2004-2010 Zalrafen Technology Group", gray));
            this.labels.Add(this._lbVersion = new LABEL(this, 626, 304, 200, 20, "", Color.White));
            this._lbVersion.FONT = new Font("Arial", 10, FontStyle.Regular, GraphicsUnit.Point, 0);
            this._lbVersion.Alignment = StringAlignment.Near;
            this._lbVersion.Text = Zalrafen.License.LicInfo.GetProductString(this, true);

            this.labels.Add(this._lbName = new LABEL(this, 624, 443, 300, 20, "", gray));
            this._lbName.Alignment = StringAlignment.Far;

            this.labels.Add(this._lbCompany = new LABEL(this, 624, 455, 300, 20, "", gray));
            this._lbCompany.Alignment = StringAlignment.Far;

            // This label gets text only in temporary license mode; otherwise it stays empty and
            // Paint skips it.
            this.labels.Add(this._lbLicType = new LABEL(this, 728, 410, 200, 12, "", Color.FromArgb(246, 91, 11)));
            this._lbLicType.Alignment = StringAlignment.Far;

            this._lbPartner = new LABEL(this, 724, 374, 200, 20, "Installed by", gray);
            this._lbPartner.Alignment = StringAlignment.Far;
            
            // Looks for splash.png next to the executable. Any failure to load it is swallowed,
            // which leaves no partner logo and no "Installed by" label.
            try {
                string p = System.IO.Path.Combine(Application.StartupPath, "splash.png");
                if (System.IO.File.Exists(p)) {
                    this.partnerLogo = Bitmap.FromFile(p);
                    if (this.partnerLogo != null) this.labels.Add(this._lbPartner);
                }
            } catch { }
            // Picks the background image by license edition. Professional uses the trial image
            // when PLE is set.
            switch (Zalrafen.License.LicInfo.Edition) {
                case Zalrafen.License.LicEdition.Expression:
                    this.productImage = Launcher.Resource1.splash_expr;
                    break;
                case Zalrafen.License.LicEdition.Professional:
                    if (Zalrafen.License.LicInfo.PLE) {
                        this.productImage = Launcher.Resource1.splash_pro_trial;
                    } else {
                        this.productImage = Launcher.Resource1.splash_pro;
                    }
                    break;
                case Zalrafen.License.LicEdition.Broadcast:
                    this.productImage = Launcher.Resource1.splash_bc;
                    break;
            }
            if (Zalrafen.License.LicInfo.TempMode) {
                // Shows whole days when more than one day is left, otherwise whole hours. For
                // example, 3.7 days gives "TEMP 3 Days", and 0.5 days gives TotalHours 12, so
                // "TEMP 12 Hrs". Exactly 1.0 day falls to the hours branch as "TEMP 24 Hrs".
                if (Zalrafen.License.LicInfo.TempTimeLeft.TotalDays > 1) {
                    this._lbLicType.Text = string.Format("TEMP {0} Days", (int)Zalrafen.License.LicInfo.TempTimeLeft.TotalDays);
                } else {
                    this._lbLicType.Text = string.Format("TEMP {0} Hrs", (int)Zalrafen.License.LicInfo.TempTimeLeft.TotalHours);
                }
            }
            this._lbName.Text = "Licensed to " + Zalrafen.License.LicInfo.LicencedName;
            this._lbCompany.Text = Zalrafen.License.LicInfo.LicencedCompany;

            // Pushes the first frame to the layered window before Main calls Show.
            this.Draw();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Splash));
            this.SuspendLayout();
            // 
            // Splash
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(1000, 533);
            this.ControlBox = false;
            this.Font = new System.Drawing.Font("Arial", 7.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.ForeColor = System.Drawing.Color.Gray;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Splash";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Zalrafen Designer";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
        /// <summary>
        /// Ignores the requested x and y and centres the window on its screen. For a 1920x1080
        /// screen at 0,0 and the 1000x533 client size, x = (1920-1000)/2 = 460 and y = (1080-533)/2
        /// = 273.
        /// </summary>
        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified) {
            // align on screen
            Rectangle rc = Screen.FromControl(this).Bounds;
            x = rc.X + (rc.Width - width) / 2;
            y = rc.Y + (rc.Height - height) / 2;
            base.SetBoundsCore(x, y, width, height, specified);
        }

        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            TD.SandDock.SandDockManager.ActivateProduct("SANDDOCK_LICENSE_KEY");
            // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
            // throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.DoEvents();
            Zalrafen.License.LicInfo.InitializeDesigner(args);
            // In a 64-bit process the user must confirm the warning. Any answer other than OK
            // returns before the splash is built.
            if (Zalrafen.License.LicInfo.OS.ProcessIs64) {
                if (MessageBox.Show(String.Format("You're launching {0}!\n\n" +
                    "This version has been created to locate bugs and other compatibility issues." +
                    "Please don't hesitate to send us your suggestions or problems you probably face with this version.\n" +
                    "The following features are not supported because the original vendors do not provide a 64bit API:\n\n" +
                    "     - Quicktime Movie Playback (Apple Inc.)\n" +
                    "     - Soundlight DMX Hardware (Soundlight)\n" +
                    "     - J# scripting language (Microsoft Corp.)\n" +
                    "     - Zalrafen License Dongles Generation 1 (Zalrafen Tech.)\n\n" +
                    "Known issues:\n" +
                    "     - Unable to read old format (xls) Excel-Workbooks\n\n" +
                    "By selecting OK, you agree to use the software at your own risk!", Zalrafen.License.LicInfo.GetProductString(typeof(Splash))),
                    "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK) return;
            }
            // The splash is shown first and is handed to MainLaunch for the whole run. Any
            // exception from the launch is shown as text in a message box, and Application.Exit
            // follows whether the launch returns or throws.
            Splash f = new Splash();
            f.Show();
            Zalrafen.License.LicInfo.ApplicationForm = f;
            try {
                Zalrafen.Designer.Launch.MainLaunch(args, f);
            } catch (System.Exception ex) {
                MessageBox.Show(ex.ToString());
            }
            Application.Exit();
        }

        /// <summary>
        /// Adds WS_EX_LAYERED when the window handle is created. Without it, the
        /// UpdateLayeredWindow call in the method of that name would have no layered window to
        /// update.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_LAYERED;
                return cp;
            }
        }
        /// <summary>
        /// Maps a loaded assembly to a status caption by testing substrings of its full name in
        /// order. The first match wins, so "QWhale.Syntax" must be tested before the broader
        /// "QWhale".
        /// </summary>
        private void CurrentDomain_AssemblyLoad(object sender, System.AssemblyLoadEventArgs args) {
            if (this.cntAss < this.cntAssMax) {
                this.cntAss++;
                string text = "";
                if (args.LoadedAssembly.FullName.IndexOf("System.Web") >= 0) {
                    text = "Online Access Components";
                } else if (args.LoadedAssembly.FullName.IndexOf("System.Drawing") >= 0) {
                    text = "GDI+ Drawing";
                } else if (args.LoadedAssembly.FullName.IndexOf("System.Trans") >= 0) {
                    text = "System Transactions";
                } else if (args.LoadedAssembly.FullName.IndexOf("System.Data") >= 0) {
                    text = "Database Engine";
                } else if (args.LoadedAssembly.FullName.IndexOf("System.Configuration") >= 0) {
                    text = "System Configuration";
                } else if (args.LoadedAssembly.FullName.IndexOf("Atalasoft") >= 0) {
                    text = "Image Processing and Controls";
                } else if (args.LoadedAssembly.FullName.IndexOf("Syncfusion.Edit") >= 0) {
                    text = "Text Editor";
                } else if (args.LoadedAssembly.FullName.IndexOf("Syncfusion.Tools") >= 0) {
                    text = "UI Tools";
                } else if (args.LoadedAssembly.FullName.IndexOf("Syncfusion.Core") >= 0) {
                    text = "UI Core Components";
                } else if (args.LoadedAssembly.FullName.IndexOf("Syncfusion.Shared") >= 0) {
                    text = "UI Shared Components";
                } else if (args.LoadedAssembly.FullName.IndexOf("Syncfusion.Grid") >= 0) {
                    text = "UI Layout Manager";
                } else if (args.LoadedAssembly.FullName.IndexOf("Syncfusion.XlsIO") >= 0) {
                    text = "Excel Engine";
                } else if (args.LoadedAssembly.FullName.IndexOf("Zalrafen.Remoting") >= 0) {
                    text = "Remoting";
                } else if (args.LoadedAssembly.FullName.IndexOf("QWhale.Syntax") >= 0) {
                    text = "Syntax Parser";
                } else if (args.LoadedAssembly.FullName.IndexOf("QWhale") >= 0) {
                    text = "Text Editor";
                }
                // With no name match, the handler uses the assembly description and replaces it
                // when it contains a known keyword, or keeps the raw description otherwise. With
                // no description attribute, it falls back to the simple name or the dynamic-code
                // caption.
                if (text == "") {
                    object[] descriptions = args.LoadedAssembly.GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false);
                    if (descriptions != null && descriptions.Length > 0) {
                        text = ((System.Reflection.AssemblyDescriptionAttribute)descriptions[0]).Description;
                        if (text.IndexOf("Desaware") >= 0) {
                            text = "Checking License ...";
                        } else if (text.IndexOf("Atalasoft") >= 0) {
                            text = "Imaging ...";
                        } else if (text.IndexOf("Dialog") >= 0) {
                            text = "File Dialogs ...";
                        } else if (text.IndexOf("Accessibility") >= 0) {
                            text = "Accessibility";
                        }
                    } else {
                        System.Reflection.AssemblyName name = args.LoadedAssembly.GetName();
                        byte[] key = name.GetPublicKeyToken();
                        // An assembly without a public key token is unsigned, which includes
                        // assemblies emitted at runtime, and is shown as dynamic code.
                        if (key == null || key.Length == 0) {
                            text = "Generating dynamic code";
                        } else {
                            text = args.LoadedAssembly.GetName().Name;
                            if (text.IndexOf("Desaware") >= 0) {
                                text = "Licensing ...";
                            }
                        }
                    }
                }
                // Each handled load redraws synchronously on the thread that loaded the assembly.
                this._lbDesc.Text = text;
                this.Draw();
            }
        }

        /// <summary>
        /// Copies logoDraw to the screen as the window's content at the form's current Left and
        /// Top. The bitmap is selected into a memory DC compatible with the screen for the call.
        /// </summary>
        private void UpdateLayeredWindow(int opaticy) {
            Bitmap bitmap = (Bitmap)this.logoDraw;
            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(screenDc);
            IntPtr hBitmap = IntPtr.Zero;
            IntPtr hOldBitmap = IntPtr.Zero;
            try {
                // GetHbitmap is given transparent black as the background colour.
                hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                hOldBitmap = SelectObject(memDc, hBitmap);
                SIZE size = new SIZE(bitmap.Width, bitmap.Height);
                POINT pointSource = new POINT(0, 0);
                POINT topPos = new POINT(this.Left, this.Top);
                // Packs a BLENDFUNCTION into one int, low byte first: BlendOp 0 (source over),
                // BlendFlags 0, SourceConstantAlpha = opaticy and AlphaFormat = 1, which means
                // per-pixel alpha. For 255, (0xFF | 0x100) << 16 = 0x01FF0000. Values above 255
                // would spill into AlphaFormat, so opaticy belongs in 0 to 255.
                int blend = ((opaticy | 0x100) << 16);
                UpdateLayeredWindow(this.Handle, screenDc, ref topPos, ref size, memDc, ref pointSource, 0, ref blend, ULW_ALPHA);
            } finally {
                ReleaseDC(IntPtr.Zero, screenDc);
                if (hBitmap != IntPtr.Zero) {
                    SelectObject(memDc, hOldBitmap);
                    DeleteObject(hBitmap);
                }
                DeleteDC(memDc);
            }
        }
        /// <summary>
        /// Rebuilds the whole frame each time: background, labels, progress bar, partner logo and
        /// 64-bit badge, then pushes it to the window. The lock keeps two callers from drawing into
        /// logoDraw at once.
        /// </summary>
        private void Draw() {
            lock(this) {
                if (this.logoDraw == null) {
                    this.logoDraw = new Bitmap(Resource1.splash_pro);
                }
                Graphics g = Graphics.FromImage(this.logoDraw);
                // SourceCopy overwrites every pixel, alpha included, with the product image, which
                // wipes the previous frame's text and bar.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                Rectangle rect = new Rectangle(0, 0, Resource1.splash_pro.Width, Resource1.splash_pro.Height);
                g.DrawImage(this.productImage, rect, rect, GraphicsUnit.Pixel);
                foreach (LABEL l in this.labels) l.Paint(g, alpha);
                // The bar is at most 261 pixels wide. For example, after 11 of 33 loads, 11/33*261
                // = 87 pixels.
                int width = (int)((float)this.cntAss / this.cntAssMax * 261);
                g.FillRectangle(new SolidBrush(Color.FromArgb(244, 91, 11)), new Rectangle(389, 436, width, 5));
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                // The partner logo is scaled into a fixed 200x50 box, whatever its own size.
                if (this.partnerLogo != null) {
                    g.DrawImage(this.partnerLogo, new Rectangle(726, 391, 200, 50), new Rectangle(0, 0, this.partnerLogo.Width, this.partnerLogo.Height), GraphicsUnit.Pixel);
                }
                // Only a 64-bit process gets the 72x16 badge.
                if (Zalrafen.License.LicInfo.OS.ProcessIs64) {
                    g.DrawImage(Launcher.Resource1.x64beta, new Rectangle(602, 337, 72, 16), new Rectangle(0, 0, 72, 16), GraphicsUnit.Pixel);
                }
                g.Dispose();
                this.UpdateLayeredWindow(alpha);
            }
        }
    }
}
