/*
 * A property-grid drop-down editor that lets a slide pick one of its owning slide manager's
 * states. EditValue lists the state names in a popup menu at the mouse position, then pumps
 * application events until the popup closes. A menu item's click handler writes its state into a
 * shared field, which EditValue returns afterwards. A missing context, control, slide, manager or
 * state, or closing the menu without a choice, returns the original value.
 */
namespace Zalrafen.Designer.Wizards {
    using Zalrafen.Kernel.Animation;
    using Zalrafen.Kernel.Sys;
    using Syncfusion.Windows.Forms.Tools.XPMenus;
    using System.Windows.Forms;
    using System.Drawing.Design;
    using System.ComponentModel;
    using System;
    using Zalrafen.Designer.Shared;
    using Zalrafen.Kernel.Properties;

    public class StateTypeEditor : UITypeEditor {

        /// <summary>
        /// Holds the state chosen in the popup; cleared before each popup and set only by bi_Click.
        /// </summary>
        private object result;
        public StateTypeEditor() {}

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) {
            return UITypeEditorEditStyle.DropDown;
        }

        public override bool GetPaintValueSupported(ITypeDescriptorContext context) {
            return false;
        }

        public override void PaintValue(PaintValueEventArgs e) {

        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {

            if (context != null) {
                Control r = (Control) context.GetService(typeof(Control));

                if (r != null) {

                    ISlideManagerSlide slide = context.Instance as ISlideManagerSlide;

                    if (slide != null) {

                        SlideManager sm = slide.SlideManager;

                        if (sm != null) {
                            State[] states = sm.States;
                            int count = states.Length;

                            if (count > 0) {
                                string[] names = new string[count];

                                for (int i = 0; i < count; i ++) {
                                    // A null name gets an empty label.
                                    names[i] = states[i].Name  ?? "";
                                }

                                // Sorts names and reorders states in step, so names[i] still
                                // labels states[i], e.g. keys "b","a" with states B,A become
                                // "a","b" with A,B.
                                Array.Sort<string, State>( names, states);

                                PopupMenu popup = new PopupMenu();
                                ParentBarItem parent = new ParentBarItem();
                                popup.ParentBarItem = parent;

                                for (int i = 0; i < count; i ++) {
                                    BarItem bi = new BarItem(names[i]);
                                    bi.Tag = states[i];
                                    // Ticks the entry whose state is the current value, compared
                                    // by reference.
                                    bi.Checked = (value == bi.Tag);
                                    bi.Click += new EventHandler(bi_Click);
                                    parent.Items.Add(bi);
                                }

                                this.result = null;
                                popup.Show(r, r.PointToClient(Control.MousePosition));

                                // Keeps the UI running while waiting, so any click has set result
                                // before the check below.
                                while (popup.IsShowing()) {
                                    VDesigner.ZalrafenDesigner.DoApplicationEvents();
                                }

                                // Null when no item was clicked, so the original value is
                                // returned.
                                if (this.result is State) {
                                    return this.result;
                                }
                            }
                        }
                    }
                }
            }

            return value;
        }

        private void bi_Click(object sender, EventArgs e) {
            this.result = ((BarItem) sender).Tag;
        }
    }
}
