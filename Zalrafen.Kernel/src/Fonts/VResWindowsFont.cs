/*
 * Supplies font resources to the resource manager. A parameter struct names a typeface. A
 * singleton generator resolves that typeface into a DirectWrite font and a WPF `Typeface`, falling
 * back to a default family when loading fails. The resulting resource object holds the DirectWrite
 * font, its `Font1` view, a font face and a text format, and disposes them as unmanaged resources.
 * When the manager passes an existing resource for reuse, the generator updates it with `SetFont`
 * instead of creating a new one.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Media;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using static Zalrafen.Kernel.Tools.PerfMon;

using DW  = SharpDX.DirectWrite;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Parameter set passed to the manager; the generator casts it back to read the requested
    /// `Typeface`.
    /// </summary>
    struct VResWindowsFontPS : IResourcePSName
    {
        public VTypeface2 Typeface;
        public VResWindowsFontPS(VTypeface2 Typeface)
        {
            this.Typeface = Typeface;
        }

        public override string ToString()
        {
            if (Typeface != null)
                return Typeface.ToString();

            return "<NULL>";
        }

        /// <summary>
        /// Gives a readable name for resource listings, with "&lt;empty&gt;" when no typeface is
        /// set.
        /// </summary>
        public string GetResourcePSName()
        {
            return string.Format("Typeface Font: {0}", this.Typeface != null ? this.ToString() : "<empty>");
        }
    }

    /// <summary>
    /// Stateless generator used through `SINGLETON`; the private constructor keeps other code from
    /// creating more instances.
    /// </summary>
    class VResWindowsFontRG : IResourceGenerator
    {
        private VResWindowsFontRG()
        {
        }

        /// <summary>
        /// The fallback family used whenever the requested typeface cannot be loaded; the WPF and
        /// project typefaces are built from it once.
        /// </summary>
        public static readonly string DEFAULT_FONTFAMILY = "Microsoft Sans Serif";
        public static readonly Typeface DEFAULT_WPF_TYPEFACE = new Typeface(DEFAULT_FONTFAMILY);
        public static readonly VTypeface2 DEFAULT_TYPEFACE = new VTypeface2(DEFAULT_WPF_TYPEFACE);

        /// <summary>
        /// With a null `Typeface`, the loading block is skipped, so the font and typeface stay null
        /// and the resource reports itself as invalid.
        /// </summary>
        public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
        {
            VResWindowsFont reuseWinFont = reuse as VResWindowsFont;
            VResWindowsFontPS ps = (VResWindowsFontPS)parameterSet;

            Typeface wpfTypeface = null;
            VTypeface2 vTypeface = ps.Typeface;
            DW.Font dwFont       = null;
            bool pf              = false;

            try
            {
                // `TryGetTypeface` fills `wpfTypeface`, `dwFont` and the project-font flag; the
                // fallback runs only when it returns false.
                if (ps.Typeface != null && ps.Typeface.TryGetTypeface(manager.Renderer.UriManager, out wpfTypeface, out dwFont, out pf) == false)
                {
                    string msg = string.Format("Could not load required font {0}. Switching back to {1}.", ps.Typeface.ToString(), DEFAULT_FONTFAMILY);
                    VLog.Warning("Fonts", msg, VPopup.Never);

                    wpfTypeface = DEFAULT_WPF_TYPEFACE;
                    vTypeface = DEFAULT_TYPEFACE;

                    // maybe it is the type, that's not supported: try to recover
                    if (reuseWinFont == null)
                    {
                        // Without a reusable object, the manager is first asked for the shared
                        // default-font resource; if that is valid, it is returned instead of
                        // building another one.
                        reuseWinFont = (VResWindowsFont)manager.GetResource(creator, reuseWinFont, VResWindowsFontRG.SINGLETON, new VResWindowsFontPS(DEFAULT_TYPEFACE));

                        if (reuseWinFont != null && reuseWinFont.IsValid)
                        {
                            return reuseWinFont;
                        }
                    }

                    // Otherwise the default is loaded directly into the local variables, and the
                    // code below builds or updates the resource from them.
                    DEFAULT_TYPEFACE.TryGetTypeface(manager.Renderer.UriManager, out wpfTypeface, out dwFont, out pf);
                }
            }
            catch (Exception ex)
            {
                // An exception here is bad, please log as error
                VLog.Error(creator, "Load font failed", ex, VPopup.Never);
            }

            // A reused resource is updated in place, which also bumps its generation so that its
            // users reload.
            if (reuseWinFont != null)
            {
                reuseWinFont.SetFont(dwFont, pf, wpfTypeface, vTypeface);

                return reuseWinFont;
            }

            return new VResWindowsFont(manager, dwFont, pf, wpfTypeface, vTypeface);
        }

        public MemoryPools ResourceMemoryPool
        {
            get { return MemoryPools.System; }
        }

        public Token PerformanceToken
        {
            get { return VResourceManager.VResTextToken; }
        }

        public static readonly VResWindowsFontRG SINGLETON = new VResWindowsFontRG();
    }

    public class VResWindowsFont : VResource
    {
        public DW.Font DirectWriteFont
        {
            get { return dwFont; }
        }

        public DW.Font1 DirectWriteFont1
        {
            get { return dwFont1; }
        }

        public DW.FontFace DirectWriteFontface
        {
            get { return dwFontFace; }
        }

        public DW.TextFormat DirectWriteTextFormat
        {
            get { return dwTextFormat; }
        }

        public Typeface Typeface
        {
            get { return wpfTypeface; }
        }

        public VTypeface2 VTypeface
        {
            get { return vTypeface; }
        }

        public bool HasProjectFont
        {
            get;
            private set;
        }

        /// <summary>
        /// Alive and valid both require both the DirectWrite font and the WPF typeface; a failed
        /// load leaves at least one of them null.
        /// </summary>
        public override bool IsAlive
        {
            get
            {
                return dwFont != null && wpfTypeface != null;
            }
        }

        public override bool IsValid
        {
            get
            {
                return dwFont != null && wpfTypeface != null;
            }
        }

        public override object Value
        {
            get { return dwFont; }
        }

        /// <summary>
        /// Only a valid font is kept alive by the manager.
        /// </summary>
        protected override bool KeepAlive
        {
            get
            {
                return this.IsValid;
            }
        }

        public override ResourceInfo ResourceInformation
        {
            get
            {
                string psName = null;

                if (this.ParameterSet is IResourcePSName)
                {
                    psName = ((IResourcePSName)this.ParameterSet).GetResourcePSName();
                }

                return new ResourceInfo(ResourceCategories.TextFont, psName);
            }
        }

        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                // we don't know how big the font is! Just give an arbitrary load value here
                MemoryUsage usageSystem = new MemoryUsage(16 * 1024, true);
                MemoryUsage usageUnmanaged = MemoryUsage.None;

                return new ResourceMemoryLoad(usageSystem, usageUnmanaged);
            }
        }

        /// <summary>
        /// The font face and the text format are derived from `dwFont`, so they are rebuilt here.
        /// If `dwFont` is null, those objects and `HasProjectFont` keep their earlier values.
        /// </summary>
        public void SetFont(DW.Font dwFont, bool projectFont, Typeface wpfTypeface, VTypeface2 vTypeface)
        {
            this.dwFont = dwFont;

            if (this.dwFont != null)
            {
                // `Font1` wraps the same native pointer as `dwFont`, which is why
                // `DisposeUnmanagedResource` compares the two pointers before disposing.
                this.dwFont1     = new DW.Font1    (dwFont.NativePointer);
                this.dwFontFace  = new DW.FontFace (dwFont);
                this.dwTextFormat = DirectWrite.GetTextFormat(dwFont);
                this.HasProjectFont = projectFont;
            }

            this.wpfTypeface = wpfTypeface;
            // The stored typeface is a `Clone` of the argument, not the caller's instance.
            this.vTypeface = vTypeface != null ?
                (VTypeface2)vTypeface.Clone() : null;

            // force reload of all users
            this.generation++;
        }

        public VResWindowsFont(VResourceManager manager, DW.Font dwFont, bool projectFont, Typeface wpfTypeface, VTypeface2 vTypeface) : base(manager, null)
        {
            this.SetFont(dwFont, projectFont, wpfTypeface, vTypeface);
        }

        protected override void DisposeResourceInternal()
        {
            this.DisposeUnmanagedResource();
            base.DisposeResourceInternal();
        }

        /// <summary>
        /// The derived objects (text format, face) are disposed before the fonts they came from.
        /// Any exception is swallowed, and the base cleanup runs afterwards either way.
        /// </summary>
        protected override void DisposeUnmanagedResource()
        {
            try
            {
                if (this.dwTextFormat != null)
                {
                    this.dwTextFormat.Dispose();
                }

                if (this.dwFontFace != null)
                {
                    this.dwFontFace.Dispose();
                }

                if (this.dwFont1 != null)
                {
                    // When both wrappers hold the same pointer, `dwFont` is cleared so that the
                    // native object is disposed only once, through `dwFont1`.
                    if (this.dwFont != null && this.dwFont.NativePointer.Equals(dwFont1.NativePointer))
                    {
                        // on friendly windows versions dwFont == dwFont1, so then only dispose 1
                        this.dwFont = null;
                    }

                    this.dwFont1.Dispose();
                }

                if (this.dwFont != null)
                {
                    this.dwFont.Dispose();
                }

                this.dwFont = null;
                this.dwFont1 = null;
                this.dwFontFace = null;
                this.dwTextFormat = null;
            }
            catch
            {
            }

            base.DisposeUnmanagedResource();
        }

        public override string ToString()
        {
            // Shows the first DirectWrite family name (index 0) and the WPF family source, or
            // "<null>" for either one that is missing.
            return string.Format("DW:{0}, WPF:{1}",
                dwFont != null ? dwFont.FontFamily.FamilyNames.GetString(0) : "<null>",
                wpfTypeface != null ? wpfTypeface.FontFamily.Source : "<null>");
        }

        private Typeface wpfTypeface;
        private VTypeface2 vTypeface;
        private DW.Font dwFont;
        private DW.Font1 dwFont1;
        private DW.FontFace dwFontFace;
        private DW.TextFormat dwTextFormat;
    }
}
