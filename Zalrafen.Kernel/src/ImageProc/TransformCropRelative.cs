/*
 * Crops an upstream image to a rectangle given as percentages of its width and height, with an
 * on/off switch. ValidateComponent2 reacts to parameter group A by passing the source through or
 * by requesting a cropped image from the resource manager. The request carries a PS value whose
 * constructor clamps the percentages into the 0 to 100 range. The nested RG generator converts
 * those percentages to pixels against the actual source size, skips the crop when either side
 * truncates to zero, and fills a reused or new VResImage. Serialization writes the five parameters
 * after the base state in the order Deserialize reads them.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc
{
	[MetaData()]
	public class TransformCropRelative : TransformCropBase, IManagedCategories
	{
		#region variables

		/// <summary>
		/// Percent of the source width and height at which the crop starts; 0 means the left or top
		/// edge.
		/// </summary>
		protected VSingle _PositionX;
		protected VSingle _PositionY;

		/// <summary>
		/// Percent of the source dimensions kept; the default of 100 keeps the whole image.
		/// </summary>
		protected VSingle _Width;
		protected VSingle _Height;
		protected VBoolean _Active;

		#endregion

		#region properties

		[VCategory("Position")]
		[Percentage]

		[System.ComponentModel.DefaultValue(0f)]
		[MinMax(0f, 100f, 1f)]
		public float PositionX { get { return _PositionX.Value; } set { _PositionX.SetValue(value); } }

		[VCategory("Position")]
		[Percentage]

		[System.ComponentModel.DefaultValue(0f)]
		[MinMax(0f, 100f, 1f)]
		public float PositionY { get { return _PositionY.Value; } set { _PositionY.SetValue(value); } }

		[VCategory("Size")]
		[Percentage]

		[System.ComponentModel.DefaultValue(100f)]
		[MinMax(0f, 100f, 1f)]

		[Sort(1, 0)]
		public float Width { get { return _Width.Value; } set { _Width.SetValue(value); } }

		[VCategory("Size")]
		[Percentage]

		[System.ComponentModel.DefaultValue(100f)]
		[MinMax(0f, 100f, 1f)]

		[Sort(2, 0)]
		public float Height { get { return _Height.Value; } set { _Height.SetValue(value); } }

		[VCategory("Crop")]
		[System.ComponentModel.DefaultValue(true)]
		public bool Active { get { return _Active.Value; } set { _Active.SetValue(value); } }
	
		#endregion

		#region constructor

		public TransformCropRelative(VSite site, string name)
			: base(site, name)
		{
			// All parameters are created in BGroup.A, the group ValidateComponent2 tests before
			// regenerating.
			_PositionX = new VSingle(BGroup.A, this, 0);
			_PositionY = new VSingle(BGroup.A, this, 0);
			_Width = new VSingle(BGroup.A, this, 100);
			_Height = new VSingle(BGroup.A, this, 100);
			_Active = new VBoolean(BGroup.A, this, true);
		}

		#endregion

		#region serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize reads version 1 and these objects in exactly this order, so new fields
			// must be appended in both methods.
			serializer.WriteVersion(1);
			serializer.Write(_PositionX);
			serializer.Write(_PositionY);
			serializer.Write(_Width);
			serializer.Write(_Height);
			serializer.Write(_Active);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_PositionX = (VSingle)deserializer.ReadObject();
			_PositionY = (VSingle)deserializer.ReadObject();
			_Width = (VSingle)deserializer.ReadObject();
			_Height = (VSingle)deserializer.ReadObject();
			_Active = (VBoolean)deserializer.ReadObject();
		}
		#endregion

		#region validation

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Bulding the resulting Bitmap
			if ((groups & BGroup.A) != 0)
			{
				// An inactive crop uses the source resource itself as the result.
				if (_Active.Value)
				{
					// Raw percentages go into PS, which clamps them; RG then turns them into
					// pixels against the source size.
					_ImageResult.Value = renderer.ResourceManager.GetResource
						(
							this,
							_ImageResult.Value,
							RG.Singleton,
							new PS((VResImage)_ImageSource.Value, _PositionX.Value, _PositionY.Value, _Width.Value, _Height.Value, _Active.Value)
						);
				}
				else 
				{
					_ImageResult.Value = _ImageSource.Value;
				}

				groups |= BGroup.a;
			}

			return groups;
		}
		#endregion


		#region Param struct

		private struct PS : IResourceMessage, IResourcePSName
		{
			public VResourceRef<VResImage> Source;
			public float PositionX;
			public float PositionY;
			public float Width;
			public float Height;
			public bool Active;

			/// <summary>
			/// With no source or no image value every field stays 0, so any crop built from them
			/// has zero size, which RG skips.
			/// </summary>
			public PS(VResImage Source, float PositionX, float PositionY, float Width, float Height, bool Active)
			{
				this.Source = new VResourceRef<VResImage>(Source);
				this.Width = 0;
				this.Height = 0;
				this.PositionX = 0;
				this.PositionY = 0;
				if (Source != null && Source.Value != null)
				{
					// X is kept between 0 and 100 minus the requested Width. Example: X = 80 with
					// Width = 50 becomes 50, so the crop ends exactly at the right edge.
					if (PositionX < 0)
					{
						this.PositionX = 0;
					}
					else if (PositionX > 100 - Width)
					{
						this.PositionX = 100 - Width;
					}
					else
					{
						this.PositionX = PositionX;
					}

					// Same rule vertically, using Height.
					if (PositionY < 0)
					{
						this.PositionY = 0;
					}
					else if (PositionY > 100 - Height)
					{
						this.PositionY = 100 - Height;
					}
					else
					{
						this.PositionY = PositionY;
					}

					// Sizes are clamped independently to 0 through 100 percent.
					if (Width < 0)
					{
						this.Width = 0;
					}
					else if (Width > 100)
					{
						this.Width = 100;
					}
					else
					{
						this.Width = Width;
					}

					if (Height < 0)
					{
						this.Height = 0;
					}
					else if (Height > 100)
					{
						this.Height = 100;
					}
					else
					{
						this.Height = Height;
					}
				}
				this.Active = Active;
			}

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				// Shows the clamped percentages, not the property values.
				return string.Format("Crop Relative:" +
					" source:{0}, act.:{1}, pos(x,y):{2}, {3}, size(w,h):{4}, {5}",
					Source.Resource == null ? "<null>" : Source.Resource.ToString(),
					Active.ToString(),
					PositionX.ToString(), PositionY.ToString(),
					Width.ToString(), Height.ToString());
			}

			#region IResourceMessage Members

			public ResourceMessageEventArgs GetMessage() { return new ResourceMessageEventArgs("Image Processing: Crop relative"); }

			#endregion

			#region IResourcePSName Members

			public string GetResourcePSName()
			{
				return string.Format("Image Crop Rel.: {0}",
					Source.Resource != null ? Source.Resource.ToString() : "<null>");
			}

			#endregion
		}
		#endregion

		#region ResourceGenerator

		class RG : IResourceGenerator
		{
			public static readonly RG Singleton = new RG();

			private RG()
			{
			}

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
                // The cast throws if the manager passes a parameter set of another type.
                PS pset = (PS)parameterSet;

				VResImage Source = (VResImage)pset.Source;

				Atalasoft.Imaging.AtalaImage outputImage = null;
				string name = "";

				#region GenerateBitmap

				// check wether the source image is valid
				if (Source != null && Source.IsValid)
				{
					// A missing or invalid source, or any exception, leaves outputImage null and
					// name empty, and a resource is still returned.
					try
					{
						Atalasoft.Imaging.AtalaImage img = Source.Value as Atalasoft.Imaging.AtalaImage;
						
						int imageWidth = img.Width;
						int imageHeight = img.Height;

						// Pixels are the image size times the percentage divided by 100, truncated
						// toward zero by the int cast. Example: on a 640 by 480 image, X = 50 and
						// Width = 25 give realPositionX = 320 and realWidth = 160.
						int realPositionX = (int)(((float)imageWidth) * pset.PositionX / 100);
						int realPositionY = (int)(((float)imageHeight) * pset.PositionY / 100);
						int realWidth = (int)(((float)imageWidth) * pset.Width / 100);
						int realHeight = (int)(((float)imageHeight) * pset.Height / 100);

						// Truncation can turn a small percentage into zero pixels: 1 percent of a
						// 50-pixel side is 0.5, cast to 0. Such a crop is not attempted, and the
						// result carries a null image with an empty name.
						if (realWidth == 0 || realHeight == 0)
						{
							// can't create
							outputImage = null;
						}
						else
						{
							outputImage = Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(img,
								new Atalasoft.Imaging.ImageProcessing.CropCommand(new Rectangle(realPositionX, realPositionY, realWidth, realHeight)), true);

							name = Source.Name + " CropRel";
						}

					}
					catch (Exception e)
					{
						// Logged against the creating component without a popup; the method
						// continues and returns a resource with a null image.
						VLog.Error(creator, SR.E20829, e, VPopup.Never);
					}
				}
				#endregion
				// A reused resource is updated in place and returned as the same object; otherwise
				// a new VResImage is created with the manager.
				if (reuse != null)
				{
					((VResImage)reuse).SetImage(outputImage, name);
					return reuse;
				}
				return new VResImage(manager, outputImage, name);
			}

			#region IResourceGenerator Members

			public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }

            public Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResTextureToken; } }

            #endregion
		}
		#endregion


		#region IManagedCategories Members

		/// <summary>
		/// Category order for GetSortedCats: the crop switch first, then position and size.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] { "Crop", "Position", "Size", "Image", "Asset" };

		public override bool CanCollapseContent
		{
			get
			{
				return true;
			}
		}


		public bool CanSort
		{
			get
			{
				return true;
			}
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public string[] GetSortedCats()
		{
			// Only for new Properties.
			return SORTED;
		}

		#endregion
	}
}
