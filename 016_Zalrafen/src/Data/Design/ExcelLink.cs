/*
 * Describes a cell or cell range inside an Excel workbook, read from drag-and-drop or clipboard
 * data in the "Link" format. FromDataObject reads that format as text, and ParseLink turns it into
 * a path, file, sheet and two row/column corners. ToString writes the reference back as R/C text.
 * GetZalrafenUri maps an absolute file to a project-relative or plain URI, and a marked DSO file
 * name to an open Office document with the same ordinal.
 */
namespace Zalrafen.Data.Design {
    using System;
    using System.ComponentModel.Design;
    using System.Data;
    using System.Drawing.Design;
    using System.IO;
    using System.Windows.Forms;

    using Zalrafen.Kernel;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Designer;
    using Zalrafen.Designer.Shared;

    using Zalrafen.Kernel.CModel;

    /// <summary>
    /// The constructor is private, so instances only come from ParseLink, and every field is set
    /// there.
    /// </summary>
    public sealed class ExcelLink : IExcelLink {
        private ExcelLink() {
        }
        
        string path;
        string file;
        string sheet;
        int row1;
        int col1;
        int row2;
        int col2;

        // Properties
        public string Path { get { return this.path; } }
        public string File { get { return this.file; } }
        public string Sheet { get { return this.sheet; } }
        public int Row1 { get { return this.row1; } }
        public int Col1 { get { return this.col1; } }
        public int Row2 { get { return this.row2; } }
        public int Col2 { get { return this.col2; } }

        /// <summary>
        /// A single-cell link has equal corners, because ParseLink copies the first corner into the
        /// second unless a second one is present.
        /// </summary>
        public bool SingleCell { get { return this.row1 == this.row2 && this.col1 == this.col2; } }

        public string FullPath { get { return System.IO.Path.Combine(this.path, this.file); } }
        /// <summary>
        /// The result depends on the stored path; a relative path is treated as neither absolute
        /// nor DSO unless the file name carries the marker.
        /// </summary>
        public bool IsAbsPath { get { return System.IO.Path.IsPathRooted(FullPath); } }
        public bool IsDSO {
            get {
                return this.file.IndexOf("ZalrafenDSO_") >= 0;
            }
        }
        public int OffDocOrd {
            get {
                int index = this.file.IndexOf("ZalrafenDSO_");
                if (index < 0) return -1;
                // Everything after the marker must be a whole integer or int.Parse throws, for
                // example "ZalrafenDSO_3" gives 3.
                int pos = index + "ZalrafenDSO_".Length;

                string ordString = this.file.Substring(pos);
                return int.Parse(ordString);
            }
        }



        // static helpers

        public static IExcelLink FromDataObject(IDataObject data) {
            // Returns null when the data has no "Link" format or when that format cannot be
            // parsed.
            if (data.GetDataPresent("Link"))
                return ParseLink(GetStringData(data.GetData("Link")));

            return null;
        }


        static string GetStringData(object data) {
            // Only Stream data is read; any other object gives null, which ParseLink also turns
            // into null.
            if (!(data is Stream)) return null;

            // The using block disposes the stream after it has been read to the end.
            using (Stream s = (Stream)data) {
                StreamReader sr = new StreamReader(s);
                return sr.ReadToEnd();
            }
        }

        static ExcelLink ParseLink(string link) {
            if (link == null) return null;

            // Split type from values
            string[] parts = link.Split('\0');
            // The link needs at least four NUL-separated parts; only the first three are used: the
            // type, the file info and the cell reference.
            if (parts.Length < 4) return null;

            // Check for Excel link type
            if (parts[0] != "Excel") return null;

            // Split file info
            string[] fileinfo = parts[1].Split('[', ']');
            // For example "C:\dir\[Book.xls]Sheet1" splits into "C:\dir\", "Book.xls" and
            // "Sheet1".
            if (fileinfo.Length < 3) return null;

            ExcelLink el = new ExcelLink();
            el.path = fileinfo[0];
            el.file = fileinfo[1];
            el.sheet = fileinfo[2];

            // Replace all non-ints by space
            for (int i = 0; i < parts[2].Length; i++) {
                char c = parts[2][i];
                if (!char.IsDigit(c))
                    parts[2] = parts[2].Replace(c, ' ');
            }

            // The leading space gives an empty first element. " 2 3" splits into ["", "2", "3"],
            // while " 2 3  5 7" splits into ["", "2", "3", "", "5", "7"].
            string[] values = parts[2].Split(' ');
            if (values.Length < 3) return null;

            el.row1 = el.row2 = int.Parse(values[1]);
            el.col1 = el.col2 = int.Parse(values[2]);

            // With six or more values, the second corner is taken from indices 4 and 5, giving
            // row2=5 and col2=7 in the example above.
            if (values.Length >= 6) {
                el.row2 = int.Parse(values[4]);
                el.col2 = int.Parse(values[5]);
            }

            return el;
        }

        /// <summary>
        /// This produces "C:\dir\[Book.xls]Sheet1!$R2$C3" for a single cell and appends ":$R5$C7"
        /// for a range.
        /// </summary>
        public override string ToString() {
            if (this.SingleCell)
                return string.Format("{0}[{1}]{2}!$R{3}$C{4}", path, this.file, this.sheet, this.row1, this.col1);

            return string.Format("{0}[{1}]{2}!$R{3}$C{4}:$R{5}$C{6}", path, this.file, this.sheet, this.row1, this.col1, this.row2, this.col2);
        }

        public ZalrafenUri GetZalrafenUri(UriManager uriManager) {
            if (this.IsAbsPath) {
                ZalrafenProjectSchemeManager vsm = uriManager.SchemeManagers["zalrafen"] as ZalrafenProjectSchemeManager;
                if (vsm == null) return null;
                
                string path = vsm.FullPath(DataPool.Data);
                string file = this.FullPath;

                // The project folder is compared case-insensitively as a prefix of the full path.
                // On a match, the rest of the path becomes a project URI; otherwise, the absolute
                // file path is used as the URI.
                if (string.Compare(path, 0, this.FullPath, 0, path.Length, true) == 0)
                    return ZalrafenUri.FromString(ZalrafenProjectSchemeManager.GetUri(DataPool.Data, file.Substring(path.Length)).AbsoluteUri);

                return ZalrafenUri.FromString(file);
            } else if (this.IsDSO) {
                int ord = this.OffDocOrd;

                // The first open Office document whose ordinal equals the number after the marker
                // is used; when none matches, the method falls through to return null.
                foreach (IDocument d in VDesigner.ZalrafenDesigner.DocumentManager.Documents) {
                    IMSOfficeDocument docx = d as IMSOfficeDocument;

                    if (docx != null && docx.OfficeDocumentOrdinal == ord)
                        return ZalrafenUri.FromString(d.DocumentUri.AbsoluteUri);
                }
            } else {
                return null;
            }

            return null;
        }
    }
}
