/*
 * Reads an OBJ model and its MTL material library and turns them into a Direct3D9 mesh, a group
 * tree, and a material list with a subset-to-material map. The constructor scans the file once to
 * collect the distinct group name lists and count the distinct usemtl names, and builds the
 * GroupHierachy tree from them. Create scans the file a second time, filling vertex, index and
 * per-triangle attribute lists whose subset ids depend on the chosen grouping, then reads the
 * material library. Vertices are shared through a cache keyed by position index, and each group is
 * mapped to the range of index-list positions its faces produced. After Create the parse lists are
 * released, and results are read through ExtMaterials, Subsets, GroupHierarchy and
 * GetExtendedMaterials.
 */
using System;
using System.IO;
using System.Collections;
using System.Drawing;


using Zalrafen.Kernel;
using SlimDX;
using SlimDX.Direct3D9;
using System.Collections.Generic;
using System.Globalization;

namespace Zalrafen.Import.OBJ
{
    /// <summary>
    /// Keeps parse state shared by the constructor, Create and the helpers, so one instance handles
    /// one file. Create sets its list fields to null after building the mesh and does not recreate
    /// them, so each loader is built for a single Create call.
    /// </summary>
    internal class OBJLoader
    {
        private Device device;
        /// <summary>
        /// Material names in first-use order from usemtl lines; a name's position in this list is
        /// its material index, and materials is sized to its Count when the library is read.
        /// </summary>
        private ArrayList matList = new ArrayList();
        /// <summary>
        /// Either read from the MTL file or filled with grey defaults; Create copies it into
        /// extMaterials at the same indices.
        /// </summary>
        private MaterialEx[] materials;
        private ExtendedMaterial[] extMaterials;
        /// <summary>
        /// Boxed ints, one per subset in subset order, each giving the material index that subset
        /// draws with.
        /// </summary>
        private ArrayList subSet2MatIdx = new ArrayList();
        /// <summary>
        /// VertexEntry objects in creation order; each entry's index equals its position in this
        /// list, and AddVertex returns that index for use in indices.
        /// </summary>
        private ArrayList vertices = new ArrayList();
        /// <summary>
        /// Three entries per triangle, each a position in vertices.
        /// </summary>
        private List<uint> indices = new List<uint>();
        /// <summary>
        /// One entry per triangle, not per index: the subset id current when the triangle was
        /// emitted.
        /// </summary>
        private List<int> attributes = new List<int>();
        private Vertex[] verticesSorted;//sorted vertices 
        /// <summary>
        /// Maps a position index from the file to an ArrayList of VertexEntry objects that share
        /// that position but differ in texture coordinates or normal.
        /// </summary>
        private Hashtable vertexCache = new Hashtable();
        private bool textured = false;
        private bool normals = false;
        private int subsets = 0;
        private string path = null;//string to path
        private string fileName = null;//filename
        /// <summary>
        /// Built by PreParseGroupsFromOBJ in the constructor; replaced by a single "default" group
        /// when no grouping is left, or by one group per material under ByMaterial.
        /// </summary>
        private GroupHierachy hierarchy = null;
        /// <summary>
        /// Maps each GroupHierachy to the Range of positions in indices that its faces occupy.
        /// </summary>
        private Hashtable groupIndizes = null;
        /// <summary>
        /// The requested grouping; bits the file cannot satisfy are cleared at the start of
        /// LoadGeometryFromOBJ.
        /// </summary>
        private OBJSubMeshGrouping grouping = 0;
        /// <summary>
        /// Distinct usemtl names counted by the pre-parse; zero turns ByMaterial off.
        /// </summary>
        private int numOfMatsInOBJ = 0; 
        private int numOfGroupsInOBJ = 0;
        /// <summary>
        /// Its decimal separator is set to "." before parsing, so numbers with a point parse the
        /// same whatever the thread's culture.
        /// </summary>
        private NumberFormatInfo numInfo = new NumberFormatInfo();


        /// <summary>
        /// The device is checked before the path, and the file must exist here because
        /// PreParseGroupsFromOBJ reads it at once; the group count it yields later decides whether
        /// ByObjectGroup can be kept.
        /// </summary>
        internal OBJLoader(Device device, String path)
        {
            if (device == null)
            {
                throw new ArgumentNullException("Device is Null!");
            }
            this.device = device;
            this.path = Path.GetDirectoryName(path);
            this.fileName = Path.GetFileName(path);
            
            //Check if specified obj-file exists
            if (!File.Exists(path))
            {
                throw new ArgumentException("Specified OBJ-File not found");
            }

            this.hierarchy = this.PreParseGroupsFromOBJ();
            this.numOfGroupsInOBJ = this.hierarchy.GetTotalGroupCount();
            
        }

        public ExtendedMaterial[] ExtMaterials
        {
            get { return extMaterials; }
        }

        public int Subsets
        {
            get { return this.subsets; }
        }

        public GroupHierachy GroupHierarchy
        {
            get { return this.hierarchy; }
        }

        /// <summary>
        /// Copies the subset map into a new int array, so the caller cannot change the loader's
        /// list; the CopyTo into int[] works because every element added to subSet2MatIdx is a
        /// boxed int. extMaterials is null until Create has built it.
        /// </summary>
        public ExtendedMaterial[] GetExtendedMaterials(out int[] subsetToMatIndexMap)
        {
            subsetToMatIndexMap = new int[this.subSet2MatIdx.Count];
            this.subSet2MatIdx.CopyTo(0, subsetToMatIndexMap, 0, this.subSet2MatIdx.Count);
            
            return extMaterials;
        }

        /// <summary>
        /// Creates a Mesh from specified obj file
        /// </summary>
        public Mesh Create(OBJSubMeshGrouping grouping, FlipCoordinates flipCoord, FlipTextureCoordinates flipTex, FaceCreationMode faceMode, bool createNormals, bool flipNormals)
        {
            // Set before parsing because LoadGeometryFromOBJ reads this field and may clear bits
            // in it.
            this.grouping = grouping;
            
            //Parse the specified obj file
            LoadGeometryFromOBJ(flipCoord, flipNormals, flipTex, faceMode);

            //Create Mesh with given parameters
            Mesh mesh = MeshBuilder.BuildMesh(device, this.verticesSorted, this.indices, this.attributes, this.normals, this.textured );
            // These lists are not recreated after this point, so a later Create on the same loader
            // has nothing to fill.
            attributes = null;
            groupIndizes = null;
            indices = null;
            vertexCache = null;
            vertices = null;
            verticesSorted = null;
            GC.Collect(); //this is essential, because otherwise it seems as if data in SlimDX arrays is changed from garbage collector.

            //Optimizing Mesh by Direct3D-Functions
            mesh.GenerateAdjacency(0f);
            // Adjacency with epsilon 0 treats only exactly equal vertices as shared; AttributeSort
            // groups the faces by attribute id so each subset becomes one contiguous run, and
            // VertexCache reorders them for vertex reuse.
            mesh.OptimizeInPlace(MeshOptimizeFlags.AttributeSort | MeshOptimizeFlags.VertexCache);

            //Create Normals
            if (!this.normals && createNormals)
            {
                // Normals are computed only when the file had no vn lines and the caller asked for
                // them; the clone widens the vertex format with a normal, and the original mesh is
                // disposed so only the clone is returned.
                Mesh meshClone = mesh.Clone(device, mesh.CreationOptions, mesh.VertexFormat | VertexFormat.Normal);
                mesh.Dispose();
                meshClone.ComputeNormals();
                mesh = meshClone;
            }

            // extMaterials keeps the order of materials, so the values in subSet2MatIdx index into
            // it directly.
            if (materials != null && materials.Length > 0)
            {
                this.extMaterials = new ExtendedMaterial[materials.Length];
                for (int i = 0; i < this.materials.Length; i++)
                {
                    this.extMaterials[i] = new ExtendedMaterial();
                    this.extMaterials[i].MaterialD3D = this.materials[i].material;
                    this.extMaterials[i].TextureFileName = this.materials[i].texName;
                }
            }

            return mesh;
        }

        /// <summary>
        /// Parse specified obj file and owner material file
        /// </summary>
        private void LoadGeometryFromOBJ(FlipCoordinates flipCoord, bool flipNormals, FlipTextureCoordinates flipTex, FaceCreationMode faceMode)
        {
            //Multiplier to flip axis
            float offsetX = 1f;
            // Each multiplier is 1 or -1 from flipCoord; Z is additionally negated when positions
            // are read, so FlipZ cancels that negation rather than adding one.
            float offsetY = 1f;
            float offsetZ = 1f;

            //flip texture coordinates bools
            bool flipU = false;
            bool flipV = false;

            // matLibName keeps the last mtllib name, and texEnabled turns on once a non-empty one
            // is seen. newMaterialType marks that a usemtl name is held for applying;
            // newHierarchyType marks that applying it waits for the next group line.
            string matLibName = null;
            bool texEnabled = false;
            string currentMatName = null;
            bool newMaterialType = false;
            bool newHierarchyType = false;

            // Positions, normals and texture coordinates in file order; face tokens index into
            // them through ResolveIndex.
            ArrayList objPoints = new ArrayList();
            ArrayList normCords = new ArrayList();
            ArrayList texCords = new ArrayList();
            ArrayList matIndices = new ArrayList();
            // matIndices holds the material names used within the current group and is cleared at
            // each group change; currentSubsetIdx holds the global material index of each subset
            // opened in that group and is flushed into subSet2MatIdx when the group closes.
            ArrayList currentSubsetIdx = new ArrayList();
            int currentMaterialIndex = 0;
            int temp = 0;
            GroupHierachy parentGroup = null;
            GroupHierachy currentGroup = null;
            // True until the first group line that is used, which only opens a group; each later
            // one first closes the previous group.
            bool first = true;
            // Range (0, -1) is empty; endIndex grows by 3 per triangle, so it always names the
            // last index position that belongs to the current group, e.g. two triangles give (0,
            // 5).
            Range currentRange = new Range(0, -1);

            //Temporary variable
            float tx, ty, tz;
            // NaN marks that no vn or vt line was read; the values still left after the loop
            // decide the normals and textured flags.
            float nx = float.NaN;
            float ny = float.NaN;
            float nz = float.NaN;
            float u = float.NaN;
            float v = float.NaN;

            //OBJ Indeces
            int numOfMaterials = 0;
            // numOfMaterials counts the subsets of groups already closed in the combined grouping
            // and is the base for a group's subset ids; numOfSubsets is the subset id written to
            // attributes for every triangle.
            int numOfSubsets = 0;
            int index;

            //Build full string for accessing the specified obj file
            Stream stream = File.OpenRead(Path.Combine(this.path, this.fileName));
            //Create obj-file StreamReader
            StreamReader fileStream = new StreamReader(stream);

            // Reads one line ahead: cmdright and index_args hold the next line's command and
            // arguments, and cmdrighttmp says whether they are valid; the usemtl handling needs to
            // know which command follows.
            string[] index_args = null;
            string cmdright = null;
            bool cmdrighttmp = false;
            if (fileStream.Peek() != -1)
            {
                cmdright = LineParser.GetCmdAndArgs(fileStream.ReadLine(), out index_args);
                cmdrighttmp = true;
            }


            //Set x and y axis offset if specified
            if ((flipCoord & FlipCoordinates.FlipX) == FlipCoordinates.FlipX)
                offsetX = -1f;
            if ((flipCoord & FlipCoordinates.FlipY) == FlipCoordinates.FlipY)
                offsetY = -1f;
            if ((flipCoord & FlipCoordinates.FlipZ) == FlipCoordinates.FlipZ)
                offsetZ = -1f;

            //Set texture coordinates offset if specified
            if ((flipTex & FlipTextureCoordinates.FlipU) == FlipTextureCoordinates.FlipU)
                flipU = true;
            if ((flipTex & FlipTextureCoordinates.FlipV) == FlipTextureCoordinates.FlipV)
                flipV = true;

            //Set number decimal separator to points (for knowing how to parse strings)
            this.numInfo.NumberDecimalSeparator = ".";

            // ByMaterial needs at least one usemtl name and ByObjectGroup needs at least one named
            // group, so a file without them falls back to a simpler grouping.
            if ((this.grouping & OBJSubMeshGrouping.ByMaterial) == OBJSubMeshGrouping.ByMaterial && this.numOfMatsInOBJ == 0)
            {
                this.grouping &= ~OBJSubMeshGrouping.ByMaterial;
            }

            if ((this.grouping & OBJSubMeshGrouping.ByObjectGroup) == OBJSubMeshGrouping.ByObjectGroup && this.numOfGroupsInOBJ == 0)
            {
                this.grouping &= ~OBJSubMeshGrouping.ByObjectGroup;
            }

            // With no grouping left, all faces go into one "default" group with subset 0 that
            // replaces the pre-parsed tree; numOfSubsets stays 0, so every triangle gets attribute
            // 0.
            if (this.grouping == 0)
            {
                parentGroup = new GroupHierachy("default");
                parentGroup.SubsetIndex = 0;
                hierarchy = new GroupHierachy();
                hierarchy.AddGroup(parentGroup);
            }

            // Only the initial capacity depends on the group count.
            if (numOfGroupsInOBJ == 0)
            {
                groupIndizes = new Hashtable(1);
            }
            else
            {
                groupIndizes = new Hashtable(hierarchy.GetTotalGroupCount());
            }

            //Parse obj file for vertex specification, normals and texture coordinates
            while (cmdrighttmp)
            {
                // The current line is taken out before the next is read, so while it is handled
                // cmdright already describes the following line.
                string p = cmdright;
                string[] c = index_args;

                cmdrighttmp = false;

                if (fileStream.Peek() != -1)
                {
                    cmdright = LineParser.GetCmdAndArgs(fileStream.ReadLine(), out index_args);
                    cmdrighttmp = true;
                }


                // After a usemtl, lines that are none of g, v, vt, vn, f, usemtl or mtllib are
                // read and discarded until one of these appears, so cmdright shows what follows
                // the material. If it is a group line, the material is held and applied by the
                // group case once the new group is open.
                if (p == "usemtl")
                {
                    bool lineRead = cmdrighttmp;
                    while (cmdrighttmp && (cmdright != "g") && (cmdright != "v") && (cmdright != "vt") && (cmdright != "vn") && (cmdright != "f") && (cmdright != "usemtl")&&(cmdright != "mtllib"))
                    {
                        if (fileStream.Peek() != -1)
                        {
                            cmdright = LineParser.GetCmdAndArgs(fileStream.ReadLine(), out index_args);
                            cmdrighttmp = true;
                        }
                        else
                        {
                            cmdrighttmp = false;
                        }
                    }

                    // Restoring the earlier flag keeps the loop running when the skipping reached
                    // the end of the file, so the last line read is still handled as the next
                    // command.
                    cmdrighttmp = lineRead;

                    if (cmdright == "g")
                    {
                        newHierarchyType = true;
                    }
                }

                switch (p)
                {
                    case "#":
                        break;

                    case "g":
                        // Empty group lines and "default" are skipped exactly as in the pre-parse,
                        // so both passes agree on which groups exist.
                        if (c.Length == 0 || c.Length == 1 && c[0] == "default")
                        {
                            break;
                        }
                        // Without ByObjectGroup, group lines change neither subsets nor ranges.
                        if ((this.grouping & OBJSubMeshGrouping.ByObjectGroup) != OBJSubMeshGrouping.ByObjectGroup)
                        {
                            break;
                        }
                           
                        if (first)
                        {
                            first = false;
                            parentGroup = this.hierarchy.GetGroupByFullName(c);
                        }
                        else
                        {
                            // Closes the previous group. With ByObjectGroup alone each group is
                            // one subset, numbered in closing order, drawing with the material of
                            // the last usemtl seen; its triangles already carry that number
                            // because the increment happens only here.
                            currentGroup = parentGroup;
                            if (grouping == OBJSubMeshGrouping.ByObjectGroup)
                            {
                                currentGroup.SubsetIndex = numOfSubsets;
                                subSet2MatIdx.Add(currentMaterialIndex);
                                numOfSubsets++;
                            }
                            else
                            {
                                // Under any other grouping that includes groups, the group's
                                // subsets were opened by usemtl lines; their materials are
                                // appended in order and numOfMaterials moves past them, so the
                                // next group's subset ids start after them.
                                for (int i = 0; i < currentSubsetIdx.Count; i++)
                                {
                                    subSet2MatIdx.Add(currentSubsetIdx[i]);
                                }
                                numOfMaterials += currentSubsetIdx.Count;

                                //Add new material (in obj file) mapping
                                matIndices.Clear();
                                currentSubsetIdx.Clear();
                            }
                            // Stores the closed group's range, replacing any earlier range stored
                            // for the same group object; e.g. a closed range (0, 5) starts the
                            // next as (6, 5), empty until a triangle raises endIndex to 8.
                            groupIndizes[currentGroup] = currentRange;
                            currentRange = new Range(currentRange.endIndex + 1, currentRange.endIndex);

                            parentGroup = this.hierarchy.GetGroupByFullName(c);
                        }

                        //A material announced right before this group is applied to the new group
                        if (newHierarchyType)
                        {
                            // Reaching the usemtl case with c still holding the group's arguments
                            // is harmless, because newMaterialType keeps currentMatName from being
                            // replaced by a group name.
                            newHierarchyType = false;
                            goto case "usemtl";
                        }
                        break;

                    case "v":

                        //save vertices
                        tx = float.Parse(c[0], numInfo) * offsetX;
                        ty = float.Parse(c[1], numInfo) * offsetY;
                        tz = -float.Parse(c[2], numInfo) * offsetZ;
                        objPoints.Add(new Vector3((float)tx, (float)ty, (float)tz));
                        break;

                    case "vn":

                        //save normals
                        if (!flipNormals)
                        {
                            // Without flipNormals only Z is negated, as for positions; with it X
                            // and Y are negated instead, which is the full negation of the
                            // unflipped normal. The axis multipliers apply in both cases.
                            nx = (float)float.Parse(c[0], numInfo);
                            ny = (float)float.Parse(c[1], numInfo);
                            nz = (float)-float.Parse(c[2], numInfo);
                        }
                        else
                        {
                            nx = (float)-float.Parse(c[0], numInfo);
                            ny = (float)-float.Parse(c[1], numInfo);
                            nz = (float)float.Parse(c[2], numInfo);
                        }
                        normCords.Add(new Vector3((float)nx * offsetX, (float)ny * offsetY, (float)nz * offsetZ));
                        break;

                    case "vt":
                        //save uv coordinates
                        u = (float)float.Parse(c[0], numInfo);
                        // V is always stored as 1 - v, so FlipV restores the file value, while
                        // FlipU maps u to 1 - u; e.g. vt 0.25 0.75 gives (0.25, 0.25), or (0.75,
                        // 0.25) with FlipU.
                        v = 1f - (float)float.Parse(c[1], numInfo);

                        if (flipU)
                        {
                            u = 1f - u;
                        }
                        if (flipV)
                        {
                            v = 1f - v;
                        }
                        texCords.Add(new Vector2((float)u, (float)v));
                        break;

                    case "f":
                        Vertex vertex = new Vertex();
                        List<uint> face = new List<uint>();
                        // Faces with fewer than three corners make no triangle and are dropped.
                        if (c.Length <= 2) 
                            break;

                        for (int i = 0; i < c.Length; i++)
                        {
                            // A corner token is "p", "p/t", "p//n" or "p/t/n"; an empty middle
                            // field skips the texture coordinates.
                            string[] o = c[i].Split('/');
                            // The position index is also the vertexCache key, so a corner is
                            // compared only with vertices built from the same position.
                            int hash = ResolveIndex(o[0], objPoints.Count);

                            //copy current position index from loaded array
                            vertex.pos = ((Vector3)objPoints[hash]);

                            //copy texture coordinates from loaded array
                            if (o.Length > 1)
                            {
                                if (o[1] != "")
                                {
                                    temp = ResolveIndex(o[1], texCords.Count);
                                    vertex.tex = ((Vector2)texCords[temp]);
                                }
                            }

                            //copy normal coordinates from loaded array
                            if (o.Length > 2)
                            {
                                if (o[2] != "")
                                {
                                    temp = ResolveIndex(o[2], normCords.Count);
                                    vertex.normal = ((Vector3)normCords[temp]);
                                }
                            }

                            // The face keeps mesh-wide vertex indices: an existing identical
                            // vertex is reused, otherwise a new one is appended.
                            face.Add((uint)AddVertex(hash, vertex));
                        }

                        // An n-corner face becomes a fan of n - 2 triangles around corner 0.
                        // CounterClockwise emits (0, i+2, i+1), reversing the file order; the
                        // other mode emits (i+1, i+2, 0). For quad a b c d that gives (a, c, b),
                        // (a, d, c) or (b, c, a), (c, d, a). Each triangle gets the current subset
                        // id and extends the group's range by 3.
                        if (faceMode == FaceCreationMode.CounterClockwise)
                        {
                            //Create cw triangle fans for this face
                            for (int i = 0; i < c.Length - 2; i++)
                            {
                                indices.Add(face[0]);
                                indices.Add(face[2 + i]);
                                indices.Add(face[1 + i]);
                                attributes.Add(numOfSubsets);
                                currentRange.endIndex += 3;
                            }
                        }
                        else //if face mode = ClockWise
                        {
                            //Create cw triangle fans for this face
                            for (int i = 0; i < c.Length - 2; i++)
                            {
                                indices.Add(face[1 + i]);
                                indices.Add(face[2 + i]);
                                indices.Add(face[0]);
                                attributes.Add(numOfSubsets);
                                currentRange.endIndex += 3;
                            }
                        }
                        break;

                    case "mtllib":

                        //save material library
                        matLibName = c[0];

                        // An mtllib without a name leaves texEnabled as it was, so no library load
                        // depends on it.
                        if (matLibName == null || matLibName == "")
                        {
                            break;
                        }
                        texEnabled = true;

                        break;

                    case "usemtl":

                        // With no grouping, usemtl lines are ignored and the whole mesh uses one
                        // default material.
                        if (this.grouping != 0)
                        {
                            //get name of material
                            if (!newMaterialType)
                            {
                                // A new name is taken only when none is held; when this case is
                                // reached from the group case, the held name is applied instead of
                                // c[0].
                                currentMatName = c[0];
                                newMaterialType = true;
                            }

                            //Without a current group the material is applied when the next group starts
                            if (parentGroup == null && this.grouping != OBJSubMeshGrouping.ByObjectGroup && this.grouping != OBJSubMeshGrouping.ByMaterial)
                            {
                                newHierarchyType = true;
                            }
                            
                            //If an undefined material is wanted dont set up a certain material group (default material)
                            
                            if (!(newHierarchyType && this.grouping != OBJSubMeshGrouping.ByMaterial))
                            {
                                bool contains = false;
                                // ByObjectGroup only tracks the global material index, which is
                                // recorded when the group closes.
                                if (grouping == OBJSubMeshGrouping.ByObjectGroup)
                                {
                                    if (matList.Contains(currentMatName))
                                    {
                                        currentMaterialIndex = matList.IndexOf(currentMatName);
                                    }
                                    else
                                    {
                                        currentMaterialIndex = matList.Add(currentMatName);
                                    }
                                }
                                else if (this.grouping == OBJSubMeshGrouping.ByMaterial)
                                {
                                    // ByMaterial uses the material index as the subset id, so all
                                    // faces with one material share a subset wherever they lie in
                                    // the file; a material's first use appends its mapping,
                                    // keeping subSet2MatIdx[i] equal to i.
                                    if (matList.Contains(currentMatName))
                                    {
                                        numOfSubsets = matList.IndexOf(currentMatName);
                                    }
                                    else
                                    {
                                        numOfSubsets = matList.Add(currentMatName);
                                        //Add mapping entry for submesh to materialIndex;
                                        subSet2MatIdx.Add(numOfSubsets);
                                    }
                                }
                                else
                                { 

                                    // Combined grouping: currentMaterialIndex is the global
                                    // material index, while index is the material's position among
                                    // those used in the current group.
                                    if (matList.Contains(currentMatName))
                                    {
                                        currentMaterialIndex = matList.IndexOf(currentMatName);
                                    }
                                    else
                                    {
                                        currentMaterialIndex = matList.Add(currentMatName);
                                    }
                                    if (matIndices.Contains(currentMatName))
                                    {
                                        index = matIndices.IndexOf(currentMatName);
                                        contains = true;
                                    }
                                    else
                                    {
                                        index = matIndices.Add(currentMatName);
                                    }

                                    // The first material of a group gives the group itself subset
                                    // numOfMaterials + index, e.g. subset 2 when two subsets were
                                    // closed before.
                                    if (parentGroup.SubsetIndex == -1 && !parentGroup.ArtfObject)
                                    {
                                        numOfSubsets = numOfMaterials + index;
                                        parentGroup.SubsetIndex = numOfSubsets;
                                        currentSubsetIdx.Add(currentMaterialIndex);
                                    }
                                    else
                                    {
                                        // A second material splits the group: its existing subset
                                        // moves to a new child with suffix "_1", and the group
                                        // gets SubsetIndex -1 and ArtfObject so this happens once.
                                        // Each material new to the group adds a child "_N" (N =
                                        // child count + 1); e.g. box using A then B with
                                        // numOfMaterials 0 gives box_1 subset 0 and box_2 subset
                                        // 1.
                                        if (!parentGroup.ArtfObject)
                                        {
                                            int index2 = parentGroup.SubsetIndex;
                                            GroupHierachy newChildGroup = new GroupHierachy(parentGroup.GroupName + "_1");
                                            parentGroup.AddGroup(newChildGroup);
                                            newChildGroup.SubsetIndex = index2;
                                            parentGroup.SubsetIndex = -1;
                                            parentGroup.ArtfObject = true;
                                        }
                                        numOfSubsets = numOfMaterials + index;
                                        if (!contains)
                                        {
                                            GroupHierachy childGroup = new GroupHierachy(parentGroup.GroupName + "_" + (parentGroup.ChildGroupCount + 1));
                                            childGroup.SubsetIndex = numOfSubsets;
                                            parentGroup.AddGroup(childGroup);
                                            currentSubsetIdx.Add(currentMaterialIndex);
                                        }
                                    }
                                }

                                // Clears the held name so the next usemtl reads its own.
                                newMaterialType = false;
                            }
                        }
                        break;
                }
            }

            // Closes the last group as the group case does: under ByObjectGroup it takes the
            // current subset id, and its range is stored.
            if (parentGroup != null)
            {
                if (grouping == OBJSubMeshGrouping.ByObjectGroup)
                {
                    parentGroup.SubsetIndex = numOfSubsets;
                }
                groupIndizes[parentGroup] = currentRange;
            }

            // Completes the subset map: ByObjectGroup adds the last group's material, ByMaterial
            // replaces the tree with one group per material named after it with subset i, the
            // combined grouping flushes the last group's subsets, and no grouping maps subset 0 to
            // material 0.
            if (grouping == OBJSubMeshGrouping.ByObjectGroup)
            {
                this.subSet2MatIdx.Add(currentMaterialIndex);
            }
            else if (grouping == OBJSubMeshGrouping.ByMaterial)
            {
                this.hierarchy = new GroupHierachy();
                for (int i = 0; i < matList.Count; i++)
                {
                    GroupHierachy matGrp = new GroupHierachy((string)matList[i]);
                    matGrp.SubsetIndex = i;
                    hierarchy.AddGroup(matGrp);
                }
            }
            else if (this.grouping == OBJSubMeshGrouping.ByObjectsAndMaterial)
            {
                for (int i = 0; i < currentSubsetIdx.Count; i++)
                {
                    this.subSet2MatIdx.Add(currentSubsetIdx[i]);
                }
            }
            else
            {
                this.subSet2MatIdx.Add(0);
            }

            //Close the OBJ-File StreamReader
            fileStream.Close();
            stream.Close();

            //Loading of Material Libraries with Materials
            if (texEnabled)
            {
                // With a library named, the subset count is the map length; a missing MTL file
                // falls back to one grey default per used material name, and no grouping uses a
                // single default material.
                this.subsets = subSet2MatIdx.Count;
                if (this.grouping != 0)
                {
                    if (!this.LoadMaterialsFromMTL(Path.Combine(this.path, matLibName)))
                    {
                        this.CreateDefaultMaterials(matList.Count);
                    }
                }
                else 
                {
                    this.CreateDefaultMaterials(1);
                }
            }
            else if ((this.grouping != 0) && (numOfMatsInOBJ > 0))
            {
                // Without a library but with usemtl names, ByMaterial counts one subset per
                // material and other groupings count map entries; every material gets a grey
                // default.
                if (this.grouping == OBJSubMeshGrouping.ByMaterial)
                {
                    this.subsets = matList.Count;
                }
                else
                {
                    this.subsets = subSet2MatIdx.Count;
                }
                this.CreateDefaultMaterials(matList.Count);
            }
            else
            {
                // Otherwise the mesh is one subset drawn with one default material.
                this.subsets = 1;
                this.CreateDefaultMaterials(1);
                this.subSet2MatIdx.Add(0);
            }

            // The flags show whether any vn or vt line occurred, not whether faces referenced
            // them.
            if ((!float.IsNaN(nx)) && (!float.IsNaN(ny)) && (!float.IsNaN(nz)))
            {
                this.normals = true;
            }

            if ((!float.IsNaN(u)) && (!float.IsNaN(v)))
            {
                this.textured = true;
            }

            // Each entry's index was vertices.Count when it was added, so placing entries by index
            // fills every slot exactly once in creation order.
            this.verticesSorted = new Vertex[vertices.Count];

            for (int i = 0; i < vertices.Count; i++)
            {
                this.verticesSorted[((VertexEntry)vertices[i]).index] = ((VertexEntry)vertices[i]).vertex;
            }
        }


        /// <summary>
        /// Loads the materials inside the specified mtl-file-path
        /// </summary>
        private bool LoadMaterialsFromMTL(string fileName)
        {
            string[] args;
            // A missing library logs a warning and returns false, and the caller then creates
            // default materials.
            if (!File.Exists(fileName))
            {
                VLog.Warning("OBJ Import",
                    string.Format("Can´t import material because specified MTL file {0} not found!", fileName));
                return false;
            }

            Stream activeStream = File.OpenRead(fileName);
            StreamReader materialStream = new StreamReader(activeStream);


            //Temporary variable
            float aRED, aGREEN, aBLUE;

            //Set number decimal separator to points (for knowing how to parse strings)
            numInfo.NumberDecimalSeparator = ".";

            int matIndex = 0;

            // One material per name in matList, in the same order, so material indices from the
            // OBJ pass address this array; materials the library never defines keep black colours
            // with a white diffuse.
            materials = new MaterialEx[matList.Count];
            for (int i = 0; i < matList.Count; i++)
            {
                this.materials[i].material.Emissive = (Color4)Color.Black;
                this.materials[i].material.Ambient = (Color4)Color.Black;
                this.materials[i].material.Specular = (Color4)Color.Black;
                this.materials[i].material.Diffuse = (Color4)Color.White;
            }
            //Parse specified mtl file for material definitions
            while (materialStream.Peek() != -1)
            {
                string p = LineParser.GetCmdAndArgs(materialStream.ReadLine(), out args);

                // newmtl selects a material by name; names the OBJ file never used give -1, so
                // their lines are skipped. matIndex starts at 0, so lines before the first newmtl
                // apply to material 0.
                if (p == "newmtl")
                {
                    string mname = args[0];
                    matIndex = -1;

                    if (matList.Contains(mname))
                    {
                        matIndex = matList.IndexOf(mname);
                    }
                }

                if (matIndex != -1)
                {
                    string c = p;
                    String[] a = args;
                    switch (c)
                    {
                        case "#":
                            //This is a comment -> do nothing
                            break;

                        case "Ka":

                            //Load material ambient color
                            aRED = float.Parse(a[0], numInfo);
                            aGREEN = float.Parse(a[1], numInfo);
                            aBLUE = float.Parse(a[2], numInfo);

                            this.materials[matIndex].material.Ambient = new Color4(aRED, aGREEN, aBLUE);
                            break;

                        case "Kd":

                            //Load material diffuse color
                            aRED = float.Parse(a[0], numInfo);
                            aGREEN = float.Parse(a[1], numInfo);
                            aBLUE = float.Parse(a[2], numInfo);
                            
                            // The current alpha is kept, so a d or Tr line read before Kd is not
                            // lost.
                            float alpha = this.materials[matIndex].material.Diffuse.Alpha;
                            this.materials[matIndex].material.Diffuse = new Color4(alpha, aRED, aGREEN, aBLUE);
                            break;

                        case "Ks":

                            //Load material specular color
                            aRED = float.Parse(a[0], numInfo);
                            aGREEN = float.Parse(a[1], numInfo);
                            aBLUE = float.Parse(a[2], numInfo);

                            this.materials[matIndex].material.Specular = new Color4(aRED, aGREEN, aBLUE);
                            break;

                        case "Ke":

                            //Load material emissive color
                            aRED = float.Parse(a[0], numInfo);
                            aGREEN = float.Parse(a[1], numInfo);
                            aBLUE = float.Parse(a[2], numInfo);

                            this.materials[matIndex].material.Emissive = new Color4(aRED, aGREEN, aBLUE);
                            break;

                        case "Ns":

                            //Load material power
                            this.materials[matIndex].material.Power = float.Parse(a[0], numInfo);
                            break;

                        case "d":
                        case "Tf":
                        case "Tr":
                            //Load material transparency
                            Color4 diff = this.materials[matIndex].material.Diffuse;
                            // d, Tf and Tr all set the diffuse alpha from their first value and
                            // keep its colour; e.g. Tr 0.25 gives alpha 0.75.
                            float alpha1 = float.Parse(a[0], numInfo);
                            //Tr is the transparency (0 = opaque), so the alpha is 1 - Tr
                            if (c == "Tr")
                            {
                                alpha1 = 1f - alpha1;
                            }

                            this.materials[matIndex].material.Diffuse = new Color4(alpha1, diff.Red, diff.Green, diff.Blue);

                            break;

                        case "map_Kd":

                            //load texture name and create full file name
                            this.materials[matIndex].texName = this.path + "\\" + a[0];
                            // The texture name is stored as the OBJ folder joined to the name
                            // given in the library.
                            Color4 diff1 = this.materials[matIndex].material.Diffuse;
                            // A pure black diffuse is replaced by white with its alpha kept, so a
                            // textured material does not end up with a zero diffuse colour.
                            if (diff1.Red == 0f && diff1.Green == 0f && diff1.Blue == 0f)
                            {
                                this.materials[matIndex].material.Diffuse = new Color4(diff1.Alpha, 1f, 1f, 1f);
                            }

                            break;
                    }
                }
            }
            //Close the MTL-File StreamReader
            materialStream.Close();
            activeStream.Close();

            return true;
        }

        /// <summary>
        /// Grey materials with no texture and power 30, used when no library is named, it is
        /// missing, or grouping is off.
        /// </summary>
        private void CreateDefaultMaterials( int count )
        {
            this.materials = new MaterialEx[count];

            for (int i = 0; i < count; i++)
            {
                this.materials[i].texName = null;
                this.materials[i].material.Diffuse = new Color4(Color.DarkGray);
                this.materials[i].material.Ambient = new Color4(Color.Gray);
                this.materials[i].material.Emissive = new Color4(Color.Black);
                this.materials[i].material.Specular = new Color4(Color.DarkGray);
                this.materials[i].material.Power = 30.0F;
            }
        }

        private GroupHierachy PreParseGroupsFromOBJ()
        {
            //Build full string for accessing the specified obj file
            Stream objFile = File.OpenRead(Path.Combine(this.path, this.fileName));

            StreamReader objStream = new StreamReader(objFile);
            
            string[] args;
            string cmd;

            // groups holds the distinct argument lists of group lines in first-seen order;
            // groupCount later counts, for each name, the distinct lists that contain it;
            // matIndizes holds the distinct usemtl names.
            ArrayList groups = new ArrayList();
            Hashtable groupCount = new Hashtable();
            String[] a = null;
            ArrayList matIndizes = new ArrayList();

            while (objStream.Peek() != -1)
            {
                cmd = LineParser.GetCmdAndArgs(objStream.ReadLine(), out args);

                if (cmd == "g")
                {
                    // The same lines are skipped as in LoadGeometryFromOBJ, so both passes agree
                    // on which groups exist.
                    if (args.Length == 0 || (args.Length == 1 && args[0] == "default"))
                    {
                        continue;
                    }
                    bool known = false;
                    for (int i = 0; i < groups.Count && !known; i++)
                    {
                        known = string.Join("\u0001", (String[])groups[i]) == string.Join("\u0001", args);
                    }
                    if (!known)
                    {
                        groups.Add(args);
                    }
                }
                else if (cmd == "usemtl" && !matIndizes.Contains(args[0]))
                {
                    // Only the count of distinct names is kept, in numOfMatsInOBJ.
                    matIndizes.Add(args[0]);
                }
            }
            numOfMatsInOBJ = matIndizes.Count;
            //Close the OBJ-File StreamReader
            objStream.Close();
            //Close the OBJ-File FileStream
            objFile.Close();

            //Count total number of subgroups (group name occurences) 
            for (int i = 0; i < groups.Count; i++)
            {
                // A name appearing in several distinct lists is counted once per list.
                a = (String[])groups[i];
                for (int j = 0; j < a.Length; j++)
                {
                    if (groupCount.ContainsKey(a[j]))
                    {
                        groupCount[a[j]] = (int)groupCount[a[j]] + 1;
                    }
                    else
                    {
                        groupCount.Add(a[j], 1);
                    }
                }
            }

            // Builds the tree bottom up. Names found in exactly one list are leaves first, each
            // given a parent by GetRootName and attached to an existing parent of that name or a
            // new one; processed names get count 0, and each later round takes the created parents
            // with the smallest positive count. E.g. "g body arm" and "g body leg" give body 2,
            // arm 1, leg 1: arm and leg go under a new body; then body is a leaf, GetRootName
            // finds only zero counts and returns "", and body goes under the returned root.
            ArrayList roots = new ArrayList(groupCount.Count);
            ArrayList nameHolder = new ArrayList(groupCount.Count);
            ArrayList totalGroups = new ArrayList(groupCount.Count);
            ArrayList currentLeaves = new ArrayList(groupCount.Count);

            IDictionaryEnumerator it = groupCount.GetEnumerator();
            GroupHierachy ret = new GroupHierachy();
            string rootName;
            while (it.MoveNext())
            {
                if ((int)it.Value == 1)
                {
                    GroupHierachy currentLeaf = new GroupHierachy((string)it.Key);
                    currentLeaves.Add(currentLeaf);
                    rootName = GetRootName(groups, groupCount, (string)it.Key);
                    roots.Add(rootName);
                }
            }
            while (currentLeaves.Count > 0)
            {
                for (int i = 0; i < currentLeaves.Count; i++)
                {
                    rootName = (string)roots[i];

                    //If a group with the leaf parent name already exists -> add leaf to it
                    if (nameHolder.Contains(rootName))
                    {
                        for (int j = 0; j < totalGroups.Count; j++)
                        {
                            if (((GroupHierachy)totalGroups[j]).GroupName == rootName)
                            {
                                ((GroupHierachy)totalGroups[j]).AddGroup((GroupHierachy)currentLeaves[i]);
                            }
                        }
                    }
                    else
                    {   // create new parent group
                        // An empty root name means the leaf has no parent, so no group is created
                        // for it.
                        if (rootName != "" )
                        {
                            GroupHierachy root = new GroupHierachy(rootName);
                            root.AddGroup((GroupHierachy)currentLeaves[i]);
                            totalGroups.Add(root);
                            nameHolder.Add(rootName);
                        }
                    }
                }
                for (int i = 0; i < currentLeaves.Count; i++)
                {
                    // Leaves still without a Root are attached directly to the returned group.
                    if (((GroupHierachy)currentLeaves[i]).Root == null)
                    {
                        ret.AddGroup((GroupHierachy)currentLeaves[i]);
                    }
                    // A zero count marks the name as processed; GetRootName and the minimum search
                    // ignore zero.
                    groupCount[((GroupHierachy)currentLeaves[i]).GroupName] = 0;
                }
                int min = int.MaxValue;
                it = groupCount.GetEnumerator();
                while (it.MoveNext())
                {
                    if ((int)it.Value < min && (int)it.Value > 0)
                    {
                        min = (int)it.Value;
                    }
                }
                currentLeaves.Clear();
                roots.Clear();

                // Only parent groups created in earlier rounds are candidates, so the loop ends
                // when no positive count remains or none of those groups holds the minimum.
                if (min < int.MaxValue)
                {
                    for (int i = 0; i < totalGroups.Count; i++)
                    {
                        GroupHierachy currentGroup = (GroupHierachy)totalGroups[i];
                        if ((int)groupCount[currentGroup.GroupName] == min)
                        {
                            currentLeaves.Add(currentGroup);
                            rootName = GetRootName(groups, groupCount, currentGroup.GroupName);
                            roots.Add(rootName);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The candidate parents are all other names in multi-name lists that contain leafName; the
        /// one with the smallest positive count wins, the earliest on ties, and "" is returned when
        /// none has a positive count. E.g. with body at 2, leaf "arm" in (body arm) returns "body".
        /// </summary>
        private string GetRootName(ArrayList groups, Hashtable gCount, string leafName)
        {
            string ret = "";
            ArrayList currentParents = new ArrayList(gCount.Count);
            bool isParent;
            String[] currentGroup;

            for (int i = 0; i < groups.Count; i++)
            {
                isParent = false;
                currentGroup = (String[])groups[i];
                if (currentGroup.Length > 1)
                {
                    for (int j = 0; j < currentGroup.Length; j++)
                    {
                        if (currentGroup[j] == leafName)
                        {
                            isParent = true;
                            // Setting j to the length ends the inner loop once the leaf is found.
                            j = currentGroup.Length;
                        }
                    }
                }
                if (isParent)
                {
                    for (int j = 0; j < currentGroup.Length; j++)
                    {
                        if (currentGroup[j] != leafName)
                        {
                            if (!currentParents.Contains(currentGroup[j]))
                            {
                                currentParents.Add(currentGroup[j]);
                            }
                        }
                    }
                }
            }
            int min = int.MaxValue;
            int val = 0;
            for (int i = 0; i < currentParents.Count; i++)
            {
                val = (int)gCount[currentParents[i]];
                if (val > 0 && val < min)
                {
                    min = val;
                    ret = (string)currentParents[i];
                }
            }
            return ret;
        }

        /// <summary>
        /// Positive tokens are 1-based and become 0-based; negative tokens count back from the end
        /// of the list parsed so far, e.g. "3" gives 2 and "-1" with 10 positions gives 9.
        /// </summary>
        private int ResolveIndex(string token, int count)
        {
            int idx = int.Parse(token, numInfo);
            return idx < 0 ? count + idx : idx - 1;
        }

        /// <summary>
        /// Returns the index of a vertex equal to the given one, creating it if needed; the cache
        /// bucket for the position index holds every distinct vertex built from that position.
        /// </summary>
        private int AddVertex( int hash, Vertex vertex)
        {
            int index = 0;
            bool found = false;

            if (vertexCache.ContainsKey(hash))
            {
                ArrayList entries = (ArrayList)vertexCache[hash];
                int iCount=entries.Count;
                for (int i = 0; i < iCount; i++)
                {
                    // E.g. corners "5/1/1" and "5/2/1" share key 4 but differ in texture
                    // coordinates, so bucket 4 ends up with two entries.
                    if (vertex.Equals( ((VertexEntry)entries[i]).vertex))
                    {
                        found = true;
                        index = ((VertexEntry)entries[i]).index;
                        break;
                    }
                }

                // Vertex was not found in the list. Create a new entry, both within the cache
                // and the vertices 
                if (!found)
                {
                    // Using vertices.Count as the new index keeps each index equal to its list
                    // position, which verticesSorted relies on.
                    index = vertices.Count;

                    VertexEntry newEntry = new VertexEntry(vertex, index);

                    vertices.Add(newEntry);
                    entries.Add(newEntry);
                    found = true;
                }
            }
            
            // No bucket exists yet for this position, so the vertex is new and starts its own
            // bucket.
            if (!found)
            {
                index = vertices.Count;

                // Add this to the hash list
                VertexEntry newEntry = new VertexEntry(vertex, index);

                vertices.Add(newEntry);

                ArrayList Newentries = new ArrayList();
                Newentries.Add(newEntry);
                vertexCache.Add(hash, Newentries);
            }

            return index;
        }

    }
}
