/*
 * Parses a reverse chaining contextual single substitution subtable in two passes. Read takes the
 * header from the current stream position: the coverage offset and the backtrack and lookahead
 * coverage offsets, all made absolute, plus the substitute glyph IDs. Read2 then parses the main
 * coverage and every context coverage through a static cache keyed by absolute offset. All
 * instances of this class share that cache until ClearTableCache runs. Read must come before
 * Read2, because Read2 uses the offsets that Read stores.
 */
using System.IO;
using Zalrafen.Utilities;
using System.Collections.Generic;
using System;

namespace Zalrafen.Fonts
{
    class ReverseChainCtxSingleSubst : SubstTableBase
    {
        private static Dictionary<int, Coverage> CoverageCache = new Dictionary<int, Coverage>();

        private List<Coverage> backtrackCoverages;
        private List<Coverage> lookAheadCoverages;
        private List<ushort> substitute;

        /// <summary>
        /// Does not seek, so the stream must already be at offset when this is called.
        /// </summary>
        public override void Read(BinaryReader reader, int offset)
        {
            // Format of the substitution table. Value = 1.
            substFormat = reader.ReadUInt16_BE();
            // Offset to Coverage table, from beginning of substitution subtable.
            coverageOffset = offset + reader.ReadUInt16_BE();
            // Number of glyphs in the backtrack sequence. 
            ushort backtrackGlyphCount = reader.ReadUInt16_BE();

            backtrackCoverages = new List<Coverage>(backtrackGlyphCount);

            // Array of offsets to coverage tables in backtrack sequence, in glyph sequence order.
            for (int i = 0; i < backtrackGlyphCount; i++)
            {
                Coverage backtrackCoverage = new Coverage(Coverage.CoverageType.Backtrack);
                backtrackCoverage.offset = offset + reader.ReadUInt16_BE();

                backtrackCoverages.Add(backtrackCoverage);
            }

            // Number of glyphs in the lookahead sequence.
            ushort lookAheadGlyphCount = reader.ReadUInt16_BE();
            lookAheadCoverages = new List<Coverage>(lookAheadGlyphCount);

            // Array of offsets to coverage tables in lookahead sequence, in glyph sequence order.
            for (int i = 0; i < lookAheadGlyphCount; i++)
            {
                Coverage lookAheadCoverage = new Coverage(Coverage.CoverageType.LookAhead);
                lookAheadCoverage.offset = offset + reader.ReadUInt16_BE();

                lookAheadCoverages.Add(lookAheadCoverage);
            }

            // Number of glyph IDs in the Substitute array.
            ushort substituteGlyphCount = reader.ReadUInt16_BE();
            substitute = new List<ushort>(substituteGlyphCount);

            // Array of substitute glyph IDs — ordered by Coverage Index.
            for (int i = 0; i < substituteGlyphCount; i++)
            {
                ushort glyphID = reader.ReadUInt16_BE();

                substitute.Add(glyphID);
            }
        }

        public override void Read2(BinaryReader reader, int offset)
        {
            // Create new array from all coverage offsets
            List<Coverage> allTables = new List<Coverage>();
            List<int> allOffsets = new List<int>();

            // The main coverage is parsed here and then joins the context tables below, so it is
            // cached, or refilled from the cache, just like them.
            coverage = new Coverage();
            coverage.Read(reader, coverageOffset);

            allTables.Add(coverage);
            allOffsets.Add(coverageOffset);

            int count = backtrackCoverages.Count;
            for (int i = 0; i < count; i++)
            {
                allTables.Add(backtrackCoverages[i]);
                allOffsets.Add(backtrackCoverages[i].offset);
            }

            count = lookAheadCoverages.Count;
            for (int i = 0; i < count; i++)
            {
                allTables.Add(lookAheadCoverages[i]);
                allOffsets.Add(lookAheadCoverages[i].offset);
            }

            var tables = allTables.ToArray();
            var offsets = allOffsets.ToArray();

            // Sorts the offsets and moves each table with its key, so the tables are read in
            // ascending file order: offsets 40, 12 and 28 become 12, 28 and 40.
            Array.Sort(offsets, tables);

            allTables = new List<Coverage>(tables);
            allOffsets = new List<int>(offsets);

            count = allTables.Count;
            for (int i = 0; i < count; i++)
            {
                // A miss parses the table and stores this very instance in the cache, while a hit
                // copies the cached data in. As a result, two tables at the same offset, whether
                // here or in another subtable, are parsed only once.
                Coverage ctable = GetTableFromCache(allTables[i].offset);
                if (ctable == null)
                {
                    allTables[i].Read(reader, allTables[i].offset);
                    SetTableToCache(allTables[i], allTables[i].offset);
                }
                else
                {
                    allTables[i].Copy(ctable);
                }
            }
        }

        public override void SetTableToCache(Coverage coverage, int offset)
        {
            // Dictionary.Add throws on a key that is already present, so callers check with
            // GetTableFromCache first, as Read2 does.
            CoverageCache.Add(offset, coverage);
        }

        public override Coverage GetTableFromCache(int offset)
        {
            Coverage coverage = null;
            CoverageCache.TryGetValue(offset, out coverage);
            return coverage;
        }

        public override void ClearTableCache()
        {
            CoverageCache.Clear();
        }

        /// <summary>
        /// Returns an empty glyph list and null lookup indices, whatever was parsed.
        /// </summary>
        public override List<ushort> GetCoveredGlyphs(out List<ushort> subLookupIndices)
        {
            subLookupIndices = null;

            return new List<ushort>();
        }
    }
}
