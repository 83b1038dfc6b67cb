/*
 * Component that produces a noise texture image from an AllParams set. Changing Parameters or
 * calling ResetParameters invalidates group A. ValidateComponent2 then asks the resource manager
 * for an image through the nested ImageResourceGenerator, passing a PS struct that holds a clone
 * of the parameters, and marks group a as updated. The generator runs NoiseData and ImageCreator
 * and wraps the result in a VResImage, reusing the previous resource and bitmap when it can.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using Atalasoft.Imaging;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc.FNG
{
	[MetaData]
	public class TextureGenerator : ImageProvider , IDynamicIcon
	{	
		/// <summary>
		/// Registered under BGroup.a as the output resource, while _Parameters is registered under
		/// BGroup.A as the input.
		/// </summary>
		private VResourceProperty _Image;
		private VObject _Parameters;

		protected override BGroup InputGroups { get { return BGroup.A; } }
				
		#region Public Bindable Properties
		
		[VBindable(VBindableSupport.Source)]
		[VCategory("Image")]
		public VResImage Image { get { return (VResImage)_Image.Value; } }

		[VBindable(VBindableSupport.None)]
		[VCategory("Texture")]
		[System.ComponentModel.Editor(@"Zalrafen.Designer.Wizards.TexGenTypeEditor, Zalrafen.Designer"
            , typeof(System.Drawing.Design.UITypeEditor))]
        public AllParams Parameters { 
			get { return _Parameters.Value as AllParams; } 
			set 
			{			
				// Invalidates whenever the reference changes. Assigning the same instance after
				// editing it in place does not invalidate, because it equals itself.
				if (_Parameters.Value != value || (value != null && value.Equals(_Parameters.Value) == false))			
				{	
					_Parameters.Value = value;
				
					Invalidate(BGroup.A);
				}
			} 
		}

		public void ResetParameters() {
			// Replaces the set with a fresh default AllParams and always invalidates, unlike the
			// setter.
			_Parameters.Value = new AllParams();

            Invalidate(BGroup.A);
		}

		#endregion

		#region Constructor		

		public TextureGenerator(VSite site, String name) 
            : base(site, name)
		{
			_Parameters = new VObject(BGroup.A, this, typeof(AllParams), new AllParams());


			_Image = new VResourceProperty(BGroup.a, this, typeof(VResImage));

			_Parameters.Favored = true;
		}
		
		
		#endregion Constructor

		#region IVSerializable Members



		/// <summary>
		/// Writes base data first, then version 1, the image and the parameters. Deserialize reads
		/// them in the same order.
		/// </summary>
		protected override void Serialize( ISerializer serializer, StreamingContext context )
		{
            base.Serialize(serializer, context);

			serializer.WriteVersion(1);
			
			serializer.Write(_Image);
			serializer.Write(_Parameters);
		}
		protected override void Deserialize( IDeserializer deserializer, StreamingContext context )
		{
            base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			
			_Image = (VResourceProperty)deserializer.ReadObject();
			_Parameters = (VObject)deserializer.ReadObject();
		}

		#endregion
		
		#region Resource Update
	
		protected override BGroup ValidateComponent2( VRenderer renderer, VDevice device, BGroup groups )
		{
			if ((groups & BGroup.A) != 0)
			{
				// PS clones the parameters, so the request is fixed to their values at this
				// moment, even if they are edited later.
				_Image.Value = renderer.ResourceManager.GetResource(this, _Image.Value, ImageResourceGenerator.Singleton, new PS(_Parameters.Value as AllParams));

				groups |= BGroup.a;
			}
			return groups;
		}
		
		/// The actual Resource Generator
		private class ImageResourceGenerator : IResourceGenerator
		{
			public static ImageResourceGenerator Singleton = new ImageResourceGenerator();

			public VResource GenerateResource( IVComponent creator, VResourceManager manager,
				VResource reuse, System.ValueType parameterSet, VDevice device )
			{
				PS ps = (PS)parameterSet;
				
				Atalasoft.Imaging.AtalaImage reuseImage = null;
				// The old bitmap is passed on for reuse only if the reused resource is still
				// valid.
				if (reuse != null && reuse.IsValid)
					reuseImage = reuse.Value as Atalasoft.Imaging.AtalaImage;
				
				if (ps.allParams != null)
				{										
					if (manager.Renderer.Progress != null) 
						manager.Renderer.Progress.Message( SR.FontTextureGenerator_Progress);

					try { 
						NoiseData noiseData = new NoiseData();
						noiseData.AllParams = ps.allParams;
						
						// make interpolator
						IColorInterpolator interpolator = null;
						// Any interpolation other than Constant or SmoothStep falls back to
						// linear.
						switch ( noiseData.AllParams.ColorMap.Interpolation) {
							case ColorInterpolation.Constant: interpolator = new ConstantColorInterpolator(); break;
							case ColorInterpolation.SmoothStep: interpolator = new SmoothstepColorInterpolator(); break;
							default : interpolator = new LinearColorInterpolator(); break;
						}

						ImageCreator creator2 = new ImageCreator();
						reuseImage = creator2.CreateImage(reuseImage, noiseData, noiseData.AllParams.ColorMap.GetColorMap(), interpolator);						
					}
					catch (Exception ex) {
                        VLog.Error(creator, SR.E21513, ex, VPopup.Never);
					}
				}
				
				VResImage result = null;
				// Without a reused resource a new VResImage is built. Otherwise the old one is
				// updated in place with the new or unchanged bitmap.
				if (reuse == null) 
				{					
					result = new VResImage( manager, reuseImage, "Generator");
				}
				else 
				{
					result = (VResImage)reuse;
					result.SetImage( reuseImage, "Generator" );
				}

				return result;
			}

			public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }

			/// Profiling Token
			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken {
				get { return VResourceManager.VResTextureToken; } }
		}



		/// Private Resource Struct
		private struct PS : IResourceMessage, IResourcePSName
		{
			/// <summary>
			/// Equality and hash follow AllParams, so two PS values match when their parameter sets
			/// are Equal or both null.
			/// </summary>
			public AllParams allParams;
			public PS(AllParams allParams)
			{
				// The constructor calls Clone on non-null parameters; null stays null.
				this.allParams = allParams == null ? null : allParams.Clone();
			}

			public override String ToString()
			{
				return String.Format("PS TexGen");
			}
			
			public override int GetHashCode()
			{				
				return allParams == null ? 0 : allParams.GetHashCode();
			}
		
			public override bool Equals( object obj ) 
			{
				return obj is PS && 
					Object.Equals(((PS)obj).allParams, allParams);
			}

			public Zalrafen.Kernel.Gfx.ResourceMessageEventArgs GetMessage() { return new ResourceMessageEventArgs("Fractal Noise Texture"); }
			
			public string GetResourcePSName() {
                return String.Format("Texture Generator Image: {0}", allParams?.imageWidth, allParams?.imageHeight);
			}

		}

		#endregion


		/// <summary>
		/// Uses the generated image's icon when there is one, else the class icon.
		/// </summary>
		public System.Drawing.Image GetImage (IClassIconProvider classIconProvider, VRenderer renderer)
		{
			VResImage image = _Image.Value as VResImage;
			if (image != null)
			{
				Image icon = image.GetIcon (renderer);
				if (icon != null) return icon;
			}

			return classIconProvider.GetClassIcon (GetType());
		}
	}

}
