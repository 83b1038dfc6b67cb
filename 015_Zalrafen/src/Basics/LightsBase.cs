/*
 * Holds the state shared by the light nodes (index, colors, the ApplyAxis switch and the rotation
 * and translation matrices) and turns it into a Direct3D light. Validation runs in two stages.
 * ValidateComponent2 first copies the inputs into the Light struct and calls the abstract
 * SetupLightParams, where a subclass sets the light type and attenuation. During rendering, the
 * nested ABS node's Setup then switches on that type and combines the subclass matrices with the
 * world matrix to work out position, direction and scaled range. It finally hands the light to the
 * device under state_index. Setup therefore depends on ValidateComponent2 having run first.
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
    using Zalrafen.Kernel.Serialization;
    using Zalrafen.Kernel.Sys;

    public abstract class LightsBase : VSingleLinkable
    {
        /// <summary>
        /// Light slot number, defaulting to 1, which the Index property exposes as VLightIndex
        /// "One".
        /// </summary>
        protected VInt32 _Index;
        protected VColor _Ambient;
        protected VColor _Diffuse;
        protected VColor _Specular;
        protected VBoolean _ApplyAxis;
        /// <summary>
        /// Cached copy of _Index, taken at validation and used by ABS.Setup as the slot it fills.
        /// </summary>
        protected VLightIndex state_index;
        protected const float PI = 3.1415927f;
        /// <summary>
        /// Copy of _ApplyAxis; when false, Setup uses the identity in place of the world matrix.
        /// </summary>
        protected bool applyAxis;
        /// <summary>
        /// Flag and matrix pairs written by subclasses; each matrix is used only while its flag is
        /// true.
        /// </summary>
        protected bool rotationFilled;
        protected Matrix rotation;
        protected bool translationFilled;
        protected Matrix translation;
        /// <summary>
        /// Unscaled range set by subclasses; Setup multiplies it by the world scale.
        /// </summary>
        protected float range;
        /// <summary>
        /// Direct3D light filled in place by ValidateComponent2 and Setup. It is not serialized and
        /// is recreated on deserialize.
        /// </summary>
        protected Microsoft.DirectX.Direct3D.Light Light;
        /// <summary>
        /// All base inputs register under IO1, and subclasses reuse this group for their own
        /// inputs.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.IO1; } }
        protected LightsBase(VSite site, string name) : base(site, name)
        {
            this.Light = new Microsoft.DirectX.Direct3D.Light();
            _Index = new VInt32(BGroup.IO1, this, 1);
            _Ambient = new VColor(BGroup.IO1, this, Color.Black);
            _Diffuse = new VColor(BGroup.IO1, this, Color.White);
            _Specular = new VColor(BGroup.IO1, this, Color.White);
            _ApplyAxis = new VBoolean(BGroup.IO1, this, true);
            this._Ambient.Favored = true;
            this._Diffuse.Favored = true;
            this._Specular.Favored = true;
        }
        /// <summary>
        /// The field order here must match Deserialize; ApplyAxis is written last because it was
        /// added in version 2.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(this._Index);
            serializer.Write(this._Ambient);
            serializer.Write(this._Diffuse);
            serializer.Write(this._Specular);
            serializer.Write(this._ApplyAxis);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short version = deserializer.ReadVersion(2);
            _Index = (VInt32)deserializer.ReadObject();
            _Ambient = (VColor)deserializer.ReadObject();
            _Diffuse = (VColor)deserializer.ReadObject();
            _Specular = (VColor)deserializer.ReadObject();
            // The light struct is not part of the stream, so a fresh one is created; its values
            // come back at the next validation.
            Light = new Microsoft.DirectX.Direct3D.Light();
            if (version >= 2)
            {
                _ApplyAxis = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                // Older streams lack ApplyAxis, so it defaults to true, as in the constructor.
                _ApplyAxis = new VBoolean(BGroup.IO1, this, true);
            }
        }
        /// <summary>
        /// Runs after the subclass override has updated its matrices. It copies the colors, index
        /// and ApplyAxis into fields, then lets SetupLightParams set the type and attenuation. The
        /// groups are returned unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & InputGroups) != 0)
            {
                this.state_index = (VLightIndex)this._Index.Value;
                this.Light.Ambient = (this._Ambient.Value);
                this.Light.Diffuse = (this._Diffuse.Value);
                this.Light.Specular = (this._Specular.Value);
                this.applyAxis = this._ApplyAxis.Value;
                SetupLightParams(renderer, device, this.Light);
            }
            return groups;
        }
        [DefaultValue(typeof(VLightIndex), "One"), VBindable, Category("Light")]
        public VLightIndex Index
        {
            get { return (VLightIndex)this._Index.Value; }
            set { _Index.SetValue((int)value); }
        }
        [DefaultValue(typeof(Color), "Black"), WithAlpha(false), Category("Color")]
        public System.Drawing.Color Ambient
        {
            get { return this._Ambient.Value; }
            set { this._Ambient.SetValue(value); }
        }
        [DefaultValue(typeof(Color), "White"), WithAlpha(false), Category("Color")]
        public System.Drawing.Color Diffuse
        {
            get { return this._Diffuse.Value; }
            set { this._Diffuse.SetValue(value); }
        }
        [DefaultValue(typeof(Color), "White"), WithAlpha(false), Category("Color")]
        public System.Drawing.Color Specular
        {
            get { return this._Specular.Value; }
            set { this._Specular.SetValue(value); }
        }
        [DefaultValue(true), VBindable, Category("Light")]
        public bool ApplyAxis
        {
            get { return this._ApplyAxis.Value; }
            set { this._ApplyAxis.SetValue(value); }
        }
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }
        /// <summary>
        /// Must set light.Type, because ABS.Setup chooses its branch from that value; it may also
        /// set attenuation.
        /// </summary>
        protected abstract void SetupLightParams(VRenderer renderer, VDevice device, Microsoft.DirectX.Direct3D.Light light);

        /// <summary>
        /// Abstract render node that places the light using its world matrix and uploads it to the
        /// device on each Setup.
        /// </summary>
        class ABS : AbsNode, IAbsWorld
        {
            LightsBase light;

            public ABS(LightsBase light) : base(light)
            {
                this.light = light;
            }

            #region IAbsWorld Members

            Microsoft.DirectX.Matrix IAbsWorld.WorldMatrix
            {
                get { return this.World.WorldMatrix; }
            }

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                this.World.ApplyWorld(device);
            }

            #endregion
            /// <summary>
            /// The world is invalidated only when IO2 or InternalPropagation is invalid and
            /// validation is not manually blocked.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked && (this.InvalidGroups & (BGroup.IO2 | BGroup.InternalPropagation)) != 0)
                {
                    base.InvalidateWorld();
                }
            }

            /// <summary>
            /// Each branch builds mw from the world matrix, or the identity, combined with the
            /// subclass matrices. It transforms sample points through mw rather than reading the
            /// matrix elements directly.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                Microsoft.DirectX.Matrix mw;
                switch (light.Light.Type)
                {
                    case Microsoft.DirectX.Direct3D.LightType.Directional:

                        if (light.applyAxis) mw = World.WorldMatrix;
                        else mw = Microsoft.DirectX.Matrix.Identity;

                        // Rotation is applied before the world matrix here, as the point and
                        // spot branches put their local matrix first.
                        if (light.rotationFilled)
                            mw = Matrix.Multiply(light.rotation, mw);

                        // Transforming both +Z and the origin and then subtracting them removes
                        // any translation and leaves only the rotated, scaled direction.
                        Microsoft.DirectX.Vector3 d = new Vector3(0, 0, 1);
                        d.TransformCoordinate(mw);

                        Microsoft.DirectX.Vector3 p = new Vector3(0, 0, 0);
                        p.TransformCoordinate(mw);

                        d.Subtract(p);

                        // A zero vector, for example from a zero-scale world, cannot be
                        // normalized, so the previous direction is kept.
                        if (!d.Equals(Vector3.Empty))
                        {
                            d.Normalize();
                            light.Light.Direction = d;
                        }


                        break;
                    case Microsoft.DirectX.Direct3D.LightType.Point:

                        if (light.applyAxis) mw = World.WorldMatrix;
                        else mw = Microsoft.DirectX.Matrix.Identity;

                        if (light.translationFilled)
                            mw = Matrix.Multiply(light.translation, mw);

                        // The transformed origin is the light's world position and includes both
                        // the local translation and the world translation.
                        Microsoft.DirectX.Vector3 orig = Microsoft.DirectX.Vector3.Empty;

                        orig.TransformCoordinate(mw);
                        light.Light.Position = orig;

                        // The diagonal (1,1,1) is measured after transformation to get the scale:
                        // a uniform scale s gives a length of s·√3, so dividing by √3 yields s.
                        // For example, range 30 in a world scaled by 2 becomes 60.
                        Microsoft.DirectX.Vector3 dunpack = new Vector3(1, 1, 1);
                        dunpack.TransformCoordinate(mw);

                        dunpack.Subtract(orig);

                        light.Light.Range = light.range * dunpack.Length() / (float)Math.Sqrt(3f);

                        break;
                    case Microsoft.DirectX.Direct3D.LightType.Spot:

                        if (light.applyAxis) mw = World.WorldMatrix;
                        else mw = Microsoft.DirectX.Matrix.Identity;

                        // Translation goes in first and rotation goes outermost, so with row
                        // vectors the light is rotated about its local origin before it is moved.
                        if (light.translationFilled)
                            mw = Matrix.Multiply(light.translation, mw);

                        if (light.rotationFilled)
                            mw = Matrix.Multiply(light.rotation, mw);

                        Microsoft.DirectX.Vector3 direct = new Vector3(0, 0, 1);
                        direct.TransformCoordinate(mw);

                        Microsoft.DirectX.Vector3 origin = new Vector3(0, 0, 0);
                        origin.TransformCoordinate(mw);

                        direct.Subtract(origin);

                        if (!direct.Equals(Vector3.Empty))
                        {
                            direct.Normalize();
                            light.Light.Direction = direct;
                            light.Light.Position = origin;

                            Microsoft.DirectX.Vector3 dunpackS = new Vector3(1, 1, 1);
                            dunpackS.TransformCoordinate(mw);

                            dunpackS.Subtract(origin);

                            light.Light.Range = light.range * dunpackS.Length() / (float)Math.Sqrt(3f);
                        }
                        else
                        {
                            // With no usable direction, the range is set to 0 and the previous
                            // position and direction are left in place.
                            light.Light.Range = 0;
                        }

                        break;
                }

                // Every light type ends here and uploads to the slot cached in state_index.
                device.VRS.Lights.Setup(light.state_index, light.Light);
                return true;
            }

            /// <summary>
            /// Setup leaves nothing to undo, so Restore is empty.
            /// </summary>
            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
            }
        }
    }
}
