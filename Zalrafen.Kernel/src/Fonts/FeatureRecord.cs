/*
 * Parses a feature record and the feature table it points to from a BinaryReader over font table
 * data. FeatureRecord.Read takes the four-byte tag, turns the stored offset into an absolute
 * position and leaves an empty Feature. Feature.Read must then be called with that featureOffset
 * to fill the lookup index list that both GetLookupIndices methods hand back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
{
    class FeatureRecord
    {
        private string featureTag;
        public string FeatureTag { get { return featureTag; } }
        internal int featureOffset;
        internal Feature feature;

        internal void Read(BinaryReader reader, int offset)
        {
            // The tag is decoded as UTF-8 from four bytes; near the end of the stream ReadBytes
            // returns fewer bytes and GetString then throws.
            featureTag = Encoding.UTF8.GetString(reader.ReadBytes(4), 0, 4);
            // The stored offset is made absolute by adding the base.
            featureOffset = reader.ReadUInt16_BE() + offset;
            // Only an empty shell: until Feature.Read runs, its list is null and GetLookupIndices
            // throws.
            feature = new Feature();
        }

        internal List<UInt16> GetLookupIndices()
        {
            if(feature == null)
            {
                throw new NullReferenceException("feature is null!");
            }
            return feature.GetLookupIndices();
        }
    }


    class Feature
    {
        internal UInt16 featureParamsOffset;
        internal List<UInt16> LookupListIndex;
        internal void Read(BinaryReader reader, int offset)
        {
            // Seeks to the absolute table start, so the read works no matter where earlier reads
            // left the stream.
            if (reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }

            featureParamsOffset = (UInt16)(reader.ReadUInt16_BE() + offset);
            // The count is read signed; a stored value of 32768 or more comes back negative, and
            // the List capacity constructor then throws ArgumentOutOfRangeException.
            var lookupIndexCount = reader.ReadInt16_BE();
            LookupListIndex = new List<UInt16>(lookupIndexCount);
            for (int i = 0; i < lookupIndexCount; i++)
            {
                LookupListIndex.Add(reader.ReadUInt16_BE());
            }
        }

        internal List<ushort> GetLookupIndices()
        {
            if(LookupListIndex == null)
            {
                throw new NullReferenceException("LookupListIndex is null!");
            }
            // Returns the stored list itself, so a caller that changes it changes this feature.
            return LookupListIndex;
        }
    }
}
