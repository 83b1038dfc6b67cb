/*
 * Dialog for rendering the current scene to an AVI file or an image sequence, with the frames
 * driven either by a named animation slice or by keyboard and mouse events captured interactively.
 * All settings live in one PlayoutConfig held in config. ConfigToUI pushes it into the controls
 * while noEvents mutes their handlers, and UIToConfig reads the controls back, throwing on
 * non-numeric text. Form1_Load fills the selection lists before the first ConfigToUI. Capture is a
 * three-click cycle kept in recordStatus and macro, and a timer shows its running time. On close,
 * a serialized copy of config goes to a static field that seeds the next dialog.
 */
using System;
using System.Collections;
using System.Threading;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using Zalrafen.Remoting2;


namespace Zalrafen.Designer
{
    /// <summary>
    /// Edits a single PlayoutConfig through the controls. The static lastPlayoutConfig carries
    /// settings from one closed instance into the next instance's constructor.
    /// </summary>
    public class PlayoutForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button btAbout;
        private System.Windows.Forms.ComboBox cbCompressor;
        private System.Windows.Forms.Button btConfigure;
        private System.Windows.Forms.TextBox tbDataRate;
        private System.Windows.Forms.Label lbDataRate;
        private System.Windows.Forms.CheckBox cbDataRate;
        private System.Windows.Forms.CheckBox cbForceKeyframe;
        private System.Windows.Forms.TextBox tbForceKeyframe;
        private System.Windows.Forms.Label lbForceKeyframe;
        private System.Windows.Forms.TrackBar trQuality;
        private System.Windows.Forms.Label lbQuality;
        private System.Windows.Forms.TextBox tbQuality;
        private System.Windows.Forms.TabControl tabs;
        private System.Windows.Forms.TabPage tabSource;
        private System.Windows.Forms.TabControl srcTabs;
        private System.Windows.Forms.TabPage srcTabInteractive;
        private System.Windows.Forms.TabPage srcTabAnimation;
        private System.Windows.Forms.TabPage outTabAVI;
        private System.Windows.Forms.TabPage outTabImageSeq;
        private System.Windows.Forms.ComboBox cbOutImageFormat;
        private System.Windows.Forms.TabPage tabOutput;
        private System.Windows.Forms.TextBox tbOutBaseFilename;
        private System.Windows.Forms.CheckBox cbCaptureWinKeys;
        private System.Windows.Forms.CheckBox cbCaptureWinMouse;
        private System.Windows.Forms.CheckBox cbCaptureDxKeys;
        private System.Windows.Forms.CheckBox cbCaptureDxMouse;
        private System.Windows.Forms.Button btRecordStart;
        private System.Windows.Forms.GroupBox gbCaptureEvents;
        private System.Windows.Forms.Label lbCaptureTime;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Button btPlayout;
        private System.Windows.Forms.Button btLoadProfile;
        private System.Windows.Forms.Button btSaveProfile;
        private System.Windows.Forms.Label lbBaseFilename;
        private System.Windows.Forms.Label lbSrcAnimation;
        private System.Windows.Forms.ComboBox cbSrcSlice;
        private System.Windows.Forms.Label lbSrcSlice;
        private System.Windows.Forms.Label lbSrcSpeed;
        private System.Windows.Forms.TextBox tbSrcSpeed;
        private System.Windows.Forms.Label lbFormat;
        private System.Windows.Forms.TextBox tbOutFPS;
        private System.Windows.Forms.Label lbOutFPS;
        private System.Windows.Forms.TabControl outTabs;
        private System.Windows.Forms.Label lbCaptureMessage;
        private System.Windows.Forms.Label lbInterlacing;
        private System.Windows.Forms.CheckBox cbAlpha;
        private System.Windows.Forms.ComboBox cbOutInterlacing;

        /// <summary>
        /// The settings being edited. UIToConfig writes into this same instance before a playout, a
        /// profile save and capture arming, so each of those sees the latest control values. Only
        /// the constructor and the Config setter replace the object.
        /// </summary>
        private Zalrafen.Kernel.Sys.PlayoutConfig config;
        /// <summary>
        /// True only while ConfigToUI fills the controls. The three Leave handlers and
        /// cbCompressor_SelectedIndexChanged return at once while it is set.
        /// </summary>
        private bool noEvents;
        private System.Windows.Forms.TextBox tbWidth;
        private System.Windows.Forms.Label lbSize;
        private System.Windows.Forms.TextBox tbHeight;
        private System.Windows.Forms.Label lbSizeX;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        /// <summary>
        /// Null while the Uncompressed entry is selected; otherwise a compressor built from the
        /// selected ICInfo. Its State is what UIToConfig stores as the codec settings.
        /// </summary>
        private ICVideoCompressor currentVideoCompressor;
        private System.Windows.Forms.ComboBox cbSrcAnimation;
        /// <summary>
        /// SynchronizingObject is the form, so Elapsed runs on the UI thread and may set labels
        /// directly. It is enabled from construction and disposed in Dispose.
        /// </summary>
        private System.Timers.Timer timer1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
        /// <summary>
        /// Stepped by btRecordStart_Click. srcTabs_SelectedIndexChanged and
        /// RenderItems_CurrentItemChanged set it to 2 and then call that handler, which brings it
        /// back to 0.
        /// </summary>
        private int recordStatus;

        private System.Windows.Forms.Panel pSize;
        private System.Windows.Forms.Panel pFormat;
        private System.Windows.Forms.Panel pBottom;
        private System.Windows.Forms.ProgressBar progressBar;

        private System.Windows.Forms.CheckBox cbNoSceneActivate;
        private System.Windows.Forms.Label label1;

        /// <summary>
        /// Shared by every instance. It is written in PlayoutForm_Closed and read in the
        /// constructor, and it starts null, so the first dialog begins with a new PlayoutConfig.
        /// </summary>
        static Zalrafen.Kernel.Sys.PlayoutConfig lastPlayoutConfig;
        /// <summary>
        /// Also makes btPlayout_Click and btLoadProfile_Click return early during a playout. This
        /// matters because Progress calls DoEvents, so those buttons can be clicked again while
        /// Start is running.
        /// </summary>
        Playout currentPlayout;

        public Zalrafen.Kernel.Sys.PlayoutConfig Config
        {
            get { return config; }
            set
            {
                // Assigning the same instance does not refresh the controls. Only a different
                // object is pushed into the UI.
                if (value != config)
                {
                    config = value;
                    ConfigToUI(config);
                }
            }
        }

        /// <summary>
        /// Exists from the arming click until STOP or a reset. While it is non-null, the timer
        /// shows its live time and count instead of the values stored in config.
        /// </summary>
        private Zalrafen.Kernel.Sys.VMacro macro;

        /// <summary>
        /// The controls are not filled here; Form1_Load does that once the lists they select from
        /// exist. The subscription keeps the animation and slice lists and the Playout button in
        /// step with the renderer's current item.
        /// </summary>
        public PlayoutForm()
        {
            //
            // Erforderlich für die Windows Form-Designerunterstützung
            //
            InitializeComponent();
            // Starts from the settings of the last closed dialog when there are any, otherwise
            // from defaults.
            config = lastPlayoutConfig ?? new Zalrafen.Kernel.Sys.PlayoutConfig();
            Global.Renderer.CurrentItemChanged += new EventHandler(RenderItems_CurrentItemChanged);
        }

        /// <summary>
        /// Die verwendeten Ressourcen bereinigen.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The handler is removed with a new delegate for the same method and target. Delegate
            // removal matches on method and target, so this detaches the handler added in the
            // constructor.
            if (disposing)
            {
                if (Global.Renderer != null)
                    Global.Renderer.CurrentItemChanged -= new EventHandler(RenderItems_CurrentItemChanged);
                // Disposing the timer stops further Elapsed callbacks on a form that is being torn
                // down.
                timer1.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Designer generierter Code
        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbCompressor = new System.Windows.Forms.ComboBox();
            this.btAbout = new System.Windows.Forms.Button();
            this.btConfigure = new System.Windows.Forms.Button();
            this.cbDataRate = new System.Windows.Forms.CheckBox();
            this.tbDataRate = new System.Windows.Forms.TextBox();
            this.lbDataRate = new System.Windows.Forms.Label();
            this.cbForceKeyframe = new System.Windows.Forms.CheckBox();
            this.tbForceKeyframe = new System.Windows.Forms.TextBox();
            this.lbForceKeyframe = new System.Windows.Forms.Label();
            this.trQuality = new System.Windows.Forms.TrackBar();
            this.lbQuality = new System.Windows.Forms.Label();
            this.tbQuality = new System.Windows.Forms.TextBox();
            this.tabs = new System.Windows.Forms.TabControl();
            this.tabSource = new System.Windows.Forms.TabPage();
            this.srcTabs = new System.Windows.Forms.TabControl();
            this.srcTabInteractive = new System.Windows.Forms.TabPage();
            this.lbCaptureTime = new System.Windows.Forms.Label();
            this.gbCaptureEvents = new System.Windows.Forms.GroupBox();
            this.cbCaptureWinMouse = new System.Windows.Forms.CheckBox();
            this.cbCaptureWinKeys = new System.Windows.Forms.CheckBox();
            this.cbCaptureDxKeys = new System.Windows.Forms.CheckBox();
            this.cbCaptureDxMouse = new System.Windows.Forms.CheckBox();
            this.lbCaptureMessage = new System.Windows.Forms.Label();
            this.btRecordStart = new System.Windows.Forms.Button();
            this.srcTabAnimation = new System.Windows.Forms.TabPage();
            this.cbSrcAnimation = new System.Windows.Forms.ComboBox();
            this.tbSrcSpeed = new System.Windows.Forms.TextBox();
            this.lbSrcAnimation = new System.Windows.Forms.Label();
            this.cbSrcSlice = new System.Windows.Forms.ComboBox();
            this.lbSrcSlice = new System.Windows.Forms.Label();
            this.lbSrcSpeed = new System.Windows.Forms.Label();
            this.pSize = new System.Windows.Forms.Panel();
            this.cbNoSceneActivate = new System.Windows.Forms.CheckBox();
            this.tbWidth = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.lbSize = new System.Windows.Forms.Label();
            this.lbSizeX = new System.Windows.Forms.Label();
            this.tbHeight = new System.Windows.Forms.TextBox();
            this.tabOutput = new System.Windows.Forms.TabPage();
            this.outTabs = new System.Windows.Forms.TabControl();
            this.outTabAVI = new System.Windows.Forms.TabPage();
            this.outTabImageSeq = new System.Windows.Forms.TabPage();
            this.lbBaseFilename = new System.Windows.Forms.Label();
            this.tbOutBaseFilename = new System.Windows.Forms.TextBox();
            this.cbOutImageFormat = new System.Windows.Forms.ComboBox();
            this.lbFormat = new System.Windows.Forms.Label();
            this.pFormat = new System.Windows.Forms.Panel();
            this.lbOutFPS = new System.Windows.Forms.Label();
            this.cbAlpha = new System.Windows.Forms.CheckBox();
            this.lbInterlacing = new System.Windows.Forms.Label();
            this.cbOutInterlacing = new System.Windows.Forms.ComboBox();
            this.tbOutFPS = new System.Windows.Forms.TextBox();
            this.btCancel = new System.Windows.Forms.Button();
            this.btPlayout = new System.Windows.Forms.Button();
            this.btLoadProfile = new System.Windows.Forms.Button();
            this.btSaveProfile = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.timer1 = new System.Timers.Timer();
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.pBottom = new System.Windows.Forms.Panel();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.trQuality)).BeginInit();
            this.tabs.SuspendLayout();
            this.tabSource.SuspendLayout();
            this.srcTabs.SuspendLayout();
            this.srcTabInteractive.SuspendLayout();
            this.gbCaptureEvents.SuspendLayout();
            this.srcTabAnimation.SuspendLayout();
            this.pSize.SuspendLayout();
            this.tabOutput.SuspendLayout();
            this.outTabs.SuspendLayout();
            this.outTabAVI.SuspendLayout();
            this.outTabImageSeq.SuspendLayout();
            this.pFormat.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).BeginInit();
            this.pBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbCompressor
            // 
            this.cbCompressor.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCompressor.Location = new System.Drawing.Point(16, 16);
            this.cbCompressor.MaxDropDownItems = 20;
            this.cbCompressor.Name = "cbCompressor";
            this.cbCompressor.Size = new System.Drawing.Size(164, 21);
            this.cbCompressor.TabIndex = 0;
            this.cbCompressor.SelectedIndexChanged += new System.EventHandler(this.cbCompressor_SelectedIndexChanged);
            // 
            // btAbout
            // 
            this.btAbout.Location = new System.Drawing.Point(189, 16);
            this.btAbout.Name = "btAbout";
            this.btAbout.Size = new System.Drawing.Size(64, 23);
            this.btAbout.TabIndex = 1;
            this.btAbout.Text = "About";
            this.btAbout.Click += new System.EventHandler(this.btAbout_Click);
            // 
            // btConfigure
            // 
            this.btConfigure.Location = new System.Drawing.Point(259, 16);
            this.btConfigure.Name = "btConfigure";
            this.btConfigure.Size = new System.Drawing.Size(64, 23);
            this.btConfigure.TabIndex = 2;
            this.btConfigure.Text = "Configure";
            this.btConfigure.Click += new System.EventHandler(this.btConfigure_Click);
            // 
            // cbDataRate
            // 
            this.cbDataRate.Location = new System.Drawing.Point(16, 88);
            this.cbDataRate.Name = "cbDataRate";
            this.cbDataRate.Size = new System.Drawing.Size(136, 24);
            this.cbDataRate.TabIndex = 3;
            this.cbDataRate.Text = "Use DataRate";
            // 
            // tbDataRate
            // 
            this.tbDataRate.Location = new System.Drawing.Point(152, 88);
            this.tbDataRate.Name = "tbDataRate";
            this.tbDataRate.Size = new System.Drawing.Size(128, 20);
            this.tbDataRate.TabIndex = 4;
            this.tbDataRate.Text = "";
            this.tbDataRate.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbDataRate.Leave += new System.EventHandler(this.tbDataRate_Leave);
            // 
            // lbDataRate
            // 
            this.lbDataRate.Location = new System.Drawing.Point(288, 88);
            this.lbDataRate.Name = "lbDataRate";
            this.lbDataRate.Size = new System.Drawing.Size(48, 23);
            this.lbDataRate.TabIndex = 5;
            this.lbDataRate.Text = "KByte/s";
            this.lbDataRate.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cbForceKeyframe
            // 
            this.cbForceKeyframe.Location = new System.Drawing.Point(16, 112);
            this.cbForceKeyframe.Name = "cbForceKeyframe";
            this.cbForceKeyframe.Size = new System.Drawing.Size(136, 24);
            this.cbForceKeyframe.TabIndex = 3;
            this.cbForceKeyframe.Text = "Force Keyframe every";
            // 
            // tbForceKeyframe
            // 
            this.tbForceKeyframe.Location = new System.Drawing.Point(152, 112);
            this.tbForceKeyframe.Name = "tbForceKeyframe";
            this.tbForceKeyframe.Size = new System.Drawing.Size(128, 20);
            this.tbForceKeyframe.TabIndex = 4;
            this.tbForceKeyframe.Text = "";
            this.tbForceKeyframe.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbForceKeyframe.Leave += new System.EventHandler(this.tbForceKeyframe_Leave);
            // 
            // lbForceKeyframe
            // 
            this.lbForceKeyframe.Location = new System.Drawing.Point(288, 112);
            this.lbForceKeyframe.Name = "lbForceKeyframe";
            this.lbForceKeyframe.Size = new System.Drawing.Size(48, 23);
            this.lbForceKeyframe.TabIndex = 5;
            this.lbForceKeyframe.Text = "Frames";
            this.lbForceKeyframe.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // trQuality
            // 
            this.trQuality.AutoSize = false;
            this.trQuality.LargeChange = 20;
            this.trQuality.Location = new System.Drawing.Point(152, 48);
            this.trQuality.Maximum = 100;
            this.trQuality.Name = "trQuality";
            this.trQuality.Size = new System.Drawing.Size(128, 20);
            this.trQuality.SmallChange = 5;
            this.trQuality.TabIndex = 6;
            this.trQuality.TickFrequency = 10;
            this.trQuality.Scroll += new System.EventHandler(this.trQuality_Scroll);
            // 
            // lbQuality
            // 
            this.lbQuality.Location = new System.Drawing.Point(16, 48);
            this.lbQuality.Name = "lbQuality";
            this.lbQuality.Size = new System.Drawing.Size(72, 23);
            this.lbQuality.TabIndex = 5;
            this.lbQuality.Text = "Quality";
            this.lbQuality.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tbQuality
            // 
            this.tbQuality.Location = new System.Drawing.Point(96, 48);
            this.tbQuality.Name = "tbQuality";
            this.tbQuality.Size = new System.Drawing.Size(48, 20);
            this.tbQuality.TabIndex = 4;
            this.tbQuality.Text = "";
            this.tbQuality.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbQuality.Leave += new System.EventHandler(this.tbQuality_Leave);
            // 
            // tabs
            // 
            this.tabs.Controls.Add(this.tabSource);
            this.tabs.Controls.Add(this.tabOutput);
            this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabs.Location = new System.Drawing.Point(0, 0);
            this.tabs.Name = "tabs";
            this.tabs.SelectedIndex = 0;
            this.tabs.Size = new System.Drawing.Size(363, 297);
            this.tabs.TabIndex = 8;
            // 
            // tabSource
            // 
            this.tabSource.Controls.Add(this.srcTabs);
            this.tabSource.Controls.Add(this.pSize);
            this.tabSource.Location = new System.Drawing.Point(4, 22);
            this.tabSource.Name = "tabSource";
            this.tabSource.Padding = new System.Windows.Forms.Padding(5);
            this.tabSource.Size = new System.Drawing.Size(355, 271);
            this.tabSource.TabIndex = 1;
            this.tabSource.Text = " Source";
            this.tabSource.UseVisualStyleBackColor = true;
            // 
            // srcTabs
            // 
            this.srcTabs.Controls.Add(this.srcTabInteractive);
            this.srcTabs.Controls.Add(this.srcTabAnimation);
            this.srcTabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.srcTabs.Location = new System.Drawing.Point(5, 75);
            this.srcTabs.Name = "srcTabs";
            this.srcTabs.SelectedIndex = 0;
            this.srcTabs.Size = new System.Drawing.Size(345, 191);
            this.srcTabs.TabIndex = 0;
            this.srcTabs.SelectedIndexChanged += new System.EventHandler(this.srcTabs_SelectedIndexChanged);
            // 
            // srcTabInteractive
            // 
            this.srcTabInteractive.Controls.Add(this.lbCaptureTime);
            this.srcTabInteractive.Controls.Add(this.gbCaptureEvents);
            this.srcTabInteractive.Controls.Add(this.lbCaptureMessage);
            this.srcTabInteractive.Controls.Add(this.btRecordStart);
            this.srcTabInteractive.Location = new System.Drawing.Point(4, 22);
            this.srcTabInteractive.Name = "srcTabInteractive";
            this.srcTabInteractive.Size = new System.Drawing.Size(337, 165);
            this.srcTabInteractive.TabIndex = 1;
            this.srcTabInteractive.Text = "Interactive";
            this.srcTabInteractive.UseVisualStyleBackColor = true;
            // 
            // lbCaptureTime
            // 
            this.lbCaptureTime.Location = new System.Drawing.Point(192, 104);
            this.lbCaptureTime.Name = "lbCaptureTime";
            this.lbCaptureTime.Size = new System.Drawing.Size(136, 23);
            this.lbCaptureTime.TabIndex = 8;
            this.lbCaptureTime.Text = "00:00";
            this.lbCaptureTime.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // gbCaptureEvents
            // 
            this.gbCaptureEvents.Controls.Add(this.cbCaptureWinMouse);
            this.gbCaptureEvents.Controls.Add(this.cbCaptureWinKeys);
            this.gbCaptureEvents.Controls.Add(this.cbCaptureDxKeys);
            this.gbCaptureEvents.Controls.Add(this.cbCaptureDxMouse);
            this.gbCaptureEvents.Location = new System.Drawing.Point(8, 8);
            this.gbCaptureEvents.Name = "gbCaptureEvents";
            this.gbCaptureEvents.Size = new System.Drawing.Size(320, 88);
            this.gbCaptureEvents.TabIndex = 7;
            this.gbCaptureEvents.TabStop = false;
            this.gbCaptureEvents.Text = "Capture Events";
            // 
            // cbCaptureWinMouse
            // 
            this.cbCaptureWinMouse.Location = new System.Drawing.Point(16, 48);
            this.cbCaptureWinMouse.Name = "cbCaptureWinMouse";
            this.cbCaptureWinMouse.Size = new System.Drawing.Size(120, 24);
            this.cbCaptureWinMouse.TabIndex = 1;
            this.cbCaptureWinMouse.Text = "Windows Mouse";
            // 
            // cbCaptureWinKeys
            // 
            this.cbCaptureWinKeys.Location = new System.Drawing.Point(16, 24);
            this.cbCaptureWinKeys.Name = "cbCaptureWinKeys";
            this.cbCaptureWinKeys.Size = new System.Drawing.Size(120, 24);
            this.cbCaptureWinKeys.TabIndex = 0;
            this.cbCaptureWinKeys.Text = "Windows Keys";
            // 
            // cbCaptureDxKeys
            // 
            this.cbCaptureDxKeys.Enabled = false;
            this.cbCaptureDxKeys.Location = new System.Drawing.Point(144, 24);
            this.cbCaptureDxKeys.Name = "cbCaptureDxKeys";
            this.cbCaptureDxKeys.Size = new System.Drawing.Size(104, 24);
            this.cbCaptureDxKeys.TabIndex = 2;
            this.cbCaptureDxKeys.Text = "DirectX Keys";
            // 
            // cbCaptureDxMouse
            // 
            this.cbCaptureDxMouse.Enabled = false;
            this.cbCaptureDxMouse.Location = new System.Drawing.Point(144, 48);
            this.cbCaptureDxMouse.Name = "cbCaptureDxMouse";
            this.cbCaptureDxMouse.Size = new System.Drawing.Size(104, 24);
            this.cbCaptureDxMouse.TabIndex = 3;
            this.cbCaptureDxMouse.Text = "DirectX Mouse";
            // 
            // lbCaptureMessage
            // 
            this.lbCaptureMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbCaptureMessage.Location = new System.Drawing.Point(16, 136);
            this.lbCaptureMessage.Name = "lbCaptureMessage";
            this.lbCaptureMessage.Size = new System.Drawing.Size(312, 17);
            this.lbCaptureMessage.TabIndex = 5;
            this.lbCaptureMessage.Text = "Messages";
            // 
            // btRecordStart
            // 
            this.btRecordStart.Location = new System.Drawing.Point(16, 104);
            this.btRecordStart.Name = "btRecordStart";
            this.btRecordStart.Size = new System.Drawing.Size(88, 23);
            this.btRecordStart.TabIndex = 4;
            this.btRecordStart.Text = "Start Capture";
            this.btRecordStart.Click += new System.EventHandler(this.btRecordStart_Click);
            // 
            // srcTabAnimation
            // 
            this.srcTabAnimation.Controls.Add(this.cbSrcAnimation);
            this.srcTabAnimation.Controls.Add(this.tbSrcSpeed);
            this.srcTabAnimation.Controls.Add(this.lbSrcAnimation);
            this.srcTabAnimation.Controls.Add(this.cbSrcSlice);
            this.srcTabAnimation.Controls.Add(this.lbSrcSlice);
            this.srcTabAnimation.Controls.Add(this.lbSrcSpeed);
            this.srcTabAnimation.Location = new System.Drawing.Point(4, 22);
            this.srcTabAnimation.Name = "srcTabAnimation";
            this.srcTabAnimation.Size = new System.Drawing.Size(337, 165);
            this.srcTabAnimation.TabIndex = 1;
            this.srcTabAnimation.Text = "Animation";
            this.srcTabAnimation.UseVisualStyleBackColor = true;
            // 
            // cbSrcAnimation
            // 
            this.cbSrcAnimation.Location = new System.Drawing.Point(136, 16);
            this.cbSrcAnimation.Name = "cbSrcAnimation";
            this.cbSrcAnimation.Size = new System.Drawing.Size(192, 21);
            this.cbSrcAnimation.TabIndex = 3;
            this.cbSrcAnimation.DropDown += new System.EventHandler(this.cbSrcAnimation_DropDown);
            // 
            // tbSrcSpeed
            // 
            this.tbSrcSpeed.Location = new System.Drawing.Point(232, 80);
            this.tbSrcSpeed.Name = "tbSrcSpeed";
            this.tbSrcSpeed.Size = new System.Drawing.Size(96, 20);
            this.tbSrcSpeed.TabIndex = 2;
            this.tbSrcSpeed.Text = "10.0";
            this.tbSrcSpeed.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lbSrcAnimation
            // 
            this.lbSrcAnimation.Location = new System.Drawing.Point(16, 16);
            this.lbSrcAnimation.Name = "lbSrcAnimation";
            this.lbSrcAnimation.Size = new System.Drawing.Size(100, 24);
            this.lbSrcAnimation.TabIndex = 1;
            this.lbSrcAnimation.Text = "Animation";
            this.lbSrcAnimation.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cbSrcSlice
            // 
            this.cbSrcSlice.Location = new System.Drawing.Point(136, 48);
            this.cbSrcSlice.Name = "cbSrcSlice";
            this.cbSrcSlice.Size = new System.Drawing.Size(192, 21);
            this.cbSrcSlice.TabIndex = 0;
            this.cbSrcSlice.DropDown += new System.EventHandler(this.cbSrcSlice_DropDown);
            // 
            // lbSrcSlice
            // 
            this.lbSrcSlice.Location = new System.Drawing.Point(16, 48);
            this.lbSrcSlice.Name = "lbSrcSlice";
            this.lbSrcSlice.Size = new System.Drawing.Size(100, 24);
            this.lbSrcSlice.TabIndex = 1;
            this.lbSrcSlice.Text = "Slice";
            this.lbSrcSlice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbSrcSpeed
            // 
            this.lbSrcSpeed.Location = new System.Drawing.Point(16, 80);
            this.lbSrcSpeed.Name = "lbSrcSpeed";
            this.lbSrcSpeed.Size = new System.Drawing.Size(100, 24);
            this.lbSrcSpeed.TabIndex = 1;
            this.lbSrcSpeed.Text = "Speed";
            this.lbSrcSpeed.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pSize
            // 
            this.pSize.Controls.Add(this.cbNoSceneActivate);
            this.pSize.Controls.Add(this.tbWidth);
            this.pSize.Controls.Add(this.label1);
            this.pSize.Controls.Add(this.lbSize);
            this.pSize.Controls.Add(this.lbSizeX);
            this.pSize.Controls.Add(this.tbHeight);
            this.pSize.Dock = System.Windows.Forms.DockStyle.Top;
            this.pSize.Location = new System.Drawing.Point(5, 5);
            this.pSize.Name = "pSize";
            this.pSize.Size = new System.Drawing.Size(345, 70);
            this.pSize.TabIndex = 3;
            // 
            // cbNoSceneActivate
            // 
            this.cbNoSceneActivate.AutoSize = true;
            this.cbNoSceneActivate.Location = new System.Drawing.Point(70, 38);
            this.cbNoSceneActivate.Name = "cbNoSceneActivate";
            this.cbNoSceneActivate.Size = new System.Drawing.Size(182, 17);
            this.cbNoSceneActivate.TabIndex = 3;
            this.cbNoSceneActivate.Text = "Do not fire Scene Activate Event";
            this.cbNoSceneActivate.UseVisualStyleBackColor = true;
            // 
            // tbWidth
            // 
            this.tbWidth.Location = new System.Drawing.Point(69, 12);
            this.tbWidth.Name = "tbWidth";
            this.tbWidth.Size = new System.Drawing.Size(72, 20);
            this.tbWidth.TabIndex = 1;
            this.tbWidth.Text = "0";
            this.tbWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(13, 34);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 23);
            this.label1.TabIndex = 2;
            this.label1.Text = "Options";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbSize
            // 
            this.lbSize.Location = new System.Drawing.Point(13, 12);
            this.lbSize.Name = "lbSize";
            this.lbSize.Size = new System.Drawing.Size(56, 23);
            this.lbSize.TabIndex = 2;
            this.lbSize.Text = "Size";
            this.lbSize.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbSizeX
            // 
            this.lbSizeX.Location = new System.Drawing.Point(141, 12);
            this.lbSizeX.Name = "lbSizeX";
            this.lbSizeX.Size = new System.Drawing.Size(16, 23);
            this.lbSizeX.TabIndex = 2;
            this.lbSizeX.Text = "X";
            this.lbSizeX.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tbHeight
            // 
            this.tbHeight.Location = new System.Drawing.Point(157, 12);
            this.tbHeight.Name = "tbHeight";
            this.tbHeight.Size = new System.Drawing.Size(72, 20);
            this.tbHeight.TabIndex = 1;
            this.tbHeight.Text = "0";
            this.tbHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // tabOutput
            // 
            this.tabOutput.Controls.Add(this.outTabs);
            this.tabOutput.Controls.Add(this.pFormat);
            this.tabOutput.Location = new System.Drawing.Point(4, 22);
            this.tabOutput.Name = "tabOutput";
            this.tabOutput.Padding = new System.Windows.Forms.Padding(5);
            this.tabOutput.Size = new System.Drawing.Size(355, 271);
            this.tabOutput.TabIndex = 2;
            this.tabOutput.Text = "Output";
            this.tabOutput.UseVisualStyleBackColor = true;
            // 
            // outTabs
            // 
            this.outTabs.Controls.Add(this.outTabAVI);
            this.outTabs.Controls.Add(this.outTabImageSeq);
            this.outTabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.outTabs.Location = new System.Drawing.Point(5, 75);
            this.outTabs.Name = "outTabs";
            this.outTabs.SelectedIndex = 0;
            this.outTabs.Size = new System.Drawing.Size(345, 191);
            this.outTabs.TabIndex = 7;
            // 
            // outTabAVI
            // 
            this.outTabAVI.Controls.Add(this.cbCompressor);
            this.outTabAVI.Controls.Add(this.btAbout);
            this.outTabAVI.Controls.Add(this.btConfigure);
            this.outTabAVI.Controls.Add(this.cbDataRate);
            this.outTabAVI.Controls.Add(this.tbDataRate);
            this.outTabAVI.Controls.Add(this.lbDataRate);
            this.outTabAVI.Controls.Add(this.cbForceKeyframe);
            this.outTabAVI.Controls.Add(this.tbForceKeyframe);
            this.outTabAVI.Controls.Add(this.lbForceKeyframe);
            this.outTabAVI.Controls.Add(this.trQuality);
            this.outTabAVI.Controls.Add(this.lbQuality);
            this.outTabAVI.Controls.Add(this.tbQuality);
            this.outTabAVI.Location = new System.Drawing.Point(4, 22);
            this.outTabAVI.Name = "outTabAVI";
            this.outTabAVI.Size = new System.Drawing.Size(337, 165);
            this.outTabAVI.TabIndex = 1;
            this.outTabAVI.Text = "AVI File";
            this.outTabAVI.UseVisualStyleBackColor = true;
            // 
            // outTabImageSeq
            // 
            this.outTabImageSeq.Controls.Add(this.lbBaseFilename);
            this.outTabImageSeq.Controls.Add(this.tbOutBaseFilename);
            this.outTabImageSeq.Controls.Add(this.cbOutImageFormat);
            this.outTabImageSeq.Controls.Add(this.lbFormat);
            this.outTabImageSeq.Location = new System.Drawing.Point(4, 22);
            this.outTabImageSeq.Name = "outTabImageSeq";
            this.outTabImageSeq.Size = new System.Drawing.Size(337, 165);
            this.outTabImageSeq.TabIndex = 1;
            this.outTabImageSeq.Text = "Image Sequence";
            this.outTabImageSeq.UseVisualStyleBackColor = true;
            // 
            // lbBaseFilename
            // 
            this.lbBaseFilename.Location = new System.Drawing.Point(16, 16);
            this.lbBaseFilename.Name = "lbBaseFilename";
            this.lbBaseFilename.Size = new System.Drawing.Size(100, 16);
            this.lbBaseFilename.TabIndex = 2;
            this.lbBaseFilename.Text = "Base Filename";
            // 
            // tbOutBaseFilename
            // 
            this.tbOutBaseFilename.Location = new System.Drawing.Point(128, 16);
            this.tbOutBaseFilename.Name = "tbOutBaseFilename";
            this.tbOutBaseFilename.Size = new System.Drawing.Size(193, 20);
            this.tbOutBaseFilename.TabIndex = 1;
            this.tbOutBaseFilename.Text = "";
            // 
            // cbOutImageFormat
            // 
            this.cbOutImageFormat.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(234)), ((System.Byte)(242)), ((System.Byte)(251)));
            this.cbOutImageFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbOutImageFormat.Items.AddRange(new object[] {
            "BMP",
            "JPG",
            "TGA",
            "TIF",
            "PNG"});
            this.cbOutImageFormat.Location = new System.Drawing.Point(128, 40);
            this.cbOutImageFormat.Name = "cbOutImageFormat";
            this.cbOutImageFormat.Size = new System.Drawing.Size(88, 21);
            this.cbOutImageFormat.TabIndex = 0;
            // 
            // lbFormat
            // 
            this.lbFormat.Location = new System.Drawing.Point(16, 40);
            this.lbFormat.Name = "lbFormat";
            this.lbFormat.Size = new System.Drawing.Size(100, 16);
            this.lbFormat.TabIndex = 2;
            this.lbFormat.Text = "Image Format";
            // 
            // pFormat
            // 
            this.pFormat.Controls.Add(this.lbOutFPS);
            this.pFormat.Controls.Add(this.cbAlpha);
            this.pFormat.Controls.Add(this.lbInterlacing);
            this.pFormat.Controls.Add(this.cbOutInterlacing);
            this.pFormat.Controls.Add(this.tbOutFPS);
            this.pFormat.Dock = System.Windows.Forms.DockStyle.Top;
            this.pFormat.Location = new System.Drawing.Point(5, 5);
            this.pFormat.Name = "pFormat";
            this.pFormat.Size = new System.Drawing.Size(345, 70);
            this.pFormat.TabIndex = 12;
            // 
            // lbOutFPS
            // 
            this.lbOutFPS.Location = new System.Drawing.Point(10, 13);
            this.lbOutFPS.Name = "lbOutFPS";
            this.lbOutFPS.Size = new System.Drawing.Size(120, 23);
            this.lbOutFPS.TabIndex = 9;
            this.lbOutFPS.Text = "Frames per Second";
            // 
            // cbAlpha
            // 
            this.cbAlpha.Location = new System.Drawing.Point(250, 37);
            this.cbAlpha.Name = "cbAlpha";
            this.cbAlpha.Size = new System.Drawing.Size(104, 24);
            this.cbAlpha.TabIndex = 11;
            this.cbAlpha.Text = "With Alpha";
            // 
            // lbInterlacing
            // 
            this.lbInterlacing.Location = new System.Drawing.Point(10, 37);
            this.lbInterlacing.Name = "lbInterlacing";
            this.lbInterlacing.Size = new System.Drawing.Size(120, 23);
            this.lbInterlacing.TabIndex = 9;
            this.lbInterlacing.Text = "Interlacing";
            // 
            // cbOutInterlacing
            // 
            this.cbOutInterlacing.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbOutInterlacing.Location = new System.Drawing.Point(138, 37);
            this.cbOutInterlacing.Name = "cbOutInterlacing";
            this.cbOutInterlacing.Size = new System.Drawing.Size(88, 21);
            this.cbOutInterlacing.TabIndex = 10;
            // 
            // tbOutFPS
            // 
            this.tbOutFPS.Location = new System.Drawing.Point(138, 13);
            this.tbOutFPS.Name = "tbOutFPS";
            this.tbOutFPS.Size = new System.Drawing.Size(88, 20);
            this.tbOutFPS.TabIndex = 8;
            this.tbOutFPS.Text = "60";
            this.tbOutFPS.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // btCancel
            // 
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(267, 12);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 23);
            this.btCancel.TabIndex = 9;
            this.btCancel.Text = "Cancel";
            this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
            // 
            // btPlayout
            // 
            this.btPlayout.Location = new System.Drawing.Point(186, 12);
            this.btPlayout.Name = "btPlayout";
            this.btPlayout.Size = new System.Drawing.Size(75, 23);
            this.btPlayout.TabIndex = 9;
            this.btPlayout.Text = "Playout";
            this.btPlayout.Click += new System.EventHandler(this.btPlayout_Click);
            // 
            // btLoadProfile
            // 
            this.btLoadProfile.Location = new System.Drawing.Point(16, 12);
            this.btLoadProfile.Name = "btLoadProfile";
            this.btLoadProfile.Size = new System.Drawing.Size(75, 23);
            this.btLoadProfile.TabIndex = 10;
            this.btLoadProfile.Text = "Load Profile";
            this.btLoadProfile.Click += new System.EventHandler(this.btLoadProfile_Click);
            // 
            // btSaveProfile
            // 
            this.btSaveProfile.Location = new System.Drawing.Point(96, 12);
            this.btSaveProfile.Name = "btSaveProfile";
            this.btSaveProfile.Size = new System.Drawing.Size(75, 23);
            this.btSaveProfile.TabIndex = 10;
            this.btSaveProfile.Text = "Save Profile";
            this.btSaveProfile.Click += new System.EventHandler(this.btSaveProfile_Click);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.SynchronizingObject = this;
            this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Elapsed);
            // 
            // folderBrowserDialog
            // 
            this.folderBrowserDialog.Description = "Select Output Folder";
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.DefaultExt = "avi";
            this.saveFileDialog.Filter = "AVI File|*.avi|All Files|*.*";
            this.saveFileDialog.Title = "Select Output File";
            // 
            // pBottom
            // 
            this.pBottom.Controls.Add(this.progressBar);
            this.pBottom.Controls.Add(this.btCancel);
            this.pBottom.Controls.Add(this.btLoadProfile);
            this.pBottom.Controls.Add(this.btPlayout);
            this.pBottom.Controls.Add(this.btSaveProfile);
            this.pBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pBottom.Location = new System.Drawing.Point(0, 297);
            this.pBottom.Name = "pBottom";
            this.pBottom.Size = new System.Drawing.Size(363, 47);
            this.pBottom.TabIndex = 12;
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(16, 12);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(245, 23);
            this.progressBar.TabIndex = 12;
            this.progressBar.Value = 10;
            this.progressBar.Visible = false;
            // 
            // PlayoutForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(363, 344);
            this.ControlBox = false;
            this.Controls.Add(this.tabs);
            this.Controls.Add(this.pBottom);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PlayoutForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Playout";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Closed += new System.EventHandler(this.PlayoutForm_Closed);
            ((System.ComponentModel.ISupportInitialize)(this.trQuality)).EndInit();
            this.tabs.ResumeLayout(false);
            this.tabSource.ResumeLayout(false);
            this.srcTabs.ResumeLayout(false);
            this.srcTabInteractive.ResumeLayout(false);
            this.gbCaptureEvents.ResumeLayout(false);
            this.srcTabAnimation.ResumeLayout(false);
            this.srcTabAnimation.PerformLayout();
            this.pSize.ResumeLayout(false);
            this.pSize.PerformLayout();
            this.tabOutput.ResumeLayout(false);
            this.outTabs.ResumeLayout(false);
            this.outTabAVI.ResumeLayout(false);
            this.outTabAVI.PerformLayout();
            this.outTabImageSeq.ResumeLayout(false);
            this.outTabImageSeq.PerformLayout();
            this.pFormat.ResumeLayout(false);
            this.pFormat.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).EndInit();
            this.pBottom.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// The lists are filled before ConfigToUI runs, because it selects interlacing and image
        /// format by enum value and finds the compressor by walking cbCompressor's items. The
        /// closing call to the scene handler fills the animation and slice lists and sets whether
        /// Playout is enabled.
        /// </summary>
        private void Form1_Load(object sender, System.EventArgs e)
        {
            ICVideoCompressionInfoCollection compressors = new ICVideoCompressionInfoCollection(200, 200, false);

            // This entry must be added first, because ConfigToUI falls back to index 0 when the
            // stored FourCC is not found.
            cbCompressor.Items.Add(ICInfo.Uncompressed);

            foreach (ICInfo ii in compressors)
            {
                cbCompressor.Items.Add(ii);
            }

            // Enum values, not strings, are added, so that ConfigToUI can select by
            // cfg.Interlacing and UIToConfig can unbox SelectedItem to the enum.
            cbOutInterlacing.Items.Clear();
            cbOutInterlacing.Items.Add(Zalrafen.Kernel.Sys.PlayoutInterlacing.None);
            cbOutInterlacing.Items.Add(Zalrafen.Kernel.Sys.PlayoutInterlacing.Frame);
            cbOutInterlacing.Items.Add(Zalrafen.Kernel.Sys.PlayoutInterlacing.Field);

            // The string entries added in InitializeComponent are replaced by enum values, because
            // UIToConfig casts SelectedItem to PlayoutImageFormat.
            cbOutImageFormat.Items.Clear();
            cbOutImageFormat.Items.Add(Zalrafen.Kernel.Sys.PlayoutImageFormat.JPG);
            cbOutImageFormat.Items.Add(Zalrafen.Kernel.Sys.PlayoutImageFormat.TGA);
            cbOutImageFormat.Items.Add(Zalrafen.Kernel.Sys.PlayoutImageFormat.PNG);
            cbOutImageFormat.Items.Add(Zalrafen.Kernel.Sys.PlayoutImageFormat.BMP);
            cbOutImageFormat.Items.Add(Zalrafen.Kernel.Sys.PlayoutImageFormat.TIF);

            ConfigToUI(config);
            RenderItems_CurrentItemChanged(this, null);
        }

        /// <summary>
        /// During a playout this only calls Playout.Cancel. The controls are restored by the
        /// finally block in btPlayout_Click once Start returns. With no playout running, the click
        /// closes the form.
        /// </summary>
        private void btCancel_Click(object sender, System.EventArgs e)
        {
            if (currentPlayout != null)
            {
                currentPlayout.Cancel();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Runs the whole playout from the UI thread. It checks for modules, reads the controls
        /// into config, asks for a target path and then calls Start. The Progress callback is what
        /// keeps the form responsive during Start.
        /// </summary>
        private void btPlayout_Click(object sender, System.EventArgs e)
        {
            if (currentPlayout != null)
                return;
            // At least one module is needed. With none, the click does nothing and shows no
            // message.
            Zalrafen.Kernel.Sys.VModule[] targetModules = GetAllModules();
            if (targetModules == null || targetModules.Length == 0)
                return;

            // Settings are read from the controls before the path dialogs are shown, so Output
            // decides which dialog appears.
            try { UIToConfig(config); }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("Playout", "Playout failed", ex, Zalrafen.Kernel.VPopup.All);
                return;
            }

            string playoutPath = null;
            // Any registry failure is ignored. A missing key yields null, and the dialogs then
            // open without a preset path.
            try { playoutPath = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Zalrafen Technology Group\Zalrafen 2008\LastPlayoutPath", false).GetValue("LastPlayoutPath") as string; }
            catch { }

            // AVI output asks for a single file; image output asks for a folder.
            if (config.Output == Zalrafen.Kernel.Sys.PlayoutOutput.AVI)
            {
                // The same stored value presets both dialogs. After an image playout the file
                // dialog therefore starts from a folder path, and after an AVI playout the folder
                // dialog starts from a file path.
                if (playoutPath != null) saveFileDialog.FileName = playoutPath;
                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                playoutPath = saveFileDialog.FileName;                
            }
            else
            {
                if (playoutPath != null) folderBrowserDialog.SelectedPath = playoutPath;
                if (folderBrowserDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                playoutPath = folderBrowserDialog.SelectedPath;
            }

            // The chosen path is remembered for the next playout. Write failures are ignored.
            try { if (playoutPath != null) Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Zalrafen Technology Group\Zalrafen 2008\LastPlayoutPath").SetValue("LastPlayoutPath", playoutPath); }
            catch { }

            // Keeps settings from being edited while the playout runs. The finally block
            // re-enables them even if Start throws.
            tabs.Enabled = false;
            btPlayout.Enabled = false;
            btLoadProfile.Enabled = false;

            progressBar.Value = 0;
            progressBar.Visible = true;
            // Lets the progress bar appear before playout starts.
            Application.DoEvents();
            try
            {
                // currentPlayout is non-null only between this assignment and the finally block.
                // btCancel_Click uses that to choose between cancelling the playout and closing
                // the dialog.
                Playout p = new Playout(config, targetModules, playoutPath);
                currentPlayout = p;
                p.Start(new EventHandler(Progress), cbNoSceneActivate.Checked);
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("Playout", "Playout failed", ex, Zalrafen.Kernel.VPopup.All); 
            }            
            finally
            {
                tabs.Enabled = true;
                btLoadProfile.Enabled = true;
                // Playout is not simply re-enabled. It stays disabled when the current layout
                // scene no longer has a scene, the same rule RenderItems_CurrentItemChanged
                // applies.
                btPlayout.Enabled = Global.Renderer.RenderLayoutManager.CurrentLayoutScene.Scene != null;
                progressBar.Value = 0;
                progressBar.Visible = false;
                currentPlayout = null;
            }
        }

        /// <summary>
        /// The sender must be the Playout. ProgressBar throws when Value is set outside
        /// Minimum..Maximum, which are the defaults 0..100 here, so Playout.Progress is expected in
        /// that range. The cast truncates, so 42.9 shows as 42.
        /// </summary>
        private void Progress(object sender, EventArgs e)
        {
            // Progress is cast to int for the bar. DoEvents lets clicks such as Cancel be
            // processed while Start is running.
            progressBar.Value = (int)((Playout)sender).Progress;
            Application.DoEvents();
        }


        /// <summary>
        /// Profiles are opened through the current project's URI manager rather than straight from
        /// disk. Assigning through Config refreshes every control, because the loaded profile is a
        /// new object and so differs from config.
        /// </summary>
        private void btLoadProfile_Click(object sender, System.EventArgs e)
        {
            if (currentPlayout != null)
                return;
            try
            {
                Zalrafen.Kernel.IO.ZalrafenUri selFile = Zalrafen.Designer.Shared.UseFileDialogs.SelectFileToOpen(DataPool.Profile, Global.ProjectManager.CurrentProjectFile.UriManager, null, out Zalrafen.Designer.Shared.FileSelectionType openType);
                if (selFile != null)
                {
                    Stream s = Global.ProjectManager.CurrentProjectFile.UriManager.GetReadStream(selFile);
                    using (s)
                    {
                        Zalrafen.Kernel.Sys.PlayoutConfig c = Zalrafen.Kernel.Sys.PlayoutConfig.FromStream(s);
                        // A null result from FromStream leaves the current settings untouched.
                        if (c != null) Config = c;
                    }
                }
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("Playout", "Load Profile failed", ex, Zalrafen.Kernel.VPopup.All);
            }
        }

        /// <summary>
        /// The controls are read into config before the save dialog opens. A non-numeric field
        /// therefore ends the click with the logged error before any file is chosen.
        /// </summary>
        private void btSaveProfile_Click(object sender, System.EventArgs e)
        {
            try
            {
                UIToConfig(config);
                Zalrafen.Kernel.IO.ZalrafenUri selFile = Zalrafen.Designer.Shared.UseFileDialogs.SelectFileForSave(DataPool.Profile, Global.ProjectManager.CurrentProjectFile.UriManager, null);
                if (selFile != null)
                {
                    Stream s = Global.ProjectManager.CurrentProjectFile.UriManager.GetWriteStream(selFile);
                    using (s)
                    {
                        config.ToStream(s);
                    }
                }
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("Playout", "Save Profile failed", ex, Zalrafen.Kernel.VPopup.All);
            }
        }

        /// <summary>
        /// Builds a new compressor object on every selection change, then enables About, Configure
        /// and the option rows according to that codec's capabilities.
        /// </summary>
        private void cbCompressor_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (noEvents)
                return;

            ICInfo i = (ICInfo)cbCompressor.SelectedItem;

            // Choosing "Uncompressed" leaves currentVideoCompressor null. The lines below then
            // disable About, Configure and every codec option.
            currentVideoCompressor =
                (i.IsUncompressed) ? null : new ICVideoCompressor((ICInfo)cbCompressor.SelectedItem);

            bool b;
            b = (currentVideoCompressor != null) ? currentVideoCompressor.CanAbout : false; btAbout.Enabled = b;
            b = (currentVideoCompressor != null) ? currentVideoCompressor.CanConfigure : false; btConfigure.Enabled = b;

            // Each line enables or disables one row: the checkbox or label, the text box and the
            // unit label. Data rate follows CanCrunchAndQuality, the keyframe interval follows
            // CanTemporal and quality follows CanQuality.
            b = (currentVideoCompressor == null) ? false : currentVideoCompressor.Info.CanCrunchAndQuality; cbDataRate.Enabled = b; tbDataRate.Enabled = b; lbDataRate.Enabled = b;
            b = (currentVideoCompressor == null) ? false : currentVideoCompressor.Info.CanTemporal; cbForceKeyframe.Enabled = b; tbForceKeyframe.Enabled = b; lbForceKeyframe.Enabled = b;
            b = (currentVideoCompressor == null) ? false : currentVideoCompressor.Info.CanQuality; lbQuality.Enabled = b; trQuality.Enabled = b; tbQuality.Enabled = b;
        }

        private void btAbout_Click(object sender, System.EventArgs e)
        {
            if (currentVideoCompressor != null)
                currentVideoCompressor.ShowAbout(this);
        }

        /// <summary>
        /// The codec's own dialog changes the compressor's State, and UIToConfig later copies that
        /// State into cfg.Config.
        /// </summary>
        private void btConfigure_Click(object sender, System.EventArgs e)
        {
            if (currentVideoCompressor != null)
            {
                currentVideoCompressor.ShowConfigure(this);
                // Reads the codec state after the configuration dialog closes.
                byte[] cfg = currentVideoCompressor.State;
            }
        }

        /// <summary>
        /// Keeps the text box in step with the slider. tbQuality_Leave handles the opposite
        /// direction.
        /// </summary>
        private void trQuality_Scroll(object sender, System.EventArgs e)
        {
            this.tbQuality.Text = "" + this.trQuality.Value;
        }


        /// <summary>
        /// Returns a fresh config filled from the controls, leaving the dialog's own config
        /// untouched.
        /// </summary>
        private Zalrafen.Kernel.Sys.PlayoutConfig UIToConfig()
        {
            // Parse errors from the overload below reach the caller, and no partly filled config
            // is returned.
            Zalrafen.Kernel.Sys.PlayoutConfig cfg = new Zalrafen.Kernel.Sys.PlayoutConfig();
            UIToConfig(cfg);
            return cfg;
        }

        /// <summary>
        /// Sets only the fields the controls represent. CapturedEventsList, CapturedTime and the
        /// capture start values are left alone, so a capture stored by btRecordStart_Click survives
        /// later reads from the UI. A parse error stops the method with the earlier fields already
        /// written.
        /// </summary>
        private void UIToConfig(Zalrafen.Kernel.Sys.PlayoutConfig cfg)
        {
            // Any tab other than Interactive counts as Animation.
            cfg.Source = (srcTabs.SelectedTab != srcTabInteractive) ? Zalrafen.Kernel.Sys.PlayoutSource.Animation : Zalrafen.Kernel.Sys.PlayoutSource.Interactive;
            // int.Parse and double.Parse throw FormatException on text that is not a number.
            cfg.Width = int.Parse(tbWidth.Text);
            cfg.Height = int.Parse(tbHeight.Text);
            cfg.DoNotFireSceneEvents = cbNoSceneActivate.Checked;

            // Starts from None and ORs in one flag per checked box. With Windows Keys and Windows
            // Mouse checked, for example, the result is WindowsKeys | WindowsMouse.
            Zalrafen.Kernel.Sys.PlayoutCaptureEvents e = Zalrafen.Kernel.Sys.PlayoutCaptureEvents.None;
            if (cbCaptureWinKeys.Checked) e |= Zalrafen.Kernel.Sys.PlayoutCaptureEvents.WindowsKeys;
            if (cbCaptureWinMouse.Checked) e |= Zalrafen.Kernel.Sys.PlayoutCaptureEvents.WindowsMouse;
            if (cbCaptureDxKeys.Checked) e |= Zalrafen.Kernel.Sys.PlayoutCaptureEvents.DirectXKeys;
            if (cbCaptureDxMouse.Checked) e |= Zalrafen.Kernel.Sys.PlayoutCaptureEvents.DirectXMouse;
            cfg.CapturedEvents = e;

            // The combo texts are stored as shown, even when they name no existing animation or
            // slice.
            cfg.Animation = cbSrcAnimation.Text;
            cfg.Slice = cbSrcSlice.Text;
            cfg.Speed = double.Parse(tbSrcSpeed.Text);

            // Any tab other than the AVI tab counts as image output.
            cfg.Output = (outTabs.SelectedTab != outTabAVI) ? Zalrafen.Kernel.Sys.PlayoutOutput.Images : Zalrafen.Kernel.Sys.PlayoutOutput.AVI;
            // Only whole numbers are accepted for the frame rate, so text such as 29.97 throws
            // here.
            cfg.FPS = int.Parse(tbOutFPS.Text);
            // The cast needs a selected item. A null SelectedItem cannot be unboxed to the enum.
            cfg.Interlacing = (Zalrafen.Kernel.Sys.PlayoutInterlacing)cbOutInterlacing.SelectedItem;

            cfg.Alpha = cbAlpha.Checked;
            // ConfigToUI later compares this FourCC against each list entry to select the
            // compressor again.
            cfg.FourCC = ((ICInfo)cbCompressor.SelectedItem).fccHandler;
            // With no compressor (uncompressed), no codec state is stored.
            cfg.Config = currentVideoCompressor != null ? currentVideoCompressor.State : null;

            // Quality is taken from the slider, not from the text box, so text that
            // tbQuality_Leave could not parse has no effect. The data-rate and keyframe values
            // come from their text boxes, and their checkboxes are not read; 0 in a box is what
            // marks that option off.
            cfg.Quality = trQuality.Value;
            cfg.DataRate = int.Parse(tbDataRate.Text);
            cfg.Temporal = int.Parse(tbForceKeyframe.Text);

            cfg.BaseFilename = tbOutBaseFilename.Text;
            cfg.ImageFormat = (Zalrafen.Kernel.Sys.PlayoutImageFormat)cbOutImageFormat.SelectedItem;
        }

        private void ConfigToUI(Zalrafen.Kernel.Sys.PlayoutConfig cfg)
        { 
            // Suppresses the Leave and compressor-change handlers while fields are filled from
            // code. It must be cleared again at the end of this method, or those handlers stay
            // inactive.
            noEvents = true;

            // A Source or Output value other than the two handled here leaves the current tab as
            // it is.
            if (cfg.Source == Zalrafen.Kernel.Sys.PlayoutSource.Interactive)
                srcTabs.SelectedTab = srcTabInteractive;
            else if (cfg.Source == Zalrafen.Kernel.Sys.PlayoutSource.Animation)
                srcTabs.SelectedTab = srcTabAnimation;

            tbWidth.Text = cfg.Width.ToString();
            tbHeight.Text = cfg.Height.ToString();
            cbNoSceneActivate.Checked = cfg.DoNotFireSceneEvents;

            // CapturedTime is in seconds.
            lbCaptureTime.Text = TimeSpan.FromSeconds(cfg.CapturedTime).ToString();
            lbCaptureMessage.Text = "";

            // Each checkbox reflects one flag of the CapturedEvents bit set.
            cbCaptureWinKeys.Checked = ((cfg.CapturedEvents & Zalrafen.Kernel.Sys.PlayoutCaptureEvents.WindowsKeys) > 0);
            cbCaptureWinMouse.Checked = ((cfg.CapturedEvents & Zalrafen.Kernel.Sys.PlayoutCaptureEvents.WindowsMouse) > 0);
            cbCaptureDxKeys.Checked = ((cfg.CapturedEvents & Zalrafen.Kernel.Sys.PlayoutCaptureEvents.DirectXKeys) > 0);
            cbCaptureDxMouse.Checked = ((cfg.CapturedEvents & Zalrafen.Kernel.Sys.PlayoutCaptureEvents.DirectXMouse) > 0);

            cbSrcAnimation.Text = ((cfg.Animation != null) ? cfg.Animation : "");
            cbSrcSlice.Text = ((cfg.Slice != null) ? cfg.Slice : "");
            tbSrcSpeed.Text = cfg.Speed.ToString();

            if (cfg.Output == Zalrafen.Kernel.Sys.PlayoutOutput.AVI)
                outTabs.SelectedTab = outTabAVI;
            else if (cfg.Output == Zalrafen.Kernel.Sys.PlayoutOutput.Images)
                outTabs.SelectedTab = outTabImageSeq;

            tbOutFPS.Text = cfg.FPS.ToString();
            // Selecting by enum value works because Form1_Load filled this list with enum values.
            cbOutInterlacing.SelectedItem = cfg.Interlacing;

            cbAlpha.Checked = cfg.Alpha;
            // Index 0 is the "Uncompressed" entry added first in Form1_Load. It stays selected
            // when no listed compressor matches the stored FourCC.
            cbCompressor.SelectedIndex = 0;
            for (int i = 0; i < cbCompressor.Items.Count; i++)
            {
                ICInfo ii = (ICInfo)cbCompressor.Items[i];
                if (ii.fccHandler == cfg.FourCC)
                {
                    cbCompressor.SelectedIndex = i;
                    break;
                }
            }

            tbDataRate.Text = cfg.DataRate.ToString();
            // A data rate of 0 means the option is off.
            cbDataRate.Checked = (cfg.DataRate != 0);
            // The slider's Maximum is 100, so a stored Quality outside 0..100 makes this
            // assignment throw.
            trQuality.Value = cfg.Quality;
            tbForceKeyframe.Text = cfg.Temporal.ToString();
            // A keyframe interval of 0 means the option is off.
            cbForceKeyframe.Checked = (cfg.Temporal != 0);
            tbOutBaseFilename.Text = cfg.BaseFilename;
            cbOutImageFormat.SelectedItem = cfg.ImageFormat;

            noEvents = false;
            // Runs only after noEvents is cleared, so the handler really executes. It rebuilds
            // currentVideoCompressor and the enabled state of the AVI controls for the compressor
            // just selected.
            cbCompressor_SelectedIndexChanged(this, System.EventArgs.Empty);
            // The saved codec state has to be applied after the handler above has run. That
            // handler creates a new compressor object, which would lose any state set before it.
            if (currentVideoCompressor != null) currentVideoCompressor.State = cfg.Config;
        }

        /// <summary>
        /// For example, typing 150 sets both the slider and the text to 100, and typing -5 sets
        /// both to 0.
        /// </summary>
        private void tbQuality_Leave(object sender, System.EventArgs e)
        {
            if (noEvents)
                return;

            try
            {
                // Clamped to 0..100, the range of trQuality. Non-numeric text is left as typed and
                // the slider keeps its value.
                int val = int.Parse(tbQuality.Text);
                if (val < 0) val = 0;
                else if (val > 100) val = 100;
                trQuality.Value = val;
                tbQuality.Text = val.ToString();
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// For example, -20 becomes 0 and unchecks Use DataRate, while 500 stays as it is and
        /// checks it.
        /// </summary>
        private void tbDataRate_Leave(object sender, System.EventArgs e)
        {
            if (noEvents)
                return;

            try
            {
                int val = int.Parse(tbDataRate.Text);
                // Negative values become 0, which also unchecks the option.
                if (val < 0) val = 0;
                tbDataRate.Text = val.ToString();
                cbDataRate.Checked = (val != 0);
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// For example, typing 25 keeps 25 and checks the keyframe option, while typing 0 unchecks
        /// it.
        /// </summary>
        private void tbForceKeyframe_Leave(object sender, System.EventArgs e)
        {
            if (noEvents)
                return;

            try
            {
                int val = int.Parse(tbForceKeyframe.Text);
                // Negative values become 0, which also unchecks the option.
                if (val < 0) val = 0;
                tbForceKeyframe.Text = val.ToString();
                cbForceKeyframe.Checked = (val != 0);
            }
            catch (FormatException)
            {
            }
        }




        /// <summary>
        /// Each click moves through three states: 0 is idle, 1 is armed (waiting for the scene to
        /// be prepared), 2 is capturing. Clicking in state 2 ends the capture and returns to 0.
        /// </summary>
        private void btRecordStart_Click(object sender, System.EventArgs e)
        {
            // Modules are fetched again on every click. A scene that disappears between arming and
            // starting therefore also sends the click to the reset branch.
            Zalrafen.Kernel.Sys.VModule[] targetModules = GetAllModules();
            // With no target module the state is forced to 2, so the click only resets the UI
            // instead of starting a capture.
            if (targetModules == null || targetModules.Length == 0)
                recordStatus = 2;

            switch (recordStatus)
            {
                case 0:
                    // Reads the controls so that config.CapturedEvents holds the checked flags the
                    // macro is built with. A parse error leaves this method before recordStatus
                    // changes.
                    UIToConfig(config);
                    recordStatus++;
                    btRecordStart.Text = "START";
                    btRecordStart.ForeColor = Color.Green;
                    lbCaptureMessage.Text = "Prepare now the Scene and Press Start again";

                    // The macro is created when armed; recording starts only on the next click.
                    macro = new Zalrafen.Kernel.Sys.VMacro(targetModules, config.CapturedEvents);
                    // These stay disabled until case 2 re-enables them, whether that comes from a
                    // STOP click or from a reset.
                    btLoadProfile.Enabled = false;
                    btSaveProfile.Enabled = false;
                    btPlayout.Enabled = false;
                    gbCaptureEvents.Enabled = false;
                    break;

                case 1:
                    recordStatus++;
                    btRecordStart.Text = "STOP";
                    btRecordStart.ForeColor = Color.Red;
                    lbCaptureMessage.Text = "Teach-In all events. Press STOP when done.";
                    // Events are recorded from here until STOP.
                    if (macro != null) macro.StartRealCapture();
                    break;

                // When case 2 is reached through a reset, macro is already null, so only the
                // buttons and labels are restored.
                case 2:
                    recordStatus = 0;
                    btRecordStart.Text = "Start Capture";
                    btRecordStart.ForeColor = SystemColors.ControlText;
                    lbCaptureMessage.Text = "";

                    if (macro != null)
                    {
                        // Stops recording before the events and timing are copied into the config.
                        macro.Stop();

                        // Contents are replaced, not appended, so each capture overwrites the
                        // previous one in the config.
                        if (config.CapturedEventsList == null) config.CapturedEventsList = new System.Collections.ArrayList();
                        config.CapturedEventsList.Clear();
                        config.CapturedEventsList.AddRange(macro.Events);

                        // Once macro is cleared, the timer shows this stored time and the stored
                        // count.
                        config.CapturedTime = macro.CapturedTime;
                        config.CaptureStarted = macro.Started;
                        config.CaptureStartedReal = macro.RealCaptureStarted;

                        macro = null;
                    }
                    btLoadProfile.Enabled = true;
                    btSaveProfile.Enabled = true;
                    srcTabs.Enabled = true;
                    btPlayout.Enabled = true;
                    tabs.Enabled = true;
                    gbCaptureEvents.Enabled = true;

                    break;
            }
        }

        private void srcTabs_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Changing the source tab during a capture stops the macro first and clears it. Case 2
            // then resets the buttons without copying any events, so the partial recording is
            // dropped.
            if (macro != null)
            {
                macro.Stop();
                macro = null;
                recordStatus = 2;
                btRecordStart_Click(null, null);
            }
        }

        /// <summary>
        /// Runs on each renderer item change, and once from Form1_Load with null EventArgs. Both
        /// lists are rebuilt from the modules current at that moment.
        /// </summary>
        private void RenderItems_CurrentItemChanged(object sender, EventArgs e)
        {
            UpdateAnimations();
            UpdateSlices();

            // Same reset as in srcTabs_SelectedIndexChanged. A scene change during capture
            // discards the events recorded so far.
            if (macro != null)
            {
                macro.Stop();
                macro = null;
                recordStatus = 2;
                btRecordStart_Click(null, null);
            }

            // Playout is offered only when the current layout scene has a scene.
            btPlayout.Enabled = Global.Renderer.RenderLayoutManager.CurrentLayoutScene.Scene != null;
        }

        /// <summary>
        /// Collects the current scene first, then the scene of each plane when the layout scene is
        /// a remote scene. Returns an empty array when there is none.
        /// </summary>
        private Zalrafen.Kernel.Sys.VModule[] GetAllModules()
        {
            List<Zalrafen.Kernel.Sys.VModule> modules = new List<Zalrafen.Kernel.Sys.VModule>();
            var currentModule = Global.Renderer.RenderLayoutManager.CurrentLayoutScene;
            var targetModule = currentModule.Scene;
            // A layout scene without a scene of its own can still supply modules through its
            // planes.
            if (targetModule != null) modules.Add(targetModule);

            // support for RemoteScene planes
            if (currentModule is IRemoteScene irs)
            {
                // The port array is used only for its length, and each index n is passed to
                // GetScene. The plane scenes are added after the current scene, in port order.
                var planes = irs.GetPorts(null);
                if (planes != null && planes.Length > 0)
                    for (int n = 0; n < planes.Length; n++)
                    {
                        // Ports whose scene is not a scene handle are skipped.
                        if (irs.GetScene(null, n) is Zalrafen.Kernel.Sys.ISceneHandle planeTarget)
                            modules.Add(planeTarget.Scene);
                    }
            }
            return modules.ToArray();
        }

        /// <summary>
        /// Rebuilding on each drop-down means the list includes components added since the last
        /// scene change.
        /// </summary>
        private void cbSrcAnimation_DropDown(object sender, System.EventArgs e)
        {
            UpdateAnimations();
        }

        private void cbSrcSlice_DropDown(object sender, System.EventArgs e)
        { 
            UpdateSlices();
        }

        /// <summary>
        /// List entry for one animation. It shows the component name, or "&lt;noname&gt;" when the
        /// name is empty, and flags entries whose name is empty or shared with another entry.
        /// </summary>
        class AnimItem
        {
            /// <summary>
            /// The cast requires the animation to also be an IVComponent. UpdateAnimations passes
            /// only objects it found among a module's components.
            /// </summary>
            public AnimItem(Zalrafen.Kernel.Animation.IAnimation anim)
            {
                this.component = (Zalrafen.Kernel.CModel.IVComponent)anim;
                this.displayName = component.Name;
                if (displayName == "")
                {
                    displayName = "<noname>";
                    bad = true;
                }
            }
            private Zalrafen.Kernel.CModel.IVComponent component;
            private String displayName;
            private bool bad;

            /// <summary>
            /// Marks both items as bad when their component names are equal.
            /// </summary>
            internal static void Check(AnimItem a, AnimItem b)
            {
                // Raw names are compared. Two empty names also match, but those items are already
                // marked bad by the constructor.
                if (a.component.Name == b.component.Name)
                {
                    a.bad = true;
                    b.bad = true;
                }
            }
            public override string ToString()
            {
                return displayName;
            }

            public bool Bad { get { return this.bad; } }
        }

        /// <summary>
        /// Clears first, so the list ends up empty when there are no modules. Items appear in the
        /// order GetAllModules returns the modules, current scene first.
        /// </summary>
        private void UpdateAnimations()
        {
            Zalrafen.Kernel.Sys.VModule[] targetModules = GetAllModules();
            cbSrcAnimation.Items.Clear();
            if (targetModules == null || targetModules.Length == 0)
                return;

            foreach (Zalrafen.Kernel.Sys.VModule targetModule in targetModules)
                foreach (Zalrafen.Kernel.CModel.IVComponent c in targetModule.Components)
                {
                    Zalrafen.Kernel.Animation.IAnimation anim = c as Zalrafen.Kernel.Animation.IAnimation;
                    // Only animations without a Control are offered.
                    if (anim != null && anim.Control == null)
                    {
                        cbSrcAnimation.Items.Add(new AnimItem(anim));

                        string name = c.Name.Trim();
                        if (name == "")
                            name = "<noname>";
                    }
                }

            // check for duplicate names...
            var l = cbSrcAnimation.Items.Count;
            // Compares every pair once, so n entries take n·(n−1)/2 checks; for example, 4 entries
            // take 6.
            for (int n = 0; n < l - 1; n++)
                for (int m = n + 1; m < l; m++)
                {
                    // Every entry is an AnimItem here, because this method adds nothing else to
                    // Items.
                    AnimItem.Check((AnimItem)cbSrcAnimation.Items[n], (AnimItem)cbSrcAnimation.Items[m]);
                }

        }

        /// <summary>
        /// Scans the modules again instead of reading the list items, so it works even if the
        /// animation list was never opened.
        /// </summary>
        private Zalrafen.Kernel.Animation.IAnimation GetAnimation()
        {
            Zalrafen.Kernel.Sys.VModule[] targetModules = GetAllModules();
            if (targetModules != null && targetModules.Length > 0)
                foreach (Zalrafen.Kernel.Sys.VModule targetModule in targetModules)
                    foreach (Zalrafen.Kernel.CModel.IVComponent c in targetModule.Components)
                    {
                        Zalrafen.Kernel.Animation.IAnimation anim = c as Zalrafen.Kernel.Animation.IAnimation;
                        // Looks up by the text in the combo box; empty names never match. With
                        // duplicate names the first component found wins.
                        if (anim != null && anim.Control == null && c.Name != "" && c.Name == cbSrcAnimation.Text)
                        {
                            return anim;
                        }
                    }
            return null;
        }


        /// <summary>
        /// Slices follow the animation named in cbSrcAnimation. The list is empty when no animation
        /// matches.
        /// </summary>
        private void UpdateSlices()
        {
            // Depends only on cbSrcAnimation.Text, so it follows whatever name is typed or chosen
            // there.
            Zalrafen.Kernel.Animation.IAnimation anim = GetAnimation();
            cbSrcSlice.Items.Clear();
            if (anim != null)
            {
                // Slice names are added as strings, so UIToConfig stores the chosen slice as its
                // name.
                foreach (Zalrafen.Kernel.Animation.Slice s in anim.Slices)
                    cbSrcSlice.Items.Add(s.Name);
            }
        }

        /// <summary>
        /// With the default Timer interval of 100 ms, the label refreshes about ten times a second.
        /// The first tick replaces the TimeSpan text that ConfigToUI writes.
        /// </summary>
        private void timer1_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // While a macro exists, the live capture values are shown; otherwise the values stored
            // in the config are shown.
            double t = (macro == null) ? config.CapturedTime : macro.CapturedTime;
            // The number of events recorded so far. Without a macro, the count stored in config is
            // shown instead.
            int c = (macro == null) ? config.CapturedEventsCount : macro.Count;
            TimeSpan ts = TimeSpan.FromSeconds(t);
            // For example, 75.5 s with 12 events gives "00:01:15.0500 (0012)". Milliseconds are
            // padded to four digits.
            string s = String.Format("{0:00}:{1:00}:{2:00}.{3:0000} ({4:0000})", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds, c);
            // Assigns only on change, to avoid repainting the label on every timer tick.
            if (lbCaptureTime.Text != s)
            {
                lbCaptureTime.Text = s;
            }
        }

        /// <summary>
        /// Keeps config as it was last read by UIToConfig, however the form was closed. Control
        /// edits that no UIToConfig call has read are not part of what is kept.
        /// </summary>
        private void PlayoutForm_Closed(object sender, EventArgs e)
        {
            try
            {
                // Serializes and reads back so the static field holds a separate copy. The next
                // dialog then starts from these settings without sharing this instance. If this
                // fails, the earlier copy is kept.
                MemoryStream ms = new MemoryStream();
                using (ms)
                {
                    config.ToStream(ms);
                    ms.Position = 0;
                    var newcfg = Zalrafen.Kernel.Sys.PlayoutConfig.FromStream(ms);
                    if (newcfg != null)
                        lastPlayoutConfig = newcfg;
                }
            }
            catch (Exception) { }
        }
    }

}
