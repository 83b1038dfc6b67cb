using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// This class impl. any type that supports the IVSerializable interface and a default
	/// constructor;
	/// </summary>
	public class VAnyObject : VProperty, ISetValue<object>
	{
		/// <summary>
		/// Generation the array or resource had when last recorded; -1 means nothing recorded yet.
		/// </summary>
		int lastVResGeneration = -1;
		object lastArray;
		private VAnyObject baseProp;
		private Type type;
		private object _value;

		/// <summary>
		/// Exposed for DMX (and others) that needs to know if something has changed
		/// (content is what's important here, as we can only track array and VResource so far).
		/// </summary>
		internal int Generation { get; private set; }

		/// <summary>
		/// Offers no selection item, so value-list resolving always skips this property.
		/// </summary>
		protected override bool GetValueSelectionItem(out string name, out object value, out bool ignoreValue)
		{
			name = null;
			value = null;
			ignoreValue = false;
			return false;
		}

		public VAnyObject(BGroup bGroup, VComponent owner, object initialValue)
			: base(bGroup, owner)
		{
			type = typeof(object);
			_value = initialValue;
		}

		/// <summary>
		/// Bumps Generation and stores a snapshot of the current content, so the bound getter can
		/// spot in-place changes that reference equality misses: a resource whose Generation moved,
		/// or an array whose elements differ from the clone.
		/// </summary>
		private void TrackObjectChanges()
		{
			Generation++;

			if (_value == null)
			{
				lastVResGeneration = -1;
				lastArray = null;
				return;
			}

			if (_value is VResource)
			{
				lastVResGeneration = (_value as VResource).Generation;
				return;
			}

			if (_value.GetType().IsArray)
			{
				// A clone, not the reference, so later writes into the same array instance still
				// compare as changed.
				lastArray = VArray<float>.ArrayClonePrimitive(_value);

				return;
			}
		}

		protected override void OnLostBindingOrInterfaceDisconnected()
		{
			if (PropertyDescriptor != null)
			{
				// ReSharper disable once RedundantCast
				PropertyDescriptor.SetValue(Owner, null);
			}
			// SetValue also resets the snapshot; while a binding is still set, the Value setter
			// ignores the null.
			SetValue(null);
		}

		public override VProperty BaseProperty
		{
			get { return baseProp; }
			set { baseProp = ((VAnyObject)(value)); }
		}

		protected override object GetValue()
		{
			return Value;
		}

		protected override void SetValue(object value)
		{
			Value = value;
			// Set new "reference values"
			TrackObjectChanges();
		}

		bool ISetValue<object>.SetValue(object value)
		{
			return SetObjectValue(value);
		}



		public bool SetObjectValue(object value)
		{
			if (binding != null)
				return false;

			// Uses Equals, so an equal value counts as no change and neither Invalidate nor the
			// Generation bump happens.
			if (!Equals(_value, value))
			{
				_value = value;
				this.Invalidate();
				
				// Set new "reference values"
				TrackObjectChanges();

				return true;
			}
			else
				return false;
		}

		public object Value
		{
			get
			{
				if (binding != null)
				{
					try
					{
						// Any exception from the binding is swallowed and the last cached value is
						// returned.
						var v = ((VAnyObjectBinding)(object)binding).Value;

						VResource res = null;
						bool isNewArray = false;

						if (v != null && v.GetType().IsArray)
						{
							isNewArray = !VArray<object>.ArrayEqualsPrimitive(v, lastArray);
						}
						else if (v is VResource)
						{
							res = v as VResource;
						}

						// we have a bigger chance of late validation
						if (!Equals(v, _value) || (res != null && res.Generation != lastVResGeneration) || isNewArray)
						{
							_value = v; // new value! store this!

							// Set new "reference values"
							TrackObjectChanges();
						}
					}
					catch
					{
					}
				}

				return _value;
			}

			set
			{
				if (binding != null)
					return;

				// Reference comparison here, unlike SetObjectValue, and no Invalidate is raised.
				if (_value != value)
				{
					_value = value;

					// Set new "reference values"
					TrackObjectChanges();
				}
			}
		}

		internal override VProperty CreateProxy(IVContainer owner, VProperty baseProp)
		{
			return new VAnyObject(baseProp.BGroup, owner, (VAnyObject)(object)baseProp);
		}

		internal override VProperty CreatePortProxy(BGroup bGroup, VComponent port, VProperty basedOn)
		{
			// Seeds the port proxy with the base property's current value read through its
			// descriptor.
			return new VAnyObject(bGroup, port, basedOn.PropertyDescriptor.GetValue(basedOn.Owner));
		}

		private VAnyObject(BGroup bGroup, IVComponent owner, VAnyObject baseProp)
			: base(bGroup, owner)
		{
			this.baseProp = baseProp;
			// The proxy takes the base's type, not typeof(object).
			type = baseProp.type;
		}

		protected override VPropertyBinding CreateBinding(VProperty source, bool checkOnly)
		{
			return SetBinding(new VAnyObjectBinding(source, this), checkOnly);
		}

		protected override bool Serialize(ISerializer serializer, StreamingContext context)
		{
			bool b = base.Serialize(serializer, context);
			// Format version 1 writes only baseProp; the current value is not serialized.
			serializer.WriteVersion(1);
			serializer.Write(baseProp);
			return b;
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			baseProp = (VAnyObject)deserializer.ReadObject();
		}

		private class VAnyObjectBinding : VPropertyBinding
		{
			public object Value
			{
				get
				{
					return source.Value;
				}
			}

			protected override object GetValue()
			{
				return Value;
			}

			public VAnyObjectBinding(VProperty source, VAnyObject target)
				: base(source, target)
			{
			}

			protected override void ExamineMethod()
			{
				// Any source binds directly because every value fits object.
				bindMethod = VPropertyBindMethod.Direct;
				base.ExamineMethod();
			}
		}

	}
	/// <summary>
	/// This class impl. any type that can be resource. it can store a reference to a
	/// sub component;
	/// </summary>
	public class VResourceProperty : VProperty
	{
		public VResourceProperty()
		{
		}

		private Type resType;

		public VResourceProperty(BGroup bGroup, VComponent owner, Type resType)
			: base(bGroup, owner)
		{
			this.resType = resType;
		}

		protected override bool GetValueSelectionItem(out string name, out object value, out bool ignoreValue)
		{
			if (base.GetValueSelectionItem(out name, out value, out ignoreValue))
			{
				// ReSharper disable once RedundantAssignment
				value = null;
				// The value is dropped so the item serves only to list types for port resolving.
				ignoreValue = true; //< can only be used for listing type resolving for ports
				return true;
			}
			return false;
		}


		internal void ChangeResType(Type resType)
		{
			this.resType = resType;
		}

		protected override void UnreferenceValueDueDispose()
		{
			Value = null;
		}
		protected override void OnLostBindingOrInterfaceDisconnected()
		{
			if (PropertyDescriptor != null)
			{
				// ReSharper disable once RedundantCast
				PropertyDescriptor.SetValue(Owner, null);
			}
			SetValue(null);
		}

		private VResourceProperty baseProp;

		public override VProperty BaseProperty
		{
			get { return baseProp; }
			set { baseProp = ((VResourceProperty)(value)); }
		}

		private VResource _value;

		protected override object GetValue()
		{
			return Value;
		}

		protected override void SetValue(object value)
		{
			Value = value as VResource;
		}

		public bool SetValue(VResource value)
		{
			// While bound, the value comes from the source, so local writes are refused and false
			// is returned.
			if (binding != null)
				return false; // to be modified

			_value = value;
			this.Invalidate();
			return true;
		}

		public VResource Value
		{
			get
			{
				if (binding != null)
				{
					try
					{
						VResource v = ((VResourcePropertyBinding)binding).Value;
						// The bound getter only caches the source value; unlike VAnyObject it
						// tracks no Generation.
						if (_value != v)
						{
							_value = v; // new value! store this!
						}
					}
					catch
					{
					}
				}


				return _value;
			}
			set
			{
				if (binding != null)
					return;

				if (_value != value)
				{
					_value = value;
				}
			}
		}

		internal override VProperty CreateProxy(IVContainer owner, VProperty baseProp)
		{
			return new VResourceProperty(baseProp.BGroup, owner, (VResourceProperty)(object)baseProp);
		}


		internal override VProperty CreatePortProxy(BGroup bGroup, VComponent port, VProperty basedOn)
		{
			// A non-resource base gives a null resType, which ExamineMethod would dereference when
			// binding to this proxy.
			Type t = basedOn is VResourceProperty ? ((VResourceProperty)(object)basedOn).resType : null;
			return new VResourceProperty(bGroup, port, t);
		}

		private VResourceProperty(BGroup bGroup, IVComponent owner, VResourceProperty baseProp)
			: base(bGroup, owner)
		{
			this.baseProp = baseProp;
			resType = baseProp.resType;
		}

		protected override VPropertyBinding CreateBinding(VProperty source, bool checkOnly)
		{
			return SetBinding(new VResourcePropertyBinding(source, this), checkOnly);
		}

		protected override bool Serialize(ISerializer serializer, StreamingContext context)
		{
			bool b = base.Serialize(serializer, context);
			// Version 2 adds resType after baseProp; read order must match write order.
			serializer.WriteVersion(2);
			serializer.Write(baseProp);
			serializer.WriteType(resType);
			return b;
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			baseProp = (VResourceProperty)deserializer.ReadObject();
			resType = deserializer.ReadType();
		}

		private class VResourcePropertyBinding : VPropertyBinding
		{
			private VResourceProperty direct;

			public VResource Value
			{
				get
				{
					if (direct != null)
					{
						return direct.Value;
					}
					else
					{
						return GetValueViaMethod() as VResource;
					}
				}
			}

			protected override object GetValue()
			{
				return Value;
			}

			public VResourcePropertyBinding(VProperty source, VResourceProperty target)
				: base(source, target)
			{
			}

			protected override void ExamineMethod()
			{
				direct = source as VResourceProperty;
				if (direct != null)
				{
					VResourceProperty vp = (VResourceProperty)(object)target;

					// Direct binding only when the source resource type fits the target's;
					// otherwise the base falls back to a method binding.
					if (vp.resType.IsAssignableFrom(direct.resType))
						bindMethod = VPropertyBindMethod.Direct;
				}
				base.ExamineMethod();
			}
		}

	}
	/// <summary>
	/// This class impl. any type that supports the IVSerializable interface and a default
	/// constructor;
	/// </summary>
	public class VValueType : VProperty
	{

		private Type type;
		private VValueType baseProp;


		public VValueType(BGroup bGroup, VComponent owner, ValueType initialValue)
			: base(bGroup, owner)
		{
			_value = initialValue;
			type = initialValue.GetType();

			// Checked after type is set, so the message can name the offending type.
			if (initialValue is IVSerializable == false)
				throw new ArgumentException(String.Format("{0} lack support of IVSerializable", type));
		}


		public override VProperty BaseProperty
		{
			get { return baseProp; }
			set { baseProp = ((VValueType)(value)); }
		}


		private ValueType _value;

		protected override object GetValue()
		{
			return Value;
		}

		protected override void SetValue(object value)
		{
			if (value == null)
			{
				// Null resets to the type's default instance; a value of any other type is ignored
				// silently.
				Value = (ValueType)Activator.CreateInstance(type);
			}
			else if (value.GetType() == type)
			{
				Value = (ValueType)value;
			}
		}

		public bool SetValue(ValueType value)
		{
			if (binding != null)
				return false;

			// ValueType is boxed, so Equals compares content; equal values report false and skip
			// Invalidate.
			if (_value == null || !_value.Equals(value))
			{
				_value = value;
				this.Invalidate();
				return true;
			}
			else
				return false;
		}

		public ValueType Value
		{
			get
			{
				if (binding != null)
				{
					try
					{
						_value = (ValueType)binding.Value;
					}
					catch
					{
					}
				}

				return _value;
			}
			set
			{
				if (binding != null)
					return;

				if (_value == null || !_value.Equals(value))
				{
					_value = value;
				}
			}
		}

		internal override VProperty CreateProxy(IVContainer owner, VProperty baseProp)
		{
			VValueType t = new VValueType(baseProp.BGroup, owner, (VValueType)baseProp);
			// The private constructor leaves type unset, so it is copied here.
			t.type = ((VValueType)baseProp).type;
			return t;
		}

		internal override VProperty CreatePortProxy(BGroup bGroup, VComponent port, VProperty basedOn)
		{
			if (!(basedOn is VValueType))
				throw new ArgumentException("Invalid base property for port proxy");
			ValueType cv = (ValueType)basedOn.PropertyDescriptor.GetValue(basedOn.Owner);
			return new VValueType(bGroup, port, cv);
		}

		private VValueType(BGroup bGroup, IVComponent owner, VValueType baseProp)
			: base(bGroup, owner)
		{
			this.baseProp = baseProp;
		}

		protected override VPropertyBinding CreateBinding(VProperty source, bool checkOnly)
		{
			return SetBinding(new VValueTypeBinding(source, this), checkOnly);
		}


		protected override bool Serialize(ISerializer serializer, StreamingContext context)
		{
			bool b = base.Serialize(serializer, context);
			// Version 3 order: baseProp, value, type; Deserialize must read the same order.
			serializer.WriteVersion(3);
			serializer.Write(baseProp);
			serializer.Write(_value);
			serializer.WriteType(type);
			return b;
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(3);
			baseProp = (VValueType)deserializer.ReadObject();
			_value = (ValueType)deserializer.ReadObject();
			type = deserializer.ReadType();
			bool b = FillingInterface != null;
			b.ToString();
		}

		protected override void OnLostBindingOrInterfaceDisconnected()
		{
			if (PropertyDescriptor != null)
			{
				// Resets through the descriptor instead of setting null, since a value type needs
				// a default value.
				vpd.ResetValue(Owner);

				// Let other bound listeners know that something has changed. 
				vpd.VProperty.Invalidate();
			}
		}

		private class VValueTypeBinding : VPropertyBinding
		{
			private VValueType direct;

			public ValueType Value
			{
				get
				{
					if (direct != null)
					{
						return direct.Value;
					}
					else
					{
						return (ValueType)GetValueViaMethod();
					}
				}
			}

			protected override object GetValue()
			{
				return Value;
			}

			public VValueTypeBinding(VProperty source, VValueType target)
				: base(source, target)
			{
			}

			protected override void ExamineMethod()
			{
				direct = source as VValueType;
				// Direct binding needs the exact same value type on both sides.
				if (direct != null && direct.type == ((VValueType) target).type)
					bindMethod = VPropertyBindMethod.Direct;

				// Font references also need matching preset types when both sides declare one; a
				// mismatch throws VBindException.
				if (direct != null && direct.type == typeof (Zalrafen.Fonts.VFontPropertiesRef))
				{
					var sPreset = direct.PropertyDescriptor.Attributes[typeof(VFontPresetTypeAttribute)] as VFontPresetTypeAttribute;
					var tPreset = target.PropertyDescriptor.Attributes[typeof(VFontPresetTypeAttribute)] as VFontPresetTypeAttribute;

					if (sPreset != null && tPreset != null && sPreset.PresetType != tPreset.PresetType)
						throw new VBindException(string.Format("unable to bind {0} to {1}", sPreset.PresetType, tPreset.PresetType));
				}
				base.ExamineMethod();
			}
		}
	}

	/// <summary>
	/// This class impl. any type that supports the IVSerializable interface and a default
	/// constructor;
	/// </summary>
	/// <typeparam name="T">
	/// 	<para>T must impl. IVSerializable</para>
	/// </typeparam>
	public class VValueType<T> : VValueType where T : struct, IVSerializable
	{
		public VValueType(BGroup bGroup, VComponent owner)
			: base(bGroup, owner, default(T))
		{
		}

		public VValueType(BGroup bGroup, VComponent owner, T initial)
			: base(bGroup, owner, initial)
		{
		}

		public bool SetValue(T value)
		{
			return base.SetValue(value);
		}

		public T GetValue()
		{
			return (T)base.GetValue();
		}

		public new T Value
		{
			get { return (T)base.Value; }
			set { base.Value = value; }
		}
	}
}
