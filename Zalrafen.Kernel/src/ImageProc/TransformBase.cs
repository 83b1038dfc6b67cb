/*
 * Base class for single-input image transforms. It holds an ImageSource property in group A and an
 * ImageResult property in group a, and it writes both after the VComponent data under version 1.
 * Its icon comes from the current result image, falling back to the class icon. Its tooltip is
 * taken from the component bound to its source when that component provides one.
 */
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Drawing;
using System.ComponentModel;
using Zalrafen.Kernel;

namespace Zalrafen.ImageProc
{
	[PropertyBindingTransformer (typeof (VResImage),
		typeof (VResourceProperty), "ImageSource", "ImageResult")]
	[MetaData]
	public class TransformBase : VComponent, IDynamicIcon, IToolTipProvider
	{
		// virtuals:

		protected override BGroup InputGroups
		{
			// Only group A counts as input; ImageResult sits in group a.
			get { return BGroup.A; }
		}

		// -------------------------------------------

		protected VResourceProperty _ImageResult;

		/// <summary>
		/// Resulting image
		/// </summary>
		[VBindable (VBindableSupport.Source)]
		[VCategory ("Image")]
		public VResImage ImageResult
		{
			get { return (VResImage) _ImageResult.Value; }
		}

		// -------------------------------------------

		protected VResourceProperty _ImageSource;

		/// <summary>
		/// Source image
		/// </summary>
		[VBindable (Substitutable = true)]
		[VCategory ("Image")]
		[DefaultValue (null)]
		public VResImage ImageSource
		{
			get { return (VResImage) _ImageSource.Value; }
			set { _ImageSource.SetValue (value); }
		}

		// -------------------------------------------



		// -------------------------------------------

		/// <summary>
		/// Default constructor
		/// </summary>
		public TransformBase (VSite site, string name)
			: base (site, name)
		{
			// Source goes in group A and result in group a, so a subclass can react to A and
			// report a.
			_ImageSource = new VResourceProperty (BGroup.A, this, typeof (VResImage));
			_ImageResult = new VResourceProperty (BGroup.a, this, typeof (VResImage));
		}

		/// <summary>
		/// Internal: Serialization
		/// </summary>
		protected override void	Serialize (ISerializer serializer, StreamingContext context)
		{
			// Writes source before result after version byte 1; Deserialize reads them back in the
			// same order.
			base.Serialize (serializer, context);

			serializer.WriteVersion ((byte) 1);

			serializer.Write (_ImageSource);
			serializer.Write (_ImageResult);
		}

		/// <summary>
		/// Internal: Deserialization
		/// </summary>
		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion ((byte) 1);

			_ImageSource = (VResourceProperty) deserializer.ReadObject();
			_ImageResult = (VResourceProperty) deserializer.ReadObject();
		}

		/// <summary>
		/// Uses the result image's icon when a result exists and GetIcon returns non-null;
		/// otherwise uses the class icon for the runtime type.
		/// </summary>
		public System.Drawing.Image GetImage (IClassIconProvider classIconProvider, VRenderer renderer)
		{
			VResImage image = _ImageResult.Value as VResImage;
			if (image != null)
			{
				var img = image.GetIcon (renderer);
				if (img != null)
					return img;
			}
			return classIconProvider.GetClassIcon (this.GetType ());
		}

		/// <summary>
		/// When the source is bound to a tooltip provider, that provider's text is returned. Since
		/// this class is also a provider and GetToolTipText calls GetToolTip, chained transforms
		/// pass the lookup upstream until a component is reached that is not bound further.
		/// </summary>
		public override string GetToolTip ()
		{
			if (_ImageSource.Binding != null && _ImageSource.Binding.SourceC is IToolTipProvider)
				return (_ImageSource.Binding.SourceC as IToolTipProvider).GetToolTipText ();
			else
				return base.GetToolTip ();
		}

		/// <summary>
		/// Makes GetToolTip available through IToolTipProvider so that downstream components bound
		/// to this one can show its text.
		/// </summary>
		public string GetToolTipText ()
		{
			return this.GetToolTip ();
		}
	}

}
