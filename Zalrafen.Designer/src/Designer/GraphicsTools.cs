/*
 * Turns GDI+ bitmaps into Win32 cursors and icons through P/Invoke. CreateFromBitmap hands the
 * bitmap's own HBITMAP to CreateIconIndirect. GetTransparentCursor instead goes through the
 * private overload, which copies the pixels into a 32-bit DIB section so that per-pixel alpha
 * survives, and deletes that DIB once the handle exists. The nested structs mirror the native
 * layouts these calls read.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
  public class GraphicsTools
  {
    /// <summary>
    /// The constructor is private, so callers use the static methods only.
    /// </summary>
    private GraphicsTools()
    {
    }

    /// <summary>
    /// Color.White fills transparent pixels in the HBITMAP, so alpha is lost; the mask is a new
    /// 1bpp bitmap the size of bm.
    /// </summary>
    public static System.Windows.Forms.Cursor CreateFromBitmap(System.Drawing.Bitmap bm, System.Drawing.Point hotSpot)
    {
      GraphicsTools.ICONINFO ii = new ICONINFO();
      ii.fIcon = false;
      ii.xHotspot = hotSpot.X;
      ii.yHotspot = hotSpot.Y;
      // devise mask
      ii.hbmMask = new Bitmap(bm.Width, bm.Height, System.Drawing.Imaging.PixelFormat.Format1bppIndexed).GetHbitmap();
      ii.hbmColor = bm.GetHbitmap(Color.White);

      return new Cursor(GraphicsTools.CreateIconIndirect(ref ii));
    }

    public static System.Windows.Forms.Cursor GetTransparentCursor(System.Drawing.Bitmap bm, System.Drawing.Point hotSpot)
    {
      // The cast holds because the private overload returns a Cursor when cursor is true.
      return (Cursor) CreateIconIndirect(bm, hotSpot, true);
    }

    /// <summary>
    /// Sequential layout keeps the field order, so the offsets match the native BITMAPV5HEADER; the
    /// ep_ fields hold its three endpoint triples.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPV5HEADER
    {
      public uint bV5Size;
      public int bV5Width;
      public int bV5Height;
      public ushort bV5Planes;
      public ushort bV5BitCount;
      public uint bV5Compression;
      public uint bV5SizeImage;
      public int bV5XPelsPerMeter;
      public int bV5YPelsPerMeter;
      public uint bV5ClrUsed;
      public uint bV5ClrImportant;
      public uint bV5RedMask;
      public uint bV5GreenMask;
      public uint bV5BlueMask;
      public uint bV5AlphaMask;
      public uint bV5CSType;
      public int ep_R_X;
      public int ep_R_Y;
      public int ep_R_Z;
      public int ep_G_X;
      public int ep_G_Y;
      public int ep_G_Z;
      public int ep_B_X;
      public int ep_B_Y;
      public int ep_B_Z;
      public uint bV5GammaRed;
      public uint bV5GammaGreen;
      public uint bV5GammaBlue;
      public uint bV5Intent;
      public uint bV5ProfileData;
      public uint bV5ProfileSize;
      public uint bV5Reserved;
    }

    private struct ICONINFO
    {
      /// <summary>
      /// A bool marshals as a 4-byte Win32 BOOL by default, which matches the native field.
      /// </summary>
      public bool fIcon;
      public int xHotspot;
      public int yHotspot;
      public IntPtr hbmMask;
      public IntPtr hbmColor;
    }

    /// <summary>
    /// Windows copies the bitmaps in ii, so the caller may delete them once this call returns.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "CreateIconIndirect")]
    private static extern IntPtr CreateIconIndirect(ref GraphicsTools.ICONINFO ii);

    [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
    private static extern IntPtr CreateDIBSection(IntPtr hDC, ref GraphicsTools.BITMAPV5HEADER bi, int colors, out IntPtr data, IntPtr mapping, int offset);

    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern IntPtr DeleteObject(IntPtr handle);

    private unsafe static object CreateIconIndirect(System.Drawing.Bitmap bm, System.Drawing.Point hotSpot, bool cursor)
    {
      // Only 32bpp ARGB keeps per-pixel alpha; any other format is first converted to it.
      if (bm.PixelFormat != PixelFormat.Format32bppArgb)
      {
        bm = bm.Clone(new Rectangle(0, 0, bm.Width, bm.Height), PixelFormat.Format32bppArgb);
      }

      BITMAPV5HEADER header = new BITMAPV5HEADER();
      // Marshal.SizeOf yields 124 bytes here, the size Windows expects for a V5 header.
      header.bV5Size = (uint)Marshal.SizeOf(typeof(BITMAPV5HEADER));
      header.bV5Width = bm.Width;
      // A positive height makes a bottom-up DIB, whose first row in memory is the bottom row of
      // the image.
      header.bV5Height = bm.Height;
      header.bV5Planes = 1;
      header.bV5BitCount = 32;
      header.bV5Compression = 3; // BI_BITFIELDS;
      // These masks match Format32bppArgb pixels read as ints (0xAARRGGBB), so pixels copy without
      // reordering.
      header.bV5RedMask = 0x00FF0000;
      header.bV5GreenMask = 0x0000FF00;
      header.bV5BlueMask = 0x000000FF;
      header.bV5AlphaMask = 0xFF000000;
      IntPtr data;
      IntPtr hdc = GetDC(IntPtr.Zero);
      
      // colors 0 is DIB_RGB_COLORS; Windows allocates the pixel memory and returns its address in
      // data.
      IntPtr colorBitmap = CreateDIBSection(hdc, ref header, 0, out data, IntPtr.Zero, 0);

      int width = bm.Width;
      int height = bm.Height;
      BitmapData bitmapData = bm.LockBits(new Rectangle(0, 0, width, height),
          ImageLockMode.ReadOnly, bm.PixelFormat);
      int* dataPtr = (int*)(void*)data;
      for ( int y = 0; y < height; y++ )
      {
        // Destination row y takes source row height-y-1 to suit the bottom-up DIB, so with height
        // 32, row 0 takes row 31. Stride/4 turns the byte stride into an int step, and 32-bit DIB
        // rows need no padding.
        int* bytes = ( int* ) bitmapData.Scan0 + ( height - y - 1 ) * bitmapData.Stride / 4;
        for ( int x = 0; x < width; x++ )
        {
          // actual unmanaged memory write:
          *(dataPtr++) = *(bytes++);
        }
      }
      bm.UnlockBits(bitmapData);

      // All of ii's fields are assigned below before it is passed by ref.
      GraphicsTools.ICONINFO ii;
      if (cursor)
      {
        ii.fIcon = false;
        ii.xHotspot = hotSpot.X;
        ii.yHotspot = hotSpot.Y;
      }
      else
      {
        ii.fIcon = false;
        ii.xHotspot = 0;
        ii.yHotspot = 0;
      }

      ii.hbmMask = new Bitmap(bm.Width, bm.Height, System.Drawing.Imaging.PixelFormat.Format1bppIndexed).GetHbitmap();
      ii.hbmColor = colorBitmap;

      if (cursor)
      {
        // colorBitmap is deleted only after the handle exists, because the call has already copied
        // it.
        Cursor tmpRes = new Cursor(CreateIconIndirect(ref ii));
        DeleteObject(colorBitmap);
        return tmpRes;
      }
      else
      {
        Icon tmpRes = Icon.FromHandle(CreateIconIndirect(ref ii));
        DeleteObject(colorBitmap);
        return tmpRes;
      }
    }
  }

}
