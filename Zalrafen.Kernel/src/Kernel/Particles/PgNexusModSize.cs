/*
 * Size nexus module. Validate reads Flags under the A flag, and Amount and the size bounds under
 * the B flag. Init stamps the record as NexusModSize with its flags, and Update copies the amount
 * and bounds each time it runs. Flags reach the record only in Init, so a change to them shows
 * only after the next Init, not after Update.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgNexusModSize : PgNexusMod
	{
		[OrdinaryProperty(Group = 1, BGroup = BGroup.B, Sort = 11, Default = 100f, Min = 0f, Max = 3.4028235E+38f, Step = .1f, Percentage = true)]
		protected VSingle Amount;
		/// <summary>
		/// Amount percentage as a fraction, e.g. 250 becomes 2.5; the bounds below are copied
		/// unscaled.
		/// </summary>
		float amount;

		[OrdinaryProperty(Group = 2, BGroup = BGroup.A, Sort = 13, Default = ParaWriteNexusSizeFlags.Default, PropertyType=typeof(ParaWriteNexusSizeFlags))]
		protected VInt32 Flags;

		[OrdinaryProperty(Group = 2, BGroup = BGroup.B, Sort = 21, Default = 0f, Min = 0f, Max = 3.4028235E+38f, Step = .01f)]
		protected VSingle Min;
		float min;

		[OrdinaryProperty(Group = 2, BGroup = BGroup.B, Sort = 22, Default = .05f, Min = 0f, Max = 3.4028235E+38f, Step = .01f)]
		protected VSingle MinFuzz;
		float minFuzz;

		[OrdinaryProperty(Group = 2, BGroup = BGroup.B, Sort = 23, Default = .1f, Min = 0f, Max = 3.4028235E+38f, Step = .01f)]
		protected VSingle Max;
		float max;

		[OrdinaryProperty(Group = 2, BGroup = BGroup.B, Sort = 24, Default = .05f, Min = 0f, Max = 3.4028235E+38f, Step = .01f)]
		protected VSingle MaxFuzz;
		float maxFuzz;

		ParaWriteNexusModuleFlags modFlags;
		/// <summary>
		/// Set only when the A flag is present, and written by Init alone.
		/// </summary>
		ParaWriteNexusSizeFlags flags;

		/// <summary>
		/// Only StaticName is overridden, so DisplayName stays the base's ErrorMsg.
		/// </summary>
		public override string StaticName { get { return DN; } }

		public PgNexusModSize(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);

			if (groups.HasFlag(BGroup.A))
			{
				flags = (ParaWriteNexusSizeFlags)Flags.Value;
				// Active is set here and never cleared by this class.
				modFlags = ParaWriteNexusModuleFlags.Active;
				groups |= BGroup.pg;
			}
			if (groups.HasFlag(BGroup.B))
			{
				amount = Amount.Value / 100f;

				min = Min.Value;
				minFuzz = MinFuzz.Value;
				max = Max.Value;
				maxFuzz = MaxFuzz.Value;
			}
		}
		unsafe internal override void Init(ParaWriteNexusModule* xmod)
		{
			// Treats xmod as a ParaWriteNexusModSize whose Base field holds the shared header
			// fields.
			var mod = (ParaWriteNexusModSize*)xmod;
			mod->Base.Kind = ParaWriteNexusModuleKind.NexusModSize;
			mod->Base.ModFlags = modFlags;
			mod->Flags = flags;
		}

		unsafe internal override void Update(ParaWriteNexusModule* xmod, ref Matrix44A ms2ws)
		{
			var mod = (ParaWriteNexusModSize*)xmod;
			mod->Base.Amount = amount;
			mod->Min = min;
			mod->MinFuzz = minFuzz;
			mod->Max = max;
			mod->MaxFuzz = maxFuzz;
		}
	}
}
