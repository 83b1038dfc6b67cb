// Stand-in for Syncfusion XlsIO: reads an .xlsx package (Office Open XML SpreadsheetML in a zip)
// into the stand-in's workbook model: sheets, shared strings, cell values and cached formula
// results, styles (number format, font, fill), comments and defined names.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Syncfusion.XlsIO.Implementation
{
    /// <summary>
    /// Unzips the stream into memory and follows the package relationships from the root to the
    /// workbook part. From there it reaches the shared strings, the styles and each sheet. It then
    /// builds the Worksheet cell dictionaries, the CellStyle list and the defined names, and
    /// attaches comments through each sheet's own relationships.
    /// </summary>
    static class XlsxPackage
    {
        static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace PR = "http://schemas.openxmlformats.org/package/2006/relationships";

        public static Workbook Read(Stream stream)
        {
            var mem = new MemoryStream();
            stream.CopyTo(mem);
            mem.Position = 0;
            ZipArchive zip;
            try { zip = new ZipArchive(mem, ZipArchiveMode.Read); }
            catch (InvalidDataException e) { throw new InvalidDataException("Not an .xlsx workbook (only the Office Open XML format is read).", e); }

            using (zip)
            {
                var wbPath = Rels(zip, "").Values.FirstOrDefault(t => t.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && t.Contains("workbook")) ?? "xl/workbook.xml";
                var wbXml = Load(zip, wbPath) ?? throw new InvalidDataException("The package holds no workbook part.");
                var wbRels = Rels(zip, wbPath);

                var strings = new List<string>();
                var stylesPath = RelOfType(zip, wbPath, "/styles");
                var sstPath = RelOfType(zip, wbPath, "/sharedStrings");
                var sst = sstPath == null ? null : Load(zip, sstPath);
                if (sst != null)
                    strings.AddRange(sst.Root.Elements(S + "si").Select(RichText));
                var styles = ReadStyles(stylesPath == null ? null : Load(zip, stylesPath));

                var wb = new Workbook();
                foreach (var sh in wbXml.Root.Element(S + "sheets")?.Elements(S + "sheet") ?? Enumerable.Empty<XElement>())
                {
                    var ws = new Worksheet(wb, (string)sh.Attribute("name"), wb.Sheets.Count);
                    ws.DefaultStyle = styles.Count > 0 ? styles[0] : null;
                    wb.Sheets.Add(ws);
                    var id = (string)sh.Attribute(R + "id");
                    if (id != null && wbRels.TryGetValue(id, out var sheetPath))
                        ReadSheet(zip, sheetPath, ws, strings, styles);
                }

                foreach (var dn in wbXml.Root.Element(S + "definedNames")?.Elements(S + "definedName") ?? Enumerable.Empty<XElement>())
                    wb.NameList.Add(new DefinedName { Book = wb, Name = (string)dn.Attribute("name"), Value = dn.Value });

                return wb;
            }
        }

        static void ReadSheet(ZipArchive zip, string path, Worksheet ws, List<string> strings, List<CellStyle> styles)
        {
            var doc = Load(zip, path);
            if (doc == null) return;
            int rowNo = 0;
            foreach (var row in doc.Root.Element(S + "sheetData")?.Elements(S + "row") ?? Enumerable.Empty<XElement>())
            {
                rowNo = (int?)row.Attribute("r") ?? rowNo + 1;
                int colNo = 0;
                foreach (var c in row.Elements(S + "c"))
                {
                    var r = (string)c.Attribute("r");
                    if (r != null && CellRef.TryParse(r, out var pos)) { rowNo = pos.Row; colNo = pos.Col; }
                    else colNo++;

                    var cell = new CellData();
                    int si = (int?)c.Attribute("s") ?? 0;
                    cell.Style = si >= 0 && si < styles.Count ? styles[si] : null;
                    var f = c.Element(S + "f");
                    // A cell that shares another cell's formula carries an empty f element, so
                    // here it gets an empty Formula. XlsIO gives each such cell its own expanded
                    // formula.
                    if (f != null) cell.Formula = f.Value;
                    var v = c.Element(S + "v")?.Value;
                    switch ((string)c.Attribute("t") ?? "n")
                    {
                        case "s":
                            int idx;
                            if (v != null && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out idx) && idx >= 0 && idx < strings.Count)
                                cell.Value = strings[idx];
                            break;
                        case "inlineStr": cell.Value = RichText(c.Element(S + "is")); break;
                        case "str": case "e": cell.Value = v; break;
                        case "b": cell.Value = v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase); break;
                        case "d":
                            if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)) cell.Value = dt.ToOADate();
                            break;
                        default:
                            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) cell.Value = d;
                            break;
                    }
                    if (cell.Value != null || cell.Formula != null || cell.Style != null)
                        ws.Cells[Worksheet.Key(rowNo, colNo)] = cell;
                }
            }

            var commentsPath = RelOfType(zip, path, "/comments");
            var comments = commentsPath == null ? null : Load(zip, commentsPath);
            foreach (var cm in comments?.Root.Element(S + "commentList")?.Elements(S + "comment") ?? Enumerable.Empty<XElement>())
            {
                if (!CellRef.TryParse((string)cm.Attribute("ref") ?? "", out var p)) continue;
                var key = Worksheet.Key(p.Row, p.Col);
                if (!ws.Cells.TryGetValue(key, out var cell)) ws.Cells[key] = cell = new CellData();
                cell.Comment = RichText(cm.Element(S + "text"));
            }
        }

        static List<CellStyle> ReadStyles(XDocument doc)
        {
            var result = new List<CellStyle>();
            if (doc == null) return result;
            var root = doc.Root;
            var formats = (root.Element(S + "numFmts")?.Elements(S + "numFmt") ?? Enumerable.Empty<XElement>())
                .ToDictionary(e => (int)e.Attribute("numFmtId"), e => (string)e.Attribute("formatCode"));
            var fonts = (root.Element(S + "fonts")?.Elements(S + "font") ?? Enumerable.Empty<XElement>()).Select(e => new Font
            {
                Bold = Flag(e.Element(S + "b")),
                Italic = Flag(e.Element(S + "i")),
                FontName = (string)e.Element(S + "name")?.Attribute("val") ?? "Calibri",
                Size = (double?)e.Element(S + "sz")?.Attribute("val") ?? 11,
                RGBColor = ParseColor(e.Element(S + "color")) ?? Color.Black,
            }).ToList();
            var fills = (root.Element(S + "fills")?.Elements(S + "fill") ?? Enumerable.Empty<XElement>())
                .Select(e => new Interior { Color = ParseColor(e.Element(S + "patternFill")?.Element(S + "fgColor")) ?? Color.White }).ToList();
            foreach (var xf in root.Element(S + "cellXfs")?.Elements(S + "xf") ?? Enumerable.Empty<XElement>())
            {
                int fmt = (int?)xf.Attribute("numFmtId") ?? 0, font = (int?)xf.Attribute("fontId") ?? 0, fill = (int?)xf.Attribute("fillId") ?? 0;
                result.Add(new CellStyle
                {
                    NumFmtId = fmt,
                    NumberFormat = formats.TryGetValue(fmt, out var code) ? code : "General",
                    Font = font < fonts.Count ? fonts[font] : new Font(),
                    Interior = fill < fills.Count ? fills[fill] : new Interior(),
                });
            }
            return result;
        }

        static bool Flag(XElement e) => e != null && (string)e.Attribute("val") != "0" && (string)e.Attribute("val") != "false";

        /// <summary>An "AARRGGBB" colour; theme and indexed colours are not resolved.</summary>
        static Color? ParseColor(XElement e)
        {
            // A theme or indexed colour yields null, so such text reads as black and such fills as
            // white, whereas XlsIO resolves these colours to RGB.
            var rgb = (string)e?.Attribute("rgb");
            if (rgb == null || !uint.TryParse(rgb, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb)) return null;
            if (rgb.Length <= 6) argb |= 0xFF000000;
            return Color.FromArgb(unchecked((int)argb));
        }

        /// <summary>The text of a string item: its t element, or its runs' t elements joined (phonetic runs left out).</summary>
        static string RichText(XElement e)
            => e == null ? "" : string.Concat(e.Descendants(S + "t").Where(t => t.Parent.Name != S + "rPh").Select(t => t.Value));

        static XDocument Load(ZipArchive zip, string path)
        {
            var entry = zip.GetEntry(path) ?? zip.Entries.FirstOrDefault(x => string.Equals(x.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            using (var s = entry.Open()) return XDocument.Load(s);
        }

        /// <summary>The relationships of a part: id to the target's full path in the package.</summary>
        static Dictionary<string, string> Rels(ZipArchive zip, string partPath)
        {
            var dir = partPath.Contains("/") ? partPath.Substring(0, partPath.LastIndexOf('/') + 1) : "";
            var file = partPath.Substring(dir.Length);
            var doc = Load(zip, dir + "_rels/" + file + ".rels");
            var map = new Dictionary<string, string>();
            foreach (var rel in doc?.Root.Elements(PR + "Relationship") ?? Enumerable.Empty<XElement>())
            {
                if ((string)rel.Attribute("TargetMode") == "External") continue;
                map[(string)rel.Attribute("Id")] = Resolve(dir, (string)rel.Attribute("Target"));
            }
            return map;
        }

        static string RelOfType(ZipArchive zip, string partPath, string typeSuffix)
        {
            var dir = partPath.Contains("/") ? partPath.Substring(0, partPath.LastIndexOf('/') + 1) : "";
            var doc = Load(zip, dir + "_rels/" + partPath.Substring(dir.Length) + ".rels");
            var rel = doc?.Root.Elements(PR + "Relationship").FirstOrDefault(x => ((string)x.Attribute("Type") ?? "").EndsWith(typeSuffix) && (string)x.Attribute("TargetMode") != "External");
            return rel == null ? null : Resolve(dir, (string)rel.Attribute("Target"));
        }

        static string Resolve(string dir, string target)
        {
            if (target.StartsWith("/")) return target.Substring(1);
            var parts = new List<string>((dir + target).Split('/'));
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] == "..") { parts.RemoveAt(i); if (i > 0) parts.RemoveAt(--i); i--; }
                else if (parts[i] == "." || parts[i] == "") { parts.RemoveAt(i); i--; }
            }
            return string.Join("/", parts);
        }
    }
}
