/*
 * Parses XML text into a navigable document resource and binds up to four namespace URIs to the
 * prefixes NS1 to NS4. The text and the four namespace strings are all inputs in group A. When A
 * is validated, ValidateComponent2 passes them in a PS to the resource manager. There RG parses
 * the text with XmlDocument, copies it into an XPathDocument and builds a namespace manager over
 * its name table. The resulting VResXPathDocument is stored in XmlDoc and group a is always
 * raised. Serialize and Deserialize keep the six properties in one fixed order.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml.XPath;


using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using static Zalrafen.Kernel.Tools.PerfMon;

namespace Zalrafen.Data
{
    [MetaData]
    public class VXmlText : VComponent, IManagedCategories
    {
        public override VSourceType SourceType { get { return VSourceType.Data; } }
        protected override BGroup InputGroups { get { return BGroup.A; } }

        public VXmlText(VSite site, string name)
            : base(site, name)
        {
            // The text starts as "" while the namespaces start as null; RG treats both as blank.
            this._XmlText = new VString(BGroup.A, this, "");

            // XmlDoc is the only output and carries group a.
            this._XmlDoc = new VResourceProperty(BGroup.a, this, typeof(VResXPathDocument));
            _NS1 = new VString(BGroup.A, this, null);
            _NS2 = new VString(BGroup.A, this, null);
            _NS3 = new VString(BGroup.A, this, null);
            _NS4 = new VString(BGroup.A, this, null);
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The version marker comes first, and the properties follow in the order Deserialize
            // reads them back.
            serializer.WriteVersion(1);

            serializer.Write(_XmlText);
            serializer.Write(_XmlDoc);
            serializer.Write(_NS1);
            serializer.Write(_NS2);
            serializer.Write(_NS3);
            serializer.Write(_NS4);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _XmlText = (VString)deserializer.ReadObject();
            _XmlDoc = (VResourceProperty)deserializer.ReadObject();
            _NS1 = (VString)deserializer.ReadObject();
            _NS2 = (VString)deserializer.ReadObject();
            _NS3 = (VString)deserializer.ReadObject();
            _NS4 = (VString)deserializer.ReadObject();
        }

        private VResourceProperty _XmlDoc;

        protected VString _NS1, _NS2, _NS3, _NS4;
        protected VString _XmlText;

        #region Property

        /// <summary>
        /// XmlDoc is read-only and holds the resource from the last validation.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Xml")]
        public VResXPathDocument XmlDoc
        {
            get
            {
                return (VResXPathDocument)_XmlDoc.Value;
            }
        }

        /// <summary>
        /// NS1 is the URI bound to the prefix NS1, unless RG finds that URI already mapped.
        /// </summary>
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

        [VCategory("NameSpaces")]
        [DefaultValue(null)]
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

        [VCategory("XmlText")]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [TextEditor(VTextType.XML, true)]
        [DefaultValue("")]
        public string XmlText
        {
            get { return this._XmlText.Value; }
            set { _XmlText.SetValue(value); }

        }



        #endregion

        class RG : IResourceGenerator
        {
            public static readonly VXmlText.RG SINGLETON = new VXmlText.RG();
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // The resource is always returned, even when the text is blank or invalid; in
                // those cases its document, navigator and namespace manager are null and its
                // memory is 0.
                VXmlText.PS ps = (VXmlText.PS)parameterSet;
                VResXPathDocument resource = null;
                System.Xml.XPath.XPathDocument newXPathDocument = null;
                System.Xml.XPath.XPathNavigator Navigator = null;
                System.Xml.XmlNamespaceManager NsManager = null;
                string namespaceStr = null;
                var memory = (uint)(0);


                // Null or whitespace-only text skips parsing, so on reuse the earlier document is
                // cleared.
                if (ps.XMLString != null && !(ps.XMLString.Trim() == ""))
                {
                    try
                    {
                        var doc = new System.Xml.XmlDocument();
                        // Malformed XML throws here, before any of the results are assigned.
                        doc.LoadXml(ps.XMLString);
                        // The parsed DOM is read through an XmlNodeReader into a read-only
                        // XPathDocument.
                        newXPathDocument = new System.Xml.XPath.XPathDocument(new System.Xml.XmlNodeReader(doc));
                        // The memory estimate is the text length times two bytes per char times
                        // two; for example, 1,000 chars gives 4,000.
                        memory = (uint)(ps.XMLString.Length * sizeof(char) * 2);
                        Navigator = newXPathDocument.CreateNavigator();
                        // The namespace manager shares the document's name table.
                        NsManager = new System.Xml.XmlNamespaceManager(Navigator.NameTable);

                        namespaceStr = ps.Namespace1;
                        // A URI is added only when it is non-blank and not yet mapped to a prefix.
                        // So if NS1 and NS2 hold the same URI, only the prefix NS1 is registered.
                        if (namespaceStr != null && !(namespaceStr.Trim() == "") && NsManager.LookupPrefix(namespaceStr) == null)
                            NsManager.AddNamespace("NS1", namespaceStr);

                        namespaceStr = ps.Namespace2;
                        if (namespaceStr != null && !(namespaceStr.Trim() == "") && NsManager.LookupPrefix(namespaceStr) == null)
                            NsManager.AddNamespace("NS2", namespaceStr);

                        namespaceStr = ps.Namespace3;
                        if (namespaceStr != null && !(namespaceStr.Trim() == "") && NsManager.LookupPrefix(namespaceStr) == null)
                            NsManager.AddNamespace("NS3", namespaceStr);

                        namespaceStr = ps.Namespace4;
                        if (namespaceStr != null && !(namespaceStr.Trim() == "") && NsManager.LookupPrefix(namespaceStr) == null)
                            NsManager.AddNamespace("NS4", namespaceStr);

                    }
                    catch (Exception ex)
                    {
                        // Parse errors are logged. The resource is then built from whatever was
                        // assigned before the failure, which is all null for a LoadXml error.
                        VLog.Error(creator, global::SR.E20227, ex, VPopup.Never);
                    }
                }

                // The first call creates the resource, and later calls refill the reused one in
                // place.
                if (reuse == null)
                {
                    resource = new VResXPathDocument(manager, newXPathDocument, Navigator, NsManager, memory);
                }
                else
                {
                    resource = (VResXPathDocument)reuse;
                    resource.SetXPathDocument(newXPathDocument, Navigator, NsManager, memory);

                }

                return resource;
            }



            public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
            public Token PerformanceToken { get { return VResourceManager.VResXMLToken; } }

        }


        /// <summary>
        /// PS overrides no Equals, so comparisons use the default field-by-field equality of a
        /// struct over the five strings.
        /// </summary>
        struct PS : IResourcePSName
        {
            public string XMLString;
            public string Namespace1, Namespace2, Namespace3, Namespace4;




            public PS(string XMLString, string Namespace1, string Namespace2, string Namespace3, string Namespace4)
            {
                this.XMLString = XMLString;
                this.Namespace1 = Namespace1;
                this.Namespace2 = Namespace2;
                this.Namespace3 = Namespace3;
                this.Namespace4 = Namespace4;
            }

            [Localizable(false)]
            public override string ToString()
            {
                // ToString includes the whole XML text.
                return this.XMLString == null ? "<empty>" : string.Format("{0}", XMLString);
            }

            public string GetResourcePSName()
            {
                return string.Format("XML Text");
            }
        }
        /// <summary>
        /// Validate a component. This includes any resources it uses.
        /// </summary>
        /// <param name="renderer">The renderer that is linked to the current validation pass</param>
        /// <param name="device">The device used for all Design-, Video- and Shader-API calls</param>
        /// <param name="groups">Which input groups trigger this validation (and should be validated now)</param>
        /// <returns>Which output groups where changed and may trigger further invalidation</returns>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
        {
            // Validate Text
            if ((groups & BGroup.A) != 0)
            {
                // The current resource is passed in for reuse, and the result is assigned directly
                // to Value rather than through SetValue.
                _XmlDoc.Value = renderer.ResourceManager.GetResource(this, _XmlDoc.Value, RG.SINGLETON, new PS(this._XmlText.Value, _NS1.Value, _NS2.Value, _NS3.Value, _NS4.Value));
                // Group a is raised every time A is validated, even when the text did not change.
                groups |= BGroup.a;
            }

            return groups;
        }

        #region IManagedCategories Members

        /// <summary>
        /// The category order lists XmlText before NameSpaces. GetDefaultCollapsed returns null
        /// rather than naming any category.
        /// </summary>
        public bool CanSort { get { return true; } }

        [Localizable(false)]
        static string[] SORTED = new string[] { "XmlText", "NameSpaces" };

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        #endregion
    }
}
