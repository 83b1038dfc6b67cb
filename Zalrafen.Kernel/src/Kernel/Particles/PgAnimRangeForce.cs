/*
 * Configures a particle force limited by a range, using the same Point mode as the point force but
 * range mode 1. Validate copies the range, the scale-with-range flag, the falloff exponent and
 * Force into inherited fields when group B is flagged. It refreshes the per-particle flag when
 * group A is flagged, then passes on to base.Validate. There is no mode switch here: Force always
 * goes to amplifyForce.
 */
namespace Zalrafen.Kernel.Particles
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Drawing;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    
    
    /// <summary>
    ///  Class - PgAnimRangeForce
    /// </summary>
    [MetaData()]
    public class PgAnimRangeForce : PgAnimForceBase, IDynamicIcon
    {
        
        [OrdinaryProperty(BGroup=BGroup.B, Sort=1, Default=100f, Step=1f, Min=0f, Max=100f, Percentage=true)]
        protected VSingle Amount;
        
        [OrdinaryProperty(BGroup=BGroup.A, Sort=2, Default=false)]
        protected VBoolean PerParticleAmount;        
        
        [OrdinaryProperty(BGroup=BGroup.B, Sort=3, OldNames="Position")]
        [PropertyGroupOption(typeof(PgRefMatrixIdentity), typeof(PgRefMatrixManual), typeof(PgRefMatrixSimpleScale), typeof(PgRefMatrixAnchor), typeof(PgRefMatrixTransform), typeof(PgRefMatrixProperty))]
        protected VGroupProperty<PgRefMatrix> Transform;
        
        /// <summary>
        /// Limited to zero or more by its attribute; it shares Group 1 with ScaleForceWithRange.
        /// </summary>
        [OrdinaryProperty(BGroup=BGroup.B, Sort=11, Group=1, Default=1f, Step=0.01f, Min=0f, Max=Single.MaxValue)]
        protected VSingle Range;
        
        [OrdinaryProperty(BGroup=BGroup.B, Sort=13, Group=1, Default=false)]
        protected VBoolean ScaleForceWithRange;
        
        [OrdinaryProperty(BGroup=BGroup.B, Sort=31, Group=3, Default=1f, Step=0.01f, Min=0f, Max=Single.MaxValue, OldNames="Power")]
        protected VSingle Falloff;
        
        [OrdinaryProperty(BGroup=BGroup.B, Sort=41, Group=4, Default=1f, Step=0.01f)]
        protected VSingle Force;
        
        public override string StaticName
        {
            get
            {
                return DN;
            }
        }
        
        public PgAnimRangeForce(IGroupProperty groupProperty, PropertyGroupPreset preset) : 
                base(groupProperty, preset)
        {            Transform.SelectPreset<PgRefMatrixIdentity>();
        }
        
        /// <summary>
        /// The Point mode matches the point force; RangeMode 1 is what sets this variant apart.
        /// </summary>
        protected override unsafe void UpdateShape(Instance inst)
        {
            inst.Para->Mode = ParaAnimForceMode.Point;
            inst.Para->RangeMode = 1;
        }

        public override void Validate(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.B) == BGroup.B)
            {
                this.amount = this.Amount.Value;
                this.position = this.Transform.Value;
                this.range = this.Range.Value;
                this.scaleForceWithRange = this.ScaleForceWithRange.Value;
                // Clamps the falloff to at least 1E-15 so it never reaches zero or below: a
                // Falloff of 0 becomes 1E-15, while 2.5 passes through unchanged.
                this.falloff = System.Math.Max(1E-15f, this.Falloff.Value);
                // Force is always written to amplifyForce; this class never assigns constantForce.
                this.amplifyForce = this.Force.Value;
            }
            if ((groups & BGroup.A) == BGroup.A)
            {
                this.perParticleAmount = this.PerParticleAmount.Value;
            }
            // Called last, so base.Validate works with the fields refreshed above.
            base.Validate(renderer, device, ref groups);
        }
        
        /// <summary>
        /// Ignores the renderer and returns the provider's icon for this class.
        /// </summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimRangeForce));
        }
    }
}
