/*
 * Wraps a raw pixel buffer with its size and turns it into a Gfx.VTexture. CreateVTexture fills
 * texture parameters from the width and height, then passes a pinned pointer to Data to the
 * texture constructor.
 */
using System;
using System.Drawing;
using System.Text;

namespace Zalrafen.Kernel.Sys
{
    public class SourceBitmap
    {
        public int BitsPerPixel;

        public byte[] Data;
        public Guid ID;
        public int Height;
        public TextureUsage TextureUsage;
        public int Width;
        public int X;
        public int Y;

        public void FillCreateTextureExPara(ref Engine.CreateTextureExPara para)
        {
            para.DestFormat = Engine.PixelFormat.A8R8G8B8;
            para.DestMipmaps = 0;
            para.Flags = 0;
            para.Gamma = Engine.GammaEnum.XXX_NO_GAMMA_XXX;
            para.SizeX = (uint)Width;
            para.SizeY = (uint)Height;
            // Row pitch assumes 4 bytes per pixel whatever BitsPerPixel says: a width of 256 gives
            // 1024 bytes per row.
            para.SourcePitch = (uint)(Width*4);
        }

        public unsafe Gfx.VTexture CreateVTexture()
        {
            Gfx.VTexture t; 
            Engine.CreateTextureExPara para = new Zalrafen.Kernel.Engine.CreateTextureExPara();
            FillCreateTextureExPara(ref para);
            // Pinning keeps Data from moving while the VTexture constructor reads it through the
            // raw pointer.
            fixed (byte* p = Data)
            {
                t = new Zalrafen.Kernel.Gfx.VTexture(ref para, new IntPtr(p), Data.Length);
            }
            return t;
        }

        public static SourceBitmap CreateOnePixel(Color color)
        {
            // GetBytes on the ARGB integer yields the machine's byte order, which is B, G, R, A on
            // little-endian hardware.
            return new SourceBitmap() {BitsPerPixel = 32, Width = 1, Height = 1, Data = BitConverter.GetBytes(color.ToArgb())};
        }
    }
}
