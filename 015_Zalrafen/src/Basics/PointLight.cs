/*
 * Defines a point light node positioned by X, Y and Z offsets, with a range and three attenuation
 * factors. ValidateComponent2 caches the offsets, builds a translation matrix when any offset is
 * nonzero and stores the absolute range. It then calls LightsBase, whose call to SetupLightParams
 * here marks the light as Point and clamps the attenuation. The nested ABS node in LightsBase
 * later transforms the translation through the world matrix to get the position and scales the
 * range by the world scale. GetBoundingBoxData reports the cached local position and the unscaled
 * range.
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

    [CategoryAttribute("Light"), ClassIcon("Icons.PointLight.png", "Zalrafen.Nodes.Design"), Sort(20), VToolBoxItem("Point", "Point", "Icons.PointLight.png", "Zalrafen.Nodes.Design")]
    public class PointLight : LightsBase, IBBSumBlocker, IAbsBoundingBox, IManagedCategories
    {
        #region template 2
        /// <summary>
        /// Inputs under InputGroups; their defaults are zero offsets and a range of 30.
        /// </summary>
        protected VSingle _PositionX;
        protected VSingle _PositionY;
        protected VSingle _PositionZ;
        protected VSingle _Range;
        /// <summary>
        /// Cached offsets from the last validation, used for the translation matrix and for the
        /// bounding box.
        /// </summary>
        protected float xt;
        protected float yt;
        protected float zt;
        #endregion
        public PointLight(VSite site, string name) : base(site, name)
        {
            // Linear attenuation defaults to 1, while the constant and quadratic factors default
            // to 0, so intensity falls off as 1/d in the Direct3D formula 1/(A0 + A1·d + A2·d²).
            _AttenuationConstant = new VSingle(InputGroups, this, 0f);
            _AttenuationLinear = new VSingle(InputGroups, this, 1f);
            _AttenuationQuadric = new VSingle(InputGroups, this, 0f);
            this._AttenuationLinear.Favored = true;
            _PositionX = new VSingle(InputGroups, this, 0f);
            _PositionY = new VSingle(InputGroups, this, 0f);
            _PositionZ = new VSingle(InputGroups, this, 0f);
            _Range = new VSingle(InputGroups, this, 30f);
            this._PositionX.Favored = true;
            this._PositionY.Favored = true;
            this._PositionZ.Favored = true;
        }
        #region template 4
        /// <summary>
        /// Attenuation is written first because it was present in every version; position and range
        /// follow as version 2 fields, and Deserialize reads them in that order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(this._AttenuationConstant);
            serializer.Write(this._AttenuationLinear);
            serializer.Write(this._AttenuationQuadric);
            serializer.Write(this._PositionX);
            serializer.Write(this._PositionY);
            serializer.Write(this._PositionZ);
            serializer.Write(this._Range);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short version = deserializer.ReadVersion(2);
            {
                // The attenuation values are read unconditionally, since they appear in every
                // stream version.
                _AttenuationConstant = (VSingle)deserializer.ReadObject();
                _AttenuationLinear = (VSingle)deserializer.ReadObject();
                _AttenuationQuadric = (VSingle)deserializer.ReadObject();
            }
            if (version >= 2)
            {
                _PositionX = (VSingle)deserializer.ReadObject();
                _PositionY = (VSingle)deserializer.ReadObject();
                _PositionZ = (VSingle)deserializer.ReadObject();
                _Range = (VSingle)deserializer.ReadObject();
            }
            else
            {
                // Streams older than version 2 get a zero position and a range of 1.
                _PositionX = new VSingle(InputGroups, this, 0f);
                _PositionY = new VSingle(InputGroups, this, 0f);
                _PositionZ = new VSingle(InputGroups, this, 0f);
                _Range = new VSingle(InputGroups, this, 1f);
                this._PositionX.Favored = true;
                this._PositionY.Favored = true;
                this._PositionZ.Favored = true;
            }
        }
        #endregion
        #region template 5
        /// <summary>
        /// Updates translationFilled, translation and range before calling the base, which then
        /// sets the Point type that ABS.Setup uses.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & InputGroups) != 0)
            {
                #region template 6
                this.xt = (this._PositionX.Value);
                this.yt = (this._PositionY.Value);
                this.zt = (this._PositionZ.Value);
                // When all three offsets are zero, translationFilled is cleared so Setup skips the
                // multiply; for example, (0,0,5) sets a translation 5 along Z.
                if (this.xt != 0f || this.yt != 0f || this.zt != 0f)
                {
                    this.translationFilled = true;
                    this.translation = Microsoft.DirectX.Matrix.Translation(this.xt, this.yt, this.zt);
                }
                else
                {
                    this.translationFilled = false;
                }
                // Negative ranges are folded to positive values, so -5 becomes 5; Setup scales
                // this stored value.
                this.range = Math.Abs(this._Range.Value);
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
        /// The position of the point light. The linear attenuation value is set to 1 by default.
        /// </summary>
        [DefaultValue(0f), Category("Position"), MinMax(-3.402823E+38f, 3.402823E+38f, 0.1f)]
        public float PositionX
        { get { return _PositionX.Value; } set { _PositionX.SetValue(value); } }
        #endregion
        #endregion
        #region template 7
        #region template 8
        /// <summary>
        /// The position of the point light. The linear attenuation value is set to 1 by default.
        /// </summary>
        [DefaultValue(0f), Category("Position"), MinMax(-3.402823E+38f, 3.402823E+38f, 0.1f)]
        public float PositionY
        { get { return _PositionY.Value; } set { _PositionY.SetValue(value); } }
        #endregion
        #endregion
        #region template 7
        #region template 8
        /// <summary>
        /// The position of the point light. The linear attenuation value is set to 1 by default.
        /// </summary>
        [DefaultValue(0f), Category("Position"), MinMax(-3.402823E+38f, 3.402823E+38f, 0.1f)]
        public float PositionZ
        { get { return _PositionZ.Value; } set { _PositionZ.SetValue(value); } }
        #endregion
        #endregion
        #region template 7
        #region template 8
        /// <summary>
        /// The transmition range of the point light. A value of 30 is default. The value will be scaled with the world scale.
        /// </summary>
        [DefaultValue(30f), Category("Range"), MinMax(-3.402823E+38f, 3.402823E+38f, 0.1f)]
        public float Range
        { get { return _Range.Value; } set { _Range.SetValue(value); } }
        #endregion
        #endregion
        protected VSingle _AttenuationConstant;
        protected VSingle _AttenuationLinear;
        protected VSingle _AttenuationQuadric;
        #region template 7
        #region template 8
        /// <summary>
        /// The constant factor in the attenuation formula.
        /// </summary>
        [DefaultValue(0f), Category("Attenuation"), MinMax(0f, 3.402823E+38f)]
        public float AttenuationConstant
        { get { return _AttenuationConstant.Value; } set { _AttenuationConstant.SetValue(value); } }
        #endregion
        #endregion
        #region template 7
        #region template 8
        /// <summary>
        /// The linear factor in the the attenuation formula for lights.
        /// </summary>
        [DefaultValue(1f), Category("Attenuation"), MinMax(0f, 3.402823E+38f)]
        public float AttenuationLinear
        { get { return _AttenuationLinear.Value; } set { _AttenuationLinear.SetValue(value); } }
        #endregion
        #endregion
        #region template 7
        #region template 8
        /// <summary>
        /// The exponential factor. The square of the distance from the point light to the vertex, multiplied by this variable, will be added to the attenuation factor. Greater values will the attenuate the light more. 
        /// </summary>
        [DefaultValue(0f), Category("Attenuation"), MinMax(0f, 3.402823E+38f)]
        public float AttenuationQuadric
        { get { return _AttenuationQuadric.Value; } set { _AttenuationQuadric.SetValue(value); } }
        #endregion
        #endregion
        #region template 11
        #region template 12
        /// <summary>
        /// The values are clamped before they go to Direct3D, because the property inputs are not
        /// clamped.
        /// </summary>
        protected override void SetupLightParams(VRenderer renderer, VDevice device, Microsoft.DirectX.Direct3D.Light light)
        {
            light.Type = Microsoft.DirectX.Direct3D.LightType.Point;
            float ac = this._AttenuationConstant.Value;
            float al = this._AttenuationLinear.Value;
            float aq = this._AttenuationQuadric.Value;
            if (ac < 0)
            {
                ac = 0;
            }
            // The linear factor is kept at least 0.001, so with the default zero constant and
            // quadratic factors the attenuation denominator stays above zero; an input of 0
            // becomes 0.001.
            if (al < 0.001f)
            {
                al = 0.001f;
            }
            if (aq < 0)
            {
                aq = 0;
            }
            // Attenuation0, 1 and 2 are the constant, linear and quadratic terms of the Direct3D
            // falloff.
            light.Attenuation0 = ac;
            light.Attenuation1 = al;
            light.Attenuation2 = aq;
        }
        #endregion
        #endregion
        #region template 13
        #region template 14
        /// <summary>
        /// Reports a Point box with V1 at the cached local offset and V2.X holding the absolute
        /// range before world scaling. When blocked, bbData is reset and false is returned.
        /// </summary>
        public bool GetBoundingBoxData(ref BBData bbData)
        {
            if (__blocked) { bbData = new BBData(); return false; }
            bbData.Type = AbsBoundingBoxType.Point;
            bbData.V1.X = this.xt;
            bbData.V1.Y = this.yt;
            bbData.V1.Z = this.zt;
            bbData.V2.X = this.range;
            // The world-transform flag follows ApplyAxis, as Setup does when it chooses between
            // the world matrix and the identity.
            if (this.applyAxis) bbData.Flags |= AbsBBFlags.ApplyWorldTransform;
            else bbData.Flags &= ~AbsBBFlags.ApplyWorldTransform;
            return true;
        }
        #endregion
        #endregion
        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed()
        { return null; }
        /// <summary>
        /// Category order for the property grid; because the method is virtual, a subclass can
        /// change the order.
        /// </summary>
        public virtual string[] GetSortedCats()
        {
            return new string[] { "Color", "Position", "Attenuation", "Range", "Light", "State" };
        }
    }
}
