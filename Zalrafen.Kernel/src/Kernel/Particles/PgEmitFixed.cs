/*
 * Base for emitter modules whose control setting picks a none, lifetime, manual kill or force
 * emitter; it defaults to none and stays hidden in the editor except while simulating.
 */
using System;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public abstract class PgEmitFixed : PgParticleModule
    {
        [OrdinaryProperty(null, BGroup = BGroup.B, Sort = 99)]
        [PropertyGroupOption(new Type[] { typeof(PgFixedEmitterNone), typeof(PgFixedEmitterLifetime), typeof(PgFixedEmitterManualKill), typeof(PgFixedEmitterForce) })]
        internal VGroupProperty<PgFixedEmitter> Control;

        public override ParticleModuleType ModuleType { get { return ParticleModuleType.Emitter; } }

        public PgEmitFixed(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
            Control.SelectPreset<PgFixedEmitterNone>(preset);
            Control.Hidden = true;
        }

        protected override void OnDeserialization(object sender)
        {
            // Restores the hidden state after loading, to match what the constructor sets.
            Control.Hidden = true;
        }

        protected void Hide2(bool inSimulation)
        {
            bool hide = !inSimulation;

            // Editors are refreshed only when visibility actually flips, not on every call.
            if (Control.Hidden != hide)
            {
                Control.Hidden = hide;

                
                Global.GLOBALBRIDGE?.RefreshEditors(Control, false);
            }
        }
    }
}
