using System;
using System.Windows.Forms;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.CModel;
using Zalrafen.Text;

namespace Zalrafen.Designer.Wizards
{
    /// <summary>Creates an empty value buffer; its items are added in the custom model editor.</summary>
    public class ValueBufferCreator : IComponentCreator
    {
        public IVComponent CreateInstance(IWin32Window mainWindow, Type componentType, VSite site, string name, Guid family)
        {
            var vb = new ValueBuffer(site, name);
            VComponentDT.SetFamily(vb, family);
            return vb;
        }
    }
}
