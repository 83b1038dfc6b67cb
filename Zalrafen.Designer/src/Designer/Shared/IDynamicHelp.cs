using System.Drawing;

using Zalrafen.Kernel;

namespace Zalrafen.Designer.Shared
{
    /// <summary>
    /// An item the context help bar can explain (toolbox items, categories): its help entry and
    /// the image shown beside it.
    /// </summary>
    public interface IDynamicHelp
    {
        VDynamicHelpAttribute DynamicHelp { get; }
        Image Image { get; }
    }
}
