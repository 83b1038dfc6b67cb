/*
 * Routes one of eight matrix inputs to a single output matrix, chosen by an integer Index. The
 * index and all eight inputs are value holders registered with group A, matching InputGroups. The
 * output holder is registered with group a and stays all zero until the first validation. When
 * ValidateComponent2 sees A in its groups, it masks the index to 0 through 7 and copies the
 * selected input into the output. It adds a to the returned groups only if that SetValue returns
 * true.
 */
using System;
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
    #region MatrixSwitch
    [PropertyBindingTransformerAttribute(typeof(SlimDX.Matrix), typeof(VMatrix), "MatrixIn0", "MatrixOut")]
    [MetaDataAttribute]
    public class MatrixSwitch : VComponent
    {
        #region Variables

        /// <summary>
        /// This field has no access modifier, so it is private, unlike the protected matrix
        /// holders; derived components cannot reach it directly.
        /// </summary>
        VInt32 _Index;
        /// <summary>
        /// Every input starts as identity, so selecting an input that was never set passes identity
        /// through.
        /// </summary>
        protected VMatrix _MatrixIn0, _MatrixIn1, _MatrixIn2, _MatrixIn3, _MatrixIn4, _MatrixIn5, _MatrixIn6, _MatrixIn7;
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
        public MatrixSwitch(VSite site, string name) : base(site, name)
        {
            _Index = new VInt32(BGroup.A, this, 0);
			
            _MatrixIn0 = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            _MatrixIn1 = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            _MatrixIn2 = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            _MatrixIn3 = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            _MatrixIn4 = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            _MatrixIn5 = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            _MatrixIn6 = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            _MatrixIn7 = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            
            _MatrixOut = new VMatrix(BGroup.a, this, default(Matrix));
        }
        #endregion

        #region Properties

        /// <summary>
        /// MinMax(0, 7) matches the eight inputs in the editor. Any value outside that range that
        /// reaches the holder is wrapped by the mask in ValidateComponent2 rather than rejected.
        /// </summary>
        [VBindable]
        [VCategory("Matrix")]
        [DefaultValue(0)]
        [MinMax(0, 7)]
        public int Index
        {
            get { return _Index.Value; }
            set { _Index.SetValue(value); }
        }
        [VCategory("Matrix")]
        public Matrix MatrixIn0
        {
            get { return _MatrixIn0.Value; }
            set { _MatrixIn0.SetValue(value); }
        }
        /// <summary>
        /// The matrix inputs carry no DefaultValue attribute, so each one has a private
        /// Reset&lt;Name&gt; method, per the ComponentModel convention, to restore identity.
        /// </summary>
        private void ResetMatrixIn0()
        {
            _MatrixIn0.Value = MatrixEx.Identity;
        }
        [VCategory("Matrix")]
        public Matrix MatrixIn1
        {
            get { return _MatrixIn1.Value; }
            set { _MatrixIn1.SetValue(value); }
        }
        private void ResetMatrixIn1()
        {
            _MatrixIn1.Value = MatrixEx.Identity;
        }
        [VCategory("Matrix")]
        public Matrix MatrixIn2
        {
            get { return _MatrixIn2.Value; }
            set { _MatrixIn2.SetValue(value); }
        }
        private void ResetMatrixIn2()
        {
            _MatrixIn2.Value = MatrixEx.Identity;
        }
        [VCategory("Matrix")]
        public Matrix MatrixIn3
        {
            get { return _MatrixIn3.Value; }
            set { _MatrixIn3.SetValue(value); }
        }
        private void ResetMatrixIn3()
        {
            _MatrixIn3.Value = MatrixEx.Identity;
        }
        [VCategory("Matrix")]
        public Matrix MatrixIn4
        {
            get { return _MatrixIn4.Value; }
            set { _MatrixIn4.SetValue(value); }
        }
        private void ResetMatrixIn4()
        {
            _MatrixIn4.Value = MatrixEx.Identity;
        }
        [VCategory("Matrix")]
        public Matrix MatrixIn5
        {
            get { return _MatrixIn5.Value; }
            set { _MatrixIn5.SetValue(value); }
        }
        private void ResetMatrixIn5()
        {
            _MatrixIn5.Value = MatrixEx.Identity;
        }
        [VCategory("Matrix")]
        public Matrix MatrixIn6
        {
            get { return _MatrixIn6.Value; }
            set { _MatrixIn6.SetValue(value); }
        }
        private void ResetMatrixIn6()
        {
            _MatrixIn6.Value = MatrixEx.Identity;
        }
        [VCategory("Matrix")]
        public Matrix MatrixIn7
        {
            get { return _MatrixIn7.Value; }
            set { _MatrixIn7.SetValue(value); }
        }
        private void ResetMatrixIn7()
        {
            _MatrixIn7.Value = MatrixEx.Identity;
        }
        /// <summary>
        /// This property has no setter. Its value comes only from ValidateComponent2 or from the
        /// holder that Deserialize restores.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Matrix")]
        public Matrix MatrixOut
        {
            get { return _MatrixOut.Value; }
        }

        #endregion


        #region Serialize/Deserialize

        /// <summary>
        /// This sequence defines the version 1 stream: the index first, then inputs 0 to 7, then
        /// the output.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            // Data
            serializer.Write(_Index);
            serializer.Write(_MatrixIn0);
            serializer.Write(_MatrixIn1);
            serializer.Write(_MatrixIn2);
            serializer.Write(_MatrixIn3);
            serializer.Write(_MatrixIn4);
            serializer.Write(_MatrixIn5);
            serializer.Write(_MatrixIn6);
            serializer.Write(_MatrixIn7);
            serializer.Write(_MatrixOut);
        }

        /// <summary>
        /// Reads the holders back in the same sequence Serialize wrote them, replacing the
        /// constructor's instances. If the stream order differs, a cast throws InvalidCastException
        /// or a holder silently lands in the wrong field.
        /// </summary>
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            // Data
            _Index = (VInt32)deserializer.ReadObject();
            _MatrixIn0 = (VMatrix)deserializer.ReadObject();
            _MatrixIn1 = (VMatrix)deserializer.ReadObject();
            _MatrixIn2 = (VMatrix)deserializer.ReadObject();
            _MatrixIn3 = (VMatrix)deserializer.ReadObject();
            _MatrixIn4 = (VMatrix)deserializer.ReadObject();
            _MatrixIn5 = (VMatrix)deserializer.ReadObject();
            _MatrixIn6 = (VMatrix)deserializer.ReadObject();
            _MatrixIn7 = (VMatrix)deserializer.ReadObject();
            _MatrixOut = (VMatrix)deserializer.ReadObject();
        }

        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Keeping only the low three bits wraps any int into 0 through 7: 9 becomes 1, 8
                // becomes 0, and -1 becomes 7 in two's complement. Exactly one branch below
                // therefore runs on every validation.
                int index = _Index.Value & 7;
                bool b = false;

                if (index == 0)
                    b = _MatrixOut.SetValue(_MatrixIn0.Value);
                else if (index == 1)
                    b = _MatrixOut.SetValue(_MatrixIn1.Value);
                else if (index == 2)
                    b = _MatrixOut.SetValue(_MatrixIn2.Value);
                else if (index == 3)
                    b = _MatrixOut.SetValue(_MatrixIn3.Value);
                else if (index == 4)
                    b = _MatrixOut.SetValue(_MatrixIn4.Value);
                else if (index == 5)
                    b = _MatrixOut.SetValue(_MatrixIn5.Value);
                else if (index == 6)
                    b = _MatrixOut.SetValue(_MatrixIn6.Value);
                else if (index == 7)
                    b = _MatrixOut.SetValue(_MatrixIn7.Value);

                // Group a is added only when copying the selected input into the output made
                // SetValue return true.
                if (b)
                    groups = groups | BGroup.a;
            }
            return groups;
        }
    }
    #endregion
}
