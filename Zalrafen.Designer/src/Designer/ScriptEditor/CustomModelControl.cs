/*
 * Keeps a private working list of cloned script items for one script source and hands the same
 * list object to an input tree and an output tree. Tool strip commands go to whichever tree's tab
 * is visible, while Add-menu templates pick their page from the template itself. Events from
 * either tree are raised again from this control. Setting ScriptSource rebuilds the clones, both
 * trees and the Add menu, and ScriptItems returns an array of the working list for the caller to
 * commit. Template shortcut keys are switched as one set, and the set is worked out again whenever
 * either tree starts or stops editing a label.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Zalrafen.Kernel.Script;

namespace Zalrafen.Designer.ScriptEditor
{
    /// <summary>
    /// The custom model of a script source: its input and output items on two CustomModelTree
    /// pages, with a tool strip that adds items from the source's templates, adds categories,
    /// renames and deletes. Edits work on copies of the source's items; ScriptItems hands them
    /// back for the commit.
    /// </summary>
    public class CustomModelControl : UserControl
    {
        private IScriptSource scriptSource;
        /// <summary>
        /// Null when there is no source; otherwise clones, so edits never touch the source's own
        /// items.
        /// </summary>
        private List<ScriptItem> scriptItems;
        /// <summary>
        /// Pairs each menu entry with its template so shortcut keys can be reassigned without
        /// rebuilding the menu; separators are not stored here.
        /// </summary>
        private readonly List<KeyValuePair<ToolStripMenuItem, ScriptItemTemplate>> addItems =
            new List<KeyValuePair<ToolStripMenuItem, ScriptItemTemplate>>();
        /// <summary>
        /// The last state the caller asked for; the keys actually applied also depend on label
        /// editing, so this flag is kept to reapply them later.
        /// </summary>
        private bool shortcutsEnabled;

        private ToolStrip tools;
        private ToolStripDropDownButton tsAdd;
        private ToolStripButton tsAddCategory;
        private ToolStripButton tsRename;
        private ToolStripButton tsDelete;
        private TabControl tabs;
        private TabPage pageInputs;
        private TabPage pageOutputs;
        private CustomModelTree inputTree;
        private CustomModelTree outputTree;

        public event EventHandler ScriptItemsModified;
        public event TreeViewEventHandler ItemNodeDoubleClick;

        public CustomModelControl()
        {
            InitializeComponent();
        }

        public IScriptSource ScriptSource
        {
            get { return scriptSource; }
            set
            {
                scriptSource = value;
                // Cleared first so that a null source leaves scriptItems null and both trees
                // receive null.
                scriptItems = null;
                if (scriptSource != null)
                {
                    scriptItems = new List<ScriptItem>();
                    // A source whose ScriptItems is null still gets an empty list, so ScriptItems
                    // then returns an empty array rather than null.
                    if (scriptSource.ScriptItems != null)
                        foreach (ScriptItem item in scriptSource.ScriptItems)
                            scriptItems.Add(item.Clone());
                }
                string format = scriptSource != null ? scriptSource.ScriptItemFormat : null;
                // Both trees receive the same list object, and ScriptItems later reads that list.
                inputTree.SetScriptItems(scriptItems, format);
                outputTree.SetScriptItems(scriptItems, format);
                FillAddMenu();
                Enabled = scriptSource != null;
            }
        }

        /// <summary>
        /// True when the source offers templates for named items (inputs, outputs).
        /// </summary>
        public bool HasCustomModel
        {
            get
            {
                // No source or no templates means no custom model; only templates with IsNamedItem
                // count.
                if (scriptSource == null || scriptSource.ScriptItemTemplates == null)
                    return false;
                foreach (ScriptItemTemplate sit in scriptSource.ScriptItemTemplates)
                    if (sit.IsNamedItem)
                        return true;
                return false;
            }
        }

        public ScriptItem[] ScriptItems
        {
            // A new array on each call, holding the same clone objects; the items are not copied
            // again.
            get { return scriptItems == null ? null : scriptItems.ToArray(); }
        }

        public ImageList ImageList
        {
            get { return inputTree.ImageList; }
            set
            {
                inputTree.ImageList = value;
                outputTree.ImageList = value;
            }
        }

        /// <summary>
        /// The templates' shortcut keys work only while enabled (while the custom model window is
        /// active) and no label is being edited.
        /// </summary>
        public void SetEnableShortcuts(bool enable)
        {
            shortcutsEnabled = enable;
            // Example: enable is true but the input tree is editing a label, so on is false and
            // every template's shortcut becomes Keys.None.
            bool on = enable && !inputTree.LabelEditActive && !outputTree.LabelEditActive;
            foreach (KeyValuePair<ToolStripMenuItem, ScriptItemTemplate> p in addItems)
                p.Key.ShortcutKeys = on ? p.Value.ShortCutKey : Keys.None;
        }

        private void FillAddMenu()
        {
            // Both lists are cleared so that a repeated call does not leave duplicate entries or
            // stale shortcut pairs.
            tsAdd.DropDownItems.Clear();
            addItems.Clear();
            if (scriptSource != null && scriptSource.ScriptItemTemplates != null)
            {
                foreach (ScriptItemTemplate sit in scriptSource.ScriptItemTemplates)
                {
                    if (sit.IsSeparator)
                    {
                        tsAdd.DropDownItems.Add(new ToolStripSeparator());
                        continue;
                    }
                    // A fresh local per pass, so each delegate captures its own template; before
                    // C# 5 a foreach variable was shared, and every entry would then add the last
                    // template.
                    ScriptItemTemplate template = sit;
                    ToolStripMenuItem mi = new ToolStripMenuItem(sit.Name, null, delegate { AddItem(template); });
                    tsAdd.DropDownItems.Add(mi);
                    addItems.Add(new KeyValuePair<ToolStripMenuItem, ScriptItemTemplate>(mi, sit));
                }
            }
            // The button is disabled when there is no real entry, for example when the templates
            // are all separators.
            tsAdd.Enabled = addItems.Count > 0;
            // The new menu entries start with no shortcuts until the stored state is applied to
            // them.
            SetEnableShortcuts(shortcutsEnabled);
        }

        private CustomModelTree CurrentTree
        {
            // Any tab other than the outputs page counts as the input tree.
            get { return tabs.SelectedTab == pageOutputs ? outputTree : inputTree; }
        }

        private void AddItem(ScriptItemTemplate sit)
        {
            // Outputs go to the output page, everything else to the input page.
            bool output = sit.IsOutput == true;
            // The tab is switched before adding, so the user sees the page that gets the item and
            // CurrentTree matches it; any IsOutput other than true goes to inputs.
            tabs.SelectedTab = output ? pageOutputs : pageInputs;
            (output ? outputTree : inputTree).AddItem(sit);
        }

        private void tsAddCategory_Click(object sender, EventArgs e)
        {
            CurrentTree.AddCategory();
        }

        private void tsRename_Click(object sender, EventArgs e)
        {
            CurrentTree.BeginLabelEdit();
        }

        private void tsDelete_Click(object sender, EventArgs e)
        {
            CurrentTree.DeleteItem();
        }

        private void tree_ScriptItemsModified(object sender, EventArgs e)
        {
            // Raised with this control as sender, so listeners never see the inner trees.
            if (ScriptItemsModified != null)
                ScriptItemsModified(this, e);
        }

        private void tree_ItemNodeDoubleClick(object sender, TreeViewEventArgs e)
        {
            if (ItemNodeDoubleClick != null)
                ItemNodeDoubleClick(this, e);
        }

        private void tree_LabelEditActiveChanged(object sender, EventArgs e)
        {
            // Either tree entering or leaving label editing changes whether the shortcuts may be
            // active.
            SetEnableShortcuts(shortcutsEnabled);
        }

        /// <summary>
        /// The tabs are added before the tool strip, so the strip, docked to the top by default,
        /// takes its edge first and the Fill-docked tabs get the rest of the space.
        /// </summary>
        private void InitializeComponent()
        {
            this.tools = new ToolStrip();
            this.tsAdd = new ToolStripDropDownButton("Add");
            this.tsAddCategory = new ToolStripButton("Category", null, tsAddCategory_Click);
            this.tsRename = new ToolStripButton("Rename", null, tsRename_Click);
            this.tsDelete = new ToolStripButton("Delete", null, tsDelete_Click);
            this.tabs = new TabControl();
            this.pageInputs = new TabPage("Inputs");
            this.pageOutputs = new TabPage("Outputs");
            this.inputTree = new CustomModelTree();
            this.outputTree = new CustomModelTree();
            this.SuspendLayout();

            this.tools.GripStyle = ToolStripGripStyle.Hidden;
            this.tools.Items.AddRange(new ToolStripItem[] { tsAdd, tsAddCategory, tsRename, tsDelete });
            this.tsAdd.ToolTipText = "Add an item from the script's templates";
            this.tsAddCategory.ToolTipText = "Add a category";
            this.tsRename.ToolTipText = "Rename the selected item or category";
            this.tsDelete.ToolTipText = "Delete the selected item";

            this.inputTree.Dock = DockStyle.Fill;
            this.outputTree.Dock = DockStyle.Fill;
            this.outputTree.IsOutputPage = true;
            foreach (CustomModelTree tree in new CustomModelTree[] { inputTree, outputTree })
            {
                tree.ScriptItemsModified += tree_ScriptItemsModified;
                tree.ItemNodeDoubleClick += tree_ItemNodeDoubleClick;
                tree.LabelEditActiveChanged += tree_LabelEditActiveChanged;
            }
            this.pageInputs.Controls.Add(inputTree);
            this.pageOutputs.Controls.Add(outputTree);
            this.tabs.TabPages.AddRange(new TabPage[] { pageInputs, pageOutputs });
            this.tabs.Dock = DockStyle.Fill;

            this.Controls.Add(this.tabs);
            this.Controls.Add(this.tools);
            this.Name = "CustomModelControl";
            this.Size = new System.Drawing.Size(224, 330);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
