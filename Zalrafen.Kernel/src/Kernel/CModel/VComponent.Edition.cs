using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
	public abstract partial class VComponent : IEdition
	{
		/// <summary>The kernel's components need no particular edition.</summary>
		VEdition IEdition.Edition { get { return VEdition.None; } }
	}
}
