// Stand-in for WPF's System.Windows.Media.Imaging.RenderTargetBitmap, PixelFormats and the legacy bitmap effects
// (PresentationCore): a visual is drawn onto a premultiplied 32-bit System.Drawing bitmap; blur is computed for real.
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media.Effects;

namespace System.Windows.Media
{
    public struct PixelFormat
    {
        internal int BitsPerPixel;
        internal string Name;
        public override string ToString() { return Name; }
    }

    public static class PixelFormats
    {
        public static PixelFormat Pbgra32 { get { return new PixelFormat { BitsPerPixel = 32, Name = "Pbgra32" }; } }
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource
    {
        public abstract void CopyPixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride);
    }

    /// <summary>Pbgra32 only (the format the project asks for).</summary>
    public class RenderTargetBitmap : BitmapSource
    {
        readonly System.Drawing.Bitmap bitmap;
        readonly double dpiX, dpiY;

        public RenderTargetBitmap(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat)
        {
            if (pixelFormat.BitsPerPixel != 32) throw new ArgumentException("Only Pbgra32 is supported", "pixelFormat");
            bitmap = new System.Drawing.Bitmap(pixelWidth, pixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            this.dpiX = dpiX; this.dpiY = dpiY;
            Clear();
        }

        public void Clear()
        {
            using (var g = System.Drawing.Graphics.FromImage(bitmap)) g.Clear(System.Drawing.Color.Transparent);
        }

        /// <summary>Draws the visual over what the bitmap holds; a visual's bitmap effect applies to its own drawing.</summary>
        public void Render(Visual visual)
        {
            var effect = (visual as DrawingVisual) != null ? ((DrawingVisual)visual).BitmapEffect : null;
            var target = effect == null ? bitmap : new System.Drawing.Bitmap(bitmap.Width, bitmap.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = System.Drawing.Graphics.FromImage(target))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.ScaleTransform((float)(dpiX / 96), (float)(dpiY / 96));
                visual.RenderTo(g);
            }
            if (effect == null) return;
            effect.Apply(target);
            using (var g = System.Drawing.Graphics.FromImage(bitmap)) g.DrawImageUnscaled(target, 0, 0);
            target.Dispose();
        }

        public override void CopyPixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride)
        {
            // An empty sourceRect becomes a zero-size rectangle here, unlike WPF, which copies the
            // whole bitmap for Int32Rect.Empty.
            var r = new System.Drawing.Rectangle(sourceRect.X, sourceRect.Y, sourceRect.Width, sourceRect.Height);
            if (stride < r.Width * 4 || bufferSize < stride * (r.Height - 1) + r.Width * 4) throw new ArgumentException("Buffer too small", "bufferSize");
            var data = bitmap.LockBits(r, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                var row = new byte[r.Width * 4];
                for (int y = 0; y < r.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, buffer + y * stride, row.Length);
                }
            }
            finally { bitmap.UnlockBits(data); }
        }
    }
}

namespace System.Windows.Media.Effects
{
    public enum KernelType { Gaussian, Box }

    public abstract class BitmapEffect
    {
        internal abstract void Apply(System.Drawing.Bitmap premultipliedBgra);
    }

    public class BlurBitmapEffect : BitmapEffect
    {
        public BlurBitmapEffect() { Radius = 5; KernelType = KernelType.Gaussian; }
        public double Radius { get; set; }
        public KernelType KernelType { get; set; }

        /// <summary>Separable blur of all four (premultiplied) channels, rows then columns.</summary>
        internal override void Apply(System.Drawing.Bitmap bmp)
        {
            int radius = (int)Math.Ceiling(Radius);
            if (radius <= 0) return;
            var kernel = new double[2 * radius + 1];
            double sigma = Math.Max(Radius / 3.0, 1e-3), sum = 0;
            for (int i = -radius; i <= radius; i++)
                sum += kernel[i + radius] = KernelType == KernelType.Box ? 1 : Math.Exp(-i * i / (2 * sigma * sigma));
            for (int i = 0; i < kernel.Length; i++) kernel[i] /= sum;

            int w = bmp.Width, h = bmp.Height;
            var rect = new System.Drawing.Rectangle(0, 0, w, h);
            var data = bmp.LockBits(rect, ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                var px = new byte[w * h * 4];
                for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w * 4, w * 4);
                var tmp = new byte[px.Length];
                Pass(px, tmp, w, h, kernel, radius, 4, w * 4);   // rows
                Pass(tmp, px, h, w, kernel, radius, w * 4, 4);   // columns
                for (int y = 0; y < h; y++) Marshal.Copy(px, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
            }
            finally { bmp.UnlockBits(data); }
        }

        /// <summary>Blurs along lines of n pixels; step is the byte distance of neighbours, lineStep of lines.</summary>
        static void Pass(byte[] src, byte[] dst, int n, int lines, double[] kernel, int radius, int step, int lineStep)
        {
            for (int l = 0; l < lines; l++)
                for (int i = 0; i < n; i++)
                    for (int c = 0; c < 4; c++)
                    {
                        double v = 0;
                        for (int k = -radius; k <= radius; k++)
                        {
                            int j = i + k;
                            if (j >= 0 && j < n) v += kernel[k + radius] * src[l * lineStep + j * step + c];
                        }
                        dst[l * lineStep + i * step + c] = (byte)Math.Min(255, Math.Round(v));
                    }
        }
    }
}
