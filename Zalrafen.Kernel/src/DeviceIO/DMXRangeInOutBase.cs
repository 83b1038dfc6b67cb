/*
 * A VComponent subclass that reports no input groups and passes construction straight to its base.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.DeviceIO;

namespace Zalrafen.DeviceIO
{
    [MetaData]
    public class DMXRangeInOutBase : VComponent
    {
        protected override BGroup InputGroups { get { return BGroup.None; } }

        /// <summary>
        /// Adds no setup of its own beyond the base constructor.
        /// </summary>
        public DMXRangeInOutBase(VSite site, string name)
			: base(site, name)
		{
        }
    }
}
