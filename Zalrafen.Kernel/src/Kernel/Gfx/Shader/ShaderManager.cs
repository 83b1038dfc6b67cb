using SlimDX.Direct3D9;
using SlimDX;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;

using Zalrafen.Kernel.IO;
using System.Xml.Serialization;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Layers;

namespace Zalrafen.Kernel.Gfx.Shader
{
}
