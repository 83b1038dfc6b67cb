/*
 * Turns a 3DS file into one Direct3D mesh with subsets, materials and a group hierarchy. Create
 * drives everything: LoadGeometryFrom3DS parses the file into a MainChunk, builds the hierarchy
 * from keyframe nodes, collects materials and walks every named object. Each face becomes three
 * indices into vertices shared through AddVertex, plus one subset attribute. MeshBuilder then
 * builds the mesh, which is optimized and optionally given normals. The vertex lists, the vertex
 * cache and globalVertsOffs carry state from object to object. The constructor comes first, Create
 * runs once per instance because it discards its working lists, and the material, subset and
 * hierarchy getters hold results only after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SlimDX;
using SlimDX.Direct3D9;
using Zalrafen.Kernel.Gfx;
using Device = SlimDX.Direct3D9.Device;
using Zalrafen.Kernel;

namespace Zalrafen.Import._3DS
{
    /// <summary>
    /// Loader-class implements the
    /// 3DS - (.3ds) - File-Format. The Loader can be used to load the
    /// geometry-data of an file into managed D3D-Meshes.
    /// </summary>
    internal class _3DSLoader
    {
        /// <summary>
        /// The D3D-device needed to create the geometry.
        /// </summary>
        private Device device;

        /// <summary>
        /// holds the path to the 3DS file.
        /// </summary>
        private string path;

        /// <summary>
        /// Holds the 3DS filename without the path.
        /// </summary>
        private string fileName;

        /// <summary>
        /// Holds the material data.
        /// </summary>
        private ExtendedMaterial[] extMaterials;

        /// <summary>
        /// List of extended materials.
        /// </summary>
        private ArrayList extMatList;

        /// <summary>
        /// Holds the name of every mat.
        /// </summary>
        private ArrayList matNameList;

        /// <summary>
        /// Index of the matNameList is the index of the materials subset
        /// </summary>
        private ArrayList subSet2MatIdx = new ArrayList();

        /// <summary>
        /// Holds the count of all created subsets.
        /// </summary>
        private int subsets;

        /// <summary>
        /// Face-Array of current mesh.
        /// </summary>
        private ArrayList verticesLocal = new ArrayList();

        /// <summary>
        /// Holds the global vertices, which are sorted later on.
        /// </summary>
        private ArrayList verticesGlobal = new ArrayList();

        /// <summary>
        /// Contains the vertex-offset of the current mesh.
        /// </summary>
        private int globalVertsOffs;

        /// <summary>
        /// The vertex-cache is hashed using a custom hash-code.
        /// </summary>
        private Hashtable vertexCache = new Hashtable();

        /// <summary>
        /// Global vertex-array.
        /// </summary>
        private Vertex[] verticesSorted;

        /// <summary>
        /// Global Index-array.
        /// </summary>
        private List<uint> indices = new List<uint>();

        /// <summary>
        /// Global attribute array.
        /// </summary>
        private List<int> attributes = new List<int>();

        /// <summary>
        /// Hashtable mapping hasCodes of NamedObjects to positions.
        /// </summary>
        private Hashtable multiNames = new Hashtable();

        /// <summary>
        /// The hierarchy-representation of the loaded 3DS
        /// objects-structure.
        /// </summary>
        private GroupHierachy hierarchy;

        /// <summary>
        /// Used by Create() and LoadGeometryFrom3DS(...).
        /// </summary>
        private bool gotHierarchy;

        /// <summary>
        /// Specifies how submeshes will be created.
        /// </summary>
        private SubMeshGrouping grouping;

        /// <summary>
        /// Set to true if textured.
        /// </summary>
        private bool textured;

        /// <summary>
        /// Threshold used when comparing vertex normals.
        /// </summary>
        private float normalThresh;

        /// <summary>
        /// ctor gets D3D-device and file-path.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="path"></param>
        internal _3DSLoader(Device device, string path)
        {
            // Checked before anything else, so no instance exists without a device to build meshes
            // on.
            if (device == null)
            {
                throw new ArgumentNullException("Device is Null!");
            }
            this.device = device;

            // The path is kept as directory plus file name. The directory also serves as the
            // texture path handed to GetMaterials, and LoadGeometryFrom3DS joins the two again to
            // open the file.
            this.path = Path.GetDirectoryName(path);
            this.fileName = Path.GetFileName(path);
            // Existence is checked only here; the file itself is opened later, during Create.
            if (File.Exists(path) == false)
            {
                throw new System.ArgumentException("Specified 3DS-File not found");
            }
        }

        /// <summary>
        /// Get the created extendedmaterials. One extendedmaterial is created for
        /// each subset if whole object grouping is chosen a one material will be added.
        /// </summary>
        public ExtendedMaterial[] ExtMaterials
        {
            // Null until Create has run. After that it holds one entry per material in the list,
            // including a default entry if one was added.
            get { return extMaterials; }
        }

        /// <summary>
        /// Returns the count of all created subsets.
        /// </summary>
        public int Subsets
        {
            get { return subsets; }
        }

        /// <summary>
        /// Returns the group-hierarchy.
        /// </summary>
        public GroupHierachy GroupHierarchy
        {
            get { return this.hierarchy; }
        }

        /// <summary>
        /// Reads in all Extendedmaterials. 
        /// </summary>
        /// <param name="subsetToMatIndexMap"></param>
        /// <returns></returns>
        public ExtendedMaterial[] GetExtendedMaterials(out int[] subsetToMatIndexMap)
        {
            // Copies the subset-to-material indices into a fresh array, so callers cannot change
            // the loader's list; entry i is the material index for subset i.
            subsetToMatIndexMap = new int[this.subSet2MatIdx.Count];
            this.subSet2MatIdx.CopyTo(0, subsetToMatIndexMap, 0, this.subSet2MatIdx.Count);
            return this.extMaterials;
        }

        /// <summary>
        /// Create creates a Direct3D-mesh based on the 3DS-file which is specified
        /// on the constructor.
        /// </summary>
        /// <param name="grouping">Specifies how to spilt the geometry into submeshes.</param>
        /// <param name="flipCoord">Holds flags, for mirroring the coordinate system of the mesh</param>
        /// <param name="flipTex">Holds flags, for mirroring the texture coordinate system of the mesh</param>
        /// <param name="faceMode">Specifies if new mesh prefers clockwise or counter clockwise faces.</param>
        /// <param name="createNormals"> True for generating normals.</param>
        /// <param name="phongAngle">Used for calculating the normal threshold.</param>
        /// <param name="singleMesh">True to force creating as single mesh.If False and grouping == ByObjectGroup and gotHierarchy it will be created as multimesh </param>
        /// <param name="localPath"></param>
        /// <returns>resulting mesh</returns>
        public Mesh Create(SubMeshGrouping grouping, FlipCoordinates flipCoord,
            FlipTextureCoordinates flipTex, FaceCreationMode faceMode,
            bool createNormals, float phongAngle, bool singleMesh, bool localPath)
        {
            this.grouping = grouping;

            // The angle is halved and turned into radians, so normalThresh is the distance between
            // two unit normals phongAngle degrees apart. For example, 60 gives 2*sin(30°) = 1.0,
            // and 180 gives 2.
            normalThresh = (float)(2 * System.Math.Sin(phongAngle * Math.PI / 360));
            // An angle of 0 would give a threshold of exactly 0, which is replaced by a tiny
            // positive value.
            if (normalThresh == 0.0f)
            {
                normalThresh = 0.0001f;
            }

            // Loading fills verticesSorted, indices, attributes and the material lists, which the
            // next line and the end of this method consume.
            LoadGeometryFrom3DS(flipCoord, false, flipTex, faceMode, singleMesh, localPath);
            Mesh mesh = MeshBuilder.BuildMesh(device, verticesSorted, indices, attributes, false, textured);
            // The working lists are dropped and a collection is forced before optimizing. With
            // indices and attributes now null, a second Create on the same instance would fail, so
            // each instance loads once.
            attributes = null;
            indices = null;
            vertexCache = null;
            verticesGlobal = null;
            verticesLocal = null;
            verticesSorted = null;
            GC.Collect();
            // Adjacency is generated with epsilon 0 before optimizing. AttributeSort groups faces
            // by subset and VertexCache reorders them for the vertex cache.
            mesh.GenerateAdjacency(0.0f);
            mesh.OptimizeInPlace(MeshOptimizeFlags.AttributeSort | MeshOptimizeFlags.VertexCache);
            if (createNormals == true)
            {
                // Normals need room in the vertex format, so the mesh is cloned with the Normal
                // bit added, and the original is disposed before ComputeNormals fills them.
                Mesh normed = mesh.Clone(this.device, mesh.CreationOptions, (VertexFormat)((int)mesh.VertexFormat | (int)VertexFormat.Normal));
                mesh.Dispose();
                normed.ComputeNormals();
                mesh = normed;
            }

            // Materials are copied out only now because the default-material handling during
            // loading may still append to or replace extMatList.
            this.extMaterials = new ExtendedMaterial[extMatList.Count];
            this.extMatList.CopyTo(0, this.extMaterials, 0, extMatList.Count);
            return mesh;
        }

        /// <summary>
        /// Basic-3ds loader-implementation. After loading the 3DS-file groupnames,
        /// matrices and geometry-data will be stored in a member-array. The implementation
        /// is slow.
        /// </summary>
        /// <param name="flipCoord">Used for mirroring</param>
        /// <param name="flipTex">Used for mirroring</param>
        /// <param name="faceMode">Used for face-catching</param>
        /// <param name="singleMesh">True to force creating as single mesh.If False and grouping == ByObjectGroup and gotHierarchy it will be created as multimesh</param>
        private void LoadGeometryFrom3DS(FlipCoordinates flipCoord,
            bool flipNormals, FlipTextureCoordinates flipTex, FaceCreationMode faceMode, bool singleMesh, bool localPath)
        {
            // The whole file is parsed into a chunk tree up front; a root that is not a MainChunk
            // skips all of the work below.
            ChunkBase chunk = ChunkBase.Read(Path.Combine(this.path, fileName));
            // Reused for each face to hold its three vertex indices before they are appended in
            // the chosen winding.
            uint[] index = new uint[3];
            if (chunk != null)
            {
                if (chunk is MainChunk)
                {
                    MainChunk _main = (MainChunk)chunk;

                    string objectName;

                    Vector3 pivot;

                    /*****************************************************
                     * build hierarchie
                     *****************************************************/
                    bool more = true;
                    int actLevel = -1;
                    // lastLevel starts at Int32.MaxValue, so a first node whose level is not
                    // 0xFFFF falls into the last branch, where it is looked up by level among its
                    // ancestors.
                    int lastLevel = Int32.MaxValue;
                    // A fresh root group collects the top-level groups, and actHierachy tracks the
                    // group the last node was added to.
                    hierarchy = new GroupHierachy();
                    GroupHierachy actHierachy = hierarchy;
                    // Pivots are gathered by object name here and applied to vertices later; if a
                    // name occurs twice, only the first pivot is kept.
                    Hashtable objPivots = new Hashtable();

                    while (more)
                    {
                        // A false result ends the walk. gotHierarchy becomes true once any node is
                        // read, and it later selects the per-object subset mapping and the
                        // transform pass.
                        more = _main.GetNextHierarchyData(out objectName, out actLevel, out pivot);

                        if (gotHierarchy == false && more == true) gotHierarchy = true;

                        if (more)
                        {
                            // level 0xFFFF marks a top-level object
                            if (actLevel == 0xFFFF)
                            {
                                GroupHierachy tmp = new GroupHierachy(objectName, actLevel);
                                hierarchy.AddGroup(tmp);
                                actHierachy = tmp;
                                lastLevel = -1;
                            }
                            else if (actLevel > lastLevel)
                            {
                                // A deeper level nests the node under the group added last.
                                // Example: levels 0xFFFF, 0, 1, 1 give a top group T, then A under
                                // T, then B under A, then a sibling of B under A.
                                GroupHierachy tmp = new GroupHierachy(objectName, actLevel);
                                actHierachy.AddGroup(tmp);
                                actHierachy = tmp;
                                lastLevel = actLevel;
                            }
                            else if (actLevel == lastLevel)
                            {
                                // An equal level makes a sibling: step up to the current group's
                                // Root and add the new group there, leaving lastLevel unchanged.
                                actHierachy = actHierachy.Root;
                                GroupHierachy tmp = new GroupHierachy(objectName, actLevel);
                                actHierachy.AddGroup(tmp);
                                actHierachy = tmp;
                            }
                            else
                            {
                                // A shallower level asks GetParentWithHierarchyTag for the
                                // ancestor at that level and adds the new group to that ancestor's
                                // Root, which makes it a sibling of that ancestor.
                                GroupHierachy tmp1 = actHierachy.GetParentWithHierarchyTag(actLevel);
                                actHierachy = tmp1.Root;
                                GroupHierachy tmp2 = new GroupHierachy(objectName, actLevel);
                                actHierachy.AddGroup(tmp2);
                                actHierachy = tmp2;
                                lastLevel = actLevel;
                            }

                            // Each group starts with the absolute matrix of the mesh object of the
                            // same name, or identity if there is none. The transform pass further
                            // down turns it into one relative to the parent.
                            actHierachy.transform = _main.GetMeshMatrix(objectName);

                            if (!objPivots.ContainsKey(objectName))
                            {
                                objPivots.Add(objectName, pivot);
                            }

                            // A group with no geometry under its name is flagged ArtfObject.
                            actHierachy.ArtfObject = !_main.HasGeometry(objectName);
                        }
                    }

                    /*****************************************************
                     * build mesh by 3DS-data
                     *****************************************************/
                    matNameList = _main.GetMaterials(out extMatList, path);

                    bool more2 = true;
                    bool moreObj = true;

                    // Starts at -1, so the first accepted object becomes subset 0.
                    int subset = -1;
                    Vector3[] points;
                    Face3DS[] faces;
                    Vector2[] uvs;
                    Matrix meshMat;
                    Matrix compMeshMat = MatrixEx.Identity;

                    int tMatIndex;
                    string mName;

                    // Set to null so that, without a hierarchy, no group gets a SubsetIndex in the
                    // object loop; otherwise the last group built above would receive one.
                    actHierachy = null;
                    bool hasTextures = false;
                    bool defaultMatAdded = false;
                    int matIndex = 0;

                    // Each pass fetches the next named object. moreObj comes from the mesh cursor
                    // in MainChunk and stops the loop once no subchunk follows.
                    while (moreObj)
                    {
                        more2 = _main.GetNextObjectData(out moreObj, out points, out faces, out uvs,
                            out meshMat, out objectName, out mName);

                        // hasTextures applies to the current object only. textured stays true once
                        // any object had UVs and is passed to MeshBuilder.
                        if (uvs != null && uvs.Length > 0)
                        {
                            hasTextures = true;
                            textured = true;
                        }
                        else
                        {
                            hasTextures = false;
                        }

                        // An object rejected by GetNextObjectData adds no subset and no vertices,
                        // but the loop still goes on while moreObj is set.
                        if (more2)
                        {
                            //create a new subset
                            subset++;

                            //read in material
                            tMatIndex = matNameList.IndexOf(mName);

                            // The object's material is looked up by name in the list from
                            // GetMaterials; a name that is missing or null gives -1.
                            if (tMatIndex > -1)
                            {
                                this.subSet2MatIdx.Add(tMatIndex);
                            }
                            else
                            {
                                //using a default material if material specified by
                                //the surface isn't defined in the 3DS-file

                                //add mat only once
                                if (defaultMatAdded == false)
                                {
                                    // The default material is appended to both lists once, and its
                                    // position is reused by every later object without a known
                                    // material. For example, with three file materials it gets
                                    // index 3.
                                    defaultMatAdded = true;
                                    matIndex = extMatList.Count;
                                    matNameList.Add("default");
                                    extMatList.Add(GetDefaultMaterial());
                                }

                                tMatIndex = matIndex;
                                this.subSet2MatIdx.Add(tMatIndex);
                            }

                            // subset is first a running object counter. Simple puts every face
                            // into subset 0 and ByMaterial uses the material index, so the counter
                            // only survives for the other grouping, where each accepted object
                            // gets its own subset.
                            if (grouping == SubMeshGrouping.Simple)
                            {
                                //dont create any submeshes
                                subset = 0;
                            }
                            else if (grouping == SubMeshGrouping.ByMaterial)
                            {
                                //the subsets of the mesh are enumerated by using
                                //the material-index
                                subset = tMatIndex;
                            }
                            else
                            {
                                if (gotHierarchy)
                                {
                                    // With a hierarchy, the group of the same name records which
                                    // subset its faces go to.
                                    actHierachy = hierarchy.GetGroupByName(objectName);
                                }
                                if (actHierachy != null)
                                    actHierachy.SubsetIndex = subset;
                            }

                            // Pivots come from the keyframe nodes gathered above; objects without
                            // one use the origin.
                            if (objPivots.ContainsKey(objectName))
                            {
                                pivot = (Vector3)objPivots[objectName];
                            }
                            else
                            {
                                pivot = Vector3.Zero;
                            }

                            Matrix pivotMat = Matrix.Translation(pivot);

                            // For object groups, each vertex is taken back into the object's own
                            // frame. The product applies, in order, a translation by minus the
                            // matrix origin, a rotation built from Decompose's angles (yaw rot.Z,
                            // pitch rot.X, roll -rot.Y), the reciprocal scale and then the pivot.
                            // Example: origin (10,0,0), scale 2 and no rotation from Decompose,
                            // zero pivot: point (12,0,0) becomes (2,0,0), then (1,0,0).
                            if (grouping == SubMeshGrouping.ByObjectGroup)
                            {
                                compMeshMat = MatrixEx.Identity;
                                Vector3 scal;
                                Vector3 rot;
                                MeshMatrixChunk.Decompose(meshMat, out scal, out rot);
                                compMeshMat = Matrix.RotationYawPitchRoll(rot.Z, rot.X, -rot.Y);
                                compMeshMat = Matrix.Multiply(Matrix.Translation(-meshMat.M41, -meshMat.M42, -meshMat.M43), compMeshMat);
                                compMeshMat = Matrix.Multiply(compMeshMat, Matrix.Scaling(1.0f / scal.X, 1.0f / scal.Y, 1.0f / scal.Z));
                                compMeshMat = Matrix.Multiply(compMeshMat, pivotMat);
                            }

                            // A null face array leaves fCount at 0, so the object takes a subset
                            // number but adds no faces.
                            int fCount = 0;
                            if (faces != null)
                            {
                                fCount = faces.Length;
                            }

                            for (int i = 0; i < fCount; i++)
                            {
                                var face = faces[i];

                                // Faces pointing past the point array, and every face when points
                                // is null, are skipped before any indexing.
                                if (!IsFaceInRange(face, points))
                                {
                                    continue;
                                }

                                // The face normal is the normalized cross product of the edges
                                // V2->V3 and V2->V1; all three vertices of the face get this same
                                // flat normal.
                                Vector3 e1 = points[face.V1] - points[face.V2];
                                e1.Normalize();
                                Vector3 e0 = points[face.V3] - points[face.V2];
                                e0.Normalize();
                                Vector3 calcNormal = Vector3.Cross(e0, e1);
                                calcNormal.Normalize();

                                Vertex vert = new Vertex();

                                vert.pos = points[face.V1];
                                vert.normal = calcNormal;
                                // A UV is used only when the point index lies inside the UV array;
                                // otherwise tex keeps its default zero value.
                                if (hasTextures == true && face.V1 < uvs.Length)
                                {
                                    vert.tex = (uvs[face.V1]);
                                }

                                // Mirroring is applied to the raw file position before the object
                                // or pivot transform; the normal is left as computed.
                                if (flipCoord != 0)
                                {
                                    if ((flipCoord & FlipCoordinates.FlipX) != 0)
                                        vert.pos.X = -vert.pos.X;
                                    if ((flipCoord & FlipCoordinates.FlipY) != 0)
                                        vert.pos.Y = -vert.pos.Y;
                                    if ((flipCoord & FlipCoordinates.FlipZ) != 0)
                                        vert.pos.Z = -vert.pos.Z;
                                }
                                if (flipTex != 0)
                                {
                                    if ((flipTex & FlipTextureCoordinates.FlipU) != 0)
                                        vert.tex.X = -vert.tex.X;
                                    if ((flipTex & FlipTextureCoordinates.FlipV) != 0)
                                        vert.tex.Y = -vert.tex.Y;
                                }

                                // Groupings other than object groups keep the file coordinates and
                                // only shift by the pivot.
                                if (grouping == SubMeshGrouping.ByObjectGroup)
                                {
                                    vert.pos = Vector3.TransformCoordinate(vert.pos, compMeshMat);
                                }
                                else
                                {
                                    vert.pos = Vector3.TransformCoordinate(vert.pos, pivotMat);
                                }

                                // The point index within the current object is the cache key, so
                                // the same point reached from another face may share this vertex.
                                index[0] = (uint)AddVertex(face.V1, vert);


                                // The second and third corners repeat the same steps with V2 and
                                // V3.
                                vert = new Vertex();
                                vert.pos = points[face.V2];
                                vert.normal = calcNormal;
                                if (hasTextures == true && face.V2 < uvs.Length)
                                {
                                    vert.tex = (uvs[face.V2]);
                                }

                                if (flipCoord != 0)
                                {
                                    if ((flipCoord & FlipCoordinates.FlipX) != 0)
                                        vert.pos.X = -vert.pos.X;
                                    if ((flipCoord & FlipCoordinates.FlipY) != 0)
                                        vert.pos.Y = -vert.pos.Y;
                                    if ((flipCoord & FlipCoordinates.FlipZ) != 0)
                                        vert.pos.Z = -vert.pos.Z;
                                }
                                if (flipTex != 0)
                                {
                                    if ((flipTex & FlipTextureCoordinates.FlipU) != 0)
                                        vert.tex.X = -vert.tex.X;
                                    if ((flipTex & FlipTextureCoordinates.FlipV) != 0)
                                        vert.tex.Y = -vert.tex.Y;
                                }

                                if (grouping == SubMeshGrouping.ByObjectGroup)
                                {
                                    vert.pos = Vector3.TransformCoordinate(vert.pos, compMeshMat);
                                }
                                else
                                {
                                    vert.pos = Vector3.TransformCoordinate(vert.pos, pivotMat);
                                }

                                index[1] = (uint)AddVertex(face.V2, vert);


                                vert = new Vertex();
                                vert.pos = points[face.V3];
                                vert.normal = calcNormal;
                                if (hasTextures == true && face.V3 < uvs.Length)
                                {
                                    vert.tex = (uvs[face.V3]);
                                }

                                if (flipCoord != 0)
                                {
                                    if ((flipCoord & FlipCoordinates.FlipX) != 0)
                                        vert.pos.X = -vert.pos.X;
                                    if ((flipCoord & FlipCoordinates.FlipY) != 0)
                                        vert.pos.Y = -vert.pos.Y;
                                    if ((flipCoord & FlipCoordinates.FlipZ) != 0)
                                        vert.pos.Z = -vert.pos.Z;
                                }
                                if (flipTex != 0)
                                {
                                    if ((flipTex & FlipTextureCoordinates.FlipU) != 0)
                                        vert.tex.X = -vert.tex.X;
                                    if ((flipTex & FlipTextureCoordinates.FlipV) != 0)
                                        vert.tex.Y = -vert.tex.Y;
                                }

                                if (grouping == SubMeshGrouping.ByObjectGroup)
                                {
                                    vert.pos = Vector3.TransformCoordinate(vert.pos, compMeshMat);
                                }
                                else
                                {
                                    vert.pos = Vector3.TransformCoordinate(vert.pos, pivotMat);
                                }

                                index[2] = (uint)AddVertex(face.V3, vert);

                                // CounterClockwise swaps the last two corners to reverse the
                                // winding. Either way one attribute entry with the current subset
                                // is added per face, so attributes stays at one third the length
                                // of indices.
                                if (faceMode == FaceCreationMode.CounterClockwise)
                                {
                                    this.indices.Add(index[0]);
                                    this.indices.Add(index[2]);
                                    this.indices.Add(index[1]);
                                    this.attributes.Add(subset);
                                }
                                else
                                {
                                    this.indices.Add(index[0]);
                                    this.indices.Add(index[1]);
                                    this.indices.Add(index[2]);
                                    this.attributes.Add(subset);
                                }
                            }

                            // The object's new vertices join the global list, and the offset moves
                            // to the new count. For example, if the first object made 5 vertices,
                            // the next one numbers from 5. The cache is cleared because its keys
                            // are point indices local to one object.
                            this.verticesGlobal.AddRange(this.verticesLocal);
                            globalVertsOffs = this.verticesGlobal.Count;
                            this.vertexCache.Clear();
                            this.verticesLocal.Clear();
                        }
                    }

                    // subset holds the last value assigned in the loop; for object grouping that
                    // is the accepted object count minus one. Simple and ByMaterial overwrite this
                    // below.
                    this.subsets = subset + 1;

                    // Fall back to a default material if the file defines none
                    int index2;
                    // This runs only when the name list is still empty after the loop. That means
                    // the file had no material entries and no object was accepted, since an
                    // accepted object always leaves at least the default name. Every subset then
                    // maps to material 0.
                    if (this.matNameList == null || this.matNameList.Count == 0)
                    {
                        CreateDefaultMaterial();
                        matNameList.Add("default");

                        this.subSet2MatIdx.Clear();
                        for (index2 = 0; index2 < this.subsets; index2++)
                        {
                            this.subSet2MatIdx.Add(0);
                        }
                    }
                    // Generate one subset with index 0
                    if (grouping == SubMeshGrouping.Simple)
                    {
                        // Simple replaces the keyframe hierarchy with a single group "default" on
                        // subset 0. It also swaps all materials for the one default material, so
                        // file materials are not kept in this mode.
                        GroupHierachy ourGroup = new GroupHierachy("default");
                        ourGroup.SubsetIndex = 0;
                        hierarchy = new GroupHierachy();
                        hierarchy.AddGroup(ourGroup);

                        this.subsets = 1; // always only one subset generated

                        CreateDefaultMaterial();
                        this.subSet2MatIdx.Clear();
                        this.subSet2MatIdx.Add(0);
                    }
                    else if (grouping == SubMeshGrouping.ByMaterial)
                    {
                        // ByMaterial rebuilds the hierarchy as one group per material name, with
                        // subset i using material i, which matches the attribute values taken from
                        // tMatIndex.
                        hierarchy = new GroupHierachy();
                        this.subSet2MatIdx.Clear();
                        for (index2 = 0; index2 < this.matNameList.Count; index2++)
                        {
                            GroupHierachy ourGroup = new GroupHierachy((string)matNameList[index2]);
                            ourGroup.SubsetIndex = index2;

                            hierarchy.AddGroup(ourGroup);
                            this.subSet2MatIdx.Add(index2);
                        }
                        this.subsets = this.matNameList.Count;
                    }
                    else if (gotHierarchy)
                    {
                        // The deepest groups are handled first so each one still reads its
                        // parent's absolute transform; parents one level up are rewritten only in
                        // the next pass.
                        int depth = hierarchy.GetMaxDepth();
                        Vector3 childScaling = new Vector3();
                        Vector3 childRotation = new Vector3();


                        while (depth > 0)
                        {
                            GroupHierachy[] leafs = hierarchy.GetLeafsOfDepth(depth);

                            int leafCount = leafs.Length;

                            for (int i = 0; i < leafCount; i++)
                            {
                                //go down until root is reached and "unapply" all
                                //transforms
                                GroupHierachy actLeaf = leafs[i];


                                // actLeaf.Root is used as the parent group, and its transform is
                                // still absolute at this point.
                                Matrix parentMat = actLeaf.Root.transform;
                                Vector3 scal;
                                Vector3 rot;
                                Matrix parentMatInv;

                                // A parent with its own Root is decomposed and inverted. A parent
                                // directly under the top node counts as scale 1 and no rotation,
                                // and its transform is used as it is, not inverted.
                                if (actLeaf.Root.Root != null)
                                {

                                    MeshMatrixChunk.Decompose(parentMat, out scal, out rot);
                                    parentMatInv = Matrix.Invert(parentMat);
                                }
                                else
                                {
                                    scal = new Vector3(1, 1, 1);
                                    rot = Vector3.Zero;
                                    parentMatInv = parentMat;
                                }

                                Matrix localLeafMat = actLeaf.transform;

                                Vector3 locScal;
                                Vector3 locRot;

                                MeshMatrixChunk.Decompose(localLeafMat, out locScal, out locRot);

                                // With row vectors, the local matrix times the parent's inverse is
                                // the child's transform relative to its parent.
                                Matrix concat = Matrix.Multiply(localLeafMat, parentMatInv);

                                // Scale is stored as the ratio to the parent's; for example, child
                                // scale 4 under parent scale 2 gives 2.
                                childScaling.X = locScal.X / scal.X;
                                childScaling.Y = locScal.Y / scal.Y;
                                childScaling.Z = locScal.Z / scal.Z;

                                // Rotation is stored as the difference to the parent's angles,
                                // with X and Z negated.
                                childRotation.X = -(locRot.X - rot.X);
                                childRotation.Y = (locRot.Y - rot.Y);
                                childRotation.Z = -(locRot.Z - rot.Z);

                                actLeaf.transform = concat;

                                actLeaf.scal = childScaling;
                                actLeaf.rot = childRotation;
                            }

                            depth--;
                        }
                    }

                    //sort global vertices by index
                    int count = verticesGlobal.Count;
                    // Each entry's index was the global count when it was made, so indices run
                    // from 0 to count-1 without gaps and each slot is filled exactly once.
                    this.verticesSorted = new Vertex[count];

                    for (int i = 0; i < count; i++)
                    {
                        verticesSorted[((VertexEntry)verticesGlobal[i]).index] = ((VertexEntry)verticesGlobal[i]).vertex;
                    }
                }
            }
        }

        private void CreateDefaultMaterial()
        {
            // Clears extMatList first, so the list ends up holding only the default material; both
            // callers then point their subsets at index 0.
            extMatList.Clear();
            // Create a default material in case some faces don't specify one
            Material defaultMat = new Material();
            // Color4 takes alpha first. This gives black emissive and ambient, light gray diffuse
            // and mid gray specular with power 30, all opaque and with no texture.
            defaultMat.Emissive = new Color4(1, 0, 0, 0);
            defaultMat.Diffuse = new Color4(1, 0.7f, 0.7f, 0.7f);
            defaultMat.Ambient = new Color4(1, 0, 0, 0);
            defaultMat.Specular = new Color4(1, 0.4f, 0.4f, 0.4f);
            defaultMat.Power = 30;

            ExtendedMaterial extMat = new ExtendedMaterial();
            extMat.TextureFileName = null;
            extMat.MaterialD3D = defaultMat;

            extMatList.Add(extMat);
            
        }

        /// <summary>
        /// Checks that all three vertex indices of a face refer to existing points.
        /// </summary>
        private static bool IsFaceInRange(Face3DS face, Vector3[] points)
        {
            if (points == null)
            {
                return false;
            }
            // All three indices must lie between 0 and points.Length-1 for the face to be used.
            long v1 = face.V1;
            long v2 = face.V2;
            long v3 = face.V3;
            long count = points.Length;
            return v1 >= 0 && v1 < count
                && v2 >= 0 && v2 < count
                && v3 >= 0 && v3 < count;
        }

        private ExtendedMaterial GetDefaultMaterial()
        {
            // Same values as CreateDefaultMaterial, but returned without touching extMatList, so
            // the loop can append it next to the file's materials.
            Material defaultMat = new Material();
            defaultMat.Emissive = new Color4(1, 0, 0, 0);
            defaultMat.Diffuse = new Color4(1, 0.7f, 0.7f, 0.7f);
            defaultMat.Ambient = new Color4(1, 0, 0, 0);
            defaultMat.Specular = new Color4(1, 0.4f, 0.4f, 0.4f);
            defaultMat.Power = 30;

            ExtendedMaterial extMat = new ExtendedMaterial();
            extMat.TextureFileName = null;
            extMat.MaterialD3D = defaultMat;

            return extMat;
        }

        /// <summary>
        /// Adds a vertex to the mesh-vertex-array. All vertices are initially stored in a sequential order.
        /// After the creation of the vertex array is completed, the vertex-array is sorted by index.
        /// </summary>
        /// <param name="hash">Current face index.</param>
        /// <param name="vertex">Current vertex.</param>
        /// <returns>Returns the vertex index.</returns>
        private int AddVertex(int hash, Vertex vertex)
        {
            int vertexIndex;

            // The cache maps a point index of the current object to the entries already made for
            // it. An entry is reused only if EqualsDueNormals accepts it under normalThresh, so
            // one point can yield several vertices when its faces' normals differ too much.
            if (vertexCache.ContainsKey(hash))
            {
                ArrayList indexedVerts = (ArrayList)vertexCache[hash];
                var count = indexedVerts.Count;
                for (int j = 0; j < count; j++)
                {
                    VertexEntry vert = (VertexEntry)indexedVerts[j];

                    if (vertex.EqualsDueNormals(vert.vertex, this.normalThresh))
                    {
                        return (vert.index);
                    }
                }

                // A new vertex gets the next global index: the local count plus the offset left by
                // earlier objects.
                vertexIndex = verticesLocal.Count + globalVertsOffs;

                VertexEntry ourVert = new VertexEntry(vertex, vertexIndex);
                verticesLocal.Add(ourVert);

                indexedVerts.Add(ourVert);

                return vertexIndex;
            }
            else
            {
                vertexIndex = verticesLocal.Count + globalVertsOffs;

                VertexEntry ourVert = new VertexEntry(vertex, vertexIndex);
                verticesLocal.Add(ourVert);

                ArrayList vertArray = new ArrayList();
                vertArray.Add(ourVert);

                // The first use of this point index starts its list in the cache.
                vertexCache.Add(hash, vertArray);

                return vertexIndex;
            }
        }
    }
}
