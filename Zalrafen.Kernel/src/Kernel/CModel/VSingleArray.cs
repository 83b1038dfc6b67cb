/*
 * Stores a float array as a component property and converts such arrays to and from
 * comma-separated text. The converter formats and parses with the invariant culture, whatever
 * culture the caller passes. VSingleArray mirrors a bound source, reading straight from another
 * VSingleArray or otherwise through the base binding's method path, and ignores local writes while
 * bound. Its typed SetValue compares element by element, stores a copy and invalidates the owner's
 * group only on a real change, while the Value setter and the object overload store the reference
 * as given.
 */
using System;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.CModel
{
    public class VSingleArrayTypeConverter : TypeConverter
    {

        #region Non-Shared

        public VSingleArrayTypeConverter() { }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(string)) return true;
            return base.CanConvertTo(context, destinationType);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string)) return true;
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (value is Single[] && destinationType == typeof(string))
            {
                // The caller's culture is replaced, so the separator is the invariant list
                // separator, a comma; the array {1.5f, 2f} becomes "1.5,2".
                culture = System.Globalization.CultureInfo.InvariantCulture;

                Single[] values = (Single[])value;
                string res = "";
                // An empty array yields an empty string, which ConvertFrom turns back into an
                // empty array.
                int cnt = values == null ? 0 : values.Length;
                for(int i = 0; i < cnt; i++)
                {
                    res += values[i].ToString(culture);
                    if(i < cnt - 1) res += culture.TextInfo.ListSeparator;
                }
                return res;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                culture = System.Globalization.CultureInfo.InvariantCulture;

                string v = (string)value;
                if (string.IsNullOrEmpty(v)) return new Single[0];

                // Splits on the first character of the invariant separator, so "1.5,2" yields
                // {1.5f, 2f}; a token Single.Parse cannot read throws FormatException.
                string[] lines = v.Split(culture.TextInfo.ListSeparator[0] );
                int cnt = lines.Length;
                Single[] vals = new Single[cnt];

                for (int i = 0; i < cnt; i++)
                    vals[i] = Single.Parse(lines[i], culture);
                return vals;
            }
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// The converter offers neither sub-properties nor a list of standard values.
        /// </summary>
        public override bool GetPropertiesSupported(ITypeDescriptorContext context)
        {
            return false;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return false;
        }
        #endregion
    }

	public class VSingleArray : VProperty
	{
	    private VSingleArray baseProp;

		private float[]  _value;

		public VSingleArray(BGroup bGroup, VComponent owner, float[]  initialValue) : base(bGroup, owner)
		{
			_value = initialValue;
		}

        override public VProperty BaseProperty 
        {
            get
            {
                return baseProp;
            }
            set
            {
                baseProp = (VSingleArray) value;
            }
        }

        protected override object GetValue()
        {
            return Value;
        }

        protected override void SetValue(object value)
        {
            // Routes through the Value setter, which ignores the write while bound and neither
            // copies the array nor invalidates the owner.
            Value = (float[])value;
        }

        public bool SetValue(float[]  value)
		{
            if(binding != null) return false;

			// The same reference, including both being null, counts as no change.
			if (_value == value) return false;

			// Equal-length arrays are scanned from the last index down; for {1,2} against {1,3}
			// the scan stops at i = 1 and the value is replaced, while identical contents leave i
			// at -1 and return false.
			if (_value != null && value != null && _value.Length == value.Length)
			{
				int i = _value.Length - 1;
				while (i >= 0 && _value[i] == value[i]) i--;
				if (i < 0) return false;
			}

            // Keeps a clone so the caller's array is not shared with this property.
            _value = value == null ? null : (float[])value.Clone();

            Owner.Invalidate(bGroup);
			return true;
		}

		public float[]  Value
		{
            get
            {
                if (binding != null)
                {
                    try
                    {
                        // A failing read from the binding keeps the previously cached array.
                        _value = ((VSingleArrayBinding)binding).Value;
                    }
                    catch
                    {
                    }
                }

                return _value;
            }

			set
			{
				if (binding != null) return;

				if (_value != value)
				{
					_value = value;
				}
			}
		}

        public override bool IsPrimitive
        {
            get
            {
                return false;
            }
        }

        internal override VProperty CreateProxy(IVContainer owner, VProperty baseProp)
        {
            // The proxy starts with a null array and remembers baseProp; its bGroup is taken from
            // the base property.
            return new VSingleArray(baseProp.BGroup, owner, (VSingleArray) baseProp);
        }


        internal override VProperty CreatePortProxy(BGroup bGroup, VComponent port, VProperty basedOn)
        {
            // Reads basedOn's current value through its PropertyDescriptor and clones it; a
            // non-VSingleArray basedOn or a null value gives an empty array instead.
            float[] val = basedOn is VSingleArray ? (float[])basedOn.PropertyDescriptor.GetValue(basedOn.Owner) : null;
            if (val != null)
                val = (float[])val.Clone();
            else val = new float[0];

            return new VSingleArray(bGroup, port, val);
		}

        private VSingleArray(BGroup bGroup, IVComponent owner, VSingleArray baseProp)
            : base(bGroup, owner)
        {
            this.baseProp = baseProp;
        }

        protected override VPropertyBinding CreateBinding(VProperty source, bool checkOnly)
        {
            return SetBinding(new VSingleArrayBinding(source, this), checkOnly);
        }

        private class VSingleArrayBinding : VPropertyBinding
        {
            private VSingleArray direct;
            public float[] Value
            {
                get
                {
                    if (direct != null) return direct.Value;
                    // Without a direct source the value comes from the base class's method path
                    // and is cast to float[].
                    return (float[])GetValueViaMethod();
                }
            }

            protected override object GetValue()
            {
                return Value;
            }

            public VSingleArrayBinding(VProperty source, VSingleArray target) : base(source, target) { }

            protected override void ExamineMethod()
            {
                // A VSingleArray source is read directly; base.ExamineMethod still runs afterwards
                // for every source.
                direct = source as VSingleArray;

                if (direct != null)
                {
                    bindMethod = VPropertyBindMethod.Direct;
                }

                base.ExamineMethod();
            }
        }

        /// <summary>
        /// Layout: base data, version byte 1, baseProp, then the value only when base.Serialize
        /// saved no binding. Deserialize reads the value only when binding is null. The two conditions must
        /// agree or the stream falls out of step.
        /// </summary>
        protected override bool Serialize(ISerializer serializer, StreamingContext context)
        {
            bool res = base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(baseProp);

            if (!res)
                serializer.Write(_value);

            return res;
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            baseProp = (VSingleArray)deserializer.ReadObject();

            if (binding == null)
                _value = (float[])deserializer.ReadObject();
        }
    }
}
