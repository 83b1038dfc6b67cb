/*
 * Joins the values of one named column across all rows of the referenced data set into a single
 * string, placing Separator between them, and publishes it as the bindable Concatenated output.
 * The DataSet, Column and Separator inputs belong to group A, which InputGroups declares, while
 * Concatenated belongs to group a. When ValidateComponent2 is called with A among the groups, it
 * rebuilds the whole string from scratch and adds a to the returned groups. Serialize and
 * Deserialize handle the four properties in one fixed order that both must share.
 */
using System.Data;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;



namespace Zalrafen.Data
{
    [MetaData]
    public class DBConcatColumn : VComponent
    {
        #region Meta Data
        protected VDataSetProperty _DataSet;
        protected VString _Column, _Separator;
        protected VString _Concatenated;

        #endregion

        protected override BGroup InputGroups { get { return BGroup.A; } }

        /// <summary>
        /// The DataSet this component is referencing. Needs to refer a VDataSet or VDataTable.
        /// </summary>
        [VCategory("DataSet"), Sort(0, 0)]
        public DBDataSet DataSet
        {
            get { return _DataSet.Value; }
            set { _DataSet.SetValue(value); }
        }

        [VCategory("DataSet"), Sort(1, 0)]
        [DefaultValue("")]
        public string Column
        {
            get { return _Column.Value; }
            set { _Column.SetValue(value); }
        }

        [VCategory("DataSet"), Sort(2, 0), DefaultValue(", ")]
        public string Separator
        {
            get { return _Separator.Value; }
            set { _Separator.SetValue(value); }
        }

        [VCategory("DataSet"), VBindable(VBindableSupport.Source)]
        public string Concatenated
        {
            get { return _Concatenated.Value; }
        }

        public DBConcatColumn(VSite site, string name) : base(site, name) 
        {
            _DataSet = new VDataSetProperty(BGroup.A, this, DBDataSet.Empty);
            _Column = new VString(BGroup.A, this, "ID");
            _Separator = new VString(BGroup.A, this, ", ");
            _Concatenated = new VString(BGroup.a, this, "");
        }

        #region Serialization and Cloning 
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Deserialize reads back this same version number and then the four properties in
            // exactly this order, so the two methods must be changed together.
            serializer.WriteVersion(1);

            serializer.Write(_Column);
            serializer.Write(_Separator);
            serializer.Write(_Concatenated);
            serializer.Write(_DataSet);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Column = (VString)deserializer.ReadObject();
            _Separator = (VString)deserializer.ReadObject();
            _Concatenated = (VString)deserializer.ReadObject();
            _DataSet = (VDataSetProperty)deserializer.ReadObject();
        }
        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Only this state and the current property values are read, so each validation
                // rebuilds the full result rather than updating it.
                DBDataSet ds = DataSet;

                StringBuilder sb = new StringBuilder();

                int rows = ds.Rows;
                bool first = true;

                string separator = _Separator.Value;
                string column = _Column.Value;

                // A null column name skips the loop, so Concatenated becomes the empty string.
                if (column != null)
                {
                    for (int i = 0; i < rows; i++)
                    {
                        var val = ds.Data[i][column];
                        // Null cells are skipped without adding a separator, so column values "a",
                        // null, "b" with ", " give "a, b" rather than "a, , b".
                        if (val != null)
                        {
                            // The separator is written only between values that are kept; a null
                            // separator joins values directly, so "a" and "b" give "ab".
                            if (!first)
                                if (separator != null)
                                    sb.Append(separator);
                            first = false;
                            // Invariant culture keeps the text independent of the machine locale,
                            // so 1.5 is always written as "1.5", never "1,5".
                            sb.AppendFormat(CultureInfo.InvariantCulture, "{0}", val);
                        }
                    }
                }

                // The result is set even when nothing was appended, so zero rows or an all-null
                // column yield "".
                _Concatenated.SetValue(sb.ToString());

                groups |= BGroup.a;
            }

            return groups;
        }
    }
}
