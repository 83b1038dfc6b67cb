/*
 * Abstract component base whose only input group is A; its constructor passes a null name to the
 * VComponent base, so subclasses get no name from here.
 */
using System.ComponentModel.Design.Serialization;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;


using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Config;



namespace Zalrafen.DeviceIO
{
   [MetaData]
   public abstract class TimecodeNodes : VComponent
   {

      protected override BGroup InputGroups { get { return BGroup.A; } }

      public TimecodeNodes(VSite site) : base(site, null) {}
   }
}
