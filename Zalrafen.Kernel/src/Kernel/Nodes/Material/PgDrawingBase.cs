/*
 * An abstract layer between PgRenderOptionElement and the drawing-mode groups PgDrawingSolid and
 * PgDrawingWireframe; it adds no members of its own.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public abstract class PgDrawingBase : PgRenderOptionElement
	{
		#region ctor
		public PgDrawingBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset) { }
        #endregion

		#region Copy
		#endregion
		#region Serialize/Deserialize
		#endregion

		#region Setup / Impl
		#endregion

		#region Other
		#endregion
	}
}
