/*
 * Resamples an image to a fixed pixel width and height, as a component in the image-processing
 * chain. Width, Height and Active are value objects in BGroup.A. When group A is validated and
 * Active is true, ValidateComponent2 builds a PS parameter set and obtains the result from the
 * resource manager through the RG generator; otherwise the source passes through. RG resamples the
 * source bilinearly to the size held in PS and fills a reused or new VResImage.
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
	#region TransformSizeAbsolute

	[MetaData]
	public class TransformSizeAbsolute : TransformSizeBase, IManagedCategories
	{
		#region Fields

		protected VInt32 _Width;
		protected VInt32 _Height;
		protected VBoolean _Active;

		#endregion

		#region Public properties

		/// <summary>
		/// MinMaxAttribute declares a minimum of 1, and PS clamps again, so sizes below 1 never
		/// reach the resample command.
		/// </summary>
		[SortAttribute(1), VCategory("Size"), DefaultValue(256), MinMaxAttribute(1)]
		public int Width
		{
			get { return _Width.Value; }
			set { _Width.SetValue(value); }
		}

		[SortAttribute(2), VCategory("Size"), DefaultValue(256), MinMaxAttribute(1)]
		public int Height
		{
			get { return _Height.Value; }
			set { _Height.SetValue(value); }
		}

		[SortAttribute(0), VCategory("Size"), DefaultValue(true)]
		public bool Active
		{
			get { return _Active.Value; }
			set { _Active.SetValue(value); }
		}

		#endregion

		#region Constructors, Deserialize

		public TransformSizeAbsolute(VSite site, string name)
			: base(site, name)
		{
			_Width = new VInt32(BGroup.A, this, 256);
			_Height = new VInt32(BGroup.A, this, 256);
			_Active = new VBoolean(BGroup.A, this, true);
		}

		/// <summary>
		/// Writes version 1, then Width, Height and Active. Deserialize must read them back in this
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
			_Width = (VInt32)deserializer.ReadObject();
			_Height = (VInt32)deserializer.ReadObject();
			_Active = (VBoolean)deserializer.ReadObject();
		}

		#endregion

		#region ValidateComponent

		[System.ComponentModel.Localizable(false)]
		static private string[] SORTED = new string[] { "Size", "Image", "Asset" };

		/// <summary>
		/// When group A is set, a true Active requests a resampled resource and a false Active
		/// passes the source through. BGroup.a is added in both cases.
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
		/// Snapshot of the source reference and clamped target size handed to RG.GenerateResource.
		/// </summary>
		private struct PS : IResourceMessage, IResourcePSName
		{
			public VResourceRef<VResImage> Source;
			public int Width;
			public int Height;
			public bool Active;

			public PS(VResImage Source, int Width, int Height, bool Active)
			{
				this.Source = new VResourceRef<VResImage>(Source);
				// Sizes below 1 become 1, so Width 0 or -20 both give 1 and the target always has
				// at least one pixel per side.
				if (Width < 1) this.Width = 1;
				else this.Width = Width;
				if (Height < 1) this.Height = 1;
				else this.Height = Height;
				// Active only appears in ToString; generation does not read it.
				this.Active = Active;
			}

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				return string.Format("Size Absolute: source:{0}, act.:{1}, w:{2}, h:{3}", Source.Resource == null ? "<null>" : Source.Resource.ToString(), Active.ToString(), Width.ToString(), Height.ToString());
			}

			public ResourceMessageEventArgs GetMessage()
			{
				return new ResourceMessageEventArgs("Image Processing: Resize absolute");
			}

			public string GetResourcePSName()
			{
				return string.Format("Image Size Abs.: {0}",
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

				AtalaImage Img = null;
				string Name = "";

				// Without a valid source, Img stays null and Name stays empty, and the result
				// resource below holds them.
				if (Source != null && Source.IsValid)
				{
					try
					{
						AtalaImage im = Source.Value as AtalaImage;
						// Resamples to exactly Width x Height, regardless of the source aspect
						// ratio: a 640x480 image with 256x256 gives 256x256. Exceptions are logged
						// and leave Img null.
						Img = AtalaImageProcessing.ApplyImageCommand(
							im, 
							new Atalasoft.Imaging.ImageProcessing.ResampleCommand(
							new System.Drawing.Size(Params.Width, Params.Height), 
							Atalasoft.Imaging.ImageProcessing.ResampleMethod.BiLinear),
							true);
						Name = Source.Name + " SizeAbs";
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

			/// <summary>
			/// Results go to the system memory pool and are tracked under the texture performance
			/// token.
			/// </summary>
			public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
			public PerfMon.Token PerformanceToken { get { return VResourceManager.VResTextureToken; } }
		}

		#endregion
	}

	#endregion

}
