namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// A component whose string properties marked with <see cref="StringEnumAttribute"/> take one
	/// of a list of names that the component gives.
	/// </summary>
	public interface IStringEnum
	{
		/// <summary>The names allowed for <paramref name="property"/>.</summary>
		string[] GetNames(string property);
	}
}
