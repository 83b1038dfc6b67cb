/*
 * Wraps a VFont as a managed resource and reports its state, category flags and memory load from
 * the concrete font type and the generator's memory pool. The font reference drives IsAlive,
 * IsValid and Value, and null means there is no font. SetFont replaces the held font, marks the
 * resource memory-critical and bumps the generation counter. DisposeResourceInternal disposes the
 * held font before handing over to the base class.
 */
using Zalrafen.Kernel.Gfx;
using SlimDX.Direct3D9;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.FileFormat;

namespace Zalrafen.Fonts
{
    [Description("Font")]
    public class VResFont : VResource
    {
        /// <summary>
        /// Null means no font is held, and every status property reads this field.
        /// </summary>
        private VFont font = null;
        private bool staFailed = false;

        public override bool IsAlive { get { return font != null; } }

        public bool STAfailed 
        {
            get
            {
                return staFailed;
            }
            set
            {
                staFailed = value;
            } 
        }

        public override bool IsValid 
        {
            get
            {
                return font != null;
            }
        }

        /// <summary>
        /// Mesh fonts return false even when valid, while every other font follows IsValid.
        /// </summary>
        protected override bool KeepAlive
        {
            get
            {
                if (font is VMeshFont )
                    return false;

                return IsValid;
            }
        }

        public override object Value
        {
            get { return font; }
        }

        /// <summary>
        /// Starts from TextFont and ORs in flags for the font subtype, then for the generator's
        /// pool. For example, a VTextureFontEx under a Managed pool yields
        /// TextFont|Texture|MemoryCritical|GPUMemManaged.
        /// </summary>
        public override ResourceInfo ResourceInformation 
        {
            get
            {
                string specialInfo = null;
                if (this.ParameterSet is IResourcePSName)
                    specialInfo = ((IResourcePSName)this.ParameterSet).GetResourcePSName();

                ResourceCategories cat = ResourceCategories.TextFont;

                if (font != null)
                {
                    if (font is VTextureFontEx)
                        cat |= ResourceCategories.Texture | ResourceCategories.MemoryCritical;
                    else if (font is VMeshFont)
                        cat |= ResourceCategories.Polygon | ResourceCategories.MemoryCritical;
                    else if (font is VAdv2DTextureFont)
                        cat |= ResourceCategories.Texture | ResourceCategories.MemoryCritical;
                    else if (font is VAdv2DVectorFont)
                        cat |= ResourceCategories.Polygon | ResourceCategories.GPUMemDefault | ResourceCategories.GPUMemSystem | ResourceCategories.MemoryCritical;
                }

                if (Generator != null)
                {
                    // Managed is tested for exact equality, so a pool combining Managed with other
                    // bits falls through to the Video HasFlag test.
                    if (Generator.ResourceMemoryPool == MemoryPools.Managed)
                        cat |= ResourceCategories.GPUMemManaged;
                    else if (Generator.ResourceMemoryPool.HasFlag(MemoryPools.Video))
                        cat |= ResourceCategories.GPUMemDefault;
                }


                return new ResourceInfo(cat,specialInfo);
            }
        }

        /// <summary>
        /// Reports the same byte count from GetMemoryUsage to system memory, video memory or both,
        /// depending on the pool bits. For example, 4096 bytes with System|Video gives 4096 for
        /// each.
        /// </summary>
        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get 
            {
                if (font == null)
                    return ResourceMemoryLoad.None;

                uint mem = font.GetMemoryUsage();

                MemoryUsage sys = MemoryUsage.None;
                MemoryUsage vid = MemoryUsage.None;
                
                MemoryPools pool = Generator.ResourceMemoryPool;
                // Vector fonts are accounted as Managed whatever pool the generator uses.
                if (font is VAdv2DVectorFont)
                    pool = MemoryPools.Managed;

                if ((pool & MemoryPools.System) != 0)
                    sys = new MemoryUsage((long)mem);

                if ((pool & MemoryPools.Video) != 0)
                    vid = new MemoryUsage((long)mem);

                return new ResourceMemoryLoad(sys, vid);
            }
        }

        public VFont Font { get { return font; } }

        /// <summary>
        /// DisposeResource runs only when a different instance is passed. Passing the same font
        /// keeps it but still raises the generation.
        /// </summary>
        public void SetFont(VFont font)
        {
            if (this.font != font)
                DisposeResource();

            this.font = font;
            this.isMemoryCritical = true;
            generation++;
        }
        public VResFont(VResourceManager resManager, VFont font, VDevice vDevice)
            : base(resManager, vDevice)
        {
            SetFont(font);
        }
                

        /// <summary>
        /// Disposes the font and clears the reference before the base cleanup runs.
        /// </summary>
        protected override void DisposeResourceInternal()
        {
            if (font != null)
            {
                font.Dispose();
                font = null;
            }
            base.DisposeResourceInternal();
        }
    }
}
