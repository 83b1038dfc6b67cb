/*
 * Holds every setting of a fractal noise texture (noise kind, fractal state, output size, sample
 * window and colour map) and presents it to a property grid. The constructor resets each writable
 * property to its DefaultValue, so those attributes are the real starting values. Through
 * ICustomTypeDescriptor, GetProperties hides the settings that the current noise type,
 * random-origin flag or antialiasing flag make irrelevant. The setters of those three flags raise
 * ModelChanged, the only change notification the class sends. Clone, Equals and the versioned
 * Serialize/Deserialize pair each cover the same eighteen fields plus the colour map, and FNGState
 * carries the six fractal values on to a generator.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc.FNG
{
	public class AllParams : ICustomTypeDescriptor, IManagedCategories, ICloneable, IVSerializable
	{
		#region ICloneable Members
		
		object ICloneable.Clone()
		{
			return this.Clone();
		}
		
		/// <summary>
		/// Copies the eighteen value fields one by one and copies the colour map through its own
		/// Clone, so the copy can be edited without touching the source. ModelChanged subscribers
		/// are not carried over, so the clone starts with none. A new field has to be added here,
		/// in Equals and in both serialization methods to keep them aligned.
		/// </summary>
		public AllParams Clone()
		{	
			AllParams retVal = new AllParams();
			
			retVal.noiseType = noiseType;
			retVal.noiseWashAmount = noiseWashAmount;
			retVal.noiseSeamless = noiseSeamless;
			
			retVal.stateLacunarity = stateLacunarity;
			retVal.stateOctaves = stateOctaves;
			retVal.stateOffset = stateOffset;
			retVal.stateSeed = stateSeed;
			retVal.statePersistence = statePersistence;
			retVal.stateGain = stateGain;
			
			retVal.imageWidth = imageWidth;
			retVal.imageHeight = imageHeight;
			retVal.imageAntialiasing = imageAntialiasing;
			retVal.imageAATreshold = imageAATreshold;
			
			retVal.sampleOriginX = sampleOriginX;
			retVal.sampleOriginY = sampleOriginY;
			retVal.sampleRandomOrigin = sampleRandomOrigin;
			retVal.sampleWidth = sampleWidth;
			retVal.sampleHeight = sampleHeight;
			
			retVal.simpleColorMap = (simpleColorMap != null) ? simpleColorMap.Clone() : null;			
			
			return retVal;
		}
		
		#endregion
		
		#region Noise (TreeView)

		/// <summary>
		/// Backing fields are internal. Deserialize and TextureGenerator's PS read or write them
		/// directly, which skips the setter clamp and ModelChanged.
		/// </summary>
		internal NoiseType noiseType;
		internal float noiseWashAmount;
		/// <summary>
		/// The initializer is overwritten when the constructor resets Seamless to its
		/// DefaultValue(true), so a new instance starts out seamless.
		/// </summary>
		internal bool noiseSeamless = false;

		/// <summary>
		/// Raises ModelChanged only on a real change, because GetProperties filters the State
		/// settings on this value.
		/// </summary>
		[VCategory("Noise")]
		[DefaultValue(NoiseType.SmoothNoise)]
		[Sort(10)]
		public NoiseType NoiseType {
			get { return noiseType; }
			set {
				if (noiseType != value) {
					noiseType = value;
					if (ModelChanged != null) ModelChanged(this,EventArgs.Empty);		
				}
			}
		}
		/// <summary>
		/// Sets the field without raising ModelChanged, since GetProperties does not depend on it.
		/// NoiseData adds a washed generator layer whenever this is non-zero.
		/// </summary>
		[VCategory("Noise")]
		[DefaultValue(0.0f)]
		[Sort(20)]
		public float NoiseWashAmount {
			get {
				return noiseWashAmount;
			}
			set {
				noiseWashAmount = value;
			}
		}
		/// <summary>
		/// Listed under the Image category although its field sits with the noise settings. When
		/// true, NoiseData wraps the generator in a seamless layer.
		/// </summary>
		[VCategory("Image")]
		[DefaultValue(true)]
		[Sort(20)]
		public bool Seamless {
			get {
				return noiseSeamless;
			}
			set {
				noiseSeamless = value;
			}
		}
				
		#endregion

		#region State (TreeView)
		
		internal float stateOctaves;
		internal float stateLacunarity;
		internal float statePersistence;
		internal float stateOffset;
		internal float stateGain;
		internal int stateSeed;

		[VCategory("State")]
		[DefaultValue(6.0f)]
		[Sort(10)]
		public float StateOctaves { 
			get { return stateOctaves; } 
			// Negative octave counts are clamped to 0, e.g. -3 is stored as 0. FNGState.Octaves
			// repeats the same clamp.
			set { if (value < 0) { value = 0; } stateOctaves = value; }
		}

		[VCategory("State")]
		[DefaultValue(2.3f)]		
		[Sort(20)]
		public float StateLacunarity { 
			get { return stateLacunarity; } 
			set { stateLacunarity = value; }
		}

		[VCategory("State")]
		[DefaultValue(0.55f)]
		[Sort(30)]
		public float StatePersistence { 
			get { return statePersistence; } 
			set { statePersistence = value; }
		}
		[VCategory("State")]
		[DefaultValue(0.0f)]
		[Sort(40)]
		public float StateOffset { 
			get { return stateOffset; } 
			set { stateOffset = value; }
		}
		[VCategory("State")]
		[DefaultValue(1.0f)]
		[Sort(50)]
		public float StateGain { 
			get { return stateGain; } 
			set { stateGain = value; }
		}
		[VCategory("State")]
		[DefaultValue(1)]
		[Sort(0)]
		public int StateSeed {
			get { return stateSeed; } 
			set { stateSeed = value; }
		}
		
		/// <summary>
		/// Builds a new FNGState on every read, so changes to the returned object never feed back
		/// into these fields.
		/// </summary>
		[Browsable(false)]
		public FNGState State {
			get {
				return new FNGState(this);
			}
		}
				
		#endregion	State Tab
				
		#region Image (TreeView)

		internal int imageWidth;
		internal int imageHeight;
		internal bool imageAntialiasing = false;
		internal float imageAATreshold = 5.0f;

		[VCategory("Image")]
		[DefaultValue(256)]
		[Sort(10)]
		public int ImageWidth {
			get { return imageWidth; }
			set { imageWidth = value; }
		}

		[VCategory("Image")]
		[DefaultValue(256)]
		[Sort(11)]
		public int ImageHeight {
			get { return imageHeight; }
			set { imageHeight = value; }
		}
		/// <summary>
		/// Hidden from the grid by Browsable(false), yet it still raises ModelChanged because
		/// GetProperties shows ImageAATreshold only while this is true.
		/// </summary>
		[Browsable(false)]
		[VCategory("Image")]
		[DefaultValue(false)]	
		public bool ImageAntialiasing {
			get { return imageAntialiasing; }
			set {
				if (imageAntialiasing != value) {
					imageAntialiasing = value;
					if (ModelChanged != null) ModelChanged(this,EventArgs.Empty);
				}
			}
		}
		[Browsable(false)]
		[VCategory("Image")]
		[DefaultValue(5.0f)]	
		public float ImageAATreshold {
			get { return imageAATreshold; }
			set { imageAATreshold = value; }
		}
				
		#endregion Image Tab

		#region Sample (TreeView)
		
		internal float sampleOriginX;
		internal float sampleOriginY;
		internal float sampleWidth;
		internal float sampleHeight;
		internal bool sampleRandomOrigin = false;

		[VCategory("Sample")]
		[DefaultValue(0.0f)]
		[Sort(4)]
		public float SampleOriginX {
			get { return sampleOriginX; }
			set { sampleOriginX = value; }
		}

		[VCategory("Sample")]
		[DefaultValue(0.0f)]
		[Sort(5)]
		public float SampleOriginY {
			get { return sampleOriginY; }
			set { sampleOriginY = value; }
		}

		[VCategory("Sample")]
		[DefaultValue(2.0f)]
		[Sort(1)]
		public float SampleWidth {
			get { return sampleWidth; }
			set { sampleWidth = value; }
		}

		[VCategory("Sample")]
		[DefaultValue(2.0f)]
		[Sort(2)]
		public float SampleHeight {
			get { return sampleHeight; }
			set { sampleHeight = value; }
		}
		
		/// <summary>
		/// Raises ModelChanged on change because GetProperties hides SampleOriginX and
		/// SampleOriginY while this is true. NoiseData then overwrites both origins with random
		/// values.
		/// </summary>
		[VCategory("Sample")]
		[DefaultValue(false)]
		[Sort(3)]
		public bool SampleRandomOrigin {
			get { return sampleRandomOrigin; }
			set {
				if (sampleRandomOrigin != value) {
					sampleRandomOrigin = value;
					if (ModelChanged != null) ModelChanged(this,EventArgs.Empty);
				}
			}
		}


		#endregion Sample Tab

		#region Color Tab (SimpleColorMap)
		
		internal SimpleColorMap simpleColorMap;
		
		[VCategory("Colors")]
		[VExpandable(true,true)]
		public SimpleColorMap ColorMap { 
			get { return simpleColorMap; } 
			set { simpleColorMap = value; }
		}
		
		#endregion
		
		/// <summary>
		/// TypeDescriptor.GetProperties(this, true) bypasses this class's own filtering, so every
		/// property is reset, including ones that are currently hidden. ResetValue applies each
		/// DefaultValue through the setter, e.g. StateOctaves becomes 6 and ImageWidth 256. The
		/// read-only State is skipped by the IsReadOnly check. ModelChanged has no subscribers yet,
		/// so these setters raise nothing.
		/// </summary>
		public AllParams()
		{
			foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(this, true)) {
				if (!property.IsReadOnly) property.ResetValue(this);
			}			
			simpleColorMap = new SimpleColorMap();
		}
		
		#region Events
		
		/// <summary>
		/// Raised only by NoiseType, ImageAntialiasing and SampleRandomOrigin, and only when their
		/// value actually changes.
		/// </summary>
		public event EventHandler ModelChanged;
		
		#endregion

		#region ICustomTypeDescriptor Regeln

		// #2 the converer used by the propertyGrid
		TypeConverter ICustomTypeDescriptor.GetConverter()
		{
			return TypeDescriptor.GetConverter( this, true );
		}

		// #5 the events which are visible for the property grid
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
		{
			return TypeDescriptor.GetEvents( this, attributes, true );
		}

		// #3 the events which are visible for the property grid
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
		{
			return TypeDescriptor.GetEvents( this, true );
		}

		// #1 the component name (visible in the upper combo box)
		string ICustomTypeDescriptor.GetComponentName()
		{
			return TypeDescriptor.GetComponentName( this, true );
		}

		// #9 whose the owner of a property (normally the object itself, not a owner of the object)
		object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
		{
			return this;
		}

		// #2 the attributes of the object
		AttributeCollection ICustomTypeDescriptor.GetAttributes()
		{
			return TypeDescriptor.GetAttributes( this, true );
		}

		// #4 here the properties are determined and those not relevant for the current settings are hidden
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
		{
			// Passing true skips this class's own descriptor, so the base list comes from
			// reflection instead of calling back into this method.
			PropertyDescriptorCollection pds = (attributes == null || attributes.Length == 0) ?
				TypeDescriptor.GetProperties(this, true)						// Without Categorization!
				: TypeDescriptor.GetProperties(this, attributes, true);			// Without Categorization!


			// filter properties
			PropertyDescriptorCollection retVal = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
			// Each descriptor is kept unless its setting is irrelevant now. E.g. with
			// NoiseType.FBM the grid shows Octaves, Lacunarity, Persistence and Offset but not
			// Gain; with Ridged it shows Gain and hides Offset. With SmoothNoise it hides Octaves,
			// Lacunarity and Persistence.
			foreach (PropertyDescriptor pd in pds) {
				switch (pd.Name) {
					case "StatePersistence":
					case "StateLacunarity":
					case "StateOctaves":
						// continue skips the Add below; break falls through to it.
						if (noiseType == NoiseType.SmoothNoise) continue; break;
					case "StateGain": 
						if (noiseType != NoiseType.Ridged) continue; break;
					case "StateOffset":
						if (noiseType == NoiseType.Ridged || noiseType == NoiseType.Hetero) continue; break;
					case "SampleOriginX":
					case "SampleOriginY":
						if (sampleRandomOrigin) continue; break;
					case "ImageAATreshold" : if (imageAntialiasing == false) continue; break;
					default: break; 
				}
				retVal.Add(pd);
			}
			return retVal;
		}

		// #3 here the properties are determinded ( similar to GetProperties(Attribute[] attributes) )
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
		{
			// Forwards null to the filtering overload, which then starts from the full reflected
			// list before hiding entries.
			return ((ICustomTypeDescriptor)this).GetProperties( null );
		}

		// #7 the editor of the object (similar to GetConverter() )
		object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
		{
			return TypeDescriptor.GetEditor( this, editorBaseType, true );
		}

		// #6 the default property of the object (visible in the propertygrid)
		PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
		{
			return TypeDescriptor.GetDefaultProperty( this, true );
		}

		// #8 the default event of an object -> I think it is used for the "Event View" in the PropertyGrid (in this case it is not relevant)
		EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
		{
			return TypeDescriptor.GetDefaultEvent( this, true );
		}

		// #4 the class name of the object
		string ICustomTypeDescriptor.GetClassName()
		{
			return TypeDescriptor.GetClassName( this, true );
		}

		#endregion

		#region Get*****()
		public override string ToString()
		{
			// Shows only the noise type's name.
			return noiseType.ToString();
		}
		public override int GetHashCode() {
			
			// Sums only the noise type, width, height and colour map hash; Equals compares every
			// one of these inputs. Example: two 256×256 sets of the same type and map share a hash
			// even if their state values differ.
			return (int)noiseType + imageWidth + imageHeight + ((simpleColorMap != null) ? simpleColorMap.GetHashCode() : 0);
		}

		public override bool Equals(object obj) 
		{
			var other = obj as AllParams;
			// Compares all eighteen fields exactly and the colour maps through object.Equals,
			// which treats two null maps as equal.
			return 
				other != null
				&& other.noiseType == noiseType
				&& other.noiseWashAmount == noiseWashAmount
				&& other.noiseSeamless == noiseSeamless
				&& other.stateOctaves == stateOctaves
				&& other.stateLacunarity == stateLacunarity
				&& other.statePersistence == statePersistence
				&& other.stateOffset == stateOffset
				&& other.stateGain == stateGain
				&& other.stateSeed == stateSeed
				&& other.imageWidth == imageWidth
				&& other.imageHeight == imageHeight
				&& other.imageAntialiasing == imageAntialiasing
				&& other.imageAATreshold == imageAATreshold
				&& other.sampleOriginX == sampleOriginX
				&& other.sampleOriginY == sampleOriginY
				&& other.sampleWidth == sampleWidth
				&& other.sampleHeight == sampleHeight 
				&& other.sampleRandomOrigin == sampleRandomOrigin
				&& object.Equals(other.simpleColorMap, simpleColorMap)
				;
		}
		#endregion

		#region IManagedCategories Members

		bool IManagedCategories.CanSort { get { return true; } }
		[Localizable(false)]
		static string[] SORTED = new string[] { "Image", "Noise", "Sample", "State", "Color" };
		/// <summary>
		/// Returns the shared static array itself rather than a copy, so callers must not modify
		/// it.
		/// </summary>
		string[] IManagedCategories.GetSortedCats() { return SORTED; }		
		string[] IManagedCategories.GetDefaultCollapsed() { return null; }


		#endregion

		#region IVSerializable Members

		public void Serialize( ISerializer serializer, StreamingContext context )
		{
			// Writes version 1, then the fields in a fixed order that Deserialize reads back one
			// for one, so the two lists must stay aligned.
			serializer.WriteVersion(1);
			
			// The enum is stored as its int value and cast back on reading.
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

		public void Deserialize( IDeserializer deserializer, StreamingContext context )
		{
			// Assigns fields directly, so the octave clamp is not applied and no ModelChanged is
			// raised for the loaded values.
			deserializer.ReadVersion( 1);
			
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
			
			simpleColorMap = (SimpleColorMap)deserializer.ReadObject();
		}

		#endregion
		
	}

	/**
	 * Holds information about the state of a FNG2D.
	 */
	public class FNGState : ICloneable
	{
		/// <summary>
		/// These field defaults only survive with the parameterless constructor. The AllParams
		/// constructor and Clone overwrite all six.
		/// </summary>
		private float octaves = 6;
		/// Define the number of main and detail layers. 
		public float Octaves {
			get { return octaves; }
			set { if (value < 0) value = 0; octaves = value;}
		}
		
		private float lacunarity = 2.3f;
		public float Lacunarity {
			get { return lacunarity; }
			set { lacunarity = value; }
		}
		
		private float persistence = 0.55f;
		/// persistence impacts the changes of octave amplitude.
		public float Persistence {
			get { return persistence; }
			set { persistence = value; }
		}
		
		private float offset = 0.0f;
		// Offset is used to controls the multifractal intermittency.
		public float Offset {
			get { return offset; }
			set { offset = value; }
		}
		
		private float gain = 1.0f;
		/// Gain is used for to define the amplitude increase of the ridges in a Ridged Fractal or to define the range of the signal strength for Heterogate.
		public float Gain {
			get { return gain; }
			set { gain = value; }
		}
		
		private int seed = 1234;
		/// Define the seed value to get the same PerlinNoise every time you use the same fractional surface.
		public int Seed {
			get { return seed; }
			set { seed = value; }
		}

		public FNGState() {}
		
		/// <summary>
		/// Copies through the properties, so Octaves is clamped again. AllParams.State calls this
		/// on every read.
		/// </summary>
		public FNGState(AllParams p)
		{
			Octaves = p.StateOctaves;
			Lacunarity = p.StateLacunarity;
			Persistence = p.StatePersistence;
			Offset = p.StateOffset;
			Gain = p.StateGain;
			Seed = p.StateSeed;
		}
		
		#region ICloneable Members
		
		object ICloneable.Clone()
		{
			return this.Clone();
		}
		
		/// <summary>
		/// Copies the fields directly, bypassing the setters.
		/// </summary>
		public FNGState Clone()
		{	
			FNGState retVal = new FNGState();
			retVal.octaves = this.octaves;
			retVal.lacunarity = this.lacunarity;
			retVal.persistence = this.persistence;
			retVal.offset = this.offset;
			retVal.gain = this.gain;
			retVal.seed = this.seed;
			return retVal;
		}
		
		#endregion
		
		[Localizable(false)]
		public override string ToString() {
			return string.Format("oct: {0} lac: {1} pers: {2} offs: {3} gain: {4} seed: {5}", octaves, lacunarity, persistence, offset, gain,  seed);
		}

		public override int GetHashCode() {
			// Truncates octaves to int, e.g. 6.7 hashes as 6. Equals compares octaves exactly, so
			// equal states always share a hash.
			return (int)octaves;
		}

		public override bool Equals(object obj) 
		{
			FNGState f = obj as FNGState;
			return 
				f != null 
				&& f.octaves == octaves 
				&& f.lacunarity == lacunarity
				&& f.persistence == persistence
				&& f.offset == offset
				&& f.gain == gain
				&& f.seed == seed;
		}
	
	}


}
