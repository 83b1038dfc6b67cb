/*
 * Extends the standard extruder mesh module with one extra setting. Validate copies the Step
 * property into a cached field when the B property group is flagged. Update runs the base extruder
 * update and then writes that cached value into the parameter block's MiddleMeshStep.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Engine.Particles;
using Zalrafen.Kernel.Engine.Std;
using Zalrafen.Kernel.Engine.VThreading;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgExtruderMeshMiddle : PgExtruderMeshStandard
	{
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 12, Group = 1, Min = 1, Max = 256, Default = 1, Step = 1)]
		protected VInt32 Step;



		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }

		public PgExtruderMeshMiddle(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

        /// <summary>
        /// Cached copy of Step that only Validate refreshes. A Step change reaches the parameter
        /// block only after a Validate call with BGroup.B set.
        /// </summary>
        int step;

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.B)) {
				step = Step.Value;
			}

			base.Validate(renderer, device, ref groups);
		}

		internal override unsafe void Update(ParaWriteExtruder* para, out uint meshout, out Matrix44A matrixout, out Nodes.Material.IMaterialDefinition mtrl, ref bool continuousupdate, ref Matrix44A ms2ws)
		{
			base.Update(para, out meshout, out matrixout, out mtrl, ref continuousupdate, ref ms2ws);
			// Set after the base update returns, so this is the value the block holds when Update
			// ends.
			para->MiddleMeshStep = step;
		}

	}
}
