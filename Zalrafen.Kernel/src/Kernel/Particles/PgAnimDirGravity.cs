/*
 * Registers a gravity particle module on a stream and feeds it a gravity vector and a strength
 * percentage. Init adds the module and keeps a pointer to its native parameter block in a private
 * Instance. Update writes the current property values through that pointer, so Init must run first
 * for the same instance.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgAnimDirGravity : PgParticleModule, IDynamicIcon
    {
        #region Member

        /// <summary>
        /// Edited as a percentage from 0 to 100, defaulting to 100; Update copies the value into
        /// the parameter block unchanged.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Step = 1f, Min = 0, Max = 100, Default = 100f, Percentage = true)]
        protected VSingle Amount;
        [OrdinaryProperty(BGroup = BGroup.B, Group = 1, Sort = 30, Default = 0f, Step = 0.001f)]
        protected VSingle GravityX;
        [OrdinaryProperty(BGroup = BGroup.B, Group = 1, Sort = 31, Default = 0f, Step = 0.001f)]
        protected VSingle GravityY;
        [OrdinaryProperty(BGroup = BGroup.B, Group = 1, Sort = 32, Default = 0f, Step = 0.001f)]
        protected VSingle GravityZ;

        #endregion

        #region OVERRIDES for Name (DS, DN)

        public override string StaticName => DN;

        #endregion

        #region Constructor

        public PgAnimDirGravity(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        { }

        #endregion

        #region Module Implementation

        internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var geninst = new Instance(); geninst.Pg = this;
            IntPtr mp;
            geninst.Module = stream.AddModule(ModuleName.GravityAnim, out mp);
            // The raw pointer from AddModule is read as the gravity parameter layout, and Update
            // writes through it.
            geninst.Para = (ParaAnimDirGravity*)mp;
            return geninst;
        }

        internal override unsafe void Update(ParticleModuleInstance geninst, ref Zalrafen.Kernel.Engine.Matrix44A ms2ws, bool matrixchanged)
        {
            // geninst must be the Instance made by Init; any other type gives null here and the
            // next line throws.
            Instance inst = geninst as Instance;
            if (inst.Module != null)
            {
                // Values are copied only when changedFlag is set, so an unchanged module leaves
                // the native block as it was.
                if (changedFlag)
                {
                    // ms2ws and matrixchanged are not used, so gravity is written as entered, with
                    // no matrix transform.
                    inst.Para->Gravity.Set(GravityX.Value, GravityY.Value, GravityZ.Value);
                    inst.Para->Amount = Amount.Value;
                }
            }
        }

        #endregion

        private class Instance : ParticleModuleInstance
        {
            public unsafe ParaAnimDirGravity* Para;
        }

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimDirGravity));
        }
    }
}
