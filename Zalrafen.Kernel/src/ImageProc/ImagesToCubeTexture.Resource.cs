/*
 * Holds six face images and an edge size, saves and loads them, and turns them into a cube map
 * texture. Every property belongs to group A, so changing any of them makes ValidateComponent2
 * rebuild the texture. The rebuild packs the inputs into a PS value and passes it, with the
 * TextureResourceGenerator singleton, to the renderer's resource manager. The generator checks
 * that all six images are valid, resizes each one to the edge size, and converts each to 32-bit
 * BGRA. It then copies their rows into one buffer, face after face, and hands that buffer to
 * EngineApi.CreateTextureEx.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Atalasoft.Imaging;
using Zalrafen.Kernel.Tools;
using Atalasoft.Imaging.ImageProcessing;
using System;
namespace Zalrafen.ImageProc
{
    public partial class ImagesToCubeTexture
    {
        /// <summary>
        /// The six face sources map to cube faces in ValidateComponent2: Right is +X, Left is -X,
        /// Top is +Y, Bottom is -Y, Front is +Z and Back is -Z.
        /// </summary>
        private VResourceProperty _ImagesRight;
        private VResourceProperty _ImagesLeft;
        private VResourceProperty _ImagesTop;
        private VResourceProperty _ImagesBottom;
        private VResourceProperty _ImagesBack;
        private VResourceProperty _ImagesFront;
        private VInt32 _Size;
        protected override BGroup InputGroups { get { return BGroup.A; } }
        public ImagesToCubeTexture(VSite site, string name)
            : base(site, name)
        {
            _ImagesRight = new VResourceProperty(BGroup.A, this, typeof(VResImage));
            _ImagesLeft = new VResourceProperty(BGroup.A, this, typeof(VResImage));
            _ImagesTop = new VResourceProperty(BGroup.A, this, typeof(VResImage));
            _ImagesBottom = new VResourceProperty(BGroup.A, this, typeof(VResImage));
            _ImagesBack = new VResourceProperty(BGroup.A, this, typeof(VResImage));
            _ImagesFront = new VResourceProperty(BGroup.A, this, typeof(VResImage));
            // A default edge of 512 matches the DefaultValue of CubeEdgeSize.S512 on the public
            // Size property.
            _Size = new VInt32(BGroup.A, this, 512);

        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            // Front is written before Back, and Deserialize reads in that same order, so the two
            // methods must be changed together.
            serializer.Write(_ImagesRight);
            serializer.Write(_ImagesLeft);
            serializer.Write(_ImagesTop);
            serializer.Write(_ImagesBottom);
            serializer.Write(_ImagesFront);
            serializer.Write(_ImagesBack);
            serializer.Write(_Size);

        }
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Each field is replaced by a freshly read object in exactly the order Serialize wrote
            // them; a cast fails if the order drifts.
            deserializer.ReadVersion(1);
            _ImagesRight = (VResourceProperty)deserializer.ReadObject();
            _ImagesLeft = (VResourceProperty)deserializer.ReadObject();
            _ImagesTop = (VResourceProperty)deserializer.ReadObject();
            _ImagesBottom = (VResourceProperty)deserializer.ReadObject();
            _ImagesFront = (VResourceProperty)deserializer.ReadObject();
            _ImagesBack = (VResourceProperty)deserializer.ReadObject();
            _Size = (VInt32)deserializer.ReadObject();
        }
        
        /// <summary>
        /// Builds the cube texture for a PS value. If the images are not all valid, or creation
        /// throws, the handle stays TextureHandle.Null and a texture resource is still returned or
        /// updated.
        /// </summary>
        internal class TextureResourceGenerator : IResourceGenerator
        {
            public unsafe VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                PS ps = (PS)parameterSet;

                TextureHandle tex = TextureHandle.Null;
                AtalaImage[] ims = new AtalaImage[6];

                bool successfull = false;
                string name = "";

                // CheckImages fills ims as +X, +Y, +Z, -X, -Y, -Z and leaves it unfilled when it
                // returns false.
                successfull = CheckImages(ps, ref ims);
                if (successfull)
                {
                    // The resource name comes from the +X image only, for example "sky,...
                    // CubeTexture" when that image is named "sky".
                    name = ps.ImagePosX.Name + ",... CubeTexture";
                    try
                    {
                      
                        CreateTextureExPara prm = new CreateTextureExPara();
                        int size = (int)ps.Size;

                        prm.Flags = CreateTextureExFlags.CubeMap;
                        prm.SizeX = (uint)size;
                        prm.SizeY = (uint)size;
                        // Each source row is size 32-bit pixels, so for an edge of 512 the pitch
                        // is 2048 bytes.
                        prm.SourcePitch = (uint)(size * 4);

                        prm.DestMipmaps = 0;
                        prm.DestFormat = Zalrafen.Kernel.Engine.PixelFormat.A8R8G8B8;
                        prm.Gamma = GammaEnum.Disable;

                        // This reorders the CheckImages layout into +X, -X, +Y, -Y, +Z, -Z. For
                        // example, i = 1 picks ims[3], which is -X.
                        int[] SideIt = {0,3,1,4,2,5};
                        // One int holds one BGRA pixel. For an edge of 512 that is 512 × 512 × 6 =
                        // 1,572,864 ints, or 6,291,456 bytes, the length passed to
                        // CreateTextureEx.
                        int[] pIntData = new int[size * size * 6];
                       
                        int iter = 0;

                        for (int i = 0; i < 6; i++)
                        {

                            AtalaImage img = ims[SideIt[i]];

                            IntPtr pSrcBytes = Atalasoft.Imaging.Memory.PixelMemory.PixelDataFromPixelMemory(img);
                            int srcRowStride = img.PixelMemory.RowStride;
                            int srcHei = img.PixelMemory.Height;
                            // The resample in CheckImages should already give this height. The
                            // throw is caught below, logged, and leaves the handle Null.
                            if (srcHei != size)
                                throw new Exception();

                            
                                for (int y = 0; y < size; y++)
                                {
                                    // Rows are located by the source row stride, which may hold
                                    // more than size × 4 bytes. Only size ints are taken from each
                                    // row, so the buffer is packed tightly. iter runs on across
                                    // faces.
                                    System.Runtime.InteropServices.Marshal.Copy(pSrcBytes + y * srcRowStride, pIntData, iter, size);
                                    iter += size;
                                }
                            
                        }

                        // The array is pinned so its address stays fixed while the engine reads
                        // it.
                        fixed (int* ptr = &pIntData[0])
                            tex = EngineApi.CreateTextureEx(ref prm, new IntPtr(ptr), (long)size * size * 6 * 4);
                    }
                    catch (Exception ex)
                    {
                        VLog.Error(creator, "Failed to create Cube Texture.", ex);
                    }
                }




                // When a previous resource is given, its texture and name are swapped in place, so
                // holders of that object see the new cube map.
                if (reuse != null)
                {
                    VResTexture refTex = (VResTexture)reuse;
                    refTex.SetTexture(new VTexture(tex), name);
                    return reuse;
                }

                return new VResTexture(manager, device, new VTexture(tex), name );
            }
            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Video; } }

            /// <summary>
            /// Returns false on the first image that is null or not valid. After that it always
            /// returns true, with every slot resized to size × size and converted to 32-bit BGRA.
            /// Slots that already match are left as the original image objects.
            /// </summary>
            private static bool CheckImages(PS ps, ref AtalaImage[] imgs )
            {
                if (ps.ImagePosX == null || !ps.ImagePosX.IsValid ) return false;
                if (ps.ImagePosY == null || !ps.ImagePosY.IsValid ) return false;
                if (ps.ImagePosZ == null || !ps.ImagePosZ.IsValid ) return false;
                if (ps.ImageNegX == null || !ps.ImageNegX.IsValid ) return false;
                if (ps.ImageNegY == null || !ps.ImageNegY.IsValid ) return false;
                if (ps.ImageNegZ == null || !ps.ImageNegZ.IsValid) return false;

                imgs[0] = ps.ImagePosX.Image;
                imgs[1] = ps.ImagePosY.Image;
                imgs[2] = ps.ImagePosZ.Image;
                imgs[3] = ps.ImageNegX.Image;
                imgs[4] = ps.ImageNegY.Image;
                imgs[5] = ps.ImageNegZ.Image;

                int size = (int)ps.Size;

                //make all images equal size
                for (int i = 0; i < 6; i++)
                {
                    if ((imgs[i].Width != size) || (imgs[i].Height != size))
                    {
                        ResampleCommand resize = new ResampleCommand(new System.Drawing.Size(size, size), ResampleMethod.Default);
                        imgs[i] = AtalaImageProcessing.ApplyImageCommand(imgs[i], resize, true);
                    }

                }


                //set all images to equal pixel format
                for (int i = 0; i < 6; i++)
                {
                    if (imgs[i].PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel32bppBgra)
                    {
                        ChangePixelFormatCommand cpf = new ChangePixelFormatCommand(Atalasoft.Imaging.PixelFormat.Pixel32bppBgra);
                        imgs[i] = AtalaImageProcessing.ApplyImageCommand(imgs[i], cpf, true);
                    }
                }


                return true;
            }

            public PerfMon.Token  PerformanceToken { get { return VResourceManager.VResTextureToken; } }
            /// <summary>
            /// Shared stateless instance that ValidateComponent2 passes to the resource manager.
            /// </summary>
            public static TextureResourceGenerator Singleton = new TextureResourceGenerator();
        }
        /// <summary>
        /// Parameter set the resource manager hands to the generator: the six face images and the
        /// edge size.
        /// </summary>
        private struct PS : IResourcePSName
        {
            public VResImage ImagePosX;
            public VResImage ImageNegX;
            public VResImage ImagePosY;
            public VResImage ImageNegY;
            public VResImage ImagePosZ;
            public VResImage ImageNegZ;
            public CubeEdgeSize Size;

            public PS(VResImage ImagePosX, VResImage ImageNegX, VResImage ImagePosY, VResImage ImageNegY, VResImage ImagePosZ, VResImage ImageNegZ, CubeEdgeSize Size)
            {
                this.ImagePosX = ImagePosX;
                this.ImageNegX = ImageNegX;
                this.ImagePosY = ImagePosY;
                this.ImageNegY = ImageNegY;
                this.ImagePosZ = ImagePosZ;
                this.ImageNegZ = ImageNegZ;
                this.Size = Size;
            }
            public override string ToString()
            {
                // Only the +X image and the size appear in this text.
                return string.Format(
                        "PS ImageToTexture: {0}, Size:{1} ",
                        ImagePosX != null ? ImagePosX.ToString() : "<null>",
                        Size.ToString()
                    );
            }

            public string GetResourcePSName()
            {
                return string.Format("ImageToCubeTexture");
            }
        }
        /// <summary>
        /// When group A is dirty, the cube texture is requested again from the six current face
        /// values and the size. BGroup.a is then added to the groups returned.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {



            if ((groups & BGroup.A) != 0)
            {
                // Each Value is cast straight to VResImage, so an unset face arrives as null and
                // CheckImages rejects it. _Texture.Value is passed in as the resource to reuse.
                _Texture.Value = renderer.ResourceManager.GetResource(this, _Texture.Value,
                    TextureResourceGenerator.Singleton,
                    new PS( (VResImage)(_ImagesRight.Value),
                            (VResImage)(_ImagesLeft.Value),
                            (VResImage)(_ImagesTop.Value),
                            (VResImage)(_ImagesBottom.Value),
                            (VResImage)(_ImagesFront.Value),
                            (VResImage)(_ImagesBack.Value),
                            (CubeEdgeSize)(_Size.Value)
                           ), 
                    device);


                groups |= BGroup.a;
            }


            return groups;
        }
    }
}
