/*
 * Bit flags that classify scene nodes by what they carry: geometry, transformation, animation,
 * camera, spline, and a set of material color and texture channels. Each named kind owns one bit,
 * from bit 0 to bit 16, so kinds combine with bitwise OR.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using SlimDX;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.CModel;


using System.Xml.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Sys
{
    [Flags]
    public enum NodeFlags
    {
        // Node Types
        NONE                        = (0),
        GEOMETRY                    = (1 << 0),
        TRANSFORMATION              = (1 << 1),
        COLOR_DIFFUSE               = (1 << 2),
        TEXTURE_DIFFUSE             = (1 << 3),
        TEXTURE_DIFFUSION           = (1 << 4),
        COLOR_EMISSIVE              = (1 << 5),
        TEXTURE_EMISSIVE            = (1 << 6),
        COLOR_SPECULAR              = (1 << 7),
        TEXTURE_SPECULAR            = (1 << 8),
        COLOR_SPECULAR_MASK         = (1 << 9),
        TEXTURE_SPECULAR_MASK       = (1 << 10),
        TEXTURE_NORMAL              = (1 << 11),
        TEXTURE_DISPLACEMENT        = (1 << 12),

        ANIMATION                   = (1 << 13),

        CAMERA                      = (1 << 14),
        SPLINE                      = (1 << 15),
        COLOR_TRANSPARENCY          = (1 << 16),

        // Convenience
        TEXTURE                     = (TEXTURE_DIFFUSE | TEXTURE_EMISSIVE | TEXTURE_SPECULAR | TEXTURE_DIFFUSION | TEXTURE_SPECULAR_MASK | TEXTURE_NORMAL | TEXTURE_DISPLACEMENT), 
        /// <summary>
        /// COLOR joins five bits (4 | 32 | 128 | 512 | 65536 = 66212), and TEXTURE joins the seven
        /// texture bits. A test such as (flags &amp; COLOR) != 0 therefore finds any color channel
        /// at once.
        /// </summary>
        COLOR                       = (COLOR_DIFFUSE | COLOR_EMISSIVE | COLOR_SPECULAR | COLOR_TRANSPARENCY | COLOR_SPECULAR_MASK),
    }
}
