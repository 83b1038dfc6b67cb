// Stand-in for Syncfusion's tree and scroll-bar option enumerations (Syncfusion.Shared.Base,
// Syncfusion.Tools.Windows), which no registry serves.
namespace Syncfusion.Windows.Forms
{
	public enum AccelerateScrollingBehavior { None, Immediate, Auto }
	public enum Office2007ColorScheme { Blue, Silver, Black, Managed }
}

namespace Syncfusion.Windows.Forms.Tools
{
	public enum TreeSelectionMode { Single, MultiSelectAll, MultiSelectSameLevel, MultiSelectSameParent }
}
