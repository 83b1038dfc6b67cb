/*
 * Lets the user pick one of four auxiliary particle channels and exposes it as a one-element emit
 * value with default 1. Validate turns the stored Aux property into a ParaEmitDataAttr.
 * RequiredAttributes, DisplayName and IconTag all read that cached value, so they reflect the last
 * Validate call whose groups included BGroup.A.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitDataAux : PgEmitDataGeneric
	{

		[OrdinaryProperty(nameof(PropertyGroups.PgEmitDataAux_P_Aux_D), nameof(PropertyGroups.PgEmitDataAux_P_Aux_S), Default = AuxEnum.Aux0, BGroup = BGroup.A, PropertyType = typeof(AuxEnum))]
		protected VInt32 Aux;
		/// <summary>
		/// Attribute chosen from Aux in Validate.
		/// </summary>
		private ParaEmitDataAttr aux;

		public override string DisplayName { get { return aux.ToString(); } }
		public override string StaticName { get { return DN; } }

		public override string IconTag
		{
			get
			{
				return aux.ToString();
			}
		}

		public PgEmitDataAux(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{ 
		
		}

		internal override ParaEmitDataAttr RequiredAttributes
		{
			get { return aux; }
		}

		protected override int ElementOffset { get { return 0; } }
		protected override int ElementCount { get { return 1; } }
		protected override float[] Defaults { get { return new float[] { 1 }; } }

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);

			if (groups.HasFlag(BGroup.A))
			{
				switch ((AuxEnum)this.Aux.Value)
				{
					// Any stored value outside the enum falls through the default label to Aux0.
					case AuxEnum.Aux0: default: aux = ParaEmitDataAttr.Aux0; break;
					case AuxEnum.Aux1: aux = ParaEmitDataAttr.Aux1; break;
					case AuxEnum.Aux2: aux = ParaEmitDataAttr.Aux2; break;
					case AuxEnum.Aux3: aux = ParaEmitDataAttr.Aux3; break;
				}
				// Switching channel moves the data to another attribute, so both layout and data
				// are flagged and BGroup.pg is added to groups.
				layoutChange = true;
				dataChange = true;
				groups |= BGroup.pg;
			}
		}


		enum AuxEnum
		{
			Aux0,
			Aux1,
			Aux2,
			Aux3
		}

	}
}
