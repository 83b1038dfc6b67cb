/*
 * Color-valued property whose bound value is converted to a Color with invariant-culture rules on
 * each read, and which is saved as one ARGB integer.
 */
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.Drawing;
using System.Globalization;

namespace Zalrafen.Kernel.CModel
{
    public class VColor : VProperty<Color>
    {
        public VColor() { }
        
        public override Color Value
        {
            get
            {
                if (this.binding != null)
                {
                    try
                    {
                        // A null binding value becomes Color.Empty before conversion; a failed
                        // conversion keeps the last cached color.
                        _value = (Color)VConvert.ChangeType(binding.Value ?? Color.Empty, typeof(Color), CultureInfo.InvariantCulture);
                    }
                    catch { }
                }
                return _value;
            }
        }

        public VColor(BGroup bGroup, VComponent owner, Color initialValue)
            : base(bGroup, owner)
        {
            this._value = initialValue;
        }

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            // Only the 32-bit ARGB value is kept, so a named color loads back as an unnamed color
            // with the same components.
            serializer.Write(_value.ToArgb());
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            _value = Color.FromArgb(deserializer.ReadInt32());
        }
    }
}
