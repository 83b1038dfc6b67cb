/*
 * Wraps a GDI+ Bitmap as a resource whose device is left null. Setting a different bitmap first
 * disposes the current one, and every call clears the cached icon. IsValid only checks that a
 * bitmap is held. IsAlive also reads Bitmap's private nativeImage field through reflection, looked
 * up once in the static constructor, so a zero native handle counts as not alive.
 */
using System;
using System.Reflection;
using System.Drawing;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// Wrapper for Bitmaps/Images
	/// </summary>
	public class VResBitmap : VResource
	{
		Bitmap bm;
		#region Overrides
		public override		bool IsAlive
		{
			get
			{
				return (this.bm != null) && (GetNativeImage(bm) != IntPtr.Zero);
			}		
		}
	
		public override		bool IsValid
		{
			get
			{
				return (bm != null);
			}
		}

		public override		object Value
		{
			get
			{
				return bm;
			}
		}
		#endregion
		#region Public Properties

		public Bitmap Bitmap
		{
			get
			{
				return bm;
			}
		}
		#endregion

		#region Internal Methods
		public void	SetBitmap(Bitmap bm)
		{
			// Passing the bitmap already held skips disposal, so re-setting the same instance
			// leaves it usable.
			if (this.bm != bm)
				DisposeResource(); // will delete bm
			this.bm = bm;
			this.ClearIcon();
		}
		#endregion

		#region Ctor/Setup
		/// <summary>
		/// The device is null but will be determined at the resource access point 
		/// </summary>
		public VResBitmap(VResourceManager resManager, Bitmap bm) : base(resManager, null)
		{
			SetBitmap(bm);
		}

		static FieldInfo fldNativeImage;
		static VResBitmap()
		{
			fldNativeImage = typeof(Bitmap).GetField("nativeImage", BindingFlags.NonPublic | BindingFlags.Instance);
		}

		#endregion

		private static IntPtr GetNativeImage(Bitmap bm)
		{
			return (bm != null) ? (IntPtr) fldNativeImage.GetValue(bm) : IntPtr.Zero;
		}

		protected override void DisposeResourceInternal()
		{
			if (bm != null)
			{
				bm.Dispose();
				bm = null;
			}

			base.DisposeResourceInternal();
		}

		public override ResourceInfo ResourceInformation
		{
			get { return new ResourceInfo(ResourceCategories.ImageTexture, null); }
		}

		/// <summary>The bitmap's pixels in system memory: width times height times bytes per pixel.</summary>
		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				if (bm == null) return ResourceMemoryLoad.None;
				// For example, 640 × 480 at 32 bits per pixel gives 1,228,800 bytes; the long cast
				// keeps width × height × bits from overflowing int before the division.
				long size = (long)bm.Width * bm.Height * Image.GetPixelFormatSize(bm.PixelFormat) / 8;
				return new ResourceMemoryLoad(new MemoryUsage(size), MemoryUsage.None);
			}
		}

		protected override Bitmap CreateIcon(VRenderer renderer)
		{
			return Tools.Icons.FromBitmap(bm);
		}

	}
}
