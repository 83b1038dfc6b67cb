/*
 * Reads a language system table: after seeking to its absolute offset it takes two 16-bit header
 * fields, a count, and that many feature indices. GetFeatureIndices hands back that stored list,
 * or throws if Read has not run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
{
    class LangSys
    {
        UInt16 lookupOrder;
        UInt16 ReqFeatureIndex;
        List<UInt16> FeatureIndexList;

        internal void Read(BinaryReader reader, int offset)
        {
            if(reader.BaseStream.Position != offset)
            {
                reader.BaseStream.Position = offset;
            }
            lookupOrder = reader.ReadUInt16_BE();
            ReqFeatureIndex = reader.ReadUInt16_BE();
            var featureIndexCount = reader.ReadUInt16_BE();
            FeatureIndexList = new List<UInt16>(featureIndexCount);
            for (int i = 0; i < featureIndexCount; i++)
            {
                FeatureIndexList.Add(reader.ReadUInt16_BE());
            }
        }

        internal List<UInt16> GetFeatureIndices()
        {
            if(FeatureIndexList == null)
            {
                throw new NullReferenceException("FeatureIndexList is null!");
            }
            return FeatureIndexList;
        }
    }
}
