/*
 * Loads an XML file into an XPathDocument wrapped in a VResXPathDocument resource and exposes it
 * as the bindable XmlDoc, with up to four namespace URIs registered under the prefixes NS1 to NS4.
 * ValidateComponent2 packs the file, AutoUpdate, ASync and namespace settings into a PS parameter
 * set and requests a resource from the renderer's resource manager through the RG generator, which
 * parses at once or starts a background load. The resource is kept in xmlResource and published to
 * XmlDoc only once it is no longer indetermined, either in the same A pass or in a later Z pass.
 * The component also reports its file to the URI tools and orders its property categories.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Drawing.Design;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using static Zalrafen.Kernel.Tools.PerfMon;
using System.Xml.XPath;

namespace Zalrafen.Data
{
    /// <summary>
    /// Registers both the component and its alias type under Icons.
    /// </summary>
    [MetaData(Icons = new Type[] { typeof(Zalrafen.Data.VXmlDocument), typeof(Zalrafen.Data.VXmlDocument.AliasXmlDocumentTB) })]
    public class VXmlDocument : VComponent, IUriLoader, IValueGenerator, IManagedCategories
    {
        // Output property in BGroup.a; it receives xmlResource only when loading has finished.
        VResourceProperty _XmlDoc;

        // Namespace URIs; in the synchronous path each non-blank value is bound to the matching
        // NSn prefix when the document is parsed.
        protected VString _NS1;
        protected VString _NS2;
        protected VString _NS3;
        protected VString _NS4;

        VUri _File;
        VBoolean _AutoUpdate;
        VBoolean _ASync;

        public override VSourceType SourceType
        {
            get { return VSourceType.Data; }
        }

        // Z is an input group so ValidateComponent2 can publish a background load that finished
        // after the A pass.
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.Z;
            }
        }
        public VXmlDocument(VSite site, string name)
            : base(site, name)
        {
            _File = new VUri(BGroup.A, this);
            _AutoUpdate = new VBoolean(BGroup.A, this, true);
            _ASync = new VBoolean(BGroup.A, this, false);

            // Every setting is in group A so any change reruns the resource request; only XmlDoc
            // sits in BGroup.a.
            _XmlDoc = new VResourceProperty(BGroup.a, this, typeof(VResXPathDocument));
            _NS1 = new VString(BGroup.A, this, null);
            _NS2 = new VString(BGroup.A, this, null);
            _NS3 = new VString(BGroup.A, this, null);
            _NS4 = new VString(BGroup.A, this, null);
        }

        // Field order must match Deserialize exactly under version 3, with _ASync last in both.
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(3);
            serializer.Write(_File);
            serializer.Write(_AutoUpdate);
            serializer.Write(_XmlDoc);
            serializer.Write(_NS1);
            serializer.Write(_NS2);
            serializer.Write(_NS3);
            serializer.Write(_NS4);
            serializer.Write(_ASync);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(3);
            _File = (VUri)deserializer.ReadObject();
            _AutoUpdate = (VBoolean)deserializer.ReadObject();
            _XmlDoc = (VResourceProperty)deserializer.ReadObject();
            _NS1 = (VString)deserializer.ReadObject();
            _NS2 = (VString)deserializer.ReadObject();
            _NS3 = (VString)deserializer.ReadObject();
            _NS4 = (VString)deserializer.ReadObject();
            _ASync = (VBoolean)deserializer.ReadObject();
        }

        // Returns the resource last published by ValidateComponent2, which lags behind xmlResource
        // while a background load is pending.
        [VBindable(VBindableSupport.Source)]
        [VCategory("Xml")]
        public VResXPathDocument XmlDoc
        {
            get
            {
                return (VResXPathDocument)_XmlDoc.Value;
            }
        }

        #region Namespaces

        [VCategory("NameSpaces")]
        [DefaultValue(null)]
        public string NS1
        {
            get
            {
                return _NS1.Value;
            }
            set
            {
                _NS1.SetValue(value);
            }
        }
        [VCategory("NameSpaces")]
        [DefaultValue(null)]
        public string NS2
        {
            get
            {
                return _NS2.Value;
            }
            set
            {
                _NS2.SetValue(value);
            }
        }
        [DefaultValue(null)]
        [VCategory("NameSpaces")]
        public string NS3
        {
            get
            {
                return _NS3.Value;
            }
            set
            {
                _NS3.SetValue(value);
            }
        }

        [VCategory("NameSpaces")]
        [DefaultValue(null)]
        public string NS4
        {
            get
            {
                return _NS4.Value;
            }
            set
            {
                _NS4.SetValue(value);
            }
        }

        #endregion

        #region File-Specific

        [VBindable()]
        [VCategory("Xml File")]
        [DefaultValue(null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        [Sort(1, 0)]
        [DataPool(DataPoolEx.File | DataPoolEx.FileAccessRead)]
        public Uri File
        {
            get
            {
                return _File.Value;
            }
            set
            {
                _File.SetValue(value);
            }
        }

        [VBindable()]
        [VCategory("Xml File")]
        [DefaultValue(false)]
        [Sort(2, 0)]
        public bool AutoUpdate
        {
            get
            {
                return _AutoUpdate.Value;
            }
            set
            {
                _AutoUpdate.SetValue(value);
            }
        }

        [VBindable()]
        [VCategory("Xml File")]
        [DefaultValue(false)]
        [Sort(3, 0)]
        public bool ASync
        {
            get
            {
                return _ASync.Value;
            }
            set
            {
                _ASync.SetValue(value);
            }
        }

        #endregion

        // Latest resource from the manager, kept apart from _XmlDoc so an unfinished load is not
        // published; it is also passed back as the reuse candidate.
        VResource xmlResource;
        // True while the resource obtained in the A pass is still loading; the Z pass uses it to
        // publish once the load completes.
        bool indetermined;
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Background loading applies only when ASync is set and the renderer is not
                // forcing synchronous validation, the same choice RG makes.
                bool async = _ASync.Value && !renderer.ForceSyncValidation;

                xmlResource = renderer.ResourceManager.GetResource(this,
                    xmlResource, RG.SINGLETON, new PS(_File.Value, _AutoUpdate.Value,
                        _ASync.Value, _NS1.Value, _NS2.Value, _NS3.Value, _NS4.Value));

                indetermined = xmlResource.Indetermined;

                // Publish now when synchronous or already complete; SetValue's true result adds
                // BGroup.a to the returned groups.
                if (!async || !indetermined)
                {
                    indetermined = false;

                    if (_XmlDoc.SetValue(xmlResource))
                        groups |= BGroup.a;
                }
            }
            // Publishes a background load on a later Z pass, once the resource no longer reports
            // Indetermined.
            if ((groups & BGroup.Z) != 0 && indetermined && !xmlResource.Indetermined)
            {
                indetermined = false;

                if (_XmlDoc.SetValue(xmlResource))
                    groups |= BGroup.a;
            }

            return groups;
        }

        #region FileIO

        // Defers to VModule.OptimizeUriLoader in the optimization context; otherwise returns null
        // when no file URI should be reported, else a one-element array.
        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            if (context == VModule.OptimizationContext)
                return VModule.OptimizeUriLoader(_File);

            if (_File == null || !_File.ShouldSerializeUri())
                return null;

            return new Uri[] { _File.Value };
        }

        // A test call refuses, returning false, only when File is bound; a real call stores the
        // new URI and invalidates File's group so the document reloads on the next validation.
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            if (!test)
            {
                _File.SetValue(newUri);
                Invalidate(_File.BGroup);
            }
            else if (_File.IsBound)
                return false;

            return true;
        }

        #endregion

        #region IManagedCategories

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        // Lists Xml File before NameSpaces; these strings match the VCategory names on the
        // properties above.
        public string[] GetSortedCats()
        {
            return SORTED;
        }

        [System.ComponentModel.Localizable(false)]
        static string[] SORTED = new string[] { "Xml File", "NameSpaces" };

        #endregion

        public override string GetToolTip()
        {
            if (_File.Value != null)
                return _File.Value.LocalPath;

            return base.GetToolTip();
        }

        // Alias type with no members of its own, listed next to VXmlDocument in the MetaData
        // icons.
        [MetaData]
        public class AliasXmlDocumentTB : VComponentAlias<VXmlDocument>
        {
        }

        // Parameter set for the resource manager, carrying the file, the flags and the four
        // namespace URIs that shape the parsed result.
        private struct PS : IResourceMessage, IResourcePSName
        {
            public Uri Uri;
            public bool AutoUpdate;
            public bool Async;

            public bool _dummy1;
            public bool _dummy2;

            public string Namespace1;
            public string Namespace2;
            public string Namespace3;
            public string Namespace4;

            public PS(Uri Uri, bool AutoUpdate, bool Async,
                string Namespace1, string Namespace2, string Namespace3, string Namespace4)
            {
                this.Uri = Uri;
                this.AutoUpdate = AutoUpdate;
                this.Async = Async;

                this.Namespace1 = Namespace1;
                this.Namespace2 = Namespace2;
                this.Namespace3 = Namespace3;
                this.Namespace4 = Namespace4;

                _dummy1 = _dummy2 = false;
            }

            [System.ComponentModel.Localizable(false)]
            public override string ToString()
            {
                if (Uri == null)
                    return "<empty>";

                // Namespaces are left out of the text; example: a watched synchronous file shows
                // as its URI followed by " AutoUpdate".
                return string.Format("{0}{1}{2}", Uri, AutoUpdate ? " AutoUpdate" : "", Async ? " Async" : "");
            }

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Loading XML {0}",
                    Uri != null ? Uri.ToString() : "<null>");
            }
            public string GetResourcePSName()
            {
                return string.Format("XML File: {0}", Uri != null ? Uri.ToString() : "<empty>");
            }
        }


        // Stateless generator shared through SINGLETON that builds or refills a VResXPathDocument
        // from a PS parameter set.
        class RG : IResourceGenerator
        {
            public static readonly RG SINGLETON = new RG();

            #region IResourceGenerator Members

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                PS ps = (PS)parameterSet;
                VResXPathDocument xml = null;

                System.Xml.XPath.XPathDocument xmlDoc = null;
                System.Xml.XPath.XPathNavigator nav = null;
                XmlNamespaceManager nsmgr = null;

                string ns = null;

                // A reused document drops its watch first, so the new settings decide below
                // whether a watch is set again.
                if (reuse == null)
                    xml = new VResXPathDocument(manager, null, null, null);
                else
                {
                    xml = (VResXPathDocument)reuse;
                    xml.Unwatch();
                }

                if (ps.Uri != null)
                {
                    try
                    {
                        if (!ps.Async || MachineManager.LocalInternal.Renderer.ForceSyncValidation)
                        {
                            // Memory estimate of two bytes per input byte, for example 20,000 for
                            // a 10,000-byte file; it stays 0 when the stream cannot seek or
                            // reading Length throws, which the empty catch swallows.
                            uint memSizeEstimate = 0;
                            using (var s = manager.Renderer.UriManager.GetReadStream(ps.Uri))
                            {
                                try
                                {
                                    if (s.CanSeek)
                                        memSizeEstimate = (uint)(s.Length * 2);
                                }
                                catch
                                {
                                }

                                // DTDs in the document are parsed, while a null XmlResolver keeps
                                // the reader from fetching any external DTD or entity; the
                                // XPathDocument is fully built before the stream is disposed.
                                XmlReaderSettings settings = new XmlReaderSettings();
                                settings.DtdProcessing = DtdProcessing.Parse;
                                settings.XmlResolver = null;
                                using (XmlReader reader = XmlReader.Create(s, settings))
                                    xmlDoc = new XPathDocument(reader);
                            }
                            // The namespace manager shares the navigator's name table and starts
                            // with the xml and xmlns prefixes predefined.
                            nav = xmlDoc.CreateNavigator();
                            nsmgr = new XmlNamespaceManager(nav.NameTable);

                            // Each URI that is not blank after trimming gets its NSn prefix unless
                            // the manager already has a prefix for it; example: if NS2 equals NS1,
                            // LookupPrefix returns NS1, NS2 is skipped and queries must use NS1.
                            ns = ps.Namespace1;
                            if (ns != null && ns.Trim() != "")
                                if (nsmgr.LookupPrefix(ns) == null)
                                    nsmgr.AddNamespace("NS1", ns);
                            ns = ps.Namespace2;
                            if (ns != null && ns.Trim() != "")
                                if (nsmgr.LookupPrefix(ns) == null)
                                    nsmgr.AddNamespace("NS2", ns);
                            ns = ps.Namespace3;
                            if (ns != null && ns.Trim() != "")
                                if (nsmgr.LookupPrefix(ns) == null)
                                    nsmgr.AddNamespace("NS3", ns);
                            ns = ps.Namespace4;
                            if (ns != null && ns.Trim() != "")
                                if (nsmgr.LookupPrefix(ns) == null)
                                    nsmgr.AddNamespace("NS4", ns);

                            // The synchronous result is complete, so the flag is cleared before
                            // the document, navigator, namespace manager and size estimate are
                            // stored.
                            xml.Indetermined = false;
                            xml.SetXPathDocument(xmlDoc, nav, nsmgr, memSizeEstimate);
                        }
                        else
                        {
                            // Marked indetermined before the background load starts, so
                            // ValidateComponent2 holds back publishing it.
                            xml.Indetermined = true;

                            xml.SetXPathDocumentAsync(manager, ps.Uri, ps.Namespace1,
                                ps.Namespace2, ps.Namespace3, ps.Namespace4);

                        }
                    }
                    catch (Exception e)
                    {
                        // Logs any failure without a popup and returns an empty document in place
                        // of the reused one.
                        VLog.Error(creator, SR.E20227, e, VPopup.Never);

                        xml = new VResXPathDocument(manager, null, null, null);
                    }
                }
                else
                {
                    xml = new VResXPathDocument(manager, null, null, null);
                }

                // The watch is set after loading, also when parsing failed, so the new empty
                // document still watches the file.
                if (ps.AutoUpdate)
                    xml.Watch(ps.Uri);

                return xml;
            }

            public Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
            {
                get { return Zalrafen.Kernel.Gfx.MemoryPools.System; }
            }

            public Token PerformanceToken
            {
                get { return VResourceManager.VResXMLToken; }
            }

            #endregion
        }

    }
}
