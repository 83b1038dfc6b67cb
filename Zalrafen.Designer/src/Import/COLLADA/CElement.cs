using System;
using System.Xml;
using System.Xml.Serialization;
using SlimDX;

namespace Zalrafen.Import.COLLADA
{
    //
    // Base
    //
	public class CElement
	{
		/// <summary>
		/// The "id" attribute is a text string containing the unique identifier of the element. This value must be unique within the
		/// document. However, not all elements require this attribute to be specified, so its use is optional. Whether it is optional or
		/// required is dependent on the context.
		/// </summary>
		[XmlAttribute("id")]
		public string				ID;

		/// <summary>
		/// The "name" attribute is a text string value that may be used to pick ("reference") the element. Unlike "id", this name value
		/// does not have to be unique
		/// – it is up to the application to determine how to handle multiple elements with the same name.
		/// </summary>
		[XmlAttribute("name")]
		public string				Name;

		/// <summary>
		/// The asset element defines asset management information regarding its parent element.
		/// </summary>
		[XmlElement("asset")]
		public CAsset				Asset;

		/// <summary>
		/// Set by InitParent after deserialization; null until the owning library is initialized.
		/// </summary>
		[XmlIgnore]
		protected CLibraryBase		ParentLib;

		/// <summary>
		/// Links the element back to the library that contains it.
		/// </summary>
		public void InitParent( CLibraryBase parentLibrary )
		{
			ParentLib = parentLibrary;
		}

	}

    //
    // Helper Classes
    //
	public class CExtra : CElement
	{
		[XmlAttribute("type")]
		public string				Type;

		[XmlElement("technique")]
		public CTechniqueCore[]		Techniques;
	}

	/// <summary>
	/// Parameter declaration; only the type is required, while name, sid and semantic may be
	/// absent.
	/// </summary>
	public class CParam
	{
		[XmlAttribute("name")]
		public string				Name;						// optional

		[XmlAttribute("sid")]
		public string				Sid;						// optional

		[XmlAttribute("type")]
		public string				Type;

		[XmlAttribute("semantic")]
		public string				Semantic;					// optional
	}

	/// <summary>
	/// The annotate element declares meta-data that may be used to determine how to render or process a given effect.
	/// </summary>
	public class CAnnotate
	{
		[XmlAttribute("name")]
		public string				Name;

		/// <summary>
		/// Catches any child element, so annotation values of every type are kept as raw XML.
		/// </summary>
		[XmlAnyElement]
		public System.Xml.XmlElement[]	Values;
					
	}

    //
    // Base Library
    //
	public class CLibraryBase : CElement
	{
		/// <summary>
		/// Null until the document's Initialize links this library.
		/// </summary>
		[XmlIgnore]
		public COLLADADocument	ParentDoc;

		public void InitParent( COLLADADocument parentDocument )
		{
			ParentDoc = parentDocument;
		}

		/// <summary>
		/// Overridden by each library to link its children to it. This must run after the library's
		/// own parent is set.
		/// </summary>
		internal virtual void InitLibraryElements()
		{
		}
	}

	public class CLibraryAnimations : CLibraryBase
	{
		/// <summary>
		/// Change: 
		/// The child element animation may have a "name" attribute.
		/// V 1.4: "The child element animation may no longer have a "name" attribute.
		///  Do not use this attribute."
		/// </summary>
		[XmlElement("animation")]
		public CAnimation[]			Animations;

		[XmlElement("extra")]
		public CExtra[]				Extras;

		/// <summary>
		/// Returns the first animation whose ID matches exactly, or null for a null or empty ID or
		/// an absent list.
		/// </summary>
		public CAnimation GetAnimationByID( string id )
		{
			if ( id == null || id == "" || Animations == null )
			{
				return null;
			}

			int numAnimations = Animations.Length;
			for ( int i = 0; i < numAnimations; i++ )
			{
				if ( Animations[i].ID == id )
				{
					return Animations[i];
				}
			}

			return null;
		}

		internal override void InitLibraryElements()
		{
			if ( Animations != null && Animations.Length > 0 )
			{
				int numAnimations = Animations.Length;
				for ( int i = 0; i < numAnimations; i++ )
				{
					Animations[i].InitParent( this );
				}
			}
		}
	}

	public class CLibraryEffects : CLibraryBase
	{
		[XmlElement("effect")]
		public CEffect[]			Effects;

		[XmlElement("extra")]
		public CExtra[]				Extras;

		public CEffect GetEffectByID( string id )
		{
			if ( id == null || id == "" || Effects == null )
			{
				return null;
			}

			int numEffects = Effects.Length;
			for ( int i = 0; i < numEffects; i++ )
			{
				if ( Effects[i].ID == id )
				{
					return Effects[i];
				}
			}

			return null;
		}

		/// <summary>
		/// Matches on the non-unique name attribute, so with duplicate names the first effect in
		/// document order wins.
		/// </summary>
		public CEffect GetEffectByName( string name )
		{
			if ( name == null || name == "" || Effects == null )
			{
				return null;
			}

			int numEffects = Effects.Length;
			for ( int i = 0; i < numEffects; i++ )
			{
				if ( Effects[i].Name == name )
				{
					return Effects[i];
				}
			}

			return null;
		}

		internal override void InitLibraryElements()
		{
			if ( Effects != null && Effects.Length > 0 )
			{
				int numEffects = Effects.Length;
				for ( int i = 0; i < numEffects; i++ )
				{
					Effects[i].InitParent( this );
				}
			}
		}
	}

	public class CLibraryGeometries : CLibraryBase
	{
		[XmlElement("geometry")]
		public CGeometry[]			Geometries;

		[XmlElement("extra")]
		public CExtra[]				Extras;

		public CGeometry GetGeometryByID( string id )
		{
			if ( id == null || id == "" || Geometries == null )
			{
				return null;
			}

			int numGeometries = Geometries.Length;
			for ( int i = 0; i < numGeometries; i++ )
			{
				if ( Geometries[i].ID == id )
				{
					return Geometries[i];
				}
			}

			return null;
		}

		internal override void InitLibraryElements()
		{
			if ( Geometries != null && Geometries.Length > 0 )
			{
				int numGeometries = Geometries.Length;
				for ( int i = 0; i < numGeometries; i++ )
				{
					Geometries[i].InitParent( this );
				}
			}
		}
	}

	public class CLibraryImages : CLibraryBase
	{
		[XmlElement("image")]
		public CImage[]				Images;

		[XmlElement("extra")]
		public CExtra[]				Extras;

		public CImage GetImageByID( string id )
		{
			if ( id == null || id == "" || Images == null )
			{
				return null;
			}

			int numImages = Images.Length;
			for ( int i = 0; i < numImages; i++ )
			{
				if ( Images[i].ID == id )
				{
					return Images[i];
				}
			}

			return null;
		}

		internal override void InitLibraryElements()
		{
			if ( Images != null && Images.Length > 0 )
			{
				int numImages = Images.Length;
				for ( int i = 0; i < numImages; i++ )
				{
					Images[i].InitParent(this);
				}
			}
		}
	}

	public class CLibraryNodes : CLibraryBase
	{
		[XmlElement("node")]
		public CNode[]				Nodes;

		[XmlElement("extra")]
		public CExtra[]				Extras;

		public CNode GetNodeByID( string id )
		{
			if ( id == null || id == "" || Nodes == null )
			{
				return null;
			}

			int numNodes = Nodes.Length;
			for ( int i = 0; i < numNodes; i++ )
			{
				if ( Nodes[i].ID == id )
				{
					return Nodes[i];
				}
			}

			return null;
		}

		internal override void InitLibraryElements()
		{
			if ( Nodes != null && Nodes.Length > 0 )
			{
				int numNodes = Nodes.Length;
				for ( int i = 0; i < numNodes; i++ )
				{
					Nodes[i].InitParent(this);
				}
			}
		}
	}

	public class CLibraryCameras : CLibraryBase
	{
		[XmlElement("camera")]
		public CCamera[]			Cameras;

		[XmlElement("extra")]
		public CExtra[]				Extras;

		public CCamera GetCameraByID( string id )
		{
			if ( id == null || id == "" || Cameras == null )
			{
				return null;
			}

			int numCameras = Cameras.Length;
			for ( int i = 0; i < numCameras; i++ )
			{
				if ( Cameras[i].ID == id )
				{
					return Cameras[i];
				}
			}

			return null;
		}

		internal override void InitLibraryElements()
		{
			if ( Cameras != null && Cameras.Length > 0 )
			{
				int numCameras = Cameras.Length;
				for ( int i = 0; i < numCameras; i++ )
				{
					Cameras[i].InitParent(this);
				}
			}
		}
	}

	public class CLibraryVisualScenes : CLibraryBase
	{
		[XmlElement("visual_scene")]
		public CVisualScene[]		VisualScenes;

		[XmlElement("extra")]
		public CExtra[]				Extras;

		/// <summary>
		/// Each scene is linked to this library before its nodes are initialized, so the nodes can
		/// reach their scene's library.
		/// </summary>
		internal override void InitLibraryElements()
		{
			if ( VisualScenes != null && VisualScenes.Length > 0 )
			{
				int numScenes = VisualScenes.Length;
				for ( int i = 0; i < numScenes; i++ )
				{
					VisualScenes[i].InitParent( this );
					VisualScenes[i].InitNodes();
				}
			}
		}

		/// <summary>
		/// Searches the scenes in order and returns the first match. The first scene wins when two
		/// scenes hold the same ID.
		/// </summary>
		public CNode GetNodeByID( string id )
		{
			if ( id == null || id == "" || VisualScenes == null )
			{
				return null;
			}

			int numScenes = VisualScenes.Length;
			CNode node = null;
			for ( int i = 0; i < numScenes; i++ )
			{
				node = VisualScenes[i].GetNodeByID( id );
				if ( node != null )
					return node;
			}

			return null;
		}
	}
}
