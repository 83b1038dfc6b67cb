/*
 * Offers a drop-down for choosing one of the animation states held by the SlideManager of the
 * edited ISlideManagerSlide. EditValue collects the state names, sorts names and states together
 * and shows a popup menu with each State as an item's tag. It pumps application events until the
 * menu closes. bi_Click records the clicked tag in result, and a selected State is returned as the
 * new value. A missing control, manager or state, or a dismissed menu, leaves the value unchanged.
 */
using System;
using System.Windows.Forms;

using Zalrafen.Kernel;

namespace Zalrafen.Kernel.Design
{
    using System.Drawing.Design;
    using System.ComponentModel;
    using Syncfusion.Windows.Forms.Tools.XPMenus;

    [Browsable(false)]
    public class StateTypeEditor : System.Drawing.Design.UITypeEditor
    {
        /// <summary>
        /// Per-instance pick from the open menu; EditValue resets it before showing the menu and
        /// reads it afterwards.
        /// </summary>
        object result;
        public StateTypeEditor()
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

                    if (context.Instance is Zalrafen.Kernel.Sys.ISlideManagerSlide cm)
                    {
                        Zalrafen.Kernel.Sys.SlideManager sm = cm.SlideManager;
                        if (sm != null)
                        {
                            Zalrafen.Kernel.Animation.State[] states = sm.States;
                            int stateCount = states.Length;

                            if (stateCount > 0)
                            {
                                string[] names = new string[stateCount];

                                // Null names become empty strings, listed first after sorting.
                                for (int i = 0; i < stateCount; i++)
                                    names[i] = states[i].Name ?? "";

                                // Sorting moves each State with its name, so the tag set on item i
                                // matches its caption.
                                System.Array.Sort(names, states);

                                var pm = new PopupMenu();
                                var pb = new ParentBarItem();
                                pm.ParentBarItem = pb;

                                for (int i = 0; i < stateCount; i++)
                                {
                                    var b = new BarItem(names[i]);
                                    b.Tag = states[i];
                                    // Checked only for the state that is the current value,
                                    // compared by reference.
                                    b.Checked = value == b.Tag;
                                    b.Click += new EventHandler(bi_Click);
                                    pb.Items.Add(b);
                                }

                                result = null;
                                pm.Show(srv, srv.PointToClient(Control.MousePosition));
                                // Blocks this call until the menu is gone; any click is handled by
                                // bi_Click meanwhile.
                                while (pm.IsShowing())
                                {
                                    Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.DoApplicationEvents();
                                }
                                if (result is Zalrafen.Kernel.Animation.State)
                                    return result;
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
