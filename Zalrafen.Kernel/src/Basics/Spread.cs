/*
 * Repeats the nodes linked to its output as a chain of copies, each placed one more step along
 * this axis's own transform, with optional mirrored copies, per-copy alpha fading and per-copy
 * randomized transforms. During tree scanning, AbsScanDown calls itself through AbsScan to build a
 * chain of ABS nodes indexed 0..max, and when mirroring is on, a second chain indexed -1..-max.
 * Index 0 heads the chain, and each ABS takes the previous copy's world and alpha as its parent.
 * ValidateComponent2 copies the bound values into cached fields (count, max, first, mirror, alpha
 * factors, random matrices), and the nodes read those fields when they validate and render. An
 * optional "Continue" output is scanned once under an ABSLAST node at each chain end, and that
 * node is later re-parented to the last visible copy.
 */
using System;
using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel.MetaData;
using static Zalrafen.Kernel.Tools.RandomMurMur;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Only max and mirror change the shape of the scanned tree. Count, first, alpha and randomize
	/// only change which copies render and where they are placed.
	/// </summary>
	[Zalrafen.Kernel.MetaDataAttribute]
	[Creator("Zalrafen.Designer.Wizards.SpreaderCreator, Zalrafen.Designer", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer")]
	public class Spread : Axis, ILocalTransformation
	{
		/// <summary>
		/// None leaves a channel unchanged. Single multiplies each axis component by a NextDouble
		/// draw. Mirror first maps the draw through d*2-1, so a draw of 0.25 becomes a factor of
		/// -0.5.
		/// </summary>
		public enum SpreadRandomize { None, Single, Mirror }

		#region Members

		private const int DEFAULT_MAX = 5;
		
		#region Serialized

		/// <summary>
		/// Stays null unless the node is built with withCont. While it is null or empty, no ABSLAST
		/// nodes are created.
		/// </summary>
		private ILinkList	lastLL;

		protected VInt32	_RandomizeSeed;
		protected VInt32	_RandomizePosition;
		protected VInt32	_RandomizeRotation;
		protected VInt32	_RandomizeScaling;

		/// <summary>
		/// Group B: a change only re-validates the existing copies, because every copy up to max is
		/// always in the tree.
		/// </summary>
		internal VInt32		_Count;
		/// <summary>
		/// Group C: a change sets RebuildAbsTreeDueValidation, because the number of ABS nodes
		/// comes from max.
		/// </summary>
		internal VInt32		_Max;
		protected VBoolean	_First;
		protected VBoolean	_Mirror;

		protected VSingle		_AlphaReduce;
		protected VSingle		_AlphaFactor;


		#endregion // Serialized

		/// <summary>
		/// Cached copy of _Max that AbsScanDown and UpdateRandom read. OnDeserialization and
		/// ValidateComponent2 refresh it.
		/// </summary>
		private int		max = DEFAULT_MAX;
		/// <summary>
		/// _Count clamped to 0..max. Setup hides each copy whose index is greater than this value.
		/// </summary>
		private int		count;
		/// <summary>
		/// Holds the inverse of the First property. When false, copy 1 sits untransformed at the
		/// parent's world.
		/// </summary>
		private bool	first;
		/// <summary>
		/// Inverse step used for negative indices. It is rebuilt only while mirror is true.
		/// </summary>
		private Matrix	useMatrixMirror;

		private bool mirror = false;

		private SpreadRandomize rndPos;
		private SpreadRandomize rndRot;
		private SpreadRandomize rndScl;
		private bool randomEnabled;
		/// <summary>
		/// Mirror layout: [0..max-1] holds indices -1..-max and [max..2max] holds indices 0..max.
		/// Without mirror, [i] holds index i.
		/// </summary>
		private Matrix[] randomMatrices;

		private float alpha_reduce;
		private float alpha_factor;

		/// <summary>
		/// Degrees per radian; the rotation values in current are divided by it before building the
		/// quaternion.
		/// </summary>
		protected static readonly float RAD = 57.29578f;

		#endregion // members

		/// <summary>
		/// A carries transform and alpha, B count/first/mirror, C max, D the randomize settings,
		/// and ValidateComponent2 reacts to each group separately.
		/// </summary>
		protected override Zalrafen.Kernel.CModel.BGroup InputGroups { get { return BGroup.A | BGroup.B | BGroup.C | BGroup.D; } }

		public Spread(VSite site, string name) : this(site, name, false)
		{
			
		}

		/// <summary>
		/// withCont adds the "Continue" list scanned at the chain ends and renames Out to "Repeat",
		/// and Out is scanned once per copy.
		/// </summary>
		public Spread(VSite site, string name, bool withCont) : base(site, name)
		{
			// Group B!
			_Count = new VInt32(BGroup.B, this, 2);
			_Max = new VInt32(BGroup.C, this, max);
			_First = new VBoolean(BGroup.B, this, true);
			_Mirror = new VBoolean(BGroup.B, this, mirror);

			_Count.Favored = true;
			_Max.Favored = true;
			_Mirror.Favored = true;
			_First.Favored = true;

			if (withCont)
			{
				lastLL = LinkLists.CreateLinkList(Zalrafen.Kernel.MetaData.Nodes.Spread_Output_Name_Continue, -1);
				Out.Name = Zalrafen.Kernel.MetaData.Nodes.Spread_Output_Name_Repeat;
			}

			_RandomizeSeed		= new VInt32(BGroup.D, this, 0);
			_RandomizePosition	= new VInt32(BGroup.D, this, (int)SpreadRandomize.None);
			_RandomizeRotation	= new VInt32(BGroup.D, this, (int)SpreadRandomize.None);
			_RandomizeScaling	= new VInt32(BGroup.D, this, (int)SpreadRandomize.None);

			_AlphaReduce = new VSingle(BGroup.A, this, 0f);
			_AlphaFactor = new VSingle(BGroup.A, this, 100f);
			_AlphaReduce.Favored = true;
			_AlphaFactor.Favored = true;
        }

		#region properties

		[VBindable]
		[VCategory("Randomize")]
		[DefaultValue(0)]
		public int RandomizeSeed
		{
			get { return _RandomizeSeed.Value; }
			set { _RandomizeSeed.SetValue(value); }
		}

		[VBindable]
		[VCategory("Randomize")]
		[DefaultValue(SpreadRandomize.None)]
		public SpreadRandomize RandomizePosition
		{
			get { return (SpreadRandomize)_RandomizePosition.Value; }
			set { _RandomizePosition.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Randomize")]
		[DefaultValue(SpreadRandomize.None)]
		public SpreadRandomize RandomizeRotation
		{
			get { return (SpreadRandomize)_RandomizeRotation.Value; }
			set { _RandomizeRotation.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Randomize")]
		[DefaultValue(SpreadRandomize.None)]
		public SpreadRandomize RandomizeScaling
		{
			get { return (SpreadRandomize)_RandomizeScaling.Value; }
			set { _RandomizeScaling.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Spread")]
		[DefaultValue(2)]
		[MinMax(0)]
		[Sort(2, 0)]
		public int Count
		{
			get { return _Count.Value; }
			// Clamps to 0.._Max.Value as of this call. For example, with Max 5, setting 8 stores 5
			// and setting -1 stores 0.
			set
			{
				if (value < 0)
				{
					value = 0;
				}
				else if (value > _Max.Value)
				{
					value = _Max.Value;
				}

				_Count.SetValue(value);
			}
		}

		[VBindable(VBindableSupport.None)]
		[VCategory("Spread")]
		[DefaultValue(5)]
		[MinMax(1)]
		[Sort(1, 0)]
		public int Max
		{
			get { return _Max.Value; }
			set
			{
				// At least one copy must exist, so any value below 1 is stored as 1.
				if (value < 1) value = 1; 
				_Max.SetValue(value);
			}
		}

		[VBindable]
		[VCategory("Spread")]
		[DefaultValue(true)]
		[Sort(3, 0)]
		public bool First
		{
			get { return _First.Value; }
			set { _First.SetValue(value); }
		}

		[VBindable(VBindableSupport.None)]
		[VCategory("Spread")]
		[DefaultValue(false)]
		[Sort(4, 0)]
		public bool Mirror
		{
			get { return _Mirror.Value; }
			set { _Mirror.SetValue(value); }
		}
		
		[VCategory("Alpha")]
		[DefaultValue(0f)]
		[Percentage]
		[MinMax(0f, 100f, 0.1f)]
		public float AlphaReduce
		{
			get { return _AlphaReduce.Value; }
			set { _AlphaReduce.SetValue(value); }
		}

		[VCategory("Alpha")]
		[DefaultValue(100f)]
		[Percentage]
		[MinMax(0f, 100f, 1f)]
		public float AlphaFactor
		{
			get { return _AlphaFactor.Value; }
			set { _AlphaFactor.SetValue(value); }
		}
		#endregion // properties

#region /// --- serialization ---

		/// <summary>
		/// Version 6 layout; the write order here must match Deserialize read for read, lastLL
		/// included even when it is null.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(6);
			serializer.Write(_Count);
			serializer.Write(_First);
			serializer.Write(_Mirror);
			serializer.Write(lastLL);
			serializer.Write(_Max);

			serializer.Write(_RandomizeSeed);
			serializer.Write(_RandomizePosition);
			serializer.Write(_RandomizeRotation);
			serializer.Write(_RandomizeScaling);

			serializer.Write(_AlphaReduce);
			serializer.Write(_AlphaFactor);
		}

		/// <summary>
		/// Reads each bound value in exactly the order Serialize wrote it, so that the casts line
		/// up.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(6);

			_Count = (VInt32)deserializer.ReadObject();
			_First = (VBoolean)deserializer.ReadObject();
			_Mirror = (VBoolean)deserializer.ReadObject();
			lastLL = (ILinkList)deserializer.ReadObject();
			_Max = (VInt32)deserializer.ReadObject();

			_RandomizeSeed		= (VInt32)deserializer.ReadObject();
			_RandomizePosition	= (VInt32)deserializer.ReadObject();
			_RandomizeRotation	= (VInt32)deserializer.ReadObject();
			_RandomizeScaling	= (VInt32)deserializer.ReadObject();

			_AlphaReduce = (VSingle)deserializer.ReadObject();
			_AlphaFactor = (VSingle)deserializer.ReadObject();
		}

		/// <summary>
		/// Seeds the cached max and mirror before the first tree scan, which may run before
		/// ValidateComponent2. If reading fails, the constructor defaults stay.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			try
			{
				max = _Max.Value;
				mirror = _Mirror.Value;
			}
			catch
			{
			}
		}

#endregion // /// --- serialization ---

		#region abs nodes
		/// <summary>
		/// One copy in the chain, with its world parent set to the previous copy, or for index 0 to
		/// the spread's own parent. Positive indices run forward, negative ones are mirror copies.
		/// </summary>
		private class ABS : AbsNode, IAbsWorld, IAbsAlpha
		{
			private int			index;
			private Spread		spread;
			private Matrix		world;
			public ABSLAST		absLastPos;
			public ABSLAST		absLastNeg;
			private float		alphaValue;
			/// <summary>
			/// Found lazily through FindIndexZero the first time random placement is needed, then
			/// reused.
			/// </summary>
			private ABS			indexZero = null;

			public ABS(Spread spread, int index) : base(spread)
			{
				this.spread = spread;
				this.index = index;

				// Index 0 starts fully opaque; the others stay at 0 until Validate computes them.
				if (index == 0) alphaValue = 1.0f;
				
			}
			/// <summary>
			/// Walks up the World parents until it reaches index 0. It returns null if a parent is
			/// missing along the way.
			/// </summary>
			public ABS FindIndexZero()
			{
				if (index != 0)
				{
					if (World == null) return null;
					return ((ABS)World).FindIndexZero();
				}
				else
					return this;

			}

			[Localizable(false)]
			public override string ToString()
			{
				return "#" + index + " " + base.ToString();
			}

			#region Implementation of IAbsWorld

			Matrix IAbsWorld.WorldMatrix 
			{ 
				get { return world; }
			}

			public GeoSystem GetGeoSystem
			{
				get { return World.GetGeoSystem; }
			}

			void IAbsWorld.ApplyWorld(VDevice device)
			{
				device.SetTransformRef(TransformState.World, RenderSetupManipulator.INTERN, ref world);
			}
			#endregion

			/// <summary>
			/// Alpha compounds along the chain because Alpha is the previous copy. For example,
			/// with factor 0.5 and reduce 0.1, parent alpha 1 gives 0.4, then 0.1, then 0.05-0.1
			/// which is clamped to 0. Copy 1 is not faded when the First property is set.
			/// </summary>
			public override void Validate(VRenderer renderer, VDevice device)
			{
				if ((InvalidGroups & AbsGroup.InactiveAlpha) != 0)
				{
					float alpha  = Alpha.AlphaValue;

					if (index != 0)
					{
						if (spread.first)
						{
							alpha = alpha * spread.alpha_factor - spread.alpha_reduce;
						}
						else // !spread.first
						{
							if (index != 1) // *_{0}_*, X, X, X
							{
								alpha = alpha * spread.alpha_factor - spread.alpha_reduce;
							}
						}
					}

					if (alpha < 0f) alpha = 0f;
					alphaValue = alpha;

					InvalidateAlpha();
				}


				base.Validate(renderer, device);
			}

			/// <summary>
			/// Index 0 also re-parents both ABSLAST nodes here, before its own world is computed,
			/// so each tracks the current count.
			/// </summary>
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveWorld) != 0)
				{
					if (index == 0)
					{
						if (absLastPos != null)
						{
							// Find LAST POS!

							int t = Math.Min(spread.max, spread.count);
							if (t < 0) t = 0;

							ABS wcloneLast = this;

							// Takes min(max,count) steps from index 0: child slot 0 of index 0,
							// then the last dependency of each copy, which AbsScanDown adds after
							// the copy's children. For example, count 3 lands on copy 3.
							for (int iFind = 0; iFind < t; iFind++)
							{
								wcloneLast = (ABS)wcloneLast._DepBlocking.Nodes[wcloneLast.index == 0 ? 0 : wcloneLast._DepBlocking.Count-1];
							}

							absLastPos.World = wcloneLast;
						}
						if (absLastNeg != null)
						{
							// Find LAST NEG!

							int t = Math.Min(spread.max, spread.count);
							// When the First property is set, copy 1 carries no step, so only
							// count-1 mirror copies are visible and the walk stops one step
							// earlier.
							if (!spread.first) t -= 1;
							if (t < 0) t = 0;

							ABS wcloneLast = this;

							for (int iFind = 0; iFind < t; iFind++)
							{
								wcloneLast = (ABS)wcloneLast._DepBlocking.Nodes[wcloneLast.index == 0 ? 1 : wcloneLast._DepBlocking.Count - 1];
							}

							absLastNeg.World = wcloneLast;
						}
					}

					// Inactive spread: every copy just takes its parent's world.
					if (spread.__inactive)
					{
						world = World.WorldMatrix;
					}
					else if (spread.randomEnabled)
					{
						// Random placement is not chained: each copy applies its own random matrix
						// to index 0's parent world.
						if(indexZero == null)
							indexZero = FindIndexZero();
						
						if (indexZero != null)
						{
							Matrix matrixIndexZeroWorld = indexZero.World.WorldMatrix;
							Matrix matrixForIndex = spread.GetMatrixForIndex(index);
							Matrix.Multiply(ref matrixForIndex, ref matrixIndexZeroWorld, out world);
						}
					}
					else // normal
					{
						// A normal step multiplies the parent's world by useMatrix, so copy k ends
						// up k steps out. Index 0, and copy 1 when the First property is set, stay
						// at the parent's world.
						if (index == 0 || ((!spread.first) && (index == 1)))
						{
							world = World.WorldMatrix;
						}
						else if (index > 0)
						{
							Matrix calcMatrix = World.WorldMatrix;
							Matrix.Multiply(ref spread.useMatrix, ref calcMatrix, out world);
						}
						else if (index < 0)
						{
							Matrix calcMatrix = World.WorldMatrix;
							Matrix.Multiply(ref spread.useMatrixMirror, ref calcMatrix, out world);
						}
					}
					InvalidateWorld();
				}
			}

			/// <summary>
			/// ABSLAST nodes are skipped in the recursive pass; index 0 renders them once at the
			/// end.
			/// </summary>
			protected override void RenderChildren(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (_DepBlocking == null) return;
				
				int nodeCount = _DepBlocking.Count;
				AbsNodeBase[] nodes = _DepBlocking.Nodes;

				if (index == 0)
				{
					if (spread.__inactive)
					{
						// IAbsWorld of SpreadNode
						if (nodeCount == 0) return;

						// When inactive, only the children under the first copy are drawn,
						// skipping nested copies of this spread, so the output appears once.
						foreach (AbsNodeBase node in nodes[0]._DepBlocking)
						{
							if (node.Linkable != spread)
								node.Render(renderer, device, context);
						}
					}
					else
					{
						for (int i = 0; i < nodeCount; i++)
						{
							if (!(nodes[i] is ABSLAST))
								nodes[i].Render(renderer, device, context);
						}

						// Index == 0 -> Render LAST Clones!
						if (absLastPos != null)
						{
							absLastPos.Render(renderer, device, context);
						}
						// The mirror end node is drawn only if at least one copy is counted.
						if (absLastNeg != null && spread.count > 0)
						{
							absLastNeg.Render(renderer, device, context);
						}
					}
				}
				else
				{
					for (int i = 0; i < nodeCount; i++)
					{
						if (!(nodes[i] is ABSLAST))
							nodes[i].Render(renderer, device, context);
					}
				}

			}

			/// <summary>
			/// Returning false hides this copy. With count 2, positive copies 1..2 render, and
			/// negative copies -1..-2 render, or only -1 when the First property is set.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.Material.Setup(alphaValue);
				device.VRS.World.Setup(this);

				int c = spread.count;
				
				if (index > 0)
				{
					if (index > c) return false;
				}
				else if (index < 0)
				{
					if (!spread.first)
					{
						if (-index >= c) return false;
					}
					else
					{
						if (-index > c) return false;
					}
				}

				return true;
			}
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.World.Restore();
				device.VRS.Material.Restore();
			}

			#region Implementation of IAbsBaseWorld

			public float AlphaValue
			{
				get { return alphaValue; }
			}

			public VRelation Relation
			{
				get { return VRelation.Relative; }
			}

			public bool AutoBlocked
			{
				get { return false; }
			}

			#endregion // Implementation of IAbsBaseWorld
		}
		#endregion // abs nodes

		#region abslast
		/// <summary>
		/// Stands at one end of the chain (forMirror marks the negative end) and hosts the
		/// "Continue" output. Its parent is moved to the last visible copy, and it passes through
		/// that copy's world and alpha.
		/// </summary>
		private class ABSLAST : AbsNode, IAbsWorld, IAbsAlpha
		{
			Spread		spread;
			bool		forMirror;
			private Matrix	world;
			public ABSLAST(Spread spread, bool forMirror) : base(spread)
            {
				this.spread = spread;
				this.forMirror = forMirror; 
            }

			/// <summary>
			/// Called right after creation, when World is still copy max, to register this node
			/// with index 0.
			/// </summary>
			public ABS FindIndexZero()
			{
				return ((ABS)World).FindIndexZero();

			}

			public override string ToString()
			{
				return "ABSLAST of " + spread + " MIRROR = " + forMirror;
			}

			#region Implementation of IAbsWorld

			Matrix IAbsWorld.WorldMatrix
			{
				get { return world; }
			}

			public GeoSystem GetGeoSystem
			{
				get { return World.GetGeoSystem; }
			}

			void IAbsWorld.ApplyWorld(VDevice device)
			{
				device.GfxState.SetMs2Ws(ref world);
			}
			#endregion

			public override void Validate(VRenderer renderer, VDevice device)
			{
				if ((InvalidGroups & AbsGroup.InactiveAlpha) != 0)
				{
					InvalidateAlpha();
				}

				base.Validate(renderer, device);
			}

			/// <summary>
			/// Takes its parent's world unchanged, and index 0's Validate2 moves that parent to the
			/// last visible copy beforehand.
			/// </summary>
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked && (InvalidGroups & AbsGroup.World) != 0)
				{

					world = World.WorldMatrix;

					InvalidateWorld();
				}
			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.Material.Setup(AlphaValue);
				device.VRS.World.Setup(this);
				
				return true;
			}
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.World.Restore();
				device.VRS.Material.Restore();
			}

			#region Implementation of IAbsAlpha

			public float AlphaValue
			{
				get { return Alpha.AlphaValue; }
			}

			public VRelation Relation
			{
				get { return VRelation.Relative; }
			}

			public bool AutoBlocked
			{
				get { return false; }
			}

			#endregion // Implementation of IAbsAlpha
		}
		#endregion // absnode

		// -2 -1 0 1 2 3
		private int absScanCount;
		/// <summary>
		/// Together with treeGeneration, this tells the outermost call apart from the nested calls
		/// of one scan.
		/// </summary>
		private AbsTree lastTree;
		private bool scanMirror;
		/// <summary>
		/// Recursive: each AbsScan on this node creates the next ABS through CreateAbsNode and
		/// re-enters here. absScanCount, read by CreateAbsNode, therefore gives the new node's
		/// index. The outermost call runs the positive chain and then the mirror chain, and finally
		/// resets the state so that the next scan's first node gets index 0. It returns false.
		/// </summary>
		protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
		{
			bool first = false;

			// A new tree or generation marks the outermost call; the count restarts at 1 because
			// index 0 was already created.
			if (lastTree == null || tree.Generation != treeGeneration)
			{
				absScanCount = 1;
				lastTree = tree;
				this.treeGeneration = tree.Generation;
				first = true;
				scanMirror = false;
			}
			else
			{
				absScanCount++;
			}

			// Copy k visits Out's targets before scanning copy k+1, so the next copy is always its
			// last dependency. Index 0 is the exception: it visits no children.
			if (!scanMirror && absScanCount-1 <= max)
			{
				if (absScanCount > 1)
				{
					// Forward visit
					ILinkList ll = Out;
					int c = ll.Count;
					for (int i = 0; i < c; i++)
					{
						ll[i].Target.AbsScan(tree, context, depth + 1);
					}
				}

				if (absScanCount <= max)
				{
					AbsScan(tree, context, depth + 1);
				}
				else
				{
					// Past max, the Continue targets are scanned once under a new ABSLAST instead
					// of another copy.
					if (lastLL != null && lastLL.Count > 0)
					{
						ABSLAST last = new ABSLAST(this, false);

						tree.AddAbsNode(last);
						absNodes.Add(last);

						context.Push(last, 1);

						// Index 0 keeps this reference so that it can re-parent and render the end
						// node.
						last.FindIndexZero().absLastPos = last;

						int c = lastLL.Count;
						for (int i = 0; i < c; i++)
						{
							lastLL[i].Target.AbsScan(tree, context, depth + 1);
						}

						context.Pop(last);
					}
				}
			}

			// Only the outermost call starts the mirror pass, after the whole positive chain has
			// returned, so the negative chain also hangs off index 0.
			if (!scanMirror && first && mirror)
			{
				scanMirror = true;
				absScanCount = 1;
			}

			if (scanMirror && (absScanCount-1 <= max))
			{
				if (absScanCount > 1)
				{
					// Forward visit
					ILinkList ll = Out;
					int c = ll.Count;
					for (int i = 0; i < c; i++)
					{
						ll[i].Target.AbsScan(tree, context, depth + 1);
					}
				}

				if (absScanCount <= max)
				{
					AbsScan(tree, context, depth + 1);
				}
				else
				{
					if (lastLL != null && lastLL.Count > 0)
					{
						ABSLAST last = new ABSLAST(this, true);

						tree.AddAbsNode(last);
						absNodes.Add(last);

						context.Push(last, 1);

						last.FindIndexZero().absLastNeg = last;

						int c = lastLL.Count;
						for (int i = 0; i < c; i++)
						{
							lastLL[i].Target.AbsScan(tree, context, depth + 1);
						}

						context.Pop(last);
					}
				}
			}

			// Resetting to 0 makes the next scan's head node index 0 again.
			if (first)
			{
				absScanCount = 0;
				lastTree = null;
				scanMirror = false;
			}

			return false;
		}

		/// <summary>
		/// Returns the index for the node AbsScan is about to create: the negated count during the
		/// mirror pass.
		/// </summary>
		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this, scanMirror ? -absScanCount : absScanCount);
		}


		public override string[] GetSortedCats()
		{
			return SORTED;
		}

		[Localizable(false)]
        static string[] SORTED = new string[] { "Position", "Rotation", "RotationCenter", "Scaling", "ScalingFactor", "ScalingCenter", "Alpha", "Spread", "Randomize", "State" };


		#region Implementation of ILocalTransformation

		/// <summary>
		/// When the First property is cleared, the spread's own node also applies one step;
		/// otherwise it reports identity.
		/// </summary>
		public Matrix GetLocalMatrix(out bool isIdentity)
		{
			if (first)
			{
				isIdentity = current.IsIdentity;
				return useMatrix;
			}

			isIdentity = true;
			return MatrixEx.Identity;
		}

		#endregion


		/// <summary>
		/// Rebuilds cached values group by group. A change of max or mirror requests a tree
		/// rebuild, and any other change re-validates the existing copies.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			groups = base.ValidateComponent2(renderer, device, groups);
			bool inval = false;
			bool childInval = false;
			bool mirrorChildInval = false;
			bool forceUpdateRandom = false;

			if ((groups & BGroup.D) > 0)
			{
				rndPos = (SpreadRandomize)_RandomizePosition.Value;
				rndRot = (SpreadRandomize)_RandomizeRotation.Value;
				rndScl = (SpreadRandomize)_RandomizeScaling.Value;

				randomEnabled = rndPos != SpreadRandomize.None || rndRot != SpreadRandomize.None || rndScl != SpreadRandomize.None;

				forceUpdateRandom = true;
				childInval = true;

			}

			if ((groups & BGroup.A) > 0)
			{
				if (randomEnabled)
					forceUpdateRandom = true;
			}

			if ((groups & BGroup.C) > 0)
			{
				int newMax = _Max.Value;
				if (newMax != max)
				{
					max = newMax;
					inval = true;
				}
			}
			if ((groups & BGroup.B) > 0)
			{
				int newCount = _Count.Value;
				if (newCount < 0)
				{
					newCount = 0;
				}
				else if (newCount > max)
				{
					newCount = max;
				}
				if (newCount != count)
				{
					count = newCount;
					childInval = true;
				}

				// The field stores the inverse of the First property; see the field comment.
				bool newFirst = !_First.Value;
				if (newFirst != first)
				{
					first = newFirst;
					childInval = true;
				}

				bool newMirror = _Mirror.Value;
				if (mirror != newMirror)
				{
					inval = true;
					mirrorChildInval = true;
					mirror = newMirror;
				}
			}

			if (((groups & BGroup.A) > 0) || mirrorChildInval)
			{
				if (mirror)
				{
					// Negates position, rotation center and scale center while keeping rotation
					// and scale.
					useMatrixMirror = Matrix.Transformation(
						new Vector3(-current.XScaleC, -current.YScaleC, -current.ZScaleC),
						Quaternion.Identity,
						new Vector3(current.XScale, current.YScale, current.ZScale),
						new Vector3(-current.XRotC, -current.YRotC, -current.ZRotC),
						Quaternion.RotationYawPitchRoll(current.YRot / RAD, current.XRot / RAD, current.ZRot / RAD),
						new Vector3(-current.XPos, -current.YPos, -current.ZPos));
				}

				// Percent to fraction, clamped to 0..1: AlphaReduce 10 becomes 0.1.
				alpha_reduce = _AlphaReduce.Value / 100f;
				if (alpha_reduce < 0f) alpha_reduce = 0f;
				else if (alpha_reduce > 1.0f) alpha_reduce = 1.0f;

				alpha_factor = _AlphaFactor.Value / 100f;
				if (alpha_factor < 0f) alpha_factor = 0f;
				else if (alpha_factor > 1.0f) alpha_factor = 1.0f;

				childInval = true;
			}

			// Since the tree is about to be rebuilt, the existing nodes are not invalidated.
			if (inval && Site is VModule)
			{
				// Max neues Setting für Spreader!
				((VModule)Site).RebuildAbsTreeDueValidation = true;
			}

			if (childInval)
			{
				if (absNodes != null && !inval)
				{
					absNodes.Invalidate(AbsGroup.World | AbsGroup.Alpha);
				}
			}

			if(forceUpdateRandom)
				UpdateRandom();


			haveBB = false;

			if (absNodes != null)
			{
				absNodes.InvalidateRevNodes();
			}

			return groups;
		}


		/// <summary>
		/// Precomputes one matrix per possible copy, so that copies above count still have a
		/// placement. A seed of 0 draws from the frame counter and hash code, which gives a new
		/// pattern on each call; other seeds repeat the same pattern.
		/// </summary>
		private void UpdateRandom()
		{
			if (randomEnabled)
			{
				// For example, max 5 gives 6 entries, or 11 with mirror.
				int count = mirror ? (max * 2 + 1) : (max + 1);
				if (count < 0) count = 0;

				if (randomMatrices == null || randomMatrices.Length != count)
				{
					randomMatrices = new Matrix[count];
				}

				ulong seed0 = (ulong)(RandomizeSeed == 0 ? (long)VRenderer.INSTANCE.ClusterFrameCounter : RandomizeSeed);
				int seed1 = RandomizeSeed == 0 ? this.GetHashCode() : 612553 + RandomizeSeed;
				VRandom rnd = new VRandom(seed0, seed1);

				Axis.Data d = current;

				for (int i = 0; i < count; i++)
				{
					float randX = 1f;
					float randY = 1f;
					float randZ = 1f;

					// Draws happen only for active channels, in the order position, rotation,
					// scaling, so changing one mode shifts the draws used by the later channels.
					switch (rndPos)
					{
						case SpreadRandomize.Single:
						  randX = (float)rnd.NextDouble();
						  randY = (float)rnd.NextDouble();
						  randZ = (float)rnd.NextDouble();
						  d.XPos = current.XPos * randX;
						  d.YPos = current.YPos * randY;
						  d.ZPos = current.ZPos * randZ;
						  break;
						case SpreadRandomize.Mirror:
						  randX = (float)(rnd.NextDouble() * 2.0 - 1.0);
						  randY = (float)(rnd.NextDouble() * 2.0 - 1.0);
						  randZ = (float)(rnd.NextDouble() * 2.0 - 1.0);
						  d.XPos = current.XPos * randX;
						  d.YPos = current.YPos * randY;
						  d.ZPos = current.ZPos * randZ;
						  break;
					}

					switch (rndRot)
					{
						case SpreadRandomize.Single:
						  randX = (float)rnd.NextDouble();
						  randY = (float)rnd.NextDouble();
						  randZ = (float)rnd.NextDouble();
						  d.XRot = current.XRot * randX;
						  d.YRot = current.YRot * randY;
						  d.ZRot = current.ZRot * randZ;
						  break;
						case SpreadRandomize.Mirror:
						  randX = (float)(rnd.NextDouble() * 2.0 - 1.0);
						  randY = (float)(rnd.NextDouble() * 2.0 - 1.0);
						  randZ = (float)(rnd.NextDouble() * 2.0 - 1.0);
						  d.XRot = current.XRot * randX;
						  d.YRot = current.YRot * randY;
						  d.ZRot = current.ZRot * randZ;
						  break;
					}

					switch (rndScl)
					{
						case SpreadRandomize.Single:
						  randX = (float)rnd.NextDouble();
						  randY = (float)rnd.NextDouble();
						  randZ = (float)rnd.NextDouble();
						  d.XScale = current.XScale * randX;
						  d.YScale = current.YScale * randY;
						  d.ZScale = current.ZScale * randZ;
						  break;
						case SpreadRandomize.Mirror:
						  randX = (float)(rnd.NextDouble() * 2.0 - 1.0);
						  randY = (float)(rnd.NextDouble() * 2.0 - 1.0);
						  randZ = (float)(rnd.NextDouble() * 2.0 - 1.0);
						  d.XScale = current.XScale * randX;
						  d.YScale = current.YScale * randY;
						  d.ZScale = current.ZScale * randZ;
						  break;
					}

					randomMatrices[i] = d.GetResultingMatrix();
				}
			}
			else randomMatrices = null;
		}

		/// <summary>
		/// With mirror and max 5: index 2 maps to 7 and index -1 to 0. Negative indices without
		/// mirror, and any out-of-range slot, fall back to identity.
		/// </summary>
		private Matrix GetMatrixForIndex(int index)
		{
			int mIndex = -1;
			if (index >= 0)
			{
				mIndex = mirror ? max + index : index;
			}
			else if (index < 0 && mirror)
			{
				mIndex = (-index - 1);
			}

			if (randomMatrices != null && mIndex >= 0 && mIndex < randomMatrices.Length)
				return randomMatrices[mIndex];

			return MatrixEx.Identity;

		}
	}
}
