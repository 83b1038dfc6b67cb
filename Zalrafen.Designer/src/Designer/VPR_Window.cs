/*
 * Edits a CFG_Window through the same Activate, Reset and Deactivate sequence, with the window
 * field as the state they share. UpdateAll and Deactivate both branch on the licence edition. On
 * Prime a single Minimized checkbox stands in for the three startup radio buttons and the
 * decoration checkboxes are locked, while other editions use the radio buttons and leave those
 * checkboxes editable. The cbCustomTitle handler keeps the title box enabled in step with its
 * checkbox while the user edits.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using static Zalrafen.Kernel.IO.RuntimeOptions;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Settings page that edits a CFG_Window. Activate loads it into the controls, and Deactivate
    /// writes the controls back and returns the same object.
    /// </summary>
    [Description("Defines how your Presentation starts up and the appearance Presentation Windows")]
    public class VPR_Window : UserControl, Zalrafen.Kernel.IConfigEditor
    {
        /// <summary>
        /// Only builds the controls; nothing is loaded until Activate supplies a CFG_Window.
        /// </summary>
        public VPR_Window()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null until Activate. Reset checks for that, while UpdateAll and Deactivate dereference
        /// it directly.
        /// </summary>
        private CFG_Window window;
        #region IConfigEditor Members

        /// <summary>
        /// Throws ArgumentException for null or any type other than CFG_Window. ValidateForEdition
        /// runs before UpdateAll so the controls show the values already adjusted for the edition.
        /// </summary>
        public void Activate(object data)
        {
            if (!(data is CFG_Window))
                throw new ArgumentException("No Config Data");
            window = (CFG_Window)data;
            window.ValidateForEdition();

            UpdateAll();
        }

        public void Reset()
        {
            // Before the first Activate there is nothing to reset, so this does nothing.
            if (window != null)
            {
                // Resetting the object alone would leave the controls stale, and the next
                // Deactivate would copy those stale states back.
                window.Reset();
                UpdateAll();
            }
        }

        /// <summary>
        /// Activate must have run first, because window is dereferenced without a check.
        /// </summary>
        public object Deactivate()
        {
            // Uses the same edition test as UpdateAll to find which controls hold the startup
            // mode. On Prime an unchecked box maps to Automatic, so a loaded Fullscreen comes back
            // as Automatic after an unchanged Prime round trip.
            if (License.LicInfo.Edition == License.LicEdition.Prime)
            {
                // Prime
                window.Startup = cbMinimized.Checked ? CFG_Window.StartupMode.Minimized : CFG_Window.StartupMode.Automatic;
            }
            else
            {
                // If no radio button is checked, for example when the loaded mode was Automatic,
                // Startup keeps its loaded value.
                if (rbMinimized.Checked) window.Startup = CFG_Window.StartupMode.Minimized;
                else if (rbWindowed.Checked) window.Startup = CFG_Window.StartupMode.Windowed;
                else if (rbFullscreen.Checked) window.Startup = CFG_Window.StartupMode.Fullscreen;
            }

            // On Prime these checkboxes are disabled but still hold the loaded values, so writing
            // them back leaves them unchanged.
            window.AllowToggle = cbAllowToggle.Checked;
            window.ShowInTaskBar = cbShowInTaskbar.Checked;
            window.ControlBox = cbControlBoxVisible.Checked;
            window.TopMost = cbTopMost.Checked;
            
            window.CustomTitle = cbCustomTitle.Checked;
            // The text is kept only while the custom title is on. Otherwise it is stored as empty.
            window.CustomTitleText = cbCustomTitle.Checked ? tbCustomTitle.Text : "";           

            // This is the same instance Activate received, modified in place.
            return window;
        }

        /// <summary>
        /// Fills every control from window. Its callers are Activate and Reset, and both call it
        /// only after window is set.
        /// </summary>
        private void UpdateAll()
        {
            // Prime shows a single Minimized checkbox, where unchecked means Default. The other
            // editions use the three radio buttons.
            if (License.LicInfo.Edition == License.LicEdition.Prime)
            {
                // Prime-Reduction
                cbMinimized.Visible = true;
                cbMinimized.Enabled = true;
                // The box is checked only for Minimized. Automatic, Windowed and Fullscreen all
                // leave it unchecked.
                cbMinimized.Checked = (window.Startup == CFG_Window.StartupMode.Minimized);
                rbMinimized.Visible = false;
                rbMinimized.Enabled = false;
                // All three radio buttons are cleared so none stays checked from an earlier
                // non-Prime load, even though only rbMinimized is hidden.
                rbMinimized.Checked = false;     
                rbWindowed.Enabled = false;
                rbWindowed.Checked = false;
                rbFullscreen.Enabled = false;
                rbFullscreen.Checked = false;

                cbAllowToggle.Enabled = false;
                cbAllowToggle.Checked = window.AllowToggle;
                cbShowInTaskbar.Enabled = false;
                cbShowInTaskbar.Checked = window.ShowInTaskBar;
                cbControlBoxVisible.Enabled = false;
                cbControlBoxVisible.Checked = window.ControlBox;
            }
            else
            {
                // Non-Prime
                cbMinimized.Visible = false;
                cbMinimized.Enabled = false;
                // Cleared so a tick from an earlier Prime load does not linger in the hidden box.
                cbMinimized.Checked = false;
                // rbMinimized is visible but disabled. It can show a loaded Minimized mode, but it
                // cannot be picked again once another mode is chosen.
                rbMinimized.Visible = true;
                rbMinimized.Enabled = false;
                // Radio buttons sharing gbStartupMode uncheck each other, so at most one ends up
                // checked. With Startup set to Windowed, only rbWindowed is set.
                rbMinimized.Checked = (window.Startup == CFG_Window.StartupMode.Minimized);
                rbWindowed.Enabled = true;
                rbWindowed.Checked = (window.Startup == CFG_Window.StartupMode.Windowed);
                rbFullscreen.Enabled = true;
                rbFullscreen.Checked = (window.Startup == CFG_Window.StartupMode.Fullscreen);
 
                cbAllowToggle.Enabled = true;
                cbAllowToggle.Checked = window.AllowToggle;
                cbShowInTaskbar.Enabled = true;
                cbShowInTaskbar.Checked = window.ShowInTaskBar;
                cbControlBoxVisible.Enabled = true;
                cbControlBoxVisible.Checked = window.ControlBox;
            }

            // The Enabled state of cbTopMost is never changed here, so it stays editable on every
            // edition.
            cbTopMost.Checked = window.TopMost;

            cbCustomTitle.Checked = window.CustomTitle;
            // This is set explicitly because assigning Checked raises CheckedChanged only when the
            // value actually changes.
            tbCustomTitle.Enabled = window.CustomTitle;
            // When the custom title is off the box shows empty, which matches how Deactivate
            // stores the text.
            tbCustomTitle.Text = window.CustomTitle ? window.CustomTitleText : "";
        }

        /// <summary>
        /// Wired in InitializeComponent, this keeps the text box usable only while the custom title
        /// is on as the user clicks.
        /// </summary>
        private void cbCustomTitle_CheckedChanged(object sender, EventArgs e)
        {
            tbCustomTitle.Enabled = cbCustomTitle.Checked;
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Owns toolTip1, so disposing this container releases it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private GroupBox gbStartupMode;
        private RadioButton rbFullscreen;
        private RadioButton rbWindowed;
        private RadioButton rbMinimized;
        private GroupBox gbWindowDeco;
        private CheckBox cbAllowToggle;
        private TextBox tbCustomTitle;
        private CheckBox cbTopMost;
        private CheckBox cbControlBoxVisible;
        private CheckBox cbCustomTitle;
        private CheckBox cbMinimized;
        private CheckBox cbShowInTaskbar;
        private ToolTip toolTip1;

        /// <summary>
        /// The container is released only on explicit disposal, and base.Dispose then handles the
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// cbMinimized and rbMinimized sit at almost the same spot in gbStartupMode, which works
        /// because UpdateAll makes only one of them visible. The CheckedChanged hookup for
        /// cbCustomTitle is made here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.gbStartupMode = new GroupBox();
            this.cbMinimized = new CheckBox();
            this.cbAllowToggle = new CheckBox();
            this.rbFullscreen = new RadioButton();
            this.rbWindowed = new RadioButton();
            this.rbMinimized = new RadioButton();
            this.gbWindowDeco = new GroupBox();
            this.tbCustomTitle = new TextBox();
            this.cbCustomTitle = new CheckBox();
            this.cbTopMost = new CheckBox();
            this.cbControlBoxVisible = new CheckBox();
            this.cbShowInTaskbar = new CheckBox();
            this.toolTip1 = new ToolTip(this.components);
            this.gbStartupMode.SuspendLayout();
            this.gbWindowDeco.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbStartupMode
            // 
            this.gbStartupMode.Controls.Add(this.cbMinimized);
            this.gbStartupMode.Controls.Add(this.cbAllowToggle);
            this.gbStartupMode.Controls.Add(this.rbFullscreen);
            this.gbStartupMode.Controls.Add(this.rbWindowed);
            this.gbStartupMode.Controls.Add(this.rbMinimized);
            this.gbStartupMode.Location = new Point(3, 3);
            this.gbStartupMode.Name = "gbStartupMode";
            this.gbStartupMode.Size = new Size(266, 91);
            this.gbStartupMode.TabIndex = 0;
            this.gbStartupMode.TabStop = false;
            this.gbStartupMode.Text = "Startup Mode";
            // 
            // cbMinimized
            // 
            this.cbMinimized.AutoSize = true;
            this.cbMinimized.Location = new Point(11, 20);
            this.cbMinimized.Name = "cbMinimized";
            this.cbMinimized.Size = new Size(72, 17);
            this.cbMinimized.TabIndex = 3;
            this.cbMinimized.Text = "Minimized";
            this.toolTip1.SetToolTip(this.cbMinimized, "Start the Zalrafen Brodacst Runtime in minimized (background) mode.");
            this.cbMinimized.UseVisualStyleBackColor = true;
            // 
            // cbAllowToggle
            // 
            this.cbAllowToggle.AutoSize = true;
            this.cbAllowToggle.Location = new Point(100, 66);
            this.cbAllowToggle.Name = "cbAllowToggle";
            this.cbAllowToggle.Size = new Size(148, 17);
            this.cbAllowToggle.TabIndex = 3;
            this.cbAllowToggle.Text = "Allow toggle with Alt-Enter";
            this.toolTip1.SetToolTip(this.cbAllowToggle, "enable toggling between windowed and fullscreen mode by pressing Alt-Enter");
            this.cbAllowToggle.UseVisualStyleBackColor = true;
            // 
            // rbFullscreen
            // 
            this.rbFullscreen.AutoSize = true;
            this.rbFullscreen.Location = new Point(11, 65);
            this.rbFullscreen.Name = "rbFullscreen";
            this.rbFullscreen.Size = new Size(73, 17);
            this.rbFullscreen.TabIndex = 2;
            this.rbFullscreen.TabStop = true;
            this.rbFullscreen.Text = "Fullscreen";
            this.toolTip1.SetToolTip(this.rbFullscreen, "Start Zalrafen Presenter in fullscreen mode.\r\nThe screen it uses for this is configured by the Project Settings.");
            this.rbFullscreen.UseVisualStyleBackColor = true;
            // 
            // rbWindowed
            // 
            this.rbWindowed.AutoSize = true;
            this.rbWindowed.Location = new Point(11, 42);
            this.rbWindowed.Name = "rbWindowed";
            this.rbWindowed.Size = new Size(76, 17);
            this.rbWindowed.TabIndex = 1;
            this.rbWindowed.TabStop = true;
            this.rbWindowed.Text = "Windowed";
            this.toolTip1.SetToolTip(this.rbWindowed, "Start Zalrafen Presenter in windowed mode.\r\nThe renderer is displayed inside a window with its resizing constraints configured in the Project Settings.");
            this.rbWindowed.UseVisualStyleBackColor = true;
            // 
            // rbMinimized
            // 
            this.rbMinimized.AutoSize = true;
            this.rbMinimized.Location = new Point(11, 19);
            this.rbMinimized.Name = "rbMinimized";
            this.rbMinimized.Size = new Size(71, 17);
            this.rbMinimized.TabIndex = 0;
            this.rbMinimized.TabStop = true;
            this.rbMinimized.Text = "Minimized";
            this.rbMinimized.UseVisualStyleBackColor = true;
            // 
            // gbWindowDeco
            // 
            this.gbWindowDeco.Controls.Add(this.tbCustomTitle);
            this.gbWindowDeco.Controls.Add(this.cbCustomTitle);
            this.gbWindowDeco.Controls.Add(this.cbTopMost);
            this.gbWindowDeco.Controls.Add(this.cbControlBoxVisible);
            this.gbWindowDeco.Controls.Add(this.cbShowInTaskbar);
            this.gbWindowDeco.Location = new Point(3, 100);
            this.gbWindowDeco.Name = "gbWindowDeco";
            this.gbWindowDeco.Size = new Size(263, 145);
            this.gbWindowDeco.TabIndex = 0;
            this.gbWindowDeco.TabStop = false;
            this.gbWindowDeco.Text = "Window Decoration";
            // 
            // tbCustomTitle
            // 
            this.tbCustomTitle.Location = new Point(11, 108);
            this.tbCustomTitle.Name = "tbCustomTitle";
            this.tbCustomTitle.Size = new Size(246, 20);
            this.tbCustomTitle.TabIndex = 5;
            // 
            // cbCustomTitle
            // 
            this.cbCustomTitle.AutoSize = true;
            this.cbCustomTitle.Location = new Point(11, 88);
            this.cbCustomTitle.Name = "cbCustomTitle";
            this.cbCustomTitle.Size = new Size(193, 17);
            this.cbCustomTitle.TabIndex = 2;
            this.cbCustomTitle.Text = "Custom Title (default = Project Title)";
            this.toolTip1.SetToolTip(this.cbCustomTitle, "Enter a custom Title for this presentation.\r\nThe title gets displayed s the name of the windows.\r\nType \"default\" to use the name of the Project");
            this.cbCustomTitle.UseVisualStyleBackColor = true;
            this.cbCustomTitle.CheckedChanged += new EventHandler(this.cbCustomTitle_CheckedChanged);
            // 
            // cbTopMost
            // 
            this.cbTopMost.AutoSize = true;
            this.cbTopMost.Location = new Point(11, 65);
            this.cbTopMost.Name = "cbTopMost";
            this.cbTopMost.Size = new Size(113, 17);
            this.cbTopMost.TabIndex = 2;
            this.cbTopMost.Text = "Top Most Window";
            this.toolTip1.SetToolTip(this.cbTopMost, "display the renderer window always on top of all other windows on the desktop.\r\nThis is very usefull if your fullscreen mode is configure as a \"virtual fullscreen\"");
            this.cbTopMost.UseVisualStyleBackColor = true;
            // 
            // cbControlBoxVisible
            // 
            this.cbControlBoxVisible.AutoSize = true;
            this.cbControlBoxVisible.Location = new Point(11, 42);
            this.cbControlBoxVisible.Name = "cbControlBoxVisible";
            this.cbControlBoxVisible.Size = new Size(110, 17);
            this.cbControlBoxVisible.TabIndex = 1;
            this.cbControlBoxVisible.Text = "ControlBox Visible";
            this.toolTip1.SetToolTip(this.cbControlBoxVisible, "Display the windows control box (icon) with standard window options if the renderer runs in windowed mode.");
            this.cbControlBoxVisible.UseVisualStyleBackColor = true;
            // 
            // cbShowInTaskbar
            // 
            this.cbShowInTaskbar.AutoSize = true;
            this.cbShowInTaskbar.Location = new Point(11, 19);
            this.cbShowInTaskbar.Name = "cbShowInTaskbar";
            this.cbShowInTaskbar.Size = new Size(106, 17);
            this.cbShowInTaskbar.TabIndex = 0;
            this.cbShowInTaskbar.Text = "Show in Taskbar";
            this.toolTip1.SetToolTip(this.cbShowInTaskbar, "Check this option to display the rendering window in the Taskbar and makes it accessible. ");
            this.cbShowInTaskbar.UseVisualStyleBackColor = true;
            // 
            // VPR_Window
            // 
            this.Controls.Add(this.gbWindowDeco);
            this.Controls.Add(this.gbStartupMode);
            this.Name = "VPR_Window";
            this.Size = new Size(272, 248);
            this.gbStartupMode.ResumeLayout(false);
            this.gbStartupMode.PerformLayout();
            this.gbWindowDeco.ResumeLayout(false);
            this.gbWindowDeco.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
