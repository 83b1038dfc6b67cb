// Stand-in for namespaces of Atalasoft DotImage (assembly Atalasoft.dotImage), which no registry
// serves, that the project's files bring in with `using` but take no type from: each holds one
// internal marker so that the namespace exists.
namespace Atalasoft.Shared { internal static class NamespaceMarker { } }
namespace Atalasoft.ImageProcessing { internal static class NamespaceMarker { } }
namespace Atalasoft.ImageProcessing.Adjustments { internal static class NamespaceMarker { } }
namespace Atalasoft.dotImage.WinForms { internal static class NamespaceMarker { } }
namespace Atalasoft.dotImage.Lib { internal static class NamespaceMarker { } }
namespace Atalasoft.Imaging.Wic { internal static class NamespaceMarker { } }
namespace Atalasoft.Imaging.AdvancedImaging { internal static class NamespaceMarker { } }
namespace Atalasoft.Imaging.ImageProcessing.Document { internal static class NamespaceMarker { } }
