/*
 * Builds a translation matrix from offsets X, Y and Z and stores it in the inherited matrix before
 * base validation runs. With the default of zero on every axis the result is the identity matrix.
 * The three values are serialized in X, Y, Z order under version 1.
 */
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    [MetaData]
    public class MatrixTranslate : MatrixTransformation
    {
        protected VSingle _X;
        protected VSingle _Y;
        protected VSingle _Z;

        public MatrixTranslate(VSite site, string name) : base(site, name)
        {
            _X = new VSingle(BGroup.A, this, 0.0F);
            _Y = new VSingle(BGroup.A, this, 0.0F);
            _Z = new VSingle(BGroup.A, this, 0.0F);
        }

        [VCategory("Translate"), DefaultValue(0.0F), MinMax(float.MinValue, float.MaxValue, 1.0F)]
        public float X { get { return _X.Value; } set { _X.SetValue(value); } }
        [VCategory("Translate"), DefaultValue(0.0F), MinMax(float.MinValue, float.MaxValue, 1.0F)]
        public float Y { get { return _Y.Value; } set { _Y.SetValue(value); } }
        [VCategory("Translate"), DefaultValue(0.0F), MinMax(float.MinValue, float.MaxValue, 1.0F)]
        public float Z { get { return _Z.Value; } set { _Z.SetValue(value); } }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Z);
        }

        /// <summary>
        /// Reads the three values in the order Serialize wrote them, so the stream must hold them
        /// in that order.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();
            _Z = (VSingle)deserializer.ReadObject();
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // For example, X=5, Y=0 and Z=-2 move points by 5 along x and by -2 along z. The
                // matrix is rebuilt only when group A is among the changed groups.
                matrix = SlimDX.Matrix.Translation(_X.Value, _Y.Value, _Z.Value);
            }

            return base.ValidateComponent2(renderer, device, groups);
        }
    }
}
