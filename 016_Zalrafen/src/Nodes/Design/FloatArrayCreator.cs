/*
 * Creates a FloatArrayValue after asking the user for an element count in a dialog; cancelling the
 * dialog creates nothing.
 */
namespace Zalrafen.Nodes.Design {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Forms;

    using Zalrafen.Designer;
    using Zalrafen.Designer.Shared;
    using Zalrafen.Kernel;

    using Zalrafen.Kernel.CModel;

    public class FloatArrayCreator : IComponentCreator {
        /// <summary>
        /// This one dialog form is created on first use and then reused by every later call.
        /// </summary>
        private static FloatArrayCreatorForm form;

        #region IComponentCreator Members

        public IVComponent CreateInstance(IWin32Window mainWindow, Type componentType, VSite site, string name) {
            if (form == null)
                form = new FloatArrayCreatorForm();

            if (form.ShowDialog(mainWindow) == DialogResult.OK) {
                int number = form.Number;
                // The count is clamped to at least 1, so an entry of 0 or -3 still makes a
                // one-element array.
                if (number < 1)
                    number = 1;

                return new Zalrafen.Basics.FloatArrayValue(site, name, number);
            } else {
                // Null tells the caller that the user cancelled and no component should be added.
                return null;
            }
        }

        #endregion
    }
}
