/*
 * Applies an XSLT stylesheet to an XML document resource and exposes the output text as
 * Transformed. Validation runs in two steps. With Param1, RG compiles the stylesheet into an
 * XslTransform held in the cached resXSL resource. With Param2, that transform runs over the XML
 * input and writes a string. The stylesheet property belongs to both groups and the XML property
 * only to Param2, so a new XML input reruns the transform without recompiling, and because Param1
 * is handled first, a new stylesheet takes effect in the same pass.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Security.Policy;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Data
{
    [Serializable]
    [ClassIcon("Icons.Xsl.png", "Zalrafen.Nodes.Design")]
    [VToolBoxItem("XSLT", "", "Icons.Xsl.png", "Zalrafen.Nodes.Design")]
    [Category("Data")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Sort(111)]
    public class VXSLTransform : VComponent, IManagedCategories
    {
        protected VResourceProperty _XML;
        protected VResourceProperty _XSL;
        private VString _Transformed;        

        public override VSourceType SourceType { get { return VSourceType.Local; } }

        protected override BGroup InputGroups
        {
            get { return BGroup.Param1 | BGroup.Param2; }
        }

        protected override VEdition Edition { get { return Zalrafen.Kernel.IO.VEdition.TRIO; } }

        // This is the generated resource. It is kept somewhat like a cache,
        // so that when properties change validation only generates what really
        // needs to be updated
        private VResXslTransform resXSL = null;

        public VXSLTransform(VSite site, string name) : base(site, name)
        { 
            // Group membership decides which step of ValidateComponent2 reacts to a change: _XSL
            // triggers both compile and transform, and _XML only the transform. _Transformed sits
            // in the output groups that the method adds when the text changes.
            _XML = new VResourceProperty((BGroup.Param2), this, typeof(VResXPathDocument));
            _XSL = new VResourceProperty((BGroup.Param1 | BGroup.Param2), this, typeof(VResXPathDocument));
            _Transformed = new VString((BGroup.Children1 | BGroup.Deps), this, null);
        }

        //----------------------------------------------------------------------

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The version and the order of the three writes must match Deserialize.
            serializer.WriteVersion(1);
            serializer.Write(_XML);
            serializer.Write(_XSL);
            serializer.Write(_Transformed);
        }

        //----------------------------------------------------------------------

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Reads in the same order as Serialize; resXSL is not part of the stored state.
            _XML = (VResourceProperty)deserializer.ReadObject();
            _XSL = (VResourceProperty)deserializer.ReadObject();
            _Transformed = (VString)deserializer.ReadObject();
        }

        [Category("Result"), VBindable]
        public string Transformed
        {
            // After a Param2 validation this holds the output, or an empty string when no
            // transform ran or the run failed.
            get { return _Transformed.Value; }
        }

        [Category("Transformation")]
        [DefaultValue(null)]        
        public VResXPathDocument XML
        {
            get { return (VResXPathDocument)_XML.Value; }
            set { _XML.SetValue(value); }
        }

        [Category("Transformation")]
        [DefaultValue(null)]        
        public VResXPathDocument XSL
        {
            get { return (VResXPathDocument) _XSL.Value; }
            set { _XSL.SetValue(value); }
        }
        //-------------------------------------------------------------------

        private struct PS
        {
            /// <summary>
            /// Only the stylesheet travels to RG; the XML input is applied later in
            /// ValidateComponent2, not in the generator.
            /// </summary>
            public XPathDocument xsl;

            public PS(XPathDocument xsl)
            {
                this.xsl = xsl;
            }

            public override string ToString()
            {
                if (xsl == null)
                {
                    return "<empty>";
                }
                return string.Format("{0}", xsl);
            }
        }

        private class RG : IResourceGenerator
        {
            /// <summary>
            /// Create a XML transform
            /// </summary>
            /// <param name="creator">Component that created this resource</param>
            /// <param name="manager">Resource manager</param>
            /// <param name="reuse">Resource that should be reused</param>
            /// <param name="parameterSet">Contains the XSL document</param>
            /// <param name="device">Directx device</param>
            public VResource GenerateResource(IVComponent creator,
                                              VResourceManager manager,
                                              VResource reuse,
                                              System.ValueType parameterSet,
                                              VDevice device)
            {
                PS ps = (PS)parameterSet;

                // Get Parameters
                XPathDocument xsl = ps.xsl;

                VResXslTransform res = null;
                XslTransform trafo = null;

                // With no stylesheet, the resource carries a null transform and the transform step
                // later yields an empty string.
                if (xsl != null)
                {
                    try
                    {
                        trafo = new XslTransform();
                        // Passing a null XmlResolver gives the stylesheet no resolver for external
                        // references such as included or imported files.
                        trafo.Load(
                          xsl.CreateNavigator(),
                          (XmlResolver)null, null
                          );
                    }
                    catch (Exception e)
                    {
                        // A load error is logged and swallowed, and a resource is still created or
                        // updated below.
                        VLog.Error("XSL", "Failed to load XSL Document", e);
                    }
                }


                // The cached resource passed in as reuse is updated in place with SetXSL rather
                // than replaced.
                if (reuse == null)
                {
                    res = new VResXslTransform(manager, trafo);
                }
                else
                {
                    res = (VResXslTransform)reuse;
                    res.SetXSL(trafo);
                }

                return res;
            }

            /// <summary>
            /// RG is stateless, so one shared instance serves every component.
            /// </summary>
            public static RG SINGLETON = new RG();
        }
        //------------------------------------------------------------------------------

        //------------------------------------------------------------------------------
        protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
        {
            // try to update the XSLT if required
            if ((groups & BGroup.Param1) != 0)
            {
                // A null stylesheet input yields a resource with a null transform, replacing any
                // earlier transform.
                resXSL = (VResXslTransform) renderer.ResourceManager.GetResource(this, resXSL, RG.SINGLETON,
                                                                                 new PS(_XSL.Value != null ? ((VResXPathDocument)_XSL.Value).Value as XPathDocument : null));
            }

            // Runs after any recompilation above, so it always uses the current stylesheet.
            if ((groups & BGroup.Param2) != 0)
            {
                // Starting from an empty string means a missing transform, a missing XML input or
                // a failed run all publish empty text rather than earlier output.
                string result = "";
                if (resXSL != null && resXSL.IsValid)
                {
                    try
                    {
                        // Load an XSLT
                        XslTransform transformer = resXSL.XSL;
                        if (transformer != null && _XML.Value != null)
                        {
                            // The XML input only needs to be navigable; the output goes to an
                            // in-memory StringWriter, with an empty argument list and no resolver.
                            IXPathNavigable xpathDoc = ((VResXPathDocument)_XML.Value).Value as IXPathNavigable;
                            StringWriter sw = new StringWriter();
                            XsltArgumentList arguments = new XsltArgumentList();
                            XmlResolver resolver = null;

                            // Apply the XSLT
                            transformer.Transform(xpathDoc, arguments, sw, resolver);
                            sw.Flush();

                            // The complete output is read as one string from the writer's buffer.
                            result = sw.GetStringBuilder().ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        // If the run throws, the error is logged and result stays empty, because
                        // it is assigned only after Transform returns.
                        VLog.Error("XSL", "Couldn't transform", e);
                    }
                }

                // Output groups are added only when SetValue reports a change, so a rerun with
                // identical output leaves the returned groups as they were.
                if (_Transformed.SetValue(result))
                {
                    groups |= BGroup.Children1 | BGroup.Deps;
                }
            }
            return groups;
        }

        #region IManagedCategories members
        
        /// <summary>
        /// Category handling: sorting is allowed, nothing starts collapsed, and GetSortedCats lists
        /// Transformation, then Args.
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
                "Transformation",
                "Args"
            };
        }
        #endregion
    }
}
