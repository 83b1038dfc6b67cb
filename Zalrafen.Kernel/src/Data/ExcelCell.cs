/*
 * Reads one cell of an Excel workbook resource and publishes its number, text, comment, date,
 * font, colours, sheet name and indices as bindable outputs. ExcelCellBase.ValidateComponent2
 * drives the work: when group A is flagged it re-resolves the workbook resource, and when group B
 * is flagged and that workbook is valid it calls the virtual GetRange. It then pulls each value
 * out of the returned range with its own fallback and pushes the results into the output
 * properties. It adds BGroup.b to the returned groups when any output changed. ExcelCellRowCol
 * finds the cell by sheet, row and column, and ExcelCellName finds it by a defined name in the
 * workbook. Both copy their inputs into fields before calling the base, so GetRange reads values
 * taken at validation time.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Resources;
 using System.Runtime.Serialization;
using System.ComponentModel;
using System.Windows.Forms;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Fonts;
using Zalrafen.Kernel;
using Syncfusion.XlsIO;
using APath = System.IO.Path;

namespace Zalrafen.Data
{
    [Zalrafen.Kernel.CModel.Small]
    [MetaData]
    public class ExcelCellBase : VComponent, IManagedCategories
    {
        #region Members / IO

        /// <summary>
        /// Category order handed out by GetSortedCats for the property grid.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new string[] { "Excel", "Value", "Index" };
        /// <summary>
        /// Belongs to both A and B, so assigning a new workbook makes validation re-resolve the
        /// resource and also re-read the cell.
        /// </summary>
        protected VResourceProperty _Workbook;

        /// <summary>
        /// Every output below lives in group b; ValidateComponent2 adds b to its result when any of
        /// them receives a new value.
        /// </summary>
        protected VDouble _Number;
        protected VValueType _Font;
        protected VColor _Foreground;
        protected VColor _Background;
        protected VString _Text;
        protected VString _Comment;
        protected VAnyObject _DateTime;
        protected VString _SheetName;

        protected VInt32 _IndexRow;
        protected VInt32 _IndexColumn;
        protected VInt32 _IndexSheet;
        /// <summary>
        /// Cached resource resolved only when group A is validated; a B-only validation reuses it.
        /// It is not serialized.
        /// </summary>
        VResExcelWorkbook resWB;

        #endregion

        public override VSourceType SourceType { get { return VSourceType.Data; } }

        protected override BGroup InputGroups { get { return BGroup.A | BGroup.B; } }
       
        #region Properties

        [VBindable]
        [VCategory("Excel")]
        public VResExcelWorkbook Workbook
        {
            get { return (VResExcelWorkbook)_Workbook.Value; }
            set { _Workbook.SetValue(value); }
        }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        [Sort(5)]
        [DefaultValue(null)]
        public double Number { get { return _Number.Value; } }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        [Sort(7)]
        [VFontPresetType(VFontPresetType.Typeface)]
        public VFontPropertiesRef Font { get { return (VFontPropertiesRef)_Font.Value; } }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        [Sort(1)]
        [DefaultValue(null)]
        public Color Foreground { get { return _Foreground.Value; } }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        [Sort(2)]
        [DefaultValue(null)]
        public Color Background { get { return _Background.Value; } }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        [Sort(3)]
        [DefaultValue(null)]
        public string Text { get { return _Text.Value; } }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        [Sort(4)]
        [DefaultValue(null)]
        public string Comment { get { return _Comment.Value; } }

        /// <summary>
        /// A non-DateTime value in the holder yields new DateTime(0), which has the same ticks as
        /// DateTime.MinValue, the value used when no date could be read.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        [Sort(6)]
        [DefaultValue(null)]
        public DateTime DateTime { get { return _DateTime.Value is DateTime ? (DateTime)_DateTime.Value : new DateTime(0); } }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        [Sort(7)]
        [DefaultValue("")]
        public string SheetName { get { return _SheetName.Value; } }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Index")]
        [Sort(0)]
        [DefaultValue(0)]
        public int IndexRow { get { return _IndexRow.Value; } }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Index")]
        [Sort(1)]
        [DefaultValue(0)]
        public int IndexColumn { get { return _IndexColumn.Value; } }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Index")]
        [Sort(2)]
        [DefaultValue(0)]
        public int IndexSheet { get { return _IndexSheet.Value; } }

        #endregion


        /// <summary>
        /// These defaults (0, empty strings, DateTime.MinValue, white on black, index 0) match the
        /// locals that ValidateComponent2 writes back when no cell is found.
        /// </summary>
        public ExcelCellBase(VSite site, string name)
            : base(site, name)
        {
            _Workbook = new VResourceProperty(BGroup.A | BGroup.B, this, typeof(VResExcelWorkbook));
            _Number = new VDouble(BGroup.b, this, 0);
            _Text = new VString(BGroup.b, this, "");
            _Comment = new VString(BGroup.b, this, "");
            _DateTime = new VAnyObject(BGroup.b, this, DateTime.MinValue);
            _Font = new VValueType(BGroup.b, this, new VFontPropertiesRef());
            _Foreground = new VColor(BGroup.b, this, Color.White);
            _Background = new VColor(BGroup.b, this, Color.Black);
            _SheetName = new VString(BGroup.b, this, "");
            _IndexSheet = new VInt32(BGroup.b, this, 0);
            _IndexRow = new VInt32(BGroup.b, this, 0);
            _IndexColumn = new VInt32(BGroup.b, this, 0);
        }
        #region IO

        /// <summary>
        /// Writes format version 4 after the base data. Deserialize reads the same twelve objects
        /// in exactly this order, so reordering either side breaks loading of stored components.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(4);

            serializer.Write(_Workbook);
            serializer.Write(_Number);
            serializer.Write(_Text);
            serializer.Write(_Comment);
            serializer.Write(_DateTime);
            serializer.Write(_Foreground);
            serializer.Write(_Background);
            serializer.Write(_Font);

            serializer.Write(_IndexSheet);
            serializer.Write(_IndexRow);
            serializer.Write(_IndexColumn);
            serializer.Write(_SheetName);
        }

        /// <summary>
        /// Replaces each property object with the one read back, in the same order that Serialize
        /// wrote them.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(4);

            _Workbook = (VResourceProperty)deserializer.ReadObject();
            _Number = (VDouble)deserializer.ReadObject();
            _Text = (VString)deserializer.ReadObject();
            _Comment = (VString)deserializer.ReadObject();
            _DateTime = (VAnyObject)deserializer.ReadObject();
            _Foreground = (VColor)deserializer.ReadObject();
            _Background = (VColor)deserializer.ReadObject();
            _Font = (VValueType)deserializer.ReadObject();

            _IndexSheet = (VInt32)deserializer.ReadObject();
            _IndexRow = (VInt32)deserializer.ReadObject();
            _IndexColumn = (VInt32)deserializer.ReadObject();
            _SheetName = (VString)deserializer.ReadObject();
        }

        #endregion
        /// <summary>
        /// Last date pushed into _DateTime. That holder is assigned through Value rather than
        /// SetValue, so change detection is done by comparing against this field. It starts at
        /// MinValue and is not serialized.
        /// </summary>
        private DateTime lastDT = DateTime.MinValue;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Always true, so a new date counts as a change just like the SetValue results below.
            bool Part1 = true;
            if ((groups & BGroup.A) != 0)
            {
                resWB = _Workbook.Value as VResExcelWorkbook;
                // The lowercase a flag is added whenever the resource is re-resolved, even when
                // the same object comes back.
                groups |= BGroup.a;
            }
            // Without a valid workbook nothing below runs, and the outputs keep their previous
            // values.
            if ((groups & BGroup.B) != 0 && resWB != null && resWB.IsValid)
            {
                IWorkbook wb = resWB.Workbook;

                // If GetRange returns null, these defaults are written to every output, resetting
                // text to "", colours to white on black and all indices to 0. If the outer try
                // throws, the locals keep whatever was assigned before the failure.
                double nr = 0;
                DateTime dt = DateTime.MinValue;
                string text = "";
                string comment = "";
                string sheetName = "";
                Color fg = Color.White;
                Color bg = Color.Black;
                VTypeface2 typeface = null;
                int ri = 0;
                int ci = 0;
                int sheetIndex = 0;

                try
                {
                    // The base GetRange returns null, so only subclasses ever yield a cell here.
                    IRange range = GetRange(wb, out sheetIndex);

                    if (range != null)
                    {
                        // Row and column come from the range itself, so for a named range they
                        // report its first cell.
                        ri = range.Row;
                        ci = range.Column;

                        #region Number

                        try
                        {
                            // A formula gives its computed number; otherwise the stored number is
                            // used, else 0.
                            if (range.HasFormula)
                                nr = range.FormulaNumberValue;
                            else if (range.HasNumber)
                                nr = range.Number;
                            else
                                nr = 0;
                        }
                        catch { nr = 0; }
                        // Keeps the Number output finite; NaN or an infinite result becomes 0.
                        if (double.IsInfinity(nr) || double.IsNaN(nr)) nr = 0;
                        #endregion

                        #region Text / DisplayText

                        try
                        {
                            // Preference order is the formula's string result, then the raw text,
                            // then the formatted display text when the raw text is empty.
                            if (range.HasFormula)
                                text = range.FormulaStringValue;
                            else if (!String.IsNullOrEmpty(range.Text))
                                text = range.Text;
                            else
                                text = range.DisplayText;
                        }
                        catch { text = ""; }
                        if (text == null) text = "";

                        #endregion

                        #region Font / Foreground / Background

                        // This read is not inside the inner try blocks, so a failure here goes to
                        // the outer catch and the later fields stay at their defaults.
                        IStyle cellstyle = range.CellStyle;
                        try
                        {
                            FontStyle fs = FontStyle.Regular;

                            if (cellstyle.Font.Bold) fs |= FontStyle.Bold;
                            if (cellstyle.Font.Italic) fs |= FontStyle.Italic;

                            // Builds a typeface description such as "Arial, Bold, Italic" from the
                            // name and style flags. If parsing fails, typeface stays null.
                            string str = cellstyle.Font.FontName;

                            if (cellstyle.Font.Bold)
                                str += ", Bold";
                            if (cellstyle.Font.Italic)
                                str += ", Italic";

                            typeface = VTypeface2.ParseTypeface(str);
                        }
                        catch { }

                        try
                        {
                            // Forces alpha to 255 so the background is always opaque; an exception
                            // leaves the default black.
                            bg = Color.FromArgb(255, cellstyle.Interior.Color);
                        }
                        catch { }

                        try
                        {
                            // Same opaque conversion for the font colour; the default white is
                            // kept on failure.
                            fg = Color.FromArgb(255, cellstyle.Font.RGBColor);
                        }
                        catch { }

                        #endregion

                        #region DateTime

                        try
                        {
                            // Any numeric cell, or a formula's computed number, is also read as an
                            // OLE Automation date, so the DateTime output is filled even for plain
                            // numbers. Values outside the range FromOADate accepts are dropped, and
                            // dt stays MinValue.
                            double dn = range.HasFormula ? range.FormulaNumberValue : range.Number;
                            // FromOADate throws for values outside its accepted range, and the
                            // empty catch then leaves dt at MinValue.
                            if (!double.IsNaN(dn))
                                dt = DateTime.FromOADate(dn);
                        }
                        catch
                        { }

                        #endregion

                        #region comment
                        // A missing comment or a failed read both leave comment as an empty
                        // string.
                        try
                        {
                            if (range.Comment != null)
                                comment = range.Comment.Text;
                            else
                                comment = "";
                        }
                        catch
                        { }
                        #endregion

                        #region sheet
                        try
                        {
                            if (wb != null)
                            {
                                // sheetIndex is 1-based from GetRange, hence the minus one. When
                                // GetRange reported 0, the index is -1, the lookup fails inside
                                // the try and sheetName remains "".
                                sheetName = wb.Worksheets[sheetIndex - 1].Name;
                            }
                            else
                                sheetName = "";
                        }
                        catch
                        { }
                        #endregion


                    }
                }
                catch (Exception ex)
                {
                    // Logged without a popup; the outputs are still updated below with the
                    // partially filled locals.
                    VLog.Error(this, SR.E20204, ex, VPopup.Never);
                }

                // Non-short-circuit |= makes every setter run, so all outputs are updated even
                // after the first change is found.
                bool changed = false;
                changed |= _Number.SetValue(nr);
                changed |= _Text.SetValue(text);
                changed |= _Comment.SetValue(comment);
                changed |= _SheetName.SetValue(sheetName);
                if (dt != lastDT) { _DateTime.Value = dt; lastDT = dt; changed |= Part1; }
                changed |= _Font.SetValue(new VFontPropertiesRef(null, typeface));
                changed |= _Foreground.SetValue(fg);
                changed |= _Background.SetValue(bg);
                changed |= _IndexSheet.SetValue(sheetIndex);
                changed |= _IndexRow.SetValue(ri);
                changed |= _IndexColumn.SetValue(ci);

                // Signals to the caller that bound outputs carry new values.
                if (changed)
                    groups |= BGroup.b;
            }

            return groups;
        }

        /// <summary>
        /// Base behaviour finds no cell and reports sheet 0, which makes ValidateComponent2 publish
        /// its defaults.
        /// </summary>
        protected virtual IRange GetRange(IWorkbook wb, out int sheetIndex)
        {
            sheetIndex = 0;
            return null;
        }

        #region IManagedCategories Members

        /// <summary>
        /// Custom category sorting is enabled, and no categories are collapsed by default (null).
        /// </summary>
        public bool CanSort { get { return true; } }

        public string[] GetSortedCats() { return SORTED; }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        #endregion

    }

    /// <summary>
    /// Locates the cell by 1-based sheet, row and column inputs. Its display name is an absolute
    /// A1-style reference that users cannot rename.
    /// </summary>
    [MetaData]
    public class ExcelCellRowCol : ExcelCellBase
    {
        /// <summary>
        /// One-shot request to select a sheet by name. GetRange resolves it to an index and clears
        /// it, whether or not the lookup succeeds.
        /// </summary>
        private string sheetNameDD;
        protected VInt32 _Sheet;
        protected VInt32 _Row;
        protected VInt32 _Column;

        /// <summary>
        /// Row and column copied when group B is validated, read later by GetRange.
        /// </summary>
        int row, col;

        public override bool CanChangeName
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Converts the 1-based column to at most two letters. Example: Column 28 gives s = 27, a =
        /// 1, b = 1, so "AB"; with row 5 on sheet Data this returns "Data!$AB$5". Column 3 gives b
        /// = 0, so "C".
        /// </summary>
        public override string Name
        {
            get
            {
                if (_Column == null || _Row == null) return "";

                int s = _Column.Value - 1;
                int r = _Row.Value;

                int a = s % 26;
                int b = s / 26;

                return (b == 0) ?
                    string.Format("{0}!${1}${2}", displaySheetName, (char)('A' + a), r) :
                    string.Format("{0}!${1}{2}${3}", displaySheetName, (char)('A' + b - 1), (char)('A' + a), r);
            }
        }


        [Browsable(false)]
        public string SheetNameDD
        {
            set
            {
                sheetNameDD = value;
            }
        }

        #region Properties

        /// <summary>
        /// Sheet name shown in Name. GetRange updates it, and it shows "???" when the sheet lookup
        /// returns null.
        /// </summary>
        private string displaySheetName = "???";

        [VBindable]
        [VCategory("Excel")]
        [DefaultValue(1)]
        [MinMax(1)]
        [Sort(3)]
        public int Sheet
        {
            get { return _Sheet.Value; }
            set
            {
                _Sheet.SetValue(value);
            }
        }

        [VBindable]
        [VCategory("Excel")]
        [DefaultValue(1)]
        [MinMax(1)]
        [Sort(1)]
        [Visual(VisualFlag.RepaintAll)]
        public int Row
        {
            get { return _Row.Value; }
            set
            {
                _Row.SetValue(value);
            }
        }

        [VBindable]
        [VCategory("Excel")]
        [DefaultValue(1)]
        [MinMax(1)]
        [Sort(2)]
        [Visual(VisualFlag.RepaintAll)]
        public int Column
        {
            get { return _Column.Value; }
            set
            {
                _Column.SetValue(value);
            }
        }
        #endregion

        public ExcelCellRowCol(VSite site, string name)
            : base(site, name)
        {
            // Inputs sit in group B, so editing any of them triggers a re-read of the cell.
            _Sheet = new VInt32(BGroup.B, this, 1);
            _Row = new VInt32(BGroup.B, this, 1);
            _Column = new VInt32(BGroup.B, this, 1);
        }
        #region IO

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Subclass data follows the base block under its own version 1, and Deserialize reads
            // it back in the same order.
            serializer.WriteVersion(1);

            serializer.Write(_Sheet);
            serializer.Write(_Row);
            serializer.Write(_Column);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Sheet = (VInt32)deserializer.ReadObject();
            _Row = (VInt32)deserializer.ReadObject();
            _Column = (VInt32)deserializer.ReadObject();
        }

        #endregion

        /// <summary>
        /// Copies the inputs before calling the base, because the base calls GetRange, which uses
        /// row and col.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.B) != 0)
            {
                row = _Row.Value;
                col = _Column.Value;
            }
            return base.ValidateComponent2(renderer, device, groups);
        }

        protected override IRange GetRange(IWorkbook wb, out int sheetIndex)
        {
            sheetIndex = 0;
            try
            {
                if (wb == null)
                    return null;
                IWorksheet ws;
                try
                {
                    // Converts the requested sheet name to a 1-based index and stores it directly
                    // in _Sheet. An unknown name throws, and the empty catch keeps the current
                    // sheet.
                    if (sheetNameDD != null)
                    {
                        string sheetName = sheetNameDD;
                        _Sheet.Value = wb.Worksheets[sheetName].Index + 1;
                    }
                }
                catch { }
                // Cleared even on failure, so a bad name is tried only once.
                sheetNameDD = null;
                // _Sheet is 1-based, while the collection is 0-based. A lookup that throws lands
                // in the outer catch, which returns null and leaves displaySheetName unchanged.
                ws = wb.Worksheets[_Sheet.Value - 1];
                if (ws == null)
                {
                    displaySheetName = "???";
                    return null;
                }
                // Reports the 1-based sheet number; the base subtracts one again to read the sheet
                // name.
                sheetIndex = _Sheet.Value;
                displaySheetName = ws.Name;

                // Uses the 1-based row and column copied during validation.
                return ws.Range[row, col];
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Locates the cell through a workbook-level defined name. The component's display name is that
    /// name, and users cannot rename it.
    /// </summary>
    [MetaData]
    public class ExcelCellName : ExcelCellBase
    {
        protected VString _ExcelName;
        /// <summary>
        /// Copy of ExcelName taken when group B is validated, so the lookup and Name use the same
        /// string.
        /// </summary>
        string excelName;

        public override bool CanChangeName
        {
            get
            {
                return false;
            }
        }

        public override string Name
        {
            get
            {
                if (excelName == null) return "";
                return excelName;
            }
        }

        [VBindable]
        [VCategory("Excel")]
        [DefaultValue("")]
        public string ExcelName { get { return _ExcelName.Value; } set { _ExcelName.SetValue(value); } }

        public ExcelCellName(VSite site, string name)
            : base(site, name)
        {
            _ExcelName = new VString(BGroup.B, this, "");
        }
        #region IO

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_ExcelName);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _ExcelName = (VString)deserializer.ReadObject();
        }

        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.B) != 0)
                excelName = _ExcelName.Value;
            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Empty or null names find nothing. A found name yields its referenced range, and the
        /// 1-based number of its worksheet goes into sheetIndex. An unknown name is logged without
        /// a popup. Any exception is swallowed, sheetIndex is reset to 0, and retVal is returned,
        /// which is still null unless RefersToRange succeeded before the failure.
        /// </summary>
        protected override IRange GetRange(IWorkbook wb, out int sheetIndex)
        {
            sheetIndex = 0;
            IRange retVal = null;
            try
            {
                if (wb == null || excelName == null || excelName == "")
                    return null;

                IName nm = wb.Names[excelName];
                if (nm != null)
                {
                    retVal = nm.RefersToRange;
                    sheetIndex = retVal.Worksheet.Index + 1;
                    return retVal;
                }
                VLog.Error(this, string.Format(SR.E20205, excelName), VPopup.Never);
            }
            catch { }
            sheetIndex = 0;
            return retVal;
        }
    }
}
