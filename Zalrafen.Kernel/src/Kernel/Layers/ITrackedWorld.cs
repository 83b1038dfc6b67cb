namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// An abs node whose world position other nodes follow (a tracker): a 3D root's teleport
	/// tracker and the touch teleport gesture read its world matrix.
	/// </summary>
	public interface ITrackedWorld : IAbsWorld
	{
	}
}
