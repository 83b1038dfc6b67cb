/*
 * Exposes three captured DMX input channels as read-only bindable integers. CheckNewValues takes a
 * Range and copies its capture values at indexes 0 to 2 into the three VInt32 fields behind Value0
 * to Value2. Those fields are saved after the base data under format version 1 and read back in
 * the same order.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.DeviceIO.DMX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.DeviceIO
{
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
	[ClassIcon("Icons.DMX_IN.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItem("DMX In Range 3", "", "Icons.DMX_IN.png", "Zalrafen.Nodes.Design", BaseItem=typeof(DMXRangeInBase), ParentItem=typeof(DMXRangeInBase))]
    [Category("I/O")]
    public class DMXRangeIn3 : DMXRangeInBase, IValueGenerator
    {
        /// <summary>
        /// Each field starts at 0 and is replaced wholesale on deserialization, so the getters
        /// always read whichever object is current.
        /// </summary>
        private VInt32 _Value0;
        private VInt32 _Value1;
        private VInt32 _Value2;

        /// <summary>
        /// Three matches the three value fields and the capture indexes 0, 1 and 2 read in
        /// CheckNewValues; changing one without the others puts them out of step.
        /// </summary>
        protected override int ChannelCount { get { return 3; } }

        [Category("Value"), VBindable(VBindableSupport.Get)]
        public int Value0 { get { return _Value0.Value; } }

        [Category("Value"), VBindable(VBindableSupport.Get)]
        public int Value1 { get { return _Value1.Value; } }

        [Category("Value"), VBindable(VBindableSupport.Get)]
        public int Value2 { get { return _Value2.Value; } }

        public DMXRangeIn3(VSite site, string name) : base(site, name)
        {
            _Value0 = new VInt32(BGroup.Node, this, 0);
            _Value1 = new VInt32(BGroup.Node, this, 0);
            _Value2 = new VInt32(BGroup.Node, this, 0);
        }
        /// <summary>
        /// Base data comes first, then the version, then the three values; Deserialize must read
        /// exactly this sequence.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Value0);
            serializer.Write(_Value1);
            serializer.Write(_Value2);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // The version returned is not checked, since version 1 is the only layout this class
            // writes.
            deserializer.ReadVersion(1);
            _Value0 = (VInt32)deserializer.ReadObject();
            _Value1 = (VInt32)deserializer.ReadObject();
            _Value2 = (VInt32)deserializer.ReadObject();
        }
        /// <summary>
        /// Uses |= instead of || so that every SetValue runs even after an earlier one returns
        /// true. The result is true when any of the three calls returned true. A null range leaves
        /// all values untouched and returns false.
        /// </summary>
        protected override bool CheckNewValues(Zalrafen.DeviceIO.DMX.Range range)
        {
            if (range != null)
            {
                bool r = false;
                r |= _Value0.SetValue(range.GetCaptureValue(0));
                r |= _Value1.SetValue(range.GetCaptureValue(1));
                r |= _Value2.SetValue(range.GetCaptureValue(2));

                return r;
            }
            return false;
        }
    }
}
