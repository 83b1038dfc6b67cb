/*
 * A drop-down editor for font preset reference properties. EditValue reads the
 * VFontPresetTypeAttribute on the edited property and looks up that preset type's collection in
 * the current project's font configuration. It lists the preset names, sorted, in a context menu
 * at the mouse position, with the current one checked and an "Edit..." entry last. The click
 * handler stores the clicked item's tag in a shared field, and EditValue pumps messages until the
 * menu closes. It then returns the unchanged value, a reference to the chosen preset, or the
 * result of the font properties dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Zalrafen.Designer.Fonts;

namespace Zalrafen.Designer
{
    public class FontPresetTypeUITypeEditor : UITypeEditor
    {
        /// <summary>
        /// Tag of the "Edit..." item; EditValue compares the clicked tag against it by string value
        /// to tell it apart from preset names.
        /// </summary>
        private static string EDITTAG = "<<*EDIT*>>";

        /// <summary>
        /// Written by click and read by EditValue once the menu closes; null means the menu closed
        /// without a click.
        /// </summary>
        private string selected;

        public FontPresetTypeUITypeEditor()
        {
        }

        public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object valueObj)
        {
            // Only VFontPropertiesRef values are accepted; anything else throws ArgumentException.
            if (!(valueObj is Zalrafen.Fonts.VFontPropertiesRef)) throw new ArgumentException();
            Zalrafen.Fonts.VFontPropertiesRef value = (Zalrafen.Fonts.VFontPropertiesRef)valueObj;

            Zalrafen.Kernel.IO.VFontPresetTypeAttribute fpta = context.PropertyDescriptor.Attributes[typeof(Zalrafen.Kernel.IO.VFontPresetTypeAttribute)]
                as Zalrafen.Kernel.IO.VFontPresetTypeAttribute;
            // Without the preset attribute or a service provider, the value is returned unchanged
            // and no menu is shown.
            if (fpta == null) return value;
            if (provider == null) return value;

            // Generate List
            Zalrafen.Kernel.IO.UriManager uri = Shared.VDesigner.ZalrafenDesigner.UriManager;
            // No loaded project, or no presets of the requested type, also leaves the value
            // unchanged.
            if (uri == null || uri.ProjectFile == null) return value;
            Zalrafen.Fonts.VFontPropertiesRefCollection col = uri.ProjectFile.Config.Fonts.FontPresets[fpta.PresetType];
            if (col == null) return value;

            List<string> pnames = new List<string>();
            foreach (string s in col.Names) pnames.Add(s);
            // Sorting makes the menu order independent of the collection's own name order.
            pnames.Sort();

            ContextMenuStrip cms = new ContextMenuStrip();
            foreach (string s in pnames)
            {
                ToolStripMenuItem b = new ToolStripMenuItem(s, null, click);
                b.Tag = s;
                // The entry whose name equals the current value's name gets the check mark.
                b.Checked = (s == value.Name);
                b.ToolTipText = col[s].ToString();
                cms.Items.Add(b);
            }

            cms.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem edit = new ToolStripMenuItem("Edit...", null, click);
            edit.Tag = EDITTAG;
            cms.Items.Add(edit);

            cms.ShowItemToolTips = true;

            // The lock makes concurrent EditValue calls on the same editor instance run one at a
            // time, since they share the selected field.
            lock (this)
            {
                // Reset so that a pick left from an earlier call is not mistaken for a new one.
                selected = null;

                cms.Show(Control.MousePosition);

                // Show does not block, so the loop pumps messages until the menu is hidden,
                // letting the click handler run and set selected.
                try
                {
                    while (cms.Visible) Application.DoEvents();

                    if (selected == null)
                    {
                        return value; // nothing selected
                    }
                    else if (selected == EDITTAG)
                    {                        
                        // Edit
                        Zalrafen.Fonts.VFontPropertiesRef r = value.Clone();
                        // The dialog edits a clone, so cancelling leaves the original untouched;
                        // on confirmation the possibly replaced r is returned.
                        if (VFontPropertiesForm.ShowDialog(uri, ref r, fpta.PresetType))
                            return r;
                        else return value;
                    }
                    else
                    {
                        // The new reference pairs the chosen name with its properties from the
                        // collection.
                        return new Zalrafen.Fonts.VFontPropertiesRef(selected, col[selected]);
                    }

                }
                finally
                {
                    // The menu is disposed on every return path, including the dialog branch.
                    cms.Dispose();
                }
            }
        }

        private void click(object sender, EventArgs e)
        {
            ToolStripMenuItem tsi = (ToolStripMenuItem)sender;
            // The tag is either a preset name or EDITTAG.
            selected = tsi.Tag as string;
        }
    }
}
