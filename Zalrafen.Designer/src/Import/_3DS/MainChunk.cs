/*
 * Represents the root of a parsed 3DS chunk tree and answers the loader's queries against it.
 * ReadData parses every nested chunk, and each one attaches itself to its parent's subchunk list
 * during Init, so after reading, the tree is walked through GetSubChunks. Two cursors keep state
 * between calls. The mesh chunk, its cached subchunks and objectIndex serve GetNextObjectData,
 * GetMeshMatrix and HasGeometry. The keyframe chunk, its subchunks and nodeIndex serve
 * GetNextHierarchyData. Each Next method resumes after the last item it returned, so a full pass
 * needs repeated calls on one instance and cannot be restarted.
 */
using System;
using System.Collections;
using System.IO;

using SlimDX;
using SlimDX.Direct3D9;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Import._3DS
{
    /// <summary>
    /// MAIN3DS (4D4D) 
    /// Description: Main Chunk, contains the rest. 
    /// Subchunks of MAIN3DS: M3DVERSION (0x0002), MDATA (0x3D3D) and KFDATA (0xB000)
    /// </summary>
    [Chunk(0x4D4D)]
    public class MainChunk : ChunkBase
    {
        /// <summary>
        /// Holds the last-read object-index of the current mesh-chunk.
        /// a mesh-chunk contains NamedObject-Chunks as subChunks.
        /// </summary>
        private int objectIndex;
        /// <summary>
        /// Holds the currently-read mesh-chunk.
        /// </summary>
        private MeshChunk currentMesh;
        /// <summary>
        /// Holds the subchunks of the current mesh-chunk.
        /// </summary>
        private ChunkBase[] meshSubchunks;

        /// <summary>
        /// Holds the last-read node-index of the hierachy-structure.
        /// </summary>
        private int nodeIndex;
        /// <summary>
        /// Holds the hierarchy-main-chunk (chunk-id 0xb000).
        /// </summary>
        private KfDataChunk currentKfData;
        /// <summary>
        /// Holds the subchunks of the hierarchy Main-chunk
        /// </summary>
        private ChunkBase[] kfDataSubchunks;

        /// <summary>
        /// ctor
        /// </summary>
        public MainChunk()
        {
        }

        /// <summary>
        /// Implements ChunkBase.ReadData().
        /// </summary>
        /// <param name="bin"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        protected override int ReadData(BinaryReader bin, int length)
        {
            // The whole payload is a sequence of subchunks. ContinueSubChunks reads them until
            // length bytes are used and returns length, so this chunk stores no data of its own.
            return ContinueSubChunks(bin, length);
        }

        /// <summary>
        /// Reads all materials from material-chunks and returns a list
        /// containing all material-names at the same indices as the
        /// extended materials. aquires texture path to additionally load textures.
        /// </summary>
        /// <param name="matList"></param>
        /// <returns>list of materialnames</returns>
        internal ArrayList GetMaterials(out ArrayList matList, string localTexPath)
        {
            // matList and the returned name list are filled side by side. Both stay empty when
            // there is no mesh chunk or when it holds no material entries.
            matList = new ArrayList();
            ArrayList matNames = new ArrayList();

            ChunkBase[] chunks = GetSubChunks();
            if (chunks != null && chunks.Length > 0)
            {
                MeshChunk mesh = null;

                int count = chunks.Length;

                // Only the first MeshChunk among the direct subchunks is searched; material
                // entries anywhere else are not read.
                for (int i = 0; i < count; i++)
                    if (chunks[i] is MeshChunk)
                    {
                        mesh = (MeshChunk)chunks[i];
                        break;
                    }

                if (mesh != null)
                {
                    chunks = mesh.GetSubChunks();

                    if (chunks != null && chunks.Length > 0)
                    {
                        count = chunks.Length;
                        for (int i = 0; i < count; i++)
                        {
                            if (chunks[i] is MatEntryChunk)
                            {
                                MatEntryChunk entry = (MatEntryChunk)chunks[i];
                                string name = null;
                                // localTexPath is handed to the entry unchanged. An entry whose
                                // name comes back null is dropped together with its material.
                                ExtendedMaterial ext = entry.GetMaterial(out name, localTexPath);

                                if (name != null)
                                {
                                    // A repeated name is listed only once, yet its material is
                                    // still appended below. Positions in the two lists therefore
                                    // match only while names are distinct, and the loader looks
                                    // materials up by IndexOf on the name list.
                                    if (matNames.Contains(name) == false)
                                    {
                                        matNames.Add(name);
                                    }

                                    matList.Add(ext);
                                }
                            }
                        }
                    }
                }
            }

            return matNames;
        }

        /// <summary>
        /// Iterates through all subchunk of type O (namedObject) (0x4000).
        /// </summary>
        /// <returns></returns>
        internal bool GetNextObjectData(out bool moreObjects, out Vector3[] points, out Face3DS[] faces,
            out Vector2[] uvs, out Matrix meshMatrix, out string objectName, out string materialName)
        {
            // All outputs get defaults first, so a false return still leaves them defined: null
            // arrays and names, identity matrix and no more objects.
            moreObjects = false;
            points = null;
            faces = null;
            uvs = null;
            objectName = null;
            materialName = null;
            meshMatrix = MatrixEx.Identity;

            // The mesh chunk is located lazily on the first call and then reused by this method,
            // GetMeshMatrix and HasGeometry.
            if (currentMesh == null)
            {
                SearchMeshChunk();
            }

            if (currentMesh != null)
            {
                // The subchunk array is fetched only once. If GetMeshMatrix or HasGeometry cached
                // it first, objectIndex is not reset here and keeps its field value, which is 0
                // until this method advances it.
                if (meshSubchunks == null)
                {
                    meshSubchunks = currentMesh.GetSubChunks();
                    objectIndex = 0;
                }

                if (meshSubchunks != null && meshSubchunks.Length > 0)
                {
                    NamedObjectChunk obj = null;

                    int count = meshSubchunks.Length;

                    // The scan resumes at objectIndex, skips other subchunk types and stops at the
                    // next NamedObjectChunk; objectIndex then points just past it. Example:
                    // subchunks [material, object A, object B] give A with objectIndex 2, then B
                    // with objectIndex 3.
                    for (int i = objectIndex; i < count; i++)
                        if (meshSubchunks[i] is NamedObjectChunk)
                        {
                            obj = (NamedObjectChunk)meshSubchunks[i];
                            objectIndex = i + 1;
                            break;
                        }

                    if (obj != null)
                    {
                        objectName = obj.Name;
                        obj.GetObjectData(out points, out faces, out uvs,
                            out meshMatrix, out materialName);

                        // moreObjects only says that subchunks remain after this one, not that
                        // they are objects. A later call that finds none returns false with
                        // moreObjects false, which ends the caller's loop.
                        if (objectIndex < count)
                        {
                            moreObjects = true;
                        }

                        //case for packed but empty objects
                        if (objectName != null && objectName != "" &&
                            meshMatrix.M44 != 0.0f)
                        {
                            // An object with an empty name, or with a matrix whose M44 is zero,
                            // makes the call return false, while the outputs and moreObjects still
                            // hold what was read.
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns object hierarchy structure (chunk-id 0xb010).
        /// </summary>
        /// <param name="objName">object name</param>
        /// <param name="objLevel">object level in hierarchy</param>
        /// <param name="pivot">pivot</param>
        /// <returns></returns>
        internal bool GetNextHierarchyData(out string objName, out int objLevel, out Vector3 pivot)
        {
            // Outputs start as no name, level -1 and zero pivot, which the final check treats as
            // no node.
            objName = null;
            objLevel = -1;
            pivot = Vector3.Zero;

            // The first KfDataChunk among the direct subchunks is cached on the first call;
            // without one, every call returns false.
            if (currentKfData == null)
            {
                ChunkBase[] chunks = GetSubChunks();
                if (chunks != null && chunks.Length > 0)
                {
                    int count = chunks.Length;

                    for (int i = 0; i < count; i++)
                        if (chunks[i] is KfDataChunk)
                        {
                            currentKfData = (KfDataChunk)chunks[i];
                            break;
                        }
                }
            }

            if (currentKfData != null)
            {
                if (kfDataSubchunks == null)
                {
                    kfDataSubchunks = currentKfData.GetSubChunks();
                    nodeIndex = 0;
                }

                if (kfDataSubchunks != null && kfDataSubchunks.Length > 0)
                {
                    ObjectNodeTagChunk objNode = null;

                    int count = kfDataSubchunks.Length;

                    // This is the same resumable scan as for objects. nodeIndex moves past each
                    // ObjectNodeTagChunk returned, and other subchunk types in the keyframe chunk
                    // are skipped.
                    for (int i = nodeIndex; i < count; i++)
                        if (kfDataSubchunks[i] is ObjectNodeTagChunk)
                        {
                            objNode = (ObjectNodeTagChunk)kfDataSubchunks[i];
                            nodeIndex = i + 1;
                            break;
                        }

                    if (objNode != null)
                    {
                        objNode.GetHierarchyData(out objName, out objLevel, out pivot);

                        //case for packed but empty objects
                        if (objName != null && objLevel >= 0)
                        {
                            // Only a node with a name and a level of 0 or more counts. There is no
                            // separate flag for further nodes, so the caller stops at the first
                            // false, whether it came from the end of the list or from a node that
                            // failed this check.
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the origin matrix of the object with the specified name.
        /// </summary>
        /// <param name="objectName"></param>
        /// <returns></returns>
        public Matrix GetMeshMatrix(string objectName)
        {
            // Null or empty names get the identity matrix without touching the mesh cache.
            if (objectName == null || objectName == "") return MatrixEx.Identity;

            if (currentMesh == null)
            {
                SearchMeshChunk();
            }

            if (currentMesh != null)
            {
                if (meshSubchunks == null)
                {
                    meshSubchunks = currentMesh.GetSubChunks();
                }

                if (meshSubchunks != null && meshSubchunks.Length > 0)
                {
                    int count = meshSubchunks.Length;

                    // Linear search by exact name: the first NamedObjectChunk with that name wins,
                    // and a name with no object yields identity.
                    for (int i = 0; i < count; i++)
                        if (meshSubchunks[i] is NamedObjectChunk)
                            if (((NamedObjectChunk)meshSubchunks[i]).Name == objectName)
                                return ((NamedObjectChunk)meshSubchunks[i]).GetMeshMatrix();
                }
            }

            return MatrixEx.Identity;
        }

        public bool HasGeometry(string objectName)
        {
            // Same lookup as GetMeshMatrix, sharing the cached mesh subchunks, but a missing name
            // or object answers false.
            if (objectName == null || objectName == "") return false;

            if (currentMesh == null)
            {
                SearchMeshChunk();
            }

            if (currentMesh != null)
            {
                if (meshSubchunks == null)
                {
                    meshSubchunks = currentMesh.GetSubChunks();
                }

                if (meshSubchunks != null && meshSubchunks.Length > 0)
                {
                    var count = meshSubchunks.Length;

                    for (int i = 0; i < count; i++)
                        if (meshSubchunks[i] is NamedObjectChunk)
                            if (((NamedObjectChunk)meshSubchunks[i]).Name == objectName)
                                return ((NamedObjectChunk)meshSubchunks[i]).HasGeometry();
                }
            }

            return false;
        }

        /// <summary>
        /// Sets currentMesh to the first MeshChunk among the direct subchunks and leaves it null if
        /// there is none, so callers check it again afterwards.
        /// </summary>
        private void SearchMeshChunk()
        {
            ChunkBase[] chunks = GetSubChunks();
            if (chunks != null && chunks.Length > 0)
            {
                var count = chunks.Length;

                for (int i = 0; i < count; i++)
                    if (chunks[i] is MeshChunk)
                    {
                        currentMesh = (MeshChunk)chunks[i];
                        return;
                    }
            }
        }

        public override string ToString()
        {
            // This text is the line Dump writes for the root chunk.
            return "Main";
        }
    }
}
