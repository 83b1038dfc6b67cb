/*
 * Multiplies a four-component vector by a matrix and exposes the four result components as
 * separate outputs. Matrix, X, Y, Z, W and Dehomo are holders in group A, matching InputGroups,
 * and the four outputs are holders in group a that start at zero. When validation sees A, it
 * transforms the vector, optionally divides it through by its W, and writes the components to the
 * outputs. It adds a to the returned groups when any output's SetValue returns true.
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
    #region VectorTransform
    [MetaDataAttribute]
    public class VectorTransform : VComponent
    {
        #region Variables

        protected VMatrix _Matrix;
        protected VSingle _X, _Y, _Z, _W;
        protected VBoolean _Dehomo;
        protected VSingle _OutX, _OutY, _OutZ, _OutW;

        #endregion

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }


        #region Constructor
        public VectorTransform(VSite site, string name) : base(site, name)
        {
            _Matrix = new VMatrix(BGroup.A, this, MatrixEx.Identity);
            _X = new VSingle(BGroup.A, this, 0);
            _Y = new VSingle(BGroup.A, this, 0);
            _Z = new VSingle(BGroup.A, this, 0);
            // W defaults to 1 so the vector is treated as a point and picks up the matrix's
            // translation. Setting W to 0 treats it as a direction, which the translation does not
            // affect.
            _W = new VSingle(BGroup.A, this, 1);
            // Off by default, so the outputs carry the raw transformed components, including W.
            _Dehomo = new VBoolean(BGroup.A, this, false);
            _OutX = new VSingle(BGroup.a, this, 0);
            _OutY = new VSingle(BGroup.a, this, 0);
            _OutZ = new VSingle(BGroup.a, this, 0);
            _OutW = new VSingle(BGroup.a, this, 0);
        }
        #endregion

        #region Properties

        [VCategory("In")]
        [Sort(0, 0)]
        public Matrix Matrix
        {
            get { return _Matrix.Value; }
            set { _Matrix.SetValue(value); }
        }
        private void ResetMatrix()
        {
            _Matrix.Value = MatrixEx.Identity;
        }
        [VCategory("In")]
        [DefaultValue(0.0f)]
        [Sort(1, 0)]
        public float X
        {
            get { return _X.Value; }
            set { _X.SetValue(value); }
        }
        [VCategory("In")]
        [DefaultValue(0.0f)]
        [Sort(2, 0)]
        public float Y
        {
            get { return _Y.Value; }
            set { _Y.SetValue(value); }
        }
        [VCategory("In")]
        [DefaultValue(0.0f)]
        [Sort(3, 0)]
        public float Z
        {
            get { return _Z.Value; }
            set { _Z.SetValue(value); }
        }
        [VCategory("In")]
        [DefaultValue(1.0f)]
        [Sort(4, 0)]
        public float W
        {
            get { return _W.Value; }
            set { _W.SetValue(value); }
        }
        [VCategory("In")]
        [DefaultValue(false)]
        [Sort(5, 0)]
        public bool Dehomo
        {
            get { return _Dehomo.Value; }
            set { _Dehomo.SetValue(value); }
        }
        [VBindable(VBindableSupport.Source)]
        [VCategory("Out")]
        [Sort(0, 0)]
        public float OutX
        {
            get { return _OutX.Value; }
        }
        [VBindable(VBindableSupport.Source)]
        [VCategory("Out")]
        [Sort(1, 0)]
        public float OutY
        {
            get { return _OutY.Value; }
        }
        [VBindable(VBindableSupport.Source)]
        [VCategory("Out")]
        [Sort(2, 0)]
        public float OutZ
        {
            get { return _OutZ.Value; }
        }
        [VBindable(VBindableSupport.Source)]
        [VCategory("Out")]
        [Sort(3, 0)]
        public float OutW
        {
            get { return _OutW.Value; }
        }

        #endregion


        #region Serialize/Deserialize

        /// <summary>
        /// The version 1 stream is the matrix, the four input components, the Dehomo flag, then the
        /// four outputs. Deserialize must read these ten holders in the same order.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Matrix);
            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Z);
            serializer.Write(_W);
            serializer.Write(_Dehomo);
            serializer.Write(_OutX);
            serializer.Write(_OutY);
            serializer.Write(_OutZ);
            serializer.Write(_OutW);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Matrix = (VMatrix)deserializer.ReadObject();
            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();
            _Z = (VSingle)deserializer.ReadObject();
            _W = (VSingle)deserializer.ReadObject();
            _Dehomo = (VBoolean)deserializer.ReadObject();
            _OutX = (VSingle)deserializer.ReadObject();
            _OutY = (VSingle)deserializer.ReadObject();
            _OutZ = (VSingle)deserializer.ReadObject();
            _OutW = (VSingle)deserializer.ReadObject();
        }

        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // SlimDX multiplies the vector as a row by the matrix, so translation comes from
                // the fourth row. With a translation of (5, 0, 0), X = 1 and W = 1 give OutX = 6,
                // while W = 0 gives OutX = 1. The inputs are read through the public properties,
                // which return the holders' values.
                var r = SlimDX.Vector4.Transform(new SlimDX.Vector4(X, Y, Z, W), Matrix);

                // The division runs only when Dehomo is on and W is nonzero; a zero W leaves all
                // four components as transformed. For a result of (2, 4, 6, 2), the outputs become
                // (1, 2, 3, 1).
                if (Dehomo && r.W != 0.0f)
                {
                    r.X /= r.W;
                    r.Y /= r.W;
                    r.Z /= r.W;
                    r.W = 1.0f;
                }

                // The non-short-circuit |= on bool makes every SetValue run even after an earlier
                // one returned true. With || instead, later outputs could keep old values.
                bool b = false;
                b |= _OutX.SetValue(r.X);
                b |= _OutY.SetValue(r.Y);
                b |= _OutZ.SetValue(r.Z);
                b |= _OutW.SetValue(r.W);
                if (b)
                    groups = groups | BGroup.a;
            }
            return groups;
        }
    }
    #endregion
}
