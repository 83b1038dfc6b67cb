/*
 * Defines a spot light by adding yaw, pitch and roll angles and inner and outer cone angles in
 * degrees, plus a falloff value, to the point light. Its constructor moves the default position to
 * z = -30. Serialization appends a version-2 block after the point-light data. ValidateComponent2
 * builds the rotation and range, then runs the point-light validation. That validation handles
 * translation and shadow and calls this class's SetupLightParams through the virtual call, where
 * the cone angles are clamped and turned into radians.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Windows.Forms;
using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Color = System.Drawing.Color;
using D3DXVECTOR3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
	/// <summary>
	/// A Spot light
	/// A Spot Light has a position and a direction
	/// </summary>
	[Zalrafen.Kernel.MetaData]
	public class SpotLight : PointLight
	{
		/// <summary>
		/// Direction angles in degrees; they are converted to a rotation matrix in
		/// ValidateComponent2.
		/// </summary>
		protected VSingle _Yaw;
		protected VSingle _Pitch;
		protected VSingle _Roll;

		/// <summary>
		/// Falloff and cone angles in degrees; SetupLightParams clamps the cone copies, not these
		/// stored values.
		/// </summary>
		protected VSingle _FallOff;
		protected VSingle _InnerCone;
		protected VSingle _OuterCone;

        public SpotLight(VSite site, string name)
            : base(site, name)
        {
            // The defaults of falloff 1, inner cone 10 and outer cone 30 match the DefaultValue
            // attributes below.
            _FallOff = new VSingle(BGroup.A, this, 1.0f);
            _InnerCone = new VSingle(BGroup.A, this, 10f);
            _OuterCone = new VSingle(BGroup.A, this, 30f);

            _FallOff.Favored = true;
            _InnerCone.Favored = true;
            _OuterCone.Favored = true;

            _Yaw = new VSingle(BGroup.A, this, 0.0f);
            _Pitch = new VSingle(BGroup.A, this, 0.0f);
            _Roll = new VSingle(BGroup.A, this, 0.0f);

            // These setters go through the tracked values, so they replace the point-light
            // defaults created by the base constructor.
            this.PositionZ = -30;
            this.Range = 30;
            this.AttenuationLinear = 0.1f;

            _Yaw.Favored = true;
            _Pitch.Favored = true;
            _Roll.Favored = true;
        }

        #region "Properties"
        /// <summary>
        /// Gets or sets the Yaw component of the Spotlight's rotation.
        /// </summary>
        [VCategory("Direction")]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
        [DefaultValue(0.0f)]
        public float Yaw { get { return _Yaw.Value; } set { _Yaw.SetValue(value); } }

        /// <summary>
        /// Gets or sets the Pitch component of the Spotlight's rotation.
        /// </summary>
        [VCategory("Direction")]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
        [DefaultValue(0.0f)]
        public float Pitch { get { return _Pitch.Value; } set { _Pitch.SetValue(value); } }

        /// <summary>
        /// Gets or sets the Roll component of the Spotlight's rotation.
        /// </summary>
        [VCategory("Direction")]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
        [DefaultValue(0.0f)]
        public float Roll { get { return _Roll.Value; } set { _Roll.SetValue(value); } }


        /// <summary>
        /// Gets or sets the spotlight falloff.
        /// </summary>
        [VCategory("Spot")]
        [MinMax(0.0f, float.MaxValue)]
        [DefaultValue(1.0f)]
        public float FallOff { get { return _FallOff.Value; } set { _FallOff.SetValue(value); } }

        /// <summary>
        /// Gets or sets the inner cone of the spotlight.
        /// </summary>
        [VCategory("Spot")]
        [MinMax(0.0f, 180.0f)]
        [DefaultValue(10f)]
        public float InnerCone { get { return _InnerCone.Value; } set { _InnerCone.SetValue(value); } }

        /// <summary>
        /// Gets or sets the outer cone of the spotlight.
        /// </summary>
        [VCategory("Spot")]
        [MinMax(0.0f, 180.0f)]
        [DefaultValue(30.0f)]
        public float OuterCone { get { return _OuterCone.Value; } set { _OuterCone.SetValue(value); } }

        #endregion

        /// <summary>
        /// Serialize for the ToDo-revisited.
        /// </summary>
        /// <param name="serializer"></param>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The point-light block, including its version-3 shadow entry, is written first, and
            // this version-2 block follows it.
            base.Serialize(serializer, context);

            // Serialization of the dirty groups is a must.
            serializer.WriteVersion(2);

            // The write order is falloff, inner cone, outer cone, yaw, pitch, roll; Deserialize
            // reads in the same order.
            serializer.Write(_FallOff);
            serializer.Write(_InnerCone);
            serializer.Write(_OuterCone);
            serializer.Write(_Yaw);
            serializer.Write(_Pitch);
            serializer.Write(_Roll);
        }

        /// <summary>
        /// Deserialize for the ToDo-Revisited.
        /// </summary>
        /// <param name="deserializer"></param>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            // Reads the point-light block first, matching Serialize.
            base.Deserialize(deserializer, context);

            // Deserialization of the dirty groups is a must.
            int ver = deserializer.ReadVersion(2);

            // Every version-2 block holds all six values, so they are read without a version
            // branch.
            _FallOff = (VSingle)deserializer.ReadObject();
            _InnerCone = (VSingle)deserializer.ReadObject();
            _OuterCone = (VSingle)deserializer.ReadObject();

            _Yaw = (VSingle)deserializer.ReadObject();
            _Pitch = (VSingle)deserializer.ReadObject();
            _Roll = (VSingle)deserializer.ReadObject();
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Because we don't need min or max points. We're only evaluating render group if any of our properties change.
            if ((groups & (BGroup.A | BGroup.PG)) != 0)
            {
                // Copies the angles into this class's own y, p and r fields.
                y = _Yaw.Value;
                p = _Pitch.Value;
                r = _Roll.Value;

                // Builds a rotation only when an angle is nonzero; otherwise only rotationFilled
                // is cleared.
                if (y != 0 || p != 0 || r != 0)
                {
                    rotationFilled = true;
                    // Converts degrees to radians as floats; for example, a pitch of -45 becomes
                    // -PI/4.
                    rotation = Matrix.RotationYawPitchRoll(y / 180 * PI, p / 180 * PI, r / 180 * PI);
                }
                else
                {
                    rotationFilled = false;
                }

				// PointLight.ValidateComponent2 computes the same absolute range again when it is
				// called below.
				range = Math.Abs(_Range.Value);

                if (absNodes != null)
                    absNodes.InvalidateRevNodes();
            }

            // Runs PointLight.ValidateComponent2, which sets translation, calls SetupLightParams,
            // applies the shadow and invalidates the nodes again.
            return base.ValidateComponent2(renderer, device, groups);
        }

        protected override void SetupLightParams(VRenderer renderer, VDevice device, ref LightPara light)
        {
            // The base sets the point type and the clamped attenuation; the type is then replaced
            // with spot.
            base.SetupLightParams(renderer, device, ref light);

            light.Type = LightType.Spot;
            innerConeAngle = InnerCone;
            outerConeAngle = OuterCone;
            // The outer cone is limited first so the inner cone can be compared with the result.
            // For example, 200 becomes 200 % 180 = 20, while exactly 180 is kept.
            if (outerConeAngle < 0)
                outerConeAngle = 0;
            else if (outerConeAngle > 180)
                outerConeAngle = outerConeAngle % 180;

            // Keeps the inner cone between 0 and the outer cone; for example, inner 40 with outer
            // 30 becomes 30.
            if (innerConeAngle < 0)
                innerConeAngle = 0;
            else if (innerConeAngle > outerConeAngle)
                innerConeAngle = outerConeAngle;

            // Converts the clamped angles to radians; for example, an inner cone of 10 becomes
            // PI/18.
            light.Theta = innerConeAngle / 180 * PI;
            light.Phi = outerConeAngle / 180 * PI;
            light.Falloff = FallOff;

            // The visualisation uses the raw OuterCone and Range properties, not the clamped cone
            // or the absolute range.
            _visualizationParamSet = new ParameterSet(LightType.Spot, OuterCone, Range);
        }

        /// <summary>
        /// This spot-light order hides PointLight's static array of the same name; the override
        /// below returns it.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new string[] { "Color", "Position", "Direction", "Attenuation", "Spot", "Range", "Light", "State" };

        public override string[] GetSortedCats()
        {
            return SORTED;
        }

        /// <summary>
        /// Rotation angles from the last validation, separate from DirectionalLight's fields of the
        /// same names.
        /// </summary>
        float y;
        float p;
        float r;

        /// <summary>
        /// Clamped cone angles in degrees, written only by SetupLightParams.
        /// </summary>
        float innerConeAngle;
        float outerConeAngle;

        /// <summary>
        /// Alias type that gives each new spot light a shadow-map preset.
        /// </summary>
        [Zalrafen.Kernel.MetaData]
        class SpotLightShd : VComponentAlias<SpotLight>
        {
            protected override void OnInstanceCreated(SpotLight c)
            {
                // Selects the PgShadowMap preset on the inherited shadow property.
                c._Shadow.SelectPreset<PgShadowMap>(null);
            }
        }
	}
}
