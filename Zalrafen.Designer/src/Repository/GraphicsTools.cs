/*
 * Builds Win32 cursors from GDI+ bitmaps and appends bitmaps to an ImageList through native calls.
 * CreateFromBitmap wraps the bitmap's color handle, together with a fresh monochrome mask, in an
 * ICONINFO and asks CreateIconIndirect for a cursor. GetTransparentCursor uses the private
 * CreateIconIndirect overload. For 32bpp ARGB input that overload copies the pixels bottom-up into
 * a 32-bit DIB section with an alpha mask, and it hands any other format to CreateFromBitmap. Add
 * resizes a bitmap to the list's image size, flips it into DIB row order, copies it into a DIB
 * section and appends that to the list's native handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;


namespace Zalrafen.Repository
{
	internal class GraphicsTools
	{
		/// <summary>
		/// The class holds only static members, so the private constructor keeps it from being
		/// instantiated.
		/// </summary>
		private GraphicsTools() { }

		public static Cursor CreateFromBitmap(Bitmap bm, Point hotSpot)
		{
			ICONINFO iInfo = new ICONINFO();
			iInfo.fIcon = false;
			iInfo.xHotspot = hotSpot.X;
			iInfo.yHotspot = hotSpot.Y;
			iInfo.hbmMask = new Bitmap(bm.Width, bm.Height, PixelFormat.Format1bppIndexed).GetHbitmap();
			// Any transparent areas are filled with white in the color bitmap.
			iInfo.hbmColor = bm.GetHbitmap(Color.White);
			return new Cursor(CreateIconIndirect(ref iInfo));
		}

		public static Cursor GetTransparentCursor(Bitmap bm, Point hotSpot)
		{
			return (Cursor)CreateIconIndirect(bm, hotSpot, true);
		}


		private unsafe static object CreateIconIndirect(Bitmap bm, Point hotSpot, bool cursor)
		{
			// Other pixel formats skip the alpha path and go through CreateFromBitmap.
			if (bm.PixelFormat != PixelFormat.Format32bppArgb)
			{
				return CreateFromBitmap(bm, hotSpot);
			}
			int width = bm.Width;
			int height = bm.Height;
			BITMAPV5HEADER bi = new BITMAPV5HEADER();
			// The header size tells GDI which header version it is reading. It depends on the
			// struct's exact field layout below.
			bi.bV5Size = (UInt32)Marshal.SizeOf(typeof(BITMAPV5HEADER));
			bi.bV5Width = bm.Width;
			// A positive height makes the DIB bottom-up, so its first row in memory is the bottom
			// image row.
			bi.bV5Height = bm.Height;
			bi.bV5Planes = 1;
			bi.bV5BitCount = 32;
			bi.bV5Compression = 3; // bi_bitfields;
			// These masks put alpha in the top byte, then red and green, with blue in the lowest
			// byte. That matches the layout of GDI+ Format32bppArgb pixels.
			bi.bV5RedMask = 0x00ff0000;
			bi.bV5GreenMask = 0x0000ff00;
			bi.bV5BlueMask = 0x000000ff;
			bi.bV5AlphaMask = 0xff000000;

			IntPtr hdc;
			IntPtr bits;
			hdc = GetDC(IntPtr.Zero);
			var hBitmap = CreateDIBSection(hdc, ref bi, 0, out bits, IntPtr.Zero, 0);

			int* pDest;  // destination pointer
			int* pSrc;   // source pointer
			BitmapData originalData = bm.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, bm.PixelFormat);
			// pDest advances without gaps, because a 32-bit row is width*4 bytes and never needs
			// padding.
			pDest = (int*)bits.ToPointer();


			for (int y = 0; y < height; y++)
			{
				// Rows are read in reverse to fit the bottom-up DIB. With height 32, y=0 reads
				// source row 31. Stride covers the source row length.
				pSrc = (int*)((byte*)originalData.Scan0.ToPointer() + (originalData.Stride * (height - y - 1)));
				for (int x = 0; x < width; x++)
				{
					*pDest++ = *pSrc++;
				}
			}

			bm.UnlockBits(originalData);

			ICONINFO iInfo;
			// Only cursors carry a hotspot; an icon's hotspot is set to 0,0.
			if (cursor)
			{
				iInfo.fIcon = false;
				iInfo.xHotspot = hotSpot.X;
				iInfo.yHotspot = hotSpot.Y;
			}
			else
			{
				iInfo.fIcon = true;
				iInfo.xHotspot = 0;
				iInfo.yHotspot = 0;
			}
			iInfo.hbmMask = new Bitmap(bm.Width, bm.Height, PixelFormat.Format1bppIndexed).GetHbitmap();
			iInfo.hbmColor = hBitmap;


			if (cursor)
			{
				// CreateIconIndirect copies the bitmaps it is given, so the DIB section can be
				// deleted once the handle exists.
				var c = new Cursor(CreateIconIndirect(ref iInfo));
				DeleteObject(hBitmap);
				return c;
			}
			else
			{
				// Clone yields an Icon separate from the wrapper that Icon.FromHandle returns.
				var i = (Icon)Icon.FromHandle(CreateIconIndirect(ref iInfo)).Clone();
				DeleteObject(hBitmap);
				return i;
			}
		}

		struct ICONINFO
		{
			public bool fIcon;         // Specifies whether this structure defines an icon or a cursor. A value of TRUE specifies 
			public Int32 xHotspot;     // Specifies the x-coordinate of a cursor's hot spot. If this structure defines an icon, the hot 
			public Int32 yHotspot;     // Specifies the y-coordinate of the cursor's hot spot. If this structure defines an icon, the hot 
			public IntPtr hbmMask;     // (HBITMAP) Specifies the icon bitmask bitmap. If this structure defines a black and white icon, 
			public IntPtr hbmColor;    // (HBITMAP) Handle to the icon color bitmap. This member can be optional if this 
		}


		[DllImport("user32.dll")]
		static extern IntPtr CreateIconIndirect(ref ICONINFO ii);

		/// <summary>
		/// Field order and sizes must match the native header, because Marshal.SizeOf of this
		/// struct is written into bV5Size.
		/// </summary>
		struct BITMAPV5HEADER
		{
			public UInt32 bV5Size;
			public Int32 bV5Width;
			public Int32 bV5Height;
			public UInt16 bV5Planes;
			public UInt16 bV5BitCount;
			public UInt32 bV5Compression;
			public UInt32 bV5SizeImage;
			public Int32 bV5XPelsPerMeter;
			public Int32 bV5YPelsPerMeter;
			public UInt32 bV5ClrUsed;
			public UInt32 bV5ClrImportant;
			public UInt32 bV5RedMask;
			public UInt32 bV5GreenMask;
			public UInt32 bV5BlueMask;
			public UInt32 bV5AlphaMask;
			public UInt32 bV5CSType;
			public int ep_R_X;
			public int ep_R_Y;
			public int ep_R_Z;
			public int ep_G_X;
			public int ep_G_Y;
			public int ep_G_Z;
			public int ep_B_X;
			public int ep_B_Y;
			public int ep_B_Z;
			public UInt32 bV5GammaRed;
			public UInt32 bV5GammaGreen;
			public UInt32 bV5GammaBlue;
			public UInt32 bV5Intent;
			public UInt32 bV5ProfileData;
			public UInt32 bV5ProfileSize;
			public UInt32 bV5Reserved;
		}


		[DllImport("gdi32.dll", ExactSpelling = true, PreserveSig = true, SetLastError = true)]
		static extern bool DeleteObject(IntPtr hObject);
		[DllImport("gdi32.dll")]
		static extern IntPtr CreateDIBSection(IntPtr hDC, ref BITMAPV5HEADER bi, Int32 colors, out IntPtr data, IntPtr mapping, Int32 offset);
		[DllImport("user32.dll")]
		static extern IntPtr GetDC(IntPtr hWnd);


		/// <summary>
		/// Sequential layout lets this class be marshalled as a pointer to a BITMAPINFO block.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal class BITMAPINFO
		{
			public Int32 biSize;
			public Int32 biWidth;
			public Int32 biHeight;
			public Int16 biPlanes;
			public Int16 biBitCount;
			public Int32 biCompression;
			public Int32 biSizeImage;
			public Int32 biXPelsPerMeter;
			public Int32 biYPelsPerMeter;
			public Int32 biClrUsed;
			public Int32 biClrImportant;
			public Int32 colors;
		}



		[DllImport("gdi32.dll")]
		internal static extern IntPtr CreateDIBSection(IntPtr hdc,
																[In, MarshalAs(UnmanagedType.LPStruct)]
            BITMAPINFO pbmi,
																uint iUsage,
																out IntPtr ppvBits,
																IntPtr hSection,
																uint dwOffset);


		[DllImport("comctl32.dll")]
		internal static extern bool ImageList_Add(
						IntPtr hImageList,
						IntPtr hBitmap,
						IntPtr hMask);

		/// <summary>
		/// Copies dwcount bytes from source to dest.
		/// </summary>
		[DllImport("kernel32.dll")]
		internal static extern bool
						RtlMoveMemory(IntPtr dest, IntPtr source, Int32 dwcount);


		public static void Add(Bitmap bm, ImageList il)
		{
			// The bitmap is resized so the DIB has the list's exact dimensions.
			if (bm.Size != il.ImageSize)
				bm = new Bitmap(bm, il.ImageSize.Width, il.ImageSize.Height);

			var DIB = new GraphicsTools.BITMAPINFO();

			// 40 is the size of the header fields only, without the trailing colors field.
			DIB.biSize = 40;
			DIB.biBitCount = 32;
			DIB.biPlanes = 1;
			DIB.biWidth = bm.Width;
			DIB.biHeight = bm.Height;

			// Need to do some conversion for the DIB format


			bm.RotateFlip(RotateFlipType.Rotate180FlipX);
			IntPtr bits;

			// The Rotate180FlipX above is a vertical flip, which puts the rows bottom-up to match
			// the positive biHeight. When no resize happened, that flip changes the caller's own
			// bitmap.
			IntPtr hDIB = GraphicsTools.CreateDIBSection(new IntPtr(0), DIB, 0, out bits, new IntPtr(0), 0);

			BitmapData data = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

			// At 32bpp the stride equals width*4, so a 16x16 image copies 16*64 = 1024 bytes,
			// exactly the DIB's pixel area.
			RtlMoveMemory(bits, data.Scan0, bm.Height * data.Stride);

			bm.UnlockBits(data);

			// No mask handle is passed, so the list receives only the 32-bit color DIB.
			GraphicsTools.ImageList_Add(il.Handle, hDIB, new IntPtr(0));
		}
	}
}
