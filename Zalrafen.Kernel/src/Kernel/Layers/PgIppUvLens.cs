using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Layers
{
	/// <summary>
	/// Lens distortion of a layer: the UV distortion pass with its radial (K1/K2) terms, offered
	/// under its own name in the layer effect lists (MirrorNode, MaskedGroup).
	/// </summary>
	[MetaData]
	public class PgIppUvLens : PgIppUvDistort
	{
		public PgIppUvLens(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}
	}

	/// <summary>
	/// Lens distortion of a layer with a rational model: the same UV distortion pass, offered under
	/// its own name in the layer effect lists.
	/// </summary>
	[MetaData]
	public class PgIppUvRationalLens : PgIppUvDistort
	{
		public PgIppUvRationalLens(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}
	}
}
