/*
 * Holds the materials of a library_materials element and derives two lists from them: material
 * IDs, and Direct3D materials built from the effect each one's instance_effect points to. Both
 * lists are built lazily on first request and cached in private fields. They rely on ParentDoc, so
 * InitParent with the document must come first, which Load does. RemoveUnreferenzedMaterials walks
 * the first visual scene and the node library to collect the material IDs bound to geometry, then
 * trims Materials to those. Calling it before the lists are built keeps them in step with the
 * trimmed array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Zalrafen.Import.COLLADA
{
	public class CLibraryMaterials : CLibraryBase
	{
		[XmlElement("material")]
		public CMaterial[] Materials;

		[XmlElement("extra")]
		public CExtra[] Extras;

        /// <summary>
        /// Cached result of CreateMaterialNameLists; stays null until the first getter call, and
        /// also afterwards when there are no materials.
        /// </summary>
        [XmlIgnore]
        private ArrayList materialList = null;

        [XmlIgnore]
        private List<string> materialNameList = null;
        
        /// <summary>
        /// Distinct material IDs (without '#') collected by the node walk in
        /// RemoveUnreferenzedMaterials.
        /// </summary>
        [XmlIgnore]
        private ArrayList referencedMats = null;

		/// <summary>
		/// Linear scan returning the first material whose ID equals id exactly; a null or empty id
		/// yields null.
		/// </summary>
		public CMaterial GetMaterialByID( string id )
		{
			if ( id == null || id == "" || Materials == null )
			{
				return null;
			}
            for (int i = 0, n = Materials.Length; i < n; i++)
            {
                if (Materials[i].ID == id)
                    return Materials[i];
            }
            return null;
		}

		/// <summary>
		/// Position in Materials under the same test as GetMaterialByID, or -1 when absent or when
		/// id is null or empty. Positions shift after RemoveUnreferenzedMaterials replaces the
		/// array.
		/// </summary>
		public int GetMaterialIndex( string id )
		{
			if ( id == null || id == "" || Materials == null )
			{
				return -1;
			}
            for(int i = 0, n = Materials.Length; i < n; i++)
            {
                if ( Materials[i].ID == id )
                    return i;
            }
            return -1;
		}

		internal override void InitLibraryElements()
		{
			if ( Materials != null && Materials.Length > 0 )
			{
				int numMaterials = Materials.Length;
				for ( int i = 0; i < numMaterials; i++ )
				{
					Materials[i].InitParent( this );
				}
			}
		}

		/// <summary>
		/// Builds both caches in one pass each over Materials. With no materials it returns early
		/// and leaves them null, so the getters then return null.
		/// </summary>
		public void CreateMaterialNameLists()
		{
			if (Materials == null || Materials.Length==0)
				return;

			int numMaterials = Materials.Length;
			materialList = new ArrayList(numMaterials);
			materialNameList = new List<string>(numMaterials);

			for (int i = 0; i < numMaterials; i++)
				materialNameList.Add(Materials[i].ID);

			CLibraryEffects libEffects = ParentDoc.LibraryEffects;

			string effectID = null;
			CEffect effect = null;

			// materialList gains an entry only when the effect lookup succeeds, so it can hold
			// fewer items than materialNameList.
			for (int i = 0; i < numMaterials; i++)
			{
				// An instance_effect url "#fx1" becomes "fx1" before the ID lookup.
				effectID = COLLADADocument.GetReferenceURL(Materials[i].InstanceEffect.URL);
				effect = libEffects.GetEffectByID(effectID);
				if (effect != null)
					materialList.Add(effect.GetD3DMaterial());
			}
		}

        /// <summary>
        /// Built on the first call; a later RemoveUnreferenzedMaterials does not rebuild it.
        /// </summary>
        public ArrayList GetMaterialList()
        {
            if (materialList == null)
                CreateMaterialNameLists();
            return materialList;
        }

        public List<string> GetMaterialNameList()
        {
            if (materialNameList == null)
                CreateMaterialNameLists();
            return materialNameList;
        }

        /// <summary>
        /// Collects referenced IDs from the node tree of the first visual scene, then from
        /// library_nodes, into one list. Example: 5 materials with nodes binding 2 of them leaves a
        /// 2-element array. If nothing is referenced, or at least as many IDs as materials are
        /// referenced, Materials is left untouched.
        /// </summary>
        public void RemoveUnreferenzedMaterials()
        {
            CNode[] nodes = ParentDoc.LibraryVisualScenes.VisualScenes[0].Nodes;
            if (nodes != null)
            {
                referencedMats = new ArrayList();
                int numNodes = nodes.Length;
                for (int i = 0; i < numNodes; i++)
                    _RemoveUnreferenzedMaterials(nodes[i]);
            }

            if (ParentDoc.LibraryNodes != null)
            {
                nodes = ParentDoc.LibraryNodes.Nodes;
                if (nodes != null)
                {
                    if (referencedMats == null)
                        referencedMats = new ArrayList();
                    int numNodes = nodes.Length;
                    for (int i = 0; i < numNodes; i++)
                        _RemoveUnreferenzedMaterials(nodes[i]);
                }
            }

            if (referencedMats != null && referencedMats.Count>0 && referencedMats.Count < Materials.Length)
            {
                // Sized from the distinct referenced IDs, then trimmed to the materials actually
                // found. This assumes each referenced ID names at most one material in the array.
                CMaterial[] newMaterials = new CMaterial[referencedMats.Count];
                int newIdx = 0;

                int numMats = Materials.Length;
                for ( int i = 0; i < numMats; i++ )
                {
                    if (referencedMats.Contains(Materials[i].ID))
                        newMaterials[newIdx++] = Materials[i];
                }
                // Shrinks the array when a referenced ID matches no material, e.g. 3 IDs with only
                // 2 found gives length 2.
                Array.Resize(ref newMaterials, newIdx);
                Materials = newMaterials;
            }
        }

        /// <summary>
        /// Recursive walk. On each node only the first instance_geometry is checked for
        /// bind_material instance_material targets, then every child node is visited.
        /// </summary>
        private void _RemoveUnreferenzedMaterials(CNode node)
        {
            if (node.InstanceGeometries != null)
            {
                CInstanceGeometry inGeo = node.InstanceGeometries[0];
                if (inGeo != null &&
                    inGeo.BindMaterial != null)
                {
                    CTechniqueCommon techCom = inGeo.BindMaterial.TechniqueCommon;
                    if (techCom != null && techCom.InstanceMaterials != null)
                    {
                        int numInMats = techCom.InstanceMaterials.Length;
                        for (int i = 0; i < numInMats; i++)
                        {
                            // A target "#mat1" is stored as "mat1" so it compares against material
                            // IDs; repeats are skipped.
                            string inMatID = COLLADADocument.GetReferenceURL(techCom.InstanceMaterials[i].Target);
                            if ( ! referencedMats.Contains(inMatID) )
                                referencedMats.Add(inMatID);
                        }
                    }
                }
            }

            CNode[] childNodes = node.Nodes;
            if (childNodes != null)
            {
                int numNodes = childNodes.Length;
                for (int i = 0; i < numNodes; i++)
                    _RemoveUnreferenzedMaterials(childNodes[i]);
            }
        }
    }
}
