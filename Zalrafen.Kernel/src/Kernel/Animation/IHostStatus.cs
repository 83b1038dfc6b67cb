namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// An object that reports where its state machine stands (on a state or in a transition) to
	/// remote hosts.
	/// </summary>
	public interface IHostStatus
	{
		Zalrafen.Remoting4.Templates.HostStatus HostStatus { get; }
	}
}
