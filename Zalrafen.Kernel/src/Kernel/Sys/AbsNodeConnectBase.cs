using SM     = SlimDX.Matrix;
using SV2    = SlimDX.Vector2;
using SV3    = SlimDX.Vector3;
using SV4    = SlimDX.Vector4;
using SC     = SlimDX.Color4;

using VDevice       = Zalrafen.Kernel.Gfx.VDevice;
using VRenderer     = Zalrafen.Kernel.Gfx.VRenderer;
using VRC           = Zalrafen.Kernel.Gfx.VRenderContext;

namespace Zalrafen.Kernel.Sys {
	/// <summary>
	/// Provides a convenient wrapper to easily nest multiple AbsTrees in one another, abstracts the internal connectivity specifics
	/// </summary>
	public abstract class AbsNodeConnectBase : AbsNode
	{
		#region Enumerations

		/// <summary>
		/// Selects how Connect links an inner tree to its parent.
		/// </summary>
		public enum ConnectModes
		{
			/// <summary>
			/// Connect techniques configured for the creation of a composited scene
			/// </summary>
			CompositedScene,
			/// <summary>
			/// Connect techniques configured for a tightly coupled hierarchical structure
			/// </summary>
			HierarchyExtension
		}
		#endregion

		#region Internal fields
		/// <summary>
		/// The parent abstract engine tree
		/// </summary>
		protected AbsTree parentAbsTree;				// The next node that refers to the own internal AbsTree
		/// <summary>
		/// The child abstract engine tree
		/// </summary>
		protected AbsTree innerAbsTree;					// The reference to the own internal AbsTree

		#endregion

		#region Internal methods

		/// <summary>
		/// Implementations link the inner tree according to the mode. Disconnect must undo that
		/// link.
		/// </summary>
		internal abstract void	 Connect(           AbsTree subtree, ConnectModes connectMode);
		internal abstract void	 Disconnect();
		/// <summary>
		/// Each Base method returns the provider for one interface. AbsRootEmpty.Connect treats a
		/// null return as that interface missing and lists it in the error text.
		/// </summary>
		internal abstract IAbsBlocking    BaseBlocking();
		internal abstract IAbsWorld		BaseWorld();
		internal abstract IAbsView		BaseView();
		internal abstract IAbsProjection	BaseProjection();
		internal abstract IAbsViewport	BaseViewport();
		internal abstract IAbsShader		BaseShader();
		internal abstract IAbsAlpha		BaseAlpha();
		internal abstract IAbsGesture		BaseGesture();
		internal abstract IAbsRenderPass		BaseRenderPass();
		internal abstract IAbsRenderSetup	BaseRenderSetup();
		internal abstract IAbsCamera		BaseCamera();

                internal AbsNodeConnectBase( Kernel.CModel.VLinkable linkable ) : base(linkable)
                {
                }
		#endregion

		#region Properties

		public AbsTree ParentAbsTree
		{
			get
			{
				return parentAbsTree;
			}
			set
			{
				// The setter is public while InnerAbsTree is read-only, so the parent tree can be
				// changed from outside but the inner tree is set only by derived classes.
				parentAbsTree = value;
			}
		}
				
		public AbsTree InnerAbsTree
		{
			get
			{
				return innerAbsTree;
			}
		}

		#endregion

	}
}
