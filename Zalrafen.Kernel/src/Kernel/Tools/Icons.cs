/*
 * Builds small preview bitmaps at the UI icon size IS. The FromBitmap overloads fit any bitmap
 * into the icon box while keeping its aspect ratio, optionally over a checkerboard when the source
 * format has alpha, and the clipboard helpers send clipboard images through the same path.
 * FromMaterial draws an outline and an optional option tag over a material preview, with positions
 * given on a 32-unit grid and scaled by GetS. Geometry handles and a graphics state are shared
 * statically; RegisterRunlevel installs a proxy whose exit destroys them and allows registration
 * again.
 */
using System;
using System.Runtime.InteropServices;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Design;

using Atalasoft.Imaging;
using Atalasoft.Imaging.WinControls;
using Atalasoft.Imaging.Codec;

using SlimDX;
using Vector3 = SlimDX.Vector3;
using Matrix = SlimDX.Matrix;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

using Zalrafen.Kernel.Engine;
using EngineApi = Zalrafen.Kernel.Engine.EngineApi;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Material;

using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Tools
{
    public sealed partial class Icons
    {

        #region Checker
        /// <summary>
        /// A single tiling brush built in the static constructor and handed to every caller through
        /// CheckerBrush; disposing it would break every later checker fill in FromBitmap.
        /// </summary>
        private static readonly TextureBrush checker;

        public static Brush CheckerBrush { get { return checker; } }
        #endregion


        #region Icons

        private static readonly Image iconMatOpt = Designer.Shared.UIStyle.IconManager.LookupImage("AppIcons.Misc.MaterialOption");

        #endregion

        #region sizes

        /// <summary>
        /// Scales a coordinate from the 32-unit design grid to the icon size IS, rounding to
        /// nearest. With IS 48, GetS(4) = (192 + 16) / 32 = 6 and GetS(23) = 1120 / 32 = 35.
        /// </summary>
        private static int GetS(int s)
        {
            return (s * IS + 16) / 32;
        }

        private static readonly int IS = Zalrafen.Designer.Shared.UIStyle.IconSize;

        #endregion

        #region init / Deinit

        static Icons()
        {
            // The tile is 2h square with two opposite h-square quarters shaded darker, so tiling
            // it gives a checkerboard whose cell size follows the DPI; both shades are partly
            // transparent.
            int h = Designer.Shared.UIStyle.WithDpi(2);
            Bitmap bmp = new Bitmap(2 * h, 2 * h, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Brush b = new SolidBrush(Color.FromArgb(128, 0, 0, 0)))
            {
                g.Clear(Color.FromArgb(0x80, 255, 255, 255));
                g.FillRectangle(b, 0, 0, h, h);
                g.FillRectangle(b, h, h, h, h);
            }
            checker = new TextureBrush(bmp);
        }

        private Icons()
        {
        }

        #endregion

        #region From Bitmap

        /// <summary>
        /// These overloads default to an IS x IS box and to drawing the checker.
        /// </summary>
        public static Bitmap FromBitmap(Bitmap source)
        {
            return FromBitmap(source, new Size(IS, IS), true);
        }

        public static Bitmap FromBitmap(Bitmap source, bool withChecker)
        {
            return FromBitmap(source, new Size(IS, IS), withChecker);
        }

        public static Bitmap FromBitmap(Bitmap source, int width, int height)
        {
            return FromBitmap(source, new Size(width, height), true);
        }

        public static Bitmap FromBitmap(Bitmap source, int width, int height, bool withChecker)
        {
            return FromBitmap(source, new Size(width, height), withChecker);
        }

        public static Bitmap FromBitmap(Bitmap source, Size size)
        {
            return FromBitmap(source, size, true);
        }

        public static Bitmap FromBitmap(Bitmap source, Size size, bool withChecker)
        {
            // A null or zero-sized source returns null, while a non-positive target size throws
            // ArgumentException.
            if (source == null) return null;
            int w = size.Width;
            int h = size.Height;

            if ((w <= 0) || (h <= 0))
                throw new ArgumentException("Invalid Icon Size", "size");

            int sw = source.Width;
            int sh = source.Height;

            if ((sw <= 0) || (sh <= 0)) return null;

            bool alpha = HasAlpha(source);

            // A uniform scale fits the source inside the box, and the result is then centred. For
            // example, 64x32 into 32x32 gives scale 0.5 and a 32x16 rectangle at (0, 8); the
            // clamps below keep the rectangle within the box.
            double scale = Math.Min((double) w / sw, (double) h / sh);
            int tw = (int)(sw * scale);
            int th = (int)(sh * scale);

            if (tw > w) tw = w;
            if (th > h) th = h;

            int x = (w - tw) / 2;
            int y = (h - th) / 2;

            Rectangle r = new Rectangle(x, y, tw, th);

            Bitmap output = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(output))
            {
                g.Clear(Color.Transparent);

                // The checker is drawn only under the image rectangle and only when HasAlpha
                // reports an alpha format, so opaque images show no pattern.
                if (withChecker && alpha)
                    g.FillRectangle(checker, r);
                // Nearest neighbour is used when the source is narrower or shorter than the box,
                // which keeps enlarged pixels sharp; bicubic is used otherwise.
                if (source.Width < w || source.Height < h)
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                else
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                using (ImageAttributes ia = new ImageAttributes())
                {
                    // Mirrored wrapping makes the scaler sample edge pixels instead of the
                    // transparent area beyond the image, which avoids a faint border around it.
                    ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    g.DrawImage(source, r, 0, 0, 
                        source.Width, 
                        source.Height,
                        GraphicsUnit.Pixel,
                        ia);
                }
            }

            return output;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Checks if an image has a alpha channel, via pixelformat
        /// </summary>
        public static bool HasAlpha(Bitmap bm)
        {
            // Decides by pixel format only: an ARGB bitmap whose pixels are all opaque still
            // returns true.
            if (bm == null)
                return false;


            switch (bm.PixelFormat)
            {
                case PixelFormat.Format16bppArgb1555:
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format64bppArgb:
                case PixelFormat.Format32bppPArgb:
                case PixelFormat.Format64bppPArgb:
                case PixelFormat.Alpha:
                case PixelFormat.PAlpha:
                    return true;

                default:
                    return false;
            }
        }

        #endregion

        #region 3d

        /// <summary>
        /// Chooses the rotation that turns the box's largest face into the XY plane: identity if XY
        /// is largest, 90° about X if XZ is, otherwise 90° about Y. Ties favour XY, then XZ. For
        /// example, extents 2, 1, 4 give areas 2, 8, 4, so RotationX is chosen.
        /// </summary>
        private static Matrix GetRotationMatrix(ref Vector3 bbMin, ref Vector3 bbMax)
        {
            Vector3 edgeX = bbMin;
            Vector3 edgeY = bbMax;

            float dx = edgeY.X - edgeX.X;
            float dy = edgeY.Y - edgeX.Y;
            float dz = edgeY.Z - edgeX.Z;

            float areaXY = dx * dy;
            float areaXZ = dx * dz;
            float areaYZ = dy * dz;

            Matrix mat;
            if (areaXY >= areaXZ && areaXY >= areaYZ)
                mat = MatrixEx.Identity;
            else if (areaXZ >= areaXY && areaXZ >= areaYZ)
                mat = Matrix.RotationX((float)(Math.PI / 2));
            else
                mat = Matrix.RotationY((float)(Math.PI / 2));

            // TransformNormal applies only the rotation, and rotating can flip signs, so the
            // corners are re-sorted per axis to keep bbMin <= bbMax before they are written back
            // through the ref parameters.
            edgeX = Vector3.TransformNormal(edgeX, mat);
            edgeY = Vector3.TransformNormal(edgeY, mat);

            if (edgeX.X > edgeY.X) { var t = edgeY.X; edgeY.X = (edgeX.X); edgeX.X = (t); }
            if (edgeX.Y > edgeY.Y) { var t = edgeY.Y; edgeY.Y = (edgeX.Y); edgeX.Y = (t); }
            if (edgeX.Z > edgeY.Z) { var t = edgeY.Z; edgeY.Z = (edgeX.Z); edgeX.Z = (t); }

            bbMin = edgeX;
            bbMax = edgeY;

            return mat;
        }

        #endregion

        #region vertex buffer

        private static Zalrafen.Kernel.Engine.GeometryHandle EnsureVertexBuffer(Zalrafen.Kernel.Engine.VertexFormat fmt)
        {
            try
            {
                // flipX is set when fmt has any bit of the mask (64 - 16) and selects the PNT4
                // layout with VertexPNT writes; every other format gets PT4. flipY requests
                // flipped UVs only for exactly PNT4 or PT4.
                bool flipX = (((int) fmt) & (64 - 16)) != 0;
                bool flipY = (fmt == VertexFormat.PNT4) || (fmt == VertexFormat.PT4);

                GeometryPara gpara = new GeometryPara();
                gpara.UpdatePattern = BufferUpdatePattern.Once;
                gpara.Flags = (flipY ? GeometryParaFlags.FlipUVs : GeometryParaFlags.None);
                gpara.Topology = Topology.TriangleList;
                gpara.VertexFormat = flipX ? VertexFormat.PNT4 : VertexFormat.PT4;
                gpara.VertexCount = 6;
                gpara.IndexFormat = IndexFormat.Null;

                GeometryHandle handle = EngineApi.CreateGeometry();

                unsafe
                {
                    if (flipX)
                    {
                        VertexPNT* verts1 = null;
                        // BeginLoad fills verts1 with a pointer to writable vertex memory; all six
                        // writes must happen before EndLoad.
                        handle.BeginLoad(ref gpara, (void**)&verts1, null, null);

                        verts1->Set(1, -1, 0, 1, -1, 1, 1, 1);
                        verts1[1].Set(-1, -1, 0, -1, -1, 1, 0, 1);
                        verts1[2].Set(1, 1, 0, 1, 1, 1, 1, 0);
                        verts1[3].Set(-1, -1, 0, -1, -1, 1, 0, 1);
                        verts1[4].Set(-1, 1, 0, -1, 1, 1, 0, 0);
                        verts1[5].Set(1, 1, 0, 1, 1, 1, 1, 0);

                        handle.EndLoad();
                    }
                    else
                    {
                        VertexPT* verts2 = null;
                        handle.BeginLoad(ref gpara, (void**)&verts2, null, null);

                        verts2->Set(1, -1, 0, 1, 1);
                        verts2[1].Set(-1, -1, 0, 0, 1);
                        verts2[2].Set(1, 1, 0, 1, 0);
                        verts2[3].Set(-1, -1, 0, 0, 1);
                        verts2[4].Set(-1, 1, 0, 0, 0);
                        verts2[5].Set(1, 1, 0, 1, 0);

                        handle.EndLoad();
                    }
                }

                return handle;
            }
            catch (Exception)
            {
            }

            // Any exception while creating or filling the geometry is swallowed and reported as
            // GeometryHandle.Null.
            return GeometryHandle.Null;
        }

        private static Zalrafen.Kernel.Engine.GeometryHandle geoQuad;
        private static Zalrafen.Kernel.Engine.GeometryHandle geoSphere;
        private static Zalrafen.Kernel.Engine.GeometryHandle geoTorus;

        #endregion

        #region States

        /// <summary>
        /// Shared graphics state; it is destroyed and reset to null when the Resource runlevel
        /// exits.
        /// </summary>
        static Zalrafen.Kernel.Engine.GfxState state = null;

        #endregion

        #region Clipboard

        [DllImport("user32.dll")]
        static extern bool OpenClipboard(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool IsClipboardFormatAvailable(int format);
        [DllImport("user32.dll")]
        static extern bool CloseClipboard();

        public static bool IsImageInClipboard(IntPtr hWnd)
        {
            // If the clipboard cannot be opened, the method returns false as if no image were
            // present.
            if (OpenClipboard(hWnd))
            {
                try
                {
                    // Test if there is a bitmap in Clipboard
                    if (IsClipboardFormatAvailable(2))
                        return true;

                    // Test if there is a DIB in Clipboard
                    if (IsClipboardFormatAvailable(8))
                        return true;
                }
                finally
                {
                    // Runs on both early returns, so this check never leaves the clipboard open.
                    CloseClipboard();
                }
            }
            return false;
        }

        public static AtalaImage ImageFromClipboard(IntPtr hWnd)
        {
            return AtalaImage.ImageFromClipboard(hWnd);
        }

        public static Bitmap BitmapFromClipboard(IntPtr hWnd)
        {
            var img = ImageFromClipboard(hWnd);
            if (img == null) return null;
            return img.ToBitmap();
        }

        public static Bitmap FromClipboad(IntPtr hWnd)
        {
            return FromClipboad(hWnd, true);
        }

        public static Bitmap FromClipboad(IntPtr hWnd, bool withChecker)
        {
            Bitmap src = BitmapFromClipboard(hWnd);
            if (src == null)
                return null;

            // Fits the clipboard bitmap into the default IS x IS icon box.
            return FromBitmap(src, withChecker);
        }

        #endregion

        #region From Material

        /// <summary>
        /// Generate an Icon-sized image of the given material
        /// </summary>
        /// <param name="material">The material to draw</param>
        /// <param name="renderer">The Renderer used for Preview rendering</param>
        /// <param name="type">Material subtype/options</param>
        public static Bitmap FromMaterial(IMaterialDefinition material, VRenderer renderer, 
            MaterialIconType type, Bitmap reuseBMP, bool withOptionTag)
        {
            Bitmap icon = CreateMaterialIcon(material, renderer, type, IS, IS, reuseBMP);

            // Outlines are drawn only when an icon was produced and Global.GLOBALBRIDGE is set,
            // because the pen colour comes from it.
            if (icon != null && Global.GLOBALBRIDGE != null)
            {
                using (Graphics gfx = Graphics.FromImage(icon))
                {
                    gfx.SmoothingMode = SmoothingMode.HighQuality;

                    using (Pen pen = new Pen(Global.GLOBALBRIDGE.ForegroundIcon1, Designer.Shared.UIStyle.WithDpi(1f)))
                    {
                        // Icon types other than Sphere and Quad get no outline.
                        switch (type)
                        {
                            case MaterialIconType.Sphere:

                                // On the 32-unit grid the circle sits at (4, 4) with diameter 23;
                                // with IS 32 these values are used unchanged.
                                Rectangle rect = new Rectangle(GetS(4), GetS(4), GetS(23), GetS(23));

                                gfx.DrawEllipse(pen, rect);
                                break;

                            case MaterialIconType.Quad:

                                // Frames the whole icon. With IS 32, GetS(31) = 1008 / 32 = 31, so
                                // the right and bottom edges land on the last pixel.
                                Rectangle r = new Rectangle(
                                    0, 0, GetS(31), GetS(31));

                                gfx.DrawRectangle(pen, r);
                                break;
                        }

                        // The option tag is placed at grid position (19, 19) regardless of icon
                        // type.
                        if (withOptionTag)                           
                            gfx.DrawImage(iconMatOpt, GetS(19), GetS(19));
                    }
                }
            }

            return icon;
        }

        #endregion

        #region Runlevels

        class RunlevelProxy : IRunlevel
        {

            #region IRunlevel Members

            void IRunlevel.OnInit(Runlevel level)
            {
            }

            /// <summary>
            /// Releases the shared geometry and state, then clears RunlevelRegistered so that the
            /// next RegisterRunlevel call registers the proxy again.
            /// </summary>
            bool IRunlevel.OnExit(Runlevel level)
            {
                geoQuad.Destroy();
                geoSphere.Destroy();
                geoTorus.Destroy();
                if (state != null)
                {
                    state.Destroy();
                    state = null;
                }

                RunlevelRegistered = false;
                return true;
            }

            Runlevel IRunlevel.Filter { get { return Zalrafen.Kernel.Sys.Runlevel.Resource; } }
            RunlevelPriority IRunlevel.Priority { get { return RunlevelPriority.Normal; } }

            #endregion
        }

        static RunlevelProxy Runlevel = null;
        static bool RunlevelRegistered = false;

        /// <summary>
        /// Creates the single proxy lazily and registers it at most once until OnExit clears the
        /// flag.
        /// </summary>
        private static void RegisterRunlevel()
        {
            if (Runlevel == null)
                Runlevel = new RunlevelProxy();

            if (!RunlevelRegistered)
            {
                Runlevels.Register(Runlevel);
                RunlevelRegistered = true;
            }

        }

        #endregion
    }
}
