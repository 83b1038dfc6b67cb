/*
 * Defines a directional light node whose direction is set by yaw, pitch and roll angles given in
 * degrees. When the input group is invalid, ValidateComponent2 caches the angles, builds a
 * rotation matrix from them, and then hands over to LightsBase, which copies colors and calls
 * SetupLightParams. Later, the nested ABS node in LightsBase reads rotationFilled and rotation to
 * turn local +Z into the light's world direction. GetBoundingBoxData exposes the cached angles, so
 * it only reflects values from the last validation.
 */
namespace Zalrafen.Basics
{
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.Serialization;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Native.VRS11.Direct3D;
    using Zalrafen.Kernel.Sys;

    [ClassIcon("Icons.DirectionalLight.png", "Zalrafen.Nodes.Design"), CategoryAttribute("Light"), Sort(10), VToolBoxItem("Directional", "", "Icons.DirectionalLight.png", "Zalrafen.Nodes.Design")]
    public class DirectionalLight : LightsBase, IBBSumBlocker, IAbsBoundingBox, IManagedCategories
    {
        #region template 2
        /// <summary>
        /// Cached angles in degrees, refreshed only by ValidateComponent2 and read back by
        /// GetBoundingBoxData; they stay zero until the first validation.
        /// </summary>
        private float y;
        private float p;
        private float r;
        #endregion
        /// <summary>
        /// Registered under InputGroups, the same group that ValidateComponent2 tests before it
        /// reads these values.
        /// </summary>
        protected VSingle _Yaw;
        protected VSingle _Pitch;
        protected VSingle _Roll;
        public DirectionalLight(VSite site, string name) : base(site, name)
        {
            _Yaw = new VSingle(InputGroups, this, 0f);
            _Pitch = new VSingle(InputGroups, this, 0f);
            _Roll = new VSingle(InputGroups, this, 0f);
            this._Yaw.Favored = true;
            this._Pitch.Favored = true;
            this._Roll.Favored = true;
        }
        #region template 4
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(this._Yaw);
            serializer.Write(this._Pitch);
            serializer.Write(this._Roll);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Version 1 data has no angles, so the else branch rebuilds them at zero with the same
            // Favored flags the constructor sets.
            short version = deserializer.ReadVersion(2);
            if (version >= 2)
            {
                _Yaw = (VSingle)deserializer.ReadObject();
                _Pitch = (VSingle)deserializer.ReadObject();
                _Roll = (VSingle)deserializer.ReadObject();
            }
            else
            {
                _Yaw = new VSingle(InputGroups, this, 0f);
                _Pitch = new VSingle(InputGroups, this, 0f);
                _Roll = new VSingle(InputGroups, this, 0f);
                this._Yaw.Favored = true;
                this._Pitch.Favored = true;
                this._Roll.Favored = true;
            }
        }
        #endregion
        #region template 5
        /// <summary>
        /// The rotation is built before the base call, and the base call is what sets the light
        /// type that ABS.Setup switches on. Degrees become radians as value/180·π, so Yaw 90 gives
        /// π/2, which in Setup turns local (0,0,1) into (1,0,0).
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & InputGroups) != 0)
            {
                #region template 6
                this.y = (this._Yaw.Value);
                this.p = (this._Pitch.Value);
                this.r = (this._Roll.Value);
                // When all three angles are zero, rotationFilled is cleared so Setup skips the
                // multiply; the old rotation matrix is kept but ignored.
                if ((this.y != 0f) || (this.p != 0f) || (this.r != 0f))
                {
                    this.rotationFilled = true;
                    this.rotation = Microsoft.DirectX.Matrix.RotationYawPitchRoll((this.y / 180f) * 3.1415927f, (this.p / 180f) * 3.1415927f, (this.r / 180f) * 3.1415927f);
                }
                else
                {
                    this.rotationFilled = false;
                }
                // absNodes can be null, so the reverse nodes are invalidated only when it exists.
                if (this.absNodes != null)
                {
                    this.absNodes.InvalidateRevNodes();
                }
                #endregion
            }
            return base.ValidateComponent2(renderer, device, groups);
        }
        #endregion
        #region template 7
        #region template 8
        /// <summary>
        /// Specifies rotation in heading direction. 
        /// </summary>
        [Category("Direction"), DefaultValue(0.0f), MinMax(-3.402823E+38f, 3.402823E+38f, 1f)]
        public float Yaw
        { get { return _Yaw.Value; } set { _Yaw.SetValue(value); } }
        #endregion
        #endregion
        #region template 7
        #region template 8
        /// <summary>
        /// Specifies rotation around the axis sideways. 
        /// </summary>
        [Category("Direction"), DefaultValue(0.0f), MinMax(-3.402823E+38f, 3.402823E+38f, 1f)]
        public float Pitch
        { get { return _Pitch.Value; } set { _Pitch.SetValue(value); } }
        #endregion
        #endregion
        #region template 7
        #region template 8
        /// <summary>
        /// Specifies rotation around the nose-to-tail axis. 
        /// </summary>
        [Category("Direction"), DefaultValue(0.0f), MinMax(-3.402823E+38f, 3.402823E+38f, 1f)]
        public float Roll
        { get { return _Roll.Value; } set { _Roll.SetValue(value); } }
        #endregion
        #endregion
        #region template 11
        #region template 12
        protected override void SetupLightParams(VRenderer renderer, VDevice device, Microsoft.DirectX.Direct3D.Light light)
        {
            // The Type chosen here steers ABS.Setup into its directional branch, and all three
            // attenuation factors are zeroed.
            light.Type = Microsoft.DirectX.Direct3D.LightType.Directional;
            light.Attenuation0 = 0f;
            light.Attenuation1 = 0f;
            light.Attenuation2 = 0f;
        }
        #endregion
        #endregion
        #region template 13
        #region template 14
        /// <summary>
        /// Reports a Look box with V1 at the local origin and V2 holding the cached angles in
        /// degrees, not radians. When blocked, bbData is reset to its default and false is
        /// returned.
        /// </summary>
        public bool GetBoundingBoxData(ref BBData bbData)
        {
            if (__blocked) { bbData = new BBData(); return false; }
            bbData.Type = AbsBoundingBoxType.Look;
            bbData.V1.X = 0;
            bbData.V1.Y = 0;
            bbData.V1.Z = 0;
            bbData.V2.X = this.y;
            bbData.V2.Y = this.p;
            bbData.V2.Z = this.r;
            // The world-transform flag mirrors ApplyAxis, matching Setup, which uses the world
            // matrix only when applyAxis is true.
            if (this.applyAxis) bbData.Flags |= AbsBBFlags.ApplyWorldTransform;
            else bbData.Flags &= ~AbsBBFlags.ApplyWorldTransform;
            return true;
        }
        #endregion
        #endregion
        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed()
        { return null; }
        public string[] GetSortedCats()
        {
            // Category order for the property grid, with Direction placed between Color and Light.
            return new string[] { "Color", "Direction", "Light", "State" };
        }
    }
}
