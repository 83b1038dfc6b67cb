/*
 * Holds an AtalaImage as a resource of a resource manager, reporting it alive and valid only while
 * an image is set. SetImage swaps the image and name and clears the icon. Disposal releases the
 * image, and Watch and Unwatch keep at most one URI registered with the renderer's URI manager.
 */
namespace Zalrafen.ImageProc
{
	using System;
	using System.Drawing;
	using Atalasoft.Imaging;

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.Gfx;

	[System.ComponentModel.Description("Image")]
	public class VResImage : VResource
	{
		AtalaImage	image;
		string		name;
		Uri			watchUri;

		#region Properties

		public override bool		IsAlive	{ get { return image != null; } }
		public override bool		IsValid	{ get { return image != null; } }

		public override object	Value { get { return image; } }
		public AtalaImage		Image { get { return image; } }

		public string	Name	{ get { return name == null ? "" : name; } }

		public void SetImage (AtalaImage image, string name)
		{
			this.image = image;
			this.name = name;

			ClearIcon();
		}

		#endregion

		#region Construction

		public VResImage (VResourceManager resManager, AtalaImage image, string name) : base (resManager, null, typeof (AtalaImage))
		{
			SetImage (image, name);
		}

		protected override void DisposeResource()
		{
			if (image != null)
			{
				image.Dispose();
				// Nulling after Dispose makes IsValid false and stops a second DisposeResource
				// call from disposing the image again.
				image = null;
			}

			base.DisposeResource();
		}
 
		#endregion

		#region Icon

		protected override Bitmap CreateIcon(VRenderer renderer)
		{
			if (!IsValid)	return null;

			// The icon is made from the image's bitmap mirror at 32 by 32.
			return Zalrafen.Kernel.Tools.Icons.FromBitmap((Bitmap) image.BitmapMirror, new Size (32, 32));
		}

		#endregion

		#region Watch

		public override void Watch (Uri uri)
		{
			// Dropping the old registration first means a null URI simply stops watching.
			Unwatch();

			if (uri != null)
			{
				ResourceManager.Renderer.UriManager.Watch (uri, ResourceManager, this);
				watchUri = uri;
			}
		}

		public override void Unwatch()
		{
			if (watchUri != null)
			{
				try
				{
					ResourceManager.Renderer.UriManager.Unwatch (watchUri, ResourceManager, this);
				}
				finally
				{
					// Clearing in finally leaves no stale URI even if the manager's Unwatch
					// throws.
					watchUri = null;
				}
			}
		}

		#endregion

		public override string ToString()
		{
			// Unlike Name, which gives an empty string, an unnamed resource falls back to the base
			// text.
			return name == null ? base.ToString() : name;
		}
	}
}
