/*
 * Adjusts the colour saturation of an upstream image as a filter component with a saturation level
 * and an on/off switch. When parameter group A is flagged, ValidateComponent2 either routes the
 * source image straight to the result or asks the renderer's resource manager for a saturated
 * copy. For the copy it hands the nested RG generator a PS value holding the source and the level.
 * RG applies the library's SaturationCommand and stores the outcome in a reused or new VResImage.
 * Serialize and Deserialize persist both parameters in a fixed order after the base state.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc
{
	[MetaData()]
	public class FilterSaturation : FilterBase, IManagedCategories
	{
		#region variables

		/// <summary>
		/// Saturation factor, passed unchanged into SaturationCommand; defaults to 1.
		/// </summary>
		protected VSingle _SatLevel;
		protected VBoolean _Active;

		#endregion

		#region properties

		[VCategory("Saturation")]
		[System.ComponentModel.DefaultValue(1f)]
		public float SatLevel { get { return _SatLevel.Value; } set { _SatLevel.SetValue(value); } }

		[VCategory("Saturation")]
		[System.ComponentModel.DefaultValue(true)]
		public bool Active { get { return _Active.Value; } set { _Active.SetValue(value); } }
		
		#endregion

		#region constructor

		public FilterSaturation(VSite site, string name)
			: base(site, name)
		{
			// Both parameters are created in BGroup.A, the group ValidateComponent2 tests before
			// rebuilding the result.
			_SatLevel = new VSingle(BGroup.A, this, 1);
			_Active = new VBoolean(BGroup.A, this, true);
		}

		#endregion

		#region serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize reads version 1 and then these objects in exactly this order, so a new
			// field must be appended at the same position in both methods.
			serializer.WriteVersion(1);
			serializer.Write(_SatLevel);
			serializer.Write(_Active);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			// Replaces the parameter objects made by the constructor with the stored ones, in the
			// order Serialize wrote them.
			_SatLevel = (VSingle)deserializer.ReadObject();
			_Active = (VBoolean)deserializer.ReadObject();
		}
		#endregion

		#region validation

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Bulding the resulting Bitmap
			if ((groups & BGroup.A) != 0)
			{
				// When inactive the filter is a pass-through: the result is the source resource
				// itself and no copy is generated.
				if (_Active.Value)
				{
					// GetResource receives the current result together with the singleton
					// generator and a PS snapshot, and its return value becomes the new result.
					_ImageResult.Value = renderer.ResourceManager.GetResource
						(
							this,
							_ImageResult.Value,
							RG.Singleton,
                            new PS((VResImage)_ImageSource.Value, _SatLevel.Value, _Active.Value)
						);
				}
				else 
				{
					_ImageResult.Value = _ImageSource.Value;
				}

				// Adds lower-case group a to the returned flags whenever group A was handled, in
				// either branch.
				groups |= BGroup.a;
			}

			return groups;
		}
		#endregion


		#region Param struct

		/// <summary>
		/// Parameter set passed to the resource manager and unpacked by RG.GenerateResource; Active
		/// is always true here because PS is only built in the active branch.
		/// </summary>
		private struct PS : IResourceMessage, IResourcePSName
		{
			public VResourceRef<VResImage> Source;
			public double SatLevel;
			public bool Active;

			public PS(VResImage Source, double SatLevel, bool Active)
			{
				this.Source = new VResourceRef<VResImage>(Source);
				this.SatLevel = SatLevel;
				this.Active = Active;
			}

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				return string.Format("Saturation:" +
					" source:{0}, act.:{1}, satLevel:{2}",
					Source.Resource == null ? "<null>" : Source.Resource.ToString(),
					Active.ToString(),
					SatLevel.ToString());
			}

			#region IResourceMessage Members

			public ResourceMessageEventArgs GetMessage() { return new ResourceMessageEventArgs("Image Processing: Saturation"); }

			#endregion

			#region IResourcePSName Members

			public string GetResourcePSName()
			{
				return string.Format("Image Saturation: {0}",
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
					// and name stays empty, and the method still returns an image resource, just
					// without a bitmap.
					try
					{
						Atalasoft.Imaging.AtalaImage img = Source.Value as Atalasoft.Imaging.AtalaImage;
						
						NewBMP1 = Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(img,
							new Atalasoft.Imaging.ImageProcessing.Effects.SaturationCommand(pset.SatLevel), true);

                        name = Source.Name + " Saturation";
					}
					catch (Exception e)
					{
						// Logged against the creating component without a popup; execution falls
						// through to return the empty resource.
						VLog.Error(creator, SR.E20828, e, VPopup.Never);
					}
				}
				#endregion
				// A reused resource is updated in place and returned as the same object; otherwise
				// a new VResImage is created with the manager.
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
		/// Category order returned by GetSortedCats, putting the saturation controls first.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] { "Saturation", "Image", "Asset" };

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
