/*
 * Asks for an output count in a dialog that is created once and reused across calls, then builds a
 * Switcher in the given site with the given name and family and adds or removes outputs until its
 * link list count matches. Cancelling returns null.
 */
using System;
using System.Windows.Forms;
using Zalrafen.Basics;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer.Wizards
{
    public class SwitcherCreator : IComponentCreator
    {
        static SwitcherCreatorForm form;

        #region IComponentCreator Members

        public IVComponent CreateInstance(IWin32Window mainWindow, Type componentType, VSite site, string name, Guid family)
        {
            if (form == null)
                form = new SwitcherCreatorForm();

            if (form.ShowDialog(mainWindow) == DialogResult.OK)
            {
                var s = new Switcher(site, name);
                VComponentDT.SetFamily(s, family);

                int i = form.Number;
                // A negative count becomes zero. Example: with 1 link list and Number 3, AddOutput
                // runs twice; with 0, RemoveOutput runs until none remain.
                if (i < 0) i = 0;
                while (Math.Sign(i - s.LinkLists.Count) == 1)
                {
                    s.AddOutput();
                }
                while (s.LinkLists.Count > i)
                {
                    s.RemoveOutput();
                }
                return s;
            }
            return null;
        }

        #endregion
    }
}
