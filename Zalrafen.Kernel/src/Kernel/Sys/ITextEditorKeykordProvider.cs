/*
 * Declares a single-member contract whose implementers expose an array of strings through the
 * Simple property; there is no logic here, only the shape.
 */
using System;
using System.Drawing.Design;
using System.Drawing.Printing;
using System.Windows.Forms;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using System.Xml.Serialization;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Layers;







using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Sys
{
    public interface ITextEditorKeykordProvider
    {
        String[] Simple { get; }
    }
}
