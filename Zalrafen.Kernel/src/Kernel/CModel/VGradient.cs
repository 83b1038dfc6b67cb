/*
 * Gradient property that saves its value as the gradient's string form and parses it back with
 * ImmutableGradient.FromString on load.
 */
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx.Gradients;

namespace Zalrafen.Kernel.CModel
{
    public class VGradient : VProperty<ImmutableGradient>
    {
        /// <summary>
        /// The selection item shows the gradient as its string, or null when none is set.
        /// </summary>
        protected override bool GetValueSelectionItem(out string name, out object value, out bool ignoreValue)
        {
            if (base.GetValueSelectionItem(out name, out value, out ignoreValue))
            {
                value = _value?.ToString();
                return true;
            }
            return false;
        }

        public VGradient() { }

        /// <summary>
        /// True only when a gradient is set and the property is not bound.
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

        public VGradient(BGroup bGroup, VComponent owner) :
            base(bGroup, owner)
        {
        }

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            // A null gradient is written as a null string.
            serializer.Write(_value != null ? _value.ToString() : null);
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            _value = ImmutableGradient.FromString(deserializer.ReadString());
        }
    }
}
