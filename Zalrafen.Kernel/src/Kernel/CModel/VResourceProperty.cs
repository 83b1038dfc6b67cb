/*
 * Typed wrapper that passes RES to the base as the resource type and exposes the current value as
 * a RES, or null when the value is not one.
 */
#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 162

using System.Drawing.Design;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Base class for resource property (typed) holders
    /// </summary>
    public class VResourceProperty<RES> : VResourceProperty
        where
            RES : VResource
    {
        public VResourceProperty(BGroup bGroup, VComponent owner)
            : base(bGroup, owner, typeof(RES))
        {
        }

        public RES Resource
        {
            get { return (Value as RES); }
        }
    }
}
