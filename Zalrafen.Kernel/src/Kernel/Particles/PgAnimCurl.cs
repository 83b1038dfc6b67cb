/*
 * Exposes curl-animation settings as editable properties and copies them into a native parameter
 * block owned by a particle stream. Init registers an AnimCurl module on the stream, keeps the
 * returned block pointer in a per-stream Instance, and writes Octaves and PerParticleAmount once.
 * Update then rewrites the remaining fields, but only when changedFlag is set, folding each "All"
 * value into its three axis values. Init has to run first, because Update dereferences the pointer
 * Init stored.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using System.Reflection;

namespace Zalrafen.Kernel.Particles
{
    /// <summary>
    /// Of the edited fields, only Octaves and PerParticleAmount are read in Init; every other field
    /// is read in Update.
    /// </summary>
    [MetaData]
    public class PgAnimCurl : PgParticleModule, IDynamicIcon
    {
        #region protected VSingle Amount

        /// <summary>
        /// Gets or sets the Amount  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Default = (Single)100, Step = (Single)1, Min = 0f, Max = 100f, Percentage = true)]
        protected VSingle Amount;

        #endregion

        #region protected VBoolean PerParticleAmount

        /// <summary>
        /// Gets or sets the PerParticleAmount  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 2, Default = false)]
        protected VBoolean PerParticleAmount;

        #endregion

        #region protected VSingle ScaleX

        /// <summary>
        /// Gets or sets the ScaleX  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 10, Group = 1, Default = (Single)1, Step = 0.01f)]
        protected VSingle ScaleX;

        #endregion

        #region protected VSingle ScaleY

        /// <summary>
        /// Gets or sets the ScaleY  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 11, Group = 1, Default = (Single)1, Step = 0.01f)]
        protected VSingle ScaleY;

        #endregion

        #region protected VSingle ScaleZ

        /// <summary>
        /// Gets or sets the ScaleZ  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 12, Group = 1, Default = (Single)1, Step = 0.01f)]
        protected VSingle ScaleZ;

        #endregion

        #region protected VSingle ScaleAll

        /// <summary>
        /// Gets or sets the ScaleAll  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 13, Group = 1, Default = (Single)1, Step = 0.01f)]
        protected VSingle ScaleAll;

        #endregion

        #region protected VSingle RotateX

        /// <summary>
        /// Gets or sets the RotateX  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 20, Group = 2, Initial = (Single)0, Step = 0.01f, Default = (Single)0)]
        protected VSingle RotateX;

        #endregion

        #region protected VSingle RotateY

        /// <summary>
        /// Gets or sets the RotateY  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 21, Group = 2, Initial = (Single)0, Step = 0.01f, Default = (Single)0)]
        protected VSingle RotateY;

        #endregion

        #region protected VSingle RotateZ

        /// <summary>
        /// Gets or sets the RotateZ  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Group = 2, Initial = (Single)0, Step = 0.01f, Default = (Single)0)]
        protected VSingle RotateZ;

        #endregion

        #region protected VSingle TranslateX

        /// <summary>
        /// Gets or sets the TranslateX  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 30, Group = 3, Default = (Single)0, Step = 0.1f)]
        protected VSingle TranslateX;

        #endregion

        #region protected VSingle TranslateY

        /// <summary>
        /// Gets or sets the TranslateY  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 3, Default = (Single)0, Step = 0.1f)]
        protected VSingle TranslateY;

        #endregion

        #region protected VSingle TranslateZ

        /// <summary>
        /// Gets or sets the TranslateZ  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 3, Default = (Single)0, Step = 0.1f)]
        protected VSingle TranslateZ;

        #endregion

        #region protected VSingle TranslateAll

        /// <summary>
        /// Gets or sets the TranslateAll  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 33, Group = 3, Default = (Single)0, Step = 0.1f)]
        protected VSingle TranslateAll;

        #endregion

        #region protected VSingle SpeedX

        /// <summary>
        /// Gets or sets the SpeedX  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 40, Group = 4, Default = (Single)1, Step = 0.01f)]
        protected VSingle SpeedX;

        #endregion

        #region protected VSingle SpeedY

        /// <summary>
        /// Gets or sets the SpeedY  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 41, Group = 4, Default = (Single)1, Step = 0.01f)]
        protected VSingle SpeedY;

        #endregion

        #region protected VSingle SpeedZ

        /// <summary>
        /// Gets or sets the SpeedZ  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 42, Group = 4, Default = (Single)1, Step = 0.01f)]
        protected VSingle SpeedZ;

        #endregion

        #region protected VSingle SpeedAll

        /// <summary>
        /// Gets or sets the SpeedAll  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 43, Group = 4, Default = (Single)1, Step = 0.01f)]
        protected VSingle SpeedAll;

        #endregion

        #region protected VSingle Phase

        /// <summary>
        /// Gets or sets the Phase  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 50, Default = (Single)0, Step = (Single).001)]
        protected VSingle Phase;

        #endregion

        #region protected VSingle Falloff

        /// <summary>
        /// Gets or sets the Falloff  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 51, Default = (Single).5, Step = (Single).01, Min = 0f, Max = 1f)]
        protected VSingle Falloff;

        #endregion

        #region protected VInt32 Octaves

        /// <summary>
        /// Gets or sets the Octaves  
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 52, Default = 1, Min = 1, Max = 16)]
        protected VInt32 Octaves;

        #endregion

        #region Class Definitions and Constructor

        public override string StaticName
        {
            get { return DN; }
        }

        /// <summary>
        /// Both arguments go straight to the base class, and the module keeps no other state of its
        /// own.
        /// </summary>
        public PgAnimCurl(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            // empty
        }

        #endregion

        #region Instance

        /// <summary>
        /// Builds the per-stream state that Update later receives as geninst, tying this settings
        /// object to one native module.
        /// </summary>
        internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            Instance i = new Instance();
            i.Pg = this;

            IntPtr pPara;
            // AddModule returns the module handle and also hands back the address of that module's
            // parameter block through pPara.
            i.Module = stream.AddModule(ModuleName.AnimCurl, out pPara);
            // Casting the address to ParaAnimCurl* lets later steps write fields directly into the
            // block the stream holds, with no copying step.
            i.Para = (ParaAnimCurl*)pPara.ToPointer();

            // Init is the only place these two values are written, because Update never sets them.
            i.Para->Octaves = Octaves.Value;
            // The boolean is stored as the number 1 or 0.
            i.Para->PerParticleAmount = PerParticleAmount.Value ? 1 : 0;

            // Update casts this object back to Instance, so the Para pointer set here is the one
            // it writes through.
            return i;
        }
        internal override unsafe void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            var i = geninst as Instance;
            // With a null Module the block is never written, even when settings have changed.
            if (i.Module != null)
            {
                // When changedFlag is not set, nothing is written, and the block keeps whatever
                // values it last received.
                if (this.changedFlag)
                {
                    // ScaleAll scales all three axes at once; for example, ScaleX 2 with ScaleAll
                    // 0.5 gives an X scale of 1.
                    var scaleall = ScaleAll.Value;
                    i.Para->Scale.Set(ScaleX.Value * scaleall, ScaleY.Value * scaleall, ScaleZ.Value * scaleall);
                    // The rotation values are copied as they are, with no combined "All" term.
                    i.Para->Rotate.Set(RotateX.Value, RotateY.Value, RotateZ.Value);
                    // TranslateAll is added rather than multiplied; for example, TranslateX 1 with
                    // TranslateAll 0.5 gives 1.5, and with every default of 0 the result is 0.
                    var translateall = TranslateAll.Value;
                    i.Para->Translate.Set(TranslateX.Value + translateall, TranslateY.Value + translateall, TranslateZ.Value + translateall);

                    // The Speed values fill the Amplitude field, and SpeedAll multiplies each
                    // axis; for example, SpeedY 2 with SpeedAll 3 gives 6.
                    var speedall = SpeedAll.Value;
                    i.Para->Amplitude.Set(SpeedX.Value * speedall, SpeedY.Value * speedall, SpeedZ.Value * speedall);
                    // Amount is copied without dividing by 100, so the block receives a value in
                    // the range 0 to 100.
                    i.Para->Amount = Amount.Value;
                    // Phase is copied unchanged, with no wrapping or clamping applied here.
                    i.Para->Phase = Phase.Value;

                    // Falloff is copied as edited, and its attribute limits it to the range 0 to
                    // 1.
                    i.Para->Falloff = Falloff.Value;
                }
            }
        }

        /// <summary>
        /// The icon is looked up by this class's type alone, so it does not change with any
        /// property value.
        /// </summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimCurl));
        }


	    /// <summary>
	    /// Holds the per-stream state: the Module inherited from ParticleModuleInstance plus the
	    /// pointer to that module's parameter block.
	    /// </summary>
	    class Instance : ParticleModuleInstance
        {
            /// <summary>
            /// Set once in Init and written through in every Update that sees changedFlag.
            /// </summary>
            public unsafe ParaAnimCurl* Para;
        }

        #endregion
    }
}
