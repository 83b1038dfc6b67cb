/*
 * Holds an Excel workbook resource for data components and resolves it into resWB during
 * validation whenever input group A is dirty. Setting Workbook marks groups A and B dirty, and
 * validation then raises output group a. Serialize and Deserialize handle only the workbook
 * property, in the same order and under version 1. GetFirstCellOffsets gives callers the position
 * of a range's first cell.
 */
using System.Collections.Generic;
using System.Drawing.Text;
using System.Resources;
 using System.Runtime.Serialization;
using System.Collections;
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
    public class ExcelRangeBase : VComponent
    {
        #region Members / IO

        protected VResourceProperty _Workbook;
        /// <summary>
        /// Stays null until a validation pass sees group A dirty, and is also null when the
        /// property holds anything other than a VResExcelWorkbook.
        /// </summary>
        protected VResExcelWorkbook resWB;
        #endregion

        public override VSourceType SourceType { get { return VSourceType.Data; } }

        protected override BGroup InputGroups { get { return BGroup.A; } }

        public ExcelRangeBase(VSite site, string name)
            : base(site, name)
        {
            _Workbook = new VResourceProperty(BGroup.A | BGroup.B, this, typeof(VResExcelWorkbook));
        }
        #region IO

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // This version must match the ReadVersion call in Deserialize. Base data comes first,
            // so subclasses write theirs after it.
            serializer.WriteVersion(1);

            serializer.Write(_Workbook);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Workbook = (VResourceProperty)deserializer.ReadObject();
        }

        #endregion

        #region Properties

        [VBindable]
        [VCategory("Excel")]
        public VResExcelWorkbook Workbook
        {
            get { return (VResExcelWorkbook)_Workbook.Value; }
            set { _Workbook.SetValue(value); }
        }
        #endregion



        #region ValidateComponents

        /// <summary>
        /// This only resolves the workbook resource when group A changes. Subclasses read cells
        /// themselves using resWB.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                resWB = _Workbook.Value as VResExcelWorkbook;
                // Group a is raised on every pass where A is dirty, even when the same resource is
                // assigned again.
                groups |= BGroup.a;
            }
            return groups;
        }
        #endregion

        #region enums / helper functions
        public enum ExcelReadDirection { Horizontal = 0, Vertical = 1 }

        /// <summary>
        /// Returns the column and row of the first cell in the range, or -1 for both when the range
        /// has no cells.
        /// </summary>
        protected void GetFirstCellOffsets(IRange firstRange, out int ci, out int ri)
        {
            ci = -1;
            ri = -1;

            // The range is enumerated through the non-generic IEnumerable, and only the first
            // element is read. For B3:D5 that gives ci=2 and ri=3, the same 1-based values that
            // cell.Column and cell.Row report.
            System.Collections.IEnumerator ie = ((System.Collections.IEnumerable)firstRange).GetEnumerator();
            if (ie.MoveNext())
            {
                IRange cell = (IRange)ie.Current;
                ci = cell.Column;
                ri = cell.Row;
            }
        }
        #endregion
    }
}
