/*
 * Bit flags that combine freely; ActionMinimum and Default both set the three Create bits and
 * leave OverwriteExistingRules clear.
 */
using System;

namespace Zalrafen.Designer
{
  [Flags]
  public enum AutoConnectOptions
  {
    None                    = 0x0000,

    CreateJumpRules         = 0x0001,
    CreateAll2AllConnections= 0x0002,
    CreateAnimateRules      = 0x0004,

    OverwriteExistingRules  = 0x0008,

    ActionMinimum = CreateJumpRules | CreateAll2AllConnections | CreateAnimateRules,

    Default                 = ActionMinimum,
  }
}
