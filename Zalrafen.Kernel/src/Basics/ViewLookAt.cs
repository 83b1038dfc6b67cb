/*
 * Builds a view matrix from a camera position, a target point and a roll angle in degrees, using
 * the SlimDX look-at functions. Seven VSingle values hold the settings, all tied to BGroup.A.
 * ValidateComponent2 checks that group before it rebuilds the matrix and stores it in _View.
 * Serialize and Deserialize handle the seven values after the base data, in one fixed order. The
 * IManagedCategories members return two static arrays.
 */
using System;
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
	/// ViewLookAt is a ViewType that emulates an advanced camera system.
	/// </summary>
	[MetaData]
    public class ViewLookAt : ViewBase, Zalrafen.Kernel.CModel.IManagedCategories
	{
        protected VSingle _PositionX;
        protected VSingle _PositionY;
        protected VSingle _PositionZ;
        protected VSingle _TargetX;
        protected VSingle _TargetY;
        protected VSingle _TargetZ;
        protected VSingle _Roll;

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


        [VCategory("Target")]
        [DefaultValue(0.0f)]
        public float TargetX { get { return _TargetX.Value; } set { _TargetX.SetValue(value); } }

        [VCategory("Target")]
        [DefaultValue(0.0f)]
        public float TargetY { get { return _TargetY.Value; } set { _TargetY.SetValue(value); } }

        [VCategory("Target")]
        [DefaultValue(0.0f)]
        public float TargetZ { get { return _TargetZ.Value; } set { _TargetZ.SetValue(value); } }


        [VCategory("Direction")]
        [DefaultValue(0.0f)]
        public float Roll { get { return _Roll.Value; } set { _Roll.SetValue(value); } }

        public ViewLookAt(VSite site, string name)
            : base(site, name)
        {
            // With these defaults the camera sits at (0, 0, -30) and looks at the origin, 30 units
            // along +Z.
            _PositionX = new VSingle(BGroup.A, this, 0.0f);
            _PositionY = new VSingle(BGroup.A, this, 0.0f);
            _PositionZ = new VSingle(BGroup.A, this, -30.0f);

            _TargetX = new VSingle(BGroup.A, this, 0.0f);
            _TargetY = new VSingle(BGroup.A, this, 0.0f);
            _TargetZ = new VSingle(BGroup.A, this, 0.0f);

            _Roll = new VSingle(BGroup.A, this, 0.0f);

            _PositionX.Favored = true;
            _PositionY.Favored = true;
            _PositionZ.Favored = true;
            _TargetX.Favored = true;
            _TargetY.Favored = true;
            _TargetZ.Favored = true;
            _Roll.Favored = true;
        }
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_PositionX);
            serializer.Write(_PositionY);
            serializer.Write(_PositionZ);
            serializer.Write(_TargetX);
            serializer.Write(_TargetY);
            serializer.Write(_TargetZ);
            serializer.Write(_Roll);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            // Read back in exactly the order Serialize wrote them; a change to either method's
            // order or count must be made in both.
            _PositionX = (VSingle) deserializer.ReadObject();
            _PositionY = (VSingle) deserializer.ReadObject();
            _PositionZ = (VSingle) deserializer.ReadObject();
            _TargetX  = (VSingle) deserializer.ReadObject();
            _TargetY  = (VSingle) deserializer.ReadObject();
            _TargetZ  = (VSingle) deserializer.ReadObject();
            _Roll = (VSingle) deserializer.ReadObject();
        }
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Only rebuilds when groups includes BGroup.A; otherwise groups is returned unchanged.
			if ((groups & BGroup.A) != 0)
			{
                Matrix matrix;
                // cam is the eye and tgt the point looked at, so the view direction runs from cam
                // towards tgt. Equal points, or a direction parallel to up, leave the look-at with
                // no usable orientation.
                Vector3 cam = new Vector3(_PositionX.Value, _PositionY.Value, _PositionZ.Value);
                Vector3 tgt = new Vector3(_TargetX.Value, _TargetY.Value, _TargetZ.Value);
                // Up is (0, 1, 0) turned about Z by minus Roll, converted to radians with Math.PI;
                // TransformNormal leaves out translation. With Roll 90, RotationZ(-π/2) maps (0,
                // 1, 0) to (1, 0, 0), so +X becomes up. At Roll 0 the rotation is still built, and
                // up stays (0, 1, 0).
                Vector3 up = Vector3.TransformNormal(new Vector3(0, 1, 0), Matrix.RotationZ(-_Roll.Value / 180.0f * (float)Math.PI));

                if (System == VCoordinateSystem.LeftHanded)
                    matrix = Matrix.LookAtRH(cam, tgt, up);
                else
                    matrix = Matrix.LookAtLH(cam, tgt, up);

				// If SetValue returns true, BGroup.a is added to the groups handed back.
				if (_View.SetValue(matrix))
				{
					groups |= BGroup.a;
				}
			}
			return groups;
		}

        #region IManagedCategories Members
        /// <summary>
        /// Category display order; "Position", "Target" and "Direction" match this class's
        /// VCategory attributes.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED =
		 new string[]   { "Coordinates", "Position", "Target"
							, "Direction"
							, "State"
		};
        [Localizable(false)]
        private static string[] COLLAPSED = new string[] { "Coordinates" };

        bool Zalrafen.Kernel.CModel.IManagedCategories.CanSort
        {
            get { return true; }
        }

        /// <summary>
        /// The same static array is handed out on every call, so any change a caller made to it
        /// would reach every instance.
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
