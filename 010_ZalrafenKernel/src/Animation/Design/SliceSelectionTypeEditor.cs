/*
 * Gives a property on an AnimController a drop-down that lists its animation's slices by name.
 * EditValue gathers the slices, sorts them alphabetically and builds a popup menu with one item
 * per slice, tagged with the Slice object. It then pumps application events until the menu closes.
 * bi_Click stores the clicked tag in the result field, and EditValue returns that slice's name. If
 * nothing is chosen, or there is no control, animation or slice, the incoming value comes back
 * unchanged.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

using Zalrafen.Kernel;

namespace Zalrafen.Kernel.Animation.Design
{
    using System.Drawing.Design;
    using System.ComponentModel;
    using Syncfusion.Windows.Forms.Tools.XPMenus;

    [Browsable(false)]
    public class SliceSelectionTypeEditor : System.Drawing.Design.UITypeEditor
    {
        /// <summary>
        /// Slice picked in the open menu; bi_Click writes it and EditValue reads it after the menu
        /// closes.
        /// </summary>
        object result;
        public SliceSelectionTypeEditor()
            : base()
        {
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return System.Drawing.Design.UITypeEditorEditStyle.DropDown;
        }
        
        public override bool GetPaintValueSupported(ITypeDescriptorContext context)
        {
            return false;
        }

        public override void PaintValue(PaintValueEventArgs e)
        {
        }

        public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, System.IServiceProvider provider, object value)
        {
            if (context != null)
            {
                Control srv = (Control)context.GetService(typeof(Control));
                if (srv != null)
                {
                    if (context.Instance is Zalrafen.Kernel.Animation.AnimController ac)
                    {
                        Zalrafen.Kernel.Animation.IAnimation an = ac.Animation;
                        if (an != null)
                        {
                            Zalrafen.Kernel.Animation.SliceCollection slices = an.Slices;
                            int slicesCount = slices.Count;

                            // With no slices no menu is shown and the original value is returned.
                            if (slicesCount > 0)
                            {
                                string[] names = new string[slicesCount];
                                Zalrafen.Kernel.Animation.Slice[] s = new Zalrafen.Kernel.Animation.Slice[slicesCount];
                                slices.CopyTo(s, 0);

                                // A slice without a name is listed as an empty entry, which sorts
                                // to the top.
                                for (int i = 0; i < slicesCount; i++)
                                    names[i] = s[i].Name ?? "";

                                // Sorts the names and reorders s to match, so s[i] lines up
                                // with names[i].
                                System.Array.Sort(names, s);

                                var pm = new PopupMenu();
                                var pb = new ParentBarItem();
                                pm.ParentBarItem = pb;

                                for (int i = 0; i < slicesCount; i++)
                                {
                                    var b = new BarItem(names[i]);
                                    b.Tag = s[i];
                                    // The item is checked only when value is the same object as
                                    // this slice's tag.
                                    b.Checked = value == b.Tag;
                                    b.Click += new EventHandler(bi_Click);
                                    pb.Items.Add(b);
                                }

                                // Clears any pick left from an earlier edit, since result lives on
                                // the editor instance.
                                result = null;
                                pm.Show(srv, srv.PointToClient(Control.MousePosition));
                                // Keeps EditValue waiting while the menu is open; bi_Click runs
                                // during this pumping when an item is clicked.
                                while (pm.IsShowing())
                                {
                                    Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.DoApplicationEvents();
                                }
                                // The name, not the Slice object, becomes the new property value.
                                if (result is Zalrafen.Kernel.Animation.Slice)
                                    return ((Zalrafen.Kernel.Animation.Slice)result).Name;
                            }
                        }
                    }
                }
            }
            return value;
        }

        void bi_Click(object sender, EventArgs e)
        {
            result = ((BarItem)sender).Tag;
        }
    }
}
