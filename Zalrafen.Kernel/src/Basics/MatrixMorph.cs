/*
 * Blends two matrix inputs into one output matrix by a percentage. MatrixA, MatrixB and Morph are
 * value holders registered with group A, which InputGroups also returns. The output holder is
 * registered with group a and holds an all-zero matrix until it is first computed. When
 * ValidateComponent2 receives A among its groups, it turns Morph into a weight, mixes the sixteen
 * elements of MatrixA and MatrixB, and stores the mix in the output. It adds a to the returned
 * groups only if that SetValue returns true.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.CModel.Editing;
using Zalrafen.Kernel.CModel.Enumeration;
using Zalrafen.Kernel.CModel.Shared;

using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    #region MatrixMorph
    [PropertyBindingTransformerAttribute(typeof(SlimDX.Matrix), typeof(VMatrix), "MatrixA", "MatrixOut")]
    [MetaDataAttribute]
    public class MatrixMorph : VComponent
    {
        #region Variables

        /// <summary>
        /// Both blend endpoints start as identity, and the two weights always add up to 1, so with
        /// neither input set the output is identity at any Morph value.
        /// </summary>
        protected VMatrix _MatrixA, _MatrixB;
        protected VSingle _Morph;
        protected VMatrix _MatrixOut;

        #endregion

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }


        #region Constructor
        public MatrixMorph(VSite site, string name) : base(site, name)
        {
            _MatrixA = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            _MatrixB = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            _Morph = new VSingle(BGroup.A, this, 0);
            _MatrixOut = new VMatrix(BGroup.a, this, default(Matrix));
        }
        #endregion

        #region Properties

        [VCategory("Matrix")]
        public Matrix MatrixA
        {
            get { return _MatrixA.Value; }
            set { _MatrixA.SetValue(value); }
        }
        /// <summary>
        /// The matrix properties carry no DefaultValue attribute, so this private method follows
        /// the ComponentModel Reset&lt;Name&gt; convention that lets a property grid restore
        /// identity.
        /// </summary>
        private void ResetMatrixA()
        {
            _MatrixA.Value = MatrixEx.Identity;
        }
        [VCategory("Matrix")]
        public Matrix MatrixB
        {
            get { return _MatrixB.Value; }
            set { _MatrixB.SetValue(value); }
        }
        private void ResetMatrixB()
        {
            _MatrixB.Value = MatrixEx.Identity;
        }
        /// <summary>
        /// The editor limits Morph to 0 through 100 in steps of 1. ValidateComponent2 still divides
        /// the value by 100 and clamps it, so out-of-range values set from code are pinned to an
        /// end rather than extrapolated.
        /// </summary>
        [VCategory("Matrix")]
        [DefaultValue(0.0f)]
        [Percentage]
        [MinMax(0f, 100f, 1f)]
        [Sort(1, 0)]
        public float Morph
        {
            get { return _Morph.Value; }
            set { _Morph.SetValue(value); }
        }
        [VBindable(VBindableSupport.Source)]
        [VCategory("Matrix")]
        public Matrix MatrixOut
        {
            get { return _MatrixOut.Value; }
        }

        #endregion


        #region Serialize/Deserialize

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_MatrixA);
            serializer.Write(_MatrixB);
            serializer.Write(_Morph);
            serializer.Write(_MatrixOut);
        }

        /// <summary>
        /// Deserialize reads the four holders in exactly the order Serialize wrote them after
        /// version 1, and replaces the instances the constructor created. A change to the order in
        /// either method must be mirrored in the other.
        /// </summary>
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _MatrixA = (VMatrix)deserializer.ReadObject();
            _MatrixB = (VMatrix)deserializer.ReadObject();
            _Morph = (VSingle)deserializer.ReadObject();
            _MatrixOut = (VMatrix)deserializer.ReadObject();
        }

        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                var mA = _MatrixA.Value;
                var mB = _MatrixB.Value;
                // Converts the percentage to a fraction, so a Morph of 25 gives 0.25.
                var mC = _Morph.Value / 100;
                var result = default(Matrix);


                // clamp morph amount
                float amountB = mC;
                // A Morph of 150 clamps to 1, so the output equals MatrixB. A Morph of -20 clamps
                // to 0, so the output equals MatrixA.
                if (amountB < 0.0f)
                    amountB = 0.0f;
                else if (amountB > 1.0f)
                    amountB = 1.0f;

                // calculate factor A
                float amountA = 1.0f - amountB;

                // a clamp might not be needed
                if (amountA < 0.0f)
                    amountA = 0.0f;
                else if (amountA > 1.0f)
                    amountA = 1.0f;

                // calculate resulting matrix
                result.M11 = mA.M11 * amountA + mB.M11 * amountB;
                // Each element is blended on its own: at Morph 25, an M12 of 0 in A and 4 in B
                // gives 0 * 0.75 + 4 * 0.25 = 1.
                result.M12 = mA.M12 * amountA + mB.M12 * amountB;
                result.M13 = mA.M13 * amountA + mB.M13 * amountB;
                result.M14 = mA.M14 * amountA + mB.M14 * amountB;

                result.M21 = mA.M21 * amountA + mB.M21 * amountB;
                result.M22 = mA.M22 * amountA + mB.M22 * amountB;
                result.M23 = mA.M23 * amountA + mB.M23 * amountB;
                result.M24 = mA.M24 * amountA + mB.M24 * amountB;

                result.M31 = mA.M31 * amountA + mB.M31 * amountB;
                result.M32 = mA.M32 * amountA + mB.M32 * amountB;
                result.M33 = mA.M33 * amountA + mB.M33 * amountB;
                result.M34 = mA.M34 * amountA + mB.M34 * amountB;

                result.M41 = mA.M41 * amountA + mB.M41 * amountB;
                result.M42 = mA.M42 * amountA + mB.M42 * amountB;
                result.M43 = mA.M43 * amountA + mB.M43 * amountB;
                result.M44 = mA.M44 * amountA + mB.M44 * amountB;

                // The incoming groups are returned unchanged unless writing the output makes
                // SetValue return true.
                if (_MatrixOut.SetValue(result))
                    groups = groups | BGroup.a;
            }
            return groups;
        }
    }
    #endregion
}
