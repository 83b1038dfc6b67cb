/*
 * Reads an extension substitution subtable, which points with a 32-bit offset to a subtable of
 * another lookup type. ReadBase must run first: it reads the format, the wrapped lookup type and
 * the offset, then puts the stream back where it was. Read then parses the wrapped subtable fully,
 * and glyph queries are passed on to it.
 */
using System.IO;
using Zalrafen.Utilities;
using System.Collections.Generic;

namespace Zalrafen.Fonts
{
    class ExtSubstSubst : SubstTableBase
    {
        #region Properties

        private Lookup.LookupType extensionLookupType;
        private uint extensionOffset;
        internal SubstTableBase subTable;

        #endregion

        #region Methods

        public void ReadBase(BinaryReader reader, int offset)
        {
            long initialPosition = reader.BaseStream.Position;

            // Move to the extension subtable.
            if (reader.BaseStream.Position != offset)
                reader.BaseStream.Position = offset;

            // Format of the substitution table. Value = 1.
            this.substFormat = reader.ReadUInt16_BE();
            // Lookup type of the subtable referenced by extensionOffset.
            this.extensionLookupType = (Lookup.LookupType)reader.ReadUInt16_BE();
            // Offset to the extension subtable, from beginning of this subtable.
            this.extensionOffset = reader.ReadUInt32_BE();

            reader.BaseStream.Position = initialPosition;
        }

        public override void Read(BinaryReader reader, int offset)
        {
            // Move to sub table.
            int exOffset = (int)(offset + this.extensionOffset);
            // The offset is relative to the start of this subtable: offset 1000 with
            // extensionOffset 24 gives 1024.
            if (reader.BaseStream.Position != exOffset)
                reader.BaseStream.Position = exOffset;

            subTable = GetSubTableInstance(this.extensionLookupType, 0);
            subTable.Read(reader, exOffset);
            // Both passes run here, so the wrapped subtable is complete once Read returns.
            subTable.Read2(reader, exOffset);
        }

        public override List<ushort> GetCoveredGlyphs(out List<ushort> subLookupIndices)
        {
            if (subTable == null)
            {
                throw new System.NullReferenceException("suTable is null!");
            }

            return subTable.GetCoveredGlyphs(out subLookupIndices);
        }
        #endregion
    }
}
