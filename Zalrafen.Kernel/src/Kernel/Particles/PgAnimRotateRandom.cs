/*
 * Sets up a particle-stream rotation module in random mode, where the only tunable value is the
 * amount. Init registers the AnimRotate module, keeps its parameter-block pointer and writes the
 * per-particle flag, order and Random mode once. While changedFlag is set, Update writes only Bias
 * and leaves every other field of the block as it was.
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
    public class PgAnimRotateRandom: PgParticleModule, IDynamicIcon
    {
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 11, Default = false)]
        protected VBoolean PerParticleAmount;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 12, Default = ParaAnimRotationOrder.XYZ, PropertyType = typeof(ParaAnimRotationOrder))]
        protected VInt32 Order;

        /// <summary>
        /// The editor limits Amount to 0..100, and Update clamps it again after conversion.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 43, Group = 1, Default = 100.0f, Min = 0.0f, Max = 100.0f, Step = 0.1f, Percentage=true)]
        protected VSingle Amount;

        #region Meta Data

        public override String StaticName {
            get { return DN; }
        }

        #endregion

        #region Constructor

        public PgAnimRotateRandom(IGroupProperty groupProperty, PropertyGroupPreset preset): base (groupProperty, preset) {}

        #endregion

        #region Methods

        unsafe class Instance: ParticleModuleInstance
        {
            public unsafe ParaAnimRotate* Para;
        }

        internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			var i = new Instance();
			i.Pg = this;
            IntPtr data = new IntPtr();
			i.Module = stream.AddModule(ModuleName.AnimRotate, ref data);
            i.Para = (ParaAnimRotate*)data;
            // A true flag selects AmountOnly and false selects Off.
            i.Para->PerParticleAmount = this.PerParticleAmount.Value ? ParaAnimRotationPpa.AmountOnly : ParaAnimRotationPpa.Off;
            i.Para->Order = (ParaAnimRotationOrder) this.Order.Value;
            // Only Bias is updated after this, so Order and the per-particle flag stay as set
            // here.
            i.Para->Mode = ParaAnimRotationMode.Random;
			return i;
		}

        internal override unsafe void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            Instance i = geninst as Instance;
            if (i.Module != null && this.changedFlag)
            {
                // The percentage becomes a fraction clamped to 0..1, e.g. 50 gives 0.5 and a
                // stored 150 gives 1.5, which is clamped to 1.
                i.Para->Bias = Misc.Clamp(this.Amount.Value / 100.0f, 0, 1);
            }
        }

        #endregion

        #region IDynamicIcon Members

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimRotateRandom));
        }

        #endregion
    }
}
