/*
 * Bundles a text resource reference, a font index and a font into one value whose resource name is
 * the same for every instance.
 */
using System;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel;

namespace Zalrafen.Fonts
{
    internal struct StaticFontPS : IResourcePSName
    {
        public VResourceRef<VResText> Text;
        public int FontIndex;
        public VFont Font;

        public StaticFontPS(VResText Text, int FontIndex, VFont Font)
        {
            this.Text = new VResourceRef<VResText>(Text);
            this.FontIndex = FontIndex;
            this.Font = Font;
        }
        public string GetResourcePSName()
        {
            // With no format arguments, String.Format returns the literal unchanged, so the name
            // never depends on the fields.
            return String.Format("Static Font");
        }
    }

}
