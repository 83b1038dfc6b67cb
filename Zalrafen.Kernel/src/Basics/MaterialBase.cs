/*
 * Declares an abstract, MetaData-tagged type whose constructor only forwards its site and name to
 * VSingleLinkable.
 */
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
    [MetaData]
    public abstract class MaterialBase : VSingleLinkable
    {
        public MaterialBase(VSite site, string name) : base(site, name)
        { }
    }
}
