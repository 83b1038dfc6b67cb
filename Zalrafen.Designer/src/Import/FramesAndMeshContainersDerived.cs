using System;
using System.Windows.Forms;
using SlimDX.Direct3D9;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using SlimDX;

namespace Zalrafen.Import
{
    /// <summary>
    /// This is our derived frame. You can read all about what a frame is
    /// in the Microsoft DirectX 9 C++ documentation, however, if you program 
    /// using .NET, just think of a frame as point in a hierarchy that holds 
    /// a few objects like a mesh, a name, some transform data, etc.
    /// (Kind of like a node in DOM)
    /// </summary>
    public class FrameDerived : SlimDX.Direct3D9.Frame
    {
        /// <summary>
        /// Starts as identity. This class never derives it from TransformationMatrix, so it stays
        /// identity until the hierarchy walk assigns it.
        /// </summary>
        public SlimDX.Matrix CombinedTransformationMatrix 
        { 
            get
            {
                return combined;
            }
            set
            {
                combined = value;
            }
        }

        SlimDX.Matrix combined = MatrixEx.Identity;

        public bool ContainsMesh 
        {
            get
            {
                if (MeshContainer != null) 
                    return true;
                return false;
            } 
        }

        /// <summary>
        /// Zero when the frame has no mesh. The cast requires containers created by
        /// AllocateHierarchyDerived.
        /// </summary>
        public int NumberMaterials 
        { 
            get
            {
                if (MeshContainer != null) 
                    return ((MeshContainerDerived)MeshContainer).NumberMaterials;

                return 0;
            } 
        }
    }

    public class MeshContainerDerived : MeshContainer
    {		
        SlimDX.Direct3D9.Texture[] meshTextures;		// Array to hold the textures for this mesh
		
        int numAttr;		// Number of attributes for a mesh
        int numMats;		// Number of materials for a mesh
        int numInfl;		// Number of influences for a skinned mesh

        BoneCombination[] bones;		// Array of bone combinations

        FrameDerived[] frameMatrices;        // Array of frame matrices index to the bones in the mesh

        SlimDX.Matrix[] offsetMatrices;

        /// <summary>
        /// Returns the stored array itself, so changes to its slots affect this container.
        /// </summary>
        public SlimDX.Direct3D9.Texture[] GetTextures()
        {
            return meshTextures;
        }

        public void SetTextures(SlimDX.Direct3D9.Texture[] textures)
        {
            meshTextures = textures;
        }

        public BoneCombination[] GetBones()
        {
            return bones;
        }

        public void SetBones(BoneCombination[] b)
        {
            bones = b;
        }

        public FrameDerived[] GetFrames()
        {
            return frameMatrices;
        }

        public void SetFrames(FrameDerived[] frames)
        {
            frameMatrices = frames;
        }

        public SlimDX.Matrix[] GetOffsetMatrices()
        {
            return offsetMatrices;
        }

        public void SetOffsetMatrices(SlimDX.Matrix[] matrices)
        {
            offsetMatrices = matrices;
        }

        public int NumberAttributes
        {
            get
            {
                return numAttr;
            }
            set
            {
                numAttr = value;
            }
        }

        public int NumberInfluences
        {
            get
            {
                return numInfl;
            }
            set
            {
                numInfl = value;
            }
        }

        public int NumberMaterials
        {
            get
            {
                return numMats;
            }
            set
            {
                numMats = value;
            }
        }
    }

    public class AllocateHierarchyDerived : IAllocateHierarchy
    {
        #region IAllocateHierarchy Members

        public Frame CreateFrame(string name)
        {
            FrameDerived f = new FrameDerived();
            // An empty name becomes "_", while a null name is stored unchanged.
            if (name == "")
                f.Name = "_";
            else
                f.Name = name;

            f.TransformationMatrix = MatrixEx.Identity;
            f.CombinedTransformationMatrix = MatrixEx.Identity;

            return f;
        }

        /// <summary>
        /// Accepts null.
        /// </summary>
        public void DestroyFrame(Frame frame)
        {
            if (frame != null)
                frame.Dispose();
            frame = null;
        }

        public MeshContainer CreateMeshContainer(string name, MeshData meshData, ExtendedMaterial[] materials, EffectInstance[] effectInstances, int[] adjacency, SkinInfo skinInfo)
        {
            // A missing mesh or a mesh without a vertex format throws ArgumentException.
            if (meshData.Mesh == null)
                throw new ArgumentException();
            if (meshData.Mesh.VertexFormat == VertexFormat.None)
                throw new ArgumentException();

            MeshContainerDerived m = new MeshContainerDerived();
            if (name == "")
                m.Name = "_";
            else
                m.Name = name;

            int faces = meshData.Mesh.FaceCount;
            SlimDX.Direct3D9.Device device = meshData.Mesh.Device;

            // materials must not be null. An empty array gives zero materials and an empty texture
            // array.
            m.NumberMaterials = materials.Length;
            m.SetMaterials(materials);

            m.SetAdjacency(adjacency);

            // One slot per material, all null until textures are loaded. Both arrays share the
            // same length and index.
            SlimDX.Direct3D9.Texture[] textures = new SlimDX.Direct3D9.Texture[materials.Length];

            m.SetTextures(textures);

            m.MeshData = meshData;

            // does the container contain skin info
            if (skinInfo != null)
            {
                m.SkinInfo= skinInfo;
                int bones = skinInfo.BoneCount;

                SlimDX.Matrix[] offsets = new SlimDX.Matrix[bones];

                // offsets[i] belongs to bone i. For example, 3 bones fill offsets[0] to
                // offsets[2].
                for (int i = 0; i < bones; i++)
                    offsets[i] = skinInfo.GetBoneOffsetMatrix(i);

                m.SetOffsetMatrices(offsets);
            }


            return m;
        }

        public void DestroyMeshContainer(MeshContainer container)
        {
            if (container != null)
                container.Dispose();

            container = null;
        }

        #endregion
    };

}
