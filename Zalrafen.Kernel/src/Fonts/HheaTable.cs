/*
 * Reads a font's horizontal header table through DirectWrite into nullable fields. The constructor
 * wraps the font in a FontFace and asks it for the table by its four-character tag, keeping the
 * data pointer and a context handle. ParseTable then reads the fields in table order from that
 * data. Dispose must run afterwards to give the context back to the face and then dispose the
 * face.
 */
using System;
using System.IO;
using SharpDX;
using SharpDX.DirectWrite;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
	{
	internal class HheaTable : IDisposable
		{
		/// <summary>
		/// The tag is packed with the first character in the low byte, so 'h','h','e','a' become
		/// 0x61656868.
		/// </summary>
		static int TABLECODE = 'h' | 'h' << 8 | 'e' << 16 | 'a' << 24;

		#region fields
		private DataPointer tableData;
		private IntPtr tableContext;

		private bool? tableReadSucceeded = null;

		#region data

		internal int? Version;

		internal short? Ascender;

		internal short? Descender;

		internal short? LineGap;

		internal ushort? AdvanceWidthMax;

		internal short? MinLeftSideBearing;

		internal short? MinRightSideBearing;

		internal short? XMaxExtent;

		internal short? CaretSlopeRise;

		internal short? CaretSlopeRun;

		internal short? CaretOffset;

		/// <summary>
		/// Reserved; must be 0 from the OpenType documentation
		/// see http://www.microsoft.com/typography/otspec/hhea.htm 
		/// </summary>
		private short? reserved1;

		/// <summary>
		/// Reserved; must be 0 from the OpenType documentation 
		/// see http://www.microsoft.com/typography/otspec/hhea.htm
		/// </summary>
		private short? reserved2;

		/// <summary>
		/// Reserved; must be 0 from the OpenType documentation 
		/// see http://www.microsoft.com/typography/otspec/hhea.htm
		/// </summary>
		private short? reserved3;

		/// <summary>
		/// Reserved; must be 0 from the OpenType documentation 
		/// see http://www.microsoft.com/typography/otspec/hhea.htm
		/// </summary>
		private short? reserved4;

		internal short? MetricDataFormat;

		internal ushort? NumberOfHMetrics;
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

		internal HheaTable(Font font)
			{
			FontFace = new FontFace(font);
			// False when the font has no such table; a true result leaves tableContext holding a
			// handle that only Dispose releases.
			tableReadSucceeded = FontFace.TryGetFontTable(TABLECODE, out tableData, out tableContext);
			}

		#endregion constructor

		#region methods
		/// <summary>
		/// Returns false without reading when the table was not found; otherwise returns the result
		/// of the reader overload.
		/// </summary>
		internal bool? ParseTable()
			{
			if (tableReadSucceeded != true)
				{
				return tableReadSucceeded;
				}

			var reader = new BinaryReader(tableData.ToDataStream());
			return ParseTable(reader);
			}

		/// <summary>
		/// Any seekable reader may be passed. A non-seekable stream throws before anything is read.
		/// </summary>
		internal bool ParseTable(BinaryReader reader)
			{
			if (tableReadSucceeded == false)
				return false;

			if (!reader.BaseStream.CanSeek)
				throw new InvalidOperationException("Stream must be seekable!");

			try
				{
				#region reading values
				// Version takes four bytes, so Ascender starts at offset 4. Every later field is
				// two bytes, which puts NumberOfHMetrics at offset 34 of a 36-byte table.
				Version = reader.ReadInt32_BE();

				if (Check(reader))
					Ascender = reader.ReadInt16_BE();

                if (Check(reader))
					Descender = reader.ReadInt16_BE();

				if (Check(reader))
					LineGap = reader.ReadInt16_BE();

				if (Check(reader))
					AdvanceWidthMax = reader.ReadUInt16_BE();

				if (Check(reader))
					MinLeftSideBearing = reader.ReadInt16_BE();

				if (Check(reader))
					MinRightSideBearing = reader.ReadInt16_BE();

				if (Check(reader))
					XMaxExtent = reader.ReadInt16_BE();

                if (Check(reader))
					CaretSlopeRise = reader.ReadInt16_BE();

				if (Check(reader))
					CaretSlopeRun = reader.ReadInt16_BE();

				if (Check(reader))
					CaretOffset = reader.ReadInt16_BE();

				if (Check(reader))
					reserved1 = reader.ReadInt16_BE();

				if (Check(reader))
					reserved2 = reader.ReadInt16_BE();

				if (Check(reader))
					reserved3 = reader.ReadInt16_BE();

				if (Check(reader))
					reserved4 = reader.ReadInt16_BE();

				if (Check(reader))
					MetricDataFormat = reader.ReadInt16_BE();

				if (Check(reader))
					NumberOfHMetrics = reader.ReadUInt16_BE();
				#endregion reading
				}
			catch (Exception)
				{
				}
			// Reached even when a read threw partway, for example on a table cut short. In that
			// case the fields after the failed read stay null.
			return true;
			}

		/// <summary>
		/// Returns false only for a null reader.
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
			// The context is released before the face it came from is disposed. Zeroing it and
			// nulling the face make a second Dispose call do nothing.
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
