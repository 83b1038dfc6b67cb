/*
 * Base for layer containers whose root output can feed the image post-processing chain. The
 * IIPPTextureProvider members return the render target of the root's output texture, or
 * TextureHandle.Null when there is no root or no output. Creating a mapping needs no work here.
 */
using System.Diagnostics.CodeAnalysis;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public abstract class TouchLayerContainer<ROOT> : BaseLayerContainer<ROOT>, IIPPTextureProvider
        where ROOT : TouchLayerRootBase
    {
        public TouchLayerContainer(VSite site, string name)  : base(site, name) { }
        public TouchLayerContainer(VSite site, string name, ROOT root) : base(site, name, root) { }

        public override bool CanNavigateToContent { get { return true; } }

        public override bool ShowHE { get { return false; } }

        //interface IIPPTextureProvider
        public VTexture GetTextureForIPP() { return root?.GetOutputTexture()?.RenderTarget; }
        public TextureHandle GetTextureHandleForIPP() { return GetTextureForIPP()?.Handle ?? TextureHandle.Null; }

        public void CreateMappingForIPP(IppBuilder ippBuilder, LayoutEngine layout) { }

    }
}
