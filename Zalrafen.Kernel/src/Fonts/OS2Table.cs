using System;
using System.IO;
using SharpDX;
using SharpDX.DirectWrite;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
	{
	#region doc
	/// <summary>
	/// Reads the OS/2 table of a font. The documentation provided by Microsoft at 
	/// http://www.microsoft.com/typography/otspec/os2.htm describes the fields.
	/// 
	/// Version 0 version of the OS/2 table is more commonly called the 1.0 version. Fields that
	/// a shorter table version does not contain are left unset.
	/// </summary>
	#endregion
	internal class OS2Table : IDisposable
		{
		#region constants / structs
		/// <summary>
		/// Table tag packed with its first character in the lowest byte, so 'O' sits in bits 0-7
		/// and '2' in bits 24-31, which is the form TryGetFontTable is given here.
		/// </summary>
		static int TABLECODE = 'O' | 'S' << 8 | '/' << 16 | '2' << 24;
		#endregion constants/ structs

		#region fields
		private DataPointer tableData;
		private IntPtr tableContext;

		/// <summary>
		/// Stays null only until the constructor has run; after that it holds whether the font
		/// supplied an OS/2 table.
		/// </summary>
		private bool? tableReadSucceeded = null;


		#region data

		internal ushort? Version;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#xavgcharwidth
		/// </summary>
		internal short? AvgCharWidth;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#wtclass
		/// </summary>
		internal ushort? WeightClass;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#wdthclass
		/// </summary>
		internal ushort? WidthClass;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#fstype
		/// </summary>
		internal ushort? FSType;

		internal short? SubscriptXSize;

		internal short? SubscriptYSize;

		internal short? SubscriptXOffset;

		internal short? SubscriptYOffset;

		internal short? SuperscriptXSize;

		internal short? SuperscriptYSize;

		internal short? SuperscriptXOffset;

		internal short? SuperscriptYOffset;

		internal short? StrikeoutSize;

		internal short? StrikeoutPosition;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#bfamilytype
		/// </summary>
		internal short? FamilyClass;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#pose
		/// </summary>
		internal byte[] Panose;

		internal uint? UnicodeRange1;

		internal uint? UnicodeRange2;

		internal uint? UnicodeRange3;

		internal uint? UnicodeRange4;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#achvendid
		/// </summary>
		internal sbyte[] VendID;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#fsselection
		/// </summary>
		internal ushort? Selection;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#usindex
		/// </summary>
		internal ushort? FirstCharIndex;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#usindex
		/// </summary>
		internal ushort? LastCharIndex;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#ascend
		/// </summary>
		internal short? TypoAscender;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#descend
		/// </summary>
		internal short? TypoDescender;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#linegap
		/// </summary>
		internal short? TypoLineGap;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#winascent
		/// </summary>
		internal ushort? WinAscent;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#windescent
		/// </summary>
		internal ushort? WinDescent;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#cpr
		/// </summary>
		internal uint? CodePageRange1;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#cpr
		/// </summary>
		internal uint? CodePageRange2;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#vertick
		/// </summary>
		internal short? xHeight;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#vertick
		/// </summary>
		internal short? CapHeight;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#indexind
		/// </summary>
		internal ushort? DefaultChar;

		/// <summary>
		/// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#indexind
		/// </summary>
		internal ushort? BreakChar;

        /// <summary>
        /// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#upointsize
        /// </summary>
		internal ushort? MaxContext;

        /// <summary>
        /// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#upointsz
        /// </summary>
        internal ushort? LowerOpticalPointSize;

        /// <summary>
        /// see OpenType documentation http://www.microsoft.com/typography/otspec/os2.htm#upointsz
        /// </summary>
		internal ushort? UpperOpticalPointSize;
		#endregion data
		#endregion fields

		#region properties
		internal FontFace FontFace
			{
			get;
			private set;
			}

		internal bool HasTable
			{ 
			get
				{ 
				return tableReadSucceeded == true; 
				} 
			}
		#endregion properties

		#region constructor

		internal OS2Table(Font font)
			{
			// A new FontFace is created per table reader; the table data and context below belong
			// to this face.
			FontFace = new FontFace(font);
			// The lookup happens once, here; both ParseTable overloads rely on this result instead
			// of querying the font again.
			tableReadSucceeded = FontFace.TryGetFontTable(TABLECODE, out tableData, out tableContext);
			}

		#endregion constructor

		#region methods
		internal bool? ParseTable()
			{
			// Without a table there is nothing to read, so the lookup result (false) is passed
			// back and every field stays null.
			if (tableReadSucceeded != true)
				{
				return tableReadSucceeded;
				}

			var reader = new BinaryReader(tableData.ToDataStream());
			return ParseTable(reader);
			}
		
		/// <summary>
		/// Returns true whenever a table was found, even if reading stopped partway; callers tell
		/// what was read by which fields are non-null.
		/// </summary>
		internal bool ParseTable(BinaryReader reader)
			{
			if (tableReadSucceeded == false)
				return false;

			// A non-seekable stream is rejected before any field is read, so in that case Version
			// and the rest stay untouched.
			if (!reader.BaseStream.CanSeek)
				throw new InvalidOperationException("Stream must be seekable!");

			// Fields are read strictly in the table's byte order; inserting, removing or
			// reordering a read shifts every later field.
			try
				{
				#region Read out data
				// Version is read without Check, so it is the first read to fail on an empty
				// stream.
				Version = reader.ReadUInt16_BE();

                // Check only tests the reader for null and does not look at the remaining length;
                // a table shorter than the newest layout ends reading through the exception caught
                // below, leaving every later field null.
                if (Check(reader))
					AvgCharWidth = reader.ReadInt16_BE();

				if (Check(reader))
					WeightClass = reader.ReadUInt16_BE();

				if (Check(reader))
					WidthClass = reader.ReadUInt16_BE();

				if (Check(reader))
					FSType = reader.ReadUInt16_BE();

				if (Check(reader))
					SubscriptXSize = reader.ReadInt16_BE();

				if (Check(reader))
					SubscriptYSize = reader.ReadInt16_BE();

				if (Check(reader))
					SubscriptXOffset = reader.ReadInt16_BE();

				if (Check(reader))
					SubscriptYOffset = reader.ReadInt16_BE();

				if (Check(reader))
					SuperscriptXSize = reader.ReadInt16_BE();

				if (Check(reader))
					SuperscriptYSize = reader.ReadInt16_BE();

				if (Check(reader))
					SuperscriptXOffset = reader.ReadInt16_BE();

				if (Check(reader))
					SuperscriptYOffset = reader.ReadInt16_BE();

				if (Check(reader))
					StrikeoutSize = reader.ReadInt16_BE();

				if (Check(reader))
					StrikeoutPosition = reader.ReadInt16_BE();

				if (Check(reader))
					FamilyClass = reader.ReadInt16_BE();

				// BinaryReader.ReadBytes returns fewer than 10 bytes rather than throwing when the
				// stream runs out, so Panose can be shorter than 10.
				if (Check(reader))
					Panose = reader.ReadBytes(10);

				if (Check(reader))
					UnicodeRange1 = reader.ReadUInt32_BE();

				if (Check(reader))
					UnicodeRange2 = reader.ReadUInt32_BE();

				if (Check(reader))
					UnicodeRange3 = reader.ReadUInt32_BE();

				if (Check(reader))
					UnicodeRange4 = reader.ReadUInt32_BE();

				// The array is created before the reads, so on a short table VendID is non-null
				// and any bytes not reached keep the value 0.
				VendID = new sbyte[4];
				for (int i = 0; i < 4; i++)
					{
					if (Check(reader))
						VendID[i] = reader.ReadSByte();
					}

				if (Check(reader))
					Selection = reader.ReadUInt16_BE();

				if (Check(reader))
					FirstCharIndex = reader.ReadUInt16_BE();

				if (Check(reader))
					LastCharIndex = reader.ReadUInt16_BE();

				if (Check(reader))
					TypoAscender = reader.ReadInt16_BE();

				if (Check(reader))
					TypoDescender = reader.ReadInt16_BE();

				if (Check(reader))
					TypoLineGap = reader.ReadInt16_BE();

				if (Check(reader))
					WinAscent = reader.ReadUInt16_BE();

				if (Check(reader))
					WinDescent = reader.ReadUInt16_BE();

				if (Check(reader))
					CodePageRange1 = reader.ReadUInt32_BE();

				if (Check(reader))
					CodePageRange2 = reader.ReadUInt32_BE();

				if (Check(reader))
					xHeight = reader.ReadInt16_BE();

				if (Check(reader))
					CapHeight = reader.ReadInt16_BE();

                if (Check(reader))
					DefaultChar = reader.ReadUInt16_BE();

				if (Check(reader))
					BreakChar = reader.ReadUInt16_BE();

				// MaxContext and the fields above it back to CodePageRange1 exist only in later
				// table versions; for an older, shorter table the read throws and these stay null.
				if (Check(reader))
					MaxContext = reader.ReadUInt16_BE();

				if (Check(reader))
					LowerOpticalPointSize = reader.ReadUInt16_BE();

				if (Check(reader))
					UpperOpticalPointSize = reader.ReadUInt16_BE();

#endregion
				}
			catch (Exception)
				{
				}

			// Also reached after a read failed partway, so true means "table present", not "all
			// fields filled".
			return true;
			}

		/// <summary>
		/// Returns false only for a null reader; it never reports the end of the data.
		/// </summary>
		private static bool Check(BinaryReader reader)
			{
			if (reader == null)
				return false;

			return true;
			}

		/// <summary>
		/// Releases the table context and the font face created by the constructor.
		/// </summary>
		public void Dispose()
			{
			if (FontFace != null && tableContext != IntPtr.Zero)
				{
				FontFace.ReleaseFontTable(tableContext);
				tableContext = IntPtr.Zero;
				}

			if (FontFace != null)
				{
				FontFace.Dispose();
				FontFace = null;
				}
			}
		#endregion methods
		}
	}
