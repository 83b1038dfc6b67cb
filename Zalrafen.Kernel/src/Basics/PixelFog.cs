/*
 * Fog node that reads color, mode, start, end and density from its inputs while validating group
 * A, and clamps density to between 0 and 1. SetupAbs saves the device's current fog state into the
 * saved fields, then writes this node's values with fog enabled. RestoreAbs writes the saved
 * values back, so it should follow a matching SetupAbs on the same instance.
 */
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    [MetaData]
    public class PixelFog : FogBase
    {
        #region Construction
        public PixelFog(VSite site, string name) : base(site, name) { }

        #endregion

        #region Serialization

        /// <summary>
        /// The version number is written after the base data, and Deserialize reads it back in the
        /// same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }
        #endregion

        #region Fields

        private Color color;
        private LegacyFogMode mode;
        private float start;
        private float end;
        private float dens;

        #endregion

        #region BGroups
        protected override BGroup InputGroups { get { return BGroup.A; } }

        #endregion

        #region Validation
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Cached values are refreshed only when group A is being validated; otherwise they
            // keep their previous values.
            if ((groups & BGroup.A) != 0)
            {
                color = _Color.Value;

                // The input value is narrowed to a byte before it is cast to the enum.
                mode = (LegacyFogMode)(byte)_Mode.Value;
                start = _Start.Value;
                end = _End.Value;
                dens = _Density.Value;
                // Only density is clamped: 1.5 becomes 1 and -0.2 becomes 0, while start and end
                // pass through unchanged.
                if (dens < 0) dens = 0; else if (dens > 1) dens = 1;
            }
            // The incoming groups are returned unchanged.
            return groups;
        }
        #endregion

        #region Setup
        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            var state = device.GfxState;
            // Every fog setting that is about to be overwritten is captured first, so RestoreAbs
            // can put all of it back.
            savedColor = state.Fog.color;
            savedNear = state.Fog.near;
            savedFar = state.Fog.far;
            savedDensity = state.Fog.density;
            savedLegacyMode = state.Fog.legacyMode;
            savedEnable = state.Fog.enable;

            // ToArgb packs alpha, red, green and blue into an int, and the uint cast keeps those
            // same bits.
            state.Fog.color = (uint)color.ToArgb();
            state.Fog.near = start;
            state.Fog.far = end;
            state.Fog.density = dens;
            state.Fog.legacyMode = mode;
            state.Fog.enable = LegacyFogEnable.Enable;

            return true;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            var state = device.GfxState;
            state.Fog.color = savedColor;
            state.Fog.near = savedNear;
            state.Fog.far = savedFar;
            state.Fog.density = savedDensity;
            state.Fog.legacyMode = savedLegacyMode;
            state.Fog.enable = savedEnable;
        }
        /// <summary>
        /// These fields are written only by SetupAbs, so calling RestoreAbs before any SetupAbs
        /// writes back their default values.
        /// </summary>
        private uint savedColor;
        private float savedNear;
        private float savedFar;
        private float savedDensity;
        private LegacyFogMode savedLegacyMode;
        private LegacyFogEnable savedEnable;
        #endregion
    }
}
