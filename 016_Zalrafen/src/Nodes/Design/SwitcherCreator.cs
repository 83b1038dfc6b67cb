/*
 * Creates a Switcher whose number of case outputs comes from a reused dialog, adding or removing
 * outputs until the count matches; cancelling the dialog returns null.
 */
namespace Zalrafen.Nodes.Design {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Forms;

    using Zalrafen.Designer;
    using Zalrafen.Designer.Shared;
    using Zalrafen.Kernel;

    using Zalrafen.Kernel.CModel;
    using Zalrafen.Basics;

    public class SwitcherCreator : IComponentCreator {
        private static SwitcherCreatorForm form;

        #region IComponentCreator Members

        public IVComponent CreateInstance(IWin32Window mainWindow, Type componentType, VSite site, string name) {
            if (form == null)
                form = new SwitcherCreatorForm();

            if (form.ShowDialog(mainWindow) == DialogResult.OK) {

                Switcher switcher = new Switcher(site, name);

                int number = form.Number;
                // Negative entries become 0, so the loops below can only reduce the outputs to
                // zero.
                if (number < 0)
                    number = 0;

                while (number > switcher.LinkLists.Count) switcher.AddOutput();
                while (number < switcher.LinkLists.Count) switcher.RemoveOutput();

                return switcher;
            } else {
                return null;
            }
        }

        #endregion
    }
}
