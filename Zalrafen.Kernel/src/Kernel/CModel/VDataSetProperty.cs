/*
 * Wraps rows of Hashtables as a DBDataSet value and exposes it as a property that counts every
 * comparison as a change, offers no selectable value and saves nothing.
 */
using System.Collections;
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
    public struct DBDataSet
    {
        /// <summary>
        /// Each element is one row; null means zero rows.
        /// </summary>
        public Hashtable[] Data;

        /// <summary>
        /// Default instance: Data is null, so Rows is 0.
        /// </summary>
        public static readonly DBDataSet Empty = new DBDataSet();

        #region Equals && GetHashCode && ToString && Rows


        public int Rows
        {
            get { return Data == null ? 0 : Data.Length; }
        }

        public DBDataSet(Hashtable[] Data)
        {
            this.Data = Data;
        }

        public override string ToString()
        {
            return string.Format(SR.Node_Data_DataSet, Rows);
        }


        // some valid struct operator
        public override int GetHashCode()
        {
            if (Data == null) 
            { 
                return 0; 
            }
            return Data.GetHashCode();
        }
        /// <summary>
        /// Equality is identity of the Data array, not its contents. Two sets over different arrays
        /// with the same rows are unequal, which agrees with GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is DBDataSet && ((DBDataSet) obj).Data == Data;
        }


        #endregion
    }

    public class VDataSetProperty : VProperty<DBDataSet>
    {
        static VDataSetProperty()
        {
            // Replaces the equality test for this value type so any two data sets, even identical
            // ones, compare as different.
            VProperty<DBDataSet>.EqualityFunc = (x, y) => false;
        }

        public VDataSetProperty()
        { }

        public VDataSetProperty(BGroup bGroup, VComponent owner, DBDataSet initialValue) : 
            base(bGroup, owner)
        {
            _value = initialValue;
        }

        protected override bool GetValueSelectionItem(out string name, out object value, out bool ignoreValue)
        {
            name = null;
            value = null;
            ignoreValue = true;
            return false;
        }

        /// <summary>
        /// Neither method reads or writes data, so loading leaves the current value in place.
        /// </summary>
        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
        }
    }
}
