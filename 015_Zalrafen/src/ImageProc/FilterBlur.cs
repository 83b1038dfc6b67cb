/*
 * Produces a blurred copy of the node's source image using Atalasoft's BlurCommand, configured by
 * an intensity and a matrix size. FilterBlurBase adds no state, only its own version marker in
 * serialization, and both blur filters derive from it. On Content validation FilterBlur builds a
 * PS from its settings and requests the result from the renderer's resource manager through the RG
 * singleton. RG clones the source when the command works in place, logs any failure, and refills
 * or creates a VResImage. When Active is off, the source is passed through unchanged.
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


    #region FilterBlurBase

    [VToolBoxItem("Blur", "Blur", "Icons.BlurBase.png", "Zalrafen.Nodes.Design", BaseItem = typeof (FilterBase))]
    [Category("Texture")]
    [ClassIcon("Icons.BlurBase.png", "Zalrafen.Nodes.Design")]
    public class FilterBlurBase : FilterBase
    {
        public FilterBlurBase(VSite site, string name)
            : base(site, name)
        {
        }

        /// <summary>
        /// Writes only a version marker of 1 after the base state. Each derived blur's data follows
        /// this marker, so Deserialize must read the marker at the same point.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }
    }

    #endregion

    #region FilterBlur

    [VToolBoxItem("Simple Blur", "Blur", "Icons.SimpleBlur.png", "Zalrafen.Nodes.Design", BaseItem = typeof (FilterBlurBase),
        ParentItem = typeof (FilterBase))]
    [Category("Texture")]
    [ClassIcon("Icons.SimpleBlur.png", "Zalrafen.Nodes.Design")]
    public class FilterBlur : FilterBlurBase, IManagedCategories
    {
        /// <summary>
        /// Snapshot of the blur settings for the generator. The constructor normalises intensity
        /// and size so RG can pass them straight to BlurCommand.
        /// </summary>
        private struct PS : IResourceMessage
        {
            public VResImage Source;
            public double Intensity;
            public int Size;
            public bool Active;


            public PS(VResImage Source, double Intensity, int Size, bool Active)
            {
                this.Source = Source;

                // Intensity is clamped to [0, 100]: 130 becomes 100, -5 becomes 0, and 42.5 passes
                // through unchanged.
                if (Intensity < 0)
                    Intensity = 0;
                else if (Intensity > 100) Intensity = 100;
                this.Intensity = Intensity;

                // Size is clamped to [3, 15] and then made odd by setting its low bit. For
                // example, 2 becomes 3, 8 becomes 9, 14 becomes 15, and 9 stays 9. Because both
                // bounds are odd, the bit set never pushes the result past 15.
                if (Size < 3)
                    Size = 3;
                else if (Size > 15) Size = 15;
                Size |= 1;
                this.Size = Size;

                this.Active = Active;
            }

            public override string ToString()
            {
                return string.Format("Simple Blur: source:{0}, act.:{1}, mtrxSize:{2}, intens.:{3}",
                    Source == null ? "<null>" : Source.ToString(),
                    Active.ToString(),
                    Size.ToString(),
                    Intensity.ToString()
                    );
            }

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Image Processing: Simple Blur");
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
                // The cast sits outside the try block, so a parameter set of another type throws
                // here rather than being logged.
                PS PS = (PS) parameterSet;

                AtalaImage ai = null;
                string name = "";
                if (PS.Source != null && PS.Source.IsValid)
                {
                    try
                    {
                        AtalaImage sourceAI = PS.Source.Value as AtalaImage;
                        // The clamped intensity and the odd size from PS are passed to BlurCommand
                        // unchanged.
                        BlurCommand bc = new BlurCommand(PS.Intensity, PS.Size);
                        // An in-place command would modify the source image itself, so a clone
                        // receives the blur. Otherwise a new image is returned and the source is
                        // not touched.
                        if (bc.InPlaceProcessing)
                        {
                            ai = (AtalaImage) sourceAI.Clone();
                            bc.ApplyToImage(ai);
                        }
                        else
                        {
                            ai = bc.ApplyToImage(sourceAI);
                        }

                        name = PS.Source.Name + " Blur";
                    }
                    catch (System.Exception ex)
                    {
                        // The exception is logged and not rethrown. A failure before ai is
                        // assigned yields a resource with a null image and an empty name.
                        VLog.Error("ImageProcessing", "Simple Blur filter failed.", ex);
                    }
                }

                // An existing resource is refilled and returned. Only without one is a new
                // VResImage created for the manager.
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
        /// Created with BGroup.Content, the group whose validation triggers regeneration in
        /// ValidateComponent2.
        /// </summary>
        protected VSingle _Intensity;
        protected VInt32 _Size;
        protected VBoolean _Active;

        [MinMax(0.0f, 100.0f, 0.1f)]
        [Category("Blur"), DefaultValue(100.0f)]
        public float Intensity
        {
            get { return _Intensity.Value; }
            set { _Intensity.SetValue(value); }
        }

        /// <summary>
        /// The editor range 3 to 15 admits even sizes, which PS raises to the next odd number
        /// before use.
        /// </summary>
        [MinMax(3, 15)]
        [Category("Blur"), DefaultValue(9)]
        public int Size
        {
            get { return _Size.Value; }
            set { _Size.SetValue(value); }
        }

        [Category("Blur"), DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }

        public FilterBlur(VSite site, string name)
            : base(site, name)
        {
            // Defaults are intensity 100, size 9 and active, matching the DefaultValue attributes.
            _Intensity = new VSingle(BGroup.Content, this, 100);
            _Size = new VInt32(BGroup.Content, this, 9);
            _Active = new VBoolean(BGroup.Content, this, true);
        }

        /// <summary>
        /// After FilterBlurBase's marker comes a second version marker of 1, then intensity, size
        /// and active. Deserialize reads them in the same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Intensity);
            serializer.Write(_Size);
            serializer.Write(_Active);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Intensity = (VSingle) deserializer.ReadObject();
            _Size = (VInt32) deserializer.ReadObject();
            _Active = (VBoolean) deserializer.ReadObject();
        }

        /// <summary>
        /// Only a Content change triggers work. The result is either generated or taken from the
        /// source, and RenderAttribs is added to the returned flags.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Content) != 0)
            {
                if (_Active.Value)
                {
                    _ImageResult.Value = renderer.ResourceManager.GetResource(this, _ImageResult.Value, FilterBlur.RG.Singleton,
                        new PS(_ImageSource.Value, _Intensity.Value, _Size.Value, _Active.Value));
                }
                else
                {
                    // When inactive, the source resource object is reused as the result and no
                    // blur is computed.
                    _ImageResult.Value = _ImageSource.Value;
                }
                groups |= BGroup.RenderAttribs;
            }

            return groups;
        }

        public override bool CanCollapseContent
        {
            get { return true; }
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
        /// Category names in display order, starting with the Blur settings.
        /// </summary>
        public string[] GetSortedCats()
        {
            return new string[] {"Blur", "Image", "Asset"};
        }

        #endregion
    }

    #endregion
}
