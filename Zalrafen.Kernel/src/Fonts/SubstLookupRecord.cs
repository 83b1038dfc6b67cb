/*
 * Holds one record read as two consecutive 16-bit values, sequence index first and then lookup
 * list index. The offset argument is unused.
 */
using System.IO;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
{
    class SubstLookupRecord
    {
        internal ushort sequenceIndex;
        internal ushort lookupListIndex;

        internal void Read(BinaryReader reader, int offset)
        {
            sequenceIndex = reader.ReadUInt16_BE();
            lookupListIndex = reader.ReadUInt16_BE();
        }
    }
}
