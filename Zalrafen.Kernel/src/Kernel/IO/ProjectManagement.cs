/*
 * Extraction passes its arguments straight to VZipExtract.Extract, with a fixed false in third
 * position, and returns that call's result unchanged.
 */
using System.ComponentModel;

using ICSharpCode.SharpZipLib.Zip;
using System.Security.Cryptography;

namespace Zalrafen.Kernel.IO
{
  public static partial class ProjectManagement
  {
    public static string Extract(string filename, string targetFolder, bool doNotExtractVzpFiles, ProgressChangedEventHandler progress)
    {
      return VZipExtract.Extract(
        filename,
        targetFolder,
        false,
        doNotExtractVzpFiles,
        progress);
    }
  }
}
