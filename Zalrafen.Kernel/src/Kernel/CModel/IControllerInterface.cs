namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// Marks an interface that a <see cref="VController{T}"/> property hands on from one node to
	/// another.
	/// </summary>
	public interface IControllerInterface
	{
	}

	/// <summary>
	/// A controller interface whose properties may also bind as a type to a source declared as
	/// object.
	/// </summary>
	public interface ISwitchableControllerInterface : IControllerInterface
	{
	}
}
