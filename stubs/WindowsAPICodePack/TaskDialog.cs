// Stand-in for the Windows API Code Pack's task dialog (Microsoft.WindowsAPICodePack.Dialogs): the
// members the kernel calls, shown as a real WinForms dialog. It shows the instruction, text, icon,
// custom buttons and command links, standard buttons, a progress bar, expandable details, a footer
// and a footer check box; Show blocks until a button closes it and returns the result chosen.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum TaskDialogResult { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32, CustomButtonClicked = 256 }

    [Flags]
    public enum TaskDialogStandardButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogStandardIcon { None = 0, Warning = 65535, Error = 65534, Information = 65533, Shield = 65532 }

    public enum TaskDialogExpandedDetailsLocation { Hide, ExpandContent, ExpandFooter }

    public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

    public enum TaskDialogProgressBarState { None = 0, Normal = 1, Error = 2, Paused = 3, Marquee = 4 }

    /// <summary>What a dialog control is hosted by.</summary>
    public interface IDialogControlHost { }

    public abstract class DialogControl
    {
        protected DialogControl() { }
        protected DialogControl(string name) { Name = name; }
        public string Name { get; set; }
        public IDialogControlHost HostingDialog { get; internal set; }
    }

    public abstract class TaskDialogControl : DialogControl
    {
        protected TaskDialogControl() { }
        protected TaskDialogControl(string name) : base(name) { }
    }

    /// <summary>A custom button; clicking it raises Click and leaves the dialog open unless the handler closes it.</summary>
    public abstract class TaskDialogButtonBase : TaskDialogControl
    {
        protected TaskDialogButtonBase() { }
        protected TaskDialogButtonBase(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public bool Default { get; set; }
        /// <summary>
        /// Enabled, like Text and Default, is read only once, when the window is built. In the code
        /// pack, setting Enabled on a shown dialog enables or disables its button at once.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public event EventHandler Click;
        internal void RaiseClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class TaskDialogButton : TaskDialogButtonBase
    {
        public TaskDialogButton() { }
        public TaskDialogButton(string name, string text) : base(name, text) { }
    }

    public class TaskDialogCommandLink : TaskDialogButton
    {
        public TaskDialogCommandLink() { }
        public TaskDialogCommandLink(string name, string text) : base(name, text) { }
        public string Instruction { get; set; }
    }

    public class TaskDialogProgressBar : TaskDialogControl
    {
        public TaskDialogProgressBar(int minimum, int maximum, int value) { Minimum = minimum; Maximum = maximum; Value = value; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public int Value { get; set; }
        public TaskDialogProgressBarState State { get; set; } = TaskDialogProgressBarState.Normal;
    }

    public class DialogControlCollection<T> : Collection<T> where T : DialogControl
    {
        readonly IDialogControlHost host;
        internal DialogControlCollection(IDialogControlHost host) { this.host = host; }

        protected override void InsertItem(int index, T control)
        {
            if (Contains(control)) throw new InvalidOperationException("The control is already in the dialog.");
            control.HostingDialog = host;
            base.InsertItem(index, control);
        }
    }

    public class TaskDialogClosingEventArgs : System.ComponentModel.CancelEventArgs
    {
        public TaskDialogResult TaskDialogResult { get; set; }
        public string CustomButton { get; set; }
    }

    public class TaskDialogTickEventArgs : EventArgs
    {
        public TaskDialogTickEventArgs(int ticks) { Ticks = ticks; }
        /// <summary>Milliseconds since the dialog opened.</summary>
        public int Ticks { get; }
    }

    public sealed class TaskDialog : IDialogControlHost, IDisposable
    {
        public TaskDialog() { Controls = new DialogControlCollection<TaskDialogControl>(this); }

        public string Caption { get; set; }
        public string InstructionText { get; set; }
        public string Text { get; set; }
        public string FooterText { get; set; }
        public string FooterCheckBoxText { get; set; }
        public bool? FooterCheckBoxChecked { get; set; }
        public TaskDialogStandardIcon Icon { get; set; }
        public TaskDialogStandardButtons StandardButtons { get; set; }
        public bool Cancelable { get; set; }
        public string DetailsCollapsedLabel { get; set; }
        public string DetailsExpandedLabel { get; set; }
        public string DetailsExpandedText { get; set; }
        public bool DetailsExpanded { get; set; }
        public TaskDialogExpandedDetailsLocation ExpansionMode { get; set; }
        public TaskDialogProgressBar ProgressBar { get; set; }
        public IntPtr OwnerWindowHandle { get; set; }
        public TaskDialogStartupLocation StartupLocation { get; set; } = TaskDialogStartupLocation.CenterOwner;
        public DialogControlCollection<TaskDialogControl> Controls { get; }

        public event EventHandler Opened;
        public event EventHandler<TaskDialogClosingEventArgs> Closing;
        public event EventHandler<TaskDialogTickEventArgs> Tick;

        TaskDialogForm form;
        TaskDialogResult result;

        /// <summary>Shows the dialog modally and returns the button that closed it.</summary>
        public TaskDialogResult Show()
        {
            if (form != null) throw new InvalidOperationException("The dialog is already shown.");
            result = TaskDialogResult.None;
            using (form = new TaskDialogForm(this))
            {
                // Control.FromHandle gives null for a handle that is not a WinForms control of
                // this process. The dialog then has no owner and opens centered on the screen,
                // whereas the code pack passes the handle to the native dialog as its parent.
                var owner = OwnerWindowHandle != IntPtr.Zero ? Control.FromHandle(OwnerWindowHandle) : null;
                form.StartPosition = StartupLocation == TaskDialogStartupLocation.CenterOwner && owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                if (owner != null) form.ShowDialog(owner); else form.ShowDialog();
            }
            form = null;
            return result;
        }

        /// <summary>Closes the shown dialog with the given result (Closing may still keep it open).</summary>
        public void Close(TaskDialogResult closingResult)
        {
            var f = form;
            if (f == null) return;
            if (f.InvokeRequired) f.BeginInvoke((Action)(() => Close(closingResult)));
            else RequestClose(closingResult, null);
        }

        internal void RequestClose(TaskDialogResult r, string customButton)
        {
            var e = new TaskDialogClosingEventArgs { TaskDialogResult = r, CustomButton = customButton };
            Closing?.Invoke(this, e);
            if (e.Cancel || form == null) return;
            result = r;
            form.CloseAccepted();
        }

        internal void RaiseOpened() => Opened?.Invoke(this, EventArgs.Empty);
        internal void RaiseTick(int ms) => Tick?.Invoke(this, new TaskDialogTickEventArgs(ms));

        public void Dispose() { form?.Dispose(); }
    }

    /// <summary>The WinForms window of a shown task dialog.</summary>
    sealed class TaskDialogForm : Form
    {
        readonly TaskDialog dlg;
        readonly Label text, footer;
        readonly TextBox details;
        readonly Button detailsToggle;
        readonly System.Windows.Forms.ProgressBar progress;
        readonly CheckBox footerCheck;
        readonly Timer timer = new Timer { Interval = 200 };
        readonly DateTime opened = DateTime.UtcNow;
        bool accepted;

        public TaskDialogForm(TaskDialog dlg)
        {
            this.dlg = dlg;
            Text = dlg.Caption ?? Application.ProductName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Font = SystemFonts.MessageBoxFont;

            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(10), Dock = DockStyle.Fill };
            var head = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            var icon = IconOf(dlg.Icon);
            if (icon != null)
                head.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Size = new Size(36, 36), SizeMode = PictureBoxSizeMode.CenterImage });
            var words = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            if (!string.IsNullOrEmpty(dlg.InstructionText))
                words.Controls.Add(new Label { Text = dlg.InstructionText, AutoSize = true, MaximumSize = new Size(420, 0), Font = new Font(Font.FontFamily, Font.Size * 1.3f, FontStyle.Bold), ForeColor = Color.Navy, Margin = new Padding(3, 3, 3, 8) });
            text = new Label { Text = dlg.Text ?? "", AutoSize = true, MaximumSize = new Size(420, 0) };
            words.Controls.Add(text);
            head.Controls.Add(words);
            body.Controls.Add(head);

            if (dlg.ProgressBar != null)
            {
                progress = new System.Windows.Forms.ProgressBar { Width = 420, Height = 18, Margin = new Padding(3, 10, 3, 3) };
                body.Controls.Add(progress);
            }

            foreach (var c in dlg.Controls)
            {
                if (!(c is TaskDialogButtonBase b)) continue;
                var link = b as TaskDialogCommandLink;
                var btn = new Button
                {
                    Text = link != null && !string.IsNullOrEmpty(link.Instruction) ? b.Text + Environment.NewLine + link.Instruction : b.Text,
                    Enabled = b.Enabled,
                    AutoSize = true,
                    MinimumSize = new Size(link != null ? 420 : 0, 0),
                    TextAlign = link != null ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter,
                    FlatStyle = link != null ? FlatStyle.Flat : FlatStyle.Standard,
                };
                // A command link is drawn as a flat, borderless button with an arrow and its
                // instruction on a second line. The native task dialog draws it as a real command
                // link.
                if (link != null) { btn.FlatAppearance.BorderSize = 0; btn.ForeColor = Color.Navy; btn.Text = "\u2192 " + btn.Text; }
                btn.Click += (s, e) => b.RaiseClick();
                body.Controls.Add(btn);
                if (b.Default) AcceptButton = btn;
            }

            if (dlg.DetailsExpandedText != null && dlg.ExpansionMode != TaskDialogExpandedDetailsLocation.Hide)
            {
                detailsToggle = new Button { AutoSize = true, FlatStyle = FlatStyle.Flat };
                detailsToggle.FlatAppearance.BorderSize = 0;
                details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 420, Height = 90 };
                detailsToggle.Click += (s, e) => { dlg.DetailsExpanded = !dlg.DetailsExpanded; ShowDetails(); };
            }

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, WrapContents = false, MinimumSize = new Size(426, 0), Margin = new Padding(0, 10, 0, 0) };
            var std = dlg.StandardButtons;
            bool anyCustom = false;
            foreach (var c in dlg.Controls) anyCustom |= c is TaskDialogButtonBase;
            if (std == TaskDialogStandardButtons.None && !anyCustom) std = TaskDialogStandardButtons.Ok;
            foreach (var pair in new[] {
                (TaskDialogStandardButtons.Close, TaskDialogResult.Close, "Close"), (TaskDialogStandardButtons.Cancel, TaskDialogResult.Cancel, "Cancel"),
                (TaskDialogStandardButtons.Retry, TaskDialogResult.Retry, "Retry"), (TaskDialogStandardButtons.No, TaskDialogResult.No, "No"),
                (TaskDialogStandardButtons.Yes, TaskDialogResult.Yes, "Yes"), (TaskDialogStandardButtons.Ok, TaskDialogResult.Ok, "OK") })
            {
                if ((std & pair.Item1) == 0) continue;
                var r = pair.Item2;
                var btn = new Button { Text = pair.Item3, AutoSize = true, MinimumSize = new Size(80, 0) };
                btn.Click += (s, e) => dlg.RequestClose(r, null);
                buttons.Controls.Add(btn);
                if (AcceptButton == null && (r == TaskDialogResult.Ok || r == TaskDialogResult.Yes)) AcceptButton = btn;
            }
            if (detailsToggle != null) buttons.Controls.Add(detailsToggle);
            if (dlg.FooterCheckBoxText != null)
            {
                footerCheck = new CheckBox { Text = dlg.FooterCheckBoxText, AutoSize = true, Checked = dlg.FooterCheckBoxChecked == true };
                footerCheck.CheckedChanged += (s, e) => dlg.FooterCheckBoxChecked = footerCheck.Checked;
            }
            footer = new Label { AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(3, 8, 3, 3) };

            if (details != null && dlg.ExpansionMode == TaskDialogExpandedDetailsLocation.ExpandContent) body.Controls.Add(details);
            body.Controls.Add(buttons);
            if (footerCheck != null) body.Controls.Add(footerCheck);
            body.Controls.Add(footer);
            if (details != null && dlg.ExpansionMode == TaskDialogExpandedDetailsLocation.ExpandFooter) body.Controls.Add(details);
            Controls.Add(body);

            Refresh(null, null);
            ShowDetails();
            timer.Tick += Refresh;
        }

        void ShowDetails()
        {
            if (details == null) return;
            details.Visible = dlg.DetailsExpanded;
            detailsToggle.Text = (dlg.DetailsExpanded ? "\u25B2 " + (dlg.DetailsExpandedLabel ?? "Hide details") : "\u25BC " + (dlg.DetailsCollapsedLabel ?? "Show details"));
        }

        /// <summary>Raises Tick and shows what the handlers changed: progress, text, details, footer.</summary>
        void Refresh(object sender, EventArgs e)
        {
            if (sender != null) dlg.RaiseTick((int)(DateTime.UtcNow - opened).TotalMilliseconds);
            // Changes to Text, FooterText, the details text and the progress bar show only on the
            // next 200 ms tick. The caption, instruction, icon and buttons are never refreshed.
            // The code pack applies a change to the text, instruction or footer of a shown dialog
            // at once.
            text.Text = dlg.Text ?? "";
            footer.Text = dlg.FooterText ?? "";
            footer.Visible = !string.IsNullOrEmpty(dlg.FooterText);
            if (details != null && details.Text != (dlg.DetailsExpandedText ?? "")) details.Text = dlg.DetailsExpandedText ?? "";
            var pb = dlg.ProgressBar;
            if (progress != null && pb != null)
            {
                progress.Style = pb.State == TaskDialogProgressBarState.Marquee ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
                progress.Minimum = Math.Min(pb.Minimum, pb.Maximum);
                progress.Maximum = Math.Max(pb.Minimum, pb.Maximum);
                progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, pb.Value));
            }
        }

        static Icon IconOf(TaskDialogStandardIcon icon)
        {
            switch (icon)
            {
                case TaskDialogStandardIcon.Warning: return SystemIcons.Warning;
                case TaskDialogStandardIcon.Error: return SystemIcons.Error;
                case TaskDialogStandardIcon.Information: return SystemIcons.Information;
                case TaskDialogStandardIcon.Shield: return SystemIcons.Shield;
                default: return null;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            timer.Start();
            dlg.RaiseOpened();
        }

        internal void CloseAccepted()
        {
            accepted = true;
            Close();
        }

        /// <summary>The window's close box and Escape count as Cancel, and only when the dialog is cancelable.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (accepted) return;
            e.Cancel = true;
            if (dlg.Cancelable || (dlg.StandardButtons & TaskDialogStandardButtons.Cancel) != 0)
                BeginInvoke((Action)(() => dlg.RequestClose(TaskDialogResult.Cancel, null)));
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessDialogKey(keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
