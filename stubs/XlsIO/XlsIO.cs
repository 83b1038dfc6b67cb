// Stand-in for Syncfusion XlsIO (Syncfusion.XlsIO.Base): the workbook model the kernel's Excel nodes
// read. Workbooks.Open reads a real .xlsx package (zip + SpreadsheetML, see XlsxPackage.cs): sheets,
// cell values, cached formula results, number formats (dates), fonts, fills, comments and defined
// names. The old binary .xls format is not read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Syncfusion.XlsIO
{
    /// <summary>
    /// Opens an .xlsx workbook for reading only. Workbooks.Open passes the stream to XlsxPackage,
    /// which fills each Worksheet's cell dictionary keyed by row and column. Each Range, row or
    /// column view then reads its cells from that dictionary when asked. The interfaces have no
    /// setters, so nothing can be edited, and the old binary .xls format is not read.
    /// </summary>
    public enum ExcelOpenType { Automatic, CSV, SpreadsheetML, Excel97to2003, DirectStream }

    public static class ExcelUtils
    {
        /// <summary>XlsIO warns when an unsaved workbook is destroyed; the stand-in never writes, so it only keeps the flag.</summary>
        public static bool ThrowNotSavedOnDestroy { get; set; } = true;
    }

    /// <summary>Entry point: owns the application object that opens workbooks.</summary>
    public class ExcelEngine : IDisposable
    {
        public IApplication Excel { get; } = new Implementation.ApplicationImpl();
        /// <summary>
        /// Dispose has an empty body here, so workbooks that were never closed stay in the
        /// Workbooks list; XlsIO's engine releases its application and workbooks when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public interface IParentApplication
    {
        IApplication Application { get; }
    }

    public interface IApplication : IParentApplication
    {
        IWorkbooks Workbooks { get; }
    }

    public interface IWorkbooks : IEnumerable
    {
        int Count { get; }
        IWorkbook Open(Stream stream, ExcelOpenType openType);
    }

    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
        INames Names { get; }
        void Close();
        void Close(bool saveChanges);
    }

    public interface IWorksheets : IEnumerable
    {
        int Count { get; }
        IWorksheet this[int index] { get; }
        IWorksheet this[string name] { get; }
    }

    public interface IWorksheet
    {
        string Name { get; }
        int Index { get; }
        IWorkbook Workbook { get; }
        IRange Range { get; }
        IRange[] Rows { get; }
        IRange[] Columns { get; }
    }

    /// <summary>A cell or a rectangle of cells; enumerating it yields its single cells, row by row.</summary>
    public interface IRange : IEnumerable
    {
        IRange this[string name] { get; }
        IRange this[int row, int column] { get; }
        int Row { get; }
        int Column { get; }
        IWorksheet Worksheet { get; }
        IRange[] Cells { get; }

        bool HasFormula { get; }
        bool HasNumber { get; }
        bool HasString { get; }
        bool HasDateTime { get; }
        bool HasFormulaNumberValue { get; }
        bool HasFormulaDateTime { get; }

        double FormulaNumberValue { get; }
        string FormulaStringValue { get; }
        DateTime FormulaDateTime { get; }
        double Number { get; }
        DateTime DateTime { get; }
        string Text { get; }
        string DisplayText { get; }
        object Value2 { get; }
        string Value { get; }

        IStyle CellStyle { get; }
        IComment Comment { get; }
    }

    public interface IStyle
    {
        IFont Font { get; }
        IInterior Interior { get; }
        string NumberFormat { get; }
    }

    public interface IFont
    {
        bool Bold { get; }
        bool Italic { get; }
        string FontName { get; }
        Color RGBColor { get; }
    }

    public interface IInterior
    {
        Color Color { get; }
    }

    public interface IComment
    {
        string Text { get; }
    }

    public interface INames : IEnumerable
    {
        int Count { get; }
        IName this[string name] { get; }
    }

    public interface IName
    {
        string Name { get; }
        string Value { get; }
        IRange RefersToRange { get; }
    }
}

namespace Syncfusion.XlsIO.Implementation
{
    class ApplicationImpl : IApplication
    {
        readonly Workbooks workbooks;
        public ApplicationImpl() { workbooks = new Workbooks(this); }
        public IApplication Application => this;
        public IWorkbooks Workbooks => workbooks;
    }

    class Workbooks : IWorkbooks
    {
        readonly ApplicationImpl app;
        readonly List<Workbook> open = new List<Workbook>();
        public Workbooks(ApplicationImpl app) { this.app = app; }
        public int Count { get { lock (open) return open.Count; } }

        public IWorkbook Open(Stream stream, ExcelOpenType openType)
        {
            // openType is ignored and every stream is read as an .xlsx zip package, so a binary
            // .xls or CSV stream fails with InvalidDataException, whereas XlsIO opens those
            // formats.
            var wb = XlsxPackage.Read(stream);
            wb.Owner = this;
            lock (open) open.Add(wb);
            return wb;
        }

        internal void Closed(Workbook wb) { lock (open) open.Remove(wb); }
        public IEnumerator GetEnumerator() { lock (open) return open.ToArray().GetEnumerator(); }
    }

    class Workbook : IWorkbook
    {
        internal readonly List<Worksheet> Sheets = new List<Worksheet>();
        internal readonly Names NameList = new Names();
        internal Workbooks Owner;

        public IWorksheets Worksheets => new WorksheetList(this);
        public INames Names => NameList;
        public void Close() => Close(false);
        public void Close(bool saveChanges) { Owner?.Closed(this); Owner = null; }

        internal Worksheet FindSheet(string name)
            => Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    class WorksheetList : IWorksheets
    {
        readonly Workbook wb;
        public WorksheetList(Workbook wb) { this.wb = wb; }
        public int Count => wb.Sheets.Count;
        public IWorksheet this[int index] => wb.Sheets[index];
        public IWorksheet this[string name] => wb.FindSheet(name);
        public IEnumerator GetEnumerator() => wb.Sheets.GetEnumerator();
    }

    /// <summary>What one stored cell holds.</summary>
    class CellData
    {
        public object Value;        // double, string, bool, or null (blank / error)
        public string Formula;      // without the leading '='; null for a plain value
        public CellStyle Style;
        public string Comment;
    }

    class Worksheet : IWorksheet
    {
        internal readonly Dictionary<long, CellData> Cells = new Dictionary<long, CellData>();
        internal CellStyle DefaultStyle;
        internal static long Key(int row, int col) => ((long)row << 20) | (uint)col;

        public Worksheet(Workbook wb, string name, int index) { Workbook = wb; Name = name; Index = index; }

        public string Name { get; }
        public int Index { get; }
        public IWorkbook Workbook { get; }
        internal Workbook Book => (Workbook)Workbook;
        public IRange Range => new Range(this, 1, 1, 1, 1);

        internal CellData Get(int row, int col) => Cells.TryGetValue(Key(row, col), out var c) ? c : null;

        bool Bounds(out int r1, out int c1, out int r2, out int c2)
        {
            r1 = c1 = int.MaxValue; r2 = c2 = 0;
            foreach (var k in Cells.Keys)
            {
                int r = (int)(k >> 20), c = (int)(k & 0xFFFFF);
                r1 = Math.Min(r1, r); r2 = Math.Max(r2, r); c1 = Math.Min(c1, c); c2 = Math.Max(c2, c);
            }
            return Cells.Count > 0;
        }

        /// <summary>One range per row of the used range, each spanning the used columns.</summary>
        public IRange[] Rows
        {
            get
            {
                if (!Bounds(out var r1, out var c1, out var r2, out var c2)) return new IRange[0];
                return Enumerable.Range(r1, r2 - r1 + 1).Select(r => (IRange)new Range(this, r, c1, r, c2)).ToArray();
            }
        }

        /// <summary>One range per column of the used range, each spanning the used rows.</summary>
        public IRange[] Columns
        {
            get
            {
                if (!Bounds(out var r1, out var c1, out var r2, out var c2)) return new IRange[0];
                return Enumerable.Range(c1, c2 - c1 + 1).Select(c => (IRange)new Range(this, r1, c, r2, c)).ToArray();
            }
        }
    }

    class Range : IRange
    {
        readonly Worksheet ws;
        readonly int r1, c1, r2, c2;

        public Range(Worksheet ws, int r1, int c1, int r2, int c2)
        {
            this.ws = ws; this.r1 = Math.Min(r1, r2); this.c1 = Math.Min(c1, c2); this.r2 = Math.Max(r1, r2); this.c2 = Math.Max(c1, c2);
        }

        CellData Cell => ws.Get(r1, c1);

        /// <summary>An A1-style address ("B3", "A1:C4", "Sheet1!A1") or a defined name; null if neither.</summary>
        public IRange this[string name]
        {
            get
            {
                if (CellRef.TryParseArea(name, out var sheet, out var a, out var b))
                {
                    var target = sheet == null ? ws : ws.Book.FindSheet(sheet);
                    return target == null ? null : new Range(target, a.Row, a.Col, b.Row, b.Col);
                }
                return ws.Book.NameList.Find(name)?.RefersToRange;
            }
        }

        public IRange this[int row, int column] => new Range(ws, row, column, row, column);

        public int Row => r1;
        public int Column => c1;
        public IWorksheet Worksheet => ws;
        public IRange[] Cells => this.Cast<IRange>().ToArray();

        public IEnumerator GetEnumerator()
        {
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++)
                    yield return new Range(ws, r, c, r, c);
        }

        bool IsDateFormat => Cell?.Style != null && NumberFormats.IsDate(Cell.Style.NumFmtId, Cell.Style.NumberFormat);

        public bool HasFormula => Cell?.Formula != null;
        public bool HasNumber => Cell != null && Cell.Formula == null && Cell.Value is double;
        public bool HasString => Cell != null && Cell.Formula == null && Cell.Value is string;
        public bool HasDateTime => HasNumber && IsDateFormat;
        public bool HasFormulaNumberValue => HasFormula && Cell.Value is double;
        public bool HasFormulaDateTime => HasFormulaNumberValue && IsDateFormat;

        public double FormulaNumberValue => HasFormulaNumberValue ? (double)Cell.Value : double.NaN;
        public string FormulaStringValue => HasFormula ? Display(Cell.Value) : null;
        public DateTime FormulaDateTime => HasFormulaNumberValue ? System.DateTime.FromOADate((double)Cell.Value) : System.DateTime.MinValue;
        public double Number => HasNumber ? (double)Cell.Value : double.NaN;
        /// <summary>
        /// Serials are always converted in the 1900 date system, so a workbook saved with 1904
        /// dates reads 1462 days early here, while XlsIO honours the workbook's Date1904 setting.
        /// </summary>
        public DateTime DateTime => HasDateTime ? System.DateTime.FromOADate((double)Cell.Value) : System.DateTime.MinValue;
        public string Text => Cell == null ? "" : Cell.Value is string s ? s : DisplayText;
        /// <summary>
        /// Only date formats are applied. Other numbers show as the double's current-culture text,
        /// so 1.5 under format "0.00" displays "1.5", whereas XlsIO's DisplayText renders the
        /// number format as "1.50". Dates are printed with the culture's default pattern rather
        /// than the format's own.
        /// </summary>
        public string DisplayText => Cell == null ? "" : Cell.Value is double d && IsDateFormat ? System.DateTime.FromOADate(d).ToString(CultureInfo.CurrentCulture) : Display(Cell.Value);
        public object Value2 => Cell?.Value;
        public string Value => Cell == null ? "" : Cell.Formula != null ? "=" + Cell.Formula : Display(Cell.Value);

        static string Display(object v)
        {
            switch (v)
            {
                case null: return "";
                case double d: return d.ToString(CultureInfo.CurrentCulture);
                case bool b: return b ? "TRUE" : "FALSE";
                default: return v.ToString();
            }
        }

        public IStyle CellStyle => Cell?.Style ?? ws.DefaultStyle ?? Implementation.CellStyle.Default;
        public IComment Comment => Cell?.Comment == null ? null : new Comment(Cell.Comment);
    }

    class Comment : IComment
    {
        public Comment(string text) { Text = text; }
        public string Text { get; }
    }

    class Font : IFont
    {
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public string FontName { get; set; } = "Calibri";
        public double Size { get; set; } = 11;
        public Color RGBColor { get; set; } = Color.Black;
    }

    class Interior : IInterior
    {
        public Color Color { get; set; } = Color.White;
    }

    class CellStyle : IStyle
    {
        public static readonly CellStyle Default = new CellStyle();
        public IFont Font { get; set; } = new Font();
        public IInterior Interior { get; set; } = new Interior();
        public int NumFmtId { get; set; }
        public string NumberFormat { get; set; } = "General";
    }

    class DefinedName : IName
    {
        internal Workbook Book;
        public string Name { get; set; }
        public string Value { get; set; }
        public IRange RefersToRange
        {
            get
            {
                if (!CellRef.TryParseArea(Value, out var sheet, out var a, out var b) || sheet == null) return null;
                var ws = Book.FindSheet(sheet);
                return ws == null ? null : new Range(ws, a.Row, a.Col, b.Row, b.Col);
            }
        }
    }

    class Names : INames
    {
        readonly List<DefinedName> list = new List<DefinedName>();
        internal void Add(DefinedName n) => list.Add(n);
        internal DefinedName Find(string name) => list.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        public int Count => list.Count;
        public IName this[string name] => Find(name);
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    /// <summary>A1-style cell references.</summary>
    static class CellRef
    {
        public struct Pos { public int Row, Col; }

        public static bool TryParse(string s, out Pos p)
        {
            p = default(Pos);
            int i = 0, col = 0, row = 0;
            s = s.Trim();
            if (i < s.Length && s[i] == '$') i++;
            int start = i;
            while (i < s.Length && char.IsLetter(s[i])) col = col * 26 + (char.ToUpperInvariant(s[i++]) - 'A' + 1);
            if (i == start || i - start > 3 || col > 16384) return false;
            if (i < s.Length && s[i] == '$') i++;
            start = i;
            while (i < s.Length && char.IsDigit(s[i])) row = row * 10 + (s[i++] - '0');
            if (i == start || i != s.Length || row < 1 || row > 1048576) return false;
            p = new Pos { Row = row, Col = col };
            return true;
        }

        /// <summary>Parses "[Sheet!]A1[:B2]"; the sheet name may be quoted ('My Sheet'!A1).</summary>
        public static bool TryParseArea(string s, out string sheet, out Pos a, out Pos b)
        {
            sheet = null; a = b = default(Pos);
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim().TrimStart('=');
            int bang = s.LastIndexOf('!');
            if (bang >= 0)
            {
                sheet = s.Substring(0, bang);
                if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[sheet.Length - 1] == '\'')
                    sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
                s = s.Substring(bang + 1);
            }
            var parts = s.Split(':');
            if (parts.Length > 2 || !TryParse(parts[0], out a)) return false;
            b = a;
            return parts.Length == 1 || TryParse(parts[1], out b);
        }
    }

    /// <summary>Which number formats show a date or time.</summary>
    static class NumberFormats
    {
        public static bool IsDate(int id, string format)
        {
            if ((id >= 14 && id <= 22) || (id >= 45 && id <= 47)) return true;
            if (id < 164 || string.IsNullOrEmpty(format)) return false;
            bool quoted = false;
            for (int i = 0; i < format.Length; i++)
            {
                char ch = format[i];
                if (ch == '"') quoted = !quoted;
                else if (quoted) continue;
                else if (ch == '\\' || ch == '_' || ch == '*') i++;
                else if (ch == '[')
                {
                    int end = format.IndexOf(']', i);
                    if (end < 0) break;
                    var tag = format.Substring(i + 1, end - i - 1).ToLowerInvariant();
                    if (tag == "h" || tag == "hh" || tag == "m" || tag == "mm" || tag == "s" || tag == "ss") return true;
                    i = end;
                }
                else if ("dmyhsDMYHS".IndexOf(ch) >= 0) return true;
            }
            return false;
        }
    }
}
