/*
 * Read-only description of a link into a spreadsheet: where the file lies, which sheet, a cell
 * range given by two row and column corners, and several flags. GetZalrafenUri is the only member
 * that takes an argument; it uses the supplied UriManager to return a ZalrafenUri.
 */
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
  /// <summary>
  /// Interface for the class describing links to excel
  /// </summary>
  public interface IExcelLink
  {
    string Path
    {
      get;
    }

    string File
    {
      get;
    }

    string Sheet
    {
      get;
    }

    int Row1
    {
      get;
    }

    int Col1
    {
      get;
    }

    int Row2
    {
      get;
    }

    int Col2
    {
      get;
    }

    bool SingleCell
    {
      get;
    }

    string FullPath
    {
      get;
    }

    bool IsAbsPath
    {
      get;
    }

    bool IsDSO
    {
      get;
    }

    ZalrafenUri GetZalrafenUri( UriManager uriManager);

    int OffDocOrd
    {
      get;
    }
  }
}
