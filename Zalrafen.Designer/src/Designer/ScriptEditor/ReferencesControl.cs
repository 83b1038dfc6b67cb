/*
 * Shows the references of a .NET-family script source in a tree grouped by reference type. Setting
 * ScriptSource copies the source's references into a private working list, and Init rebuilds every
 * group node from that list. The add menu item appends an assembly picked in a GAC dialog to the
 * same list and rebuilds. References returns a copy of the working list, so additions land there
 * and not in the source's own References.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalrafen.Kernel.Script;

namespace Zalrafen.Designer.ScriptEditor {
    public partial class ReferencesControl : UserControl {

        /// <summary>
        /// Created on the first add click and reused by later clicks.
        /// </summary>
        GacForm gacForm;

        public ReferencesControl() {
            InitializeComponent();
            // Group nodes are looked up by the Name keys set in the designer file; if a key there
            // changes, the field is null and Init throws when clearing it.
            nodeGlobal = tree.Nodes["#Global#"];
            nodeLocal = tree.Nodes["#Local#"];
            nodeProject = tree.Nodes["#Project#"];
            nodeNative = tree.Nodes["#Native#"];
            nodeOther = tree.Nodes["#Other#"];
            // No source is held yet, so the tree starts empty and disabled.
            Init();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IScriptSource ScriptSource {
            get { return scriptSource; }
            // Reassigning the same instance does nothing, so it never refreshes. A source without
            // the .NET language family is dropped and the tree is cleared and disabled. References
            // are copied at assignment, so later changes on the source stay hidden until it is
            // reassigned.
            set {
                if (scriptSource != value)
                {
                    // Both fields are cleared first, so a rejected value leaves the control with
                    // no source at all.
                    scriptReferences = null; scriptSource = null;
                    if (value != null && ((value.Language & ScriptLanguage._Net) != 0))
                    {
                        scriptSource = value;
                        scriptReferences = new List<ScriptReference>();
                        // A source with null References still gets an empty list, so the tree is
                        // enabled with empty groups.
                        if (scriptSource.References != null) scriptReferences.AddRange(scriptSource.References);
                    }

                    Init();
                }
            }
        }

        public ScriptReference[] References {
            get {
                // Null only while no source is held; an accepted source with no references yields
                // an empty array.
                if (scriptReferences == null) return null;
                return scriptReferences.ToArray();
            }
        }

        List<ScriptReference> scriptReferences;
        IScriptSource scriptSource;
        TreeNode nodeGlobal;
        TreeNode nodeLocal;
        TreeNode nodeProject;
        TreeNode nodeNative;
        TreeNode nodeOther;

        void Init() {
            // Suspends repainting while nodes are added; it must stay paired with the EndUpdate at
            // the end.
            tree.BeginUpdate();

            nodeGlobal.Nodes.Clear();
            nodeLocal.Nodes.Clear();
            nodeProject.Nodes.Clear();
            nodeNative.Nodes.Clear();
            nodeOther.Nodes.Clear();

            if (scriptSource == null) {
                tree.Enabled = false;
            } else {
                // The kernel's reference types fill the first four groups; Other Files stays empty.
                foreach (ScriptReference r in scriptReferences) {
                    // Any reference type other than these four adds no node.
                    switch (r.Type) {
                        case ScriptReferenceType.GlobalAssembly:
                            nodeGlobal.Nodes.Add(new ReferenceNode(r));
                            break;
                        case ScriptReferenceType.LocalAssembly:
                            nodeLocal.Nodes.Add(new ReferenceNode(r));
                            break;
                        case ScriptReferenceType.ProjectAssembly:
                            nodeProject.Nodes.Add(new ReferenceNode(r));
                            break;
                        case ScriptReferenceType.ZalrafenAssembly:
                            nodeNative.Nodes.Add(new ReferenceNode(r));
                            break;
                    }
                }
                tree.Enabled = true;
            }

            tree.EndUpdate();
        }

        private void tree_AfterExpand(object sender, TreeViewEventArgs e) {
            // Wired to both AfterExpand and AfterCollapse, so image 1 shows for an expanded group
            // and image 0 for a collapsed one.
            e.Node.ImageIndex = e.Node.IsExpanded ? 1 : 0;
            e.Node.SelectedImageIndex = e.Node.ImageIndex;

        }

        private void tsAddGacAsm_Click(object sender, EventArgs e) {
            if (gacForm == null) gacForm = new GacForm();
            // The picked assembly joins the references as a global one (not without a source).
            if (gacForm.ShowDialog(this) == DialogResult.OK && scriptReferences != null && gacForm.SelectedAssemblyName != null) {
                // The display name is the text before the first comma: "Asm, Version=1.0" gives
                // "Asm", with the full string kept as the third argument.
                scriptReferences.Add(new ScriptReference(ScriptReferenceType.GlobalAssembly, gacForm.SelectedAssemblyName.Split(',')[0], gacForm.SelectedAssemblyName));
                Init();
            }

        }

        private class ReferenceNode : TreeNode {
            private ScriptReference r;
            public ReferenceNode(ScriptReference r) : base(r.DisplayName) {
                this.r = r;
                // Image 2 is the reference icon in the designer's image list.
                ImageIndex = 2;
                SelectedImageIndex = ImageIndex;
                ToolTipText = r.Name;
                // Required references are drawn in the inactive caption color.
                if (r.Required) ForeColor = SystemColors.InactiveCaptionText;
            }
        }
    }
}
