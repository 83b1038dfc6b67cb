/*
 * Builds a Direct3D cube texture from six image inputs, as a node in the scene graph. Six image
 * resource properties and an edge length are the node's inputs; they are serialized in a fixed
 * order and all belong to the BUILD1 group. When validation sees BUILD1, it packs the current
 * inputs into a PS value and asks the renderer's resource manager for a texture from the nested
 * generator, passing the previous texture for reuse. The generator requires all six images to be
 * present and valid, resamples any that are not square at the chosen edge length, and copies each
 * one into a cube face. If the images are rejected or creation throws, the returned wrapper
 * carries a null texture.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.DirectX.Direct3D;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Geo;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc
{
    /// <summary>
    /// This Node can create a CubeTexture out of 6 images.
    /// </summary>
    [SmallAttribute]
    [System.ComponentModel.Category("Texture")]
    [System.ComponentModel.Browsable(true)]
    [VToolBoxItem("Images to CubeTexture", "", "Icons.ImagesToCubeTexture.png", "Zalrafen.Nodes.Design", BaseItem = typeof(TextureBase), ParentItem=typeof(SetTexture))]
    [ClassIcon("Icons.ImagesToCubeTexture.png", "Zalrafen.Nodes.Design")]
    public class ImagesToCubeTexture : TextureBase, IManagedCategories, IDynamicIcon
    {
        #region constructor

        /// <summary>
        /// Called by the BScene-Manager to initialize the node.
        /// </summary>
        /// <param name="site">The scene, this node lives in</param>
        /// <param name="name">The name of this node. Component names have to be unique per scene.
        /// Pass null for a random name.</param>
        public ImagesToCubeTexture(VSite site, string name)
            : base(site, name)
        {
            // Each input is registered under InputGroups (BUILD1), so changing any of them marks
            // BUILD1, which is the group ValidateComponent2 tests before it rebuilds the texture.
            _ImagesPosX = new VResourceProperty(InputGroups, this, typeof(VResImage));
            _ImagesNegX = new VResourceProperty(InputGroups, this, typeof(VResImage));
            _ImagesPosY = new VResourceProperty(InputGroups, this, typeof(VResImage));
            _ImagesNegY = new VResourceProperty(InputGroups, this, typeof(VResImage));
            _ImagesPosZ = new VResourceProperty(InputGroups, this, typeof(VResImage));
            _ImagesNegZ = new VResourceProperty(InputGroups, this, typeof(VResImage));
            // The edge length is stored as a plain integer and cast to and from CubeEdgeSize by
            // the Size property; 512 matches the DefaultValue declared on that property.
            _Size       = new VInt32(InputGroups, this, 512);

        }

        #endregion
        #region serialization
        /// <summary>
        /// The write order must match Deserialize exactly: base data, version byte 1, then PosX,
        /// NegX, PosY, NegY, PosZ, NegZ and Size.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 is written here and passed again to ReadVersion on load, so any change to
            // the field layout needs both places updated together.
            serializer.WriteVersion((byte)1);
            serializer.Write(_ImagesPosX);
            serializer.Write(_ImagesNegX);
            serializer.Write(_ImagesPosY);
            serializer.Write(_ImagesNegY);
            serializer.Write(_ImagesPosZ);
            serializer.Write(_ImagesNegZ);
            serializer.Write(_Size);
        }

        /// <summary>
        /// Replaces the instances created in the constructor with the stored ones, reading them in
        /// the order Serialize wrote them; a different order would cast the wrong object into each
        /// field.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion((byte)1);
            _ImagesPosX = (VResourceProperty)deserializer.ReadObject();
            _ImagesNegX = (VResourceProperty)deserializer.ReadObject();
            _ImagesPosY = (VResourceProperty)deserializer.ReadObject();
            _ImagesNegY = (VResourceProperty)deserializer.ReadObject();
            _ImagesPosZ = (VResourceProperty)deserializer.ReadObject();
            _ImagesNegZ = (VResourceProperty)deserializer.ReadObject();
            _Size = (VInt32)deserializer.ReadObject();
        }
        #endregion
        #region Definition of properties of this node

        /// <summary> The Target VImage </summary>
        [Sort(1)]
        [System.ComponentModel.Category("Images")]
        [VBindable(Substitutable=true)]
        public VResImage ImagesPosX
        {
            // The stored resource is cast to VResImage, so a non-image value held by the property
            // would throw here.
            get
            {
                return (VResImage)_ImagesPosX.Value;
            }
            set
            {
                _ImagesPosX.SetValue(value);
            }
        }
        /// <summary> The Target VImage </summary>
        [Sort(2)]
        [System.ComponentModel.Category("Images")]
        [VBindable(Substitutable=true)]
        public VResImage ImagesNegX
        {
            get
            {
                return (VResImage)_ImagesNegX.Value;
            }
            set
            {
                _ImagesNegX.SetValue(value);
            }
        }
        /// <summary> The Target VImage </summary>
        [Sort(3)]
        [System.ComponentModel.Category("Images")]
        [VBindable(Substitutable=true)]
        public VResImage ImagesPosY
        {
            get
            {
                return (VResImage)_ImagesPosY.Value;
            }
            set
            {
                _ImagesPosY.SetValue(value);
            }
        }
        /// <summary> The Target VImage </summary>
        [Sort(4)]
        [System.ComponentModel.Category("Images")]
        [VBindable(Substitutable=true)]
        public VResImage ImagesNegY
        {
            get
            {
                return (VResImage)_ImagesNegY.Value;
            }
            set
            {
                _ImagesNegY.SetValue(value);
            }
        }
        /// <summary> The Target VImage </summary>
        [Sort(5)]
        [System.ComponentModel.Category("Images")]
        [VBindable(Substitutable=true)]
        public VResImage ImagesPosZ
        {
            get
            {
                return (VResImage)_ImagesPosZ.Value;
            }
            set
            {
                _ImagesPosZ.SetValue(value);
            }
        }
        /// <summary> The Target VImage </summary>
        [Sort(6)]
        [System.ComponentModel.Category("Images")]
        [VBindable(Substitutable=true)]
        public VResImage ImagesNegZ
        {
            get
            {
                return (VResImage)_ImagesNegZ.Value;
            }
            set
            {
                _ImagesNegZ.SetValue(value);
            }
        }
        /// <summary> Edge length of each cube side </summary>
        [System.ComponentModel.Category("Cube")]
        [System.ComponentModel.DefaultValue(CubeEdgeSize.S512)]
        public CubeEdgeSize Size
        {
            get
            {
                // Converts the stored integer back to the enum; the setter stores the enum's
                // numeric value, for example S1024 as 1024.
                return (CubeEdgeSize)_Size.Value;
            }
            set
            {
                _Size.SetValue((int)value);
            }
        }


        #endregion
        #region edge length of a cube texture side
        /// <summary>
        /// Each member's numeric value is its edge length in texels, a power of two from 1 to 4096,
        /// and DisplayName shows that number in the editor.
        /// </summary>
        public enum CubeEdgeSize : int
        {
            [DisplayName("1")]
            S1 = 1,
            [DisplayName("2")]
            S2 = 2,
            [DisplayName("4")]
            S4 = 4,
            [DisplayName("8")]
            S8 = 8,
            [DisplayName("16")]
            S16 = 16,
            [DisplayName("32")]
            S32 = 32,
            [DisplayName("64")]
            S64 = 64,
            [DisplayName("128")]
            S128 = 128,
            [DisplayName("256")]
            S256 = 256,
            [DisplayName("512")]
            S512 = 512,
            [DisplayName("1024")]
            S1024 = 1024,
            [DisplayName("2048")]
            S2048 = 2048,
            [DisplayName("4096")]
            S4096 = 4096
        }
        #endregion
        #region properties
        /// <summary>
        /// The six face inputs, kept in the resource manager's property wrappers; the public
        /// properties read and write their values.
        /// </summary>
        VResourceProperty _ImagesPosX;
        VResourceProperty _ImagesNegX;
        VResourceProperty _ImagesPosY;
        VResourceProperty _ImagesNegY;
        VResourceProperty _ImagesPosZ;
        VResourceProperty _ImagesNegZ;
        VInt32 _Size;
        #endregion
        #region recalculation
        /// <summary>
        /// Every input property is built with this group, so it is the single change signal for
        /// this node.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.BUILD1; } }

        /// <summary>
        /// Runs only when BUILD1 is among the dirty groups; otherwise the groups pass through
        /// unchanged and the existing texture is kept.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.BUILD1) != 0)
            {
                // The current texture is handed back as the reuse candidate, and a fresh PS
                // snapshot of all seven inputs serves as the parameter set the generator receives.
                _Texture.Value = renderer.ResourceManager.GetResource(this,
                                              this._Texture.Value,
                                              TextureResourceGenerator.Singleton,
                                              new PS(this.ImagesPosX, this.ImagesNegX,
                                                     this.ImagesPosY, this.ImagesNegY,
                                                     this.ImagesPosZ, this.ImagesNegZ, this.Size),
                                              device);

                // Adds TEXTURES to the returned groups to signal that the texture output was
                // regenerated.
                groups |= BGroup.TEXTURES;
            }

            return groups;
        }
        #endregion

        #region TextureResourceGenerator
        private class TextureResourceGenerator : IResourceGenerator
        {
            /// <summary>
            /// One shared stateless generator instance serves every node of this type.
            /// </summary>
            public static TextureResourceGenerator Singleton = new TextureResourceGenerator();

            public VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // The manager passes the PS built in ValidateComponent2 boxed as a ValueType, so
                // this cast relies on that caller.
                PS ps = (PS)parameterSet;

                BaseTexture tex = null;
                AtalaImage[] imgs = new AtalaImage[6];
                bool imgsChecked = false;
                string name = "";

                // CheckImages fills imgs in the order PosX, PosY, PosZ, NegX, NegY, NegZ, which is
                // the order the faces below consume indices 0 to 5.
                imgsChecked = CheckImages(ps, ref imgs);

                if (imgsChecked) {
                    // The resource name is derived only from the positive X image, for example an
                    // image named "sky" gives "sky,... CubeTexture".
                    name = ps.ImagePosX.Name + ",... CubeTexture";
                    try
                    {
                        // Creates a single mip level of ARGB 8-bit texels in the managed pool,
                        // with each face Size by Size texels, for example 512 by 512 for S512.
                        CubeTexture tex2 = new CubeTexture(device.Device, (int)ps.Size, 1, new Usage(), Format.A8R8G8B8, Pool.Managed);
                        Surface surf = null;
                        Surface origSurf = null;

                        // Each face is filled the same way: take level 0 of the face, wrap the
                        // image's bitmap in a system-memory surface, copy it across with
                        // Filter.None, then dispose both surfaces before the next face.
                        surf = tex2.GetCubeMapSurface(CubeMapFace.PositiveX, 0);
                        origSurf = new Surface(device.Device, (Bitmap)imgs[0].BitmapMirror, Pool.SystemMemory);
                        // No filtering is requested for this copy, so the source is expected to
                        // already match the face size, which is why CheckImages resamples every
                        // image to the edge length first.
                        SurfaceLoader.FromSurface(surf, origSurf, Filter.None, 0);
                        origSurf.Dispose();
                        surf.Dispose();
                        surf = tex2.GetCubeMapSurface(CubeMapFace.PositiveY, 0);
                        origSurf = new Surface(device.Device, (Bitmap)imgs[1].BitmapMirror, Pool.SystemMemory);
                        SurfaceLoader.FromSurface(surf, origSurf, Filter.None, 0);
                        origSurf.Dispose();
                        surf.Dispose();
                        surf = tex2.GetCubeMapSurface(CubeMapFace.PositiveZ, 0);
                        origSurf = new Surface(device.Device, (Bitmap)imgs[2].BitmapMirror, Pool.SystemMemory);
                        SurfaceLoader.FromSurface(surf, origSurf, Filter.None, 0);
                        origSurf.Dispose();
                        surf.Dispose();
                        surf = tex2.GetCubeMapSurface(CubeMapFace.NegativeX, 0);
                        origSurf = new Surface(device.Device, (Bitmap)imgs[3].BitmapMirror, Pool.SystemMemory);
                        SurfaceLoader.FromSurface(surf, origSurf, Filter.None, 0);
                        origSurf.Dispose();
                        surf.Dispose();
                        surf = tex2.GetCubeMapSurface(CubeMapFace.NegativeY, 0);
                        origSurf = new Surface(device.Device, (Bitmap)imgs[4].BitmapMirror, Pool.SystemMemory);
                        SurfaceLoader.FromSurface(surf, origSurf, Filter.None, 0);
                        origSurf.Dispose();
                        surf.Dispose();
                        surf = tex2.GetCubeMapSurface(CubeMapFace.NegativeZ, 0);
                        origSurf = new Surface(device.Device, (Bitmap)imgs[5].BitmapMirror, Pool.SystemMemory);
                        SurfaceLoader.FromSurface(surf, origSurf, Filter.None, 0);

                        // The surfaces of the last face are disposed here.
                        origSurf.Dispose();
                        surf.Dispose();
                        // tex is set only after all six faces copy without an exception, so a
                        // partial cube is never published.
                        tex = tex2;
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and not rethrown; tex stays null and the code
                        // below still returns a wrapper, with a null texture.
                        VLog.Error("ImagesToCubeTexture", "Failed to create Cube Texture.", e);
                    }
                }


                // Create the VResTexture wrapper
                if (reuse != null)
                {
                    ((VResTexture)reuse).SetTexture(tex, name);
                    // An existing wrapper is updated in place, so holders of that resource see the
                    // new texture; otherwise a new wrapper is created. Either way this also
                    // happens when the images were rejected, with a null texture and an empty
                    // name.
                    return reuse;
                }
                else
                    return new VResTexture(manager, device, tex, name);

                
            }

            /// <summary>
            /// Returns false as soon as any of the six images is null or not valid, leaving imgs
            /// unfilled; only when all pass does it fill every slot.
            /// </summary>
            private bool CheckImages(PS ps, ref AtalaImage[] imgs)
            {
                if (ps.ImagePosX == null || !ps.ImagePosX.IsValid)
                {
                    return false;
                }
                if (ps.ImagePosY == null || !ps.ImagePosY.IsValid)
                {
                    return false;
                }
                if (ps.ImagePosZ == null || !ps.ImagePosZ.IsValid)
                {
                    return false;
                }
                if (ps.ImageNegX == null || !ps.ImageNegX.IsValid)
                {
                    return false;
                }
                if (ps.ImageNegY == null || !ps.ImageNegY.IsValid)
                {
                    return false;
                }
                if (ps.ImageNegZ == null || !ps.ImageNegZ.IsValid)
                {
                    return false;
                }
                // The enum's numeric value is the target width and height in pixels.
                int s = (int)ps.Size;
                
                AtalaImage i = null;
                // One bicubic resample command to an s by s size is built and reused for all six
                // images.
                ResampleCommand resize = new ResampleCommand(new Size(s, s), ResampleMethod.Bicubic);

                i = ps.ImagePosX.Image;
                // Only images whose width or height differs from s are resampled, for example with
                // S256 a 512 by 300 image becomes 256 by 256 while a 256 by 256 image is used as
                // is.
                if (i.Width != s || i.Height != s)
                {
                    // When the command processes in place, the image held by the input resource is
                    // itself resized and kept in i; otherwise the command returns a new image that
                    // replaces i.
                    if (resize.InPlaceProcessing)
                    {
                        resize.ApplyToImage(i);
                    }
                    else
                    {
                        i = resize.ApplyToImage(i);
                    }
                }
                imgs[0] = i;
                i = ps.ImagePosY.Image;
                if (i.Width != s || i.Height != s)
                {
                    if (resize.InPlaceProcessing)
                    {
                        resize.ApplyToImage(i);
                    }
                    else
                    {
                        i = resize.ApplyToImage(i);
                    }
                }
                imgs[1] = i;
                i = ps.ImagePosZ.Image;
                if (i.Width != s || i.Height != s)
                {
                    if (resize.InPlaceProcessing)
                    {
                        resize.ApplyToImage(i);
                    }
                    else
                    {
                        i = resize.ApplyToImage(i);
                    }
                }
                imgs[2] = i;
                i = ps.ImageNegX.Image;
                if (i.Width != s || i.Height != s)
                {
                    if (resize.InPlaceProcessing)
                    {
                        resize.ApplyToImage(i);
                    }
                    else
                    {
                        i = resize.ApplyToImage(i);
                    }
                }
                imgs[3] = i;
                i = ps.ImageNegY.Image;
                if (i.Width != s || i.Height != s)
                {
                    if (resize.InPlaceProcessing)
                    {
                        resize.ApplyToImage(i);
                    }
                    else
                    {
                        i = resize.ApplyToImage(i);
                    }
                }
                imgs[4] = i;
                i = ps.ImageNegZ.Image;
                if (i.Width != s || i.Height != s)
                {
                    if (resize.InPlaceProcessing)
                    {
                        resize.ApplyToImage(i);
                    }
                    else
                    {
                        i = resize.ApplyToImage(i);
                    }
                }
                imgs[5] = i;

                return true;
            }
        }
        #endregion
        #region IManagedCategories Members

        /// <summary>
        /// Whether the Categories will be sorted by default
        /// </summary>
        public bool CanSort { get { return true; } }

        /// <summary>
        /// The Categories that will be collapsed by default
        /// </summary>
        public string[] GetDefaultCollapsed() { return null; }

        /// <summary>
        /// The sorting, if the Categories should be sorted
        /// </summary>
        public string[] GetSortedCats()
        {
            // Lists the categories in sorting order, since CanSort returns true.
            return new string[]{
                "MipMap",
                "Images",
                "Asset"
                };
        }

        #endregion
        #region IDynamicIcon Members
        /// <summary>
        /// Returns the current icon for this node
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // The positive X input alone decides the node's icon: its image's icon when it holds a
            // VResImage, else the icon registered for this class.
            var img = _ImagesPosX.Value as VResImage;

            if (img != null)
                return img.GetIcon(renderer);
            else
                return classIconProvider.GetClassIcon(GetType());
        }
        #endregion

        public override bool CanCollapseContent { get { return true; } }


        /// <summary>
        /// Value-type parameter set passed to the resource manager, holding a snapshot of all six
        /// images and the edge length taken when validation runs.
        /// </summary>
        private struct PS
        {
            public VResImage ImagePosX;
            public VResImage ImageNegX;
            public VResImage ImagePosY;
            public VResImage ImageNegY;
            public VResImage ImagePosZ;
            public VResImage ImageNegZ;
            public CubeEdgeSize Size;

            public PS(VResImage ImagePosX, VResImage ImageNegX, VResImage ImagePosY,
                        VResImage ImageNegY, VResImage ImagePosZ, VResImage ImageNegZ, CubeEdgeSize Size)
            {
                this.ImagePosX = ImagePosX;
                this.ImageNegX = ImageNegX;
                this.ImagePosY = ImagePosY;
                this.ImageNegY = ImageNegY;
                this.ImagePosZ = ImagePosZ;
                this.ImageNegZ = ImageNegZ;
                this.Size = Size;
            }
            /// <summary>
            /// Only the positive X image and the size appear in this text; a null image is written
            /// as "&lt;null&gt;".
            /// </summary>
            public override string ToString()
            {
                return string.Format("PS ImageToTexture: {0}, Size:{1} ", ImagePosX != null ? ImagePosX.ToString() : "<null>", Size.ToString());
            }
        }
    }
}
