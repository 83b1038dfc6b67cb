/*
 * Applies an XSLT stylesheet to an XML document and exposes the produced text as Transformed.
 * ValidateComponent2 handles two input groups. Group A compiles the stylesheet into a
 * VResXslTransform through RG and the resource manager. Group B runs the cached transform over the
 * current XML document. XSL carries both A and B, so changing it recompiles and then reruns, while
 * XML carries only B and just reruns. Because the A block comes first, a pass with both groups set
 * uses the newly compiled transform.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Gfx;
using static Zalrafen.Kernel.Tools.PerfMon;

using Zalrafen.Utilities;

namespace Zalrafen.Data
{
    [MetaData]
    public class VXSLTransform : VComponent, IManagedCategories
    {
        public override VSourceType SourceType { get { return VSourceType.Data; } }
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.B; } }

        public VXSLTransform(VSite site, string name)
            : base(site, name)
        {

            // XML triggers only group B, the rerun, while XSL triggers A and B, so a new
            // stylesheet is both compiled and applied.
            _XML = new VResourceProperty(BGroup.B, this, typeof(VResXPathDocument));
            _XSL = new VResourceProperty(BGroup.A | BGroup.B, this, typeof(VResXPathDocument));

            // Transformed belongs to output groups a and b, and ValidateComponent2 raises both
            // together when the text changes.
            this._Transformed = new VString(BGroup.a | BGroup.b, this, null);
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The three properties are written after the version marker in the order Deserialize
            // reads them. The compiled transform in resXSL is not written.
            serializer.WriteVersion(1);
            serializer.Write(_XML);
            serializer.Write(_XSL);
            serializer.Write(_Transformed);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _XML = (VResourceProperty)deserializer.ReadObject();
            _XSL = (VResourceProperty)deserializer.ReadObject();
            _Transformed = (VString)deserializer.ReadObject();
        }

        private VString _Transformed;
        protected VResourceProperty _XML;
        protected VResourceProperty _XSL;

        #region Property

        [VBindable(VBindableSupport.Source)]
        [VCategory("Result")]
        public string Transformed
        {
            get { return _Transformed.Value; }
        }

        [VCategory("Transformation")]
        [DefaultValue(null)]
        public VResXPathDocument XML
        {
            get
            {
                return (VResXPathDocument)_XML.Value;
            }
            set
            {
                _XML.SetValue(value);
            }
        }

        [VCategory("Transformation")]
        [DefaultValue(null)]
        public VResXPathDocument XSL
        {
            get
            {
                return (VResXPathDocument)_XSL.Value;
            }
            set
            {
                _XSL.SetValue(value);
            }
        }

        #endregion

        /// <summary>
        /// RG compiles the stylesheet from a navigator over the XSL document. A load error is
        /// logged and leaves the transform null, and that null is still stored in the resource.
        /// </summary>
        class RG : IResourceGenerator
        {
            public static readonly VXSLTransform.RG SINGLETON = new VXSLTransform.RG();
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                var xslDoc = ((VXSLTransform.PS)parameterSet).xsl;
                VResXslTransform resource = null;
                XslCompiledTransform xsltrans = null;

                if (xslDoc != null)
                {
                    try
                    {
                        xsltrans = new XslCompiledTransform();
                        xsltrans.Load(xslDoc.CreateNavigator());
                    }
                    catch (Exception ex)
                    {
                        VLog.Error(creator, global::SR.E20228, ex, VPopup.Never);
                    }
                }


                // A reused resource gets the new compiled transform through SetXSL instead of
                // being recreated.
                if (reuse == null)
                {
                    resource = new VResXslTransform(manager, xsltrans);
                }
                else
                {
                    resource = (VResXslTransform)reuse;
                    resource.SetXSL(xsltrans);
                }

                return resource;
            }

            public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
            public PerfMon.Token PerformanceToken { get { return VResourceManager.VResXMLToken; } }
        }


        /// <summary>
        /// resXSL holds the compiled stylesheet between validation passes. It is set only in the
        /// group A block and read in the group B block.
        /// </summary>
        VResXslTransform resXSL;
        /// <summary>
        /// PS carries only the stylesheet document and overrides no Equals, so comparisons use the
        /// default field-by-field equality of a struct.
        /// </summary>
        struct PS : IResourcePSName
        {
            public System.Xml.XPath.XPathDocument xsl;

            public PS(System.Xml.XPath.XPathDocument xsl)
            {
                this.xsl = xsl;
            }

            [Localizable(false)]
            public override string ToString()
            {
                return this.xsl == null ? "<empty>" : string.Format("{0}", xsl);
            }

            public string GetResourcePSName()
            {
                return "XSLT";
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
            // Validate XSL
            if ((groups & BGroup.A) != 0)
            {
                // A null XSL property yields a resource with a null transform, replacing the one
                // compiled earlier.
                resXSL = ((VResXslTransform)renderer.ResourceManager.GetResource(
                    this, (VResource)resXSL, RG.SINGLETON, new PS(_XSL.Value != null ? ((VResXPathDocument)_XSL.Value).Value as System.Xml.XPath.XPathDocument : null)));
            }

            //Validate Transform
            if ((groups & BGroup.B) != 0)
            {
                // The result starts empty, so a missing transform, a missing document or a failed
                // run all set Transformed to "".
                var strResult = "";
                if (resXSL != null && resXSL.IsValid)
                {
                    try
                    {
                        XslCompiledTransform xsltrans = resXSL.XSL;

                        // The transform runs only when the stylesheet compiled and an XML document
                        // is set.
                        if (xsltrans != null && _XML.Value != null)
                        {
                            System.Xml.XPath.IXPathNavigable xmldoc = ((VResXPathDocument)_XML.Value).Value as System.Xml.XPath.IXPathNavigable;
                            StringWriter sw = new StringWriter();
                            // The argument list is empty, so no stylesheet parameters are passed.
                            XsltArgumentList args = new XsltArgumentList();
                            // The output goes into an in-memory StringWriter, whose buffer is read
                            // after the flush.
                            xsltrans.Transform(xmldoc, args, sw);
                            sw.Flush();
                            strResult = sw.GetStringBuilder().ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Transform errors are logged and the empty strResult is kept.
                        VLog.Error(this, global::SR.E20229, ex, VPopup.Never);
                    }
                }

                // Groups a and b are added only when the text differs from the previous value.
                if (_Transformed.SetValue(strResult))
                {
                    groups |= BGroup.b | BGroup.a;
                }

            }

            return groups;
        }


        #region IManagedCategories Members

        /// <summary>
        /// The category order lists Transformation before Args.
        /// </summary>
        public bool CanSort { get { return true; } }

        [Localizable(false)]
        static string[] SORTED = new string[] { "Transformation", "Args" };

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
