/*
 * Abstract interactive input that also acts as a value generator, adding only a constructor that
 * forwards to its base.
 */
using System;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.DeviceIO
{

    [MetaData()]
    public abstract class OSCBaseIO : InteractiveInputBase, IValueGenerator
    {
        public OSCBaseIO(VSite site, String name) : base(site, name)
        {
        }
    }
}
