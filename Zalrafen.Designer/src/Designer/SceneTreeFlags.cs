/*
 * Nine single-bit flags, from 0x0001 to 0x0100, that combine freely; None is zero.
 */
using System;

namespace Zalrafen.Designer
{
  [Flags]
  public enum SceneTreeFlags
  {
    None = 0x0000,// No Selection Stuff

    Hot = 0x0001,

    Active = 0x0002,

    Frame = 0x0004,

    Remote = 0x0008,

    Locked = 0x0010,

    Current = 0x0020,
    
    Selected = 0x0040, 

    DragOver = 0x0080, 

    Invalid = 0x0100,
  }
}
