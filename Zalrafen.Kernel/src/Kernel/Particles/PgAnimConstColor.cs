/*
 * Writes a constant colour, an alpha and an amount into a particle stream's native parameter
 * block, and draws a designer icon showing that colour. Init reserves the block with
 * ParticleStream.AddModule and keeps a typed pointer to it. Update copies the property values
 * through that pointer only when changedFlag is set. GetImage caches one bitmap per module and
 * repaints it only when the colour or alpha changes.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Particles;
using Zalrafen.Kernel.Gfx;
using Color=System.Drawing.Color;
namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgAnimConstColor : PgParticleModule, IDynamicIcon
    {

        #region Types
        private class Instance : ParticleModuleInstance
        {
            /// <summary>
            /// Points into the memory handed out by AddModule in Init; Update writes through it.
            /// </summary>
            public unsafe ParaAnimConstColor* Para;
        }

        #endregion

        #region PropertyGroup init
        #pragma warning disable 0169, 0649
        /// <summary>
        /// Edited as a percentage from 0 to 100; Update divides by 100, so 50 is stored as 0.5.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort=10, Default = 100f, Step = 1, Min = 0, Max = 100, Percentage=true)]
        protected VSingle Amount;
        [OrdinaryProperty(BGroup = BGroup.B, Sort=20, Default = "255,255,255" )]
        protected VColor Color;
        [OrdinaryProperty(BGroup = BGroup.B, Sort=21, Default = 1.0f, Step = 0.002f, Min = 0, Max = 1)]
        protected VSingle Alpha;
        #pragma warning restore
        #endregion

        public PgAnimConstColor(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        #region Overrides
        public override string StaticName { get { return DN; } }

        internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var inst = new Instance()  { Pg = this };

            IntPtr memory;
            // AddModule returns the block's address through memory, which is then read as
            // ParaAnimConstColor.
            inst.Module = stream.AddModule(ModuleName.AnimConstColor, out memory);
            inst.Para = (ParaAnimConstColor*)memory;

            return inst;
        }

        /// <summary>
        /// Writes the amount (percent, 100 is 1), the colour and the alpha when a property changed.
        /// </summary>
        internal override unsafe void Update(ParticleModuleInstance geninst, ref Zalrafen.Kernel.Engine.Matrix44A ms2ws, bool matrixchanged)
        {
            var inst = geninst as Instance;
            // Nothing is written unless a property changed and a module was added.
            if (inst.Module != null && changedFlag)
            {
                var c = Color.Value;
                inst.Para->Amount = Amount.Value / 100f;
                // Colour bytes are scaled to 0–1; for 255,128,0 with alpha 0.5 this gives (1,
                // 0.502, 0, 0.5).
                inst.Para->Color = new Zalrafen.Kernel.Engine.Vector4(c.R / 255f, c.G / 255f, c.B / 255f, Alpha.Value);
            }
        }
        #endregion

        #region IDynamicIcon Members
        private bool iconFailed=false;
        private bool iconValid=false;
        private Image iconResult=null;
        private Color lastColor;
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Outside design mode no icon is built, and after a failed template lookup none is
            // tried again.
            if (iconFailed || !VRenderer.DesignMode)
                return null;

            // The template is static, so the first instance that asks loads it for every instance.
            if (iconTemplate==null)
            {
                iconValid=false;
                iconTemplate=classIconProvider.GetClassIcon(typeof (PgAnimConstColor));
                if (iconTemplate==null)
                {
                    iconFailed=true;
                    return null;
                }
            }

            if (iconResult==null)
                iconResult = new Bitmap(iconTemplate);

            // Alpha is scaled to a byte and truncated, so 0.5 becomes 127.
            var colorWithAlpha = System.Drawing.Color.FromArgb((int)(Alpha.Value * 255), Color.Value);
            // A new colour or alpha marks the cached bitmap stale so it is repainted below.
            if (lastColor!=colorWithAlpha)
            {
                lastColor=colorWithAlpha;
                iconValid=false;
            }

            if (!iconValid)
            {
                lastColor=colorWithAlpha;
                using (var g = Graphics.FromImage(iconResult))
                {
                    var icon = Designer.Shared.UIStyle.IconManager.LookupImage("NodeIcons.Particle.AnimationConstantColor");
                    // SourceCopy replaces every pixel, including alpha, which wipes the previous
                    // circle before the new one is drawn.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(icon, 0, 0, iconResult.Width, iconResult.Height);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // A 20×20 circle inset by 6, scaled to the current DPI before filling.
                    var rect0 = new System.Drawing.RectangleF(6,6,20,20);
                    var rect1= Designer.Shared.UIStyle.WithDpi(ref rect0, false);
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                    g.FillEllipse(new SolidBrush(colorWithAlpha),rect1);
                }
                iconValid=true;
            }

            return iconResult;
        }
        private static Image iconTemplate;

        #endregion
    }
}
