/*
 * Applies a Gaussian blur with a configurable sigma to a source image, as a component in the image
 * graph. Sigma and Active are group-A properties. ValidateComponent2 either forwards the source
 * when Active is false, or passes a PS with the sigma floored at 0.1 to the resource manager,
 * which uses the single RG generator to run BlurGaussianCommand. Both settings are serialized
 * after the base data in a fixed order that Deserialize mirrors.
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
	[MetaData]
	public class FilterGaussianBlur : FilterBlurBase, IManagedCategories
	{
		// -------------------------------------------

		protected VSingle	_Sigma;
		protected VBoolean	_Active;

		/// <summary>
		/// The editor limits sigma to 0.1..20, but PS enforces only the lower bound.
		/// </summary>
		[VCategory ("GaussianBlur")]
		[DefaultValue (1.0f)]
		[MinMax(0.1f, 20.0f, 0.1f)]
		public float	Sigma
		{
			get { return _Sigma.Value; }
			set { _Sigma.SetValue(value); }
		}

		[VCategory ("GaussianBlur")]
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
		public FilterGaussianBlur (VSite site, string name)
			: base (site, name)
		{
			// These initial values match the DefaultValue attributes (1.0, true).
			_Sigma		= new VSingle	(BGroup.A, this, 1.0f);
			_Active		= new VBoolean	(BGroup.A, this, true);
		}

		/// <summary>
		/// Internal: Serialization
		/// </summary>
		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			// Version 1 is followed by Sigma and then Active; Deserialize must read them in the
			// same order.
			base.Serialize (serializer, context);

			serializer.WriteVersion ((byte) 1);

			serializer.Write (_Sigma);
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
			_Sigma		= (VSingle) deserializer.ReadObject ();
			_Active		= (VBoolean) deserializer.ReadObject ();
		}

		/// <summary>
		/// Runs only when group A is among the passed groups. When active, the current result is
		/// offered to GetResource for reuse and the returned resource becomes the result. When
		/// inactive, the source resource is forwarded as is. Group a is added to the returned
		/// groups in both cases.
		/// </summary>
		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				if (_Active.Value)
					_ImageResult.Value = renderer.ResourceManager.GetResource (this, _ImageResult.Value, RG.Singleton, new PS ((VResImage) _ImageSource.Value, _Sigma.Value, _Active.Value));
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
		/// Parameter set passed by value to GetResource, carrying the source reference and the
		/// floored sigma.
		/// </summary>
		private struct PS : IResourceMessage, IResourcePSName
		{
			public	VResourceRef<VResImage>	Source;
			public	double	Sigma;
			public	bool	Active;


			public PS (VResImage Source, double Sigma, bool Active)
			{
				this.Source = new VResourceRef<VResImage> (Source);
				// Anything at or below 0.1, including 0 or negative values, becomes 0.1. There is
				// no upper clamp, so a sigma of 50 set from code reaches the command as 50 despite
				// the editor maximum of 20.
				if (Sigma <= 0.1) Sigma = 0.1;
				this.Sigma = Sigma;
				this.Active = Active;
			}

			#region IResourceMessage Members


			[System.ComponentModel.Localizable(false)]
			public override string ToString ()
			{
				// A null source prints as "<null>" rather than calling ToString on null.
				return string.Format ("Gaussian Blur: source:{0}, act.:{1}, sigma:{2}",
					Source.Resource == null ? "<null>" : Source.Resource.ToString (),
					Active.ToString (),
					Sigma.ToString ());
			}
			public ResourceMessageEventArgs GetMessage ()
			{
				return new ResourceMessageEventArgs ("Image Processing: Gaussian Blur");
			}

			#endregion
			#region IResourcePSName Members

			public string GetResourcePSName ()
			{
				return string.Format ("Image Gauss. Blur: {0}",
					Source.Resource != null ? Source.Resource.ToString () : "<null>");
			}

			#endregion
		}

		/// <summary>
		/// Stateless generator. The private constructor makes Singleton its only instance.
		/// </summary>
		private class RG : IResourceGenerator
		{
			private RG () { }
			#region IResourceGenerator Members

			public static readonly RG Singleton = new RG ();

			/// <summary>
			/// If the source is non-null and valid, runs BlurGaussianCommand with the sigma
			/// unscaled and names the output after the source with " Gaussian Blur" appended. An
			/// exception is logged with VPopup.Never and leaves a null image and an empty name. The
			/// output goes into reuse when supplied, otherwise into a new VResImage.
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
						// The as cast yields null for a non-AtalaImage value; any exception the
						// command throws is caught below.
						Atalasoft.Imaging.AtalaImage img	= source.Value as Atalasoft.Imaging.AtalaImage;
						result = AtalaImageProcessing.ApplyImageCommand(img,
							new Atalasoft.Imaging.ImageProcessing.Filters.BlurGaussianCommand(p.Sigma), true);
						name = source.Name + " Gaussian Blur";
					} catch (Exception ex)
					{
						VLog.Error(creator, SR.E20822, ex, VPopup.Never);
					}
				}

				// Reuse keeps the same VResImage instance and only swaps its image and name.
				if (reuse != null)
				{
					((VResImage)reuse).SetImage (result, name);
					return reuse;
				}
				return new VResImage (manager, result, name);
			}

			/// <summary>
			/// The result is accounted to the system memory pool and timed under the texture
			/// performance token.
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
		private static string [] SORTED = new string[] { "GaussianBlur", "Image", "Asset" };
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
