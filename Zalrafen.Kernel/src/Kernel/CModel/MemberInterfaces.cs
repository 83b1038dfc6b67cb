namespace Zalrafen.Kernel.CModel
{
	/// <summary>A container that can stand for an item of the asset repository.</summary>
	public interface IRepositoryReference
	{
		/// <summary>Whether the container may refer to a repository item (interface containers only).</summary>
		bool CanReference { get; }
		/// <summary>The repository item the container stands for; null for none.</summary>
		string RepositoryReference { get; set; }
		bool HasReference { get; }
	}

	/// <summary>A linkable node with one output link list.</summary>
	public interface ISingleLinkable
	{
		ILinkList Out { get; }
	}

	/// <summary>A member that can be set to the value the user gets by default.</summary>
	public interface IUserDefaultValue
	{
		/// <summary>Sets the default and returns it.</summary>
		object SetUserDefault();
	}

	/// <summary>A watched member of a site (WatchManager).</summary>
	public interface IWatch
	{
		IMember Member { get; }
		/// <summary>The name shown for the watch: the one set, else the member's.</summary>
		string Name { get; set; }
		/// <summary>The member's current state as text.</summary>
		string GetWatchString();
	}
}
