/*
 * Produces an HSV-adjusted copy of the node's source image inside the rendering pipeline. When the
 * Content group is validated, ValidateComponent2 packs the source and the current hue, saturation
 * and value amounts into a PS struct. It then asks the renderer's resource manager for a result,
 * naming the RG singleton as generator. PS clamps each amount to [-1, 1], and RG scales it by 100
 * for Atalasoft's AdjustHslCommand. When Active is off, the source image is passed through without
 * calling RG.
 */
namespace Zalrafen.ImageProc
{
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using Atalasoft.Imaging;
    using Atalasoft.Imaging.ImageProcessing.Channels;
    using Atalasoft.Imaging.ImageProcessing.Filters;
    using Atalasoft.Imaging.ImageProcessing.Spatial;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;


    [VToolBoxItem("Adjust HSV", "HSV", "Icons.AdjustHSV.png", "Zalrafen.Nodes.Design", BaseItem = typeof (FilterBase),
        ParentItem = typeof (FilterBase))]
    [Category("Texture")]
    [ClassIcon("Icons.AdjustHSV.png", "Zalrafen.Nodes.Design")]
    public class FilterAdjustHSV : FilterBase, IManagedCategories
    {
        /// <summary>
        /// Parameter set handed to the resource manager. GenerateResource reads only this struct
        /// and never the node, so the settings are captured at the moment ValidateComponent2 builds
        /// it.
        /// </summary>
        private struct PS : IResourceMessage
        {
            public VResImage Source;
            public double Hue;
            public double Saturation;
            public double Value;
            public bool Active;


            public PS(VResImage Source, double Hue, double Saturation, double Value, bool Active)
            {
                this.Source = Source;

                // Each amount is clamped to [-1, 1], and saturation and value below follow the
                // same pattern. For example, a Hue of 1.7 becomes 1, -3 becomes -1, and 0.25
                // passes through unchanged.
                if (Hue < -1)
                    this.Hue = -1;
                else if (Hue > 1) this.Hue = 1;
                else
                    this.Hue = Hue;

                if (Saturation < -1)
                    this.Saturation = -1;
                else if (Saturation > 1) this.Saturation = 1;
                else
                    this.Saturation = Saturation;

                if (Value < -1)
                    this.Value = -1;
                else if (Value > 1) this.Value = 1;
                else
                    this.Value = Value;

                this.Active = Active;
            }

            /// <summary>
            /// The text form lists the source, the active flag and the three already clamped
            /// amounts, printing "&lt;null&gt;" when no source is set.
            /// </summary>
            public override string ToString()
            {
                return string.Format("Adjust HSV: source:{0}, act.:{1}, H:{2}, S:{3}, V:{4}",
                    Source == null ? "<null>" : Source.ToString(),
                    Active.ToString(),
                    Hue.ToString(),
                    Saturation.ToString(),
                    Value.ToString()
                    );
            }

            /// <summary>
            /// Returns the same fixed label whatever the parameter values are.
            /// </summary>
            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Adjust HSV");
            }
        }

        /// <summary>
        /// Stateless generator. The private constructor leaves Singleton as the only instance, and
        /// that instance is what ValidateComponent2 passes to the manager.
        /// </summary>
        private class RG : IResourceGenerator
        {
            public static readonly RG Singleton = new RG();

            private RG()
            {
            }


            #region IResourceGenerator Members

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse,
                System.ValueType parameterSet, VDevice device)
            {
                // parameterSet must be this class's PS, since any other value makes this cast
                // throw outside the try block below.
                PS PS = (PS) parameterSet;

                AtalaImage ai = null;
                string name = "";
                // A missing or invalid source skips processing, so the resource below ends up
                // holding a null image and an empty name.
                if (PS.Source != null && PS.Source.IsValid)
                {
                    try
                    {
                        AtalaImage sourceAI = PS.Source.Value as AtalaImage;
                        // Amounts are scaled from [-1, 1] to [-100, 100]. A Saturation of 0.35 is
                        // passed as 35, and the clamped maximum of 1 as 100.
                        AdjustHslCommand ac =
                            new AdjustHslCommand(true, 100.0*PS.Hue, 100.0*PS.Saturation, 100.0*PS.Value);
                        // An in-place command would overwrite the image it is given, so the source
                        // is cloned and the clone is modified. Otherwise ApplyToImage returns a
                        // new image and the source is left untouched.
                        if (ac.InPlaceProcessing)
                        {
                            ai = (AtalaImage) sourceAI.Clone();
                            ac.ApplyToImage(ai);
                        }
                        else
                        {
                            ai = ac.ApplyToImage(sourceAI);
                        }

                        name = PS.Source.Name + " HSV";
                    }
                    catch (System.Exception ex)
                    {
                        // The exception is logged and swallowed. A failure before ai is assigned
                        // leaves ai null and name empty, so the caller still receives a resource,
                        // just without an image.
                        VLog.Error("ImageProcessing", "Adjust HSV filter failed.", ex);
                    }
                }

                // A resource handed in for reuse is refilled and returned. Only when none is given
                // is a new VResImage created with the manager.
                if (reuse != null)
                {
                    ((VResImage) reuse).SetImage(ai, name);
                    return reuse;
                }

                return new VResImage(manager, ai, name);
            }

            #endregion
        }

        /// <summary>
        /// Backing values for the public properties. Each is created with BGroup.Content, the group
        /// ValidateComponent2 checks before rebuilding the result.
        /// </summary>
        protected VSingle _Hue;
        protected VSingle _Saturation;
        protected VSingle _Value;
        protected VBoolean _Active;

        /// <summary>
        /// MinMax limits the editor to [-1, 1] in steps of 0.01, and PS clamps to the same range
        /// again when the value is used.
        /// </summary>
        [MinMax(-1.0f, 1.0f, 0.01f)]
        [Category("HSV"), DefaultValue(0.0f)]
        public float Hue
        {
            get { return _Hue.Value; }
            set { _Hue.SetValue(value); }
        }

        [MinMax(-1.0f, 1.0f, 0.01f)]
        [Category("HSV"), DefaultValue(0.0f)]
        public float Saturation
        {
            get { return _Saturation.Value; }
            set { _Saturation.SetValue(value); }
        }

        [MinMax(-1.0f, 1.0f, 0.01f)]
        [Category("HSV"), DefaultValue(0.0f)]
        public float Value
        {
            get { return _Value.Value; }
            set { _Value.SetValue(value); }
        }

        [Category("HSV"), DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }

        public FilterAdjustHSV(VSite site, string name)
            : base(site, name)
        {
            // All three amounts start at 0 and the filter starts active, matching the DefaultValue
            // attributes.
            _Hue = new VSingle(BGroup.Content, this, 0);
            _Saturation = new VSingle(BGroup.Content, this, 0);
            _Value = new VSingle(BGroup.Content, this, 0);
            _Active = new VBoolean(BGroup.Content, this, true);
        }

        /// <summary>
        /// Writes the base state, a version marker of 1, then the four values. Deserialize reads
        /// them back in exactly this order, so the two methods must change together.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Hue);
            serializer.Write(_Saturation);
            serializer.Write(_Value);
            serializer.Write(_Active);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            // Replaces the objects created by the constructor with the deserialized ones, in the
            // order Serialize wrote them.
            _Hue = (VSingle) deserializer.ReadObject();
            _Saturation = (VSingle) deserializer.ReadObject();
            _Value = (VSingle) deserializer.ReadObject();
            _Active = (VBoolean) deserializer.ReadObject();
        }

        /// <summary>
        /// Does nothing unless Content is among the groups being validated. In that case it
        /// refreshes _ImageResult and adds RenderAttribs to the returned flags.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Content) != 0)
            {
                if (_Active.Value)
                {
                    _ImageResult.Value = renderer.ResourceManager.GetResource(this, _ImageResult.Value, FilterAdjustHSV.RG.Singleton,
                        new PS(_ImageSource.Value, _Hue.Value, _Saturation.Value, _Value.Value, _Active.Value));
                }
                else
                {
                    // An inactive filter uses the source resource itself as its result, without
                    // calling the generator.
                    _ImageResult.Value = _ImageSource.Value;
                }
                groups |= BGroup.RenderAttribs;
            }

            return groups;
        }


        #region IManagedCategories Members

        public override bool CanCollapseContent
        {
            get { return true; }
        }

        public bool CanSort
        {
            get { return true; }
        }


        #endregion

        #region IManagedCategories Members

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        /// <summary>
        /// Category names in display order, starting with this filter's own category and its HSV
        /// settings.
        /// </summary>
        public string[] GetSortedCats()
        {
            return new string[] {"AdjustHSV", "HSV", "Image", "Asset"};
        }

        #endregion
    }
}
