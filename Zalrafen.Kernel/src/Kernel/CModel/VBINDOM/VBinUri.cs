/*
 * Serializes a Uri node in four forms, chosen by whether it has an ID and whether it holds a Uri:
 * both give UriWPre, an ID alone gives UriRPre, a Uri alone gives UriFlat, and neither gives
 * UriNull. Read and Write mirror each other and handle the ID before the Uri.
 */
using System;


using SR = System.Reflection;
using IO = System.IO;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
    [Tag(VBinaryFormatter.Tags.UriWPre, VBinaryFormatter.Tags.UriRPre, VBinaryFormatter.Tags.UriFlat, VBinaryFormatter.Tags.UriNull)]
    class VBinUri : VBinIdItem
    {
        public Uri Uri { get; set; }

        public VBinUri(VBinItem parent)
            : base(parent)
        {
        }

        public override string ToString()
        {
            if (ID.HasValue)
            {
                if (Uri != null)
                    return string.Format("Uri ({0}) \"{1}\"", ID, Uri);
                else
                    return string.Format("UriRef ({0})", ID);
            }
            else
            {
                if (Uri != null)
                    return string.Format("StringFlat \"{0}\"", Uri);
                else
                    return "Uri NULL";
            }
        }

        /// <summary>
        /// Every UriNull read returns this one shared instance and adds the caller's parent to it.
        /// It therefore gathers parents across reads and carries neither an ID nor a Uri.
        /// </summary>
        private static VBinUri NULL = new VBinUri(null);
        static VBinUri Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
        {
            switch (tag)
            {
                case VBinaryFormatter.Tags.UriNull:
                    NULL.AddParent(parent);
                    return NULL;
                case VBinaryFormatter.Tags.UriWPre:
                    return new VBinUri(parent) { ID = bin.ReadUInt32(), Uri = bin.ReadUri() };
                case VBinaryFormatter.Tags.UriRPre:
                    // Reference form: only the ID is read and Uri stays null, which Write turns
                    // back into UriRPre.
                    return new VBinUri(parent) { ID = bin.ReadUInt32() };
                case VBinaryFormatter.Tags.UriFlat:
                    return new VBinUri(parent) { Uri = bin.ReadUri() };
            }

            throw new Exception(string.Format("unknown tag {0}", tag));
        }

        /// <summary>
        /// The tag is always written before any payload, because Read switches on it to learn
        /// whether an ID, a Uri or both follow.
        /// </summary>
        public override void Write(BinWriter bin)
        {
            if (!ID.HasValue)
            {
                if (Uri != null)
                {
                    bin.Write(VBinaryFormatter.Tags.UriFlat);
                    bin.Write(Uri);
                }
                else
                {
                    bin.Write(VBinaryFormatter.Tags.UriNull);
                }
            }
            else
            {
                if (Uri != null)
                {
                    bin.Write(VBinaryFormatter.Tags.UriWPre);
                    bin.Write(ID.Value);
                    bin.Write(Uri);
                }
                else
                {
                    bin.Write(VBinaryFormatter.Tags.UriRPre);
                    bin.Write(ID.Value);
                }
            }
        }
    }
}
