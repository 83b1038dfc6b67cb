/*
 * Loads a COLLADA file into an object tree with XmlSerializer and then links every library and its
 * elements back to their owners. Load deserializes the file, records its path and file name, and
 * runs Initialize. Initialize gives each present library a reference to this document and lets it
 * set parents on its children. GetReferenceURL turns '#id' references into plain IDs for the
 * libraries' ID lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;

namespace Zalrafen.Import.COLLADA
{
	[XmlRoot( "COLLADA")]
	public class COLLADADocument
	{
		[XmlElement( "asset")]
		public CAsset				Asset;

		[XmlElement( "library_images" )]
		public CLibraryImages		LibraryImages;

		[XmlElement( "library_materials" )]
		public CLibraryMaterials	LibraryMaterials;
		
		[XmlElement( "library_effects" )]
		public CLibraryEffects		LibraryEffects;

		[XmlElement( "library_geometries" )]
		public CLibraryGeometries	LibraryGeometries;

		[XmlElement( "library_animations" )]
		public CLibraryAnimations	LibraryAnimations;

		[XmlElement( "library_nodes" )]
		public CLibraryNodes		LibraryNodes;

		[XmlElement( "library_cameras" )]
		public CLibraryCameras		LibraryCameras;

		[XmlElement( "library_visual_scenes" )]
		public CLibraryVisualScenes	LibraryVisualScenes;

        /// <summary>
        /// Shared format with '.' as decimal separator, set in the static constructor, for parsing
        /// numbers independently of the current culture.
        /// </summary>
        public static NumberFormatInfo NumFormatInfo = new NumberFormatInfo();
		/// <summary>
		/// The XmlParser class instance
		/// </summary>
        private static XmlSerializer XML = new XmlSerializer(typeof(COLLADADocument), "http://www.collada.org/2005/11/COLLADASchema");
		
		/// <summary>
		/// Document path and file names
		/// </summary>
		[XmlIgnore]
		public string				DocumentPath;
		[XmlIgnore]
		public string				DocumentName;

		static COLLADADocument()
		{
			NumFormatInfo.NumberDecimalSeparator = ".";
		}

		public static COLLADADocument Load( string path, string fileName )
		{
			// Read the file
            TextReader reader = new StreamReader(Path.Combine(path, fileName));

			// Create the Document ( Serialization )
            XmlTextReader xmlReader = new XmlTextReader(reader);
            // Clearing the resolver keeps the reader from fetching external resources such as a
            // referenced DTD.
            xmlReader.XmlResolver = null;
            // Fields map through the COLLADA namespace given to the serializer; a file whose root
            // is in another namespace is rejected with an exception.
            COLLADADocument loader = XML.Deserialize(xmlReader) as COLLADADocument;

			if ( loader != null )
			{
                loader.DocumentPath = path;
                loader.DocumentName = fileName;
                // Initialize runs only on a successful cast. Until then the ParentDoc and
                // ParentLib links are unset, and lookups that need ParentDoc, like the material
                // lists, depend on them.
                loader.Initialize();
			}

			reader.Close();

			return loader;
		}

        /// <summary>
        /// Strips one leading '#': "#geom1" gives "geom1", "geom1" stays as is, and null stays
        /// null.
        /// </summary>
        public static string GetReferenceURL( string reference )
        {
            string url = null;
            if ( reference != null )
            {
                if (reference.StartsWith("#"))
                {
                    url = reference.Remove(0, 1);
                }
                else
                {
                    url = reference;
                }
            }
            return url;
        }

		/// <summary>
		/// Each present library gets the document first, then initializes its elements, which call
		/// InitParent with the library. Visual scenes come last and also set up their nodes. Absent
		/// libraries are skipped.
		/// </summary>
		private void Initialize()
		{
			if ( LibraryAnimations != null )
			{
				LibraryAnimations.InitParent( this );
				LibraryAnimations.InitLibraryElements();
			}

			if ( LibraryEffects != null )
			{
				LibraryEffects.InitParent( this );
				LibraryEffects.InitLibraryElements();
			}

			if ( LibraryGeometries != null )
			{
				LibraryGeometries.InitParent(this);
				LibraryGeometries.InitLibraryElements();
			}

			if ( LibraryImages != null )
			{
				LibraryImages.InitParent( this );
				LibraryImages.InitLibraryElements();
			}

			if ( LibraryMaterials != null )
			{
				LibraryMaterials.InitParent( this );
				LibraryMaterials.InitLibraryElements();
			}

			if ( LibraryNodes != null )
			{
				LibraryNodes.InitParent(this);
				LibraryNodes.InitLibraryElements();
			}

			if ( LibraryCameras != null )
			{
				LibraryCameras.InitParent( this );
				LibraryCameras.InitLibraryElements();
			}

			if ( LibraryVisualScenes != null )
			{
				LibraryVisualScenes.InitParent( this );
				LibraryVisualScenes.InitLibraryElements();
			}
		}
	}
}
