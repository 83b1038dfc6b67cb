/*
 * Options for setting geometry: flip normals, flip winding order and create tangent space, each on
 * its own bit.
 */
using System;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Sys
{
    [Flags]
    public enum SetGeometryFlags
    {
        NONE = 0,
        FLIP_NORMALS         = ( 1 << 0 ),
        FLIP_WINDING_ORDER   = ( 1 << 1 ),
        CREATE_TANGENT_SPACE = ( 1 << 2 ),
    }
}
