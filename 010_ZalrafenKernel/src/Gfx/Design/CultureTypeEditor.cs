/*
 * Shows a drop-down of the cultures from VCultureInfo.GetCultures, grouped into submenus by the
 * first word of each culture's title, and returns the picked culture's serialisation tag. The menu
 * and the last result are static. The menu is therefore built once on the first edit and reused by
 * every editor instance, and each call only refreshes the check marks against the current value.
 * EditValue then pumps application events until the menu closes, while bi_Click writes the clicked
 * item's tag into result.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms;
using System.ComponentModel;
using Syncfusion.Windows.Forms.Tools.XPMenus;

namespace Zalrafen.Kernel.Gfx.Design
{
    [Browsable(false)]
    public class CultureTypeEditor : System.Drawing.Design.UITypeEditor
    {
        static PopupMenu popup = null;
        static String result;

        public CultureTypeEditor()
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
            if (context != null && context.GetService(typeof(System.Windows.Forms.Control)) is Control srv)
            {
                String val = (string)value;
                bool error = false;
                if (popup == null)
                {
                    string curCat = "";
                    popup = new PopupMenu();
                    var root = new ParentBarItem();
                    ParentBarItem cur = null;
                    BarItem bi = null;

                    popup.ParentBarItem = root;
                    int cnt = 0;

                    foreach (VCultureInfo c in VCultureInfo.GetCultures())
                    {
                        string title = "";
                        string[] spl = c.ZalrafenTitle.Split(' ');
                        // A multi-word title such as "German Austria" goes under a submenu
                        // "German" as "Austria". A new submenu starts only when the first word
                        // differs from the previous title's, so only adjacent titles share one.
                        if (spl.Length > 1)
                        {
                            if (spl[0] != curCat)
                            {
                                curCat = spl[0];
                                cur = new ParentBarItem(curCat);
                                root.Items.Add(cur);
                            }
                            title = c.ZalrafenTitle.Substring(c.ZalrafenTitle.IndexOf(' ') + 1);
                        }
                        else
                        {
                            title = c.ZalrafenTitle;
                            // Single-word titles sit directly on the root, and clearing curCat
                            // makes the next multi-word title open a fresh submenu even if its
                            // first word was used before.
                            cur = root;
                            curCat = null;
                        }

                        bi = new BarItem(title);
                        bi.Tag = c.SerialisationTag;
                        bi.Click += new EventHandler(bi_Click);
                        cur.Items.Add(bi);

                        // Add separator
                        if (++cnt == 3)
                        {
                            // cnt counts cultures, so this runs once, after the third, and
                            // registers index 3 on the root.
                            root.SeparatorIndices.Add(cnt);
                        }
                    }
                }
                foreach (BarItem item in popup.ParentBarItem.Items)
                {
                    var ppItem = item as ParentBarItem;
                    if (ppItem != null)
                    {
                        // A submenu is checked when any of its children holds the current tag.
                        ppItem.Checked = false;
                        foreach (BarItem child in ppItem.Items)
                        {
                            child.Checked = object.Equals(child.Tag, val);
                            if (child.Checked)
                            {
                                ppItem.Checked = true;
                            }
                        }
                    }
                    else
                    {
                        item.Checked = object.Equals(item.Tag, val);
                    }
                }
                // Seeding result with the current value means a dismissed menu returns it
                // unchanged.
                result = val;
                popup.Show(srv, srv.PointToClient(Control.MousePosition));
                while (popup.IsShowing())
                {
                    Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.DoApplicationEvents();
                }
                return result;
            }
            return value;
        }

        void bi_Click(object sender, EventArgs e)
        {
            result = (string)((BarItem)sender).Tag;
        }
    }
}
