/*
 * Holds a typed value of T that a binding can override: while a binding is set, reads pull the
 * value through it and writes are ignored. Writes store the new value only when EqualityFunc
 * reports a change, and only then trigger invalidation. Proxies are new instances of the same
 * runtime type that either point at a base property or take a one-time copy of a value.
 * Serialization writes a version byte, then the base property, then the value only when the base
 * call returned false; deserialization reads in the same order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.Animation.PropertyChannel;

namespace Zalrafen.Kernel.CModel
{
	public abstract class VProperty<T> : VProperty, ISetValue<T>
	{
		protected T _value;

        /// <summary>
        /// Runs once for each closed T; Uri values are compared with UriEx.RealEquals, and every
        /// other type uses the default comparer.
        /// </summary>
        static VProperty()
        {
            if (typeof(T) == typeof(Uri))
                EqualityFunc = (x, y) => UriEx.RealEquals((Uri)(object)x, (Uri)(object)y);
            else
                EqualityFunc = EqualityComparer<T>.Default.Equals;
        }

        protected static Func<T, T, bool> EqualityFunc;

		protected VProperty<T> baseProp = null;
		public VProperty() { }
		public VProperty(BGroup bGroup, IVComponent component) : base(bGroup, component) { }
        public override VProperty BaseProperty
        {
            get { return baseProp; }
            set { this.baseProp = (VProperty<T>)value; }
        }

		/// <summary>
		/// Requires the runtime type to have a public parameterless constructor. The group comes
		/// from baseProp, not from this instance, and no value is copied; the cast throws if
		/// baseProp is not a VProperty&lt;T&gt;.
		/// </summary>
		internal override VProperty CreateProxy(IVContainer owner, VProperty baseProp)
		{
			VProperty<T> instance = (VProperty<T>)Activator.CreateInstance(this.GetType());
			instance.bGroup = baseProp.BGroup;
			instance.component = owner;
			instance.baseProp = (VProperty<T>)baseProp;

			return instance;
		}

		/// <summary>
		/// Reads basedOn's current value once through its property descriptor and stores it; no
		/// base property is set.
		/// </summary>
		internal override VProperty CreatePortProxy(BGroup bGroup, VComponent port, VProperty basedOn)
		{
			VProperty<T> instance = (VProperty<T>)Activator.CreateInstance(this.GetType());
			instance.bGroup = bGroup;
			instance.component = port;
            instance._value = (T)basedOn.PropertyDescriptor.GetValue(basedOn.Owner);
			
            return instance;
		}

        protected override object GetValue()
        {
            return this.Value;
        }

        /// <summary>
        /// Tries a plain cast first and falls back to VConvert with the invariant culture, so a
        /// string such as "1.5" parses the same way on every machine.
        /// </summary>
        protected override void SetValue(object value)
        {
            try
            {
                this.Value = (T)value;
            }
            catch (InvalidCastException)
            {
                this.Value = (T)VConvert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

		public virtual T Value
		{
			get
			{
				// While bound, the cached value is refreshed on each read; any exception from the
				// binding is swallowed, and the last cached value is returned.
				if (binding != null) try
				{
					_value = ((BINDING)binding).Value;
				}
				catch
				{
				}

				return _value;
			}
			set
			{
				// A bound property ignores writes without signalling it. Unlike SetValue(T), a
				// change here only marks a channel descriptor invalid rather than calling
				// Invalidate.
				if (binding != null) return;

				if (!EqualityFunc(_value, value))
				{
					_value = value;

					if (vpd is VPropertyChannelPD) ((VPropertyChannelPD)vpd).SetInvalid();
				}
			}
		}

		#region ISetValue<T> Members

        /// <summary>
        /// Returns true only when the stored value actually changed; it returns false when bound or
        /// when the value is equal.
        /// </summary>
        public virtual bool SetValue(T value)
		{
			if (binding != null) return false;

			if (!EqualityFunc(_value, value))
			{
				_value = value;
                Invalidate();
				return true;
			}
			
            return false;
		}


		#endregion

		#region MakeBinding
		protected override VPropertyBinding CreateBinding(VProperty source, bool checkOnly) 
		{
			return SetBinding(new BINDING(source, this), checkOnly);
		}

		protected class BINDING : VPropertyBinding
		{
			public BINDING(VProperty source, VProperty<T> target) : base(source, target) { }
			
			VProperty<T> direct = null;

			/// <summary>
			/// Uses the typed source directly when there is one; otherwise it asks the bind method,
			/// and null becomes default(T). A boxed enum cannot be unboxed straight to int, so a
			/// byte-based enum value of 3 is converted to 3 here; other mismatches rethrow.
			/// </summary>
			public T Value
			{
				get
				{
					if (direct != null) return direct.Value;

					object o = GetValueViaMethod();
					if (o == null) return default(T);

                    try
                    {
                        return (T)o;
                    }
                    catch (InvalidCastException)
                    {
                        var t = o.GetType();
                        if (t.IsEnum)
                        {
                            t = t.GetEnumUnderlyingType();
                            if (typeof(T) == typeof(int))
                            {
                                if (t == typeof(byte)) return (T)(object)(int)(byte)o;
                                if (t == typeof(short)) return (T)(object)(int)(short)o;
                                if (t == typeof(ushort)) return (T)(object)(int)(ushort)o;
                            }
                        }

                        throw;
                    }
				}
			}

			protected override object GetValue()
			{
				return Value;
			}

			/// <summary>
			/// Lets the target's virtual ExamineMethod choose the method; a false result skips the
			/// base examination.
			/// </summary>
			protected override void ExamineMethod()
			{
				if (!((VProperty<T>)target).ExamineMethod(source, (VProperty<T>)target, out direct, out bindMethod)) return;

				base.ExamineMethod();
			}
		}

		/// <summary>
		/// Marks a source of the same T as Direct; otherwise it leaves None and still returns true,
		/// so the base examination runs.
		/// </summary>
		protected virtual bool ExamineMethod(VProperty source, VProperty<T> target, out VProperty<T> direct, out VPropertyBindMethod bindMethod)
		{
			bindMethod = VPropertyBindMethod.None;
			direct = source as VProperty<T>;

			if (direct != null)
			{
				bindMethod = VPropertyBindMethod.Direct;
				return true;
			}

			return true;
		}


		#endregion

        protected virtual byte SerializationVersion { get { return 1; } }
        protected virtual bool AlwaysDeserializeValue { get { return false; } }

		protected override bool Serialize(ISerializer serializer, StreamingContext context)
		{
			bool ret = base.Serialize(serializer, context);

            serializer.WriteVersion(SerializationVersion);
			serializer.Write(baseProp);
			if (!ret) SerializeValue(serializer, context);
			return ret;
		}
		protected abstract void SerializeValue(ISerializer serializer, StreamingContext context);

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

            var serializationVersion = deserializer.ReadVersion(this.SerializationVersion);
			baseProp = (VProperty<T>)deserializer.ReadObject();

            // The value is read only when no binding was restored, unless a subclass forces it
            // through AlwaysDeserializeValue.
            if (binding == null || AlwaysDeserializeValue)
                DeserializeValue(deserializer, context, serializationVersion);
		}

		protected abstract void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version);

		protected override VPropertyBinding DeserializeBinding(IDeserializer deserializer, StreamingContext context)
		{
			return deserializer.ReadObject<VProperty<T>.BINDING>();
		}

		protected override VProperty DeserializeExposing(IDeserializer deserializer, StreamingContext context)
		{
			return (VProperty)deserializer.ReadObject();
		}
	}
}
