/*
 * Random nexus module. Validate turns its Amount and Probability percentages into fractions and
 * takes its Seed. Init stamps the record as NexusModRandom with the active flag, and Update copies
 * the three values into the record.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgNexusModRandom : PgNexusMod
	{
		[OrdinaryProperty(Group = 1, BGroup = BGroup.B, Sort = 11, Default = 100f, Min = 0f, Max = 3.4028235E+38f, Step = .1f, Percentage = true)]
		protected VSingle Amount;
		/// <summary>
		/// Amount percentage as a fraction, e.g. 100 becomes 1.0.
		/// </summary>
		float amount;

		[OrdinaryProperty(Group = 2, BGroup = BGroup.B, Sort = 21, Default = 1f, Min = 0f, Max = 100f, Step = .1f, Percentage = true, OldNames="Propability")]
		protected VSingle Probability;
		/// <summary>
		/// Also a fraction, so the default of 1 percent becomes 0.01.
		/// </summary>
		float probability;

		[OrdinaryProperty(Group = 2, BGroup = BGroup.B, Sort = 22, Default = 0, Min = 0, Max = (int)UInt16.MaxValue, Step = 1)]
		protected VInt32 Seed;
		/// <summary>
		/// Taken from Seed, whose property range of 0 to 65535 keeps the uint cast non-negative.
		/// </summary>
		uint seed;

		ParaWriteNexusModuleFlags modFlags;

		/// <summary>
		/// Returns DN instead of ErrorMsg, so a set ErrorMsg still raises ErrorState but is not
		/// shown as the name.
		/// </summary>
		public override string DisplayName { get { return DN; } }
		public override string StaticName { get { return DN; } }

		public PgNexusModRandom(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);

			if (groups.HasFlag(BGroup.A))
			{
				modFlags = ParaWriteNexusModuleFlags.Active;
				groups |= BGroup.pg;
			}
			if (groups.HasFlag(BGroup.B))
			{
				amount = Amount.Value / 100f;
				probability = Probability.Value / 100f;
				seed = (uint)Seed.Value;
			}
		}
		unsafe internal override void Init(ParaWriteNexusModule* xmod)
		{
			var mod = (ParaWriteNexusModRandom*)xmod;
			mod->Base.Kind = ParaWriteNexusModuleKind.NexusModRandom;
			mod->Base.ModFlags = modFlags;
		}

		unsafe internal override void Update(ParaWriteNexusModule* xmod, ref Matrix44A ms2ws)
		{
			var mod = (ParaWriteNexusModRandom*)xmod;
			mod->Base.Amount = amount;
			mod->Probability = probability;
			mod->Seed = seed;
		}	
	}
}
