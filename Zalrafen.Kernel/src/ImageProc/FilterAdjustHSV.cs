/*
 * Adjusts the hue, saturation and value of a source image as a component in the image graph. Four
 * settings are held in group-A properties. When ValidateComponent2 sees group A among the changed
 * groups, it either forwards the source unchanged (when Active is false) or packs the settings
 * into a PS and asks the renderer's resource manager for a result built by the single RG
 * generator. RG runs AdjustHslCommand on the source image and stores the output in a reused or new
 * VResImage.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Drawing;
using System.ComponentModel;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// Hue, Saturation and Value are limited to -1..1 by MinMax for editing, and PS clamps them to
	/// the same range again, so values set from code outside that range never reach the command.
	/// </summary>
	[MetaData]
	public class FilterAdjustHSV : FilterBase, IManagedCategories
	{
		// -------------------------------------------

		protected VSingle	_Hue;
		protected VSingle	_Saturation;
		protected VSingle	_Value;
		protected VBoolean	_Active;
		
		[VCategory ("HSV")]
		[DefaultValue (0.0f)]
		[MinMax(-1.0f, 1.0f, 0.01f)]
		public float	Hue
		{
			get { return _Hue.Value; }
			set { _Hue.SetValue(value); }
		}

		[VCategory ("HSV")]
		[DefaultValue (0.0f)]
		[MinMax(-1.0f, 1.0f, 0.01f)]
		public float	Saturation
		{
			get { return _Saturation.Value; }
			set { _Saturation.SetValue(value); }
		}

		[VCategory ("HSV")]
		[DefaultValue (0.0f)]
		[MinMax (-1.0f, 1.0f, 0.01f)]
		public float	Value
		{
			get { return _Value.Value; }
			set { _Value.SetValue(value); }
		}

		[VCategory ("HSV")]
		[DefaultValue (true)]
		public bool		Active
		{
			get { return _Active.Value; }
			set { _Active.SetValue(value); }
		}

		// -------------------------------------------

		/// <summary>
		/// Default constructor
		/// </summary>
		public FilterAdjustHSV (VSite site, string name)
			: base (site, name)
		{
			// These initial values (0, 0, 0, true) match the DefaultValue attributes above, so
			// change both together.
			_Hue		= new VSingle	(BGroup.A, this, 0.0f);
			_Saturation	= new VSingle	(BGroup.A, this, 0.0f);
			_Value		= new VSingle	(BGroup.A, this, 0.0f);

			_Active		= new VBoolean	(BGroup.A, this, true);
		}

		/// <summary>
		/// Internal: Serialization
		/// </summary>
		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			// The base fields come first, then version byte 1, then the four settings in this
			// order. Deserialize reads them back in exactly this sequence, so any reordering on
			// either side breaks existing streams.
			base.Serialize (serializer, context);

			serializer.WriteVersion ((byte) 1);

			serializer.Write (_Hue);
			serializer.Write (_Saturation);
			serializer.Write (_Value);
			serializer.Write (_Active);
		}

		/// <summary>
		/// Internal: Deserialization
		/// </summary>
		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);

			// The expected version passed here must match the byte written in Serialize.
			deserializer.ReadVersion ((byte) 1);

			// The deserialized objects replace the instances created in the constructor instead of
			// being copied into them.
			_Hue		= (VSingle) deserializer.ReadObject ();
			_Saturation	= (VSingle) deserializer.ReadObject ();
			_Value		= (VSingle) deserializer.ReadObject ();
			_Active		= (VBoolean) deserializer.ReadObject ();
		}

		/// <summary>
		/// Does nothing unless group A is in the passed groups; otherwise groups is returned
		/// unchanged. When active, the current result is offered to GetResource as the candidate
		/// for reuse, together with a fresh PS, and whatever the manager returns becomes the new
		/// result. In both branches group a, where FilterBase registers ImageResult, is added to
		/// the returned set.
		/// </summary>
		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// When inactive, the source resource itself becomes the result, so no copy is made
				// and RG is not called.
				if (_Active.Value)
					_ImageResult.Value = renderer.ResourceManager.GetResource (this, _ImageResult.Value, RG.Singleton, new PS ((VResImage) _ImageSource.Value, _Hue.Value, 
						_Saturation.Value, _Value.Value, _Active.Value));
				else _ImageResult.Value = _ImageSource.Value;
				groups |= BGroup.a;
			}
			return groups;
		}

		public override bool CanCollapseContent
		{
			get { return true; }
		}

		/// <summary>
		/// Parameter set passed by value to the resource manager. It carries a reference to the
		/// source and the clamped settings, and it describes the request through ToString and
		/// GetResourcePSName.
		/// </summary>
		private struct PS : IResourceMessage, IResourcePSName
		{
			public	VResourceRef<VResImage>	Source;
			public	double	Hue;
			public	double	Saturation;
			public	double	Value;
			public	bool	Active;


			public PS (VResImage Source, double Hue, double Saturation, double Value, bool Active)
			{
				this.Source = new VResourceRef<VResImage> (Source);
				// Each setting is clamped to [-1, 1]. For example, Hue 1.4 becomes 1 and -2
				// becomes -1, so RG, which multiplies by 100, passes at most ±100 to the command.
				this.Hue = Hue < -1 ? -1 : Hue > 1 ? 1 : Hue;
				this.Saturation = Saturation < -1 ? -1 : Saturation > 1 ? 1 : Saturation;
				this.Value = Value < -1 ? -1 : Value > 1 ? 1 : Value;

				this.Active = Active;
			}

			#region IResourceMessage Members


			[System.ComponentModel.Localizable(false)]
			public override string ToString ()
			{
				// A missing source prints as "<null>" instead of calling ToString on null.
				return string.Format ("Adjust HSV: source:{0}, act.:{1}, H:{2}, S:{3}, V:{4}",
					Source.Resource == null ? "<null>" : Source.Resource.ToString (),
					Active.ToString (),
					Hue.ToString (),
					Saturation.ToString (),
					Value.ToString ());
			}
			public ResourceMessageEventArgs GetMessage ()
			{
				return new ResourceMessageEventArgs ("Image Processing: Adjust HSV");
			}

			#endregion
			#region IResourcePSName Members

			/// <summary>
			/// Only the source appears in this name, not the settings.
			/// </summary>
			public string GetResourcePSName ()
			{
				return string.Format ("Image Adjust HSV: {0}",
					Source.Resource != null ? Source.Resource.ToString () : "<null>");
			}

			#endregion
		}

		/// <summary>
		/// Stateless generator. The private constructor makes Singleton the only instance, and that
		/// instance is what ValidateComponent2 hands to GetResource.
		/// </summary>
		private class RG : IResourceGenerator
		{
			private RG () { }
			#region IResourceGenerator Members

			public static readonly RG Singleton = new RG ();

			/// <summary>
			/// Unpacks the PS. If the source is non-null and valid, applies AdjustHslCommand with
			/// each setting scaled by 100; for example, Saturation 0.25 is sent as 25. An exception
			/// is logged against the creator with VPopup.Never and leaves result null and name
			/// empty. The output is written into reuse when one is supplied, otherwise into a new
			/// VResImage. If the source was null, invalid or the command threw, a null image is
			/// stored either way.
			/// </summary>
			public VResource GenerateResource (IVComponent creator, VResourceManager manager, VResource reuse,
				ValueType parameterSet, VDevice device)
			{
				PS p				= (PS)parameterSet;
				VResImage source	= (VResImage) p.Source;

				Atalasoft.Imaging.AtalaImage result = null;
				string name							= "";

				if (source != null &&
					source.IsValid)
				{
					try {
						// If the source value is not an AtalaImage, the as cast yields null, and
						// any exception the command then throws is caught below.
						Atalasoft.Imaging.AtalaImage img = source.Value as Atalasoft.Imaging.AtalaImage;
						result = AtalaImageProcessing.ApplyImageCommand (img,
							new Atalasoft.Imaging.ImageProcessing.Channels.AdjustHslCommand (true, 100 * p.Hue, 100 * p.Saturation, 100 * p.Value), true);
						// The name is set only after the command returns, so a failure leaves it
						// empty.
						name = source.Name + " HSV";
					} catch (Exception ex)
					{
						VLog.Error(creator, SR.E20823, ex, VPopup.Never);
					}
				}

				// Reusing the previous result object keeps the same VResImage instance; only its
				// image and name are replaced.
				if (reuse != null)
				{
					((VResImage)reuse).SetImage (result, name);
					return reuse;
				}
				return new VResImage (manager, result, name);

			}

			/// <summary>
			/// The generated image is accounted to the system memory pool and measured under the
			/// texture performance token.
			/// </summary>
			public MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.System; }
			}

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
				get { return VResourceManager.VResTextureToken; }
			}

			#endregion
		}

		#region IManagedCategories Members

		/// <summary>
		/// Category names in sort order, returned by GetSortedCats. The array is shared by every
		/// instance and returned without copying, so changing it affects all of them.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		private static string[] SORTED = new string[] { "AdjustHSV", "HSV", "Image", "Asset" };
		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			// Returns null rather than an empty array.
			return null;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}

		#endregion
	}
}
