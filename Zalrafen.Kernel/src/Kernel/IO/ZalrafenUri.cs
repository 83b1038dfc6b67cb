/*
 * Wraps System.Uri so that pool addresses, file addresses and font addresses share one type that
 * the kernel's binary serializer can store. Instances come from the static factories or from
 * deserialization. Each of these paths ends in CheckIsZalrafen, which caches whether the scheme is
 * zalrafen, and the font properties and ToString read that cached flag. Font addresses have an
 * empty host and are read by searching path segments for marker strings, while pool addresses
 * carry the pool name as host and are read back by TryGetDataPool.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Remoting;
using System.Web;
using System.Runtime.Serialization;
using SB = System.IO;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// A Uri that records whether it uses the zalrafen scheme, and decodes font addresses of the
	/// form "zalrafen:/Fonts/$System$/&lt;family&gt;[/Bold][/Italic]" or
	/// "zalrafen:/Fonts/$Project$/&lt;name&gt;".
	/// </summary>
	[TypeConverterAttribute(typeof(ZalrafenUriTypeConverter))]
	public class ZalrafenUri : Uri, IVSerializable
	{
		/// <summary>
		/// Reflection handles to Uri's (string, bool) constructor and its non-public CreateThis,
		/// used to initialise an instance in place when no ZalrafenUri constructor runs.
		/// </summary>
		static System.Reflection.ConstructorInfo ctr = typeof(Uri).GetConstructor(new Type[] {typeof(string), typeof(bool)});
		static System.Reflection.MethodInfo createThis = typeof(Uri).GetMethod("CreateThis", BindingFlags.Instance | BindingFlags.NonPublic);
		
		/// <summary>
		/// Round-trips a non-ASCII http address through VBinaryFormatter via a file; Conditional
		/// drops every call from builds without DEBUG.
		/// </summary>
		[Conditional("DEBUG")]
		public static void TEST()
		{
			ZalrafenUri uri = new ZalrafenUri("http://www.studio.example/test/öäü");
			
			VBinaryFormatter fmt = new VBinaryFormatter();
			using (FileStream str = System.IO.File.Create("C:\\ser.bin")) {
				fmt.Serialize(str, uri); }

			using (FileStream str = System.IO.File.OpenRead("C:\\ser.bin")) {
				uri = (ZalrafenUri)fmt.Deserialize(str); }

		}
		
	#region ZalrafenUri constructors
		private ZalrafenUri(string uriString) : base(uriString) 
		{
			CheckIsZalrafen();
		}

		private ZalrafenUri(string uriString, UriKind kind) : base(uriString, kind) 
		{
			CheckIsZalrafen();
		}

	#endregion
		
		bool isZalrafen = false;
		
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Chooses by prefix. A "zalrafen:" string longer than 7 characters parses directly. For a
		/// "file:" string, the remainder is rebuilt as a file address on an empty host, e.g.
		/// "file:C:/a.txt" gets path C:/a.txt. A string starting with "." becomes relative. Any
		/// other string, or any exception in these branches, falls through to an absolute parse,
		/// which throws for text it cannot read as an absolute URI.
		/// </summary>
		public static ZalrafenUri FromString(string str)
		{
			try
			{
				if ((str != null) && (str.Length > 7) && (str.ToLower().StartsWith("zalrafen:")))
				{
					return new ZalrafenUri(str);
				}
				else if ((str != null) && (str.Length > 5) && (str.ToLower().StartsWith("file:")))
				{
					UriBuilder ub = new UriBuilder();
					ub.Scheme = Uri.UriSchemeFile;
					ub.Host = "";
					ub.Path = str.Substring(5);
	
					return new ZalrafenUri(ub.ToString());
				}
				else if ((str != null) && (str.StartsWith(".")))
				{
					return new ZalrafenUri(str, UriKind.Relative);
				}
			}
			catch {}
			return new ZalrafenUri(str);
		}
		
		/// <summary>
		/// Family and style become path segments, e.g. Arial with Bold and Italic gives
		/// zalrafen:/Fonts/$System$/Arial/Bold/Italic; the single slash after the scheme leaves the
		/// host empty.
		/// </summary>
		public static ZalrafenUri MakeSystemFont(FontFamily family, FontStyle style)
		{
			string url = "zalrafen:/Fonts/$System$/";
			url += family.Name;
			url += (style & FontStyle.Bold) == 0 ? "" : "/Bold";
			url += (style & FontStyle.Italic) == 0 ? "" : "/Italic";

			return new ZalrafenUri(url);
		}
		
		public static ZalrafenUri MakeSystemFont(string familyName, FontStyle style)
		{
			string url = "zalrafen:/Fonts/$System$/";
			url += familyName;
			url += (style & FontStyle.Bold) == 0 ? "" : "/Bold";
			url += (style & FontStyle.Italic) == 0 ? "" : "/Italic";

			return new ZalrafenUri(url);
		}
		
		public static string MakeSystemFontUrl(string familyName, FontStyle style)
		{
			string url = "zalrafen:/Fonts/$System$/";
			url += familyName;
			url += (style & FontStyle.Bold) == 0 ? "" : "/Bold";
			url += (style & FontStyle.Italic) == 0 ? "" : "/Italic";

			return url;
		}
		
		/// <summary>
		/// The name is appended as given; Uri escapes it on parsing and ProjectFontName decodes it
		/// again.
		/// </summary>
		public static ZalrafenUri MakeProjectFont(string name)
		{
			string url = "zalrafen:/Fonts/$Project$/" + name ;
			
			return new ZalrafenUri(url);
		}
				
		/// <summary>
		/// Rooted paths become file addresses with an empty host; anything else is kept as a
		/// relative reference.
		/// </summary>
		public static ZalrafenUri FromPath(string path)
		{
			if (System.IO.Path.IsPathRooted(path))
			{
				UriBuilder ub = new UriBuilder();
				ub.Scheme = Uri.UriSchemeFile;
				ub.Host = "";
				ub.Path = path;

				return new ZalrafenUri(ub.ToString());
			}
			else
				return new ZalrafenUri(path, UriKind.Relative);
		}
				
		public static ZalrafenUri FromDataPool(DataPool dataPool, string relPoolPath)
		{
			UriBuilder ub = new UriBuilder();
			ub.Scheme = ZalrafenProjectSchemeManager.ZALRAFEN_SCHEME;
			ub.Host = dataPool.ToString();
			ub.Path = relPoolPath;
			return new ZalrafenUri(ub.ToString());
		}
		
		public static ZalrafenUri FromDataPool(DataPool dataPool, string relPoolPath, string fragment)
		{
			UriBuilder ub = new UriBuilder();
			ub.Scheme = ZalrafenProjectSchemeManager.ZALRAFEN_SCHEME;
			ub.Host = dataPool.ToString();
			ub.Path = relPoolPath;
			ub.Fragment = fragment;

			return new ZalrafenUri(ub.ToString());
		}
				
		/// <summary>
		/// Precondition: absPath lies under the pool folder. The pool folder's length is cut off
		/// the full path, e.g. pool C:\P\Scenes and C:\P\Scenes\sub\a.vzs leave \sub\a.vzs, and
		/// that remainder becomes the address path.
		/// </summary>
		public static ZalrafenUri FromAbsPath(ZalrafenProjectSchemeManager zalrafenScheme, DataPool dataPool, string absPath)
		{
			string poolPath = Path.GetFullPath(zalrafenScheme.FullPath(dataPool));
			string absFullPath = Path.GetFullPath(absPath);

			UriBuilder ub = new UriBuilder();
			ub.Scheme = ZalrafenProjectSchemeManager.ZALRAFEN_SCHEME;
			ub.Host = dataPool.ToString();
			ub.Path = absFullPath.Substring(poolPath.Length);
			return new ZalrafenUri(ub.ToString());
		}

		public bool TryGetDataPool(out DataPool dataPool)
		{
			// Misc is the fallback output when this is not a zalrafen address or the host names no
			// known pool.
			dataPool = DataPool.Misc;

			try
			{
				if (isZalrafen)
				{
					// Font addresses have an empty host, so parsing throws there and the method
					// returns false with Misc.
					dataPool = (DataPool) Enum.Parse(typeof(DataPool), this.Host, true);
					return true;
				}
			}
			catch (Exception)
			{ }

			return false;
		}

	#region Serialization

		/// <summary>
		/// Creates the object without running any constructor, then runs Uri's (string, bool)
		/// constructor on it with true so the string is not escaped again. CheckIsZalrafen must
		/// follow because no ZalrafenUri constructor ran.
		/// </summary>
		public static ZalrafenUri FromAbsoluteUri(string absoluteUri)
		{
			ZalrafenUri ret = (ZalrafenUri)FormatterServices.GetSafeUninitializedObject(typeof(ZalrafenUri));
			ctr.Invoke(ret, new object[] { absoluteUri, true });
			ret.CheckIsZalrafen();
			return ret;
		}
		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Version 2 stores whether the address is absolute, plus its serialization string;
			// Deserialize needs that flag to pick the UriKind.
			serializer.WriteVersion(2);
			serializer.Write(this.IsAbsoluteUri);
			serializer.Write(this.GetComponents(UriComponents.SerializationInfoString, UriFormat.UriEscaped));
		}
		
		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			short ver = deserializer.ReadVersion(2);
			// Version-1 records hold only the string. It is first parsed as absolute, and if that
			// throws, CreateThis retries with RelativeOrAbsolute so relative addresses still load.
			if (ver == 1)
			{
				string uri = deserializer.ReadString();
				try
				{
					ctr.Invoke(this, new object[] {uri, false});
				}
				catch 
				{
					createThis.Invoke(this, new object[] {uri, false, UriKind.RelativeOrAbsolute});
				}
			}
			else
			{
				bool absolute = deserializer.ReadBoolean();
				string uri = deserializer.ReadString();
				createThis.Invoke(this, new object[] {uri, false, (absolute ? UriKind.Absolute : UriKind.Relative)});
			}
			CheckIsZalrafen();
		}
	#endregion

		public bool IsZalrafen
		{
			get { return isZalrafen; }
		}

		/// <summary>
		/// Must run after every construction path; otherwise IsZalrafen, and every font property
		/// built on it, reads false.
		/// </summary>
		private void CheckIsZalrafen()
		{
			try
			{
				isZalrafen = IsAbsoluteUri && (String.Compare(this.Scheme, ZalrafenProjectSchemeManager.ZALRAFEN_SCHEME, true) == 0);
			}
			catch 
			{
				;
			}
		}

		/// <summary>
		/// Returns the index of the first segment that contains searchString anywhere, ignoring
		/// case, or -1 if none does. Segments keep their trailing slash:
		/// zalrafen:/Fonts/$System$/Arial/Bold gives "/", "Fonts/", "$System$/", "Arial/", "Bold".
		/// </summary>
		private int SegmentStringIndex(string searchString)
		{
			if ((Segments == null) || (Segments.Length == 0)) return -1;
				
			int len = Segments.Length;
			for (int i = 0; i < len; i++)
				if (Segments[i].IndexOf(searchString, StringComparison.InvariantCultureIgnoreCase) > -1) 
					return i;
				
			return -1;
		}

		/// <summary>
		/// Searches only the path, so a pool address with host Fonts and path /a.ttf has no
		/// matching segment: IsFont is false and IsDirectFont is true.
		/// </summary>
		public bool IsFont
		{
			get 
			{
				return 
					IsZalrafen && 
					(SegmentStringIndex(DataPool.Fonts.ToString()) > -1); 
			}
		}
		
		public bool IsSystemFont
		{
			get 
			{	
				return 
					IsFont && 
					(SegmentStringIndex("$System$") > -1);
			}
		}
		
		public bool IsProjectFont
		{
			get 
			{ 
				return 
					IsFont && 
					(SegmentStringIndex("$Project$") > -1); 
			}
		}
	    
		public bool IsDirectFont
		{
			get
			{
				return (IsAbsoluteUri && IsFile) || (IsZalrafen && (!IsProjectFont && !IsSystemFont));
			}
		}
		
		public string ProjectFontName
		{
			get
			{
				if (IsProjectFont)
				{
					// Takes the segment after $Project$, drops its slash and decodes escapes, e.g.
					// My%20Font/ gives My Font; the result is null when $Project$ is the last
					// segment.
					int idx = SegmentStringIndex("$Project$") + 1;
					if (idx < Segments.Length)
						return HttpUtility.UrlDecode(Segments[idx].Replace("/", ""));
				}
				return null;
			}
		}
		
		public string SystemFontFamilyName
		{
			get
			{
				if (IsSystemFont)
				{
					// In the example above, "Arial/" becomes Arial.
					int idx = SegmentStringIndex("$System$") + 1;
					if (idx < Segments.Length)
						return HttpUtility.UrlDecode(Segments[idx].Replace("/", ""));
				}

				return null;
			}
		}
		
		/// <summary>
		/// Reads the two segments after the family (iSys+2 and iSys+3), matching bold or italic
		/// anywhere in each, so /Italic/Bold works as well as /Bold/Italic; missing segments count
		/// as empty. It does not test IsFont, only for a $System$ segment.
		/// </summary>
		public FontStyle SystemFontStyle
		{
			get
			{
				FontStyle ret = FontStyle.Regular;

				int iSys = SegmentStringIndex("$System$");
				if (iSys >= 0)
				{
					string mode1 = (Segments.Length <= iSys+2) ? "" : Segments[iSys+2].ToLower();
					string mode2 = (Segments.Length <= iSys+3) ? "" : Segments[iSys+3].ToLower();

					if (mode1.IndexOf("bold") >= 0) ret |= FontStyle.Bold;
					if (mode2.IndexOf("bold") >= 0) ret |= FontStyle.Bold;

					if (mode1.IndexOf("italic") >= 0) ret |= FontStyle.Italic;
					if (mode2.IndexOf("italic") >= 0) ret |= FontStyle.Italic;
				}
				
				return ret;
			}
		}

        /// <summary>
        /// System fonts print as family plus style words, e.g. "Arial, Bold, Italic"; a missing
        /// family prints as "", and project fonts print their name, which may be null.
        /// </summary>
        public override string ToString()
        {
            if (isZalrafen)
            {
                if (IsSystemFont)
                {
                    string font = SystemFontFamilyName;
                    if (font == null) font = "";

                    FontStyle style = SystemFontStyle;
                    if ((style & FontStyle.Bold) != 0) font += ", Bold";
                    if ((style & FontStyle.Italic) != 0) font += ", Italic";

                    return font;
                }
                else if (IsProjectFont)
                    return ProjectFontName;
                else
                {
                    string local = DisplayPathLocal;
                    // Non-font zalrafen addresses show as the pool-relative path without its
                    // leading slash.
                    if (local.StartsWith("/")) return local.Substring(1);
                    return local;
                }
            }
            else
                return base.ToString();
        }

		/// <summary>
		/// LocalPath is unescaped once more only when UserEscaped is set on the address.
		/// </summary>
		public string DisplayPathLocal
		{
			get 
			{
				if (!UserEscaped)
					return LocalPath;
				else
					return UnescapeDataString(LocalPath);
			}
		}
	}
}
