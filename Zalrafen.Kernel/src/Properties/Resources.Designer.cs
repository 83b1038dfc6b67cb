// The generated accessors of the kernel's Properties/Resources.resx files (the kernel's own and those
// of its Sys, CModel and Nodes folders). Kernel files import these namespaces but read no string
// from them, so the classes hold no members.
namespace Zalrafen.Kernel.Properties
{
    internal class Resources
    {
    }
}

namespace Zalrafen.Kernel.Sys.Properties
{
    internal class Resources
    {
    }
}

namespace Zalrafen.Kernel.CModel.Properties
{
    internal class Resources
    {
    }
}

namespace Zalrafen.Kernel.Nodes.Properties
{
    internal class Resources
    {
    }
}

namespace Zalrafen.ImageProc.Resources
{
    internal class Html2Image
    {
    }
}
