using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SharpDX;
using SharpDX.DirectWrite;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
	{
	/// <summary>
	/// Reads the GSUB table of a font (http://www.microsoft.com/typography/otspec/gsub.htm): its
	/// script list, feature list and lookup list, and gives the glyphs that the lookups of chosen
	/// scripts cover.
	/// </summary>
	internal class GSubTable : IDisposable
		{
		/// <summary>
		/// Tag packed with the first character in the lowest byte, as for OS2Table and HheaTable.
		/// </summary>
		static int TABLECODE = 'G' | 'S' << 8 | 'U' << 16 | 'B' << 24;

		#region fields
		private DataPointer tableData;
		private IntPtr tableContext;
		private bool? tableReadSucceeded = null;

		/// <summary>
		/// Language systems (the default one first) per script tag, trailing spaces cut.
		/// </summary>
		private Dictionary<string, List<LangSys>> scripts;
		private List<FeatureRecord> featureRecords;
		private List<Lookup> lookups;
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
		internal GSubTable(Font font)
			{
			FontFace = new FontFace(font);
			tableReadSucceeded = FontFace.TryGetFontTable(TABLECODE, out tableData, out tableContext);
			}
		#endregion constructor

		#region methods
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
		/// Reads the header and the three lists. Offsets in the table are relative to the list or
		/// table they stand in; every Read below takes absolute stream positions.
		/// </summary>
		internal bool ParseTable(BinaryReader reader)
			{
			if (tableReadSucceeded == false)
				return false;

			if (!reader.BaseStream.CanSeek)
				throw new InvalidOperationException("Stream must be seekable!");

			reader.BaseStream.Position = 0;
			reader.ReadUInt32_BE(); // version
			int scriptListOffset = reader.ReadUInt16_BE();
			int featureListOffset = reader.ReadUInt16_BE();
			int lookupListOffset = reader.ReadUInt16_BE();

			// Script list: each script's default language system, then its other ones.
			scripts = new Dictionary<string, List<LangSys>>();
			reader.BaseStream.Position = scriptListOffset;
			int scriptCount = reader.ReadUInt16_BE();
			var scriptRecords = new List<KeyValuePair<string, int>>(scriptCount);
			for (int i = 0; i < scriptCount; i++)
				{
				string tag = Encoding.ASCII.GetString(reader.ReadBytes(4)).TrimEnd();
				scriptRecords.Add(new KeyValuePair<string, int>(tag, scriptListOffset + reader.ReadUInt16_BE()));
				}
			foreach (var record in scriptRecords)
				{
				reader.BaseStream.Position = record.Value;
				int defaultLangSysOffset = reader.ReadUInt16_BE();
				int langSysCount = reader.ReadUInt16_BE();
				var offsets = new List<int>();
				if (defaultLangSysOffset != 0)
					offsets.Add(record.Value + defaultLangSysOffset);
				for (int i = 0; i < langSysCount; i++)
					{
					reader.ReadBytes(4); // language tag
					offsets.Add(record.Value + reader.ReadUInt16_BE());
					}
				var langSystems = new List<LangSys>();
				foreach (int offset in offsets)
					{
					var langSys = new LangSys();
					langSys.Read(reader, offset);
					langSystems.Add(langSys);
					}
				scripts[record.Key] = langSystems;
				}

			// Feature list: the records first, then each feature body.
			reader.BaseStream.Position = featureListOffset;
			int featureCount = reader.ReadUInt16_BE();
			featureRecords = new List<FeatureRecord>(featureCount);
			for (int i = 0; i < featureCount; i++)
				{
				var record = new FeatureRecord();
				record.Read(reader, featureListOffset);
				featureRecords.Add(record);
				}
			foreach (var record in featureRecords)
				record.feature.Read(reader, record.featureOffset);

			// Lookup list: each lookup with both passes, then its subtables with both passes.
			reader.BaseStream.Position = lookupListOffset;
			int lookupCount = reader.ReadUInt16_BE();
			var lookupOffsets = new List<int>(lookupCount);
			for (int i = 0; i < lookupCount; i++)
				lookupOffsets.Add(lookupListOffset + reader.ReadUInt16_BE());
			lookups = new List<Lookup>(lookupCount);
			foreach (int offset in lookupOffsets)
				{
				var lookup = new Lookup();
				lookup.Read(reader, offset);
				lookup.Read2(reader, offset);
				foreach (var subTable in lookup.subTables)
					{
					subTable.Read(reader, subTable.offset);
					subTable.Read2(reader, subTable.offset);
					}
				lookups.Add(lookup);
				}
			// The coverage cache of the chained contexts is keyed by stream offset only, so it is
			// emptied before another font is read.
			foreach (var lookup in lookups)
				foreach (var subTable in lookup.subTables)
					subTable.ClearTableCache();

			return true;
			}

		/// <summary>
		/// The glyphs covered by the lookups that the features of the given scripts use, and by the
		/// lookups that contextual lookups call in turn; sorted, without repeats.
		/// </summary>
		internal List<ushort> GetCoveredGlyphs(string[] scriptTags)
			{
			var glyphs = new SortedSet<ushort>();
			if (lookups == null)
				return glyphs.ToList();

			var pending = new Queue<ushort>();
			foreach (string tag in scriptTags)
				{
				List<LangSys> langSystems;
				if (!scripts.TryGetValue(tag.TrimEnd(), out langSystems))
					continue;
				foreach (var langSys in langSystems)
					foreach (ushort featureIndex in langSys.GetFeatureIndices())
						if (featureIndex < featureRecords.Count)
							foreach (ushort lookupIndex in featureRecords[featureIndex].GetLookupIndices())
								pending.Enqueue(lookupIndex);
				}

			var done = new HashSet<ushort>();
			while (pending.Count > 0)
				{
				ushort lookupIndex = pending.Dequeue();
				if (lookupIndex >= lookups.Count || !done.Add(lookupIndex))
					continue;
				List<ushort> subLookupIndices;
				foreach (ushort glyph in lookups[lookupIndex].GetCoveredGlyphs(out subLookupIndices))
					glyphs.Add(glyph);
				foreach (ushort subLookup in subLookupIndices)
					pending.Enqueue(subLookup);
				}
			return glyphs.ToList();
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
