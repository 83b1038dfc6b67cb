/*
 * Wraps an Atalasoft AtalaImage as a resource of a VResourceManager: it reports category and
 * estimated memory, builds a 32x32 icon, and can register with the renderer's UriManager to watch
 * a source URI. The image counts as alive and valid exactly when it is non-null. SetImage replaces
 * it, increments generation and clears the cached icon, and DisposeResourceInternal disposes the
 * image.
 */
using System;
using System.ComponentModel;
using System.Drawing;

using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

using Zalrafen.Kernel.Tools;

using Atalasoft.Imaging;

namespace Zalrafen.ImageProc
{
	[Description("Image")]
	public class VResImage : VResource
	{
		AtalaImage image;
		string name;

		public override bool IsAlive { get { return image != null; } }
		public override bool IsValid { get { return image != null; } }
		public override object Value { get { return image; } }

		public override ResourceInfo ResourceInformation
		{
			get
			{
				string resName = null;
				if (this.ParameterSet is IResourcePSName)
					resName = ((IResourcePSName)this.ParameterSet).GetResourcePSName();

				return new ResourceInfo(ResourceCategories.ImageTexture | ResourceCategories.MemoryCritical, resName);
			}
		}

		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				if (image == null)
					return ResourceMemoryLoad.None;

				// Estimates bytes as width × height × bits per pixel ÷ 8. For example, 1024×768 at
				// 24 bits gives 2,359,296.
				var res = (uint)(image.Width * image.Height * image.ColorDepth / 8);
				return new ResourceMemoryLoad(
					new MemoryUsage(res),
					MemoryUsage.None);
			}
		}

		/// <summary>
		/// Retrieves the underlying Atalasoft Image
		/// </summary>
		public AtalaImage Image { get { return image; } }
		/// <summary>
		/// Retrieves the name of the image
		/// </summary>
		public string Name { get { return name == null ? "" : name; } }



		/// <summary>
		/// Sets or replaces the image.
		/// </summary>
		/// <remarks>
		/// Only use with images that were created for this usage!
		/// </remarks>
		public void SetImage(AtalaImage image, string name)
		{
			this.image = image;
			this.name = name;

			generation++;
			ClearIcon();
		}

		public VResImage(VResourceManager resManager, AtalaImage image, string name)
			: base(resManager, null)
		{
			SetImage(image, name);
		}

		protected override void DisposeResourceInternal()
		{
			if (image != null)
			{
				image.Dispose();
				image = null;
			}

			base.DisposeResourceInternal();
		}

		protected override System.Drawing.Bitmap CreateIcon(VRenderer renderer)
		{
			if (!IsValid) return null;
			return Icons.FromBitmap(image.ToBitmap(), UIStyle.WithDpi(32, 32));
		}

		Uri watchUri;
		public override void Watch(Uri uri)
		{
			// Any earlier watch is dropped first, so at most one URI is watched. If registration
			// throws, watchUri stays null and Unwatch will not try to unregister it.
			Unwatch();

			if (uri != null)
			{
				try
				{
					ResourceManager.Renderer.UriManager.Watch(uri, ResourceManager, this);
					watchUri = uri;
				}
				catch { watchUri = null; }
			}
		}

		public override void Unwatch()
		{
			if (watchUri != null)
			{
				try
				{
					// The finally block clears watchUri even if unregistering throws; the
					// exception still propagates.
					ResourceManager.Renderer.UriManager.Unwatch(watchUri, ResourceManager, this);
				}
				finally { watchUri = null; }
			}
		}

		public override string ToString()
		{
			// Falls back to the base text when no name was given.
			return name ?? base.ToString();
		}
	}
}
