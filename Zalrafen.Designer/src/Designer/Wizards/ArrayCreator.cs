using System;
using System.Linq;
using System.Windows.Forms;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer.Wizards
{
    /// <summary>
    /// Creates a generic array node (GenericArrayValue and the array ease, ease-morph, indexer and mixer) for the
    /// element type its CreatorAttribute names, held in the VProperty of that type (float: VSingle).
    /// </summary>
    public class ArrayCreator : IComponentCreator
    {
        public IVComponent CreateInstance(IWin32Window mainWindow, Type componentType, VSite site, string name, Guid family)
        {
            Type element = ((CreatorAttribute)componentType.GetCustomAttributes(typeof(CreatorAttribute), true)[0]).ArrayType;
            Type property = typeof(VProperty).Assembly.GetTypes().First(t => t.BaseType == typeof(VProperty<>).MakeGenericType(element));
            var c = (IVComponent)Activator.CreateInstance(componentType.MakeGenericType(element, property), site, name);
            VComponentDT.SetFamily(c, family);
            return c;
        }
    }

    public class ArrayEaseCreator : ArrayCreator { }

    public class ArrayEaseMorphCreator : ArrayCreator { }

    public class ArrayIndexCreator : ArrayCreator { }

    public class ArrayMixerCreator : ArrayCreator { }
}
