/*
 * Component that loads an XML file from a URI into a VResXPathDocument, exposed as the read-only
 * bindable XmlDoc. File, AutoUpdate, ASync and NS1 to NS4 belong to the invalidating group, so
 * changing any of them makes ValidateComponent2 rebuild the resource through the resource manager
 * with the shared RG generator and a PS parameter set. On the synchronous path RG parses the file
 * and creates a navigator and a namespace manager that binds each given namespace URI to a prefix
 * from NS1 to NS4, then stores all three on the resource. The async path passes the raw URIs to
 * SetXPathDocumentAsync. The IManagedCategories members set the order of the property categories.
 */
using System;
using System.IO;
using System.Security;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using System.Xml.XPath;
using System.Xml;

namespace Zalrafen.Data
{
    [VToolBoxItem("XML File", "XmlFile", "Icons.XmlFile.png", "Zalrafen.Nodes.Design")]
    [ClassIcon("Icons.XmlFile.png", "Zalrafen.Nodes.Design")]
    [Sort(30)]
    [Serializable]
    [Category("Data")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public class VXmlDocument : VComponent, IUriLoader, IManagedCategories 
    {
        /// <summary>
        /// Holds the VResXPathDocument; unlike the other properties it is in the render group, and
        /// its current value is handed to GetResource on each reload.
        /// </summary>
        VResourceProperty _XmlDoc;
        /// <summary>
        /// Namespace URIs bound to the prefixes NS1 to NS4 on the synchronous load; null or blank
        /// values are not registered.
        /// </summary>
        protected VString _NS1, _NS2, _NS3, _NS4;
        private VUri _File;
        private VBoolean _AutoUpdate;
        private VBoolean _ASync;
        public override VSourceType SourceType
        {
            get { return VSourceType.Memory; }
        }

        protected override BGroup InputGroups
        {
            get { return BGroup.Invalidating; }
        }

        public VXmlDocument(VSite site, string name) : base(site, name)
        {
            _File = new VUri(BGroup.Invalidating, this);
            _AutoUpdate = new VBoolean(BGroup.Invalidating, this, true);
            _ASync = new VBoolean(BGroup.Invalidating, this, false);
            _XmlDoc = new VResourceProperty(BGroup.Render, this, typeof(VResXPathDocument));
            _NS1 = new VString(BGroup.Invalidating, this, null);
            _NS2 = new VString(BGroup.Invalidating, this, null);
            _NS3 = new VString(BGroup.Invalidating, this, null);
            _NS4 = new VString(BGroup.Invalidating, this, null);
        }

        /// <summary>
        /// The field order must match Deserialize; ASync comes last because it was added in version
        /// 2.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);

            serializer.Write(_File);
            serializer.Write(_AutoUpdate);
            serializer.Write(_XmlDoc);
            serializer.Write(_NS1);
            serializer.Write(_NS2);
            serializer.Write(_NS3);
            serializer.Write(_NS4);
            serializer.Write(_ASync);
        }
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Data written before version 2 has no ASync entry and gets false, as in the
            // constructor.
            short version = deserializer.ReadVersion(2);

            _File = (VUri)deserializer.ReadObject();
            _AutoUpdate = (VBoolean)deserializer.ReadObject();
            _XmlDoc = (VResourceProperty)deserializer.ReadObject();
            _NS1 = (VString)deserializer.ReadObject();
            _NS2 = (VString)deserializer.ReadObject();
            _NS3 = (VString)deserializer.ReadObject();
            _NS4 = (VString)deserializer.ReadObject();
            if (version >= 2) _ASync = (VBoolean)deserializer.ReadObject();
            else _ASync = new VBoolean(BGroup.Invalidating, this, false); ;
        }
        [VBindable(VBindableSupport.Read)]
        public VResXPathDocument XmlDoc
        {
            get
            {
                return (VResXPathDocument)_XmlDoc.Value;
            }
        }
        [DefaultValue((string)null)]
        [Category("NameSpaces")]
        public string NS1
        {
            get { return _NS1.Value; }
            set { _NS1.SetValue(value); }
        }
        [Category("NameSpaces")]
        [DefaultValue((string)null)]
        public string NS2
        {
            get { return _NS2.Value; }
            set { _NS2.SetValue(value); }
        }
        [Category("NameSpaces")]
        [DefaultValue((string)null)]
        public string NS3
        {
            get { return _NS3.Value; }
            set { _NS3.SetValue(value); }
        }
        [Category("NameSpaces")]
        [DefaultValue((string)null)]
        public string NS4
        {
            get { return _NS4.Value; }
            set { _NS4.SetValue(value); }
        }
        [Sort(1)]
        [DataPool(DataPool.MediaContent)]
        [Category("Xml File")]
        [VBindable]
        [DefaultValue((string)null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public ZalrafenUri File
        {
            get { return _File.Value; }
            set { _File.SetValue(value); }
        }
        [Sort(2)]
        [DefaultValue(false)]
        [Category("Xml File")]
        [VBindable]
        public bool AutoUpdate
        {
            get { return _AutoUpdate.Value;}
            set { _AutoUpdate.SetValue(value); }
        }
       
        [Sort(3)]
        [DefaultValue(false)]
        [Category("Xml File")]
        [VBindable]
        public bool ASync
        {
            get { return _ASync.Value;}
            set { _ASync.SetValue(value); }
        }
        /// <summary>
        /// Only the Invalidating group triggers a reload; Render is then added to the returned
        /// groups because _XmlDoc, a render-group property, has changed.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ( (groups & BGroup.Invalidating)!=0)
            {
                bool async = false;
                async = _ASync.Value;
                _XmlDoc.Value = renderer.ResourceManager.GetResource(this, _XmlDoc.Value, RG.SINGLETON, new PS(_File.Value, this._AutoUpdate.Value, async, this._NS1.Value, _NS2.Value, _NS3.Value, _NS4.Value));
                groups |= BGroup.Render;
            }
            return groups;
        }

        #region IUriLoader Members

        /// <summary>
        /// Returns null when no file is set or the URI should not be serialized; otherwise it
        /// returns a one-element array with the file URI.
        /// </summary>
        ZalrafenUri[] IUriLoader.GetURIs(UriManager uriManager)
        {
            if (_File == null || !_File.ShouldSerializeUri()) return null;
            return new ZalrafenUri[]{_File.Value};
        }

        #endregion

        /// <summary>
        /// Carries every input of a load; it is passed to GetResource and unpacked by RG.
        /// </summary>
        struct PS : IResourceMessage
        {
            public ZalrafenUri Uri;
            public bool AutoUpdate,Async,_dummy1,_dummy2;
            public string Namespace1, Namespace2, Namespace3, Namespace4;

            public PS(ZalrafenUri Uri, bool AutoUpdate, bool Async, string Namespace1, string Namespace2, string Namespace3, string Namespace4)
            {
                this.Uri = Uri;
                this.AutoUpdate = AutoUpdate;
                this.Async = Async;
                this.Namespace1 = Namespace1;
                this.Namespace2 = Namespace2;
                this.Namespace3 = Namespace3;
                this.Namespace4 = Namespace4;
                this._dummy1 = false;
                this._dummy2 = false;
            }

            public override string ToString()
            {
                if (Uri == null) return "<empty>";

                // For a Uri printing as x, with AutoUpdate true and Async false, this gives "x
                // AutoUpdate"; the namespaces are not included.
                return string.Format("{0}{1}{2}", Uri,AutoUpdate ? " AutoUpdate":"",Async ? " Async":"");
            }
            #region IResourceMessage Members

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Loading XML {0}", Uri != null ? Uri.ToString() : "<null>");
            }
            #endregion
        }

        #region RG
        /// <summary>
        /// Stateless generator, shared through SINGLETON, that fills a VResXPathDocument from the
        /// URI and namespaces in PS.
        /// </summary>
        class RG : IResourceGenerator
        {
            public Zalrafen.Kernel.Gfx.VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                var ps = (PS)parameterSet;

                VResXPathDocument Doc = null;
                XPathDocument xpdoc = null;
                XPathNavigator nav;
                XmlNamespaceManager mng;
                string _uri;

                // A new resource is built with three null arguments. A reused one is unwatched
                // first, and Watch below is called again only when AutoUpdate is set.
                if (reuse == null)
                    Doc = new VResXPathDocument(manager, null, null, null);
                else
                {
                    Doc = (VResXPathDocument)reuse;
                    Doc.Unwatch();
                }

                if (ps.Uri != null)
                {
                    // Parse or I/O failures are logged and not rethrown, so the resource is
                    // returned without a new SetXPathDocument call.
                    try
                    {
                        if ( !ps.Async )
                        { 
                            // DTDs are parsed, but a null XmlResolver stops external DTDs and
                            // entities from being fetched. CloseInput makes disposing the reader
                            // close the stream from GetReadStream.
                            XmlReaderSettings settings = new XmlReaderSettings();
                            settings.DtdProcessing = DtdProcessing.Parse;
                            settings.XmlResolver = null;
                            settings.CloseInput = true;
                            using (XmlReader reader = XmlReader.Create(manager.Renderer.UriManager.GetReadStream(ps.Uri), settings))
                            {
                                // XPathDocument reads the whole input in its constructor, so the
                                // reader can be disposed right afterwards.
                                xpdoc = new XPathDocument(reader);
                            }

                            // For easier usage:
                            nav = xpdoc.CreateNavigator();

                            // The manager shares the navigator's name table. Each namespace that
                            // is neither null nor whitespace is bound to its NSn prefix unless the
                            // manager already has a prefix for it. For example, with NS1 and NS3
                            // both set to urn:a, only NS1 is registered, and queries must use NS1
                            // for that namespace.
                            mng = new XmlNamespaceManager(nav.NameTable);
                            _uri = ps.Namespace1;
                            if ( _uri != null && _uri.Trim() != "" && mng.LookupPrefix(_uri)==null ) mng.AddNamespace("NS1", _uri);
                            _uri = ps.Namespace2;
                            if ( _uri != null && _uri.Trim() != "" && mng.LookupPrefix(_uri)==null ) mng.AddNamespace("NS2", _uri);
                            _uri = ps.Namespace3;
                            if ( _uri != null && _uri.Trim() != "" && mng.LookupPrefix(_uri)==null ) mng.AddNamespace("NS3", _uri);
                            _uri = ps.Namespace4;
                            if ( _uri != null && _uri.Trim() != "" && mng.LookupPrefix(_uri)==null ) mng.AddNamespace("NS4", _uri);

                            // The navigator and manager are built once here and stored with the
                            // document.
                            Doc.SetXPathDocument(xpdoc, nav,mng);

                        } else
                        { 
                            // The raw namespace strings are passed on, so the blank and duplicate
                            // checks above are not applied here.
                            Doc.SetXPathDocumentAsync(manager,ps.Uri,ps.Namespace1,ps.Namespace2,ps.Namespace3,ps.Namespace4);
                        }
                    }
                    catch (Exception ex) { VLog.Error("XMLDocument", "Failed to read XML File", ex); }
                }

                if (ps.AutoUpdate) Doc.Watch(ps.Uri);
                return Doc;
            }

            /// <summary>
            /// RG has no fields, so one instance serves every VXmlDocument.
            /// </summary>
            public static RG SINGLETON = new RG();
        }
        #endregion




        #region IManagedCategories Members

        /// <summary>
        /// Sorting is enabled, GetDefaultCollapsed returns null, and GetSortedCats puts "Xml File"
        /// before "NameSpaces", the two Category names used on this class's own properties.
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
            return new string[]{"Xml File","NameSpaces"};
        }
        #endregion
    }
}
