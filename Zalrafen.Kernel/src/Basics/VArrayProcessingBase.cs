/*
 * An abstract VComponent with no members of its own; its constructor only forwards site and name.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
    [MetaData()]
    public abstract class VArrayProcessingBase : VComponent
    {
        public VArrayProcessingBase(VSite site, string name)
            : base(site, name)
        {
        }
    }
}
