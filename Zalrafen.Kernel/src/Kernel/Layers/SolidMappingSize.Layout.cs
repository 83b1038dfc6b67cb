namespace Zalrafen.Kernel.Layers
{
    public abstract partial class PgSolidMappingSize
    {
        /// <summary>
        /// Applies the underscan to the image section: fitRect shrinks about its centre to
        /// <paramref name="underScan"/> percent of its size (100 leaves it as it is, 50 gives half
        /// the width and height).
        /// </summary>
        internal static void DoSizeLayout(LayoutEngine layout, int tx, int ty, float underScan)
        {
            float scale = underScan * 0.01f;
            float cx = (layout.fitRect.x0 + layout.fitRect.x1) * 0.5f;
            float cy = (layout.fitRect.y0 + layout.fitRect.y1) * 0.5f;
            float hx = (layout.fitRect.x1 - layout.fitRect.x0) * scale * 0.5f;
            float hy = (layout.fitRect.y1 - layout.fitRect.y0) * scale * 0.5f;

            layout.fitRect.x0 = cx - hx;
            layout.fitRect.x1 = cx + hx;
            layout.fitRect.y0 = cy - hy;
            layout.fitRect.y1 = cy + hy;
        }
    }
}
