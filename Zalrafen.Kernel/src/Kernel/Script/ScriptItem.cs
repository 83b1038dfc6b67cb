/*
 * Describes a component's properties, methods and events as script items for a script editor, and
 * turns method items into generated code stubs. GetScriptItems walks the component's property,
 * method and event collections and wraps each dynamic member in a ScriptPropertyItem or
 * ScriptMethodEventItem, with the member's descriptor stored in tag. The class chain adds a name
 * and category, then one input/output flag, which method/event items read as the event flag. Every
 * Clone override rebuilds its own type from its fields and then copies tag. GetCodeSnippet relies
 * on GetProvider for a CodeDOM generator in the chosen language.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.CodeDom;
using System.CodeDom.Compiler;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.MetaData;
using System.ComponentModel;
using Zalrafen.CEF;

namespace Zalrafen.Kernel.Script
{
    /// <summary>
    /// A Type with an associated object tag
    /// <para>This class is cloneable, all derived classes
    /// should support cloning as well!</para>
    /// </summary>
    public class ScriptItem : ICloneable
    {
        #region Public

        /// <summary>
        /// Protected so that derived Clone overrides and GetScriptItems can set it directly. For
        /// items built by GetScriptItems it holds the dynamic descriptor, method or event they came
        /// from.
        /// </summary>
        protected object tag;
        /// <summary>
        /// No Clone override copies this field, so a clone starts at the default Point.
        /// </summary>
        Point sourceCodePosition;

        /// <summary>
        /// A custom user Value, attached to this item
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// Position of the : in the source code
        /// </summary>
        public Point SourceCodePosition { get { return sourceCodePosition; } set { sourceCodePosition = value; } }

        /// <summary>
        /// Type Tag, for display
        /// </summary>
        public virtual object TypeTag { get { return typeof(ScriptItem); } }

        #endregion

        #region Constructors, Helpers, and Clone

        /// <summary>
        /// Constructor
        /// </summary>
        protected ScriptItem()
        {
        }

        /// <summary>
        /// Build a list of script items with a given component
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public static List<ScriptItem> GetScriptItems(IVComponent component)
        {
            // Stays empty when component is null, so callers get an empty list rather than null.
            List<ScriptItem> ret = new List<ScriptItem>();

            if (component != null)
            {
                // Build Properties
                foreach (PropertyDescriptor pd in component.Properties)
                {
                    // Only dynamic descriptors become items; any other PropertyDescriptor is
                    // skipped without notice.
                    VDynamicPropertyDescriptor vpd = pd as VDynamicPropertyDescriptor;
                    if (vpd != null)
                    {
                        // The four-argument constructor maps PropertyType through
                        // GetVPropertyType. A dynamic property of an unmapped type therefore makes
                        // the whole call throw ArgumentException; it is not just skipped.
                        var sp = new ScriptPropertyItem(
                            vpd.Name,
                            vpd.Category,
                            vpd.IsOutput,
                            vpd.PropertyType);
                        sp.tag = vpd;
                        ret.Add(sp);
                    }
                }

                // Methods are added after all properties and events after all methods, so the list
                // order is properties, methods, events.
                foreach (VMethod vm in component.Methods)
                {
                    VDynamicMethod vme = vm as VDynamicMethod;
                    if (vme != null)
                    {
                        // false marks a method item, so IsMethod is true and TypeTag reports
                        // METHOD.
                        var sme = new ScriptMethodEventItem(vme.Name, vme.Category, false);
                        sme.tag = vme;
                        ret.Add(sme);
                    }
                }

                foreach (VEvent ve in component.Events)
                {
                    VDynamicEvent vew = ve as VDynamicEvent;
                    if (vew != null)
                    {
                        // true sets isOutput, so IsEvent is true and TypeTag reports EVENT.
                        var sew = new ScriptMethodEventItem(vew.Name, vew.Category, true);
                        sew.tag = vew;
                        ret.Add(sew);
                    }
                }
            }

            return ret;
        }


        #region ICloneable Members

        /// <summary>
        /// Forwards to the virtual typed Clone, so callers going through ICloneable get a copy of
        /// the most derived type.
        /// </summary>
        object ICloneable.Clone()
        {
            return this.Clone();
        }

        /// <summary>
        /// Return a copy of this Item
        /// </summary>
        /// <returns></returns>
        public virtual ScriptItem Clone()
        {
            // Only tag is carried over; each derived type overrides this to rebuild its own fields
            // as well.
            ScriptItem item = new ScriptItem();
            item.tag = this.tag;
            return item;
        }

        /// <summary>
        /// Return a code snippet for this item
        /// </summary>
        /// <returns></returns>
        public virtual string GetCodeSnippet(ScriptLanguage lang)
        {
            // Base items have no snippet; null means there is nothing to insert.
            return null;
        }

        /// <summary>
        /// Get CodeDOM Provider
        /// </summary>
        /// <param name="lang"></param>
        /// <returns></returns>
        public static CodeDomProvider GetProvider(ScriptLanguage lang)
        {
            // The empty catch turns any provider creation failure into the
            // InvalidOperationException below. That is the same exception thrown for a language
            // the switch does not handle.
            try
            {
                switch (lang)
                {
                    case (ScriptLanguage.CSharp):
                        {
                            var d = new Dictionary<string, string>();
                            d["CompilerVersion"] = "v4.0";
                            // The options dictionary asks the C# provider for the v4.0 compiler.
                            return CodeDomProvider.CreateProvider("CSharp", d);
                        }
                    case (ScriptLanguage.VB):
                        {
                            var d = new Dictionary<string, string>();
                            d["CompilerVersion"] = "v4.0";
                            return CodeDomProvider.CreateProvider("VisualBasic");
                        }
                }
            }
            catch { }
            // Reached when no case matched or provider creation threw; the message includes the
            // language value.
            throw new InvalidOperationException(string.Format("CodeProvider for {0} not available", lang));
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// An item with a name and a category
    /// </summary>
    public class ScriptNamedItem : ScriptItem
    {
        #region Public

        protected string name;
        protected string category;

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get { return name; } set { name = value; } }

        /// <summary>
        /// Category
        /// </summary>
        public string Category { get { return category; } set { category = value; } }

        #endregion

        #region Constructors, Helpers, and Clone

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="category"></param>
        public ScriptNamedItem(string name, string category)
        {
            this.name = name;
            this.category = category;
        }

        /// <summary>
        /// Return a copy of this ScriptNamedItem
        /// </summary>
        /// <returns></returns>
        public override ScriptItem Clone()
        {
            // Rebuilds through the public constructor with the same name and category, then copies
            // tag.
            ScriptNamedItem item = new ScriptNamedItem(name, category);
            item.tag = this.tag;
            return item;
        }

        #endregion
    }

    /// <summary>
    /// An item with a name, a category, and Input/Output flag
    /// </summary>
    public class ScriptNamedInputOutputItem : ScriptNamedItem
    {
        #region Public

        /// <summary>
        /// A single flag behind both IsInput and IsOutput, so exactly one of them is true.
        /// ScriptMethodEventItem reads the same flag as "is event".
        /// </summary>
        protected bool isOutput;

        /// <summary>
        /// IsInput
        /// </summary>
        public bool IsInput { get { return !isOutput; } }

        /// <summary>
        /// IsOutput
        /// </summary>
        public bool IsOutput { get { return isOutput; } }

        #endregion

        #region Constructors, Helpers, and Clone

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="category"></param>
        /// <param name="isOutput"></param>
        public ScriptNamedInputOutputItem(string name, string category, bool isOutput)
            : base(name, category)
        {
            this.isOutput = isOutput;
        }

        /// <summary>
        /// Return a copy of this ScriptNamedInputOutputItem
        /// </summary>
        /// <returns></returns>
        public override ScriptItem Clone()
        {
            // The flag has no setter, so it is passed through the constructor.
            ScriptNamedInputOutputItem item = new ScriptNamedInputOutputItem(name, category, isOutput);
            item.tag = this.tag;
            return item;
        }

        #endregion
    }

    /// <summary>
    /// Item specific to Properties
    /// </summary>
    public class ScriptPropertyItem : ScriptNamedInputOutputItem
    {
        /// <summary>
        /// Declared CLR type of the property, also returned by TypeTag.
        /// </summary>
        private Type propertyType;
        /// <summary>
        /// The matching V type. By default it comes from GetVPropertyType, but the five-argument
        /// constructor stores whatever it is given.
        /// </summary>
        private Type vPropertyType;

        public Type PropertyType { get { return propertyType; } }

        public Type VPropertyType { get { return vPropertyType; } }

        /// <summary>
        /// Reports the property's CLR type instead of typeof(ScriptItem); for example, display code
        /// sees typeof(double) for a double property.
        /// </summary>
        public override object TypeTag { get { return propertyType; } }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="category"></param>
        /// <param name="isOutput"></param>
        /// <param name="propertyType"></param>
        public ScriptPropertyItem(string name, string category, bool isOutput, Type propertyType)
            : this(name, category, isOutput, propertyType, GetVPropertyType(propertyType))
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="category"></param>
        /// <param name="isOutput"></param>
        /// <param name="propertyType"></param>
        /// <param name="vPropertyType"></param>
        public ScriptPropertyItem(string name, string category, bool isOutput, Type propertyType, Type vPropertyType)
            : base(name, category, isOutput)
        {
            this.propertyType = propertyType;
            this.vPropertyType = vPropertyType;
        }

        /// <summary>
        /// Helper for Script-Editor, Input-Property
        /// </summary>
        /// <param name="propertyType"></param>
        /// <returns></returns>
        public static ScriptPropertyItem INPUT(Type propertyType)
        {
            // Name and category stay null. The type is still mapped, so an unsupported type throws
            // here as well.
            return new ScriptPropertyItem(null, null, false, propertyType);
        }
        /// <summary>
        /// Helper for Script-Editor, Output-Property
        /// </summary>
        /// <param name="propertyType"></param>
        /// <returns></returns>
        public static ScriptPropertyItem OUTPUT(Type propertyType)
        {
            return new ScriptPropertyItem(null, null, true, propertyType);
        }

        /// <summary>
        /// Clone
        /// </summary>
        /// <returns></returns>
        public override ScriptItem Clone()
        {
            // Passes the stored vPropertyType explicitly, so the copy keeps it rather than
            // remapping from propertyType.
            ScriptPropertyItem item = new ScriptPropertyItem(name, category, isOutput, propertyType, vPropertyType);
            item.tag = this.tag;
            return item;
        }

        /// <summary>
        /// Helper, maps Property type to VType
        /// </summary>
        /// <param name="propertyType"></param>
        /// <returns></returns>
        public static Type GetVPropertyType(Type propertyType)
        {
            // Each check below uses exact type equality. Subclasses, other numeric types such as
            // long, and arrays not listed all reach the ArgumentException at the end. For example,
            // typeof(float[]) yields VArray<float> and typeof(object) yields VAnyObject.
            if (propertyType == null) throw new ArgumentNullException("propertyType");

            if (propertyType == typeof(int))
            {
                return typeof(VInt32);
            }
            if (propertyType == typeof(float))
            {
                return typeof(VSingle);
            }
            if (propertyType == typeof(double))
            {
                return typeof(VDouble);
            }
            if (propertyType == typeof(float[]))
            {
                return typeof(VArray<float>);
            }
            if (propertyType == typeof(double[]))
            {
                return typeof(VArray<double>);
            }
            if (propertyType == typeof(int[]))
            {
                return typeof(VArray<int>);
            }
            if (propertyType == typeof(byte[]))
            {
                return typeof(VArray<byte>);
            }
            if (propertyType == typeof(bool[]))
            {
                return typeof(VArray<bool>);
            }
            if (propertyType == typeof(string[]))
            {
                return typeof(VArray<string>);
            }
            if (propertyType == typeof(SlimDX.Matrix[]))
            {
                return typeof(VArray<SlimDX.Matrix>);
            }
            if (propertyType == typeof(bool))
            {
                return typeof(VBoolean);
            }
            if (propertyType == typeof(string))
            {
                return typeof(VString);
            }
            if (propertyType == typeof(SlimDX.Matrix))
            {
                return typeof(VMatrix);
            }
            if (propertyType == typeof(object))
            {
                return typeof(VAnyObject);
            }
            // Only the interface type itself matches; a class that implements IAnimationController
            // does not.
            if (propertyType == typeof(IAnimationController))
            {
                return typeof(VController<IAnimationController>);
            }

            throw new ArgumentException(string.Format("can't handle property type {0}", propertyType.FullName));
        }
    }

    /// <summary>
    /// Item specific for Methods or Events
    /// </summary>
    public class ScriptMethodEventItem : ScriptNamedInputOutputItem
    {
        /// <summary>
        /// IsMethod
        /// </summary>
        public bool IsMethod { get { return !isOutput; } }

        /// <summary>
        /// IsEvent
        /// </summary>
        public bool IsEvent { get { return isOutput; } }

        /// <summary>
        /// Type Tag, METHOD or EVENT
        /// </summary>
        public override object TypeTag { get { return isOutput ? "EVENT" : "METHOD"; } }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="category"></param>
        /// <param name="isEvent"></param>
        public ScriptMethodEventItem(string name, string category, bool isEvent)
            : base(name, category, isEvent)
        {
        }

        /// <summary>
        /// Helper for Script-Editor (Method)
        /// </summary>
        /// <returns></returns>
        public static ScriptMethodEventItem METHOD() { return new ScriptMethodEventItem(null, null, false); }
        /// <summary>
        /// Helper for Script-Editor (Event)
        /// </summary>
        /// <returns></returns>
        public static ScriptMethodEventItem EVENT() { return new ScriptMethodEventItem(null, null, true); }

        /// <summary>
        /// Clone
        /// </summary>
        /// <returns></returns>
        public override ScriptItem Clone()
        {
            // isOutput is passed as isEvent, which keeps the method/event kind of the copy.
            ScriptMethodEventItem item = new ScriptMethodEventItem(name, category, isOutput);
            item.tag = this.tag;
            return item;
        }

        /// <summary>
        /// Produces source text only for method items; event items fall through to the base and get
        /// null.
        /// </summary>
        public override string GetCodeSnippet(ScriptLanguage lang)
        {
            if (this.IsMethod)
            {
                try
                {
                    // GetProvider throws for an unavailable language. That exception, like any
                    // other during generation, is caught below and becomes null.
                    CodeDomProvider provider = GetProvider(lang);
                    var opts = new CodeGeneratorOptions();
                    opts.BracingStyle = "C";
                    var sr = new System.IO.StringWriter();

                    // Statement
                    CodeMemberMethod stmt = new CodeMemberMethod();
                    // For a method item named Start the member is called OnStart. An item from
                    // METHOD() has a null name, so its member is just On.
                    stmt.Name = string.Format("On{0}", this.Name);
                    // Together with the bool return type, the single int parameter arg and a body
                    // that returns false, this describes a public bool stub the user fills in.
                    stmt.Attributes = MemberAttributes.Final | MemberAttributes.Public;
                    stmt.ReturnType = new CodeTypeReference(typeof(bool));
                    stmt.Parameters.Add(new CodeParameterDeclarationExpression(typeof(int), "arg"));
                    CodePrimitiveExpression v = new CodePrimitiveExpression();
                    v.Value = false;
                    stmt.Statements.Add(new CodeMethodReturnStatement(v));

                    // The comment text comes from a format resource with the item name inserted,
                    // and is attached to the member before generation.
                    Basics.Script.AddComment(stmt.Comments, string.Format(MetaData.Nodes.Script_Comment_user_method, this.name));

                    // Emits only this one member, not an enclosing class, using C bracing style.
                    provider.GenerateCodeFromMember(stmt, sr, opts);

                    return sr.ToString();
                }
                catch (Exception)
                {
                    // Any failure, including a missing provider, gives null, the same result as
                    // for an event item.
                    return null;
                }
            }
            else
                return base.GetCodeSnippet(lang);
        }
    }
}
