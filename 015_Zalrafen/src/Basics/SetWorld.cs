/*
 * Holds a world matrix and a combination order, and turns them into the world transform applied
 * while rendering. When the Setup group is validated, ValidateComponent2 copies the settings into
 * useMatrix and order and invalidates the render-side node. The nested ABS node then rebuilds its
 * world matrix in Validate2 from World.WorldMatrix and those copies. Its Setup registers it with
 * the device's world state, and Restore undoes that. The stream is written at version 2, and older
 * streams carry one extra value that is read and later disposed.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Microsoft.DirectX;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.DB;
using Kernel = Zalrafen.Kernel;


using IBindable = Zalrafen.Kernel.IBindable;
using VParam = Zalrafen.Kernel.CModel.VParam;
using TParam = Zalrafen.Kernel.CModel.TParam;
using Path = Zalrafen.Kernel.DB.Path;

namespace Zalrafen.Basics 
{
	[VToolBoxItem("World","","Icons.SetWorld.png","Zalrafen.Nodes.Design",ParentItem=typeof(Axis))]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Zalrafen.Kernel.CModel.ClassIcon("Icons.SetWorld.png", "Zalrafen.Nodes.Design")]
	[Category("World")]
	public class SetWorld : VSingleLinkable, Zalrafen.Kernel.Sys.ILocalTransformation, Zalrafen.Kernel.CModel.IManagedCategories
	{
		private VInt32 _Order;
		private VMatrix _World;
		/// <summary>
		/// Set only when a version 1 or older stream is read, and cleared again by
		/// OnDeserialization.
		/// </summary>
		private VInt32 _old_Index;
		/// <summary>
		/// Copy of Order taken during Setup validation, which ABS.Validate2 reads instead of the
		/// live property.
		/// </summary>
		private MatrixOrder order;

		#region Initialization

		protected override VEdition Edition
		{
			get { return Zalrafen.Kernel.IO.VEdition.Universal; }
		}

		//override property
		protected override BGroup InputGroups
		{
			get
			{
				//only sub components are setup after settings changes (rendering)
				return BGroup.Setup;
			}
		}

		public override bool CanCollapseContent { get { return true; } }

		public SetWorld(Zalrafen.Kernel.CModel.VSite site, string name)
			: base (site, name)
		{
			_Order = new VInt32(BGroup.Setup, this, 0);
			_World = new VMatrix(BGroup.Setup, this, Matrix.Identity);

			_Order.Favored = true;
			_World.Favored = true;
		}

		#endregion

		#region Properties.....................................................

	
		[MinMax(0, 255)]
		[DefaultValue(0)]
		[Category("World")]
		[VBindable]
		public MatrixOrder Order
		{
			// The enum is stored as an int in _Order, so both accessors cast, and MinMax keeps the
			// stored int within 0 to 255.
			get { return (MatrixOrder)_Order.Value; }
			set { _Order.SetValue((int)value); }
		}

		[Category("World")]
		[VBindable(Substitutable=true)]
		public Matrix World
		{
			get { return _World.Value; }
			set { _World.SetValue(value); }
		}
		/// <summary>
		/// Property-grid reset for World, named after the property so ComponentModel can find it.
		/// </summary>
		void ResetWorld() { World = Matrix.Identity; }


		#endregion

		#region Serialization...............

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize must read the same fields in this same order.
			serializer.WriteVersion(2);

			serializer.Write(_Order);
			serializer.Write(_World);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			short version = deserializer.ReadVersion(2);

			// Streams at version 1 or older hold an extra VInt32 before _Order, and it must be
			// consumed to keep the read position aligned.
			if (version <= 1)
			{
				_old_Index = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_old_Index = null;
			}

			_Order = (VInt32)deserializer.ReadObject();
			_World = (VMatrix)deserializer.ReadObject();
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			// A failure while disposing the old value is ignored, and the field is cleared either
			// way.
			try
			{
				if (_old_Index != null)
				{
					_old_Index.Dispose();
				}
			}
			catch
			{
			}
			_old_Index = null;
		}

		#endregion

		#region Abstract Implementation........

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			#region Settings area: Update settings on main thread (independent of anything else)
			// Taking a snapshot here means a settings change reaches rendering only through this
			// group, and the invalidation makes ABS recompute its world matrix.
			if ((groups & BGroup.Setup) != 0)
			{
				Matrix local = this._World.Value;
				MatrixOrder order = (MatrixOrder)this._Order.Value;

				useMatrix = local;
				this.order = order;
				if (absNodes != null)
				{
					absNodes.Invalidate(AbsGroup.LightWorldSet);
					absNodes.InvalidateRevNodes();
				}
			}
			#endregion
			return groups;
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}


		#endregion

		#region ABS

		private class ABS : AbsNode, IAbsWorld
		{
			private SetWorld	setWorld;

			//mutable variables
			private Matrix world;

			public ABS(SetWorld setWorld)
				: base(setWorld)
			{
				this.setWorld = setWorld;
			}

			#region IAbsWorld Members

			Matrix IAbsWorld.WorldMatrix
			{
				get { return this.world; }
			}

			void IAbsWorld.ApplyWorld(Kernel.Gfx.VDevice device)
			{
				device.Device.Transform.World = this.world;
			}

			#endregion

			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				#region Manual Thread
				// Recomputes only when not blocked and when either world-related group is invalid.
				if (!manualBlocked && ((InvalidGroups & (AbsGroup.LightWorldSet | AbsGroup.WorldMatrix)) != 0))
				{
					// An inactive node passes the incoming world matrix through unchanged.
					if (this.Inactive)
					{
						world = World.WorldMatrix;
					}
					else
					{
						switch (setWorld.order)
						{
							// Prepend puts the local matrix first, so with DirectX row vectors it
							// is applied before World.WorldMatrix. For example, a local scale
							// followed by a translation from World.WorldMatrix scales about the
							// origin before moving.
							case MatrixOrder.Prepend:
								world = Matrix.Multiply(this.setWorld.useMatrix, World.WorldMatrix);
								break;
							// Append applies World.WorldMatrix first and the local matrix after
							// it.
							case MatrixOrder.Append:
								world = Matrix.Multiply(World.WorldMatrix, this.setWorld.useMatrix);
								break;
							// Any other order value replaces World.WorldMatrix with the local
							// matrix outright.
							default:
								world = this.setWorld.useMatrix;
								break;
						}
					}

					this.InvalidateWorld();
				}
				#endregion
			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Registers this node as the world source through IAbsWorld, and Restore releases
				// it.
				device.VRS.World.Setup(this);
				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.World.Restore();
			}
		}

		#endregion

		#region ILocalTransformation Members

		/// <summary>
		/// Stays at identity until the first Setup validation, so GetLocalMatrix returns the last
		/// snapshot rather than _World's current value.
		/// </summary>
		private Matrix useMatrix = Matrix.Identity;

		public Matrix GetLocalMatrix()
		{
			return this.useMatrix;
		}


		#endregion

		#region IManagedCategories Members

		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public string[] GetSortedCats()
		{
			return (new String[]{"World","State"});
		}

		#endregion




	}
}
