using System;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Particles
{
	/// <summary>
	/// Defines a 'PgFixedEmitter' class which contains various
	/// emitter settings used by the Particle Module
	/// </summary>
	[MetaData]
	public abstract class PgFixedEmitter : PropertyGroup
	{
		/// <summary>
		/// Each subclass sets EmitterMode and its own fields in the shared SimEmitter. Fields a
		/// subclass does not write keep whatever the struct already held.
		/// </summary>
		internal abstract unsafe void Update(SimEmitter* sim);

		#region Fields
		/// <summary>
		/// Gets a boolean that inidicates if the particle emitter is grouped
		/// </summary>
		public override bool Grouped
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Initilaizes a new instance of the PgFixedEmitter class
		/// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgFixedEmitter(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
		{

		}
		#endregion

		/// <summary>
		/// Saves the data of this emitter along with its version
		/// </summary>
		protected override sealed void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version follows the base data. Deserialize must read in the same order and
			// expect the same version number. Both methods are sealed, so subclasses cannot add
			// data at this level.
			serializer.WriteVersion(0);
		}

		/// <summary>
		/// Deserializes the data of this emitter
		/// </summary>
		protected override sealed void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}

		/// <summary>
		/// Validates the property group
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, 
			ref BGroup groups)
		{
			// A change in group B also raises BGroup.pg for the caller. A change in group A
			// instead invalidates the component's A group.
			if (groups.HasFlag(BGroup.B))
				groups |= BGroup.pg;
			if (groups.HasFlag(BGroup.A))
				Component.Invalidate(BGroup.A);
		}
	}

	/// <summary>
	/// Defines a 'PgFixedEmitterNone' class which contains no emitter settings used by the Particle Module
	/// </summary>
	[MetaData]
	public class PgFixedEmitterNone : PgFixedEmitter
	{
		#region Fields
		/// <summary>
		/// Gets the static name of this emitter
		/// </summary>
		public override string StaticName
		{
			get { return DN; }
		}
		/// <summary>
		/// Gets the display name of this emitter
		/// </summary>
		public override string DisplayName
		{
			get { return DN; }
		}

		/// <summary>
		/// Initilaizes a new instance of the PgFixedEmitterNone class
		/// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgFixedEmitterNone(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{

		}
		#endregion

		internal unsafe override void Update(SimEmitter* sim)
		{
			// Fixed settings: pass mode, no auto kill, restart on reset. This class never writes
			// Trigger or Kill.
			sim->EmitterMode = SimEmitterMode.Pass;
			sim->AutoKill = 0;
			sim->TriggerOnReset = 1;
		}
	}

	/// <summary>
	/// Defines a 'PgFixedEmitterLifetime' class which contains emitter lifetime settings used by the Particle Module
	/// </summary>
	[MetaData]
	public class PgFixedEmitterLifetime : PgFixedEmitter
	{
		#region Fields
		/// <summary>
		/// Gets 'Lifetime' value which indicates how long should the emitter run.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 10, Min = 0, Default = 2f, Step = .1f)]
		protected VSingle Lifetime;

		/// <summary>
		/// Gets 'TriggerOnReset' value which indicates whether the emitter should be started (triggerd) automatically after it has been killed (reset) or not.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 20, Default = true)]
		protected VBoolean TriggerOnReset;

		[OrdinaryMethod]
		protected VMethod Trigger;
		/// <summary>
		/// One-shot request set by OnTrigger and consumed by the next Update. Several triggers
		/// before one Update collapse into a single Trigger = 1.
		/// </summary>
		private bool trigger;

		/// <summary>
		/// Gets the static name of this emitter
		/// </summary>
		public override string StaticName
		{
			get { return DN; }
		}
		/// <summary>
		/// Gets the display name of this emitter
		/// </summary>
		public override string DisplayName
		{
			get { return DN; }
		}

		void OnTrigger(object sender, EventArgs e)
		{
			trigger = true;
		}

		/// <summary>
		/// Initilaizes a new instance of the PgFixedEmitterLifetime class
		/// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgFixedEmitterLifetime(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
			
		}
		#endregion

		internal unsafe override void Update(SimEmitter* sim)
		{
			sim->EmitterMode = SimEmitterMode.Lifetime;
			sim->Lifetime = Lifetime.Value;
			// Booleans go into the native struct as 1 or 0.
			sim->TriggerOnReset = TriggerOnReset.Value ? 1 : 0;

			if (trigger)
			{
				// Update only ever writes 1 here and never resets Trigger to 0. The flag is
				// cleared right after, so each request is delivered once.
				sim->Trigger = 1;
				trigger = false;
			}
		}
	}

	/// <summary>
	/// Defines a 'PgFixedEmitterManualKill' class which contains emitter manual kill settings used by the Particle Module
	/// </summary>
	[MetaData]
	public class PgFixedEmitterManualKill : PgFixedEmitter
	{
		#region Fields
		/// <summary>
		/// Gets 'AutoKill' value, which indicates if the emitter should kill itself automatically when particles are dead or stay alive.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 20, Default = false)]
		protected VBoolean AutoKill;

		/// <summary>
		/// Gets 'TriggerOnReset' value which indicates whether the emitter should be started (triggerd) automatically after it has been killed (reset) or not.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 10, Default = true)]
		protected VBoolean TriggerOnReset;

		[OrdinaryMethod]
		protected VMethod Kill;
		/// <summary>
		/// One-shot kill request, consumed by the next Update like the trigger flag.
		/// </summary>
		private bool kill;

		[OrdinaryMethod]
		protected VMethod Trigger;
		private bool trigger;

		/// <summary>
		/// Gets the static name of this emitter
		/// </summary>
		public override string StaticName
		{
			get { return DN; }
		}
		/// <summary>
		/// Gets the display name of this emitter
		/// </summary>
		public override string DisplayName
		{
			get { return DN; }
		}

		void OnKill(object sender, EventArgs e)
		{
			kill = true;
		}

		void OnTrigger(object sender, EventArgs e)
		{
			trigger = true;
		}

		/// <summary>
		/// Initilaizes a new instance of the PgFixedEmitterManualKill class
		/// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgFixedEmitterManualKill(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{

		}
		#endregion

		internal unsafe override void Update(SimEmitter* sim)
		{
			sim->EmitterMode = SimEmitterMode.Pass;
			sim->AutoKill = AutoKill.Value ? 1 : 0;
			sim->TriggerOnReset = TriggerOnReset.Value ? 1 : 0;

			if (trigger)
			{
				sim->Trigger = 1;
				trigger = false;
			}

			// Kill and Trigger are separate fields, so requests for both raised before one Update
			// reach the struct together.
			if (kill)
			{
				sim->Kill = 1;
				kill = false;
			}
		}
	}

	/// <summary>
	/// Defines a 'PgFixedEmitterForce' class which contains emitter force settings used by the Particle Module
	/// </summary>
	[MetaData]
	public class PgFixedEmitterForce : PgFixedEmitter
	{
		#region Fields
		/// <summary>
		/// Gets 'TriggerOnReset' value which indicates whether the emitter should be started (triggerd) automatically after it has been killed (reset) or not.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 10, Default = true)]
		protected VBoolean TriggerOnReset;

		/// <summary>
		/// Gets 'Force' value which indicates the geometry is the pressure system that is pushing the particles.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 20, Default = 2f, Step = .1f)]
		protected VSingle Force;

		[OrdinaryMethod]
		protected VMethod Trigger;
		private bool trigger;

		/// <summary>
		/// Gets the static name of this emitter
		/// </summary>
		public override string StaticName
		{
			get { return DN; }
		}
		/// <summary>
		/// Gets the display name of this emitter
		/// </summary>
		public override string DisplayName
		{
			get { return DN; }
		}

		void OnTrigger(object sender, EventArgs e)
		{
			trigger = true;
		}

		/// <summary>
		/// Initilaizes a new instance of the PgFixedEmitterForce class
		/// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgFixedEmitterForce(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{

		}
		#endregion

		internal unsafe override void Update(SimEmitter* sim)
		{
			// Force has no Min in its property attribute, so any float, including negative or
			// zero, is passed through.
			sim->EmitterMode = SimEmitterMode.Distance;
			sim->Force = Force.Value;
			sim->TriggerOnReset = TriggerOnReset.Value ? 1 : 0;

			if (trigger)
			{
				sim->Trigger = 1;
				trigger = false;
			}
		}
	}
}
