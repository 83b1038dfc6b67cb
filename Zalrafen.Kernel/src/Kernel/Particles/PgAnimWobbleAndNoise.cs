/*
 * Two particle modules, a wobble and a noise animation, register a native module on a particle
 * stream and fill its parameter block through an unsafe pointer from the values of their editor
 * properties. Init adds the module, keeps the typed pointer in a private Instance object and
 * writes the settings that are set only once. Update later rewrites the numeric settings, but only
 * when the instance has a module and the inherited changedFlag is set. Init must run before
 * Update, because Update dereferences the pointer that Init stored. Both classes give their own
 * class icon as their image.
 */
namespace Zalrafen.Kernel.Particles
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.Engine;
    using Zalrafen.Kernel.Gfx;

	/// <summary>
	/// Each protected field is an editor property described by its attribute; Update merges each
	/// per-axis value with its matching All value before writing it to the block.
	/// </summary>
	[MetaData]
	public class PgAnimWobble : PgParticleModule, IDynamicIcon
	{

        /// <summary>
        /// Amount is edited as a percentage from 0 to 100 but is copied to Para-&gt;Amount
        /// unscaled, so 50 percent arrives as 50, not 0.5.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Default = 100f, Percentage = true, Step = 1f, Min = 0f, Max = 100f)]
        protected VSingle Amount;
        
        /// <summary>
        /// PerParticleAmount and Target are read only in Init, so a later change to either is not
        /// passed on by Update.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 2, Default = false)]
        protected VBoolean PerParticleAmount;

	    /// <summary>
	    /// Target is kept as an integer and cast to ParaAnimWobbleTarget when Init writes it.
	    /// </summary>
	    [OrdinaryProperty(BGroup = BGroup.A, Default = ParaAnimWobbleTarget.Position, PropertyType = typeof (ParaAnimWobbleTarget), Sort = 3)]
        protected VInt32 Target;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.1f, Sort = 10, Group = 1)]
        protected VSingle ScaleX;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.1f, Sort = 11, Group = 1)]
        protected VSingle ScaleY;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.1f, Sort = 12, Group = 1)]
        protected VSingle ScaleZ;

        /// <summary>
        /// ScaleAll multiplies each axis scale: ScaleX 2 with ScaleAll 0.5 gives 1 on X.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.1f, Sort = 13, Group = 1)]
        protected VSingle ScaleAll;

        /// <summary>
        /// Rotations are divided by 360 in Update, so the Initial value of 55 arrives as about
        /// 0.153.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Initial = 55f, Step = 1f, Sort = 20, Group = 2)]
        protected VSingle RotateX;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Initial = 73f, Step = 1f, Sort = 21, Group = 2)]
        protected VSingle RotateY;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Initial = 34f, Step = 1f, Sort = 22, Group = 2)]
        protected VSingle RotateZ;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Step = 0.01f, Sort = 30, Group = 3)]
        protected VSingle TranslateX;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Step = 0.01f, Sort = 31, Group = 3)]
        protected VSingle TranslateY;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Step = 0.01f, Sort = 32, Group = 3)]
        protected VSingle TranslateZ;

        /// <summary>
        /// TranslateAll is added to each axis rather than multiplied: TranslateX 0.1 with
        /// TranslateAll 0.2 gives 0.3.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Step = 0.01f, Sort = 33, Group = 3)]
        protected VSingle TranslateAll;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.01f, Sort = 40, Group = 4)]
        protected VSingle AmplitudeX;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.01f, Sort = 41, Group = 4)]
        protected VSingle AmplitudeY;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.01f, Sort = 42, Group = 4)]
        protected VSingle AmplitudeZ;

        /// <summary>
        /// AmplitudeAll multiplies each axis amplitude the same way ScaleAll multiplies the scales.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.01f, Sort = 43, Group = 4)]
        protected VSingle AmplitudeAll;


        public override string StaticName { get { return DN; } }


		public PgAnimWobble(IGroupProperty groupProperty, PropertyGroupPreset preset) 
			: base(groupProperty, preset)
		{}

		/// <summary>
		/// Builds the per-stream instance, links it back to this module through Pg and writes the
		/// settings that Update does not touch.
		/// </summary>
		unsafe internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			Instance i = new Instance();
			i.Pg = this;

            IntPtr ptr = IntPtr.Zero;
			// AddModule fills ptr with the address of the parameter block; every later write goes
			// through this pointer, so it relies on ptr having been set.
			i.Module = stream.AddModule(ModuleName.Zalrafen_AnimWobble, ref ptr);
			i.Para = (ParaAnimWobble*) ptr;

			// The native block takes the flag as an int, 1 for true and 0 for false.
			i.Para->PerParticleAmount = (PerParticleAmount.Value) ? 1 : 0;
			i.Para->Target = (ParaAnimWobbleTarget) Target.Value;

			return i;
		}

        /// <summary>
        /// geninst must be the Instance that this class's Init returned; the as cast yields null
        /// for any other type.
        /// </summary>
        unsafe internal override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
		{
			Instance i = geninst as Instance;
			// When either condition fails, nothing is written and the block keeps the values it
			// already holds.
			if (i.Module != null && changedFlag)
			{
                var scale = ScaleAll.Value;
				i.Para->Scale.Set(ScaleX.Value * scale, ScaleY.Value * scale, ScaleZ.Value * scale);

                // Rotation is written as a fraction of 360: 180 becomes 0.5.
                i.Para->Rotate.Set(RotateX.Value  / 360f, RotateY.Value / 360f, RotateZ.Value / 360f);
                var tscale = TranslateAll.Value;
                i.Para->Translate.Set(TranslateX.Value + tscale, TranslateY.Value + tscale, TranslateZ.Value + tscale);
                var ascale = AmplitudeAll.Value;
                i.Para->Amplitude.Set(AmplitudeX.Value * ascale, AmplitudeY.Value * ascale, AmplitudeZ.Value * ascale);
                
                i.Para->Amount = Amount.Value;
			}
		}

		#region IDynamicIcon Members

		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
            return classIconProvider.GetClassIcon(typeof(PgAnimWobble));
		}

		#endregion

		private class Instance : ParticleModuleInstance
        {
            public unsafe ParaAnimWobble* Para;
        }
	}
    /// <summary>
    /// The noise module has the same property layout as the wobble module, plus Phase, Falloff,
    /// Octaves, ThreeD and Absolute.
    /// </summary>
    [MetaData]
    public class PgAnimNoise : PgParticleModule, IDynamicIcon
    {

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Default = 100f, Percentage = true, Step = 1f, Min = 0f, Max = 100f)]
        protected VSingle Amount;
        
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 2, Default = false)]
        protected VBoolean PerParticleAmount;

        [OrdinaryProperty(BGroup = BGroup.A, Default = ParaAnimNoiseTarget.Position, PropertyType = typeof(ParaAnimNoiseTarget), Sort = 3)]
        protected VInt32 Target;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.1f, Sort = 10, Group = 1)]
        protected VSingle ScaleX;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.1f, Sort = 11, Group = 1)]
        protected VSingle ScaleY;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.1f, Sort = 12, Group = 1)]
        protected VSingle ScaleZ;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.1f, Sort = 13, Group = 1)]
        protected VSingle ScaleAll;

        /// <summary>
        /// Unlike the wobble module, these rotations are passed on without division by 360, so the
        /// Initial value of 0.2 arrives as 0.2.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Initial = .2f, Step = 0.01f, Sort = 20, Group = 2)]
        protected VSingle RotateX;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Initial = .3f, Step = 0.01f, Sort = 21, Group = 2)]
        protected VSingle RotateY;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Initial = .4f, Step = 0.01f, Sort = 22, Group = 2)]
        protected VSingle RotateZ;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Step = 0.01f, Sort = 30, Group = 3)]
        protected VSingle TranslateX;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Step = 0.01f, Sort = 31, Group = 3)]
        protected VSingle TranslateY;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Step = 0.01f, Sort = 32, Group = 3)]
        protected VSingle TranslateZ;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Step = 0.01f, Sort = 33, Group = 3)]
        protected VSingle TranslateAll;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.01f, Sort = 40, Group = 4)]
        protected VSingle AmplitudeX;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.01f, Sort = 41, Group = 4)]
        protected VSingle AmplitudeY;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.01f, Sort = 42, Group = 4)]
        protected VSingle AmplitudeZ;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.01f, Sort = 43, Group = 4)]
        protected VSingle AmplitudeAll;

        /// <summary>
        /// Phase and Falloff are written on every Update that runs; Falloff is limited to the range
        /// 0 to 1.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Default = 0f, Step = 0.001f, Sort = 50)]
        protected VSingle Phase;

        [OrdinaryProperty(BGroup = BGroup.B, Default = 1f, Step = 0.001f, Min = 0f, Max = 1f, Sort = 51)]
        protected VSingle Falloff;

        /// <summary>
        /// Octaves runs from 1 to 16 and, like ThreeD and Absolute, is read only in Init.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Default = 1, Min = 1, Max = 16, Sort = 52)]
        protected VInt32 Octaves;

        [OrdinaryProperty(BGroup = BGroup.A, Default = true, Sort = 54)]
        protected VBoolean ThreeD;

        [OrdinaryProperty(BGroup = BGroup.A, Default = false, Sort = 55)]
        protected VBoolean Absolute;


        public override string StaticName { get { return DN; } }


        public PgAnimNoise(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        { }

        unsafe internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            Instance i = new Instance();
            i.Pg = this;

            IntPtr ptr = IntPtr.Zero;
            i.Module = stream.AddModule(ModuleName.Zalrafen_AnimNoise, ref ptr);
            i.Para = (ParaAnimNoise*)ptr;

            // Octaves and the two flags are written once here; ThreeD and Absolute are stored as 1
            // or 0.
            i.Para->Octaves = Octaves.Value;
            i.Para->FlagThreeD = ThreeD.Value ? 1 : 0;
            i.Para->FlagAbs = Absolute.Value ? 1 : 0;
            i.Para->PerParticleAmount = (PerParticleAmount.Value) ? 1 : 0;
            i.Para->Target = (ParaAnimNoiseTarget)Target.Value;
            return i;
        }

        unsafe internal override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            Instance i = geninst as Instance;
            if (i.Module != null && changedFlag)
            {
                var scale = ScaleAll.Value;
                i.Para->Scale.Set(ScaleX.Value * scale, ScaleY.Value * scale, ScaleZ.Value * scale);
                // Rotation values are copied unchanged.
                i.Para->Rotate.Set(RotateX.Value, RotateY.Value, RotateZ.Value);
                var tscale = TranslateAll.Value;
                i.Para->Translate.Set(TranslateX.Value + tscale, TranslateY.Value + tscale, TranslateZ.Value + tscale);
                var ascale = AmplitudeAll.Value;
                i.Para->Amplitude.Set(AmplitudeX.Value * ascale, AmplitudeY.Value * ascale, AmplitudeZ.Value * ascale);

                i.Para->Amount = Amount.Value;
                // Phase and Falloff are copied unchanged next to the transform values.
                i.Para->Phase = Phase.Value;
                i.Para->Falloff = Falloff.Value;
            }
        }

        #region IDynamicIcon Members

        /// <summary>
        /// The renderer argument is not used; the image is the class icon of PgAnimNoise.
        /// </summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimNoise));
        }

        #endregion

        /// <summary>
        /// Para is the typed view of the block address that AddModule gave in Init.
        /// </summary>
        private class Instance : ParticleModuleInstance
        {
            public unsafe ParaAnimNoise* Para;
        }
    }
}
