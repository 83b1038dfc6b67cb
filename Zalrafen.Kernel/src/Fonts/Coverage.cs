/*
 * Parses a coverage table at an absolute offset and turns it into a flat glyph list. Format 1
 * stores a list of glyph IDs and format 2 stores glyph ranges. Callers set offset, and set
 * coverageType through the constructor, before reading. Subtables that cache coverage tables by
 * offset fill later instances with Copy instead of parsing the same bytes again. Any format other
 * than 1 or 2 raises FormatException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
{
    class Coverage
    {
        #region Properties

        /// <summary>
        /// Which part of a context the table serves. The constructor without arguments sets
        /// Default.
        /// </summary>
        internal CoverageType coverageType;
        /// <summary>
        /// Absolute stream position of the table. The owning subtable sets it, and it serves as the
        /// key in the subtables' coverage caches.
        /// </summary>
        internal int offset;

        private ushort coverageFormat;

        internal List<ushort> glyphArray;
        internal List<RangeRecord> rangeRecords;

        #endregion

        #region Constructors
        internal Coverage()
        {
            this.coverageType = CoverageType.Default;
        }

        internal Coverage(CoverageType covType)
        {
            this.coverageType = covType;
        }
        #endregion

        #region Methods

        internal void Read(BinaryReader reader, int offset)
        {
            long initialPosition = -1;

            // Move to Coverage table.
            if (reader.BaseStream.Position != offset)
            {
                initialPosition = reader.BaseStream.Position;
                reader.BaseStream.Position = offset;
            }

            // Format identifier.
            coverageFormat = reader.ReadUInt16_BE();
            // For Format 1, the number of glyphs in the glyphArray. For Format 2, the number RangeRecords in rangeRecords.
            ushort count = reader.ReadUInt16_BE();

            // Array of glyph IDs — in numerical order.
            if (coverageFormat == 1)
            {
                glyphArray = new List<ushort>(count);

                for (int i = 0; i < count; i++)
                {
                    glyphArray.Add(reader.ReadUInt16_BE());
                }
            }
            // Array of glyph ranges — ordered by startGlyphID.
            else if (coverageFormat == 2)
            {
                // Each RangeRecord is read in sequence from the current position, and its offset
                // argument is not used.
                rangeRecords = new List<RangeRecord>(count);

                for (int i = 0; i < count; i++)
                {
                    RangeRecord rangeRecord = new RangeRecord();
                    rangeRecord.Read(reader, 0);

                    rangeRecords.Add(rangeRecord);
                }
            }
            else
                throw new FormatException("Unknown Coverage format!");
        }

        /// <summary>
        /// Takes over every parsed field of source, including its coverageType and offset. New
        /// lists are built, so this instance and the cached source do not share list objects.
        /// RangeRecord is a struct, so its elements are copied as values.
        /// </summary>
        internal void Copy(Coverage source)
        {
            coverageType = source.coverageType;
            offset = source.offset;
            coverageFormat = source.coverageFormat;

            if (source.glyphArray != null)
            {
                this.glyphArray = new List<ushort>(source.glyphArray);
            }
            else
            {
                this.glyphArray = null;
            }

            if (source.rangeRecords != null)
            {
                this.rangeRecords = new List<RangeRecord>(source.rangeRecords);
            }
            else
            {
                this.rangeRecords = null;
            }
        }

        /// <summary>
        /// Throws when the list for the stored format was never filled. Format 1 returns the stored
        /// glyphArray itself, so changing the result changes this table.
        /// </summary>
        internal List<ushort> GetCoveredGlyphs()
        {
            if (coverageFormat == 1 && glyphArray == null)
            {
                throw new NullReferenceException("glyphArray is null!");
            }

            if (coverageFormat == 2 && rangeRecords == null)
            {
                throw new NullReferenceException("rangeRecords is null!");
            }

            if (coverageFormat == 1)
            {
                return this.glyphArray;
            }

            // Expand Range Records
            List<ushort> covGlyphs = new List<ushort>();

            foreach (var rangeRecord in this.rangeRecords)
            {
                // Ranges are inclusive: start 10 and end 12 add 10, 11 and 12. The counter is an
                // int, so an end of 65535 ends the loop instead of wrapping around.
                for (int i = rangeRecord.start; i <= rangeRecord.end; ++i)
                    covGlyphs.Add((ushort)i);
            }

            return covGlyphs;
        }
        #endregion

        #region Enum
        internal enum CoverageType
        {
            Default,
            Input,
            Backtrack,
            LookAhead
        }
        #endregion
    }

    struct RangeRecord
    {
        #region Properties

        internal ushort start;
        internal ushort end;
        internal ushort startCoverageIndex;

        #endregion

        #region Methods

        internal void Read(BinaryReader reader, int offset)
        {
            start = reader.ReadUInt16_BE();
            end = reader.ReadUInt16_BE();
            startCoverageIndex = reader.ReadUInt16_BE();
        }

        public override string ToString()
        {
            return string.Format("Start: {0} End: {1} StartCovIndex: {2}", start, end, startCoverageIndex);
        }

        #endregion
    }
}
