using System;

using Vector3D = SlimDX.Vector3;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;


namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Internal class representing a single revnode in the RevNodeTree
    /// </summary>
    [System.ComponentModel.Localizable(false)]
    public class RevNode
    {


        #region Public Fields

        /// <summary>
        /// Is this revnode valid? I.e. is bouding box data current
        /// </summary>
        public bool Valid;

        /// <summary>
        /// Linkable object for this RevNode.
        /// </summary>
        public VLinkable Linkable;

        /// <summary>
        /// Revnode distance to AbsGroup.World
        /// </summary>
        public int Depth;

        /// <summary>
        /// List of parent bounding boxes
        /// </summary>
        private RevNodeList parBB = new RevNodeList();

        /// <summary>
        /// Smallest possible revnode distance to AbsGroup.World
        /// </summary>
        private int minDepth;

        /// <summary>
        /// Is this revnode a bounding box revnode?
        /// </summary>
        private bool IsBB;

        /// <summary>
        /// Is Linkable an AbsAxis object?
        /// </summary>
        private bool IsAxis;

        /// <summary>
        /// Does this RevNode need an object oriented bounding box?
        /// </summary>
        private bool NeedsOOBB;

        /// <summary>
        /// Is there an embedded axis in this AbsNode (not an AbsAxis)
        /// </summary>
        private bool HasEmbeddedAxis;

        /// <summary>
        /// If this bit is set to true, then further specified AbsAxis-Objects should not influence the bounding-box
        /// </summary>
        private bool dontApplyTransform;
        /// <summary>
        /// If this bit is set to true, then this AbsAxis-Object should not influence the X attribute's values of the backpropagated bounding-box from its children
        /// </summary>
        private bool applyTransform2;
        /// <summary>
        /// If this bit is set to true, then this AbsAxis-Object should not influence the Y attribute's values of the backpropagated bounding-box from its children
        /// </summary>
        private bool applyTransform3;

        /// <summary>
        /// List of sub revnodes 
        /// </summary>
        private RevNodeList depBB;

        /// <summary>
        /// Object oriented bounding box of this revnode
        /// </summary>
        internal OOBB objectOrientedBB;
        private BBData bbData;
        private BBData bbDataAxis;
        private AbsBoundingBoxType bbType;


        private bool bbIsEmpty;
        /// <summary>
        /// Is Bounding box empty
        /// </summary>
        public bool bbIsEmpty_All;

        private bool blockBBSumming;
        private RevNodeList blockedBBList;
        public AbsNodeBase absBlocking;

        private AbsBBValidationType bbDependenceType;

        /// <summary>
        /// This RevNode was computed in designValidation 
        /// </summary>
        private bool designValidation;


        /// <summary>
        /// This RevNode was computed in runtimeValidation 
        /// </summary>
        private bool runtimeValidation;

        /// <summary>
        /// The corresponding AbsNode node is an artificial node.
        /// </summary>
        private bool absNodeIsArtificial;
        private bool multiPassValidation;

        #endregion

        #region Public Properties

        ///<summary>
        /// Returns children RevNodeList.
        ///</summary>
        public RevNodeList DepBB
        {
            get
            {
                return depBB;
            }
        }

        /// <summary>
        /// Returns the bbValidationLayer
        /// </summary>
        public AbsBBValidationType BBValidationLayer
        {
            get
            {
                return bbValidationLayer;
            }
        }

        internal void StoreValidationLayerPrepared()
        {
            bbValidationLayer_Prepared = bbValidationLayer;
        }

        /// <summary>
        /// Returns true if BBS are valid for design or runtime validation
        /// </summary>
        public bool HasAnyBoundingBox
        {
            get
            {
                // The node counts as having boxes even when its own runtime box is empty, as long
                // as it holds blocked children for design output.
                if (!bbIsEmpty_All || blockedBBList!=null && blockedBBList.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region Private Fields

        internal SlimDX.Vector3 bbVec1 = Vector3Ex.Empty, bbVec2 = Vector3Ex.Empty, bbVec3 = Vector3Ex.Empty, bbVec1_All = Vector3Ex.Empty, bbVec2_All = Vector3Ex.Empty, bbVec1Transf = Vector3Ex.Empty, bbVec2Transf = Vector3Ex.Empty;
        public SlimDX.Vector3 bbVec1Transf_All = Vector3Ex.Empty, bbVec2Transf_All = Vector3Ex.Empty;

        private AbsTransformNodesList absNodeList = new AbsTransformNodesList();
        private AbsBBValidationType bbValidationLayer = AbsBBValidationType.Design;
        private AbsBBValidationType bbValidationLayer_Prepared = AbsBBValidationType.Design;


        /// <summary>
        /// Max possible or better Infinity Bounding Box Value.
        /// </summary>
        private static SlimDX.Vector3 MaxVector3 = new SlimDX.Vector3(float.MaxValue, float.MaxValue, float.MaxValue);

        /// <summary>
        /// Min possible or better negative Infinity Bounding Box Value.
        /// </summary>
        private static SlimDX.Vector3 MinVector3 = new SlimDX.Vector3(float.MinValue, float.MinValue, float.MinValue);

        #endregion

        #region Constructor
        /// <summary>
        /// This constructor is used internaly by the RevNode-Class
        /// </summary>
        /// <param name="Linkable">Object to link to this RevNode</param>
        /// <param name="depth">Depth</param>
        /// <param name="context">Current Context</param>
        public RevNode(VLinkable Linkable, int depth, AbsScanContext context, AbsNodeBase parentAbsNode)
        {
            this.Linkable = Linkable;
            this.Depth = this.minDepth = depth;
            this.IsBB = Linkable is IAbsBoundingBox;
            this.IsAxis = Linkable is ILocalTransformation;
            this.HasEmbeddedAxis = Linkable is ILocalTransformationEmbedded;
            this.blockBBSumming = Linkable is IBBSumBlocker;

            //Store SumBB layer validation type
            if (this.Linkable is IBoundingBoxDependant)
            {
                bbDependenceType = ((IBoundingBoxDependant)this.Linkable).GetBBValidationType();
                bbValidationLayer |= bbDependenceType;
            }
                       
            // Artificial nodes take no part in the summing. They never provide their own box and
            // have no dependence type.
            if (parentAbsNode.Artificial)
            {
                absNodeIsArtificial = true;
                IsBB = false;
                bbDependenceType = AbsBBValidationType.None;
            }

            if (this.Linkable is Zalrafen.Basics.VBoundingBox)
            {
                NeedsOOBB = true;
            }

            absNodeList.Add(new AbsTransformNodes(context));
            absBlocking = context.PeekBlocking();
        }


        #endregion

        public override string ToString()
        {
            return string.Format("[{0}] {1} par {2} dep {3}", Depth, Linkable, parBB != null ? parBB.Count : -1, depBB != null ? depBB.Count : -1);
        }

        #region FillBBData

        /// <summary>
        /// If this RevNode is valid, BBData will be added on BBList [design validation].
        /// </summary>
        /// <param name="BBList">ABSBBData list created on recursion level 0</param>
        /// <param name="l2r">Target matrix</param>
        public void FillBBData(AbsBBDataList BBList, ref SlimDX.Matrix l2r)
        {

            // Artificial nodes add no design data themselves, but their blocked children still do.
            if (this.Valid && !absNodeIsArtificial)
            {
                bool isAxisinvalid;

                for (int i = 0; i < absNodeList.Count; i++)
                {
                    BBList.Add(new AbsBBData(this.bbType, this.bbVec1, this.bbVec2, this.bbVec3, !this.dontApplyTransform, this.applyTransform2, this.applyTransform3, !this.IsAxis, MatrixEx.Identity, this.absNodeList.Nodes[i], this.Linkable.HeDisplayName, ref l2r));

                    // An axis node adds a second entry that carries its own axis box and local
                    // matrix, in addition to the summed box.
                    if (this.IsAxis)
                    {
                        ILocalTransformation localTransformToAdd = (ILocalTransformation)this.Linkable;
                        SlimDX.Matrix localMatrix = localTransformToAdd.GetLocalMatrix(out isAxisinvalid);
                        BBList.Add(new AbsBBData(this.bbDataAxis.Type, this.bbDataAxis.V1, this.bbDataAxis.V2, this.bbDataAxis.V3, true, (this.bbDataAxis.Flags & AbsBBFlags.RCNotAtOrigin) != 0,
                        (this.bbDataAxis.Flags & AbsBBFlags.SCNotAtOrigin) != 0, true, localMatrix, this.absNodeList.Nodes[i], this.Linkable.HeDisplayName, ref l2r));
                    }
                }
            }
            if (this.blockedBBList != null)
            {
                int count = this.blockedBBList.Count;

                for (int i = 0; i < count; i++)
                {
                    this.blockedBBList.Nodes[i].FillBBData(BBList, ref l2r);
                }
            }
        }

        /// <summary>
        /// If this RevNode is valid, BBData will be added on BBList [runtimeValidation].
        /// </summary>
        /// <param name="BBList">ABSBBData list created on recursion level 0</param>
        /// <param name="l2r">Target matrix</param>
        public void FillRuntimeBBData(AbsBBDataList BBList, ref SlimDX.Matrix l2r)
        {

            if (this.Valid)
            {
                for (int i = 0; i < this.absNodeList.Count; i++)
                {
                    BBList.Add(new AbsBBData(this.bbType, this.bbVec1_All, this.bbVec2_All, Vector3Ex.Empty, !this.dontApplyTransform, this.applyTransform2, this.applyTransform3, !this.IsAxis, MatrixEx.Identity, this.absNodeList.Nodes[i], this.Linkable.HeDisplayName, ref l2r));
                }
            }
        }

        #endregion

        #region Tree and BB Backpropagation Functions

        /// <summary>
        /// Pre-order list: this node first, then each child's subtree in depBB order.
        /// </summary>
        internal System.Collections.Generic.List<RevNode> GetSubtreeNodes()
        {
            var list = new System.Collections.Generic.List<RevNode>();
            list.Add(this);

            if (depBB != null)
            {
                int deepCount = depBB.Count;
                for (int i = 0; i < deepCount; i++)
                {
                    list.AddRange(depBB.Nodes[i].GetSubtreeNodes());
                }
            }
            return list;
        }

        /// <summary>
        /// Adds a child RevNode to depBB (children) list.
        /// </summary>
        /// <param name="bb">RevNode to add</param>    
        public void AddDepBB(RevNode bb)
        {
            if (bb != null)
            {
                if (this.depBB == null)
                {
                    this.depBB = new RevNodeList();
                }
                this.depBB.Add(bb);
                // A child inherits the parent's validation layers, so invalidating through either
                // layer reaches it.
                bb.bbValidationLayer |= this.bbValidationLayer;

                bb.parBB.Add(this);

                // The parent's summed box no longer covers the new child, so the parent is
                // invalidated.
                this.Invalidate(this.bbValidationLayer, false);
            }
        }


        /// <summary>
        /// Disconnects the current RevNode from its parents
        /// </summary>
        public void DisconnectFromParent()
        {
            int CountPar = this.parBB.Count;
            for (int i = 0; i < CountPar; i++)
            {
                // The removal is two-sided. Each parent drops this node from its children before
                // this node's parBB is cleared.
                this.parBB.Nodes[i].depBB.Remove(this);

                this.parBB.Nodes[i].Invalidate(this.bbValidationLayer, false);
            }
            this.parBB.Clear();
        }


        /// <summary>
        /// Sets depth for the whole subtree. Layers stored by StoreValidationLayerPrepared are
        /// combined with the inherited ones, so earlier per-node layers are kept.
        /// </summary>
        internal void SetInitDepth(int initDepth, AbsBBValidationType additionalValidationLayer)
        {
            Depth = initDepth;

            additionalValidationLayer |= bbValidationLayer_Prepared;

            bbValidationLayer = additionalValidationLayer;

            if (depBB == null) { return; }
            if (depBB.Count == 1)
            {
                depBB.Nodes[0].SetInitDepth(initDepth + 1, additionalValidationLayer);
                return;
            }
            int depCount = depBB.Count;
            RevNode node;


            for (int i = 0; i < depCount; i++)
            {
                node = depBB.Nodes[i];
                node.SetInitDepth(initDepth + 1, additionalValidationLayer);
            }
        }

        internal void InvalidateDueBlocking()
        {
            Valid = false;
            if (blockedBBList != null)
            {
                blockedBBList.Clear();
            }
        }

        /// <summary>
        /// Invalidates the current RevNode and all parent bounding boxes with the same bbValidationLayer
        /// </summary>
        /// <param name="validationLayer">Value of AbsBBValidationType</param>
        /// <param name="revalidation">Is it just a revalidation of bounding boxes</param>
        public void Invalidate(AbsBBValidationType validationLayer, bool revalidation)
        {
            if (revalidation)
            {
                multiPassValidation = true;
            }

            // The check for Valid stops the walk up the tree. A parent that is already invalid is
            // not visited again, so shared ancestors are handled once.
            if (Valid && (validationLayer & bbValidationLayer) != 0)
            {
                this.Valid = false;

                // Blocked entries are gathered again on the next Validate, so they are cleared
                // here.
                if (blockedBBList != null)
                {
                    blockedBBList.Clear();
                 }

                InvalidateParents(validationLayer);
            }
        }

        private void InvalidateParents(AbsBBValidationType validationLayer)
        {
            int count = this.parBB.Count;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (this.parBB.Nodes[i].Valid)
                    {
                        this.parBB.Nodes[i].Invalidate(validationLayer, false);
                    }
                }
            }
        }

        /// <summary>
        /// This method should be called after method SetInitDepth was executed overall.
        /// Validates a revnode and gathers the bounding boxes from all child nodes.
        /// </summary>
        /// <param name="validationType">Is it a design or runtime validation</param>
        public void Validate(AbsBBValidationType validationType)
        {
            // During a revalidation pass the dependant is not told again. This avoids a loop of
            // repeated invalidation while multiple passes run.
            if (this.Linkable is IBoundingBoxDependant && !multiPassValidation)
            {
                ((IBoundingBoxDependant)this.Linkable).InvalidateDueBBValidation(AbsGroup.World);
            }

            multiPassValidation = false;

            if ((validationType & AbsBBValidationType.Design) != 0)
            {
                designValidation = true;
            }

            // Any flag other than Design turns on runtime accumulation. Design and runtime can
            // both be active in the same pass.
            if ((validationType & ~AbsBBValidationType.Design) != 0)
            {
                runtimeValidation = true;
            }


            // The sentinels start inverted (min = +Max, max = -Max), so the first child's min/max
            // comparison always wins.
            this.bbVec1 = MaxVector3;
            this.bbVec2 = MinVector3;
            this.bbVec3 = Vector3Ex.Empty;

            this.bbVec1_All = MaxVector3;
            this.bbVec2_All = MinVector3;

            this.dontApplyTransform = false;
            this.applyTransform2 = false;
            this.applyTransform3 = false;
            this.bbType = AbsBoundingBoxType.None;
            this.bbIsEmpty = true;
            this.bbIsEmpty_All = true;
            this.bbDataAxis.Type = AbsBoundingBoxType.None;

            this.Valid = false;

            try
            {
                if (this.IsBB)
                {
                    if (!this.IsAxis)
                    {
                        this.Valid = ((IAbsBoundingBox)this.Linkable).GetBoundingBoxData(ref this.bbData);

                        if (this.Valid)
                        {
                            this.bbVec1 = this.bbData.V1;
                            this.bbVec2 = this.bbData.V2;
                            this.bbVec3 = this.bbData.V3;
                            this.bbType = this.bbData.Type;
                            this.bbVec1_All = this.bbData.V1;
                            this.bbVec2_All = this.bbData.V2;

                            // A box whose three vectors all equal Empty counts as "no box", not as
                            // a point-sized box. Only a non-Empty vector clears the empty flags.
                            if (!this.bbVec1.Equals(Vector3Ex.Empty) || !this.bbVec2.Equals(Vector3Ex.Empty) || !this.bbVec3.Equals(Vector3Ex.Empty))
                            {
                                this.bbIsEmpty = false;
                                this.bbIsEmpty_All = false;
                            }

                            this.CalculateTransformedAABB();
                        }
                    }
                    else
                    {
                        this.Valid = ((IAbsBoundingBox)this.Linkable).GetBoundingBoxData(ref this.bbDataAxis);
                    }
                }
                else
                {
                    this.Valid = true;
                }

                if (this.Valid && this.depBB != null)
                {
                    // For Dynamic dependants, the linkable decides each pass whether child boxes
                    // are summed. Arrange and Override leave this node's own box unchanged by its
                    // children.
                    switch (this.bbDependenceType != AbsBBValidationType.Dynamic ? this.bbDependenceType : ((IBoundingBoxDependant)this.Linkable).GetDynamicBBValidationType())
                    {
                        case AbsBBValidationType.Arrange:
                            break;
                        case AbsBBValidationType.Override:
                            break;
                        default:
                            {
                                int deepCount = this.depBB.Count;
                                RevNode node = null;

                                for (int i = 0; i < deepCount; i++)
                                {
                                    node = this.depBB.Nodes[i];

                                    // This relies on depBB being ordered so that nodes deeper than
                                    // one level below this node come after the direct children.
                                    // The first such node ends the summing.
                                    if (node.minDepth > this.Depth + 1)
                                    {
                                        break;
                                    }

                                    this.CumulateAbsBB(node);

                                }
                                // The transformed box is recomputed after summing, because parents
                                // read bbVec*Transf and not the local vectors.
                                this.CalculateTransformedAABB();
                            }
                            break;
                    }
                }
            }
            finally
            {
                // A node that fails validation is still marked Valid, but with an empty box. This
                // stops the tree from re-validating it forever, and parents then skip it because
                // it is empty.
                if (!this.Valid)
                {
                    this.bbType = AbsBoundingBoxType.None;
                    this.bbIsEmpty = true;
                    this.bbIsEmpty_All = true;
                    this.Valid = true;
                }
            }
        }


        /// <summary>
        /// This method should be called for validation of AbsGroup.Visible to calculate the visible bounding box
        /// for AbsCamera Screenfit
        /// Validates a revnode and gathers the bounding boxes from all child nodes.
        /// </summary>
        public void ValidateVisible()
        {
            // This drops the runtime path. Only the design vectors are rebuilt here.
            this.bbVec1.X = this.bbVec1.Y = this.bbVec1.Z = float.MaxValue;
            this.bbVec2.X = this.bbVec2.Y = this.bbVec2.Z = float.MinValue;
            this.bbVec3.X = this.bbVec3.Y = this.bbVec3.Z = 0;

            this.dontApplyTransform = false;
            this.applyTransform2 = false;
            this.applyTransform3 = false;
            this.bbType = AbsBoundingBoxType.None;
            this.bbIsEmpty = true;
            this.bbDataAxis.Type = AbsBoundingBoxType.None;

            this.Valid = false;

            int count = 0;
            if (depBB != null)
                count = depBB.Count;
            RevNode node;
            try
            {
                // A node with children uses only the children's boxes. Its own box is read only at
                // a leaf.
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        node = depBB.Nodes[i];

                        if (node.minDepth > this.Depth + 1)
                        {
                            break;
                        }

                        this.CumulateAbsBB(node);

                    }
                    this.CalculateTransformedAABB();
                    this.Valid = true;
                    return;
                }
                else
                {
                    if (this.IsBB && !this.IsAxis)
                    {
                        if (((IAbsBoundingBox)this.Linkable).GetBoundingBoxData(ref this.bbData))
                        {
                            this.bbVec1 = this.bbData.V1;
                            this.bbVec2 = this.bbData.V2;
                            this.bbVec3 = this.bbData.V3;
                            this.bbType = this.bbData.Type;
                            // Unlike Validate, this needs both vectors to be non-Empty before the
                            // box counts as filled.
                            if (!this.bbVec1.Equals(Vector3Ex.Empty) && !this.bbVec2.Equals(Vector3Ex.Empty))
                            {
                                this.bbIsEmpty = false;
                            }

                            this.CalculateTransformedAABB();
                            this.Valid = true;
                            return;
                        }
                    }
                    else
                    {
                        if (this.IsAxis)
                        {
                            ((IAbsBoundingBox)this.Linkable).GetBoundingBoxData(ref this.bbDataAxis);
                            this.bbIsEmpty = true;
                        }
                        else
                        {
                            this.bbType = AbsBoundingBoxType.None;
                            this.bbIsEmpty = true;
                        }
                        this.Valid = true;
                    }
                }
            }
            finally
            {
                if (!this.Valid)
                {
                    this.bbType = AbsBoundingBoxType.None;
                    this.bbIsEmpty = true;
                    this.Valid = true;
                }
            }
        }


        /// <summary>
        /// This method makes a cumulation of attribute for cumulated bounding box from rNode transformed bounding box data.
        /// CumulateAbsBB is called from validate methods.
        /// </summary>
        /// <param name="rNode">The RevNode which transformed bounding box data is used.</param>
        private void CumulateAbsBB(RevNode rNode)
        {
            // A child that is manually blocked adds nothing to a parent that is not itself
            // manually blocked.
            if ((this.absBlocking.BlockFlags & AbsBlocked.Manual) == 0 && (rNode.absBlocking.BlockFlags & AbsBlocked.Manual) != 0)
            {
                return;
            }

            if (this.designValidation)
            {
                if (rNode.blockedBBList != null)
                {
                    if (this.blockedBBList == null)
                    {
                        this.blockedBBList = new RevNodeList();
                    }
                    // A single blocked entry is checked for duplicates. Larger lists are appended
                    // as they are, so they may hold duplicates.
                    if (rNode.blockedBBList.Count == 1)
                    {
                        if (!blockedBBList.Contains(rNode.blockedBBList.Nodes[0]))
                        {
                            blockedBBList.Add(rNode.blockedBBList.Nodes[0]);
                        }
                    }
                    else
                    {
                        blockedBBList.AddRange(rNode.blockedBBList.Nodes, rNode.blockedBBList.Count);
                    }
                }
                // A summing blocker goes into blockedBBList instead of being merged into this box.
                // FillBBData later emits it as its own entry.
                if (rNode.blockBBSumming)
                {
                    if (this.blockedBBList == null)
                    {
                        this.blockedBBList = new RevNodeList();
                    }
                    if (!blockedBBList.Contains(rNode))
                    {
                        blockedBBList.Add(rNode);
                    }
                }
                else
                {
                    if (rNode.Valid && !rNode.bbIsEmpty)
                    {
                        SlimDX.Vector3 vec1Transf = rNode.bbVec1Transf;
                        SlimDX.Vector3 vec2Transf = rNode.bbVec2Transf;

                        if (this.bbIsEmpty)
                        {
                            this.bbVec1 = vec1Transf;
                            this.bbVec2 = vec2Transf;
                            if (!vec1Transf.Equals(Vector3Ex.Empty) || !vec2Transf.Equals(Vector3Ex.Empty))
                            {
                                this.bbIsEmpty = false;
                                this.bbType = rNode.bbType;
                            }
                        }
                        else
                        {
                            // A child that is not empty but transforms to Empty is ignored, so it
                            // does not pull the merged box toward the origin.
                            if (vec1Transf.Equals(Vector3Ex.Empty) && vec2Transf.Equals(Vector3Ex.Empty))
                            {
                                return;
                            }

                            if (vec1Transf.X < this.bbVec1.X)
                            {
                                this.bbVec1.X = vec1Transf.X;
                            }
                            if (vec1Transf.Y < this.bbVec1.Y)
                            {
                                this.bbVec1.Y = vec1Transf.Y;
                            }
                            if (vec1Transf.Z < this.bbVec1.Z)
                            {
                                this.bbVec1.Z = vec1Transf.Z;
                            }

                            if (vec2Transf.X > this.bbVec2.X)
                            {
                                this.bbVec2.X = vec2Transf.X;
                            }
                            if (vec2Transf.Y > this.bbVec2.Y)
                            {
                                this.bbVec2.Y = vec2Transf.Y;
                            }
                            if (vec2Transf.Z > this.bbVec2.Z)
                            {
                                this.bbVec2.Z = vec2Transf.Z;
                            }
                            // Merging two boxes always gives a plain Box, whatever the source
                            // types were.
                            this.bbType = AbsBoundingBoxType.Box;
                        }
                    }
                }
            }

            if (this.runtimeValidation)
            {
                if (!rNode.Valid || rNode.bbIsEmpty_All)
                {
                    return;
                }

                SlimDX.Vector3 vec1Transf_All = rNode.bbVec1Transf_All;
                SlimDX.Vector3 vec2Transf_All = rNode.bbVec2Transf_All;

                // The first non-empty child is copied instead of merged, because the current
                // values are still the Max/Min sentinels.
                if (this.bbIsEmpty_All)
                {
                    this.bbVec1_All = vec1Transf_All;
                    this.bbVec2_All = vec2Transf_All;
                    if (!vec1Transf_All.Equals(Vector3Ex.Empty) || !vec2Transf_All.Equals(Vector3Ex.Empty))
                    {
                        this.bbIsEmpty_All = false;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    if (vec1Transf_All.X < this.bbVec1_All.X)
                    {
                        this.bbVec1_All.X = vec1Transf_All.X;
                    }
                    if (vec1Transf_All.Y < this.bbVec1_All.Y)
                    {
                        this.bbVec1_All.Y = vec1Transf_All.Y;
                    }
                    if (vec1Transf_All.Z < this.bbVec1_All.Z)
                    {
                        this.bbVec1_All.Z = vec1Transf_All.Z;
                    }

                    if (vec2Transf_All.X > this.bbVec2_All.X)
                    {
                        this.bbVec2_All.X = vec2Transf_All.X;
                    }
                    if (vec2Transf_All.Y > this.bbVec2_All.Y)
                    {
                        this.bbVec2_All.Y = vec2Transf_All.Y;
                    }
                    if (vec2Transf_All.Z > this.bbVec2_All.Z)
                    {
                        this.bbVec2_All.Z = vec2Transf_All.Z;
                    }
                }
            }
        }

        /// <summary>
        /// Calculates transformed bounding box data from local bounding box data.
        /// CalculateTransformedAABB is called from Validate methods.
        /// </summary>
        private void CalculateTransformedAABB()
        {
            // The design path uses the cheaper, looser AABB2AABB. The runtime path uses
            // AABB2OBB2AABB, which also produces the oriented box.
            if (this.designValidation)
            {
                if (!this.IsAxis && !this.HasEmbeddedAxis)
                {
                    this.bbVec1Transf.X = this.bbVec1.X;
                    this.bbVec1Transf.Y = this.bbVec1.Y;
                    this.bbVec1Transf.Z = this.bbVec1.Z;

                    this.bbVec2Transf.X = this.bbVec2.X;
                    this.bbVec2Transf.Y = this.bbVec2.Y;
                    this.bbVec2Transf.Z = this.bbVec2.Z;
                }
                else if (this.bbVec1.Equals(Vector3Ex.Empty) && this.bbVec2.Equals(Vector3Ex.Empty))
                {
                    this.bbVec1Transf = this.bbVec1;
                    this.bbVec2Transf = this.bbVec2;
                }
                else
                {
                    bool isAxisinvalid = true;

                    ILocalTransformation axisLinkable = this.HasEmbeddedAxis ? ((ILocalTransformationEmbedded)this.Linkable).GetLocalTransformation() : (ILocalTransformation)this.Linkable;

                    if (axisLinkable != null)
                    {
                        SlimDX.Matrix tmp = axisLinkable.GetLocalMatrix(out isAxisinvalid);

                        if (!isAxisinvalid)
                        {

                            AABB2AABB(this.bbVec1, this.bbVec2, tmp, out this.bbVec1Transf, out this.bbVec2Transf);

                        }
                    }
                    // When the axis matrix is not available, the box is left untransformed instead
                    // of being dropped.
                    if (isAxisinvalid)
                    {
                        this.bbVec1Transf = this.bbVec1;
                        this.bbVec2Transf = this.bbVec2;
                    }
                }
            }

            if (this.runtimeValidation)
            {
                if (!this.IsAxis && !this.HasEmbeddedAxis)
                {
                    // Non-axis nodes only normalize their box. If the sentinels are still in
                    // place, the runtime box becomes Empty and is flagged empty.
                    this.bbIsEmpty_All = !ConvertToBox(this.bbType, this.bbVec1_All, this.bbVec2_All, this.bbVec3, out this.bbVec1_All, out this.bbVec2_All);

                    this.bbVec1Transf_All = this.bbVec1_All;
                    this.bbVec2Transf_All = this.bbVec2_All;

                    if (this.NeedsOOBB)
                    {
                        this.objectOrientedBB = new OOBB(this.bbVec1_All, this.bbVec2_All, false);
                    }
                    return;
                }
                if (this.bbVec1_All.Equals(Vector3Ex.Empty) && this.bbVec2_All.Equals(Vector3Ex.Empty))
                {
                    this.bbVec1Transf_All = Vector3Ex.Empty;
                    this.bbVec2Transf_All = Vector3Ex.Empty;
                    return;
                }

                bool isAxisinvalid = true;

                ILocalTransformation axisLinkable = this.HasEmbeddedAxis ? ((ILocalTransformationEmbedded)this.Linkable).GetLocalTransformation() : (ILocalTransformation)this.Linkable;

                if (axisLinkable != null)
                {
                    SlimDX.Matrix tmp = axisLinkable.GetLocalMatrix(out isAxisinvalid);
                    if (!isAxisinvalid)
                    {
                        this.objectOrientedBB = AABB2OBB2AABB(this.bbVec1_All, this.bbVec2_All, tmp, out this.bbVec1Transf_All, out this.bbVec2Transf_All);
                    }
                }

                if (isAxisinvalid)
                {
                    this.bbVec1Transf_All = this.bbVec1_All;
                    this.bbVec2Transf_All = this.bbVec2_All;
                    // The last flag records whether an axis was present even though its matrix was
                    // invalid.
                    this.objectOrientedBB = new OOBB(this.bbVec1_All, this.bbVec2_All, axisLinkable != null);

                }
            }
        }


        /// <summary>
        /// Converts an AABB into an OOBB and back into an AABB by the given transformation.
        /// This method is used to transform BBs which contain rotations, too.
        /// </summary>
        /// <param name="min">Minimum vector of original AABB.</param>
        /// <param name="max">Maximum vector of original AABB.</param>
        /// <param name="world">World matrix as transformation informations.</param>
        /// <param name="newMin">Minimum vector of new AABB.</param>
        /// <param name="newMax">Maximum vector of new AABB.</param>
        private static OOBB AABB2OBB2AABB(SlimDX.Vector3 min, SlimDX.Vector3 max, SlimDX.Matrix world, out SlimDX.Vector3 newMin, out SlimDX.Vector3 newMax)
        {
            // The edge vectors are the box sizes times the matrix rows. Adding them to the
            // transformed min corner gives all eight corners, with no need to transform each one.
            float w = max.X - min.X; //width
            float h = max.Y - min.Y; //height
            float d = max.Z - min.Z; //depth
            // wV3, hV3 and dV3 carry rotation and scale only. Translation enters once, through
            // basepoint.
            SlimDX.Vector3 wV3 = new SlimDX.Vector3(w * world.M11, w * world.M12, w * world.M13);
            SlimDX.Vector3 hV3 = new SlimDX.Vector3(h * world.M21, h * world.M22, h * world.M23);
            SlimDX.Vector3 dV3 = new SlimDX.Vector3(d * world.M31, d * world.M32, d * world.M33);

            SlimDX.Vector3 basepoint = Vector3D.TransformCoordinate(min, world);
            SlimDX.Vector3 x0, x1, x2, x3, x4, x5, x6, x7;
            x0 = basepoint; //0 0 0
            x1 = basepoint + hV3; //0 h 0
            x2 = basepoint + dV3; //0 0 d
            x3 = x1 + dV3; //0 h d
            x4 = x0 + wV3; //w 0 0
            x5 = x1 + wV3; //w h 0
            x6 = x2 + wV3; //w 0 d
            x7 = x3 + wV3; //w h d

            // Min starts from x2 and max from x0. The compares below then fold in every pair of
            // corners, so each of the eight corners affects the extremes on each axis.
            float minX = x2.X;
            float minY = x2.Y;
            float minZ = x2.Z;
            float maxX = x0.X;
            float maxY = x0.Y;
            float maxZ = x0.Z;
            if (x0.X < x2.X)
            {
                if (x0.X < minX)
                    minX = x0.X;
                if (x2.X > maxX)
                    maxX = x2.X;
            }
            if (x1.X < x7.X)
            {
                if (x1.X < minX)
                    minX = x1.X;
                if (x7.X > maxX)
                    maxX = x7.X;
            }
            else
            {
                if (x7.X < minX)
                    minX = x7.X;
                if (x1.X > maxX)
                    maxX = x1.X;
            }
            if (x3.X < x6.X)
            {
                if (x3.X < minX)
                    minX = x3.X;
                if (x6.X > maxX)
                    maxX = x6.X;
            }
            else
            {
                if (x6.X < minX)
                    minX = x6.X;
                if (x3.X > maxX)
                    maxX = x3.X;
            }
            if (x5.X < x4.X)
            {
                if (x5.X < minX)
                    minX = x5.X;
                if (x4.X > maxX)
                    maxX = x4.X;
            }
            else
            {
                if (x4.X < minX)
                    minX = x4.X;
                if (x5.X > maxX)
                    maxX = x5.X;
            }

            if (x0.Y < x2.Y)
            {
                if (x0.Y < minY)
                    minY = x0.Y;
                if (x2.Y > maxY)
                    maxY = x2.Y;
            }
            if (x1.Y < x7.Y)
            {
                if (x1.Y < minY)
                    minY = x1.Y;
                if (x7.Y > maxY)
                    maxY = x7.Y;
            }
            else
            {
                if (x7.Y < minY)
                    minY = x7.Y;
                if (x1.Y > maxY)
                    maxY = x1.Y;
            }
            if (x3.Y < x6.Y)
            {
                if (x3.Y < minY)
                    minY = x3.Y;
                if (x6.Y > maxY)
                    maxY = x6.Y;
            }
            else
            {
                if (x6.Y < minY)
                    minY = x6.Y;
                if (x3.Y > maxY)
                    maxY = x3.Y;
            }
            if (x5.Y < x4.Y)
            {
                if (x5.Y < minY)
                    minY = x5.Y;
                if (x4.Y > maxY)
                    maxY = x4.Y;
            }
            else
            {
                if (x4.Y < minY)
                    minY = x4.Y;
                if (x5.Y > maxY)
                    maxY = x5.Y;
            }

            if (x0.Z < x2.Z)
            {
                if (x0.Z < minZ)
                    minZ = x0.Z;
                if (x2.Z > maxZ)
                    maxZ = x2.Z;
            }
            if (x1.Z < x7.Z)
            {
                if (x1.Z < minZ)
                    minZ = x1.Z;
                if (x7.Z > maxZ)
                    maxZ = x7.Z;
            }
            else
            {
                if (x7.Z < minZ)
                    minZ = x7.Z;
                if (x1.Z > maxZ)
                    maxZ = x1.Z;
            }
            if (x3.Z < x6.Z)
            {
                if (x3.Z < minZ)
                    minZ = x3.Z;
                if (x6.Z > maxZ)
                    maxZ = x6.Z;
            }
            else
            {
                if (x6.Z < minZ)
                    minZ = x6.Z;
                if (x3.Z > maxZ)
                    maxZ = x3.Z;
            }
            if (x5.Z < x4.Z)
            {
                if (x5.Z < minZ)
                    minZ = x5.Z;
                if (x4.Z > maxZ)
                    maxZ = x4.Z;
            }
            else
            {
                if (x4.Z < minZ)
                    minZ = x4.Z;
                if (x5.Z > maxZ)
                    maxZ = x5.Z;
            }
            newMin = new SlimDX.Vector3(minX, minY, minZ);
            newMax = new SlimDX.Vector3(maxX, maxY, maxZ);
            // The corners are passed in the order the OOBB constructor expects (top/bottom pairs),
            // together with the original sizes and the matrix. If the argument order changes, the
            // oriented box is wrong.
            return new OOBB(x1, x5, x0, x4, x3, x7, x2, x6, w, h, d, world, true);
        }

        /// <summary>
        /// Converts an AABB into an AABB by the given transformation. This is an additional sideway attached to AABB2OBB2AABB. 
        /// This way it is faster but by turning it works not with all cameras, because the bounding boxes are a little bigger.
        /// This should only be used when the application gets an update anyway.
        /// This method is used to transform BBs which contain rotations, too.
        /// </summary>
        /// <param name="min">Minimum vector of original AABB.</param>
        /// <param name="max">Maximum vector of original AABB.</param>
        /// <param name="world">World matrix as transformation informations.</param>
        /// <param name="newMin">Minimum vector of new AABB.</param>
        /// <param name="newMax">Maximum vector of new AABB.</param>
        private static void AABB2AABB(SlimDX.Vector3 min, SlimDX.Vector3 max, SlimDX.Matrix world, out SlimDX.Vector3 newMin, out SlimDX.Vector3 newMax)
        {
            // Taking the absolute value of every linear term makes each rotated half-extent add to
            // the size rather than cancel out, so the result always encloses the rotated box. It
            // can be larger than the tightest box.
            SlimDX.Matrix m = world;
            if (m.M11 < 0) m.M11 = -m.M11;
            if (m.M12 < 0) m.M12 = -m.M12;
            if (m.M13 < 0) m.M13 = -m.M13;
            if (m.M21 < 0) m.M21 = -m.M21;
            if (m.M22 < 0) m.M22 = -m.M22;
            if (m.M23 < 0) m.M23 = -m.M23;
            if (m.M31 < 0) m.M31 = -m.M31;
            if (m.M32 < 0) m.M32 = -m.M32;
            if (m.M33 < 0) m.M33 = -m.M33;
            if (m.M41 < 0) m.M41 = -m.M41;
            if (m.M42 < 0) m.M42 = -m.M42;
            if (m.M43 < 0) m.M43 = -m.M43;

            // Center/half-extent form: the centre goes through the full matrix (with translation);
            // the half-extents go through the absolute-valued 3x3 part only. Example: a box from
            // (0,0,0) to (2,2,0) rotated 90° about Z gives centre (-1,1,0) and half-extents
            // (1,1,0), so the result runs from (-2,0,0) to (0,2,0).
            SlimDX.Vector3 offset = (min + max) / 2;
            SlimDX.Vector3 size = (max - min) / 2;
            SlimDX.Vector3 pos = SlimDX.Vector3.TransformCoordinate(offset, world);
            SlimDX.Vector3 posSize;
            SlimDX.Vector3.TransformNormal(ref size, ref m, out posSize);
            newMin = pos - posSize;
            newMax = pos + posSize;
        }

        /// <summary>
        /// Converts AbsBoundingBox data to an AABB (if data are not compatible with the new holder)
        /// </summary>
        /// <param name="type">Type of the AbsBoundingBox</param>
        /// <param name="bbVect1">The first bounding box vector</param>
        /// <param name="bbVect2">The second bounding box vector</param>
        /// <param name="bbVect3">The third bounding box vector</param>
        /// <param name="boxVect1">The minimal vector in the created bounding box</param>
        /// <param name="boxVect2">The maximal vector in the created bounding box</param>
        /// <returns>Was anything changed</returns>
        private static bool ConvertToBox(AbsBoundingBoxType type, SlimDX.Vector3 bbVect1, SlimDX.Vector3 bbVect2, SlimDX.Vector3 bbVect3, out SlimDX.Vector3 boxVect1, out SlimDX.Vector3 boxVect2)
        {
            // The outputs must be assigned before the early return. Callers then read Empty, not
            // stale values.
            boxVect1 = Vector3Ex.Empty;
            boxVect2 = Vector3Ex.Empty;

            // An untouched accumulator (Max/Min sentinels, meaning nothing was summed) counts as
            // empty. This keeps float.MaxValue extents out of runtime boxes.
            if (bbVect1.Equals(MaxVector3) && bbVect2.Equals(MinVector3))
            {
                return false;
            }

            boxVect1 = bbVect1;
            boxVect2 = bbVect2;
            return true;
        }

        /// <summary>
        /// Returns the oriented box of the only unblocked leaf along a single-child chain,
        /// transformed by the axis matrices on that chain. It returns false when the chain branches
        /// or a leaf box did not come from a matrix.
        /// </summary>
        internal bool GetMinimumOOBB(ref OOBB minimum)
        {
            if (this.depBB == null || this.depBB.Count == 0)
            {
                minimum = this.objectOrientedBB;
                return minimum.FromMatrix;
            }
            bool isValid = true;
            RevNode child;
            if (this.HasSingleUnblockedChild(out child))
            {
                if (!child.GetMinimumOOBB(ref minimum))
                {
                    minimum = this.objectOrientedBB;
                    isValid = false;
                }
            }
            else
            {
                minimum = this.objectOrientedBB;
                isValid = false;
            }
            if (this.IsAxis && isValid)
            {
                ILocalTransformation axisLinkable = this.HasEmbeddedAxis ? ((ILocalTransformationEmbedded)this.Linkable).GetLocalTransformation() : (ILocalTransformation)this.Linkable;
                if (axisLinkable != null)
                {
                    SlimDX.Matrix toTransform;
                    bool isAxisValid;
                    toTransform = axisLinkable.GetLocalMatrix(out isAxisValid);
                    // The transform is applied only when the out flag is false. This matches how
                    // GetLocalMatrix's flag is read elsewhere in this class.
                    if (!isAxisValid)
                    {
                        minimum.Transform(toTransform);
                    }
                }
            }
            return minimum.FromMatrix;
        }

        /// <summary>
        /// This method is used in GetMinimumOOBB
        /// </summary>
        /// <param name="child"></param>
        /// <returns></returns>
        private bool HasSingleUnblockedChild(out RevNode child)
        {
            child = null;
            if (this.depBB.Count == 0)
            {
                return false;
            }

            if (this.depBB.Count == 1)
            {
                child = this.depBB.Nodes[0];
                return true;
            }

            child = this.depBB.Nodes[0];
            if (child.absBlocking.BlockFlags != 0)
            {
                child = null;
            }
            for (int i = 1; i < this.depBB.Count; i++)
            {
                if (this.depBB.Nodes[i].absBlocking.BlockFlags == 0)
                {
                    if (child == null)
                    {
                        child = this.depBB.Nodes[i];
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return child != null;
        }

        #endregion

    }


    /// <summary>
    /// Helper class to represent a list of RevNodes
    /// </summary>
    public class RevNodeList
    {
        /// <summary>
        /// All nodes in the current list.
        /// </summary>
        public RevNode[] Nodes { get; protected set;
        }

        /// <summary>
        /// Number of nodes within the list.
        /// </summary>
        public int Count { get; protected set;
        }

        /// <summary>
        /// Initializes a new instance of the RevNodeList class.
        /// </summary>
        public RevNodeList() { }

        /// <summary>
        /// Adds a node to the RevNodeList
        /// </summary>
        /// <param name="node"></param>
        public void Add(RevNode node)
        {
            if (this.Nodes == null)
            {
                this.Nodes = new RevNode[1];
            }
            else if (this.Count == this.Nodes.Length)
            {
                //ggf vergrößern
                RevNode[] tmp = new RevNode[this.Count * 2];
                int nc = this.Count;

                if (nc == 1)
                {
                    tmp[0] = this.Nodes[0];
                }
                else
                {
                    for (int i = 0; i < this.Count; i++)
                    {
                        tmp[i] = this.Nodes[i];
                    }
                }
                this.Nodes = tmp;
            }

            this.Nodes[this.Count++] = node;
        }

        /// <summary>
        /// Adds an array of nodes to the RevNodeList
        /// </summary>
        /// <param name="nodes"></param>
        public void AddRange(RevNode[] nodes)
        {
            if (nodes == null || nodes.Length == 0)
            {
                return;
            }
            this.AddRange(nodes, nodes.Length);
        }


        public void AddRange(RevNode[] nodes, int count)
        {
            if (nodes == null)
            {
                return;
            }
            if (count == 0)
            {
                return;
            }
            if (this.Nodes == null)
            {
                this.Nodes = new RevNode[count];
            }
            else if (this.Nodes.Length < (count + this.Count))
            {
                //ggf vergrößern
                RevNode[] tmp = new RevNode[count + this.Count];
                Array.Copy(Nodes, 0, tmp, 0, Count);
                this.Nodes = tmp;
            }
            Array.Copy(nodes, 0, this.Nodes, Count, count);
            this.Count += count;
        }

        /// <summary>
        /// Adds a node to the list if the node is unique.
        /// </summary>
        /// <param name="nodes"></param>
        /// <param name="count"></param>
        public void AddRangeUnique(RevNode[] nodes, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (!this.Contains(nodes[i]))
                {
                    this.Add(nodes[i]);
                }
            }
        }

        /// <summary>
        /// Removes a RevNode from the list.
        /// </summary>
        /// <param name="node"></param>
        public void Remove(RevNode node)
        {
            if (node == null || this.Nodes == null || Count < 1)
                return;

            int i = this.IndexOf(node);

            if (i > -1)
            {
                // Later entries shift down to keep the order, and the freed last slot is nulled so
                // the node can be collected.
                if (i == Count - 1)
                {
                    this.Nodes[i] = null;
                }
                else
                {
                    Array.Copy(this.Nodes, i + 1, this.Nodes, i, (this.Count - (i + 1)));
                    this.Nodes[this.Count - 1] = null;
                }
                this.Count--;
            }
        }

        /// <summary>
        /// Checks wether a given node is in the list.
        /// </summary>
        /// <param name="node">Nodes to search for</param>
        /// <returns>True if node is in the list.</returns>
        public bool Contains(RevNode node)
        {
            if (node == null || Count == 0)
            {
                return false;
            }
            for (int i = 0; i < this.Count; i++)
            {
                // Null entries inside the first Count slots would throw here. Remove and Clear
                // null only the slots at or past Count.
                if (this.Nodes[i].Equals(node))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the index of a given node in the list
        /// </summary>
        /// <param name="node">Node to search for</param>
        /// <returns>Index if node is in the list otherwise -1</returns>
        public int IndexOf(RevNode node)
        {
            if (Count < 1)
                return -1;

            for (int i = 0; i < this.Count; i++)
            {
                if (node.Equals(this.Nodes[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Removes all nodes from the list
        /// </summary>
        public void Clear()
        {
            // Clears references but keeps the array, so the next Add reuses its capacity.
            for (int i = 0; i < this.Count; i++)
            {
                this.Nodes[i] = null;
            }
            this.Count = 0;
        }
    }
}
