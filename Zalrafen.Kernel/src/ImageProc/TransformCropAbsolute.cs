/*
 * Crops an upstream image to a pixel rectangle given by position and size, with an on/off switch.
 * On a change to parameter group A, ValidateComponent2 either passes the source through or asks
 * the resource manager for a cropped image. It supplies a PS value whose constructor clamps the
 * rectangle to the source image's dimensions. The nested RG generator then runs the library's
 * CropCommand with that rectangle and writes the result into a reused or new VResImage. The five
 * parameters are serialized after the base state in a fixed order that Deserialize reads back.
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
	public class TransformCropAbsolute : TransformCropBase, IManagedCategories
	{
		#region variables

		/// <summary>
		/// Top-left corner of the crop in source pixels; the properties forbid negatives, and PS
		/// also clamps against the image size.
		/// </summary>
		protected VInt32 _PositionX;
		protected VInt32 _PositionY;

		/// <summary>
		/// Crop size in pixels, 256 by 256 by default; PS cuts sizes larger than the source down to
		/// the source size.
		/// </summary>
		protected VInt32 _Width;
		protected VInt32 _Height;
		protected VBoolean _Active;

		#endregion

		#region properties

		[VCategory("Position")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0)]

		[Unit("px")]
		public int PositionX { get { return _PositionX.Value; } set { _PositionX.SetValue(value); } }

		[VCategory("Position")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0)]

		[Unit("px")]
		public int PositionY { get { return _PositionY.Value; } set { _PositionY.SetValue(value); } }

		[VCategory("Size")]
		[System.ComponentModel.DefaultValue(256)]
		[MinMax(0)]

		[Sort(0, 0)]
		[Unit("px")]
		public int Width { get { return _Width.Value; } set { _Width.SetValue(value); } }

		[VCategory("Size")]
		[System.ComponentModel.DefaultValue(256)]
		[MinMax(0)]

		[Sort(1, 0)]
		[Unit("px")]
		public int Height { get { return _Height.Value; } set { _Height.SetValue(value); } }

		[VCategory("Crop")]
		[System.ComponentModel.DefaultValue(true)]
		public bool Active { get { return _Active.Value; } set { _Active.SetValue(value); } }
	
		#endregion

		#region constructor

		public TransformCropAbsolute(VSite site, string name)
			: base(site, name)
		{
			// All five parameters are created in BGroup.A, the group ValidateComponent2 tests
			// before rebuilding the cropped image.
			_PositionX = new VInt32(BGroup.A, this, 0);
			_PositionY = new VInt32(BGroup.A, this, 0);
			_Width = new VInt32(BGroup.A, this, 256);
			_Height = new VInt32(BGroup.A, this, 256);
			_Active = new VBoolean(BGroup.A, this, true);
		}

		#endregion

		#region serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize reads these objects back under version 1 in exactly this order, so any
			// new field must be appended in both methods.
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
			_PositionX = (VInt32)deserializer.ReadObject();
			_PositionY = (VInt32)deserializer.ReadObject();
			_Width = (VInt32)deserializer.ReadObject();
			_Height = (VInt32)deserializer.ReadObject();
			_Active = (VBoolean)deserializer.ReadObject();
		}
		#endregion

		#region validation

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Bulding the resulting Bitmap
			if ((groups & BGroup.A) != 0)
			{
				// An inactive crop uses the source resource as its result and generates nothing.
				if (_Active.Value)
				{
					// The raw property values are passed; all range clamping against the current
					// source image happens in the PS constructor.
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

				// Adds lower-case group a to the returned flags whenever group A was processed.
				groups |= BGroup.a;
			}

			return groups;
		}
		#endregion


		#region Param struct

		private struct PS : IResourceMessage, IResourcePSName
		{
			public VResourceRef<VResImage> Source;
			public int PositionX;
			public int PositionY;
			public int Width;
			public int Height;
			public bool Active;

			/// <summary>
			/// Builds the crop rectangle from clamped values; with no source or no image value all
			/// four coordinates stay 0.
			/// </summary>
			public PS(VResImage Source, int PositionX, int PositionY, int Width, int Height, bool Active)
			{
				this.Source = new VResourceRef<VResImage>(Source);
				this.Width = 0;
				this.Height = 0;
				this.PositionX = 0;
				this.PositionY = 0;
				if (Source != null && Source.Value != null)
				{
					Atalasoft.Imaging.AtalaImage img = Source.Value as Atalasoft.Imaging.AtalaImage;

					// Dimensions of the current source bitmap, the bounds for all four clamps
					// below.
					int imageWidth = img.Width;
					int imageHeight = img.Height;

					// X is kept between 0 and imageWidth minus the smaller of Width and
					// imageWidth. Example: on an 800 by 600 image with X = 700 and Width = 256 the
					// limit is 800 - 256 = 544, so X becomes 544; with Width = 1000 the limit is
					// 0.
					if (PositionX < 0)
					{
						this.PositionX = 0;
					}
					else if (PositionX > imageWidth - Math.Min(Width, imageWidth))
					{
						this.PositionX = imageWidth - Math.Min(Width, imageWidth);
					}
					else
					{
						this.PositionX = PositionX;
					}

					// Same rule vertically, using Height and imageHeight.
					if (PositionY < 0)
					{
						this.PositionY = 0;
					}
					else if (PositionY > imageHeight - Math.Min(Height, imageHeight))
					{
						this.PositionY = imageHeight - Math.Min(Height, imageHeight);
					}
					else
					{
						this.PositionY = PositionY;
					}

					// Sizes are clamped to 0 through the image dimension. For non-negative
					// requests the limit above equals imageWidth minus the clamped width, so X +
					// Width never passes the right edge.
					if (Width < 0)
					{
						this.Width = 0;
					}
					else if (Width > imageWidth)
					{
						this.Width = imageWidth;
					}
					else
					{
						this.Width = Width;
					}

					if (Height < 0)
					{
						this.Height = 0;
					}
					else if (Height > imageHeight)
					{
						this.Height = imageHeight;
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
				// Reports the clamped values, which can differ from the property values the user
				// set.
				return string.Format("Crop Absolute:" +
					" source:{0}, act.:{1}, pos(x,y):{2}, {3}, size(w,h):{4}, {5}",
					Source.Resource == null ? "<null>" : Source.Resource.ToString(),
					Active.ToString(),
					PositionX.ToString(), PositionY.ToString(),
					Width.ToString(), Height.ToString());
			}

			#region IResourceMessage Members

			public ResourceMessageEventArgs GetMessage() { return new ResourceMessageEventArgs("Image Processing: Crop absolute"); }

			#endregion

			#region IResourcePSName Members

			public string GetResourcePSName()
			{
				return string.Format("Image Crop Abs.: {0}",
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

				Atalasoft.Imaging.AtalaImage NewBMP1 = null;
				string name = "";

				#region GenerateBitmap

				// check wether the source image is valid
				if (Source != null && Source.IsValid)
				{
					// If the source is missing or invalid, or any step throws, NewBMP1 stays null
					// and name stays empty, yet a resource is still returned.
					try
					{
						Atalasoft.Imaging.AtalaImage img = Source.Value as Atalasoft.Imaging.AtalaImage;
						
						// The rectangle is taken directly from the PS fields, already clamped
						// inside the source bounds.
						NewBMP1 = Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(img,
							new Atalasoft.Imaging.ImageProcessing.CropCommand(new Rectangle(pset.PositionX, pset.PositionY, pset.Width, pset.Height)), true);

						name = Source.Name + " CropAbs";
					}
					catch (Exception e)
					{
						// Logged against the creating component without a popup; the method
						// continues and returns a resource holding a null image.
						VLog.Error(creator, SR.E20829, e, VPopup.Never);
					}
				}
				#endregion
				// A reused resource gets the new image in place and is returned as the same
				// object; otherwise a new VResImage is created with the manager.
				if (reuse != null)
				{
					((VResImage)reuse).SetImage(NewBMP1, name);
					return reuse;
				}
				return new VResImage(manager, NewBMP1, name);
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
