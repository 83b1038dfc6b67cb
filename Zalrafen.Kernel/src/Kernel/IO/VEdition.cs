namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// The product edition a component needs (the Designer's scene statistics mark professional ones).
	/// </summary>
	[System.Flags]
	public enum VEdition
	{
		None = 0,
		LICENSE_PROFESSIONAL = 1,
	}

	/// <summary>Something that states the edition it needs.</summary>
	public interface IEdition
	{
		VEdition Edition { get; }
	}
}
