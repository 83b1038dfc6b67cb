/*
 * Carries one VFontPresetType value as event data; the constructor sets it once and the PresetType
 * property only reads it back.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using SDX = SlimDX;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Fonts
{
    public class VFontPresetEventArgs : System.EventArgs
    {
        private readonly VFontPresetType presetType;
        public VFontPresetType PresetType { get { return presetType; } }
        public VFontPresetEventArgs(VFontPresetType presetType)
        {
            this.presetType = presetType;
        }
    }
}
