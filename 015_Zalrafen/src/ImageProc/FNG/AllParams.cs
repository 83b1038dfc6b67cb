using System;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc.FNG {
    /// <summary>
    /// Parameters used for generating noise
    /// </summary>
    public class AllParams : ICustomTypeDescriptor,IManagedCategories, ICloneable, IVSerializable {
        /// <summary>
        /// Fields are internal and are written directly by Clone and Deserialize, so those paths
        /// skip the clamping and change notices in the property setters.
        /// </summary>
        internal NoiseType noiseType;
        internal float noiseWashAmount;
        internal bool noiseSeamless;
        internal float stateOctaves;
        internal float stateLacunarity;
        internal float statePersistence;
        internal float stateOffset;
        internal float stateGain;
        internal int stateSeed;
        internal int imageWidth;
        internal int imageHeight;
        internal bool imageAntialiasing;
        internal float imageAATreshold;
        internal float sampleOriginX;
        internal float sampleOriginY;
        internal float sampleWidth;
        internal float sampleHeight;
        internal bool sampleRandomOrigin;
        internal SimpleColorMap simpleColorMap;

        /// <summary>
        /// Explicit ICloneable implementation; it defers to the typed Clone so both paths return
        /// the same copy.
        /// </summary>
        object ICloneable.Clone() {
            return this.Clone();
        }

        /// <summary>
        /// Creates a deep copy of itself and returns that copy.
        /// </summary>
        /// <returns>
        /// The cloned object, as <see cref="AllParams"/>.
        /// </returns>
        public AllParams Clone() {
            AllParams p = new AllParams();

            p.noiseType = this.noiseType;
            p.noiseWashAmount = this.noiseWashAmount;
            p.noiseSeamless = this.noiseSeamless;
            p.stateLacunarity = this.stateLacunarity;
            p.stateOctaves = this.stateOctaves;
            p.stateOffset = this.stateOffset;
            p.stateSeed = this.stateSeed;
            p.statePersistence = this.statePersistence;
            p.stateGain = this.stateGain;
            p.imageWidth = this.imageWidth;
            p.imageHeight = this.imageHeight;
            p.imageAntialiasing = this.imageAntialiasing;
            p.imageAATreshold = this.imageAATreshold;
            p.sampleOriginX = this.sampleOriginX;
            p.sampleOriginY = this.sampleOriginY;
            p.sampleRandomOrigin = this.sampleRandomOrigin;
            p.sampleWidth = this.sampleWidth;
            p.sampleHeight = this.sampleHeight;
            // The colour map is cloned rather than shared, so editing the copy's map leaves this
            // instance untouched; every other field is a value type and copies by assignment. This
            // line throws if simpleColorMap is null.
            p.simpleColorMap = this.simpleColorMap.Clone();

            return p;
        }

        /// <summary>
        /// Get or set the type of noise to generate
        /// </summary>
        [Sort(10),DefaultValue(NoiseType.SmoothNoise), Category("Noise")]
        public NoiseType NoiseType {
            get {
                return noiseType;
            }
            set {
                // The notice is raised only on a real change, because GetProperties hides or shows
                // State properties by noise type and the grid has to rebuild its rows.
                if (noiseType != value) {
                    noiseType = value;
                    if (ModelChanged != null)
                        ModelChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Get or set the quantity of noise wash added to the generated image.
        /// Range is 0.0 - 1.0 where 0 is no wash and 1 is added white wash.
        /// </summary>
        [Sort(20), DefaultValue(0.0f), Category("Noise")]
        public float NoiseWashAmount {
            get {
                return noiseWashAmount;
            }
            set {
                noiseWashAmount = value;
            }
        }

        /// <summary>
        /// Get or set whether the generated image should be seamless
        /// </summary>
        [Sort(20), DefaultValue(true), Category("Image")]
        public bool Seamless {
            get {
                return noiseSeamless;
            }
            set {
                noiseSeamless = value;
            }
        }

        /// <summary>
        /// Get or set the state octaves value used when calculating fractals.
        /// </summary>
        [Sort(10),DefaultValue(6.0f), Category("State")]
        public float StateOctaves {
            get {
                return stateOctaves;
            }
            set {
                // Negative octave counts are clamped to zero here, matching FNGState.Octaves, so a
                // negative value never reaches the generator through this setter.
                if (value < 0) value = 0;
                stateOctaves = value;
            }
        }

        /// <summary>
        /// Get or set the state lacunarity value used when calculating fractals.
        /// </summary>
        [Sort(20),DefaultValue(2.3f), Category("State")]
        public float StateLacunarity {
            get {
                return stateLacunarity;
            }
            set {
                stateLacunarity = value;
            }
        }

        /// <summary>
        /// Get or set the state persistence value used when calculating fractals.
        /// </summary>
        [Sort(30),DefaultValue(0.55f), Category("State")]
        public float StatePersistence {
            get {
                return statePersistence;
            }
            set {
                statePersistence = value;
            }
        }

        /// <summary>
        /// Get or set the state offset value used when calculating fractals.
        /// </summary>
        [Sort(40),DefaultValue(0.0f), Category("State")]
        public float StateOffset {
            get {
                return stateOffset;
            }
            set {
                stateOffset = value;
            }
        }

        /// <summary>
        /// Get or set the state gain value used when calculating fractals.
        /// </summary>
        [Sort(50),DefaultValue(1.0f), Category("State")]
        public float StateGain {
            get {
                return stateGain;
            }
            set {
                stateGain = value;
            }
        }

        /// <summary>
        /// Get or set the state seed value used when calculating fractals.
        /// </summary>
        [Sort(0),DefaultValue(1), Category("State")]
        public int StateSeed {
            get {
                return stateSeed;
            }
            set {
                stateSeed = value;
            }
        }

        /// <summary>
        /// Returns an FNGState object containing the settings contained in this AllParam object.
        /// </summary>
        [Browsable(false)]
        public FNGState State {
            get {
                // A new FNGState is built on every read, so changes made to the returned object
                // never flow back into these settings.
                return new FNGState(this);
            }
        }

        /// <summary>
        /// Get or set the image width
        /// </summary>
        [Sort(10), Category("Image"), DefaultValue(256)]
        public int ImageWidth {
            get {
                return imageWidth;
            }
            set {
                imageWidth = value;
            }
        }

        /// <summary>
        /// Get or set the image height
        /// </summary>
        [Sort(11), DefaultValue(256), Category("Image")]
        public int ImageHeight {
            get {
                return imageHeight;
            }
            set {
                imageHeight = value;
            }
        }

        /// <summary>
        /// Get or set whether the image is antialiased or not
        /// </summary>
        [DefaultValue(false), Category("Image"),Browsable(false)]
        public bool ImageAntialiasing {
            get {
                return imageAntialiasing;
            }
            set {
                // Toggling antialiasing shows or hides ImageAATreshold in GetProperties, so the
                // change notice lets the grid refresh its rows.
                if (imageAntialiasing != value) {
                    imageAntialiasing = value;
                    if (ModelChanged != null)
                        ModelChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Get or set the threshold used when increasing sample count during anti-aliasing
        /// </summary>
        [DefaultValue(5.0f), Category("Image"),Browsable(false)]
        public float ImageAATreshold {
            get {
                return imageAATreshold;
            }
            set {
                imageAATreshold = value;
            }
        }

        /// <summary>
        /// Get or set the x-coordinate used as orgin when sampling the FNG state
        /// </summary>
        [DefaultValue(0.0f),Sort(4),Category("Sample")]
        public float SampleOriginX {
            get {
                return sampleOriginX;
            }
            set {
                sampleOriginX = value;
            }
        }

        /// <summary>
        /// Get or set the y-coordinate used as orgin when sampling the FNG state
        /// </summary>
        [DefaultValue(0.0f),Sort(5),Category("Sample")]
        public float SampleOriginY {
            get {
                return sampleOriginY;
            }
            set {
                sampleOriginY = value;
            }
        }

        /// <summary>
        /// Get or set the sample width, sample height is used as well
        /// to determine the distance the sampling grid is moved away
        /// from the point of origin
        /// </summary>
        [Category("Sample"),DefaultValue(2.0f),Sort(1)]
        public float SampleWidth {
            get {
                return sampleWidth;
            }
            set {
                sampleWidth = value;
            }
        }

        /// <summary>
        /// Get or set the sample height, sample width is used as well
        /// to determine the distance the sampling grid is moved away
        /// from the point of origin
        /// </summary>
        [Category("Sample"),DefaultValue(2.0f),Sort(2)]
        public float SampleHeight {
            get {
                return sampleHeight;
            }
            set {
                sampleHeight = value;
            }
        }

        /// <summary>
        /// Get or set whether the point of origin should be chosen randomly
        /// or preset by the SampleOriginX and SampleOriginY.
        /// </summary>
        [Sort(3),Category("Sample"),DefaultValue(false)]
        public bool SampleRandomOrigin {
            get {
                return sampleRandomOrigin;
            }
            set {
                // Toggling random origin shows or hides SampleOriginX and SampleOriginY in
                // GetProperties, so the change notice is raised only when the value really flips.
                if (sampleRandomOrigin != value) {
                    sampleRandomOrigin = value;
                    if (ModelChanged != null)
                        ModelChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Get or set the SimpleColorMap object use when generating the image from the noise.
        /// </summary>
        [VExpandable(true, true),Category("Colors")]
        public SimpleColorMap ColorMap {
            get {
                return simpleColorMap;
            }
            set {
                simpleColorMap = value;
            }
        }

        #region Constructor
        /// <summary>
        /// Create a new AllParams object and initialize it with default values
        /// </summary>
        public AllParams() {
            //setup defaults
            foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(this, true)) {
                // Each writable property is reset to its DefaultValue attribute, so the attributes
                // double as the initial values; for example ImageWidth and ImageHeight start at
                // 256 and StateLacunarity at 2.3. ColorMap has no DefaultValue and is assigned
                // directly below.
                if (!prop.IsReadOnly) {
                    prop.ResetValue(this);
                }
            }

            // Assigned after the reset loop so the colour map always ends up as a fresh instance,
            // whatever the loop did with the ColorMap property.
            simpleColorMap = new SimpleColorMap();
        }
        #endregion

        #region Events
        /// <summary>
        /// Event raised when the model changes
        /// </summary>
        public event EventHandler ModelChanged;
        #endregion

        #region Virtual ICustomTypeDescriptor implementation
        TypeConverter ICustomTypeDescriptor.GetConverter() {
            return TypeDescriptor.GetConverter(this, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents() {
            return TypeDescriptor.GetEvents(this, true);
        }

        String ICustomTypeDescriptor.GetComponentName() {
            return TypeDescriptor.GetComponentName(this, true);
        }

        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) {
            return this;
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes() {
            return TypeDescriptor.GetAttributes(this, true);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes) {
            // The final true argument asks for the default descriptors and skips this custom
            // descriptor, which would otherwise call back into this method without end.
            PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(this, attributes, true);
            PropertyDescriptorCollection newc = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
            foreach (PropertyDescriptor pd in pdc) {
                // Properties are filtered by the current state, so the grid lists only settings
                // that apply. Only NoiseType, ImageAntialiasing and SampleRandomOrigin raise
                // ModelChanged, and those are the fields the filter reads.
                switch (pd.Name) {
                    case "StatePersistence":
                    case "StateLacunarity":
                    case "StateOctaves":
                        // Smooth noise takes no octaves, lacunarity or persistence, so those three
                        // rows are hidden for it.
                        if (noiseType == NoiseType.SmoothNoise)
                            continue;
                        break;
                    case "StateGain":
                        // Gain is shown for Ridged noise only, while offset is shown for both
                        // Ridged and Hetero.
                        if (noiseType != NoiseType.Ridged)
                            continue;
                        break;
                    case "StateOffset":
                        if (noiseType != NoiseType.Ridged && noiseType != NoiseType.Hetero)
                            continue;
                        break;
                    case "SampleOriginX":
                    case "SampleOriginY":
                        if (sampleRandomOrigin)
                            continue;
                        break;
                    case "ImageAATreshold":
                        if (!imageAntialiasing)
                            continue;
                        break;
                }

                // Properties not named in the switch, or whose condition allows them, always pass
                // through unchanged.
                newc.Add(pd);
            }
            return newc;
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() {
            // Forwarding null as the attribute filter makes the parameterless call use the same
            // state-based filtering.
            return ((ICustomTypeDescriptor)this).GetProperties(null);
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType) {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        string ICustomTypeDescriptor.GetClassName() {
            return TypeDescriptor.GetClassName(this, true);
        }
        #endregion

        #region Overrided methods
        /// <summary>
        /// Needed override of ToString to avoid null value warning.
        /// </summary>
        /// <returns>
        /// Empty String
        /// </returns>
        public override string ToString() {
            // An empty string keeps the grid from showing the type name as this object's text when
            // it is expanded inside another grid.
            return "";
        }

        /// <summary>
        /// Overrided to avoid non-override warning.
        /// </summary>
        /// <returns>
        /// Easily calculated hash code
        /// </returns>
        public override int GetHashCode() {
            // Built from a few fields only, so objects that are Equal always hash alike, while
            // unequal objects may still collide. Throws if simpleColorMap is null.
            return (int)noiseType + imageWidth + imageHeight + simpleColorMap.GetHashCode();
        }

        /// <summary>
        /// Check to see if an object equals this instance.
        /// </summary>
        /// <param name="obj">The object to compare to</param>
        /// <returns>True if objects are equal, otherwise false.</returns>
        public override bool Equals(object obj) {
            AllParams ap = obj as AllParams;

            // Floats are compared exactly, so values that differ only by rounding count as
            // different. The colour map is compared with Equals rather than by reference.
            return (ap != null &&
                ap.noiseType == noiseType && 
                ap.noiseWashAmount == noiseWashAmount && 
                ap.noiseSeamless == noiseSeamless && 
                ap.stateOctaves == stateOctaves && 
                ap.stateLacunarity == stateLacunarity && 
                ap.statePersistence == statePersistence && 
                ap.stateOffset == stateOffset && 
                ap.stateGain == stateGain && 
                ap.stateSeed == stateSeed && 
                ap.imageWidth == imageWidth && 
                ap.imageHeight == imageHeight && 
                ap.imageAntialiasing == imageAntialiasing && 
                ap.imageAATreshold == imageAATreshold && 
                ap.sampleOriginX == sampleOriginX && 
                ap.sampleOriginY == sampleOriginY && 
                ap.sampleWidth == sampleWidth && 
                ap.sampleHeight == sampleHeight && 
                ap.sampleRandomOrigin == sampleRandomOrigin && 
                ap.simpleColorMap.Equals(simpleColorMap));
        }
        #endregion

        #region IManagedCategories Members

        bool IManagedCategories.CanSort {
            get { return true; }
        }

        string[] IManagedCategories.GetSortedCats() {
            // Gives the display order of categories in the grid. "Color" here does not match the
            // "Colors" category that ColorMap uses.
            return new string[] { "Image", "Noise", "Sample", "State", "Color" };
        }

        /// <summary>
        /// Null means no category starts collapsed.
        /// </summary>
        string[] IManagedCategories.GetDefaultCollapsed() { return null; }

        #endregion

        #region IVSerializable Members

        /// <summary>
        /// Serialize data to a serializer.
        /// </summary>
        /// <param name="serializer">The serializer used to serialize this object.</param>
        /// <param name="context">Context info, currently not used.</param>
        public void Serialize(ISerializer serializer, StreamingContext context) {
            // The write order must match Deserialize exactly, field by field; adding a field means
            // raising the version and handling the older layout when reading.
            serializer.WriteVersion(1);
            serializer.Write((int)noiseType);
            serializer.Write(noiseWashAmount);
            serializer.Write(noiseSeamless);
            serializer.Write(stateOctaves);
            serializer.Write(stateLacunarity);
            serializer.Write(statePersistence);
            serializer.Write(stateOffset);
            serializer.Write(stateGain);
            serializer.Write(stateSeed);
            serializer.Write(imageWidth);
            serializer.Write(imageHeight);
            serializer.Write(imageAntialiasing);
            serializer.Write(imageAATreshold);
            serializer.Write(sampleOriginX);
            serializer.Write(sampleOriginY);
            serializer.Write(sampleWidth);
            serializer.Write(sampleHeight);
            serializer.Write(sampleRandomOrigin);
            serializer.Write(simpleColorMap);
        }

        /// <summary>
        /// Deserialize data from a deserializer.
        /// </summary>
        /// <param name="deserializer">The deserializer used to deserialize this object.</param>
        /// <param name="context">Context info, currently not used.</param>
        public void Deserialize(IDeserializer deserializer, StreamingContext context) {
            deserializer.ReadVersion(1);
            // Fields are read back in the same order Serialize wrote them and go straight into the
            // fields, so no ModelChanged notice is raised and the octave clamp is not applied.
            noiseType = (NoiseType)deserializer.ReadInt32();
            noiseWashAmount = deserializer.ReadSingle();
            noiseSeamless = deserializer.ReadBoolean();
            stateOctaves = deserializer.ReadSingle();
            stateLacunarity = deserializer.ReadSingle();
            statePersistence = deserializer.ReadSingle();
            stateOffset = deserializer.ReadSingle();
            stateGain = deserializer.ReadSingle();
            stateSeed = deserializer.ReadInt32();
            imageWidth = deserializer.ReadInt32();
            imageHeight = deserializer.ReadInt32();
            imageAntialiasing = deserializer.ReadBoolean();
            imageAATreshold = deserializer.ReadSingle();
            sampleOriginX = deserializer.ReadSingle();
            sampleOriginY = deserializer.ReadSingle();
            sampleWidth = deserializer.ReadSingle();
            sampleHeight = deserializer.ReadSingle();
            sampleRandomOrigin = deserializer.ReadBoolean();
            // The colour map is read as an object and cast, so a stream holding some other type
            // fails with InvalidCastException.
            simpleColorMap = (SimpleColorMap)deserializer.ReadObject();
        }

        #endregion
    }
}
