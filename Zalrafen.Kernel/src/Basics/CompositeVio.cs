/*
 * Draws the texture of an input port returned by GetVioPort as a quad fitted to the layout's
 * display area, optionally using the port's depth texture. The bindable settings live in group-A
 * VInt32 and VBoolean fields. ValidateComponent2 copies them into plain protected fields and sets
 * the colour blend, and the nested ABS node's Setup reads those copies at draw time. InitGfx
 * builds the per-instance GfxState once, along with the static quad arrays shared by all
 * instances. Serialize writes the settings followed by the dynamic property tags, and Deserialize
 * reads them back by version and leaves property recreation to OnDeserialization.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;
using Zalrafen.Utilities;
using Zalrafen.Video;
using Zalrafen.Kernel.MetaData;
using System.ComponentModel;
using System.Collections.Generic;


namespace Zalrafen.Basics
{
    [MetaDataAttribute]
    public partial class CompositeVio : VSingleLinkable, IValueGenerator, ICustomModel3

    {
        #region Properties

        /// <summary>
        /// A holds the settings below and Z holds the custom input properties; ValidateComponent2
        /// calls HandleANC when either group is validated.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.Z | BGroup.PG; } }

        /// <summary>
        /// Stores the enum as an int, so VioPort.A is the default value 0 given in the constructor.
        /// </summary>
        VInt32 _Port;
        [VCategory("Misc"), VBindable]
        [DefaultValue(VioPort.A)]
        [Sort(1, 0)]
        public VioPort Port { get { return (VioPort)_Port.Value; } set { _Port.SetValue((int)value); } }

        /// <summary>
        /// Stored as an int; the constructor default of DepthMode.Full matches the DefaultValue
        /// attribute.
        /// </summary>
        VInt32 _UseDepth;
        [VCategory("Misc"), VBindable]
        [DefaultValue(DepthMode.Full)]
        [Sort(2, 0)]
        public DepthMode UseDepth { get { return (DepthMode)_UseDepth.Value; } set { _UseDepth.SetValue((int)value); } }

        VBoolean _UpsideDown;
        [VCategory("Misc"), VBindable]
        [DefaultValue(false)]
        [Sort(3, 0)]
        public bool UpsideDown { get { return _UpsideDown.Value; } set { _UpsideDown.SetValue(value); } }

        VBoolean _SwapRedBlue;
        [VCategory("Misc"), VBindable]
        [DefaultValue(false)]
        [Sort(4, 0)]
        public bool SwapRedBlue { get { return _SwapRedBlue.Value; } set { _SwapRedBlue.SetValue(value); } }
        /// <summary>
        /// Defaults to true; ValidateComponent2 uses it to choose between the
        /// one/inverse-source-alpha and the source-alpha/inverse-source-alpha colour blend.
        /// </summary>
        VBoolean _Premultiply;
        [VCategory("Misc"), VBindable]
        [DefaultValue(true)]
        [Sort(5, 0)]
        public bool Premultiply { get { return _Premultiply.Value; } set { _Premultiply.SetValue(value); } }

        VBoolean _InvertDepth;
        [VCategory("Misc"), VBindable]
        [DefaultValue(false)]
        [Sort(6, 0)]
        public bool InvertDepth { get { return _InvertDepth.Value; } set { _InvertDepth.SetValue(value); } }

        VBoolean _DepthUpsideDown;
        [VCategory("Misc"), VBindable]
        [DefaultValue(false)]
        [Sort(7, 0)]
        public bool DepthUpsideDown { get { return _DepthUpsideDown.Value; } set { _DepthUpsideDown.SetValue(value); } }


        /// <summary>
        /// Created by InitGfx and destroyed in Dispose. Setup mutates it on every draw before
        /// handing it to SetCached.
        /// </summary>
        Zalrafen.Kernel.Engine.GfxState localState;
        /// <summary>
        /// Single-element parameter array, refilled on each draw with the material alpha.
        /// </summary>
        Zalrafen.Kernel.Engine.Vector4[] extradata;

        /// <summary>
        /// Snapshots of the bindable settings, refreshed only when group A validates. Setup reads
        /// these and never the V properties.
        /// </summary>
        protected int port;
        protected DepthMode useDepth;
        protected bool invertDepth;
        protected bool upsideDown;
        protected bool depthUpsideDown;
        protected bool swapRedBlue;
        protected bool premultiply;

        #endregion

        #region General
        /// <summary>
        /// The setting fields must exist before the properties that read them are used.
        /// OnCustomModelPropertiesChanged runs last so that cmProperties is non-null, if empty,
        /// before the first validation.
        /// </summary>
        public CompositeVio(VSite site, string name)
            : base(site, name)
        {
            _Port = new VInt32(BGroup.A, this, 0);
            _UseDepth = new VInt32(BGroup.A, this, (int)DepthMode.Full);
            _UpsideDown = new VBoolean(BGroup.A, this, false);
            _SwapRedBlue = new VBoolean(BGroup.A, this, false);
            _Premultiply = new VBoolean(BGroup.A, this, true);
            _InvertDepth = new VBoolean(BGroup.A, this, false);
            _DepthUpsideDown = new VBoolean(BGroup.A, this, false);
			InitGfx();
            OnCustomModelPropertiesChanged();
		}
        /// <summary>
        /// After localState is nulled here, ValidateComponent2 would create a bare GfxState without
        /// the InitGfx setup.
        /// </summary>
        protected override void Dispose(bool disposing)
		{
			if (localState != null)
			{
				localState.Destroy();
				localState = null;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The write order (Port, UseDepth, InvertDepth, DepthUpsideDown, UpsideDown, SwapRedBlue,
		/// Premultiply) must match Deserialize. The dynamic property tags follow, and a null ends
		/// the list.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(3);

			serializer.Write(_Port);
			serializer.Write(_UseDepth);
			serializer.Write(_InvertDepth);
            serializer.Write(_DepthUpsideDown);
            serializer.Write(_UpsideDown);
			serializer.Write(_SwapRedBlue);
			serializer.Write(_Premultiply);

			foreach (PropertyDescriptor dp in this.Properties)
			{
				VDynamicPropertyDescriptor dpd = dp as VDynamicPropertyDescriptor;
				if (dpd == null)
					continue;

				serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(dpd));
			}
			serializer.WriteNull();
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Version 1 streams hold only Port, InvertDepth, UpsideDown, SwapRedBlue and
			// Premultiply, so UseDepth gets Full and DepthUpsideDown gets false. Streams below
			// version 3 carry no property tags.
			int ver = deserializer.ReadVersion(3);

			_Port = (VInt32)deserializer.ReadObject();

            if (ver >= 2)
            {
                _UseDepth = (VInt32)deserializer.ReadObject();
                _InvertDepth = (VBoolean)deserializer.ReadObject();
                _DepthUpsideDown = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                _UseDepth = new VInt32(BGroup.A, this, (int)DepthMode.Full);
                _InvertDepth = (VBoolean)deserializer.ReadObject();
                _DepthUpsideDown = new VBoolean(BGroup.A, this, false);
            }

          
			_UpsideDown = (VBoolean)deserializer.ReadObject();
			_SwapRedBlue = (VBoolean)deserializer.ReadObject();
			_Premultiply = (VBoolean)deserializer.ReadObject();

			if (ver >= 3)
			{
				List<VDynamicPropertyDescriptor.SerialisationTag> tags = new List<VDynamicPropertyDescriptor.SerialisationTag>();
				// Reads tags until the null written at the end of Serialize.
				for (; ; )
				{
					VDynamicPropertyDescriptor.SerialisationTag spd = (VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject();
					if (spd == null)
						break;
					tags.Add(spd);
				}
				// The tags are only stashed here; OnDeserialization turns them into properties.
				deserializer.AddLateData(this, "deser_props", tags.ToArray());
			}
		}

		protected override void OnDeserialization(object sender)
		{
			Zalrafen.Kernel.CModel.VDynamicPropertyDescriptor.SerialisationTag[] deserProps = null;
			// Every restored property gets BGroup.z, whether it is an input or an output, before
			// being appended to Properties.
			if (sender is IDeserializer && ((IDeserializer)sender).TryGetLateData(this, "deser_props", out deserProps))
			{
				if (deserProps != null)
				{
					foreach (var dp in deserProps)
					{
						VDynamicPropertyDescriptor prop = dp.Create();
						prop.VProperty.SetBGroup(BGroup.z);
						Properties.Add(prop);
					}
				}
			}

            // InitGfx returns early if localState already exists. The map is rebuilt so that
            // restored properties reach HandleANC, and both steps run before the base call.
            InitGfx();
            OnCustomModelPropertiesChanged();
			base.OnDeserialization(sender);
		}

		/// <summary>
		/// Runs at most once per instance. Stage 0 takes the colour texture and stage 1 the depth
		/// texture, both given Clamp addressing, linear filtering and sRGB off; Setup later
		/// switches sRGB on stage 0 to match HDR.
		/// </summary>
		void InitGfx()
		{
			if (localState != null)
				return;

			localState = new Zalrafen.Kernel.Engine.GfxState();

			Zalrafen.Kernel.Engine.TexturePara texP = new Zalrafen.Kernel.Engine.TexturePara();
			Zalrafen.Kernel.Engine.SamplerPara samP = new Zalrafen.Kernel.Engine.SamplerPara();

			texP.Type = TexType._2D;
			samP.Init();

			samP.MipFilter = TexFilter.Linear;
			samP.MinFilter = TexFilter.Linear;
			samP.MaxFilter = TexFilter.Linear;
			samP.AddressU = TexAddress.Clamp;
			samP.AddressV = TexAddress.Clamp;
			samP.AddressW = TexAddress.Clamp;
			samP.Srgb = 0;

			Zalrafen.Kernel.Engine.Matrix44 texMtx = Zalrafen.Kernel.Engine.Matrix44.Identity;

			localState.Clear(Zalrafen.Kernel.Engine.GfxStatePreset.Standard);

			localState.SetTextureStages(0, ref texP);
			localState.SetTexMatrix(0, ref texMtx);
			localState.SetSampler(0, ref samP);

			localState.SetTextureStages(1, ref texP);
			localState.SetTexMatrix(1, ref texMtx);
			localState.SetSampler(1, ref samP);


			// DepthTestEnable stays true here; Setup changes only DepthWriteEnable according to
			// UseDepth.
			localState.CullMode = CullMode.CullCCW;
			localState.DepthWriteEnable = true;
			localState.DepthTestEnable = true;
			localState.AlphaTestEnable = false;

			// Only the alpha blend is fixed here; ValidateComponent2 sets the colour blend from
			// Premultiply.
			localState.BlendAlpha = global::Zalrafen.Kernel.Engine.Blending.BlendOneInvSrcAlpha;
			localState.BlendEnable = true;
			localState.BlendSeparate = true;



			localState.ShaderControl = Zalrafen.Kernel.Engine.ShaderControlMode.Texture;

            localState.SpecialShader = SpecialShaderMode.VioBase;

            localState.ReplayFilterValue |= ReplayFilter.AlwaysLoad | ReplayFilter.Mask0;
			localState.ReplayFilterMask |= ReplayFilter.AlwaysLoad | ReplayFilter.Mask0;

            extradata = new Vector4[1];

            // Four corners at ±1 with texture coordinates from 0 to 1, drawn as two triangles:
            // (0,1,2) and (0,2,3).
            if (vb == null)
            {
                vb = new Zalrafen.Kernel.Engine.VertexPT[4];

                vb[0].Set(1, 1, 0, 1, 0);
                vb[1].Set(1, -1, 0, 1, 1);
                vb[2].Set(-1, -1, 0, 0, 1);
                vb[3].Set(-1, 1, 0, 0, 0);
            }

            if (ib == null)
            {
                ib = new[] { 0, 1, 2, 0, 2, 3 };
            }
        }

        /// <summary>
        /// Shared by every instance and built by the first InitGfx call; Setup copies them into a
        /// new geometry on each draw.
        /// </summary>
        static VertexPT[] vb = null;
        static int[] ib = null;
        #endregion
        /// <summary>
        /// When group A validates, the settings are snapshotted and the colour blend is set. When A
        /// or Z validates, HandleANC receives the port's stream info and the custom property map,
        /// and if it returns true, z is added so the base validation covers the output properties
        /// as well.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {

            if (localState == null)
            {
                localState = new GfxState();
            }

            if (groups.HasFlag(BGroup.A))
            {
                port = (int)this.Port;
                useDepth = this.UseDepth;
                invertDepth = this.InvertDepth;
                
                upsideDown = this.UpsideDown;
                depthUpsideDown = this.DepthUpsideDown;
                swapRedBlue = this.SwapRedBlue;

                premultiply = this.Premultiply;
                localState.BlendColor = this.Premultiply
                                            ? global::Zalrafen.Kernel.Engine.Blending.BlendOneInvSrcAlpha
                                            : global::Zalrafen.Kernel.Engine.Blending.BlendSrcAlphaInvSrcAlpha;
            }

            if ((groups & BGroup.A) != 0 || (groups & BGroup.Z) != 0)
            {
                // This uses the port field, so a validation of Z alone looks up the port copied
                // during the last A pass, or 0 before any.
                var streamInfo = MachineManager.LocalInternal[Site.PipeIndexPositive].GetVioPort(port);
              
                if (VideoTexture.HandleANC(renderer, streamInfo, cmProperties, null))
                {
                    groups |= BGroup.z;
                }
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        public enum VioPort
        {
            A = 0,
            B = 1,
        }

        /// <summary>
        /// Off ignores the depth texture, Test binds it with depth writes off, and Full also writes
        /// depth.
        /// </summary>
        public enum DepthMode
        {
            Off,
            Test,
            Full,
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Render node for the component. The viewport members only forward to Viewport.
        /// </summary>
        public class ABS : AbsNode, Zalrafen.Kernel.Sys.IAbsViewport
        {
            CompositeVio _root;
            public ABS(CompositeVio root) : base(root) { _root = root; }

            /// <summary>
            /// Draws nothing, yet still returns true, when the state, the port or the port's input
            /// texture is missing or invalid.
            /// </summary>
            unsafe protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                Zalrafen.Kernel.Engine.GfxState gfxState = _root.localState;
                Zalrafen.Kernel.Engine.TextureHandle handle = Zalrafen.Kernel.Engine.TextureHandle.Null;
                Zalrafen.Kernel.Engine.TextureHandle depth = Zalrafen.Kernel.Engine.TextureHandle.Null;

                if (gfxState != null)
                {
                    var vp = MachineManager.LocalInternal[context.PipeIndex].GetVioPort(_root.port);
                    if (vp != null)
                    {
                        handle = vp.InputTexture;
                        depth = vp.DepthTexture;
                    }
                }

                if (handle.IsValid)
                {
                    device.VRS.Apply();

                    // Effect bits: 1 for upside down, 2 for red/blue swap, 4 for a Float32 depth
                    // format, 8 for inverted depth and 16 for upside-down depth. Bits 4 to 16 are
                    // set only when depth is used. For example, upside down with an inverted
                    // Float32 depth gives 1|4|8 = 13.
                    byte effect = 0;
                    if (_root.upsideDown) effect |= 1;
                    if (_root.swapRedBlue) effect |= 2;

                    if (_root.useDepth != CompositeVio.DepthMode.Off && depth.IsValid)
                    {
                        Zalrafen.Kernel.Engine.CreateTexturePara depthInfo = new CreateTexturePara();
                        Zalrafen.Kernel.Engine.EngineApi.GetTextureInfo(depth, ref depthInfo);

                        if (depthInfo.Format == Zalrafen.Kernel.Engine.PixelFormat.Float32) effect |= 4;
                        if (_root.invertDepth) effect |= 8;
                        if (_root.depthUpsideDown) effect |= 16;

                        // VioAlt is used whenever depth is active and VioBase otherwise; the same
                        // state object is reused across frames, so both branches must set the
                        // shader.
                        gfxState.SpecialShader = Zalrafen.Kernel.Engine.SpecialShaderMode.VioAlt;

                        gfxState.SetTexture(1, depth);
                    }
                    else gfxState.SpecialShader = Zalrafen.Kernel.Engine.SpecialShaderMode.VioBase;

                    // Writes are enabled only in Full mode, while depth testing stays on from
                    // InitGfx.
                    gfxState.DepthWriteEnable = (_root.useDepth == CompositeVio.DepthMode.Full);

                    gfxState.EffectMode = effect;

                    // HDR follows the device, and sRGB sampling on the colour stage is turned on
                    // only when HDR is on.
                    gfxState.HdrEnable = device.GfxState.HdrEnable;
                    gfxState.SetSamSrgb(0, device.GfxState.HdrEnable);

                    gfxState.SetTexture(0, handle);

                    // The material alpha goes into the fourth component of the single extra
                    // parameter.
                    _root.extradata[0].Set(1, 1, 1, device.GfxState.MtrlAlpha);
                    gfxState.SetExtraPara(_root.extradata, 0, 1);

                    Zalrafen.Kernel.Engine.GeometryPara geoP = new Zalrafen.Kernel.Engine.GeometryPara();

                    geoP.UpdatePattern = Zalrafen.Kernel.Engine.BufferUpdatePattern.DynamicFrequently;
                    geoP.Flags = Zalrafen.Kernel.Engine.GeometryParaFlags.CacheNoneShort;
                    geoP.Topology = Zalrafen.Kernel.Engine.Topology.TriangleList;

                    geoP.VertexCount = CompositeVio.vb.Length;
                    geoP.VertexFormat = Zalrafen.Kernel.Engine.VertexFormat.Format_PT;
                    geoP.IndexCount = CompositeVio.ib.Length;
                    geoP.IndexFormat = IndexFormat.Int32;

                    var bases = Layoutengine;
                    var renderRect = new Zalrafen.Kernel.Engine.FRect(ref bases.renderRect);
                    var displayRect = bases.displayRect;

                    // Scales the quad by the display-to-render size ratio and moves its centre.
                    // The factor 2 converts to the quad's two-unit span, and y is negated for the
                    // upward axis. For example, a 960-wide display centred at 480 inside a
                    // 1920-wide render rect gives a scale of 0.5 and an offset of (480-960)/1920*2
                    // = -0.5, so the quad covers x from -1 to 0.
                    Zalrafen.Kernel.Engine.Matrix44 mtx = Zalrafen.Kernel.Engine.Matrix44.Identity;

                    mtx.i.x = displayRect.SizeX / renderRect.SizeX;
                    mtx.j.y = displayRect.SizeY / renderRect.SizeY;

                    mtx.l.x = (displayRect.CenterX - renderRect.CenterX) / renderRect.SizeX * 2;
                    mtx.l.y = -(displayRect.CenterY - renderRect.CenterY) / renderRect.SizeY * 2;

                    gfxState.MtxMs2Ws = mtx;


                    // A geometry is created, filled by copying the static arrays through the
                    // pointers BeginLoad returns, drawn and recycled on every frame.
                    Zalrafen.Kernel.Engine.GeometryHandle geo = Zalrafen.Kernel.Engine.EngineApi.CreateGeometry();

                    Zalrafen.Kernel.Engine.VertexPT* vbData;
                    int* ibData;

                    geo.BeginLoad(ref geoP, (void**)&vbData, (void**)&ibData, null);

                    for (int i = 0; i < geoP.VertexCount; i++)
                        vbData[i] = CompositeVio.vb[i];

                    for (int i = 0; i < geoP.IndexCount; i++)
                        ibData[i] = CompositeVio.ib[i];

                    geo.EndLoad(-1, -1, -1);


                    // The cached state must be set before Draw so that the texture, effect and
                    // matrix set above take effect.
                    SetCached(gfxState, -1);
                    geo.Draw(0, 0, 0);

                    Zalrafen.Kernel.Engine.EngineApi.RecycleGeometry(geo);

                }

                return true;
            }
            #region IAbsViewport Members

            public Viewport RootViewport
            {
                get
                {
                    return Viewport.RootViewport;
                }
            }

            public void ApplyViewport(VDevice device)
            {
                Viewport.ApplyViewport(device);
            }

            public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
            {
                return Viewport.GetViewport(device, inClusterSpace);
            }

            public bool Cleared
            {
                get
                {
                    return Viewport.Cleared;
                }
                set
                {
                    Viewport.Cleared = value;
                }
            }

            public Viewport ViewportD3D
            {
                get
                {
                    return Viewport.ViewportD3D;
                }
            }

            public LayoutEngine Layoutengine
            {
                get
                {
                    return Viewport.Layoutengine;
                }
            }
            #endregion
        }
    }
}
