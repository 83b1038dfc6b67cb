using System.Windows.Forms;
using Zalrafen.Kernel.Script;

namespace Zalrafen.Designer.ScriptEditor
{
    /// <summary>
    /// The modal window of the script editor: one ScriptEditorControl on one script source.
    /// Save &amp; Exit closes it; closing it otherwise asks whether to save the changes.
    /// </summary>
    public class ScriptEditorForm : Form
    {
        private readonly ScriptEditorControl editor;
        private bool closedByTool;

        public ScriptEditorForm()
        {
            editor = new ScriptEditorControl();
            editor.Dock = DockStyle.Fill;
            editor.CloseByTool += delegate
            {
                closedByTool = true;
                DialogResult = DialogResult.OK;
            };
            Controls.Add(editor);
            Size = new System.Drawing.Size(900, 700);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Text = "Script Editor";
        }

        /// <summary>
        /// Edits the source in a modal window owned by owner.
        /// </summary>
        public static DialogResult ShowDialog(IWin32Window owner, IScriptSource source)
        {
            using (ScriptEditorForm form = new ScriptEditorForm())
            {
                form.editor.ScriptSource = source;
                if (source != null)
                    form.Text = "Script Editor - " + source.Title;
                return form.ShowDialog(owner);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancel in the save prompt keeps the window open.
            if (!closedByTool && !editor.SaveAndExit(true))
                e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}
