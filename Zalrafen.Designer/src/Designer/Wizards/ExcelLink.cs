/*
 * Parses the "Link" data of an Excel drag into a workbook path, file name, sheet and a cell or
 * cell range, and maps that reference onto a Zalrafen URI. FromDataObject reads the link stream as
 * text and ParseLink splits it; only ParseLink creates instances, and they are read-only
 * afterwards. GetZalrafenUri turns an absolute workbook path into a project URI when it lies under
 * the project's content folder. It also matches a workbook named with the DSO marker to an open
 * Office document by its ordinal.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace Zalrafen.Designer.Wizards
{
  /// <summary>allows to parse Exceldata being dropped by mouse</summary>
  public sealed class ExcelLink : IExcelLink
  {
    private string path;
    private string file;
    private string sheet;
    /// <summary>
    /// Row and column numbers as written in the link; row2 and col2 equal row1 and col1 for a
    /// single cell.
    /// </summary>
    private int row1;
    private int col1;
    private int row2;
    private int col2;

    private ExcelLink()
    {
    }

    public string Path { get { return path; } }
    public string File { get { return file; } }
    public string Sheet { get { return sheet; } }
    public int Row1 { get { return row1; } }
    public int Col1 { get { return col1; } }
    public int Row2 { get { return row2; } }
    public int Col2 { get { return col2; } }
    public bool SingleCell { get { return row1 == row2 && col1 == col2; } }
    public string FullPath { get { return System.IO.Path.Combine(path, file); } }
    public bool IsAbsPath { get { return System.IO.Path.IsPathRooted(FullPath); } }
    /// <summary>
    /// True when the file name contains the DSO marker, whatever follows it.
    /// </summary>
    public bool IsDSO { get { return file.IndexOf("ZalrafenDSO_") >= 0; } }
    /// <summary>
    /// Returns -1 when the marker is absent. Otherwise everything after the marker must be digits,
    /// or int.Parse throws: "ZalrafenDSO_3" gives 3, but a trailing extension would fail.
    /// </summary>
    public int OffDocOrd
    {
      get
      {
        int	wPos = file.IndexOf("ZalrafenDSO_");
        if(wPos < 0) { return -1; }
        wPos += "ZalrafenDSO_".Length ;
        string num = file.Substring(wPos);
        return int.Parse(num);
      }
    }

    public static IExcelLink FromDataObject(IDataObject data)
    {
      // Returns null when the data object has no Link format or when that data is not a stream.
      if(data.GetDataPresent("Link"))
      { return ParseLink(GetStringData(data.GetData("Link"))); }
      return null;
    }

    private static string GetStringData(object data)
    {
      if(data is Stream)
      {
        // The stream is disposed after it has been read to the end.
        using(Stream stream = (Stream)data)
        { return new StreamReader(stream).ReadToEnd(); }
      }
      else
      { return null; }
    }

    private static ExcelLink ParseLink(string link)
    {
      if(link == null) { return null; }
      // Fields are separated by NUL characters: "Excel", then "path[file]sheet", then the cell
      // reference. At least four fields are required, although only three are read.
      string[]	strs =link.Split('\0');
      if(strs.Length < 4) { return null; }
      if(strs[0] != "Excel") { return null; }
      // E.g. "C:\Data\[Book.xlsx]Sheet1" splits into "C:\Data\", "Book.xlsx" and "Sheet1".
      string[]	p =strs[1].Split('[', ']');
      if(p.Length < 3) { return null; }
      ExcelLink	this_ = new ExcelLink();
      this_.path = p[0];
      this_.file = p[1];
      this_.sheet = p[2];
      // Every non-digit becomes a space, so "R3C4:R7C9" turns into " 3 4  7 9" and splits into "",
      // "3", "4", "", "7", "9". Indexes 1, 2, 4 and 5 hold the row and column numbers. A lone
      // "R3C4" gives three parts and a single cell.
      for(int i = 0 ; i < strs[2].Length ; ++i)
      {
        char c = strs[2][i];
        if(!char.IsDigit(c)) { strs[2] = strs[2].Replace(c, ' '); }
      }
      string[] cells = strs[2].Split(' ');
      if(cells.Length < 3) { return null; }
      // If one of these parts is empty, e.g. because two non-digits are adjacent, int.Parse throws
      // instead of the method returning null.
      this_.row2 = this_.row1 = int.Parse(cells[1]);
      this_.col2 = this_.col1 = int.Parse(cells[2]);
      if(cells.Length >= 6)
      {
        this_.row2 = int.Parse(cells[4]);
        this_.col2 = int.Parse(cells[5]);
      }
      return this_;
    }

    public override string ToString()
    {
      // Rebuilds the reference in R1C1 form, e.g. "C:\Data\[Book.xlsx]Sheet1!$R3$C4:$R7$C9"; a
      // single cell drops the part after the colon.
      if(SingleCell)
      { return string.Format("{0}[{1}]{2}!$R{3}$C{4}", path, file, sheet, row1, col1); }
      return string.Format("{0}[{1}]{2}!$R{3}$C{4}:$R{5}$C{6}", path, file, sheet, row1, col1, row2, col2);
    }
    public Zalrafen.Kernel.IO.ZalrafenUri GetZalrafenUri(Zalrafen.Kernel.IO.UriManager uriManager)
    {
      if(IsAbsPath)
      {
        // Returns null if the "zalrafen" scheme is missing or belongs to another type of manager.
        Zalrafen.Kernel.IO.ZalrafenProjectSchemeManager	h =	uriManager.SchemeManagers["zalrafen"] as Zalrafen.Kernel.IO.ZalrafenProjectSchemeManager;
        if(h == null) { return null; }
        string	path = h.FullPath(DataPool.ContentData);
        string	file = this.FullPath;
        // Case-insensitive prefix test. A workbook under the content folder becomes a project URI
        // built from the rest of its path, and any other absolute path becomes a URI of the full
        // file path.
        if(string.Compare(path, 0, this.FullPath, 0, path.Length, true) == 0)
        { return Zalrafen.Kernel.IO.ZalrafenUri.FromString(Zalrafen.Kernel.IO.ZalrafenProjectSchemeManager.GetUri(DataPool.ContentData, file.Substring(path.Length)).AbsoluteUri); }
        else
        { return Zalrafen.Kernel.IO.ZalrafenUri.FromString(file); }
      }
      else if(IsDSO)
      {
        // The first open Office document whose ordinal equals the number after the marker supplies
        // the URI; if none matches, the result is null.
        int	num = this.OffDocOrd;
        foreach(Zalrafen.Designer.Shared.IDocument iDoc in Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.DocumentManager.Documents)
        {
          IMSOfficeDocument	offDoc = iDoc as IMSOfficeDocument;
          if(offDoc != null && offDoc.OfficeDocumentOrdinal == num)
          { return Zalrafen.Kernel.IO.ZalrafenUri.FromString(iDoc.DocumentUri.AbsoluteUri); }
        }
        return null;
      }
      // Relative paths without the marker have no URI.
      return null;
    }
  }
}
