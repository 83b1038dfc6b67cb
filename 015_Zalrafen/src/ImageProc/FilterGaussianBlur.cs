/*
 * Produces a Gaussian-blurred copy of the node's source image using Atalasoft's
 * BlurGaussianCommand, controlled by a single sigma. On Content validation the node wraps the
 * source and sigma in a PS and asks the renderer's resource manager for the result through the RG
 * singleton. RG clones the source when the command works in place, logs any failure, and refills
 * or creates a VResImage. When Active is off, the source is passed through. Serialization follows
 * FilterBlurBase's marker with its own version marker and fields.
 */
namespace Zalrafen.ImageProc
{
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using Atalasoft.Imaging;
    using Atalasoft.Imaging.ImageProcessing.Filters;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;


    [VToolBoxItem("Gaussian Blur", "GaussBlur", "Icons.GaussianBlur.png", "Zalrafen.Nodes.Design",
        BaseItem = typeof (FilterBlurBase), ParentItem = typeof (FilterBase))]
    [Category("Texture")]
    [ClassIcon("Icons.GaussianBlur.png", "Zalrafen.Nodes.Design")]
    public class FilterGaussianBlur : FilterBlurBase, IManagedCategories
    {
        /// <summary>
        /// Parameter snapshot read by GenerateResource instead of the node's live fields.
        /// </summary>
        private struct PS : IResourceMessage
        {
            public VResImage Source;
            public double Sigma;
            public bool Active;


            public PS(VResImage Source, double Sigma, bool Active)
            {
                this.Source = Source;

                // Only a lower bound is applied here: a sigma at or below 0.1, such as 0 or -2,
                // becomes 0.1. Larger values are not capped in this struct.
                if (Sigma <= 0.1)
                    Sigma = 0.1;

                this.Sigma = Sigma;

                this.Active = Active;
            }

            public override string ToString()
            {
                return string.Format("Gaussian Blur: source:{0}, act.:{1}, sigma:{2}",
                    Source == null ? "<null>" : Source.ToString(),
                    Active.ToString(),
                    Sigma.ToString()
                    );
            }

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Gaussian Blur");
            }
        }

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
                // This cast is outside the try block, so an unexpected parameter type throws
                // instead of being logged.
                PS PS = (PS) parameterSet;

                AtalaImage ai = null;
                string name = "";
                if (PS.Source != null && PS.Source.IsValid)
                {
                    try
                    {
                        AtalaImage sourceAI = PS.Source.Value as AtalaImage;
                        // The command is configured from sigma alone, so sigma is the only blur
                        // setting carried in PS.
                        BlurGaussianCommand bc = new BlurGaussianCommand(PS.Sigma);
                        // In-place processing would alter the source image, so the blur is applied
                        // to a clone. A non-in-place command returns a fresh image instead.
                        if (bc.InPlaceProcessing)
                        {
                            ai = (AtalaImage) sourceAI.Clone();
                            bc.ApplyToImage(ai);
                        }
                        else
                        {
                            ai = bc.ApplyToImage(sourceAI);
                        }

                        name = PS.Source.Name + " Gaussian Blur";
                    }
                    catch (System.Exception ex)
                    {
                        // The exception is logged and swallowed. A failure before ai is assigned
                        // leaves the resource with a null image and an empty name.
                        VLog.Error("ImageProcessing", "Gaussian Blur filter failed.", ex);
                    }
                }

                // A resource passed for reuse is refilled and returned. Otherwise a new VResImage
                // is created.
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
        /// Both values are created with BGroup.Content, whose validation regenerates the result.
        /// </summary>
        protected VSingle _Sigma;
        protected VBoolean _Active;

        /// <summary>
        /// The editor range is 0.1 to 20 in steps of 0.1, and PS separately enforces the 0.1
        /// minimum.
        /// </summary>
        [MinMax(0.1f, 20.0f, 0.1f)]
        [Category("GaussianBlur"), DefaultValue(1.0f)]
        public float Sigma
        {
            get { return _Sigma.Value; }
            set { _Sigma.SetValue(value); }
        }

        [Category("GaussianBlur"), DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }

        public FilterGaussianBlur(VSite site, string name)
            : base(site, name)
        {
            // Sigma starts at 1 and the filter starts active, as the DefaultValue attributes
            // state.
            _Sigma = new VSingle(BGroup.Content, this, 1);
            _Active = new VBoolean(BGroup.Content, this, true);
        }

        /// <summary>
        /// Writes a version marker of 1 followed by sigma and active. Deserialize must read them in
        /// this same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Sigma);
            serializer.Write(_Active);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            // Replaces the constructor's objects with the deserialized ones, in the order
            // Serialize wrote them.
            _Sigma = (VSingle) deserializer.ReadObject();
            _Active = (VBoolean) deserializer.ReadObject();
        }

        /// <summary>
        /// Acts only when Content is among the groups being validated, then adds RenderAttribs to
        /// the returned flags.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Content) != 0)
            {
                if (_Active.Value)
                {
                    _ImageResult.Value = renderer.ResourceManager.GetResource(this, _ImageResult.Value, FilterGaussianBlur.RG.Singleton,
                        new PS(_ImageSource.Value, _Sigma.Value, _Active.Value));
                }
                else
                {
                    // When inactive, the source resource itself becomes the result and the
                    // generator is not called.
                    _ImageResult.Value = _ImageSource.Value;
                }
                groups |= BGroup.RenderAttribs;
            }

            return groups;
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

        public override bool CanCollapseContent
        {
            get { return true; }
        }

        /// <summary>
        /// Category names in display order, starting with the Gaussian blur settings.
        /// </summary>
        public string[] GetSortedCats()
        {
            return new string[] {"GaussianBlur", "Image", "Asset"};
        }

        #endregion
    }
}
