/*
 * Reads one row or column of a worksheet, taken from the workbook held in resWB, into three
 * parallel outputs: floats, doubles and cell text. The inputs (sheet, direction, index, length,
 * cell offset and non-numeric handling) all sit in group B. When validation finds B flagged,
 * ValidateComponent2 finds the sheet and row or column and shifts the indices by the sheet's first
 * cell offsets. It then passes the range to ReadValues, which walks the cells and fills the
 * arrays. Serialization writes inputs and outputs in a fixed order under version 4, and older
 * streams get empty double and string outputs.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

using syncSfExcel = Syncfusion.XlsIO;

namespace Zalrafen.Data
{
    /// <summary>
    /// Component to read a row or column from an Excel document.
    /// </summary>
    [MetaData(Texts.EXCEL_RANGE_ARRAy_HINT, Icon = "Certificate", Category = "Array", Help = "733", Group = Texts.EXCEL_CATEGORY)]
    public class ExcelRangeArray : ExcelRangeBase, IManagedCategories
    {
        #region Fields

        #region a-outputs

        /// <summary>
        /// Read values as floats
        /// </summary>
        protected VArray<float> _OutputSingle;

        /// <summary>
        /// Read values as doubles
        /// </summary>
        protected VArray<double> _OutputDouble;

        /// <summary>
        /// Read values as string
        /// </summary>
        protected VArray<string> _OutputString;

        #endregion

        #region b-inputs

        /// <summary>
        /// Sheet index (starts at 1)
        /// </summary>
        protected VInt32 _Sheet;
        /// <summary>
        /// Read direction.
        /// </summary>
        protected VInt32 _ReadDirection;
        /// <summary>
        /// Row or column index (starts at 1)
        /// </summary>
        protected VInt32 _RangeIndex;
        /// <summary>
        /// Length of range to read. Use 0 for unlimited.
        /// </summary>
        protected VInt32 _RangeLength;
        /// <summary>
        /// Cell offset of the row.
        /// </summary>
        protected VInt32 _CellOffset;
        /// <summary>
        /// Specify how to deal with not a number cells.
        /// </summary>
        protected VInt32 _NotANumber;

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Both A and B are inputs, but ValidateComponent2 below only re-reads the sheet when B is
        /// flagged; anything tied to A is left to the base validation.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.B; } }

        public ExcelRangeArray(VSite site, string name) : base(site, name)
        {
            // Outputs start as empty arrays in groups a and b, which validation flags after each
            // read. The inputs default to sheet 1, index 1, offset 0, length 10 and zero for
            // non-numeric cells.
            _OutputSingle = new VArray<float>(BGroup.a | BGroup.b, this, new float[0]);
            _OutputDouble = new VArray<double>(BGroup.a | BGroup.b, this, new double[0]);
            _OutputString = new VArray<string>(BGroup.a | BGroup.b, this, new string[0]);

            _Sheet = new VInt32(BGroup.B, this, 1);
            _RangeIndex = new VInt32(BGroup.B, this, 1);
            _ReadDirection = new VInt32(BGroup.B, this, 0);
            _CellOffset = new VInt32(BGroup.B, this, 0);
            _RangeLength = new VInt32(BGroup.B, this, 10);
            _NotANumber = new VInt32(BGroup.B, this, (int)NotANumberHandling.SetToZero);
        }

        #endregion

        #region Serialize / Deserialize

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Deserialize reads the same fields in the same order. A new field must go after
            // _OutputString with a higher version, because version 2 streams end at _NotANumber
            // and version 3 streams end at _OutputDouble.
            serializer.WriteVersion(4);

            serializer.Write(_OutputSingle);
            serializer.Write(_Sheet);
            serializer.Write(_RangeIndex);
            serializer.Write(_ReadDirection);
            serializer.Write(_CellOffset);
            serializer.Write(_RangeLength);
            serializer.Write(_NotANumber);
            serializer.Write(_OutputDouble);
            serializer.Write(_OutputString);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Versions 1 and 2 carry no double output and versions before 4 no string output, so
            // those are rebuilt below as empty arrays in the same output groups the constructor
            // uses.
            var version = deserializer.ReadVersion(4);

            _OutputSingle = (VArray<float>)deserializer.ReadObject();
            _Sheet = (VInt32)deserializer.ReadObject();
            _RangeIndex = (VInt32)deserializer.ReadObject();
            _ReadDirection = (VInt32)deserializer.ReadObject();
            _CellOffset = (VInt32)deserializer.ReadObject();
            _RangeLength = (VInt32)deserializer.ReadObject();
            _NotANumber = (VInt32)deserializer.ReadObject();

            if (version >= 3)
            {
                _OutputDouble = (VArray<double>)deserializer.ReadObject();
            }
            else
            {
                _OutputDouble = new VArray<double>(BGroup.a | BGroup.b, this, new double[0]);
            }

            if (version >= 4)
            {
                _OutputString = (VArray<string>)deserializer.ReadObject();
            }
            else
            {
                _OutputString = new VArray<string>(BGroup.a | BGroup.b, this, new string[0]);
            }
        }

        #endregion

        #region Inputs

        /// <summary>Read values as floats</summary>
        [VCategory("Array")]
        [VBindable(VBindableSupport.Source)]
        public float[] OutputSingle { get { return _OutputSingle.Value; } }
        /// <summary>Read values as doubles</summary>
        [VCategory("Array")]
        [VBindable(VBindableSupport.Source)]
        public double[] OutputDouble { get { return _OutputDouble.Value; } }
        /// <summary>Read values as string</summary>
        [VCategory("Array")]
        [VBindable(VBindableSupport.Source)]
        public string[] OutputString { get { return _OutputString.Value; } }

        /// <summary>Sheet index (starts at 1)</summary>
        [VBindable]
        [VCategory("Excel")]
        [DefaultValue(1)]
        [MinMax(1)]
        [Sort(3)]
        public int Sheet
        {
            // Stored 1-based; validation subtracts 1. A value past the workbook's sheet count
            // reads nothing, and the arrays keep their previous contents.
            get { return _Sheet.Value; }
            set { _Sheet.SetValue(value); }
        }

        /// <summary>
        /// Read direction.
        /// </summary>
        [VCategory("Range")]
        [DefaultValue(ExcelReadDirection.Horizontal)]
        [Sort(0)]
        public ExcelReadDirection ReadDirection
        {
            // Kept as an int in _ReadDirection, so the enum's numeric values are what gets
            // serialized.
            get { return (ExcelReadDirection)_ReadDirection.Value; }
            set { _ReadDirection.SetValue((int)value); }
        }

        /// <summary>
        /// First read index. Horizontal for column, vertical for rows (starts at 1).
        /// </summary>
        [VCategory("Range")]
        [DefaultValue(1)]
        [MinMax(1, UInt16.MaxValue, 1)]
        [Sort(1)]
        public int RangeIndex
        {
            // 1-based; validation subtracts 1 to index the worksheet's Rows or Columns array,
            // after the first-cell shift.
            get { return _RangeIndex.Value; }
            set { _RangeIndex.SetValue(value); }
        }

        /// <summary>
        /// Length of range to read. Use 0 for unlimited.
        /// </summary>
        [VCategory("Range")]
        [DefaultValue(10)]
        [MinMax(0, UInt16.MaxValue, 1)]
        [Sort(2)]
        public int RangeLength
        {
            // 0 makes ReadValues read to the end of the row or column. A negative value is clamped
            // to 0 in validation and so also reads to the end.
            get { return _RangeLength.Value; }
            set { _RangeLength.SetValue(value); }
        }

        /// <summary>
        /// Cell offset.
        /// </summary>
        [VCategory("Range")]
        [DefaultValue(0)]
        [MinMax(0, UInt16.MaxValue, 1)]
        [Sort(3)]
        public int CellOffset
        {
            // Number of cells skipped from the start of the selected row or column; it becomes the
            // startIndex of ReadValues.
            get { return _CellOffset.Value; }
            set { _CellOffset.SetValue(value); }
        }

        /// <summary>
        /// Specify how to deal with not a number cells.
        /// </summary>
        [VCategory("Cell")]
        [DefaultValue(NotANumberHandling.SetToZero)]
        [Sort(2)]
        public NotANumberHandling NotANumber
        {
            // Stored as an int; the enum's numeric values, not its declaration order, are what
            // persist.
            get { return (NotANumberHandling)_NotANumber.Value; }
            set { _NotANumber.SetValue((int)value); }
        }

        #endregion

        #region Validate

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // The base runs first and may add flags to groups; the check below sees the combined
            // set.
            groups = base.ValidateComponent2(renderer, device, groups);

            if ((groups & BGroup.B) != BGroup.None)
            {
                // Negative offset and length are clamped to 0 here, so every later step can treat
                // them as non-negative.
                var offset = this._CellOffset.Value;
                var len = this._RangeLength.Value;
                if (offset < 0) { offset = 0; }
                if (len < 0) { len = 0; }
                var nanHandling = (NotANumberHandling)this._NotANumber.Value;

                float[] outFloat = new float[0];
                double[] outDouble = new double[0];
                string[] outString = new string[0];

                // With no valid workbook nothing is read and a and b are not flagged, so the
                // outputs keep their last values.
                if (resWB != null && resWB.IsValid)
                {
                    var workbook = resWB.Workbook;
                    if (workbook != null)
                    {
                        // Sheet and RangeIndex are 1-based inputs; both become 0-based array
                        // indices here.
                        var sheetInd = _Sheet.Value - 1;
                        var rangeInd = _RangeIndex.Value - 1;

                        if ((sheetInd >= 0) && (sheetInd < workbook.Worksheets.Count))
                        {
                            var worksheet = workbook.Worksheets[sheetInd];

                            syncSfExcel.IRange[] ranges = null;
                            // Horizontal takes worksheet.Rows, so RangeIndex picks a row and the
                            // cells run along it; otherwise RangeIndex picks a column.
                            if (ReadDirection == ExcelReadDirection.Horizontal)
                            {
                                ranges = worksheet.Rows;
                            }
                            else
                            {
                                ranges = worksheet.Columns;
                            }

                            if ((ranges != null) && ranges.Length > 0)
                            {
                                int firstRow, firstColumn;
                                int startOffset = 0;
                                // The first cell's row and column shift both indices. Example:
                                // Horizontal with firstRow 3, firstColumn 1, RangeIndex 1 and
                                // CellOffset 0 gives rangeInd 0 and offset -2, so startOffset
                                // becomes -2 and offset 0.
                                GetFirstCellOffsets(ranges[0], out firstRow, out firstColumn);
                                if ((firstRow > 0) && (firstColumn > 0))
                                {
                                    if (ReadDirection == ExcelReadDirection.Horizontal)
                                    {
                                        rangeInd = rangeInd - firstColumn + 1;
                                        offset = offset - firstRow + 1;
                                    }
                                    else
                                    {
                                        rangeInd = rangeInd - firstRow + 1;
                                        offset = offset - firstColumn + 1;
                                    }

                                    // A negative offset means the requested start lies before the
                                    // first cell. It is passed on as startOffset so ReadValues can
                                    // emit leading slots, and the read itself starts at the
                                    // range's first cell.
                                    if (offset < 0)
                                    {
                                        startOffset = offset;
                                        offset = 0;
                                    }
                                }

                                // An index outside the Rows or Columns array leaves the arrays
                                // empty, which sends control into the fallback below.
                                if ((rangeInd >= 0) && (rangeInd) < ranges.Length)
                                {
                                    ValueTuple<float[], double[], string[]> results = ReadValues(ranges[rangeInd], offset, startOffset, len, nanHandling);
                                    outFloat = results.Item1;
                                    outDouble = results.Item2;
                                    outString = results.Item3;
                                }
                            }

                            // error case
                            if ((outFloat.Length == 0) && (nanHandling != NotANumberHandling.ReadNextCellAndTruncate)
                                && (nanHandling != NotANumberHandling.StopReadingAndTruncate))
                            {
                                // When nothing was read and the mode does not truncate, the
                                // fallback gives len zeros in the float and double outputs. The
                                // string array stays empty. With len 0, or in a truncating mode,
                                // all three stay empty.
                                outFloat = new float[len];
                                outDouble = new double[len];
                                int index = 0;
                                while ((offset < 0) && (index < len))
                                {
                                    if (nanHandling == NotANumberHandling.SetToNotANumber)
                                    {
                                        outFloat[index] = float.NaN;
                                        outDouble[index++] = double.NaN;
                                    }
                                    ++offset;
                                }
                            }
                        }
                    }

                    // Only a non-empty result replaces an output. An empty one leaves the previous
                    // value, yet a and b are still flagged below.
                    if (outFloat.Length > 0)
                    {
                        _OutputSingle.SetValue(outFloat);
                    }

                    if (outDouble.Length > 0)
                    {
                        _OutputDouble.SetValue(outDouble);
                    }

                    if (outString.Length > 0)
                    {
                        _OutputString.SetValue(outString);
                    }

                    groups |= BGroup.a | BGroup.b;
                }
            }
            return groups;
        }

        /// <summary>
        /// Returns float, double and text arrays for one row or column. Strings get an entry for
        /// every cell read. The numeric arrays follow nanHandling: slots may be filled, skipped,
        /// stopped or truncated. A null range yields three empty arrays.
        /// </summary>
        private static ValueTuple<float[], double[], string[]> ReadValues(syncSfExcel.IRange selectedRange, int startIndex, int startOffset,
            int rangeLen, NotANumberHandling nanHandling)
        {
            if (selectedRange == null)
            {
                return new ValueTuple<float[], double[], string[]>(new float[0], new double[0], new string[0]);
            }

            int i = 0;
            int stringIndex = 0;
            // Stays null until a StopReading mode meets the first non-numeric cell. After that,
            // later cells still supply text but no numbers.
            int? rangeEnd = null;

            // Counts cells passed. It starts at startOffset, which is zero or negative, so the
            // loop below can emit slots before the first real cell.
            int cellOffset = startOffset;
            // A length of 0 means unlimited: read up to the end of the range.
            if (rangeLen == 0)
            {
                // Example: 20 cells and startIndex 5 give 15. Under SetToNotANumber, startOffset
                // -2 makes it 17, leaving room for two leading NaN slots.
                rangeLen = Math.Max(0, selectedRange.Cells.Length - startIndex);
                if (nanHandling == NotANumberHandling.SetToNotANumber)
                    rangeLen -= startOffset;
            }
            // in standard case, we don't know how long the range is; use rangeLen parameter for buffer size
            float[] result = new float[rangeLen];
            double[] resultDouble = new double[rangeLen];
            string[] resultString = new string[rangeLen];

            // Only SetToNotANumber writes leading slots (NaN and empty text). The other modes just
            // step cellOffset up to 0 and produce no output for them.
            while ((cellOffset < 0) && (i < rangeLen))
            {
                if (nanHandling == NotANumberHandling.SetToNotANumber)
                {
                    result[i] = float.NaN;
                    resultDouble[i++] = double.NaN;
                    resultString[stringIndex++] = string.Empty;
                }
                cellOffset++;
            }

            foreach (syncSfExcel.IRange cell in selectedRange)
            {
                // The bound uses stringIndex because every read cell writes text. The numeric
                // index i never passes stringIndex, so it stays in bounds too.
                if (stringIndex >= rangeLen)
                {
                    break;
                }

                // Skips the first startIndex cells; cellOffset stops growing once it reaches
                // startIndex.
                if (cellOffset < startIndex)
                {
                    ++cellOffset;
                    continue;
                }

                // read cell value
                resultString[stringIndex++] = cell.Value;

                // Cell is read if we don't have to stop
                if (rangeEnd == null)
                {
                    // Stored numbers win, then cached formula results, then the nanHandling rule.
                    // Both ReadNextCell modes write nothing and leave i unchanged, so later
                    // numbers move forward and unfilled slots collect at the end.
                    if (cell.HasNumber)
                    {
                        result[i] = (float)cell.Number;
                        resultDouble[i++] = cell.Number;
                    }
                    else if (cell.HasFormulaNumberValue)
                    {
                        result[i] = (float)cell.FormulaNumberValue;
                        resultDouble[i++] = cell.FormulaNumberValue;
                    }
                    else if (nanHandling == NotANumberHandling.SetToZero)
                    {
                        result[i] = 0;
                        resultDouble[i++] = 0;
                    }
                    else if (nanHandling == NotANumberHandling.SetToNotANumber)
                    {
                        result[i] = float.NaN;
                        resultDouble[i++] = double.NaN;
                    }
                    else if ((nanHandling == NotANumberHandling.StopReading) || (nanHandling == NotANumberHandling.StopReadingAndTruncate))
                    {
                        rangeEnd = i;
                    }
                }
            }

            // Example: cells 1, "x", 3 with rangeLen 5. StopReadingAndTruncate gives [1],
            // ReadNextCellAndTruncate [1, 3], ReadNextCell [1, 3, 0, 0, 0], SetToZero [1, 0, 3, 0,
            // 0], and SetToNotANumber [1, NaN, 3, NaN, NaN].
            if ((i < rangeLen) && ((nanHandling == NotANumberHandling.ReadNextCellAndTruncate)
                || (nanHandling == NotANumberHandling.StopReadingAndTruncate)))
            {
                Array.Resize(ref result, i);
                Array.Resize(ref resultDouble, i);
            }
            else
            {
                // Under SetToNotANumber, slots left past the last cell become NaN. The other
                // non-truncating modes leave the zeros that array creation put there.
                while ((i < rangeLen) && (nanHandling == NotANumberHandling.SetToNotANumber))
                {
                    result[i] = float.NaN;
                    resultDouble[i++] = double.NaN;
                }
            }

            // resize string result
            while (stringIndex < rangeLen)
            {
                // Text is padded, never truncated, so the string array always has rangeLen entries
                // even when the numeric arrays were shortened.
                resultString[stringIndex++] = string.Empty;
            }

            return new ValueTuple<float[], double[], string[]>(result, resultDouble, resultString);
        }
        #endregion

        #region Interfaces

        /// <summary>
        /// Tells the property UI to order categories by GetSortedCats.
        /// </summary>
        public bool CanSort { get { return true; } }

        /// <summary>
        /// Category order shown in the property UI; the names match the VCategory attributes used
        /// above.
        /// </summary>
        [Localizable(false)]
        static readonly string[] SORTED = new string[] { "Excel", "Range", "Cell" };

        /// <summary>
        /// Null here means no category is given as collapsed by default.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }
        #endregion
        #region enums
        /// <summary>
        /// Values are persisted as ints through _NotANumber and are not in declaration order
        /// (StopReading is 3, ReadNextCellAndTruncate is 4). Renumbering would change how saved
        /// components load.
        /// </summary>
        public enum NotANumberHandling : int
        {
            /// <summary>
            /// uses value 0.
            /// </summary>
            SetToZero = 0,
            /// <summary>
            /// if the value is not a number, it will be NaN.
            /// </summary>
            SetToNotANumber = 1,
            /// <summary>
            /// continues with next cell.
            /// Range limit still applies; gap in the output array.
            /// </summary>
            ReadNextCell = 2,
            /// <summary>
            /// continues with next cell.
            /// Range limit still applies; no gap in the output array.
            /// </summary>
            ReadNextCellAndTruncate = 4,
            /// <summary>
            /// abort reading.
            /// Range limit still applies; returned array will have resolved size.
            /// </summary>
            StopReading = 3,
            /// <summary>
            /// abort reading.
            /// Range limit still applies; no gap in the output array.
            /// </summary>
            StopReadingAndTruncate = 5
        }
        #endregion
    }
}
