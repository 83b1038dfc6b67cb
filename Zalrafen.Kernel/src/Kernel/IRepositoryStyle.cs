namespace Zalrafen.Kernel
{
	/// <summary>
	/// How a repository item is framed in the repository and toolbox lists.
	/// </summary>
	public enum RepositoryStyle
	{
		None,
		Group,
		Proxy,
		Card,
		Scene,
		Base,
		Simulation,
		Surface,
		System,
		Corners,
	}

	/// <summary>
	/// A repository item's tag that chooses its own frame.
	/// </summary>
	public interface IRepositoryStyle
	{
		RepositoryStyle Style { get; }
	}
}
