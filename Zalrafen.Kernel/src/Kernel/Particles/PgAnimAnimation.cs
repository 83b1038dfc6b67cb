
/*
 * Configures one native AnimAnimation particle module per stream from editable properties. Init
 * registers the module with the stream through AddModule and keeps a pointer to its parameter
 * block. It then writes the settings that stay fixed for the instance: the operation, the loop
 * flag, and the source and destination attribute codes. Update recopies Amount, the Base, Speed
 * and Time values with their random spreads, and the source's float part into that same block
 * whenever changedFlag is set. Init must come first, because Update casts the instance it receives
 * to the private Instance type and dereferences its Para pointer.
 */
namespace Zalrafen.Kernel.Particles
{
    using System;

    [Zalrafen.Kernel.MetaData]
    public class PgAnimAnimation : PgParticleModule, Zalrafen.Kernel.CModel.IDynamicIcon
    {
        /// <summary>
        /// Edited within 0 to 100 with a default of 100, and copied to Para.Amount on each Update
        /// pass without rescaling.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 1, Default = 100.0f, Step = 1.0f, Min = 0.0f, Max = 100.0f, Percentage = true)]
        protected CModel.VSingle Amount;

        /// <summary>
        /// Only these source attribute types can be chosen. The selected one fills both the Source
        /// code and the SourceF floats in Init, and only SourceF afterwards.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 21 ),
        CModel.PropertyGroupOption( typeof( PgParticleSourceAttrNull ),
                                    typeof( PgParticleSourceAttrOne ),
                                    typeof( PgParticleSourceAttrAge ),
                                    typeof( PgParticleSourceAttrPath0 ),
                                    typeof( PgParticleSourceAttrPath1 ),
                                    typeof( PgParticleSourceAttrColor ),
                                    typeof( PgParticleSourceAttrAlpha ),
                                    typeof( PgParticleSourceAttrColorAlpha ),
                                    typeof( PgParticleSourceAttrAmount ),
                                    typeof( PgParticleSourceAttrSizeXYZ ),
                                    typeof( PgParticleSourceAttrSpriteRotation ),
                                    typeof( PgParticleSourceAttrSpeed ),
                                    typeof( PgParticleSourceAttrAnimation ),
                                    typeof( PgParticleSourceAttrObjectId ),
                                    typeof( PgParticleSourceAttrAux0 ),
                                    typeof( PgParticleSourceAttrAux1 ),
                                    typeof( PgParticleSourceAttrAux2 ),
                                    typeof( PgParticleSourceAttrAux3 ),
                                    typeof( PgParticleSourceAttrRandom ),
                                    typeof( PgParticleSourceAttrTime ),
                                    typeof( PgParticleSourceAttrPosition ),
                                    typeof( PgParticleSourceAttrConstant ),
                                    typeof( PgParticleSourceAttrPointDist ),
                                    typeof( PgParticleSourceAttrAxisDist ),
                                    typeof( PgParticleSourceAttrPlaneDist )
                                    )]
        internal CModel.VGroupProperty<PgParticleSourceAttr> Source;

        /// <summary>
        /// The chosen destination attribute is written to Para.Dest once, in Init, so a new choice
        /// reaches an existing instance only when Init runs again.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 22 ),
        CModel.PropertyGroupOption( typeof( PgParticleDestAttrColor ),
                                    typeof( PgParticleDestAttrAlpha ),
                                    typeof( PgParticleDestAttrColorAlpha ),
                                    typeof( PgParticleDestAttrAmount ),
                                    typeof( PgParticleDestAttrSizeXYZ ),
                                    typeof( PgParticleDestAttrSpriteRotation ),
                                    typeof( PgParticleDestAttrAnimation ),
                                    typeof( PgParticleDestAttrPositionXYZ ),
                                    typeof( PgParticleDestAttrAux0 ),
                                    typeof( PgParticleDestAttrAux1 ),
                                    typeof( PgParticleDestAttrAux2 ),
                                    typeof( PgParticleDestAttrAux3 )
                                    )]
        internal CModel.VGroupProperty<PgParticleDestAttr> Target;

        /// <summary>
        /// Held as an int and cast to DestOp when Init writes it; Overwrite is the default.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 23, Default = DestOperationEnum.Overwrite, PropertyType = typeof( DestOperationEnum ) )]
        protected CModel.VInt32 Operation;
        
        /// <summary>
        /// Base and BaseRandom share Group 1, as Speed and SpeedRandom share Group 2 and the Time
        /// values share Group 3. Each value and its random spread go to separate fields, such as
        /// Base and BaseRand.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 30, Group = 1, Default = 0.0f, Step = 0.002f )]
        protected CModel.VSingle Base;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 31, Group = 1, Default = 0.0f, Step = 0.002f )]
        protected CModel.VSingle BaseRandom;


        [CModel.OrdinaryProperty(BGroup = CModel.BGroup.B, Sort = 40, Group = 2, Default = 0.0f, Step = 0.002f, Initial = 1.0f)]
        protected CModel.VSingle Speed;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 41, Group = 2, Default = 0.0f, Step = 0.002f )]
        protected CModel.VSingle SpeedRandom;


        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 50, Group = 3, Default = 0.0f, Step = 0.002f, Initial = 1.0f )]
        protected CModel.VSingle Time;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 51, Group = 3, Default = 0.0f, Step = 0.002f )]
        protected CModel.VSingle TimeRandom;

        /// <summary>
        /// Turned into 1 or 0 for Para.LoopTime, and only in Init.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 52, Group = 3, Default = true )]
        protected CModel.VBoolean LoopTime;


        public override string StaticName { get { return DN; } }
        /// <summary>
        /// Picks the default options for both attribute groups: the age source and the color-alpha
        /// destination, each resolved through the passed preset.
        /// </summary>
        public PgAnimAnimation( Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset )
            : base( groupProperty, preset )
        {
            Source.SelectPreset<PgParticleSourceAttrAge>( preset );
            Target.SelectPreset<PgParticleDestAttrColorAlpha>( preset );
        }

        /// <summary>
        /// Every later write through Para lands directly in the parameter block that AddModule
        /// returned through ptr. Operation, LoopTime and the attribute codes are written only here,
        /// so changes to them reach the module only when Init runs again.
        /// </summary>
        unsafe internal override ParticleModuleInstance Init( ParticleStream stream, Gfx.VRenderer renderer, Gfx.VDevice device )
        {
            Instance inst = new Instance();
            inst.Pg = this;
            IntPtr ptr;
            inst.Module = stream.AddModule( ModuleName.AnimAnimation, out ptr );
            inst.Para = (ParaAnimAnimation*)ptr;

            (*inst.Para).Operation = (DestOp)Operation.Value;
            
            (*inst.Para).LoopTime = LoopTime.Value?1:0;


            // A null Source or Target leaves the matching fields as AddModule returned them.
            if( Source.Value != null )
                Source.Value.SetAttr( out (*inst.Para).Source, out (*inst.Para).SourceF );

            if( Target.Value != null )
                Target.Value.SetAttr( out (*inst.Para).Dest );

            return inst;
        }

        /// <summary>
        /// Copies only when Module is non-null and changedFlag is set. ms2ws and matrixchanged are
        /// not used by this module.
        /// </summary>
        unsafe internal override void Update( ParticleModuleInstance geninst, ref Engine.Matrix44A ms2ws, bool matrixchanged )
        {
            var inst = geninst as Instance;
            if( inst.Module != null && changedFlag )
            {
                (*inst.Para).Amount = Amount.Value;
                (*inst.Para).Base = Base.Value;
                (*inst.Para).BaseRand = BaseRandom.Value;
                (*inst.Para).Speed = Speed.Value;
                (*inst.Para).SpeedRand = SpeedRandom.Value;
                (*inst.Para).Time = Time.Value;
                (*inst.Para).TimeRand = TimeRandom.Value;

                // SetAttr also yields the attribute code, which goes into this discarded local.
                // The code written by Init therefore stays in place, and only SourceF is
                // refreshed.
                SourceAttr sa;
                if( Source.Value != null )
                    Source.Value.SetAttr( out sa, out (*inst.Para).SourceF );
            }
        }

        /// <summary>
        /// Per-stream state: the inherited Pg and Module fields plus the pointer into this module's
        /// parameter block.
        /// </summary>
        private class Instance : ParticleModuleInstance
        {
            unsafe public ParaAnimAnimation* Para;
        }


        /// <summary>
        /// Returns the fixed class icon, so the image does not depend on the current settings.
        /// </summary>
        public System.Drawing.Image GetImage( CModel.IClassIconProvider classIconProvider, Gfx.VRenderer renderer )
        {
            return classIconProvider.GetClassIcon( typeof( PgAnimAnimation ) );
        }
    }
}
