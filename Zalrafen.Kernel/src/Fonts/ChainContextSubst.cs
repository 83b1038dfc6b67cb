using System;
using System.Collections.Generic;
using System.IO;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Parses a chained contextual substitution subtable in any of its three formats. Read records
    /// offsets and counts, and Read2 loads the referenced tables. Offsets are stored as absolute
    /// stream positions (subtable offset plus the relative value).
    /// </summary>
    class ChainContextSubst : SubstTableBase
    {
        /// <summary>
        /// Static, so it is shared by every instance and every font until ClearTableCache runs. It
        /// is keyed only by absolute stream offset, so it must be cleared before reading another
        /// font, or entries from the previous stream will be reused.
        /// </summary>
        private static Dictionary<int, Coverage> CoverageCache = new Dictionary<int, Coverage>();

        #region Format 1 properties
        private List<ChainSubRuleSet> chainSubRuleSets;
        #endregion

        #region Format 2 properties
        private int backtrackClassDefOffset;
        private ClassDef backtrackClassDef;
        private int inputClassDefOffset;
        private ClassDef inputClassDef;
        private int lookaheadClassDefOffset;
        private ClassDef lookaheadClassDef;
        private List<ChainSubClassSet> chainSubClassSets;
        #endregion

        #region Format 3 properties
        private List<Coverage> backtrackCoverages;
        private List<Coverage> inputCoverages;
        private List<Coverage> lookAheadCoverages;
        private List<SubstLookupRecord> substLookupRecords;
        #endregion

        /// <summary>
        /// Leaves the stream positioned after the last field read. In format 1 it also reads the
        /// rule sets and the coverage, so calling Read2 afterwards reads them a second time.
        /// </summary>
        public override void Read(BinaryReader reader, int offset)
        {
            // Jump the stream to the starting offset of the lookup subtable.
            if (reader.BaseStream.Position != offset)
                reader.BaseStream.Position = offset;

            substFormat = reader.ReadUInt16_BE();

            // Read distinct subtable data.
            if (substFormat == 1) //context
            {
                // Offset to Coverage table, from beginning of substitution subtable.
                coverageOffset = offset + reader.ReadUInt16_BE();

                // Number of ChainSubRuleSet tables.
                ushort chainSubRuleSetCount = reader.ReadUInt16_BE();

                // The capacity comes from a ushort, so at most 65535 sets are allocated, and a
                // count of zero gives an empty list.
                chainSubRuleSets = new List<ChainSubRuleSet>(chainSubRuleSetCount);

                // All offsets are read before any set is parsed, because parsing a set moves the
                // stream away from the offset array.
                for (int i = 0; i < chainSubRuleSetCount; i++)
                {
                    ChainSubRuleSet chainSubRuleSet = new ChainSubRuleSet();

                    // Array of offsets to ChainSubRuleSet tables, ordered by coverage index.
                    chainSubRuleSet.offset = offset + reader.ReadUInt16_BE();

                    this.chainSubRuleSets.Add(chainSubRuleSet);
                }

                // Read ChainSubRuleSet tables
                for (int i = 0; i < chainSubRuleSetCount; i++)
                {
                    this.chainSubRuleSets[i].Read(reader, chainSubRuleSets[i].offset);
                }

                // Read Coverage Table
                this.coverage = new Coverage();
                this.coverage.Read(reader, this.coverageOffset);
            }
            else if (substFormat == 2) //class-based
            {
                // Offset to Coverage table, from beginning of substitution subtable.
                coverageOffset = offset + reader.ReadUInt16_BE();
                // Offset to ClassDef table for backtrack context, from beggining of substitution subtable. Should be null if backtrackGlyphCount is 0. 
                backtrackClassDefOffset = reader.ReadUInt16_BE();
                // Zero means the table is absent. Keeping it at 0 instead of adding the subtable
                // offset is what lets Read2 test it with "> 0".
                if (backtrackClassDefOffset > 0)
                {
                    backtrackClassDefOffset += offset;
                }
                // Offset to ClassDef table for input context, from beggining of substitution subtable. Should be null if inputGlyphCount is 1. 
                inputClassDefOffset = reader.ReadUInt16_BE();
                if (inputClassDefOffset > 0)
                {
                    inputClassDefOffset += offset;
                }
                // Offset to ClassDef table for lookahed context, from beggining of substitution subtable. Should be null if lookAheadGlyphCount is 0. 
                lookaheadClassDefOffset = reader.ReadUInt16_BE();
                if (lookaheadClassDefOffset > 0)
                {
                    lookaheadClassDefOffset += offset;
                }

                // Number of ChainSubClassSet offsets in the ChainSubClassSetOffset array. Must be equal to the number of ClassDefIds in the input ClassDef table. 
                ushort subClassSetCount = reader.ReadUInt16_BE();
                chainSubClassSets = new List<ChainSubClassSet>(subClassSetCount);

                // Array of offsets to ChainSubClassSet tables, indexed by input ClassDef ids.
                for (int i = 0; i < subClassSetCount; i++)
                {
                    ChainSubClassSet chainSubClassSet = new ChainSubClassSet();

                    // A zero set offset leaves chainSubClassSet.offset at 0, which Read2 uses to
                    // skip sets that have no rules.
                    int tmpSetOffset = reader.ReadUInt16_BE();
                    if (tmpSetOffset > 0)
                    {
                        chainSubClassSet.offset = tmpSetOffset + offset;
                    }
                    chainSubClassSets.Add(chainSubClassSet);
                }
            }
            else if (substFormat == 3) //coverage-based
            {
                // Number of glyphs in the backtrack sequence.
                ushort backtrackGlyphCount = reader.ReadUInt16_BE();

                backtrackCoverages = new List<Coverage>(backtrackGlyphCount);

                // Array of offsets to coverage tables in backtrack sequence, in glyph sequence order.
                for (int i = 0; i < backtrackGlyphCount; i++)
                {
                    // Only offsets are collected here. The tables are loaded in Read2, after the
                    // lookup records that follow in the stream have been read.
                    Coverage backtrackCoverage = new Coverage(Coverage.CoverageType.Backtrack);
                    backtrackCoverage.offset = offset + reader.ReadUInt16_BE();

                    backtrackCoverages.Add(backtrackCoverage);
                }

                // Number of glyphs in the input sequence.
                ushort inputGlyphCount = reader.ReadUInt16_BE();
                inputCoverages = new List<Coverage>(inputGlyphCount);

                // Array of offsets to coverage tables in input sequence, in glyph sequence order.
                for (int i = 0; i < inputGlyphCount; i++)
                {
                    Coverage inputCoverage = new Coverage(Coverage.CoverageType.Input);
                    inputCoverage.offset = offset + reader.ReadUInt16_BE();

                    inputCoverages.Add(inputCoverage);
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

                // Each record consumes four bytes in sequence. The offset argument is ignored by
                // SubstLookupRecord.Read.
                ushort lookupCount = reader.ReadUInt16_BE();
                substLookupRecords = new List<SubstLookupRecord>(lookupCount);

                // Array of SubstLookupRecords, in design order.
                for (int i = 0; i < lookupCount; i++)
                {
                    SubstLookupRecord SubstLookupRecord = new SubstLookupRecord();
                    SubstLookupRecord.Read(reader, offset);

                    substLookupRecords.Add(SubstLookupRecord);
                }
            }
            else
                throw new FormatException("Unknown ChainContextSubst format!");
        }

        /// <summary>
        /// Second pass, which must run after Read because it relies on the offsets and lists that
        /// Read filled in. For format 3 it throws a NullReferenceException if Read was never
        /// called.
        /// </summary>
        public override void Read2(BinaryReader reader, int offset)
        {
            // Format 1 tables were already parsed in Read. This pass parses them again and
            // replaces the coverage instance.
            if (substFormat == 1)
            {
                // Read ChainSubRuleSet tables
                for (int i = 0; i < chainSubRuleSets.Count; i++)
                {
                    chainSubRuleSets[i].Read(reader, chainSubRuleSets[i].offset);
                }

                // Read Coverage Table
                this.coverage = new Coverage();
                this.coverage.Read(reader, this.coverageOffset);
            }
            else if (substFormat == 2)
            {
                // Read ClassDef tables
                if (backtrackClassDefOffset > 0)
                {
                    this.backtrackClassDef = new ClassDef();
                    this.backtrackClassDef.Read(reader, backtrackClassDefOffset);
                }

                if (inputClassDefOffset > 0)
                {
                    this.inputClassDef = new ClassDef();
                    this.inputClassDef.Read(reader, inputClassDefOffset);
                }

                if (lookaheadClassDefOffset > 0)
                {
                    this.lookaheadClassDef = new ClassDef();
                    this.lookaheadClassDef.Read(reader, lookaheadClassDefOffset);
                }

                // Read ChainSubClassSet tables
                for (int i = 0; i < chainSubClassSets.Count; i++)
                {
                    if (chainSubClassSets[i].offset > 0)
                    {
                        chainSubClassSets[i].Read(reader, chainSubClassSets[i].offset);
                    }
                }

                // Read Coverage Table
                this.coverage = new Coverage();
                this.coverage.Read(reader, this.coverageOffset);
            }
            else if (substFormat == 3)
            {
                // Create new array from all coverage offsets
                List<Coverage> allTables = new List<Coverage>();
                List<int> allOffsets = new List<int>();

                int count = inputCoverages.Count;
                for (int i = 0; i < count; i++)
                {
                    allTables.Add(inputCoverages[i]);
                    allOffsets.Add(inputCoverages[i].offset);
                }

                count = backtrackCoverages.Count;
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

                // Sorts the tables by their offsets, keeping each table paired with its offset.
                // For example, offsets {40, 12, 40} become {12, 40, 40}, so duplicates end up next
                // to each other.
                Array.Sort(offsets, tables);

                allTables = new List<Coverage>(tables);
                allOffsets = new List<int>(offsets);

                count = allTables.Count;
                for (int i = 0; i < count; i++)
                {
                    // When two slots point at the same offset, the first one is parsed and cached,
                    // and the second is filled from the cached copy.
                    Coverage ctable = GetTableFromCache(allTables[i].offset);
                    if (ctable == null)
                    {
                        allTables[i].Read(reader, allTables[i].offset);
                        SetTableToCache(allTables[i], allTables[i].offset);
                    }
                    else
                    {
                        // Copy also overwrites coverageType with the cached table's type. A
                        // lookahead slot that shares an offset with an input table therefore ends
                        // up reporting Input.
                        allTables[i].Copy(ctable);
                    }
                }
            }
            else
                throw new FormatException("Unknown ChainContextSubst format!");

        }

        /// <summary>
        /// Dictionary.Add throws if the offset is already present. Repeated reads are only possible
        /// because lookups go through GetTableFromCache first.
        /// </summary>
        public override void SetTableToCache(Coverage coverage, int offset)
        {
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
        /// Returns the concatenation of glyphs from every coverage table, so duplicates are
        /// possible. Sub-lookup indices are filled only in format 3. Formats 1 and 2 return an
        /// empty list.
        /// </summary>
        public override List<ushort> GetCoveredGlyphs(out List<ushort> subLookupIndices)
        {
            List<ushort> covGlyphs = new List<ushort>();

            if (coverage != null)
            {
                // In format 1, coverage.GetCoveredGlyphs returns the internal glyphArray itself.
                // AddRange copies it, so later changes to covGlyphs do not affect the table.
                covGlyphs.AddRange(coverage.GetCoveredGlyphs());
            }

            if (backtrackCoverages != null && backtrackCoverages.Count > 0)
            {
                foreach (var cov in backtrackCoverages)
                {
                    covGlyphs.AddRange(cov.GetCoveredGlyphs());
                }
            }
            if (inputCoverages != null && inputCoverages.Count > 0)
            {
                foreach (var cov in inputCoverages)
                {
                    covGlyphs.AddRange(cov.GetCoveredGlyphs());
                }
            }
            if (lookAheadCoverages != null && lookAheadCoverages.Count > 0)
            {
                foreach (var cov in lookAheadCoverages)
                {
                    covGlyphs.AddRange(cov.GetCoveredGlyphs());
                }
            }

            subLookupIndices = new List<ushort>();
            if (substLookupRecords != null)
            {
                foreach (var record in substLookupRecords)
                {
                    subLookupIndices.Add(record.lookupListIndex);
                }
            }

            return covGlyphs;
        }
    }

    /// <summary>
    /// Holds the class-based rules for one input class in format 2.
    /// </summary>
    class ChainSubClassSet
    {
        #region Properties

        internal int offset;

        private List<ChainSubClassRule> chainSubClassRules;

        #endregion

        #region Methods

        internal void Read(BinaryReader reader, int offset)
        {
            if (reader.BaseStream.Position != offset)
                reader.BaseStream.Position = offset;

            // Number of ChainSubClassRule tables.
            ushort chainSubClassRuleCount = reader.ReadUInt16_BE();

            chainSubClassRules = new List<ChainSubClassRule>(chainSubClassRuleCount);

            // Offsets to ChainSubClassRule tables.
            for (int i = 0; i < chainSubClassRuleCount; i++)
            {
                ChainSubClassRule chainSubClassRule = new ChainSubClassRule();
                // Rule offsets are relative to this set's start, not to the subtable.
                chainSubClassRule.offset = reader.ReadUInt16_BE() + offset;

                chainSubClassRules.Add(chainSubClassRule);
            }

            // Read ChainSubClassRule tables
            for (int i = 0; i < chainSubClassRuleCount; i++)
            {
                chainSubClassRules[i].Read(reader, chainSubClassRules[i].offset);
            }
        }

        #endregion
    }

    class ChainSubClassRule
    {
        #region Properties

        internal int offset;

        private List<UInt16> backtrack;
        private List<UInt16> input;
        private List<UInt16> lookAhead;
        private List<SubstLookupRecord> substLookupRecords;

        #endregion

        #region Methods

        /// <summary>
        /// Reads class IDs, not glyph IDs. They are meaningful only when read against the ClassDef
        /// tables of the parent subtable.
        /// </summary>
        internal void Read(BinaryReader reader, int offset)
        {
            if (reader.BaseStream.Position != offset)
                reader.BaseStream.Position = offset;

            // Number of classes in the backtrack sequence.
            UInt16 glyphCount = reader.ReadUInt16_BE();

            backtrack = new List<UInt16>(glyphCount);

            // Array of backtrack ClassIDs.
            for (int i = 0; i < glyphCount; i++)
            {
                UInt16 classID = reader.ReadUInt16_BE();
                this.backtrack.Add(classID);
            }

            // Number of classes in the input sequence.
            glyphCount = reader.ReadUInt16_BE();

            input = new List<UInt16>(glyphCount);

            // Array of input ClassIDs. The first class is not stored.
            for (int i = 0; i < glyphCount - 1; i++)
            {
                UInt16 classID = reader.ReadUInt16_BE();

                this.input.Add(classID);
            }

            // Number of classes in the lookAhead sequence.
            glyphCount = reader.ReadUInt16_BE();

            lookAhead = new List<UInt16>(glyphCount);

            // Array of lookAhead ClassIDs.
            for (int i = 0; i < glyphCount; i++)
            {
                UInt16 classID = reader.ReadUInt16_BE();

                this.lookAhead.Add(classID);
            }

            // Number of SubstLookupRecords.
            UInt16 recordCount = reader.ReadUInt16_BE();

            // Array of SubstLookupRecords, in design order.
            substLookupRecords = new List<SubstLookupRecord>(recordCount);

            for (int i = 0; i < recordCount; i++)
            {
                SubstLookupRecord SubstLookupRecord = new SubstLookupRecord();
                // Records contain no offsets, so 0 is passed here.
                SubstLookupRecord.Read(reader, 0);

                substLookupRecords.Add(SubstLookupRecord);
            }
        }

        #endregion
    }

    class ChainSubRuleSet
    {
        #region Properties

        internal int offset;

        private List<ChainSubRule> chainSubRules;

        #endregion

        #region Methods

        /// <summary>
        /// Seeks to offset before reading, so the stream does not need to be positioned at the set.
        /// </summary>
        internal void Read(BinaryReader reader, int offset)
        {
            if (reader.BaseStream.Position != offset)
                reader.BaseStream.Position = offset;

            // Number of ChainSubRule tables.
            ushort chainSubRuleCount = reader.ReadUInt16_BE();
            chainSubRules = new List<ChainSubRule>(chainSubRuleCount);

            // Offsets to ChainSubRule tables.
            for (int i = 0; i < chainSubRuleCount; i++)
            {
                ChainSubRule chainSubRule = new ChainSubRule();
                // Offsets are relative to the rule set, so a rule at +6 in a set at 200 is read
                // from 206.
                chainSubRule.offset = reader.ReadUInt16_BE() + offset;

                chainSubRules.Add(chainSubRule);
            }

            // Read ChainSubRule tables
            for (int i = 0; i < chainSubRuleCount; i++)
            {
                chainSubRules[i].Read(reader, chainSubRules[i].offset);
            }
        }

        #endregion
    }

    class ChainSubRule
    {
        #region Properties

        internal int offset;
        internal List<ushort> backtrack;
        internal List<ushort> input;
        internal List<ushort> lookAhead;
        internal List<SubstLookupRecord> substLookupRecords;

        #endregion

        #region Methods

        /// <summary>
        /// Reads glyph IDs directly. Like ChainSubRuleSet.Read, it seeks to offset before reading
        /// the rule.
        /// </summary>
        internal void Read(BinaryReader reader, int offset)
        {
            if (reader.BaseStream.Position != offset)
                reader.BaseStream.Position = offset;

            // glyphCount. Number of glyphs in the backtrack sequence. 
            ushort backtrackGlyphCount = reader.ReadUInt16_BE();

            this.backtrack = new List<ushort>(backtrackGlyphCount);

            // Array of backtrack glyph IDs.
            for (int i = 0; i < backtrackGlyphCount; i++)
            {
                ushort glyphID = reader.ReadUInt16_BE();

                this.backtrack.Add(glyphID);
            }

            // inputGlyphCount. Total number of glyphs in the input sequence.
            ushort inputGlyphCount = reader.ReadUInt16_BE();

            this.input = new List<ushort>(inputGlyphCount);

            // Array of input glyph IDs. The first glyph is not stored.
            for (int i = 0; i < inputGlyphCount - 1; i++)
            {
                ushort glyphID = reader.ReadUInt16_BE();

                this.input.Add(glyphID);
            }

            // lookaheadGlyphCount. Total number of glyphs in the lookAhead sequence.
            ushort lookAheadGlyphCount = reader.ReadUInt16_BE();

            this.lookAhead = new List<ushort>(lookAheadGlyphCount);

            // Array of glyphIDs in the lookAhead.
            for (int i = 0; i < lookAheadGlyphCount; i++)
            {
                ushort glyphID = reader.ReadUInt16_BE();

                this.lookAhead.Add(glyphID);
            }

            // Number of SubstLookupRecords.
            UInt16 recordCount = reader.ReadUInt16_BE();

            // Array of SubstLookupRecords, in design order.
            this.substLookupRecords = new List<SubstLookupRecord>(recordCount);
            for (int i = 0; i < recordCount; i++)
            {
                SubstLookupRecord SubstLookupRecord = new SubstLookupRecord();
                SubstLookupRecord.Read(reader, 0);

                substLookupRecords.Add(SubstLookupRecord);
            }
        }

        #endregion
    }
}
