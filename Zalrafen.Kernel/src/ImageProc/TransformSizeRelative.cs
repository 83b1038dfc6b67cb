/*
 * Scales an image by a percentage of its own width and height, as a component in the
 * image-processing chain. Width and Height are percentages, and Active switches the step on or
 * off; all three are value objects in BGroup.A. When group A is validated and Active is true,
 * ValidateComponent2 builds a PS parameter set and obtains the result through the RG generator;
 * otherwise the source passes through. RG turns the percentages into pixel sizes from the source
 * dimensions and resamples bilinearly.
 */
using System;
using System.ComponentModel;
using Atalasoft.Imaging;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.ImageProc
{
	#region TransformSizeRelative

	[MetaData]
	public class TransformSizeRelative : TransformSizeBase, IManagedCategories
	{
		#region Fields

		protected VSingle _Width;
		protected VSingle _Height;
		protected VBoolean _Active;

		#endregion

		#region Public properties

		/// <summary>
		/// Percent of the source width, limited to 0..100 here and again in PS, so this step can
		/// shrink an image but never enlarge it.
		/// </summary>
		[SortAttribute(1)]
		[VCategory("Size"), Percentage]
		[DefaultValue(100.0f)]
		[MinMaxAttribute(0f, 100f, 1f)]
		public float Width
		{
			get { return _Width.Value; }
			set { _Width.SetValue(value); }
		}

		[SortAttribute(2)]
		[VCategory("Size"), Percentage]
		[DefaultValue(100.0f)]
		[MinMaxAttribute(0f, 100f, 1f)]
		public float Height
		{
			get { return _Height.Value; }
			set { _Height.SetValue(value); }
		}

		[SortAttribute(0)]
		[VCategory("Size")]
		[DefaultValue(true)]
		public bool Active
		{
			get { return _Active.Value; }
			set { _Active.SetValue(value); }
		}

		#endregion

		#region Constructors, Deserialize

		public TransformSizeRelative(VSite site, string name)
			: base(site, name)
		{
			// Both sizes default to 100 percent, which keeps the source size.
			_Width = new VSingle(BGroup.A, this, 100);
			_Height = new VSingle(BGroup.A, this, 100);
			_Active = new VBoolean(BGroup.A, this, true);
		}

		/// <summary>
		/// Writes version 1, then Width, Height and Active; Deserialize must read them back in this
		/// same order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);
			serializer.Write(_Width);
			serializer.Write(_Height);
			serializer.Write(_Active);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			_Width = (VSingle)deserializer.ReadObject();
			_Height = (VSingle)deserializer.ReadObject();
			_Active = (VBoolean)deserializer.ReadObject();
		}

		#endregion

		#region ValidateComponent

		[System.ComponentModel.Localizable(false)]
		static private string[] SORTED = new string[]{ "Size", "Image", "Asset" };

		/// <summary>
		/// When group A is set, a true Active requests a scaled resource and a false Active passes
		/// the source through. BGroup.a is added in both cases.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				if (_Active.Value)
				{

					_ImageResult.Value = renderer.ResourceManager.GetResource(
						this,
						_ImageResult.Value,
						RG.Singleton,
						new PS(_ImageSource.Value as VResImage, _Width.Value, _Height.Value, _Active.Value));
				}
				else
				{
					_ImageResult.Value = _ImageSource.Value;
				}

				groups |= BGroup.a;
			}

			return groups;
		}

		public override bool CanCollapseContent
		{
			get { return true; }
		}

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

		#region Resource Generator

		/// <summary>
		/// Snapshot of the source reference and clamped percentages handed to RG.GenerateResource.
		/// </summary>
		private struct PS : IResourceMessage, IResourcePSName
		{
			public VResourceRef<VResImage> Source;
			public float Width;
			public float Height;
			public bool Active;

			public PS(VResImage Source, float Width, float Height, bool Active)
			{
				this.Source = new VResourceRef<VResImage>(Source);
				// Clamps to 0..100, so 150 becomes 100 and -10 becomes 0.
				if (Width < 0) this.Width = 0;
				else if (Width > 100) this.Width = 100;
				else this.Width = Width;
				if (Height < 0) this.Height = 0;
				else if (Height > 100) this.Height = 100;
				else this.Height = Height;
				// Active only appears in ToString; generation does not read it.
				this.Active = Active;
			}

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				return string.Format("Size Relative: source:{0}, act.:{1}, w:{2}, h:{3}", Source.Resource == null ? "<null>" : Source.Resource.ToString(), Active.ToString(), Width.ToString(), Height.ToString());
			}

			public ResourceMessageEventArgs GetMessage()
			{
				return new ResourceMessageEventArgs("Image Processing: Resize relative");
			}

			public string GetResourcePSName()
			{
				return string.Format("Image Size Rel.: {0}",
					Source.Resource == null ? "<null>" : Source.Resource.ToString());
			}
		}

		private class RG : IResourceGenerator
		{
			private RG()
			{
			}

			public static readonly RG Singleton = new RG();

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
			{
				// Must be the boxed PS from ValidateComponent2, or the cast throws.
				PS Params = (PS)parameterSet;

				VResImage Source = (VResImage)Params.Source;

				Atalasoft.Imaging.AtalaImage Img = null;
				string Name = "";

				// Without a valid source, Img stays null and Name stays empty, and the result
				// resource below holds them.
				if (Source != null && Source.IsValid)
				{
					try
					{
						AtalaImage im = Source.Value as AtalaImage;

						int iW = im.Width;
						int iH = im.Height;

						// Pixel size is the percentage of the source size, truncated toward zero.
						// A 640-pixel width at 33.3 gives 640*33.3/100 = 213.12, so 213.
						int W = (int)(iW * Params.Width / 100.0f);
						int H = (int)(iH * Params.Height / 100.0f);

						// A zero side comes from 0 percent, or from a small image rounding down: 1
						// pixel at 50 percent gives 0.5, which truncates to 0. Resampling is then
						// skipped, Img is null and Name stays empty.
						if (W == 0 || H == 0) Img = null;
						else
						{
							Img = AtalaImageProcessing.ApplyImageCommand(
								im,
								new Atalasoft.Imaging.ImageProcessing.ResampleCommand(
								new System.Drawing.Size(W, H),
								Atalasoft.Imaging.ImageProcessing.ResampleMethod.BiLinear),
								true);
							Name = Source.Name + " SizeRel";
					}
					}
					catch (Exception e) { VLog.Error(creator, SR.E20830, e, VPopup.Never); }
				}

				// An existing resource is refilled in place; otherwise a new VResImage is created
				// in manager.
				if (reuse != null)
				{
					((VResImage)reuse).SetImage(Img, Name);
					return reuse;
				}
				else
				{
					return new VResImage(manager, Img, Name);
				}
			}

			public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
			public PerfMon.Token PerformanceToken { get { return VResourceManager.VResTextureToken; } }
		}

		#endregion
	}

	#endregion
}
