/*
 * Sets up and feeds a particle-stream rotation module in Euler-angle mode from editor properties.
 * Init adds an AnimRotate module to the stream, keeps a pointer to its parameter block and writes
 * the per-particle flag, rotation order and Euler mode once. Update then writes the three angles,
 * speed and amount into that block, but only while changedFlag is set. Only Init assigns the
 * pointer, so Update depends on Init having run for the same instance.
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
    public class PgAnimRotateEuler: PgParticleModule, IDynamicIcon
    {
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 11, Default = ParaAnimRotationEulerPpa.Off, PropertyType=typeof(ParaAnimRotationEulerPpa))]
        protected VInt32 PerParticleAmount;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 12, Default = ParaAnimRotationOrder.XYZ, PropertyType = typeof(ParaAnimRotationOrder))]
        protected VInt32 Order;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 1, Default = 0.0f, Step = 1.0f)]
        protected VSingle RotateX;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 1, Default = 0.0f, Step = 1.0f)]
        protected VSingle RotateY;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 33, Group = 1, Default = 0.0f, Step = 1.0f)]
        protected VSingle RotateZ;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 41, Group = 1, Default = 0.0f, Step = 0.01f, OldNames="Factor")]
        protected VSingle Speed;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 42, Group = 1, Default = 0.0f, Step = 0.01f, OldNames = "RandomFactor")]
        protected VSingle RandomSpeed;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 43, Group = 1, Default = 100.0f, Step = 0.1f, Percentage=true, OldNames="Bias")]
        protected VSingle Amount;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 44, Group = 1, Default = 0.0f, Step = 0.1f, Percentage=true, OldNames="RandomBias")]
        protected VSingle RandomAmount;

        #region Meta Data

        /// <summary>
        /// Only two choices are offered; On takes the AmountOnly value of ParaAnimRotationPpa, so
        /// this module never selects EulerAnglesAndAmount.
        /// </summary>
        enum ParaAnimRotationEulerPpa
        {
            Off = ParaAnimRotationPpa.Off, 
            On = ParaAnimRotationPpa.AmountOnly,
        }

        public override String StaticName {
            get { return DN; }
        }

        #endregion

        #region Constructor

        public PgAnimRotateEuler(IGroupProperty groupProperty, PropertyGroupPreset preset): base (groupProperty, preset) {}

        #endregion

        #region Methods

        /// <summary>
        /// Holds the parameter-block pointer that Init obtains and Update writes through.
        /// </summary>
        unsafe class Instance: ParticleModuleInstance
        {
            public unsafe ParaAnimRotate* Para;
        }

        internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			var i = new Instance();
			i.Pg = this;
            IntPtr data = new IntPtr();
			// AddModule fills data with the address of the module's parameters, which are then
			// accessed as a ParaAnimRotate.
			i.Module = stream.AddModule(ModuleName.AnimRotate, ref data);
            i.Para = (ParaAnimRotate*)data;
            // Any nonzero stored value maps to AmountOnly and zero maps to Off; no other member of
            // ParaAnimRotationPpa is reachable.
            i.Para->PerParticleAmount = this.PerParticleAmount.Value != 0 ? ParaAnimRotationPpa.AmountOnly : ParaAnimRotationPpa.Off;
            i.Para->Order = (ParaAnimRotationOrder) this.Order.Value;
            // Mode and Order are written only here, so later edits to Order do not reach the block
            // through Update.
            i.Para->Mode = ParaAnimRotationMode.Euler;
			return i;
		}

        internal override unsafe void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            Instance i = geninst as Instance;
            // Writes happen only when the properties were marked changed and the stream returned a
            // module.
            if (i.Module != null && this.changedFlag)
            {
                // Each angle is divided by 360, so a RotateX of 90 is stored as 0.25 and 360 as
                // 1.0.
                i.Para->EulerAngles.x = RotateX.Value / 360.0f;
                i.Para->EulerAngles.y = RotateY.Value / 360.0f;
                i.Para->EulerAngles.z = RotateZ.Value / 360.0f;

                i.Para->Factor = Speed.Value;
                i.Para->RandomFactor = RandomSpeed.Value;
                // Percent to fraction: the default Amount of 100 gives a Bias of 1.0.
                i.Para->Bias = this.Amount.Value / 100.0f;
                i.Para->RandomBias = RandomAmount.Value / 100.0f;
            }
        }

        #endregion

        #region IDynamicIcon Members

        /// <summary>
        /// Returns the fixed class icon for this type; the renderer argument does not affect the
        /// result.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimRotateEuler));
        }

        #endregion
    }
}
