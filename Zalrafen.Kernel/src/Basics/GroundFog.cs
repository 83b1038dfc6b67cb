/*
 * Defines a scene node that, while its render node is set up, replaces the device's ground fog
 * with one built from its own settings. Each setting lives in a bindable value object in input
 * group A. CreateProps creates these objects, and Serialize and Deserialize write and read them in
 * a fixed order. When group A is validated, the node marks the world part of its render nodes
 * invalid. The nested ABS render node then installs the world transform and a freshly built fog
 * block on every Setup, and Restore puts back the world and the fog that were active before.
 */
namespace Zalrafen.Basics
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.Serialization;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Engine;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Sys;
    using SlimDX;

    /// <summary>
    /// Each public property is a thin wrapper: the getter returns the backing object's Value and
    /// the setter goes through SetValue. The backing objects must therefore exist before any
    /// property is touched, and both the constructor and Deserialize assign them.
    /// </summary>
    [MetaData]
    public class GroundFog : VSingleLinkable, IDoNotOptimize
    {
        #region Fields

        protected VColor _Color = null;
        protected VSingle _Alpha = null;
        protected VSingle _Start = null;
        protected VSingle _End = null;
        protected VSingle _Power = null;
        protected VSingle _Thickness = null;

        protected VBoolean _BillboardMode = null;

        /// <summary>
        /// Position and rotation values that appear only in stream version 2. For older streams,
        /// Deserialize creates them at 0.
        /// </summary>
        protected VSingle _TranslateX = null;
        protected VSingle _TranslateY = null;
        protected VSingle _TranslateZ = null;
        protected VSingle _Inclination = null;
        protected VSingle _Azimut = null;

        
        #endregion

        /// <summary>
        /// CreateProps and Deserialize place every backing value in group A, so A is the only input
        /// group reported and the only one ValidateComponent2 reacts to.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A; } }

        public GroundFog(VSite site, string name)
            : base(site, name)
        {
            // Must run before any accessor is used, since every backing field starts null.
            this.CreateProps();
        }

        #region Properties

        [Sort(1)]
        [VBindable]
        [VCategory("Fog")]
        [WithAlpha(false)]
        [DefaultValue(typeof(Color), "White")]
        [Visual(VisualFlag.RepaintAll)]
        public Color Color
        {
            get
            {
                return this._Color.Value;
            }
            set
            {
                this._Color.SetValue(value);
            }
        }

        /// <summary>
        /// Stored as a percent from 0 to 100. ABS.Setup divides it by 100, so 100 becomes 1.0 and
        /// 25 becomes 0.25.
        /// </summary>
        [Sort(3)]
        [VCategory("Fog")]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 0.1f)]
        [Percentage]
        [VBindable]
        public float Alpha
        {
            get
            {
                return this._Alpha.Value;
            }
            set
            {
                this._Alpha.SetValue(value);
            }
        }

        /// <summary>
        /// Start and End are copied unchanged into the fog block's start and end range. Power goes
        /// in unchanged as falloff.
        /// </summary>
        [Sort(4)]
        [VCategory("Fog")]
        [DefaultValue(0f)]
        [MinMax(0f, float.MaxValue, 0.5f)]
        [VBindable]
        public float Start
        {
            get
            {
                return this._Start.Value;
            }
            set
            {
                this._Start.SetValue(value);
            }
        }

        [Sort(5)]
        [VCategory("Fog")]
        [DefaultValue(50f)]
        [MinMax(0f, float.MaxValue, 0.02f)]
        [VBindable]
        public float End
        {
            get
            {
                return this._End.Value;
            }
            set
            {
                this._End.SetValue(value);
            }
        }

        [Sort(6)]
        [VCategory("Fog")]
        [DefaultValue(1f)]
        [MinMax(0f, float.MaxValue, 0.02f)]
        [VBindable]
        public float Power
        {
            get
            {
                return this._Power.Value;
            }
            set
            {
                this._Power.SetValue(value);
            }
        }

        /// <summary>
        /// Also a percent. ABS.Setup passes Thickness / 100 as the fog density, so the default 100
        /// gives 1.0.
        /// </summary>
        [Sort(7)]
        [VCategory("Fog")]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 0.1f)]
        [Percentage]
        [VBindable]
        public float Thickness
        {
            get
            {
                return this._Thickness.Value;
            }
            set
            {
                this._Thickness.SetValue(value);
            }
        }

        [Sort(8)]
        [VCategory("Fog")]
        [DefaultValue(false)]
        [VBindable]
        public bool BillboardMode
        {
            get
            {
                return this._BillboardMode.Value;
            }
            set
            {
                this._BillboardMode.SetValue(value);
            }
        }

        [Sort(11)]
        [VCategory("Translate")]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.02f)]
        [VBindable]
        public float TranslateX
        {
            get
            {
                return this._TranslateX.Value;
            }
            set
            {
                this._TranslateX.SetValue(value);
            }
        }

        [Sort(12)]
        [VCategory("Translate")]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.02f)]
        [VBindable]
        public float TranslateY
        {
            get
            {
                return this._TranslateY.Value;
            }
            set
            {
                this._TranslateY.SetValue(value);
            }
        }

        [Sort(13)]
        [VCategory("Translate")]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.02f)]
        [VBindable]
        public float TranslateZ
        {
            get
            {
                return this._TranslateZ.Value;
            }
            set
            {
                this._TranslateZ.SetValue(value);
            }
        }

        [Sort(21)]
        [VCategory("Rotation")]
        [DefaultValue(1f)]
        [MinMax(float.MinValue, float.MaxValue, 1f)]
        [VBindable]
        public float Inclination
        {
            get
            {
                return this._Inclination.Value;
            }
            set
            {
                this._Inclination.SetValue(value);
            }
        }

        [Sort(22)]
        [VCategory("Rotation")]
        [DefaultValue(1f)]
        [MinMax(float.MinValue, float.MaxValue, 1f)]
        [VBindable]
        public float Azimut
        {
            get
            {
                return this._Azimut.Value;
            }
            set
            {
                this._Azimut.SetValue(value);
            }
        }

        #endregion

        #region CreateProps

        /// <summary>
        /// Builds each backing value in group A with this node as owner and the listed starting
        /// value, and marks it Favored. Deserialize later replaces these objects with the stored
        /// ones.
        /// </summary>
        private void CreateProps()
        {
            this._Color = new VColor(BGroup.A, this, Color.White);
            this._Color.Favored = true;

            this._Alpha = new VSingle(BGroup.A, this, 100f);
            this._Alpha.Favored = true;

            this._Start = new VSingle(BGroup.A, this, 0f);
            this._Start.Favored = true;

            this._End = new VSingle(BGroup.A, this, 50f);
            this._End.Favored = true;

            this._Power = new VSingle(BGroup.A, this, 1f);
            this._Power.Favored = true;

            this._Thickness = new VSingle(BGroup.A, this, 100f);
            this._Thickness.Favored = true;

            this._BillboardMode = new VBoolean(BGroup.A, this, false);
            this._BillboardMode.Favored = true;

            this._TranslateX = new VSingle(BGroup.A, this, 0f);
            this._TranslateX.Favored = true;

            this._TranslateY = new VSingle(BGroup.A, this, 0f);
            this._TranslateY.Favored = true;

            this._TranslateZ = new VSingle(BGroup.A, this, 0f);
            this._TranslateZ.Favored = true;

            this._Inclination = new VSingle(BGroup.A, this, 0f);
            this._Inclination.Favored = true;

            this._Azimut = new VSingle(BGroup.A, this, 0f);
            this._Azimut.Favored = true;


        }
        #endregion

        #region Serialization

        /// <summary>
        /// Writes the base state, then version 2, then the twelve backing values. Deserialize reads
        /// them in exactly this order, so the two methods have to stay in step field by field.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(2);
            serializer.Write(this._Color);
            serializer.Write(this._Alpha);
            serializer.Write(this._Start);
            serializer.Write(this._End);
            serializer.Write(this._Power);
            serializer.Write(this._Thickness);

            serializer.Write(this._BillboardMode);

            serializer.Write(this._TranslateX);
            serializer.Write(this._TranslateY);
            serializer.Write(this._TranslateZ);
            serializer.Write(this._Inclination);
            serializer.Write(this._Azimut);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // The returned version decides below whether the stream carries the five translate and
            // rotation values.
            int version = deserializer.ReadVersion(2);
            // Replaces the backing objects with the stored ones, in the order Serialize wrote
            // them.
            this._Color = (VColor)deserializer.ReadObject();
            this._Alpha = (VSingle)deserializer.ReadObject();
            this._Start = (VSingle)deserializer.ReadObject();
            this._End = (VSingle)deserializer.ReadObject();
            this._Power = (VSingle)deserializer.ReadObject();
            this._Thickness = (VSingle)deserializer.ReadObject();

            this._BillboardMode = (VBoolean)deserializer.ReadObject();

            // Version 2 streams end with the five translate and rotation values. For an older
            // stream they are absent, so the else branch builds them at 0 and Favored, just as
            // CreateProps does.
            if (version >= 2)
            {
                this._TranslateX = (VSingle)deserializer.ReadObject();
                this._TranslateY = (VSingle)deserializer.ReadObject();
                this._TranslateZ = (VSingle)deserializer.ReadObject();
                this._Inclination = (VSingle)deserializer.ReadObject();
                this._Azimut = (VSingle)deserializer.ReadObject();
            }
            else
            {
                this._TranslateX = new VSingle(BGroup.A, this, 0f);
                this._TranslateX.Favored = true;

                this._TranslateY = new VSingle(BGroup.A, this, 0f);
                this._TranslateY.Favored = true;

                this._TranslateZ = new VSingle(BGroup.A, this, 0f);
                this._TranslateZ.Favored = true;

                this._Inclination = new VSingle(BGroup.A, this, 0f);
                this._Inclination.Favored = true;

                this._Azimut = new VSingle(BGroup.A, this, 0f);
                this._Azimut.Favored = true;
            }
        }
        #endregion

        #region ABS
        /// <summary>
        /// When any group A value has changed and render nodes already exist, marks their World
        /// part invalid. Otherwise it does nothing. The incoming groups are returned unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0 &&
                this.absNodes != null)
                this.absNodes.Invalidate(AbsGroup.World);

            return groups;
        }

        /// <summary>
        /// Creates the render-side node that performs the world and fog setup for this node.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Render-side counterpart of GroundFog that acts as its own world provider, forwarding the
        /// IAbsWorld members to World. fogPara is rebuilt from the node's properties on every
        /// Setup. oldFog keeps the device's previous ground fog for Restore, so Setup and Restore
        /// must come in pairs with no second Setup on the same node in between.
        /// </summary>
        internal class ABS : AbsNode, IAbsWorld
        {
            Zalrafen.Kernel.Engine.GfxState.GroundFogPara fogPara;
            Zalrafen.Kernel.Engine.GfxState.GroundFogPara oldFog;

            public ABS(GroundFog mirror) : base(mirror)
            {
            }

            #region IAbsWorld Members
            SlimDX.Matrix IAbsWorld.WorldMatrix { get { return this.World.WorldMatrix; } }

            public GeoSystem GetGeoSystem { get { return this.World.GetGeoSystem; } }
            void IAbsWorld.ApplyWorld(VDevice device)
            {
                this.World.ApplyWorld(device);
            }
            #endregion

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Registers this node as the world source before the fog is installed. Restore
                // reverts it with the matching World.Restore call.
                device.VRS.World.Setup(this);

                // The fog comes from the node's properties: Alpha (percent) is the colour's alpha,
                // Start and End the range, Power the falloff and Thickness (percent) the density.
                var fog = (GroundFog)this.Linkable;
                var color = new Zalrafen.Kernel.Engine.Vector4();
                var value = (SlimDX.Color4)fog.Color;
                // Example: Alpha 40 gives 40 / 100 = 0.4 as the alpha passed with the colour.
                color.Set(ref value, fog.Alpha / 100.0F);
                this.fogPara.color = color.GetColor();
                this.fogPara.start = fog.Start;
                this.fogPara.end = fog.End;
                this.fogPara.falloff = fog.Power;
                // Thickness 100, the default, gives density 1.0, and 50 gives 0.5.
                this.fogPara.density = fog.Thickness / 100.0F;

                // Saves the current ground fog before overwriting it, so Restore can reinstate
                // exactly what was active before this node.
                this.oldFog = device.GfxState.GroundFog;
                device.GfxState.GroundFog = this.fogPara;

                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();

                // Reinstates the ground fog saved by the matching Setup, after the world has been
                // reverted.
                device.GfxState.GroundFog = this.oldFog;
            }
        }

        #endregion

        #region IDoNotOptimize Members

        /// <summary>
        /// Reports rendering as the reason this node is exempt from optimization, since its render
        /// node changes the device's world and fog state.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Rendering;
        }

        #endregion
    }
}
