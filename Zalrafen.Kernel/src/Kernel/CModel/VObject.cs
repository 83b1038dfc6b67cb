/*
 * Holds two general properties. VObject holds any object and clears itself when its binding or
 * interface is lost; VTypedObject<T> holds a reference of a serializable type T. Both save the
 * value as one object through the serializer.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
    public class VObject : VProperty<object>
    {
        public VObject()
        { }
        public VObject(BGroup bGroup, VComponent owner, Type type, object initialValue)
            : base(bGroup, owner)
        {
            _value = initialValue;
        }

        /// <summary>
        /// Clears the owner's property through its descriptor, then this property's own value.
        /// </summary>
        protected override void OnLostBindingOrInterfaceDisconnected()
        {
            if (PropertyDescriptor != null)
                PropertyDescriptor.SetValue(Owner, null);
            SetValue(null);
        }

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            serializer.Write(_value);
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            _value = deserializer.ReadObject();
        }
    }

    public class VTypedObject<T> : VProperty<T> where T: class, IVSerializable
    {
        public VTypedObject()
        { }
        public VTypedObject(BGroup bGroup, VComponent owner, T initialValue)
            : base(bGroup, owner)
        {
            _value = initialValue;
        }

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            serializer.Write(_value);
        }

        /// <summary>
        /// A stored object of another type loads as null instead of throwing.
        /// </summary>
        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            _value = deserializer.ReadObject() as T;
        }
    }
}
