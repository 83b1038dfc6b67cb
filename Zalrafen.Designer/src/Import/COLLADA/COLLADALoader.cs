/*
 * Reads a COLLADA document from disk and turns its first visual scene into one Direct3D9 mesh,
 * plus a group hierarchy, a material list, optional cameras and optional animation channels.
 * Create stores the import options and calls LoadGeometryFromDAE, which walks the scene nodes
 * recursively through ExtractNodeData; that method hands geometry to ExtractMeshData and cameras
 * to ExtractCameraData. Mesh data goes into shared lists: three indices and one subset attribute
 * per triangle, and vertices merged by AddVertex. After the walk, the hierarchy is reshaped for
 * the chosen grouping mode, and animations are attached to groups by node ID. The vertices are
 * then put in index order for MeshBuilder. Create releases its working lists, so each instance can
 * build a mesh only once.
 */
namespace Zalrafen.Import.COLLADA
{
    #region using

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Windows.Forms;

    using SlimDX;
    using SlimDX.Direct3D9;

    using Zalrafen.Import;
    using Zalrafen.Import.COLLADA;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.IO;

    #endregion

    class COLLADALoader
    {
        /// <summary>
        /// Device used to build the mesh, and to clone it when normals have to be computed.
        /// </summary>
        SlimDX.Direct3D9.Device device;

        /// <summary>
        /// Parsed document. It is only set while LoadGeometryFromDAE runs; node, geometry, camera
        /// and animation lookups read their libraries through it, and it is set to null at the end
        /// of loading.
        /// </summary>
        COLLADADocument colladaDoc;

        /// <summary>
        /// Final material array, copied from extMatList at the end of Create; it stays null until
        /// Create has run.
        /// </summary>
        SlimDX.Direct3D9.ExtendedMaterial[] extMaterials;
        /// <summary>
        /// Material entries whose positions match matNameList, so a material index points into both
        /// lists.
        /// </summary>
        ArrayList extMatList = new ArrayList();
        string path = null;
        string fileName = null;
        /// <summary>
        /// Material names in material-index order; GetNewSubsetIndex finds a material's index here
        /// with IndexOf.
        /// </summary>
        List<string> matNameList = new List<string>();
        /// <summary>
        /// Stays null until the first valid camera is imported; each group's CameraIndex is a
        /// position in this list.
        /// </summary>
        ArrayList cameraList = null;
        /// <summary>
        /// Names of materials that geometry actually refers to; filled only while grouping is
        /// ByMaterial, where it decides which material groups are created.
        /// </summary>
        List<string> usedMaterials = new List<string>();


        /// <summary>
        /// Unique vertices of the primitive block being read; they move to verticesGlobal when the
        /// block ends.
        /// </summary>
        List<VertexEntry> verticesLocal = new List<VertexEntry>();
        /// <summary>
        /// Every unique vertex with its final index; indices are handed out in order, so the
        /// entries fill 0..Count-1.
        /// </summary>
        List<VertexEntry> verticesGlobal = new List<VertexEntry>();
        /// <summary>
        /// Subset index to material index map; it gets one entry per subset under ByObjectGroup and
        /// is rebuilt by the Simple and ByMaterial branches.
        /// </summary>
        ArrayList subSet2MatIdx = new ArrayList();
        /// <summary>
        /// Number of vertices already in verticesGlobal; added to the local count, it gives the
        /// global index of a new vertex.
        /// </summary>
        int globalVertsOffs = 0;
        /// <summary>
        /// Maps a position index of the current block to the list of distinct vertices that share
        /// that position; cleared after each block, so vertices are merged only within one block.
        /// </summary>
        Hashtable vertexCache = new Hashtable();

        /// <summary>
        /// Vertex array indexed by vertex index, handed to MeshBuilder.
        /// </summary>
        Vertex[] verticesSorted = null;
        /// <summary>
        /// Set once any block supplies texture coordinates, and never reset.
        /// </summary>
        bool textured = false;

        /// <summary>
        /// Triangle list, three entries per triangle, in the winding chosen by faceMode.
        /// </summary>
        List<uint> indices = new List<uint>();
        /// <summary>
        /// One subset index per triangle, in the same order as the triangles in indices.
        /// </summary>
        List<int> attributes = new List<int>();

        /// <summary>
        /// Assigned only by the Simple and ByMaterial branches of LoadGeometryFromDAE.
        /// </summary>
        int subsets = 0;
        /// <summary>
        /// Starts true and is cleared as soon as any block lacks normals. The mesh is then built
        /// without normals, and Create may compute them instead.
        /// </summary>
        bool normals = true;

        GroupHierachy hierarchy = null;
        SubMeshGrouping grouping = SubMeshGrouping.ByObjectGroup;
        bool singleMesh = false;
        FlipCoordinates flipCoord = FlipCoordinates.FlipX;
        FlipTextureCoordinates flipTex = FlipTextureCoordinates.FlipV;
        FaceCreationMode faceMode = FaceCreationMode.CounterClockwise;
        /// <summary>
        /// Running subset counter for ByObjectGroup. Starting at -1 makes the first subset index 0.
        /// </summary>
        int subsetIndex = -1;
        bool flipNormals = false;
        /// <summary>
        /// When false, each group resolves its global transformation while the node tree is walked.
        /// </summary>
        bool gotHierarchy = true;
        bool importAnimation = false;
        bool importCameras = false;
        /// <summary>
        /// Factor applied to key times and to the time part of tangent handles, so a key at 1.5
        /// with the default of 10 lands at 15.
        /// </summary>
        float animationSpeed = 10.0f;

        /// <summary>
        /// Invariant culture, so numbers such as "0.5" parse the same whatever the system locale
        /// is.
        /// </summary>
        System.IFormatProvider numFormat = CultureInfo.InvariantCulture;

        /// <summary>
        /// Checks the device first and then that the file exists, and stores directory and file
        /// name apart because COLLADADocument.Load takes them separately. Nothing is parsed until
        /// Create is called.
        /// </summary>
        internal COLLADALoader(SlimDX.Direct3D9.Device device, string path)
        {
            if (device == null)
                throw (new ArgumentNullException("Device is Null!"));

            this.device = device;
            this.path = Path.GetDirectoryName(path);
            fileName = Path.GetFileName(path);

            if (!File.Exists(path))
                throw (new ArgumentException("Specified COLLADA-File not found"));
        }

        /// <summary>
        /// Null until Create has run.
        /// </summary>
        public SlimDX.Direct3D9.ExtendedMaterial[] ExtMaterials
        {
            get { return extMaterials; }
        }

        /// <summary>
        /// Number of subsets the grouping mode reports after loading.
        /// </summary>
        public int Subsets
        {
            get { return subsets; }
        }

        /// <summary>
        /// Root group built during loading; null before Create.
        /// </summary>
        public GroupHierachy GroupHierarchy
        {
            get { return hierarchy; }
        }

        /// <summary>
        /// Null when no valid camera was imported.
        /// </summary>
        public ArrayList Cameras
        {
            get { return cameraList; }
        }

        /// <summary>
        /// Copies the subset-to-material map into a new array. Under ByMaterial an unused material
        /// leaves -1 in its slot; with materials A, B and C where only A and C are used, the map is
        /// [0, -1, 2].
        /// </summary>
        public SlimDX.Direct3D9.ExtendedMaterial[] GetExtendedMaterials(out int[] subsetToMatIndexMap)
        {
            subsetToMatIndexMap = new int[subSet2MatIdx.Count];
            subSet2MatIdx.CopyTo(0, subsetToMatIndexMap, 0, subSet2MatIdx.Count);
            return extMaterials;
        }

        /// <summary>
        /// Applies the options first because LoadGeometryFromDAE and the extract methods read them
        /// from fields. It then loads, builds the mesh when there is at least one triangle,
        /// optimizes it, adds normals if asked, and always publishes the material array. Returns
        /// null when the document produced no triangles.
        /// </summary>
        public SlimDX.Direct3D9.Mesh Create(COLLADAImporter.ColladaOptions colladaOptions)
        {
            grouping = colladaOptions.Grouping;
            singleMesh = colladaOptions.SingleMesh;
            flipCoord = colladaOptions.FlipCoordinates;
            flipTex = colladaOptions.FlipTextureCoordinates;
            faceMode = colladaOptions.Faces;
            flipNormals = colladaOptions.NormalsFlip;
            importAnimation = colladaOptions.AnimationImport;
            animationSpeed = colladaOptions.AnimationSpeed;
            importCameras = colladaOptions.CameraImport;

            // Disable hierarchy generation, due to performance threshold
            // when grouping by material
            if (grouping == SubMeshGrouping.ByMaterial ||
                grouping == SubMeshGrouping.Simple || singleMesh)
                gotHierarchy = false;


            // Fills indices, attributes and verticesSorted, and sets the normals and textured
            // flags that the build below depends on.
            LoadGeometryFromDAE();

            int count = indices.Count;
            Mesh mesh = null;

            // An empty index list means no triangles were read, so no mesh is built; materials are
            // still exported below.
            if (count > 0)
            {
                mesh = MeshBuilder.BuildMesh(device, verticesSorted, indices, attributes, normals, textured);
                // Drops the working lists and forces a collection, so their memory can be
                // reclaimed before the mesh is optimized. From here on the loader cannot build
                // again.
                attributes = null;
                indices = null;
                vertexCache = null;
                verticesGlobal = null;
                verticesLocal = null;
                verticesSorted = null;
                GC.Collect();

                // An epsilon of zero treats only vertices with exactly the same position as shared
                // when adjacency is built.
                mesh.GenerateAdjacency(0f);
                // AttributeSort groups faces by subset, so each subset draws as one contiguous
                // range; VertexCache reorders faces for the vertex cache.
                mesh.OptimizeInPlace(MeshOptimizeFlags.AttributeSort |
                                         MeshOptimizeFlags.VertexCache);
                // Add normals
                if (!normals && colladaOptions.NormalsCreate)
                {
                    // The clone adds a normal slot to the vertex format, ComputeNormals fills it,
                    // and the original mesh is disposed so only the clone is left.
                    SlimDX.Direct3D9.Mesh cloneMesh = mesh.Clone(device, mesh.CreationOptions, mesh.VertexFormat | VertexFormat.Normal);
                    mesh.Dispose();
                    cloneMesh.ComputeNormals();
                    mesh = cloneMesh;
                }
            }

            // Copied even when no mesh was built, so ExtMaterials is never null after Create.
            extMaterials = new SlimDX.Direct3D9.ExtendedMaterial[extMatList.Count];
            extMatList.CopyTo(0, extMaterials, 0, extMatList.Count);

            return (mesh);
        }

        void LoadGeometryFromDAE()
        {
            // If Load returns null, nothing below runs, and Create sees an empty index list.
            colladaDoc = COLLADADocument.Load(path, fileName);

            if (colladaDoc != null)
            {
                if (colladaDoc.LibraryMaterials != null)
                {
                    // Unreferenced materials are removed before the name lists are built, so
                    // material indices count only referenced materials.
                    if (grouping == SubMeshGrouping.ByMaterial)
                        colladaDoc.LibraryMaterials.RemoveUnreferenzedMaterials();

                    colladaDoc.LibraryMaterials.CreateMaterialNameLists();
                    matNameList = colladaDoc.LibraryMaterials.GetMaterialNameList();
                    extMatList = colladaDoc.LibraryMaterials.GetMaterialList();
                }
                else
                {
                    // Without a material library there is a single default material at index 0;
                    // GetNewSubsetIndex maps every unknown name to it.
                    CreateDefaultMaterial();
                }

                hierarchy = new GroupHierachy();
                CVisualScene visualScene = null;

                // At the time of developing this plugin, we did't know of any DAE-Files containing more than one VisualScene.
                // So support for more than just one VisualScene has not been added yet.
                if ((colladaDoc.LibraryVisualScenes != null) &&
                    (colladaDoc.LibraryVisualScenes.VisualScenes != null))
                    visualScene = colladaDoc.LibraryVisualScenes.VisualScenes[0];

                if ((visualScene != null) && (visualScene.Nodes != null))
                {
                    CNode[] nodes = visualScene.Nodes;
                    int count = nodes.Length;

                    // Each top-level node is added under the unnamed root group.
                    for (int i = 0; i < count; i++)
                        ExtractNodeData(nodes[i], hierarchy);
                }

                // Simple flattens everything into one default group with subset 0 and the default
                // material, while camera groups are moved to the front.
                if (grouping == SubMeshGrouping.Simple)
                {
                    // Camera groups are cut out before the hierarchy is replaced, so they survive
                    // the flattening.
                    GroupHierachy[] cameraGroups = null;

                    if (importCameras)
                        cameraGroups = hierarchy.CutAllCameraGroups();

                    // The single group stands for all geometry with subset 0. GetNewSubsetIndex
                    // returns 0 in this mode, so every triangle's attribute already matches it.
                    GroupHierachy baseGroup = new GroupHierachy("default");
                    baseGroup.SubsetIndex = 0;
                    baseGroup.ArtfObject = true;
                    baseGroup.MeshInChild = true;

                    hierarchy = new GroupHierachy();
                    hierarchy.AddGroup(baseGroup);

                    subsets = 1;

                    if (cameraGroups != null)
                    {
                        int count = cameraGroups.Length;

                        for (int i = 0; i < count; i++)
                            hierarchy.InsertGroup(cameraGroups[i], i);
                    }

                    // Replaces any library materials, so material 0 is the default one and
                    // subSet2MatIdx can be [0].
                    CreateDefaultMaterial();

                    subSet2MatIdx.Clear();
                    subSet2MatIdx.Add(0);
                }
                else if (grouping == SubMeshGrouping.ByMaterial)
                {
                    GroupHierachy[] cameraGroups = null;

                    if (importCameras)
                        cameraGroups = hierarchy.CutAllCameraGroups();

                    // The node hierarchy is thrown away; triangles already carry material indices
                    // as attributes and their vertices have been baked into world space.
                    hierarchy = new GroupHierachy();

                    if (cameraGroups != null)
                    {
                        int count = cameraGroups.Length;

                        for (int i = 0; i < count; i++)
                            hierarchy.InsertGroup(cameraGroups[i], i);
                    }

                    subSet2MatIdx.Clear();

                    // Walks every material so that subset index equals material position. A
                    // material no triangle used gets -1, keeping later positions aligned.
                    for (int i = 0; i < matNameList.Count; i++)
                    {
                        if (!usedMaterials.Contains(matNameList[i]))
                        {
                            subSet2MatIdx.Add(-1);
                            continue;
                        }

                        GroupHierachy currentGroup = new GroupHierachy(matNameList[i]);
                        // The subset index is the material index, which matches the attribute
                        // values GetNewSubsetIndex wrote for this mode.
                        currentGroup.SubsetIndex = i;
                        currentGroup.MeshInChild = true;

                        hierarchy.AddGroup(currentGroup);
                        subSet2MatIdx.Add(i);
                    }

                    subsets = usedMaterials.Count;
                }
                else if (grouping == SubMeshGrouping.ByObjectGroup)
                {
                    // Prunes the tree with the All option before cameras are moved to the front.
                    hierarchy.CleanHierarchyTree(ObjectInSubtree.All);

                    if (importCameras)
                    {
                        GroupHierachy[] cameraGroups = hierarchy.CutAllCameraGroups();

                        if (cameraGroups != null)
                        {
                            int count = cameraGroups.Length;

                            for (int i = 0; i < count; i++)
                                hierarchy.InsertGroup(cameraGroups[i], i);
                        }
                    }
                }

                // Must run before colladaDoc is cleared at the end, because ExtractAnimationData
                // looks nodes up in the document.
                if (!singleMesh && importAnimation)
                    ExtractAnimationNodes(colladaDoc.LibraryAnimations, hierarchy);

                int vertCount = verticesGlobal.Count;
                verticesSorted = new Vertex[vertCount];

                // Each entry's index was handed out in order by AddVertex, so the entry with index
                // 5 goes to slot 5, and the array matches the index buffer.
                for (int v = 0; v < vertCount; v++)
                    verticesSorted[verticesGlobal[v].index] = verticesGlobal[v].vertex;

                colladaDoc = null;
            }
        }

        /// <summary>
        /// Adds one group per node under parentGroup and recurses into instanced nodes and child
        /// nodes, so the group tree mirrors the node tree. Geometry and cameras found on the node
        /// are attached to its group. A null node or parent is skipped silently.
        /// </summary>
        void ExtractNodeData(CNode node, GroupHierachy parentGroup)
        {
            if ((node == null) || (parentGroup == null))
                return;

            GroupHierachy currentGroup = null;
            Vector3 pos, rot, scale;
            Zalrafen.Basics.Axis.AxisRotationOrder rotOrder;
            Matrix transform;

            string groupName = "";

            // Groups are named after the node's name, or after its ID when the name is empty; the
            // ID is kept as well, so animation channels can find the group later.
            if (!String.IsNullOrEmpty(node.Name))
                groupName = node.Name;
            else
                groupName = node.ID;

            // Decomposed position, rotation and scale are preferred; a full matrix is the
            // fallback, and a node with neither gets a plain named group.
            if (node.GetTransformationVectors(out pos, out rot, out scale, out rotOrder))
                currentGroup = new GroupHierachy(groupName, node.ID, pos, rot, scale, rotOrder);
            else if (node.GetTransformationMatrix(out transform))
                currentGroup = new GroupHierachy(groupName, node.ID, transform);
            else
                currentGroup = new GroupHierachy(groupName);

            // The group is attached before its global transformation is computed and before
            // children are added, so the chain up to the root is complete.
            parentGroup.AddGroup(currentGroup);

            // Global transformation is resolved here whenever the hierarchy is not kept or the
            // group is baked, because vertex.Transform in ExtractMeshData then moves vertices by
            // this group.
            if (!gotHierarchy || currentGroup.BakedTransformation)
                currentGroup.CalcGlobalTransformation();

            // Process Meshes
            if (node.InstanceGeometries != null)
            {
                int count = node.InstanceGeometries.Length;
                CInstanceGeometry geometry = null;
                string geomID = null;

                for (int i = 0; i < count; i++)
                {
                    geometry = node.InstanceGeometries[i];
                    geomID = COLLADADocument.GetReferenceURL(geometry.URL);

                    CBindMaterial cBindMaterial = geometry.BindMaterial;
                    string materialID = null;

                    CTechniqueCommon techCommon = null;

                    if ((cBindMaterial != null) && (cBindMaterial.TechniqueCommon != null))
                    {
                        techCommon = cBindMaterial.TechniqueCommon;
                        CInstanceMaterial cInstanceMaterial = null;

                        // Only the first instance_material becomes the node's material. Later
                        // primitive blocks look up their own material through techCommon inside
                        // ExtractMeshData.
                        if ((techCommon.InstanceMaterials != null) &&
                            (techCommon.InstanceMaterials.Length > 0))
                            cInstanceMaterial = techCommon.InstanceMaterials[0];

                        if (cInstanceMaterial != null)
                            materialID = COLLADADocument.GetReferenceURL(cInstanceMaterial.Target);
                    }

                    // MeshInChild holds the result of the last instance_geometry on this node. A
                    // geometry ID that is not found gives null, which ExtractMeshData answers with
                    // false.
                    currentGroup.MeshInChild = ExtractMeshData(colladaDoc.LibraryGeometries.GetGeometryByID(geomID),
                                                               techCommon,
                                                               currentGroup,
                                                               materialID);
                }
            }

            // Process Cameras
            if (importCameras && (node.InstanceCameras != null))
            {
                int count = node.InstanceCameras.Length;
                CInstanceCamera instanceCamera = null;
                string camID = null;

                for (int i = 0; i < count; i++)
                {
                    instanceCamera = node.InstanceCameras[i];
                    camID = COLLADADocument.GetReferenceURL(instanceCamera.URL);

                    // Looks the camera up by its referenced ID; the group records whether a valid
                    // camera was stored.
                    currentGroup.CameraInChild = ExtractCameraData(colladaDoc.LibraryCameras.GetCameraByID(camID),
                                                                   currentGroup);

                    // Set for every camera instance, whether or not the camera data was valid.
                    currentGroup.ArtfObject = true;
                }
            }

            // Process additional Nodes
            if (node.InstanceNodes != null)
            {
                int count = node.InstanceNodes.Length;

                for (int i = 0; i < count; i++)
                {
                    CInstanceNode instanceNode = node.InstanceNodes[i];
                    CNode assignedNode = null;

                    string nodeID = COLLADADocument.GetReferenceURL(instanceNode.URL);

                    // instance_node targets are looked up in library_nodes when that library
                    // exists, otherwise among the visual scene nodes. The found node becomes a
                    // child of this group.
                    if (colladaDoc.LibraryNodes != null)
                        assignedNode = colladaDoc.LibraryNodes.GetNodeByID(nodeID);
                    else
                        assignedNode = colladaDoc.LibraryVisualScenes.GetNodeByID(nodeID);

                    ExtractNodeData(assignedNode, currentGroup);
                }
            }

            // Iterate through ALL child nodes and pass them directly to parent group
            if (node.Nodes != null)
            {
                int count = node.Nodes.Length;

                for (int i = 0; i < count; i++)
                    ExtractNodeData(node.Nodes[i], currentGroup);
            }
        }

        /// <summary>
        /// Reads the triangles, polygons and polylists of one geometry into the shared vertex,
        /// index and attribute lists. Each block after the first of a kind gets a sibling group
        /// with its own subset. Returns true when at least one subset was created, false for a
        /// missing geometry or mesh.
        /// </summary>
        bool ExtractMeshData(CGeometry cGeom, CTechniqueCommon techComm, GroupHierachy group, string materialURL)
        {
            if ((cGeom != null) &&
                (cGeom.Mesh != null))
            {
                CMesh cMesh = cGeom.Mesh;

                List<Vector3> verticesCoord = null;
                List<Vector3> verticesNormal = null;
                List<Vector2> verticesTexCoord = null;

                // Offsets of position, normal and texture-coordinate indices inside one index
                // tuple of the p array; numInputs is the tuple length. GetVertexData fills them
                // for each primitive kind.
                int semVertOffset = -1;
                int semNormalOffset = -1;
                int semTexOffset = -1;
                int numInputs = 0;

                bool subsetCreated = false;
                // Per-geometry flags that decide which indices each corner reads; once cleared,
                // subsetNormals stays cleared for the later primitive kinds of this geometry.
                bool subsetNormals = true;
                bool subsetTextured = false;

                Vertex vertex;

                List<uint> vertTriangle = new List<uint>();

                CTriangles[] triangles = cMesh.Triangles;

                if (triangles != null)
                {
                    // Returns the source lists, flipped as configured, plus the input offsets used
                    // to index pArr.
                    cMesh.GetVertexData(ColladaPrimitiveType.Triangles, flipCoord, flipTex, flipNormals,
                                        ref verticesCoord, ref verticesNormal, ref verticesTexCoord,
                                        ref semVertOffset, ref semNormalOffset, ref semTexOffset, ref numInputs);

                    // A block without normals clears the loader-wide flag as well, so the whole
                    // mesh is built without normals.
                    if ((verticesNormal == null) ||
                        (verticesNormal.Count == 0))
                    {
                        subsetNormals = false;
                        normals = false;
                    }

                    if ((verticesTexCoord != null) &&
                        (verticesTexCoord.Count > 0))
                    {
                        subsetTextured = true;
                        textured = true;
                    }

                    int countTriangles = triangles.Length;

                    for (int i = 0; i < countTriangles; i++)
                    {
                        int[] pArr = triangles[i].Get_P_Array();
                        int count = int.Parse(triangles[i].Count, numFormat);
                        string materialName = triangles[i].Material;

                        if ((pArr != null) && (pArr.Length > 0))
                        {
                            // The first block uses the material bound to the node; every later
                            // block gets a sibling group with the material its own symbol resolves
                            // to.
                            if (i == 0)
                            {
                                subsetCreated = true;
                                group.SubsetIndex = GetNewSubsetIndex(materialURL);
                            }
                            else
                            {
                                // techComm may be null when the instance has no bind_material;
                                // the block then falls back to the default material.
                                string materialName2 = (techComm != null) ? COLLADADocument.GetReferenceURL(techComm.GetMaterialURL(materialName)) : null;
                                // group now points at the sibling, and later blocks and primitive
                                // kinds continue from it.
                                group = group.CreateSibling();
                                group.SubsetIndex = GetNewSubsetIndex(materialName2);
                                group.MeshInChild = true;
                            }

                            vertTriangle.Clear();

                            int index;

                            for (int index2 = 0; index2 < count; index2++)
                            {
                                for (int index3 = 0; index3 < 3; index3++)
                                {
                                    vertex = new Vertex();
                                    // Each corner spans numInputs entries. With three inputs at
                                    // offsets 0, 1 and 2, triangle 2, corner 1 starts at (2*3+1)*3
                                    // = 21, so position, normal and texture indices are pArr[21],
                                    // pArr[22] and pArr[23].
                                    index = (index2 * 3 + index3) * numInputs;

                                    int posIndex = pArr[index + semVertOffset];
                                    vertex.pos = verticesCoord[posIndex];

                                    if (subsetNormals)
                                    {
                                        int normalIndex = pArr[index + semNormalOffset];
                                        vertex.normal = verticesNormal[normalIndex];
                                    }

                                    if (subsetTextured)
                                    {
                                        int texCoodIndex = pArr[index + semTexOffset];
                                        vertex.tex = verticesTexCoord[texCoodIndex];
                                    }

                                    // Vertices are baked into world space unless groups keep their
                                    // own transformation, which happens only under ByObjectGroup
                                    // without a baked transformation.
                                    if (group.BakedTransformation || grouping != SubMeshGrouping.ByObjectGroup)
                                        vertex.Transform(group);

                                    // The position index is the merge key, so corners that share a
                                    // position are compared and duplicates reuse one index.
                                    vertTriangle.Add((uint)(AddVertex(posIndex, vertex)));
                                }

                                // Clockwise keeps the file's corner order; otherwise corners 1 and
                                // 2 swap, so a, b, c becomes a, c, b.
                                if (faceMode == FaceCreationMode.Clockwise)
                                {
                                    indices.AddRange(vertTriangle);
                                }
                                else
                                {
                                    indices.Add(vertTriangle[0]);
                                    indices.Add(vertTriangle[2]);
                                    indices.Add(vertTriangle[1]);
                                }

                                // One attribute per triangle keeps attributes aligned with
                                // indices.Count / 3.
                                attributes.Add(group.SubsetIndex);

                                vertTriangle.Clear();
                            }
                        }
                    }

                    // Moves this kind's vertices into the global list, advances the offset, and
                    // clears the cache, because the next block's position indices may refer to
                    // different sources.
                    verticesGlobal.AddRange(verticesLocal);
                    globalVertsOffs = verticesGlobal.Count;
                    vertexCache.Clear();
                    verticesLocal.Clear();
                }

                // Account for obsolete <Polygon>-Tags in some DAE Files
                CPolygons[] polygons = cMesh.Polygons;

                if (polygons != null)
                {
                    cMesh.GetVertexData(ColladaPrimitiveType.Polygons, flipCoord, flipTex, flipNormals,
                                        ref verticesCoord, ref verticesNormal, ref verticesTexCoord,
                                        ref semVertOffset, ref semNormalOffset, ref semTexOffset, ref numInputs);

                    if ((verticesNormal == null) ||
                        (verticesNormal.Count == 0))
                    {
                        subsetNormals = false;
                        normals = false;
                    }

                    if ((verticesTexCoord != null) &&
                        (verticesTexCoord.Count > 0))
                    {
                        subsetTextured = true;
                        textured = true;
                    }

                    int countPolygons = polygons.Length;

                    for (int i = 0; i < countPolygons; i++)
                    {
                        int[] vcountArray = null;
                        int[] pArr = polygons[i].Get_P_Array(out vcountArray);
                        int count = int.Parse(polygons[i].Count, numFormat);
                        string materialName = polygons[i].Material;

                        if ((pArr != null) && (pArr.Length > 0))
                        {
                            if (i == 0)
                            {
                                subsetCreated = true;
                                group.SubsetIndex = GetNewSubsetIndex(materialURL);
                            }
                            else
                            {
                                string materialName2 = COLLADADocument.GetReferenceURL(techComm.GetMaterialURL(materialName));
                                group = group.CreateSibling();
                                group.SubsetIndex = GetNewSubsetIndex(materialName2);
                                group.MeshInChild = true;
                            }

                            vertTriangle.Clear();

                            int index;

                            int vertexOffset = 0;

                            for (int faceIndex = 0; faceIndex < count; faceIndex++)
                            {
                                // The code divides each face's vcount entry by numInputs to get
                                // its number of corners.
                                int polyVertices = vcountArray[faceIndex] / numInputs;

                                for (int e = 0; e < polyVertices; e++)
                                {
                                    vertex = new Vertex();
                                    // vertexOffset counts the corners of earlier faces, so index
                                    // points at the first entry of this corner's tuple.
                                    index = (vertexOffset + e) * numInputs;

                                    int posIndex = pArr[index + semVertOffset];
                                    vertex.pos = verticesCoord[posIndex];

                                    if (subsetNormals)
                                    {
                                        int normalIndex = pArr[index + semNormalOffset];
                                        vertex.normal = verticesNormal[normalIndex];
                                    }

                                    if (subsetTextured)
                                    {
                                        int texCoodIndex = pArr[index + semTexOffset];
                                        vertex.tex = verticesTexCoord[texCoodIndex];
                                    }

                                    if (group.BakedTransformation || grouping != SubMeshGrouping.ByObjectGroup)
                                        vertex.Transform(group);

                                    vertTriangle.Add((uint)(AddVertex(posIndex, vertex)));
                                }

                                vertexOffset += polyVertices;

                                if (faceMode == FaceCreationMode.Clockwise)
                                {
                                    if (polyVertices == 3)
                                    {
                                        indices.AddRange(vertTriangle);
                                        attributes.Add(group.SubsetIndex);
                                    }
                                    else if (polyVertices == 4)
                                    {
                                        // A quad a, b, c, d becomes two triangles, (b, c, a) and
                                        // (c, d, a), each with its own attribute.
                                        for (int f = 0; f < 2; f++)
                                        {
                                            indices.Add(vertTriangle[1 + f]);
                                            indices.Add(vertTriangle[2 + f]);
                                            indices.Add(vertTriangle[0]);
                                            attributes.Add(group.SubsetIndex);
                                        }
                                    }
                                    else
                                    {
                                        // Faces with more than four corners stop the whole import
                                        // with an exception.
                                        throw (new Exception("Can't handle polygons with more than 4 sides!"));
                                    }
                                }
                                else
                                {
                                    if (polyVertices == 3)
                                    {
                                        indices.Add(vertTriangle[0]);
                                        indices.Add(vertTriangle[2]);
                                        indices.Add(vertTriangle[1]);
                                        attributes.Add(group.SubsetIndex);
                                    }
                                    else if (polyVertices == 4)
                                    {
                                        // The counter-clockwise split of a, b, c, d gives (a, c,
                                        // b) and (a, d, c), the reverse winding of the clockwise
                                        // case.
                                        for (int f = 0; f < 2; f++)
                                        {
                                            indices.Add(vertTriangle[0]);
                                            indices.Add(vertTriangle[2 + f]);
                                            indices.Add(vertTriangle[1 + f]);
                                            attributes.Add(group.SubsetIndex);
                                        }
                                    }
                                    else
                                    {
                                        throw (new Exception("Can't handle polygons with more than 4 sides!"));
                                    }
                                }

                                vertTriangle.Clear();
                            }
                        }
                    }

                    // Same hand-off as after triangles, so polylists start with an empty cache and
                    // the right global offset.
                    verticesGlobal.AddRange(verticesLocal);
                    globalVertsOffs = verticesGlobal.Count;
                    vertexCache.Clear();
                    verticesLocal.Clear();
                }

                CPolylist[] polyList = cMesh.Polylists;

                if (polyList != null)
                {
                    cMesh.GetVertexData(ColladaPrimitiveType.Polylist, flipCoord, flipTex, flipNormals,
                                        ref verticesCoord, ref verticesNormal, ref verticesTexCoord,
                                        ref semVertOffset, ref semNormalOffset, ref semTexOffset, ref numInputs);

                    if ((verticesNormal == null) ||
                        (verticesNormal.Count == 0))
                    {
                        subsetNormals = false;
                        normals = false;
                    }

                    if ((verticesTexCoord != null) &&
                        (verticesTexCoord.Count > 0))
                    {
                        subsetTextured = true;
                        textured = true;
                    }

                    int countPolygons = polyList.Length;

                    for (int i = 0; i < countPolygons; i++)
                    {
                        int[] pArr = polyList[i].Get_P_Array();
                        int count = int.Parse(polyList[i].Count, numFormat);
                        int[] vcountArray = polyList[i].GetVCountArray();
                        string materialName = polyList[i].Material;

                        // Polylists also need a vcount array; without one, the block is skipped.
                        if ((pArr != null) &&
                            (pArr.Length > 0) &&
                            (vcountArray != null))
                        {
                            if (i == 0)
                            {
                                subsetCreated = true;
                                group.SubsetIndex = GetNewSubsetIndex(materialURL);
                            }
                            else
                            {
                                string materialName2 = COLLADADocument.GetReferenceURL(techComm.GetMaterialURL(materialName));
                                group = group.CreateSibling();
                                group.SubsetIndex = GetNewSubsetIndex(materialName2);
                                group.MeshInChild = true;
                            }

                            vertTriangle.Clear();

                            int index;

                            int vertexOffset = 0;

                            for (int faceIndex = 0; faceIndex < count; faceIndex++)
                            {
                                // For polylists, each vcount entry is used directly as the corner
                                // count.
                                int polyVertices = vcountArray[faceIndex];

                                for (int e = 0; e < polyVertices; e++)
                                {
                                    vertex = new Vertex();
                                    index = (vertexOffset + e) * numInputs;

                                    int posIndex = pArr[index + semVertOffset];
                                    vertex.pos = verticesCoord[posIndex];

                                    if (subsetNormals)
                                    {
                                        int normalIndex = pArr[index + semNormalOffset];
                                        vertex.normal = verticesNormal[normalIndex];
                                    }

                                    if (subsetTextured)
                                    {
                                        int texCoodIndex = pArr[index + semTexOffset];
                                        vertex.tex = verticesTexCoord[texCoodIndex];
                                    }

                                    if (group.BakedTransformation || grouping != SubMeshGrouping.ByObjectGroup)
                                        vertex.Transform(group);

                                    vertTriangle.Add((uint)(AddVertex(posIndex, vertex)));
                                }

                                // Advances past this face's corners, so the next face reads its
                                // tuples right after them.
                                vertexOffset += polyVertices;

                                if (faceMode == FaceCreationMode.Clockwise)
                                {
                                    if (polyVertices == 3)
                                    {
                                        indices.AddRange(vertTriangle);
                                        attributes.Add(group.SubsetIndex);
                                    }
                                    else if (polyVertices == 4)
                                    {
                                        for (int f = 0; f < 2; f++)
                                        {
                                            indices.Add(vertTriangle[1 + f]);
                                            indices.Add(vertTriangle[2 + f]);
                                            indices.Add(vertTriangle[0]);
                                            attributes.Add(group.SubsetIndex);
                                        }
                                    }
                                    else
                                    {
                                        throw (new Exception("Can't handle polygons with more than 4 sides!"));
                                    }
                                }
                                else
                                {
                                    if (polyVertices == 3)
                                    {
                                        indices.Add(vertTriangle[0]);
                                        indices.Add(vertTriangle[2]);
                                        indices.Add(vertTriangle[1]);
                                        attributes.Add(group.SubsetIndex);
                                    }
                                    else if (polyVertices == 4)
                                    {
                                        for (int f = 0; f < 2; f++)
                                        {
                                            indices.Add(vertTriangle[0]);
                                            indices.Add(vertTriangle[2 + f]);
                                            indices.Add(vertTriangle[1 + f]);
                                            attributes.Add(group.SubsetIndex);
                                        }
                                    }
                                    else
                                    {
                                        throw (new Exception("Can't handle polygons with more than 4 sides!"));
                                    }
                                }

                                vertTriangle.Clear();
                            }
                        }
                    }

                    verticesGlobal.AddRange(verticesLocal);
                    globalVertsOffs = verticesGlobal.Count;
                    vertexCache.Clear();
                    verticesLocal.Clear();
                }

                // True when at least one block of any kind produced a subset.
                return (subsetCreated);
            }

            return (false);
        }

        /// <summary>
        /// Hands each top-level animation to ExtractAnimationData with the root group, which
        /// searches the whole tree by node ID. Nothing happens when the library or its list is
        /// missing.
        /// </summary>
        void ExtractAnimationNodes(CLibraryAnimations libAnimations, GroupHierachy parentGroup)
        {
            if ((libAnimations != null) &&
                (libAnimations.Animations != null) &&
                (parentGroup != null))
            {
                CAnimation[] animations = libAnimations.Animations;
                int count = animations.Length;

                for (int i = 0; i < count; i++)
                    ExtractAnimationData(animations[i], parentGroup);
            }
        }

        /// <summary>
        /// Resolves each channel's target to a group and a transform element and imports its keys
        /// as animation channels on that group, then recurses into nested animations. Channels
        /// whose group, SID, component, node or transform type cannot be matched are skipped.
        /// </summary>
        void ExtractAnimationData(CAnimation animation, GroupHierachy parentGroup)
        {
            if ((animation != null) && (parentGroup != null))
            {
                CChannel[] channels = animation.Channels;

                if (channels != null)
                {
                    int count = channels.Length;

                    for (int i = 0; i < count; i++)
                    {
                        // Search group in hierarchy by target node ID
                        string nodeID = channels[i].GetTargetNodeID();
                        // The group ID is the node ID stored by ExtractNodeData, so a channel
                        // finds its group only if the node was imported.
                        GroupHierachy targetGroup = parentGroup.GetGroupByID(nodeID);

                        // If matching group is found get target transformation SID as string
                        // plus get the target attribute as channel component selection
                        if (targetGroup != null)
                        {
                            string sidTarget = channels[i].GetTargetParameterSID();
                            TransformationComponent channelComp = TransformationComponent.None;
                            channels[i].GetTargetParameterComponent(ref channelComp);

                            if ((sidTarget != null) &&
                                (channelComp != TransformationComponent.None))
                            {
                                // Search in current collada document for a transform node with matching
                                // sid. Read the transformation node channel to create the right
                                // Zalrafen animation
                                CNode targetNode = colladaDoc.LibraryVisualScenes.GetNodeByID(nodeID);

                                if (targetNode != null)
                                {
                                    CTransformNode transformTarget = targetNode.GetTransformNodeBySID(sidTarget);
                                    TransformationChannel channelMain = TransformationChannel.None;

                                    // type of transformation node defines the animation channel selection
                                    if (transformTarget != null)
                                    {
                                        if (transformTarget is CTranslate)
                                        {
                                            channelMain = TransformationChannel.Position;
                                        }
                                        else if (transformTarget is CRotate)
                                        {
                                            channelMain = TransformationChannel.Rotation;

                                            // Extend component of rotation channels accourding to
                                            // the rotation-axis defined in <rotate>
                                            Vector3 rotAxis = ((CRotate)transformTarget).GetRotationAxis();

                                            if (rotAxis.X != 0)
                                                channelComp = channelComp | TransformationComponent.X;

                                            if (rotAxis.Y != 0)
                                                channelComp = channelComp | TransformationComponent.Y;

                                            if (rotAxis.Z != 0)
                                                channelComp = channelComp | TransformationComponent.Z;
                                        }
                                        else if (transformTarget is CScale)
                                        {
                                            channelMain = TransformationChannel.Scaling;
                                        }
                                        else
                                        {
                                            // Any other transform type is marked Special, and the
                                            // channel is skipped below.
                                            channelMain = TransformationChannel.Special;
                                        }
                                    }

                                    if (channelMain != TransformationChannel.Special)
                                    {
                                        CSampler sampler = animation.GetSamplerByID(COLLADADocument.GetReferenceURL(channels[i].Source));

                                        // A failure on one channel is logged and the remaining
                                        // channels still import.
                                        try
                                        {
                                            AnimationChannel[] animationChannels =
                                                GetImportedAnimationChannels(channelMain, channelComp, animation, sampler);

                                            targetGroup.AddAnimationChannel(animationChannels);
                                        }
                                        catch (Exception ex)
                                        {
                                            VLog.Error("Collada Importer",
                                                       "Failed to import animation channel for sampler: " + sampler.ID, ex);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Nested animations are read with the same root group, so their channels resolve
                // the same way.
                if (animation.Animations != null && animation.Animations.Length > 0)
                {
                    CAnimation[] animations = animation.Animations;
                    int subAnimCount = animations.Length;

                    for (int a = 0; a < subAnimCount; a++)
                    {
                        ExtractAnimationData(animations[a], parentGroup);
                    }
                }
            }
        }

        /// <summary>
        /// Builds key frames from a sampler's input (times), output (values), interpolation and
        /// tangent sources. Returns one channel for a single component, or one per component of a
        /// combined value. Returns null when times, values or interpolation are missing.
        /// </summary>
        AnimationChannel[] GetImportedAnimationChannels(TransformationChannel transChannel,
                                                        TransformationComponent transComponent,
                                                        CAnimation animation,
                                                        CSampler sampler)
        {
            // Get animation input data and extract frames
            if (animation != null && sampler != null &&
                transChannel != TransformationChannel.None && transComponent != TransformationComponent.None)
            {
                float[] frames = null;
                CSource source = null;
                CInput input = sampler.GetInputBySemantic(SemanticType.Input);

                if (input != null)
                    source = animation.GetSourceByID(COLLADADocument.GetReferenceURL(input.Source));

                if (source != null)
                {
                    // Array.Copy unboxes each element into the float array; non-float elements
                    // raise an exception, which the caller logs.
                    object[] arrFrames = source.GetArray();
                    frames = new float[arrFrames.Length];
                    Array.Copy(arrFrames, 0, frames, 0, arrFrames.Length);
                }

                float[] outputValues = null;
                CSource outSource = null;
                input = sampler.GetInputBySemantic(SemanticType.Output);

                if (input != null)
                    outSource = animation.GetSourceByID(COLLADADocument.GetReferenceURL(input.Source));

                if (outSource != null)
                {
                    object[] arrOutput = outSource.GetArray();
                    outputValues = new float[arrOutput.Length];
                    Array.Copy(arrOutput, 0, outputValues, 0, arrOutput.Length);
                }

                string[] interpol = null;
                CSource ptSource = null;
                input = sampler.GetInputBySemantic(SemanticType.Interpolation);

                if (input != null)
                    ptSource = animation.GetSourceByID(COLLADADocument.GetReferenceURL(input.Source));

                if (ptSource != null)
                {
                    interpol = ptSource.GetStringArray();
                }
                else if (frames != null)
                {
                    interpol = new string[frames.Length];

                    for (int i = 0; i < frames.Length; i++)
                        interpol[i] = "linear";
                }

                float[] handleLeft = null;
                CSource hlSource = null;
                input = sampler.GetInputBySemantic(SemanticType.In_Tangent);

                if (input != null)
                    hlSource = animation.GetSourceByID(COLLADADocument.GetReferenceURL(input.Source));

                if (hlSource != null)
                {
                    object[] arrhandleLeft = hlSource.GetArray();
                    handleLeft = new float[arrhandleLeft.Length];
                    Array.Copy(arrhandleLeft, 0, handleLeft, 0, arrhandleLeft.Length);
                }

                float[] handleRight = null;
                CSource hrSource = null;
                input = sampler.GetInputBySemantic(SemanticType.Out_Tangent);

                if (input != null)
                    hrSource = animation.GetSourceByID(COLLADADocument.GetReferenceURL(input.Source));

                if (hrSource != null)
                {
                    object[] arrhandleRight = hrSource.GetArray();
                    handleRight = new float[arrhandleRight.Length];
                    Array.Copy(arrhandleRight, 0, handleRight, 0, arrhandleRight.Length);
                }

                if (frames != null && outputValues != null && interpol != null)
                {
                    // If it isn't a combined animation channel, just use one channel to add data to
                    if (transComponent != TransformationComponent.All)
                    {
                        AnimationChannel animationChannel =
                            new AnimationChannel(transChannel, transComponent);

                        int frameCount = frames.Length;

                        for (int i = 0; i < frameCount; i++)
                        {
                            // Times are scaled by animationSpeed; values are not.
                            ImportedKeyFrame ikf = new ImportedKeyFrame(frames[i] * animationSpeed,
                                                                        outputValues[i],
                                                                        ImportedKeyFrame.GetSplineInterpolationCollada(interpol[i]));

                            // Handles are used only when both tangent sources exist. Each key has
                            // two floats, time then value, so key i reads positions 2i and 2i+1,
                            // and only the time is scaled.
                            if (handleLeft != null && handleRight != null)
                            {
                                ikf.SetLeftHandleAbs(handleLeft[i * 2] * animationSpeed,
                                                     handleLeft[i * 2 + 1]);
                                ikf.SetRightHandleAbs(handleRight[i * 2] * animationSpeed,
                                                      handleRight[i * 2 + 1]);
                            }

                            animationChannel.AddKeyframe(ikf);
                        }

                        AnimationChannel[] retChannel = new AnimationChannel[1];
                        retChannel[0] = animationChannel;
                        return retChannel;
                    }
                    // In the other case, split each channel into its components and create a
                    // animation-channel for every component
                    else
                    {
                        int frameCount = frames.Length;
                        // Stride is the number of floats per key in the output source, so a
                        // combined XYZ value has a stride of 3.
                        int stride = int.Parse(outSource.TechniqueCommon.Accessor.Stride, numFormat);

                        // Create a base animation channel for every component
                        AnimationChannel[] animationChannels = new AnimationChannel[stride];

                        for (int c = 0; c < stride; c++)
                        {
                            string componentName = "";
                            TransformationComponent componentChannel = TransformationComponent.None;

                            try
                            {
                                componentName = outSource.TechniqueCommon.Accessor.Params[c].Name;
                            }
                            catch
                            {
                                // Without a param name at position c, the letter 'x' advanced by c
                                // is used, giving x, y and z for the first three components.
                                componentName = ((char)('x' + c)).ToString();
                            }

                            // Names other than x, y and z leave the component as None.
                            switch (componentName.ToLower())
                            {
                                case "x":
                                    componentChannel = TransformationComponent.X;
                                    break;

                                case "y":
                                    componentChannel = TransformationComponent.Y;
                                    break;

                                case "z":
                                    componentChannel = TransformationComponent.Z;
                                    break;
                            }

                            animationChannels[c] = new AnimationChannel(transChannel, componentChannel);

                            for (int i = 0; i < frameCount; i++)
                            {
                                // Component c of key i sits at stride*i + c; with a stride of 3,
                                // key 2, component 1 reads outputValues[7].
                                ImportedKeyFrame ikf = new ImportedKeyFrame(frames[i] * animationSpeed,
                                                                            outputValues[stride * i + c],
                                                                            ImportedKeyFrame.GetSplineInterpolationCollada(interpol[i]));

                                if (handleLeft != null && handleRight != null)
                                {
                                    // Handles store a time and value pair per component per key.
                                    // With a stride of 3, key 2, component 1 reads positions 14
                                    // and 15.
                                    ikf.SetLeftHandleAbs(handleLeft[i * 2 * stride + c * 2] * animationSpeed,
                                                         handleLeft[i * 2 * stride + c * 2 + 1]);
                                    ikf.SetRightHandleAbs(handleRight[i * 2 * stride + c * 2] * animationSpeed,
                                                          handleRight[i * 2 * stride + c * 2 + 1]);
                                }

                                animationChannels[c].AddKeyframe(ikf);
                            }
                        }

                        return animationChannels;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns the common-technique optics of a camera into a CameraParameter, stores it in
        /// cameraList and gives the group its index. Returns false for a missing camera, missing
        /// optics or parameters that are not valid.
        /// </summary>
        bool ExtractCameraData(CCamera camera, GroupHierachy group)
        {
            if ((camera != null) &&
                (group != null))
            {
                if ((camera.Optics != null) &&
                    (camera.Optics.TechniqueCommon != null))
                {
                    CTechniqueCommon cTecComm = camera.Optics.TechniqueCommon;

                    CameraParameter camParam = new CameraParameter();

                    // Load Orthographic Camera Data
                    if (cTecComm.Orthographic != null)
                    {
                        COrthographic cOrtho = cTecComm.Orthographic;

                        // Defaults are kept whenever a value is absent or fails to parse: -1 for
                        // size and aspect, 0 for near and 10000 for far.
                        float aspectRatio = -1.0f;
                        float xmag = -1.0f;
                        float ymag = -1.0f;
                        float znear = 0.0f;
                        float zfar = 10000.0f;

                        if (cOrtho.XMAg != null)
                        {
                            try
                            {
                                xmag = float.Parse(cOrtho.XMAg.Value, numFormat);
                            }
                            catch {; }
                        }

                        if (cOrtho.YMAg != null)
                        {
                            try
                            {
                                ymag = float.Parse(cOrtho.YMAg.Value, numFormat);
                            }
                            catch {; }
                        }

                        if (cOrtho.AspectRatio != null)
                        {
                            try
                            {
                                aspectRatio = float.Parse(cOrtho.AspectRatio.Value, numFormat);
                            }
                            catch {; }
                        }

                        if (cOrtho.ZNear != null)
                        {
                            try
                            {
                                znear = float.Parse(cOrtho.ZNear.Value, numFormat);
                            }
                            catch {; }
                        }

                        if (cOrtho.ZFar != null)
                        {
                            try
                            {
                                zfar = float.Parse(cOrtho.ZFar.Value, numFormat);
                            }
                            catch {; }
                        }

                        // The two -1 arguments take the place of the field-of-view values, which
                        // an orthographic camera has none of.
                        camParam = new CameraParameter(ProjectionType.Orthogonal, CameraType.PosRot,
                                                       aspectRatio, -1, -1, xmag, ymag, znear, zfar);
                    }
                    // Load Perspective Camera Data
                    else if (cTecComm.Perspective != null)
                    {
                        CPerspective cPerspective = cTecComm.Perspective;

                        float aspectRatio = -1.0f;
                        float xfov = -1.0f;
                        float yfov = -1.0f;
                        float znear = 0.0f;
                        float zfar = 10000.0f;

                        if (cPerspective.XFov != null)
                        {
                            try
                            {
                                xfov = float.Parse(cPerspective.XFov.Value, numFormat);
                            }
                            catch {; }
                        }

                        if (cPerspective.YFov != null)
                        {
                            try
                            {
                                yfov = float.Parse(cPerspective.YFov.Value, numFormat);
                            }
                            catch {; }
                        }

                        if (cPerspective.AspectRatio != null)
                        {
                            try
                            {
                                aspectRatio = float.Parse(cPerspective.AspectRatio.Value, numFormat);
                            }
                            catch {; }
                        }

                        if (cPerspective.ZNear != null)
                        {
                            try
                            {
                                znear = float.Parse(cPerspective.ZNear.Value, numFormat);
                            }
                            catch {; }
                        }

                        if (cPerspective.ZFar != null)
                        {
                            try
                            {
                                zfar = float.Parse(cPerspective.ZFar.Value, numFormat);
                            }
                            catch {; }
                        }

                        camParam = new CameraParameter(ProjectionType.FOV, CameraType.PosRot,
                                                       aspectRatio, xfov, yfov, znear, zfar);
                    }

                    // Only valid parameters are stored, so each CameraIndex points at a usable
                    // entry.
                    if (camParam.IsValid)
                    {
                        // Create camera list if it isn't created yet
                        if (cameraList == null)
                            cameraList = new ArrayList();

                        cameraList.Add(camParam);

                        // Add the camera index to the current group
                        group.CameraIndex = cameraList.Count - 1;

                        return (true);
                    }
                }
            }

            return (false);
        }

        /// <summary>
        /// Maps a material name to a material index and returns the subset index for the triangles
        /// that use it. A null name becomes the default material name; unknown names fall back to
        /// material 0. The value returned depends on the grouping mode.
        /// </summary>
        int GetNewSubsetIndex(string materialName)
        {
            int subsetIndex = 0;

            if (materialName == null)
                materialName = "#default#";

            if (materialName != null)
            {
                subsetIndex = matNameList.IndexOf(materialName);

                if (subsetIndex < 0)
                    subsetIndex = 0;
            }

            // Under ByMaterial the subset is the material index itself, and the name is recorded
            // so a group is made for it later; with materials [A, B], "B" returns 1.
            if (grouping == SubMeshGrouping.ByMaterial)
            {
                string usedName = (subsetIndex < matNameList.Count) ? matNameList[subsetIndex] : materialName;

                if (!usedMaterials.Contains(usedName))
                    usedMaterials.Add(usedName);

                return (subsetIndex);
            }
            else if (grouping == SubMeshGrouping.ByObjectGroup)
            {
                // Under ByObjectGroup each call opens a new subset: the first returns 0, the next
                // 1, and the material index is appended so subSet2MatIdx[subset] gives that
                // subset's material.
                subSet2MatIdx.Add(subsetIndex);
                this.subsetIndex++;
                return (this.subsetIndex);
            }
            else
            {
                // Simple puts everything in subset 0.
                return (0);
            }
        }

        /// <summary>
        /// Replaces both material lists with one opaque grey material at index 0, named so
        /// GetNewSubsetIndex finds it for null names. SlimDX Color4 takes alpha first, so diffuse
        /// is grey 0.7, specular 0.4, emissive and ambient black. There is no texture.
        /// </summary>
        void CreateDefaultMaterial()
        {
            matNameList.Clear();
            matNameList.Add("#default#");

            Material material = new Material();
            material.Emissive = new Color4(1.0f, 0.0f, 0.0f, 0.0f);
            material.Diffuse = new Color4(1.0f, 0.7f, 0.7f, 0.7f);
            material.Ambient = new Color4(1.0f, 0.0f, 0.0f, 0.0f);
            material.Specular = new Color4(1.0f, 0.4f, 0.4f, 0.4f);
            material.Power = 30.0f;

            ExtendedMaterial extMat = new ExtendedMaterial();
            extMat.TextureFileName = null;
            extMat.MaterialD3D = material;

            extMatList.Clear();
            extMatList.Add(extMat);
        }

        /// <summary>
        /// Returns the index of a vertex equal to the given one, as judged by Vertex.Equals, among
        /// those cached under the same key; otherwise it appends the vertex and returns a new
        /// index. Only vertices from the current block are compared.
        /// </summary>
        int AddVertex(int hash, Vertex vertex)
        {
            int index = 0;
            bool addNew = false;

            if (vertexCache.ContainsKey(hash))
            {
                List<VertexEntry> vertList =
                    (List<VertexEntry>)vertexCache[hash];

                int listCount = vertList.Count;

                for (int i = 0; i < listCount; i++)
                {
                    if (vertex.Equals(vertList[i].vertex))
                    {
                        // addNew turns true once an index has been found, which keeps the append
                        // below from running.
                        addNew = true;
                        index = vertList[i].index;
                        break;
                    }
                }

                if (!addNew)
                {
                    // New indices continue after the global vertices: with 100 already global and
                    // 4 local, the new vertex gets 104.
                    index = verticesLocal.Count + globalVertsOffs;
                    VertexEntry vertEntry = new VertexEntry(vertex, index);
                    verticesLocal.Add(vertEntry);
                    vertList.Add(vertEntry);
                    addNew = true;
                }
            }

            // A key seen for the first time gets a new bucket holding just this vertex.
            if (!addNew)
            {
                index = verticesLocal.Count + globalVertsOffs;
                VertexEntry vertEntry = new VertexEntry(vertex, index);
                verticesLocal.Add(vertEntry);

                List<VertexEntry> vertList =
                    new List<VertexEntry>();
                vertList.Add(vertEntry);
                vertexCache.Add(hash, vertList);
            }

            return (index);
        }
    }
}
