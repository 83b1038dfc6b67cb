/*
 * Sets up and feeds a particle-stream rotation module in axis mode, driven by editor properties.
 * Init registers an AnimRotate module on the stream and keeps a pointer to its parameter block.
 * Init writes the fixed settings once: per-particle mode, rotation order and Axis mode. Update
 * copies the axis, speed and amount values into the same block, and only does so while changedFlag
 * is set. Init must run first, because Update writes through the pointer that Init stored.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Config;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgAnimRotateAxis: PgParticleModule, IDynamicIcon
    {
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 11, Default = ParaAnimRotationAxisPpa.Off, PropertyType = typeof(ParaAnimRotationAxisPpa))]
        protected VInt32 PerParticleAmount;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 12, Default = ParaAnimRotationOrder.XYZ, PropertyType = typeof(ParaAnimRotationOrder))]
        protected VInt32 Order;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 1, Default = 0.0f, Step = 0.002f)]
        protected VSingle AxisX;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 1, Default = 0.0f, Step = 0.002f)]
        protected VSingle AxisY;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 33, Group = 1, Default = 0.0f, Step = 0.002f)]
        protected VSingle AxisZ;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 41, Group = 1, Default = 0.0f, Step = 0.01f, OldNames="Factor")]
        protected VSingle Speed;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 42, Group = 1, Default = 0.0f, Step = 0.01f, OldNames = "RandomFactor")]
        protected VSingle RandomSpeed;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 43, Group = 1, Default = 100.0f, Percentage=true, Step = 0.1f, OldNames="Bias")]
        protected VSingle Amount;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 44, Group = 1, Default = 0.0f, Percentage=true, Step = 0.1f, OldNames="RandomBias")]
        protected VSingle RandomAmount;

        #region Meta Data

        /// <summary>
        /// Each option takes the value of its matching ParaAnimRotationPpa member, so Init can cast
        /// the stored integer straight to that type; AxisAndAmount uses the EulerAnglesAndAmount
        /// value.
        /// </summary>
        enum ParaAnimRotationAxisPpa
        {
            Off = ParaAnimRotationPpa.Off, 
            AmountOnly = ParaAnimRotationPpa.AmountOnly,
            AxisAndAmount = ParaAnimRotationPpa.EulerAnglesAndAmount, 
        }

        public override String StaticName {
            get { return DN; }
        }

        #endregion

        #region Constructor

        public PgAnimRotateAxis(IGroupProperty groupProperty, PropertyGroupPreset preset): base (groupProperty, preset) {}

        #endregion

        #region Methods

        /// <summary>
        /// Per-stream state: Para points at the parameter block that AddModule handed back, and
        /// Init and Update both write through it.
        /// </summary>
        unsafe class Instance: ParticleModuleInstance
        {
            public unsafe ParaAnimRotate* Para;
        }

        internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			var i = new Instance();
			i.Pg = this;
            // AddModule writes the address of the module's parameter block into data, which is
            // then reinterpreted as a ParaAnimRotate pointer.
            IntPtr data = new IntPtr();
			i.Module = stream.AddModule(ModuleName.AnimRotate, ref data);
            i.Para = (ParaAnimRotate*)data;
            // The stored integer is clamped to 0..2 before the cast, so an out-of-range saved
            // value becomes the nearest end option instead of an undefined enum value.
            i.Para->PerParticleAmount = (ParaAnimRotationPpa)Misc.Clamp(this.PerParticleAmount.Value, 0, 2);
            i.Para->Order = (ParaAnimRotationOrder) this.Order.Value;
            // Update never rewrites PerParticleAmount, Order or Mode, so these keep the values set
            // here for the life of the instance.
            i.Para->Mode = ParaAnimRotationMode.Axis;

			return i;
		}

        internal override unsafe void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            Instance i = geninst as Instance;
            // Skips all writes while nothing has changed, and does nothing when the stream
            // returned no module.
            if (i.Module != null && this.changedFlag)
            {
                Vector3 axis = new Vector3(AxisX.Value, AxisY.Value, AxisZ.Value);
                // Outside AxisAndAmount the axis is reduced to unit length, e.g. (0, 3, 4) becomes
                // (0, 0.6, 0.8); in AxisAndAmount the raw vector is passed on unchanged.
                if (i.Para->PerParticleAmount != ParaAnimRotationPpa.EulerAnglesAndAmount) { axis = axis.NormalizeSafe(); }

                i.Para->Axis.x = axis.x;
                i.Para->Axis.y = axis.y;
                i.Para->Axis.z = axis.z;

                i.Para->Factor = Speed.Value;
                i.Para->RandomFactor = RandomSpeed.Value;
                // Amount is edited as a percentage, so the default 100 gives a Bias of 1.0 and 50
                // gives 0.5.
                i.Para->Bias = this.Amount.Value / 100.0f;
                i.Para->RandomBias = RandomAmount.Value / 100.0f;
            }
        }


        #endregion

        #region IDynamicIcon Members

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimRotateAxis));
        }

        #endregion
    }
}
