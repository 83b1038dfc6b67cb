/*
 * Defines a directional light whose direction comes from yaw, pitch and roll angles in degrees,
 * with an optional shadow setting. All four settings are change-tracked values registered with
 * group A. When validation sees group A or PG flagged, ValidateComponent2 turns the angles into a
 * rotation matrix. It then fills the light parameters through SetupLightParams, applies or clears
 * the shadow, invalidates the attached nodes and finally hands over to the base validation.
 * Serialize and Deserialize must write and read the fields in the same order. A nested alias type
 * selects the shadow-map preset for newly created instances.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using D3DXVECTOR3 = SlimDX.Vector3;


namespace Zalrafen.Basics
{
    /// <summary>
    /// A Directional/Infinite Light has has no position, but a direction
    /// </summary>
    [Zalrafen.Kernel.MetaData]
    public class DirectionalLight : LightsBase, IManagedCategories
    {
        #region Setup

        /// <summary>
        /// Angles are stored in degrees; ValidateComponent2 converts them to radians when it builds
        /// the rotation matrix.
        /// </summary>
        protected VSingle _Yaw;
        protected VSingle _Pitch;
        protected VSingle _Roll;

        /// <summary>
        /// Holds the shadow configuration object, which can be null. A null value, or one whose
        /// SetShadow returns false, leaves every shadow field of Light cleared.
        /// </summary>
        protected VGroupProperty<PgShadowType> _Shadow;

        /// <summary>
        /// Copies of the angles taken during the last validation pass; only ValidateComponent2
        /// writes them.
        /// </summary>
        private float y;
        private float p;
        private float r;
      

        /// <summary>
        /// Gets or sets the Yaw component of the light's rotation.
        /// </summary>
        [VCategory("Direction")]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
        [DefaultValue(0.0f)]
        public float Yaw { get { return _Yaw.Value; } set { _Yaw.SetValue(value); } }

        /// <summary>
        /// Gets or sets the Pitch component of the light's rotation.
        /// </summary>
        [VCategory("Direction")]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
        [DefaultValue(0.0f)]
        public float Pitch { get { return _Pitch.Value; } set { _Pitch.SetValue(value); } }

        /// <summary>
        /// Gets or sets the Roll component of the light's rotation.
        /// </summary>
        [VCategory("Direction")]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
        [DefaultValue(0.0f)]
        public float Roll { get { return _Roll.Value; } set { _Roll.SetValue(value); } }


        /// <summary>
        /// Editor-facing shadow selector; reads and writes go through the tracked _Shadow value, so
        /// a change is flagged like the angle properties.
        /// </summary>
        [PropertyGroupOption("None", typeof(PgShadowMap))]
        [Sort(20,1)][VCategory("Shadow")][VBindable(VBindableSupport.None)]
        public PgShadowType Shadow {
            get { return _Shadow.Value; }
            set { _Shadow.SetValue(value); }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="site"></param>
        /// <param name="name"></param>
        public DirectionalLight(VSite site, string name)
            : base(site, name)
        {
            // The angle values are registered with group A, the group ValidateComponent2 tests
            // before rebuilding the rotation.
            _Yaw = new VSingle(BGroup.A, this, 0.0f);
            _Pitch = new VSingle(BGroup.A, this, 0.0f);
            _Roll = new VSingle(BGroup.A, this, 0.0f);

            _Yaw.Favored = true;
            _Pitch.Favored = true;
            _Roll.Favored = true;


            // Starts with no preset; the DirectionalLightShd alias selects a shadow-map preset
            // when it creates an instance.
            _Shadow = new VGroupProperty<PgShadowType>(this, BGroup.A) { Favored = true };
        }


        /// <summary>
        /// Serialize for the ToDo-revisited.
        /// </summary>
        /// <param name="serializer"></param>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // Base data is written first, and Deserialize reads it first, so the two must stay in
            // step.
            base.Serialize(serializer, context);

            // Serialization of the dirty groups is a must.
            serializer.WriteVersion(3);

            // The write order yaw, pitch, roll, shadow must match the read order in Deserialize,
            // because values are read back by position.
            serializer.Write(_Yaw);
            serializer.Write(_Pitch);
            serializer.Write(_Roll);
            serializer.Write(_Shadow);
        }

        /// <summary>
        /// Deserialize for the ToDo-Revisited.
        /// </summary>
        /// <param name="deserializer"></param>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Deserialization of the dirty groups is a must.
            int ver = deserializer.ReadVersion(3);

            // Each ReadObject result replaces the field instance created by the constructor.
            _Yaw = (VSingle)deserializer.ReadObject();
            _Pitch = (VSingle)deserializer.ReadObject();
            _Roll = (VSingle)deserializer.ReadObject();

            // Streams written before version 3 contain no shadow entry. For them a fresh shadow
            // property is built, exactly as the constructor does; for example, a version-2 stream
            // ends after roll.
            if (ver >= 3)
                _Shadow = (VGroupProperty<PgShadowType>)deserializer.ReadObject();
            else
                _Shadow = new VGroupProperty<PgShadowType>(this, BGroup.A) { Favored = true };
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Light data is rebuilt only when group A or PG is flagged; otherwise only the base
            // validation runs.
            if ((groups & (BGroup.A | BGroup.PG)) != 0)
            {
                y = _Yaw.Value;
                p = _Pitch.Value;
                r = _Roll.Value;

                // If all three angles are zero, only rotationFilled is cleared and the old matrix
                // is left untouched. Any nonzero angle rebuilds it.
                if (y != 0 || p != 0 || r != 0)
                {
                    rotationFilled = true;
                    // Converts degrees to radians; for example, a yaw of 90 becomes 90 / 180 * PI
                    // = PI/2.
                    rotation = Matrix.RotationYawPitchRoll(y / 180.0f * PI, p / 180.0f * PI, r / 180.0f * PI);
                }
                else
                {
                    rotationFilled = false;
                }

                // Runs before the shadow step so that SetShadow sees fully filled light
                // parameters.
                SetupLightParams(renderer, device, ref this.Light);

                // Resets the handle first so that a handle from an earlier validation is not kept
                // when SetShadow does not set a new one.
                Light.ShadowObject = ShadowHandle.Null;
                PgShadowType shd = Shadow;
                // With no shadow object, or when SetShadow reports failure, all four shadow fields
                // are zeroed together.
                if (shd == null || !shd.SetShadow(this, ref this.Light))
                {
                    Light.ShadowObject = ShadowHandle.Null;
                    Light.ShadowType = 0;
                    Light.ShadowFlags = 0;
                    Light.ShadowSize = 0;
                }

                if (absNodes != null)
                    absNodes.InvalidateRevNodes();
            }

            // The base validation runs whether or not the light was rebuilt, and its result is
            // returned.
            return base.ValidateComponent2(renderer, device, groups);
        }

        protected override void SetupLightParams(VRenderer renderer, VDevice device, ref LightPara light)
        {
            base.SetupLightParams(renderer, device, ref light);

            light.Type = LightType.Directional;

            // All three attenuation terms are forced to zero, so this light sets no distance
            // falloff.
            light.Attn0 = 0.0f;
            light.Attn1 = 0.0f;
            light.Attn2 = 0.0f;

            // The visualisation gets the directional type and zero for both extra parameters.
            _visualizationParamSet = new ParameterSet(LightType.Directional, 0, 0);
        }

        #endregion
        #region sorting and presets for editorSupport
        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed() { return null; }

        /// <summary>
        /// Category order shown in the editor; GetSortedCats returns this shared array.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new string[] { "Color", "Direction", "Light", "State" };

        public string[] GetSortedCats() { return SORTED; }

        /// <summary>
        /// Alias type whose only job is to give new instances a shadow-map preset.
        /// </summary>
        [Zalrafen.Kernel.MetaData]
        class DirectionalLightShd : VComponentAlias<DirectionalLight>
        {
            protected override void OnInstanceCreated(DirectionalLight c)
            {
                // Selects the PgShadowMap preset on the new light's shadow property, passing null
                // as the argument.
                c._Shadow.SelectPreset<PgShadowMap>(null);
            }
        }
        #endregion
    }
}
