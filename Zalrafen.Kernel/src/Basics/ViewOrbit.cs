/*
 * Builds a view matrix for a camera circling a target point at a set distance, turned by yaw,
 * pitch and roll in degrees. Seven VSingle values hold the settings, each tied to BGroup.A.
 * ValidateComponent2 checks that group before it rebuilds the matrix and stores it in _View.
 * Serialize and Deserialize handle the values after the base data, in one fixed order. The
 * IManagedCategories members return two static arrays.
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
	/// ViewOrbit is a camera type view tha emulates a simple camera orbiting around a central point.
	/// </summary>
	[MetaData]
    public class ViewOrbit : ViewBase, Zalrafen.Kernel.CModel.IManagedCategories
	{
        protected VSingle _TargetX;
        protected VSingle _TargetY;
        protected VSingle _TargetZ;
        protected VSingle _Distance;
        protected VSingle _Yaw;
        protected VSingle _Pitch;
        protected VSingle _Roll;

        /// <summary>
        /// Degrees per radian; a Yaw of 45 becomes 45 / 57.295776 ≈ 0.785 radians.
        /// </summary>
        private const float RAD = 57.295776f;

        [VCategory("Target")]
        [DefaultValue(0.0f)]
        public float TargetX { get { return _TargetX.Value; } set { _TargetX.SetValue(value); } }

        [VCategory("Target")]
        [DefaultValue(0.0f)]
        public float TargetY { get { return _TargetY.Value; } set { _TargetY.SetValue(value); } }

        [VCategory("Target")]
        [DefaultValue(0.0f)]
        public float TargetZ { get { return _TargetZ.Value; } set { _TargetZ.SetValue(value); } }


        [VCategory("Position")]
        [DefaultValue(30.0f)]
        public float Distance { get { return _Distance.Value; } set { _Distance.SetValue(value); } }


        [VCategory("Orbit")]
        [DefaultValue(0.0f)]
        [Sort(10)]
        public float Yaw { get { return _Yaw.Value; } set { _Yaw.SetValue(value); } }

        [VCategory("Orbit")]
        [DefaultValue(0.0f)]
        [Sort(20)]
        public float Pitch { get { return _Pitch.Value; } set { _Pitch.SetValue(value); } }

        [VCategory("Orbit")]
        [DefaultValue(0.0f)]
        [Sort(30)]
        public float Roll { get { return _Roll.Value; } set { _Roll.SetValue(value); } }



        public ViewOrbit(VSite site, string name)
            : base(site, name)
        {
            _TargetX = new VSingle(BGroup.A, this, 0.0f);
            _TargetY = new VSingle(BGroup.A, this, 0.0f);
            _TargetZ = new VSingle(BGroup.A, this, 0.0f);

            _Distance = new VSingle(BGroup.A, this, 30.0f);

            _Yaw = new VSingle(BGroup.A, this, 0.0f);
            _Pitch = new VSingle(BGroup.A, this, 0.0f);
            _Roll = new VSingle(BGroup.A, this, 0.0f);

            _TargetX.Favored = true;
            _TargetY.Favored = true;
            _TargetZ.Favored = true;
            _Distance.Favored = true;
            _Yaw.Favored = true;
            _Pitch.Favored = true;
            _Roll.Favored = true;
        }
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_TargetX);
            serializer.Write(_TargetY);
            serializer.Write(_TargetZ);

            serializer.Write(_Distance);

            serializer.Write(_Yaw);
            serializer.Write(_Pitch);
            serializer.Write(_Roll);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            // Read in the order Serialize wrote them (target, distance, angles); the two methods
            // must change together.
            _TargetX = (VSingle) deserializer.ReadObject();
            _TargetY = (VSingle) deserializer.ReadObject();
            _TargetZ = (VSingle) deserializer.ReadObject();

            _Distance = (VSingle) deserializer.ReadObject();

            _Yaw = (VSingle) deserializer.ReadObject();
            _Pitch = (VSingle) deserializer.ReadObject();
            _Roll = (VSingle) deserializer.ReadObject();
        }

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// Translating by minus the target first puts the target at the origin. The
				// rotations below then turn the scene about the target rather than about the world
				// origin.
				Matrix matrix = Matrix.Translation(-TargetX, -TargetY, -TargetZ);

				// Rotations multiply on the right, so they apply after the translation in this
				// order: yaw about Y, pitch about X, roll about Z. A zero angle skips its
				// multiply.
				float yaw = Yaw;
				if (yaw != 0)
				{
					matrix = Matrix.Multiply(matrix, Matrix.RotationY(yaw / RAD));
				}

				float pitch = Pitch;
				if (pitch != 0)
				{
					matrix = Matrix.Multiply(matrix, Matrix.RotationX(pitch / RAD));
				}

				float roll = Roll;
				if (roll != 0)
				{
					matrix = Matrix.Multiply(matrix, Matrix.RotationZ(roll / RAD));
				}

				// Distance is added to the translation z after all rotations, which pushes the
				// rotated scene along view z. With the target at the origin, no angles and
				// Distance 30, M43 = 30: the same matrix ViewCamera builds at its default position
				// (0, 0, -30). Changing Yaw then swings the camera around the target while it
				// stays 30 units away.
				matrix.M43 += Distance;

				// Row 3 is negated so that each input point's z enters with the opposite sign. The
				// translation row, which includes Distance, is not touched.
				if (System == VCoordinateSystem.LeftHanded)
				{
					matrix.M31 = -matrix.M31;
					matrix.M32 = -matrix.M32;
					matrix.M33 = -matrix.M33;
					matrix.M34 = -matrix.M34;
				}

				// When SetValue returns true, BGroup.a is added to the returned groups.
				if (_View.SetValue(matrix))
				{
					groups |= BGroup.a;
				}
			}
			return groups;
		}

        #region IManagedCategories Members
        /// <summary>
        /// Category display order; "Target", "Position" and "Orbit" match the VCategory attributes
        /// on this class's properties.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED =
		 new string[]   { "Coordinates", "Target", "Position"
							, "Orbit"
		};

        [Localizable(false)]
        private static string[] COLLAPSED = new string[] { "Coordinates" };

        bool Zalrafen.Kernel.CModel.IManagedCategories.CanSort
        {
            get { return true; }
        }

        string[] Zalrafen.Kernel.CModel.IManagedCategories.GetSortedCats()
        {
            return SORTED;
        }

        /// <summary>
        /// The same static array is returned on every call and is shared by every instance.
        /// </summary>
        string[] Zalrafen.Kernel.CModel.IManagedCategories.GetDefaultCollapsed()
        {
            return COLLAPSED;
        }

        #endregion
    }
}
