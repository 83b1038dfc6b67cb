/*
 * Implements four image filter nodes (brightness/contrast, gamma, intensity and invert), each
 * built on an Atalasoft imaging command. Every node keeps its settings in V-values registered
 * under BGroup.Content, the same group its ValidateComponent2 checks. When that group is
 * validated, an inactive node passes its source resource straight through. An active node asks the
 * renderer's resource manager for an image built by its nested RG generator from a PS parameter
 * struct. The generator applies the command to a copy of the source when needed and stores the
 * result in a reused or new VResImage.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using System.ComponentModel;

namespace Zalrafen.ImageProc
{
    /// <summary>
    /// Brightness/contrast node. Both settings use a -1..1 scale in the editor and are multiplied
    /// by 100 before they reach the Atalasoft command.
    /// </summary>
    [
    VToolBoxItem("Brightness/Contrast", "BrightContr", "Icons.BrightContr.png", "Zalrafen.Nodes.Design", 
        BaseItem=typeof(FilterBase), ParentItem=typeof(FilterBase)),
    ClassIcon("Icons.BrightContr.png", "Zalrafen.Nodes.Design"),
    Category("Texture")]
    public class FilterBrightContr : FilterBase, IManagedCategories
    {
        /// <summary>
        /// Backing values for the public properties below. The constructor creates them and
        /// Deserialize replaces them, so the getters and setters always work on whichever instance
        /// is current.
        /// </summary>
        protected VSingle _Brightness;
        protected VSingle _Contrast;
        protected VBoolean _Active;

        /// <summary>
        /// The MinMax range only limits the editor. A value set from code outside -1..1 is still
        /// clamped by PS, so for example 1.5 reaches the command as 100 rather than 150.
        /// </summary>
        [MinMax((float)-1.0, (float)1.0, (float).01)]
        [Category("BrightContr"), DefaultValue((float)0.0)]
        public float Brightness
        {
            get { return _Brightness.Value; }
            set { _Brightness.SetValue(value); }
        }                
        [MinMax((float)-1.0, (float)1.0, (float).01)]
        [Category("BrightContr"), DefaultValue((float)0.0)]
        public float Contrast
        {
            get { return _Contrast.Value; }
            set { _Contrast.SetValue(value); }
        }
        [Category("BrightContr"), DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }
        /// <summary>
        /// Each value is created in BGroup.Content with this node as owner, and its start value
        /// matches the DefaultValue attribute on its property: brightness 0, contrast 0, active
        /// true.
        /// </summary>
        public FilterBrightContr(VSite site, string name)
            : base(site, name)
        {
            _Brightness = new VSingle(BGroup.Content, this, 0);
            _Contrast = new VSingle(BGroup.Content, this, 0);
            _Active = new VBoolean(BGroup.Content, this, true);
        }

        /// <summary>
        /// Writes base state first, then version 1, then brightness, contrast and active in that
        /// order. Deserialize reads the same sequence, so the two methods must change together.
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
        /// Replaces the constructor-created values with the stored objects, so the properties read
        /// the loaded settings afterwards.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Brightness = (VSingle)deserializer.ReadObject();
            _Contrast = (VSingle)deserializer.ReadObject();
            _Active = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// Does nothing unless the Content bit is set in groups. When it is set, the method
        /// refreshes _ImageResult and adds Output, so a call with Content returns Content|Output. A
        /// call without Content returns groups unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Content) != 0)
            {
                if (_Active.Value)
                {
                    // The current result, the shared generator and a fresh PS snapshot of the
                    // settings go to GetResource. Active is always true on this branch.
                    _ImageResult.Value = renderer.ResourceManager.GetResource(this, _ImageResult.Value, RG.Singleton,
                        new PS(_ImageSource.Value,
                                _Brightness.Value,
                                _Contrast.Value,
                                _Active.Value));
                }
                else
                {
                    // When inactive, the output is the very same resource object as the input, so
                    // no processing runs and no copy is made.
                    _ImageResult.Value = _ImageSource.Value;
                }
                groups |= BGroup.Output;
            }
            return groups;
        }

        /// <summary>
        /// Snapshot of one filter run, passed to RG.GenerateResource boxed as a ValueType. ToString
        /// and GetMessage give a readable description and a progress text for the resource system.
        /// </summary>
        struct PS : IResourceMessage
        {
            public VResImage    Source;
            public double       Brightness;
            public double       Contrast;
            public bool         Active;

            public PS(VResImage Source, double Brightness, double Contrast,bool Active)
            {
                this.Active = Active;
                this.Source = Source;
                // Clamps to -1..1: -1.3 becomes -1.0, 1.2 becomes 1, and 0.4 is kept as is.
                if (Brightness<-1.0)this.Brightness = -1.0;
                else if (Brightness>1)this.Brightness=1;
                else this.Brightness = Brightness;
                // Contrast is clamped by the same rule as brightness, on its own.
                if (Contrast<-1.0)this.Contrast = -1.0;
                else if (Contrast>1)this.Contrast=1;
                else this.Contrast = Contrast;
            }
            public override string ToString()
            {
                // A missing source prints as "<null>" instead of throwing, so the description can
                // be built for an empty input.
                return String.Format("Brightness/Contrast: source:{0}, act.:{1}, bright.:{2}, contr.:{3}",
                    Source == null ? "<null>" : Source.ToString(),
                    Active.ToString(),  Brightness.ToString(), Contrast.ToString());
            }
            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Adjust Contrast/Brightness");
            }
        }
        /// <summary>
        /// Stateless generator. Its private constructor leaves Singleton as the only instance, and
        /// all brightness/contrast nodes share it.
        /// </summary>
        class RG : IResourceGenerator
        {
            private RG() { }

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                // Unboxing cast: the parameter set must be this class's PS, otherwise an
                // InvalidCastException is thrown here, outside the try block.
                PS P = (PS)parameterSet;

                // If the source is missing or invalid, or the command throws, img stays null and
                // name stays empty, and the returned resource carries that null image.
                Atalasoft.Imaging.AtalaImage img = null;
                string name = "";

                if (P.Source != null && P.Source.IsValid)
                {
                    try
                    {
                        Atalasoft.Imaging.AtalaImage srcimg = P.Source.Value as Atalasoft.Imaging.AtalaImage;
                        // The clamped -1..1 values are scaled to the command's range, e.g.
                        // brightness 0.25 and contrast -0.5 become 25.0 and -50.0.
                        Atalasoft.Imaging.ImageProcessing.Effects.BrightnessContrastCommand cmd =
                            new Atalasoft.Imaging.ImageProcessing.Effects.BrightnessContrastCommand(P.Brightness * 100.0, P.Contrast * 100.0);
                        // An in-place command would modify the image it is given. Cloning first
                        // keeps the source resource, which the upstream node still holds,
                        // unchanged. Otherwise ApplyToImage returns a new image and leaves the
                        // source alone.
                        if (cmd.InPlaceProcessing)
                        {
                            img = (Atalasoft.Imaging.AtalaImage)srcimg.Clone();
                            cmd.ApplyToImage(img);
                        }
                        else
                        {
                            img = cmd.ApplyToImage(srcimg);
                        }
                        // The name is set only after the command succeeds, e.g. a source named
                        // "Wall" yields "Wall Bright".
                        name = P.Source.Name + " Bright";
                    }
                    catch (Exception E)
                    {
                        // The exception is logged and not rethrown, so validation goes on and the
                        // node gets a resource without an image instead of failing.
                        VLog.Error("ImageProcessing", "Brightness/Contrast filter failed.", E);
                    }
                }

                // An existing resource is updated in place and returned, so the caller keeps the
                // same object. The cast requires it to be a VResImage.
                if (reuse != null)
                {
                    ((VResImage)reuse).SetImage(img, name);
                    return reuse;
                }
                else
                {
                    // With nothing to reuse, a new VResImage is created with the manager passed
                    // in.
                    return new VResImage(manager, img, name);
                }
            }

            public static readonly RG Singleton = new RG();
        }

        public override bool CanCollapseContent
        {
            get
            {
                return true;
            }
        }

        #region IManagedCategories Members

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        /// <summary>
        /// Category order for the property view: this node's own "BrightContr" category first, then
        /// Image and Asset.
        /// </summary>
        public string[] GetSortedCats()
        {
            return new string[] { "BrightContr", "Image", "Asset" };
        }

        #endregion
    }
    /// <summary>
    /// Gamma node, built on the same pipeline as the brightness/contrast node, with one gamma value
    /// that has a lower bound of 0 and no upper bound.
    /// </summary>
    [
    VToolBoxItem("Gamma", "Gamma", "Icons.Gamma.png", "Zalrafen.Nodes.Design",
        BaseItem=typeof(FilterBase), ParentItem=typeof(FilterBase)),
    ClassIcon("Icons.Gamma.png", "Zalrafen.Nodes.Design"),
    Category("Texture")]
    public class FilterGamma : FilterBase, IManagedCategories
    {
        protected VSingle _Gamma;
        protected VBoolean _Active;

        /// <summary>
        /// Only a minimum is given, so the editor allows any non-negative gamma, and PS turns a
        /// negative value set from code into 0.
        /// </summary>
        [MinMax((float)0.0)]
        [Category("Gamma"), DefaultValue((float)1.0)]
        public float Gamma
        {
            get { return _Gamma.Value; }
            set { _Gamma.SetValue(value); }
        }

        [Category("Gamma"), DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }
        public FilterGamma(VSite site, string name)
            : base(site, name)
        {
            // The start value 1 matches DefaultValue(1.0), and active starts as true.
            _Gamma = new VSingle(BGroup.Content, this, 1);
            _Active = new VBoolean(BGroup.Content, this, true);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 stream: base state, gamma, then active. Deserialize reads them in this
            // order.
            serializer.WriteVersion(1);
            serializer.Write(_Gamma);
            serializer.Write(_Active);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Gamma = (VSingle)deserializer.ReadObject();
            _Active = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// Same flow as the brightness/contrast node: acts only on Content, passes the source
        /// through when inactive, and always adds Output once Content was handled.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Content) != 0)
            {
                if (_Active.Value)
                {
                    _ImageResult.Value = renderer.ResourceManager.GetResource(this, _ImageResult.Value, RG.Singleton,
                        new PS(_ImageSource.Value,
                                _Gamma.Value,
                                _Active.Value));
                }
                else
                {
                    _ImageResult.Value = _ImageSource.Value;
                }
                groups |= BGroup.Output;
            }
            return groups;
        }

        /// <summary>
        /// Parameters for one gamma run. Active is stored even though it is only built when the
        /// node is active.
        /// </summary>
        struct PS : IResourceMessage
        {
            public VResImage    Source;
            public double       Gamma;
            public bool         Active;

            public PS(VResImage Source, double Gamma,bool Active)
            {
                this.Active = Active;
                this.Source = Source;
                // Negative gamma clamps to 0.0, e.g. -0.5 becomes 0.0, while 2.2 passes through
                // unchanged.
                if (Gamma<0)this.Gamma = 0.0;
                else this.Gamma=Gamma;
            }

            public override string ToString()
            {
                return String.Format("Gamma: source:{0}, act.:{1}, gamma:{2}",
                    Source==null?"<null>":Source.ToString(), Active.ToString(), Gamma.ToString());
            }

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Adjust Gamma");
            }
        }
        class RG : IResourceGenerator
        {
            private RG() { }

            /// <summary>
            /// Same steps as the brightness/contrast generator, differing only in the command used
            /// and the name suffix.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                PS P = (PS)parameterSet;

                Atalasoft.Imaging.AtalaImage img = null;
                string name = "";

                if (P.Source != null && P.Source.IsValid)
                {
                    try
                    {
                        Atalasoft.Imaging.AtalaImage srcimg = P.Source.Value as Atalasoft.Imaging.AtalaImage;
                        // Gamma goes to GammaCommand unscaled, unlike brightness/contrast, which
                        // is multiplied by 100.
                        Atalasoft.Imaging.ImageProcessing.Effects.GammaCommand cmd = new Atalasoft.Imaging.ImageProcessing.Effects.GammaCommand(P.Gamma);
                        if (cmd.InPlaceProcessing)
                        {
                            img = (Atalasoft.Imaging.AtalaImage)srcimg.Clone();
                            cmd.ApplyToImage(img);
                        }
                        else
                        {
                            img = cmd.ApplyToImage(srcimg);
                        }
                        // For example a source named "Wall" yields "Wall Gamma".
                        name = P.Source.Name + " Gamma";
                    }
                    catch (Exception E)
                    {
                        // Logged and swallowed like the other filters, leaving img null if the
                        // command failed.
                        VLog.Error("ImageProcessing", "Gamma filter failed.", E);
                    }
                }

                if (reuse != null)
                {
                    ((VResImage)reuse).SetImage(img, name);
                    return reuse;
                }
                else
                {
                    return new VResImage(manager, img, name);
                }
            }

            public static readonly RG Singleton = new RG();
        }

        public override bool CanCollapseContent
        {
            get
            {
                return true;
            }
        }

        #region IManagedCategories Members

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            // This node's "Gamma" category is listed first, ahead of Image and Asset.
            return new string[] { "Gamma", "Image", "Asset" };
        }

        #endregion
    }
    /// <summary>
    /// Intensity node, built on the same pipeline, with one non-negative intensity value whose
    /// default is 0.
    /// </summary>
    [
    VToolBoxItem("Intensity", "Intensity", "Icons.Intensity.png", "Zalrafen.Nodes.Design",
        BaseItem=typeof(FilterBase), ParentItem=typeof(FilterBase)),
    ClassIcon("Icons.Intensity.png", "Zalrafen.Nodes.Design"),
    Category("Texture")]
    public class FilterIntensity : FilterBase, IManagedCategories
    {
        protected VSingle _Intensity;
        protected VBoolean _Active;

        /// <summary>
        /// The editor enforces only the minimum of 0, and PS repeats that bound for values set from
        /// code.
        /// </summary>
        [MinMax((float)0.0)]
        [Category("Intensity"), DefaultValue((float)0.0)]
        public float Intensity
        {
            get { return _Intensity.Value; }
            set { _Intensity.SetValue(value); }
        }
        [Category("Intensity"), DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }
        public FilterIntensity(VSite site, string name)
            : base(site, name)
        {
            // The start values 0 and true match the DefaultValue attributes on Intensity and
            // Active.
            _Intensity = new VSingle(BGroup.Content, this, 0);
            _Active = new VBoolean(BGroup.Content, this, true);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 stream: base state, intensity, then active, read back in the same order by
            // Deserialize.
            serializer.WriteVersion(1);
            serializer.Write(_Intensity);
            serializer.Write(_Active);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Intensity = (VSingle)deserializer.ReadObject();
            _Active = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// Acts only on Content: refreshes the result or passes the source through, and adds
        /// Output.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Content) != 0)
            {
                if (_Active.Value)
                {
                    _ImageResult.Value = renderer.ResourceManager.GetResource(this, _ImageResult.Value, RG.Singleton,
                        new PS(_ImageSource.Value,
                                _Intensity.Value,
                                _Active.Value));
                }
                else
                {
                    _ImageResult.Value = _ImageSource.Value;
                }
                groups |= BGroup.Output;
            }
            return groups;
        }

        struct PS : IResourceMessage
        {
            public VResImage    Source;
            public double       Intensity;
            public bool         Active;

            public PS(VResImage Source, double Intensity,bool Active)
            {
                this.Active = Active;
                this.Source = Source;
                // Negative intensity is raised to 0.0, and any non-negative value is kept.
                if (Intensity<0)this.Intensity = 0.0;
                else this.Intensity=Intensity;
            }

            public override string ToString()
            {
                return String.Format("Intensity: source:{0}, act.:{1}, intens.:{2}",
                    Source==null?"<null>":Source.ToString(), Active.ToString(), Intensity.ToString());
            }

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Adjust Intensity");
            }
        }
        class RG : IResourceGenerator
        {
            private RG() { }

            /// <summary>
            /// Same structure as the other generators: unbox PS, apply the command to a copy when
            /// it works in place, then fill a reused or new VResImage.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                PS P = (PS)parameterSet;

                Atalasoft.Imaging.AtalaImage img = null;
                string name = "";

                if (P.Source != null && P.Source.IsValid)
                {
                    try
                    {
                        Atalasoft.Imaging.AtalaImage srcimg = P.Source.Value as Atalasoft.Imaging.AtalaImage;
                        // Intensity goes to IntensifyCommand unscaled.
                        Atalasoft.Imaging.ImageProcessing.Filters.IntensifyCommand cmd = new Atalasoft.Imaging.ImageProcessing.Filters.IntensifyCommand(P.Intensity);
                        if (cmd.InPlaceProcessing)
                        {
                            img = (Atalasoft.Imaging.AtalaImage)srcimg.Clone();
                            cmd.ApplyToImage(img);
                        }
                        else
                        {
                            img = cmd.ApplyToImage(srcimg);
                        }
                        // For example a source named "Wall" yields "Wall Intensity".
                        name = P.Source.Name + " Intensity";
                    }
                    catch (Exception E)
                    {
                        VLog.Error("ImageProcessing", "Intensity filter failed.", E);
                    }
                }

                // An empty or failed run still updates or creates a resource, with a null image
                // and an empty name.
                if (reuse != null)
                {
                    ((VResImage)reuse).SetImage(img, name);
                    return reuse;
                }
                else
                {
                    return new VResImage(manager, img, name);
                }
            }

            public static readonly RG Singleton = new RG();
        }

        public override bool CanCollapseContent
        {
            get
            {
                return true;
            }
        }

        #region IManagedCategories Members

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            // This node's "Intensity" category is listed first, ahead of Image and Asset.
            return new string[] { "Intensity", "Image", "Asset" };
        }

        #endregion
    }
    /// <summary>
    /// Invert node: it has no adjustable amount, only the Active switch that picks between
    /// inverting and passing through.
    /// </summary>
    [
    ClassIcon("Icons.Invert.png", "Zalrafen.Nodes.Design"),
    Category("Texture"),
    VToolBoxItem("Invert", "Invert", "Icons.Invert.png", "Zalrafen.Nodes.Design",
        BaseItem=typeof(FilterBase), ParentItem=typeof(FilterBase))]
    public class FilterInvert : FilterBase, IManagedCategories
    {
        protected VBoolean _Active;

        [Category("Invert"), DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }

        public FilterInvert(VSite site, string name)
            : base(site, name)
        {

            // Only the Active value exists, starting true to match its DefaultValue attribute.
            _Active = new VBoolean(BGroup.Content, this, true);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            // Version 1 stream holds just the active flag after the base state.
            serializer.Write(_Active);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Active = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// Same Content/Output handling as the other nodes. When active, the only parameters are
        /// the source and the flag.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Content) != 0)
            {
                if (_Active.Value)
                {
                    _ImageResult.Value = renderer.ResourceManager.GetResource(this, _ImageResult.Value, RG.Singleton,
                        new PS(_ImageSource.Value, _Active.Value));
                }
                else
                {
                    _ImageResult.Value = _ImageSource.Value;
                }
                groups |= BGroup.Output;
            }
            return groups;
        }

        /// <summary>
        /// Carries only the source and the flag, since inversion takes no amount.
        /// </summary>
        struct PS : IResourceMessage
        {
            public VResImage    Source;
            public bool         Active;

            public PS(VResImage Source, bool Active)
            {
                this.Active = Active;
                this.Source = Source;
            }

            public override string ToString()
            {
                return String.Format("Invert: source{0}, act.:{1}",
                    Source == null ? "<null>" : Source.ToString(),
                    Active.ToString());
            }

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Invert");
            }
        }
        class RG : IResourceGenerator
        {
            private RG() { }

            /// <summary>
            /// Follows the shared generator steps, using a parameterless InvertCommand.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                PS P = (PS)parameterSet;

                Atalasoft.Imaging.AtalaImage img = null;
                string name = "";

                if (P.Source != null && P.Source.IsValid)
                {
                    try
                    {
                        Atalasoft.Imaging.AtalaImage srcimg = P.Source.Value as Atalasoft.Imaging.AtalaImage;
                        Atalasoft.Imaging.ImageProcessing.Channels.InvertCommand cmd = new Atalasoft.Imaging.ImageProcessing.Channels.InvertCommand();
                        if (cmd.InPlaceProcessing)
                        {
                            img = (Atalasoft.Imaging.AtalaImage)srcimg.Clone();
                            cmd.ApplyToImage(img);
                        }
                        else
                        {
                            img = cmd.ApplyToImage(srcimg);
                        }
                        // For example a source named "Wall" yields "Wall Inverse".
                        name = P.Source.Name + " Inverse";
                    }
                    catch (Exception E)
                    {
                        // Logged and swallowed, so a failed inversion leaves the resource with a
                        // null image.
                        VLog.Error("ImageProcessing", "Invert filter failed.", E);
                    }
                }

                if (reuse != null)
                {
                    ((VResImage)reuse).SetImage(img, name);
                    return reuse;
                }
                else
                {
                    return new VResImage(manager, img, name);
                }
            }

            public static readonly RG Singleton = new RG();
        }

        public override bool CanCollapseContent
        {
            get
            {
                return true;
            }
        }

        #region IManagedCategories Members

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            // This node's "Invert" category is listed first, ahead of Image and Asset.
            return new string[] { "Invert", "Image", "Asset" };
        }

        #endregion
    }
}
