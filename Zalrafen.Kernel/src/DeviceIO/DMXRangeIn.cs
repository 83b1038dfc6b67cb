/*
 * Two module components that publish three or four integer values as bindable, read-only sources
 * on top of DMXRangeInBase. Each value lives in a VInt32 owned by this component in BGroup.z with
 * an initial value of 0, and its public property only reads it. Persistence appends a version-1
 * block after the base class state. Serialize and Deserialize walk the fields in the same order,
 * so adding a value means changing both methods together.
 */
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.DeviceIO
{
    /// <summary>
    /// Three-value variant; its properties have getters only, so the fields are assigned here just
    /// by the constructor and by Deserialize.
    /// </summary>
    [MetaData]
    public class DMXRangeIn3 : DMXRangeInBase, IValueGenerator
    {
        private VInt32 _Value0;

        [VCategory("Value")]
        [VBindable(VBindableSupport.Source)]
        public int Value0
        {
            get { return _Value0.Value; }
        }

        private VInt32 _Value1;

        [VCategory("Value")]
        [VBindable(VBindableSupport.Source)]
        public int Value1
        {
            get { return _Value1.Value; }
        }

        private VInt32 _Value2;

        [VCategory("Value")]
        [VBindable(VBindableSupport.Source)]
        public int Value2
        {
            get { return _Value2.Value; }
        }

        public DMXRangeIn3(VSite site, string name)
            : base(site, name)
        {
            // Every value starts at 0 and is created in BGroup.z with this component as its owner.
            _Value0 = new VInt32(BGroup.z, this, 0);
            _Value1 = new VInt32(BGroup.z, this, 0);
            _Value2 = new VInt32(BGroup.z, this, 0);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The version number follows the base block; Deserialize expects exactly 1 at the same
            // point in the stream.
            serializer.WriteVersion(1);
            serializer.Write(_Value0);
            serializer.Write(_Value1);
            serializer.Write(_Value2);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Fields are read back in the order Serialize wrote them, and each read object
            // replaces the instance the constructor created; swapping two lines would silently
            // exchange values.
            _Value0 = (VInt32)deserializer.ReadObject();
            _Value1 = (VInt32)deserializer.ReadObject();
            _Value2 = (VInt32)deserializer.ReadObject();
        }
    }

    /// <summary>
    /// Four-value variant of the same pattern; its stream layout is the three-value layout with
    /// _Value3 appended at the end.
    /// </summary>
    [MetaData]
    public class DMXRangeIn4 : DMXRangeInBase, IValueGenerator
    {
        private VInt32 _Value0;

        [VCategory("Value")]
        [VBindable(VBindableSupport.Source)]
        public int Value0
        {
            get { return _Value0.Value; }
        }

        private VInt32 _Value1;

        [VCategory("Value")]
        [VBindable(VBindableSupport.Source)]
        public int Value1
        {
            get { return _Value1.Value; }
        }

        private VInt32 _Value2;

        [VCategory("Value")]
        [VBindable(VBindableSupport.Source)]
        public int Value2
        {
            get { return _Value2.Value; }
        }

        private VInt32 _Value3;

        [VCategory("Value")]
        [VBindable(VBindableSupport.Source)]
        public int Value3
        {
            get { return _Value3.Value; }
        }

        public DMXRangeIn4(VSite site, string name)
            : base(site, name)
        {
            _Value0 = new VInt32(BGroup.z, this, 0);
            _Value1 = new VInt32(BGroup.z, this, 0);
            _Value2 = new VInt32(BGroup.z, this, 0);
            _Value3 = new VInt32(BGroup.z, this, 0);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Value0);
            serializer.Write(_Value1);
            serializer.Write(_Value2);
            serializer.Write(_Value3);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Must mirror Serialize: version 1, then _Value0 to _Value3 in that order.
            deserializer.ReadVersion(1);
            _Value0 = (VInt32)deserializer.ReadObject();
            _Value1 = (VInt32)deserializer.ReadObject();
            _Value2 = (VInt32)deserializer.ReadObject();
            _Value3 = (VInt32)deserializer.ReadObject();
        }
    }
}
