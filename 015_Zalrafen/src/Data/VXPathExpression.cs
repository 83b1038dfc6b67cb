/*
 * Evaluates an XPath expression against a bound document resource and exposes the result as
 * string, float, integer and boolean outputs. When validation sees Param1, ValidateComponent2
 * takes the navigator and namespace manager from the document and packs them with the expression
 * into PS. It then asks the resource manager to run RG, which yields a string resource. That text
 * is converted into the other three output types and stored in their properties. Serialize and
 * Deserialize must handle the seven properties in the same order.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.ComponentModel;

namespace Zalrafen.Data
{
    [Serializable]
    [ClassIcon("Icons.XPath.png", "Zalrafen.Nodes.Design")]
    [VToolBoxItem("XPath Expression", "", "Icons.XPath.png", "Zalrafen.Nodes.Design",
                  ParentItem = typeof(VXmlDocument)
    )]
    [Category("Data")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Sort(111)]
    [Small()]
    public class VXPathExpression : VComponent, IManagedCategories
    {
        /// <summary>
        /// The input document is typed as VResXPathDocument, so ValidateComponent2 can cast its
        /// value to get a navigator and a namespace manager.
        /// </summary>
        protected VResourceProperty _XmlDocument;
        protected VString _Expression;
        /// <summary>
        /// Holds the VResString that RG produces; its text feeds the four value fields below.
        /// </summary>
        private VResourceProperty _Result = null;        
        /// <summary>
        /// Converted outputs, recomputed together on each Param1 validation; a value that cannot be
        /// converted keeps 0 or false.
        /// </summary>
        private VString _ValueString;
        private VSingle _ValueSingle;
        private VInt32 _ValueInt32;
        private VBoolean _ValueBool;

        public override VSourceType SourceType { get { return VSourceType.Local; } }

        /// <summary>
        /// Every property in the constructor is registered under Param1, the only input group
        /// reported, so a change to any of them leads to the same branch of ValidateComponent2.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.Param1; }
        }

        public VXPathExpression(VSite site, string name) : base(site, name)
        {
            _XmlDocument = new VResourceProperty((BGroup.Param1), this, typeof(VResXPathDocument));
            _Expression = new VString((BGroup.Param1), this, null);
            _Result = new VResourceProperty((BGroup.Param1), this, typeof(VResString));
            _ValueString = new VString((BGroup.Param1), this, null);
            _ValueSingle = new VSingle((BGroup.Param1), this, 0f);
            _ValueInt32 = new VInt32((BGroup.Param1), this, 0);
            _ValueBool = new VBoolean((BGroup.Param1), this, false);
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The version number and the write order must match Deserialize, which reads the same
            // seven objects back in this order.
            serializer.WriteVersion(1);
            serializer.Write(_XmlDocument);
            serializer.Write(_Expression);
            serializer.Write(_Result);
            serializer.Write(_ValueString);
            serializer.Write(_ValueSingle);
            serializer.Write(_ValueInt32);
            serializer.Write(_ValueBool);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Reads in exactly the order Serialize wrote; reordering either side would cast
            // objects into the wrong fields.
            deserializer.ReadVersion(1);
            _XmlDocument = (VResourceProperty)deserializer.ReadObject();
            _Expression = (VString)deserializer.ReadObject();
            _Result = (VResourceProperty)deserializer.ReadObject();
            _ValueString = (VString)deserializer.ReadObject();
            _ValueSingle = (VSingle)deserializer.ReadObject();
            _ValueInt32 = (VInt32)deserializer.ReadObject();
            _ValueBool = (VBoolean)deserializer.ReadObject();
        }

        [Category("Value"), VBindable]
        public string  ValueString
        {
            // Read-only output, set only by ValidateComponent2.
            get { return _ValueString.Value; }
        }

        [Category("Value"), VBindable]
        public float ValueSingle
        {
            get { return _ValueSingle.Value; }
        }

        [Category("Value"), VBindable]
        public Int32 ValueInt32
        {
            get { return _ValueInt32.Value; }
        }

        [Category("Value"), VBindable]
        public bool ValueBool
        {
            get { return _ValueBool.Value; }
        }

        [Category("XmlDocument")]
        [DefaultValue(null)]        
        public VResXPathDocument XmlDocument
        {
            // The cast holds because the property was created with the VResXPathDocument resource
            // type.
            get { return (VResXPathDocument)_XmlDocument.Value; }
            set { _XmlDocument.SetValue(value); }
        }

        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        [TextEditor(Zalrafen.Kernel.CModel.VTextType.PlainText, true)]        
        [DefaultValue(null)]
        public string Expression
        {
            get { return _Expression.Value; }
            set {
                _Expression.SetValue(value);
            }
        }

 
        //-------------------------------------------------------------------

        private struct PS
        {
            /// <summary>
            /// Parameter set handed to RG through GetResource; GenerateResource unboxes it from
            /// System.ValueType, so both sides must use this type.
            /// </summary>
            public XPathNavigator XPathNav;
            public XmlNamespaceManager XmlNSManager;
            public string Expression;

            public PS(XPathNavigator XPathNav, XmlNamespaceManager XmlNSManager,string Expression)                
            {
                this.XPathNav = XPathNav;
                this.XmlNSManager = XmlNSManager;
                this.Expression = Expression;
            }
       
            public override string ToString()
            {
                // A missing navigator means no document was bound, so the parameter set prints as
                // <empty>.
                if (XPathNav == null)
                {
                    return "<empty>";
                }
                return string.Format("{0} {1} {2}", XPathNav, XmlNSManager, Expression);
            }
        }

        private class RG : IResourceGenerator
        {

            public VResource GenerateResource(IVComponent creator,
                                              VResourceManager manager,
                                              VResource reuse,
                                              System.ValueType parameterSet,
                                              VDevice device)
            {
                // Unboxes the parameter set built in ValidateComponent2.
                PS ps = (PS)parameterSet;

                XPathNavigator XPathNav = ps.XPathNav;
                string expression = ps.Expression;
                VResString res = null;
                string evalResult = null;

                // Without a navigator, or with a null, empty or blank expression, no evaluation
                // runs and the resource gets null text.
                if (XPathNav != null && expression != null && !(expression.Trim().Equals(""))) 
                {
                    try
                    {
                        XmlNamespaceManager MNSMgr = ps.XmlNSManager;

                        // Compiling first provides the return type for the switch below;
                        // SetContext attaches the namespace manager so prefixes in the expression
                        // resolve against it.
                        XPathExpression CompiledXPATH = XPathNav.Compile(expression);
                        CompiledXPATH.SetContext(MNSMgr);

                        switch (CompiledXPATH.ReturnType)
                        {
                            // For a node set, only the first node's string value is kept and an
                            // empty set leaves the result null; for example, //item on a document
                            // with three item elements yields the text of the first.
                            case XPathResultType.NodeSet:
                                XPathNodeIterator RS = XPathNav.Evaluate(CompiledXPATH) as XPathNodeIterator;

                                if (RS != null && RS.MoveNext())
                                {
                                    evalResult = RS.Current.Value.ToString();
                                }

                                break;

                            // Scalar results become their ToString form: count(//item) gives the
                            // double 3, printed as "3", and a boolean prints as "True" or "False".
                            // Other return types leave the result null.
                            case XPathResultType.Number:
                            case XPathResultType.Boolean:
                            case XPathResultType.String:

                                evalResult = XPathNav.Evaluate(CompiledXPATH).ToString();
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Compile and evaluation errors are logged and swallowed; a string
                        // resource is still returned, with null text.
                        VLog.Error("XPathExpression", "Failed to evaluate XPath Expression.", e);
                    }
                }

                // When the manager hands back the previous resource, its text is updated in place
                // instead of allocating a new one.
                if (reuse == null)
                {
                    res = new VResString(manager, evalResult);
                }
                else
                {
                    res = (VResString)reuse;
                    res.Unwatch();
                    res.SetText(evalResult);
                }

                return res;
            }

            /// <summary>
            /// RG keeps no state between calls, so one shared instance is passed to every
            /// GetResource call.
            /// </summary>
            public static RG SINGLETON = new RG();
        }

      

        //------------------------------------------------------------------------------

        protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
        {

            // re-evaluate the expression if required
            if ((groups & BGroup.Param1) != 0)
            {
                // Get XPath resource
                _Result.Value = null;
                // Both stay null when no document is bound, which RG treats as nothing to
                // evaluate.
                XPathNavigator VarXPathNav = null;
                XmlNamespaceManager NSMgr = null;

                if (_XmlDocument.Value != null)
                {
                    // The navigator and the namespace manager come from the same document
                    // resource, so the expression can use exactly the prefixes that resource
                    // defines.
                    VarXPathNav = ((VResXPathDocument)_XmlDocument.Value).GetXPathNavigator();
                    NSMgr = ((VResXPathDocument)_XmlDocument.Value).GetNamespaceManager();
                }

                // Evaluate the expression into a string resource
                _Result.Value = renderer.ResourceManager.GetResource(this, _Result.Value, RG.SINGLETON,
                                                                     new PS(VarXPathNav, NSMgr, this.Expression));

                // Set output variables
                string ValueString = (string)(_Result.Value.Value);
                // Defaults kept whenever a conversion below fails.
                float ValueSingle = 0f;
                Int32 ValueInt32 = 0;
                bool ValueBool = false;

                // Convert.ToSingle parses with the current culture: null yields 0, "3.7" gives
                // 3.7f, and text such as "abc" throws and is ignored, leaving 0. The integer is
                // derived from this float rather than from the text; Convert.ToInt32 rounds to
                // nearest with ties to even, so 3.7 gives 4 and 2.5 gives 2, while 1e20 throws
                // OverflowException and leaves 0.
                try
                {
                    // convert expression to single
                    ValueSingle = System.Convert.ToSingle(ValueString);
                }
                catch { }

                // convert single to INT32
                try { ValueInt32 = System.Convert.ToInt32(ValueSingle); } catch (OverflowException) { }

                // "True" or "false" in any letter case parse directly, which covers XPath boolean
                // results, and null gives false. Other text throws, and then any nonzero float
                // counts as true, so "1" and "0.5" give true while "0" and "abc" give false.
                try
                {
                    // convert expression to boolean
                    ValueBool = System.Convert.ToBoolean(ValueString);
                }
                catch
                {
                    if (ValueSingle != 0f) 
                    {
                        // all nonzero singles are true
                        ValueBool = true; 
                    }
                }

                // All four outputs are written together, so they always describe the same
                // evaluation.
                _ValueString.Value = ValueString;
                _ValueSingle.Value = ValueSingle;
                _ValueInt32.Value = ValueInt32;
                _ValueBool.Value = ValueBool;

                // Children1 is added whenever Param1 was handled, whether or not any value
                // changed.
                groups |= BGroup.Children1;
            }

            return groups;
        }
        #region IManagedCategories members
        /// <summary>
        /// Category handling: sorting is allowed, GetDefaultCollapsed names no category, and
        /// GetSortedCats puts XmlDocument before Expression.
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
                "XmlDocument",
                "Expression"
            };
        }
        #endregion
    }
}
