/*
 * How alpha blending is set up: no setup, alpha blended, additive, overwrite or premultiplied
 * alpha, counting up from 0.
 */
using SlimDX.Direct3D9;
using System.Drawing.Design;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using System.Windows.Forms;

using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Shader
{
    public enum AlphaBlendingMode
    { 
        NoSetup,
        AlphaBlended,
        Additive,
        Overwrite,
        PreMultAlpha
    }
}
