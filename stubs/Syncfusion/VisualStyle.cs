// Stand-in for Syncfusion's VisualStyle enumeration (Syncfusion.Shared.Base), which no registry serves.
namespace Syncfusion.Windows.Forms
{
	public enum VisualStyle { Default, OfficeXP, Office2003, VS2005, Office2007, Office2010, Metro }
}
