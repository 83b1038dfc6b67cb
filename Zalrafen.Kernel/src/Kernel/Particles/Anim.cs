/*
 * Defines three particle-editor modules that expose editable properties and copy their values into
 * a native parameter block for each particle stream they join. Init adds the module to the stream
 * with AddModule and keeps the returned block as a typed pointer in a nested Instance. It also
 * writes the settings that stay fixed for that instance, such as function, operation and attribute
 * selectors. Update must follow Init for the same instance, and it copies the tunable numbers
 * through the pointer only while changedFlag is set. Hide helpers toggle the editor visibility of
 * fields whose meaning depends on another setting, and GetImage returns each class's own icon.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;

using System.Drawing;
using Zalrafen.Kernel.Animation;
using System.Numerics;
using UHVector4 = SharpDX.Half4;
using UHVector2 = SharpDX.Half2;
using UInt32 = System.UInt32;
using Int32 = System.Int32;
using IntPtr = System.IntPtr;

namespace Zalrafen.Kernel.Particles
{
     [MetaData()]
    public unsafe class PgAnimAccelerate : PgParticleModule, IDynamicIcon
    {
         public override string StaticName { get { return DN; } }

        /// <summary>
        /// The editor keeps this between 0 and 100 and shows it as a percentage. Update copies the
        /// value into Para-&gt;Amount unchanged, so 50 in the editor arrives as 50.0f.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Default = 100.0f, Step = 1.0f, Min = 0.0f, Max = 100.0f, Percentage = true)]
        protected VSingle Amount;

        /// <summary>
        /// Read only in Init and stored as 1 or 0. Update never rewrites it, so a change takes
        /// effect only for instances created by a later Init.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 2, Default = false, OldNames = "PerPArticleAmount")]
        protected VBoolean PerParticleAmount;

        /// <summary>
        /// The three force components are written together by Force.Set in the order sideways,
        /// upwards, forward.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 30, Group = 1, Default = 0.0f, Step = 0.01f)]
        protected VSingle ForceSideways;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 1, Default = 0.0f, Step = 0.01f)]
        protected VSingle ForceUpwards;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 1, Default = 0.0f, Step = 0.01f)]
        protected VSingle ForceForward;

        /// <summary>
        /// The editor keeps this between 0 and 1, and Update writes it to the block's Break field.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 35, Default = 0.0f, Step = 0.001f, Min = 0.0f, Max = 1.0f, OldNames = "Break")]
        protected VSingle Brake;

        /// <summary>
        /// Like PerParticleAmount, copied as 1 or 0 only in Init. Through Hide, it also decides
        /// whether the two random fields are shown.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 40, Group = 2, Default = false)]
        protected VBoolean Randomize;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 41, Group = 2, Default = 0.0f, Step = 0.01f)]
        protected VSingle RandomSideways;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 42, Group = 2, Default = 0.0f, Step = 0.01f)]
        protected VSingle RandomUpwards;

        

        /// <summary>
        /// Both random fields start hidden, and Init reveals them through Hide when Randomize is
        /// set.
        /// </summary>
        public PgAnimAccelerate(IGroupProperty groupProperty, PropertyGroupPreset preset)
        : base(groupProperty, preset)
        {
            RandomSideways.Hidden = true;
            RandomUpwards.Hidden = true;
        }

        /// <summary>
        /// Reapplies the constructor's hiding after deserialization, so a loaded module also keeps
        /// both random fields hidden until Init calls Hide.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            RandomSideways.Hidden = true;
            RandomUpwards.Hidden = true;
        }

        /// <summary>
        /// Per-stream state: the base fields Pg and Module, plus the typed pointer to the
        /// accelerate parameter block.
        /// </summary>
        class Instance : ParticleModuleInstance
        {
            public ParaAnimAccelerate* Para;
        }

        internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var inst = new Instance();
            inst.Pg = this;
            IntPtr para;
            // AddModule returns the module handle and, through para, the address of its parameter
            // block. The cast below relies on that block having the ParaAnimAccelerate layout for
            // ModuleName.ANIMACCELERATE.
            inst.Module = stream.AddModule(ModuleName.ANIMACCELERATE, out para);
            inst.Para = (ParaAnimAccelerate*)para;
            
            inst.Para->PerParticleAmount = this.PerParticleAmount.Value ? 1 : 0;
            inst.Para->Randomize= this.Randomize.Value ? 1 : 0;

            // Hide reads Para->Randomize, so it must run after the flags above are written.
            Hide(inst);

            return inst;
        }

        internal override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            // The instance must come from this class's Init, because Update dereferences Para and
            // only Init sets it.
            var inst = geninst as Instance;
            // Nothing is written when the stream has no module or when changedFlag is false.
            if (inst.Module != null && this.changedFlag)
            {
                inst.Para->Amount = this.Amount.Value;

                inst.Para->Force.Set(this.ForceSideways.Value, this.ForceUpwards.Value, this.ForceForward.Value);
                inst.Para->Break = this.Brake.Value;
                // The random values are written even while Randomize is 0 and the fields are
                // hidden.
                inst.Para->Random.Set(this.RandomSideways.Value, this.RandomUpwards.Value);
            }
        }

        void Hide(Instance inst)
        {
            // Compares against RandomSideways only but sets both fields, so the two always share
            // one hidden state. For example, Randomize 1 gives randhide false and both fields
            // become visible.
            bool randhide = inst.Para->Randomize == 0;
            if (this.RandomSideways.Hidden != randhide)
            {
                this.RandomSideways.Hidden = randhide;
                this.RandomUpwards.Hidden = randhide;
                // Only RandomSideways is passed for refresh, and the call is skipped when
                // GLOBALBRIDGE is null.
                Global.GLOBALBRIDGE?.RefreshEditors(this.RandomSideways, false);
            }
        }


        /// <summary>
        /// Ignores renderer and returns the icon registered for this class type.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimAccelerate));
        }
    }
    [MetaData()]
    public unsafe class PgAnimRemap : PgParticleModule, IDynamicIcon
    {
         public override string StaticName { get { return DN; } }

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Group = 1, Default = 100.0f, Step = 1.0f, Min = 0.0f, Max = 100.0f, Percentage = true)]
        protected VSingle Amount;

        /// <summary>
        /// Source attribute choices offered in the editor; the constructor preselects
        /// PgParticleSourceAttrAge.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 10, Group = 2)]
        [PropertyGroupOption(new Type[]
			{
				typeof(PgParticleSourceAttrNull),
				typeof(PgParticleSourceAttrOne),
				typeof(PgParticleSourceAttrAge),
				typeof(PgParticleSourceAttrPath0),
				typeof(PgParticleSourceAttrPath1),
                typeof(PgParticleSourceAttrColor),
				typeof(PgParticleSourceAttrAlpha),
				typeof(PgParticleSourceAttrColorAlpha),
				typeof(PgParticleSourceAttrAmount),
				typeof(PgParticleSourceAttrSizeXYZ),
				typeof(PgParticleSourceAttrSpriteRotation),
                typeof(PgParticleSourceAttrSpeed),
                typeof(PgParticleSourceAttrAnimation),
                typeof(PgParticleSourceAttrObjectId),
				typeof(PgParticleSourceAttrAux0),
				typeof(PgParticleSourceAttrAux1),
				typeof(PgParticleSourceAttrAux2),
				typeof(PgParticleSourceAttrAux3),
				typeof(PgParticleSourceAttrRandom),
                typeof(PgParticleSourceAttrTime),
                typeof(PgParticleSourceAttrPosition),
                typeof(PgParticleSourceAttrConstant),
                typeof(PgParticleSourceAttrPointDist),
                typeof(PgParticleSourceAttrAxisDist),
                typeof(PgParticleSourceAttrPlaneDist),
			}
            )]
        internal VGroupProperty<PgParticleSourceAttr> Source;

        /// <summary>
        /// The input range goes to the block as MapInput0 and MapInput1, and MapOutputMin and
        /// MapOutputMax below go to MapOutput0 and MapOutput1 the same way. Both ranges default to
        /// 0 to 1.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 21, Group = 2, Default = 0.0f, Step = 0.01f)]
        protected VSingle MapInputMin;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Group = 2, Default = 1.0f, Step = 0.01f)]
        protected VSingle MapInputMax;
        
        /// <summary>
        /// Stored as an int and cast to ParaAnimRemapFunction only in Init. Hide uses the value
        /// written there to decide whether Gamma is shown.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 31, Group = 3, Default = ParaAnimRemapFunction.Linear,
        PropertyType = typeof(ParaAnimRemapFunction))]
        protected VInt32 Function;
        /// <summary>
        /// Shown only when Function is GammaColor. Min 0 keeps it non-negative in the editor, and
        /// Update writes it whichever function is chosen.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 3, Default = 1.0f, Step = 0.01f, Min = 0.0f)]
        protected VSingle Gamma;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 41, Group = 4, Default = 0.0f, Step = 0.01f)]
        protected VSingle MapOutputMin;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 42, Group = 4, Default = 1.0f, Step = 0.01f)]
        protected VSingle MapOutputMax;
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 43, Group = 4)]
        [PropertyGroupOption(new Type[]
			{
				typeof(PgParticleDestAttrColor),
				typeof(PgParticleDestAttrAlpha),
				typeof(PgParticleDestAttrColorAlpha),
				typeof(PgParticleDestAttrAmount),
				typeof(PgParticleDestAttrSizeXYZ),
				typeof(PgParticleDestAttrSpriteRotation),
                typeof(PgParticleDestAttrAnimation),
                typeof(PgParticleDestAttrPositionXYZ),
				typeof(PgParticleDestAttrAux0),
				typeof(PgParticleDestAttrAux1),
				typeof(PgParticleDestAttrAux2),
				typeof(PgParticleDestAttrAux3),
			}
            )]
        internal VGroupProperty<PgParticleDestAttr> Target;
        /// <summary>
        /// Cast to DestOp only in Init, so later edits reach the block only through a new Init.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 44, Group = 4, Default = DestOperationEnum.Overwrite,
        PropertyType = typeof(DestOperationEnum))]
        protected VInt32 Operation;
        

        /// <summary>
        /// The presets pick Age as the source and ColorAlpha as the destination.
        /// </summary>
        public PgAnimRemap(IGroupProperty groupProperty, PropertyGroupPreset preset)
        : base(groupProperty, preset)
        {
            Source.SelectPreset<PgParticleSourceAttrAge>(preset);
            Target.SelectPreset<PgParticleDestAttrColorAlpha>(preset);
        }

        class Instance : ParticleModuleInstance
        {
            public ParaAnimRemap* Para;
        }

        internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var inst = new Instance();
            inst.Pg = this;
            IntPtr para;
            inst.Module = stream.AddModule(ModuleName.ANIMREMAP, out para);
            inst.Para = (ParaAnimRemap*)para;

            // Function and Operation are written once here; Update does not refresh them.
            inst.Para->Function = (ParaAnimRemapFunction)this.Function.Value;
            inst.Para->Operation = (DestOp)this.Operation.Value;
            // SetAttr fills both the source selector and its float companion SourceF. If Source is
            // null, the call is skipped and both fields keep their prior contents.
            Source?.Value.SetAttr(out inst.Para->Source, out inst.Para->SourceF);

            // The destination attribute is set only here.
            Target?.Value.SetAttr(out inst.Para->Dest);


            // Must run after Function is written, because Hide reads Para->Function.
            Hide(inst);

            return inst;
        }

        internal override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws , bool matrixchanged)
        {
            var inst = geninst as Instance;
            if (inst.Module != null && this.changedFlag)
            {
                inst.Para->Amount = this.Amount.Value;
                inst.Para->Gamma = this.Gamma.Value;

                inst.Para->MapInput0 = this.MapInputMin.Value;
                inst.Para->MapInput1 = this.MapInputMax.Value;
                inst.Para->MapOutput0 = this.MapOutputMin.Value;
                inst.Para->MapOutput1 = this.MapOutputMax.Value;

                // The selector output goes to a local and is dropped, so Update refreshes only
                // SourceF. Switching the source type therefore needs a new Init.
                SourceAttr src;
                this.Source.Value?.SetAttr(out src, out inst.Para->SourceF);
            }
        }

        void Hide(ParticleModuleInstance geninst)
        {
            var inst = geninst as Instance;
            // hgamma is true for every function except GammaColor. For example, Linear hides Gamma
            // and GammaColor shows it.
            var hgamma = !(inst.Para->Function == ParaAnimRemapFunction.GammaColor);
            if (this.Gamma.Hidden != hgamma)
            {
                this.Gamma.Hidden = hgamma;
                // Editors are refreshed only when the hidden state actually flips.
                Global.GLOBALBRIDGE?.RefreshEditors(this.Gamma, false);
            }
        }
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimRemap));
        }
    }
    [MetaData()]
    public unsafe class PgAnimMath : PgParticleModule, IDynamicIcon
    {
         public override string StaticName { get { return DN; } }

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Default = 100.0f, Step = 1.0f, Min = 0.0f, Max = 100.0f, Percentage = true)]
        protected VSingle Amount;

        /// <summary>
        /// SourceA and SourceB offer the same choices, and the constructor sets both to Age.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 11)]
        [PropertyGroupOption(new Type[]
            {
                typeof(PgParticleSourceAttrNull),
                typeof(PgParticleSourceAttrOne),
                typeof(PgParticleSourceAttrAge),
                typeof(PgParticleSourceAttrPath0),
                typeof(PgParticleSourceAttrPath1),
                typeof(PgParticleSourceAttrColor),
                typeof(PgParticleSourceAttrAlpha),
                typeof(PgParticleSourceAttrColorAlpha),
                typeof(PgParticleSourceAttrAmount),
                typeof(PgParticleSourceAttrSizeXYZ),
                typeof(PgParticleSourceAttrSpriteRotation),
                typeof(PgParticleSourceAttrSpeed),
                typeof(PgParticleSourceAttrAnimation),
                typeof(PgParticleSourceAttrObjectId),
                typeof(PgParticleSourceAttrAux0),
                typeof(PgParticleSourceAttrAux1),
                typeof(PgParticleSourceAttrAux2),
                typeof(PgParticleSourceAttrAux3),
                typeof(PgParticleSourceAttrRandom),
                typeof(PgParticleSourceAttrTime),
                typeof(PgParticleSourceAttrPosition),
                typeof(PgParticleSourceAttrConstant),
                typeof(PgParticleSourceAttrPointDist),
                typeof(PgParticleSourceAttrAxisDist),
                typeof(PgParticleSourceAttrPlaneDist),
            }
            )]
        internal VGroupProperty<PgParticleSourceAttr> SourceA;
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 12)]
        [PropertyGroupOption(new Type[]
            {
                typeof(PgParticleSourceAttrNull),
                typeof(PgParticleSourceAttrOne),
                typeof(PgParticleSourceAttrAge),
                typeof(PgParticleSourceAttrPath0),
                typeof(PgParticleSourceAttrPath1),
                typeof(PgParticleSourceAttrColor),
                typeof(PgParticleSourceAttrAlpha),
                typeof(PgParticleSourceAttrColorAlpha),
                typeof(PgParticleSourceAttrAmount),
                typeof(PgParticleSourceAttrSizeXYZ),
                typeof(PgParticleSourceAttrSpriteRotation),
                typeof(PgParticleSourceAttrSpeed),
                typeof(PgParticleSourceAttrAnimation),
                typeof(PgParticleSourceAttrObjectId),
                typeof(PgParticleSourceAttrAux0),
                typeof(PgParticleSourceAttrAux1),
                typeof(PgParticleSourceAttrAux2),
                typeof(PgParticleSourceAttrAux3),
                typeof(PgParticleSourceAttrRandom),
                typeof(PgParticleSourceAttrTime),
                typeof(PgParticleSourceAttrPosition),
                typeof(PgParticleSourceAttrConstant),
                typeof(PgParticleSourceAttrPointDist),
                typeof(PgParticleSourceAttrAxisDist),
                typeof(PgParticleSourceAttrPlaneDist),
            }
            )]
        internal VGroupProperty<PgParticleSourceAttr> SourceB;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 13)]
        [PropertyGroupOption(new Type[]
			{
				typeof(PgParticleDestAttrColor),
				typeof(PgParticleDestAttrAlpha),
				typeof(PgParticleDestAttrColorAlpha),
				typeof(PgParticleDestAttrAmount),
				typeof(PgParticleDestAttrSizeXYZ),
				typeof(PgParticleDestAttrSpriteRotation),
                typeof(PgParticleDestAttrAnimation),
                typeof(PgParticleDestAttrPositionXYZ),
				typeof(PgParticleDestAttrAux0),
				typeof(PgParticleDestAttrAux1),
				typeof(PgParticleDestAttrAux2),
				typeof(PgParticleDestAttrAux3),
			}
            )]
        internal VGroupProperty<PgParticleDestAttr> Target;
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 21, Default = DestOperationEnum.Overwrite,
        PropertyType = typeof(DestOperationEnum))]
        protected VInt32 Operation;
        /// <summary>
        /// Function, Clamping and Operation are stored as ints, cast to their enums in Init, and
        /// left untouched by Update.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 22, Default = ParaAnimMathFunction.Add,
        PropertyType = typeof(ParaAnimMathFunction))]
        protected VInt32 Function;
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 23, Default = ParaAnimMathClamping.Clamp,
        PropertyType = typeof(ParaAnimMathClamping))]
        protected VInt32 Clamping;


        /// <summary>
        /// The output range is written as MapOutput0 and MapOutput1 on each Update that sees
        /// changedFlag set.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 1, Default = 0.0f, Step = 0.01f)]
        protected VSingle MapOutputMin;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 1, Default = 1.0f, Step = 0.01f)]
        protected VSingle MapOutputMax;
        

        public PgAnimMath(IGroupProperty groupProperty, PropertyGroupPreset preset)
        : base(groupProperty, preset)
        {
            SourceA.SelectPreset<PgParticleSourceAttrAge>(preset);
            SourceB.SelectPreset<PgParticleSourceAttrAge>(preset);
            Target.SelectPreset<PgParticleDestAttrColorAlpha>(preset);
        }

        class Instance : ParticleModuleInstance
        {
            public ParaAnimMath* Para;
        }

        /// <summary>
        /// No visibility toggling happens here; Init only writes settings into the block.
        /// </summary>
        internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var inst = new Instance();
            inst.Pg = this;
            IntPtr para;
            inst.Module = stream.AddModule(ModuleName.ANIMMATH, out para);
            inst.Para = (ParaAnimMath*)para;

            inst.Para->Function= (ParaAnimMathFunction)this.Function.Value;
            inst.Para->Clamping = (ParaAnimMathClamping)this.Clamping.Value;
            inst.Para->Operation = (DestOp)this.Operation.Value;

            // Each source writes its selector and float companion, and a null source property
            // skips its pair.
            SourceA?.Value.SetAttr(out inst.Para->SourceA, out inst.Para->SourceAF);
            SourceB?.Value.SetAttr(out inst.Para->SourceB, out inst.Para->SourceBF);

            Target?.Value.SetAttr(out inst.Para->Dest);


            return inst;
        }

        internal override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            var inst = geninst as Instance;
            if (inst.Module != null && this.changedFlag)
            {
                inst.Para->Amount = this.Amount.Value;
                inst.Para->MapOutput0 = this.MapOutputMin.Value;
                inst.Para->MapOutput1 = this.MapOutputMax.Value;

                // One discarded local serves both calls. As in the remap module, the selectors
                // stay as Init set them, and only SourceAF and SourceBF are refreshed.
                SourceAttr src;
                this.SourceA.Value?.SetAttr(out src, out inst.Para->SourceAF);
                this.SourceB.Value?.SetAttr(out src, out inst.Para->SourceBF);
            }
        }
        /// <summary>
        /// Ignores renderer and returns the icon registered for PgAnimMath.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimMath));
        }
    }
}
