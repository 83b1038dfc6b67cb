/*
 * Declares flag sets for file resolution. FilterType selects files, directories or both (3).
 * ProjectItemStatus packs item kind into bits 0 to 3 and health into bits 4 to 11.
 */
using System;
using System.IO;
using System.Reflection;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.IO
{
  [Flags]
  public enum FilterType
  {
    File = 1 << 0,
    Directory = 1 << 1,
    Both = File | Directory,
  }

  [Flags]
  public enum ProjectItemStatus
  {
    Healthy = 0,

    DuplicateInProject = 1 << 4,
    DuplicateInArchive = 1 << 5,
    RelativeUri = 1 << 6,
    AbsoluteFileUri = 1 << 7,
    
    
    Unknown = 1 << 11,

		Missing = 1 << 8,
		NotFound = 1 << 9,
		NotReadable = 1 << 10,
		
		Folder = 1 << 0,
    Embedded = 1 << 1,
    Asset = 0,
    InfoMask = (1 << 4) - 1,

    ProblemMask = Missing | NotFound | NotReadable | Unknown,
    /// <summary>
    /// HealthMask is 0xFFF &amp; ~0xF = 0xFF0. ProblemMask is 0xF00, so the duplicate and URI bits
    /// count as health but not as problems. Healthy and Asset are both 0.
    /// </summary>
    HealthMask = ((1 << 12) - 1) & ~InfoMask,
  }
}
