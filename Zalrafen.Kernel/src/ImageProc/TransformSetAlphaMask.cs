/*
 * Puts an alpha channel taken from a second image onto a source image, as one step in the
 * image-processing component chain. Each public property reads and writes a value object that the
 * constructor creates in BGroup.A. When validation reports that group, ValidateComponent2 packs
 * the current values into a PS parameter set and asks the renderer's resource manager for a result
 * through the RG generator. When Active is false, it passes the source image through unchanged
 * instead. RG runs the mask command on the images held in PS and stores the outcome in a reused or
 * a new VResImage.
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
	#region TransformSetAlphaMask

	[MetaData]
	public class TransformSetAlphaMask : TransformSizeBase, IManagedCategories
	{
		#region Fields

		/// <summary>
		/// Backing value objects for the public properties. Deserialize replaces the instances the
		/// constructor made with the ones read from the stream.
		/// </summary>
		protected VResourceProperty _AlphaMaskSource;
		protected VInt32 _Merge;
		protected VBoolean _Resize;
		protected VInt32 _PositionX;
		protected VInt32 _PositionY;
		protected VBoolean _Active;

		#endregion

		#region Public properties

		[VBindable(Substitutable = true)]
		[VCategory("AlphaMask")]
		[DefaultValue(null)]
		public VResImage AlphaMaskSource
		{
			get { return (VResImage)_AlphaMaskSource.Value; }
			set { _AlphaMaskSource.SetValue(value); }
		}

		/// <summary>
		/// Stored as an int in _Merge: the getter casts back to the enum and the setter casts to
		/// int.
		/// </summary>
		[VCategory("AlphaMask")]
		[DefaultValue(Atalasoft.Imaging.ImageProcessing.AlphaMergeType.Append)]
		[MinMaxAttribute(0)]
		public Atalasoft.Imaging.ImageProcessing.AlphaMergeType Merge
		{
			get { return (Atalasoft.Imaging.ImageProcessing.AlphaMergeType)_Merge.Value; }
			set { _Merge.SetValue((int)value); }
		}

		[VCategory("AlphaMask")]
		[DefaultValue(true)]
		public bool Resize
		{
			get { return _Resize.Value; }
			set { _Resize.SetValue(value); }
		}

		/// <summary>
		/// The requested offset is not bounded by the image here; PS clamps it into the source
		/// image when the parameter set is built.
		/// </summary>
		[VCategory("Position")]
		[DefaultValue(0)]
		[MinMaxAttribute(0)]
		public int PositionX
		{
			get { return _PositionX.Value; }
			set { _PositionX.SetValue(value); }
		}

		[VCategory("Position")]
		[DefaultValue(0)]
		[MinMaxAttribute(0)]
		public int PositionY
		{
			get { return _PositionY.Value; }
			set { _PositionY.SetValue(value); }
		}

		[VCategory("AlphaMask")]
		[DefaultValue(true)]
		public bool Active
		{
			get { return _Active.Value; }
			set { _Active.SetValue(value); }
		}

		#endregion

		#region Constructors, Deserialize

		public TransformSetAlphaMask(VSite site, string name)
			: base(site, name)
		{
			_AlphaMaskSource = new VResourceProperty(BGroup.A, this, typeof(VResImage));
			_Merge = new VInt32(BGroup.A, this, (int)Atalasoft.Imaging.ImageProcessing.AlphaMergeType.Append);
			_Resize = new VBoolean(BGroup.A, this, true);
			_PositionX = new VInt32(BGroup.A, this, 0);
			_PositionY = new VInt32(BGroup.A, this, 0);
			_Active = new VBoolean(BGroup.A, this, true);
		}

		/// <summary>
		/// Writes version 1, then the six fields. Deserialize reads them back in exactly this
		/// order, so adding or reordering a field means changing both methods together.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);
			serializer.Write(_AlphaMaskSource);
			serializer.Write(_Merge);
			serializer.Write(_Resize);
			serializer.Write(_PositionX);
			serializer.Write(_PositionY);
			serializer.Write(_Active);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			_AlphaMaskSource = (VResourceProperty)deserializer.ReadObject();
			_Merge = (VInt32)deserializer.ReadObject();
			_Resize = (VBoolean)deserializer.ReadObject();
			_PositionX = (VInt32)deserializer.ReadObject();
			_PositionY = (VInt32)deserializer.ReadObject();
			_Active = (VBoolean)deserializer.ReadObject();
		}

		#endregion

		#region ValidateComponent

		/// <summary>
		/// Category order that GetSortedCats returns; every call hands out this same array
		/// instance.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static private string[] SORTED = new string[] { "AlphaMask", "Position", "Image", "Asset" };

		/// <summary>
		/// Runs only when group A is set in groups, the group all six value objects were created
		/// in. If Active is true, the previous result, the singleton generator and a fresh PS go to
		/// GetResource. If Active is false, the source image becomes the result without processing.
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
						new PS(_ImageSource.Value as VResImage, _AlphaMaskSource.Value as VResImage, (Atalasoft.Imaging.ImageProcessing.AlphaMergeType)_Merge.Value, _Resize.Value, _PositionX.Value, _PositionY.Value, _Active.Value));
				}
				else
				{
					_ImageResult.Value = _ImageSource.Value;
				}

				// Added in both branches, so the returned mask carries BGroup.a whenever group A
				// was handled.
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
		/// Snapshot of the inputs that RG.GenerateResource uses, with both images held through
		/// VResourceRef wrappers.
		/// </summary>
		private struct PS : IResourceMessage, IResourcePSName
		{
			public VResourceRef<VResImage> Source;
			public VResourceRef<VResImage> Alpha;
			public Atalasoft.Imaging.ImageProcessing.AlphaMergeType Merge;
			public bool Resize;
			public int PositionX;
			public int PositionY;
			public bool Active;

			public PS(VResImage Source, VResImage Alpha, Atalasoft.Imaging.ImageProcessing.AlphaMergeType Merge, bool Resize, int PositionX, int PositionY, bool Active)
			{
				this.Source = new VResourceRef<VResImage>(Source);
				this.Alpha = new VResourceRef<VResImage>(Alpha);
				this.Merge = Merge;
				this.Resize = Resize;

				// Starts at the origin, so if the source or its image is missing, the requested
				// position is ignored and stays 0,0.
				this.PositionX = 0;
				this.PositionY = 0;

				if (Source != null && Source.Value != null)
				{
					var iI = Source.Value as AtalaImage;
					int iW = iI.Width;
					int iH = iI.Height;

					// Clamps into 0..width-1. For a 640-pixel-wide image, PositionX 800 gives 639
					// and -5 gives 0; Y is clamped the same way against the height.
					if (PositionX < 0) this.PositionX = 0;
					else if (PositionX > iW - 1) this.PositionX = iW - 1;
					else this.PositionX = PositionX;
					if (PositionY < 0) this.PositionY = 0;
					else if (PositionY > iH - 1) this.PositionY = iH - 1;
					else this.PositionY = PositionY;
				}
				// Active only appears in ToString; GenerateResource does not read it.
				this.Active = Active;
			}

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				return string.Format("Set Alpha from Mask: source:{0}, alpha:{1}, act.:{2}, merge:{3}, resize:{4}, pos(x, y):{5}, {6}", Source.Resource == null ? "<null>" : Source.Resource.ToString(), Alpha.Resource == null ? "<null>" : Alpha.Resource.ToString(), Active.ToString(), Merge.ToString(), Resize.ToString(), PositionX.ToString(), PositionY.ToString());
			}

			public ResourceMessageEventArgs GetMessage()
			{
				return new ResourceMessageEventArgs("Image Processing: Set Alphamask");
			}

			public string GetResourcePSName()
			{
				return string.Format("Image Alpha Mask: {0}",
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
				// parameterSet must be the boxed PS built in ValidateComponent2; the unboxing cast
				// throws for any other type.
				PS Params = (PS)parameterSet;

				VResImage Source = (VResImage)Params.Source;
				VResImage Alpha = (VResImage)Params.Alpha;

				Atalasoft.Imaging.AtalaImage Img = null;
				string Name = "";

				// Without a valid source, Img stays null and Name stays empty, and the code below
				// still yields a result resource holding them.
				if (Source != null && Source.IsValid)
				{
					try
					{
						AtalaImage im1 = Source.Value as AtalaImage;
						AtalaImage im2 = Alpha.Value as AtalaImage;
						// The mask is placed at the clamped PS offset. Any exception in this block
						// is logged through VLog with popups off, which leaves Img null and Name
						// empty.
						Img = AtalaImageProcessing.ApplyImageCommand(
							im1,
							new Atalasoft.Imaging.ImageProcessing.Channels.SetAlphaFromMaskCommand(
							im2,
							Params.Resize,
							Params.Merge, new System.Drawing.Point(Params.PositionX, Params.PositionY)),
							true);
						// A source named "photo" and a mask named "mask" give "photo + Alpha of
						// mask".
						Name = Source.Name + " + Alpha of " + Alpha.Name;
					}
					catch (Exception e) { VLog.Error(creator, SR.E20831, e, VPopup.Never); }
				}

				// An existing resource is refilled in place and returned; otherwise a new
				// VResImage is created in manager.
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
