/*
 * SetView keeps a bindable view matrix in input group A. When that group validates, it caches the
 * matrix along with the camera position and forward direction taken from its inverse, then
 * invalidates the view group of its render nodes. Each nested ABS node copies those cached values
 * in Validate2, or its parent's view while inactive. Between Setup and Restore it pushes them onto
 * the device's view state. ViewBase is a separate component holding a view matrix and an
 * integer-stored coordinate system, both written behind a version tag.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Drawing;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;

using Zalrafen.Kernel.CModel;

using SlimDX;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
	[Zalrafen.Kernel.MetaDataAttribute]
	public class SetView : VSingleLinkable, IDynamicIcon, IManagedCategories
	{
		/// <summary>
		/// Living in group A, a change to this matrix makes ValidateComponent2 recompute the cached
		/// position and direction.
		/// </summary>
		protected VMatrix _View;

		public SetView(VSite site, string name) : base(site, name)
		{
			// The identity default leaves the camera at the origin looking along +Z until a matrix
			// is set or bound.
			_View = new VMatrix(BGroup.A, this, MatrixEx.Identity);
		}

		protected override BGroup InputGroups { get { return BGroup.A; } }

		///////////////////////////////////////////////////////

		[VCategory("View")]
		[VBindable(Substitutable = true)]
		public Matrix View
		{
			get { return _View.Value; }
			set { _View.SetValue(value); }
		}

		/// <summary>
		/// Assigning through the property goes through SetValue, so the reset invalidates group A
		/// like any other change.
		/// </summary>
		void ResetView() { View = MatrixEx.Identity; }

		///////////////////////////////////////////////////////

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version is written after the base data, and Deserialize reads base, version and
			// matrix in exactly this order.
			serializer.WriteVersion(1);
			serializer.Write(_View);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			// The read object replaces the VMatrix made by the constructor.
			_View = (VMatrix)deserializer.ReadObject();
		}

		///////////////////////////////////////////////////////

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// Position and direction come from the inverse view matrix: its translation row is
				// the camera position in world space.
				useMatrix = _View.Value;

				Matrix iv = useMatrix;
				iv.Invert();

				// Example: a pure-translation view with M41..M43 of (1, 2, 3) inverts to (-1, -2,
				// -3), which becomes the camera position.
				usePosition.X = iv.M41;
				usePosition.Y = iv.M42;
				usePosition.Z = iv.M43;

				// Camera forward is +Z in view space, mapped to world space by the inverse.
				useDirection = Vector3.TransformNormal(new Vector3(0, 0, 1), iv);
				// Normalizing keeps the direction unit length even when the matrix carries scale.
				useDirection.Normalize();

				// No base call here: the groups are returned unchanged.
				if (absNodes != null) absNodes.Invalidate(AbsGroup.View);
			}

			return groups;
		}

		/// <summary>
		/// These cached values are shared with every ABS node of this component and copied in its
		/// Validate2. The direction and position stay zero until the first group A validation.
		/// </summary>
		Matrix useMatrix = MatrixEx.Identity;
		Vector3 useDirection, usePosition;

		protected override AbsNodeBase CreateAbsNode() { return new ABS(this); }

		class ABS : AbsNode, IAbsView, IAbsRenderSetup
		{
			/// <summary>
			/// The node keeps its own snapshot, so later changes to the component's cache reach it
			/// only through Validate2.
			/// </summary>
			SetView setView;
			Matrix view;
			Vector3 viewDir, viewPos;

			public ABS(SetView setView) : base(setView) { this.setView = setView; }

			public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.None)
			{
				return this.RenderSetup.RenderSetupFlags(currentFlags);
			}

			Matrix IAbsView.ViewMatrix { get { return view; } }
			Vector3 IAbsView.ViewDirection { get { return viewDir; } }
			Vector3 IAbsView.ViewPosition { get { return viewPos; } }
			/// <summary>
			/// The origin is always identity for this view.
			/// </summary>
			Matrix IAbsView.ViewOrigin { get { return Matrix.Identity; } }

			void IAbsView.ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
			{
				// In fake mode, apply with this node's own render-setup flags instead of the
				// allowed set.
				if (allowedSetup.HasFlag(RenderSetupManipulator.Fake))
					device.SetTransformRef(TransformState.View, RenderSetupFlags(RenderSetupManipulator.None), ref view);
				else
					device.SetTransformRef(TransformState.View, allowedSetup, ref view);
			}


			/// <summary>
			/// The copy happens only when the node is not manually blocked and its InactiveView
			/// group is marked invalid.
			/// </summary>
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked)
				{
					if ((InvalidGroups & AbsGroup.InactiveView) != 0)
					{
						if (Inactive)
						{
							// When inactive, pass through the view inherited from the parent
							// instead of this node's matrix.
							view = View.ViewMatrix;
							viewDir = View.ViewDirection;
							viewPos = View.ViewPosition;
						}
						else
						{
							view = setView.useMatrix;
							viewDir = setView.useDirection;
							viewPos = setView.usePosition;
						}

						// Signals that this node's view values changed once they have been
						// replaced.
						InvalidateView();
					}
				}
			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// The View setup and Restore calls must pair, so content below this node sees this
				// view and the previous one comes back afterwards.
				device.VRS.View.Setup(this);
				return true;
			}
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.View.Restore();
			}
		}


		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// Show the icon of the bound source when it has a dynamic icon, so the node reflects
			// the camera driving it.
			if (_View.Binding != null &&
				_View.Binding.SourceC is IDynamicIcon)
			{
				return ((IDynamicIcon)_View.Binding.SourceC).GetImage(classIconProvider, renderer);
			}

			// Falls back to the class icon when nothing is bound or the source has no dynamic
			// icon.
			return classIconProvider.GetClassIcon(GetType());
		}

		/// <summary>
		/// Categories are shown in the SORTED order, and a null collapsed list collapses none by
		/// default.
		/// </summary>
		public bool CanSort { get { return true; } }
		public string[] GetDefaultCollapsed() { return null; }

		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] { "View", "State" };

		public virtual string[] GetSortedCats() { return SORTED; }

		public override bool CanCollapseContent { get { return true; } }
	}

	///////////////////////////////////////////////////////
	#region class ViewBase
	[Zalrafen.Kernel.MetaDataAttribute]
	public class ViewBase : VComponent, IManagedCategories, IDoNotOptimize
	{
		/// <summary>
		/// The view matrix sits in group a rather than the input group A, and it is bindable only
		/// as a source.
		/// </summary>
		protected VMatrix _View;
		protected VInt32 _System;


		///////////////////////////////////////////////////////

		protected override BGroup InputGroups { get { return BGroup.A; } }

		///////////////////////////////////////////////////////

		[VCategory("View")]
		[VBindable(VBindableSupport.Source)]
		public Matrix View { get { return _View.Value; } set { _View.SetValue(value); } }


		[VCategory("Coordinates")]
		[DefaultValue(VCoordinateSystem.LeftHanded)]
		public VCoordinateSystem System { get { return (VCoordinateSystem)_System.Value; } set { _System.SetValue((int)value); } }


		///////////////////////////////////////////////////////

		public ViewBase(VSite site, string name) : base(site, name)
		{
			_View = new VMatrix(BGroup.a, this, MatrixEx.Identity);
			// 1 is the stored form of the default coordinate system; it is kept as an integer and
			// cast on access.
			_System = new VInt32(BGroup.A, this, 1);
		}

		///////////////////////////////////////////////////////

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 covers both fields, and Deserialize must read _View before _System to
			// match this order.
			serializer.WriteVersion(2);
			serializer.Write(_View);
			serializer.Write(_System);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			_View = (VMatrix)deserializer.ReadObject();
			_System = (VInt32)deserializer.ReadObject();
		}

		///////////////////////////////////////////////////////
		public bool CanSort { get { return true; } }
		public string[] GetDefaultCollapsed() { return null; }

		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] { "Coordinates", "Position", "Target", "Direction", "Orbit" };
		/// <summary>
		/// Categories appear in this fixed order: Coordinates, Position, Target, Direction, Orbit.
		/// </summary>
		public string[] GetSortedCats() { return SORTED; }
		///////////////////////////////////////////////////////

		public OptimzationBanReason GetReason() { return OptimzationBanReason.Rendering; }
	}
	#endregion
}
