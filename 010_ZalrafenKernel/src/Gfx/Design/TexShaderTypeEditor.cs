/*
 * Gives VTextureShading properties a drop-down of named presets plus a Custom entry. The static
 * menu is built once from VTextureShading.PresetNames; each item is tagged with its preset name
 * and Custom is tagged with null. Each edit checks the item matching the current value's preset
 * name and shows the menu. It then pumps application events until the menu closes, while bi_Click
 * stores the picked tag in result.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms;
using System.ComponentModel;
using Syncfusion.Windows.Forms.Tools.XPMenus;

namespace Zalrafen.Kernel.Gfx.Design
{
    [Browsable(false)]
    public class TexShaderTypeEditor : System.Drawing.Design.UITypeEditor
    {
        static PopupMenu popup = null;
        /// <summary>
        /// Holds "\0" while no item has been clicked, a preset name after a preset pick, or null
        /// after Custom.
        /// </summary>
        static string result;

        public TexShaderTypeEditor()
        {
        }

        public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
        {
            return System.Drawing.Design.UITypeEditorEditStyle.DropDown;
        }

        public override bool GetPaintValueSupported(System.ComponentModel.ITypeDescriptorContext context)
        {
            return false;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (context != null)
            {
                Control srv = (Control)context.GetService(typeof(Control));
                if (srv != null)
                {
                    VTextureShading val = (VTextureShading)value;

                    if (popup == null)
                    {
                        popup = new PopupMenu();
                        var root = new ParentBarItem();

                        BarItem bi = null;

                        popup.ParentBarItem = root;
                        string[] names = VTextureShading.PresetNames;
                        for (int i = 0; i < names.Length; i++)
                        {
                            bi = new BarItem(names[i]);
                            bi.Tag = names[i];
                            bi.Click += new EventHandler(bi_Click);
                            root.Items.Add(bi);
                        }
                        bi = new BarItem("Custom");
                        bi.Tag = null;
                        bi.Click += new EventHandler(bi_Click);
                        root.Items.Add(bi);

                        // Starts a new group at Custom so it is set apart from the presets.
                        root.BeginGroupAt(bi);
                    }
                    string curren = VTextureShading.GetPresetName(val);
                    foreach (BarItem item in popup.ParentBarItem.Items)
                    {
                        // If GetPresetName returns null, object.Equals(null, null) is true and the
                        // Custom item gets checked.
                        item.Checked = object.Equals(item.Tag, curren);
                    }
                    // "\0" marks that nothing was clicked, since null already means Custom.
                    result = "\0";
                    popup.Show(srv, srv.PointToClient(Control.MousePosition));
                    while (popup.IsShowing())
                    {
                        Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.DoApplicationEvents();
                    }
                    if (result != "\0")
                    {
                        // Custom keeps the old value and opens the custom presets window instead.
                        if (result == null)
                        {
                            Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.SetWindowVisibility(Zalrafen.Designer.Shared.DesignerWindow.CustomPresetsWindow, true);
                        }
                        else
                        {
                            // A preset pick yields a new VTextureShading built from the preset
                            // name.
                            return new VTextureShading(result);
                        }
                    }
                }
            }
            return value;
        }

        void bi_Click(object sender, EventArgs e)
        {
            result = (string)((BarItem)sender).Tag;
        }
    }
}
