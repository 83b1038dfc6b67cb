/*
 * Uri property written with the serializer and read back with ReadUri.
 */
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System;

namespace Zalrafen.Kernel.CModel
{
    public class VUri : VProperty<Uri>
    {
        public VUri() { }
        
        /// <summary>
        /// True only when a URI is set and the property is not bound.
        /// </summary>
        public bool ShouldSerializeUri()
        {
            if (_value == null)
            {
                return false;
            }
            if (binding != null)
            {
                return false;
            }
            return true;
        }

        public VUri(BGroup bGroup, VComponent owner)
            : base(bGroup, owner)
        {
        }

        public VUri(BGroup bGroup, VComponent owner, object defaultV)
            : base(bGroup, owner)
        {
        }

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            serializer.Write(_value);
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            _value = deserializer.ReadUri();
        }
    }
}
