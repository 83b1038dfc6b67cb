/*
 * Describes the file types the designer knows: each FileType holds a data pool, display names and
 * normalised extensions, and builds Windows Forms dialog filter strings from them. FileTypes is a
 * static registry filled once from an embedded XML resource through Add, indexed both by pool and
 * by extension. FindType and GetDataPool map a path to its type or pool by extension, and
 * GetOpenFilter and GetSaveFilter join the registered types of one pool into filters for open and
 * save dialogs.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Collections;
using System.ComponentModel;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Shared
{
	public partial class FileType
	{
		DataPool dataPool;

		public DataPool DataPool
		{
			get { return dataPool; }
		}

		string nameSingular;

		public string NameSingular
		{
			get { return nameSingular; }
		}

		string namePlural;

		public string NamePlural
		{
			get { return namePlural; }
		}

		/// <summary>
		/// Lower-cased, trimmed, non-empty and without duplicates, in the order first given; the
		/// constructor guarantees at least one entry.
		/// </summary>
		string[] extensions;

        /// <summary>
        /// Only lower case
        /// </summary>
		public string[] Extensions
		{
			get { return extensions; }
		}

		string filter;

		public string Filter
		{
			get { return filter; }
		}

		string filterSingular;

		public string FilterSingular
		{
			get { return filterSingular; }
		}

		string filterPlural;

		public string FilterPlural
		{
			get { return filterPlural; }
		}

		/// <summary>
		/// A path with no extension makes Substring(1) throw on the empty string, and a null path
		/// throws too; both are caught and give false.
		/// </summary>
		public bool Matches(string path)
		{
			try
			{
				string ext = Path.GetExtension(path).Substring(1).ToLower();
				return Array.IndexOf(extensions, ext) >= 0;
			}
			catch { }
			return false;

		}

		/// <summary>
		/// Create a new file type.
		/// </summary>
		public FileType(DataPool dataPool, string nameSingular, string namePlural, string[] extensions)
		{
			this.dataPool = dataPool;

			if(nameSingular == null || namePlural == null)
				throw new ArgumentNullException("nameSingular, namePlural");
			this.nameSingular = nameSingular.Trim();
			this.namePlural = namePlural.Trim();
			if(this.nameSingular == "" || this.namePlural == "")
				throw new ArgumentException("bad nameSingular, bad namePlural");

			// Extensions {" JPG", "jpeg", "jpg", null} clean to {"jpg", "jpeg"}: nulls and blanks
			// are dropped and duplicates are compared after lower-casing.
			ArrayList cleanExts = new ArrayList();
			if(extensions != null)
				foreach(string ext in extensions)
					if(ext != null)
					{
						string xxx = ext.ToLower().Trim();
						if(xxx != "" && !cleanExts.Contains(xxx))
							cleanExts.Add(xxx);
					}
			if(cleanExts.Count == 0)
				throw new ArgumentException("no extensions specified");
			this.extensions = (string[])cleanExts.ToArray( typeof(string) );

			
			// With names "Image"/"Images" and extensions {"jpg","jpeg"}, Filter is "*.jpg;*.jpeg",
			// FilterSingular "Image (*.jpg)|*.jpg;*.jpeg" and FilterPlural "Images
			// (*.jpg)|*.jpg;*.jpeg"; only the first extension appears in the label.
			StringBuilder sb = new StringBuilder();
			for(int i=0; i<this.extensions.Length; i++)
				sb.AppendFormat( "{0}*.{1}", (i != 0) ? ";" : "", this.extensions[i] );
			filter = sb.ToString();
			filterSingular = string.Format("{0} (*.{1})|{2}", this.nameSingular, this.extensions[0], filter);
			filterPlural = string.Format("{0} (*.{1})|{2}", this.namePlural, this.extensions[0], filter);
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append( namePlural );
			foreach(string ext in extensions)
				sb.AppendFormat( ",{0}", ext );
			return sb.ToString();
		}
	}

	public sealed class FileTypes
	{
		private FileTypes(){}


		static ArrayList all = new ArrayList(); // list of all available types
		static Hashtable pools = new Hashtable(); // maps from data pools to all the file types of that pool
		static Hashtable allExt = new Hashtable(); // maps from extensions to file types - only supported ones

		static FileTypes()
		{
			try
			{
				// Any failure while reading or deserializing is swallowed, so the registry keeps
				// whatever types were added before the error, possibly none.
				using ( Stream str = typeof(FileTypes).Assembly.GetManifestResourceStream("Shared.FileExtensions.xml") )
				{
					System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(_FileExtList));
					_FileExtList fex = (_FileExtList)ser.Deserialize(str);
					foreach(_FileExt x in fex.FileExt)
						Add( new FileType( x ) );
				}
			}
			catch(System.Exception)
			{ }
		}

		public static void Add(FileType fileType)
		{
			all.Add( fileType );
			ArrayList al;
			al = (ArrayList)pools[ fileType.DataPool ];
			if(al == null)
			{
				al = new ArrayList();
				pools.Add( fileType.DataPool, al );
			}
			al.Add( fileType );

			// A later type that shares an extension replaces the earlier one here, so FindType
			// returns the last registered owner, while both stay in their pool lists.
			foreach(string ext in fileType.Extensions)
				allExt[ ext ] = fileType;
		}


		public static void Dump()
		{
		}


		/// <summary>
		/// Tries to find the type of the given file or null.
		/// </summary>
		/// <param name="path">The path to be checked</param>
		/// <returns>The type or null</returns>
		public static FileType FindType(string path)
		{
			try
			{
				// Returns null for an unregistered extension; an empty extension or null path
				// throws inside and is also turned into null.
				return (FileType)allExt[ Path.GetExtension(path).Substring(1).Trim().ToLower() ];
			}
			catch{ }
			return null;
		}

		public static DataPool GetDataPool(string path)
		{
			FileType ft = FindType(path);
			if( ft == null )
				return DataPool.None;
			return ft.DataPool;
		}

		public static string GetOpenFilter(DataPool pool, DataPoolFlags flags)
		{
			StringBuilder sb = new StringBuilder();

			StringBuilder sb2 = new StringBuilder();
			ArrayList al = (ArrayList)pools[pool];
			if(al != null && al.Count > 0)
			{
				for(int i=0; i<al.Count; i++)
				{
					FileType ft = (FileType)al[i];
					// In the Movies pool the SelectOutput flag picks the list: without it, types
					// whose singular name starts with "mov" are left out; with it, those starting
					// with "wmv" are left out.
					if(pool == DataPool.Movies)
					{
						if(((flags & DataPoolFlags.SelectOutput) == 0) && ft.NameSingular.StartsWith("mov", StringComparison.InvariantCultureIgnoreCase))
							continue;
						if(((flags & DataPoolFlags.SelectOutput) != 0) && ft.NameSingular.StartsWith("wmv", StringComparison.InvariantCultureIgnoreCase))
							continue;
					}
					if(sb.Length > 0)
						sb.Append('|');
					sb.Append( ft.FilterPlural );
					if(sb2.Length > 0)
						sb2.Append(';');
					sb2.Append( ft.Filter );
				}

				// The combined entry is put first and uses the pool's ToString text, e.g. "All
				// supported Images|*.jpg;*.png|Images (*.jpg)|*.jpg|...".
				if(al.Count > 1)
				{
					sb.Insert( 0, string.Format( "All supported {0}|{1}|", pool.ToString(), sb2.ToString() ) );
				}
			}
			// The "All Files" entry is always appended last, and is the whole filter when the pool
			// has no types.
			if(sb.Length > 0)
				sb.Append("|");
			sb.Append( "All Files (*.*)|*.*" );

			return sb.ToString();
		}

		/// <summary>
		/// Gives one singular entry per type of the pool in registration order, with no combined or
		/// "All Files" entry; an empty string when the pool has none.
		/// </summary>
		public static string GetSaveFilter(DataPool pool)
		{
			StringBuilder sb = new StringBuilder();

			ArrayList al = (ArrayList)pools[pool];
			if(al != null && al.Count > 0)
			{
				for(int i=0; i<al.Count; i++)
				{
					FileType ft = (FileType)al[i];

					if(i > 0)
						sb.Append('|');
					sb.Append( ft.FilterSingular );
				}

			}
			return sb.ToString();
		}
	}


	#region XML structures

	/// <summary>
	/// Binds the embedded FileExtensions resource: each Extension element gives names and pool as
	/// attributes and the extensions as its text.
	/// </summary>
	[System.Xml.Serialization.XmlRoot("FileExtensions")]
	public class _FileExtList
	{
		[XmlArrayItem("Extension")]
		public _FileExt[] FileExt;
	}

	public class _FileExt
	{
		[XmlAttribute]
		public string NameS;
		[XmlAttribute]
		public string NameP;

		[XmlAttribute]
		public string Pool;

		[XmlText]
		public string Extensions;
	}

	#endregion
}
