/*
 * Builds an orbiting camera's view matrix from a target point, a distance and three angles in
 * degrees. Each of the seven values is held in a VSingle tied to the Self group. When validation
 * flags that group, they are combined into one matrix that is stored in _View. Serialization
 * writes the seven objects in a fixed order after the base data, and deserialization must read
 * them back in that same order. The IManagedCategories members set the order of the property-grid
 * categories and which one starts collapsed.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using CModel = Zalrafen.Kernel.CModel;
using Matrix = Microsoft.DirectX.Matrix;

namespace Zalrafen.Basics
{
    [ClassIcon("Icons.Orbit.png", "Zalrafen.Nodes.Design")]
    [VToolBoxItem("Orbit", "Orbit", "Icons.Orbit.png", "Zalrafen.Nodes.Design", BaseItem = typeof(ViewBase), ParentItem = typeof(SetView))]
    [Category("World")]
 	[Browsable(true)]
    public class ViewOrbit : ViewBase, IManagedCategories
    {
		/// <summary>
		/// Each value starts at the number in its DefaultValue attribute (30 for Distance, 0 for
		/// all the others), is tied to the Self group and is marked Favored.
		/// </summary>
		public ViewOrbit(VSite site, string name) : base(site, name)
		{
            _TargetX = new VSingle(BGroup.Self, this, 0f);
            _TargetY = new VSingle(BGroup.Self, this, 0f);
            _TargetZ = new VSingle(BGroup.Self, this, 0f);
            _Distance = new VSingle(BGroup.Self, this, 30f);
            _Yaw = new VSingle(BGroup.Self, this, 0f);
            _Pitch = new VSingle(BGroup.Self, this, 0f);
            _Roll = new VSingle(BGroup.Self, this, 0f);

            _TargetX.Favored = true;
            _TargetY.Favored = true;
            _TargetZ.Favored = true;
            _Distance.Favored = true;
            _Yaw.Favored = true;
            _Pitch.Favored = true;
            _Roll.Favored = true;
 		}

        #region Properties

        protected VSingle _TargetX, _TargetY, _TargetZ;
        [DefaultValue(0.0f)]
        [Category("Target")]
        public float TargetX
        {
            get { return _TargetX.Value; }
            set { _TargetX.SetValue(value); }
        }

        [DefaultValue(0.0f)]
        [Category("Target")]
        public float TargetY
        {
            get { return _TargetY.Value; }
            set { _TargetY.SetValue(value); }
        }

        [DefaultValue(0.0f)]
        [Category("Target")]
        public float TargetZ
        {
            get { return _TargetZ.Value; }
            set { _TargetZ.SetValue(value); }
        }

        protected VSingle _Distance;

        [DefaultValue(30.0f)]
        [Category("Position")]
        public float Distance
        {
            get { return _Distance.Value; }
            set { _Distance.SetValue(value); }
        }

        protected VSingle _Yaw;

        [DefaultValue(0.0f)]
        [Category("Orbit")]
        [Sort(10)]
        public float Yaw
        {
            get { return _Yaw.Value; }
            set { _Yaw.SetValue(value); }
        }

        protected VSingle _Pitch;

        [DefaultValue(0.0f)]
        [Category("Orbit")]
        [Sort(20)]
        public float Pitch
        {
            get { return _Pitch.Value; }
            set { _Pitch.SetValue(value); }
        }

        protected VSingle _Roll;

        [DefaultValue(0.0f)]
        [Category("Orbit")]
        [Sort(30)]
        public float Roll
        {
            get { return _Roll.Value; }
            set { _Roll.SetValue(value); }
        }

        #endregion

        #region Serialization
      
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 marks this layout, and the seven writes must stay in the same order as the
            // reads in Deserialize.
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
            // These reads replace the VSingle objects made in the constructor instead of copying
            // values into them, so their order has to match Serialize exactly.
            _TargetX = (VSingle)deserializer.ReadObject();
            _TargetY = (VSingle)deserializer.ReadObject();
            _TargetZ = (VSingle)deserializer.ReadObject();
            _Distance = (VSingle)deserializer.ReadObject();
            _Yaw = (VSingle)deserializer.ReadObject();
            _Pitch = (VSingle)deserializer.ReadObject();
            _Roll = (VSingle)deserializer.ReadObject();
        }
        #endregion 

        /// <summary>
        /// Angles are stored in degrees, and dividing by this degrees-per-radian constant gives
        /// radians; for example, a Yaw of 90 gives 90 / 57.2958 = π/2.
        /// </summary>
        const float RAD = (180 / (float)Math.PI);

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // The matrix is rebuilt only when the Self group, which all seven values belong to, is
            // flagged.
            if ((groups & BGroup.Self) != 0)
            {
                // This moves the target to the origin; with zero angles, a target of (1,2,3) and a
                // Distance of 30, M43 ends up as -3 + 30 = 27.
                Matrix m = Matrix.Translation(-_TargetX.Value, -_TargetY.Value, -_TargetZ.Value);

                float f = _Yaw.Value;
                // The rotations are multiplied in after the translation, in yaw, pitch, roll
                // order; an angle of exactly zero is skipped, which gives the same result as
                // multiplying by the identity.
                if (f != 0) m.Multiply(Matrix.RotationY(f / RAD));

                f = _Pitch.Value;
                if (f != 0) m.Multiply(Matrix.RotationX(f / RAD));

                f = _Roll.Value;
                if (f != 0) m.Multiply(Matrix.RotationZ(f / RAD));

                // Adding Distance to the translation row after all rotations means that, before
                // the left-handed step below, the target maps to (0, 0, Distance) in view space.
                m.M43 += _Distance.Value;

                // In a left-handed system the third row is negated, and that row scales a point's
                // incoming z; with no rotation, M33 goes from 1 to -1, while the fourth row
                // holding Distance is left unchanged.
                if (System == CModel.System.Left)
                {
                    m.M31 = -m.M31;
                    m.M32 = -m.M32;
                    m.M33 = -m.M33;
                    m.M34 = -m.M34;
                }

                // When SetValue returns true, the System group is added to the flags this method
                // returns.
                if (_View.SetValue(m)) groups |= BGroup.System;
            }
            

            return groups;
        }

        #region IManagedCategories implementation
        #region Sorted Categories

        bool IManagedCategories.CanSort { get { return true; } }

        string[] IManagedCategories.GetSortedCats()
        {
            // This sets the category order in the property grid; Target, Position and Orbit are
            // used by the properties above, and Sort values 10, 20 and 30 keep Yaw, Pitch and Roll
            // in that order within Orbit.
            return new string[] { "Coordinates", "Target", "Position", "Orbit" };
        }

        string[] IManagedCategories.GetDefaultCollapsed()
        {
            // Only Coordinates starts out collapsed.
            return new string[] { "Coordinates" };
        }
        #endregion
        #endregion
    }
}
