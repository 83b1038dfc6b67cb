namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// An animation that routes its commands to the animations bound to its slots.
	/// </summary>
	public interface IAnimationGroup : IAnimation
	{
	}
}
