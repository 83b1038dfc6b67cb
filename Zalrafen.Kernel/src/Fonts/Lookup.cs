/*
 * Models one GSUB lookup and gathers what its subtables touch. Read seeks to the lookup, stores
 * type and flag, and creates one typed subtable per stored offset, with each offset made absolute;
 * it does not parse the subtable bodies. Read2 runs afterwards and, for extension lookups, reads
 * each subtable's header through ExtSubstSubst. GetCoveredGlyphs merges every subtable's glyph
 * list and nested lookup indices into sorted lists without repeats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
{
    class Lookup
    {
        internal enum LookupType
        {
            Single = 1,
            Multiple = 2,
            Alternate = 3,
            Ligature = 4,
            Context = 5,
            ChainingContext = 6,
            ExtensionSubstitution = 7,
            ReverseChainingContextCingle = 8,
        }
        /// <summary>
        /// MarkAttachmentType and Reserved are multi-bit masks, not single flags.
        /// </summary>
        [Flags]
        internal enum LookupFlag
        {
            RightToLeft = 0x0001,
            IgnoreBaseGlyphs = 0x0002,
            IgnoreLigatures = 0x0004,
            IgnoreMarks = 0x0008,
            UseMarkFilteringSet = 0x0010,
            Reserved = 0x00E0,
            MarkAttachmentType = 0xFF00
        }
        internal int offset;
        UInt16 lookupType;
        UInt16 lookupFlag;
        UInt16 markFilteringSet;
        internal List<SubstTableBase> subTables;

        internal void Read(BinaryReader reader, int offset)
        {
            if(reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            lookupType = reader.ReadUInt16_BE();
            lookupFlag = reader.ReadUInt16_BE();
            var subTableCount = reader.ReadInt16_BE();

            subTables = new List<SubstTableBase>(subTableCount);

            for (int i = 0; i < subTableCount; i++)
            {
                // The class comes from the lookup type, so every subtable of one lookup has the
                // same class; an unknown type throws FormatException before any offset is read.
                SubstTableBase subTable = SubstTableBase.GetSubTableInstance((LookupType)lookupType, i);
                subTable.offset = reader.ReadUInt16_BE() + offset;
                subTables.Add(subTable);
            }
        }

        internal void Read2(BinaryReader reader, int offset)
        {
            if ((LookupType)lookupType == LookupType.ExtensionSubstitution)
            {
                // Each cast holds because Read built these subtables from this same
                // ExtensionSubstitution type.
                for (int i = subTables.Count, j = 0; j < i; ++j)
                {
                    ((ExtSubstSubst)subTables[j]).ReadBase(reader, subTables[j].offset);
                }
            }
            
            if(((LookupFlag)lookupFlag).HasFlag(LookupFlag.UseMarkFilteringSet))
            {
                markFilteringSet = reader.ReadUInt16_BE();
            }
        }

        /// <summary>
        /// 各小节目中涉及的字符码（全集）
        /// </summary>
        internal List<UInt16> GetCoveredGlyphs(out List<UInt16> subLookupIndices)
        {
            if (subTables == null)
            {
                throw new NullReferenceException("subtables is null!");
            }

            // SortedSets make the result ascending and drop the repeats that subtables return,
            // e.g. lists [5,3] and [3,9] merge to [3,5,9].
            SortedSet<UInt16> coveredGlyphs = new SortedSet<ushort>();
            SortedSet<ushort> subLookupIndicesSet = new SortedSet<ushort>();

            foreach (SubstTableBase subTable in subTables)
            {
                List<UInt16> subLookupIndicesList;
                List<UInt16> glyphs = subTable.GetCoveredGlyphs(out subLookupIndicesList);

                foreach (UInt16 gid in glyphs)
                {
                    coveredGlyphs.Add(gid);
                }

                // Subtables that reference no other lookups report null here, and that case is
                // skipped.
                if (subLookupIndicesList != null)
                {
                    foreach (var lookindex in subLookupIndicesList)
                    {
                        subLookupIndicesSet.Add(lookindex);
                    }
                }
            }

            subLookupIndices = subLookupIndicesSet.ToList();
            return coveredGlyphs.ToList();
        }
    }
}
