/*
 * Abstract base for the 3D manipulation handles. It turns the current editor selection into gizmo
 * instances, each tied to the nearest enclosing Axis, or to none. It draws each visible instance
 * in two depth passes and sends mouse and Shift/Control input to hooks that subclasses implement.
 * It also builds the shared handle meshes and does the ray tests. The Selection and PickingHint
 * setters only record the new selection and set HasSelectionChanged. Render rebuilds
 * m_gizmoInstances from that, and MouseDown reads the matrices that the latest Render stored in
 * each instance, so Render must run at least once before a click can hit anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using SlimDX;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Layers;
using Zalrafen.Basics;
using Vector3 = SlimDX.Vector3;
using Vector4 = SlimDX.Vector4;
using Viewport = Zalrafen.Kernel.Engine.Viewport;
using Blending = Zalrafen.Kernel.Engine.Blending;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// Subclasses supply the handle geometry, the hit testing in MouseDownProcessing and the value
	/// mapping in MouseMoveProcessing. This class owns selection bookkeeping, drag state, render
	/// state setup and cancel handling.
	/// </summary>
	public abstract class VRenderer3DTransformationGizmo
	{
		#region Constants
		/// <summary>
		/// Axis shafts in the translation and scaling meshes start at this distance along a
		/// unit-length axis whose tip is at 1.0. That leaves a free area around the origin for the
		/// centre handle.
		/// </summary>
		public const float CENTER_AREA_RADIUS = 0.2f;
		#endregion

		#region Members
		/// <summary>
		/// Filtered result of the Selection setter. Order matters, because change detection
		/// compares it index by index with the next assignment.
		/// </summary>
		List<AbsNodeBase> m_selectedAbsNodes = new List<AbsNodeBase>();
		/// <summary>
		/// Holds a copy of the list passed to the PickingHint setter. UpdateToSelection looks only
		/// at its last link to tell which node was just picked.
		/// </summary>
		List<VLink> m_pickingHint = new List<VLink>();
		/// <summary>
		/// When this is set and the active axis has exactly one link, MouseCancel deletes that axis
		/// link instead of writing back the original values. MouseCancel always clears it.
		/// </summary>
		protected bool ActiveAxisCreated = false;
		/// <summary>
		/// Rebuilt only by UpdateToSelection. Instances that have a master gizmo stay in the list
		/// but are skipped by both rendering and hit testing.
		/// </summary>
		List<GizmoInstance> m_gizmoInstances = new List<GizmoInstance>();

		protected bool isGeometryInitialized = false;
		protected MaterialPara xAxisMaterial;
		protected MaterialPara yAxisMaterial;
		protected MaterialPara zAxisMaterial;
		protected MaterialPara centerMaterial;
		protected MaterialPara inactiveMaterial;

		/// <summary>The handles' materials: the axes red, green and blue, the centre yellow, an inactive handle half transparent grey.</summary>
		protected void GenerateMaterials()
		{
			xAxisMaterial = MakeMaterial(1f, 0f, 0f, 1f);
			yAxisMaterial = MakeMaterial(0f, 1f, 0f, 1f);
			zAxisMaterial = MakeMaterial(0f, 0f, 1f, 1f);
			centerMaterial = MakeMaterial(1f, 1f, 0f, 1f);
			inactiveMaterial = MakeMaterial(0.5f, 0.5f, 0.5f, 0.5f);
		}

		/// <summary>
		/// Ambient is 30% and emissive is 50% of the diffuse colour. For example, red (1,0,0) gives
		/// ambient (0.3,0,0) and emissive (0.5,0,0). Base takes the same value as Diffuse.
		/// </summary>
		static MaterialPara MakeMaterial(float r, float g, float b, float alpha)
		{
			MaterialPara m = new MaterialPara();
			m.Diffuse = new Engine.Vector3(r, g, b);
			m.Ambient = new Engine.Vector3(r * 0.3f, g * 0.3f, b * 0.3f);
			m.Emissive = new Engine.Vector3(r * 0.5f, g * 0.5f, b * 0.5f);
			m.Base = m.Diffuse;
			m.Alpha = alpha;
			return m;
		}

		/// <summary>
		/// For example, 90 degrees gives 90·π/180 ≈ 1.5708 radians.
		/// </summary>
		protected static float DegToRad(float degrees) { return degrees * (float)Math.PI / 180f; }

		/// <summary>
		/// None means no drag is in progress. MouseDown, MouseMove and the key handlers treat any
		/// other value, together with a non-null ActiveAxis, as an active drag. MouseUp and
		/// MouseCancel reset it.
		/// </summary>
		protected SelectionType activeSelection = SelectionType.None;
		/// <summary>
		/// Updated by every mouse event, so that a modifier key change can replay the drag at the
		/// pointer's current position.
		/// </summary>
		protected Point lastMousePosition;

		/// <summary>
		/// Snapshot of the active axis's transform values. SetMappingSystem and every Shift/Control
		/// change during a drag rewrite it, and MouseCancel writes it back. A cancel after a
		/// modifier change therefore returns to the values held at that change.
		/// </summary>
		protected float originalPositionX;
		protected float originalPositionY;
		protected float originalPositionZ;
		protected float originalRotationX;
		protected float originalRotationY;
		protected float originalRotationZ;
		protected float originalScalingX;
		protected float originalScalingY;
		protected float originalScalingZ;

		/// <summary>
		/// Pool of GfxState objects reused from frame to frame. StateIndex is the next free slot.
		/// ResetStateCache rewinds it, and CacheAndSetState grows the pool when the index reaches
		/// the end.
		/// </summary>
		List<GfxState> StateCache = new List<GfxState>();
		int StateIndex;

		/// <summary>
		/// Static, so these values are shared by every gizmo of every subclass. Each Setup
		/// overwrites them and the next Restore reads them back, which means Setup/Restore pairs
		/// must not nest.
		/// </summary>
		static ReplayFilter OldReplayFilterValue;
		static ReplayFilter OldReplayFilterMask;

		#endregion

		#region Abstract methods
		public abstract void ReleaseGeometry();
		#endregion

		#region Implementation of abstract methods
		/// <summary>
		/// MouseDown calls this once for each independent instance, after setting World, View,
		/// Projection, Viewport and WorldForGizmoRendering for that instance. Afterwards MouseDown
		/// reads activeSelection and ActiveAxis to decide whether a drag began.
		/// </summary>
		protected abstract void MouseDownProcessing(VDevice device, Point location, GizmoInstance gizmoInstance);
		protected abstract void MouseMoveProcessing(VDevice device, Point location);
		/// <summary>
		/// Called on each Shift/Control change during a drag, just before MouseMoveProcessing
		/// replays the last mouse position. Its return value is ignored here.
		/// </summary>
		protected abstract bool InitializeMapping(VDevice device, Point mousePosition);
		/// <summary>
		/// Render calls this twice per visible instance: first with bFrontPass false under a
		/// Greater depth test with blending on, then with bFrontPass true under a LessEqual depth
		/// test with depth writes on.
		/// </summary>
		protected abstract void DrawGizmo(VRenderer renderer, VDevice device, bool bFrontPass, Axis axis);
		#endregion

		#region Properties
		/// <summary>
		/// Write-only. Layer links are skipped. For every other link, each AbsNode of the target
		/// with no invalid groups is kept only if walking its Blocking chain upward reaches a node
		/// whose Linkable is the link's Source. A walk that leaves the AbsNodeBase chain first
		/// drops the node.
		/// </summary>
		public VLink[] Selection { 
			set 
			{
				List<AbsNodeBase> newAbsNodes = new List<AbsNodeBase>();
				if (value != null)
				{
					foreach (VLink vLink in value) 
					{
						// ignore layer links
						if (!(vLink.target is BaseLayer))
						{
							foreach (AbsNodeBase absNode in vLink.target.AbsNodes)
							{
								if (absNode.InvalidGroups == AbsGroup.None)
								{
									AbsNodeBase blockingAbs = (AbsNodeBase)absNode.Blocking;
									// For Arrange, Switcher and Spread targets, nodes whose direct
									// Blocking is the target's own first AbsNode are skipped.
									if (((vLink.target is Arrange) || (vLink.target is Switcher) || (vLink.target is Spread)) && (blockingAbs == vLink.target.AbsNodes.Nodes[0]))
										continue;
									while (blockingAbs.Linkable != vLink.Source)
									{
										if (!(blockingAbs.Blocking is AbsNodeBase))
										{
											blockingAbs = null;
											break;
										}
										blockingAbs = (AbsNodeBase)blockingAbs.Blocking;
									}
									if (blockingAbs != null)
									{
										newAbsNodes.Add(absNode);
										// Once more than 25 nodes have been collected, the loop
										// over the current link's nodes ends. Later links can
										// still add a node each before their own loop hits the
										// same check.
										if (newAbsNodes.Count > 25) // protecting against freezes because of too many selected elements
										{
											break;
										}
									}
								}
							}
						}
					}
				}

				// Change is detected by count first, then by reference equality per index. The
				// flag is only set here and is cleared only by UpdateToSelection, so a pending
				// change survives until the next Render.
				if (newAbsNodes.Count != m_selectedAbsNodes.Count)
				{
					HasSelectionChanged = true;
				}
				else
				{
					for (int i = 0; i < m_selectedAbsNodes.Count; i++)
					{
						if (newAbsNodes[i] != m_selectedAbsNodes[i])
						{
							HasSelectionChanged = true;
							break;
						}
					}
				}

				if (HasSelectionChanged)
				{
					// The list is refilled in place rather than replaced, so every reference to
					// m_selectedAbsNodes stays valid.
					m_selectedAbsNodes.Clear();
					m_selectedAbsNodes.AddRange(newAbsNodes);
				}
			} 
		}

		/// <summary>
		/// The getter returns the live list. Changing it through the getter does not set
		/// HasSelectionChanged. Assigning null empties the list, and counts as a change only if it
		/// held links.
		/// </summary>
		public List<VLink> PickingHint
		{
			get { return m_pickingHint; }
			set 
			{ 
				if (value == null)
				{
					if (m_pickingHint != null && m_pickingHint.Count > 0)
					{
						HasSelectionChanged = true;
						m_pickingHint.Clear();
					}
					return;
				}

				// Same count-then-per-index comparison as Selection. If Selection already set the
				// flag, the list is recopied even when it is equal, which leaves the same content.
				if (value.Count != m_pickingHint.Count)
				{
					HasSelectionChanged = true;
				}
				else
				{
					for (int i = 0; i < m_pickingHint.Count; i++)
					{
						if (value[i] != m_pickingHint[i])
						{
							HasSelectionChanged = true;
							break;
						}
					}
				}

				if (HasSelectionChanged)
				{
					m_pickingHint.Clear();
					m_pickingHint.AddRange(value);
				}
			}
		}

		private bool ActivePropertyAligned { get; set; }
		/// <summary>
		/// Target on-screen size that AdjustWorldMatrixToUnitScale scales the gizmo to. At 0 the
		/// gizmo collapses to a point.
		/// </summary>
		public int GizmoSizeInPixel { get; set; }
		/// <summary>
		/// The setter is ignored while a drag is active, so the gizmo's frame cannot switch
		/// mid-drag. UpdateWorldViewProjectionMatrices reads the value on the next Render.
		/// </summary>
		public bool IsPropertyAligned 
		{
			get
			{
				return ActivePropertyAligned;
			}
			set
			{
				if (activeSelection == SelectionType.None)
				{
					ActivePropertyAligned = value;
				}
			}
		}
		/// <summary>
		/// Per-instance transform state. MouseDown and Render overwrite these for each instance in
		/// turn, so after a loop they hold the last processed instance.
		/// </summary>
		protected Axis ActiveAxis { get; set; }
		protected Matrix World { get; set; }
		protected Matrix WorldForGizmoRendering { get; set; }
		protected Matrix View { get; set; }
		protected Matrix Projection { get; set; }
		public Viewport Viewport { get; set; }

		private bool HasSelectionChanged { get; set; }

		/// <summary>
		/// Frozen copy of World, View, Projection and Viewport, taken by SetMappingSystem.
		/// ComputeScreenAlignedMapping uses it, so the screen mapping stays fixed while the live
		/// matrices change.
		/// </summary>
		protected Matrix MappingWorld { get; set; }
		protected Matrix MappingView { get; set; }
		protected Matrix MappingProjection { get; set; }
		protected Viewport MappingViewport { get; set; }

		protected bool ShiftModifierActive { get; set; }
		protected bool ControlModifierActive { get; set; }
		#endregion

		#region C'tors
		public VRenderer3DTransformationGizmo()
		{
		}
		#endregion

		#region Implementation
		/// <summary>
		/// Reacts only to the first press, because auto-repeat finds the flag already set. During a
		/// drag it re-snapshots the axis values, re-initialises the mapping and replays the last
		/// move, so the drag continues from where it is under the new modifier mode. It returns
		/// true for Shift and Control even on repeats.
		/// </summary>
		public bool KeyDown(VDevice device, Keys keyCode)
		{
			switch (keyCode)
			{
				case Keys.ShiftKey:
					if (!ShiftModifierActive)
					{
						ShiftModifierActive = true;

						if (activeSelection != SelectionType.None && ActiveAxis != null)
						{
							originalPositionX = ActiveAxis.PositionX;
							originalPositionY = ActiveAxis.PositionY;
							originalPositionZ = ActiveAxis.PositionZ;
							originalRotationX = ActiveAxis.RotationX;
							originalRotationY = ActiveAxis.RotationY;
							originalRotationZ = ActiveAxis.RotationZ;
							originalScalingX = ActiveAxis.ScalingX;
							originalScalingY = ActiveAxis.ScalingY;
							originalScalingZ = ActiveAxis.ScalingZ;

							InitializeMapping(device, lastMousePosition);
							MouseMoveProcessing(device, lastMousePosition);
						}
					}
					return true;
				case Keys.ControlKey:
					if (!ControlModifierActive)
					{
						ControlModifierActive = true;

						if (activeSelection != SelectionType.None && ActiveAxis != null)
						{
							originalPositionX = ActiveAxis.PositionX;
							originalPositionY = ActiveAxis.PositionY;
							originalPositionZ = ActiveAxis.PositionZ;
							originalRotationX = ActiveAxis.RotationX;
							originalRotationY = ActiveAxis.RotationY;
							originalRotationZ = ActiveAxis.RotationZ;
							originalScalingX = ActiveAxis.ScalingX;
							originalScalingY = ActiveAxis.ScalingY;
							originalScalingZ = ActiveAxis.ScalingZ;

							InitializeMapping(device, lastMousePosition);
							MouseMoveProcessing(device, lastMousePosition);
						}
					}
					return true;
			}
			return false;
		}

		/// <summary>
		/// Mirrors KeyDown, but returns true only when the modifier was actually set. A release
		/// without a matching press returns false.
		/// </summary>
		public bool KeyUp(VDevice device, Keys keyCode)
		{
			switch (keyCode)
			{
				case Keys.ShiftKey:
					if (ShiftModifierActive)
					{
						ShiftModifierActive = false;

						if (activeSelection != SelectionType.None && ActiveAxis != null)
						{
							originalPositionX = ActiveAxis.PositionX;
							originalPositionY = ActiveAxis.PositionY;
							originalPositionZ = ActiveAxis.PositionZ;
							originalRotationX = ActiveAxis.RotationX;
							originalRotationY = ActiveAxis.RotationY;
							originalRotationZ = ActiveAxis.RotationZ;
							originalScalingX = ActiveAxis.ScalingX;
							originalScalingY = ActiveAxis.ScalingY;
							originalScalingZ = ActiveAxis.ScalingZ;

							InitializeMapping(device, lastMousePosition);
							MouseMoveProcessing(device, lastMousePosition);
						}
						return true;
					}
					return false;
				case Keys.ControlKey:
					if (ControlModifierActive)
					{
						ControlModifierActive = false;

						if (activeSelection != SelectionType.None && ActiveAxis != null)
						{
							originalPositionX = ActiveAxis.PositionX;
							originalPositionY = ActiveAxis.PositionY;
							originalPositionZ = ActiveAxis.PositionZ;
							originalRotationX = ActiveAxis.RotationX;
							originalRotationY = ActiveAxis.RotationY;
							originalRotationZ = ActiveAxis.RotationZ;
							originalScalingX = ActiveAxis.ScalingX;
							originalScalingY = ActiveAxis.ScalingY;
							originalScalingZ = ActiveAxis.ScalingZ;

							InitializeMapping(device, lastMousePosition);
							MouseMoveProcessing(device, lastMousePosition);
						}
						return true;
					}
					return false;
			}
			return false;
		}

		/// <summary>
		/// With no instances, for example before the first Render, any stale drag state is cleared
		/// and no hit is reported. The result is true only if some instance's hook left both a
		/// handle and an ActiveAxis active.
		/// </summary>
		public bool MouseDown(VDevice device, Point location)
		{
			lastMousePosition = location;

			if (m_gizmoInstances.Count == 0)
			{
				activeSelection = SelectionType.None;
				return false;
			}

			foreach (GizmoInstance gizmoInstance in m_gizmoInstances)
			{
				if (!gizmoInstance.IsDependentOnOtherGizmo)
				{
					World = gizmoInstance.m_world;
					View = gizmoInstance.m_view;
					Projection = gizmoInstance.m_projection;
					Viewport = gizmoInstance.m_viewport;
					// Ratio of render-setup width to on-screen width. For example, a 1920 base
					// width shown in a 960-pixel viewport gives 2, so the gizmo is doubled in
					// render units and keeps its pixel size.
					WorldForGizmoRendering = AdjustWorldMatrixToUnitScale(World, (float)device.RenderSetupBaseViewport.Width / device.ScreenViewport.Width);
					MouseDownProcessing(device, location, gizmoInstance);
				}
			}
			return activeSelection != SelectionType.None && ActiveAxis != null;
		}

		public bool MouseMove(VDevice device, Point location)
		{
			lastMousePosition = location;

			// Both a handle and an axis are needed. A click on a gizmo with no axis never starts a
			// move.
			if (ActiveAxis == null || activeSelection == SelectionType.None)
			{
				return false;
			}

			MouseMoveProcessing(device, location);
			return true;
		}

		/// <summary>
		/// Committing a drag only drops the drag state, so the values the move wrote stay on the
		/// axis. It returns whether a drag was in progress.
		/// </summary>
		public virtual bool MouseUp(VDevice device, Point location)
		{
			lastMousePosition = location;

			bool hadActiveAxis = (activeSelection != SelectionType.None);
			activeSelection = SelectionType.None;
			ActiveAxis = null;

			return hadActiveAxis;
		}

		/// <summary>
		/// Undoes a drag. If the drag created its axis and that axis has exactly one link, the link
		/// is deleted, but only when some instance still refers to the axis. Otherwise the nine
		/// snapshot values are written back. In every case the drag state and ActiveAxisCreated are
		/// cleared.
		/// </summary>
		public virtual bool MouseCancel(VDevice device, Point location)
		{
			lastMousePosition = location;

			bool hadActiveAxis = (activeSelection != SelectionType.None);

			if (hadActiveAxis && ActiveAxis != null)
			{
				if (ActiveAxisCreated && ActiveAxis.Links.Count == 1)
				{
					foreach (GizmoInstance gizmoInstance in m_gizmoInstances)
					{
						if (gizmoInstance.m_axis == ActiveAxis)
						{
							// Fully qualified because the nested SelectionType enum of this class
							// hides CModel.SelectionType here.
							var sel = new Zalrafen.Kernel.CModel.VAdvancedSelection(Zalrafen.Kernel.CModel.SelectionType.None, 1);
							sel.Add(ActiveAxis.Links[0]);
							Zalrafen.Kernel.CModel.VLinkManager.Delete(sel);

							var globalBridge = Zalrafen.Kernel.Global.GLOBALBRIDGE;
							if (globalBridge != null)
								globalBridge.RefreshEditors(gizmoInstance);

							break;
						}
					}
				}
				else
				{
					// Restored through ChangePropertyOnActiveAxis, so values bound to an animation
					// are written into its channel rather than onto the axis directly.
					ChangePropertyOnActiveAxis("PositionX", originalPositionX);
					ChangePropertyOnActiveAxis("PositionY", originalPositionY);
					ChangePropertyOnActiveAxis("PositionZ", originalPositionZ);
					ChangePropertyOnActiveAxis("ScalingX", originalScalingX);
					ChangePropertyOnActiveAxis("ScalingY", originalScalingY);
					ChangePropertyOnActiveAxis("ScalingZ", originalScalingZ);
					ChangePropertyOnActiveAxis("RotationX", originalRotationX);
					ChangePropertyOnActiveAxis("RotationY", originalRotationY);
					ChangePropertyOnActiveAxis("RotationZ", originalRotationZ);
				}
			}

			activeSelection = SelectionType.None;
			ActiveAxis = null;
			ActiveAxisCreated = false;

			return hadActiveAxis;
		}

		/// <summary>
		/// Turns a mouse point into a ray in the space that world maps from. The point is made
		/// relative to the screen viewport and rescaled to render-setup coordinates. For example, X
		/// 500 with viewport X 100, width 800 and base width 1600 gives (500−100)·1600/800 = 800.
		/// It always returns true.
		/// </summary>
		protected static bool CalculateViewRay(VDevice device, Matrix world, Matrix view, Matrix projection, Viewport viewport, Point mousePosition, out Ray viewingRay)
		{
			PointF mousePositionF =
				new PointF(mousePosition.X - device.ScreenViewport.X, mousePosition.Y - device.ScreenViewport.Y);
			mousePositionF.X = mousePositionF.X * device.RenderSetupBaseViewport.Width / device.ScreenViewport.Width;
			mousePositionF.Y = mousePositionF.Y * device.RenderSetupBaseViewport.Height / device.ScreenViewport.Height;

			Engine.Viewport engineViewport = MachineManager.LocalInternal[0].GetVisualViewport(device.RenderSetupBaseViewport, viewport);

			// Unprojects at depth 0 and depth 1. The direction is far minus near and is not
			// normalised, so ray parameters are in units of that span.
			Vector3 nearPoint = VMath.Unproject(new Vector3(mousePositionF.X, mousePositionF.Y, 0.0f), engineViewport, projection, view, world);
			Vector3 farPoint = VMath.Unproject(new Vector3(mousePositionF.X, mousePositionF.Y, 1.0f), engineViewport, projection, view, world) - nearPoint;

			// build ray
			viewingRay = new Ray(nearPoint, farPoint);

			return true;
		}

		/// <summary>
		/// Call this when a drag starts. It freezes the matrices for ComputeScreenAlignedMapping
		/// and snapshots the axis. With no axis, the snapshot holds identity values: zero position
		/// and rotation, and scaling 1.
		/// </summary>
		protected void SetMappingSystem()
		{
			MappingWorld = World;
			MappingView = View;
			MappingProjection = Projection;
			MappingViewport = Viewport;
			originalPositionX = (ActiveAxis != null) ? ActiveAxis.PositionX : 0.0f;
			originalPositionY = (ActiveAxis != null) ? ActiveAxis.PositionY : 0.0f;
			originalPositionZ = (ActiveAxis != null) ? ActiveAxis.PositionZ : 0.0f;
			originalRotationX = (ActiveAxis != null) ? ActiveAxis.RotationX : 0.0f;
			originalRotationY = (ActiveAxis != null) ? ActiveAxis.RotationY : 0.0f;
			originalRotationZ = (ActiveAxis != null) ? ActiveAxis.RotationZ : 0.0f;
			originalScalingX = (ActiveAxis != null) ? ActiveAxis.ScalingX : 1.0f;
			originalScalingY = (ActiveAxis != null) ? ActiveAxis.ScalingY : 1.0f;
			originalScalingZ = (ActiveAxis != null) ? ActiveAxis.ScalingZ : 1.0f;
		}

		/// <summary>
		/// Looks up the named property on the axis by name through TypeDescriptor.
		/// Localizable(false) marks the name as a code identifier, not display text.
		/// </summary>
		protected void ChangePropertyOnActiveAxis([Localizable(false)]string propertyName, float newValue)
		{
			if (ActiveAxis == null)
				return;

			VPropertyDescriptor axisPD = TypeDescriptor.GetProperties(ActiveAxis)[propertyName] as VPropertyDescriptor;

			// If the property is bound to an Animation, the value goes into the animation channel
			// and the animation is notified. This keeps the animation the source of the value
			// instead of overwriting the bound property.
			if (axisPD.VProperty.Binding != null && axisPD.VProperty.Binding.SourceProxyC is Animation.Animation)
			{
				Animation.PropertyChannel.VPropertyChannelPD pd = axisPD.VProperty.Binding.SourceP.PropertyDescriptor as Animation.PropertyChannel.VPropertyChannelPD;
				if (pd != null)
				{
					Animation.Animation associatedAnimation = pd.Channel.Animation;
					pd.Channel.SetAndConvertValue(newValue);
					associatedAnimation.OnChannelValuesChanged(associatedAnimation);
				}
			}
			else
			{
				axisPD.SetValue(ActiveAxis, newValue);
			}
		}

		/// <summary>
		/// Call this once per frame before Render. Render uses two pooled states per drawn
		/// instance, and without a rewind the pool would grow every frame.
		/// </summary>
		public void ResetStateCache()
		{
			StateIndex = 0;
		}

		/// <summary>
		/// Destroys every pooled state and empties the pool.
		/// </summary>
		protected void DiscardStateCache()
		{
			foreach (var state in StateCache)
				state.Destroy();

			StateCache.Clear();
		}

		/// <summary>
		/// Each call claims the next pooled object and creates one only when the index reaches the
		/// end of the pool. It copies the given settings into that object and applies it, so the
		/// two passes of a frame each keep their own state object.
		/// </summary>
		protected void CacheAndSetState(GfxState state)
		{
			GfxState cachedState;

			if (StateCache.Count == StateIndex)
			{
				GfxState cachedState2 = new GfxState();
				StateCache.Add(cachedState2);
			}

			cachedState = StateCache[StateIndex++];
			cachedState.UpdateFrom(state);
			cachedState.Set();
		}

		/// <summary>
		/// Runs in this order: rebuild instances if the selection changed, set up shared render
		/// state, draw, restore. When there are no instances it returns before Setup, so Restore is
		/// not needed.
		/// </summary>
		public void Render(VRenderer renderer, VDevice device, IAbsViewport activeViewport)
		{
			UpdateToSelection();

			if (m_gizmoInstances.Count == 0)
			{
				return;
			}

			Setup(renderer, device);

			float ratioScalingToUnitScale = (float)device.RenderSetupBaseViewport.Width / device.ScreenViewport.Width;

			foreach (GizmoInstance gizmoInstance in m_gizmoInstances)
			{
				if (!gizmoInstance.IsDependentOnOtherGizmo)
				{
					if (MatchesViewport(gizmoInstance.m_referenceAbsNode, activeViewport))
					{
						// During a drag, only the instance editing the dragged axis is drawn.
						if (activeSelection == SelectionType.None || gizmoInstance.m_axis == ActiveAxis)
						{
							// Matrices are recomputed on every frame and stored in the instance,
							// and MouseDown later reads them. The rotation and scaling flags come
							// from the runtime type of this gizmo.
							gizmoInstance.UpdateWorldViewProjectionMatrices(device, Viewport, IsPropertyAligned, this is VRenderer3DRotationGizmo, this is VRenderer3DScalingGizmo);
							World = gizmoInstance.m_world;
							View = gizmoInstance.m_view;
							Projection = gizmoInstance.m_projection;
							Viewport = gizmoInstance.m_viewport;

							WorldForGizmoRendering = AdjustWorldMatrixToUnitScale(World, ratioScalingToUnitScale);


							device.View = View;
							device.Projection = Projection;

							// Back pass: with depth test Greater and no depth writes, only the
							// parts hidden behind scene geometry are drawn, and they are blended.
							device.GfxState.BlendEnable = true;
							device.GfxState.DepthTestFunc = CompareFunc.Greater;
							device.GfxState.DepthWriteEnable = false;

							CacheAndSetState(device.GfxState);

							DrawGizmo(renderer, device, false, gizmoInstance.m_axis);
							// Front pass: a normal depth test with depth writes and no blending
							// draws the visible parts opaquely over the hidden-part pass.
							device.GfxState.BlendEnable = false;
							device.GfxState.DepthTestFunc = CompareFunc.LessEqual;
							device.GfxState.DepthWriteEnable = true;

							CacheAndSetState(device.GfxState);

							DrawGizmo(renderer, device, true, gizmoInstance.m_axis);
						}
					}
				}
			}

			Restore(renderer, device);
		}

		/// <summary>
		/// A node matches only if it is connected and has a RevNode whose bounding-box data, filled
		/// with an identity matrix, includes an entry for the given viewport. Any other case
		/// returns false.
		/// </summary>
		public static bool MatchesViewport(AbsNodeBase abs, IAbsViewport viewport)
		{
			if (!abs.IsConnected())
				return false;

			if (abs.RevNode != null)
			{
				AbsBBDataList bbData = new AbsBBDataList();
				Matrix ident = Matrix.Identity;
				abs.RevNode.FillBBData(bbData, ref ident);

				for (int i = 0; i < bbData.Count; i++)
				{
					if (bbData.AbsBBs[i].AbsViewport == viewport)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Static, so it shares the saved replay filters with Restore across all gizmos. It sets
		/// render states and an override white directional light along +Z at intensity 1. It adds
		/// OtherModelB to both the replay filter value and mask, clears the world, view and
		/// projection setups, and applies everything at once.
		/// </summary>
		protected static void Setup(VRenderer renderer, VDevice device)
		{
			device.VRS.RenderOptions.Setup(ColorWriteEnable.Red | ColorWriteEnable.Green | ColorWriteEnable.Blue | ColorWriteEnable.Alpha, CullMode.CounterClockwise, FillMode.Solid, YesNo.Yes, YesNo.Yes);
			device.VRS.ZFunction.Setup(YesNo.Yes, YesNo.Yes, CompareFunc.LessEqual, false, 0, 0);
			device.VRS.MaterialOptions.Setup(false, 0, ShadeMode.Gouraud, YesNo.Yes, YesNo.No);
			device.VRS.AlphaBlending.Setup(YesNo.No, YesNo.Yes, Blending.Needs, Blending.DestAlpha);
			device.VRS.Lights.BeginGroup(false);
			LightPara light = new LightPara();
			light.Direction = new Engine.Vector3(0, 0, 1);
			light.Diffuse = Color.White;
			light.Intensity = 1.0f;
			light.Type = LightType.Directional;
			device.VRS.Lights.Setup(VLightIndex.Override, light);

			OldReplayFilterValue = device.GfxState.ReplayFilterValue;
			OldReplayFilterMask = device.GfxState.ReplayFilterMask;
			device.GfxState.ReplayFilterValue |= ReplayFilter.OtherModelB;
			device.GfxState.ReplayFilterMask |= ReplayFilter.OtherModelB;

			device.VRS.World.Setup(null);
			device.VRS.View.Setup(null);
			device.VRS.Projection.Setup(null);

			device.VRS.Apply();
		}

		/// <summary>
		/// Reverses Setup. The replay filters come back from the static copies, each render state
		/// group is restored, the light group is closed and the engine state cache is flushed.
		/// </summary>
		protected static void Restore(VRenderer renderer, VDevice device)
		{
			device.GfxState.ReplayFilterValue = OldReplayFilterValue;
			device.GfxState.ReplayFilterMask = OldReplayFilterMask;

			device.VRS.AlphaBlending.Restore();
			device.VRS.RenderOptions.Restore();
			device.VRS.ZFunction.Restore();
			device.VRS.MaterialOptions.Restore();
			device.VRS.Lights.Restore();
			device.VRS.Lights.EndGroup(false);
			device.VRS.World.Restore();
			device.VRS.View.Restore();
			device.VRS.Projection.Restore();

			device.VRS.Material.ApplyForced(); // setting null initializes color to black, do not allow that

			EngineApi.FlushStateCache(FlushFlags.All);
		}

		/// <summary>
		/// Returns a world matrix that keeps the model's rotation and translation, drops its scale,
		/// and sizes the gizmo to about GizmoSizeInPixel on screen at any distance. It reads the
		/// View and Projection properties, so these must be set first.
		/// </summary>
		protected Matrix AdjustWorldMatrixToUnitScale(Matrix worldMatrix, float renderSetupScale)
		{
			Quaternion rot;
			Vector3 scaleVec, translVec;
			PolarDecomposition.Decompose(worldMatrix, out scaleVec, out rot, out translVec);
			Matrix modelRotationOnly = Matrix.Transformation(Vector3.Zero, Quaternion.Identity, new Vector3(1, 1, 1), Vector3.Zero, rot, translVec);

			// Clip-space w of the model origin gives the depth factor. The lengths of the first
			// two rows of the inverted world-view-projection give model units per clip unit along
			// x and y, and the larger of the two is used.
			Matrix worldViewProj = Matrix.Multiply(modelRotationOnly, Matrix.Multiply(View, Projection));
			Vector4 modelPos = Vector3.Transform(new Vector3(0.0f, 0.0f, 0.0f), worldViewProj);
			float newScale = modelPos.W;
			worldViewProj.Invert();

			float widthSquared = worldViewProj.M11 * worldViewProj.M11 + worldViewProj.M12 * worldViewProj.M12 + worldViewProj.M13 * worldViewProj.M13;
			float heightSquared = worldViewProj.M21 * worldViewProj.M21 + worldViewProj.M22 * worldViewProj.M22 + worldViewProj.M23 * worldViewProj.M23;

			// For example, with w = 10, row length 0.5, GizmoSizeInPixel 100 and a 1000-pixel
			// viewport, the scale is 10·100·0.5/1000 = 0.5. It is then multiplied by
			// renderSetupScale.
			newScale *= GizmoSizeInPixel * (float)(System.Math.Sqrt((float)(System.Math.Max(widthSquared, heightSquared))) / System.Math.Max(Viewport.Width, Viewport.Height));
			newScale *= renderSetupScale;
			Matrix adjustedWorldMatrix = modelRotationOnly;

			// Only the upper 3×3 is scaled, so the translation row stays at the model position.
			adjustedWorldMatrix.M11 *= newScale;
			adjustedWorldMatrix.M12 *= newScale;
			adjustedWorldMatrix.M13 *= newScale;
			adjustedWorldMatrix.M21 *= newScale;
			adjustedWorldMatrix.M22 *= newScale;
			adjustedWorldMatrix.M23 *= newScale;
			adjustedWorldMatrix.M31 *= newScale;
			adjustedWorldMatrix.M32 *= newScale;
			adjustedWorldMatrix.M33 *= newScale;

			return adjustedWorldMatrix;
		}

		/// <summary>
		/// Rebuilds m_gizmoInstances only after a selection or hint change. Each selected node gets
		/// an instance on its nearest Axis, or a null-axis instance when it has no axis or that
		/// axis has side effects. If the instances disagree, a single master instance on the common
		/// ancestor's axis takes over.
		/// </summary>
		private void UpdateToSelection()
		{
			if (!HasSelectionChanged)
			{
				return;
			}

			HasSelectionChanged = false;
			m_gizmoInstances.Clear();

			foreach (AbsNodeBase absNode in m_selectedAbsNodes)
			{
				Axis closestParentAxis = FindClosestParentAxis(absNode);

				if (closestParentAxis == null)
				{
					m_gizmoInstances.Add(new GizmoInstance(absNode, null));
				}
				else
				{
					// A node that matches the last picking-hint link is the one just picked. It
					// gets an instance only when the hint's own nearest axis is the same axis. If
					// not, it is skipped entirely.
					bool handleLastSelection = false;
					bool indirectAction = false;

					if (PickingHint != null && PickingHint.Count > 0 &&
								!PickingHint[PickingHint.Count - 1].IsDisposed)
					{
						if (absNode.Linkable == PickingHint[PickingHint.Count - 1].Target)
						{
							handleLastSelection = true;

							Axis pickingHintAxis = FindClosestParentAxis(PickingHint);
							if (pickingHintAxis == closestParentAxis)
							{
								indirectAction = true;
							}
						}
					}

					if (!handleLastSelection || indirectAction)
					{
						// check if this axis has side effects (i.e. one node affecting content of another axis or one node before an Arrange and that node belongs to a Controller)
						bool axisHasSideEffects = false;
						foreach (AbsNodeBase currentAbsNode in closestParentAxis.AbsNodes)
						{
							if (AxisHasSideEffects(currentAbsNode))
							{
								axisHasSideEffects = true;
								break;
							}
						}

						// An axis with side effects is not driven by the gizmo. The instance keeps
						// its node but gets a null axis.
						if (axisHasSideEffects)
						{
							m_gizmoInstances.Add(new GizmoInstance(absNode, null));
						}
						else
						{
							m_gizmoInstances.Add(new GizmoInstance(absNode, closestParentAxis));
						}
					}
				}
			}

			// check if common single axis is selected, if not create the gizmo for nearest common axis for entire selection after removing all selected subaxis gizmos
			bool differentAxisFoundInSelection = false; // non-common axis (actually different axis)
			bool defined = false;
			Axis testAxis = null;
			// The first instance's axis sets the reference. Any later instance with a different
			// axis, or with no axis, marks the selection as mixed. A single instance never does.
			foreach (GizmoInstance gizmoInstance in m_gizmoInstances)
			{
				if (defined)
				{
					if (gizmoInstance.m_axis != testAxis || gizmoInstance.m_axis == null)
					{
						differentAxisFoundInSelection = true;
						break;
					}
				}
				defined = true;
				testAxis = gizmoInstance.m_axis;
			}

			// Example: nodes under axes A and B whose common ancestor lies under axis C. Both
			// become dependents, and a master instance on C is added and drawn alone. With no
			// common node, or a master without an axis, no gizmo remains.
			if (differentAxisFoundInSelection)
			{
				// backup successful selection
				AbsNodeBase origSelection = FindCommonNodeForSelection();
				if (origSelection == null)
				{
					m_gizmoInstances.Clear();
					return;
				}

				// find nearest common axis and recreate gizmo for the extracted node found as common selection root
				Axis axisForSelection = FindClosestParentAxis(origSelection);
				if (axisForSelection != null)
				{
					// check if this axis has side effects (i.e. one node affecting content of another axis or one node before an Arrange and that node belongs to a Controller)
					foreach (AbsNodeBase currentAbsNode in axisForSelection.AbsNodes)
					{
						if (AxisHasSideEffects(currentAbsNode))
						{
							axisForSelection = null; // remove that axis
							break;
						}
					}
				}

				GizmoInstance masterInstance = new GizmoInstance(origSelection, axisForSelection);
				foreach (GizmoInstance gizmoInstance in m_gizmoInstances)
				{
					gizmoInstance.m_masterGizmo = masterInstance;
				}

				m_gizmoInstances.Add(masterInstance);

				if (masterInstance.m_axis == null)
					m_gizmoInstances.Clear();
			}
		}

		/// <summary>
		/// Intersects the upward paths of all instances. For example, [n1,p,q] and [n2,p,q] trim to
		/// [p,q], giving p. It returns null when no node is shared.
		/// </summary>
		private AbsNodeBase FindCommonNodeForSelection()
		{
			List<AbsNodeBase> absPath = null;
			foreach (GizmoInstance gizmoInstance in m_gizmoInstances)
			{
				if (absPath == null)
				{
					absPath = GenerateAbsPath(m_gizmoInstances[0].m_referenceAbsNode);
				}
				else
				{
					List<AbsNodeBase> absPath2 = GenerateAbsPath(gizmoInstance.m_referenceAbsNode);
					while (absPath.Count > 0 && !absPath2.Contains(absPath[0]))
					{
						absPath.RemoveAt(0);
					}
				}
			}
			if (absPath.Count == 0)
				return null;

			return absPath[0];
		}

		/// <summary>
		/// Collects the node and its Blocking ancestors, nearest first. The loop stops once the
		/// next node's Blocking is not an AbsNodeBase, so the topmost node of the chain is not
		/// included.
		/// </summary>
		private static List<AbsNodeBase> GenerateAbsPath(AbsNodeBase abs)
		{
			List<AbsNodeBase> absBasePath = new List<AbsNodeBase>();
			do
			{
				absBasePath.Add(abs);
				abs = (AbsNodeBase)abs.Blocking;

			} while (abs.Blocking is AbsNodeBase);
			return absBasePath;
		}

		/// <summary>
		/// The node's own Linkable counts, so a node that belongs to an Axis returns that Axis.
		/// Otherwise the search recurses up the Blocking chain and returns null at the top.
		/// </summary>
		private Axis FindClosestParentAxis(AbsNodeBase absNodeBase)
		{
			if (absNodeBase.Linkable is Axis)
			{
				return (Axis)absNodeBase.Linkable;
			}
			if (absNodeBase.Blocking is AbsNodeBase)
			{
				return FindClosestParentAxis((AbsNodeBase)absNodeBase.Blocking);
			}
			return null;
		}

		/// <summary>
		/// Scans from the newest link back for an Axis target. Meeting a disposed link returns
		/// null. Otherwise it falls back to walking up from the first AbsNode of the first link's
		/// source.
		/// </summary>
		private Axis FindClosestParentAxis(List<VLink> pickingHint)
		{
			for (int i = pickingHint.Count - 1; i >= 0; i--)
			{
				if (pickingHint[i].IsDisposed)
				{
					return null;
				}

				if (pickingHint[i].Target is Axis)
					return (Axis)pickingHint[i].Target;
			}

			// for the first axis link of a new axis gizmo, hint list can be empty, if the gizmo is not just hovered (PickingRayUpdate by GizmoForm) but selected via VTask.select (Selection list setter)
			if (pickingHint.Count == 0 || pickingHint[0].Source.AbsNodeCount < 1)
				return null;

			return FindClosestParentAxis(pickingHint[0].Source.AbsNodes.Nodes[0]);
		}

		/// <summary>
		/// Recurses through dependent nodes. Selected nodes count as harmless. Any IRayIntersection
		/// node counts as a side effect. For Arrange, Switcher and Spread, only the first dependent
		/// decides.
		/// </summary>
		private bool AxisHasSideEffects(AbsNodeBase absNode)
		{
			// ignore selected subnodes
			if (m_selectedAbsNodes.Contains(absNode))
				return false;

			if (absNode is IRayIntersection)
				return true;

			if ((absNode.Linkable is Arrange) || (absNode.Linkable is Switcher) || (absNode.Linkable is Spread))
			{
				if (absNode.DepBlocking.Count > 0)
					return AxisHasSideEffects(absNode.DepBlocking.Nodes[0]);
			}

			foreach (AbsNodeBase dependentAbs in absNode.DepBlocking)
			{
				if (AxisHasSideEffects(dependentAbs))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Finds the link leading into the reference node and inserts a new Axis as its parent,
		/// between source and target, inside a BeginUpdate/EndUpdate pair. It then stores the new
		/// axis on the instance. Any exception is logged with a popup rather than rethrown.
		/// </summary>
		protected static void CreateAxis(GizmoInstance gizmoInstance)
		{
			try
			{
				VLink link = AbsNodeToLink(gizmoInstance.m_referenceAbsNode);
				VLinkable source = link.Source;
				VLinkable target = link.Target;

				if (target is BaseLayer)
				{
					return;
				}

				gizmoInstance.m_referenceAbsNode.Linkable.Site.BeginUpdate();
				// Type.GetType is called with throwOnError true, so an unresolvable type name
				// throws and is caught by the handler below.
				VLinkManager.Insert(Type.GetType("Zalrafen.Basics.Axis", true), "", link, VLinkOperation.AsParent);
				gizmoInstance.m_referenceAbsNode.Linkable.Site.EndUpdate();

				// The new axis is the source of a target link whose own source links come from the
				// original source. That is the path source → axis → target.
				foreach (VLink targetLink in target.Links)
				{
					foreach (VLink sourceLink in targetLink.Source.Links)
					{
						if (sourceLink.Source == source)
						{
							gizmoInstance.m_axis = (Axis)targetLink.Source;

							// Invalidate the abs nodes bc of some bb issues (the controller is already invalidated but NOT its children)
							source.AbsNodes.Invalidate(AbsGroup.All);
							source.AbsNodes.InvalidateRevNodes();

							Kernel.Global.GLOBALBRIDGE?.RefreshEditors(gizmoInstance);
							return;
						}
					}
				}
			}
			catch
			{
				VLog.Error("3D Manipulation Gizmo",
						"Failed to insert new axis. Please report this bug via the forum and attach a description on how to reproduce this.",
						VPopup.Always);
			}
		}

		/// <summary>
		/// Returns the first link on the node's Linkable whose source is the Linkable of the node's
		/// Blocking parent. It returns null for a null node, a non-AbsNodeBase parent, a null
		/// parent Linkable or no matching link.
		/// </summary>
		private static VLink AbsNodeToLink(AbsNodeBase absNode)
		{
			if (absNode == null)
				return null;

			if (!(absNode.Blocking is AbsNodeBase))
				return null;

			VLinkable nodePrevious = ((AbsNodeBase)absNode.Blocking).Linkable;

			if (nodePrevious == null)
				return null;

			foreach (VLink link in absNode.Linkable.Links)
			{
				if (link.Source == nodePrevious)
				{
					return link;
				}
			}
			return null;
		}
		#endregion

		#region unsafe helper functions
		/// <summary>
		/// Builds a flat ring in the XY plane around Z, starting at (0, radius). Each step has 8
		/// vertices for the outer wall, top, inner wall and bottom, with positions duplicated so
		/// every face has its own normal. Counts are ushort, so tessellationLevel must stay at or
		/// below 8191. For example, 32 steps give 256 vertices and 768 indices.
		/// </summary>
		protected static unsafe void GenerateRingGeometry(VDevice device, ushort tessellationLevel, float radius, float innerRadius, float thickness, out GeometryHandle geo)
		{
			ushort numberOfVertices = (ushort)(tessellationLevel * 8);

			geo = EngineApi.CreateGeometry();
			GeometryPara geoPara = new GeometryPara();
			geoPara.UpdatePattern = BufferUpdatePattern.CpuToGpu;
			geoPara.Topology = Topology.TriangleList;
			geoPara.VertexFormat = VertexFormat.F33_VERTEX;
			geoPara.IndexFormat = IndexFormat.Index16;
			geoPara.VertexCount = numberOfVertices;
			geoPara.IndexCount = (ushort)(3 * 8 * tessellationLevel);

			CustomVertex.PositionNormal* verts;
			ushort* indices;

			// BeginLoad gives writable vertex and index pointers for the counts in geoPara. All
			// writes below must stay within those counts before EndLoad.
			geo.BeginLoad(ref geoPara, (void**)(void*)&verts, (void**)(void*)&indices);

			// vertices
			for (ushort i = 0; i < tessellationLevel; i++)
			{
				float cos = (float)Math.Cos((2.0 * Math.PI) * i / tessellationLevel);
				float sin = (float)Math.Sin((2.0 * Math.PI) * i / tessellationLevel);

				verts[i * 8] = new CustomVertex.PositionNormal(radius * sin, radius * cos, -thickness / 2, sin, cos, 0);
				verts[i * 8 + 1] = new CustomVertex.PositionNormal(radius * sin, radius * cos, thickness / 2, sin, cos, 0);
				verts[i * 8 + 2] = new CustomVertex.PositionNormal(radius * sin, radius * cos, thickness / 2, 0, 0, 1);
				verts[i * 8 + 3] = new CustomVertex.PositionNormal(innerRadius * sin, innerRadius * cos, thickness / 2, 0, 0, 1);
				verts[i * 8 + 4] = new CustomVertex.PositionNormal(innerRadius * sin, innerRadius * cos, thickness / 2, -sin, -cos, 0);
				verts[i * 8 + 5] = new CustomVertex.PositionNormal(innerRadius * sin, innerRadius * cos, -thickness / 2, -sin, -cos, 0);
				verts[i * 8 + 6] = new CustomVertex.PositionNormal(innerRadius * sin, innerRadius * cos, -thickness / 2, 0, 0, -1);
				verts[i * 8 + 7] = new CustomVertex.PositionNormal(radius * sin, radius * cos, -thickness / 2, 0, 0, -1);
			}

			// indices
			for (ushort i = 0; i < tessellationLevel; i++)
			{
				// Each step emits four quads of two triangles each, 24 indices, joining step i to
				// step i+1. The modulo wraps the last step back to step 0 to close the ring.
				indices[i * 24 + 0] = (ushort)(8 * i);
				indices[i * 24 + 1] = (ushort)(1 + 8 * i);
				indices[i * 24 + 2] = (ushort)(1 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 3] = (ushort)(1 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 4] = (ushort)(8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 5] = (ushort)(8 * i);
				indices[i * 24 + 6] = (ushort)(2 + 8 * i);
				indices[i * 24 + 7] = (ushort)(3 + 8 * i);
				indices[i * 24 + 8] = (ushort)(3 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 9] = (ushort)(3 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 10] = (ushort)(2 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 11] = (ushort)(2 + 8 * i);
				indices[i * 24 + 12] = (ushort)(4 + 8 * i);
				indices[i * 24 + 13] = (ushort)(5 + 8 * i);
				indices[i * 24 + 14] = (ushort)(5 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 15] = (ushort)(5 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 16] = (ushort)(4 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 17] = (ushort)(4 + 8 * i);
				indices[i * 24 + 18] = (ushort)(6 + 8 * i);
				indices[i * 24 + 19] = (ushort)(7 + 8 * i);
				indices[i * 24 + 20] = (ushort)(7 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 21] = (ushort)(7 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 22] = (ushort)(6 + 8 * ((i + 1) % tessellationLevel));
				indices[i * 24 + 23] = (ushort)(6 + 8 * i);
			}

			geo.EndLoad(-1, -1, -1);
		}

		/// <summary>
		/// Builds an arrow along +X. A shallow cone cap runs from x 0.1 to a 0.02-radius shaft
		/// starting at CENTER_AREA_RADIUS. The shaft ends at 0.8, where an annulus widens to 0.1,
		/// and a cone runs from there to the tip at 1.0. There are 7 vertices and 7 triangles per
		/// step, plus one cap apex.
		/// </summary>
		protected static unsafe void GenerateTranslationAxisGeometry(VDevice device, ushort tessellationLevel, out GeometryHandle geo)
		{
			ushort numberOfVertices = (ushort)(1 + (tessellationLevel * 7));

			geo = EngineApi.CreateGeometry();
			GeometryPara geoPara = new GeometryPara();
			geoPara.UpdatePattern = BufferUpdatePattern.CpuToGpu;
			geoPara.Topology = Topology.TriangleList;
			geoPara.VertexFormat = VertexFormat.F33_VERTEX;
			geoPara.IndexFormat = IndexFormat.Index16;
			geoPara.VertexCount = numberOfVertices;
			geoPara.IndexCount = (ushort)(3 * 7 * tessellationLevel);

			CustomVertex.PositionNormal* verts;
			ushort* indices;

			geo.BeginLoad(ref geoPara, (void**)(void*)&verts, (void**)(void*)&indices);

			// vertices
			verts[0] = new CustomVertex.PositionNormal((float)0.1, 0, 0, -1, 0, 0);
			// The cone has radius 0.1 over length 0.2, so its side normal is proportional to (0.5,
			// cos, sin). That vector has length √1.25, and this factor makes it a unit normal.
			float normalizationFactor = (float)(1.0 / Math.Sqrt(1.25));
			for (ushort i = 0; i < tessellationLevel; i++)
			{
				float cos = (float)Math.Cos((2.0 * Math.PI) * i / tessellationLevel);
				float sin = (float)Math.Sin((2.0 * Math.PI) * i / tessellationLevel);

				verts[1 + i * 7] = new CustomVertex.PositionNormal(CENTER_AREA_RADIUS, cos * 0.02f, sin * 0.02f, -1, 0, 0);
				verts[1 + i * 7 + 1] = new CustomVertex.PositionNormal(CENTER_AREA_RADIUS, cos * 0.02f, sin * 0.02f, 0, cos, sin);
				verts[1 + i * 7 + 2] = new CustomVertex.PositionNormal((float)0.8, cos * 0.02f, sin * 0.02f, 0, cos, sin);
				verts[1 + i * 7 + 3] = new CustomVertex.PositionNormal((float)0.8, cos * 0.02f, sin * 0.02f, -1, 0, 0);
				verts[1 + i * 7 + 4] = new CustomVertex.PositionNormal((float)0.8, cos * 0.1f, sin * 0.1f, -1, 0, 0);
				verts[1 + i * 7 + 5] = new CustomVertex.PositionNormal((float)0.8, cos * 0.1f, sin * 0.1f, 0.5f * normalizationFactor, cos * normalizationFactor, sin * normalizationFactor);
				verts[1 + i * 7 + 6] = new CustomVertex.PositionNormal((float)1.0, 0, 0, 0.5f * normalizationFactor, cos * normalizationFactor, sin * normalizationFactor);
			}

			// indices
			for (ushort i = 0; i < tessellationLevel; i++)
			{
				// Per step: a cap fan triangle, then quads for the shaft (offsets 1–2), the
				// annulus (3–4) and the cone side (5–6). The duplicated tip vertex makes each cone
				// quad a thin sliver of two triangles.
				indices[i * 21 + 0] = 0;
				indices[i * 21 + 1] = (ushort)(1 + 7 * ((i + 1) % tessellationLevel));
				indices[i * 21 + 2] = (ushort)(1 + 7 * i);
				indices[i * 21 + 3] = (ushort)(2 + 7 * i);
				indices[i * 21 + 4] = (ushort)(2 + 7 * ((i + 1) % tessellationLevel));
				indices[i * 21 + 5] = (ushort)(3 + 7 * i);
				indices[i * 21 + 6] = (ushort)(2 + 7 * ((i + 1) % tessellationLevel));
				indices[i * 21 + 7] = (ushort)(3 + 7 * ((i + 1) % tessellationLevel));
				indices[i * 21 + 8] = (ushort)(3 + 7 * i);
				indices[i * 21 + 9] = (ushort)(4 + 7 * i);
				indices[i * 21 + 10] = (ushort)(4 + 7 * ((i + 1) % tessellationLevel));
				indices[i * 21 + 11] = (ushort)(5 + 7 * i);
				indices[i * 21 + 12] = (ushort)(4 + 7 * ((i + 1) % tessellationLevel));
				indices[i * 21 + 13] = (ushort)(5 + 7 * ((i + 1) % tessellationLevel));
				indices[i * 21 + 14] = (ushort)(5 + 7 * i);
				indices[i * 21 + 15] = (ushort)(6 + 7 * i);
				indices[i * 21 + 16] = (ushort)(6 + 7 * ((i + 1) % tessellationLevel));
				indices[i * 21 + 17] = (ushort)(7 + 7 * i);
				indices[i * 21 + 18] = (ushort)(6 + 7 * ((i + 1) % tessellationLevel));
				indices[i * 21 + 19] = (ushort)(7 + 7 * ((i + 1) % tessellationLevel));
				indices[i * 21 + 20] = (ushort)(7 + 7 * i);
			}

			geo.EndLoad(-1, -1, -1);
		}

		/// <summary>
		/// Builds a 0.02-radius shaft along +X from CENTER_AREA_RADIUS to 0.8, with a flat back
		/// cap, and a 0.2-sided cube from x 0.8 to 1.0. The cube uses 24 vertices, four per face,
		/// so each face has its own flat normal.
		/// </summary>
		protected static unsafe void GenerateScalingAxisGeometry(VDevice device, ushort tessellationLevel, out GeometryHandle geo)
		{
			ushort numberOfVertices = (ushort)(1 + tessellationLevel * 3 + 24);
			geo = EngineApi.CreateGeometry();
			GeometryPara geoPara = new GeometryPara();
			geoPara.UpdatePattern = BufferUpdatePattern.CpuToGpu;
			geoPara.Topology = Topology.TriangleList;
			geoPara.VertexFormat = VertexFormat.F33_VERTEX;
			geoPara.IndexFormat = IndexFormat.Index16;
			geoPara.VertexCount = numberOfVertices;
			geoPara.IndexCount = (ushort)(tessellationLevel * 9 + 36);

			CustomVertex.PositionNormal* verts;
			ushort* indices;

			geo.BeginLoad(ref geoPara, (void**)(void*)&verts, (void**)(void*)&indices);

			// vertices
			verts[0] = new CustomVertex.PositionNormal(CENTER_AREA_RADIUS, 0, 0, -1, 0, 0);
			for (ushort i = 0; i < tessellationLevel; i++)
			{
				float cos = (float)Math.Cos((2.0 * Math.PI) * i / tessellationLevel);
				float sin = (float)Math.Sin((2.0 * Math.PI) * i / tessellationLevel);

				verts[1 + i * 3] = new CustomVertex.PositionNormal(CENTER_AREA_RADIUS, cos * 0.02f, sin * 0.02f, -1, 0, 0);
				verts[1 + i * 3 + 1] = new CustomVertex.PositionNormal(CENTER_AREA_RADIUS, cos * 0.02f, sin * 0.02f, 0, cos, sin);
				verts[1 + i * 3 + 2] = new CustomVertex.PositionNormal((float)0.8, cos * 0.02f, sin * 0.02f, 0, cos, sin);
			}
			// axis end cube
			verts[1 + tessellationLevel * 3] = new CustomVertex.PositionNormal((float)0.8, -0.1f, -0.1f, -1, 0, 0);
			verts[1 + tessellationLevel * 3 + 1] = new CustomVertex.PositionNormal((float)0.8, -0.1f, 0.1f, -1, 0, 0);
			verts[1 + tessellationLevel * 3 + 2] = new CustomVertex.PositionNormal((float)0.8, 0.1f, 0.1f, -1, 0, 0);
			verts[1 + tessellationLevel * 3 + 3] = new CustomVertex.PositionNormal((float)0.8, 0.1f, -0.1f, -1, 0, 0);
			verts[1 + tessellationLevel * 3 + 4] = new CustomVertex.PositionNormal((float)1.0, -0.1f, 0.1f, 1, 0, 0);
			verts[1 + tessellationLevel * 3 + 5] = new CustomVertex.PositionNormal((float)1.0, -0.1f, -0.1f, 1, 0, 0);
			verts[1 + tessellationLevel * 3 + 6] = new CustomVertex.PositionNormal((float)1.0, 0.1f, -0.1f, 1, 0, 0);
			verts[1 + tessellationLevel * 3 + 7] = new CustomVertex.PositionNormal((float)1.0, 0.1f, 0.1f, 1, 0, 0);
			verts[1 + tessellationLevel * 3 + 8] = new CustomVertex.PositionNormal((float)0.8, 0.1f, 0.1f, 0, 0, 1);
			verts[1 + tessellationLevel * 3 + 9] = new CustomVertex.PositionNormal((float)0.8, -0.1f, 0.1f, 0, 0, 1);
			verts[1 + tessellationLevel * 3 + 10] = new CustomVertex.PositionNormal((float)1.0, -0.1f, 0.1f, 0, 0, 1);
			verts[1 + tessellationLevel * 3 + 11] = new CustomVertex.PositionNormal((float)1.0, 0.1f, 0.1f, 0, 0, 1);
			verts[1 + tessellationLevel * 3 + 12] = new CustomVertex.PositionNormal((float)0.8, 0.1f, -0.1f, 0, 1, 0);
			verts[1 + tessellationLevel * 3 + 13] = new CustomVertex.PositionNormal((float)0.8, 0.1f, 0.1f, 0, 1, 0);
			verts[1 + tessellationLevel * 3 + 14] = new CustomVertex.PositionNormal((float)1.0, 0.1f, 0.1f, 0, 1, 0);
			verts[1 + tessellationLevel * 3 + 15] = new CustomVertex.PositionNormal((float)1.0, 0.1f, -0.1f, 0, 1, 0);
			verts[1 + tessellationLevel * 3 + 16] = new CustomVertex.PositionNormal((float)0.8, -0.1f, -0.1f, 0, 0, -1);
			verts[1 + tessellationLevel * 3 + 17] = new CustomVertex.PositionNormal((float)0.8, 0.1f, -0.1f, 0, 0, -1);
			verts[1 + tessellationLevel * 3 + 18] = new CustomVertex.PositionNormal((float)1.0, 0.1f, -0.1f, 0, 0, -1);
			verts[1 + tessellationLevel * 3 + 19] = new CustomVertex.PositionNormal((float)1.0, -0.1f, -0.1f, 0, 0, -1);
			verts[1 + tessellationLevel * 3 + 20] = new CustomVertex.PositionNormal((float)1.0, -0.1f, -0.1f, 0, -1, 0);
			verts[1 + tessellationLevel * 3 + 21] = new CustomVertex.PositionNormal((float)1.0, -0.1f, 0.1f, 0, -1, 0);
			verts[1 + tessellationLevel * 3 + 22] = new CustomVertex.PositionNormal((float)0.8, -0.1f, 0.1f, 0, -1, 0);
			verts[1 + tessellationLevel * 3 + 23] = new CustomVertex.PositionNormal((float)0.8, -0.1f, -0.1f, 0, -1, 0);


			// indices
			for (ushort i = 0; i < tessellationLevel; i++)
			{
				// Per step: one cap triangle around vertex 0 and one shaft quad, 9 indices. The
				// open shaft end at 0.8 sits inside the cube's back face.
				indices[i * 9 + 0] = 0;
				indices[i * 9 + 1] = (ushort)(1 + 3 * ((i + 1) % tessellationLevel));
				indices[i * 9 + 2] = (ushort)(1 + 3 * i);
				indices[i * 9 + 3] = (ushort)(2 + 3 * i);
				indices[i * 9 + 4] = (ushort)(2 + 3 * ((i + 1) % tessellationLevel));
				indices[i * 9 + 5] = (ushort)(3 + 3 * i);
				indices[i * 9 + 6] = (ushort)(2 + 3 * ((i + 1) % tessellationLevel));
				indices[i * 9 + 7] = (ushort)(3 + 3 * ((i + 1) % tessellationLevel));
				indices[i * 9 + 8] = (ushort)(3 + 3 * i);
			}
			// axis end cube
			ushort currentVertexIndex = (ushort)(1 + tessellationLevel * 3);
			// Six faces, each split into two triangles (0,1,2) and (2,3,0) over its own four
			// vertices, 36 indices in total.
			for (int i = 0; i < 6; i++)
			{
				indices[9 * tessellationLevel + i * 6 + 0] = (ushort)(currentVertexIndex + i * 4);
				indices[9 * tessellationLevel + i * 6 + 1] = (ushort)(currentVertexIndex + i * 4 + 1);
				indices[9 * tessellationLevel + i * 6 + 2] = (ushort)(currentVertexIndex + i * 4 + 2);
				indices[9 * tessellationLevel + i * 6 + 3] = (ushort)(currentVertexIndex + i * 4 + 2);
				indices[9 * tessellationLevel + i * 6 + 4] = (ushort)(currentVertexIndex + i * 4 + 3);
				indices[9 * tessellationLevel + i * 6 + 5] = (ushort)(currentVertexIndex + i * 4 + 0);
			}
			geo.EndLoad(-1, -1, -1);
		}

		/// <summary>
		/// Builds an open tube along X, centred on the origin, with radius thickness/2. It has two
		/// vertices per step and no end caps. numberOfFaces reports the triangle count,
		/// 2·tessellationLevel.
		/// </summary>
		protected static unsafe void GenerateSimpleCylinderGeometry(VDevice device, ushort tessellationLevel, float length, float thickness,
			out GeometryHandle geo, out ushort numberOfVertices, out ushort numberOfFaces)
		{
			float radius = thickness / 2;

			numberOfVertices = (ushort)(tessellationLevel * 2);
			geo = EngineApi.CreateGeometry();
			GeometryPara geoPara = new GeometryPara();
			geoPara.UpdatePattern = BufferUpdatePattern.CpuToGpu;
			geoPara.Topology = Topology.TriangleList;
			geoPara.VertexFormat = VertexFormat.F33_VERTEX;
			geoPara.IndexFormat = IndexFormat.Index16;
			geoPara.VertexCount = numberOfVertices;
			geoPara.IndexCount = (ushort)(tessellationLevel * 3 * 2);

			CustomVertex.PositionNormal* verts;
			ushort* indices;

			geo.BeginLoad(ref geoPara, (void**)(void*)&verts, (void**)(void*)&indices);

			// vertices
			for (ushort i = 0; i < tessellationLevel; i++)
			{
				float cos = (float)Math.Cos((2.0 * Math.PI) * i / tessellationLevel);
				float sin = (float)Math.Sin((2.0 * Math.PI) * i / tessellationLevel);

				verts[i * 2] = new CustomVertex.PositionNormal((float)(-length / 2.0), cos * radius, sin * radius, 0, cos, sin);
				verts[i * 2 + 1] = new CustomVertex.PositionNormal((float)(length / 2.0), cos * radius, sin * radius, 0, cos, sin);
			}

			numberOfFaces = (ushort)(2 * tessellationLevel);

			// indices
			for (ushort i = 0; i < tessellationLevel; i++)
			{
				indices[i * 6 + 0] = (ushort)(2 * i);
				indices[i * 6 + 1] = (ushort)(1 + 2 * i);
				indices[i * 6 + 2] = (ushort)(2 * ((i + 1) % tessellationLevel));
				indices[i * 6 + 3] = (ushort)(2 * ((i + 1) % tessellationLevel));
				indices[i * 6 + 4] = (ushort)(1 + 2 * i);
				indices[i * 6 + 5] = (ushort)(1 + 2 * ((i + 1) % tessellationLevel));
			}

			geo.EndLoad(-1, -1, -1);
		}

		/// <summary>
		/// Builds a single coloured line segment along X, centred on the origin. The colour is
		/// packed once and written into both vertices.
		/// </summary>
		protected static unsafe void GenerateLineGeometry(VDevice device, float length, Engine.Vector4 color,
			out GeometryHandle geo, out ushort numberOfVertices, out ushort numberOfFaces)
		{
			numberOfVertices = 2;
			geo = EngineApi.CreateGeometry();
			GeometryPara geoPara = new GeometryPara();
			geoPara.UpdatePattern = BufferUpdatePattern.CpuToGpu;
			geoPara.Topology = Topology.LineList;
			geoPara.VertexFormat = VertexFormat.F31D_INDEXCOLOR;
			geoPara.IndexFormat = IndexFormat.Index16;
			geoPara.VertexCount = numberOfVertices;
			geoPara.IndexCount = 2;
			int colorAsInt = (int)color.GetColor();

			CustomVertex.PositionColored* verts;
			ushort* indices;

			geo.BeginLoad(ref geoPara, (void**)(void*)&verts, (void**)(void*)&indices);

			// vertices
			verts[0] = new CustomVertex.PositionColored((float)(-length / 2.0), 0.0f, 0.0f, colorAsInt);
			verts[1] = new CustomVertex.PositionColored((float)(length / 2.0), 0.0f, 0.0f, colorAsInt);

			numberOfFaces = 1;

			// indices
			indices[0] = 0;
			indices[1] = 1;

			geo.EndLoad(-1, -1, -1);
		}
		#endregion

		#region Helper functions for mapping
		// returns X and Y axis (both normalized)
		protected void ComputeScreenAlignedMapping(VDevice device, out Vector3 xAxis, out Vector3 yAxis)
		{
			Vector3 nearPoint;
			Vector3 farPoint;
			Ray viewingRay;

			nearPoint = VMath.Unproject(new Vector3(device.RenderWindowSize.Width / 2.0f, device.RenderWindowSize.Height / 2.0f, 0.0f), MappingViewport, MappingProjection, MappingView, MappingWorld);
			farPoint = VMath.Unproject(new Vector3(device.RenderWindowSize.Width / 2.0f, device.RenderWindowSize.Height / 2.0f, 1.0f), MappingViewport, MappingProjection, MappingView, MappingWorld);
			farPoint -= nearPoint;

			viewingRay = new Ray(nearPoint, farPoint);
			viewingRay.Direction.Normalize();

			// calculate point in origin (or centerAxis)
			Vector3 onlyZComponentViewingRayPosition = viewingRay.Position + viewingRay.Direction * Vector3.Dot(Vector3.Negate(viewingRay.Position), viewingRay.Direction);


			// calculate point that is far to left 

			nearPoint = VMath.Unproject(new Vector3(device.RenderWindowSize.Width / 4.0f, device.RenderWindowSize.Height / 2.0f, 0.0f), MappingViewport, MappingProjection, MappingView, MappingWorld);
			farPoint = VMath.Unproject(new Vector3(device.RenderWindowSize.Width / 4.0f, device.RenderWindowSize.Height / 2.0f, 1.0f), MappingViewport, MappingProjection, MappingView, MappingWorld);
			farPoint -= nearPoint;

			// build ray
			Ray viewingRay2 = new Ray(nearPoint, farPoint);
			// Ray-plane intersection: P2 + D2·(−P2·D)/(D2·D) lies on the plane through the origin
			// with normal D, so the two points are at the same view depth.
			Vector3 far2 = viewingRay2.Position + viewingRay2.Direction * Vector3.Dot(Vector3.Negate(viewingRay2.Position), viewingRay.Direction) / Vector3.Dot(viewingRay2.Direction, viewingRay.Direction);

			// do math for screen aligned axis
			xAxis = Vector3.Subtract(far2, onlyZComponentViewingRayPosition);
			xAxis.Normalize();
			yAxis = Vector3.Cross(xAxis, viewingRay.Direction);
			yAxis.Normalize();
		}
		#endregion

		#region Helper functions for action handling
		/// <summary>
		/// Hit-tests a thick ring around primaryAxis. The caps are annuli of width thickness at
		/// ±thickness/2. The hull is a cylinder of radius radius limited to that slab. It returns
		/// the smallest Euclidean hit distance from the ray origin and the point at that distance.
		/// </summary>
		protected static bool IntersectCylinder(Ray viewingRay, Vector3 primaryAxis, float radius, float thickness, out float distance, out Vector3 closestIntersectionPoint)
		{
			distance = float.MaxValue;
			float distanceBetweenCylinders = thickness / 2;
			float t;
			Vector3 intersectionCandidate;
			float distanceFromMiddlePointSquared;

			// startside/caps of cylinder
			if (Math.Abs(Vector3.Dot(primaryAxis, viewingRay.Direction)) > 0.00001) // caps (negated because direction doesn't always point from near to far)
			{
				t = (-1) * (Vector3.Dot(primaryAxis, viewingRay.Position) - distanceBetweenCylinders) / Vector3.Dot(primaryAxis, viewingRay.Direction);
				if (t >= 0)
				{
					intersectionCandidate = viewingRay.Position + t * viewingRay.Direction;
					distanceFromMiddlePointSquared = Vector3.DistanceSquared(primaryAxis * distanceBetweenCylinders, intersectionCandidate);
					if (distanceFromMiddlePointSquared >= (radius - distanceBetweenCylinders) * (radius - distanceBetweenCylinders) && distanceFromMiddlePointSquared <= (radius + distanceBetweenCylinders) * (radius + distanceBetweenCylinders))
					{
						distance = Math.Min(distance, Vector3.Distance(intersectionCandidate, viewingRay.Position));
					}
				}
			}
			if (Math.Abs(Vector3.Dot(primaryAxis, viewingRay.Direction)) > 0.00001) // caps (negated because direction doesn't always point from near to far)
			{
				t = (-1) * (Vector3.Dot(primaryAxis, viewingRay.Position) + distanceBetweenCylinders) / Vector3.Dot(primaryAxis, viewingRay.Direction);
				if (t >= 0)
				{
					intersectionCandidate = viewingRay.Position + t * viewingRay.Direction;
					distanceFromMiddlePointSquared = Vector3.DistanceSquared(primaryAxis * distanceBetweenCylinders, intersectionCandidate);
					if (distanceFromMiddlePointSquared >= (radius - distanceBetweenCylinders) * (radius - distanceBetweenCylinders) && distanceFromMiddlePointSquared <= (radius + distanceBetweenCylinders) * (radius + distanceBetweenCylinders))
					{
						distance = Math.Min(distance, Vector3.Distance(intersectionCandidate, viewingRay.Position));
					}
				}
			}

			Vector3 secondaryAxis1;
			Vector3 secondaryAxis2;
			// Only a component of exactly 1 selects the X or Y branch. Every other primaryAxis
			// takes the branch that uses X and Y as the secondary axes.
			if (primaryAxis.X == 1)
			{
				secondaryAxis1 = new Vector3(0, 1, 0);
				secondaryAxis2 = new Vector3(0, 0, 1);
			}
			else
			{
				if (primaryAxis.Y == 1)
				{
					secondaryAxis1 = new Vector3(1, 0, 0);
					secondaryAxis2 = new Vector3(0, 0, 1);
				}
				else
				{
					secondaryAxis1 = new Vector3(1, 0, 0);
					secondaryAxis2 = new Vector3(0, 1, 0);
				}
			}

			// cylinder hull
			float distanceToCylinderAxis1 = Vector3.Dot(viewingRay.Position, secondaryAxis1);
			float distanceToCylinderAxis2 = Vector3.Dot(viewingRay.Position, secondaryAxis2);
			float axis1ComponentOfDirection = Vector3.Dot(viewingRay.Direction, secondaryAxis1);
			float axis2ComponentOfDirection = Vector3.Dot(viewingRay.Direction, secondaryAxis2);

			// Quadratic a·t² + halfB·t + c = 0 for the ray against a cylinder of radius radius,
			// built from the ray components perpendicular to primaryAxis.
			float a = axis1ComponentOfDirection * axis1ComponentOfDirection + axis2ComponentOfDirection * axis2ComponentOfDirection;
			float halfB = 2.0f * (axis1ComponentOfDirection * distanceToCylinderAxis1 + axis2ComponentOfDirection * distanceToCylinderAxis2);
			float c = distanceToCylinderAxis1 * distanceToCylinderAxis1 + distanceToCylinderAxis2 * distanceToCylinderAxis2 - radius * radius;
			float d = halfB * halfB - 4 * a * c;

			if (d >= 0)
			{
				d = (float)Math.Sqrt(d);
				float t1 = (-halfB + d) / (2.0f * a);
				// The second root is computed in the alternate form 2c/(−B+√d). The smaller root
				// is then recomputed from the larger with the product t1·t2 = c/a, which avoids
				// cancellation when one root is tiny.
				float t2 = (2.0f * c) / (-halfB + d);

				if (Math.Abs(t1) > Math.Abs(t2))
					t2 = c / (a * t1);
				else
					t1 = c / (a * t2);

				if (t1 >= 0)
				{
					Vector3 intersectPoint = viewingRay.Position + t1 * viewingRay.Direction;
					float distanceToPlane = Vector3.Dot(intersectPoint, primaryAxis);
					if ((-distanceBetweenCylinders <= distanceToPlane) && (distanceToPlane <= distanceBetweenCylinders))
					{
						distance = Math.Min(distance, Vector3.Distance(intersectPoint, viewingRay.Position));
					}
				}

				if (t2 >= 0)
				{
					Vector3 intersectPoint = viewingRay.Position + t2 * viewingRay.Direction;
					float distanceToPlane = Vector3.Dot(intersectPoint, primaryAxis);
					if ((-distanceBetweenCylinders <= distanceToPlane) && (distanceToPlane <= distanceBetweenCylinders))
					{
						distance = Math.Min(distance, Vector3.Distance(intersectPoint, viewingRay.Position));
					}
				}
			}

			if (distance != float.MaxValue)
			{
				// distance is a length, so dividing by the direction's length turns it back into a
				// ray parameter.
				closestIntersectionPoint = viewingRay.Position + (distance / viewingRay.Direction.Length()) * viewingRay.Direction;
				return true;
			}
			else
			{
				closestIntersectionPoint = new Vector3();
				return false;
			}
		}
		#endregion

		#region Inner classes
		/// <summary>
		/// Pairs a reference node with the Axis it edits, which may be null. It also holds the
		/// matrices computed for it on the last Render. A non-null m_masterGizmo makes it a
		/// dependent that is neither drawn nor hit-tested.
		/// </summary>
		protected class GizmoInstance
		{
			#region Members
			public AbsNodeBase m_referenceAbsNode;
			public GizmoInstance m_masterGizmo;
			public Axis m_axis;

			public Matrix m_world;
			public Matrix m_view;
			public Matrix m_projection;
			public Viewport m_viewport;
			#endregion

			#region C'tors
			public GizmoInstance(AbsNodeBase absNode, Axis axis)
			{
				m_referenceAbsNode = absNode;
				m_axis = axis;
			}
			#endregion

			#region Helper functions
			/// <summary>
			/// Starts from the node's absolute world matrix. Matrices follow the row-vector
			/// convention, so the leftmost factor applies first. Property-aligned mode replaces the
			/// axis's own transform with just its position. Rotation and scaling gizmos then move
			/// the origin to the rotation or scaling centre and cancel the axis scaling, for
			/// example ScalingX 2 with ScalingFactorAll 1.5 gives 1/3.
			/// </summary>
			public void UpdateWorldViewProjectionMatrices(VDevice device, Viewport viewport, bool bIsPropertyAligned, bool bIsRotationGizmo, bool bIsScalingGizmo)
			{
				m_world = m_referenceAbsNode.RetrieveAbsoluteWorldMatrix(false);
				if (bIsPropertyAligned && m_axis != null && !bIsScalingGizmo)
				{
					Matrix axisWorldInv = m_axis.World;
					axisWorldInv.Invert();
					m_world = Matrix.Multiply(Matrix.Translation(m_axis.PositionX, m_axis.PositionY, m_axis.PositionZ), Matrix.Multiply(axisWorldInv, m_world));
				}
				if (bIsRotationGizmo && m_axis != null && !bIsPropertyAligned)
				{
					// Applies only when a rotation centre is set and some scaling value is
					// non-zero. It moves the pivot from the scaling centre to the rotation centre
					// and removes the scaling.
					if (m_axis.RotationCenterX != 0.0f || m_axis.RotationCenterY != 0.0f || m_axis.RotationCenterZ != 0.0f)
					{
						if (m_axis.ScalingX != 0.0f || m_axis.ScalingY != 0.0f || m_axis.ScalingZ != 0.0f || m_axis.ScalingFactorAll != 0.0f)
						{
							Matrix rotationCenterMatrix = Matrix.Translation(m_axis.RotationCenterX, m_axis.RotationCenterY, m_axis.RotationCenterZ);
							Matrix scalingCenterMatrix = Matrix.Translation(m_axis.ScalingCenterX, m_axis.ScalingCenterY, m_axis.ScalingCenterZ);
							Matrix scalingMatrixInv = Matrix.Scaling(1.0f / (m_axis.ScalingX * m_axis.ScalingFactorAll), 1.0f / (m_axis.ScalingY * m_axis.ScalingFactorAll), 1.0f / (m_axis.ScalingZ * m_axis.ScalingFactorAll));
							Matrix scalingCenterMatrixInv = Matrix.Translation(-1.0f * m_axis.ScalingCenterX, -1.0f * m_axis.ScalingCenterY, -1.0f * m_axis.ScalingCenterZ);
							m_world = Matrix.Multiply(rotationCenterMatrix, Matrix.Multiply(scalingCenterMatrixInv, Matrix.Multiply(scalingMatrixInv, Matrix.Multiply(scalingCenterMatrix, m_world))));
						}
					}
				}
				if (bIsScalingGizmo && m_axis != null)
				{
					if (m_axis.ScalingCenterX != 0.0f || m_axis.ScalingCenterY != 0.0f || m_axis.ScalingCenterZ != 0.0f)
					{
						Matrix scalingMatrixInv = Matrix.Scaling(1.0f / (m_axis.ScalingX * m_axis.ScalingFactorAll), 1.0f / (m_axis.ScalingY * m_axis.ScalingFactorAll), 1.0f / (m_axis.ScalingZ * m_axis.ScalingFactorAll));
						Matrix scalingCenterMatrix = Matrix.Translation(m_axis.ScalingCenterX, m_axis.ScalingCenterY, m_axis.ScalingCenterZ);
						m_world = Matrix.Multiply(scalingMatrixInv, Matrix.Multiply(scalingCenterMatrix, m_world));
					}
				}

				m_view = m_referenceAbsNode.RetrieveAbsoluteViewMatrix(false);
				m_projection = m_referenceAbsNode.RetrieveAbsoluteProjectionMatrix(false, device);
				m_viewport = viewport;
			}

			public bool IsDependentOnOtherGizmo
			{
				get { return m_masterGizmo != null; }
			}

			/// <summary>
			/// Converts Euler angles in degrees to quaternions and multiplies them in the order the
			/// enum names. An unknown order yields the identity.
			/// </summary>
			private static Matrix GenerateRotationMatrix(float rotationX, float rotationY, float rotationZ, Axis.AxisRotationOrder order)
			{
				Quaternion quaternion1, quaternion2, quaternion3;
				float piOver180 = (float)(Math.PI / 180.0);

				switch (order)
				{
					case Axis.AxisRotationOrder.ZXY:
						quaternion1 = Quaternion.RotationAxis(Vector3Ex.Z, rotationZ * piOver180);
						quaternion2 = Quaternion.RotationAxis(Vector3Ex.X, rotationX * piOver180);
						quaternion3 = Quaternion.RotationAxis(Vector3Ex.Y, rotationY * piOver180);
						break;
					case Axis.AxisRotationOrder.ZYX:
						quaternion1 = Quaternion.RotationAxis(Vector3Ex.Z, rotationZ * piOver180);
						quaternion2 = Quaternion.RotationAxis(Vector3Ex.Y, rotationY * piOver180);
						quaternion3 = Quaternion.RotationAxis(Vector3Ex.X, rotationX * piOver180);
						break;
					case Axis.AxisRotationOrder.YZX:
						quaternion1 = Quaternion.RotationAxis(Vector3Ex.Y, rotationY * piOver180);
						quaternion2 = Quaternion.RotationAxis(Vector3Ex.Z, rotationZ * piOver180);
						quaternion3 = Quaternion.RotationAxis(Vector3Ex.X, rotationX * piOver180);
						break;
					case Axis.AxisRotationOrder.YXZ:
						quaternion1 = Quaternion.RotationAxis(Vector3Ex.Y, rotationY * piOver180);
						quaternion2 = Quaternion.RotationAxis(Vector3Ex.X, rotationX * piOver180);
						quaternion3 = Quaternion.RotationAxis(Vector3Ex.Z, rotationZ * piOver180);
						break;
					case Axis.AxisRotationOrder.XYZ:
						quaternion1 = Quaternion.RotationAxis(Vector3Ex.X, rotationX * piOver180);
						quaternion2 = Quaternion.RotationAxis(Vector3Ex.Y, rotationY * piOver180);
						quaternion3 = Quaternion.RotationAxis(Vector3Ex.Z, rotationZ * piOver180);
						break;
					case Axis.AxisRotationOrder.XZY:
						quaternion1 = Quaternion.RotationAxis(Vector3Ex.X, rotationX * piOver180);
						quaternion2 = Quaternion.RotationAxis(Vector3Ex.Z, rotationZ * piOver180);
						quaternion3 = Quaternion.RotationAxis(Vector3Ex.Y, rotationY * piOver180);
						break;
					default: // should not happen
						quaternion1 = Quaternion.Identity;
						quaternion2 = Quaternion.Identity;
						quaternion3 = Quaternion.Identity;
						break;
				}
				return Matrix.RotationQuaternion(Quaternion.Multiply(Quaternion.Multiply(quaternion1, quaternion2), quaternion3));
			}
			#endregion
		}
		#endregion

		/// <summary>
		/// Which handle a drag holds. None means idle, and this enum is what MouseDown, MouseMove,
		/// MouseUp and the key handlers test.
		/// </summary>
		protected enum SelectionType
		{
			None = 0,
			xAxis = 1,
			yAxis = 2,
			zAxis = 3,
			Center = 4,
		}
	}
}
