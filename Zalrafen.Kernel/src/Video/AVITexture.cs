/*
 * A video texture component whose settings live in typed value wrappers (VUri, VBoolean, VInt32,
 * VSingle), with trigger methods and events held as VStaticMethod and VStaticEvent objects. Public
 * properties front those wrappers for binding and for the property editor. The constructor builds
 * each wrapper with a BGroup tag and a default value. Serialize writes the wrappers in a fixed
 * order under version 10, and Deserialize reads them back in that same order, supplying defaults
 * for values a lower version did not write. The IUriLoader and IManagedCategories members report
 * and replace the movie file URI and set how categories are ordered and collapsed.
 */
using System;
using VK	= Zalrafen.Kernel;

using VKIO	= Zalrafen.Kernel.IO;

using VI	= Zalrafen.Kernel.CModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared;

using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using D3D = SlimDX.Direct3D9;
using D3DX = SlimDX.Direct3D9;

namespace Zalrafen.Video
{
	/// <summary>
	/// A video texture class.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This class exposes the movie, audio and cue properties of a video texture.
	/// </para>
	/// </remarks>
	[MetaData]
	public class AVITexture : ImageProc.TextureBase,
		IValueGenerator, IDynamicIcon, IUriLoader, 
		VI.IGlobalComponent, VI.IManagedCategories
	{
		#region	Fields

		private VInt32 _Ordinal;
		private VUri _File;
		private VBoolean _Loop;
		private VBoolean _Alpha;
		private VInt32 _Interlace;
		private VBoolean _AutoActivate;
		private VSingle _MovieStartTime;
		private VSingle _MovieEndTime;
		/// <summary>
		/// MovieDuration, MovieWidth, MovieHeight and MovieFPS use the lower-case group a and are
		/// exposed only through getters.
		/// </summary>
		private VSingle _MovieDuration;
		private VInt32 _MovieWidth;
		private VInt32 _MovieHeight;
		private VSingle _MovieFPS;
		private VSingle _Volume;
		private VSingle _Balance;
		private VStaticMethod _Pause;
		private VStaticMethod _Continue;
		private VStaticMethod _Play;
		private VStaticMethod _Stop;
		private VStaticMethod _Prepare;
		private VStaticEvent _Complete;
		private VStaticMethod _Swap;
		private VStaticEvent _Swapping;
		private VStaticEvent _Swapped;
		private VStaticEvent _EndOfCue;
		private VUri _Cue;
		private VInt32 _CueMode;
		private VSingle _CueStartTime;
		private VSingle _CueEndTime;

		#endregion

		#region	Construction / Destruction

		/// <summary>
		/// Upper-case groups cover every settable value and every method. A holds File, Alpha,
		/// Interlace, Ordinal and CueMode; B holds Loop, Volume, Balance and AutoActivate; C holds
		/// the cue values; D holds the start and end times; Z holds the control methods. The
		/// lower-case groups a, b and c are not in this union.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.A | BGroup.B |BGroup.C | BGroup.D | BGroup.Z; } }

		/// <summary>
		/// Creates every wrapper with this instance as owner. The defaults here (Volume 100,
		/// Balance 0, the rest 0 or false) must match the DefaultValue attributes on the properties
		/// and the fallbacks in Deserialize.
		/// </summary>
		public AVITexture(VSite site, string name)
			: base(site, name)
		{
			this._File = new VUri(BGroup.A, this);
			this._Loop = new VBoolean(BGroup.B, this, false);
			this._Alpha = new VBoolean(BGroup.A, this, false);
			this._Interlace = new VInt32(BGroup.A, this, 0);
			//Audio
			this._Volume = new VSingle(BGroup.B, this, 100);
			this._Balance = new VSingle(BGroup.B, this, 0);
	
			this._MovieStartTime = new VSingle(BGroup.D, this, 0);
			this._MovieEndTime = new VSingle(BGroup.D, this, 0);
			this._MovieDuration = new VSingle(BGroup.a, this, 0);
			this._MovieWidth = new VInt32(BGroup.a, this, 0);
			this._MovieHeight = new VInt32(BGroup.a, this, 0);
			this._MovieFPS = new VSingle(BGroup.a, this, 0);

			this._CueStartTime = new VSingle(BGroup.D, this, 0);
			this._CueEndTime = new VSingle(BGroup.D, this, 0);
			//
			this._Prepare = new VStaticMethod(BGroup.Z, this, "Prepare", "Prepare");
			this._Play = new VStaticMethod(BGroup.Z, this, "Play", "Play");
			this._Pause = new VStaticMethod(BGroup.Z, this, "Pause", "Pause");
			this._Continue = new VStaticMethod(BGroup.Z, this, "Continue", "Continue");
			this._Stop = new VStaticMethod(BGroup.Z, this, "Stop", "Stop");
			this._AutoActivate	= new VBoolean(BGroup.B, this, false);

			this._Complete = new VStaticEvent(BGroup.b, this, "Complete", "Events", SR.AVITexture_Event_Complete, "*");

			this._Ordinal = new VInt32(BGroup.A, this, 0);
			// Favored is set on nine members: File, Volume, Loop, the five control methods and
			// AutoActivate.
			this._File.Favored = true;
			this._Volume.Favored = true;
			this._Loop.Favored = true;
			this._Prepare.Favored = true;
			this._Play.Favored = true;
			this._Stop.Favored = true;
			this._Pause.Favored = true;
			this._Continue.Favored = true;
			this._AutoActivate.Favored = true;

			//Cue
			this._Cue = new VUri(BGroup.C, this);
			// CueMode is tagged with both A and C, so it counts as a member of either group.
			this._CueMode = new VInt32(BGroup.A | BGroup.C, this, 0);
			this._Swap = new VStaticMethod(BGroup.C, this, "Swap", "Swap", false);
			this._Swapping = new VStaticEvent(BGroup.c, this, "Swapping", "Cue");
			this._Swapped = new VStaticEvent(BGroup.c, this, "Swapped", "Cue");
			this._EndOfCue = new VStaticEvent(BGroup.c, this, "EndOfCue", "Cue");
		}

		//this part is the controls
		[VCategory("Movie Control"), ManagedIcon("AppIcons.Misc.Control_Pause")]
		void Pause(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// The handler names here match the method-name strings given to the VStaticMethod objects
		/// in the constructor.
		/// </summary>
		[VCategory("Movie Control"), ManagedIcon("AppIcons.Misc.Control_NextSlide")]
		void Continue(object sender, System.EventArgs e)
		{
		}

		[VCategory("Movie Control"), ManagedIcon("AppIcons.Misc.Control_Prepare")]
		void Prepare(object sender, System.EventArgs e)
		{
		}

		[VCategory("Movie Control"), ManagedIcon("AppIcons.Misc.Control_Next")]
		void Play(object sender, System.EventArgs e)
		{
		}

		[VCategory("Movie Control"), ManagedIcon("AppIcons.Misc.Control_Stop")]
		void Stop(object sender, System.EventArgs e)
		{
		}

		//this part is cue functions
		[VCategory("Cue")]
		void Swap(object sender, System.EventArgs e)
		{
		}
		
		#endregion

		#region	Serialization

		/// <summary>
		/// Calls the base class first, then writes a version number, then 28 objects in a fixed
		/// order. Deserialize reads by position and casts each object, so the order here must stay
		/// identical to the order there. A new value belongs at the end, under a higher version
		/// number, with a matching version check in Deserialize.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// This number must match the argument passed to ReadVersion in Deserialize.
			serializer.WriteVersion(10);
			serializer.Write(this._File);
			serializer.Write(this._Loop);
			serializer.Write(this._Volume);
			serializer.Write(this._Balance);
			serializer.Write(this._Pause);
			serializer.Write(this._Continue);
			serializer.Write(this._Play);
			serializer.Write(this._Stop);
			serializer.Write(this._AutoActivate);
			serializer.Write(this._Prepare);
			serializer.Write(this._Complete);
			serializer.Write(this._Ordinal);
			serializer.Write(this._Alpha);
			serializer.Write(this._Cue);
			serializer.Write(this._CueMode);
			serializer.Write(this._Swap);
			serializer.Write(this._Swapping);
			serializer.Write(this._Swapped);
			serializer.Write(this._EndOfCue);
			//07
			serializer.Write(this._Interlace);
			//08
			serializer.Write(this._MovieStartTime);
			serializer.Write(this._MovieEndTime);
			//09
			serializer.Write(this._MovieDuration);
			serializer.Write(this._CueStartTime);
			serializer.Write(this._CueEndTime);
			//10
			serializer.Write(this._MovieWidth);
			serializer.Write(this._MovieHeight);
			serializer.Write(this._MovieFPS);
		}

		/// <summary>
		/// Mirrors Serialize. The first 19 objects are read whatever the stored version is. The
		/// later ones are read only when the stored version is high enough; otherwise they are
		/// rebuilt with their constructor defaults. If the stream order differs from this one, a
		/// cast fails with InvalidCastException.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Example: a stream written at version 8 yields Interlace, MovieStartTime and
			// MovieEndTime from the stream. MovieDuration, CueStartTime, CueEndTime, MovieWidth,
			// MovieHeight and MovieFPS then get new wrappers with value 0.
			int version = deserializer.ReadVersion(10);
			this._File = (VUri)deserializer.ReadObject();
			this._Loop = (VBoolean)deserializer.ReadObject();
			this._Volume = (VSingle)deserializer.ReadObject();
			this._Balance = (VSingle)deserializer.ReadObject();
			this._Pause = (VStaticMethod)deserializer.ReadObject();
			this._Continue = (VStaticMethod)deserializer.ReadObject();
			this._Play = (VStaticMethod)deserializer.ReadObject();
			this._Stop = (VStaticMethod)deserializer.ReadObject();
			this._AutoActivate = (VBoolean)deserializer.ReadObject();
			this._Prepare = (VStaticMethod)deserializer.ReadObject();
			this._Complete = (VStaticEvent)deserializer.ReadObject();
			this._Ordinal = (VInt32)deserializer.ReadObject();
			this._Alpha = (VBoolean)deserializer.ReadObject();
			this._Cue = (VUri)deserializer.ReadObject();
			this._CueMode = (VInt32)deserializer.ReadObject();
			this._Swap = (VStaticMethod)deserializer.ReadObject();
			this._Swapping = (VStaticEvent)deserializer.ReadObject();
			this._Swapped = (VStaticEvent)deserializer.ReadObject();
			this._EndOfCue = (VStaticEvent)deserializer.ReadObject();
			// Fields that an older version did not write get the constructor's defaults.
			//07
			this._Interlace = version >= 7 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A, this, 0);
			//08
			this._MovieStartTime = version >= 8 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.D, this, 0);
			this._MovieEndTime = version >= 8 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.D, this, 0);
			//09
			this._MovieDuration = version >= 9 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.a, this, 0);
			this._CueStartTime = version >= 9 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.D, this, 0);
			this._CueEndTime = version >= 9 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.D, this, 0);
			//10
			this._MovieWidth = version >= 10 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.a, this, 0);
			this._MovieHeight = version >= 10 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.a, this, 0);
			this._MovieFPS = version >= 10 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.a, this, 0);
		}

		#endregion

		#region	Data Properties
		
		/// <summary>
		/// URI of the cued video file
		/// </summary>

		[VBindable]
		[VCategory("Cue")]
		[DefaultValue(null)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPoolEx.Images)]
		[Sort(1,0)]
		public Uri Cue
		{
			// Each property in this region reads its wrapper's Value and writes through SetValue.
			// The attributes supply category, sort position, default value and range for the
			// editor.
			get { return this._Cue.Value; }
			set { this._Cue.SetValue(value); }
		}
		[VBindable]
		[VCategory("Cue")]
		[DefaultValue(0)]
		[Sort(2,0)]
		public int CueMode
		{
			get { return this._CueMode.Value; }
			set { this._CueMode.SetValue(value); }
		}
		[VBindable]
		[VCategory("Cue")]
		[DefaultValue(0f)]
		[MinMax(0f)]
		[Sort(3,0)]
		public float CueStartTime
		{
			// CueStartTime has a lower bound of 0 through MinMax. CueEndTime has no range
			// attribute.
			get => this._CueStartTime.Value; 
			set => this._CueStartTime.SetValue(value);
		}
		[VBindable]
		[VCategory("Cue")]
		[DefaultValue(0f)]
		[Sort(4,0)]
		public float CueEndTime
		{
			get => this._CueEndTime.Value; 
			set => this._CueEndTime.SetValue(value);
		}
		/// <summary>
		/// Integer control value (Default: 0)
		/// </summary>
		[VCategory("Audio")]
		[VProfile(Config.MachineDeviceType.Audio)]
		[MinMax(3)]
		[DefaultValue(0)]
		public int Ordinal
		{
			// Ordinal is listed under Audio and profiled for the audio device type.
			get { return this._Ordinal.Value; }
			set { this._Ordinal.SetValue(value); }
		}
		
		/// <summary>
		/// URI of the video file
		/// </summary>
		[VBindable,
		VCategory("Movie"),
		Zalrafen.Kernel.CModel.Sort(1,0),
		DataPool(DataPoolEx.Images),
		Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor)),
		DefaultValueAttribute(null)	]
		public System.Uri File
		{
			get { return this._File.Value; }
			set { this._File.SetValue(value); }
		}
		/// <summary>
		/// Indicates whether video should be repeated in loop
		/// </summary>
		[VBindable,
		VCategory("Movie"),
		Zalrafen.Kernel.CModel.Sort(2,0),
		DefaultValue(false)]
		public bool Loop
		{
			get { return this._Loop.Value; }
			set { this._Loop.SetValue(value); }
		}
		
		/// <summary>
		/// Indicates whether video should support alpha channel
		/// </summary>
		[VBindable,
		VCategory("Movie"),
		Zalrafen.Kernel.CModel.Sort(3,0),
		DefaultValue(false)]
		public bool Alpha
		{
			get { return this._Alpha.Value; }
			set { this._Alpha.SetValue(value); }
		}
		/// <summary>
		/// Check if movie interlaces
		/// </summary>
		[VBindable,
		VCategory("Movie"),
		Zalrafen.Kernel.CModel.Sort(4,0),
		DefaultValue(0)]
		public int Interlace
		{
			// Interlace is a plain integer with default 0 and no range attribute.
			get { return this._Interlace.Value; }
			set { this._Interlace.SetValue(value); }
		}
		
		/// <summary>
		/// Indicates whether the video should autoplay with the application start
		/// </summary>
		[VBindable,
		VCategory("Movie"),
		Zalrafen.Kernel.CModel.Sort(5,0),
		DefaultValue(false)]
		public bool AutoActivate
		{
			get { return this._AutoActivate.Value; }
			set { this._AutoActivate.SetValue(value); }
		}
		/// <summary>
		/// Indicates the time point for the start of the video 
		/// </summary>
		[VBindable,
		VCategory("Movie"),
		Zalrafen.Kernel.CModel.Sort(6,0),
		DefaultValue(0f),
		MinMax(0f)]
		public float MovieStartTime
		{
			// As with the cue times, only the start time has a lower bound of 0. Both default to
			// 0.
			get => this._MovieStartTime.Value; 
			set => this._MovieStartTime.SetValue(value);
		}
		/// <summary>
		/// Indicates the time point for the end of the video
		/// </summary>
		[VBindable,
		VCategory("Movie"),
		Zalrafen.Kernel.CModel.Sort(7,0),
		DefaultValue(0f)]
		public float MovieEndTime
		{
			get => this._MovieEndTime.Value; 
			set => this._MovieEndTime.SetValue(value);
		}
		
		/// <summary>
		/// These have no setter. Within this class their values come only from the constructor
		/// default of 0 or from Deserialize.
		/// </summary>
		[VBindable(VBindableSupport.Source),
		VCategory("Movie")]
		public float MovieDuration
		{
			get { return this._MovieDuration.Value; }
		}
		[VBindable(VBindableSupport.Source),
		VCategory("Movie")]
		public float MovieWidth
		{
			// MovieWidth and MovieHeight are stored as VInt32 and widened to float on return. The
			// conversion is exact up to 16,777,216.
			get { return this._MovieWidth.Value; }
		}
		[VBindable(VBindableSupport.Source),
		VCategory("Movie")]
		public float MovieHeight
		{
			get { return this._MovieHeight.Value; }
		}
		[VBindable(VBindableSupport.Source),
		VCategory("Movie")]
		public float MovieFPS
		{
			get { return this._MovieFPS.Value; }
		}

		/// <summary>
		/// Audio volume in percent
		/// </summary>
		[VBindable,
		Percentage,
		VCategory("Audio"),
		DefaultValue(100f),
		MinMax(0f, 100f, 1f),
		Zalrafen.Kernel.CModel.Sort(1,0)]
		public float Volume
		{
			// Range 0 to 100 in steps of 1. The default of 100 matches the constructor.
			get { return this._Volume.Value; }
			set { this._Volume.SetValue(value); }
		}

		/// <summary>
		/// Audio balance between left and right
		/// </summary>
		[VBindable,
		VCategory("Audio"),
		DefaultValue(0f),
		MinMax(-100f, 100f, 1f, DisplayMode = MinMaxDisplayMode.Line),
		Zalrafen.Kernel.CModel.Sort(2,0)]
		public float Balance
		{
			// Range -100 to 100 in steps of 1, shown as a line. The default of 0 matches the
			// constructor.
			get { return this._Balance.Value; }
			set { this._Balance.SetValue(value); }
		}
		#endregion
		#region	Content Management

		/// <summary>
		/// Returns the incoming groups as given.
		/// </summary>
		protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
		{
			return groups;
		}

		void DoSwap()
		{
		}

		private void PrepareCued()
		{
		}

		#endregion

		#region	Bitmap Management

		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			// The icon is looked up by GetType(), so a derived class gets the icon registered for
			// its own type.
			return classIconProvider.GetClassIcon(GetType());
		}

		#endregion

		#region	Uri Management

		/// <summary>
		/// Reports only the movie file, never the Cue URI. It returns null when the file wrapper is
		/// missing or ShouldSerializeUri says the URI is not to be stored; otherwise it returns a
		/// one-element array.
		/// </summary>
		System.Uri[] IUriLoader.GetURIs(Zalrafen.Kernel.IO.UriManager uriManager, object context)
		{
			if (this._File == null || !this._File.ShouldSerializeUri())
				return null;
			return new System.Uri[] { this._File.Value };
		}
				
		/// <summary>
		/// In test mode, returns false when File is bound and true otherwise, without changing
		/// anything. Otherwise it stores newUri, invalidates File's group and returns true even if
		/// File is bound. oldUri is not read.
		/// </summary>
		public bool SetNewUri(System.Uri newUri, System.Uri oldUri, bool test)
		{
			if (!test)
			{
				this._File.SetValue(newUri);
				// Invalidates only the group of the File wrapper, which is A.
				this.Invalidate(this._File.BGroup);
			}
			else
			{
				if (_File.IsBound)
					return false;
			}

			return true;
		}

		#endregion
		#region Component State Management

		public void Activate(Zalrafen.Kernel.Gfx.VRenderer renderer, int delay)
		{

		// nothing to do here
		}

		public void Deactivate()
		{

			// nothing to do here
		}

		public void DeviceReset(Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
		}

		public void DeviceCreated(Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
		}

		public void SceneHierarchyModified()
		{
		}

		#endregion
		#region IManagedCategories Members

		/// <summary>
		/// Only the Cue category is collapsed by default.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		private static string[] COLLAPSED = new string[] { "Cue" };
		[System.ComponentModel.Localizable(false)]
		private static string[] SORTED = new string[] { "Movie", "Audio", "Movie Control", "Device", "Cue" };
		/// <summary>
		/// Both methods below return the shared static arrays themselves, so a caller that alters
		/// an element changes it for every instance.
		/// </summary>
		public bool CanSort { get { return true; } }
		public string[] GetDefaultCollapsed() { return COLLAPSED; }
		public string[] GetSortedCats() { return SORTED; }


		#endregion
	}
}
