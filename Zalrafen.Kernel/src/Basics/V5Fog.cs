/*
 * Defines a scene node that swaps the device's fog state for a linear fog built from its colour,
 * alpha, range, density and thickness settings. The six settings live in bindable value objects in
 * input group A, created by CreateProps and serialized in a fixed order. The fog block is computed
 * only in ValidateComponent2, when group A changes, and cached in a field. SetupAbs then saves the
 * device's current fog and installs the cached block, and RestoreAbs puts the saved fog back.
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
    

    [MetaData]
    public class V5Fog : VSingleLinkable, IDoNotOptimize
    {
        #region Fields

        protected VColor _Color = null;
        protected VSingle _Alpha = null;
        protected VSingle _Start = null;
        protected VSingle _End = null;
        protected VSingle _Power = null;
        protected VSingle _Thickness = null;
        

        /// <summary>
        /// Cached fog block, filled by ValidateComponent2 and installed by SetupAbs. A property
        /// change reaches the device only after the next validation of group A.
        /// </summary>
        FogPara fogPara;
        /// <summary>
        /// Holds the device fog that was active before SetupAbs, for RestoreAbs. It is a single
        /// field, so SetupAbs and RestoreAbs must alternate.
        /// </summary>
        FogPara oldFog;

        #endregion
        
        /// <summary>
        /// CreateProps places every backing value in group A, the only group ValidateComponent2
        /// acts on.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A; } }

        public V5Fog(VSite site, string name)
            : base(site, name)
        {
            // Creates the backing values that every property accessor dereferences.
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
        /// A percent. ValidateComponent2 divides it by 100 to get the fog colour's w component, so
        /// 75 becomes 0.75.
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

        /// <summary>
        /// Sent unchanged into the fog block as density.
        /// </summary>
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
        /// A percent that becomes thickness / 100 in the fog block, so the default 100 gives 1.0.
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
        #endregion

        #region CreateProps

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
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Writes version 1 and the six backing values in the order Deserialize reads them back.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(this._Color);
            serializer.Write(this._Alpha);
            serializer.Write(this._Start);
            serializer.Write(this._End);
            serializer.Write(this._Power);
            serializer.Write(this._Thickness);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            int version = deserializer.ReadVersion(1);
            // Every stream carries all six values, read back in the order Serialize wrote them,
            // replacing the objects made by CreateProps.
            this._Color = (VColor)deserializer.ReadObject();
            this._Alpha = (VSingle)deserializer.ReadObject();
            this._Start = (VSingle)deserializer.ReadObject();
            this._End = (VSingle)deserializer.ReadObject();
            this._Power = (VSingle)deserializer.ReadObject();
            this._Thickness = (VSingle)deserializer.ReadObject();
        }
        #endregion

        #region Set/Restore

        /// <summary>
        /// Rebuilds the cached fog block only when group A has changed. Other group bits have no
        /// effect, and groups is returned unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                Vector4 vColor = new Vector4();

                // Alpha
                float alpha = this.Alpha / 100.0F;
                // Set Color
                SlimDX.Color4 value = (SlimDX.Color4)Color;
                // Loads the colour into vColor. Its w is then overwritten by the Alpha setting, so
                // the colour's own alpha does not reach the fog.
                vColor.Set(ref value);
                // Set Alpha
                vColor.w = alpha;

                // Marks the fog as custom and linear, with Start and End as the near and far
                // distances. The defaults give near 0 and far 50.
                this.fogPara.enable = Zalrafen.Kernel.Engine.LegacyFogEnable.Custom;
                this.fogPara.legacyMode = Zalrafen.Kernel.Engine.LegacyFogMode.Linear;
                this.fogPara.color = vColor.GetColor();
                this.fogPara.near = this.Start;
                this.fogPara.far = this.End;
                this.fogPara.density = this.Power;
                this.fogPara.thickness = this.Thickness / 100.0F;
            }
            return groups;
        }

        /// <summary>
        /// Saves the device's fog and installs the block cached by the last validation, then
        /// returns true.
        /// </summary>
        public override bool SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            this.oldFog = device.GfxState.Fog;
            device.GfxState.Fog = this.fogPara;
            return true;
        }

        public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            // Reinstates the fog saved by the preceding SetupAbs.
            device.GfxState.Fog = this.oldFog;
        }
        #endregion
        
        #region IDoNotOptimize Members

        /// <summary>
        /// Reports rendering as the reason this node is exempt from optimization, since SetupAbs
        /// and RestoreAbs change the device's fog state.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Rendering;
        }

        #endregion
    }
}
