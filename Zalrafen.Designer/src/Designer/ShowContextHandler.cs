using System.ComponentModel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
  /// <summary>
  /// Handler for ShowContext Events
  /// </summary>
  internal delegate bool ShowContextHandler( PropertyEditor propertyEditor, IContextSender sender, IMember[] members, string invokeMenuCommand);
}
