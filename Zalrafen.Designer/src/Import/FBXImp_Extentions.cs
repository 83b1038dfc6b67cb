/*
 * Builds an in-memory tree of scene groups from imported FBX data and turns vertex and index lists
 * into Direct3D 9 meshes. Each GroupHierachy node keeps its children, a back link to its parent,
 * its depth and its local transform, and most public queries first climb to the top node and then
 * recurse down, so any node can act as an entry point for the whole tree. Global transforms are
 * computed from the parent's global transform, so parents must be calculated before children.
 * LineParser splits text lines into tokens, and MeshBuilder copies sorted vertices, indices and
 * per-face attributes into a system-memory mesh.
 */
using System;
using System.Collections.Generic;

namespace Zalrafen.Import
{
    // FBX mesh data uses the Vertex of ColladaStructs.cs (position, normal, texture coordinate).

    /// <summary>
    /// Used for representing the FBX hierarchy.
    /// </summary>
    [Serializable()]
    internal class GroupHierachy
    {
        /// <summary>
        /// Child nodes in insertion order, created lazily by AddGroup or InsertGroup; null and
        /// empty are both treated as "no children" by the accessors below.
        /// </summary>
        private System.Collections.ArrayList groups; //children of this group
        private string groupName;
        private string ID;
        /// <summary>
        /// Bit flags set on this node only; the MeshInChild and CameraInChild getters combine them
        /// with the flags of every descendant.
        /// </summary>
        private ObjectInSubtree objectInChild;
        private bool artfObj;
        private string rootName = "scene";
        /// <summary>
        /// -1 means no subset has been assigned.
        /// </summary>
        private int subsetIndex = -1;
        private GroupHierachy root; //parent
        private int depth;
        /// <summary>
        /// Matched against by GetParentWithHierarchyTag; the parameterless top node uses
        /// int.MaxValue.
        /// </summary>
        private int hierarchyTag;
        /// <summary>
        /// True when the local transform was supplied as a ready matrix instead of translation,
        /// rotation and scale components; InsertGroup passes it on to new children.
        /// </summary>
        private bool bakedTransformation;
        /// <summary>
        /// Latch that makes CalcGlobalTransformation run its computation once per node.
        /// </summary>
        private bool hasGlobalTransformation;               
        /// <summary>
        /// Scratch list filled by GetAllLeafs; it is replaced on every call, so results of an
        /// earlier call are not affected.
        /// </summary>
        private System.Collections.ArrayList allLeafs;
        private System.Collections.ArrayList depthNodes;
        /// <summary>
        /// -1 means the node is not a camera; any value above -1 marks it as a camera group for
        /// counting and cutting.
        /// </summary>
        private int cameraIndex = -1;

        /// <summary>
        /// Rotation angles in rot are in degrees and are converted to radians in
        /// CalcGlobalTransformation.
        /// </summary>
        public Zalrafen.Basics.Axis.AxisRotationOrder rotationOrder;
        public SlimDX.Vector3 trans = new SlimDX.Vector3(0f, 0f, 0f);
        public SlimDX.Vector3 rot = new SlimDX.Vector3(0f, 0f, 0f);
        public SlimDX.Vector3 scal = new SlimDX.Vector3(1f, 1f, 1f);
        public SlimDX.Vector3 scalPiv = new SlimDX.Vector3(0f, 0f, 0f);
        public SlimDX.Vector3 rotPiv = new SlimDX.Vector3(0f, 0f, 0f);
        /// <summary>
        /// Local matrix, used by CalcGlobalTransformation only when bakedTransformation is set.
        /// </summary>
        public SlimDX.Matrix transform = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
        
        /// <summary>
        /// Stays identity on the top node, which is what children multiply against.
        /// </summary>
        private SlimDX.Matrix globalTransform = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
        /// <summary>
        /// Created on the first AddAnimationChannel call, so IsAnimated also checks the count.
        /// </summary>
        private System.Collections.ArrayList animationChannels;

        public string  GroupName { get { return groupName; } }
        public GroupHierachy Root { get { return root; } set { root = value; } }
        public int SubsetIndex { get { return subsetIndex; } set { subsetIndex = value; } }
        public bool ArtfObject { get { return artfObj; } set { artfObj = value; } }

        public GroupHierachy[] Groups
        {
            // Returns a new array each time, so adding to or removing from the returned array does
            // not change the tree.
            get {
                if (groups != null)
                    return (GroupHierachy[])groups.ToArray(typeof(GroupHierachy));
                else
                    return new GroupHierachy[0]; ;
            }
        }

        public int ChildGroupCount { get { return groups == null ? 0 : groups.Count; } }

        /// <summary>
        /// The setter only sets or clears the flag on this node, while the getter also reports true
        /// when any descendant has the flag.
        /// </summary>
        public bool MeshInChild { get { return HasObjectInChildKnot(ObjectInSubtree.Mesh); } set { if (value)objectInChild |= ObjectInSubtree.Mesh; else objectInChild &= ~ObjectInSubtree.Mesh; } }

        public bool CameraInChild { get { return HasObjectInChildKnot(ObjectInSubtree.Camera); } set { if (value)objectInChild |= ObjectInSubtree.Camera; else objectInChild &= ~ObjectInSubtree.Camera; } }

        public int Depth { get { return depth; } }

        public int HierarchyTag { get { return hierarchyTag; } }

        public SlimDX.Matrix GlobalTransform { get { return globalTransform; } }

        public bool BakedTransformation { get { return bakedTransformation; } }

        public bool IsAnimated { get { return animationChannels != null && animationChannels.Count > 0 ? true : false; } }

        public System.Collections.ArrayList AnimationChannels { get { return animationChannels; } }

        public int CameraIndex { get { return cameraIndex; } set { cameraIndex = value; } }
     
        internal GroupHierachy(string groupName)
        {
            // Every named constructor rejects null or empty names with an ArgumentException.
            if (groupName == null || groupName == "")
                throw new System.ArgumentException("Invalid group name!");
            this.groupName = groupName;
        }

        internal GroupHierachy(string groupName, int _3DSHierarchyTag)
        {
            if (groupName == null || groupName == "")
                throw new System.ArgumentException("Invalid group name!");
            this.hierarchyTag = _3DSHierarchyTag;
            this.groupName = groupName;
        }

        /// <summary>
        /// Component constructor: the node is not baked, so its global transform is later built
        /// from trans, rot and scal.
        /// </summary>
        internal GroupHierachy(string groupName, string id, SlimDX.Vector3 translation, SlimDX.Vector3 rotation, SlimDX.Vector3 scaling, Zalrafen.Basics.Axis.AxisRotationOrder rotOrder)
        {
            if (groupName == null || groupName == "")
                throw new System.ArgumentException("Invalid group name!");
            this.groupName = groupName;
            this.ID = id;
            this.trans = translation;
            this.rot = rotation;
            this.scal = scaling;
            this.rotationOrder = rotOrder;
        }

        /// <summary>
        /// Matrix constructor: the node is marked as baked, so CalcGlobalTransformation uses the
        /// given matrix directly.
        /// </summary>
        internal GroupHierachy(string groupName, string id, SlimDX.Matrix transformation)
        {
            if (groupName == null || groupName == "")
                throw new System.ArgumentException("Invalid group name!");
            this.groupName = groupName;
            this.ID = id;
            this.transform = transformation;
            this.bakedTransformation = true;
        }

        
        /// <summary>
        /// Creates the top node named by rootName at depth 0; it has no parent, which ends the
        /// upward walks used by the queries.
        /// </summary>
        internal GroupHierachy()
        {
            this.groupName = rootName;
            this.depth = 0;
            this.transform = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
            this.hierarchyTag = int.MaxValue;
        }

        //Check if child knots have meshes or cameras
        private bool HasObjectInChildKnot(ObjectInSubtree objectOfInterest)
        {
            // Checks this node first, then the children depth first, and stops at the first child
            // subtree that reports the flag.
            if ((objectInChild & objectOfInterest) != 0)
                return true;
            if (groups != null)
            {
                    bool result = false;

                    for (int i = 0; i < groups.Count; i++)
                        if (!result)
                            result = ((GroupHierachy)groups[i]).HasObjectInChildKnot(objectOfInterest);
                        else
                            break;
                    return result;
            }
            return false;
        }

        /// <summary>
        /// Returns all leaf nodes.
        /// </summary>
        /// <returns>An array containing all the leafs.</returns>
        public GroupHierachy[] GetAllLeafs()
        {
            // Collects from the top node down; a node counts as a leaf when it has no children,
            // and the top node itself is never added, so a tree with only the top node gives an
            // empty array.
            GroupHierachy gr = this;
            while (gr.root != null)
                gr = gr.root;

            allLeafs = new System.Collections.ArrayList();
            _GetAllLeafs(gr);
            return (GroupHierachy[])allLeafs.ToArray(typeof(GroupHierachy));
        }

        /// <summary>
        /// Depth-first, so leaves appear in the order of a left-to-right walk of the tree.
        /// </summary>
        private void _GetAllLeafs(GroupHierachy gh)
        {
            for (int i = 0; i < gh.ChildGroupCount; i++)
            {
                if (((GroupHierachy)gh.groups[i]).ChildGroupCount > 0)//not a leaf
                    _GetAllLeafs((GroupHierachy)gh.groups[i]);
                else
                    allLeafs.Add(gh.groups[i]);
            }
        }

        /// <summary>
        /// The maximum depth of this hierarchy.
        /// </summary>
        /// <returns></returns>
        public int GetMaxDepth()
        {
            // Depths are those assigned by InsertGroup, so the top node is 0 and each level adds
            // 1.
            GroupHierachy gr = this;
            while (gr.root != null)
                gr = gr.root;

            return gr._GetMaxDepth();
        }

        private int _GetMaxDepth()
        {
            // Returns the greatest depth found in this node or any descendant; a node without
            // children returns its own depth.
            if (groups == null)
                return depth;

            int max = depth;
            int current = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                current = ((GroupHierachy)groups[i])._GetMaxDepth();
                if (current > max)
                    max = current;
            }

            return max;
        }

        /// <summary>
        /// Returns all nodes in a certain depth.
        /// </summary>
        /// <param name="d">The depth.</param>
        /// <returns>An array of all matching nodes, if the this depth does not exist then the return is null.</returns>
        public GroupHierachy[] GetLeafsOfDepth(int d)
        {
            // Despite the name, every node at depth d is returned, whether or not it has children;
            // d outside 0 to GetMaxDepth gives null, and d equal to 0 gives an empty array because
            // the search starts at the children of the top node.
            GroupHierachy gr = this;
            while (gr.root != null)
                gr = gr.root;

            if (d < 0 || d > this.GetMaxDepth())
                return null;

            depthNodes = new System.Collections.ArrayList();
            _GetLeafsOfDepth(d, gr);
            return (GroupHierachy[])depthNodes.ToArray(typeof(GroupHierachy));
        }

        /// <summary>
        /// Branches are entered only while the child's depth is below d, so deeper parts of the
        /// tree are not visited; for d equal to 2 the walk descends one level and collects the
        /// grandchildren.
        /// </summary>
        private void _GetLeafsOfDepth(int d, GroupHierachy gh)
        {
            for (int i = 0; i < gh.ChildGroupCount; i++)
            {
                if (((GroupHierachy)gh.groups[i]).depth == d)
                    depthNodes.Add(gh.groups[i]);
                else if (((GroupHierachy)gh.groups[i]).depth < d)
                    _GetLeafsOfDepth(d, (GroupHierachy)gh.groups[i]);
            }
        }

        /// <summary>
        /// Returns the number of cameras in the hierarchy tree.
        /// </summary>
        /// <returns></returns>
        public int GetCameraCount()
        {
            // Counts every node in the whole tree whose cameraIndex is above -1, the top node
            // included.
            GroupHierachy gr = this;
            while (gr.root != null)
                gr = gr.root;
            int cameraCounter = 0;
            gr._GetCameraCount(ref cameraCounter);
            return cameraCounter;
        }

        private void _GetCameraCount(ref int cameraCounter)
        {
            if (cameraIndex > -1)
                cameraCounter++;
            if (groups == null)
                return;
            int gSize = groups.Count;
            for(int i = 0; i < gSize; i++)
            {
                ((GroupHierachy)groups[i])._GetCameraCount(ref cameraCounter);
            }
        }

        /// <summary>
        /// Removes all camera groups from the hierarchy tree.
        /// </summary>
        /// <returns>An array containing all the camera groups.</returns>
        public GroupHierachy[] CutAllCameraGroups()
        {
            // Returns null rather than an empty array when the tree holds no camera group.
            GroupHierachy gr = this;
            while (gr.root != null)
                gr = gr.root;

            System.Collections.ArrayList camGroups = null;
            gr._CutAllCameraGroups(ref camGroups);
            if (camGroups != null)
                return (GroupHierachy[])camGroups.ToArray(typeof(GroupHierachy));
            else
                return null;
        }

        /// <summary>
        /// A camera group is searched before it is added, so camera groups nested inside it are
        /// collected first; for camera A containing camera B the list becomes B then A, and both
        /// are detached from their parents.
        /// </summary>
        private void _CutAllCameraGroups(ref System.Collections.ArrayList cameraGroups)
        {
            if (groups == null)
                return;
            for (int i = 0; i < groups.Count; i++)
            {
                GroupHierachy g = (GroupHierachy)groups[i];
                if (g.cameraIndex > -1)
                {
                    g._CutAllCameraGroups(ref cameraGroups);
                    if (cameraGroups == null)
                        cameraGroups = new System.Collections.ArrayList();
                    cameraGroups.Add(g);
                    groups.RemoveAt(i);
                    // Stepping the index back after RemoveAt keeps the loop from skipping the
                    // child that moved into the freed slot.
                    i--;
                }
                else
                    g._CutAllCameraGroups(ref cameraGroups);
            }
        }

        //Cleans up the group hierarchy tree according to the filter.
        //So all groups in the tree that have no children in the filter value will be taken out.
        public void CleanHierarchyTree(ObjectInSubtree cleanFilter)
        {
            // Cleaning always starts at the top node, whichever node this is called on.
            GroupHierachy gr = this;
            while (gr.root != null)
                gr = gr.root;

            gr._CleanHierarchyTree(cleanFilter);
        }

        //Recursive cleanup
        private void _CleanHierarchyTree(ObjectInSubtree cleanFilter)
        {
            // Children whose subtree holds an object matching the filter are kept and cleaned in
            // turn; all others lose their own children and are then removed from this node.
            for (int i = 0; i < ChildGroupCount; i++)
            {
                if (((GroupHierachy)groups[i]).HasObjectInChildKnot(cleanFilter))
                {
                    ((GroupHierachy)groups[i])._CleanHierarchyTree(cleanFilter);
                    continue;
                }
                else
                    ((GroupHierachy)groups[i]).RemoveGroupChilds();
                groups.Remove(groups[i]);
                // Stepping back keeps the loop from skipping the child that shifted into the
                // removed position.
                i--;
            }
        }

        /// <summary>
        /// Clears the child lists bottom-up through the whole subtree.
        /// </summary>
        private void RemoveGroupChilds()
        {
            for (int i = 0; i < ChildGroupCount; i++)
                ((GroupHierachy)groups[i]).RemoveGroupChilds();
            if (groups != null)
                groups.Clear();
        }

        /// <summary>
        /// Appends at the end by delegating to InsertGroup, so both share the same parent, depth
        /// and transform setup.
        /// </summary>
        public void AddGroup(GroupHierachy group)
        {
            if (groups == null)
                groups = new System.Collections.ArrayList();
            InsertGroup(group, groups.Count);
        }

        /// <summary>
        /// A null group or an index outside 0 to the current count is ignored without error; for
        /// three children, index 3 appends and index 0 puts the new group first.
        /// </summary>
        public void InsertGroup(GroupHierachy group, int index)
        {
            if (groups == null)
                groups = new System.Collections.ArrayList();
            if (group != null && index > -1 && index <= groups.Count)
            {
                group.Root = this;
                // Only the inserted node's depth is set here; its own children keep the depths
                // they had.
                group.depth = depth + 1;
                groups.Insert(index, group);
                // Under a baked parent the child is marked as baked too and its global transform
                // is computed at once from the parent's current global transform.
                if (bakedTransformation)
                {
                    group.bakedTransformation = bakedTransformation;
                    group.CalcGlobalTransformation();
                }
            }
        }

        /// <summary>
        /// If there are several nodes in the hierarchy tree that are named alike
        /// this method returns the complete Node name for the current object.
        /// </summary>
        /// <returns></returns>
        public string GetFullName()
        {
            // Names are joined with single spaces from the top node down, for example "scene arm
            // hand".
            if (root != null)
                return root.GetFullName() + " " + groupName;

            return groupName;
        }

        /// <summary>
        /// Returns the first group with the given name.
        /// </summary>
        /// <param name="gName"></param>
        /// <returns></returns>
        public GroupHierachy GetGroupByName(string gName)
        {
            // Checks this node, then searches the whole tree from the top node in depth-first
            // pre-order and returns the first match, or null.
            if (groupName == gName)
                return this;
            
            GroupHierachy gr = this;
            while (gr.root != null)
                gr = gr.root;
            return gr._GetGroupByName(gName);
        }

        private GroupHierachy _GetGroupByName(string gName)
        {
            if (groupName == gName)
                return this;
            if (groups == null || groups.Count == 0)
                return null;

            GroupHierachy gFound;
            for (int i = 0; i < groups.Count; i++)
            {
                gFound = ((GroupHierachy)groups[i])._GetGroupByName(gName);
                if (gFound != null)
                    return gFound;
            }
            return null;
        }

        /// <summary>
        /// Works like GetGroupByName but compares ID, which is set only by the two constructors
        /// that take an id.
        /// </summary>
        public GroupHierachy GetGroupByID(string id)
        {
            if (ID == id)
                return this;
            
            GroupHierachy gr = this;
            while (gr.root != null)
                gr = gr.root;
            return gr._GetGroupByID(id);
        }

        private GroupHierachy _GetGroupByID(string id)
        {
            if (ID == id)
                return this;
            if (groups == null || groups.Count == 0)
                return null;

            GroupHierachy gFound;
            for (int i = 0; i < groups.Count; i++)
            {
                gFound = ((GroupHierachy)groups[i])._GetGroupByID(id);
                if (gFound != null)
                    return gFound;
            }
            return null;
        }
      
        /// <summary>
        /// Every occurrence of the root name is removed before splitting, and Tokenize drops empty
        /// parts, so "scene arm hand" becomes the tokens arm and hand.
        /// </summary>
        public GroupHierachy GetGroupByFullName(string gNameFull)
        {
            gNameFull = gNameFull.Replace(rootName, "");
            return GetGroupByFullName(LineParser.Tokenize(gNameFull, ' '));
        }

        public GroupHierachy GetGroupByFullName(string[] gNames)
        {
            // A single name is resolved by a plain name lookup anywhere in the tree.
            if (gNames.Length == 1)
                return GetGroupByName(gNames[0]);
            
            GroupHierachy gFound = null;
            // Looks up each name in turn and stops at the first one found directly under the top
            // node; if none matches at that depth, gFound holds the result of the last successful
            // lookup.
            for (int i = 0; i < gNames.Length; i++)
            {
                gFound = GetGroupByName(gNames[i]);
                if (gFound != null)
                    if (gFound.root.root == null) //the right group should be in depth 1
                        i = gNames.Length;
            }

            if (gFound == null)
                return null;

            System.Collections.ArrayList gNameList = new System.Collections.ArrayList(gNames.Length);
            for (int i = 0; i < gNames.Length; i++)
                gNameList.Add(gNames[i]);

            // The matched name is taken out of the list and the remaining names are matched while
            // walking down from that group.
            gNameList.Remove(gFound.GroupName);
            return _GetGroupByFullName(gFound, gNameList);
        }

        /// <summary>
        /// Descends into the first child whose name is still in the list, removing that name each
        /// time; when one name remains it is resolved with GetGroupByName on the node the search
        /// started from, which looks in the whole tree, not only in the branch reached.
        /// </summary>
        private GroupHierachy _GetGroupByFullName(GroupHierachy root, System.Collections.ArrayList gNameList)
        {
            if (gNameList.Count == 1)
                return GetGroupByName((string)gNameList[0]);

            if (root.groups != null)
                for (int i = 0; i < root.groups.Count; i++)
                {
                    GroupHierachy currentGroup = ((GroupHierachy)root.groups[i]);
                    if (gNameList.Contains(currentGroup.groupName))
                    {
                        gNameList.Remove(currentGroup.groupName);
                        return _GetGroupByFullName(currentGroup, gNameList);
                    }
                }
          
            return null;
        }

        /// <summary>
        /// Counts all nodes below the top node; a top node with two leaf children gives 1 + 1 + 1 =
        /// 3, minus 1 = 2.
        /// </summary>
        public int GetTotalGroupCount()
        {
            GroupHierachy gr = this;
            while (gr.root != null)
                gr = gr.root;

            return gr._GetTotalGroupCount() - 1; //dont count scene root node 
        }

        /// <summary>
        /// Each node counts itself plus the totals of its children.
        /// </summary>
        private int _GetTotalGroupCount()
        {
            int sum = 0;

            if(groups == null || groups.Count == 0)
                return 1;
            
            for (int i = 0; i < groups.Count; i++)
                sum += ((GroupHierachy)groups[i])._GetTotalGroupCount();
            return sum + 1;
        }
      
        /// <summary>
        /// Starts at the parent, so this node's own tag is never matched; returns null when no
        /// ancestor has the tag.
        /// </summary>
        public GroupHierachy GetParentWithHierarchyTag(int hierarchyTag)
        {
            GroupHierachy compare = this.root;
            while(compare != null)
            {
                if(compare.hierarchyTag == hierarchyTag)
                    return compare;
                compare = compare.root;
            }
            return null;
        }

        /// <summary>
        /// Uses the parent's global transform as it is at the time of the call, so the parent must
        /// be calculated first; the top node is skipped and keeps identity.
        /// </summary>
        public void CalcGlobalTransformation()
        {        
            if (!hasGlobalTransformation && root != null)
            {
                if(bakedTransformation)
                {
                    globalTransform = transform;
                    // Local times parent, so the local transform is applied first and the parent's
                    // after it.
                    globalTransform = SlimDX.Matrix.Multiply(globalTransform, root.globalTransform);
                }
                else
                {
                    // Rotation is built from Euler degrees with Y as yaw, X as pitch and Z as
                    // roll; 90 degrees about Y gives a yaw of pi/2.
                    float deg2rad = (float)Math.PI / 180;
                    SlimDX.Matrix trans1 = SlimDX.Matrix.Transformation(SlimDX.Vector3.Zero, SlimDX.Quaternion.Identity,
                        new SlimDX.Vector3(scal.X, scal.Y, scal.Z), SlimDX.Vector3.Zero, 
                        SlimDX.Quaternion.RotationYawPitchRoll(rot.Y * deg2rad, rot.X * deg2rad, rot.Z * deg2rad),
                        new SlimDX.Vector3(trans.X, trans.Y, trans.Z));
                    globalTransform = SlimDX.Matrix.Multiply(trans1, root.globalTransform);
                }
                 hasGlobalTransformation = true;
            }
        }

        /// <summary>
        /// The copy shares the parent and takes over the transform state, including the calculated
        /// flag, but not the children, id, camera index, subset index or animation channels; it is
        /// appended as the parent's last child.
        /// </summary>
        internal GroupHierachy CreateSibling()
        {
            if (root == null)
                throw new System.Exception("Can´t create sibling for the Root GroupHierarchy Node!");
            GroupHierachy sibling = new GroupHierachy(groupName);
            sibling.artfObj = this.artfObj;
            sibling.bakedTransformation = this.bakedTransformation;
            sibling.depth = this.depth;
            sibling.globalTransform = this.globalTransform;
            sibling.hasGlobalTransformation = this.hasGlobalTransformation;
            sibling.hierarchyTag = this.hierarchyTag;
            sibling.root = this.root;
            sibling.rot = this.rot;
            sibling.rotPiv = this.rotPiv;
            sibling.scal = this.scal;
            sibling.scalPiv = this.scalPiv;
            sibling.trans = this.trans;
            sibling.transform = this.transform;
            root.AddGroup(sibling);
            return sibling;
        }

        /// <summary>
        /// The list is created even when the channel is null or not valid, and only valid channels
        /// are added.
        /// </summary>
        internal void AddAnimationChannel(AnimationChannel channel)
        {
            if (animationChannels == null)
                animationChannels = new System.Collections.ArrayList();
            if (channel != null && channel.IsValid)
                animationChannels.Add(channel);
        }

        /// <summary>
        /// Adds the whole array as given, in its order; a null or empty array only ensures the list
        /// exists.
        /// </summary>
        internal void AddAnimationChannel(AnimationChannel[] channels)
        {
            if (animationChannels == null)
                animationChannels = new System.Collections.ArrayList();
            if (channels != null && channels.Length > 0)
                animationChannels.AddRange(channels);
        }
        internal void SortAnimationChannels()
        {
        }
    }

    /// <summary>
    /// Basic verticy parsing functions for creating MeshData from text files.
    /// </summary>
    [Serializable()]
    internal class LineParser
    {
        /// <summary>
        /// Splits a string into sub strings using the given seperators.
        /// </summary>
        /// <param name="text">The text to split.</param>
        /// <param name="seperators"></param>
        /// <returns></returns>
        internal static string[] Tokenize(string text, params char[] seperators)
        {
            // Split yields empty strings for adjacent, leading or trailing separators; they are
            // counted first so the result array can be sized exactly, for example "a  b" splits
            // into a, empty, b and returns a and b.
            string[] original = text.Split(seperators);

            int skipAmount = 0;
            int originalSize = original.Length;
            for (int i = 0; i < originalSize; i++)
            {
                if (original[i].Length == 0)
                    skipAmount++;
            }

            string[] result = new string[originalSize - skipAmount];

            skipAmount = 0;
            for (int i = 0; i < originalSize; i++)
            {
                if (original[i].Length != 0)
                    result[skipAmount++] = original[i];
            }

            return result;
        }

        /// <summary>
        /// Returns the first space-separated token as the command and the rest as arguments, so
        /// "\tv 1 2 3" gives v with 1, 2 and 3.
        /// </summary>
        internal static string GetCmdAndArgs(string line, out string[] arguments)
        {
            string cmd = null;
            arguments = null;

            // Only leading tabs are removed; tabs inside the line are not treated as separators.
            while (line.StartsWith("\t"))
                line = line.Remove(0, 1);
        
            string[] tokens = LineParser.Tokenize(line, ' ');
            // A blank line leaves both the command and the arguments null.
            if (tokens != null && tokens.Length > 0)
            {
                cmd = tokens[0];
                arguments = new string[tokens.Length - 1];
                System.Array.Copy(tokens, 1, arguments, 0, arguments.Length);
            }
            return cmd;
        }
    }


    /// <summary>
    /// Converts the generic import vertex list into one of four fixed vertex layouts, chosen by
    /// whether normals and texture coordinates are present.
    /// </summary>
    internal static class MeshBuilder
    {
        internal static SlimDX.Direct3D9.Mesh BuildMesh(SlimDX.Direct3D9.Device device, Vertex[] verticesSorted, System.Collections.Generic.List<uint> indices, System.Collections.Generic.List<int> attributes, bool normals, bool textured)
        {
            SlimDX.Direct3D9.Mesh mesh = null;
            int vertLength = verticesSorted.Length;
            Vertex vert;
            //16-bit indices are only generated for meshes with less than 65535 vertices
            ushort[] ushortindices = null;
            bool createIndexBuffer = false;
            // The 16-bit path needs fewer than 65535 vertices and fewer than 65535 triangles; for
            // 1000 vertices and 3000 indices it is chosen and the mesh gets 1000 faces.
            if (vertLength < ushort.MaxValue && indices.Count/3 < ushort.MaxValue)
            {
                createIndexBuffer = true;
                int indexCount = indices.Count;
                ushortindices = new ushort[indexCount];
                for(int i = 0; i < indexCount; ++i)
                    ushortindices[i] = (ushort)(indices[i]);
            }
        
            // Each of the four branches copies the vertices in array order, so index i in the
            // index list refers to verticesSorted[i], and the vertex format flags match the chosen
            // layout.
            if (normals)
            {
                if (textured)
                {
                    Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured[] verticesToBuffer = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured[vertLength];
                    for (int i = 0; i < vertLength; ++i)
                    {
                        vert = verticesSorted[i];
                        verticesToBuffer[i] = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured(vert.pos, vert.normal, vert.tex.X, vert.tex.Y);
                    }

                    if (createIndexBuffer)
                    {
                        mesh = new SlimDX.Direct3D9.Mesh(device, ushortindices.Length / 3, verticesToBuffer.Length, SlimDX.Direct3D9.MeshFlags.SystemMemory, SlimDX.Direct3D9.VertexFormat.Normal | SlimDX.Direct3D9.VertexFormat.Position | SlimDX.Direct3D9.VertexFormat.Texture1);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.VertexBuffer, verticesToBuffer, 0);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.IndexBuffer, ushortindices, 0);
                    }
                    else
                    {
                        // Without the 16-bit conversion, the original uint indices are written and
                        // the mesh is created with the Use32Bit flag.
                        mesh = new SlimDX.Direct3D9.Mesh(device, indices.Count / 3, verticesToBuffer.Length, SlimDX.Direct3D9.MeshFlags.Use32Bit | SlimDX.Direct3D9.MeshFlags.SystemMemory, SlimDX.Direct3D9.VertexFormat.Normal | SlimDX.Direct3D9.VertexFormat.Position | SlimDX.Direct3D9.VertexFormat.Texture1);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.VertexBuffer, verticesToBuffer, 0);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.IndexBuffer, indices.ToArray(), 0);
                    }
                }
                else //not textured
                {
                    Zalrafen.Kernel.Gfx.CustomVertex.PositionNormal[] verticesToBuffer = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormal[vertLength];
                    for (int i = 0; i < vertLength; ++i)
                    {
                        vert = verticesSorted[i];
                        verticesToBuffer[i] = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormal(vert.pos, vert.normal);
                    }

                    if (createIndexBuffer)
                    {
                        mesh = new SlimDX.Direct3D9.Mesh(device, ushortindices.Length / 3, verticesToBuffer.Length, SlimDX.Direct3D9.MeshFlags.SystemMemory, SlimDX.Direct3D9.VertexFormat.Normal | SlimDX.Direct3D9.VertexFormat.Position);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.VertexBuffer, verticesToBuffer, 0);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.IndexBuffer, ushortindices, 0);
                    }
                    else
                    {
                        mesh = new SlimDX.Direct3D9.Mesh(device, indices.Count / 3, verticesToBuffer.Length, SlimDX.Direct3D9.MeshFlags.Use32Bit | SlimDX.Direct3D9.MeshFlags.SystemMemory, SlimDX.Direct3D9.VertexFormat.Normal | SlimDX.Direct3D9.VertexFormat.Position);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.VertexBuffer, verticesToBuffer, 0);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.IndexBuffer, indices.ToArray(), 0);
                    }
                }
            }
            else //not normals
            {
                if (textured)
                {
                    Zalrafen.Kernel.Gfx.CustomVertex.PositionTextured[] verticesToBuffer = new Zalrafen.Kernel.Gfx.CustomVertex.PositionTextured[vertLength];
                    for (int i = 0; i < vertLength; ++i)
                    {
                        vert = verticesSorted[i];
                        verticesToBuffer[i] = new Zalrafen.Kernel.Gfx.CustomVertex.PositionTextured(vert.pos, vert.tex.X, vert.tex.Y);
                    }

                    if (createIndexBuffer)
                    {
                        mesh = new SlimDX.Direct3D9.Mesh(device, ushortindices.Length / 3, verticesToBuffer.Length, SlimDX.Direct3D9.MeshFlags.SystemMemory, SlimDX.Direct3D9.VertexFormat.Position | SlimDX.Direct3D9.VertexFormat.Texture1);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.VertexBuffer, verticesToBuffer, 0);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.IndexBuffer, ushortindices, 0);

                    }
                    else
                    {
                        mesh = new SlimDX.Direct3D9.Mesh(device, indices.Count/ 3, verticesToBuffer.Length, SlimDX.Direct3D9.MeshFlags.Use32Bit | SlimDX.Direct3D9.MeshFlags.SystemMemory, SlimDX.Direct3D9.VertexFormat.Position | SlimDX.Direct3D9.VertexFormat.Texture1);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.VertexBuffer, verticesToBuffer, 0);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.IndexBuffer, indices.ToArray(), 0);
                    }
                }
                else //not textured
                {
                    Zalrafen.Kernel.Gfx.CustomVertex.PositionOnly[] verticesToBuffer = new Zalrafen.Kernel.Gfx.CustomVertex.PositionOnly[vertLength];
                    for (int i = 0; i < vertLength; ++i)
                    {
                        vert = verticesSorted[i];
                        verticesToBuffer[i] = new Zalrafen.Kernel.Gfx.CustomVertex.PositionOnly(vert.pos);
                    }

                    if (createIndexBuffer)
                    {
                        mesh = new SlimDX.Direct3D9.Mesh(device, ushortindices.Length / 3, verticesToBuffer.Length, SlimDX.Direct3D9.MeshFlags.SystemMemory, SlimDX.Direct3D9.VertexFormat.Position);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.VertexBuffer, verticesToBuffer, 0);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.IndexBuffer, ushortindices, 0);
                    }
                    else
                    {
                        mesh = new SlimDX.Direct3D9.Mesh(device, indices.Count / 3, verticesToBuffer.Length, SlimDX.Direct3D9.MeshFlags.Use32Bit | SlimDX.Direct3D9.MeshFlags.SystemMemory, SlimDX.Direct3D9.VertexFormat.Position);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.VertexBuffer, verticesToBuffer, 0);
                        Zalrafen.Kernel.Gfx.CustomVertex.SetData(mesh.IndexBuffer, indices.ToArray(), 0);
                    }
                }
            }
            
            // Attributes are written one per face when given; otherwise the attribute buffer is
            // left as the mesh was created.
            if (attributes != null && attributes.Count > 0)
            {
                SlimDX.DataStream set = mesh.LockAttributeBuffer(SlimDX.Direct3D9.LockFlags.None);
                set.WriteRange(attributes.ToArray(), 0, attributes.Count);
                mesh.UnlockAttributeBuffer();
            }
            return mesh;
        }
    }
}
