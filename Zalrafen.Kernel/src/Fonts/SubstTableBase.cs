/*
 * Defines the GSUB subtable classes: a factory maps each lookup type to one subclass, each
 * subclass parses its subtable from an absolute offset, and GetCoveredGlyphs reports the glyph ids
 * the subtable mentions as inputs and outputs. Reading follows a fixed order: a parent reads all
 * of its child offsets first and only then seeks to each child, because every child Read moves the
 * stream. ContextSubst splits this across Read, which takes only offsets, and Read2, which follows
 * them and must come second. The glyph lists returned here can contain repeated ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// GSUB SubTable base class.
    /// </summary>
    abstract class SubstTableBase
    {
        /// <summary>
        /// Absolute start of this subtable, filled in by Lookup.Read from the lookup's offset
        /// array.
        /// </summary>
        internal int offset;
        internal UInt16 substFormat;
        /// <summary>
        /// Absolute position of the coverage table: the stored value plus the subtable start.
        /// </summary>
        internal int coverageOffset;
        /// <summary>
        /// Stays null until a subclass parses coverage; ContextSubst format 3 never sets it.
        /// </summary>
        internal Coverage coverage;

        public abstract void Read(BinaryReader reader, int offset);

        /// <summary>
        /// 各小节目中涉及的字符码
        /// </summary>
        public abstract List<UInt16> GetCoveredGlyphs(out List<UInt16> subLookupIndices);

        /// <summary>
        /// Second parsing pass; the base version does nothing, and ContextSubst uses it to follow
        /// the offsets its Read gathered.
        /// </summary>
        public virtual void Read2(BinaryReader reader, int offset) { }

        /// <summary>
        /// Cache hooks: the base versions store nothing, and GetTableFromCache returns null.
        /// </summary>
        public virtual void SetTableToCache(Coverage coverage, int offset) { }

        public virtual Coverage GetTableFromCache(int offset)
        {
            return null;
        }

        public virtual void ClearTableCache() { }


        internal static SubstTableBase GetSubTableInstance(Lookup.LookupType lookupType, int i = 0)
        {
            SubstTableBase subTable = null;
            // Values 1 to 8 map one-to-one onto subclasses; any other value, e.g. 0 or 9, throws
            // FormatException.
            switch (lookupType)
            {
                case Lookup.LookupType.Single:
                    subTable = new SingleSubst();
                    break;
                case Lookup.LookupType.Multiple:
                    subTable = new MultipleSubst();
                    break;
                case Lookup.LookupType.Alternate:
                    subTable = new AlternateSubst();
                    break;
                case Lookup.LookupType.Ligature:
                    subTable = new LigatureSubst();
                    break;
                case Lookup.LookupType.Context:
                    subTable = new ContextSubst();
                    break;
                case Lookup.LookupType.ChainingContext:
                    subTable = new ChainContextSubst();
                    break;
                case Lookup.LookupType.ExtensionSubstitution:
                    subTable = new ExtSubstSubst();
                    break;
                case Lookup.LookupType.ReverseChainingContextCingle:
                    subTable = new ReverseChainCtxSingleSubst();
                    break;
                default:
                    throw new FormatException("Unknown Lookup Subtable format!");
            }
            return subTable;
        }
    }

    /// <summary>
    /// lookupType = 1
    /// </summary>
    class SingleSubst : SubstTableBase
    {
        /// <summary>
        /// In format 1 each output is the input glyph plus this signed delta.
        /// </summary>
        Int16 deltaGlyphID; //substFormat = 1
        List<UInt16> substitute; //substFormat = 2


        public override void Read(BinaryReader reader, int offset)
        {
            // Each Read seeks to its own absolute start, so subtables can be read in any order.
            if (reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            substFormat = reader.ReadUInt16_BE();
            // Made absolute here but read last, once the format-specific fields are consumed.
            coverageOffset = reader.ReadUInt16_BE() + offset;

            if (substFormat == 1)
            {
                deltaGlyphID = reader.ReadInt16_BE();
            }
            else if (substFormat == 2)
            {
                var glyphCount = reader.ReadUInt16_BE();
                substitute = new List<ushort>(glyphCount);
                for (int i = 0; i < glyphCount; i++)
                {
                    substitute.Add(reader.ReadUInt16_BE());
                }
            }
            else
            {
                // Formats other than 1 and 2 stop parsing before coverage is read.
                throw new FormatException("Unknown Single substitution Format!");
            }

            coverage = new Coverage();
            coverage.Read(reader, coverageOffset);
        }

        public override List<UInt16> GetCoveredGlyphs(out List<UInt16> subLookupIndices)
        {
            if(substFormat == 2 && substitute == null)
            {
                throw new NullReferenceException("substitute is null");
            }
            List<UInt16> glyphs = new List<ushort>();

            // The result lists the inputs first, then the outputs.
            List<UInt16> coveredGlyphs = coverage.GetCoveredGlyphs();

            glyphs.AddRange(coveredGlyphs);
            if (substFormat == 1)
            {
                foreach (UInt16 g in coveredGlyphs)
                {
                    // The sum is cast to 16 bits and wraps: glyph 10 with delta -3 gives 7, glyph
                    // 2 with delta -5 gives 65533.
                    glyphs.Add((UInt16)(g + deltaGlyphID));
                }
            }
            else
            {
                glyphs.AddRange(substitute);
            }

            // No nested lookups here, so null is returned, which Lookup skips.
            subLookupIndices = null;
            return glyphs;
        }
    }

    /// <summary>
    /// lookupType = 2
    /// </summary>
    class MultipleSubst : SubstTableBase
    {
        List<Sequence> sequences;

        public override void Read(BinaryReader reader, int offset)
        {
            if (reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            substFormat = reader.ReadUInt16_BE();
            coverageOffset = reader.ReadUInt16_BE() + offset;

            var seqCount = reader.ReadUInt16_BE();
            sequences = new List<Sequence>(seqCount);
            // All sequence offsets are read before any sequence is parsed, because Sequence.Read
            // seeks away from this offset array.
            for (int i = 0; i < seqCount; i++)
            {
                Sequence seq = new Sequence();
                seq.offset = reader.ReadUInt16_BE() + offset;
                sequences.Add(seq);
            }

            for (int i = 0; i < seqCount; i++)
            {
                sequences[i].Read(reader, sequences[i].offset);
            }

            coverage = new Coverage();
            coverage.Read(reader, coverageOffset);
        }

        public override List<ushort> GetCoveredGlyphs(out List<UInt16> subLookupIndices)
        {
            if(sequences == null)
            {
                throw new NullReferenceException("sequences is null");
            }
            List<UInt16> glyphs = new List<ushort>();
            // Coverage inputs come first, then every sequence's outputs; an id repeats when
            // sequences share glyphs.
            glyphs.AddRange(coverage.GetCoveredGlyphs());
            foreach (var seq in sequences)
            {
                glyphs.AddRange(seq.GetCoveredGlyphs());
            }

            subLookupIndices = null;
            return glyphs;
        }
    }

    /// <summary>
    /// One output glyph list of a multiple substitution, read from its absolute offset.
    /// </summary>
    class Sequence
    {
        internal int offset;
        List<UInt16> substitute;

        internal void Read(BinaryReader reader, int offset)
        {
            if(reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            var glyphCount = reader.ReadUInt16_BE();
            substitute = new List<ushort>(glyphCount);
            for (int i = 0; i < glyphCount; i++)
            {
                substitute.Add(reader.ReadUInt16_BE());
            }

        }

        internal List<ushort> GetCoveredGlyphs()
        {
            if(substitute == null)
            {
                throw new NullReferenceException("substitute is null!");
            }
            // Returns the stored list itself; MultipleSubst copies it with AddRange.
            return substitute;
        }
    }


    /// <summary>
    /// lookupType = 3
    /// </summary>
    class AlternateSubst : SubstTableBase
    {
        List<AlternateSet> alternateSets;
        public override void Read(BinaryReader reader, int offset)
        {
            if (reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            substFormat = reader.ReadUInt16_BE();
            coverageOffset = reader.ReadUInt16_BE() + offset;

            // Counts alternate sets; as in the other types, all their offsets are gathered before
            // any set is read.
            var seqCount = reader.ReadUInt16_BE();
            alternateSets = new List<AlternateSet>(seqCount);
            for (int i = 0; i < seqCount; i++)
            {
                AlternateSet alter = new AlternateSet();
                alter.offset = reader.ReadUInt16_BE() + offset;
                alternateSets.Add(alter);
            }

            for (int i = 0; i < seqCount; i++)
            {
                alternateSets[i].Read(reader, alternateSets[i].offset);
            }

            coverage = new Coverage();
            coverage.Read(reader, coverageOffset);
        }

        public override List<ushort> GetCoveredGlyphs(out List<UInt16> subLookupIndices)
        {
            if(alternateSets == null)
            {
                throw new NullReferenceException("alternateSets is null");
            }
            List<UInt16> glyph = new List<ushort>();

            glyph.AddRange(coverage.GetCoveredGlyphs());
            foreach (var item in alternateSets)
            {
                glyph.AddRange(item.GetCoveredGlyphs());
            }
            subLookupIndices = null;
            return glyph;
        }
    }

    /// <summary>
    /// One list of alternate glyph ids, read from the absolute offset its parent computed.
    /// </summary>
    class AlternateSet
    {
        internal int offset;
        internal List<UInt16> alternates;

        public void Read(BinaryReader reader, int offset)
        {
            if (reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            var alternateCount = reader.ReadUInt16_BE();
            alternates = new List<ushort>(alternateCount);
            for (int i = 0; i < alternateCount; i++)
            {
                alternates.Add(reader.ReadUInt16_BE());
            }
        }

        internal List<ushort> GetCoveredGlyphs()
        {
            if(alternates == null)
            {
                throw new NullReferenceException("alternates is null!");
            }
            // Returns the stored list itself; AlternateSubst copies it into its result.
            return alternates;
        }
    }

    /// <summary>
    /// lookupType = 4
    /// </summary>
    class LigatureSubst : SubstTableBase
    {
        List<LigatureSet> ligatureSets;
        public override void Read(BinaryReader reader, int offset)
        {
            if (reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            // Offsets on three levels are each made absolute against their own parent: subtable,
            // ligature set, ligature.
            substFormat = reader.ReadUInt16_BE();
            coverageOffset = reader.ReadUInt16_BE() + offset;

            var ligCount = reader.ReadUInt16_BE();
            ligatureSets = new List<LigatureSet>(ligCount);
            for (int i = 0; i < ligCount; i++)
            {
                LigatureSet lig = new LigatureSet();
                lig.offset = reader.ReadUInt16_BE() + offset;
                ligatureSets.Add(lig);
            }

            for (int i = 0; i < ligCount; i++)
            {
                ligatureSets[i].Read(reader, ligatureSets[i].offset);
            }

            coverage = new Coverage();
            coverage.Read(reader, coverageOffset);
        }

        public override List<ushort> GetCoveredGlyphs(out List<UInt16> subLookupIndices)
        {

            if(ligatureSets == null)
            {
                throw new NullReferenceException("ligatureSets is null");
            }

            List<UInt16> glyphs = new List<ushort>();

            glyphs.AddRange(coverage.GetCoveredGlyphs());
            foreach (var item in ligatureSets)
            {
                glyphs.AddRange(item.GetCoveredGlyphs());
            }

            subLookupIndices = null;
            return glyphs;
        }
    }

    class LigatureSet
    {
        internal int offset;
        List<Ligature> ligatures;

        internal void Read(BinaryReader reader, int offset)
        {
            if(reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            var ligCount = reader.ReadUInt16_BE();
            ligatures = new List<Ligature>(ligCount);
            for (int i = 0; i < ligCount; i++)
            {
                Ligature lig = new Ligature();
                // Ligature offsets are relative to this set, not to the subtable.
                lig.offset = reader.ReadUInt16_BE() + offset;
                ligatures.Add(lig);
            }

            for (int i = 0; i < ligCount; i++)
            {
                ligatures[i].Read(reader, ligatures[i].offset);
            }
        }

        /// <summary>
        /// Concatenates the components and the result glyph of every ligature in the set, in stored
        /// order.
        /// </summary>
        public List<ushort> GetCoveredGlyphs()
        {
            if(ligatures == null)
            {
                throw new NullReferenceException("ligatures is null");
            }
            List<UInt16> glyphs = new List<ushort>();
            foreach (var item in ligatures)
            {
                glyphs.AddRange(item.GetCoveredGlyphs());
            }
            return glyphs;
        }
    }

    class Ligature
    {
        internal int offset;
        UInt16 ligGlyph;
        List<UInt16> components;

        internal void Read(BinaryReader reader, int offset)
        {
            if(reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            ligGlyph = reader.ReadUInt16_BE();
            // The stored count includes a first component that is not listed here, so a stored 3
            // reads 2 glyph ids; a stored 0 becomes -1 and the List constructor throws.
            var compCount = (Int16)(reader.ReadInt16_BE() - 1);
            components = new List<ushort>(compCount);
            for (int i = 0; i < compCount; i++)
            {
                components.Add(reader.ReadUInt16_BE());
            }
        }

        public List<ushort> GetCoveredGlyphs()
        {
            if(components == null)
            {
                throw new NullReferenceException("components is null");
            }
            // Copies the components and then appends the result glyph: components [5,6] with
            // ligature 90 give [5,6,90].
            List<UInt16> glyphs = new List<ushort>(components);
            glyphs.Add(ligGlyph);
            return glyphs;
        }
    }

    /// <summary>
    /// lookupType = 5
    /// </summary>
    class ContextSubst : SubstTableBase
    {
        List<SubRuleSet> subRuleSets; //substFormat = 1
        int classDefOffset;//substFormat = 2
        ClassDef classDef;//substFormat = 2
        List<SubClassSet> subClassSets; //substFormat = 2
        List<Coverage> coverages;//substFormat = 3
        List<SubstLookupRecord> substLookupRecords;//substFormat = 3

        /// <summary>
        /// Read takes only the format fields and child offsets; the children and coverage are read
        /// later by Read2.
        /// </summary>
        public override void Read(BinaryReader reader, int offset)
        {
            if (reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            substFormat = reader.ReadUInt16_BE();

            if (substFormat == 1)
            {
                coverageOffset = reader.ReadUInt16_BE() + offset;
                var ruleSetCount = reader.ReadUInt16_BE();
                subRuleSets = new List<SubRuleSet>();
                for (int i = 0; i < ruleSetCount; i++)
                {
                    SubRuleSet set = new SubRuleSet();
                    // Rule set offsets are made absolute against the subtable start, like those of
                    // the other formats.
                    set.offset = reader.ReadUInt16_BE() + offset;
                    subRuleSets.Add(set);
                }            
            }
            else if(substFormat == 2)
            {
                coverageOffset = reader.ReadUInt16_BE() + offset;
                classDefOffset = reader.ReadUInt16_BE() + offset;
                var classSetCount = reader.ReadUInt16_BE();
                subClassSets = new List<SubClassSet>(classSetCount);
                for (int i = 0; i < classSetCount; i++)
                {
                    SubClassSet set = new SubClassSet();
                    var setOffset = reader.ReadUInt16_BE();
                    // A zero offset means no set for that class and stays 0 instead of becoming
                    // the subtable start, and Read2 skips it; with the subtable at 1000, a stored
                    // 40 becomes 1040.
                    set.offset = setOffset == 0 ? 0 : setOffset + offset;
                    subClassSets.Add(set);
                }
            }
            else if(substFormat == 3)
            {
                // Format 3 stores no coverageOffset field; it has one coverage table per counted
                // glyph instead.
                var glyphCount = reader.ReadUInt16_BE();
                var substCount = reader.ReadUInt16_BE();

                coverages = new List<Coverage>(glyphCount);
                for (int i = 0; i < glyphCount; i++)
                {
                    Coverage set = new Coverage();
                    set.offset = reader.ReadUInt16_BE() + offset;
                    coverages.Add(set);
                }

                substLookupRecords = new List<SubstLookupRecord>(substCount);
                for (int i = 0; i < substCount; i++)
                {
                    SubstLookupRecord lookup = new SubstLookupRecord();
                    // The records sit right after the coverage offset array, so they are read
                    // here, before any coverage table is visited.
                    lookup.Read(reader, offset);
                    
                    substLookupRecords.Add(lookup);
                }
            }
            else
            {
                throw new FormatException("Unknown ContextSubst format!");
            }
        }

        /// <summary>
        /// Needs Read to have run first: the lists walked here are created there, and an unknown
        /// format throws again here.
        /// </summary>
        public override void Read2(BinaryReader reader, int offset)
        {
            if (substFormat == 1)
            {
                for (int i = subRuleSets.Count, j = 0; j < i; ++j)
                {
                    subRuleSets[j].Read(reader, subRuleSets[j].offset);
                }

                // Formats 1 and 2 fill the shared coverage field; format 3 fills only its own list
                // of coverages.
                coverage = new Coverage();
                coverage.Read(reader, coverageOffset);
            }
            else if (substFormat == 2)
            {
                classDef = new ClassDef();
                classDef.Read(reader, classDefOffset);

                for (int i = subClassSets.Count, j = 0; j < i; ++j)
                {
                    // Skips classes whose offset was stored as zero.
                    if (subClassSets[j].offset != 0)
                    {
                        subClassSets[j].Read(reader, subClassSets[j].offset);
                    }
                }

                coverage = new Coverage();
                coverage.Read(reader, coverageOffset);
            }
            else if(substFormat == 3)
            {
                for (int i = coverages.Count, j = 0; j < i; ++j)
                {
                    coverages[j].Read(reader, coverages[j].offset);
                }
            }
            else
            {
                throw new FormatException("Unknown ContextSubst format!");
            }
        }

        /// <summary>
        /// Reports only the shared coverage's glyphs, so format 3 yields none and the result is
        /// empty before Read2. Nested indices come only from format 3's top-level records; formats
        /// 1 and 2 return an empty list, not null.
        /// </summary>
        public override List<ushort> GetCoveredGlyphs(out List<UInt16> subLookupIndices)
        {
            List<UInt16> glyphs = new List<ushort>();

            if (coverage != null)
            {
                glyphs.AddRange(coverage.GetCoveredGlyphs());
            }

            subLookupIndices = new List<ushort>();

            if (substLookupRecords != null)
            {
                foreach (var item in substLookupRecords)
                {
                    subLookupIndices.Add(item.lookupListIndex);
                }
            }

            return glyphs;
        }
    }

    /// <summary>
    /// A rule set: all rule offsets, each relative to this set, are read first, then each rule is
    /// parsed.
    /// </summary>
    class SubRuleSet
    {
        internal int offset;
        List<SubRule> subRules;
        public void Read(BinaryReader reader, int offset)
        {
            if (reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            var ruleCount = reader.ReadUInt16_BE();
            subRules = new List<SubRule>(ruleCount);
            for (int i = 0; i < ruleCount; i++)
            {
                SubRule rule = new SubRule();
                rule.offset = reader.ReadUInt16_BE() + offset;
                subRules.Add(rule);
            }

            for (int i = 0; i < ruleCount; i++)
            {
                subRules[i].Read(reader, subRules[i].offset);
            }
        }
    }

    class SubRule
    {
        internal int offset;
        List<UInt16> inputs;//glyphcount - 1
        List<SubstLookupRecord> substLookupRecords;

        public void Read(BinaryReader reader, int offset)
        {
            if(reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            // The stored count includes a first input glyph that is not listed, so a stored 3
            // reads 2 ids; the UInt16 cast makes a stored 0 wrap to 65535.
            var glyphCount = (UInt16)(reader.ReadUInt16_BE() - 1);
            var substCount = reader.ReadUInt16_BE();
            inputs = new List<ushort>(glyphCount);
            for (int i = 0; i < glyphCount; i++)
            {
                inputs.Add(reader.ReadUInt16_BE());
            }
            

            substLookupRecords = new List<SubstLookupRecord>(substCount);
            for (int i = 0; i < substCount; i++)
            {
                SubstLookupRecord lookup = new SubstLookupRecord();
                // The lookup records follow the input list directly in the stream.
                lookup.Read(reader, offset);

                substLookupRecords.Add(lookup);
            }
        }
    }

    /// <summary>
    /// Same shape as SubRuleSet, but it holds SubClassRule entries whose offsets are relative to
    /// this set.
    /// </summary>
    class SubClassSet
    {
        internal int offset;
        List<SubClassRule> subClassRules;
        public void Read(BinaryReader reader, int offset)
        {
            if(reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            var classRuleCount = reader.ReadUInt16_BE();
            subClassRules = new List<SubClassRule>(classRuleCount);
            for (int i = 0; i < classRuleCount; i++)
            {
                SubClassRule rule = new SubClassRule();
                rule.offset = reader.ReadUInt16_BE() + offset;
                subClassRules.Add(rule);
            }

            for (int i = 0; i < classRuleCount; i++)
            {
                subClassRules[i].Read(reader, subClassRules[i].offset);
            }
        }
    }

    /// <summary>
    /// Adds no members, so each class rule is parsed with exactly SubRule's layout and fields.
    /// </summary>
    class SubClassRule : SubRule
    {

    }
}
