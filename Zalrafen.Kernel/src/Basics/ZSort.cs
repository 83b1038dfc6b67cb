/*
 * Renders the targets linked under a component in order of bounding-box depth, largest Z first.
 * ZSortBase creates a master node (index -1) when a tree is first scanned, then one node per link
 * list as the nested scans come back, each scanning its own list's targets. The master node sorts
 * its dependent nodes whenever DoSort is set. World, view and projection changes and bounding-box
 * validation set DoSort. ZSort grows or shrinks the set of link lists, named "Item 0", "Item 1"
 * and so on.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Vector3 = SlimDX.Vector3;
using System.ComponentModel;
using SlimDX;

namespace Zalrafen.Basics
{
	[Zalrafen.Kernel.MetaData]
	public abstract class ZSortBase : VLinkable, ISingleLinkable, IBoundingBoxDependant, ILocalTransformation, IDoNotCount
	{
        /// <summary>
        /// Tree of the pass in progress, null between passes; together with index it tracks
        /// progress through the link lists across nested AbsScan calls.
        /// </summary>
        AbsTree lastAbsTreeSwitcher;
		protected override BGroup InputGroups { get { return BGroup.None; } }
		/// <summary>
		/// -1 makes the next created node the master; otherwise it is the list position handed to
		/// the next ABS node.
		/// </summary>
		int index = -1;
		public ZSortBase(VSite site, string name)
			: base(site, name)
		{
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this, index);
		}

		protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
		{
			// A new tree starts a pass: index goes to 0 and AbsScan runs once per link list one
			// level deeper. Any nested call that returns here with the same tree takes the path
			// below.
			if (lastAbsTreeSwitcher != tree)
			{
				// Always handle generations of the main display tree
				treeGeneration = tree.Generation;

				lastAbsTreeSwitcher = tree;
				index = 0;

				for(int i = 0; i < LinkLists.Count; i++)
					AbsScan(tree, context, depth+1);

				return true;
			}
			// Each re-entry advances index and scans list index-1. Example with 3 lists: index
			// becomes 1, 2, 3 while lists 0, 1, 2 are scanned, then the state resets so the next
			// scan starts a new pass.
			index++;
			bool something = false;

            ILinkList ll = LinkLists[index - 1];
            int count = ll.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    something = true;
                    ll[i].Target.AbsScan(tree, context, depth + 1);
                }
            }
            if (index >= LinkLists.Count)
            {
                index = -1;
                lastAbsTreeSwitcher = null;
            }
			return something;
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// A loaded component must start its next scan with a master node.
			index = -1;
		}

		/// <summary>
		/// Null when there are no link lists, as with a ZSort built with zero outputs.
		/// </summary>
		public ILinkList Out { get { return LinkLists.Count > 0 ? LinkLists[0] : null; } }

		AbsBBValidationType IBoundingBoxDependant.GetBBValidationType()
		{
			return AbsBBValidationType.ZSort;
		}

		AbsBBValidationType IBoundingBoxDependant.GetDynamicBBValidationType()
		{
			return AbsBBValidationType.ZSort;
		}

		void IBoundingBoxDependant.InvalidateDueBBValidation(AbsGroup absGroup)
		{
			// Changed bounding boxes move the depths, so every node of this component sorts again
			// on its next render.
			for (int i = absNodes.Count, j = 0; j < i; j++)
				((ABS)absNodes.Nodes[j]).DoSort = true;
		}

		SlimDX.Matrix ILocalTransformation.GetLocalMatrix(out bool isIdentity)
		{
			isIdentity = true;
			return MatrixEx.Identity;
		}

		class ABS : AbsNode, IAbsWorld, IAbsBaseExt, IAbsProjection, IAbsView
		{
			int index;
			/// <summary>
			/// True only for the node built with index -1; the per-list nodes report themselves as
			/// Artificial.
			/// </summary>
			bool master;
			public bool DoSort;
			/// <summary>
			/// Reused between sorts and reallocated only when the dependent count outgrows them.
			/// </summary>
			int[] order;
			float[] zPositions;
			public override bool Artificial { get { return !master; } }

			
			public ABS(ZSortBase sortBase, int index)
				: base(sortBase)
			{
				this.index = index;
				this.master = index < 0;
				this.DoSort = true;
			}

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				return string.Format("#{0} {1}", index, base.ToString());
			}

			public override void Validate(VRenderer renderer, VDevice device)
			{
				// Block flags are rebuilt from Blocking plus Manual when the component is blocked;
				// only a change invalidates blocking and notifies RevNode.
				if ((InvalidGroups & AbsGroup.InactiveBlocking) != 0)
				{
					var f = Blocking.BlockFlags;
					if (Linkable.__blocked) 
						f |= AbsBlocked.Manual;

					if (blockFlags != f)
					{
						blockFlags = f;
						InvalidateBlocking();

						if (RevNode != null)
							RevNode.InvalidateDueBlocking();
					}

					Inactive = Linkable.__inactive;
				}
				// World, view and projection changes each request a new sort. While the node is
				// manually blocked they are not forwarded, yet InvalidGroups is still cleared
				// below.
				if ((blockFlags & AbsBlocked.Manual) == 0)
				{
					if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
					{
						DoSort = true;
						InvalidateWorld();
					}
					if ((InvalidGroups & AbsGroup.InactiveView) != 0)
					{
						DoSort = true;
						InvalidateView();
					}
					if ((InvalidGroups & AbsGroup.InactiveProjection) != 0)
					{
						DoSort = true;
						InvalidateProjection();
					}
				}
				InvalidGroups = AbsGroup.None;
			}

			protected override bool Setup(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
			{
				return base.Setup(renderer, device, context);
			}

			protected override void Restore(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
			{
				base.Restore(renderer, device, context);
			}

			protected override void RenderChildren(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if(master)
				{
					if (_DepBlocking == null) 
						return;

					int count = _DepBlocking.Count;
					AbsNodeBase[] nodes = _DepBlocking.Nodes;

					if (DoSort)
					{
						DoSort = false;

						if (order == null || order.Length < count)
						{
							order = new int[count];
							zPositions = new float[count];
						}
						
						// SlimDX Multiply(a, b) is a*b, so the combined matrix is World * View *
						// Projection.
						Matrix viewProjTransf = Matrix.Multiply(View.ViewMatrix, Projection.GetProjectionMatrix(device, RenderSetupManipulator.ViewMatrix, null));
						viewProjTransf = Matrix.Multiply(World.WorldMatrix, viewProjTransf);

						for (int i = 0; i < count; i++)
						{
							var low = nodes[i].RevNode.bbVec1Transf_All;
							var high = nodes[i].RevNode.bbVec2Transf_All;

							// The depth key is the center of the node's transformed bounding box.
							// Negating Z lets the ascending sort put the largest Z first: Z values
							// 2, 5, 1 give keys -2, -5, -1 and order 1, 0, 2.
							var center = ((low + high) * 0.5f);
							center = Vector3.TransformNormal(center, viewProjTransf);
							
							order[i] = i;
							zPositions[i] = - center.Z;
						}

                        // While the node is inactive, the identity order filled above is kept and
                        // nodes render in list order; DoSort is already cleared.
                        if (!Inactive)
						    Array.Sort(zPositions, order, 0, count);
					}

					// When DoSort was false, the order from the last sort is reused.
					for (int i = 0; i < count; i++)
						nodes[order[i]].Render(renderer, device, context);

				}
				else 
					base.RenderChildren(renderer, device, context);
			}


			#region IAbsWorld

			/// <summary>
			/// These interface members forward to the node's World, Projection and View.
			/// </summary>
			SlimDX.Matrix IAbsWorld.WorldMatrix
			{
				get { return World.WorldMatrix; }
			}

			public GeoSystem GetGeoSystem
			{
				get { return World.GetGeoSystem; }
			}

			void IAbsWorld.ApplyWorld(Zalrafen.Kernel.Gfx.VDevice device)
			{
				World.ApplyWorld(device);
			}

			#endregion

			#region IAbsProjection
			SlimDX.Matrix IAbsProjection.GetProjectionMatrix(Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.RenderSetupManipulator allowedSetup, Zalrafen.Kernel.Engine.Viewport? viewport)
			{
				return Projection.GetProjectionMatrix(device, allowedSetup, viewport);
			}

			void IAbsProjection.ApplyProjection(Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.RenderSetupManipulator allowedSetup)
			{
				Projection.ApplyProjection(device, allowedSetup);
			}
			#endregion

			#region IAbsView
			SlimDX.Matrix IAbsView.ViewMatrix
			{
				get { return View.ViewMatrix; }
			}

			SlimDX.Vector3 IAbsView.ViewDirection
			{
				get { return View.ViewDirection; }
			}

			SlimDX.Vector3 IAbsView.ViewPosition
			{
				get { return View.ViewPosition; }
			}

			SlimDX.Matrix IAbsView.ViewOrigin
			{
				get { return View.ViewOrigin; }
			}

			void IAbsView.ApplyView(Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.RenderSetupManipulator allowedSetup)
			{
				View.ApplyView(device, allowedSetup);
			}
			#endregion

		}
	}

	[CreatorAttribute("Zalrafen.Designer.Wizards.ZSortCreator, Zalrafen.Designer", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer")]
	[CustomVerbs("Zalrafen.Designer.Wizards.ZSortCV, Zalrafen.Designer", typeof(Zalrafen.Kernel.CModel.ICustomVerbs))]
	[Zalrafen.Kernel.MetaData]
    public class ZSort : ZSortBase
    {

        public ZSort(VSite site, string name)
            : this(site, name, 5)
        {

        }


        public ZSort(VSite site, string name, int numOutputs)
            : base(site, name)
        {
            // A zero or negative numOutputs creates no lists, which leaves Out null.
            for (int i = 0; i < numOutputs; i++)
                AddItem();
        }


        // IO

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Writes only a version marker, which Deserialize must read back.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
        }


        public void AddItem()
        {
            // The finally block keeps BeginUpdateLinks and EndUpdateLinks paired even if creating
            // the list throws.
            Site.BeginUpdateLinks();
            try
            {
                LinkLists.CreateLinkList("", -1);
                Site.LinksModified();

                // Renames every list so the names stay sequential, from Item 0 to Item n-1.
                CreateOutputNames();
            }
            finally
            {
                Site.EndUpdateLinks();
            }
        }


        public void RemoveItem()
        {
            Site.BeginUpdateLinks();
            try
            {
                int i = LinkLists.Count - 1;
                // Only the last list can be removed, and only while it holds no links. With no
                // lists, nothing happens.
                if (i >= 0)
                {
                    if (LinkLists[i].Count == 0)
                    {
                        LinkLists.DeleteLinkList(LinkLists[i]);
                        Site.LinksModified();

                        CreateOutputNames();
                    }
                    else
                        throw new Exception("Out must be empty");
                }
            }
            finally
            {
                Site.EndUpdateLinks();
            }
        }

        private void CreateOutputNames()
        {
            for (int i = 0; i < LinkLists.Count; i++)
            {
                LinkLists[i].Name = string.Format("Item {0}", i);
            }
        }
    }
}
