/*
 * Builds one cube texture from six separate face textures for the renderer. The component keeps
 * six resource properties and saves them in a fixed order after a version marker. When the
 * simulation group is validated and every face is a render-target texture, it packs the faces into
 * a PS value and asks the resource manager for a texture made by the shared generator. The
 * generator copies each face's render target into the matching cube face at mip level 0, and it
 * rebuilds the texture on device reset. The icon comes from the +X face when that face supplies
 * one.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Drawing;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.CModel.CView;

using Zalrafen.Kernel.Gfx;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.ImageProc
{
    #region TexturetoCubeTexture
    [Serializable, SmallAttribute]
    public partial class TexturesToCubeTexture : TextureBase, IManagedCategories, IDynamicIcon, IValueGenerator
    {
        /// <summary>
        /// One property per cube face, in +X, -X, +Y, -Y, +Z, -Z order; the constructor creates
        /// them and Deserialize replaces them with the stored objects.
        /// </summary>
        protected VResourceProperty _TexturePosX;
        protected VResourceProperty _TextureNegX;
        protected VResourceProperty _TexturePosY;
        protected VResourceProperty _TextureNegY;
        protected VResourceProperty _TexturePosZ;
        protected VResourceProperty _TextureNegZ;

        /// <summary>
        /// Both flags are combined here; ValidateComponent2 only rebuilds when the Simulation bit
        /// is among the groups it is given.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.Content | BGroup.Simulation;
            }
        }

        /// <summary>
        /// Each face property belongs to the Content group, is registered with this component and
        /// is typed to VResTexture, so its Value is read back through that type.
        /// </summary>
        public TexturesToCubeTexture(VSite site, string name)
            : base(site, name)
        {
            _TexturePosX = new VResourceProperty(BGroup.Content, this, typeof(VResTexture));
            _TextureNegX = new VResourceProperty(BGroup.Content, this, typeof(VResTexture));
            _TexturePosY = new VResourceProperty(BGroup.Content, this, typeof(VResTexture));
            _TextureNegY = new VResourceProperty(BGroup.Content, this, typeof(VResTexture));
            _TexturePosZ = new VResourceProperty(BGroup.Content, this, typeof(VResTexture));
            _TextureNegZ = new VResourceProperty(BGroup.Content, this, typeof(VResTexture));
        }

        /// <summary>
        /// Writes the base state first, then version 1, then the six faces; Deserialize reads them
        /// back in exactly this order, so reordering breaks data already written.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);

            serializer.Write(_TexturePosX);
            serializer.Write(_TextureNegX);
            serializer.Write(_TexturePosY);
            serializer.Write(_TextureNegY);
            serializer.Write(_TexturePosZ);
            serializer.Write(_TextureNegZ);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            
            // Reads the marker written by Serialize before the six properties; both sides use 1
            // here.
            deserializer.ReadVersion(1);

            // The stored property objects replace the ones made in the constructor, so their order
            // must match the Write calls above.
            _TexturePosX = (VResourceProperty) deserializer.ReadObject();
            _TextureNegX = (VResourceProperty) deserializer.ReadObject();
            _TexturePosY = (VResourceProperty) deserializer.ReadObject();
            _TextureNegY = (VResourceProperty) deserializer.ReadObject();
            _TexturePosZ = (VResourceProperty) deserializer.ReadObject();
            _TextureNegZ = (VResourceProperty) deserializer.ReadObject();
        }

        /// <summary>
        /// Each getter casts the face property's Value to VResTexture, and each setter goes through
        /// SetValue; Sort 1 to 6 orders the faces within the Textures category.
        /// </summary>
        [Sort(1), VBindable(Substitutable = true), Category("Textures")]
        public VResTexture TexturePosX
        {
            get { return (VResTexture)_TexturePosX.Value; }
            set { _TexturePosX.SetValue(value); }
        }
        [Sort(2), VBindable(Substitutable = true), Category("Textures")]
        public VResTexture TextureNegX
        {
            get { return (VResTexture)_TextureNegX.Value; }
            set { _TextureNegX.SetValue(value); }
        }
        [Sort(3), VBindable(Substitutable = true), Category("Textures")]
        public VResTexture TexturePosY
        {
            get { return (VResTexture)_TexturePosY.Value; }
            set { _TexturePosY.SetValue(value); }
        }
        [Sort(4), VBindable(Substitutable = true), Category("Textures")]
        public VResTexture TextureNegY
        {
            get { return (VResTexture)_TextureNegY.Value; }
            set { _TextureNegY.SetValue(value); }
        }
        [Sort(5), VBindable(Substitutable = true), Category("Textures")]
        public VResTexture TexturePosZ
        {
            get { return (VResTexture)_TexturePosZ.Value; }
            set { _TexturePosZ.SetValue(value); }
        }
        [Sort(6), VBindable(Substitutable = true), Category("Textures")]
        public VResTexture TextureNegZ
        {
            get { return (VResTexture)_TextureNegZ.Value; }
            set { _TextureNegZ.SetValue(value); }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // The texture is rebuilt only when simulation is being validated and all six faces are
            // render targets. Otherwise groups comes back unchanged and Result is not raised.
            if ((groups & BGroup.Simulation) != 0 && _TexturePosX.Value is VResTextureDepthStencil &&
                _TextureNegX.Value is VResTextureDepthStencil && _TexturePosY.Value is VResTextureDepthStencil &&
                _TextureNegY.Value is VResTextureDepthStencil && _TexturePosZ.Value is VResTextureDepthStencil &&
                _TextureNegZ.Value is VResTextureDepthStencil 
               )
            {
                // The current texture, the singleton generator and a PS holding all six faces go
                // to the resource manager, and whatever it returns becomes this component's
                // texture.
                _Texture.Value =
                    renderer.ResourceManager.GetResource(this,
                    _Texture.Value,
                    TextureResourceGenerator.Singleton,
                    new PS((VResTextureDepthStencil)_TexturePosX.Value,
                    (VResTextureDepthStencil)_TextureNegX.Value,
                    (VResTextureDepthStencil)_TexturePosY.Value,
                    (VResTextureDepthStencil)_TextureNegY.Value,
                    (VResTextureDepthStencil)_TexturePosZ.Value,
                    (VResTextureDepthStencil)_TextureNegZ.Value
                    ),
                    device);

                // Adds Result to the returned flags so the caller learns that this component's
                // output texture was produced again in this pass.
                groups |= BGroup.Result;
            }
            return groups;
        }

        /// <summary>
        /// Allows the categories to be sorted by the order that GetSortedCats gives.
        /// </summary>
        public bool CanSort { get { return true; } }

        /// <summary>
        /// A null result leaves no category collapsed by default.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return null;
        }
        /// <summary>
        /// Gives the category order used when sorting is on.
        /// </summary>
        public string[] GetSortedCats()
        {
            return new string[] {
			"MipMap",
            "Images",
			"Asset"};
        }

        /// <summary>
        /// Uses the +X face's icon. It falls back to the class icon when that face is unset, is not
        /// a VResTexture, or has no icon.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            VResTexture tex = _TexturePosX.Value as VResTexture;
            if (tex != null)
            {
                Image img = tex.GetIcon(renderer);
                if (img != null) return img;
            }
            return classIconProvider.GetClassIcon(GetType());
        }

        public override bool CanCollapseContent
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Parameter set passed to the resource manager as a value type; GenerateResource unboxes
        /// it, and DeviceReset gets it back through the resource's ParameterSet.
        /// </summary>
        private struct PS
        {
            public VResTextureDepthStencil TexturePosX;
            public VResTextureDepthStencil TextureNegX;
            public VResTextureDepthStencil TexturePosY;
            public VResTextureDepthStencil TextureNegY;
            public VResTextureDepthStencil TexturePosZ;
            public VResTextureDepthStencil TextureNegZ;
            
			public PS(VResTextureDepthStencil TexturePosX,VResTextureDepthStencil TextureNegX,VResTextureDepthStencil TexturePosY,VResTextureDepthStencil TextureNegY,VResTextureDepthStencil TexturePosZ,
				VResTextureDepthStencil TextureNegZ)
				{ 
					 this.TexturePosX=TexturePosX;
                     this.TextureNegX = TextureNegX;
                     this.TexturePosY = TexturePosY;
                     this.TextureNegY = TextureNegY;
                     this.TexturePosZ = TexturePosZ;
                     this.TextureNegZ = TextureNegZ;
				}

			/// <summary>
			/// Shows only the +X face, or "&lt;null&gt;" when that face is unset.
			/// </summary>
			public override string ToString()
			{
				return string.Format("PS TexturesToCubemap: {0} ", 
                    TexturePosX != null ? TexturePosX.ToString() : "<null>");
				
			}

        }
        #region IResourceGenerator Member

        private partial class TextureResourceGenerator : IResourceGeneratorEx
        {
            /// <summary>
            /// One shared generator instance is handed to every GetResource call from this class.
            /// </summary>
            public static TextureResourceGenerator Singleton = new TextureResourceGenerator();

            #region IResourceGeneratorEx Member

            /// <summary>
            /// Rebuilds in place: the lost resource is passed as reuse with its stored parameter
            /// set, and there is no creator.
            /// </summary>
            public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res)
            {
                GenerateResource(null, manager, res, res.ParameterSet, vDevice);
            }

            /// <summary>
            /// Clears both the texture and its name, so the resource holds nothing until
            /// DeviceReset fills it again.
            /// </summary>
            public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res)
            {
                ((VResTexture)res).SetTexture(null, null);
            }

            #endregion

            #region IResourceGenerator Member

            /// <summary>
            /// Unboxes the faces and gets the copy rectangle from CheckImages. If that check fails,
            /// BRTex stays null and name stays empty, and that empty result is still stored or
            /// returned below.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                PS res = (PS)parameterSet;
                bool ok = false;
                string name = "";

                CubeTexture BRTex = null;

                Rectangle rect;
                ok = CheckImages(res, out rect);

                if (ok)
                {
                    // Names the cube after the +X face only, for example a face named "sky" gives
                    // "sky,... CubeTexture".
                    name = res.TexturePosX.Name + ",... CubeTexture";
                    
                    try
                    {
                        // A valid earlier resource keeps its cube texture, which is then
                        // overwritten. Otherwise a new one is made with edge length rect.Width and
                        // one mip level, as a render target in A8R8G8B8 and the default pool. A
                        // 256 by 256 rect gives a 256-edge cube.
                        if (reuse != null && reuse.IsValid) 
                        {
                            BRTex = (CubeTexture)((VResTexture)reuse).Texture;
                        }
                        else
                        {
                            BRTex = new CubeTexture(device.Device, rect.Width, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
                        }
                        // Each face surface at level 0 gets the same rect copied from the matching
                        // render target. Source and destination rectangles are equal, so
                        // TextureFilter.None does no scaling, and the order in which faces are
                        // copied does not matter.
                        Surface s = null;

                        s = BRTex.GetCubeMapSurface(CubeMapFace.PositiveX, 0);
                        device.Device.StretchRectangle(res.TexturePosX.RenderTarget, rect, s, rect, TextureFilter.None);
                        s = BRTex.GetCubeMapSurface(CubeMapFace.PositiveY, 0);
                        device.Device.StretchRectangle(res.TexturePosY.RenderTarget, rect, s, rect, TextureFilter.None);
                        s = BRTex.GetCubeMapSurface(CubeMapFace.PositiveZ, 0);
                        device.Device.StretchRectangle(res.TexturePosZ.RenderTarget, rect, s, rect, TextureFilter.None);
                        s = BRTex.GetCubeMapSurface(CubeMapFace.NegativeX, 0);
                        device.Device.StretchRectangle(res.TextureNegX.RenderTarget, rect, s, rect, TextureFilter.None);
                        s = BRTex.GetCubeMapSurface(CubeMapFace.NegativeY, 0);
                        device.Device.StretchRectangle(res.TextureNegY.RenderTarget, rect, s, rect, TextureFilter.None);
                        s = BRTex.GetCubeMapSurface(CubeMapFace.NegativeZ, 0);
                        device.Device.StretchRectangle(res.TextureNegZ.RenderTarget, rect, s, rect, TextureFilter.None);

                    }
                    catch (System.Exception e)
                    {
                        VLog.Error("TexturesToCubeTexture", "Failed to create Cube Texture.", e);
                    }
                }

                // With a reuse resource, the texture and name are set into that same object and it
                // is returned. Otherwise the result is wrapped in a new VResTexture owned by the
                // manager.
                if (reuse != null)
                {
                    ((VResTexture)reuse).SetTexture(BRTex, name);
                    return reuse;
                }
                else
                {
                    return new VResTexture(manager, device, BRTex, name);
                }
            }
            #endregion
        }
        #endregion
    }
    #endregion
}
