/*
 * Parses a class definition table by seeking to the given absolute offset, then storing its data
 * in one of two forms chosen by the format number: a start glyph with one class value per
 * consecutive glyph, or a list of glyph ranges, each with a class. Any other format raises
 * FormatException. The parsed values are kept only in private fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
{
    class ClassDef
    {
        private ushort classFormat;
        private ushort startGlyph;
        private List<ushort> classValueArray;
        private List<ClassRangeRecord> classRangeRecords;

        internal void Read(BinaryReader reader, int offset)
        {
            // Move to ClassDef table.
            if (reader.BaseStream.Position != offset)
                reader.BaseStream.Position = offset;

            // Format identifier
            classFormat = reader.ReadUInt16_BE();

            // Format 1: with startGlyph 50 and three stored values, the values belong to glyphs
            // 50, 51 and 52.
            if (classFormat == 1)
            {
                // First glyph ID of the classValueArray
                startGlyph = reader.ReadUInt16_BE();

                // Size of the classValueArray
                ushort glyphCount = reader.ReadUInt16_BE();
                this.classValueArray = new List<ushort>(glyphCount);

                // Array of Class Values ordered by GlyphID.
                for (int i = 0; i < glyphCount; i++)
                {
                    this.classValueArray.Add(reader.ReadUInt16_BE());
                }
            }
            else if (classFormat == 2)
            {
                ushort numRange = reader.ReadUInt16_BE();
                classRangeRecords = new List<ClassRangeRecord>(numRange);

                for (int i = 0; i < numRange; i++)
                {
                    ClassRangeRecord rangeRecord = new ClassRangeRecord();
                    // Records follow one another, so each is read from the current stream
                    // position, and the offset argument is not used.
                    rangeRecord.Read(reader, 0);

                    classRangeRecords.Add(rangeRecord);
                }
            }
            else
                throw new FormatException("Unknown ClassDef format!");
        }
    }

    class ClassRangeRecord
    {
        private ushort start;
        private ushort end;
        private ushort classID;
        internal void Read(BinaryReader reader, int offset)
        {
            start = reader.ReadUInt16_BE();
            end = reader.ReadUInt16_BE();
            classID = reader.ReadUInt16_BE();
        }

        public override string ToString()
        {
            return string.Format("Start: {0} End: {1} ClassID: {2}", start, end, classID);
        }
    }

}
