// Namespaces of Syncfusion that the Designer imports without naming any of their types: each holds
// only this marker, so that the imports resolve.
namespace Syncfusion.Shared { static class NamespaceDoc { } }
namespace Syncfusion.Runtime.Serialization { static class NamespaceDoc { } }
namespace Syncfusion.Tools.Windows { static class NamespaceDoc { } }
namespace Syncfusion.Windows.Forms.Grid { static class NamespaceDoc { } }
