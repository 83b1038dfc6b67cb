using System;

namespace Zalrafen.Designer
{
  [Flags]
  public enum FindReplaceFilter
  {
    /// <summary>
    /// No special search options
    /// </summary>
    None = 0,

    /// <summary>
    /// Bits combine; for example, MatchCase | LocalOnly is 5.
    /// </summary>
    MatchCase = 1,

    MatchWholeWord = 2,

    LocalOnly = 4,
  }
}
