/*
 * Lays out the targets linked to this component's outputs by giving each one its own translation.
 * Per axis, the translation puts a node's transformed bounding box at its min, centre or max, and
 * chain modes place the nodes one after another with a fixed gap. Abs scanning creates a master
 * node (index -1) plus one node per output. The master's ArrangeNow writes the translations, and
 * each per-output node folds its translation into its world matrix in Validate2. An optional
 * IArrange control, attached when group B validates, can drive scrolling with pauses and fills, or
 * a wrapping layout. Changing alignment or offsets (group A) invalidates the nodes so the
 * arrangement is computed again.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Component with two input groups: A holds alignment and gaps, B holds the optional control.
	/// The bounding box it reports is the union of its per-output nodes' boxes.
	/// </summary>
	[MetaData]
	public class Arrange : VSingleLinkable, IManagedCategories, IAbsBoundingBox, IBoundingBoxDependant, IArrangeComponent
	{
		/// <summary>
		/// Adds no members; it only fixes the generic argument to Arrange.
		/// </summary>
		[MetaData]
		public class AliasArrangeTB : VComponentAlias<Arrange>
		{
		}

		/// <summary>
		/// Editable settings stored as V* values; ValidateComponent2 copies them into the plain
		/// fields below.
		/// </summary>
		protected VInt32 _AlignmentX;
		protected VInt32 _AlignmentY;
		protected VInt32 _AlignmentZ;
		protected VSingle _ChainOffsetX;
		protected VSingle _ChainOffsetY;
		protected VSingle _ChainOffsetZ;
		/// <summary>
		/// Bindable source of the IArrange that is registered with this component.
		/// </summary>
		private VController<IArrange> _Control;
		/// <summary>
		/// Extra model-space transform that the master multiplies in front of its world matrix;
		/// group A validation resets it to identity.
		/// </summary>
		private SlimDX.Matrix useMatrix;
		private AlignX alignX;
		private AlignY alignY;
		private AlignZ alignZ;
		private float chainOffsX;
		private float chainOffsY;
		private float chainOffsZ;
		/// <summary>
		/// The IArrange that is currently registered; it is compared with _Control.Value to detect
		/// a change.
		/// </summary>
		private IArrange iArrange;
		/// <summary>
		/// Output index during AbsScanDown (output i is stored as i + 1, and 0 means no output).
		/// CreateAbsNode subtracts 1 from it.
		/// </summary>
		private int index;
		/// <summary>
		/// Non-null only while AbsScanDown is looping over the outputs for this tree, which lets
		/// the nested calls know they are nested.
		/// </summary>
		private AbsTree lastAbsTree;
		/// <summary>
		/// Last tree that was scanned. It is kept so that controllers attached later can be advised
		/// with the right tree.
		/// </summary>
		private AbsTree saveAbsTree;
		/// <summary>
		/// Set once GetBoundingBoxData has cached a non-empty box. ArrangeNow clears it after every
		/// arrangement.
		/// </summary>
		protected bool haveBB;
		private Vector3 bbMin = Vector3Ex.Empty;
		private Vector3 bbMax = Vector3Ex.Empty;
		private AbsBoundingBoxType bbType;
		/// <summary>
		/// Set by InvalidateDueBBValidation to force the next ArrangeNow to invalidate RevNodes
		/// even when the block hash is unchanged.
		/// </summary>
		private bool revalidateRevNode;

		/// <summary>
		/// Method names that FireEvent looks up on an item's target.
		/// </summary>
		internal const string TICKER_IN = "TickerIn";
		internal const string TICKER_FIRST_IN = "TickerFirstIn";
		internal const string TICKER_OUT = "TickerOut";
		internal const string TICKER_LAST_OUT = "TickerLastOut";

		/// <summary>
		/// The numeric values are stored as int in _AlignmentX and serialized through it, so
		/// renumbering members changes what saved data means.
		/// </summary>
		public enum AlignX
		{
			None = 0,
			Left = 2,
			LeftChain = 1,
			Center = 3,
			CenterChain = 6,
			Right = 4,
			RightChain = 5,
		}

		public enum AlignY
		{
			None = 0,
			Bottom = 2,
			BottomChain = 1,
			Center = 3,
			CenterChain = 6,
			Top = 4,
			TopChain = 5,
		}

		public enum AlignZ
		{
			None = 0,
			Front = 2,
			FrontChain = 1,
			Center = 3,
			CenterChain = 6,
			Back = 4,
			BackChain = 5,
		}

		/// <summary>
		/// ValidateComponent2 tests each of these two bits on its own.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A | BGroup.B;
			}
		}

		/// <summary>
		/// All settings start at 0, which means no alignment and no gap, and the control starts
		/// null, so nothing is registered until one is bound.
		/// </summary>
		public Arrange(VSite site, string name) : base(site, name)
		{
			_AlignmentX = new VInt32(BGroup.A, this, 0);
			_AlignmentY = new VInt32(BGroup.A, this, 0);
			_AlignmentZ = new VInt32(BGroup.A, this, 0);
			_ChainOffsetX = new VSingle(BGroup.A, this, 0);
			_ChainOffsetY = new VSingle(BGroup.A, this, 0);
			_ChainOffsetZ = new VSingle(BGroup.A, this, 0);
			_AlignmentX.Favored = true;
			_AlignmentY.Favored = true;
			_AlignmentZ.Favored = true;
			_Control = new VController<IArrange>(BGroup.B, this, null);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 covers the seven values written below. Deserialize reads them back in the
			// same order, so the two lists must change together.
			serializer.WriteVersion(2);
			serializer.Write(_AlignmentX);
			serializer.Write(_AlignmentY);
			serializer.Write(_AlignmentZ);
			serializer.Write(_ChainOffsetX);
			serializer.Write(_ChainOffsetY);
			serializer.Write(_ChainOffsetZ);
			serializer.Write(_Control);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			// The deserialized objects replace the ones the constructor created.
			_AlignmentX = (VInt32)deserializer.ReadObject();
			_AlignmentY = (VInt32)deserializer.ReadObject();
			_AlignmentZ = (VInt32)deserializer.ReadObject();
			_ChainOffsetX = (VSingle)deserializer.ReadObject();
			_ChainOffsetY = (VSingle)deserializer.ReadObject();
			_ChainOffsetZ = (VSingle)deserializer.ReadObject();
			_Control = (VController<IArrange>)deserializer.ReadObject();
		}

		[VCategory("Alignment")]
		[DefaultValue(AlignX.None)]
		public AlignX AlignmentX
		{
			get
			{
				return (AlignX)_AlignmentX.Value;
			}
			set
			{
				_AlignmentX.SetValue((int)value);
			}
		}

		[VCategory("Alignment")]
		[DefaultValue(AlignY.None)]
		public AlignY AlignmentY
		{
			get
			{
				return (AlignY)_AlignmentY.Value;
			}
			set
			{
				_AlignmentY.SetValue((int)value);
			}
		}

		[VCategory("Alignment")]
		[DefaultValue(AlignZ.None)]
		public AlignZ AlignmentZ
		{
			get
			{
				return (AlignZ)_AlignmentZ.Value;
			}
			set
			{
				_AlignmentZ.SetValue((int)value);
			}
		}

		[VCategory("ChainOffset")]
		[DefaultValue(0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ChainOffsetX
		{
			get
			{
				return _ChainOffsetX.Value;
			}
			set
			{
				_ChainOffsetX.SetValue(value);
			}
		}

		[VCategory("ChainOffset")]
		[DefaultValue(0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ChainOffsetY
		{
			get
			{
				return _ChainOffsetY.Value;
			}
			set
			{
				_ChainOffsetY.SetValue(value);
			}
		}

		[VCategory("ChainOffset")]
		[DefaultValue(0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ChainOffsetZ
		{
			get
			{
				return _ChainOffsetZ.Value;
			}
			set
			{
				_ChainOffsetZ.SetValue(value);
			}
		}

		/// <summary>
		/// Assigning the same reference again does not call SetValue.
		/// </summary>
		[VBindable(Substitutable = true)]
		[VCategory("Control")]
		public IArrange Control
		{
			get
			{
				return _Control.Value;
			}
			set
			{
				if (value != _Control.Value) _Control.SetValue(value);
			}
		}

		/// <summary>
		/// Group B swaps the registered control and group A reloads the settings. The incoming
		/// groups are returned unchanged.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.B) != 0)
			{
				IArrange newIArrange = _Control.Value;
				if (newIArrange != iArrange)
				{
					// The old control is unregistered before the field is overwritten, so a
					// component is never registered with two controls at once.
					if (iArrange != null)
						iArrange.Unregister(this);
					iArrange = newIArrange;
					if (iArrange != null)
					{
						iArrange.Register(this);
						// Nodes that already exist are advised now with the saved tree. Nodes
						// created later are advised on their own first Validate2 instead.
						if (absNodes != null)
							for (int q = 0; q < absNodes.Count; q++)
								iArrange.AdviseAbsNode(saveAbsTree, this, (IArrangeAbs) absNodes.Nodes[q]);
					}
				}
			}

			if ((groups & BGroup.A) != 0)
			{
				// The settings are cached as plain fields so that ArrangeNow reads them without
				// going through the V* wrappers.
				useMatrix = MatrixEx.Identity;
				alignX = (AlignX)_AlignmentX.Value;
				alignY = (AlignY)_AlignmentY.Value;
				alignZ = (AlignZ)_AlignmentZ.Value;
				chainOffsX = _ChainOffsetX.Value;
				chainOffsY = _ChainOffsetY.Value;
				chainOffsZ = _ChainOffsetZ.Value;

				// Invalidating the world group and the RevNodes makes the nodes validate again and
				// the new settings take effect.
				if (absNodes != null)
				{
					absNodes.Invalidate(AbsGroup.World);
					absNodes.InvalidateRevNodes();
				}
			}

			return groups;
		}

		/// <summary>
		/// Does the same invalidation as a group A change, but keeps the cached settings.
		/// </summary>
		void IArrangeComponent.ReArrange()
		{
			if (absNodes != null)
			{
				absNodes.Invalidate(AbsGroup.World);
				absNodes.InvalidateRevNodes();
			}
		}

		#region Abs

		/// <summary>
		/// Abs node for this component. The master (index &lt; 0) runs ArrangeNow and applies
		/// useMatrix. Every other node has an output index and applies its translation.
		/// </summary>
		private class ABS : AbsNode, IAbsWorld, IArrangeAbs
		{
			/// <summary>
			/// Position in arrange.Out, or -1 for the master.
			/// </summary>
			private int index;
			private bool master;

			private Arrange arrange;
			private SlimDX.Matrix world;
			private bool firstValidation;
			/// <summary>
			/// Written by the master's ArrangeNow; it starts as identity.
			/// </summary>
			private SlimDX.Matrix translation;
			/// <summary>
			/// Block hash from the previous arrangement. A difference from the new one triggers
			/// RevNode invalidation.
			/// </summary>
			private BitArray lastBlockHash;

			/// <summary>
			/// Offsets supplied through SetShift. Pass 0 of ArrangeNow adds them to every
			/// translation.
			/// </summary>
			private float shiftX;
			private float shiftY;
			private float shiftZ;

			private IArrangeController controller;

			/// <summary>
			/// Static, so it is shared by every ABS instance. It is incremented atomically, so each
			/// ArrangeNow gets a distinct stamp.
			/// </summary>
			private static int _ArrangeCounter;
			/// <summary>
			/// Counts 0, 1, 2 and then stays at 2. Cycle 0 fetches items with GetAbs(k, 0), and
			/// cycle 1 sends DeactivateAll.
			/// </summary>
			private int arrangeCycle;

			#region IArrangeAbs Members

			int IArrangeAbs.Index
			{
				get { return index; }
			}

			VLinkable IArrangeAbs.Target
			{
				get
				{
					// The master has no output of its own, so it has no target.
					if (index < 0)
						return null;
					return arrange.Out[index].Target;
				}
			}

			/// <summary>
			/// Returns false when there is no target or the target has no method of that name.
			/// Otherwise it passes the call to EnqueueCall and returns true.
			/// </summary>
			bool IArrangeAbs.FireEvent(string eventName)
			{
				VLinkable target = ((IArrangeAbs) this).Target;
				if (target == null)
					return false;

				VMethod M = target.Methods[eventName];
				if (M == null)
					return false;

				M.EnqueueCall(null, EventArgs.Empty, 0);
				return true;
			}

			/// <summary>
			/// Only stores the values; they take effect on the next ArrangeNow.
			/// </summary>
			void IArrangeAbs.SetShift(float x, float y, float z)
			{
				shiftX = x;
				shiftY = y;
				shiftZ = z;
			}
			#endregion

			public ABS(Arrange arrange, int index) : base(arrange)
			{
				this.index = index;
				// CreateAbsNode passes index - 1, so a node created while index is 0 becomes the
				// master.
				master = index < 0;
				this.arrange = arrange;
				firstValidation = true;

				translation = MatrixEx.Identity;
			}

			public SlimDX.Matrix Translation
			{
				get { return translation; }
			}

			#region IAbsWorld Members

			Matrix IAbsWorld.WorldMatrix
			{
				get
				{
					return world;
				}
			}

			public GeoSystem GetGeoSystem { get { return World.GetGeoSystem; } }

			void IAbsWorld.ApplyWorld(VDevice device)
			{
				device.GfxState.SetMs2Ws(ref world);
			}

			#endregion

			/// <summary>
			/// Every node except the master counts as artificial. The bounding box code and the
			/// RevNode loop use this to tell them apart.
			/// </summary>
			public override bool Artificial
			{
				get
				{
					return !master;
				}
			}

			/// <summary>
			/// Does nothing while the node is manually blocked, and in that case firstValidation
			/// stays set so the advise still happens later.
			/// </summary>
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked)
				{
					if (firstValidation)
					{
						// The controller is advised before the first ArrangeNow, so the controller
						// can be attached before ArrangeNow reads it.
						if (arrange.iArrange != null)
							arrange.iArrange.AdviseAbsNode(arrange.saveAbsTree, arrange, this);

						if (master)
							ArrangeNow();
					}

					if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
					{
						if (master)
						{
							// While the component is inactive, the parent world passes through
							// unchanged and neither useMatrix nor the translation is applied.
							if (arrange.__inactive)
								world = World.WorldMatrix;
							else
							{
								Matrix w = World.WorldMatrix;
								// In SlimDX row-vector order useMatrix acts first, in model space,
								// and the parent world acts after it.
								Matrix.Multiply(ref arrange.useMatrix, ref w, out world);
							}

							// On the first validation the arrange already ran above, after the
							// controller was advised. It is not repeated here.
							if (!firstValidation)
								ArrangeNow();

							// Called in both branches so that anything depending on this node's
							// world sees the new matrix.
							InvalidateWorld();
						}
						else
						{
							if (arrange.__inactive)
								world = World.WorldMatrix;
							else
							{
								Matrix w = World.WorldMatrix;
								// The translation acts in local space before the parent world. For
								// example, translation (2,0,0) under a world that translates by
								// (10,0,0) puts the model origin at (12,0,0).
								Matrix.Multiply(ref translation, ref w, out world);
							}

							InvalidateWorld();
						}
					}
					firstValidation = false;
				}
			}

			/// <summary>
			/// Setup and Restore bracket rendering of the subtree with this node as the active
			/// world.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.World.Setup(this);
				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.World.Restore();
			}

			public IArrangeController Controller
			{
				get { return controller; }
				set { controller = value; }
			}

			/// <summary>
			/// Copies the _DepBlocking nodes into a new array, which is empty when there are none.
			/// </summary>
			public AbsNodeBase[] GetAllItems()
			{
				int count = _DepBlocking != null ? _DepBlocking.Count : 0;
				AbsNodeBase[] items = new AbsNodeBase[count];
				for (int i = 0; i < count; i++)
					items[i] = _DepBlocking.Nodes[i];
				return items;
			}

			private class BitArrayComparer
			{
				/// <summary>
				/// Returns true for the same reference (including both null) and false when only
				/// one is null or the lengths differ. Otherwise it compares the backing int words.
				/// </summary>
				public static bool IsEqual(BitArray a ,BitArray b)
				{
					if (a == b) return true;
					if (a == null || b == null) return false;
					if (a.Length != b.Length) return false;

					int[] aArray = (int[]) fiArray.GetValue(a);
					int[] bArray = (int[]) fiArray.GetValue(b);

					for (int i = 0; i < aArray.Length; i++)
						if (aArray[i] != bArray[i])
							return false;

					return true;
				}

				/// <summary>
				/// The private backing field of BitArray, read through reflection.
				/// </summary>
				static System.Reflection.FieldInfo fiArray = typeof(BitArray).
					         GetField("m_array", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			}

			/// <summary>
			/// Only the layout path sets these. They are reset to null at the start of each
			/// ArrangeNow.
			/// </summary>
			public System.Nullable<float> MaxWidth { get; set; }
			public System.Nullable<float> MaxHeight { get; set; }

			public int ArrangeCounter { get; private set; }
			/// <summary>
			/// Runs up to two passes. Pass 0 places each item at shift + chain position + anchor
			/// offset and adds its extent to a running total. Pass 1 runs only if some axis is
			/// CenterChain, and places the items again centred by half that total. Without a
			/// controller every _DepBlocking node is placed. A layout controller supplies items
			/// until it returns null and wraps rows. Any other controller supplies a scrolling
			/// sequence that may contain pause and fill items. Those items change the shift and
			/// return early, and the finally block then runs the method again.
			/// </summary>
			private void ArrangeNow()
			{
				ArrangeCounter = System.Threading.Interlocked.Increment(ref _ArrangeCounter);

				// Set just before an early return whose items were changed (marked Done or handed
				// back), so the finally block arranges again with the new shift.
				bool redo = false;
				try
				{
					int i = 0;
					float max;
					bool isLayout = controller is IArrangeLayout;
					// With no controller, dir is 0.
					ControlDirection dir = (ControlDirection) (controller != null ? (int) controller.Direction : 0);

					Arrange.AlignX alignX = arrange.alignX;
					Arrange.AlignY alignY = arrange.alignY;
					Arrange.AlignZ alignZ = arrange.alignZ;

					if (controller == null)
					{
						// No controller means every dependent node is placed and there is no width
						// limit.
						i = _DepBlocking != null ? _DepBlocking.Count : 0;
						max = float.MaxValue;
					}
					else
					{
						if (isLayout)
						{
							// The dependent count is only an upper bound; the loop stops at the
							// first null item.
							i = _DepBlocking != null ? _DepBlocking.Count : 0;
						}
						else
						{
							switch (dir)
							{
								// apply the shift in the reverse direction
								// and output all items in the center
								case ControlDirection.Right_Left: alignX = AlignX.LeftChain; break;
								// The other axes keep their configured alignment.
								case ControlDirection.Left_Right: alignX = AlignX.RightChain; break;
								case ControlDirection.Top_Down: alignY = AlignY.BottomChain; break;
								case ControlDirection.Bottom_Up: alignY = AlignY.TopChain; break;
								case ControlDirection.Far_Near: alignZ = AlignZ.FrontChain; break;
								case ControlDirection.Near_Far: alignZ = AlignZ.BackChain; break;
							}
							// For a scrolling controller the loop ends only by break or return.
							i = Int32.MaxValue;
						}
						// Visible length along the scroll axis; the width tests compare against
						// it.
						max = controller.Width;
					}

					// In pass 0 these are the running extent, each item's size plus its gap.
					// Before pass 1 they are turned into the centring offsets.
					float xMax = 0;
					float yMax = 0;
					float zMax = 0;

					// Set only by a CenterChain axis, and it is the only thing that lets pass 1
					// run.
					bool foundFirstBoundingBox = false;
					// True once any item has been measured, so there is a trailing gap to remove.
					bool startValidation = false;
					// One bit per item index that was skipped because it is manually blocked or
					// has no bounding box. It stays null when no items are expected.
					BitArray blockHash = i > 0 ? new BitArray(64) : null;

					// Extent up to the last item found to have scrolled fully out; it is passed to
					// Reduce.
					float cutOff = 0;
					// Items collected in pass 0 that are handed back to the controller after the
					// loop.
					ArrayList tickerBack = null;

					for (int j = 0; j < 2; j++)
					{
						// Initialization

						float moveX = 0;
						float moveY = 0;
						float moveZ = 0;

						// Per-item offset that moves the chosen anchor of the box to the origin.
						float startX = 0;
						float startY = 0;
						float startZ = 0;
						float x = 0;
						float y = 0;
						float z = 0;

						if (j == 0)
						{
							// Cleared before the layout path measures again.
							MaxWidth = MaxHeight = null;

							// Begin des Arrange Zyklus melden

							if (controller != null && !isLayout)
							{
								// DeactivateAll is sent only when arrangeCycle is 1, which is the
								// second ArrangeNow on this node.
								if (arrangeCycle == 1)
									controller.DeactivateAll();
							}
						}

						// Layout fix

						if (j == 1)
						{
							// Without a CenterChain axis the pass 0 translations are final.
							if (!foundFirstBoundingBox)
								break;

							// Removes the gap counted after the last item, then halves the total
							// on CenterChain axes and zeroes the others. For example, widths 4 and
							// 6 with gap 1 give 12, then 11, then 5.5, and pass 1 then spans -5.5
							// to 5.5 without the shift.
							if (startValidation)
							{
								xMax -= arrange.chainOffsX;
								yMax -= arrange.chainOffsY;
								zMax -= arrange.chainOffsZ;
							}

							xMax = alignX == AlignX.CenterChain ? xMax / 2 : 0;
							yMax = alignY == AlignY.CenterChain ? yMax / 2 : 0;
							zMax = alignZ == AlignZ.CenterChain ? zMax / 2 : 0;
						}

						// Hauptschleife

						ABS abs = null;
						for(int k = 0; k < i; k++)
						{
							RevNode revNode;

							#region Item Controll
							
							// Without a controller, k indexes _DepBlocking directly.
							if (controller == null)
							{
								// no controller
								abs = (ABS) _DepBlocking.Nodes[k];
							}
							else
							{
								if (isLayout)
								{
									// Layout
									abs = controller.GetAbs(k, -1) as ABS;
									// In layout mode a null item ends the list.
									if (abs == null)
										break;
								}
								else
								{
									#region Controller

									// check if out of Arrange width
									bool outOfWidth = false;
									// The running extent covers only the items before k. For
									// example, Right_Left with shift 3, extent 8 and width 10
									// gives 11 > 10, so item k and all later items are
									// deactivated.
									switch (dir)
									{
										case ControlDirection.Right_Left:
											outOfWidth = shiftX + xMax > max;
											break;
										case ControlDirection.Left_Right:
											outOfWidth = shiftX - xMax < -max;
											break;
										case ControlDirection.Top_Down:
											outOfWidth = shiftY + yMax > max;
											break;
										case ControlDirection.Bottom_Up:
											outOfWidth = shiftY - yMax < -max;
											break;
										case ControlDirection.Far_Near:
											outOfWidth = shiftZ + zMax > max;
											break;
										case ControlDirection.Near_Far:
											outOfWidth = shiftZ - zMax < -max;
											break;
									}
									if (outOfWidth)
									{
										controller.DeactivateFromIndex(k);
										break;
									}

									// Actually Activate item
									object item = controller.GetAbs(k, arrangeCycle == 0 ? 0 : -1);
									// The item was fetched with 0 as the second argument only on
									// cycle 0, and with -1 afterwards.
									if (item is SpecialItemPause)
									{
										// Special Item

										SpecialItemPause specialItem = (SpecialItemPause) item;
										// After unwrapping, a special item that is already Done
										// falls through and its node is placed like any other.
										item = specialItem.AbsNodeBase;

										if (!specialItem.Done)
										{
											// Measures the carried node along the scroll axis.
											revNode = ((AbsNodeBase) item).RevNode;

											float size = 0;
											float shiftWithNode = 0;
											float shift = 0;
											float itemShift = 0;

											switch (dir)
											{
												case ControlDirection.Right_Left:
												case ControlDirection.Left_Right:
													size = (revNode.bbVec2Transf_All.X - revNode.bbVec1Transf_All.X);
													shiftWithNode = shiftX;
													shift = xMax;
													itemShift = x;
													break;
												case ControlDirection.Top_Down:
												case ControlDirection.Bottom_Up:
													size = (revNode.bbVec2Transf_All.Y - revNode.bbVec1Transf_All.Y);
													shiftWithNode = shiftY;
													shift = yMax;
													itemShift = y;
													break;
												case ControlDirection.Far_Near:
												case ControlDirection.Near_Far:
													size = (revNode.bbVec2Transf_All.Z - revNode.bbVec1Transf_All.Z);
													shiftWithNode = shiftZ;
													shift = zMax;
													itemShift = z;
													break;
											}

											bool insert = false;

											// A target point at max * (0.5 + ItemOffset) and a
											// node share of 0.5 + CenterOffset. For example, width
											// 10 and ItemOffset 0 give 5, and a node 4 wide with
											// CenterOffset 0 counts as 2.
											float totSize = max * (0.5f + specialItem.ItemOffset);
											size *=  (0.5f + specialItem.CenterOffset);

											switch (dir)
											{
												case ControlDirection.Right_Left:
												case ControlDirection.Top_Down:
												case ControlDirection.Far_Near:
													// If the node has not reached the target, the shift
													// is moved by the difference. For example, shift 0,
													// extent 1, share 2 and target 5 give
													// AdjustShift(2).
													if (shiftWithNode + shift + size < totSize)
													{
														controller.AdjustShift(-(shiftWithNode + shift + size - totSize));
														insert = true;
													}
													break;
												case ControlDirection.Left_Right:
												case ControlDirection.Bottom_Up:
												case ControlDirection.Near_Far:
													if (shiftWithNode - shift - size > -totSize)
													{
														controller.AdjustShift((shiftWithNode - shift - size) + totSize);
														insert = true;
													}
													break;
											}

											if (insert)
											{
												float duration = specialItem.Duration;
												// A duration of 0 or less is passed to Pause as NaN.
												controller.Pause(duration <= 0 ? Single.NaN : duration);
												specialItem.Done = true;
												redo = true;
												// The special item is now Done, so the rerun started
												// in finally places its node normally.
												return;
											}
										}
									}

									// A pause item takes up no space. Once Done it is skipped, and
									// the loop moves on to the next index.
									if (item is PauseItem)
									{
										PauseItem pauseItem = (PauseItem) item;
										if (pauseItem.Done)
											continue;

										bool pause = false;

										// In mode pauses against the far edge (max), Out mode
										// against the chain offset, and Center mode against max /
										// 2. For example, In with Left_Right, shift -2, extent 3
										// and max 10 gives -5 > -10, so AdjustShift(5).
										if (pauseItem.PauseMode == PauseMode.In)
										{
											switch (dir)
											{
												case ControlDirection.Right_Left:
													if (shiftX + xMax < max)
													{
														controller.AdjustShift(-(shiftX + moveX - max));
														pause = true;
													}
													break;

												case ControlDirection.Left_Right:
													if (shiftX - xMax > -max)
													{
														controller.AdjustShift((shiftX - xMax) + max);
														pause = true;
													}
													break;

												case ControlDirection.Top_Down:
													if (shiftY + yMax < max)
													{
														controller.AdjustShift(-(shiftY + moveY - max));
														pause = true;
													}
													break;

												case ControlDirection.Bottom_Up:
													if (shiftY - yMax > -max)
													{
														controller.AdjustShift((shiftY - yMax) + max);
														pause = true;
													}
													break;

												case ControlDirection.Far_Near:
													if (shiftZ + zMax < max)
													{
														controller.AdjustShift(-(shiftZ + moveZ - max));
														pause = true;
													}
													break;

												case ControlDirection.Near_Far:
													if (shiftZ - zMax > -max)
													{
														controller.AdjustShift((shiftZ - zMax) + max);
														pause = true;
													}
													break;
											}
										}

										else if (pauseItem.PauseMode == PauseMode.Out)
										{
											switch (dir)
											{
												case ControlDirection.Right_Left:
													if (shiftX + xMax < arrange.chainOffsX)
													{
														controller.AdjustShift(-(shiftX + moveX) + arrange.chainOffsX);
														pause = true;
													}
													break;

												case ControlDirection.Left_Right:
													if (shiftX - xMax > -arrange.chainOffsX)
													{
														controller.AdjustShift((shiftX - xMax) + arrange.chainOffsX);
														pause = true;
													}
													break;

												case ControlDirection.Top_Down:
													if (shiftY + yMax < arrange.chainOffsY)
													{
														controller.AdjustShift(-(shiftY + moveY - arrange.chainOffsY));
														pause = true;
													}
													break;

												case ControlDirection.Bottom_Up:
													if (shiftY - yMax > -arrange.chainOffsY)
													{
														controller.AdjustShift((shiftY - yMax) + arrange.chainOffsY);
														pause = true;
													}
													break;

												case ControlDirection.Far_Near:
													if (shiftZ + zMax < arrange.chainOffsZ)
													{
														controller.AdjustShift(-(shiftZ + moveZ - arrange.chainOffsZ));
														pause = true;
													}
													break;
												case ControlDirection.Near_Far:
													if (shiftZ - zMax > -arrange.chainOffsZ)
													{
														controller.AdjustShift((shiftZ - zMax) + arrange.chainOffsZ);
														pause = true;
													}
													break;
											}
										}

										else if (pauseItem.PauseMode == PauseMode.Center)
										{
											float mit = max / 2;

											switch (dir)
											{
												case ControlDirection.Right_Left:
													if (shiftX + xMax < mit)
													{
														controller.AdjustShift(-(shiftX + moveX - mit));
														pause = true;
													}
													break;

												case ControlDirection.Left_Right:
													if (shiftX - xMax > -mit)
													{
														controller.AdjustShift((shiftX - xMax) + mit);
														pause = true;
													}
													break;

												case ControlDirection.Top_Down:
													if (shiftY + yMax < mit)
													{
														controller.AdjustShift(-(shiftY + moveY - mit));
														pause = true;
													}
													break;

												case ControlDirection.Bottom_Up:
													if (shiftY - yMax > -mit)
													{
														controller.AdjustShift((shiftY - yMax) + mit);
														pause = true;
													}
													break;

												case ControlDirection.Far_Near:
													if (shiftZ + zMax < mit)
													{
														controller.AdjustShift(-(shiftZ + moveZ - mit));
														pause = true;
													}
													break;

												case ControlDirection.Near_Far:
													if (shiftZ - zMax > -mit)
													{
														controller.AdjustShift((shiftZ - zMax) + mit);
														pause = true;
													}
													break;
											}
										}

										if (pause)
										{
											// The pause item is handed back to the controller and
											// the method ends; the finally block arranges again.
											controller.Pause(pauseItem.Duration <= 0 ? Single.NaN : pauseItem.Duration);
											pauseItem.Done = true;
											redo = true;
											controller.PutAbs(pauseItem);
											return;
										}
										// A pause whose condition is not met is not placed.
										continue;
									}

									// A fill item always moves the shift, is handed back to the
									// controller, and causes a rerun. It is not marked Done.
									if (item is FillItem)
									{
										// Fill
										switch (dir)
										{
											case ControlDirection.Right_Left:
												controller.AdjustShift(-(shiftX + moveX) + arrange.chainOffsX);
												break;
											case ControlDirection.Left_Right:
												controller.AdjustShift((shiftX - xMax) + arrange.chainOffsX);
												break;
											case ControlDirection.Top_Down:
												controller.AdjustShift(-(shiftY + moveY - arrange.chainOffsY));
												break;
											case ControlDirection.Bottom_Up:
												controller.AdjustShift((shiftY - yMax) + arrange.chainOffsY);
												break;
											case ControlDirection.Far_Near:
												controller.AdjustShift(-(shiftZ + moveZ - arrange.chainOffsZ));
												break;
											case ControlDirection.Near_Far:
												controller.AdjustShift((shiftZ - zMax) + arrange.chainOffsZ);
												break;
										}
										redo = true;
										controller.PutAbs(item);
										return;
									}

									// Item is null
									if (item == null && k == 0)
										controller.Reset();
									#endregion
									// A null at k == 0 has already reset the controller above.
									if (item == null)
										break;

									abs = item as ABS;
								}
							}

							#endregion

							revNode = abs.RevNode;

							// blockHash is not null here because the loop only runs when i > 0. A
							// skipped node gets no translation and adds no extent.
							if (controller == null)
							{
								// No controller: Check that the block hash stuff is healthy
								if ((revNode.DepBB.Nodes[0].absBlocking.BlockFlags & AbsBlocked.Manual) != 0 || !revNode.HasAnyBoundingBox)
								{
									// The array grows 64 bits past the needed index.
									if (k >= blockHash.Length)
										blockHash.Length = k + 64;
									blockHash[k] = true;
									continue;
								}
							}

							// Without a RevNode the translation still uses the current chain
							// position, with zero anchor offsets.
							if (revNode != null)
							{
								// Positions berechnen
								if (j == 0)
								{
									// The extent grows on every axis by size plus gap, whatever
									// the alignment.
									xMax += revNode.bbVec2Transf_All.X - revNode.bbVec1Transf_All.X + arrange.chainOffsX;
									yMax += revNode.bbVec2Transf_All.Y - revNode.bbVec1Transf_All.Y + arrange.chainOffsY;
									zMax += revNode.bbVec2Transf_All.Z - revNode.bbVec1Transf_All.Z + arrange.chainOffsZ;

									startValidation = true;

									// Layout keeps no Y extent and wraps on X. For example, max
									// 10, gap 1 and items 4 wide: the third item makes 15 - 1 = 14
									// > 10, so it starts a new row at extent 5 with moveY 1. The
									// row step is chainOffsY alone, and item heights are not added
									// to it.
									if (isLayout)
									{
										// Additions for Layout
										yMax = 0;
										if (xMax - arrange.chainOffsX > max)
										{
											moveX = 0;
											xMax = revNode.bbVec2Transf_All.X - revNode.bbVec1Transf_All.X + arrange.chainOffsX;
											moveY += arrange.chainOffsY;
										}
										// MaxWidth is the widest row without its trailing gap.
										// MaxHeight is the row offset plus the current item's
										// height.
										MaxWidth = Math.Max(MaxWidth ?? 0, xMax - arrange.chainOffsX);
										MaxHeight = Math.Max(MaxHeight ?? 0, Math.Abs(moveY) + (revNode.bbVec2Transf_All.Y - revNode.bbVec1Transf_All.Y));
									}
								}

								#region  Move bounding box to origin
								// Moves the bounding box to the origin
								switch(alignX)
								{
									// For a box with X from 2 to 6: Center gives -4, Left and
									// LeftChain give -2, Right and RightChain give -6. CenterChain
									// anchors at the min like Left and also enables pass 1. None
									// keeps 0.
									case AlignX.Center:			startX = -(revNode.bbVec1Transf_All.X + revNode.bbVec2Transf_All.X)/ 2;		break;
									case AlignX.Left:			startX = -(revNode.bbVec1Transf_All.X);		break;
									case AlignX.Right:			startX = -(revNode.bbVec2Transf_All.X);		break;
									case AlignX.LeftChain:		startX = -(revNode.bbVec1Transf_All.X);		break;
									case AlignX.RightChain:		startX = -(revNode.bbVec2Transf_All.X);		break;
									case AlignX.CenterChain:	foundFirstBoundingBox = true; startX = -(revNode.bbVec1Transf_All.X);		break;
								}
								// Layout leaves each item's own Y, so items in a row keep their
								// vertical position.
								if (isLayout) startY = 0;
								else switch(alignY)
								{
									case AlignY.Center:			startY = -(revNode.bbVec1Transf_All.Y + revNode.bbVec2Transf_All.Y) / 2;	break;
									case AlignY.Bottom:			startY = -(revNode.bbVec1Transf_All.Y);		break;
									case AlignY.Top:			startY = -(revNode.bbVec2Transf_All.Y);		break;
									case AlignY.BottomChain:	startY = -(revNode.bbVec1Transf_All.Y);		break;
									case AlignY.TopChain:		startY = -(revNode.bbVec2Transf_All.Y);		break;
									case AlignY.CenterChain:	foundFirstBoundingBox = true; startY = -(revNode.bbVec1Transf_All.Y);		break;
								}
								// On Z, Front anchors at the min and Back at the max.
								switch(alignZ)
								{
									case AlignZ.Center:			startZ = -(revNode.bbVec1Transf_All.Z + revNode.bbVec2Transf_All.Z) / 2;			break;
									case AlignZ.Back:			startZ = -(revNode.bbVec2Transf_All.Z);			break;
									case AlignZ.Front:			startZ = -(revNode.bbVec1Transf_All.Z);			break;
									case AlignZ.BackChain:		startZ = -(revNode.bbVec2Transf_All.Z);			break;
									case AlignZ.FrontChain:		startZ = -(revNode.bbVec1Transf_All.Z);			break;
									case AlignZ.CenterChain:	foundFirstBoundingBox = true; startZ = -(revNode.bbVec1Transf_All.Z);			break;
								}
								#endregion
							}

							// The final movement
							if (j == 0)
								abs.translation = Matrix.Translation(shiftX + moveX + startX, shiftY + moveY + startY, shiftZ + moveZ + startZ);
							else abs.translation = Matrix.Translation(moveX + startX - xMax, moveY + startY - yMax, moveZ + startZ - zMax);

							// Pass 0 translations include the controller shift, and pass 1
							// translations drop it and subtract the centring offset. The chain
							// then advances past this item.
							if (revNode != null)
							{
								#region Chain the next Node (Alignment)
								// Right, Top and Back chains run in the negative direction. For
								// example, width 4 and gap 1 move LeftChain by +5 and RightChain
								// by -5.
								switch(alignX)
								{
									case AlignX.LeftChain:
									case AlignX.RightChain:
									case AlignX.CenterChain:
										if (alignX == AlignX.RightChain) 
											moveX += revNode.bbVec1Transf_All.X - revNode.bbVec2Transf_All.X - arrange.chainOffsX;
										else
											moveX += revNode.bbVec2Transf_All.X - revNode.bbVec1Transf_All.X + arrange.chainOffsX;
										break;
								}
								// In layout mode Y is handled by the row wrapping, so it is not
								// chained.
								if (!isLayout) 
								{
									switch(alignY)
									{
										case AlignY.BottomChain:
										case AlignY.TopChain:
										case AlignY.CenterChain:
											if (alignY == AlignY.TopChain)
												moveY += revNode.bbVec1Transf_All.Y - revNode.bbVec2Transf_All.Y - arrange.chainOffsY;
											else
												moveY += revNode.bbVec2Transf_All.Y - revNode.bbVec1Transf_All.Y + arrange.chainOffsY;
											break;
									}
								}
								switch(alignZ)
								{
									case AlignZ.FrontChain:
									case AlignZ.BackChain:
									case AlignZ.CenterChain:
										if (alignZ == AlignZ.BackChain)
											moveZ += revNode.bbVec1Transf_All.Z - revNode.bbVec2Transf_All.Z - arrange.chainOffsZ;
										else
											moveZ += revNode.bbVec2Transf_All.Z - revNode.bbVec1Transf_All.Z + arrange.chainOffsZ;
										break;
								}
								#endregion
							}

							// After this item's extent is added, an item whose end has passed the
							// origin has scrolled fully out. For example, Right_Left with shift -7
							// and extent 6 gives -1 < 0.
							if (!isLayout && j == 0 && controller != null)
							{
								bool resetItem = false;
								float size = 0;
								switch(dir)
								{
									case ControlDirection.Right_Left:
										resetItem = shiftX + xMax < 0;
										size = xMax;
										break;
									case ControlDirection.Left_Right:
										resetItem = shiftX - xMax > 0;
										size = xMax;
										break;
									case ControlDirection.Top_Down:
										resetItem = shiftY + yMax < 0;
										size = yMax;
										break;
									case ControlDirection.Bottom_Up:
										resetItem = shiftY - yMax > 0;
										size = yMax;
										break;
									case ControlDirection.Far_Near:
										resetItem = shiftZ + zMax < 0;
										size = zMax;
										break;
									case ControlDirection.Near_Far:
										resetItem = shiftZ - zMax > 0;
										size = zMax;
										break;
								}

								if (resetItem)
								{
									if (tickerBack == null)
										tickerBack = new ArrayList();
									tickerBack.Add(abs);
									cutOff = size;
								}
							}
						}
					}

					// Put Item back?

					if (!isLayout && controller != null && tickerBack != null)
					{
						// Each collected item is handed back and fires TickerOut. TickerLastOut
						// fires if the controller has no active items left afterwards. Reduce then
						// receives cutOff.
						foreach(object item in tickerBack)
						{
							object realItem = item;
							if (realItem is SpecialItemPause)
								realItem = ((SpecialItemPause) realItem).AbsNodeBase;

							controller.PutAbs(realItem);

							if (realItem is IArrangeAbs)
							{
								((IArrangeAbs) realItem).FireEvent(TICKER_OUT);
								if (controller.ActiveCount == 0)
									((IArrangeAbs) realItem).FireEvent(TICKER_LAST_OUT);
							}
						}
						controller.Reduce(cutOff);
					}

					// Schleife zu Ende //

					// Größe invalidieren, da natürlich anders.
					arrange.haveBB = false;

					// The cached component box has just been cleared. RevNodes are invalidated
					// when the block pattern changed or a revalidation was requested. Both hashes
					// being null counts as equal, while a null previous hash against a new one
					// does not.
					if (!BitArrayComparer.IsEqual(lastBlockHash, blockHash) || arrange.revalidateRevNode)
					{
						int cc = arrange.absNodes.Count;
						for(int jj = 0; jj < cc; jj++)
						{
							AbsNodeBase abs = arrange.absNodes.Nodes[jj];
							// The loop touches only the nodes that are not artificial.
							if (abs != null && !abs.Artificial) 
								abs.RevNode.Invalidate(arrange.absNodes.BBValidationLayer, true);
						}
						lastBlockHash = blockHash;
						arrange.revalidateRevNode = false;
					}
				}
				finally
				{
					// The rerun happens even after a return inside the try. It sees the same
					// arrangeCycle, and both increments apply afterwards, still capped at 2.
					if (redo)	ArrangeNow();
					if (arrangeCycle < 2) arrangeCycle++;
				}
			}
			protected override void RenderChildren(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Layout and sorting controllers render their own active list. Otherwise all
				// children are rendered.
				if (master && controller != null)
				{
					if (controller is IArrangeLayout)
					{
						// layout
						controller.RenderActive(renderer, device, context);
					}
					else if (controller.Sorting != ArrangeSorting.None)
					{
						// sorting, so we need to work with the sorted active list
						controller.RenderActive(renderer, device, context);
					}
					else
					{
						// the fast track
						base.RenderChildren(renderer, device, context);
					}
				}
				else
					base.RenderChildren(renderer, device, context);
			}
		}

		#endregion

		#region IManagedCategories Members

		public bool CanSort { get { return true; } }

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		/// <summary>
		/// Order of the property categories; the first three match the VCategory names used above.
		/// </summary>
		public virtual string[] GetSortedCats()
		{
			return new string[] { "Alignment", "ChainOffset", "Control", "State" };
		}
		#endregion

		#region IABS Members
		protected override AbsNodeBase CreateAbsNode()
		{
			// While AbsScanDown loops, index is i + 1, so output i gets node index i. Outside the
			// loop index is 0, which gives the master (-1).
			return new ABS(this, index - 1);
		}

		/// <summary>
		/// Re-entrant. The first call for a tree runs AbsScan once per output with index set. The
		/// nested call then finds lastAbsTree equal to the tree and scans only that output's
		/// target. Resetting index and lastAbsTree afterwards lets the next scan start over.
		/// </summary>
		protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
		{
			if (lastAbsTree != tree)
			{
				saveAbsTree = tree;
				lastAbsTree = tree;
				treeGeneration = tree.Generation;

				int count = Out.Count;
				for (int i = 0; i < count; i++)
				{
					index = i + 1;
					AbsScan(tree, context, depth + 1);
				}
				index = 0;
				lastAbsTree = null;
				return true;
			}

			Out[index - 1].Target.AbsScan(tree, context, depth + 1);
			return true;
		}
		#endregion

		#region Bounding Boxes

		/// <summary>
		/// Returns the cached box while haveBB is set. Otherwise it builds the union of the
		/// artificial nodes' boxes, each shifted by the M41–M43 row of its translation; for
		/// example, a box from 0 to 2 with translation 3 becomes 3 to 5. It always returns true.
		/// When no box qualifies it reports Empty with type None and leaves haveBB false, so the
		/// next call builds the box again.
		/// </summary>
		public bool GetBoundingBoxData(ref BBData bbData)
		{
			if (haveBB)
			{
				bbData.V1 = this.bbMin;
				bbData.V2 = this.bbMax;
				bbData.Type = this.bbType;
				return true;
			}

			this.bbMin = Vector3Ex.Empty;
			this.bbMax = Vector3Ex.Empty;
			this.bbType = AbsBoundingBoxType.None;

			Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
			Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

			int aCount = 0;

			if (absNodes != null)
				aCount = absNodes.Count;

			bool empty = true;
			for (int i = 0; i < aCount; i++)
			{
				ABS abs = (ABS) absNodes.Nodes[i];
				if (abs.Artificial)
				{
					// A node with no DepBB counts as not blocked.
					if (abs.RevNode.DepBB == null || (abs.RevNode.DepBB.Nodes[0].absBlocking.BlockFlags & AbsBlocked.Manual) == 0)
					{
						Vector3 v1 = abs.RevNode.bbVec1Transf_All;
						Vector3 v2 = abs.RevNode.bbVec2Transf_All;

						if (abs.RevNode.Valid && !abs.RevNode.bbIsEmpty_All)
						{
							v1.X += abs.Translation.M41;
							v1.Y += abs.Translation.M42;
							v1.Z += abs.Translation.M43;
							v2.X += abs.Translation.M41;
							v2.Y += abs.Translation.M42;
							v2.Z += abs.Translation.M43;

							if (empty)
							{
								min = v1;
								max = v2;
								empty = false;
							}
							else
							{
								if (v1.X < min.X) min.X = v1.X;
								if (v1.Y < min.Y) min.Y = v1.Y;
								if (v1.Z < min.Z) min.Z = v1.Z;
								if (v2.X > max.X) max.X = v2.X;
								if (v2.Y > max.Y) max.Y = v2.Y;
								if (v2.Z > max.Z) max.Z = v2.Z;
							}
						}
					}
				}
			}

			if (!empty)
			{
				bbMin = min;
				bbMax = max;
				bbType = AbsBoundingBoxType.Box;

				haveBB = true;
			}

			bbData.V1 = this.bbMin;
			bbData.V2 = this.bbMax;
			bbData.Type = this.bbType;
			return true;
		}

		/// <summary>
		/// Both the static and the dynamic validation type report Arrange.
		/// </summary>
		public AbsBBValidationType GetBBValidationType()
		{
			return AbsBBValidationType.Arrange;
		}
		public AbsBBValidationType GetDynamicBBValidationType()
		{
			return AbsBBValidationType.Arrange;
		}

		/// <summary>
		/// Does nothing when there are no abs nodes. Otherwise it also makes the next ArrangeNow
		/// invalidate the RevNodes.
		/// </summary>
		public void InvalidateDueBBValidation(AbsGroup absGroup)
		{
			if (absNodes != null)
			{
				absNodes.Invalidate(absGroup);
				revalidateRevNode = true;
			}
		}
		#endregion
	}
}
