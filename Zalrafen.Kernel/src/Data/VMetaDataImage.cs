/*
 * Reads an image file's EXIF, IPTC, TIFF and COM metadata and publishes it as an XPath document,
 * along with a flag saying whether any entry was found. When group A needs validating,
 * ValidateComponent2 packs the file URI and the option flags into a PS value. It passes that value
 * to the resource manager together with the shared RG generator. RG.GenerateResource opens the
 * file once and runs each enabled parser from the start of the stream. It turns the tags into
 * child elements of a MetaData root and wraps the result in a VResXPathDocument, refilling an
 * existing one when it is given one. Serialize and Deserialize keep the eight properties in one
 * fixed order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using System.Drawing;
using System.Drawing.Design;

using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.IO;

using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.Tools.PerfMon;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Metadata;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Data
{
    using Properties = global::SR;

    [MetaData(typeof(Properties), "17.6Form")]
    public class VMetaDataImage : VComponent, IUriLoader, IManagedCategories
    {
        /// <summary>
        /// Output resource that holds the generated VResXPathDocument; ValidateComponent2 replaces
        /// it, and it belongs to group a rather than the input group A.
        /// </summary>
        private VResourceProperty _XmlDoc;
        [VBindable(VBindableSupport.Source)]
        public VResXPathDocument XmlDoc { get { return (VResXPathDocument)_XmlDoc.Value; } }

        /// <summary>
        /// Output flag that mirrors the document's NoData after each rebuild; it stays false until
        /// the first validation.
        /// </summary>
        private VBoolean _ContainsMetadata;
        [VBindable(VBindableSupport.Source)]
        public bool ContainsMetadata { get { return _ContainsMetadata.Value; } set { _ContainsMetadata.SetValue(value); } }

        private VUri _File;
        [VBindable]
        [VCategory("Image File"), DefaultValue(null)]
        [Sort(1, 0)]
        [DataPool(DataPoolEx.Images)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public Uri File
        {
            get { return _File.Value; }
            set { _File.SetValue(value); }
        }

        /// <summary>
        /// Copied into PS, where it makes GenerateResource ask the document to watch the file URI.
        /// </summary>
        private VBoolean _AutoUpdate;
        [VBindable]
        [VCategory("Image File"), DefaultValue(false)]
        [Sort(2, 0)]
        public bool AutoUpdate
        {
            get { return _AutoUpdate.Value; }
            set { _AutoUpdate.SetValue(value); }
        }

        /// <summary>
        /// Returned by GetSortedCats, so Image File is ranked ahead of Metadata Format.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED = new string[] { "Image File", "Metadata Format" };

        #region Format Include Categories

        /// <summary>
        /// Each of the four Include flags switches one parser in GenerateResource on or off; the
        /// constructor starts all four at true.
        /// </summary>
        private VBoolean _IncludeEXIF;
        [VBindable]
        [VCategory("Metadata Format"), DefaultValue(true)]
        [Sort(1, 0)]
        public bool IncludeEXIF
        {
            get { return _IncludeEXIF.Value; }
            set { _IncludeEXIF.SetValue(value); }
        }

        private VBoolean _IncludeIPTC;
        [VBindable]
        [VCategory("Metadata Format"), DefaultValue(true)]
        [Sort(2, 0)]
        public bool IncludeIPTC
        {
            get { return _IncludeIPTC.Value; }
            set { _IncludeIPTC.SetValue(value); }
        }

        private VBoolean _IncludeTIFF;
        [VBindable]
        [VCategory("Metadata Format"), DefaultValue(true)]
        [Sort(3, 0)]
        public bool IncludeTIFF
        {
            get { return _IncludeTIFF.Value; }
            set { _IncludeTIFF.SetValue(value); }
        }

        private VBoolean _IncludeCOM;
        [VBindable]
        [VCategory("Metadata Format"), DefaultValue(true)]
        [Sort(4, 0)]
        public bool IncludeCOM
        {
            get { return _IncludeCOM.Value; }
            set { _IncludeCOM.SetValue(value); }
        }

        #endregion

        public override VSourceType SourceType
        {
            get { return VSourceType.Data; }
        }

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }

        public VMetaDataImage(VSite site, string name)
            : base(site, name)
        {
            // Both outputs are created in group a and all inputs in group A; ValidateComponent2
            // rebuilds when A is set and then adds a.
            _XmlDoc = new VResourceProperty(BGroup.a, this, typeof(VResXPathDocument));
            _ContainsMetadata = new VBoolean(BGroup.a, this, false);
            _File = new VUri(BGroup.A, this);
            _AutoUpdate = new VBoolean(BGroup.A, this, true);
            _IncludeEXIF = new VBoolean(BGroup.A, this, true);
            _IncludeIPTC = new VBoolean(BGroup.A, this, true);
            _IncludeTIFF = new VBoolean(BGroup.A, this, true);
            _IncludeCOM = new VBoolean(BGroup.A, this, true);
        }

        #region (De-)Serialize

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads the same eight properties in this order after version 1, so adding
            // a property means inserting it at the same place in both methods.
            serializer.WriteVersion((byte)1);
            serializer.Write(_XmlDoc);
            serializer.Write(_ContainsMetadata);
            serializer.Write(_File);
            serializer.Write(_AutoUpdate);
            serializer.Write(_IncludeEXIF);
            serializer.Write(_IncludeIPTC);
            serializer.Write(_IncludeTIFF);
            serializer.Write(_IncludeCOM);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion((byte)1);
            _XmlDoc = (VResourceProperty)deserializer.ReadObject();
            _ContainsMetadata = (VBoolean)deserializer.ReadObject();
            _File = (VUri)deserializer.ReadObject();
            _AutoUpdate = (VBoolean)deserializer.ReadObject();
            _IncludeEXIF = (VBoolean)deserializer.ReadObject();
            _IncludeIPTC = (VBoolean)deserializer.ReadObject();
            _IncludeTIFF = (VBoolean)deserializer.ReadObject();
            _IncludeCOM = (VBoolean)deserializer.ReadObject();
        }

        #endregion

        /// <summary>
        /// Value snapshot of the file URI and the five flags, passed to the resource manager as the
        /// parameter set and cast back in GenerateResource.
        /// </summary>
        private struct PS : IResourceMessage, IResourcePSName
        {
            public Uri Uri;
            public bool AutoUpdate;
            public bool IncludeEXIF;
            public bool IncludeIPTC;
            public bool IncludeTIFF;
            public bool IncludeCOM;
            public PS(Uri Uri, bool AutoUpdate, bool IncludeEXIF, bool IncludeIPTC, bool IncludeTIFF, bool IncludeCOM)
            {
                this.Uri = Uri;
                this.AutoUpdate = AutoUpdate;
                this.IncludeEXIF = IncludeEXIF;
                this.IncludeIPTC = IncludeIPTC;
                this.IncludeTIFF = IncludeTIFF;
                this.IncludeCOM = IncludeCOM;
            }

            [Localizable(false)]
            public override string ToString()
            {
                // Gives the URI followed by a word for each flag that is set; a URI with only
                // AutoUpdate and TIFF set gives the URI then " AutoUpdate TIFF".
                if (Uri == null) return "<empty>";
                return string.Format("{0}{1}{2}{3}{4}{5}",
                    Uri,
                    AutoUpdate ? " AutoUpdate" : "",
                    IncludeEXIF ? " EXIF" : "",
                    IncludeIPTC ? " IPTC" : "",
                    IncludeTIFF ? " TIFF" : "",
                    IncludeCOM ? " COM" : ""
                    );
            }

            public ResourceMessageEventArgs GetMessage()
            {
                // Both texts substitute a placeholder when Uri is null, so formatting never
                // dereferences it.
                return new ResourceMessageEventArgs(global::SR.E20220, Uri != null ? Uri.ToString() : "<null>");
            }

            public string GetResourcePSName()
            {
                return string.Format("Image Metadate: {0}", Uri != null ? Uri.ToString() : "<empty>");
            }
        }

        /// <summary>
        /// Holds no instance state and is shared through SINGLETON; each call builds its result
        /// only from the arguments it receives.
        /// </summary>
        private class RG : IResourceGenerator
        {
            public static RG SINGLETON = new RG();
            #region IResourceGenerator Members

            #region ExifTagExtended Classes

            /// <summary>
            /// Simple ExifTag implementation.
            /// </summary>
            internal class ExifTagExtended : Atalasoft.Imaging.Metadata.ExifTag
            {
                /// <summary>
                /// Copies ID, Ifd, Data and Type from the parsed tag so that the string helpers
                /// below can be used on it.
                /// </summary>
                public ExifTagExtended(ExifTag tag)
                    : base(tag.ID, tag.Ifd, tag.Data, tag.Type)
                {
                }

                public string DataString
                {
                    get
                    {
                        string strData = "";
                        // An array shows at most eight items joined by ", ", with "..." added when
                        // more exist; a ten-item array gives the first eight, then "..." directly
                        // after the eighth.
                        if (Data.GetType().IsArray)
                        {
                            Array items = (Array)Data;
                            int ceiling = Convert.ToInt32(Math.Min(items.Length, 8));
                            for (int i = 0; i < ceiling; i++)
                            {
                                strData += items.GetValue(i).ToString();
                                if (i != (ceiling - 1)) strData += ", ";
                            }
                            if (items.Length > 8) strData += "...";
                        }
                        else
                        {
                            // Scalar data is cut from the base text by skipping past the first
                            // colon and the one character after it, so a text such as "Name: 42"
                            // yields "42".
                            string str = base.ToString();
                            strData = str.Substring(str.IndexOf(":", 0) + 2);
                        }
                        return strData;
                    }
                    set
                    {
                        // Array data cannot be set from a string, so the setter throws for it and
                        // replaces Data only for scalar tags.
                        if (Data.GetType().IsArray)
                        {
                            throw new NotImplementedException("This demo does not implement editing of array tag items.");
                        }
                        Data = value;
                    }
                }

                public string DescriptionString
                {
                    get
                    {
                        // Returns the base text before the first colon, or an empty string when
                        // that text is empty or has no colon; "Name: 42" gives "Name".
                        string str = base.ToString();
                        if (!string.IsNullOrEmpty(str))
                        {
                            int pos = str.IndexOf(":");
                            if (pos > -1)
                            {
                                return str.Substring(0, pos);
                            }
                        }
                        return "";
                    }
                }
            }

            /// <summary>
            /// Simple ExifTagCollection implementation.
            /// </summary>
            internal class ExifTagExtendedCollection : CollectionBase
            {
                /// <summary>
                /// Keeps the parsed collection so that ThumbnailStream and ToExifCollection can
                /// carry its thumbnail and makernote header; the parameterless constructor gives it
                /// a fresh ExifCollection.
                /// </summary>
                private ExifCollection _exifCol;

                public ExifTagExtendedCollection()
                {
                    this._exifCol = new ExifCollection();
                }

                public ExifTagExtendedCollection(ExifCollection exifCol)
                {
                    _exifCol = exifCol;
                    foreach (ExifTag temp in exifCol)
                    {
                        InnerList.Add(new ExifTagExtended(temp));
                    }
                }

                public ExifTagExtended this[int index]
                {
                    get { return (ExifTagExtended)InnerList[index]; }
                }

                /// <summary>
                /// Writes every item starting at tags[index]; the array needs room for Count items
                /// past index, or the array indexer throws IndexOutOfRangeException.
                /// </summary>
                public void CopyTo(ExifTagExtended[] tags, int index)
                {
                    for (int i = 0; i < this.Count; i++)
                    {
                        tags[i + index] = (ExifTagExtended)InnerList[i];
                    }
                }

                public void Add(ExifTagExtended tag)
                {
                    InnerList.Add(tag);
                }

                public void Remove(ExifTagExtended tag)
                {
                    InnerList.Remove(tag);
                }

                public int IndexOf(ExifTagExtended tag)
                {
                    return InnerList.IndexOf(tag);
                }

                public void Insert(int index, ExifTagExtended source)
                {
                    InnerList.Insert(index, source);
                }

                public bool Contains(ExifTagExtended source)
                {
                    return InnerList.Contains(source);
                }

                public Stream ThumbnailStream
                {
                    get { return this._exifCol.ThumbnailStream; }
                    set { this._exifCol.ThumbnailStream = value; }
                }

                /// <summary>
                /// Builds a new ExifCollection from the wrapped tags in their current order, then
                /// copies the makernote header and thumbnail from the kept original.
                /// </summary>
                public ExifCollection ToExifCollection()
                {
                    ExifCollection temp = new ExifCollection();
                    foreach (ExifTagExtended item in this)
                    {
                        temp.Add(item);
                    }
                    temp.MakernoteHeader = this._exifCol.MakernoteHeader;
                    temp.ThumbnailStream = this._exifCol.ThumbnailStream;
                    return temp;
                }
            }

            #endregion

            #region TiffTagExtended classes

            /// <summary>
            /// Extended Tiff Tag with some friendly properties.
            /// </summary>
            internal class TiffTagExtended : TiffTag
            {
                /// <summary>
                /// Constructor.
                /// </summary>
                public TiffTagExtended(TiffTag tag)
                    : base(tag.ID, tag.Data, tag.Type)
                {
                }

                /// <summary>
                /// Gets a friendly tag description, if the tag has a predefined one.
                /// </summary>
                public string TagDescription
                {
                    get
                    {
                        // Uses the TiffTagID member name when the ID is defined there, otherwise
                        // the ID as invariant-culture digits; an ID of 65000 with no matching
                        // member gives "65000".
                        if (Enum.IsDefined(typeof(TiffTagID), ID))
                        {
                            return ((TiffTagID)ID).ToString();
                        }
                        else
                        {
                            return ID.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }

                public string DataString
                {
                    get
                    {
                        string strData = "";
                        if (Data.GetType().IsArray)
                        {
                            Array items = (Array)Data;
                            int ceiling = Convert.ToInt32(Math.Min(items.Length, 8));
                            for (int i = 0; i < ceiling; i++)
                            {
                                strData += items.GetValue(i).ToString();
                                if (i != (ceiling - 1)) strData += ", ";
                            }
                            if (items.Length > 8) strData += "...";
                        }
                        else
                        {
                            // Unlike the EXIF variant, scalar TIFF data is shown through
                            // Data.ToString() with no text removed.
                            strData = Data.ToString();
                        }
                        return strData;
                    }
                    set
                    {
                        if (Data.GetType().IsArray)
                        {
                            throw new NotImplementedException("This demo does not implement editing of array tag items.");
                        }
                        Data = value;
                    }
                }
            }


            /// <summary>
            /// Simple TiffTagDirectory implementation.
            /// </summary>
            internal class TiffTagExtendedCollection : CollectionBase
            {
                /// <summary>
                /// Default Constructor.
                /// </summary>
                public TiffTagExtendedCollection() { }
                /// <summary>
                /// Constructor.
                /// </summary>
                public TiffTagExtendedCollection(TiffTagCollection tags)
                {
                    // Wraps each tag of the directory in a TiffTagExtended and keeps the source
                    // order.
                    foreach(TiffTag temp in tags)
                    {
                        InnerList.Add(new TiffTagExtended(temp));
                    }
                }

                public TiffTagExtended this[int index]
                {
                    get { return (TiffTagExtended)InnerList[index]; }
                }

                public void CopyTo(TiffTagExtended[] tags, int index)
                {
                    for (int i = 0; i < this.Count; i++)
                    {
                        tags[i + index] = (TiffTagExtended)InnerList[i];
                    }
                }

                public void Add(TiffTagExtended tag)
                {
                    InnerList.Add(tag);
                }

                public void Remove(TiffTagExtended tag)
                {
                    InnerList.Remove(tag);
                }

                public int IndexOf(TiffTagExtended tag)
                {
                    return InnerList.IndexOf(tag);
                }

                public void Insert(int index, TiffTagExtended source)
                {
                    InnerList.Insert(index, source);
                }

                public bool Contains(TiffTagExtended source)
                {
                    return InnerList.Contains(source);
                }
            }

            #endregion

            public Zalrafen.Kernel.Gfx.VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // Unboxes the PS built by ValidateComponent2; any other value type here makes the
                // cast throw InvalidCastException.
                PS param = (PS)parameterSet;

                bool containsMetadata = false;

                VResXPathDocument rvXPD = null;

                XPathDocument xpd = null;
                XPathNavigator navigator = null;
                XmlNamespaceManager nsmgr = null;

                // A null URI skips reading entirely, so the resource is built with null XPath
                // objects and containsMetadata false.
                if (param.Uri != null)
                {
                    // Any exception while reading or parsing is caught and dropped; the resource
                    // is then built from whatever xpd, navigator, nsmgr and containsMetadata held
                    // at that point, which is null and false if the failure came early.
                    try
                    {
                        // All four parsers read from this same stream in sequence, each starting
                        // from the beginning of the stream.
                        using (Stream stream = manager.Renderer.UriManager.GetReadStream(param.Uri))
                        {
                            // We need the decoder for some special cases using format specific metadata hints (like Tiff)
                            ImageDecoder decoder = RegisteredDecoders.GetDecoder(stream);
                            // The exact decoder type is compared below, so TIFF tags are gathered
                            // only when the stream is recognised as TIFF.
                            Type type = decoder.GetType();

                            #region Configure Atalasoft.Imaging.Metadata API queries for metadata

                            // EXIF
                            ExifTagExtendedCollection exifCol = null;
                            if (param.IncludeEXIF)
                            {
                                // Each parser rewinds to position 0 first, because the decoder
                                // probe and earlier parsers can leave the stream elsewhere.
                                stream.Position = 0;
                                ExifParser ep = new ExifParser();
                                ExifCollection ifc = ep.ParseFromImage(stream);
                                // A null or empty result leaves exifCol null, so no EXIF elements
                                // are written.
                                if ((ifc != null) && (ifc.Count > 0))
                                {
                                    exifCol = new ExifTagExtendedCollection(ifc);
                                }
                            }
                            // IPTC
                            IptcCollection iptcC = null;
                            if (param.IncludeIPTC)
                            {
                                stream.Position = 0;
                                IptcParser ip = new IptcParser();
                                iptcC = ip.ParseFromImage(stream);
                            }
                            // Tiff
                            TiffTagExtendedCollection tiffC = null;
                            // The comparison uses ==, so a decoder type derived from TiffDecoder
                            // does not match.
                            if (param.IncludeTIFF && (type == typeof(TiffDecoder)))
                            {
                                Atalasoft.Imaging.Codec.Tiff.TiffFile tiffF = new Atalasoft.Imaging.Codec.Tiff.TiffFile();
                                stream.Position = 0;
                                tiffF.Read(stream);
                                // Only the tags of the first image directory are taken; later
                                // directories are not read into the output.
                                if ((tiffF.Images != null) && (tiffF.Images.Count > 0))
                                {
                                    Atalasoft.Imaging.Codec.Tiff.TiffDirectory frame1 = tiffF.Images[0];
                                    tiffC = new TiffTagExtendedCollection(frame1.Tags);
                                }
                            }
                            // COM
                            ComTextCollection comTC = null;
                            if (param.IncludeCOM)
                            {
                                stream.Position = 0;
                                ComTextParser ctp = new ComTextParser();
                                comTC = ctp.ParseFromImage(stream);
                            }

                            #endregion

                            // The document has a single MetaData root; each tag becomes a child
                            // element named after its section, added in the order EXIF, IPTC,
                            // TIFF, COM.
                            XmlDocument doc = new XmlDocument();
                            XmlDeclaration xmldecl;
                            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                            doc.AppendChild(xmldecl);

                            XmlNode rootNode = doc.CreateNode(XmlNodeType.Element, "MetaData", "");
                            doc.AppendChild(rootNode);

                            #region EXIF

                            if (exifCol != null && exifCol.Count > 0)
                            {
                                int count = exifCol.Count;
                                for (int i = 0; i < count; i++)
                                {
                                    XmlElement exifTag = doc.CreateElement("EXIF");
                                    // Each EXIF element carries ID, IDF, Description and Type
                                    // attributes, with the shortened data string as its text.
                                    exifTag.SetAttribute("ID", ((TiffTag)exifCol[i]).ID.ToString());
                                    exifTag.SetAttribute("IDF", exifCol[i].Ifd.ToString());
                                    exifTag.SetAttribute("Description", exifCol[i].DescriptionString);
                                    exifTag.SetAttribute("Type", ((TiffTag)exifCol[i]).Type.ToString());
                                    exifTag.AppendChild(doc.CreateTextNode(exifCol[i].DataString));
                                    rootNode.AppendChild(exifTag);
                                }
                                // Each section that writes at least one element sets this flag, so
                                // an image with no tags in the enabled sections leaves it false.
                                containsMetadata = true;
                            }

                            #endregion
                            #region IPTC

                            if (iptcC != null && iptcC.Count > 0)
                            {
                                int count = iptcC.Count;
                                for (int i = 0; i < count; i++)
                                {
                                    XmlElement iptcTag = doc.CreateElement("IPTC");
                                    iptcTag.SetAttribute("ID", iptcC[i].ID.ToString());
                                    iptcTag.SetAttribute("Section", iptcC[i].Section.ToString());
                                    iptcTag.SetAttribute("Index", iptcC[i].Index.ToString());
                                    iptcTag.AppendChild(doc.CreateTextNode(iptcC[i].Data));
                                    rootNode.AppendChild(iptcTag);
                                }
                                containsMetadata = true;
                            }

                            #endregion
                            #region TIFF

                            if (tiffC != null && tiffC.Count > 0)
                            {
                                int count = tiffC.Count;
                                for (int i = 0; i < count; i++)
                                {
                                    XmlElement tiffTag = doc.CreateElement("TIFF");
                                    // A TIFF element has only the ID attribute, and its text is
                                    // the data string, so arrays longer than eight items are
                                    // shortened.
                                    tiffTag.SetAttribute("ID", tiffC[i].ID.ToString());
                                    tiffTag.AppendChild(doc.CreateTextNode(tiffC[i].DataString));
                                    rootNode.AppendChild(tiffTag);
                                }
                                containsMetadata = true;
                            }

                            #endregion
                            #region COM

                            if (comTC != null && comTC.Count > 0)
                            {
                                int count = comTC.Count;
                                for (int i = 0; i < count; i++)
                                {
                                    XmlElement comTag = doc.CreateElement("COM");
                                    comTag.SetAttribute("Key", comTC[i].Key);
                                    comTag.AppendChild(doc.CreateTextNode(comTC[i].Text));
                                    rootNode.AppendChild(comTag);
                                }
                                containsMetadata = true;
                            }

                            #endregion

                            // The XmlDocument is loaded into a read-only XPathDocument, and the
                            // navigator and namespace manager built from it are handed to the
                            // resource along with it.
                            xpd = new XPathDocument(new XmlNodeReader(doc));
                            navigator = xpd.CreateNavigator();
                            nsmgr = new XmlNamespaceManager(navigator.NameTable);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // With nothing to reuse, a new VResXPathDocument is created; otherwise the given
                // resource is cast and refilled in place, so it has to be a VResXPathDocument.
                if (reuse == null)
                {
                    rvXPD = new VResXPathDocument(manager, xpd, navigator, nsmgr, containsMetadata);
                }
                else
                {
                    rvXPD = (VResXPathDocument)reuse;
                    rvXPD.SetXPathDocument(xpd, navigator, nsmgr, containsMetadata);
                }

                // Watch is called even when the URI is null or loading failed; with AutoUpdate
                // false, no watch is requested.
                if (param.AutoUpdate)
                {
                    rvXPD.Watch(param.Uri);
                }

                return rvXPD;
            }

            /// <summary>
            /// Resources from this generator are counted against the System memory pool and timed
            /// under the resource manager's shared misc token.
            /// </summary>
            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.System; }
            }

            public Token PerformanceToken
            {
                get { return VResourceManager.VResMiscToken; }
            }

            #endregion
        }

        #region IUriLoader Members

        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            // Nothing to optimize...
            if (_File == null || !_File.ShouldSerializeUri()) return null;
            // The only URI reported is the File value, and only when ShouldSerializeUri says it is
            // set.
            return new Uri[] { _File.Value };
        }

        /// <summary>
        /// In test mode it only answers whether the URI may be replaced: false when File is bound,
        /// true otherwise. Outside test mode it always stores the new URI, invalidates File's group
        /// and returns true.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            if (!test)
            {
                _File.SetValue(newUri);
                Invalidate(_File.BGroup);
            }
            else if (_File.IsBound)
            {
                return false;
            }
            return true;
        }

        #endregion


        #region IManagedCategories Members

        /// <summary>
        /// Categories are ordered by SORTED, and none are collapsed by default.
        /// </summary>
        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        #endregion

        public override string GetToolTip()
        {
            // Shows the file's local path when a file is set, otherwise the base tooltip.
            if (_File.Value != null) return _File.Value.LocalPath;
            return base.GetToolTip();
        }

        #region ValidateComponent2

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Rebuilds only when group A is among the requested groups; other requests return the
            // groups unchanged.
            if ((groups & BGroup.A) != 0)
            {
                // Passes the current document resource, RG.SINGLETON as the generator and a fresh
                // PS holding all six inputs.
                VResource res = renderer.ResourceManager.GetResource(this, _XmlDoc.Value, RG.SINGLETON, new PS(_File.Value, _AutoUpdate.Value, _IncludeEXIF.Value, _IncludeIPTC.Value, _IncludeTIFF.Value, _IncludeCOM.Value));
                _XmlDoc.Value = res;
                // The result is cast to VResXPathDocument, which is the type RG produces, and
                // ContainsMetadata is set to the inverse of its NoData.
                _ContainsMetadata.Value = !((VResXPathDocument)res).NoData;

                // Adds group a, which holds the two outputs, to the returned groups after the
                // rebuild.
                groups |= BGroup.a;
            }
            return groups;
        }

        #endregion
    }
}
