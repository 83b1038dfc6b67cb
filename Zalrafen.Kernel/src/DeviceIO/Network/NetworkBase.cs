/*
 * Abstract VComponent subclass whose constructor only forwards its site and name to the base.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.DeviceIO.Network
{
    [MetaData]
    public abstract class NetworkBase : VComponent
    {
        public NetworkBase(VSite site, string name) : base(site, name)
        {
        }
    }
}
