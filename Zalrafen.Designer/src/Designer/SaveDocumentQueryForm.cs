using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Asks whether a changed document is saved before it closes: Save, Save As, Discard, Cancel,
    /// and when several documents close, Save All and Discard All.
    /// </summary>
    internal class SaveDocumentQueryForm : Form
    {
        private SaveQueryResult result = SaveQueryResult.Cancel;
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel();

        private SaveDocumentQueryForm(string name, bool canSave, bool multiple, bool noSaveAs)
        {
            this.Text = "Save Changes";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            Label text = new Label();
            text.AutoSize = true;
            text.Dock = DockStyle.Top;
            text.Padding = new Padding(12);
            text.Text = "Save the changes of\n" + name + " ?";
            this.buttons.Dock = DockStyle.Bottom;
            this.buttons.AutoSize = true;
            this.buttons.FlowDirection = FlowDirection.RightToLeft;
            this.buttons.WrapContents = false;
            AddButton("Cancel", SaveQueryResult.Cancel, true);
            if (multiple) AddButton("Discard All", SaveQueryResult.DiscardAll, true);
            if (multiple) AddButton("Save All", SaveQueryResult.SaveAll, canSave);
            AddButton("Discard", SaveQueryResult.Discard, true);
            if (!noSaveAs) AddButton("Save As ...", SaveQueryResult.SaveAs, true);
            this.AcceptButton = AddButton("Save", SaveQueryResult.Save, canSave);
            this.Controls.Add(this.buttons);
            this.Controls.Add(text);
            // Sized from its parts: an auto-sized form leaves out its docked children under Mono.
            this.ClientSize = new Size(Math.Max(this.buttons.PreferredSize.Width, text.PreferredSize.Width), text.PreferredSize.Height + this.buttons.PreferredSize.Height);
        }

        private Button AddButton(string text, SaveQueryResult value, bool enabled)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Enabled = enabled;
            b.Click += delegate { this.result = value; this.DialogResult = DialogResult.OK; };
            if (value == SaveQueryResult.Cancel) this.CancelButton = b;
            this.buttons.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// canSave: the document can be saved where it is (else only Save As); noSaveAs hides Save As.
        /// Closing the dialog otherwise answers Cancel.
        /// </summary>
        public static SaveQueryResult Show(string name, bool canSave, bool multiple, bool noSaveAs)
        {
            using (SaveDocumentQueryForm f = new SaveDocumentQueryForm(name, canSave, multiple, noSaveAs))
            {
                f.ShowDialog(Global.Mainform);
                return f.result;
            }
        }
    }
}
