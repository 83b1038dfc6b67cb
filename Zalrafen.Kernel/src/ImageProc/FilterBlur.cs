/*
 * Blurs a source image using a matrix size and an intensity, as a component in the image graph.
 * The settings live in group-A properties. ValidateComponent2 either forwards the source when
 * Active is false, or builds a PS with clamped settings and obtains the result from the resource
 * manager through the single RG generator, which runs BlurCommand. Serialization appends the three
 * settings after the base data in a fixed order that Deserialize mirrors.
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
	/// The editor ranges declared here (0..100 and 3..15) are enforced again in PS, so values set
	/// from code are clamped before the blur runs.
	/// </summary>
	[MetaData]
	public class FilterBlur : FilterBlurBase, IManagedCategories
	{
		// -------------------------------------------

		protected VSingle	_Intensity;
		protected VInt32	_Size;
		protected VBoolean	_Active;

		[VCategory ("Blur")]
		[DefaultValue (100.0f)]
		[MinMax(0.0f, 100.0f, 0.1f)]
		public float	Intensity
		{
			get { return _Intensity.Value; }
			set { _Intensity.SetValue(value); }
		}

		/// <summary>
		/// PS also forces the size to be odd. For example, 4 becomes 5, while the default of 9 is
		/// used as is.
		/// </summary>
		[VCategory ("Blur")]
		[DefaultValue (9)]
		[MinMax(3, 15)]
		public int		Size
		{
			get { return _Size.Value; }
			set { _Size.SetValue(value); }
		}

		[VCategory ("Blur")]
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
		public FilterBlur (VSite site, string name)
			: base (site, name)
		{
			// These initial values match the DefaultValue attributes (100, 9, true).
			_Intensity	= new VSingle	(BGroup.A, this, 100f);
			_Size		= new VInt32	(BGroup.A, this, 9);
			_Active		= new VBoolean	(BGroup.A, this, true);
		}

		/// <summary>
		/// Internal: Serialization
		/// </summary>
		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			// Base data comes first, then version 1, then Intensity, Size, Active. Deserialize
			// reads them in the same order.
			base.Serialize (serializer, context);

			serializer.WriteVersion ((byte) 1);

			serializer.Write (_Intensity);
			serializer.Write (_Size);
			serializer.Write (_Active);
		}

		/// <summary>
		/// Internal: Deserialization
		/// </summary>
		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion ((byte) 1);

			// The deserialized objects replace the instances created in the constructor.
			_Intensity	= (VSingle) deserializer.ReadObject ();
			_Size		= (VInt32) deserializer.ReadObject ();
			_Active		= (VBoolean) deserializer.ReadObject ();
		}

		/// <summary>
		/// Acts only when group A is in the passed groups. When active, it requests a blurred
		/// image, offering the current result for reuse. When inactive, it forwards the source
		/// resource directly. In both cases it adds group a to the returned groups.
		/// </summary>
		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				if (_Active.Value)
					_ImageResult.Value = renderer.ResourceManager.GetResource (this, _ImageResult.Value, RG.Singleton, new PS ((VResImage) _ImageSource.Value, _Intensity.Value, 
						_Size.Value, _Active.Value));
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
		/// Parameter set passed by value to GetResource. It holds the source reference and the
		/// settings after clamping.
		/// </summary>
		private struct PS : IResourceMessage, IResourcePSName
		{
			public	VResourceRef<VResImage>	Source;
			public	double	Intensity;
			public	int		Size;
			public	bool	Active;


			public PS (VResImage Source, double Intensity, int Size, bool Active)
			{
				this.Source = new VResourceRef<VResImage> (Source);
				// Intensity is clamped to [0, 100]; for example, 150 becomes 100 and -5 becomes 0.
				if (Intensity < 0.0) Intensity = 0.0;
				else if (Intensity > 100.0) Intensity = 100.0;
				this.Intensity = Intensity;
				// Size is clamped to [3, 15] before it is made odd.
				if (Size < 3) Size = 3;
				else if (Size > 15) Size = 15;
				// Setting the low bit makes the size odd: 8 becomes 9, 14 becomes 15, and 3 and 15
				// stay unchanged, so the result stays within 3..15.
				Size |= 1;
				this.Size = Size;
				this.Active = Active;
			}

			#region IResourceMessage Members


			[System.ComponentModel.Localizable(false)]
			public override string ToString ()
			{
				// A null source prints as "<null>". Size is reported as the odd value after
				// clamping.
				return string.Format ("Simple Blur: source:{0}, act.:{1}, mtrxSize:{2}, intens.:{3}",
					Source.Resource == null ? "<null>" : Source.Resource.ToString (),
					Active.ToString (),
					Size.ToString (),
					Intensity.ToString ());
			}
			public ResourceMessageEventArgs GetMessage ()
			{
				return new ResourceMessageEventArgs ("Image Processing: Simple Blur");
			}

			#endregion
			#region IResourcePSName Members

			public string GetResourcePSName ()
			{
				return string.Format ("Image Simple Blur: {0}",
					Source.Resource != null ? Source.Resource.ToString () : "<null>");
			}

			#endregion
		}

		/// <summary>
		/// Stateless generator. The private constructor leaves Singleton as the only instance.
		/// </summary>
		private class RG : IResourceGenerator
		{
			private RG () { }
			#region IResourceGenerator Members

			public static readonly RG Singleton = new RG ();

			/// <summary>
			/// If the source is non-null and valid, runs BlurCommand with the clamped intensity and
			/// odd size, and names the output after the source with " Blur" appended. Any exception
			/// is logged with VPopup.Never and leaves a null image and an empty name. The output is
			/// stored into reuse when given, otherwise into a new VResImage.
			/// </summary>
			public VResource GenerateResource (IVComponent creator, VResourceManager manager, VResource reuse,
				ValueType parameterSet, VDevice device)
			{
				PS p				= (PS)parameterSet;
				VResImage source	= (VResImage) p.Source;

				Atalasoft.Imaging.AtalaImage result				= null;
				string					name = "";

				if (source != null &&
					source.IsValid)
				{
					try {
						// The as cast gives null for a non-AtalaImage value; any exception from
						// the command is caught below.
						Atalasoft.Imaging.AtalaImage img	= source.Value as Atalasoft.Imaging.AtalaImage;
						result = AtalaImageProcessing.ApplyImageCommand(img,
							new Atalasoft.Imaging.ImageProcessing.Filters.BlurCommand(p.Intensity, p.Size), true);
						// The name is set only after the command returns, so a failure leaves it
						// empty.
						name = source.Name + " Blur";
					} catch (Exception ex)
					{
						VLog.Error(creator, SR.E20821, ex, VPopup.Never);
					}
				}

				// Reuse keeps the same VResImage instance and only replaces its image and name.
				if (reuse != null)
				{
					((VResImage)reuse).SetImage (result, name);
					return reuse;
				}
				return new VResImage (manager, result, name);
			}

			/// <summary>
			/// The generated image is accounted to the system memory pool and timed under the
			/// texture performance token.
			/// </summary>
			public  MemoryPools ResourceMemoryPool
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

		[System.ComponentModel.Localizable(false)]
		private static string [] SORTED = new string[] { "Blur", "Image", "Asset" };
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
			return SORTED;
		}

		#endregion
	}
}
