/*
 * Configures a point-shaped particle force whose strength follows one of five distance laws chosen
 * by Mode. Each editable property carries attribute metadata such as group, default and limits.
 * Validate copies the current property values into inherited fields, but only for the property
 * groups flagged in its groups argument, and then passes on to base.Validate. UpdateShape writes
 * the Point mode and range mode 0 into the instance's native parameter block.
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
    ///  Class - PgAnimPointForce
    /// </summary>
    [MetaData()]
    public class PgAnimPointForce : PgAnimForceBase, IDynamicIcon
    {
        
        /// <summary>
        /// Chooses how Validate turns Force into a falloff exponent plus an amplified or constant
        /// force; the chosen value is stored as an int in Mode.
        /// </summary>
        public enum PointForceMode : int
        {
            
            Squared = 0,
            
            Linear = 1,
            
            Constant = 2,
            
            Inverse = 3,

            InverseSquare = 4
        }
        
        /// <summary>
        /// A percentage from 0 to 100 with default 100, copied unchanged into amount.
        /// </summary>
        [OrdinaryProperty(BGroup=BGroup.B, Sort=1, Default=100f, Step=1f, Min=0f, Max=100f, Percentage=true)]
        protected VSingle Amount;
        
        /// <summary>
        /// Belongs to group A, so it is refreshed separately from the B-group values.
        /// </summary>
        [OrdinaryProperty(BGroup=BGroup.A, Sort=2, Default=false)]
        protected VBoolean PerParticleAmount;        
        
        [OrdinaryProperty(BGroup=BGroup.B, Sort=3, OldNames="Position")]
        [PropertyGroupOption(typeof(PgRefMatrixIdentity), typeof(PgRefMatrixManual), typeof(PgRefMatrixSimpleScale), typeof(PgRefMatrixAnchor), typeof(PgRefMatrixTransform), typeof(PgRefMatrixProperty))]
        protected VGroupProperty<PgRefMatrix> Transform;
        
        [OrdinaryProperty(BGroup=BGroup.B, Sort=23, Group=2, Default=0.0f, Step=0.001f, Min=0f, Max=Single.MaxValue)]
        protected VSingle MinimumDistance;
        
        [OrdinaryProperty(BGroup=BGroup.B, Sort=41, Group=4, Default=1f, Step=0.01f)]
        protected VSingle Force;
        
        [OrdinaryProperty(BGroup=BGroup.B, Sort=40, PropertyType=typeof(PointForceMode), Default=PointForceMode.Squared)]
        protected VInt32 Mode;
        
        public override string StaticName
        {
            get
            {
                return DN;
            }
        }
        
        /// <summary>
        /// Writes through the pointer into the instance's parameter block; the range force writes
        /// the same Point mode with RangeMode 1, so RangeMode 0 is what marks this variant.
        /// </summary>
        protected override unsafe void UpdateShape(Instance inst)
        {
            inst.Para->Mode = ParaAnimForceMode.Point;
            inst.Para->RangeMode = 0;
        }
        
        /// <summary>
        /// Starts Transform on the identity matrix preset; the other presets named in the attribute
        /// remain selectable.
        /// </summary>
        public PgAnimPointForce(IGroupProperty groupProperty, PropertyGroupPreset preset) : 
                base(groupProperty, preset)
        {            Transform.SelectPreset<PgRefMatrixIdentity>();
        }

        public override void Validate(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, ref BGroup groups)
        {
            // Bit test on the flags: only when B is set are the B-group properties re-read, so a
            // call carrying only A leaves amount, transform and force settings as they were.
            if ((groups & BGroup.B) == BGroup.B)
            {
                this.amount = this.Amount.Value;
                this.position = this.Transform.Value;
                this.minimumDistance = this.MinimumDistance.Value;
                float force = this.Force.Value;
                // Each mode sets a falloff exponent and puts Force into either amplifyForce or
                // constantForce, setting the other to zero. Example: Force 3 with InverseSquare
                // gives falloff -2, amplifyForce 3 and constantForce 0.
                switch (((PointForceMode)(this.Mode.Value)))
                {
                    case PointForceMode.Inverse:
                        this.falloff = -1f;
                        this.amplifyForce = force;
                        this.constantForce = 0f;
                        break;
                    case PointForceMode.InverseSquare:
                        this.falloff = -2f;
                        this.amplifyForce = force;
                        this.constantForce = 0f;
                        break;
                    case PointForceMode.Linear:
                        this.falloff = 1f;
                        this.amplifyForce = force;
                        this.constantForce = 0f;
                        break;
                    // Any Mode value outside the enum lands here together with Constant: falloff
                    // 1, amplifyForce 0, and the whole Force in constantForce.
                    case PointForceMode.Constant:
                    default:
                        this.falloff = 1f;
                        this.amplifyForce = 0f;
                        this.constantForce = force;
                        break;
                    case PointForceMode.Squared:
                        this.falloff = 2f;
                        this.amplifyForce = force;
                        this.constantForce = 0f;
                        break;
                }
            }
            if ((groups & BGroup.A) == BGroup.A)
            {
                this.perParticleAmount = this.PerParticleAmount.Value;
            }
            // Runs after this class has updated its own fields, so base.Validate works with the
            // new values.
            base.Validate(renderer, device, ref groups);
        }
        
        /// <summary>
        /// Ignores the renderer and returns the provider's icon for this class.
        /// </summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimPointForce));
        }
    }
}
