/*
 * Parses XML text entered on the component into an XPath document resource and publishes it
 * through XmlDoc. Whenever Param1 is validated, the text and four namespace strings are packed
 * into PS and handed to RG through the resource manager. RG builds an XPathDocument, a navigator,
 * and a namespace manager that binds the prefixes NS1 to NS4 to the given URIs. VXPathExpression
 * reads the navigator and namespace manager from such a resource, so expressions evaluated against
 * it can use those prefixes. Parse errors are logged and produce a resource holding no document.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Security.Policy;

namespace Zalrafen.Data
{
    [Serializable]
    [ClassIcon("Icons.XmlFile.png", "Zalrafen.Nodes.Design")]
    [VToolBoxItem("XML Text", "XmlText", "Icons.XmlFile.png", "Zalrafen.Nodes.Design"
                , ParentItem = typeof(VXmlDocument)
    )]
    [Category("Data")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Sort(31)]
    public class VXmlText : VComponent, IManagedCategories
    {

        /// <summary>
        /// Source text; its default is empty, which RG treats as no document.
        /// </summary>
        protected VString _XmlText;
        /// <summary>
        /// The generated document resource, registered under Children1 rather than the input group
        /// Param1.
        /// </summary>
        private VResourceProperty _XmlDoc;

        /// <summary>
        /// Optional namespace URIs; each nonblank one that is not already bound gets the prefix
        /// with the same number, NS1 to NS4.
        /// </summary>
        protected VString _NS1;
        protected VString _NS2;
        protected VString _NS3;
        protected VString _NS4;

        //----------------------------------------------------------------------

        protected override VEdition Edition { get { return Zalrafen.Kernel.IO.VEdition.TRIO; } }

        //----------------------------------------------------------------------

        public override VSourceType SourceType { get { return VSourceType.Local; } }

        //----------------------------------------------------------------------

        protected override BGroup InputGroups
        {
            get { return BGroup.Param1; }
        }

        //----------------------------------------------------------------------

        public VXmlText(VSite site, string name)
            : base(site, name)
        {
            // The text and all four namespaces share Param1, so editing any of them rebuilds the
            // whole document.
            _XmlText = new VString((BGroup.Param1), this, "");
            _XmlDoc = new VResourceProperty((BGroup.Children1), this, typeof(VResXPathDocument));

            _NS1 = new VString((BGroup.Param1), this, null);
            _NS2 = new VString((BGroup.Param1), this, null);
            _NS3 = new VString((BGroup.Param1), this, null);
            _NS4 = new VString((BGroup.Param1), this, null);
        }

        //----------------------------------------------------------------------

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version and write order must match Deserialize.
            serializer.WriteVersion(1);
            serializer.Write(_XmlText);
            serializer.Write(_XmlDoc);
            serializer.Write(_NS1);
            serializer.Write(_NS2);
            serializer.Write(_NS3);
            serializer.Write(_NS4);
        }

        //----------------------------------------------------------------------

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Reads back in exactly the order Serialize wrote.
            _XmlText = (VString)deserializer.ReadObject();
            _XmlDoc = (VResourceProperty)deserializer.ReadObject();
            _NS1 = (VString)deserializer.ReadObject();
            _NS2 = (VString)deserializer.ReadObject();
            _NS3 = (VString)deserializer.ReadObject();
            _NS4 = (VString)deserializer.ReadObject();
        }

        //----------------------------------------------------------------------

        [VBindable]
        public VResXPathDocument XmlDoc
        {
            // Bindable output; its resource is replaced or updated in place on each Param1
            // validation.
            get { return (VResXPathDocument) _XmlDoc.Value; }
        }

        [Category("NameSpaces")]
        [DefaultValue(null)]
        public string NS1
        {
            get { return _NS1.Value; }
            set
            {
                _NS1.SetValue(value);
            }
        }

        [Category("NameSpaces")]
        [DefaultValue(null)]        
        public string NS2
        {
            get { return _NS2.Value; }
            set
            {
                _NS2.SetValue(value);
            }
        }

        [Category("NameSpaces")]
        [DefaultValue(null)]                
        public string NS3
        {
            get { return _NS3.Value; }
            set
            {
                _NS3.SetValue(value);
            }
        }

        [Category("NameSpaces")]
        [DefaultValue(null)]                
        public string NS4
        {
            get { return _NS4.Value; }
            set
            {
                _NS4.SetValue(value);
            }
        }

        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        [TextEditor(Zalrafen.Kernel.CModel.VTextType.XML, true)]        
        [Category("XmlText")]
        [DefaultValue("")]
        public string  XmlText
        {
            get { return _XmlText.Value; }
            set
            {
                _XmlText.SetValue(value);
            }
        }

        //----------------------------------------------------------------------

        #region ValidateComponent -------------------------------------------

        private struct PS
        {
            /// <summary>
            /// Carries every input RG uses, so the generator reads nothing from the component
            /// itself.
            /// </summary>
            public string XMLString;
            public string Namespace1;
            public string Namespace2;
            public string Namespace3;
            public string Namespace4;            

            public PS(string XMLString, string Namespace1, string Namespace2, string Namespace3, string Namespace4)                
            {
                this.XMLString = XMLString;
                this.Namespace1 = Namespace1;
                this.Namespace2 = Namespace2;
                this.Namespace3 = Namespace3;
                this.Namespace4 = Namespace4;                
            }

            public override string ToString()
            {
                // Only the XML text is printed, or <empty> when it is null.
                if (XMLString == null)
                {
                    return "<empty>";
                }
                return string.Format("{0}", XMLString);
            }
        }

        private class RG : IResourceGenerator
        {
            /// <summary>
            /// Create an XPath document from an XML string
            /// </summary>
            /// <param name="creator">Component that created this resource</param>
            /// <param name="manager">Resource manager</param>
            /// <param name="reuse">Resource that should be reused</param>
            /// <param name="parameterSet">Contains the XML string and the namespaces</param>
            /// <param name="device">Directx device</param>
            public VResource GenerateResource(IVComponent creator,
                                              VResourceManager manager,
                                              VResource reuse,
                                              System.ValueType parameterSet,
                                              VDevice device)
            {
                // Unboxes the parameter set built in ValidateComponent2.
                PS ps = (PS) parameterSet;

                VResXPathDocument res = null;
                XPathDocument document = null;
                XPathNavigator NavTest = null;
                XmlNamespaceManager NSManager = null;

                string ns = null;                

                // Null, empty or blank text skips parsing, and the resource then holds a null
                // document, navigator and manager.
                if (ps.XMLString != null && ps.XMLString.Trim() != "")
                {
                    try
                    {
                        // Setting XmlResolver to null before LoadXml keeps the parser from
                        // fetching external DTDs or entities.
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(ps.XMLString);

                        // The parsed DOM is read through an XmlNodeReader into a read-only
                        // XPathDocument, whose navigator's name table backs the namespace manager.
                        document = new XPathDocument(new XmlNodeReader(doc));

                        NavTest = document.CreateNavigator();
                        // A new manager knows only the built-in xml and xmlns bindings, not the
                        // document's own declarations, so prefixes used inside the XML are not
                        // available to expressions unless their URIs are entered here.
                        NSManager = new XmlNamespaceManager(NavTest.NameTable);

                        // A URI is bound only when it is nonblank and has no prefix yet; if NS1
                        // and NS3 hold the same URI, only NS1 is added and that URI cannot be
                        // reached as NS3.
                        ns = ps.Namespace1;
                        if (ns != null && ns.Trim() != "" && NSManager.LookupPrefix(ns) == null)
                        {
                            NSManager.AddNamespace("NS1", ns);
                        }

                        ns = ps.Namespace2;
                        if (ns != null && ns.Trim() != "" && NSManager.LookupPrefix(ns) == null)
                        {
                            NSManager.AddNamespace("NS2", ns);
                        }

                        ns = ps.Namespace3;
                        if (ns != null && ns.Trim() != "" && NSManager.LookupPrefix(ns) == null)
                        {
                            NSManager.AddNamespace("NS3", ns);
                        }

                        ns = ps.Namespace4;
                        if (ns != null && ns.Trim() != "" && NSManager.LookupPrefix(ns) == null)
                        {
                            NSManager.AddNamespace("NS4", ns);
                        }                        
                    }
                    catch (Exception e)
                    {
                        // If LoadXml throws, the document, navigator and manager all stay null;
                        // values set before a later failure are kept. Either way the resource is
                        // still created or updated below.
                        VLog.Error("XMLText", "Failed to read XML string", e);
                    }                    
                }

                // A previous resource passed as reuse gets the new document, navigator and manager
                // in place.
                if (reuse == null)
                {
                    res = new VResXPathDocument(manager, document, NavTest, NSManager);
                }
                else
                {
                    res = (VResXPathDocument) reuse;
                    res.SetXPathDocument(document, NavTest, NSManager);
                }

                return res;
            }

            /// <summary>
            /// RG is stateless, so one shared instance serves every component.
            /// </summary>
            public static RG SINGLETON = new RG();
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // The current XmlDoc value is passed as the resource to reuse, and Children1 is added
            // after every rebuild, whether or not the document changed.
            if ((groups & BGroup.Param1) != 0)
            {
                _XmlDoc.Value = renderer.ResourceManager.GetResource(this,
                                                                        (VResource) _XmlDoc.Value,
                                                                        RG.SINGLETON,
                                                                        new PS(_XmlText.Value, _NS1.Value, _NS2.Value, _NS3.Value, _NS4.Value ));
                groups |= BGroup.Children1;
            }
            return groups;
        }

        #endregion

        #region IManagedCategories members ----------------------------------

        /// <summary>
        /// Category handling: sorting is allowed, nothing starts collapsed, and XmlText comes
        /// before NameSpaces.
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
            return new string[] {
                "XmlText",
                "NameSpaces"
            };
        }

        #endregion
    }
}
