/*
 * Builds and validates a dependency structure over scene nodes. AbsScanContext keeps one stack per
 * AbsGroup, and pushing a node during a depth-first scan links it as a dependent of the current
 * top of each stack its groups name. AbsTree.RecreateAbsTree clears its lists, runs that scan from
 * the module's main container, sorts the abs nodes by Generation and the rev nodes by Depth, and
 * then links rev nodes along the DepBlocking lists. ValidateAbs relies on that order: it validates
 * the invalid abs nodes in ascending generation, then the rev nodes from deepest to shallowest.
 * AbsNodeList is the growable array behind all of these node lists.
 */
using System;
using System.Collections;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.CModel;

using Microsoft.Win32;


namespace Zalrafen.Kernel.Sys
{
    #region AbsNodeList



	/// <summary>
	/// Growable array of nodes whose Nodes and Count are public fields: only the first Count slots
	/// are meaningful, and Nodes.Length is the capacity. The list also carries the validation layer
	/// that it hands to each RevNode.Invalidate call; both the constructor and Clear set that layer
	/// to All.
	/// </summary>
	public class AbsNodeList : IEnumerable
	{

        #region IEnumerable

        /// <summary>
        /// Returns a fresh enumerator over the live list. foreach loops such as the one in Contains
        /// go through here.
        /// </summary>
        public IEnumerator GetEnumerator()
		{
			return new AbsNodeListEnumerator(this);
		}

		#endregion

		/// <summary>
		/// Gives the same enumerator under its concrete type, so callers need no cast.
		/// </summary>
		public AbsNodeListEnumerator GetAbsNodeListEnumerator()
		{
			return new AbsNodeListEnumerator(this);
		}

		/// <summary>
		/// Reads the list directly rather than a snapshot, so a change to Count during enumeration
		/// changes what MoveNext reports. The index starts at -1, before the first element.
		/// </summary>
		public class AbsNodeListEnumerator : IEnumerator
		{
			/// <summary>
			/// Reference to the Collection
			/// </summary>
			private AbsNodeList m_list;
			/// <summary>
			/// Index current Element
			/// </summary>
			private int m_nCurr = -1;

			/// <summary>
			/// Constuctor
			/// </summary>
			/// <param name="list">List to enumerate</param>
			public AbsNodeListEnumerator(AbsNodeList list)
			{
				m_list = list;
			}

			/// <summary>
			/// Reset Enumerator to the begin
			/// </summary>
			public void Reset()
			{
				m_nCurr = -1;
			}

			/// <summary>
			/// Goto Nextelement
			/// </summary>
			/// <returns>sucessfull?</returns>
			public bool MoveNext()
			{
				// Pre-increment moves to the next slot first. With Count 2, successive calls give
				// index 0 true, 1 true, then 2 false.
				return (++m_nCurr < m_list.Count);
			}

			/// <summary>
			/// Returns current Element
			/// </summary>
			public object Current
			{
				get
				{
					// Before the first MoveNext, or after Reset, the index is -1, so reading
					// Current throws InvalidOperationException.
					if (m_nCurr < 0 || m_nCurr > m_list.Nodes.Length)
						throw new System.InvalidOperationException();
					else
						return m_list.Nodes[m_nCurr];
				}
			}
		}


        /// <summary>
        /// Layer passed to RevNode.Invalidate by InvalidateRevNodes and InvalidateRevNode.
        /// </summary>
        public AbsBBValidationType BBValidationLayer
        {
            get { return bbValidationLayer; }
            set { bbValidationLayer = value; }
        }


        #region Fields and Publics

		/// <summary>
		/// Entries at Count and beyond are null after Remove or Clear. AbsTree sorts this array in
		/// place over the range [0, Count).
		/// </summary>
		public AbsNodeBase[] Nodes;
		public int Count;

        private AbsBBValidationType bbValidationLayer;

		#endregion

        #region Constructors

		/// <summary>
		/// Starting capacity. Add doubles it whenever the array is full, so a capacity of 1 grows
		/// to 2, 4, 8 and so on.
		/// </summary>
		public AbsNodeList(int capacity = 1)
		{
            Nodes = new AbsNodeBase[capacity];
            bbValidationLayer = AbsBBValidationType.All;
		}

		#endregion

        #region "Invalidate()"

        /// <summary>
        /// ORs the groups into each node's InvalidGroups, so flags that are already set stay set.
        /// ValidateAbs later validates only nodes whose InvalidGroups is not None.
        /// </summary>
        public void Invalidate(AbsGroup groups)
		{
			for(int i=0; i<Count; i++)
			{
				Nodes[i].InvalidGroups |= groups;
			}
		}

        /// <summary>
        /// Nodes without a RevNode are skipped; every other node's RevNode is invalidated with this
        /// list's layer and false.
        /// </summary>
        public void InvalidateRevNodes()
        {
            for (int i = 0; i < Count; i++)
            {
                if (Nodes[i].RevNode != null)
                {
                    Nodes[i].RevNode.Invalidate(bbValidationLayer,false);
                }
            }
        }

        /// <summary>
        /// Overwrites BlockedInternal on every node in the list with the same value.
        /// </summary>
        public void SetBlockedInternal(int blockValue)
        {
            for (int i=0; i<Count; i++)
            {
                Nodes[i].BlockedInternal = blockValue;
            }
        }

        /// <summary>
        /// An index outside [0, Count) is ignored without error.
        /// </summary>
        public void InvalidateRevNode(int index)
        {
            if (index >= 0 && index < Count)
            {
                if (Nodes[index].RevNode != null)
                {
                    Nodes[index].RevNode.Invalidate(bbValidationLayer, false);
                }
            }
        }

        #endregion

        #region ListHandling

        #region "AllBlockedOrInactive"

        /// <summary>
        /// True when every node is either manually blocked or inactive. An empty list gives true.
        /// </summary>
        public bool AllBlockedOrInactive
		{
			get
			{
				for(int i=0;i<Count;i++)
				{
					if(((Nodes[i].BlockFlags & AbsBlocked.Manual) == 0) && !Nodes[i].Inactive)
						return false;
				}
				return true;
			}
		}

		#endregion

		#region "AllBlocked"

		/// <summary>
		/// Only the Manual bit of BlockFlags counts here; other block bits do not make a node
		/// blocked. An empty list gives true.
		/// </summary>
		public bool AllBlocked
		{
			get
			{
				for(int i=0;i<Count;i++)
				{
					if((Nodes[i].BlockFlags & AbsBlocked.Manual) == 0)
						return false;
				}
				return true;
			}
		}

		#endregion

		#region "AnyBlocked"

		/// <summary>
		/// True as soon as one node has the Manual bit set. An empty list gives false.
		/// </summary>
		public bool AnyBlocked
		{
			get
			{
				for(int i=0;i<Count;i++)
				{
					if((Nodes[i].BlockFlags & AbsBlocked.Manual) != 0)
						return true;
				}
				return false;
			}
		}

		#endregion

		#region "Add (Node)"

		/// <summary>
		/// When the array is full it doubles, copies the nodes over, then stores the new node.
		/// Example: Count 4 and Length 4 give a new array of 8, four nodes copied, the new node at
		/// index 4, and Count 5. The Count 1 branch copies the single element, with the same result
		/// as the loop.
		/// </summary>
		public void Add(AbsNodeBase node)
		{
			if(Count==Nodes.Length)
			{
				AbsNodeBase[] newNodes = new AbsNodeBase[Count*2];
                if (Count == 1)
                {
                    newNodes[0] = Nodes[0];
                }
                else
                {
                    for (int i = 0; i < Count; ++i)
                        newNodes[i] = Nodes[i];
                }

                Nodes = newNodes;
			}

			Nodes[Count++] = node;
		}

        /// <summary>
        /// A null or empty input does nothing. Otherwise the array grows to exactly Count plus the
        /// new length rather than doubling. Example: Count 3, Length 4 and 5 new nodes give length
        /// 8, the old 3 copied, the new ones at 3..7, and Count 8.
        /// </summary>
        public void AddRange(AbsNodeBase[] absNodes)
        {
            if (absNodes == null)
                return;
            int numAbsNodesToAdd = absNodes.Length;
            if (numAbsNodesToAdd == 0)
                return;
            
            if (Nodes == null)
            {
                Nodes = new AbsNodeBase[numAbsNodesToAdd];
            }
            else if (Nodes.Length < numAbsNodesToAdd + Count)
            {
                AbsNodeBase[] newNodes = new AbsNodeBase[numAbsNodesToAdd + Count];
                Array.Copy(Nodes, 0, newNodes, 0, Count);
                Nodes = newNodes;
            }

            Array.Copy(absNodes, 0, Nodes, Count, numAbsNodesToAdd);
            Count += numAbsNodesToAdd;
        }

		#endregion

		#region "Remove (Node)"

		/// <summary>
		/// Removes only the first match that IndexOf finds, which uses Equals. The tail shifts
		/// left, so order is kept, and the freed last slot is nulled.
		/// </summary>
		public void Remove(AbsNodeBase node)
		{
			if(node == null || this.Nodes == null || this.Count<1)
				return;

			int index = IndexOf(node);

			if(index > -1)
			{
				if(index == Count - 1)		// last entry in the array?
					this.Nodes[index] = null;
				else
				{
					// Example: Count 4 and index 1 copy the 2 nodes at 2..3 down to 1..2, null
					// slot 3, and Count becomes 3.
					Array.Copy(this.Nodes, index + 1, this.Nodes, index, ((Count) - (index + 1)));
					this.Nodes[Count - 1] = null;
				}

				this.Count--;
			}
		}

		#endregion

		#region "IndexOf (Node)"

		/// <summary>
		/// Linear search that calls node.Equals on each entry, so the node's own Equals decides a
		/// match. It returns the first matching index or -1. When Count is above 0, node must not
		/// be null, or the call throws NullReferenceException.
		/// </summary>
		public int IndexOf(AbsNodeBase node)
		{
			if(this.Count<1)
				return -1;

			for(int i=0; i<this.Count; i++)
			{
				if(node.Equals(Nodes[i]))
					return i;
			}
			return -1;
		}

		#endregion

		#region "Clear"

		/// <summary>
		/// Remove all nodes from the list
		/// </summary>
		public void Clear()
		{
			// Nulls only the used slots, so the list stops referencing its nodes but keeps its
			// capacity. It also resets the validation layer to All.
			for(int i=0; i<Count; i++)
				Nodes[i] = null;
			Count = 0;
            bbValidationLayer = AbsBBValidationType.All;
		}
		#endregion

        #region "Contains"

        /// <summary>
        /// Matches by ReferenceEquals, unlike IndexOf and Remove, which use Equals. A distinct node
        /// that compares equal is therefore found by IndexOf but not by Contains.
        /// </summary>
        public bool Contains(AbsNodeBase node)
        {
            foreach( AbsNodeBase tempNode in this )
            {
                if( object.ReferenceEquals(tempNode, node) )
                    return true;
            }

            return false;
        }

        #endregion

        #endregion
    }

    #endregion

    #region AbsScanContext



	/// <summary>
	/// Tracks, during a depth-first scan, the nearest enclosing node for each group. The top of
	/// each stack is the node that newly pushed nodes of that group depend on.
	/// </summary>
	[System.ComponentModel.Localizable(false)]
	public class AbsScanContext
	{

        #region Stacks

        /// <summary>
        /// The blocking stack holds AbsNodeBase; the other stacks hold AbsNode, and the Peek
        /// methods cast accordingly.
        /// </summary>
        private Stack currBlocking		= new Stack();
		private Stack currWorld			= new Stack();
		private Stack currView			= new Stack();
		private Stack currProjection	= new Stack();
		private Stack currViewport		= new Stack();
		private Stack currRenderPass	= new Stack();
		private Stack currShader		= new Stack();
		private Stack currAlpha			= new Stack();
        private Stack currGesture		= new Stack();
        private Stack currRenderSetup   = new Stack();
        private Stack currCamera        = new Stack();

        #endregion

        #region Init

		/// <summary>
		/// The root must implement IAbsAll, or an ArgumentException is thrown. It is pushed without
		/// creating dependency links, so it gains no parent but seeds every stack its AbsGroupsUsed
		/// names. Later Peek calls on a stack the root did not seed throw
		/// InvalidOperationException.
		/// </summary>
		public AbsScanContext(AbsNode root)
		{
			if(!(root is IAbsAll))
				throw new ArgumentException("invalid AbsRoot - object must implement ALL Abs interfaces", "root");

			// The root item is it's own parent
			_Push(root, -1, false);

		}

		#endregion

        #region Push

        /// <summary>
        /// Pushes with an out index of -1, through the overload that always creates dependency
        /// links.
        /// </summary>
        public void Push(AbsNodeBase node)
		{
			_Push(node, -1);
		}

		public void Push(AbsNodeBase node, int outIndex)
		{
			_Push(node, outIndex);
		}

		/// <summary>
		/// For each group bit set in AbsGroupsUsed, when createDeps is true, the current top of
		/// that group's stack becomes the parent: the node is added to the parent's Dep list and
		/// the node's group property is set to the parent. The node is then pushed so that its
		/// descendants find it. Blocking applies to any AbsNodeBase; the other groups apply only
		/// when the node is an AbsNode.
		/// </summary>
		private void _Push(AbsNodeBase node, int outIndex, bool createDeps)
		{
			AbsGroup groups = node.AbsGroupsUsed;
			AbsNode parentAsAbsNode = null;

			// Parents of Blocking-Nodes must be treated differently: Only the outputs of the blocking-nodes are relevant, not the inputs like BB or NeedsVal,...
			if((groups & AbsGroup.Blocking) != 0)
			{
				if(createDeps)
				{
					// Peek on an empty Stack throws InvalidOperationException, so a Blocking
					// parent must already be on the stack.
					AbsNodeBase parent = (AbsNodeBase)currBlocking.Peek();
					parent.DepBlocking.Add(node);
					node.Blocking = parent;
				}
				currBlocking.Push(node);
			}

			AbsNode curr = node as AbsNode;
			if(curr != null)
			{
				if((groups & AbsGroup.World) != 0)
				{
					if(createDeps)
					{
						parentAsAbsNode = (AbsNode)currWorld.Peek();
						parentAsAbsNode.DepWorld.Add(curr);
						// as yields null when the parent does not implement IAbsWorld. In that
						// case the Dep link is still added while curr.World becomes null.
						curr.World = parentAsAbsNode as IAbsWorld;
					}

					currWorld.Push(curr);
				}

				if((groups & AbsGroup.View) != 0)
				{
					if(createDeps)
					{
						parentAsAbsNode = (AbsNode)currView.Peek();
						parentAsAbsNode.DepView.Add(curr);
						curr.View = parentAsAbsNode as IAbsView;
					}

					currView.Push(curr);
				}

				if((groups & AbsGroup.Projection) != 0)
				{
					if(createDeps)
					{
						parentAsAbsNode = (AbsNode)currProjection.Peek();
                        parentAsAbsNode.DepProjection.Add(curr);
						curr.Projection = parentAsAbsNode as IAbsProjection;
					}

					currProjection.Push(curr);
				}

				if((groups & AbsGroup.Viewport) != 0)
				{
					if(createDeps)
					{
						parentAsAbsNode = (AbsNode)currViewport.Peek();
						parentAsAbsNode.DepViewport.Add(curr);
						curr.Viewport = parentAsAbsNode as IAbsViewport;
					}

					currViewport.Push(curr);
				}

				if((groups & AbsGroup.RenderPass) != 0)
				{
					if(createDeps)
					{
						parentAsAbsNode = (AbsNode)currRenderPass.Peek();
						parentAsAbsNode.DepRenderPass.Add(curr);
						curr.RenderPass = parentAsAbsNode as IAbsRenderPass;
					}

					currRenderPass.Push(curr);
				}

				if((groups & AbsGroup.Shader) != 0)
				{
					if(createDeps)
					{
						parentAsAbsNode = (AbsNode)currShader.Peek();
						parentAsAbsNode.DepShader.Add(curr);
						curr.Shader = parentAsAbsNode as IAbsShader;
					}

					currShader.Push(curr);
				}

				if((groups & AbsGroup.Alpha) != 0)
				{
					if(createDeps)
					{
						parentAsAbsNode = (AbsNode)currAlpha.Peek();
						parentAsAbsNode.DepAlpha.Add(curr);
						curr.Alpha = parentAsAbsNode as IAbsAlpha;
					}

					currAlpha.Push(curr);
				}

				if((groups & AbsGroup.Gesture) != 0)
				{
					if(createDeps)
					{
						parentAsAbsNode = (AbsNode)currGesture.Peek();
						parentAsAbsNode.DepGesture.Add(curr);
						curr.Gesture = parentAsAbsNode as IAbsGesture;
					}

					currGesture.Push(curr);
				}

                if ((groups & AbsGroup.RenderSetup) != 0)
                {
					if(createDeps)
					{
						parentAsAbsNode = (AbsNode)currRenderSetup.Peek();
						parentAsAbsNode.DepRenderSetup.Add(curr);
						curr.RenderSetup = parentAsAbsNode as IAbsRenderSetup;
					}

					currRenderSetup.Push(curr);
                }

                if ((groups & AbsGroup.Camera) != 0)
                {
					if(createDeps)
					{
						parentAsAbsNode = (AbsNode)currCamera.Peek();
						parentAsAbsNode.DepCamera.Add(curr);
						curr.Camera = parentAsAbsNode as IAbsCamera;
					}

					currCamera.Push(curr);
                }
			}
		}

		/// <summary>
		/// Same flow as above with linking always on. Example: a node using World and Shader is
		/// added to DepWorld of the top world node and to DepShader of the top shader node, then
		/// pushed on both stacks.
		/// </summary>
		private void _Push(AbsNodeBase node, int outIndex)
		{
			AbsGroup groups = node.AbsGroupsUsed;
			AbsNode parentAsAbsNode = null;

			// Parents of Blocking-Nodes must be treated differently: Only the outputs of the blocking-nodes are relevant, not the inputs like BB or NeedsVal,...
			if((groups & AbsGroup.Blocking) != 0)
			{
                AbsNodeBase parent = (AbsNodeBase)currBlocking.Peek();
				parent.DepBlocking.Add(node);
				node.Blocking = parent;
				currBlocking.Push(node);
			}

			AbsNode curr = node as AbsNode;
			if(curr != null)
			{
				if((groups & AbsGroup.World) != 0)
				{
					parentAsAbsNode = (AbsNode)currWorld.Peek();
					parentAsAbsNode.DepWorld.Add(curr);
					curr.World = parentAsAbsNode as IAbsWorld;
					currWorld.Push(curr);
				}

				if((groups & AbsGroup.View) != 0)
				{
					parentAsAbsNode = (AbsNode)currView.Peek();
					parentAsAbsNode.DepView.Add(curr);
					curr.View = parentAsAbsNode as IAbsView;
					currView.Push(curr);
				}

				if((groups & AbsGroup.Projection) != 0)
				{
					parentAsAbsNode = (AbsNode)currProjection.Peek();
                    parentAsAbsNode.DepProjection.Add(curr);
					curr.Projection = parentAsAbsNode as IAbsProjection;
					currProjection.Push(curr);
				}

				if((groups & AbsGroup.Viewport) != 0)
				{
					parentAsAbsNode = (AbsNode)currViewport.Peek();
					parentAsAbsNode.DepViewport.Add(curr);
					curr.Viewport = parentAsAbsNode as IAbsViewport;
					currViewport.Push(curr);
				}

				if((groups & AbsGroup.RenderPass) != 0)
				{
					parentAsAbsNode = (AbsNode)currRenderPass.Peek();
					parentAsAbsNode.DepRenderPass.Add(curr);
					curr.RenderPass = parentAsAbsNode as IAbsRenderPass;
					currRenderPass.Push(curr);
				}

				if((groups & AbsGroup.Shader) != 0)
				{
					parentAsAbsNode = (AbsNode)currShader.Peek();
					parentAsAbsNode.DepShader.Add(curr);
					curr.Shader = parentAsAbsNode as IAbsShader;
					currShader.Push(curr);
				}

				if((groups & AbsGroup.Alpha) != 0)
				{
					parentAsAbsNode = (AbsNode)currAlpha.Peek();
					parentAsAbsNode.DepAlpha.Add(curr);
					curr.Alpha = parentAsAbsNode as IAbsAlpha;
					currAlpha.Push(curr);
				}

				if((groups & AbsGroup.Gesture) != 0)
				{
					parentAsAbsNode = (AbsNode)currGesture.Peek();
					parentAsAbsNode.DepGesture.Add(curr);
					curr.Gesture = parentAsAbsNode as IAbsGesture;
					currGesture.Push(curr);
				}

                if ((groups & AbsGroup.RenderSetup) != 0)
                {
					parentAsAbsNode = (AbsNode)currRenderSetup.Peek();
					parentAsAbsNode.DepRenderSetup.Add(curr);
					curr.RenderSetup = parentAsAbsNode as IAbsRenderSetup;
					currRenderSetup.Push(curr);
                }

                if ((groups & AbsGroup.Camera) != 0)
                {
					parentAsAbsNode = (AbsNode)currCamera.Peek();
					parentAsAbsNode.DepCamera.Add(curr);
					curr.Camera = parentAsAbsNode as IAbsCamera;
					currCamera.Push(curr);
                }
			}
		}

        #endregion

        #region Pop

        public void Pop(AbsNodeBase node)
		{
			AbsGroup groups = node.AbsGroupsUsed;

			// The blocking stack is popped only when Blocking is among the node's groups. Push and
			// Pop calls must therefore stay balanced with the same AbsGroupsUsed,
			// or the stacks drift apart.
			if((groups & AbsGroup.Blocking) != 0)
				currBlocking.Pop();

			// A node using only Blocking has no other stacks to pop, so the method returns early.
			if(groups == AbsGroup.Blocking)
				return;

			if((groups & AbsGroup.World) != 0)
				currWorld.Pop();
			if((groups & AbsGroup.View) != 0)
				currView.Pop();
			if((groups & AbsGroup.Projection) != 0)
				currProjection.Pop();
			if((groups & AbsGroup.Viewport) != 0)
				currViewport.Pop();
			if((groups & AbsGroup.RenderPass) != 0)
				currRenderPass.Pop();
			if((groups & AbsGroup.Shader) != 0)
				currShader.Pop();
			if((groups & AbsGroup.Alpha) != 0)
				currAlpha.Pop();
			if((groups & AbsGroup.Gesture) != 0)
				currGesture.Pop();
			if((groups & AbsGroup.RenderSetup) != 0)
				currRenderSetup.Pop();
			if((groups & AbsGroup.Camera) != 0)
				currCamera.Pop();
		}

        #endregion

        #region Peek

        /// <summary>
        /// Each Peek returns the nearest enclosing node of its group and throws
        /// InvalidOperationException when that stack is empty.
        /// </summary>
        public AbsNodeBase PeekBlocking()
		{
			return (AbsNodeBase)currBlocking.Peek();
		}

		public AbsNode PeekWorld()
		{
			return (AbsNode)currWorld.Peek();
		}

		public AbsNode PeekView()
		{
			return (AbsNode)currView.Peek();
		}

		public AbsNode PeekProjection()
		{
			return (AbsNode)currProjection.Peek();
		}

		public AbsNode PeekViewPort()
		{
			return (AbsNode)currViewport.Peek();
		}

		/// <summary>
		/// Captures the eleven stack tops at this point of the scan. It throws if any stack is
		/// empty, or if any top is null through the State constructor.
		/// </summary>
		internal AbsScanContext.State GetCurrentContextState()
		{
			return new State((AbsNodeBase)currBlocking.Peek(), (AbsNode)currWorld.Peek(), 
                (AbsNode)currView.Peek(), (AbsNode)currProjection.Peek(), 
                (AbsNode)currViewport.Peek(), (AbsNode)currRenderPass.Peek(), 
                (AbsNode)currShader.Peek(), (AbsNode)currAlpha.Peek(), 
                (AbsNode)currGesture.Peek(),  (AbsNode)currRenderSetup.Peek(), 
                (AbsNode)currCamera.Peek());
		}

        #endregion

        #region Public State Class

        /// <summary>
        /// Immutable snapshot of the enclosing nodes for every group. It lets a child be added to,
        /// or removed from, all of their Dep lists in one call.
        /// </summary>
        public class State
		{
			private AbsNodeBase blocking;
			private AbsNode world;
			private AbsNode view;
			private AbsNode projection;
			private AbsNode viewport;
			private AbsNode renderPass;
			private AbsNode shader;
			private AbsNode alpha;
			private AbsNode gesture;
            private AbsNode rendersetup;
            private AbsNode camera;

			public AbsNodeBase Blocking { get { return blocking; } }
			public AbsNode World { get { return world; } }
			public AbsNode View { get { return view; } }
			public AbsNode Projection { get { return projection; } }
			public AbsNode Viewport { get { return viewport; } }
			public AbsNode RenderPass { get { return renderPass; } }
			public AbsNode Shader { get { return shader; } }
			public AbsNode Alpha { get { return alpha; } }
			public AbsNode Gesture { get { return gesture; } }
            public AbsNode RenderSetup { get { return rendersetup; } }
            public AbsNode Camera { get { return camera; } }


			/// <summary>
			/// Every argument must be non-null, or an ArgumentNullException naming that parameter
			/// is thrown. Every field is therefore set once construction succeeds.
			/// </summary>
			internal State(AbsNodeBase blocking, AbsNode world, AbsNode view, AbsNode projection, AbsNode viewport, AbsNode renderPass, AbsNode shader, AbsNode alpha, AbsNode gesture, AbsNode rendersetup, AbsNode camera)
			{
				if(blocking == null)
					throw new ArgumentNullException("blocking", "Undefined Abs Interface!");
				if(world == null)
					throw new ArgumentNullException("world", "Undefined Abs Interface!");
				if(view == null)
					throw new ArgumentNullException("view", "Undefined Abs Interface!");
				if(projection == null)
					throw new ArgumentNullException("projection", "Undefined Abs Interface!");
				if(viewport == null)
					throw new ArgumentNullException("viewport", "Undefined Abs Interface!");
				if(renderPass == null)
					throw new ArgumentNullException("renderPass", "Undefined Abs Interface!");
				if(shader == null)
					throw new ArgumentNullException("shader", "Undefined Abs Interface!");
				if(alpha == null)
					throw new ArgumentNullException("alpha", "Undefined Abs Interface!");
				if(gesture == null)
					throw new ArgumentNullException("gesture", "Undefined Abs Interface!");
                if (rendersetup == null)
                    throw new ArgumentNullException("rendersetup", "Undefined Abs Interface!");
                if (camera == null)
                    throw new ArgumentNullException("camera", "Undefined Abs Interface!");

				this.blocking = blocking;
				this.world= world;
				this.view = view;
				this.projection = projection;
				this.viewport = viewport;
				this.renderPass = renderPass;
				this.shader = shader;
				this.alpha = alpha;
				this.gesture = gesture;
                this.rendersetup = rendersetup;
                this.camera = camera;
			}

			/// <summary>
			/// Adds the child to all eleven Dep lists. Unlike _Push, it does not set the child's
			/// World, View or other group properties.
			/// </summary>
			internal void ConnectToChild(AbsNode child)
			{
				if(blocking != null)
					blocking.DepBlocking.Add(child);
				if(world != null)
					world.DepWorld.Add(child);
				if(view != null)
					view.DepView.Add(child);
				if(projection != null)
					projection.DepProjection.Add(child);
				if(viewport != null)
					viewport.DepViewport.Add(child);
				if(renderPass != null)
					renderPass.DepRenderPass.Add(child);
				if(shader != null)
					shader.DepShader.Add(child);
				if(alpha != null)
					alpha.DepAlpha.Add(child);
				if(gesture != null)
					gesture.DepGesture.Add(child);
                if (rendersetup != null)
					rendersetup.DepRenderSetup.Add(child);
                if (camera != null)
					camera.DepCamera.Add(child);
			}

			/// <summary>
			/// Each removal goes through AbsNodeList.Remove, so it matches by Equals and does
			/// nothing in a list that does not hold the child.
			/// </summary>
			internal void DisconnectFromChild(AbsNode child)
			{
				if(blocking != null)
					blocking.DepBlocking.Remove(child);
				if(world != null)
					world.DepWorld.Remove(child);
				if(view != null)
					view.DepView.Remove(child);
				if(projection != null)
					projection.DepProjection.Remove(child);
				if(viewport != null)
					viewport.DepViewport.Remove(child);
				if(renderPass != null)
					renderPass.DepRenderPass.Remove(child);
				if(shader != null)
					shader.DepShader.Remove(child);
				if(alpha != null)
					alpha.DepAlpha.Remove(child);
				if(gesture != null)
					gesture.DepGesture.Remove(child);
                if (rendersetup != null)
                    rendersetup.DepRenderSetup.Remove(child);
                if (camera != null)
                    camera.DepCamera.Remove(child);
			}
		}

		#endregion
	}



	#endregion

    #region Tree

	/// <summary>
	/// Owns a module's abs node list and rev node list, and rebuilds, connects and validates them.
	/// </summary>
	public class AbsTree
	{

		private VModule module;
        internal VModule Module { get { return module; } }
		private AbsNode absRootNode;
        internal AbsNode RootNode { get { return absRootNode; } }
		/// <summary>
		/// Filled through AddAbsNode and sorted by Generation in RecreateAbsTree. ValidateAbs walks
		/// it in that order.
		/// </summary>
		private AbsNodeList absNodes = new AbsNodeList(1);
        private AbsBBValidationType _BBValidationType;
        public AbsBBValidationType BBValidationType { get { return _BBValidationType; } }

		/// <summary>
		/// Sorted by ascending Depth, so the leading entries are the shallowest rev nodes.
		/// ConnectToTrees and DisconnectFromTrees treat the leading run of equal depth as the
		/// roots.
		/// </summary>
		private RevNodeList revNodes = new RevNodeList();

		/// <summary>
		/// RecreateAbsTree increments this before anything else, so the first build gives 0. The
		/// second constructor subtracts 1 first: initGeneration 5 becomes 4, then 5 after the
		/// build.
		/// </summary>
		private int generation = -1;

        public int Generation { get { return generation; } }

		/// <summary>
		/// Builds from the given root with no master validation type.
		/// </summary>
		public AbsTree(VModule module, AbsRootNode absRootNode)
		{
			this.RecreateAbsTree(module, absRootNode, AbsBBValidationType.None);
		}

        public AbsTree(VModule module, int initGeneration, AbsBBValidationType bbValidationType)
        {
            generation = initGeneration - 1;
            RecreateAbsTree(module, bbValidationType);
        }

        /// <summary>
        /// Uses an empty root marked as using and invalid in every group, so the scan context seeds
        /// all stacks with it.
        /// </summary>
        internal void RecreateAbsTree(VModule module, AbsBBValidationType bbValidationType)
        {
            AbsRootEmpty rootEmpty = new AbsRootEmpty(false);
            rootEmpty.AbsGroupsUsed = AbsGroup.All;
            rootEmpty.InvalidGroups = AbsGroup.All;
            RecreateAbsTree(module, rootEmpty, bbValidationType);
        }

		/// <summary>
		/// Clears both lists, records module and root, scans, sorts abs nodes by Generation, builds
		/// the rev links, then sorts rev nodes by Depth. Any exception is logged rather than
		/// rethrown, which can leave the tree only partly built.
		/// </summary>
		internal void RecreateAbsTree(VModule module, AbsNode absRootNode, AbsBBValidationType masterBBValidationType)
		{
			VLinkable mainContainer=null;
			try
			{
				// Incremented even when the method returns early or fails later.
				generation++;

				this.absNodes.Clear();
				this.revNodes.Clear();
                this._BBValidationType = masterBBValidationType;

				this.module = module;
				this.absRootNode = absRootNode;

				// A null module or root leaves both lists empty.
				if(module == null || absRootNode == null)
					return;

				mainContainer = module.MainContainer;

				AbsScanContext asc = new AbsScanContext(absRootNode);

				// The Root node doesn't have parents
				absRootNode.ClearDepLists();
				// The root has no parents, so its Dep lists are cleared and its generation starts
				// at 0 before the scan.
				absRootNode.Generation = 0;

                // The effective type combines the master type, Design when the module is in design
                // mode, and the types of the module and its parent module when they declare one.
                if (module.DesignMode)
                    _BBValidationType |= AbsBBValidationType.Design;

                if (module.BBDependantExists)
                    _BBValidationType |= module.BBDependantType;

                if (module.ParentModule != null && module.ParentModule.BBDependantExists)
                    _BBValidationType |= module.ParentModule.BBDependantType;


				//0// mainContainer: EntryPoint-> Main-Scannen
				mainContainer.AbsScan(this, asc, 0);

				// The sort below reads Generation, so this call has to come before it.
				absRootNode.IncreaseGeneration(1);

				//Sortieren!
				Array.Sort(this.absNodes.Nodes, 0, this.absNodes.Count, GenComparer.Comparer);

				// Runs after the scan has filled the DepBlocking lists, since the walk follows
				// them from the root.
				BuildRevTree(this.absRootNode);

				// Sorts only when rev nodes exist; the order sets the deepest-first validation
				// order in ValidateAbs.
				if(this.revNodes.Nodes != null && revNodes.Count>0)
				{
					Array.Sort(this.revNodes.Nodes, 0, this.revNodes.Count, DepthComparer.Comparer);
				}
			}
			catch(Exception e)
			{
				// Missing module, root or container parts show as empty strings in the message.
				string msg = string.Format("Could not create AbsTree for {0}, {1}, {2}:  {3}",
					(this.module!=null) ? module.ToString() : "",
					(this.absRootNode!=null) ? absRootNode.ToString() : "",
					(mainContainer != null) ? mainContainer.ToString() : "",
					e.Message);

				VLog.Error("AbsTree", msg, VPopup.Never);
			}
		}


		/// <summary>
		/// Depth-first walk along DepBlocking that stops at null and at AbsNodeConnect nodes. A
		/// child's RevNode is registered with its immediate parent's RevNode through AddDepBB, and
		/// its validation layer is then prepared. The walk recurses into children even when the
		/// parent has no RevNode, but such children are not attached to any higher rev node.
		/// </summary>
		private void BuildRevTree(AbsNodeBase parent)
		{
			if(parent == null || parent is AbsNodeConnect)
				return;

			AbsNodeList childList = parent.DepBlocking; // DepView!
			for(int i=0; i<childList.Count; i++)
			{
				//Set RevDep for RevNode of parent.
                if (parent.RevNode != null)
                {
                    RevNode rev = childList.Nodes[i].RevNode;
                    if (rev != null)
                    {
                        parent.RevNode.AddDepBB(rev);
                        rev.StoreValidationLayerPrepared();
                    }
                }
				//Recursive call of child nodes
				BuildRevTree(childList.Nodes[i]);
			}
		}

		/// <summary>
		/// Appends without a duplicate check; the order is fixed later by the Generation sort.
		/// </summary>
		public void AddAbsNode(AbsNodeBase absNode)
		{
			absNodes.Add(absNode);
		}

		/// <summary>
		/// Appends without a duplicate check; the order is fixed later by the Depth sort.
		/// </summary>
		public void AddRevNode(RevNode revNode)
		{
			revNodes.Add(revNode);
		}
			
		/// <summary>
		/// Connect/turn on/insert a new subtree.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="parentRevNode"></param>
		internal void ConnectToTrees(AbsNodeConnectBase connection, RevNode parentRevNode)
		{
			if(connection == null)
				return;

			//Circular trees are not possible!
			if(connection.InnerAbsTree.Equals(this))
				throw new ArgumentException("Can´t insert an AbsTree to itself!");

			if(parentRevNode != null && connection.InnerAbsTree != null && connection.InnerAbsTree.revNodes != null)
			{
				connection.InnerAbsTree._BBValidationType |= parentRevNode.BBValidationLayer;

				int count = connection.InnerAbsTree.revNodes.Count;
				if(count > 0)
				{
					RevNode[] rNs = connection.InnerAbsTree.revNodes.Nodes;
					int initialDepth = rNs[0].Depth;

					for(int i=0; i<count; i++)
					{
                        if (rNs[i].Depth != initialDepth)
                            break;

						//Root node of the connected tree get the valid index of the node they get linked with.
						parentRevNode.AddDepBB(rNs[i]);
					}
				}
			}
		}

		/// <summary>
		/// Disconnect/deactivate the subtree from it´s parents.
		/// </summary>
		internal void DisconnectFromTrees(AbsNodeConnectBase connection)
		{
			if(connection == null)
				return;

			if(connection.InnerAbsTree != null && connection.InnerAbsTree.revNodes != null)
			{
				int count = connection.InnerAbsTree.revNodes.Count;
				if(count > 0)
				{
					RevNode[] rNs = connection.InnerAbsTree.revNodes.Nodes;
					int initialDepth = rNs[0].Depth;

					for(int i=0; i<count; i++)
					{
						if(rNs[i].Depth != initialDepth)
							break;
							
						//Root node of the connected tree get the valid index of the node they get linked with.
						rNs[i].DisconnectFromParent();
					}
				}
			}
		}

		/// <summary>
		/// Detaches only the first rev node, unlike DisconnectFromTrees, which detaches every node
		/// in the shallowest run.
		/// </summary>
		internal void DisconnectFromParentRevNode()
		{
			if (revNodes != null && revNodes.Count > 0)
			{
				revNodes.Nodes[0].DisconnectFromParent();
			}
		}

		/// <summary>
		/// Resets the root generation to 0, then raises it by initGeneration. The first rev node
		/// receives the start depth and the extra layer. Requires a non-null root.
		/// </summary>
		internal void SetInitGenerationAndDepth(int initGeneration, int initDepth, AbsBBValidationType additionalValidationLayer)
		{
			this.absRootNode.ResetGeneration(0);
			this.absRootNode.IncreaseGeneration(initGeneration);

			if (revNodes != null && revNodes.Count > 0)
			{
				revNodes.Nodes[0].SetInitDepth(initDepth, additionalValidationLayer);
			}
		}

		/// <summary>
		/// Equals the number of Increase calls the progress overload of ValidateAbs makes, since
		/// that loop reports once per abs node whether or not it validates it.
		/// </summary>
		internal int GetNumberOfValidationItems()
		{
			if (absNodes != null)
				return this.absNodes.Count;
			else
				return 0;
		}


		/// <summary>
		/// Roots that are not AbsRootNode, such as the empty root, are skipped.
		/// </summary>
		internal void ActivateRenderSetup(int? pipeIndex)
		{
			if (absRootNode is AbsRootNode)
			{
				((AbsRootNode)absRootNode).ActivateRenderSetup(pipeIndex);
			}
		}

		/// <summary>
		/// Requires the root to be an AbsRootNode; otherwise the direct cast throws
		/// InvalidCastException.
		/// </summary>
		internal void DeactivateRenderSetup()
		{
			((AbsRootNode)absRootNode).DeactivateRenderSetup();
		}


		/// <summary>
		/// Logs and returns when the module has not been validated yet. Otherwise it validates the
		/// root, then each abs node with invalid groups in generation order, then the invalid rev
		/// nodes deepest first when the layer condition holds.
		/// </summary>
		public void ValidateAbs(VRenderer renderer, VDevice device)
		{
			bool perfLog = (VRenderer.SpecialFlags & VSpecialFlags.AllowPerfLog) != 0;

			if (!module.moduleValidated)
			{
				VLog.Debug("Tried to validate AbsTree of VModule [" + module.ToString() + "] before Phase_Validate() has been called!");
				return;
			}

			if (absRootNode is AbsRootNode)
			{
				((AbsRootNode)absRootNode).Validate(renderer, device);
			}

			int count = absNodes.Count;
			AbsNodeBase[] aNs = absNodes.Nodes;

			// Two separate loops keep the perf-log check out of the per-node loop; the logging
			// loop wraps each Validate in a start and stop measurement.
			if (!perfLog)
			{
				for (int i = 0; i < count; i++)
				{
					if (aNs[i].InvalidGroups != AbsGroup.None)
					{
						aNs[i].Validate(renderer, device);
					}
				}
			}
			else
			{
				for (int i = 0; i < count; i++)
				{
					if (aNs[i].InvalidGroups != AbsGroup.None)
					{
						module.PerfMeasureStart(renderer);
						aNs[i].Validate(renderer, device);
						module.PerfMeasureStopH(aNs[i].Linkable, false);
					}
				}
			}

			// Design is added to the stored type and stays set for later calls.
			if (VRenderer.DesignMode)
			{
				_BBValidationType |= AbsBBValidationType.Design;
			}

            // && binds tighter than ||. The rev pass therefore runs when any layer other than
            // Design is set, or when Design is set and the renderer shows bounding boxes or edit
            // mode is active. Example: a type of only Design with neither flag skips the pass.
            if (((renderer.RenderFlags & Zalrafen.Kernel.Gfx.VRenderFlags.ShowBoundingBoxes) != 0 || (renderer.InRendererEditModeFlags & Zalrafen.Kernel.Gfx.VRendererEditModeFlags.EditModeActive) != 0) && ((_BBValidationType & AbsBBValidationType.Design) != 0) ||   //Not valid if showBB is not activated
				((_BBValidationType) & ~AbsBBValidationType.Design) != 0)                                //Always valid
			{
				count = revNodes.Count;
				RevNode[] rNs = revNodes.Nodes;

                // The list is sorted by ascending depth, so iterating backwards validates deeper
                // nodes before shallower ones. Only nodes not already valid are validated.
                for (int i = count - 1; i >= 0; i--)
                {
                    if (!rNs[i].Valid)
                        rNs[i].Validate(_BBValidationType);
                }
			}
		}

		/// <summary>
		/// Unlike the other overload, this one skips the module-validated check, root validation
		/// and perf logging. It calls Increase once per abs node, and progress may be null.
		/// </summary>
		public void ValidateAbs(VRenderer renderer, VDevice device, Zalrafen.Kernel.ProgressItem progress)
		{
			int count = absNodes.Count;
			AbsNodeBase[] aNs = absNodes.Nodes;
			for (int i = 0; i < count; i++)
			{
				if (aNs[i].InvalidGroups != AbsGroup.None)
				{
					aNs[i].Validate(renderer, device);
				}
				

                if (progress != null)
                {
                    progress.Increase(string.Empty);
                }
			}

			if (VRenderer.DesignMode)
			{
				_BBValidationType |= AbsBBValidationType.Design;
			}

            if (((renderer.RenderFlags & Zalrafen.Kernel.Gfx.VRenderFlags.ShowBoundingBoxes) != 0 || (renderer.InRendererEditModeFlags & Zalrafen.Kernel.Gfx.VRendererEditModeFlags.EditModeActive) != 0) && ((_BBValidationType & AbsBBValidationType.Design) != 0) || //Not valid if showBB is not activated
				((_BBValidationType) & ~AbsBBValidationType.Design) != 0)                                //Always valid
			{
				count = revNodes.Count;
				RevNode[] rNs = revNodes.Nodes;

                for (int i = count - 1; i >= 0; i--)
                {
                    if (!rNs[i].Valid)
                        rNs[i].Validate(_BBValidationType);
                }
			}
		}

        /// <summary>
        /// Collects the start node's subtree, sorts it by depth and validates every node deepest
        /// first with the Runtime layer, whether or not the node is already valid.
        /// </summary>
        internal void ValidatePartialRevTreeForced(RevNode startNode)
        {
            if (startNode == null)
                return;

            RevNode[] subTreeNodes = startNode.GetSubtreeNodes().ToArray();
            Array.Sort(subTreeNodes, 0, subTreeNodes.Length, DepthComparer.Comparer);

            int count = subTreeNodes.Length;
            for (int i = count - 1; i >= 0; i--)
            {
                subTreeNodes[i].Validate(AbsBBValidationType.Runtime);
            }
        }

		/// <summary>
		/// Delegates to the root node, which must be non-null.
		/// </summary>
		public void Render(VRenderer renderer, VDevice device, VRenderContext context)
		{
			absRootNode.Render(renderer, device, context);
		}
	

        /// <summary>
        /// Walks from absNode up the Blocking chain, testing each node's linkable against T. It
        /// returns the first match, or null once the chain ends.
        /// </summary>
        public T FindNode<T>(AbsNodeBase absNode, bool allowDerivate = false) where T : CModel.VLinkable
		{
			while (absNode!=null)
			{
                if (absNode.Linkable is T)
                    return (T)absNode.Linkable;

                if (allowDerivate && typeof(T).IsAssignableFrom(absNode.Linkable.GetType()))
                    return (T)absNode.Linkable;

				absNode = absNode.Blocking as AbsNodeBase;
			}

            return null;
		}

		/// <summary>
		/// Linear search over the abs nodes for a Layer3DRoot.ABS whose linkable compares equal to
		/// the given one with ==; returns null when none matches.
		/// </summary>
		internal Layer3DRoot.ABS FindFirstLayer3DRoot(Layer3DRoot linkable)
		{
			foreach (var n in absNodes)
			{
				Layer3DRoot.ABS abs = n as Layer3DRoot.ABS;
				if (abs != null)
				{
					if (abs.Linkable == linkable)
						return abs;
				}
			}
			return null;
		}

        #region Comparers

        /// <summary>
        /// Orders abs nodes by ascending Generation and returns 0 for equal generations. Array.Sort
        /// is not stable, so nodes of equal generation can come out in any order.
        /// </summary>
        private class GenComparer : IComparer 
		{
			public static IComparer Comparer = new GenComparer();

			int IComparer.Compare(object x, object y)
			{
				int depthX = ((AbsNodeBase)x).Generation;   //store locally
				int depthY = ((AbsNodeBase)y).Generation;

				if(depthX != depthY)
				{
					if (depthX <= depthY)
						return -1;
					else
						return 1;
				}
				else 
					return 0;
			}
		}

		/// <summary>
		/// Orders rev nodes by ascending Depth, so index 0 holds a shallowest node and the last
		/// index a deepest one.
		/// </summary>
		private class DepthComparer : IComparer 
		{
			public static IComparer Comparer = new DepthComparer();

			int IComparer.Compare(object x, object y)
			{
				int depthX = ((RevNode)x).Depth;   //store locally
				int depthY = ((RevNode)y).Depth;

				if(depthX != depthY)
				{
					if (depthX <= depthY)
						return -1;
					else
						return 1;
				}
				else 
					return 0;
			}
		}
        #endregion
    }
    #endregion
}
