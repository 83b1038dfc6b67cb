/*
 * Extends PointLight into a Direct3D spot light with a yaw, pitch and roll direction and cone
 * settings, all entered in degrees. When Properties change, ValidateComponent2 caches the angles,
 * builds or drops a rotation matrix and caches the absolute range before deferring to the base.
 * SetupLightParams clamps the cone angles, converts them to radians and configures the light.
 * GetBoundingBoxData reports those cached values, so it reflects whatever the last validation and
 * setup left. Direction angles joined the stream in version 2.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using SysMath = System.Math;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Math;


using DXMatrix = Microsoft.DirectX.Matrix;

namespace Zalrafen.Basics {
    [VToolBoxItem("Spot", "Spot", "Icons.SpotLight.png", "Zalrafen.Nodes.Design")]
    [Sort(30)]
    [ClassIcon("Icons.SpotLight.png", "Zalrafen.Nodes.Design")]
    [CategoryAttribute("Light")]
    public class SpotLight : PointLight, IBBSumBlocker, IAbsBoundingBox {
        #region Instantiation

        protected VSingle _Yaw;
        protected VSingle _Pitch;
        protected VSingle _Roll;

        protected VSingle _FallOff;
        protected VSingle _InnerCone;
        protected VSingle _OuterCone;

        /// <summary>
        /// Cone angles are in degrees (inner 10, outer 30); PositionZ -30, Range 30 and linear
        /// attenuation 0.1 are set through inherited properties.
        /// </summary>
        public SpotLight(VSite site, string name): base(site, name) {
            _FallOff = new VSingle(BGroup.Properties, this, 1.0f);
            _InnerCone = new VSingle(BGroup.Properties, this, 10.0f);
            _OuterCone = new VSingle(BGroup.Properties, this, 30.0f);

            _FallOff.Favored = true;
            _InnerCone.Favored = true;
            _OuterCone.Favored = true;

            _Yaw = new VSingle(BGroup.Properties, this, 0f);
            _Pitch = new VSingle(BGroup.Properties, this, 0f);
            _Roll = new VSingle(BGroup.Properties, this, 0f);

            PositionZ = -30f;

            Range = 30f;
            AttenuationLinear = (0.1f);

            _Yaw.Favored = true;
            _Pitch.Favored = true;
            _Roll.Favored = true;
        }

        #endregion

        #region Properties

        [Category("Direction"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 1.0f)]
        public float Yaw {
            get { return _Yaw.Value; }
            set { _Yaw.SetValue(value); }
        }

        [Category("Direction"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 1.0f)]
        public float Pitch {
            get { return _Pitch.Value; }
            set { _Pitch.SetValue(value); }
        }

        [Category("Direction"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 1.0f)]
        public float Roll {
            get { return _Roll.Value; }
            set { _Roll.SetValue(value); }
        }

        [Category("Spot"), DefaultValue(1.0f), MinMax(0f, float.MaxValue)]
        public float FallOff {
            get { return _FallOff.Value; }
            set { _FallOff.SetValue(value); }
        }

        [Category("Spot"), DefaultValue(10.0f), MinMax(0f, 180f)]
        public float InnerCone {
            get { return _InnerCone.Value; }
            set { _InnerCone.SetValue(value); }
        }

        [Category("Spot"), DefaultValue(30.0f), MinMax(0f, 180f)]
        public float OuterCone {
            get { return _OuterCone.Value; }
            set { _OuterCone.SetValue(value); }
        }

        #endregion

        #region Serialization 
        protected override void Serialize(ISerializer serializer, StreamingContext context) {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(_FallOff);
            serializer.Write(_InnerCone);
            serializer.Write(_OuterCone);

            serializer.Write(_Yaw);
            serializer.Write(_Pitch);
            serializer.Write(_Roll);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
            base.Deserialize(deserializer, context);

            short version = deserializer.ReadVersion(2);

            _FallOff = (VSingle)deserializer.ReadObject();
            _InnerCone = (VSingle)deserializer.ReadObject();
            _OuterCone = (VSingle)deserializer.ReadObject();

            // Version 1 streams end after the cone values, so the angles are rebuilt as zeros and
            // marked Favored exactly as the constructor does.
            if (version >= 2) {
                _Yaw = (VSingle)deserializer.ReadObject();
                _Pitch = (VSingle)deserializer.ReadObject();
                _Roll = (VSingle)deserializer.ReadObject();
            }
            else {
                _Yaw = new VSingle(BGroup.Properties, this, 0f);
                _Pitch = new VSingle(BGroup.Properties, this, 0f);
                _Roll = new VSingle(BGroup.Properties, this, 0f);

                _Yaw.Favored = true;
                _Pitch.Favored = true;
                _Roll.Favored = true;
            }
        }
        #endregion

        

        #region Setup and Restore

        /// <summary>
        /// Yaw, pitch and roll in degrees, cached by the last validation that included Properties;
        /// GetBoundingBoxData reports them, and they stay 0 until then.
        /// </summary>
        float y, p, r;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
            if ((groups & BGroup.Properties) != 0) {
                y = _Yaw.Value;
                p = _Pitch.Value;
                r = _Roll.Value;

                // An all-zero orientation clears rotationFilled instead of building a matrix;
                // otherwise degrees become radians, e.g. yaw 90 gives 90 / 180 * PI = PI / 2.
                if (y != 0f || p != 0f || r != 0f) {
                    rotationFilled = true;
                    rotation = DXMatrix.RotationYawPitchRoll(
                        y / 180f * PI,
                        p / 180f * PI,
                        r / 180f * PI);
                }
                else rotationFilled = false;

                // The absolute value is cached, so a Range of -30 is used as 30.
                range = SysMath.Abs(_Range.Value);

                // Runs only when Properties changed and absNodes is non-null.
                if (absNodes != null) absNodes.InvalidateRevNodes();
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Clamped cone angles in degrees from the last SetupLightParams call, read back by
        /// GetBoundingBoxData.
        /// </summary>
        float innerConeAngle, outerConeAngle;

        protected override void SetupLightParams(VRenderer renderer, VDevice device, Microsoft.DirectX.Direct3D.Light light) {
            base.SetupLightParams(renderer, device, light);

            light.Type = Microsoft.DirectX.Direct3D.LightType.Spot;
            innerConeAngle = _InnerCone.Value;
            outerConeAngle = _OuterCone.Value;

            // An outer angle above 180 wraps rather than clamps, so 200 becomes 20, while negative
            // values become 0.
            if (outerConeAngle < 0f) outerConeAngle = 0f;
            else if (outerConeAngle > 180f) outerConeAngle %= 180f;

            // The inner cone is capped by the already adjusted outer one, e.g. inner 40 with outer
            // 30 gives 30, which is why the outer angle is fixed first.
            if (innerConeAngle < 0f) innerConeAngle = 0f;
            else if (innerConeAngle > outerConeAngle) innerConeAngle = outerConeAngle;

            // Direct3D takes radians: 30 degrees gives 30 / 180 * PI, about 0.524.
            light.InnerConeAngle = innerConeAngle / 180f * PI;
            light.OuterConeAngle = outerConeAngle / 180f * PI;

            // Falloff is passed on without clamping.
            light.Falloff = _FallOff.Value;

        }

        #endregion

        #region IAbsBoundingBox Implementation

        /// <summary>
        /// A blocked light resets bbData to its default, which clears its flags, and returns false;
        /// otherwise the caller's struct is filled in place.
        /// </summary>
        public bool GetBoundingBoxData(ref BBData bbData) {
            if (__blocked) {
                bbData = new BBData();
                return false;
            }

            bbData.Type = AbsBoundingBoxType.SpotLight;

            bbData.V1.X = xt;
            bbData.V1.Y = yt;
            bbData.V1.Z = zt;

            // V2 and V3 hold degrees, not radians, and range is the absolute value cached during
            // validation, so this data is only as current as the last validation and light setup.
            bbData.V2.X = y;
            bbData.V2.Y = p;
            bbData.V2.Z = r;

            bbData.V3.X = innerConeAngle;
            bbData.V3.Y = outerConeAngle;
            bbData.V3.Z = range;

            // Only the ApplyAxisMask bit is set or cleared; other flag bits in the passed struct
            // stay as they were.
            if (applyAxis) bbData.Flags |= AbsBBFlags.ApplyAxisMask;
            else bbData.Flags &= ~AbsBBFlags.ApplyAxisMask;

            return true;
        }

        #endregion

        /// <summary>
        /// Gives the display order of property categories, placing Direction and Spot, which this
        /// class's own properties use, among the others.
        /// </summary>
        public override string[] GetSortedCats() {
            return new string[] { "Color", "Position", "Direction", "Attenuation", "Spot", "Range", "Light", "State" };
        }
    }
}
