/*
 * Defines a texture component that exposes a blurred copy of its input texture. Its animatable
 * settings form a horizontal set (BlurH), a vertical set (BlurV) and a target size, and they are
 * serialized in a fixed, versioned order. ValidateComponent2 copies them into clamped fields and
 * GaussianBlur kernels. The ABS node made by CreateAbsNode reads those fields during rendering and
 * writes the output target, which GetTextureToUse returns. With HVSeparate off, the vertical pass
 * reuses the horizontal settings and the same kernel object.
 */
#region Using directives."TestScene"
using System;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Tools;
using Zalrafen.Basics;
using Zalrafen.ImageProc;

using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;
#endregion

namespace Zalrafen.Shader {
    [MetaData()]
//----------------------------------------------------------------------
// component class BlurTexture
//----------------------------------------------------------------------
public partial class BlurTexture
    : SetTexture
    , IGlobalComponent
{

    #region Animatables    ----------------------------------------

    /// <summary>
    /// Sizes sit in the Shader and D3DSETUP groups; every other setting is in PARA.
    /// </summary>
    protected VBoolean _HVSeparate;
    protected VInt32   _SizeWidth;
    protected VInt32   _SizeHeight;
    protected VBoolean _AddSmooth;
    protected VSingle  _Intensity;
    protected VSingle  _Factor;
    protected VInt32   _Technique;
    protected VBoolean _BlurVAddSmooth;
    protected VSingle  _BlurVIntensity;
    protected VSingle  _BlurVFactor;
    protected VInt32   _BlurVTechnique;

    #endregion
    #region Variables      ----------------------------------------

    private const int NUM_TECH = 8;

    /// <summary>
    /// Validated copies of the animatables that RenderBlur reads. The kernels stay null until the
    /// first PARA validation.
    /// </summary>
    private bool hvSeparate = false;
    private float  intensityH     = 1.0f;
    private float  blurFactorH    = 100.0f;
    private float  intensityV     = 1.0f;
    private float  blurFactorV    = 100.0f;

    private bool addSmoothH = false;
    private GaussianBlur gaussianBlurH = null;
    private bool addSmoothV = false;
    private GaussianBlur gaussianBlurV = null;

    /// <summary>
    /// SRC_Tex is written both here and by the node's Setup; DST_Tex is replaced by the node's
    /// Validate2.
    /// </summary>
    private VTexture SRC_Tex;
    private VResTextureDepthStencil DST_Tex;

    #endregion
    #region AnimatableGroups ----------------------------------------

    /// <summary>
    /// Adds the groups whose changes must reach ValidateComponent2.
    /// </summary>
    protected override Zalrafen.Kernel.CModel.BGroup InputGroups
    {
        get { return base.InputGroups | (BGroup.Shader | BGroup.VIEWPORT | BGroup.D3DSETUP | BGroup.PARA); }
    }

    #endregion
    #region Properties     ----------------------------------------

    [VCategory("Mode")]
    [DefaultValue(false)]
    public bool HVSeparate
    {
        get { return _HVSeparate.Value; }
        set { _HVSeparate.SetValue(value); }
    }

    /// <summary>
    /// Stored as the int value of the enum and converted back on read.
    /// </summary>
    [VCategory("Size")]
    [DefaultValue(VRenderTargetSize.P512)]
    [Sort(10, 0)]
    public VRenderTargetSize SizeWidth
    {
        get { return (VRenderTargetSize)_SizeWidth.Value; }
        set { _SizeWidth.SetValue((int)value); }
    }

    [VCategory("Size")]
    [DefaultValue(VRenderTargetSize.P512)]
    [Sort(20, 0)]
    public VRenderTargetSize SizeHeight
    {
        get { return (VRenderTargetSize)_SizeHeight.Value; }
        set { _SizeHeight.SetValue((int)value); }
    }

    [VCategory("BlurH")]
    [DefaultValue(true)]
    public bool AddSmooth
    {
        get { return _AddSmooth.Value; }
        set { _AddSmooth.SetValue(value); }
    }

    /// <summary>
    /// Clamped to 0..100 during validation; it multiplies every tap weight of the horizontal pass.
    /// </summary>
    [VCategory("BlurH")]
    [DefaultValue(1.0f)]
    [Percentage]
    [MinMax(0f, 100f, 0.1f)]
    public float Intensity
    {
        get { return _Intensity.Value; }
        set { _Intensity.SetValue(value); }
    }

    /// <summary>
    /// Clamped to 0..100. 0 selects the default kernel, which gives an unblurred copy; 100 uses the
    /// kernel weights alone.
    /// </summary>
    [VCategory("BlurH")]
    [DefaultValue(100.0f)]
    [Percentage]
    [MinMax(0f, 100f, 0.1f)]
    public float Factor
    {
        get { return _Factor.Value; }
        set { _Factor.SetValue(value); }
    }

    /// <summary>
    /// Selects one of the SetFlareLook cases 0 to 7.
    /// </summary>
    [VCategory("BlurH")]
    [DefaultValue(0)]
    [MinMax(0, 7)]
    public int Technique
    {
        get { return _Technique.Value; }
        set { _Technique.SetValue(value); }
    }

    [VCategory("BlurV")]
    [DefaultValue(true)]
    public bool BlurVAddSmooth
    {
        get { return _BlurVAddSmooth.Value; }
        set { _BlurVAddSmooth.SetValue(value); }
    }

    [VCategory("BlurV")]
    [DefaultValue(1.0f)]
    [Percentage]
    [MinMax(0f, 100f, 0.1f)]
    public float BlurVIntensity
    {
        get { return _BlurVIntensity.Value; }
        set { _BlurVIntensity.SetValue(value); }
    }

    [VCategory("BlurV")]
    [DefaultValue(100.0f)]
    [Percentage]
    [MinMax(0f, 100f, 0.1f)]
    public float BlurVFactor
    {
        get { return _BlurVFactor.Value; }
        set { _BlurVFactor.SetValue(value); }
    }

    [VCategory("BlurV")]
    [DefaultValue(0)]
    [MinMax(0, 7)]
    public int BlurVTechnique
    {
        get { return _BlurVTechnique.Value; }
        set { _BlurVTechnique.SetValue(value); }
    }

    #endregion
    #region Sorting        ----------------------------------------

    /// <summary>
    /// Category display order returned by GetSortedCats.
    /// </summary>
    [System.ComponentModel.Localizable(false)]
    static string[] SORTED = new string[] { "Texture", "Mode", "Size", "BlurH", "BlurV", "Filter", "Bump", "Advanced", "State" };

    #endregion
    #region Constructor    ----------------------------------------

    /// <summary>
    /// Horizontal settings are favored and vertical ones are not. The sizes use Shader|D3DSETUP so
    /// that a size change reaches the viewport invalidation in ValidateComponent2.
    /// </summary>
    public BlurTexture(VSite site, string name)
        : base(site, name)
    {
        _HVSeparate = new VBoolean(BGroup.PARA, this, false);
        _AddSmooth = new VBoolean(BGroup.PARA, this, true);
        _Intensity = new VSingle(BGroup.PARA, this, 1.0f);
        _Factor = new VSingle(BGroup.PARA, this, 100.0f);
        _Technique = new VInt32(BGroup.PARA, this, 0);

        _AddSmooth.Favored = true;
        _Intensity.Favored = true;
        _Factor.Favored = true;
        _Technique.Favored = true;
        
        _BlurVAddSmooth = new VBoolean(BGroup.PARA, this, true);
        _BlurVIntensity = new VSingle(BGroup.PARA, this, 1.0f);
        _BlurVFactor = new VSingle(BGroup.PARA, this, 100.0f);
        _BlurVTechnique = new VInt32(BGroup.PARA, this, 0);

        _SizeWidth = new VInt32(BGroup.Shader | BGroup.D3DSETUP, this, 512);
        _SizeHeight = new VInt32(BGroup.Shader | BGroup.D3DSETUP, this, 512);

        _Texture.Favored = true;

    }

    #endregion
    #region Serialize      ----------------------------------------

    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
        base.Serialize(serializer, context);

        // Deserialize must read the fields in exactly this order under the same version. The order
        // differs from the declaration order: AddSmooth comes first and HVSeparate fifth.
        serializer.WriteVersion(3);
        serializer.Write(_AddSmooth);
        serializer.Write(_Intensity);
        serializer.Write(_Factor);
        serializer.Write(_Technique);
        serializer.Write(_HVSeparate);
        serializer.Write(_BlurVAddSmooth);
        serializer.Write(_BlurVIntensity);
        serializer.Write(_BlurVFactor);
        serializer.Write(_BlurVTechnique);
        serializer.Write(_SizeWidth);
        serializer.Write(_SizeHeight);

    }

    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
        base.Deserialize(deserializer, context);

        // Each cast assumes the write order of Serialize; a stream in another order fails at the
        // first mismatched cast.
        deserializer.ReadVersion(3);
        _AddSmooth = (VBoolean)deserializer.ReadObject();
        _Intensity = (VSingle)deserializer.ReadObject();
        _Factor = (VSingle)deserializer.ReadObject();
        _Technique = (VInt32)deserializer.ReadObject();
        _HVSeparate = (VBoolean)deserializer.ReadObject();
        _BlurVAddSmooth = (VBoolean)deserializer.ReadObject();
        _BlurVIntensity = (VSingle)deserializer.ReadObject();
        _BlurVFactor = (VSingle)deserializer.ReadObject();
        _BlurVTechnique = (VInt32)deserializer.ReadObject();
        _SizeWidth = (VInt32)deserializer.ReadObject();
        _SizeHeight = (VInt32)deserializer.ReadObject();

    }

    #endregion
    #region Validate       ----------------------------------------

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
        if ((groups & BGroup.Shader) != 0)
        {
            // Null when no texture is assigned; the node then skips drawing.
            SRC_Tex = (_Texture.Value != null) ? ((VResTexture)_Texture.Value).Texture : null;
        }
        if ((groups & BGroup.PARA) != 0)
        {
            this.hvSeparate = _HVSeparate.Value;

            this.intensityH = _Intensity.Value;
            // Out-of-range values are clamped; for example, an intensity of 150 becomes 100 and −2
            // becomes 0.
            if (intensityH < 0.0) intensityH = 0.0f;
            else if (intensityH > 100.0) intensityH = 100.0f;

            this.blurFactorH = _Factor.Value;
            if (blurFactorH < 0.0) blurFactorH = 0.0f;
            else if (blurFactorH > 100.0) blurFactorH = 100.0f;

            // The C# remainder keeps the operand's sign, so only non-negative values end up in 0
            // to 7.
            int technique = _Technique.Value % 8;

            // Factor 0 rebuilds the default kernel every time. Its Technique of −1 is what lets
            // RenderBlur skip the vertical pass.
            if (blurFactorH == 0.0)
            {
                gaussianBlurH = new GaussianBlur();
            }
            else
            {
                // Building a kernel involves exp calls per tap, so the existing one is kept while
                // the technique is unchanged.
                if (gaussianBlurH == null || gaussianBlurH.Technique != technique)
                {
                    gaussianBlurH = new GaussianBlur(technique);
                }
            }
            addSmoothH = _AddSmooth.Value;

            if (hvSeparate)
            {
                this.intensityV = _BlurVIntensity.Value;
                if (intensityV < 0.0) intensityV = 0.0f;
                else if (intensityV > 100.0) intensityV = 100.0f;

                this.blurFactorV = _BlurVFactor.Value;
                if (blurFactorV < 0.0) blurFactorV = 0.0f;
                else if (blurFactorV > 100.0) blurFactorV = 100.0f;

                technique = _BlurVTechnique.Value % 8;

                if (blurFactorV == 0.0)
                {
                    gaussianBlurV = new GaussianBlur();
                }
                else
                {
                    if (gaussianBlurV == null || gaussianBlurV.Technique != technique)
                    {
                        gaussianBlurV = new GaussianBlur(technique);
                    }
                }
                addSmoothV = _BlurVAddSmooth.Value;
            }
            else
            {
                // V takes H's values and the same GaussianBlur object, so both passes use one
                // kernel.
                intensityV = intensityH;
                blurFactorV = blurFactorH;
                gaussianBlurV = gaussianBlurH;
                addSmoothV = addSmoothH;
            }


        }

        // Viewport or size changes flag the node's Viewport group, which makes Validate2 rebuild
        // the targets. absNodes is null until nodes exist.
        if ((groups & (BGroup.VIEWPORT | BGroup.D3DSETUP)) != 0 && absNodes != null)
        {
            absNodes.Invalidate(AbsGroup.Viewport);
        }

        return base.ValidateComponent2(renderer, device, groups);
    }

    /// <summary>
    /// One-dimensional kernel of taps (du, dv, coef). Its count is a multiple of four and dv is 0
    /// for every tap.
    /// </summary>
    private class GaussianBlur
    {
        public int Technique = -1;
        private float m_fTemp;
        private int m_nGaussianSize;
        private int m_nNumGaussiansInSingleBlur;

        /// <summary>
        /// Tap count including the zero padding.
        /// </summary>
        public int Size
        {
            get
            {
                return m_vGaussian1D.Count;
            }
        }

        public float ColorAtten
        {
            get
            {
                return m_fColorAtten;
            }
        }

        public FilterKernelElement this[int index]
        {
            get
            {
                return (FilterKernelElement)m_vGaussian1D[index];
            }
        }

        private System.Collections.ArrayList m_vGaussian1D = new System.Collections.ArrayList();
        private float m_fColorAtten = 1.0f;
        private bool m_bElimSmallContributors = true;
        private GaussianProp[] m_pGaussianProp = new GaussianProp[2];


        /// <summary>
        /// SetFlareLook(−1) sets ColorAtten to 1. The list is then replaced by four all-zero taps,
        /// giving the unblurred copy described in RenderBlur.
        /// </summary>
        public GaussianBlur()
        {
            this.Technique = -1;
            this.SetFlareLook(-1);
            this.m_vGaussian1D.Clear();
            for (int i = 0; i < 4; ++i)
            {
                this.m_vGaussian1D.Add(new FilterKernelElement());
            }
        }

        public GaussianBlur(int flareNumber)
        {
            this.Technique = flareNumber;
            this.SetFlareLook(flareNumber);
            this.m_vGaussian1D.Clear();
            FilterKernelElement fte = new FilterKernelElement();
            // Half width of the kernel. For example, size 27 gives 13, so du runs from −13 to 13.
            float length = (this.m_nGaussianSize - 1) / 2.0f;
            int x;
            for (x = 0; x < m_nGaussianSize; x++)
            {
                fte.du = x - length + m_fTemp;
                fte.dv = 0;
                float dist = 0;
                // Uses the unscaled du, so it is 1 at either end and 0 at the centre.
                float normFactor = fte.du * fte.du / (length * length);
                int g;
                // Technique 2 triples the spacing and shifts taps by x % 3. For example, x = 0, 1,
                // 2 give du −40.5, −39.5 and −38.5.
                if (flareNumber == 2)
                {
                    fte.du *= 3;
                    if (x % 3 == 1) fte.du -= (2);
                    if (x % 3 == 2) fte.du -= (4);
                    fte.coef = 0;
                    for (g = 0; g < m_nNumGaussiansInSingleBlur; ++g)
                    {
                        dist = normFactor * m_pGaussianProp[g].radius_scale;
                        dist = (float)(1.0 / System.Math.Exp(dist));
                        fte.coef = dist * m_pGaussianProp[g].amp;
                    }
                }
                else if (flareNumber == 7)
                {
                    // Technique 7 spaces taps by six and shifts them by 2, 4, 6 or 8 according to
                    // x % 5.
                    fte.du *= 6;
                    if (x % 5 == 1) fte.du -= (2);
                    if (x % 5 == 2) fte.du -= (4);
                    if (x % 5 == 3) fte.du -= (6);
                    if (x % 5 == 4) fte.du -= (8);
                    fte.coef = 0;
                    for (g = 0; g < m_nNumGaussiansInSingleBlur; ++g)
                    {
                        dist = normFactor * m_pGaussianProp[g].radius_scale;
                        dist = (float)(1.0 / System.Math.Exp(dist));
                        fte.coef = dist * m_pGaussianProp[g].amp;
                    }
                }
                else
                {
                    // Weights are the sum of amp·e^(−normFactor·radius_scale) over the Gaussians.
                    // For technique 0 this is 0.17 at the centre and about 0.051 at the ends, so
                    // all 27 taps are kept.
                    fte.coef = 0.0f;
                    for (g = 0; g < m_nNumGaussiansInSingleBlur; ++g)
                    {
                        dist = normFactor * m_pGaussianProp[g].radius_scale;
                        dist = (float)(1.0 / System.Math.Exp(dist));
                        fte.coef += dist * m_pGaussianProp[g].amp;
                    }
                }

                // While m_bElimSmallContributors is set, taps with a weight of 0.01 or less are
                // dropped.
                if ((fte.coef > .01f && m_bElimSmallContributors) || !m_bElimSmallContributors)
                {
                    // fte is a struct, so Add stores a boxed copy and reusing fte for the next tap
                    // leaves stored taps unchanged.
                    m_vGaussian1D.Add(fte);
                }
            }

            // Pads with zero taps up to a multiple of four; for example, 27 taps get one extra,
            // making 28.
            fte.du = fte.dv = fte.coef = 0;
            int nToAdd = m_vGaussian1D.Count % 4;
            nToAdd = (4 - nToAdd) % 4;
            for (x = 0; x < nToAdd; ++x)
            {
                m_vGaussian1D.Add(fte);
            }
            // RenderBlur reads taps four at a time and relies on this count.
            if (m_vGaussian1D.Count % 4 != 0) throw new Exception();

        }
        /// <summary>
        /// flareNumber % 8 picks the parameters; values with no case leave the fields as they were.
        /// Only the first m_nNumGaussiansInSingleBlur entries of m_pGaussianProp are read by the
        /// constructor.
        /// </summary>
        private void SetFlareLook(int flareNumber)
        {
            switch (flareNumber % 8)
            {
                default:
                    break;
                case -1:
                    m_nNumGaussiansInSingleBlur = 1;

                    m_pGaussianProp[0].radius_scale = 1.0f;
                    m_pGaussianProp[0].amp = 1.0f;

                    m_nGaussianSize = 4;
                    m_fColorAtten = 1.0f;
                    break;
                case 0:
                    this.m_nNumGaussiansInSingleBlur = 2;

                    this.m_pGaussianProp[0].radius_scale = .18f;
                    this.m_pGaussianProp[0].amp = .06f;

                    this.m_pGaussianProp[1].radius_scale = 4.5f;
                    this.m_pGaussianProp[1].amp = .11f;

                    this.m_nGaussianSize = 27;
                    this.m_fColorAtten = 0.9f;
                    break;
                case 1:
                    this.m_nNumGaussiansInSingleBlur = 2;

                    this.m_pGaussianProp[0].radius_scale = .25f;
                    this.m_pGaussianProp[0].amp = .06f;

                    this.m_pGaussianProp[1].radius_scale = 3.0f;
                    this.m_pGaussianProp[1].amp = .15f;

                    this.m_nGaussianSize = 17;
                    this.m_fColorAtten = 1.6f;
                    break;
                case 2:
                    this.m_nNumGaussiansInSingleBlur = 1;

                    this.m_pGaussianProp[0].radius_scale = .5f;
                    this.m_pGaussianProp[0].amp = .55f;

                    this.m_nGaussianSize = 28;
                    this.m_fColorAtten = .379f;
                    break;
                case 3:
                    this.m_nNumGaussiansInSingleBlur = 2;

                    this.m_pGaussianProp[0].radius_scale = .18f;
                    this.m_pGaussianProp[0].amp = .24f;

                    this.m_pGaussianProp[1].radius_scale = 4.5f;
                    this.m_pGaussianProp[1].amp = .41f;
                    this.m_nGaussianSize = 44;
                    this.m_fColorAtten = .2f;
                    break;
                case 4:
                    this.m_nNumGaussiansInSingleBlur = 1;

                    this.m_pGaussianProp[0].radius_scale = .2f;
                    this.m_pGaussianProp[0].amp = .3f;

                    this.m_pGaussianProp[1].radius_scale = 4.5f;
                    this.m_pGaussianProp[1].amp = .11f;

                    this.m_nGaussianSize = 28;
                    this.m_fColorAtten = .33f;
                    break;
                case 5:
                    this.m_nNumGaussiansInSingleBlur = 2;

                    this.m_pGaussianProp[0].radius_scale = .11f;
                    this.m_pGaussianProp[0].amp = .1f;

                    this.m_pGaussianProp[1].radius_scale = 4.5f;
                    this.m_pGaussianProp[1].amp = .11f;

                    this.m_nGaussianSize = 21;
                    this.m_fColorAtten = .9f;
                    break;
                case 6:
                    this.m_nNumGaussiansInSingleBlur = 1;

                    this.m_pGaussianProp[0].radius_scale = .09f;
                    this.m_pGaussianProp[0].amp = .3f;

                    this.m_pGaussianProp[1].radius_scale = 4.5f;
                    this.m_pGaussianProp[1].amp = .11f;

                    this.m_nGaussianSize = 28;
                    this.m_fColorAtten = .9f;
                    break;
                case 7:
                    this.m_nNumGaussiansInSingleBlur = 1;

                    this.m_pGaussianProp[0].radius_scale = .5f;
                    this.m_pGaussianProp[0].amp = .55f;

                    this.m_nGaussianSize = 28;
                    this.m_fColorAtten = .379f;
                    break;
            }

        }
    }

    /// <summary>
    /// du and dv are offsets that RenderBlur scales by factor/100 and 1/256; coef is the raw weight
    /// before attenuation.
    /// </summary>
    private struct FilterKernelElement
    {
        public float du;
        public float dv;
        public float coef;
    }

    /// <summary>
    /// One Gaussian term: weight amp·e^(−normFactor·radius_scale).
    /// </summary>
    private struct GaussianProp
    {
        public float radius_scale;
        public float amp;
    }

    #endregion

    /// <summary>
    /// Returns null when the manifest resource is absent; disposing the reader also closes the
    /// stream.
    /// </summary>
    private static string GetResourceString(string name)
    {
        System.IO.Stream stream = typeof(BlurTexture).Assembly.GetManifestResourceStream(name);
        if (stream == null)
            return null;
        using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// The output target built by the node, or null before its first Validate2.
    /// </summary>
    protected override VResTexture GetTextureToUse()
    {
        return DST_Tex;
    }

    /// <summary>
    /// Each node gets this component so it can read the kernels and write the textures.
    /// </summary>
    protected override AbsNodeBase CreateAbsNode()
    {
        return new ABS(this);
    }

    #region ImplementsIGlobal .. ----------------------------------------

    public override string[] GetSortedCats()
    {
        return SORTED;
    }

    /// <summary>
    /// The IGlobalComponent lifecycle hooks below do nothing here.
    /// </summary>
    public void Deactivate()
    {
    }

    public void DeviceReset(Zalrafen.Kernel.Gfx.VRenderer renderer)
    {
    }

    public void DeviceCreated(Zalrafen.Kernel.Gfx.VRenderer renderer)
    {
    }

    public void Activate(Zalrafen.Kernel.Gfx.VRenderer renderer, int delay)
    {
    }

    public void SceneHierarchyModified()
    {
    }

    #endregion
    
}

}
