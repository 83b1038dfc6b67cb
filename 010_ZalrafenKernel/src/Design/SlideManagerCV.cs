/*
 * Provides the designer's custom verbs for a SlideManager: one saves every slide as a PNG file and
 * one appends a slide. GetVerbs lists the verb titles and InvokeVerb runs the verb at the same
 * index, so both must keep the same order. The snapshot verb resets the manager and steps through
 * the slides. After each step it captures the renderer's surface and converts it with
 * SurfaceToBitmap before saving. Errors from either verb are logged rather than thrown.
 */
namespace Zalrafen.Kernel.Design
{
    using global::Zalrafen.Kernel.CModel;
    using global::Zalrafen.Kernel.Sys;

    public class SlideManagerCV : ICustomVerbs
    {
        private SlideManager sm;

        /// <summary>
        /// Any object that isn't a SlideManager leaves sm null, which hides the verbs and turns
        /// InvokeVerb into a no-op.
        /// </summary>
        public object Instance
        {
            get { return this.sm; }
            set { this.sm = value as SlideManager; }
        }


        public string[] GetVerbs()
        {
            if (this.sm == null)
                return new string[0];

            // Index 0 here is the snapshot case in InvokeVerb and index 1 the AddSlide case.
            return new string[2] { "Take Slide Snapshots", "Append Slide" };
        }

        public void InvokeVerb(int index)
        {
            if (this.sm != null)
            {
                try
                {
                    switch (index)
                    {
                        case 0:
                            try
                            {
                                System.Windows.Forms.FolderBrowserDialog fd = new System.Windows.Forms.FolderBrowserDialog();
                                fd.Description = "Select Snapshot Folder ...";
                                fd.ShowNewFolderButton = true;
                                if (fd.ShowDialog(global::Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.MainForm) == System.Windows.Forms.DialogResult.OK)
                                {
                                    ((ISlideManager)this.sm).Reset();
                                    int lastIndex = this.sm.CurrentSlideIndex;
                                    // File names start with the module's name without extension; a
                                    // module named "Intro.vmod" gives "Intro".
                                    string baseName = System.IO.Path.GetFileNameWithoutExtension(((VModule)((VComponent)this.sm).Site).Name);
                                    bool first = true;

                                    while (true)
                                    {
                                        // The first pass calls Present and saves without a check;
                                        // later passes advance with NextSlide and stop once
                                        // CurrentSlideIndex stays the same.
                                        if (first)
                                        {
                                            ((ISlideManager)this.sm).Present();
                                            first = false;
                                        }
                                        else
                                        {
                                            ((ISlideManager)this.sm).NextSlide();
                                            if (lastIndex == this.sm.CurrentSlideIndex)
                                                break;
                                        }
                                        lastIndex = this.sm.CurrentSlideIndex;
                                        // The index is padded to at least two digits: slide 7 of
                                        // "Intro" becomes Intro_07.png, slide 123 becomes
                                        // Intro_123.png.
                                        string fn = System.IO.Path.Combine(fd.SelectedPath,
                                            string.Format("{0}_{1:00}.png", baseName, lastIndex));

                                        using (var surface = global::Zalrafen.Designer.Global.Renderer.Snapshot())
                                        {
                                            // A null surface or bitmap skips that slide's file,
                                            // but the loop still moves on.
                                            if (surface != null)
                                            {
                                                using (var bitmap = SurfaceToBitmap(surface))
                                                {
                                                    if (bitmap != null)
                                                        bitmap.Save(fn, System.Drawing.Imaging.ImageFormat.Png);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // Snapshot failures are logged here, so the outer handler sees
                                // only errors from the other verb.
                                VLog.Error("SlideManager", "Error taking SnapShots", ex, VPopup.Popup);
                            }
                            break;

                        case 1:
                            this.sm.AddSlide(false);
                            break;

                        default:
                            break;
                    }

                }
                catch (System.Exception ex)
                {
                    VLog.Error("SlideManager", "SlideManager Error", ex, VPopup.Always);
                }
            }
        }

        /// <summary>
        /// Locks the surface read-only and uses its pitch as the stride and its description's width
        /// and height as the size. It builds a 32-bit ARGB Bitmap over the locked pixel data.
        /// Returns null for a null surface.
        /// </summary>
        private System.Drawing.Bitmap SurfaceToBitmap(Microsoft.DirectX.Direct3D.Surface sf)
        {
            if (sf == null)
                return null;

            int p;
            int w = sf.Description.Width, h = sf.Description.Height;
            var fmt = sf.Description.Format;
            var gs = sf.LockRectangle(Microsoft.DirectX.Direct3D.LockFlags.ReadOnly, out p);

            return new System.Drawing.Bitmap(w, h, p, System.Drawing.Imaging.PixelFormat.Format32bppArgb, gs.InternalData);
        }
    }
}
