/*
 * Provides one designer verb for a Script object: the Instance setter keeps the object only if it
 * is a Script, and GetVerbs offers a single entry while one is held. Invoking that entry asks for
 * confirmation, regenerates the script's template, cancels the text editor and then tells the
 * editors to reload that same script.
 */
namespace Zalrafen.Basics.Design {
    using System;
    using System.ComponentModel.Design;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Forms;

    using Zalrafen.Designer;
    using Zalrafen.Designer.Shared;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;


    public class ScriptCV : ICustomVerbs {
        Script script;

        #region ICustomVerbs Members

        public object Instance {
            get { return this.script; }
            set { this.script = value as Script; }
        }


        public string[] GetVerbs() {

            // When no Script is held, for example after a non-Script object was assigned, no verbs
            // are offered, and InvokeVerb does nothing.
            if (script == null)
                return new string[0];

            return new string[] { "Generate Source Template" };
        }

        public void InvokeVerb(int index) {
            if (script != null) {
                try {
                    switch (index) {

                        case 0:
                            // Regenerating replaces the user's code, so the work runs only on Yes;
                            // any exception in these steps is logged rather than passed to the
                            // designer.
                            if (MessageBox.Show(VDesigner.ZalrafenDesigner.MainForm, "Generate Source Template ?\nAll user code will be lost !!!!", "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                                script.GenerateTemplate();
                                // The text editor is cancelled before the reload notice, so the
                                // editors reload the script only after the new template is in it.
                                VDesigner.TextEditor.Cancel();
                                VDesigner.NotifyEditors(this, EditorServiceType.Reload, script);
                            }
                            break;
                    }
                } catch (Exception ex) {
                    VLog.Error("Script", "Operation failed", ex);
                }
            }
        }



        #endregion
    }
}
