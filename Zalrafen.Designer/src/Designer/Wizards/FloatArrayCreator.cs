/*
 * Asks the user for an element count in a modal dialog, then builds a float-array component of
 * that size and assigns it the given family. Returns null unless the dialog closes with OK.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Basics;

namespace Zalrafen.Designer.Wizards
{
    public class FloatArrayCreator : IComponentCreator
    {
        public FloatArrayCreator() { }
        /// <summary>
        /// Static and created on first use, so every creator instance shares one dialog form.
        /// </summary>
        static FloatArrayCreatorForm form;
        public IVComponent CreateInstance(IWin32Window mainWindow, Type componentType, VSite site, string name, Guid family)
        {
            if (form == null)
                form = new FloatArrayCreatorForm();
            if (form.ShowDialog(mainWindow) == DialogResult.OK)
            {
                int Number = form.Number;
                // A count of 0 or -5 becomes 1, so the array has at least one element.
                if (Number < 1)
                    Number = 1; // Prevent exception
                FloatArrayValue fa = new FloatArrayValue(site, name, Number);
                VComponentDT.SetFamily(fa, family);
                return fa;
            }
            return null;
        }
    }
}
