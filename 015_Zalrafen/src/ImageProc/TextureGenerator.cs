/*
 * Provides an abstract base for image-producing nodes and a node that renders a fractal-noise
 * texture from its parameter set. Setting Parameters stores the new AllParams and invalidates the
 * revalidate input group. On the next validation the node asks the renderer's resource manager for
 * its image, passing a PS value that wraps the parameters. ImageResourceGenerator then picks a
 * color interpolator from the color map setting and has ImageCreator fill an image. GetImage shows
 * the generated image's icon when one is available, and the class icon otherwise.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Imaging;

using Atalasoft.Imaging;
using Atalasoft.Imaging.WinControls;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// Base class for image providers.
	/// </summary>
	[CategoryAttribute("Texture")]
	[VToolBoxItemAttribute("Image", "Image", "Icons.ImageLoader.png", "Zalrafen.Nodes.Design", ParentItem=typeof (ImageProcessing.SetTexture)), 
	ClassIcon("Icons.ImageLoader.png", "Zalrafen.Nodes.Design")
	]	
	public abstract class ImageProvider : VComponent
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ImageProvider"/> class.
		/// </summary>
		/// <param name="site">The site.</param>
		/// <param name="name">The name.</param>
		public ImageProvider(VSite site, string name) : base(site, name)
		{			
		}
	}

}



namespace Zalrafen.ImageProc.FNG
{
	/// <summary>
	/// Defines a node which generates a texture using a 2D fractal noise function.
	/// </summary>
	[CategoryAttribute("Texture")]
	[VToolBoxItemAttribute("Texture Generator", "TexGen", "Icons.TextureGenerator.png", "Zalrafen.Nodes.Design", 
	 ParentItem=typeof(ImageProcessing.SetTexture),
	 BaseItem=typeof(ImageProvider)),	
	ClassIcon("Icons.TextureGenerator.png", "Zalrafen.Nodes.Design")
	 ]
	public class TextureGenerator : ImageProvider, IDynamicIcon
	{
		#region Fields
		
		/// <summary>
		/// Output slot for the generated VResImage; ValidateComponent2 replaces its value and the
		/// Image getter casts it back.
		/// </summary>
		private VResourceProperty _Image;
		/// <summary>
		/// Input slot holding the AllParams set; it is created with a default AllParams, so
		/// Parameters starts non-null.
		/// </summary>
		private VObject _Parameters;
		#endregion
		#region Properties
		
		/// <exclude/>
		protected override BGroup InputGroups 
		{
			// Only the revalidate group is reported as input, which is the group the Parameters
			// setter invalidates.
			get { return INPUT_REVALIDATE; }
		}
		
		/// <summary>
		/// Gets the image generated.
		/// </summary>
		/// <value>The image generated.</value>
		[VBindable(VBindableSupport.Get)]
		[CategoryAttribute("Image")]		
		public VResImage Image 
		{
			get 
			{
				return (VResImage)_Image.Value;
			}
		}

		/// <summary>
		/// Gets/sets the parameters.
		/// </summary>
		/// <value>The parameters.</value>
		[VBindable(VBindableSupport.None)]
		[CategoryAttribute("Texture")]
		[EditorAttribute("Zalrafen.Nodes.Design.TexGenTypeEditor, Zalrafen.Nodes.Design", typeof(UITypeEditor))]
		public AllParams Parameters 
		{
			get 
			{
				return _Parameters.Value as AllParams;
			}
			set 
			{
				// Any change of reference, including to or from null, stores the value and
				// revalidates. The Equals test only adds a case when the same object is passed
				// back and reports itself unequal.
				if (_Parameters.Value != value || 
					(value != null && !value.Equals(_Parameters.Value))) {
					_Parameters.Value = value;
					Invalidate(INPUT_REVALIDATE);
				}
			}
		}

		#endregion
		/// <exclude/>
		/// <summary>
		/// Initializes a new instance of the <see cref="TextureGenerator"/> class.
		/// </summary>
		/// <param name="site">The site.</param>
		/// <param name="name">The name.</param>
		public TextureGenerator(VSite site, string name) : base(site, name) 
		{
			// The VObject and VResourceProperty are built before anything reads Parameters or
			// Image, since both getters dereference these fields.
			_Parameters = new VObject(INPUT_REVALIDATE, this, typeof(AllParams), new AllParams());
			
			_Image = new VResourceProperty(OUTPUT_POST, this, typeof(VResImage));
			
			_Parameters.Favored = true;
		}

		#region Serialization

		/// <exclude/>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);
			// The version tag is written after the base data and before the two slots; Deserialize
			// reads them back in this same order.
			serializer.WriteVersion(1);
			serializer.Write(_Image);
			serializer.Write(_Parameters);
		}

		/// <exclude/>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion(1);
			// Both slots are replaced by the deserialized objects, so they must be read in the
			// order Serialize wrote them: image first, then parameters.
			_Image = (VResourceProperty) deserializer.ReadObject();
			_Parameters = (VObject)deserializer.ReadObject();

		}

		#endregion
		#region Validate Logic

		/// <exclude/>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// The image is rebuilt only when the Overridden bit is set in the incoming groups;
			// otherwise the groups pass through unchanged.
			if ((groups & BGroup.Overridden) != 0) 
			{
				// The manager is given the current image as the reuse candidate and a PS built
				// from the parameters, and whatever it returns becomes the new output.
				_Image.Value = renderer.ResourceManager.GetResource (
					this, _Image.Value, 
					ImageResourceGenerator.Singleton, 
					new PS(_Parameters.Value as AllParams) );
								
				if (_Image.Value != null && _Image.Value.IsValid)
				{
					object img = _Image.Value.Value;					
				}
				
				// If we actually did recreate something then we enforce the 
				// next pipeline phase.
				groups |= BGroup.Prerender2D;													
			}
			return groups;
		}
		
		#endregion
		#region IDynamicIcon Members

		/// <summary>
		/// Gets the image.
		/// </summary>
		/// <returns></returns>
		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			VResImage res = _Image.Value as VResImage;
			if (res != null) 
			{
				Image result = res.GetIcon(renderer);
				if (result != null) 
				{
					return result;
				}
			}			
			return classIconProvider.GetClassIcon(this.GetType());			
		}
		#endregion

		#region PS Structure
		/// <summary>
		/// PS wraps the parameters as the value passed to the resource manager. Its equality and
		/// hash depend only on allParams, so two PS values with equal parameters compare equal and
		/// two null sets hash to 0.
		/// </summary>
		struct PS : IResourceMessage 
		{
			public AllParams allParams;
			public PS(AllParams allParams) 
			{
				this.allParams = allParams == null ? null : allParams.Clone();
			}
			public override string ToString() 
			{
				return String.Format ("PS TexGen");
			}

			public override int GetHashCode() 
			{
				return allParams == null ? 0 : allParams.GetHashCode();
			}

			public override bool Equals(object obj) 
			{
				if (obj is PS) return object.Equals (((PS)obj).allParams, allParams);
				return false;
			}

			public ResourceMessageEventArgs GetMessage ()
			{
				return new ResourceMessageEventArgs("Fractal Noise Texture");
			}
			#endregion
		}
		#region ImageResourceGenerator sub-class
		private class ImageResourceGenerator : IResourceGenerator 
		{

			/// <summary>
			/// One shared generator instance is passed on every resource request.
			/// </summary>
			public static ImageResourceGenerator Singleton = new ImageResourceGenerator();

			#region IResourceGenerator Members

			/// <exclude/>
			/// <summary>
			/// Generates the resource.
			/// </summary>
			/// <param name="creator">The creator.</param>
			/// <param name="manager">The manager.</param>
			/// <param name="reuse">The reuse.</param>
			/// <param name="parameterSet">The parameter set.</param>
			/// <param name="device">The device.</param>
			/// <returns></returns>
			public Zalrafen.Kernel.Gfx.VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, Zalrafen.Kernel.Gfx.VResourceManager manager, Zalrafen.Kernel.Gfx.VResource reuse, ValueType parameterSet, VDevice device)
			{                                             				
				PS ps = (PS)parameterSet;
				AtalaImage result = null;
				// A valid reuse resource supplies its AtalaImage, which CreateImage keeps when
				// width, height and 32bpp BGRA format still match.
				if (reuse != null && reuse.IsValid) result = reuse.Value as AtalaImage;
				
				// With null parameters no texture is drawn, and result stays as the reused image
				// or null.
				if (ps.allParams != null)
				{
					if (manager.Renderer.Progress != null)
					{
						manager.Renderer.Progress.Message("Generating Texture");
					}
					try
					{						
						NoiseData nd = new NoiseData();
						nd.AllParams = ps.allParams;
						// Setup the color interpolator
						IColorInterpolator interp = null;
						switch (nd.AllParams.ColorMap.Interpolation)
						{
							case ColorInterpolation.Constant:
								interp = new ConstantColorInterpolator();
								break;
							case ColorInterpolation.SmoothStep:
								interp = new SmoothstepColorInterpolator();
								break;
							case ColorInterpolation.Linear:
							// Linear is also the fallback for any interpolation value not listed.
							default:
								interp = new LinearColorInterpolator();
								break;
						}

						ImageCreator doer = new ImageCreator();
						result = doer.CreateImage(result, nd, nd.AllParams.ColorMap.GetColorMap(), interp);
					}
					catch (Exception ex)
					{
						// After a logged failure, result still holds the reused image or null, and
						// it is wrapped below as if generation had succeeded.
						VLog.Error("TextureGenerator", "Failed to generate Texture.", ex, VPopup.None);
					}
				}
				
				VResImage image = null;
				// A null reuse means a new VResImage is created around result, which may itself be
				// null.
				if (reuse == null) 
				{
					image = new VResImage (manager, result, "Generator");
				} 
				else 
				{
					// Otherwise the reuse resource is assumed to be a VResImage and is updated in
					// place, so the same resource object is returned.
					image = (VResImage)reuse;
					image.SetImage (result, "Generator");
				}
				return image;                            
			}                                                                               
			#endregion
		}
		#endregion
	}
}
