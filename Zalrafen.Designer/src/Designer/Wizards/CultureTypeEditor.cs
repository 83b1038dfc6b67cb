/*
 * Provides a property-grid drop-down that lists cultures in a popup menu and returns the
 * serialisation tag of the one the user clicks. The menu is built once and kept in a static field:
 * a culture whose title has several words goes into a submenu named after its first word, and a
 * one-word title goes to the top level. Each edit ticks the entries whose tag equals the current
 * value, shows the menu at the mouse, and processes designer events until the menu closes. The
 * click handler writes the chosen tag into a static result, which starts as the incoming value, so
 * closing without a click returns the value unchanged.
 */
namespace Zalrafen.Designer.Wizards
{
    using System;
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.Windows.Forms;

    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.Tools;
    
    using Zalrafen.Designer.Shared;

    using Syncfusion.Windows.Forms.Tools.XPMenus;

    public class CultureTypeEditor : UITypeEditor
    {
        public CultureTypeEditor():
            base()
        {
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override bool GetPaintValueSupported(ITypeDescriptorContext context)
        {
            return false;
        }

        /// <summary>
        /// Both fields are static and shared by every editor instance, so the menu and its click
        /// handlers are created only once, and the result passes from bi_Click back to EditValue.
        /// </summary>
        private static PopupMenu popup = null;
        static string result;

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (context != null)
            {
                Control c = (Control)context.GetService(typeof(Control));
                if(c != null)
                {
                    // The value must be a string or null, or this cast throws.
                    string v = (string)value;

                    if (popup == null)
                    {
                        string parent = "";

                        popup = new PopupMenu();
                        ParentBarItem pbi = new ParentBarItem();
                        ParentBarItem p = null;
                        BarItem bi = null;
                        popup.ParentBarItem = pbi;

                        int i = 0;
                        foreach (VCultureInfo culture in Zalrafen.Kernel.VCultureInfo.GetCultures())
                        {
                            string s = culture.ZalrafenTitle;
                            string name = "";
                            // A title such as "A B C" yields submenu "A" and item "B C", and
                            // titles with the same first word share a submenu only when they come
                            // one after another.
                            string[] near = s.Split(' ');
                            if (near.Length > 1)
                            {
                                if (near[0] != parent)
                                {
                                    parent = near[0];
                                    p = new ParentBarItem(parent);
                                    pbi.Items.Add(p);
                                }
                                name = s.Substring(s.IndexOf(' ') + 1);
                            }
                            else
                            {
                                name = s;
                                p = pbi;
                                // Setting parent to null makes the next multi-word title start a
                                // new submenu, even if its first word matches an earlier one.
                                parent = null;
                            }

                            bi = new BarItem(name);
                            bi.Tag = culture.SerialisationTag;
                            bi.Click +=new EventHandler(bi_Click);

                            p.Items.Add(bi);

                            // The counter is never reset, so the top-level menu gets only one
                            // separator, at index 3, after the third culture is added.
                            if (++i == 3)
                                pbi.SeparatorIndices.Add(i);
                        }
                    }
                    
                    // A submenu is ticked when any of its items matches the current value.
                    foreach (BarItem b in popup.ParentBarItem.Items)
                    {
                        ParentBarItem p = b as ParentBarItem;
                        if (p != null)
                        {
                            p.Checked = false;
                            foreach (BarItem bi in p.Items)
                            {
                                bi.Checked = object.Equals(bi.Tag, v);
                                if (bi.Checked)
                                    p.Checked = true;
                            }
                        }
                        else
                        {
                            b.Checked = object.Equals(b.Tag, v);
                        }
                    }


                    // Resetting here stops a selection from an earlier edit from being returned.
                    result = (string)value;
                    popup.Show(c, c.PointToClient(Control.MousePosition));
                    
                    // This loop holds EditValue until the menu closes while still handling events,
                    // so a click can reach bi_Click first.
                    while (popup.IsShowing())
                        VDesigner.ZalrafenDesigner.DoApplicationEvents();

                    return result;
                }
            }
            // Without a context or a Control service, no menu is shown and the value is returned
            // as given.
            return value;
        }

        private void bi_Click(object sender, EventArgs e)
        {
            result = (string)((Syncfusion.Windows.Forms.Tools.XPMenus.BarItem)sender).Tag;
        }
    }
}
