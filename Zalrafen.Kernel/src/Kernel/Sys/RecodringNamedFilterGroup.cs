/*
 * Names filter groups by an integer value; EffectNode is 1, and zero has no name.
 */
using Zalrafen.Kernel.CModel;


using System.Drawing.Design;
using Zalrafen.Kernel.Layers;
using System.Xml.Serialization;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Sys
{
    public enum RecodringNamedFilterGroup : int
    {
        EffectNode = 1,
    }
}
