/*
 * Evaluates an XPath expression against an XML document resource and publishes the first result as
 * a string, float, int, bool and node resource. When group A is validated, ValidateComponent2
 * packs the source navigator, its namespace manager and the expression text into a PS and asks the
 * renderer's resource manager for a resource built by RG. RG compiles and evaluates the
 * expression, then stores the result string (and, for a node set, the first node) in a
 * VResXPathDocument. ValidateComponent2 then parses that string into the typed value properties
 * and adds group a to the returned groups when any output changed. Serialize and Deserialize
 * handle the seven properties in one fixed order.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml.XPath;
using System.Xml;
using System.Globalization;


using Zalrafen.Kernel;
using Zalrafen.Utilities;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Gfx;
using static Zalrafen.Kernel.Tools.PerfMon;

namespace Zalrafen.Data
{
    /// <summary>
    /// The two inputs are created in group A, the only group InputGroups reports. The five Value
    /// outputs are created in group a, which ValidateComponent2 adds to its result when one of them
    /// changes.
    /// </summary>
    [Small]
    [MetaData]
    public class VXPathExpression : VComponent, IManagedCategories
    {
        public override VSourceType SourceType { get { return VSourceType.Data; } }
        protected override BGroup InputGroups { get { return BGroup.A; } }

        public VXPathExpression(VSite site, string name)
            : base(site, name)
        {
            // Both inputs carry group A, the group ValidateComponent2 tests before it
            // re-evaluates, so a change to either the document or the expression re-runs the
            // query.
            this._XmlDocument = new VResourceProperty(BGroup.A, this, typeof(VResXPathDocument));
            this._Expression = new VString(BGroup.A, this, null);

            // The outputs carry group a, and their initial values ("" aside, since the string
            // starts null) match what ValidateComponent2 writes when there is no result.
            this._ValueNode = new VResourceProperty(BGroup.a, this, typeof(VResXPathDocument));
            this._ValueString = new VString(BGroup.a, this, null);
            this._ValueSingle = new VSingle(BGroup.a, this, 0f);
            this._ValueInt32 = new VInt32(BGroup.a, this, 0);
            this._ValueBool = new VBoolean(BGroup.a, this, false);
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The version marker comes first and the properties follow in a fixed order that
            // Deserialize reads back one to one, so a new property has to be added at the same
            // position in both methods.
            serializer.WriteVersion(1);
            serializer.Write(_XmlDocument);
            serializer.Write(_Expression);

            serializer.Write(_ValueNode);
            serializer.Write(_ValueString);
            serializer.Write(_ValueSingle);
            serializer.Write(_ValueInt32);
            serializer.Write(_ValueBool);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            // The objects read here replace the ones the constructor built, so the casts must
            // match the write order in Serialize exactly.
            _XmlDocument = (VResourceProperty)deserializer.ReadObject();
            _Expression = (VString)deserializer.ReadObject();

            _ValueNode = (VResourceProperty)deserializer.ReadObject();
            _ValueString = (VString)deserializer.ReadObject();
            _ValueSingle = (VSingle)deserializer.ReadObject();
            _ValueInt32 = (VInt32)deserializer.ReadObject();
            _ValueBool = (VBoolean)deserializer.ReadObject();
        }

        private VString _ValueString;
        private VSingle _ValueSingle;
        private VInt32 _ValueInt32;
        private VBoolean _ValueBool;
        private VResourceProperty _ValueNode;
        protected VResourceProperty _XmlDocument;
        protected VString _Expression;

        #region Property

        #region Value
        /// <summary>
        /// The Value properties are read-only; only ValidateComponent2 writes their backing fields,
        /// and they are marked as binding sources.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        public string ValueString { get { return _ValueString.Value; } }
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        public float ValueSingle { get { return _ValueSingle.Value; } }
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        public int ValueInt32 { get { return _ValueInt32.Value; } }
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        public bool ValueBool { get { return _ValueBool.Value; } }
        /// <summary>
        /// The cast assumes the resource property only ever holds a VResXPathDocument, which is the
        /// type it was created with and the type RG produces.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        [Sort(100,0)]
        public VResXPathDocument ValueNode { get { return (VResXPathDocument)_ValueNode.Value; } }

        #endregion

        [VCategory("XmlDocument")]
        [DefaultValue(null)]
        public VResXPathDocument XmlDocument
        {
            get
            {
                return (VResXPathDocument)_XmlDocument.Value;
            }
            set
            {
                // The setter goes through SetValue on the resource property rather than assigning
                // its Value directly.
                _XmlDocument.SetValue(value);
            }
        }

        /// <summary>
        /// A null or whitespace-only expression makes RG skip evaluation, which resets all outputs
        /// to their empty values.
        /// </summary>
        [DefaultValue(null)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [TextEditor(VTextType.PlainMultiLine, true)]
        public string Expression
        {
            get { return this._Expression.Value; }
            set { _Expression.SetValue(value); }

        }



        #endregion

        /// <summary>
        /// RG has no fields, so one shared instance serves every component and all input arrives
        /// through the PS parameter set.
        /// </summary>
        class RG : IResourceGenerator
        {
            public static readonly VXPathExpression.RG SINGLETON = new VXPathExpression.RG();
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                VXPathExpression.PS ps = (VXPathExpression.PS)parameterSet;
                System.Xml.XPath.XPathNavigator XPathNav = ps.XPathNav;
                string Expression = ps.Expression;
                VResXPathDocument resource = null;

                string resultString = null;
                System.Xml.XPath.IXPathNavigable node = null;

                // Evaluation needs a navigator and a non-blank expression; for example "   " trims
                // to length 0 and leaves both result and node null.
                if (XPathNav != null && Expression != null && !(Expression.Trim().Length == 0))
                {
                    try
                    {
                        var NsManager = ps.XmlNSManager;

                        // The expression is compiled on every call. SetContext attaches the source
                        // document's namespace manager so that prefixes registered there, such as
                        // the NS1 to NS4 prefixes VXmlText adds, resolve inside the expression.
                        System.Xml.XPath.XPathExpression compiled = XPathNav.Compile(Expression);
                        compiled.SetContext(NsManager);

                        // Scalar results are converted with the invariant culture, so a number 2.5
                        // becomes "2.5" and a boolean becomes "True" or "False". Any other return
                        // type leaves the result null.
                        switch (compiled.ReturnType)
                        {
                            case XPathResultType.Number:
                            case XPathResultType.String:
                            case XPathResultType.Boolean:
                                resultString = Convert.ToString(XPathNav.Evaluate(compiled), CultureInfo.InvariantCulture);
                                break;
                            case XPathResultType.NodeSet:
                                // Only the first node of a node set is used: its Value (the node's
                                // text content) becomes the string, and the node itself is kept
                                // for the resource. An empty set leaves both null.
                                var itor = (System.Xml.XPath.XPathNodeIterator)(XPathNav.Evaluate(compiled));
                                if (itor != null)
                                {
                                    if (itor.MoveNext())
                                    {
                                        resultString = itor.Current.Value.ToString();
                                        node = itor.Current as System.Xml.XPath.IXPathNavigable;
                                    }
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Compile and evaluation errors, such as an unknown prefix, are logged.
                        // The resource is still built from whatever was collected, normally nulls,
                        // so a stale earlier result is cleared.
                        VLog.Error(creator, global::SR.E20230, ex, VPopup.Never);
                    }
                }

                // On the first call a new resource is created. Afterwards the resource passed in
                // for reuse is unwatched and then refilled in place with the new node, a cloned
                // navigator and the same namespace manager.
                if (reuse == null)
                {
                    resource = new VResXPathDocument(manager,
                        node, node==null?null:node.CreateNavigator(), ps.XmlNSManager);
                    resource.SetString(resultString);
                }
                else
                {
                    resource = (VResXPathDocument)reuse;
                    resource.Unwatch();
                    resource.SetXPathDocument(node, node == null ? null : node.CreateNavigator(), ps.XmlNSManager);
                    resource.SetString(resultString);
                }

                return resource;
            }

            public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
            public PerfMon.Token PerformanceToken { get { return VResourceManager.VResXMLToken; } }
        }


        /// <summary>
        /// Equals compares the expression by string value, where null only equals null, and
        /// compares the navigator and namespace manager by reference. GetHashCode uses only the
        /// expression, which stays consistent with Equals because equal sets always have equal
        /// expressions.
        /// </summary>
        struct PS : IResourcePSName
        {
            public System.Xml.XPath.XPathNavigator XPathNav;
            public System.Xml.XmlNamespaceManager XmlNSManager;
            public string Expression;

            public PS(System.Xml.XPath.XPathNavigator XPathNav, System.Xml.XmlNamespaceManager XmlNSManager, string Expression)
            {
                this.XPathNav = XPathNav;
                this.XmlNSManager = XmlNSManager;
                this.Expression = Expression;
            }

            [Localizable(false)]
            public override string ToString()
            {
                return this.XPathNav == null ? "<empty>" : string.Format("{0} {1} {2}", XPathNav ,XmlNSManager, Expression);
            }

            public string GetResourcePSName()
            {
                return "XPath Expression";
            }
            public override bool Equals(object obj)
            {
                if (obj is VXPathExpression.PS)   
                {
                    VXPathExpression.PS rhs = (VXPathExpression.PS)obj;
                    if (Expression != null && rhs.Expression != null)
                    {
                        // The length test only shortcuts the comparison; string.Equals alone would
                        // give the same answer.
                        if (Expression.Length != rhs.Expression.Length)
                            return false;
                        if (!Expression.Equals(rhs.Expression))
                            return false;
                    }
                    else if (Expression != null || rhs.Expression != null)
                    {
                            return false;
                    }
                    
                
                    // Neither XmlNamespaceManager nor XPathNavigator overloads !=, so these are
                    // reference comparisons, and two navigators over the same document still
                    // differ.
                    if (this.XmlNSManager != rhs.XmlNSManager)
                        return false;
                    if (this.XPathNav != rhs.XPathNav)
                        return false;
                    return true;
                }
                return false;
            }

            public override int GetHashCode()
            {
                if (Expression != null)
                    return Expression.GetHashCode();
                return 0;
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
            if ((groups & BGroup.A) != 0)
            {
                XPathNavigator XPathNav = null;
                XmlNamespaceManager Namespaces = null;
                // Without a document the navigator stays null, and RG then skips evaluation.
                if (_XmlDocument.Value != null)
                {
                    XPathNav = ((VResXPathDocument)_XmlDocument.Value).GetXPathNavigator();
                    Namespaces = ((VResXPathDocument)_XmlDocument.Value).GetNamespaceManager();
                }
                // The current resource is passed in for reuse. _stateCheck starts as the change
                // flag that SetValue returns, and each typed output below can set it too.
                var _stateCheck = _ValueNode.SetValue(renderer.ResourceManager.GetResource(this, _ValueNode.Value,VXPathExpression.RG.SINGLETON, new VXPathExpression.PS(XPathNav, Namespaces, this._Expression.Value)));

                // StringValue is null when evaluation was skipped, failed or found an empty node
                // set.
                if (ValueNode.StringValue != null)
                {
                    var tmpStr = ValueNode.StringValue;
                    float v_Single = 0;
                    int v_Int = 0;
                    bool v_Boolean = false;

                    // TryParse leaves 0 on failure. With the styles used here, "1,234.5" gives
                    // 1234.5 as a float, but as an int both "1,234" and "2.5" fail and give 0.
                    float.TryParse(tmpStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out v_Single);
                    int.TryParse(tmpStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out v_Int);
                    // Text that is not "true" or "false" is treated as a number: any nonzero
                    // Single becomes true, so "3.5" gives true and "abc" gives false. Parsing uses
                    // the invariant culture.
                    if (!bool.TryParse(tmpStr, out v_Boolean))
                        if (v_Single != 0)
                            v_Boolean = true;    //Value >none zero --> Boolean true

                    // Every SetValue runs, whatever the earlier ones return, so all four outputs
                    // are updated before the combined flag is tested.
                    if (this._ValueString.SetValue(tmpStr))
                        _stateCheck = true;
                    if (this._ValueSingle.SetValue(v_Single))
                        _stateCheck = true;
                    if (this._ValueInt32.SetValue(v_Int))
                        _stateCheck = true;
                    if (this._ValueBool.SetValue(v_Boolean))
                        _stateCheck = true;
                }
                else
                {
                    // Without a result the outputs fall back to "", 0, 0 and false; note the
                    // string becomes empty, not null.
                    if (this._ValueString.SetValue(""))
                        _stateCheck = true;
                    if (this._ValueSingle.SetValue(0))
                        _stateCheck = true;
                    if (this._ValueInt32.SetValue(0))
                        _stateCheck = true;
                    if (this._ValueBool.SetValue(false))
                        _stateCheck = true;
                }

                // Output group a is added only when some value actually changed, so unchanged
                // results do not trigger further invalidation.
                if (_stateCheck)
                    groups |= BGroup.a;
            }

            return groups;
        }


        #region IManagedCategories Members

        /// <summary>
        /// The category order lists XmlDocument before Expression. GetDefaultCollapsed returns null
        /// rather than naming any category.
        /// </summary>
        public bool CanSort { get { return true; } }

        [Localizable(false)]
        static string[] SORTED = new string[] { "XmlDocument", "Expression" };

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
