/*
 * Builds a font resource from the emoji texture file named in an EmojiTexPS parameter set, through
 * one shared instance. When a file name is given it loads a texture font, logging any failure
 * instead of throwing. The font, which can be null, goes into the reused VResFont when one is
 * passed, or else into a new one.
 */
using System;
using System.Drawing.Design;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Fonts;
using Zalrafen.Kernel.Tools;
using SharpDX;

namespace Zalrafen.Fonts
{
    class EmojiTexRG : IResourceGenerator
    {
        private EmojiTexRG()
        {
        }

        /// <summary>
        /// The private constructor makes this the only instance.
        /// </summary>
        public static readonly EmojiTexRG SINGLETON = new EmojiTexRG();

        public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
        {
            var reuseAsFont = reuse as VResFont;
            // Throws if the parameter set is not an EmojiTexPS.
            var set = (EmojiTexPS)parameterSet;
            VFont font = null;

            // A blank or whitespace file name skips loading, leaving the font null.
            if (!string.IsNullOrWhiteSpace(set.EmojiFile))
            {
                if (VLog.IsInfoLevel)
                    VLog.Info(SR.Fonts_Module, string.Format(SR.E20869, set.GetResourcePSName()), VPopup.Never);

                try
                {
                    VFontGeneratorTexture.GetTextureFont(set.EmojiFile, set.EmojiFilter, 1, out font);
                }
                catch (Exception x)
                {
                    // Errors are logged against the creator and not rethrown, so a resource is
                    // still returned.
                    VLog.Error(creator, SR.E20872, x, VPopup.Never);
                }
            }

            // A reuse object that is not a VResFont is ignored, and a new resource is created.
            if (reuseAsFont != null)
            {
                reuseAsFont.SetFont(font);
                return reuseAsFont;
            }
            else
            {
                VResFont newFont = new VResFont(manager, font, device);
                return newFont;
            }
        }

        public MemoryPools ResourceMemoryPool
        {
            get { return MemoryPools.Video; }
        }

        public PerfMon.Token PerformanceToken
        {
            get
            {
                return VResourceManager.VResTextToken;
            }
        }
    }
}
