/*
 * Provides a gesture root that handles no gestures itself: it reports no active gesture and no
 * bound touches, and maps in screen space. It still accepts every touch type. As an
 * IVContainerRoot it has no output link list, is selectable, and forces selection of itself alone.
 * Its node class implements IAbsViewport by passing each member straight to the Viewport object it
 * inherits.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;


namespace Zalrafen.Basics
{
	[MetaData]
	public class TouchLayerRootBase : GestureBase,
		IVContainerRoot
	{
		public TouchLayerRootBase(VSite site, string name) : base(site, name)
		{
		}

		public override bool IsGestureActive { get { return false; } }

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		/// <summary>
		/// Virtual and null in this class, so this base exposes no output texture.
		/// </summary>
		public virtual VResTextureDepthStencil GetOutputTexture()
		{
			return null;
		}

		ILinkList IVContainerRoot.Out { get { return null; } }

		IVComponent[] IVContainerRoot.ForcedTreeSelection
		{
			// A new one-element array holding only this component is built on each access.
			get { IVComponent[] c = { this }; return c; }
		}

		bool IVContainerRoot.CanSelect { get { return true; } }

		protected internal new class ABS : GestureBase.ABS, IAbsViewport
		{
			public ABS(TouchLayerRootBase gestureBase) : base(gestureBase)
			{
			}

			public override bool HasBoundTouch(Touch touch)
			{
				return false;
			}

			public override GestureMappingType GetGestureMappingType()
			{
				return GestureMappingType.ScreenSpace;
			}

			/// <summary>
			/// Accepts every touch type, group and method, even though HasBoundTouch reports no
			/// touch as bound.
			/// </summary>
			public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
			{
				return true;
			}

			#region IAbsViewport Members

			public Viewport RootViewport
			{
				get
				{
					return Viewport.RootViewport;
				}
			}

			public void ApplyViewport(VDevice device)
			{
				this.Viewport.ApplyViewport(device);
			}

			public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
			{
				return this.Viewport.GetViewport(device, inClusterSpace);
			}

			public bool Cleared
			{
				get
				{
					return this.Viewport.Cleared;
				}
				set
				{
					this.Viewport.Cleared = value;
				}
			}

			public Viewport ViewportD3D
			{
				get
				{
					return this.Viewport.ViewportD3D;
				}
			}

			public Zalrafen.Kernel.Layers.LayoutEngine Layoutengine
			{
				get
				{
					return this.Viewport.Layoutengine;
				}
			}

			#endregion
		}
	}
}
