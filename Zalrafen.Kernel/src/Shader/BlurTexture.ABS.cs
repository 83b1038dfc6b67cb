/*
 * Renders a two-pass separable blur of the component's source texture into two offscreen targets.
 * When its viewport group is invalidated, the ABS render node rebuilds a full-screen quad, three
 * blend states and both targets. The target size comes from the component's size settings and the
 * visible viewport. During Setup it draws the source through the horizontal kernel into the first
 * target, then that target through the vertical kernel into the second, which the component holds
 * as DST_Tex. When both kernels are the default, it draws the source straight into the second
 * target instead. GEORG and TextureRG build the quad and the targets for the resource manager from
 * the GEOPS and TexturePS parameter sets.
 */
#region Using directives."TestScene"
using System;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Basics;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Tools;

using VMachine = Zalrafen.Kernel.Sys.MachineManagerInternal.MachinePipe;
using Blending = Zalrafen.Kernel.Engine.Blending;
#endregion


namespace Zalrafen.Shader {
//----------------------------------------------------------------------
// component class BlurTexture
//----------------------------------------------------------------------
public partial class BlurTexture
{
    #region ABS ----------------------------------------

    /// <summary>
    /// Per-renderer node for one BlurTexture; it keeps blur to read the kernels and settings and to
    /// write SRC_Tex and DST_Tex back into the component.
    /// </summary>
    class ABS : AbsNode, IAbsViewport
    {
        public ABS(BlurTexture blur) : base(blur)
        {
            this.blur = blur;
        }
        /// <summary>
        /// Work happens only when not manually blocked and the Viewport group is flagged. The quad
        /// and states are recreated only when AllOK fails, but the targets are requested again on
        /// every such pass because their size follows the viewport.
        /// </summary>
        protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
        {
            if (!manualBlocked)
            {
                if ((this.InvalidGroups & AbsGroup.Viewport) != 0)
                {
                    if (!AllOK())
                    {
                        // Release resources
                        GeoRes = null;
                        // Nulling all three states makes the loop below build each one from
                        // scratch.
                        GfxStates[0] = null;
                        GfxStates[1] = null;
                        GfxStates[2] = null;

                        // Recreate resources
                        try
                        {
                            //Create/Check Geometry Resource
                            GeoRes = (VResPrimitive)renderer.ResourceManager.GetResource(blur, GeoRes, GEORG.SINGLETON, new GEOPS(), device);

                            //GfxStates
                            for (int x = 0; x < 3; ++x)
                            {
                                if (GfxStates[x] == null)
                                {
                                    // State 0 has blending off and draws the first four taps of a
                                    // pass, so it overwrites the target. States 1
                                    // (Src1Add/Dst1One) and 2 (SrcAlpha/DstInvAlpha) blend each
                                    // later group of four taps onto it.
                                    GfxStates[x] = new GfxState();
                                    GfxStates[x].CullMode = CullMode.CCW;
                                    GfxStates[x].LightEnable = false;
                                    GfxStates[x].BlendEnable = (x != 0);
                                    if (x == 1)
                                    {
                                        GfxStates[x].BlendColor = Blending.Src1Add | Blending.Dst1One;
                                        GfxStates[x].BlendAlpha = Blending.Src1One | Blending.Dst1One;
                                    }
                                    else
                                    {
                                        GfxStates[x].BlendColor = Blending.SrcAlpha | Blending.DstInvAlpha;
                                        GfxStates[x].BlendAlpha = Blending.SrcAlpha | Blending.DstInvAlpha;
                                    }
                                    GfxStates[x].DepthTestEnable = false;
                                    GfxStates[x].DepthWriteEnable = false;
                                    GfxStates[x].AlphaTestEnable = false;
                                    GfxStates[x].ShaderControl = ShaderControlMode.FixedIncludeXY;
                                    GfxStates[x].SpecialShader = SpecialShaderMode.Shader;
                                    // Dummy is a placeholder; RenderBlur binds the real source for
                                    // its draws and puts Dummy back afterwards.
                                    GfxStates[x].SetTexture(0, TextureHandle.Dummy);
                                    // Linear min and mag filtering with no mip filtering, so tap
                                    // offsets that fall between texels are interpolated.
                                    GfxStates[x].SetSamMinFilter(0, TexFilter.Linear);
                                    GfxStates[x].SetSamMaxFilter(0, TexFilter.Linear);
                                    GfxStates[x].SetSamMipFilter(0, TexFilter.None);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // The failure is only logged; AllOK then reports false for any missing
                            // piece, and Setup skips drawing until the next viewport invalidation.
                            string msg = "Could not initialize shaders for Blur: " + e.Message;
                            VLog.Error(blur, msg, VPopup.Never);
                        }
                    }

                    Viewport viewport = device.RenderSetupBaseViewport;
                    // The node's viewport is replaced by the visual viewport of this site's
                    // machine pipe. A zero width or height falls back to the base viewport, so the
                    // size is never derived from an empty rectangle.
                    Viewport viewportD3D = GetViewport(device);
                    VMachine machine = MachineManager.LocalInternal[blur.Site.PipeIndexPositive];
                    viewportD3D = machine.GetVisualViewport(viewport, viewportD3D);
                    if (viewportD3D.Width == 0 || viewportD3D.Height == 0) viewportD3D = viewport;

                    // currentSize is shared by both texture requests and by RenderBlur's target
                    // rectangle, so the two targets and the draw area match.
                    currentSize = RenderTarget.RG.GetSize(blur.SizeWidth, blur.SizeHeight, viewport, viewportD3D);

                    // Clip space spans 2 units over currentSize pixels, so -1/Width is half a
                    // pixel. For example, 512 wide gives about -0.00195. The shift applies only
                    // under D3D9; other APIs get no offset.
                    if (device.Caps.Api == RenderApi.D3D9)
                        posOffset = new SlimDX.Vector4(-1f / currentSize.Width, 1f / currentSize.Height, 0, 0);
                    else
                        posOffset = new SlimDX.Vector4(0f, 0f, 0, 0);

                    // Release resources
                    TX1 = null;
                    // Clearing both first means a target that does not come back alive leaves its
                    // field null, so AllOK fails.
                    TX2 = null;

                    //Create/Check Texture 1 Resource
                    texture1 = (VResTextureDepthStencil)renderer.ResourceManager.GetResource(blur, texture1, TextureRG.SINGLETON, new TexturePS(1, currentSize.Width, currentSize.Height, false), device);
                    if (texture1.IsAlive)
                        TX1 = texture1.Texture;

                    //Create/Check Texture 2 Resource
                    blur.DST_Tex = (VResTextureDepthStencil)renderer.ResourceManager.GetResource(blur, blur.DST_Tex, TextureRG.SINGLETON, new TexturePS(2, currentSize.Width, currentSize.Height, false), device);
                    if (blur.DST_Tex.IsAlive)
                        TX2 = blur.DST_Tex.Texture;

                    blur.Invalidate(BGroup.Shader);
                    this.InvalidateViewport();

                    // Cached so that Setup and Restore, which run every frame, need not recheck
                    // the resources.
                    allOK = AllOK();
                }
            }

        }

        protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
        {
            // The source is re-read from _Texture on every Setup, so a replaced or disposed source
            // is seen before drawing. If anything is missing, it returns true without drawing and
            // without calling base.Setup.
            blur.SRC_Tex = (blur._Texture.Value != null) ? ((VResTexture)blur._Texture.Value).Texture : null;
            if (allOK && blur.SRC_Tex != null && !blur.SRC_Tex.Disposed)
            {
                RenderBlur(device);
                return base.Setup(renderer, device, context);
            }
            else
            {
                return true;
            }
        }

        protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
        {
            // Same condition as Setup, so base.Restore runs only when Setup went on to base.Setup.
            if (allOK && blur.SRC_Tex != null && !blur.SRC_Tex.Disposed)
            {
                base.Restore(renderer, device, context);
            }
        }

        /// <summary>
        /// True only when the quad, all three states and both targets exist and neither target is
        /// disposed.
        /// </summary>
        private bool AllOK()
        {
            return
                GeoRes != null &&
                GfxStates[0] != null &&
                GfxStates[1] != null &&
                GfxStates[2] != null &&
                TX1 != null && !TX1.Disposed && TX2 != null && !TX2.Disposed;
        }

        #region Implements Render

        /// <summary>
        /// Each direction is a series of quad draws with four kernel taps per draw. For example,
        /// technique 0 has 28 taps, giving 7 horizontal and 7 vertical draws with pass numbers 0 to
        /// 13.
        /// </summary>
        private void RenderBlur(VDevice device)
        {
            PerfMon.Token perfToken = PerfToken;
            using (perfToken.MeasureGpu)
            {
                // Technique is -1 only for the default kernel, built when a factor is 0. If both
                // directions have it, the single pass writes straight into TX2 and the vertical
                // pass is skipped. Without HVSeparate, V shares H's kernel, so an H factor of 0
                // alone gives one pass.
                bool horizontalFirst = (blur.gaussianBlurH.Technique != -1 || blur.gaussianBlurV.Technique != -1);

                // Identity transform whose translation row carries posOffset; every draw in both
                // passes uses it.
                vsdata = Matrix44.Identity;
                vsdata.l.x = posOffset.X;
                vsdata.l.y = posOffset.Y;

                TargetPara tgtP = new TargetPara();
                tgtP.Viewport = new Rect(0, 0, currentSize.Width, currentSize.Height);
                tgtP.ColorBuffer0 = (horizontalFirst ? TX1 : TX2).Handle;                

                // Offsets are scaled by 1/256 on both axes regardless of currentSize. A tap with
                // du 3 at factor 100 samples 3/256 ≈ 0.0117 texture units away.
                float invSizeWidth = 0.00390625f;
                float invSizeHeight = 0.00390625f;
                int pass = 0;

                EngineApi.BeginTarget(ref tgtP);
                {
                    int renderState;

                    // Blend state for every group of taps after the first: 2 when AddSmooth is
                    // set, otherwise 1.
                    if (blur.addSmoothH) renderState = 2;
                    else renderState = 1;


                    int filterSize;
                    float colf;

                    filterSize = blur.gaussianBlurH.Size;
                    colf = blur.blurFactorH / 100.0f;
                    // Each tap weight is coef·ColorAtten·intensity·colf + (1−colf)/filterSize. At
                    // factor 100, colf is 1 and only the kernel term remains. At factor 0, the
                    // default kernel has four taps at offset 0 with coef 0, so each weight is 1/4
                    // and the four samples add up to an unblurred copy.
                    float val = (1.0f - colf) * (1.0f / filterSize);
                    float valIncrement = blur.gaussianBlurH.ColorAtten * blur.intensityH * colf;

                    {
                        GfxStates[0].SetTexture(0, blur.SRC_Tex.Handle);
                        GfxStates[1].SetTexture(0, blur.SRC_Tex.Handle);
                        GfxStates[2].SetTexture(0, blur.SRC_Tex.Handle);
                    }

                    // Kernel sizes are multiples of four, so i + w stays inside the kernel.
                    for (int i = 0; i < filterSize; i += 4)
                    {
                        for (int w = 0; w < 4; ++w)
                        {
                            FilterKernelElement fte = blur.gaussianBlurH[i + w];
                            psdata[w].Set(
                                 fte.du * blur.blurFactorH / 100.0f * invSizeWidth,
                                 fte.dv * blur.blurFactorH / 100.0f * invSizeHeight,
                                 fte.coef * valIncrement + val,
                                 0f);
                        }
                        // The first group overwrites the target with state 0; later groups blend
                        // onto it.
                        GfxState GfxState = GfxStates[(i == 0 ? 0 : renderState)];

                        GfxState.SetExtraPara(psdata, 0, 4);
                        GfxState.MtxMs2Ws = vsdata;
                        // The pass number keeps counting into the vertical pass, so every draw of
                        // the frame gets its own number.
                        SetCached(GfxState, pass++);
                        GeoRes.Geometry.Draw(Kernel.Engine.VertexFormat.None, -1, 0);
                    }
                }

                EngineApi.EndTarget();

                if (horizontalFirst)
                {
                    // Second pass: TX1 becomes the input and TX2 the output.
                    tgtP.ColorBuffer0 = TX2.Handle;

                    EngineApi.BeginTarget(ref tgtP);
                    {

                        GfxStates[0].SetTexture(0, TX1.Handle);
                        GfxStates[1].SetTexture(0, TX1.Handle);
                        GfxStates[2].SetTexture(0, TX1.Handle);

                        int renderState;
                        if (blur.addSmoothV) renderState = 2;
                        else renderState = 1;

                        int filterSize;
                        float colf;

                        filterSize = blur.gaussianBlurV.Size;
                        colf = blur.blurFactorV / 100.0f;
                        float val = (1.0f - colf) * (1.0f / filterSize);
                        float valIncrement = blur.gaussianBlurV.ColorAtten * blur.intensityV * colf;
                        for (int i = 0; i < filterSize; i += 4)
                        {
                            for (int w = 0; w < 4; ++w)
                            {
                                FilterKernelElement fte = blur.gaussianBlurV[i + w];
                                // Components are swapped. Every tap's dv is 0, so x gets 0 and y
                                // gets the du offset, turning the horizontal kernel into a
                                // vertical one.
                                psdata[w].Set(
                                     fte.dv * blur.blurFactorV / 100.0f * invSizeHeight,
                                     fte.du * blur.blurFactorV / 100.0f * invSizeWidth,
                                     fte.coef * valIncrement + val,
                                     0f);
                            }
                            GfxState GfxState = GfxStates[(i == 0 ? 0 : renderState)];
                            GfxState.SetExtraPara(psdata, 0, 4);
                            GfxState.MtxMs2Ws = vsdata;

                            SetCached(GfxState, pass++);
                            GeoRes.Geometry.Draw(Kernel.Engine.VertexFormat.None, -1, 0);
                        }
                    }
                    EngineApi.EndTarget();
                }

                // States go back to Dummy so they do not keep the source or TX1 handle bound
                // between frames.
                GfxStates[0].SetTexture(0, TextureHandle.Dummy);
                GfxStates[1].SetTexture(0, TextureHandle.Dummy);
                GfxStates[2].SetTexture(0, TextureHandle.Dummy);

                // Forces the device's render target and viewport back after the offscreen passes,
                // so later drawing in the frame uses the normal target.
                device.VRS.RenderTarget.ApplyForced();
                device.VRS.Viewport.Setup(null);
                device.VRS.Viewport.Restore();
                device.VRS.Viewport.Apply(true);

            }

        }

        #endregion

        #region Variables

        private BlurTexture blur;

        private VResPrimitive GeoRes;
        private VResTextureDepthStencil texture1;
        private VTexture TX1;
        private VTexture TX2;

        /// <summary>
        /// Pixel size of both targets and of the pass viewport; set in Validate2.
        /// </summary>
        private System.Drawing.Size currentSize;

        private SlimDX.Vector4 posOffset;
        private Matrix44 vsdata;

        private bool allOK = false;

        private float[]               pix_mult      = new float[16];
        private float[]               offsets       = new float[16];
        /// <summary>
        /// Four entries, one per tap drawn in a single quad draw.
        /// </summary>
        private Vector4[]             psdata        = new Vector4[4];
        /// <summary>
        /// Index 0 has no blending; indices 1 and 2 are the two blend modes chosen by AddSmooth.
        /// </summary>
        private GfxState[]            GfxStates     = new GfxState[3];
        #endregion

        #region Performance Tokens

        /// <summary>
        /// Shared by all nodes; RenderBlur's GPU time is measured under it.
        /// </summary>
        static PerfMon.Token PerfToken = new PerfMon.Token("Glow", 0xFFC0FF00);

        #endregion
    
        #region Viewport ----------------------------------------

        /// <summary>
        /// The viewport members below forward to Viewport; the node adds no behaviour of its own.
        /// </summary>
        public Kernel.Engine.Viewport RootViewport
        {
            get { return Viewport.RootViewport; }
        }

        public Kernel.Engine.Viewport ViewportD3D
        {
            get { return Viewport.ViewportD3D; }
        }

        public Kernel.Engine.Viewport GetViewport(VDevice device, bool inClusterSpace = false)
        {
            return Viewport.GetViewport(device, inClusterSpace);
        }

        public void ApplyViewport(VDevice device)
        {
            Viewport.ApplyViewport(device);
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

        public LayoutEngine Layoutengine
        {
            get
            {
                return Viewport.Layoutengine;
            }
        }

        #region IAbsRenderSetup

        /// <summary>
        /// Forwards to RenderSetup unchanged.
        /// </summary>
        public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.None)
        {
            return RenderSetup.RenderSetupFlags(currentFlags);
        }

        #endregion
        #endregion
    }

    #endregion    

    #region STRUCTURES ----------------------------------------

    /// <summary>
    /// Parameter set whose only content is the dummy field; its name is fixed text.
    /// </summary>
    internal struct VBPS : IResourcePSName
    {
        public VBPS(int dummy)
        { this.dummy = dummy; }
        public int dummy;

        public string GetResourcePSName()
        {
            return string.Format("Blur Shader Geom.");
        }
    }

    /// <summary>
    /// Parameter set used by Validate2 for the quad request, built with its default constructor so
    /// dummy is 0.
    /// </summary>
    internal struct GEOPS : IResourcePSName
    {
        public GEOPS(int dummy)
        { this.dummy = dummy; }
        public int dummy;

        public string GetResourcePSName()
        {
            return string.Format("Blur Shader Geometry new");
        }
    }

    /// <summary>
    /// Single instance that creates a VResPrimitive, or refills a reused one, with the full-screen
    /// quad.
    /// </summary>
    internal class GEORG : IResourceGenerator
    {
        public static GEORG SINGLETON = new GEORG();
        private GEORG() { }
        public VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
        {
            if (reuse == null)
                reuse = new VResPrimitive(manager, device);

            VResPrimitive geo = reuse as VResPrimitive;
            try
            {
                // Four-vertex static triangle strip covering clip space from -1 to 1.
                GeometryPara p = new GeometryPara();
                p.UpdatePattern = BufferUpdatePattern.Static;
                p.Topology = Topology.TriangleStrip;
                p.VertexFormat = VertexFormat.Custom0;
                p.VertexCount = 4;

                unsafe
                {
                    CustomVertex.PositionTextured* buffer;
                    geo.BeginLoad(ref p, (void**)(void*)&buffer, null, null);

                    //posX = 1.0f, posY = -1.0f, posZ = 0.0f, texX = 1.0f ,texY = 1.0f,
                    buffer->X = 1.0f;
                    buffer->Y = -1.0f;
                    buffer->Z = 0.0f;
                    buffer->Tu = 1.0f;
                    buffer->Tv = 1.0f;
                    //posX = -1.0f, posY = -1.0f, posZ = 0.0f, texX = 0.0f ,texY = 1.0f,
                    buffer[1].X = -1.0f;
                    buffer[1].Y = -1.0f;
                    buffer[1].Z = 0.0f;
                    buffer[1].Tu = 0.0f;
                    buffer[1].Tv = 1.0f;
                    //posX = -1.0f, posY = 1.0f, posZ = 0.0f, texX = 0.0f ,texY = 0.0f,
                    buffer[3].X = -1.0f;
                    buffer[3].Y = 1.0f;
                    buffer[3].Z = 0.0f;
                    buffer[3].Tu = 0.0f;
                    buffer[3].Tv = 0.0f;
                    //posX = 1.0f, posY = 1.0f, posZ = 0.0f, texX = 1.0f ,texY = 0.0f,
                    buffer[2].X = 1.0f;
                    buffer[2].Y = 1.0f;
                    buffer[2].Z = 0.0f;
                    buffer[2].Tu = 1.0f;
                    buffer[2].Tv = 0.0f;

                    geo.EndLoad(-1, -1, -1);
                }
            }
            catch (System.Exception)
            { }

            return geo;
        }

        public Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
        {
            get { return Zalrafen.Kernel.Gfx.MemoryPools.Video; }
        }

        public PerfMon.Token PerformanceToken
        {
            get { return VResourceManager.VResGeometryToken; }
        }
    }

    /// <summary>
    /// ID is 1 for the intermediate target and 2 for the output; WithDepth is stored as 0 or 1. The
    /// name shows only the size.
    /// </summary>
    internal struct TexturePS : IResourcePSName
    {
        public int ID;
        public int Width;
        public int Height;
        public int WithDepth;

        public TexturePS(int ID, int Width, int Height, bool withDepth)
        {
            this.ID = ID;
            this.Width = Width;
            this.Height = Height;
            this.WithDepth = (withDepth ? 1 : 0);
        }

        public string GetResourcePSName()
        {
            return string.Format("Blur Texture: {0} x {1}", Width, Height);
        }
    }

    /// <summary>
    /// Single instance that builds the blur targets. DeviceLost drops the textures, and DeviceReset
    /// rebuilds from the stored parameter set with a null creator, so reset targets get an empty
    /// name.
    /// </summary>
    internal class TextureRG : IResourceGeneratorEx
    {
        public static TextureRG SINGLETON = new TextureRG();
        private TextureRG() { }
        public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res)
        {
            //Nothing to do except reallocate when lost
            GenerateResource(null, manager, res, res.ParameterSet, vDevice);
        }
        public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res)
        {
            ((VResTextureDepthStencil)res).Set((VTexture)null, (VTexture)null, (VTexture)null, null);
        }
        public VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
        {
            TexturePS textureParaSet = (TexturePS)parameterSet;

            string name = "";
            BlurTexture t = creator as BlurTexture;
            // The name is taken from the creator's Texture when one is set; otherwise it stays
            // empty.
            if (t != null && t.Texture != null)
            {
                name = t.Texture.Name + " BlurTexture";
            }

            if (reuse == null)
                reuse = new VResTextureDepthStencil(manager, device, null, null, null, name);

            VResTextureDepthStencil texTriple = reuse as VResTextureDepthStencil;
            try
            {
                // Allocates a colour texture of the requested size in ARGB8888 with
                // PixelFormat.None as the second format.
                texTriple.Set(textureParaSet.Width, textureParaSet.Height,
                    0, 0, 1, PixelFormat.ARGB8888, PixelFormat.None, name, GammaEnum.Default);
            }
            catch (System.Exception)
            { }

            return texTriple;
        }

        public Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
        {
            get { return Zalrafen.Kernel.Gfx.MemoryPools.Video; }
        }

        public PerfMon.Token PerformanceToken
        {
            get { return VResourceManager.VResTextureToken; }
        }
    }

    #endregion

	}

}
