namespace Zalrafen.Kernel.CModel
{
	/// <summary>How a flag or enum value of a member may be chosen at the moment.</summary>
	public enum FlagRuntimeOption
	{
		/// <summary>The value may be chosen.</summary>
		None = 0,
		/// <summary>The value may be chosen, but the owner can't use it (shown as an error).</summary>
		Error,
		/// <summary>The value can't be chosen.</summary>
		Blocked,
	}

	/// <summary>
	/// A property group that tells, while it runs, which values of its flag and enum members are
	/// usable.
	/// </summary>
	public interface IFlagRuntimeOptions
	{
		/// <summary>The option of value <paramref name="flag"/> of <paramref name="member"/>.</summary>
		FlagRuntimeOption GetOption(object member, int flag);
	}
}
