/*
 * Renders the scene into a cubemap render target and applies it as an additive specular reflection
 * texture during the rendering that follows its setup. Whenever group B settings change,
 * ValidateComponent2 builds or reuses the cube texture through the resource manager, using
 * CreateTextureRG and CreateTexturePS, and publishes it on the Texture output. The nested ABS node
 * reads that texture in Validate2 to set up its recording parameters. In Setup it records the cube
 * again unless render-once mode holds it back, binds the texture and changes the replay filter;
 * Restore undoes the binding and the filter change. The forceRefresh flag is shared state:
 * RenderNow, the device and activation callbacks and texture rebuilds set it, and Setup clears it
 * when it records.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using PixelFormat = Zalrafen.Kernel.Engine.PixelFormat;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Parameter set handed to the resource manager; each construction takes the next value of a
    /// static counter starting at 1, which labels the loader name, the message and ToString.
    /// </summary>
    struct CreateTexturePS : IResourceMessage, IResourcePSName
    {
        public CreateTexturePara Para;
        public ulong UniqueCounter;
        public CreateTexturePS(CreateTexturePara para, Guid guid)
        {
            Para = para;
            // Because the counter advances on every construction, two parameter sets built from
            // equal CreateTexturePara still have different UniqueCounter values.
            UniqueCounter = StaticUniqueCounter++;
        }
        public override string ToString()
        {
            return String.Format("PS CreateTexture ({0})", UniqueCounter);            
        }
        public ResourceMessageEventArgs GetMessage()
        {
            return new ResourceMessageEventArgs("Loading EnvironmentTexture {0}", UniqueCounter);
        }
        public string GetResourcePSName()
        {
            return String.Format("EnvironmentTextureLoader: {0}", UniqueCounter);
        }

        static ulong StaticUniqueCounter = 1;

    }

    /// <summary>
    /// Resource generator that turns a CreateTexturePS into a VResTexture and reuses the previous
    /// resource when it can; a single shared instance is kept in Singleton.
    /// </summary>
    class CreateTextureRG : IResourceGenerator
    {

        public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
        {
            CreateTexturePS ps = (CreateTexturePS)parameterSet;

            if (reuse != null)
            {
                VResTexture vrt = reuse as VResTexture;
                if (vrt != null && vrt.Texture != null)
                {

                    // Info is copied into a local, and its native surface and texture pointers are
                    // cleared so that only the descriptive settings are compared with the
                    // requested parameters.
                    CreateTexturePara cp  = vrt.Texture.Info;
                    cp.ComSurface = cp.ComTexture = IntPtr.Zero;
                    if (cp.Equals(ps.Para))
                    {                        
                        // The description matches, so the existing texture is kept and no new one
                        // is created.
                        return reuse;
                    }
                }                
            }

            // Reached when there is no reuse candidate, the candidate holds no texture, or its
            // settings differ, for example after Resolution changed from _1024 to _2048.
            VTexture texture = new VTexture(ref ps.Para);

            VResTexture result = null;
            if (reuse != null)
            {
                // The existing resource object is kept and given the new texture, so anything
                // holding that resource keeps the same object; this cast throws if reuse is not a
                // VResTexture.
                result = (VResTexture)reuse;
                result.SetTexture(texture, ps.GetResourcePSName());
            }
            else
            {
                result = new VResTexture(manager, device, texture, ps.GetResourcePSName());
            }


            return result;            
        }
        public MemoryPools ResourceMemoryPool { get { return MemoryPools.Video; } }
        public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResTextureToken; } }




        public static CreateTextureRG Singleton = new CreateTextureRG();

    }

    [MetaData]
    public class RenderCubemap : VSingleLinkable, IGlobalComponent
    {
        public enum FilterEnum { A = 1, B = 2 };
        /// <summary>
        /// Each value is the power-of-two exponent of the cube face size: _2 is 1, giving 2 pixels,
        /// and _1024 is 10, giving 1 &lt;&lt; 10 = 1024 pixels.
        /// </summary>
        public enum ResolutionEnum { _2 = 1, _4, _8, _16, _32, _64, _128, _256, _512, _1024, _2048, _4096 };

        #region Properties

        protected VInt32 _Filter;

        protected VInt32 _Resolution;
        protected VBoolean _Mipmaps;

        protected VSingle _ReflectionAmount;

        protected VBoolean _RenderOnce;
        protected VStaticMethod _RenderNow;

        protected VResourceProperty _Texture;

        protected override BGroup InputGroups
        {
            // Group A holds the filter and reflection amount, group B the texture settings that
            // force a new texture, and group C the render-once controls; ValidateComponent2 reacts
            // to each group separately.
            get { return BGroup.A | BGroup.B | BGroup.C | BGroup.PG; }
        }

        [Sort(11, 1), VCategory("Cubemap"), DefaultValue(1), Visual(VisualFlag.RepaintAll)]
        public FilterEnum Filter
        {
            get { return (FilterEnum)_Filter.Value; }
            set { _Filter.SetValue((int)value); }
        }




        [Sort(12, 1), VCategory("Cubemap"), DefaultValue(10), Visual(VisualFlag.RepaintAll)]
        public ResolutionEnum Resolution
        {
            get { return (ResolutionEnum)_Resolution.Value; }
            set { _Resolution.SetValue((int)value); }
        }

        [Sort(12, 1), VCategory("Cubemap"), DefaultValue(true)]
        public Boolean Mipmaps
        {
            get { return _Mipmaps.Value; }
            set { _Mipmaps.SetValue(value); }
        }



        [Sort(22, 2), VCategory("Reflection"), DefaultValue(100f), MinMax(0f, Single.MaxValue, 0.2f), Zalrafen.Kernel.CModel.Percentage]
        public float ReflectionAmount
        {
            get { return (float)_ReflectionAmount.Value; }
            set { _ReflectionAmount.SetValue(value); }
        }








        [Sort(41, 1), VCategory("RenderMode"), DefaultValue(false)]
        public bool RenderOnce
        {
            get { return _RenderOnce.Value; }
            set { _RenderOnce.SetValue(value);        }
        }

        [Sort(43, 1), VCategory("RenderMode")]
        private void RenderNow(object sender, EventArgs e) 
        {
            // This only has an effect in render-once mode: it sets forceRefresh so the next Setup
            // records the cube again, and it invalidates the abs nodes' blocking and viewport
            // groups.
            if (_RenderOnce.Value)
            {
                forceRefresh = true;
                if (absNodes != null)
                {
                    absNodes.Invalidate(AbsGroup.Blocking | AbsGroup.Viewport);
                }
            }
        }









        [Zalrafen.Kernel.CModel.VBindable(VBindableSupport.Source)]
        [VCategory("Texture")]
        public VResTexture Texture { get { return (VResTexture)_Texture.Value; } }


        #endregion
        #region Construction and Serialization

        public override bool CanChangeName { get { return false; } }
        public override string Name { get { return String.Format("RenderCubemap {0}", Filter); } set { } }


        public RenderCubemap(VSite site, string name)
            : base(site, name)
        {
            this._Filter = new VInt32(BGroup.A, this, 1) { Favored = true };
            this._Resolution = new VInt32(BGroup.B, this, 10) { Favored = true };
            this._Mipmaps = new VBoolean(BGroup.B, this, true) { Favored = true };
            this._ReflectionAmount = new VSingle(BGroup.A, this, 100f) { Favored = true };

            _RenderOnce = new VBoolean(BGroup.C, this, false) { Favored = true };
            _RenderNow = new VStaticMethod(BGroup.C, this, "RenderNow", "RenderNow") { Favored = true };

            // Placed in group a, which ValidateComponent2 adds to the groups it returns whenever
            // it assigns a new texture here.
            _Texture = new VResourceProperty(BGroup.a, this, typeof(VResTexture));


        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize expects the fields in exactly this order for version 4 streams.
            serializer.WriteVersion(4);
            serializer.Write(this._Filter);
            serializer.Write(this._Resolution);
            serializer.Write(this._Mipmaps);
            serializer.Write(this._ReflectionAmount);
            serializer.Write(_RenderOnce);
            serializer.Write(_RenderNow);
            serializer.Write(_Texture);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int v = deserializer.ReadVersion(4);
            this._Filter = (VInt32)deserializer.ReadObject();
            this._Resolution = (VInt32)deserializer.ReadObject();
            this._Mipmaps = (VBoolean)deserializer.ReadObject();
            this._ReflectionAmount = (VSingle)deserializer.ReadObject();

            // Version 1 streams end after the reflection amount, so the render-once controls are
            // created with their constructor defaults instead.
            if (v >= 2)
            {
                _RenderOnce = (VBoolean)deserializer.ReadObject();
                // Version 2 streams hold one extra object between RenderOnce and RenderNow. It
                // must be read to keep the stream position right, and since it is not kept it is
                // disposed in a late deserialization callback.
                if (v < 3)
                {
                    IDisposable _AutoRefresh = (IDisposable)deserializer.ReadObject();
                    deserializer.AddDeserializationCallback((DeserializationCallbackRank)9999, delegate(object o)
                    {                        
                        _AutoRefresh.Dispose();
                    }, null);
                }
                _RenderNow = (VStaticMethod)deserializer.ReadObject();
            }
            else
            {
                _RenderOnce = new VBoolean(BGroup.C, this, false) { Favored = true };
                _RenderNow = new VStaticMethod(BGroup.C, this, "RenderNow", "RenderNow") { Favored = true };
            }

            // Only version 4 streams contain the texture property; for lower versions a new one is
            // created, and ValidateComponent2 fills it when it builds the texture.
            if (v >= 4)
            {
                _Texture = (VResourceProperty)deserializer.ReadObject();
            }
            else
            {
                _Texture = new VResourceProperty(BGroup.a, this, typeof(VResTexture));
            }

        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // 0 is not a member of FilterEnum, so a stored 0 is replaced by A; any other undefined
            // value is left as it is and then treated as A by the default case in ABS.Validate2.
            if (Filter == 0)
            {
                Filter = FilterEnum.A;
            }
        }

        #endregion









        /// <summary>
        /// Exponent of the cube face size, kept between 1 and 12 by ValidateComponent2 and read by
        /// ABS.Validate2 to set the target size.
        /// </summary>
        int resolutionStep = 1;
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.C) != 0)
            {
                // ABS.Setup reads this copy, not the property.
                renderOnce = RenderOnce;
            }

            if ((groups & (BGroup.A | BGroup.PG)) != 0 && absNodes != null)
            {
                // The filter and reflection amount feed the recording that ABS.Validate2 prepares,
                // so the recording is invalidated.
                absNodes.Invalidate(AbsGroup.Recording);
            }

            if ((groups & (BGroup.B)) != 0)
            {
                // create reflection texture 
                resolutionStep = Misc.Clamp((int)Resolution, 1, 12);

                RenderRequirements rq = 0;
                IppGBufferSpec spec = IppGBufferSpec._1;

                // Pixel format and gamma follow the render requirements of the 3D root seen by the
                // first abs node; with no abs node the requirements stay 0 and the spec stays _1.
                if (absNodes != null && absNodes.Nodes.Length != 0)
                {
                    AbsNode absNode = absNodes.Nodes[0] as AbsNode;
                    if (absNode!=null)
                    {
                        Zalrafen.Kernel.Layers.Layer3DRoot root = AbsNode.GetLayer3DRoot(absNode as IAbsCamera, true);
                        if (root != null)
                        {
                            rq = root.GetRenderRequirements();

                            bool flen;
                            spec = Zalrafen.Kernel.Layers.Layer3DRoot.SpecFromReq(rq, null, out flen);
                        }
                    }
                }
                


                CreateTexturePara para = new CreateTexturePara();
                para.Flags = CreateTextureFlag.ClampU | CreateTextureFlag.ClampV | CreateTextureFlag.Relative | CreateTextureFlag.Cubemap | CreateTextureFlag.RenderTarget;
                para.SizeX = para.SizeY = 1 << resolutionStep;
                // Only the RGB bits of the spec choose the format, and any combination not listed
                // falls back to 8 bits per channel.
                switch (spec & IppGBufferSpec.RGB_Mask)
                {
                    default:
                    case IppGBufferSpec._1:
                        para.Format = PixelFormat.D3DFMT_A8R8G8B8;
                        break;
                    case IppGBufferSpec._3x16Bit:
                        para.Format = PixelFormat.D3DFMT_A16B16G16R16F;
                        break;
                    case IppGBufferSpec._3x32Bit:
                        para.Format = PixelFormat.D3DFMT_A32B32G32R32F;
                        break;
                }
                para.Mipmaps = 1;
                if (Mipmaps)
                {
                    para.Mipmaps = 0;   // 0 = GenIfPossible

                    // for DX8 we need to explicitely mark this as render targets requiring automatic mipmap generation;
                    // in Dx9 this would cause D3DERR_INVALIDCALL

                    if (device.Caps.Api == RenderApi.Direct3D8)
                    {
                        para.Flags |= CreateTextureFlag.GenerateMipMaps;
                    }
                }

                // HDR requirements give GammaEnum.None; otherwise Rec709 is used, which includes
                // the case where no render root was found.
                para.Gamma = (rq & RenderRequirements.HDR) == 0 ? GammaEnum.Rec709 : GammaEnum.None;



                // The current texture is passed in with the generator; when CreateTextureRG
                // receives it as reuse and the parameters match, it comes back unchanged.
                ReflectionTexture = (VResTexture)renderer.ResourceManager.GetResource(this, ReflectionTexture, CreateTextureRG.Singleton, new CreateTexturePS(para, ID), device);

                this._Texture.Value = ReflectionTexture;

                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.World);

                // The texture may be new, so the next Setup records the cube even in render-once
                // mode.
                forceRefresh = true;

                // Group a signals that the Texture output may have changed.
                groups |= BGroup.a;
            }

            return groups;
        }

        /// <summary>
        /// Set by RenderNow, the IGlobalComponent callbacks and texture rebuilds, and cleared by
        /// ABS.Setup when it records.
        /// </summary>
        bool forceRefresh;

        VResTexture ReflectionTexture = null;

        public void Deactivate()
        {
        }

        /// <summary>
        /// After a device reset, device creation or activation, the next Setup records again even
        /// in render-once mode.
        /// </summary>
        public void DeviceReset(VRenderer renderer)
        {
            forceRefresh = true;
        }

        public void DeviceCreated(VRenderer renderer)
        {
            forceRefresh = true;
        }

        public void Activate(VRenderer renderer, int delay)
        {
            forceRefresh = true;
        }

        public void SceneHierarchyModified()
        {
        }

        /// <summary>
        /// Copy of RenderOnce taken in ValidateComponent2 for group C; while it is true, Setup
        /// records only when forceRefresh is set.
        /// </summary>
        bool renderOnce = false;
        #region CLASS ABS
        /// <summary>
        /// Rendering node for each instance: it forwards world and camera queries to World and
        /// Camera, records the cubemap, and binds it as a texture while it is set up.
        /// </summary>
        class ABS : AbsNode, IAbsWorld, IAbsCamera
        {
            public ABS(RenderCubemap linkable)
                : base(linkable)
            {
                InitializeRendering();
                this.cubemapNode = linkable;
            }
            RenderCubemap cubemapNode;



            #region IAbsWorld Members

            Matrix IAbsWorld.WorldMatrix
            {
                get { return World.WorldMatrix; }
            }

            public GeoSystem GetGeoSystem
            {
                get { return World.GetGeoSystem; }
            }


            void IAbsWorld.ApplyWorld(VDevice device)
            {
                World.ApplyWorld(device);
            }


            #endregion

            #region IAbsCamera Members

            bool IAbsCamera.isUnitPixels
            {
                get { return Camera.isUnitPixels; }
            }

            #endregion

            #region Rendering Related
         

            float ReflOpacity = 1.0f;
            RecordingReplay RecReplay;

            V5TextureState ReflState;
            VSamplerState ReflSampler;
            VTexture ReflTex;
            private ReplayFilter FilterContent;

            private void InitializeRendering()
            {
                // Linear filtering at all three filter levels and clamping on all three axes.
                ReflSampler = new VSamplerState(VStructUsage.Custom);
                ReflSampler.MinFilter = VTextureFilterMin.Linear;
                ReflSampler.MagFilter = VTextureFilterMag.Linear;
                ReflSampler.MipFilter = VTextureFilterMip.Linear;
                ReflSampler.AddressU = ReflSampler.AddressV = ReflSampler.AddressW = TexAddress.Clamp;

                // The cube texture's color is added to the specular target and is addressed by
                // camera-space reflection vectors; alpha is not targeted.
                ReflState = new V5TextureState(TexType.Cube);
                ReflState.t.AlphaTarget = TexTarget.None;
                ReflState.t.ColorTarget = TexTarget.Specular;
                ReflState.t.ColorOp = TexOperation.Add;
                ReflState.t.UvSource = TexUvSource.CameraSpaceReflection;
                ReflState.t.ColorPrep = TexPreparation.Opaque;
                ReflState.t.Extra = TexExtra.Additive;
            }


            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    // update parameters
                    if ((this.InvalidGroups & AbsGroup.InactiveRecording) != 0 || (this.InvalidGroups & AbsGroup.InactiveWorld) != 0)
                    {
                        // This requires the owner's ReflectionTexture to have been built by
                        // ValidateComponent2 for group B, because its texture handle is read here.
                        if (!Inactive)
                        {
                            // prepare recording
                            ReflOpacity = cubemapNode.ReflectionAmount / 100f;
                            RecReplay.Mode = RecordingReplayMode.RenderTarget;
                            RecReplay.TargetSize = 1 << cubemapNode.resolutionStep;
                            RecReplay.Texture = cubemapNode.ReflectionTexture.Texture.Handle;

                            ReflTex = cubemapNode.ReflectionTexture.Texture;

                            switch (cubemapNode.Filter)
                            {
                                default:
                                case FilterEnum.A:
                                    FilterContent = ReplayFilter.ContentA;
                                    break;
                                case FilterEnum.B:
                                    FilterContent = ReplayFilter.ContentB;
                                    break;
                            }


                            // FilterContent is also used in Setup, where the replay filter is
                            // changed with Remove for that bit until Restore.
                            RecReplay.Filter = FilterContent | ReplayFilter.CubemapA;

                        }
                    }

                    if ((this.InvalidGroups & AbsGroup.InactiveWorld) != 0)
                    {
                        InvalidateWorld();
                    }



                }
            }

            bool restoreTex;
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {

                RenderCubemap cubemap = (RenderCubemap)Linkable;  

                // Records every frame unless render-once mode is on, and in that mode only after
                // forceRefresh was set; the flag is cleared before recording.
                if (!cubemap.renderOnce || cubemap.forceRefresh)
                {
                    cubemap.forceRefresh = false;
                    RecReplay.ClusterClock = renderer.ClusterFrameCounter;
                    // M41 to M43 are the translation row of the world matrix, and their negation
                    // is written into the replay matrix.
                    RecReplay.Matrix.l.Set(-World.WorldMatrix.M41, -World.WorldMatrix.M42, -World.WorldMatrix.M43);
                    EngineApi.RecordReplay2(ref RecReplay);
                }

                ReflState.Opacity = ReflOpacity;
                // The result tells whether a texture stage was taken, and Restore pops the stage
                // only in that case.
                restoreTex = device.VRS.Texture.Setup(VTextureStage.Next, ReflTex, ReflState, ReflSampler);
                ReportOverflowError(restoreTex);


                // change the rendering state according to FilterContent

                OldFilterMask = device.GfxState.ReplayFilterMask;
                // Saved before the change so that Restore can put the device's replay filter back
                // exactly as it was.
                OldFilterValue = device.GfxState.ReplayFilterValue;

                // FilterContent stays 0 until Validate2 has run for an active node, and in that
                // case no filter change is made.
                if (FilterContent != 0)
                {
                    device.GfxState.ChangeReplayFilter(FilterContent, ReplayFilterChange.Remove);
                }

                HandleTextureOverflow();

                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {                
                device.GfxState.ReplayFilterMask = OldFilterMask;
                device.GfxState.ReplayFilterValue = OldFilterValue;		
                // The flag is cleared after restoring, so a later Restore without a matching
                // successful texture Setup does not pop a stage.
                if (restoreTex)
                {
                    device.VRS.Texture.Restore();
                    restoreTex = false;
                }
            }
            #endregion
            #region IAbsBaseExt Members




            ReplayFilter OldFilterMask;
            ReplayFilter OldFilterValue;
		



            #endregion
        }
        #endregion //CLASS ABS

        /// <summary>
        /// Each abs node gets its own ABS, with its own recording state and saved filter values.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }
    }
}
