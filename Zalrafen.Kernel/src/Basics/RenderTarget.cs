/*
 * Redirects rendering of a node's subtree into an offscreen texture, with an optional
 * depth-stencil buffer, and publishes that texture and its real pixel size as output properties.
 * The component's settings fall into groups: A (size, format, depth-stencil, multisampling,
 * sharing, mipmaps), B (screen alignment, render-once, refresh) and the output group a.
 * ValidateComponent2 copies the group A settings into plain fields and updates blocking from group
 * B. The nested ABS node then turns those fields into a size through RG.GetSize and a PS parameter
 * set, and fetches a resource built by RG.SINGLETON; UpdateTexture stores that resource. At draw
 * time ABS.Setup binds the texture and this node's viewport, and Restore generates mipmaps and
 * pops the state. In render-once mode the node stays blocked and re-renders only when forceRefresh
 * is raised by RenderNow or by device and activation events.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Tools;
using SlimDX;
using System.Runtime.Serialization;
using Vector3 = SlimDX.Vector3;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;

namespace Zalrafen.Basics
{
    /// <summary>
    /// User-facing settings live in V* property objects, while the values last validated from them
    /// are kept in the plain fields below. ABS reads only the plain copies, so a changed property
    /// takes effect only after group A has been validated again.
    /// </summary>
    [MetaData]
    public class RenderTarget
        : VSingleLinkable
        , IGlobalComponent
        , IBBSumBlocker
    {
        protected VInt32 _Quality;     // Multisampling 
        protected VInt32 _SizeWidth;         // Resolution
        protected VInt32 _SizeHeight;        // Resolution
        protected VInt32 _OptionsFormat;     // Pixel Format
        private VBoolean _DepthStencilCreate;// Create DS Buffer
        private VBoolean _AutoMipMap;        // Automatically Create MipMaps
        private VInt32 _ShareID;             // Generator ID to share RenderTarget
        protected VResourceProperty _Texture;  // RenderTarget & Depthbuffer
        protected VInt32 _TextureWidth;      // (Output) Real Texture Width
        protected VInt32 _TextureHeight;     // (Output) Real Texture Height
        private VInt32 _ScreenAligned;       // Special Render Mode
        private VBoolean _RenderOnce;        // Only Render Once (until forcerefresh is called)
        protected VBoolean _AutoRefresh;     // If RenderOnce IS true, automatical rendering will happen at deactivation, activation, device loss etc.
        protected VStaticMethod _RenderNow;  // Force Rendering for RenderOnce, force rerender on next deactivation/activation/etc.

        /// <summary>
        /// Snapshots taken in ValidateComponent2 when group A is invalid. They are not serialized,
        /// because validation rebuilds them.
        /// </summary>
        private bool autoMipMap;
        private bool withDS;
        private int shareID;
        /// <summary>
        /// Render target and depth-stencil textures taken from the current resource in
        /// UpdateTexture. Both become null when the resource is not a VResTextureDepthStencil, and
        /// Setup binds nothing while rt is null or disposed.
        /// </summary>
        private VTexture rt;
        private VTexture ds;
        private PixelFormat format;
        /// <summary>
        /// Raised by RenderNow and NeedRegenTexture. ABS.Validate consumes it by running one
        /// validation with blocking lifted, then clears it.
        /// </summary>
        private bool forceRefresh;

        /// <summary>
        /// The outputs (texture and real size) sit in lowercase group a and are not listed here;
        /// ValidateComponent2 adds a whenever C is invalid.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.B | BGroup.C;
            }
        }

        /// <summary>
        /// Group A members feed resource creation, group B members control blocking and the render
        /// mode, and the three outputs go to group a. The width and height outputs start at 0 until
        /// the first resource is built.
        /// </summary>
        public RenderTarget(VSite site, string name)
            : base(site, name)
        {
            // Both dimensions default to Screen, which RG.GetSize resolves to the base viewport's
            // size.
            _SizeWidth = new VInt32(BGroup.A, this, (int)VRenderTargetSize.Screen);
            _SizeHeight = new VInt32(BGroup.A, this, (int)VRenderTargetSize.Screen);

            _OptionsFormat = new VInt32(BGroup.A, this, (int)VRenderTargetFormat.Default);
            _DepthStencilCreate = new VBoolean(BGroup.A, this, true);
            
            _Quality = new VInt32(BGroup.A, this, (int)VRenderTargetMultisampling.Default);

            // NoSharing keeps PS equality tied to this component's hash rather than to a shared
            // ID.
            _ShareID = new VInt32(BGroup.A, this, (int)VRenderTargetShareID.NoSharing);

            _AutoMipMap = new VBoolean(BGroup.A, this, false);

            _ScreenAligned = new VInt32(BGroup.B, this, (int)YesNo.Inherit);

            _RenderOnce = new VBoolean(BGroup.B, this, false);
            _AutoRefresh = new VBoolean(BGroup.B, this, true);
            _RenderNow = new VStaticMethod(BGroup.B, this, "RenderNow", "RenderNow");

            _SizeWidth.Favored = true;
            _SizeHeight.Favored = true;
            _DepthStencilCreate.Favored = true;
            _Quality.Favored = true;
            _ShareID.Favored = true;

            // Output property typed for VResTextureDepthStencil, the only resource type RG
            // creates.
            _Texture = new VResourceProperty(BGroup.a, this, typeof(VResTextureDepthStencil));
            _TextureWidth = new VInt32(BGroup.a, this, 0);
            _TextureHeight = new VInt32(BGroup.a, this, 0);
        }

        #region Quality

        /// <summary>
        /// The enum is stored as an int in the VInt32 and cast back on read. A value other than
        /// None makes GenerateResource query the multisample type and quality.
        /// </summary>
        [VBindable]
        [VCategory("Multisampling")]
        [System.ComponentModel.DefaultValue(VRenderTargetMultisampling.Default)]
        public VRenderTargetMultisampling Quality
        {
            get
            {
                return (VRenderTargetMultisampling)_Quality.Value;
            }
            set
            {
                _Quality.SetValue((int)value);
            }
        }

        #endregion

        #region Resolution

        /// <summary>
        /// Holds either a symbolic mode (Lower, Higher, Screen, Viewport) or a literal pixel count,
        /// which RG.GetSize takes through its default branch by casting the enum value to int.
        /// </summary>
        [VBindable]
        [VCategory("Size")]
        [System.ComponentModel.DefaultValue(VRenderTargetSize.Screen)]
        [Sort(1,0)]
        public VRenderTargetSize SizeWidth
        {
            get
            {
                return (VRenderTargetSize)_SizeWidth.Value;
            }
            set
            {
                _SizeWidth.SetValue((int)value);
            }
        }

        /// <summary>
        /// Resolved the same way as SizeWidth, but against the viewport heights.
        /// </summary>
        [VBindable]
        [VCategory("Size")]
        [System.ComponentModel.DefaultValue(VRenderTargetSize.Screen)]
        [Sort(3, 0)]
        public VRenderTargetSize SizeHeight
        {
            get
            {
                return (VRenderTargetSize)_SizeHeight.Value;
            }
            set
            {
                _SizeHeight.SetValue((int)value);
            }
        }
        #endregion

        #region Options
        /// <summary>
        /// Default, or any value the switch in ValidateComponent2 does not list, falls back to the
        /// machine's HighestRgbFormat.
        /// </summary>
        [VBindable]
        [VCategory("Options")]
        [System.ComponentModel.DefaultValue(VRenderTargetFormat.Default)]
        [Sort(3, 0)]
        public VRenderTargetFormat OptionsFormat
        {
            get
            {
                return (VRenderTargetFormat)_OptionsFormat.Value;
            }
            set
            {
                _OptionsFormat.SetValue((int)value);
            }
        }

        /// <summary>
        /// Copied into withDS. It decides whether GenerateResource requests a D24X8 buffer and
        /// whether Setup binds ds alongside the color texture.
        /// </summary>
        [VCategory("Options")]
        [System.ComponentModel.DefaultValue(true)]
        [Sort(1, 0)]
        public bool DepthStencilCreate
        {
            get
            {
                return _DepthStencilCreate.Value;
            }
            set
            {
                _DepthStencilCreate.SetValue(value);
            }
        }

        /// <summary>
        /// When true, GenerateResource passes 0 as the mip level count instead of 1, and Restore
        /// generates mipmaps after rendering either way.
        /// </summary>
        [VBindable]
        [VCategory("Options")]
        [System.ComponentModel.DefaultValue(false)]
        [Sort(2, 0)]
        public bool AutoMipMap
        {
            get
            {
                return _AutoMipMap.Value;
            }
            set
            {
                _AutoMipMap.SetValue(value);
            }
        }

        /// <summary>
        /// A value of 0 or more makes PS equality and hashing use this ID instead of the creator's
        /// hash. Two components with the same ID and identical settings therefore produce equal
        /// parameter sets.
        /// </summary>
        [VCategory("Options")]
        [System.ComponentModel.DefaultValue((int)VRenderTargetShareID.NoSharing)]
        [MinMax((int)VRenderTargetShareID.NoSharing)]
        [Sort(4, 0)]
        public int ShareID
        {
            get
            {
                return _ShareID.Value;
            }
            set
            {
                _ShareID.SetValue(value);
            }
        }
        #endregion
        #region Input

        /// <summary>
        /// Read-only from outside; only UpdateTexture assigns it, with the resource returned by the
        /// resource manager.
        /// </summary>
        [VCategory("Texture")]
        [VBindable(VBindableSupport.Source)]
        [Sort(1, 0)]
        public VResTexture Texture
        {
            get
            {
                return (VResTexture)_Texture.Value;
            }
        }

        /// <summary>
        /// Written by ABS.Validate2 with the size computed by RG.GetSize, before the resource is
        /// requested.
        /// </summary>
        [VCategory("Texture")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public int TextureWidth
        {
            get
            {
                return _TextureWidth.Value;
            }
            set
            {
                _TextureWidth.SetValue(value);
            }
        }

        [VCategory("Texture")]
        [VBindable(VBindableSupport.Source)]
        [Sort(3, 0)]
        public int TextureHeight
        {
            get
            {
                return _TextureHeight.Value;
            }
            set
            {
                _TextureHeight.SetValue(value);
            }
        }
        #endregion

        #region RenderMode

        /// <summary>
        /// Read by ABS.RenderSetupFlags: No uses the node's own setup, Yes returns UseNothing, and
        /// Inherit passes the parent's flags through.
        /// </summary>
        [VCategory("RenderMode")]
        [System.ComponentModel.DefaultValue(YesNo.Inherit)]
        [Sort(1, 0)]
        public YesNo ScreenAligned
        {
            get
            {
                return (YesNo)_ScreenAligned.Value;
            }
            set
            {
                _ScreenAligned.SetValue((int)value);
            }
        }

        /// <summary>
        /// While true, ValidateComponent2 and the ABS constructor set the node's blocked state to
        /// 1, so its content changes only when forceRefresh is raised.
        /// </summary>
        [VCategory("RenderMode")]
        [System.ComponentModel.DefaultValue(false)]
        [Sort(2, 0)]
        public bool RenderOnce
        {
            get
            {
                return _RenderOnce.Value;
            }
            set
            {
                _RenderOnce.SetValue(value);
            }
        }

        /// <summary>
        /// Consulted only in NeedRegenTexture; device reset, device creation and activation force a
        /// re-render only when this and RenderOnce are both true.
        /// </summary>
        [VCategory("RenderMode")]
        [System.ComponentModel.DefaultValue(true)]
        [Sort(3, 0)]
        public bool AutoRefresh
        {
            get
            {
                return _AutoRefresh.Value;
            }
            set
            {
                _AutoRefresh.SetValue(value);
            }
        }

        /// <summary>
        /// Wired by name through _RenderNow. It does nothing while the component is inactive or
        /// RenderOnce is false. Otherwise it raises forceRefresh and invalidates Blocking and
        /// Viewport, so the next ABS.Validate runs unblocked once.
        /// </summary>
        [VCategory("RenderMode")]
        [Sort(4, 0)]
        private void RenderNow(object sender, EventArgs e)
        {
            if (!_Inactive.Value)
            {
                if (_RenderOnce.Value)
                {
                    forceRefresh = true;
                    if (absNodes != null)
                    {
                        this.absNodes.Invalidate(AbsGroup.Blocking | AbsGroup.Viewport); // Force rendering               
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Writes version 11 followed by the property objects. Deserialize reads them back in
        /// exactly this order, so both methods must change together.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(11);
            serializer.Write(_SizeWidth);
            serializer.Write(_SizeHeight);
            serializer.Write(_DepthStencilCreate);
            serializer.Write(_Texture);
            serializer.Write(_Quality);
            serializer.Write(_ShareID); 
            serializer.Write(_RenderOnce);
            serializer.Write(_AutoRefresh);
            serializer.Write(_RenderNow);
            serializer.Write(_OptionsFormat);
            serializer.Write(_AutoMipMap);
            serializer.Write(_ScreenAligned);

            serializer.Write(_TextureWidth);
            serializer.Write(_TextureHeight);
        }

        /// <summary>
        /// Replaces the property objects built in the constructor with the stored ones, in
        /// Serialize's order. A mismatch either throws on a cast or silently swaps two values of
        /// the same type.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(11);
            _SizeWidth = (VInt32)deserializer.ReadObject();
            _SizeHeight = (VInt32)deserializer.ReadObject();
            _DepthStencilCreate = (VBoolean)deserializer.ReadObject();
            _Texture = (VResourceProperty)deserializer.ReadObject();
            _Quality = (VInt32)deserializer.ReadObject();
            _ShareID = (VInt32)deserializer.ReadObject();
            _RenderOnce = (VBoolean)deserializer.ReadObject();
            _AutoRefresh = (VBoolean)deserializer.ReadObject();
            _RenderNow = (VStaticMethod)deserializer.ReadObject();
            _OptionsFormat = (VInt32)deserializer.ReadObject();
            _AutoMipMap = (VBoolean)deserializer.ReadObject();
            _ScreenAligned = (VInt32)deserializer.ReadObject();

            _TextureWidth = (VInt32)deserializer.ReadObject();
            _TextureHeight = (VInt32)deserializer.ReadObject();
        }

        #region Validation

        /// <summary>
        /// Handles each invalid group on its own and returns the groups, possibly widened with a.
        /// The node-related steps are skipped while absNodes is null.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                withDS = _DepthStencilCreate.Value;
                shareID = _ShareID.Value;

                // 0 means "no format chosen yet". Default leaves it at 0, and so does any enum
                // value not listed below.
                PixelFormat pf = 0;
                switch (OptionsFormat)
                {
                    case VRenderTargetFormat.A8R8G8B8:
                        pf = PixelFormat.A8R8G8B8;
                        break;
                    case VRenderTargetFormat.R16F:
                        pf = PixelFormat.R16F;
                        break;
                    case VRenderTargetFormat.R32F:
                        pf = PixelFormat.R32F;
                        break;
                    case VRenderTargetFormat.G16R16F:
                        pf = PixelFormat.G16R16F;
                        break;
                    case VRenderTargetFormat.G32R32F:
                        pf = PixelFormat.G32R32F;
                        break;
                    case VRenderTargetFormat.A16B16G16R16F:
                        pf = PixelFormat.A16B16G16R16F;
                        break;
                    case VRenderTargetFormat.A32B32G32R32F:
                        pf = PixelFormat.A32B32G32R32F;
                        break;
                    case VRenderTargetFormat.Default:
                        break;
                }
                // Fallback to the machine's highest RGB format. For example, Default on a machine
                // reporting A16B16G16R16F yields that format.
                if (pf == 0)
                    pf = MachineManager.LocalInternal.HighestRgbFormat;

                format = pf;
                autoMipMap = _AutoMipMap.Value;

                // Marks the node's viewport invalid. Validate2 recomputes the size and fetches a
                // resource with the new snapshot when the Viewport group is invalid.
                if (absNodes != null)
                {
                    absNodes.Invalidate(AbsGroup.Viewport);
                }
            }
            // Blocking follows RenderOnce. Before the node exists this step is skipped, and the
            // ABS constructor applies the same rule.
            if ((groups & BGroup.B) != 0 && absNodes != null)
            {
                if (_RenderOnce.Value)
                    absNodes.SetBlockedInternal(1);
                else
                    absNodes.SetBlockedInternal(0);

                // An inactive component does not schedule a re-render.
                if (!_Inactive.Value)
                {
                    absNodes.Invalidate(AbsGroup.Blocking | AbsGroup.Viewport | AbsGroup.RenderSetup);
                }
            }
            // C is raised by UpdateTexture after a new resource arrives. Adding a reports the
            // Texture, TextureWidth and TextureHeight outputs as changed too.
            if ((groups & BGroup.C) != 0)
            {
                groups |= BGroup.a;
            }
            // Recomputes blocking: inactive or RenderOnce false gives 0, and active with
            // RenderOnce true gives 1.
            if ((groups & BGroup.BLOCKED) != 0 && absNodes != null)
            {
                absNodes.SetBlockedInternal((_Inactive.Value || !_RenderOnce.Value) ? 0 : 1);
            }
            return groups;
        }

        /// <summary>
        /// Called by ABS.Validate2 with the resource manager's result. A null argument leaves the
        /// texture, rt and ds exactly as they were.
        /// </summary>
        internal void UpdateTexture(VResource vRes)
        {
            if (vRes != null)
            {
                _Texture.Value = vRes;
                var vResD = vRes as VResTextureDepthStencil;
                if (vResD != null)
                {
                    rt = vResD.RenderTarget;
                    ds = vResD.DepthStencil;
                }
                else
                {
                    rt = null;
                    ds = null;
                }
                // Invalidating C makes the next ValidateComponent2 add the output group a.
                Invalidate(BGroup.C);
            }
        }

        #endregion

        #region IGlobalComponent Members

        public void Deactivate()
        {
        }

        /// <summary>
        /// Device reset, device creation and activation all take the same path through
        /// NeedRegenTexture.
        /// </summary>
        public void DeviceReset(VRenderer renderer)
        {
            NeedRegenTexture(renderer);
        }

        public void DeviceCreated(VRenderer renderer)
        {
            NeedRegenTexture(renderer);
        }

        public void Activate(VRenderer renderer, int delay)
        {
            NeedRegenTexture(renderer);
        }

        public void SceneHierarchyModified()
        {
        }

        /// <summary>
        /// Always invalidates group A, which refreshes the snapshot and then the viewport, and so
        /// leads to a new resource request. The one-shot refresh is armed only when RenderOnce and
        /// AutoRefresh are both true.
        /// </summary>
        private void NeedRegenTexture(VRenderer renderer)
        {
            if (_RenderOnce.Value && _AutoRefresh.Value)
            {
                forceRefresh = true;
                if (absNodes != null)
                {
                    absNodes.Invalidate(AbsGroup.Blocking | AbsGroup.Viewport);
                }
            }
            Invalidate(BGroup.A);
        }

        #endregion

        #region Resource Management

        /// <summary>
        /// Parameter set describing one render target resource. Equals and GetHashCode define which
        /// requests count as identical.
        /// </summary>
        public struct PS : IResourcePSName
        {
            public int CreatorHash;
            public int Width;
            public int Height;
            public int ShareID;
            public bool DepthStencil;
            public VRenderTargetMultisampling Multisampling;
            public PixelFormat Format;            
            public bool AutoMipMap;
            public GammaEnum Gamma;

            public PS(int CreatorHash, int Width, int Height, bool DepthStencil, VRenderTargetMultisampling Multisampling, int ShareID, PixelFormat format, bool autoMipMap, GammaEnum gamma)
            {
                this.CreatorHash = CreatorHash;
                this.Width = Width;
                this.Height = Height;
                this.DepthStencil = DepthStencil;
                // Every negative ID is normalized to -1, so all unshared sets carry the same
                // ShareID.
                this.ShareID = (ShareID > -1) ? ShareID : -1;
                this.Multisampling = Multisampling;
                this.Format = format;
                this.AutoMipMap = autoMipMap;
                this.Gamma = gamma;
            }

            [System.ComponentModel.Localizable(false)]
            public override string ToString()
            {
            	// Example: CreatorHash 42, 512x256, depth on and ShareID 3 give "#42:
            	// 512x256+Depth ID 3 " followed by the Format value. Without depth or sharing, the
            	// text after the size is just two spaces and the format.
            	return string.Format("#{0}: {1}x{2}{3}{4} {5}", this.CreatorHash, this.Width, this.Height, this.DepthStencil ? "+Depth " : " ", this.ShareID >= 0 ? "ID " + this.ShareID.ToString() : "", this.Format);
            }

            /// <summary>
            /// The branch is chosen from this instance's ShareID only. When it is 0 or more,
            /// ShareID replaces CreatorHash in the comparison, so two components both using ID 2
            /// with matching size, depth, multisampling, format, mipmap and gamma compare equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is PS))
                    return false;
                PS o = (PS)obj;

                if (ShareID >= 0)
                    return
                        ShareID == o.ShareID &&
                        Width == o.Width &&
                        Height == o.Height &&
                        DepthStencil == o.DepthStencil &&
                        Multisampling == o.Multisampling &&
                        Format == o.Format &&
                        this.AutoMipMap == o.AutoMipMap &&
                        this.Gamma == o.Gamma;
                else
                    return
                        CreatorHash == o.CreatorHash &&
                        Width == o.Width &&
                        Height == o.Height &&
                        DepthStencil == o.DepthStencil &&
                        Multisampling == o.Multisampling &&
                        Format == o.Format &&
                        this.AutoMipMap == o.AutoMipMap &&
                        this.Gamma == o.Gamma;
            }

            /// <summary>
            /// Hashes on the same key Equals uses first: the share ID when it is 0 or more, the
            /// creator hash otherwise. Differences in size or format show up only in Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return ShareID < 0 ? CreatorHash : ShareID;
            }

            /// <summary>
            /// Example: an unshared 512x256 target gives "RenderTarget: 512 x 256 ShareID: -1".
            /// </summary>
            public string GetResourcePSName()
            {
				return string.Format("RenderTarget: {0} x {1} ShareID: {2}", this.Width, this.Height, this.ShareID);
            }
        }

        

        /// <summary>
        /// Stateless generator, passed as RG.SINGLETON to the resource manager from ABS.Validate2.
        /// Its private constructor keeps callers on the singleton.
        /// </summary>
        public class RG : IResourceGeneratorEx
        {
            public static RG SINGLETON = new RG();

            private RG()
            {
            }

            #region IResourceGeneratorEx Members

            /// <summary>
            /// Rebuilds into the same resource object from its stored parameter set. Because
            /// creator is null, the name has no component suffix and the multisample query uses a
            /// null machine index.
            /// </summary>
            public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res)
            {
                GenerateResource(null, manager, res, res.ParameterSet, vDevice);
            }

            /// <summary>
            /// Drops all four texture references of the resource; DeviceReset later fills the same
            /// object again.
            /// </summary>
            public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res)
            {
                ((VResTextureDepthStencil)res).Set(null, null, null, null);
            }

            #endregion

            #region IResourceGenerator Members

            public static System.Drawing.Size GetSize(VRenderTargetSize width, VRenderTargetSize height, Viewport vp)
            {
                return GetSize(width, height, vp, vp);
            }

            /// <summary>
            /// vpBase drives Lower, Higher and Screen, while vpParent is used only for Viewport.
            /// With a base width of 1000, Lower doubles from 1 while the double still fits and
            /// gives 512, Higher doubles while below 1000 and gives 1024, and Screen gives 1000.
            /// </summary>
            public static System.Drawing.Size GetSize(VRenderTargetSize width, VRenderTargetSize height, Viewport vpBase, Viewport vpParent)
            {
                // Stops the power-of-two search at 16384 however large the viewport is. For an
                // exact power of two such as 1024, Lower and Higher both return 1024, and for a
                // width of 0 both return 1.
                int maxtexturesize = 16384;
                int wi;
                int he;
                switch (width)
                {
                    case VRenderTargetSize.Lower:
                        wi = 1;
                        for (int sw = vpBase.Width; (wi << 1) <= sw && (wi < maxtexturesize); wi <<= 1)
                            ;
                        break;
                    case VRenderTargetSize.Higher:
                        wi = 1;
                        for (int sw = vpBase.Width; wi < sw && (wi < maxtexturesize); wi <<= 1)
                            ;
                        break;
                    case VRenderTargetSize.Screen:
                        wi = vpBase.Width;
                        break;
                    case VRenderTargetSize.Viewport:
                        wi = vpParent.Width;
                        break;
                    // Any other value is read as a literal pixel count.
                    default:
                        wi = (int)width;
                        break;
                }
                switch (height)
                {
                    case VRenderTargetSize.Lower:
                        he = 1;
                        for (int sh = vpBase.Height; (he << 1) <= sh && (he < maxtexturesize); he <<= 1)
                            ;
                        break;
                    case VRenderTargetSize.Higher:
                        he = 1;
                        for (int sh = vpBase.Height; he < sh && (he < maxtexturesize); he <<= 1)
                            ;
                        break;
                    case VRenderTargetSize.Screen:
                        he = vpBase.Height;
                        break;
                    case VRenderTargetSize.Viewport:
                        he = vpParent.Height;
                        break;
                    default:
                        he = (int)height;
                        break;
                }

                // The device limit clamps every mode, literal sizes included.
                System.Drawing.Size s = VDeviceCaps.MaxTextureSize();
                if (wi > s.Width) wi = s.Width;
                if (he > s.Height) he = s.Height;

                return new System.Drawing.Size(wi, he);
            }

            /// <summary>
            /// Fills reuse in place when one is given, otherwise creates an empty
            /// VResTextureDepthStencil first. On an exception the error is logged and the resource
            /// is still returned, possibly without textures.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                PS p = (PS)parameterSet;

                // The name ends with the creator's name, or with nothing when creator is null.
                string name = "RenderTarget " + (creator != null ? creator.Name : "");

                if (reuse == null)
                    reuse = new VResTextureDepthStencil(manager, device, null, null, null, name);

                var vResD = reuse as VResTextureDepthStencil;
                
                try
                {
                    // 0 stands for "no depth-stencil". A PS Format of 0 falls back to A8R8G8B8.
                    PixelFormat ds = p.DepthStencil ? PixelFormat.D24X8 : 0;
                    PixelFormat f = p.Format;
                    if (f == 0)
                        f = PixelFormat.A8R8G8B8;

                    // qL and qH stay 0 when multisampling is None.
                    int qL = 0, qH = 0;

                    // Uses the machine entry for the creator's pipe, or a null index when the
                    // creator or its site is missing, and queries it for this adapter and format.
                    if (p.Multisampling != VRenderTargetMultisampling.None)
                        MachineManager.LocalInternal[(creator != null && creator.Site != null) ? (int?)creator.Site.PipeIndexPositive : null].GetMultisampleTypeAndQuality(device.CreateParams.AdapterOrdinal, f, p.Multisampling, out qL, out qH);

                    int Mipmaps = (p.AutoMipMap) ? 0 : 1;

                    // The multisample values are narrowed to byte.
                    vResD.Set(p.Width, p.Height, Mipmaps, (byte)qL, (byte)qH, f, ds, name, p.Gamma);
                }
                catch (Exception ex)
                {
                    VLog.Error(creator, "Failed to create render target.", ex, VPopup.Never);
                }
                return vResD;
            }

            #endregion

            #region IResourceGeneratorEx Members

            /// <summary>
            /// Reports video memory as the pool for these textures.
            /// </summary>
            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.Video; }
            }

            #endregion

            #region IResourceGenerator Members


            /// <summary>
            /// Shares the manager's texture performance token.
            /// </summary>
            public PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResTextureToken; }
            }

            

            #endregion
        }

        #endregion

        #region AbsNode
        /// <summary>
        /// Each component gets its own ABS node, which reads the component's fields directly.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Node that redirects its subtree into the texture. It acts as its own viewport, forwards
        /// projection and view to the inherited ones with filtered setup flags, and passes
        /// everything through to the parent while inactive.
        /// </summary>
        private class ABS : AbsNode, IAbsViewport, IAbsProjection, IAbsView, IAbsRenderSetup
        {
            #region members

            RenderTarget rt;
            /// <summary>
            /// While active, the full texture rectangle (0, 0, SizeX, SizeY); while inactive, a
            /// copy of the parent's viewport.
            /// </summary>
            Viewport viewport;
            /// <summary>
            /// Reset in Setup so that ApplyViewport clears the target only on its first call in
            /// each render.
            /// </summary>
            bool VP_Cleared;
            /// <summary>
            /// Device state saved in Setup and written back in Restore.
            /// </summary>
            bool oldrendertarget;
            bool saveNestedViewport;
            Viewport saveResultViewport;
            /// <summary>
            /// One reused instance; the Layoutengine getter resets it to the current size on every
            /// access.
            /// </summary>
            LayoutEngine _layoutEngine = new LayoutEngine();
            /// <summary>
            /// True only between Setup and Restore, for a dome renderer using the Single2D
            /// technique. It changes RenderSetupFlags when ScreenAligned is No.
            /// </summary>
            bool modifySubVPProjection = false;

            #endregion
            
            #region Lifecycle

            /// <summary>
            /// Picks up the texture size if a live resource already exists, and starts blocked in
            /// render-once mode because ValidateComponent2 skips blocking while no node exists.
            /// </summary>
            public ABS(RenderTarget rendertarget)
                : base(rendertarget)
            {
                this.rt = rendertarget;
                if (rendertarget.rt != null && !rendertarget.rt.Disposed)
                {
                    this.viewport.X = 0;
                    this.viewport.Y = 0;
                    this.viewport.Width = rendertarget.rt.SizeX;
                    this.viewport.Height = rendertarget.rt.SizeY;
                }
                if (rt._RenderOnce.Value)
                {
                    this.BlockedInternal = 1;
                }
            }

            /// <summary>
            /// In the forced branch, blocking is set to 0 only around the base validation and then
            /// restored. forceRefresh is cleared, and the invalid set is replaced by Blocking alone
            /// so that blocking is evaluated again.
            /// </summary>
            public override void Validate(VRenderer renderer, VDevice device)
            {
                if (!this.rt.forceRefresh)
                {
                    base.Validate(renderer, device);
                }
                else
                {
                    var oldBlocked = BlockedInternal;
                    BlockedInternal = 0;
                    base.Validate(renderer, device);
                    BlockedInternal = oldBlocked;
                    this.rt.forceRefresh = false;
                    this.InvalidGroups = AbsGroup.Blocking;
                }
            }

            /// <summary>
            /// Nothing is done while manually blocked.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    if ((InvalidGroups & AbsGroup.InactiveViewport) != 0)
                    {
                        // The resource is rebuilt only when Viewport is invalid as well as
                        // InactiveViewport; otherwise only the node's own viewport is refreshed.
                        if ((InvalidGroups & AbsGroup.Viewport) != 0)
                        {

                            VRenderTargetMultisampling MS = (VRenderTargetMultisampling)rt._Quality.Value;
                            Viewport curParentVP = device.RenderSetupBaseViewport;
                            Viewport curParentVPInClusterSpace = this.Viewport.GetViewport(device, false);
                            var engine = this.Viewport.Layoutengine;
                            // For a viewport that is not V4, the parent rectangle's origin is
                            // zeroed before it is mapped to the visual viewport.
                            if (!engine.isV4Viewport)
                            {
                                curParentVPInClusterSpace.X = 0;
                                curParentVPInClusterSpace.Y = 0;
                            }
                            curParentVPInClusterSpace = MachineManager.LocalInternal[rt.Site.PipeIndexPositive].GetVisualViewport(curParentVP, curParentVPInClusterSpace);


                            // A zero-sized mapping falls back to the base viewport, so the
                            // Viewport size mode never comes from an empty rectangle.
                            if (curParentVPInClusterSpace.Width == 0 || curParentVPInClusterSpace.Height == 0)
                            {
                                curParentVPInClusterSpace = curParentVP;
                            }

                            // Calculate absolute size
                            System.Drawing.Size size = RG.GetSize(
                                    (VRenderTargetSize)rt._SizeWidth.Value,
                                    (VRenderTargetSize)rt._SizeHeight.Value,
                                    curParentVP,
                                    curParentVPInClusterSpace
                                );

                            // Create parameter set
                            PS ps = new PS(
                                rt.GetHashCode(),
                                size.Width,
                                size.Height,
                                rt.withDS,
                                MS,
                                rt.shareID,
                                rt.format,
                                rt.autoMipMap,
                                GammaEnum.Linear
                                );

                            if (VLog.IsDebugLevel)
                                VLog.Debug("RenderTarget", string.Format("Created RT Surface [{0} x {1}] for: '{2}'", size.Width, size.Height, rt.Name));

                            // The output size is published before the resource is fetched, even if
                            // GenerateResource later fails and only logs.
                            rt._TextureWidth.SetValue(size.Width);
                            rt._TextureHeight.SetValue(size.Height);

                            // Get resource
                            VResource rv = renderer.ResourceManager.GetResource(rt, rt._Texture.Value, RG.SINGLETON, ps, device);
                            rt.UpdateTexture(rv);
                        }
                        // Active: adopt the full texture rectangle. Inactive: mirror the parent's
                        // viewport so the subtree renders as though this node were absent.
                        if (!Inactive)
                        {
                            if (rt.rt != null && !rt.rt.Disposed)
                            {
                                this.viewport.X = 0;
                                this.viewport.Y = 0;
                                this.viewport.Width = rt.rt.SizeX;
                                this.viewport.Height = rt.rt.SizeY;
                                InvalidateViewport();
                            }
                        }
                        else
                        {
                            this.viewport = this.Viewport.GetViewport(device);
                            this.InvalidateViewport();
                        }
                    }
                    if ((InvalidGroups & AbsGroup.InactiveProjection) != 0)
                    {
                        this.InvalidateProjection();
                    }
                    // A view change invalidates the projection too.
                    if ((InvalidGroups & AbsGroup.InactiveView) != 0)
                    {
                        this.InvalidateView();
                        this.InvalidateProjection();
                    }
                }
            }

            /// <summary>
            /// Returns true only when a live texture was bound. The order is: bind the target, mark
            /// the viewport as nested with this node's viewport as the result, then set up
            /// viewport, projection and view from this node. Restore undoes these steps in reverse.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (MachineManager.LocalInternal[rt.Site.PipeIndexPositive].RenderSetup.CurrentPassIndex >= 1)
                {
                    // multi pass render setups override the final rendered image with their last pass
                    return false;
                }

                // Enables the full-screen variant in RenderSetupFlags until Restore resets it.
                if (MachineManager.LocalInternal[rt.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.DomeRenderer && MachineManager.LocalInternal[rt.Site.PipeIndexPositive].GetActiveMachineRenderTechnique() == VRenderSetupTechnique.Single2D)
                {
                    modifySubVPProjection = true;
                }

                // Saved before anything is bound, so Restore can write it back even when no
                // texture was bound.
                oldrendertarget = device.InRenderTarget;

                if (rt.rt != null && !rt.rt.Disposed)
                {
                    ((VResTextureDepthStencil)rt._Texture.Value).NeedCopy = true;
                    // The depth-stencil texture is bound only when creation was requested.
                    if (rt.withDS)
                        device.VRS.RenderTarget.Setup(rt.rt, rt.ds);
                    else
                        device.VRS.RenderTarget.Setup(rt.rt);
                    device.VRS.RenderTarget.Apply();
                    device.InRenderTarget = true;

                    saveNestedViewport = device.IsViewportNested;
                    saveResultViewport = device.ResultViewport;
                    device.IsViewportNested = true;
                    device.ResultViewport = viewport;

                    // Reset so that the first ApplyViewport of this render clears the target.
                    this.VP_Cleared = false;
                    device.VRS.Viewport.Setup(this);
                    device.VRS.Projection.Setup(this);
                    device.VRS.View.Setup(this);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Writes InRenderTarget back in every case, but pops the target, viewport, projection
            /// and view only while rt.rt is live, the same condition under which Setup pushed them.
            /// </summary>
            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (MachineManager.LocalInternal[rt.Site.PipeIndexPositive].RenderSetup.CurrentPassIndex >= 1)
                {
                    // multi pass render setups override the final rendered image with their last pass
                    return;
                }

                // Cleared before the early checks below, so the dome variant never leaks into
                // later renders.
                this.modifySubVPProjection = false;

                device.InRenderTarget = oldrendertarget;
                if (this.rt.rt != null && !this.rt.rt.Disposed)
                {
                    if ((renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != VRenderFlags.None)
                    {
                        // VP_Cleared is set first, so ApplyViewport does not wipe the rendered
                        // content while bounding boxes are drawn.
                        this.VP_Cleared = true;
                        device.VRS.Viewport.Apply();
                        device.RenderAbsBoundingBoxes(device, this);
                    }
                    if ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != VRendererEditModeFlags.None)
                    {
                        device.RenderSceneEditingOverlay(this);
                    }

                    // Generate Mipmaps
                    VTexture rt = device.VRS.RenderTarget.GetTopRenderTarget();
                    // Mipmaps are generated from the target still bound on top, before the stack
                    // is popped.
                    if (rt != null)
                    {
                        EngineApi.GenerateMipmapsDX11(rt.Handle.Handle, 0);
                    }



                    // The render target is popped and applied before the viewport, projection and
                    // view are restored.
                    device.VRS.RenderTarget.Restore();
                    device.VRS.RenderTarget.Apply();

                    device.VRS.Viewport.Restore();
                    device.VRS.Projection.Restore();
                    device.VRS.View.Restore();

                    device.ResultViewport = saveResultViewport;
                    device.IsViewportNested = saveNestedViewport;
                }
            }

            #endregion

            #region IAbsViewport Members

            /// <summary>
            /// Inactive nodes report the parent's root viewport.
            /// </summary>
            public Viewport RootViewport
            {
                get
                {
                    if (!this.Inactive)
                        return this.viewport;
                    else
                        return this.Viewport.RootViewport;
                }
            }

            /// <summary>
            /// Inactive nodes delegate to the parent. Active ones set the texture viewport and
            /// clear it once per Setup: color only, or also z and stencil when a depth-stencil is
            /// bound on top.
            /// </summary>
            public void ApplyViewport(VDevice device)
            {
                if (Inactive)
                {
                    this.Viewport.ApplyViewport(device);
                }
                else
                {
                    device.SetViewport(((IAbsRenderSetup)this).RenderSetupFlags().HasFlag(RenderSetupManipulator.UseInRenderGuiViewport), viewport, viewport, null, null);
                    if (!this.VP_Cleared)
                    {
                        if (device.VRS.RenderTarget.IsDepthStencilOnTop)
                            EngineApi.ClearViewport(TargetFlag.Target | TargetFlag.ZBuffer | TargetFlag.Stencil, 0, 1, 0);
                        else
                            EngineApi.ClearViewport(TargetFlag.Target, 0, 1, 0);
                        this.VP_Cleared = true;
                    }
                }
            }

            /// <summary>
            /// While active, a cluster-space request maps the texture viewport through the pipe's
            /// machine entry; otherwise the texture viewport is returned as it is.
            /// </summary>
            public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
            {
                return this.Inactive ? this.Viewport.GetViewport(device, inClusterSpace) : inClusterSpace ? MachineManager.LocalInternal[rt.Site.PipeIndexPositive].GetClusterViewport(this.viewport) : viewport;
            }

            public Viewport ViewportD3D
            {
                get { return this.Inactive ? this.Viewport.ViewportD3D : viewport; }
            }

            /// <summary>
            /// The cleared flag belongs to the parent while inactive and to this node while active.
            /// </summary>
            bool IAbsViewport.Cleared
            {
                get { return this.Inactive ? this.Viewport.Cleared : this.VP_Cleared; }
                set
                {
                    if (this.Inactive)
                        this.Viewport.Cleared = value;
                    else
                        this.VP_Cleared = value;
                }
            }

            /// <summary>
            /// Reset to the texture viewport's size on every access, so callers always get a fresh
            /// layout.
            /// </summary>
            public LayoutEngine Layoutengine
            {
                get
                {
                    _layoutEngine.Reset(this.viewport.Width, this.viewport.Height);
                    return _layoutEngine;
                }
            }

            #endregion

            #region IAbsProjection Members

            /// <summary>
            /// When ForceRenderSetup is set, this node's own RenderSetupFlags replace the caller's
            /// flags. ApplyProjection and ApplyView follow the same rule.
            /// </summary>
            SlimDX.Matrix IAbsProjection.GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
            {
                return this.Projection.GetProjectionMatrix(device, allowedSetup.HasFlag(RenderSetupManipulator.ForceRenderSetup)? RenderSetupFlags() : allowedSetup, viewport);
            }

            void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
            {
                this.Projection.ApplyProjection(device, allowedSetup.HasFlag(RenderSetupManipulator.ForceRenderSetup)? RenderSetupFlags() : allowedSetup);
            }

            #endregion

            #region IAbsView Members

            Matrix IAbsView.ViewMatrix
            {
                get { return this.View.ViewMatrix; }
            }

            Vector3 IAbsView.ViewDirection
            {
                get { return this.View.ViewDirection; }
            }

            Vector3 IAbsView.ViewPosition
            {
                get { return this.View.ViewPosition; }
            }

            Matrix IAbsView.ViewOrigin
            {
                get { return this.View.ViewOrigin; }
            }

            void IAbsView.ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
            {
                this.View.ApplyView(device, allowedSetup.HasFlag(RenderSetupManipulator.ForceRenderSetup) ? RenderSetupFlags() : allowedSetup);
            }

            #endregion

            #region IAbsRenderSetup Members

            /// <summary>
            /// No gives UseOwnRenderSetup, plus InProvidedFullscreenRenderSetup while
            /// modifySubVPProjection is set. Yes gives UseNothing. Inherit asks the parent with
            /// InProvidedRenderSetup added and strips UseInRenderGuiViewport from the answer.
            /// </summary>
            public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.UseNothing)
            {
                if (rt._ScreenAligned.Value == (int)YesNo.No) // special rendering (no parent system applied.)
                {
                    if (modifySubVPProjection)
                        return RenderSetupManipulator.UseOwnRenderSetup | RenderSetupManipulator.InProvidedFullscreenRenderSetup;
                    else
                        return RenderSetupManipulator.UseOwnRenderSetup;
                }
                else if (this.rt._ScreenAligned.Value == (int)YesNo.Yes) // force reset-rendersetup
                {
                    return RenderSetupManipulator.UseNothing;
                }
                else // inherit render setup from parent absnode
                {
                    var flags = this.RenderSetup.RenderSetupFlags(currentFlags | RenderSetupManipulator.InProvidedRenderSetup) & ~RenderSetupManipulator.UseInRenderGuiViewport;
                    return flags;
                }
            }

            #endregion
        }
        #endregion
    }
}
