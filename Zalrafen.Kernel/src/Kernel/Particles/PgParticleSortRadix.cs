/*
 * Configures radix sorting for sprite and chunk particle writers. Validate packs the three group A
 * properties into one SortFlags value, and each Modify overload writes the radix algorithm and
 * that value into its parameter block.
 */
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Particles {
	[MetaData]
	public class PgParticleSortRadix : PgParticleSort {
		private enum SortByEnum { Depth, Distance, Age }
		private enum SortPrecisionEnum { _5bit, _10bit, _15bit, _20bit, _24bit }

		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 11, Default = SortPrecisionEnum._15bit, PropertyType = typeof(SortPrecisionEnum))]
		protected VInt32 SortPrecision;
		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 12, Default = SortByEnum.Depth, PropertyType = typeof(SortByEnum))]
		protected VInt32 SortBy;
		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 13, Default = false)]
		protected VBoolean Reverse;

		public override string DisplayName => DN;
		public override string StaticName => DN;

		public PgParticleSortRadix(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups) {
			base.Validate(renderer, device, ref groups);

			if (groups.HasFlag(BGroup.A)) {
				// The precision index plus one, clamped to 1–5, fills the low bits, and the sort
				// key, clamped to 0–2, starts at bit 12. For example, _15bit (index 2) with
				// Distance (1) gives 3 | 1<<12.
				sortFlags = (SortFlags)(Engine.Misc.Clamp(SortPrecision.Value + 1, 1, 5));
				sortFlags |= (SortFlags)(Engine.Misc.Clamp(SortBy.Value, 0, 2) << 12);
				if (Reverse.Value)
					sortFlags |= SortFlags.Reverse;
			}
		}

		SortFlags sortFlags = SortFlags.Precision15 | SortFlags.DepthSort;

		internal override unsafe void Modify(ParaWriteSprite* sprite) {
			sprite->Sort = SortAlgo.Radix;
			sprite->SortFlags = sortFlags;
		}

		internal override unsafe void Modify(ParaWriteChunk* sprite) {
			sprite->Sort = SortAlgo.Radix;
			sprite->SortFlags = sortFlags;
		}

	}
}
