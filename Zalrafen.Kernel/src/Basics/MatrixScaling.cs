/*
 * Builds a scaling matrix from per-axis factors X, Y and Z, each multiplied by the uniform factor
 * All, and stores it in the inherited matrix before base validation. All four values default to 1,
 * which gives the identity matrix. They are serialized in the order All, X, Y, Z.
 */
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    [MetaData]
    public class MatrixScaling : MatrixTransformation
    {
        protected VSingle _All;
        protected VSingle _X;
        protected VSingle _Y;
        protected VSingle _Z;

        public MatrixScaling(VSite site, string name) : base(site, name)
        {
            _X = new VSingle(BGroup.A, this, 1.0F);
            _Y = new VSingle(BGroup.A, this, 1.0F);
            _Z = new VSingle(BGroup.A, this, 1.0F);
            _All = new VSingle(BGroup.A, this, 1.0F);
        }

        /// <summary>
        /// Uniform factor applied to every axis on top of X, Y and Z. Its allowed range includes
        /// zero and negative values.
        /// </summary>
        [VCategory("Scaling"), DefaultValue(1.0F), MinMax(float.MinValue, float.MaxValue, 1.0F)]
        public float All { get { return _All.Value; } set { _All.SetValue(value); } }
        [VCategory("Scaling"), DefaultValue(1.0F), MinMax(float.MinValue, float.MaxValue, 0.01F)]
        public float X { get { return _X.Value; } set { _X.SetValue(value); } }
        [VCategory("Scaling"), DefaultValue(1.0F), MinMax(float.MinValue, float.MaxValue, 0.01F)]
        public float Y { get { return _Y.Value; } set { _Y.SetValue(value); } }
        [VCategory("Scaling"), DefaultValue(1.0F), MinMax(float.MinValue, float.MaxValue, 0.01F)]
        public float Z { get { return _Z.Value; } set { _Z.SetValue(value); } }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_All);
            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Z);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The version is read, but the four values are read in write order whatever it is.
            deserializer.ReadVersion(1);
            _All = (VSingle)deserializer.ReadObject();
            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();
            _Z = (VSingle)deserializer.ReadObject();
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Only a change in group A rebuilds the matrix; the base validation runs in every
            // case.
            if ((groups & BGroup.A) != 0)
            {
                // For example, X=2, Y=1 and Z=0.5 with All=3 give scale factors 6, 3 and 1.5 on
                // the diagonal.
                float uniformScale = _All.Value;

                matrix = SlimDX.Matrix.Scaling(_X.Value * uniformScale, _Y.Value * uniformScale, _Z.Value * uniformScale);
            }

            return base.ValidateComponent2(renderer, device, groups);
        }
    }
}
