/*
 * One bit per designer window, ten in all from 0x0001 to 0x0200, so several windows can combine
 * into one value; no member is zero.
 */
using System;

namespace Zalrafen.Designer.Shared
{
  [Flags]
  public enum DesignerWindow
  {
    ToolBox = 0x0001,

    PropertyEditor = 0x0002,

    AnimationEditor = 0x0004,

    TextEditor = 0x0008,

    TextureShaderEditor = 0x0010,

    Renderer = 0x0020,

    HintBox = 0x0040,

    Externalize = 0x0080,

    Messages = 0x0100,

    StageEditor = 0x0200,
  }
}
