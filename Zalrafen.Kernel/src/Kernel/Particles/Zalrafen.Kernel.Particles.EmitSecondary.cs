/*
 * Secondary particle emitter module that pushes its edited settings into a native
 * ParaEmitSecondary parameter block held by the particle stream. Init registers the module with
 * the stream and keeps the returned block pointer in a per-stream Instance. AfterInit then records
 * whether the module runs in simulation and hides the random-lifetime property when it does not.
 * Update rewrites the whole block whenever a property or the matrix changed, converting percentage
 * properties to fractions on the way. AllLinkNames adds this emitter's link name to a shared list
 * while the module is enabled.
 */
using static System.Math;

using System.Collections.Generic;

using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Particles
{
	using SINGLE = System.Single;
	
	
	[Zalrafen.Kernel.MetaData]
	public unsafe class PgEmitSecondary : PgParticleModule, Zalrafen.Kernel.CModel.IDynamicIcon
	{
		/// <summary>
		/// This percentage is limited to 0..100 and reaches Para-&gt;Amount unconverted, unlike
		/// RandomLifetime and OriginalSpeed, which Update divides by 100.
		/// </summary>
		[Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 1, Default = 100.0f, Step = 1.0f, Min = 0f, Max = 100f, Percentage = true)]
        protected Zalrafen.Kernel.CModel.VSingle	Amount;

        /// <summary>
        /// Written to the block only in Init, as 1 or 0, so a change reaches the native side only
        /// when a new instance is created.
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.A, Sort = 2, Default = false)]
        protected Zalrafen.Kernel.CModel.VBoolean	PerParticleAmount;

        /// <summary>
        /// This is the name that AllLinkNames reports; the designer edits it with a stream-name
        /// type editor.
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.A, Sort = 3, Default = "LinkName")]
        [System.ComponentModel.Editor(@"Zalrafen.Designer.ParticleStreamNameTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        protected Zalrafen.Kernel.CModel.VString	LinkName;

        /// <summary>
        /// The three Translate values are copied together into Para-&gt;Pos as the emission offset.
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 5, Group = 1, Default = 0f, Step = 0.01f)]
        protected Zalrafen.Kernel.CModel.VSingle	TranslateX;

        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 6, Group = 1, Default = 0f, Step = 0.01f)]
        protected Zalrafen.Kernel.CModel.VSingle	TranslateY;

        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 7, Group = 1, Default = 0f, Step = 0.01f)]
        protected Zalrafen.Kernel.CModel.VSingle	TranslateZ;

        /// <summary>
        /// The three RandomPos values are copied as one vector into Para-&gt;RandomPos.
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 10, Group = 2, Default = 0f, Step = 0.01f)]
        protected Zalrafen.Kernel.CModel.VSingle	RandomPosX;

        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 11, Group = 2, Default = 0f, Step = 0.01f, Initial = 1f)]
        protected Zalrafen.Kernel.CModel.VSingle	RandomPosY;

        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 12, Group = 2, Default = 0f, Step = 0.01f)]
        protected Zalrafen.Kernel.CModel.VSingle	RandomPosZ;
		
		/// <summary>
		/// Serves as the property type for both RandomPosShape and RandomSpeedShape.
		/// </summary>
		enum Shape
		{ 
			Box,
			Sphere,
			Bubble, 
		}
		
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.A, Sort = 13, Group = 2, PropertyType = typeof(Shape), Default = Shape.Sphere)]
        protected Zalrafen.Kernel.CModel.VInt32 RandomPosShape;

        /// <summary>
        /// The Speed values are copied as one vector into Para-&gt;Speed.
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 20, Group = 3, Default = 0f, Step = 0.01f)]
        protected Zalrafen.Kernel.CModel.VSingle	SpeedX;

        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 21, Group = 3, Default = 0f, Step = 0.01f)]
        protected Zalrafen.Kernel.CModel.VSingle	SpeedY;

        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 22, Group = 3, Default = 0f, Step = 0.01f)]
        protected Zalrafen.Kernel.CModel.VSingle	SpeedZ;
		
		/// <summary>
		/// The per-axis random speeds have a minimum of 0, and Update adds RandomSpeedAll to each
		/// of them before writing Para-&gt;RandomSpeed.
		/// </summary>
		[Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 30, Group = 4, Default = 0f, Step = 0.01f, Min = 0f)]
        protected Zalrafen.Kernel.CModel.VSingle	RandomSpeedX;

        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 31, Group = 4, Default = 0f, Step = 0.01f, Min = 0f)]
        protected Zalrafen.Kernel.CModel.VSingle	RandomSpeedY;

        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 32, Group = 4, Default = 0f, Step = 0.01f, Min = 0f)]
        protected Zalrafen.Kernel.CModel.VSingle	RandomSpeedZ;
	
		
        /// <summary>
        /// Added to every axis in Update. For example, X = 0.1 with All = 0.2 and Y, Z at 0 gives a
        /// random speed of (0.3, 0.2, 0.2).
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 33, Group = 4, Default = 0f, Step = 0.01f, Min = 0f, Initial = 0.2f)]
        protected Zalrafen.Kernel.CModel.VSingle	RandomSpeedAll;
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.A, Sort = 34, Group = 4, PropertyType = typeof(Shape), Default = Shape.Sphere)]
        protected Zalrafen.Kernel.CModel.VInt32 RandomSpeedShape;

        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.A, Sort = 35, Group = 4, Default = false)]
        protected Zalrafen.Kernel.CModel.VBoolean	SameRandom;
		
		enum ForwardFromEnum
		{
			Speed,
			Link,
		}
		[Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.A, Sort = 36, Group = 4, PropertyType = typeof(ForwardFromEnum), Default = ForwardFromEnum.Speed)]
		protected Zalrafen.Kernel.CModel.VInt32	ForwardFrom;
		
		
		/// <summary>
		/// A percentage with no min or max: Update divides it by 100, so 50 becomes 0.5, and
		/// negative or over-100 values pass through unchanged.
		/// </summary>
		[Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 40, Group = 5, Default = 0f, Step = 1.0f, Percentage = true)]
        protected Zalrafen.Kernel.CModel.VSingle	OriginalSpeed;
		
		
		[Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 41, Group = 5, Default = 100f, Step = 10f, Min = 0f)]
        protected Zalrafen.Kernel.CModel.VSingle	Rate;

        /// <summary>
        /// Edited as a float but truncated to int in Update, so 2.7 becomes 2.
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 42, Group = 5, Default = 0f, Step = 1.0f, Min = 0f)]
        protected Zalrafen.Kernel.CModel.VSingle	Burst;

        /// <summary>
        /// Copied unchanged into Para-&gt;Lifetime.
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 43, Group = 5, Default = 2f, Step = 0.01f, Min = 0f)]
        protected Zalrafen.Kernel.CModel.VSingle	Lifetime;

        /// <summary>
        /// A 0..100 percentage sent to LifetimeRand as a 0..1 fraction, so 25 becomes 0.25. Hide
        /// conceals it in the editor when the module is not in simulation.
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 44, Group = 5, Default = 0f, Step = 1.0f, Min = 0f, Max=100f, Percentage=true)]
        protected Zalrafen.Kernel.CModel.VSingle	RandomLifetime;
		
		[Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 45, Group = 5, Default = 0f, Step = 0.002f, Min = 0f, Max=1.0f)]
        protected Zalrafen.Kernel.CModel.VSingle	Jitter;
		

        /// <summary>
        /// An integer in 0..31, copied unchanged to Para-&gt;LimitRandom.
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 46, Group = 5, Default = 31, Min = 0, Max=31)]
        protected Zalrafen.Kernel.CModel.VInt32	LimitRandom;

        /// <summary>
        /// Copied unchanged into Para-&gt;BaseSeed.
        /// </summary>
        [Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 47, Group = 5, Default = 0)]
        protected Zalrafen.Kernel.CModel.VInt32	RandomSeed;
		

		
		
		public override ParticleModuleType ModuleType { get { return ParticleModuleType.Emitter; } }
		
		public override string StaticName { get { return DN; } }
		
		/// <summary>
		/// Per-stream state. Para points at the parameter block that AddModule returned, and every
		/// write in Update goes through it. InSimulation is filled in by AfterInit.
		/// </summary>
		class Instance : ParticleModuleInstance
		{
			public ParaEmitSecondary* Para;
			public bool InSimulation;
		}


		
		
		public PgEmitSecondary(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset) :
		base(groupProperty, preset) 
		{

		}

		
		/// <summary>
		/// Registers an EmitSecondary module with the stream and keeps the pointer to its parameter
		/// block. Only PerParticleAmount is written here; the other fields wait for Update.
		/// </summary>
		internal override ParticleModuleInstance Init(ParticleStream stream, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device)
		{
			var inst = new Instance() { Pg = this };

			System.IntPtr par;
			inst.Module = stream.AddModule(ModuleName.EmitSecondary, out par);
			inst.Para = (ParaEmitSecondary*)par;
			inst.Para->PerParticleAmount = PerParticleAmount.Value ? 1 : 0;
			return inst;
		}

		internal override void AfterInit(ParticleModuleInstance geninst)
		{
			// The as-cast gives null for any instance type other than Instance, and the next line
			// would then throw.
			var inst = (geninst as Instance); 
			
			// Any non-zero Simulation value counts as running in simulation.
			inst.InSimulation = inst.Pg.ModuleInfo.Simulation != 0;

			// Hide reads InSimulation, so it must run after the line above.
			Hide(inst);
		}
		
		
		internal override void Update(ParticleModuleInstance geninst, ref Zalrafen.Kernel.Engine.Matrix44A ms2ws, bool matrixchanged)
		{
			var inst = (geninst as Instance); 
			
			// Skipped while no module was obtained. Otherwise the whole block is rewritten when
			// changedFlag or matrixchanged is set, not only the fields that changed.
			if (inst.Module != null && (changedFlag || matrixchanged))
			{
				inst.Para->Pos.Set(TranslateX.Value, TranslateY.Value, TranslateZ.Value);
				inst.Para->RandomPos.Set(RandomPosX.Value, RandomPosY.Value, RandomPosZ.Value);

				inst.Para->Speed.Set(SpeedX.Value, SpeedY.Value, SpeedZ.Value);
				var randomAll = RandomSpeedAll.Value;
				inst.Para->RandomSpeed.Set(RandomSpeedX.Value + randomAll, RandomSpeedY.Value + randomAll, RandomSpeedZ.Value + randomAll);
				
				inst.Para->Rate = Rate.Value;
				inst.Para->Burst = (int)Burst.Value;
				inst.Para->Lifetime = Lifetime.Value;
				inst.Para->Jitter = Jitter.Value;
				inst.Para->LimitRandom = LimitRandom.Value;
				inst.Para->BaseSeed = RandomSeed.Value;
				// Percentage to fraction: 25 becomes 0.25.
				inst.Para->LifetimeRand = RandomLifetime.Value / 100.0f;
				
				inst.Para->Amount = Amount.Value;
			
				// The same percentage-to-fraction step: 100 becomes 1.0.
				inst.Para->OriginalSpeed = OriginalSpeed.Value / 100.0f;
			}
		}

		
		
		/// <summary>
		/// Hides RandomLifetime outside simulation and shows it inside. The editor refresh runs
		/// only when Hidden actually flips, and ?. skips it when no global bridge is set.
		/// </summary>
		void Hide(Instance inst)
		{
			var hide = !inst.InSimulation;
			if (RandomLifetime.Hidden != hide)
			{
				RandomLifetime.Hidden = hide;
				Zalrafen.Kernel.Global.GLOBALBRIDGE?.RefreshEditors(RandomLifetime, false);
			}


		}
		
		
		/// <summary>
		/// Returns the icon that the provider holds for the PgEmitSecondary type.
		/// </summary>
		public System.Drawing.Image GetImage(Zalrafen.Kernel.CModel.IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgEmitSecondary));
		}
		
		/// <summary>
		/// Appends the name only when the module is enabled and the name is non-null. An empty
		/// string is still added, and duplicates already in the list are not filtered.
		/// </summary>
		internal override void AllLinkNames(List<string> names)
		{
			var name = LinkName.Value;
			if (IsEnabled && name != null)
				names.Add(name);
		}
		
		
	}
}
