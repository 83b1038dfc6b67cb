/*
 * Builds a view matrix for a camera at a set position, turned by pan, tilt and roll angles given
 * in degrees. Six VSingle values hold these settings, and each is tied to BGroup.A.
 * ValidateComponent2 checks that group before it rebuilds the matrix and stores it in _View.
 * Serialize and Deserialize handle the six values after the base data, in one fixed order. The
 * IManagedCategories members return two static arrays of category names.
 */
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

using SD = System.Drawing;
using SlimDX;


namespace Zalrafen.Basics
{
	/// <summary>
	/// ViewCamera is a View that emulates a simple camera system.
	/// </summary>
	[MetaData]
    public class ViewCamera : ViewBase, Zalrafen.Kernel.CModel.IManagedCategories
	{
        protected VSingle _PositionX;
        protected VSingle _PositionY;
        protected VSingle _PositionZ;
        protected VSingle _Pan;
        protected VSingle _Tilt;
        protected VSingle _Roll;

        /// <summary>
        /// Degrees per radian: dividing an angle in degrees by it gives radians, so a Pan of 90
        /// becomes 90 / 57.295776 ≈ 1.5708.
        /// </summary>
        private const float RAD = 57.295776f;

        [VCategory("Position")]
        [DefaultValue(0.0f)]
        public float PositionX { get { return _PositionX.Value; } set { _PositionX.SetValue(value); } }

        [VCategory("Position")]
        [DefaultValue(0.0f)]
        public float PositionY { get { return _PositionY.Value; } set { _PositionY.SetValue(value); } }

        [VCategory("Position")]
        [DefaultValue(-30.0f)]
        public float PositionZ { get { return _PositionZ.Value; } set { _PositionZ.SetValue(value); } }


        [VCategory("Direction")]
        [DefaultValue(0.0f)]
        [Sort(10)]
        public float Pan { get { return _Pan.Value; } set { _Pan.SetValue(value); } }

        [VCategory("Direction")]
        [DefaultValue(0.0f)]
        [Sort(20)]
        public float Tilt { get { return _Tilt.Value; } set { _Tilt.SetValue(value); } }

        [VCategory("Direction")]
        [DefaultValue(0.0f)]
        [Sort(30)]
        public float Roll { get { return _Roll.Value; } set { _Roll.SetValue(value); } }

        public ViewCamera(VSite site, string name)
            : base(site, name)
        {
            // The start values here match the DefaultValue attributes on the properties; the
            // properties read through Value and write through SetValue.
            _PositionX = new VSingle(BGroup.A, this, 0.0f);
            _PositionY = new VSingle(BGroup.A, this, 0.0f);
            _PositionZ = new VSingle(BGroup.A, this, -30.0f);

            _Pan = new VSingle(BGroup.A, this, 0.0f);
            _Tilt = new VSingle(BGroup.A, this, 0.0f);
            _Roll = new VSingle(BGroup.A, this, 0.0f);

            _PositionX.Favored = true;
            _PositionY.Favored = true;
            _PositionZ.Favored = true;
            _Pan.Favored = true;
            _Tilt.Favored = true;
            _Roll.Favored = true;
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_PositionX);
            serializer.Write(_PositionY);
            serializer.Write(_PositionZ);
            serializer.Write(_Pan);
            serializer.Write(_Tilt);
            serializer.Write(_Roll);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            // The fields are replaced by the objects read back, not updated in place. They must
            // come out in the order Serialize wrote them, so the two methods have to change
            // together.
            _PositionX = (VSingle) deserializer.ReadObject();
            _PositionY = (VSingle) deserializer.ReadObject();
            _PositionZ = (VSingle) deserializer.ReadObject();
            _Pan = (VSingle) deserializer.ReadObject();
            _Tilt = (VSingle) deserializer.ReadObject();
            _Roll = (VSingle) deserializer.ReadObject();
        }

		/// <summary>
		/// Only rebuilds when groups includes BGroup.A, the group every value of this class was
		/// created with. Otherwise groups is returned unchanged.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				Matrix matrix = MatrixEx.Identity;

				// *** Position
				// note: Matrix operator* multiplies rows times matrix, so if you
				// want to write something like A*B to get "apply A, then B" =
				// "translate then rotate", then that would mean rotate-first, 
				// trans-second.... confusing, so we do it kind of backwards - translate
				// last and invert it so that it matches our schema even when using
				// reversed multiplication...
				matrix.M41 = -PositionX;
				// The negated position goes into the translation row, so with SlimDX row vectors a
				// point is moved by minus Position before any rotation. The default PositionZ of
				// -30 gives M43 = 30, which places the world origin at z = 30 in view space.
				matrix.M42 = -PositionY;
				matrix.M43 = -PositionZ;


				// Each rotation is multiplied on the right, so it applies after the translation
				// and after the rotation before it: pan about Y, then tilt about X, then roll
				// about Z. A zero angle skips its multiply, which would only multiply by identity.
				float pan = this.Pan;
				if (pan != 0)
				{
					matrix = Matrix.Multiply(matrix, Matrix.RotationY(pan / RAD));
				}

				float tilt = this.Tilt;
				if (tilt != 0)
				{
					matrix = Matrix.Multiply(matrix, Matrix.RotationX(tilt / RAD));
				}

				float roll = this.Roll;
				if (roll != 0)
				{
					matrix = Matrix.Multiply(matrix, Matrix.RotationZ(roll / RAD));
				}

				// Negating row 3 flips the sign with which each input point's z enters the result.
				// Row 4, which holds the translation, is left as it is.
				if (System == VCoordinateSystem.LeftHanded)
				{
					matrix.M31 = -matrix.M31;
					matrix.M32 = -matrix.M32;
					matrix.M33 = -matrix.M33;
					matrix.M34 = -matrix.M34;
				}

				// When SetValue returns true, BGroup.a is added to the groups handed back to the
				// caller.
				if (_View.SetValue(matrix))
				{
					groups |= BGroup.a;
				}
			}
			return groups;
		}

        #region IManagedCategories Members
        /// <summary>
        /// Category names in the order GetSortedCats returns them; "Position" and "Direction" match
        /// the VCategory attributes on this class's properties.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED =
			new string[] { "Coordinates", "Position", "Direction"
							   , "State"
			};
        [Localizable(false)]
        private static string[] COLLAPSED = new string[] { "Coordinates" };

        bool Zalrafen.Kernel.CModel.IManagedCategories.CanSort
        {
            get { return true; }
        }

        /// <summary>
        /// The same static array is returned on every call, so a caller that changed it would
        /// change it for every instance.
        /// </summary>
        string[] Zalrafen.Kernel.CModel.IManagedCategories.GetSortedCats()
        {
            return SORTED;
        }

        string[] Zalrafen.Kernel.CModel.IManagedCategories.GetDefaultCollapsed()
        {
            return COLLAPSED;
        }

        #endregion
    }
}
