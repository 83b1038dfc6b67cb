/*
 * Wraps four image commands from the dotImage library as filter components: brightness/contrast,
 * gamma, intensify and invert. Each filter keeps its settings in V* fields created with BGroup.A
 * and saves them after the base state under version 1. In ValidateComponent2 an inactive filter
 * passes its source through unchanged. An active one asks the renderer's resource manager for a
 * result made by its nested RG singleton from a nested PS parameter set. PS clamps the values and
 * names the job, and RG.GenerateResource runs the command and fills either the reused resource or
 * a new VResImage.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using SlimDX;
using SlimDX.Direct3D9;

using sc = System.ComponentModel;
using scn = System.Collections.Generic;
namespace Zalrafen.ImageProc
{
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Tools;
    using Atalasoft.Imaging; // dotImage Base
    using Atalasoft.Imaging.ImageProcessing; // dotImage Base Functionality
    using Atalasoft.Imaging.ImageProcessing.Effects; // Brightness/Contrast
    using Atalasoft.Imaging.ImageProcessing.Filters; // Intensify
    using Atalasoft.Imaging.ImageProcessing.Channels; // Inverting

    /// <summary>
    /// Adjusts the brightness and/or contrast of an image
    /// </summary>
    [MetaData]
    public class FilterBrightContr : FilterBase, IManagedCategories
    {
        #region Property Fields

        /// <summary>
        /// Backing field for Brightness; the setter stores the value as given, and the -1..1 limit
        /// is enforced only when PS copies it for generation.
        /// </summary>
        protected VSingle _Brightness;
        /// <summary>
        /// Backing field for Contrast, handled like brightness: stored unclamped, clamped to -1..1
        /// inside PS.
        /// </summary>
        protected VSingle _Contrast;

        /// <summary>
        /// When false, ValidateComponent2 makes the result the source image itself and no generator
        /// is invoked.
        /// </summary>
        protected VBoolean _Active;

        #endregion // Property Fields

        #region Public Interface

        /// <summary>
        /// The backing VSingle was created with BGroup.A, the same flag ValidateComponent2 tests
        /// before rebuilding the result.
        /// </summary>
        [VCategory("BrightContr")]
        [sc::DefaultValue(0.0f)]
        [MinMax(-1.0f, 1.0f, 0.01f)]
        public float Brightness
        {
            get { return _Brightness.Value; }
            set { _Brightness.SetValue(value); }
        }

        [VCategory("BrightContr")]
        [sc::DefaultValue(0.0f)]
        [MinMax(-1.0f, 1.0f, 0.01f)]
        public float Contrast
        {
            get { return _Contrast.Value; }
            set { _Contrast.SetValue(value); }
        }

        /// <summary>
        /// Toggling this switches ValidateComponent2 between generating a processed image and
        /// passing the source through.
        /// </summary>
        [VCategory("BrightContr")]
        [sc::DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }

        #endregion // Public Interface

        #region Creation

        /// <summary>
        /// Initial values match the DefaultValue attributes: brightness 0, contrast 0, active true.
        /// All three fields are owned by this component and tagged BGroup.A.
        /// </summary>
        public FilterBrightContr(VSite site, string name)
            : base(site, name)
        {
            _Brightness = new VSingle(BGroup.A, this, 0.0f);
            _Contrast = new VSingle(BGroup.A, this, 0.0f);

            _Active = new VBoolean(BGroup.A, this, true);
        }

        #endregion // Creation

        #region Serialization

        /// <summary>
        /// Layout is base state, version 1, brightness, contrast, active; Deserialize reads the
        /// same fields in the same order, so both methods must change together.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);

            serializer.Write(_Brightness);
            serializer.Write(_Contrast);

            serializer.Write(_Active);
        }

        /// <summary>
        /// The objects read here replace the instances made by the constructor. The read order must
        /// mirror Serialize, or the casts below receive the wrong objects.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Brightness = (VSingle)deserializer.ReadObject();
            _Contrast = (VSingle)deserializer.ReadObject();

            _Active = (VBoolean)deserializer.ReadObject();
        }

        #endregion // Serialization

        #region ValidateComponent

        /// <summary>
        /// When groups lacks BGroup.A, nothing happens and groups is returned unchanged. With A
        /// set, the result is rebuilt or aliased, and BGroup.a is added to the returned flags.
        /// </summary>
        protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            #region Standard A
            if ((groups & BGroup.A) != 0)
            {
                if (_Active.Value)
                {
                    // Passes this component, the current result, the shared generator and a fresh
                    // PS holding the source and the current values; RG.GenerateResource unboxes a
                    // PS of exactly this shape.
                    _ImageResult.Value = renderer.ResourceManager.GetResource(
                        this,
                        _ImageResult.Value,
                        RG.Singleton,
                        new PS((VResImage)_ImageSource.Value, _Brightness.Value, _Contrast.Value, _Active.Value));
                }
                else
                {
                    // Pass-through: the result holds the source value itself, so later stages see
                    // the unprocessed image.
                    _ImageResult.Value = _ImageSource.Value;
                }

                // Added whichever branch ran, so the caller sees BGroup.a whenever BGroup.A was
                // handled.
                groups |= BGroup.a;
            }
            #endregion

            return groups;
        }

        #endregion // ValidateComponent

        #region Custom ParameterSet and Generator

        /// <summary>
        /// Value-type parameter set handed to RG: it carries the source reference and the clamped
        /// settings, and supplies the progress message and display name for the resource.
        /// </summary>
        private struct PS : IResourceMessage, IResourcePSName
        {
            public VResourceRef<VResImage> Source;

            // Parameter Attributes
            public double Brightness;
            public double Contrast;

            public bool Active;

            /// <summary>
            /// Clamping example: Brightness 1.5 becomes 1.0, -0.3 stays -0.3, Contrast -2 becomes
            /// -1.0. A NaN fails both comparisons and is kept as is.
            /// </summary>
            public PS(VResImage Source, double Brightness, double Contrast, bool Active)
            {
                // ToString and GetResourcePSName both test Source.Resource for null before using
                // it.
                this.Source = new VResourceRef<VResImage>(Source);

                // Brightness can be anything from -1.0 to 1.0
                if (Brightness < -1.0)
                    this.Brightness = -1.0;
                else if (Brightness > 1.0)
                    this.Brightness = 1.0;
                else
                    this.Brightness = Brightness;

                // Contrast can be anything from -1.0 to 1.0
                if (Contrast < -1.0)
                    this.Contrast = -1.0;
                else if (Contrast > 1.0)
                    this.Contrast = 1.0;
                else
                    this.Contrast = Contrast;

                // Active Flag
                this.Active = Active;
            }

            #region ToString

            [System.ComponentModel.Localizable(false)]
            public override string ToString()
            {
                // Localizable(false) marks this text as not for translation; the doubles use the
                // current culture's number format.
                return string.Format("Brightness/Contrast: source:{0}, act.:{1}, bright.:{2}, contr.:{3}",
                    Source.Resource == null ? "<null>" : Source.Resource.ToString(),
                    Active.ToString(),
                    Brightness.ToString(),
                    Contrast.ToString());
            }
            #endregion

            #region IResourceMessage Members

            /// <summary>
            /// The text is fixed and does not depend on the brightness or contrast values.
            /// </summary>
            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Adjust Contrast/Brightness");
            }

            #endregion // IResourceMessage

            #region IResourcePSName Members

            /// <summary>
            /// Only the source appears in the name, so two parameter sets on the same source with
            /// different values produce the same string.
            /// </summary>
            public string GetResourcePSName()
            {
                return string.Format("Image Bright.-Contr.: {0}",
                    Source.Resource != null ? Source.Resource.ToString() : "<null>");
            }

            #endregion // IResourcePSName
        }

        /// <summary>
        /// The private constructor and static readonly instance make every FilterBrightContr share
        /// one generator; it keeps no fields, so all per-call data arrives through parameterSet.
        /// </summary>
        private class RG : IResourceGenerator
        {
            #region Singleton

            private RG() { }

            public static readonly RG Singleton = new RG();

            #endregion // Singleton

            #region IResourceGenerator Members

            /// <summary>
            /// Unwraps the PS and runs the brightness/contrast command on the source image when the
            /// source is present and valid. It then stores the output, possibly null, in the reused
            /// resource or in a new one.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                #region SetupPass

                // Unboxing throws InvalidCastException if parameterSet is not this filter's PS.
                PS ps = (PS)parameterSet;

                // Converts the VResourceRef back to the VResImage it wraps.
                VResImage src = (VResImage)ps.Source;

                // parameterSet doesn't contain the desired images in the right form, so source has to be initialized locally
                AtalaImage image = null;
                // When the source is missing or invalid, or the command throws, image stays null
                // and name stays empty, and both still go into the returned resource.
                string name = "";

                // Is Source image zero?
                if (src != null && src.IsValid)
                {
                    // Any exception from the command is logged against the creator and swallowed,
                    // so generation still returns a resource.
                    try
                    {
                        // The as cast yields null when the source value is not an AtalaImage, and
                        // that null is passed on.
                        AtalaImage atlImage = src.Value as AtalaImage;

                        // parameterSet.Brightness (-1.0 .. 1.0) and parameterSet.Contrast (-1.0 .. 1.0) to dotImage format ranged -100 .. 100, see documentation
                        image = Zalrafen.Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(atlImage, 
                            new BrightnessContrastCommand(ps.Brightness * 100, ps.Contrast * 100),
                            true);

                        // Example: a source named Tex yields a result named Tex Bright.
                        name = src.Name + " Bright";
                    }
                    catch (Exception e)
                    {
                        // Work around to catch error "Unrecognized image", see http://support.atalasoft.com/default.aspx?t=195611
                        // Image skipped
                        VLog.Error(creator, SR.E20824, e, VPopup.Never);
                    }
                }
                #endregion // SetupPass

                #region ExecutePass

                // Reusing keeps the existing resource object and swaps in the new image and name;
                // otherwise a new VResImage is registered with the manager.
                if (reuse != null)
                {
                    ((VResImage)reuse).SetImage(image, name);
                    return reuse;
                }
                else
                {
                    return new VResImage(manager, image, name);
                }

                #endregion ExecutePass
            }

            /// <summary>
            /// The generated image is requested from the system memory pool, and its work is
            /// counted under the texture performance token.
            /// </summary>
            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.System; }
            }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResTextureToken; }
            }

            #endregion // IResourceGenerator Members
        }
        #endregion // Custom ParameterSet and Generator

        #region IManagedCategories Members

        /// <summary>
        /// The filter's own category comes first, followed by Image and Asset.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        private static String[] SORTED = new String[] { "BrightContr", "Image", "Asset" };

        /// <summary>
        /// Reports that this component's content may be collapsed.
        /// </summary>
        public override bool CanCollapseContent { get { return true; } }

        public bool CanSort { get { return true; } }

        public string[] GetDefaultCollapsed()
        {
            // All categories are visible by default
            return null;
        }

        /// <summary>
        /// Returns the shared static array itself, not a copy, so every instance hands out the same
        /// object.
        /// </summary>
        public string[] GetSortedCats()
        {
            return SORTED;
        }
        #endregion IManagedCategories
    }

    /// <summary>
    /// Performs a gamma correction of an image
    /// </summary>
    [MetaData]
    public class FilterGamma : FilterBase, IManagedCategories
    {
        #region Property Fields

        /// <summary>
        /// Backing field for Gamma; the setter does not clamp, and PS raises negative values to 0
        /// before generation.
        /// </summary>
        protected VSingle _Gamma;

        /// <summary>
        /// When false, the gamma step is skipped and the source is passed through.
        /// </summary>
        protected VBoolean _Active;

        #endregion // Property Fields

        #region Public Interface

        [VCategory("Gamma")]
        [sc::DefaultValue(1.0f)]
        [MinMax(0.0f)]
        public float Gamma
        {
            get { return _Gamma.Value; }
            set { _Gamma.SetValue(value); }
        }

        [VCategory("Gamma")]
        [sc::DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }

        #endregion // Public Interface

        #region Creation

        /// <summary>
        /// Gamma starts at 1.0 and Active at true, matching the DefaultValue attributes; both
        /// fields are tagged BGroup.A.
        /// </summary>
        public FilterGamma(VSite site, string name)
            : base(site, name)
        {
            _Gamma = new VSingle(BGroup.A, this, 1.0f);

            _Active = new VBoolean(BGroup.A, this, true);
        }

        #endregion // Creation

        #region Serialization

        /// <summary>
        /// Writes base state, version 1, gamma, active; Deserialize reads them back in this order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);

            serializer.Write(_Gamma);

            serializer.Write(_Active);
        }

        /// <summary>
        /// Replaces the constructor-made fields with the deserialized ones, in the order Serialize
        /// wrote them.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Gamma = (VSingle)deserializer.ReadObject();

            _Active = (VBoolean)deserializer.ReadObject();
        }

        #endregion // Serialization

        #region ValidateComponent

        /// <summary>
        /// Same flow as the other filters: skipped without BGroup.A, otherwise either generate or
        /// pass through, then add BGroup.a.
        /// </summary>
        protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            #region Standard A
            if ((groups & BGroup.A) != 0)
            {
                if (_Active.Value)
                {
                    // A new PS is built on every call, so the generator always sees the current
                    // gamma and source.
                    _ImageResult.Value = renderer.ResourceManager.GetResource(
                        this,
                        _ImageResult.Value,
                        RG.Singleton,
                        new PS((VResImage)_ImageSource.Value, _Gamma.Value, _Active.Value));
                }
                else
                {
                    // Inactive: the source value becomes the result with no copy and no call to
                    // RG.
                    _ImageResult.Value = _ImageSource.Value;
                }

                groups |= BGroup.a;
            }
            #endregion

            return groups;
        }

        #endregion // ValidateComponent

        #region Custom ParameterSet and Generator

        /// <summary>
        /// Carries the source reference and the clamped gamma to RG and supplies the message and
        /// display name.
        /// </summary>
        private struct PS : IResourceMessage, IResourcePSName
        {
            public VResourceRef<VResImage> Source;

            // Parameter Attributes
            public double Gamma;

            public bool Active;

            /// <summary>
            /// Only a lower bound applies: -0.5 becomes 0.0, 0 is kept, and 3.2 passes unchanged
            /// because there is no upper limit.
            /// </summary>
            public PS(VResImage Source, double Gamma, bool Active)
            {
                this.Source = new VResourceRef<VResImage>(Source);

                // Gamma must be positive
                if (Gamma < 0.0)
                    this.Gamma = 0.0;
                else
                    this.Gamma = Gamma;

                // Active Flag
                this.Active = Active;
            }

            #region ToString

            [System.ComponentModel.Localizable(false)]
            public override string ToString()
            {
                // Produces a diagnostic string of source, active flag and gamma; not localized.
                return string.Format("Gamma: source:{0}, act.:{1}, gamma:{2}",
                    Source.Resource == null ? "<null>" : Source.Resource.ToString(),
                    Active.ToString(),
                    Gamma.ToString());
            }
            #endregion

            #region IResourceMessage Members

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Adjust Gamma");
            }

            #endregion // IResourceMessage

            #region IResourcePSName Members

            /// <summary>
            /// The name depends only on the source, not on the gamma value.
            /// </summary>
            public string GetResourcePSName()
            {
                return string.Format("Image Gamma: {0}",
                    Source.Resource != null ? Source.Resource.ToString() : "<null>");
            }

            #endregion // IResourcePSName
        }

        /// <summary>
        /// One shared, stateless generator for all FilterGamma instances, reached through
        /// Singleton.
        /// </summary>
        private class RG : IResourceGenerator
        {
            #region Singleton

            private RG() { }

            public static readonly RG Singleton = new RG();

            #endregion // Singleton

            #region IResourceGenerator Members

            /// <summary>
            /// Same steps as the brightness generator, but it runs a GammaCommand built from
            /// ps.Gamma unchanged, with no rescaling.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                #region SetupPass

                // Unboxes the parameter set built in ValidateComponent2; any other value type
                // fails the cast.
                PS ps = (PS)parameterSet;

                VResImage src = (VResImage)ps.Source;

                // parameterSet doesn't contain the desired images in the right form, so source has to be initialized locally
                AtalaImage image = null;
                // These defaults survive if the source is unusable or the command throws.
                string name = "";

                // Is Source image zero?
                if (src != null && src.IsValid)
                {
                    try
                    {
                        // The result is null if the wrapped value is not an AtalaImage.
                        AtalaImage atlImage = src.Value as AtalaImage;

                        // parameterSet.Gamma (>= 0.0) to dotImage accepted format, see documentation
                        image = Zalrafen.Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(atlImage,
                            new GammaCommand(ps.Gamma),
                            true);

                        // Example: a source named Tex yields Tex Gamma.
                        name = src.Name + " Gamma";
                    }
                    catch (Exception e)
                    {
                        // Work around to catch error "Unrecognized image", see http://support.atalasoft.com/default.aspx?t=195611
                        // Image skipped
                        VLog.Error(creator, SR.E20825, e, VPopup.Never);
                    }
                }
                #endregion // SetupPass

                #region ExecutePass

                // Either refreshes the resource handed in for reuse or creates a new one owned by
                // the manager.
                if (reuse != null)
                {
                    ((VResImage)reuse).SetImage(image, name);
                    return reuse;
                }
                else
                {
                    return new VResImage(manager, image, name);
                }

                #endregion ExecutePass
            }

            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.System; }
            }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResTextureToken; }
            }

            #endregion // IResourceGenerator Members
        }
        #endregion // Custom ParameterSet and Generator

        #region IManagedCategories Members

        /// <summary>
        /// Category order used for sorting: Gamma, then Image, then Asset.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        private static String[] SORTED = new String[] { "Gamma", "Image", "Asset" };

        public override bool CanCollapseContent { get { return true; } }

        public bool CanSort { get { return true; } }

        public string[] GetDefaultCollapsed()
        {
            // All categories are visible by default
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }
        #endregion IManagedCategories
    }

    /// <summary>
    /// Performs a high pass filter on an image in order to sharpen the image
    /// </summary>
    [MetaData]
    public class FilterIntensity : FilterBase, IManagedCategories
    {
        #region Property Fields

        /// <summary>
        /// Backing field for Intensity; negative values are stored as given and raised to 0 only in
        /// PS.
        /// </summary>
        protected VSingle _Intensity;

        /// <summary>
        /// When false, the intensify step is bypassed and the source becomes the result.
        /// </summary>
        protected VBoolean _Active;

        #endregion // Property Fields

        #region Public Interface

        [VCategory("Intensity")]
        [sc::DefaultValue(0.0f)]
        [MinMax(0.0f)]
        public float Intensity
        {
            get { return _Intensity.Value; }
            set { _Intensity.SetValue(value); }
        }

        [VCategory("Intensity")]
        [sc::DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }

        #endregion // Public Interface

        #region Creation

        /// <summary>
        /// Intensity defaults to 0 and Active to true, matching the attribute defaults; both are
        /// tagged BGroup.A.
        /// </summary>
        public FilterIntensity(VSite site, string name)
            : base(site, name)
        {
            _Intensity = new VSingle(BGroup.A, this, 0.0f);

            _Active = new VBoolean(BGroup.A, this, true);
        }

        #endregion // Creation

        #region Serialization

        /// <summary>
        /// Order is base, version 1, intensity, active, which Deserialize repeats on reading.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);

            serializer.Write(_Intensity);

            serializer.Write(_Active);
        }

        /// <summary>
        /// Overwrites the constructor's fields with the stored ones; the order must match
        /// Serialize.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Intensity = (VSingle)deserializer.ReadObject();

            _Active = (VBoolean)deserializer.ReadObject();
        }

        #endregion // Serialization

        #region ValidateComponent

        /// <summary>
        /// Acts only when BGroup.A is set; it then refreshes or aliases the result and reports
        /// BGroup.a.
        /// </summary>
        protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            #region Standard A
            if ((groups & BGroup.A) != 0)
            {
                if (_Active.Value)
                {
                    // The shared RG and a freshly built PS go to the resource manager together
                    // with the current result.
                    _ImageResult.Value = renderer.ResourceManager.GetResource(
                        this,
                        _ImageResult.Value,
                        RG.Singleton,
                        new PS((VResImage)_ImageSource.Value, _Intensity.Value, _Active.Value));
                }
                else
                {
                    // Inactive: downstream components receive the source image unchanged.
                    _ImageResult.Value = _ImageSource.Value;
                }

                groups |= BGroup.a;
            }
            #endregion

            return groups;
        }

        #endregion // ValidateComponent

        #region Custom ParameterSet and Generator

        /// <summary>
        /// Parameter set for the intensify step: source reference, clamped intensity and the active
        /// flag.
        /// </summary>
        private struct PS : IResourceMessage, IResourcePSName
        {
            public VResourceRef<VResImage> Source;

            // Parameter Attributes
            public double Intensity;

            public bool Active;

            /// <summary>
            /// Example: an Intensity of -1 becomes 0.0, while 0.7 or 5 is kept because no upper
            /// bound is applied.
            /// </summary>
            public PS(VResImage Source, double Intensity, bool Active)
            {
                this.Source = new VResourceRef<VResImage>(Source);

                // Intensity must be positive
                if (Intensity < 0.0)
                    this.Intensity = 0.0;
                else
                    this.Intensity = Intensity;

                // Active Flag
                this.Active = Active;
            }

            #region ToString

            [System.ComponentModel.Localizable(false)]
            public override string ToString()
            {
                // Diagnostic text listing source, active flag and intensity; not for translation.
                return string.Format("Intensity: source:{0}, act.:{1}, intens.:{2}",
                    Source.Resource == null ? "<null>" : Source.Resource.ToString(),
                    Active.ToString(),
                    Intensity.ToString());
            }
            #endregion

            #region IResourceMessage Members

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Adjust Intensity");
            }

            #endregion // IResourceMessage

            #region IResourcePSName Members

            /// <summary>
            /// The name shows the source only, not the intensity.
            /// </summary>
            public string GetResourcePSName()
            {
                return string.Format("Image Intensity: {0}",
                    Source.Resource != null ? Source.Resource.ToString() : "<null>");
            }

            #endregion // IResourcePSName
        }

        /// <summary>
        /// Stateless singleton generator shared by every FilterIntensity.
        /// </summary>
        private class RG : IResourceGenerator
        {
            #region Singleton

            private RG() { }

            public static readonly RG Singleton = new RG();

            #endregion // Singleton

            #region IResourceGenerator Members

            /// <summary>
            /// Runs an IntensifyCommand with ps.Intensity as given, after the same source checks
            /// and error handling as the other generators.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                #region SetupPass

                // The value must be a boxed PS of this class, or the cast throws.
                PS ps = (PS)parameterSet;

                VResImage src = (VResImage)ps.Source;

                // parameterSet doesn't contain the desired images in the right form, so source has to be initialized locally
                AtalaImage image = null;
                // Empty name and null image remain when no valid source exists or the command
                // fails.
                string name = "";

                // Is Source image zero?
                if (src != null && src.IsValid)
                {
                    try
                    {
                        // Null here when the source value is not an AtalaImage.
                        AtalaImage atlImage = src.Value as AtalaImage;

                        // parameterSet.Intensity (>= 0.0) to dotImage accepted format, see documentation
                        image = Zalrafen.Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(atlImage, 
                            new IntensifyCommand(ps.Intensity),
                            true);

                        // Example: a source named Tex yields Tex Intensity.
                        name = src.Name + " Intensity";
                    }
                    catch (Exception e)
                    {
                        // Work around to catch error "Unrecognized image", see http://support.atalasoft.com/default.aspx?t=195611
                        // Image skipped
                        VLog.Error(creator, SR.E20826, e, VPopup.Never);
                    }
                }
                #endregion // SetupPass

                #region ExecutePass

                // Reuse keeps the resource object and replaces its contents; without one, a new
                // VResImage is created.
                if (reuse != null)
                {
                    ((VResImage)reuse).SetImage(image, name);
                    return reuse;
                }
                else
                {
                    return new VResImage(manager, image, name);
                }

                #endregion ExecutePass
            }

            /// <summary>
            /// Same memory pool and performance token as the other image filters here.
            /// </summary>
            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.System; }
            }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResTextureToken; }
            }

            #endregion // IResourceGenerator Members
        }
        #endregion // Custom ParameterSet and Generator

        #region IManagedCategories Members

        /// <summary>
        /// Intensity first, then Image, then Asset.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        private static String[] SORTED = new String[] { "Intensity", "Image", "Asset" };

        public override bool CanCollapseContent { get { return true; } }

        public bool CanSort { get { return true; } }

        public string[] GetDefaultCollapsed()
        {
            // All categories are visible by default
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }
        #endregion IManagedCategories
    }

    /// <summary>
    /// Inverts the colors of an image
    /// </summary>
    [MetaData]
    public class FilterInvert : FilterBase, IManagedCategories
    {
        #region Property Fields

        /// <summary>
        /// The only setting: when true the colours are inverted, when false the source is passed
        /// through.
        /// </summary>
        protected VBoolean _Active;

        #endregion // Property Fields

        #region Public Interface

        [VCategory("Invert")]
        [sc::DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }

        #endregion // Public Interface

        #region Creation

        /// <summary>
        /// Active starts true, so a new invert filter takes effect immediately; the field is tagged
        /// BGroup.A.
        /// </summary>
        public FilterInvert(VSite site, string name)
            : base(site, name)
        {
            _Active = new VBoolean(BGroup.A, this, true);
        }

        #endregion // Creation

        #region Serialization

        /// <summary>
        /// Writes base state, version 1 and the active flag; Deserialize reads in the same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);

            serializer.Write(_Active);
        }

        /// <summary>
        /// Replaces the constructor's flag with the stored one after the version check.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Active = (VBoolean)deserializer.ReadObject();
        }

        #endregion // Serialization

        #region ValidateComponent

        /// <summary>
        /// Same pattern as the other filters, except the parameter set holds no numeric values.
        /// </summary>
        protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            #region Standard A
            if ((groups & BGroup.A) != 0)
            {
                if (_Active.Value)
                {
                    // With only the source and the active flag in PS, the generated result depends
                    // on the source alone.
                    _ImageResult.Value = renderer.ResourceManager.GetResource(
                        this,
                        _ImageResult.Value,
                        RG.Singleton,
                        new PS((VResImage)_ImageSource.Value, _Active.Value));
                }
                else
                {
                    // Inactive: the source value is forwarded as the result without inversion.
                    _ImageResult.Value = _ImageSource.Value;
                }

                groups |= BGroup.a;
            }
            #endregion

            return groups;
        }

        #endregion // ValidateComponent

        #region Custom ParameterSet and Generator

        /// <summary>
        /// Smallest parameter set in this file: just the source reference and the active flag.
        /// </summary>
        private struct PS : IResourceMessage, IResourcePSName
        {
            public VResourceRef<VResImage> Source;

            // Parameter Attributes
            public bool Active;

            /// <summary>
            /// Nothing needs clamping; the source is wrapped and the flag copied.
            /// </summary>
            public PS(VResImage Source, bool Active)
            {
                this.Source = new VResourceRef<VResImage>(Source);

                // Active Flag
                this.Active = Active;
            }

            #region ToString

            [System.ComponentModel.Localizable(false)]
            public override string ToString()
            {
                // Lists the source and the active flag for diagnostics; not localized.
                return string.Format("Invert: source{0}, act.:{1}",
                    Source.Resource == null ? "<null>" : Source.Resource.ToString(),
                    Active.ToString());
            }
            #endregion

            #region IResourceMessage Members

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Invert");
            }

            #endregion // IResourceMessage

            #region IResourcePSName Members

            public string GetResourcePSName()
            {
                // The name shows only the source, the sole input that affects the output.
                return string.Format("Image Invert: {0}",
                    Source.Resource != null ? Source.Resource.ToString() : "<null>");
            }

            #endregion // IResourcePSName
        }

        /// <summary>
        /// Shared generator instance; it keeps no state between calls.
        /// </summary>
        private class RG : IResourceGenerator
        {
            #region Singleton

            private RG() { }

            public static readonly RG Singleton = new RG();

            #endregion // Singleton

            #region IResourceGenerator Members

            /// <summary>
            /// Runs an InvertCommand with no arguments on the source image and stores the output in
            /// a reused or a new resource.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                #region SetupPass

                // Fails with a cast exception if handed another filter's parameter set.
                PS ps = (PS)parameterSet;

                VResImage src = (VResImage)ps.Source;

                // parameterSet doesn't contain the desired images in the right form, so source has to be initialized locally
                AtalaImage image = null;
                // If the source is missing or the command throws, image stays null and name stays
                // empty.
                string name = "";

                // Is Source image zero?
                if (src != null && src.IsValid)
                {
                    try
                    {
                        // A value that is not an AtalaImage becomes null here.
                        AtalaImage atlImage = src.Value as AtalaImage;

                        // Call the dotImage function
                        image = Zalrafen.Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(atlImage, 
                            new InvertCommand(),
                            true);

                        // Example: a source named Tex yields Tex Inverse.
                        name = src.Name + " Inverse";
                    }
                    catch (Exception e)
                    {
                        // Work around to catch error "Unrecognized image", see http://support.atalasoft.com/default.aspx?t=195611
                        // Image skipped
                        VLog.Error(creator, SR.E20827, e, VPopup.Never);
                    }
                }
                #endregion // SetupPass

                #region ExecutePass

                // Reuse updates the existing resource in place; otherwise a new VResImage is
                // created through the manager.
                if (reuse != null)
                {
                    ((VResImage)reuse).SetImage(image, name);
                    return reuse;
                }
                else
                {
                    return new VResImage(manager, image, name);
                }

                #endregion ExecutePass
            }

            /// <summary>
            /// Images come from the system memory pool, and timing is recorded under the texture
            /// token.
            /// </summary>
            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.System; }
            }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResTextureToken; }
            }

            #endregion // IResourceGenerator Members
        }
        #endregion // Custom ParameterSet and Generator

        #region IManagedCategories Members

        /// <summary>
        /// Invert is listed first, then Image and Asset.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        private static String[] SORTED = new String[] { "Invert", "Image", "Asset" };

        public override bool CanCollapseContent { get { return true; } }

        public bool CanSort { get { return true; } }

        public string[] GetDefaultCollapsed()
        {
            // All categories are visible by default
            return null;
        }

        /// <summary>
        /// Returns the same static array on every call.
        /// </summary>
        public string[] GetSortedCats()
        {
            return SORTED;
        }
        #endregion IManagedCategories
    }
}
