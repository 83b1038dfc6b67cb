/*
 * Declares an abstract component base that takes only a site, passes a null second argument to its
 * base constructor, and reports input group A.
 */
namespace Zalrafen.Basics
{
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.Sys;

    [MetaData]
    public abstract class ColorOperations : VComponent
    {
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }

        public ColorOperations(VSite site)
            : base(site, null)
        {
        }
    }

}
