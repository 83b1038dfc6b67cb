/*
 * Holds a node's scale, rotation and translation with their axis order and animation channels.
 * SourceMaterial keeps one SourceColor slot per color type, and Apply sets or clears the slot
 * matching a color's colorType.
 */
using System.Collections.Generic;
using static Zalrafen.Basics.Axis;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Sys
{
    public class SourceTransformation
    {
        public Vector3 Scale;
        public Vector3 Rotate;
        public Vector3 Translate;
        /// <summary>
        /// Sets the axis order for the three Rotate angles.
        /// </summary>
        public AxisRotationOrder rotOrderAxis;

        public List<SourceAnimationChannel> Channels;
    }

    public class SourceMaterial
    {
        public SourceColor diffuse;
        public SourceColor emissive;
        public SourceColor specular;
        public SourceColor specularMask;
        public SourceColor normal;
        public SourceColor displacement;
        public SourceColor transparency;

        /// <summary>
        /// With clear true, the matching slot is set to null instead of to color. A type matching
        /// no case leaves every slot unchanged.
        /// </summary>
        public void Apply(SourceColor color, bool clear)
        {
            // The type is read before color may be nulled, so clearing still finds its slot.
            ColorType type = color.colorType;
            if (clear)
                color = null;

            switch (type)
            {
                case ColorType.DIFFUSE:
                    diffuse = color;
                    break;
                case ColorType.EMISSIVE:
                    emissive = color;
                    break;
                case ColorType.SPECULAR:
                    specular = color;
                    break;
                case ColorType.SPECULAR_MASK:
                    specularMask = color;
                    break;
                case ColorType.NORMAL:
                    normal = color;
                    break;
                case ColorType.DISPLACEMENT:
                    displacement = color;
                    break;
                case ColorType.TRANSPARENCY:
                    transparency = color;
                    break;
            }
        }
    }

    public class SourceColor
    {
        public System.Drawing.Color color;
        public ColorType colorType;
        /// <summary>
        /// New colors default to no texture mixing at full strength.
        /// </summary>
        public TextureMixMode textureMixMode = TextureMixMode.NONE;
        public float textureMixStrength = 1f;
    }
}
