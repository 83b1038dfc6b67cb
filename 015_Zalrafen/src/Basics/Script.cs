/*
 * Turns user-written script text into a live node: this component holds the source, and
 * ScriptResource generates a base class with CodeDOM from the node's dynamic properties, methods
 * and events, compiles it together with the user's class into an in-memory assembly, and wires the
 * fields of the new instance to the node through reflection. The designer edits the dynamic
 * members through the ICustomModel members, which create or remove them through ITEM. Deleting a
 * member sets force so that the next validation rebuilds the assembly. When the groups passed to
 * validation contain A, ValidateComponent2 rebuilds the ScriptResource if needed. Every validation
 * is then forwarded to the compiled code. Serialization stores the source and one tag per dynamic
 * property. Deserialize keeps the tags in _deser until OnDeserialization turns them back into
 * property descriptors.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.Drawing.Design;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;
using Microsoft.DirectX;
using System.Runtime.Serialization;
using Microsoft.CSharp;
using Microsoft.VJSharp;
using Microsoft.VisualBasic;
using System.Collections.Specialized;
using System.IO;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Abstract script node; concrete subclasses choose the compiler language through Language,
	/// while the attributes place it in the toolbox and register its designer verbs.
	/// </summary>
	[VToolBoxItem("Script", "", "Icons.ScriptBase.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.ScriptBase.png", "Zalrafen.Nodes.Design")]
	[Sort(10)]
	[Category("Logic")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]    
    [CustomVerbs("Zalrafen.Basics.Design.ScriptCV, Zalrafen.Nodes.Design", typeof(ICustomVerbs))]
    public abstract class Script : VComponent, IValueGenerator, IManagedCategories, ICustomModel, ITextEditorClient
	{
        /// <summary>
        /// Holds the script text behind Source; created in group A with a null value, so the first
        /// validation that includes A fills it with a generated template.
        /// </summary>
        protected VString _Source;
        /// <summary>
        /// Serialization tags read by Deserialize and kept here until OnDeserialization rebuilds
        /// the dynamic property descriptors from them; emptied after that.
        /// </summary>
        private System.Collections.ArrayList _deser;
		/// <summary>
		/// Chooses the CodeDom provider for both the generated base class and the user template;
		/// for VB it also changes how the generated validation code writes the z flag.
		/// </summary>
		protected abstract ScriptLanguage Language { get; }
		protected override VEdition Edition { get { return VEdition.ENTERPRISE; } }

        /// <summary>
        /// Entry of the designer's add and delete lists. Built from a title, type and direction, it
        /// is a template that Add uses to create a new member; built from a VProperty, VMethod or
        /// VEvent, it wraps an existing member for Delete, renaming and category changes, and Add
        /// returns false for it.
        /// </summary>
        private class ITEM : ICustomModelItem
        {
            /// <summary>
            /// Only dynamic events and methods may be renamed; wrapped properties and template
            /// entries report false, which matches the Name setter ignoring them.
            /// </summary>
            public Boolean CanChangeName
            {
                get
                {                    
                    if (delObject is VDynamicEvent) return true;
                    if (delObject is VDynamicMethod) return true;
                    return false;
                }
            }
            /// <summary>
            /// For a template entry delObject is null, so the name is null and ToString gives the
            /// title instead.
            /// </summary>
            public string Name
            {
                get
                {
                    if (this.delObject is VProperty)
                        return ((VProperty)this.delObject).PropertyDescriptor.Name;
                    else if (this.delObject is VDynamicEvent)
                        return ((VDynamicEvent)this.delObject).Name;
                    else if (this.delObject is VDynamicMethod)
                        return ((VDynamicMethod)this.delObject).Name;
                    else
                        return null;
                }
                // Assignments to a wrapped property or to a template entry are silently ignored.
                set
                {
                    if (this.delObject is VDynamicEvent)
                        ((VDynamicEvent)this.delObject).Name = value;
                    else if (this.delObject is VDynamicMethod)
                        ((VDynamicMethod)this.delObject).Name = value;
                }
            }
            /// <summary>
            /// Only wrapped properties report a type, as the short CLR name, so a float property
            /// gives "Single"; methods, events and templates give null.
            /// </summary>
            public string TypeName
            {
                get
                {
                    if (this.delObject is VProperty)
                        return ((VProperty)this.delObject).PropertyDescriptor.PropertyType.Name;
                    else
                        return null;
                }
            }
            /// <summary>
            /// Any wrapped property, dynamic event or dynamic method can move to another category;
            /// template entries cannot, because delObject is null.
            /// </summary>
            public bool CanChangeCategory
            {
                get
                {
                    if (this.delObject is VProperty) return true;
                    if (this.delObject is VDynamicEvent) return true;
                    if (this.delObject is VDynamicMethod) return true;
                    return false;
                }
            }
            public string Category
            {
                get
                {
                    if (this.delObject is VProperty)
                        return ((VProperty)this.delObject).PropertyDescriptor.Category;
                    else if (this.delObject is VDynamicEvent)
                        return ((VDynamicEvent)this.delObject).Category;
                    else if (this.delObject is VDynamicMethod)
                        return ((VDynamicMethod)this.delObject).Category;
                    else
                        return null;
                }
                // The property branch casts the descriptor to VDynamicPropertyDescriptor;
                // GetDeleteItems only wraps dynamic properties, so the cast matches for the
                // entries it hands out.
                set
                {
                    if (this.delObject is VProperty)
                        ((VDynamicPropertyDescriptor)((VProperty)this.delObject).PropertyDescriptor).SetCategory(value);
                    else if (this.delObject is VDynamicEvent)
                        ((VDynamicEvent)this.delObject).Category = value;
                    else if (this.delObject is VDynamicMethod)
                        ((VDynamicMethod)this.delObject).Category = value;
                }
            }

            /// <summary>
            /// Display text returned by ToString, taken from the member name or from the template
            /// title such as "float".
            /// </summary>
            private string title;
            /// <summary>
            /// Kind of member Add creates; stays null for wrapped members, so every comparison in
            /// Add fails and Add returns false.
            /// </summary>
            private Type addType;
            /// <summary>
            /// Direction used by Add for property templates: true builds an input property, false
            /// an output property.
            /// </summary>
            private bool isInput;
            /// <summary>
            /// Existing member wrapped for rename, recategorize and delete; null for template
            /// entries, so Delete returns false for them.
            /// </summary>
            private Object delObject;

            /// <summary>
            /// Wraps an existing property; its descriptor name becomes the display title.
            /// </summary>
            public ITEM(VProperty p)
            {
                this.title = p.PropertyDescriptor.Name;
                this.delObject = p;
            }
            public ITEM(VMethod m)
            {
                this.title = m.Name;
                this.delObject = m;
            }
            public ITEM(VEvent e)
            {
                this.title = e.Name;
                this.delObject = e;
            }
            /// <summary>
            /// Template constructor used by the static lists in the Script type initializer; no
            /// member is wrapped.
            /// </summary>
            public ITEM(string title, Type type, bool isInput)
            {
                this.title = title;
                this.isInput = isInput;
                this.addType = type;
            }

            public override string ToString()
            {
                return title;
            }
            /// <summary>
            /// Creates the member described by this template on the given script and returns true,
            /// or false when addType matches none of the supported kinds. Methods and events check
            /// for a duplicate name first, while properties are appended to script.Properties as a
            /// VDynamicPropertyDescriptor wrapping a freshly created value of the chosen type.
            /// </summary>
            public Boolean Add(Script script, string name, string category)
            {
                if (this.addType == typeof(VDynamicMethod))
                {
                    // Adding a second method called "Reset" throws ArgumentException with
                    // parameter name "name" before any object is created.
                    if (script.Methods[name] != null) throw new ArgumentException(string.Format("Method '{0}' already exists", name), "name");
                    // The new method is only constructed with the script as its owner and given
                    // its name and category; no explicit add to script.Methods follows here.
                    VDynamicMethod m = new VDynamicMethod(BGroup.Z, script);
                    m.Name = name;
                    m.Category = category;
                    return true;
                }
                else if(this.addType == typeof(VDynamicEvent))
                {
                    if (script.Events[name] != null) throw new ArgumentException(string.Format("Event '{0}' already exists", name), "name");
                    // Events are built with the Uncached group, unlike methods, which use Z.
                    VDynamicEvent e = new VDynamicEvent(BGroup.Uncached, script);
                    e.Name = name;
                    e.Category = category;
                    return true;
                }
                else if (this.addType == typeof(float))
                {
                    // Inputs go in groups A and Z and outputs are uncached, so a changed input
                    // is copied and both validations run. The same rule applies to every type below.
                    script.Properties.Add(new VDynamicPropertyDescriptor(name, category, this.isInput, new VSingle(isInput ? BGroup.A | BGroup.Z : BGroup.Uncached, script, 0), typeof(float)));
                    return true;
                }
                else if (this.addType == typeof(int))
                {
                    // Int properties start at 0 and report typeof(int) as their property type.
                    script.Properties.Add(new VDynamicPropertyDescriptor(name, category, this.isInput, new VInt32(isInput ? BGroup.A | BGroup.Z : BGroup.Uncached, script, 0), typeof(int)));
                    return true;
                }
                else if (this.addType == typeof(bool))
                {
                    // Bool properties start as false.
                    script.Properties.Add(new VDynamicPropertyDescriptor(name, category, this.isInput, new VBoolean(isInput ? BGroup.A | BGroup.Z : BGroup.Uncached, script, false), typeof(bool)));
                    return true;
                }
                else if (this.addType == typeof(string))
                {
                    // String properties start with a null value.
                    script.Properties.Add(new VDynamicPropertyDescriptor(name, category, this.isInput, new VString(isInput ? BGroup.A | BGroup.Z : BGroup.Uncached, script, null), typeof(string)));
                    return true;
                }
                else if (this.addType == typeof(Matrix))
                {
                    // Matrix properties start as Matrix.Zero and need the DirectX assembly that
                    // Compile references through typeof(Matrix).
                    script.Properties.Add(new VDynamicPropertyDescriptor(name, category, this.isInput, new VMatrix(isInput ? BGroup.A | BGroup.Z : BGroup.Uncached, script, Matrix.Zero), typeof(Matrix)));
                    return true;
                }

                // Reached for any type outside the five value kinds, the dynamic method and the
                // dynamic event, so nothing is added.
                return false;
            }
            /// <summary>
            /// Removes the wrapped member, then sets force and invalidates every group. The
            /// generated base class declares fields for each dynamic member, so the compiled
            /// assembly has to be rebuilt even though the source text is unchanged.
            /// </summary>
            public Boolean Delete(Script script)
            {
                if (this.delObject is VDynamicMethod)
                {
                    ((IDisposable)this.delObject).Dispose();
                    // Without force, ValidateComponent2 would compare equal source texts and keep
                    // the old compiled resource.
                    script.force = true;
                    script.Invalidate(BGroup.All);
                    return true;
                }
                else if (this.delObject is VDynamicEvent)
                {
                    ((IDisposable)this.delObject).Dispose();
                    script.force = true;
                    script.Invalidate(BGroup.All);
                    return true;
                }
                else if (this.delObject is VProperty)
                {
                    VProperty p = (VProperty)this.delObject;
                    // The descriptor is removed from the script's property list before the
                    // property object itself is disposed.
                    VComponent.SaveRemoveProperty(script.Properties, p.PropertyDescriptor);
                    p.Dispose();
                    script.force = true;
                    script.Invalidate(BGroup.All);
                    return true;
                }
                return false;              
            }
        }

		/// <summary>
		/// Script text edited in the designer's text editor and excluded from binding; both
		/// accessors go straight through _Source, so setting it marks group A through the VString.
		/// </summary>
		[VBindable(VBindableSupport.No)]
		[Category("Script")]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        public virtual string Source
        {
            get { return _Source.Value; }
            set { _Source.SetValue(value); }
        }
		/// <summary>
		/// Group U1 is added to the groups set by the constructor-created _Source and by input
		/// properties.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.U1 | BGroup.Z | BGroup.A; } }

        /// <summary>
        /// Only creates the empty source holder; dynamic members are added later through the
        /// designer or restored by deserialization.
        /// </summary>
        public Script(VSite site, string name)
            : base(site, name)
        {
            _Source = new VString(BGroup.A, this, null);
        }

        /// <summary>
        /// Writes, after the base data, version 1, then the source, then for each dynamic property
        /// a true flag followed by its serialization tag, and finally false. With two dynamic
        /// properties the stream holds source, true, tag, true, tag, false. Deserialize must read
        /// the same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);

            serializer.Write(_Source);

            foreach (PropertyDescriptor pd in this.Properties)
            {
                VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
                if (dpd != null)
                {
                    serializer.Write(true);
                    serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(dpd));
                }
            }

            //write termination tag
            serializer.Write(false);
        }
        /// <summary>
        /// Reads the layout written by Serialize; the property tags are only collected here, and
        /// the descriptors are created later in OnDeserialization.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            // Replaces the VString created by the constructor with the one read from the stream.
            _Source = (VString)deserializer.ReadObject();

            _deser = new ArrayList();
            Boolean r = false;
            // Reads flag and tag pairs until a false flag; with no dynamic properties the first
            // read is already false and _deser stays empty.
            do
            {
                r = deserializer.ReadBoolean();
                if (r)
                    _deser.Add(deserializer.ReadObject());
            } while (r);
        }
        /// <summary>
        /// Depends on Deserialize having run first, because _deser is only created there. Each tag
        /// creates one descriptor, appended to Properties in the order it was written.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            foreach (VDynamicPropertyDescriptor.SerialisationTag tag in this._deser)
            {
                this.Properties.Add((PropertyDescriptor)tag.Create());
            }
            // Emptying the list lets a later OnDeserialization call pass without adding the same
            // descriptors twice.
            _deser.Clear();
        }

        /// <summary>
        /// Overwrites the source with a new template built from the current dynamic members,
        /// discarding the user's code. If template generation fails, the source becomes null, and
        /// the next validation with group A regenerates it.
        /// </summary>
        public void GenerateTemplate()
        {
            this.Source = ScriptResource.GenerateBase_SourceScript(this.Language, this);
        }

        /// <summary>
        /// One compiled build of the script. The constructor generates ScriptBase from the node's
        /// dynamic members, compiles it with the user source, creates an instance of the user's
        /// Script class and fills the generated fields with the node's objects. ok becomes true
        /// only when the generated ValidateComponent2 is found; ValidateComponent2,
        /// InvokeUnnamedMethod and Dispose do nothing while ok is false.
        /// </summary>
        private class ScriptResource : IDisposable
        {
            /// <summary>
            /// Name of the generated protected field that receives the owning Script node.
            /// </summary>
            private const string SCRIPT_FIELD = "__SCRIPT__";  
            /// <summary>
            /// Name of the generated base class; the user template derives from this exact name.
            /// </summary>
            private const string BASECLASS = "ScriptBase";  
            /// <summary>
            /// Class name the compiled assembly is searched for, which the template declares; also
            /// used as the log source.
            /// </summary>
            private const string SCRIPTCLASS = "Script";

            private Script script;
            private ScriptLanguage lang;

            /// <summary>
            /// Compiled in memory from both sources; scriptType is the user's class and baseType
            /// the generated ScriptBase, where all reflection-bound fields live.
            /// </summary>
            private Assembly assembly;
            private Type baseType;
            private Type scriptType;
            private Object instance;

            /// <summary>
            /// Argument array for the generated ValidateComponent2, refilled on each call instead
            /// of being allocated each time.
            /// </summary>
            private object[] validateComponent2Args = new object[3];
            /// <summary>
            /// Generated ValidateComponent2 found after compilation; its presence is what makes ok
            /// true.
            /// </summary>
            private MethodInfo validateComponent2;
            /// <summary>
            /// Maps each VDynamicMethod to the generated On&lt;Name&gt;Invoked wrapper that
            /// InvokeUnnamedMethod calls.
            /// </summary>
            private Hashtable methods = new Hashtable();
            /// <summary>
            /// Sender and event arguments for the wrappers, reused across calls.
            /// </summary>
            private object[] methodArgs = new object[2];

            /// <summary>
            /// Script.ValidateComponent2 rebuilds the resource whenever ok is false or source
            /// differs from the current text.
            /// </summary>
            public bool ok;
            public string source;

            /// <summary>
            /// Forwards validation to the compiled instance by reflection and returns the groups it
            /// reports. If the resource is not ok or the call throws, the incoming groups are
            /// returned unchanged after logging.
            /// </summary>
            public BGroup ValidateComponent2(Script script, VRenderer renderer, VDevice device, BGroup groups) 
            {
                if (ok)
                {
                    try
                    {
                        //set args
                        this.validateComponent2Args[0] = renderer;
                        this.validateComponent2Args[1] = device;
                        this.validateComponent2Args[2] = groups;

                        // Only a request for exactly Z takes this path; Z combined with A goes to
                        // the else branch.
                        if (groups == BGroup.Z)
                        {
                            // Clears z on the node before the script runs, so a z that is set
                            // again during the call can be detected afterwards and added to the
                            // result.
                            script.__Remove_z_FromInvalideGroups();

                            BGroup res = (BGroup)this.validateComponent2.Invoke(this.instance, this.validateComponent2Args);

                            if (script.__Is_z_Invalid())
                                res |= BGroup.z;
                            return res;
                        }
                        else
                        {
                            BGroup res = (BGroup)this.validateComponent2.Invoke(this.instance, this.validateComponent2Args);
                            return res;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (VLog.Enabled)
                        {
                            // Reflection wraps exceptions from the invoked code in
                            // TargetInvocationException, so the inner exception carries the
                            // script's own error for the log.
                            if (ex.InnerException != null)
                                ex = ex.InnerException;
                            VLog.Error(Script.ScriptResource.SCRIPTCLASS, "Script Validation failed!", ex, VPopup.None);
                        }
                    }
                }
                // Reached when ok is false or the invocation failed.
                return groups;
            }
            /// <summary>
            /// Runs the user handler bound to a dynamic method through its generated wrapper;
            /// methods without a wrapper entry, or a resource that is not ok, are ignored.
            /// </summary>
            public void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e)
            {
                if (ok)
                {
                    MethodInfo mi = (MethodInfo)methods[method];
                    if (mi != null)
                    {
                        try
                        {
                            this.methodArgs[0] = sender;
                            this.methodArgs[1] = e;

                            // The wrapper gets the instance plus sender and e; a boolean result
                            // leads to invalidating Z on the node.
                            object o = mi.Invoke(this.instance, this.methodArgs);
                            if (o != null && o is bool)
                            {
                                //script needs revalidation
                                this.script.Invalidate(BGroup.Z);
                            }
                        }
                        catch (TargetInvocationException ex)
                        {
                            if (VLog.Enabled)
                            {
                                // The wrapper name minus "Invoked" gives the user's handler name,
                                // so "OnResetInvoked" is logged as "OnReset".
                                string message = string.Format("Check return type of method {0} in Script Node {1}.", mi.Name.Replace("Invoked", ""), script.Name);
                                VLog.Error(Script.ScriptResource.SCRIPTCLASS, message, ex, VPopup.None);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (VLog.Enabled)
                                VLog.Error(Script.ScriptResource.SCRIPTCLASS, "Method invoke failed!", ex, VPopup.None);
                        }
                    }
                }
            }
            /// <summary>
            /// Builds the resource in a fixed order: generate base source, compile both sources,
            /// report errors to the node, load the types, create the instance, then bind the node
            /// field, the properties, the methods and the events, and finally look up
            /// ValidateComponent2.
            /// </summary>
            public ScriptResource(Script script, ScriptLanguage lang, string scriptSource)
            {
                this.script = script;
                this.lang = lang;
                this.source = scriptSource;

                // A null base source means generation threw; nothing is compiled and ok stays
                // false, so validation keeps returning the incoming groups.
                string baseSource = GenerateBase_SourceCode(this.lang);
                if (baseSource != null)
                {
                    // Compile source
                    CompilerResults cr = Compile(this.lang, baseSource, scriptSource);

                    // Set messages to script
                    script.Errors = cr.Errors;
                    // Errors and output are stored on the node, where GetToolTip and
                    // TextEditNotify read them.
                    script.Messages = cr.Output;

                    // Log Compiler Errors
                    if (script.Errors != null)
                        foreach (CompilerError ce in script.Errors)
                            VLog.Error(Script.ScriptResource.SCRIPTCLASS, ce.ToString(), VPopup.None);

                    // Get assembly
                    this.assembly = cr.CompiledAssembly;
                    // The user class is fetched by its plain name because both generated units use
                    // a namespace without a name; its base type is the generated ScriptBase, which
                    // declares every field set below, and the instance is created through its
                    // public parameterless constructor.
                    if (this.assembly != null)
                    {
                        // Get script type
                        this.scriptType = this.assembly.GetType(Script.ScriptResource.SCRIPTCLASS);
                                                
                        // Get script type
                        this.baseType = this.scriptType.BaseType;

                        // Create instance
                        this.instance = System.Activator.CreateInstance(scriptType);

                        // Set Script reference
                        this.baseType.GetField(Script.ScriptResource.SCRIPT_FIELD, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(this.instance, this.script);                        

                        // Bind Properties
                        foreach (PropertyDescriptor pd in this.script.Properties)
                        {
                            // Only dynamic properties have generated fields; fixed properties of
                            // the node are skipped.
                            VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
                            if (dpd != null)
                            {
                                // For a property "Speed" the generated field "__m_Speed" receives
                                // the node's VProperty, which the generated code reads and writes.
                                this.baseType.GetField("_" + GetPrivateMemberFieldName(dpd.Name), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(this.instance, dpd.VProperty);
                            }
                        }

                        // Methods
                        foreach (VMethod m in this.script.Methods)
                        {
                            // Only dynamic methods have generated members; built-in node methods
                            // are skipped.
                            VDynamicMethod vdm = m as VDynamicMethod;
                            if (vdm != null)
                            {
                                // For a method "Reset", "_m_Reset" receives the VDynamicMethod,
                                // "_OnReset" the user's handler if the user class declares a
                                // public OnReset, and the generated OnResetInvoked wrapper is
                                // stored in the methods table.
                                this.baseType.GetField(GetPrivateMemberFieldName(vdm.Name), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(this.instance, vdm);

                                MethodInfo mi;

                                // The name-only lookup finds public methods only; if the user
                                // removed OnReset, "_OnReset" stays null and the wrapper returns
                                // false.
                                mi = scriptType.GetMethod("On" + vdm.Name);
                                if (mi != null)
                                    this.baseType.GetField("_On" + vdm.Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(this.instance, mi);

                                // The wrapper is generated as protected, so non-public binding
                                // flags and the exact object and EventArgs signature are needed to
                                // find it.
                                mi = this.baseType.GetMethod("On" + vdm.Name + "Invoked", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(object), typeof(EventArgs) }, null);
                                if (mi != null)
                                    this.methods.Add(vdm, mi);
                            }
                        }

                        // Events
                        foreach (VEvent ve in this.script.Events)
                        {
                            // Built-in events are skipped; only dynamic events have a generated
                            // field.
                            VDynamicEvent vde = ve as VDynamicEvent;
                            if (vde != null)
                            {
                                // For an event "Done" the field "_m_Done" receives the
                                // VDynamicEvent used by the generated fire methods.
                                this.baseType.GetField(GetPrivateMemberFieldName(vde.Name), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(this.instance, vde);
                            }
                        }

                        // The generated ValidateComponent2 is protected, so it is searched with
                        // non-public flags and its exact three-parameter signature.
                        this.validateComponent2 = this.baseType.GetMethod("ValidateComponent2", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(VRenderer), typeof(VDevice), typeof(BGroup) }, null);

                        // Script implements ValidateComponent => Script ok
                        if(this.validateComponent2 != null)
                            this.ok = true;
                    }
                }
            }

            /// <summary>
            /// Compiles the generated base source and the user source as one batch, so the user's
            /// Script class can derive from ScriptBase. The assembly is kept in memory, without
            /// debug information, and references the framework, the DirectX assembly holding Matrix
            /// and the program's assemblies in the startup folder.
            /// </summary>
            protected System.CodeDom.Compiler.CompilerResults Compile(
                ScriptLanguage lang,
                string baseSource,
                string scriptSource
                )
            {
                // Get Compiler
                ICodeCompiler c = GetProvider(lang).CreateCompiler();

                // Set Assembly references and options
                CompilerParameters copts = new CompilerParameters();
                copts.ReferencedAssemblies.Add("System.dll");
                copts.ReferencedAssemblies.Add("System.Data.dll");
                copts.ReferencedAssemblies.Add("System.XML.dll");
                // Located by type rather than by file name so that Matrix in the generated code
                // resolves to the same assembly the node uses.
                copts.ReferencedAssemblies.Add(typeof(Matrix).Assembly.Location);
                // The application's own assemblies are referenced by full path in the startup
                // folder.
                string sp = System.Windows.Forms.Application.StartupPath;
                copts.ReferencedAssemblies.Add(System.IO.Path.Combine(sp, "Zalrafen.Kernel.dll"));
                copts.ReferencedAssemblies.Add(System.IO.Path.Combine(sp, "Zalrafen.Kernel.IO.dll"));
                copts.ReferencedAssemblies.Add(System.IO.Path.Combine(sp, "Zalrafen.Kernel.Remoting.dll"));
                copts.ReferencedAssemblies.Add(System.IO.Path.Combine(sp, "Zalrafen.Nodes.dll"));
                copts.ReferencedAssemblies.Add(System.IO.Path.Combine(sp, "Zalrafen.OSC.dll"));
                copts.IncludeDebugInformation = false;
                copts.GenerateExecutable = false;
                copts.GenerateInMemory = true;
                copts.MainClass = "";
                copts.CompilerOptions = "";

                // Compile the source(s)
                return c.CompileAssemblyFromSourceBatch(copts, new string[] { baseSource, scriptSource });
            }
            /// <summary>
            /// Returns a new provider for the language. An exception while creating one is
            /// swallowed, and an unknown enum value falls out of the switch; both end in an
            /// InvalidOperationException that names the language.
            /// </summary>
            protected static CodeDomProvider GetProvider(ScriptLanguage lang)
            {
                try
                {
                    switch (lang)
                    {
                        case ScriptLanguage.CSharp:
                            {
                                return new CSharpCodeProvider();
                            }
                        case ScriptLanguage.JSharp:
                            {
                                return new VJSharpCodeProvider();
                            }
                        case ScriptLanguage.VB:
                            {
                                return new VBCodeProvider();
                            }
                    }
                }
                catch { }
                throw new InvalidOperationException(string.Format("CodeProvider for {0} not available", lang));
            }
            /// <summary>
            /// Renders the base class compile unit into text with C-style bracing. Failures inside
            /// the try give null, which the constructor treats as nothing to compile; an exception
            /// from GetProvider is thrown before the try and reaches the caller.
            /// </summary>
            protected string GenerateBase_SourceCode(
                ScriptLanguage lang
                )
            {
                // Get Generator
                ICodeGenerator gen = GetProvider(lang).CreateGenerator();

                // Creat Source
                StringWriter sw = new StringWriter();
                try
                {
                    // Set up some cool options
                    CodeGeneratorOptions gen_opts = new CodeGeneratorOptions();
                    gen_opts.BracingStyle = "C";

                    // Create Code
                    CodeCompileUnit ccu = this.GenerateBase_CodeCompileUnit(lang);

                    gen.GenerateCodeFromCompileUnit(ccu, sw, gen_opts);
                    return sw.ToString();
                }
                catch (Exception)
                {
                    return null;
                }
            }
            /// <summary>
            /// Builds ScriptBase in a namespace without a name. It contains a public constructor, a
            /// protected field for the node, two fields and a property for each dynamic property,
            /// two fields and an invoke wrapper for each dynamic method, a field and two fire
            /// methods for each dynamic event, then ValidateComponent2, ValidateA, ValidateZ and
            /// the overridable Validate and Generate.
            /// </summary>
            private CodeCompileUnit GenerateBase_CodeCompileUnit(ScriptLanguage lang)
            {
                CodeCompileUnit ccu = new CodeCompileUnit();

                CodeNamespace ns = new CodeNamespace();
                ccu.Namespaces.Add(ns);

                CodeTypeDeclaration scriptBase = new CodeTypeDeclaration(Script.ScriptResource.BASECLASS);
                ns.Types.Add(scriptBase);

                CodeConstructor ctor = new CodeConstructor();
                ctor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
                scriptBase.Members.Add(ctor);


                // Generate private field
                CodeMemberField objectField = new CodeMemberField();
                // Family makes the field protected, so the user's derived class can reach the node
                // through it.
                objectField.Attributes = MemberAttributes.Family | MemberAttributes.Final;
                objectField.Type = new CodeTypeReference(typeof(Script));
                objectField.Name = Script.ScriptResource.SCRIPT_FIELD;
                scriptBase.Members.Add(objectField);


                // Generate properties
                foreach (PropertyDescriptor pd in this.script.Properties)
                {
                    VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
                    if (dpd != null)
                    {
                        VProperty prop = dpd.VProperty;

                        // Get member name for private field
                        string memberName = GetPrivateMemberFieldName(dpd.Name);

                        // First private field that contains the property value
                        CodeMemberField fieldMember = new CodeMemberField();
                        fieldMember.Attributes = MemberAttributes.Family | MemberAttributes.Final;
                        // The value field has the property's CLR type, such as float, so user code
                        // works with plain values.
                        fieldMember.Type = new CodeTypeReference(dpd.PropertyType);
                        fieldMember.Name = memberName;
                        scriptBase.Members.Add(fieldMember);

                        // Second private field that holds a reference to this property
                        fieldMember = new CodeMemberField();
                        fieldMember.Attributes = MemberAttributes.Family | MemberAttributes.Final;
                        // Typed as the concrete property class, for example VSingle, so that its
                        // Value and SetValue calls in the generated code compile against that
                        // class.
                        fieldMember.Type = new CodeTypeReference(prop.GetType());
                        fieldMember.Name = "_" + memberName;
                        scriptBase.Members.Add(fieldMember);

                        //read only input validation
                        bool isInput = dpd.IsInput;

                        // Define a public property.
                        // Reference the code object.
                        CodeMemberProperty memberProperty = new CodeMemberProperty();
                        // Public property named exactly as the dynamic property, which is how user
                        // code reaches it.
                        memberProperty.Name = dpd.Name;
                        memberProperty.Type = new CodeTypeReference(dpd.PropertyType);
                        memberProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
                        // Input properties get only a getter, so user code cannot assign them.
                        // Outputs get a setter that stores the value in the field and then calls
                        // SetValue on the reference field: setting Result to 5 assigns 5 to
                        // "_m_Result" and calls SetValue(5) on "__m_Result".
                        if (isInput)
                        {
                            // read only
                            memberProperty.GetStatements.Add(
                                new CodeMethodReturnStatement(
                                    new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), memberName)
                                ));
                        }
                        else
                        {
                            // r/w
                            memberProperty.GetStatements.Add(
                                new CodeMethodReturnStatement(
                                    new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), memberName)));
                            memberProperty.SetStatements.Add(
                                new CodeAssignStatement(
                                    new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), memberName),
                                    new CodePropertySetValueReferenceExpression()));
                            memberProperty.SetStatements.Add(
                                new CodeMethodInvokeExpression(
                                new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_" + memberName), "SetValue", new CodePropertySetValueReferenceExpression()));
                        }
                        scriptBase.Members.Add(memberProperty);

                    }
                }

                // Generate methods
                foreach (VMethod m in this.script.Methods)
                {
                    // Methods are generated only for dynamic ones, matching the binding loop in
                    // the constructor.
                    VDynamicMethod dm = m as VDynamicMethod;
                    if (dm != null)
                    {
                        // Get member name for private field
                        string memberName =  GetPrivateMemberFieldName(m.Name);

                        // First private field that contains the VMethod reference
                        CodeMemberField fieldMember = new CodeMemberField();
                        fieldMember.Attributes = MemberAttributes.Family | MemberAttributes.Final;
                        // Receives the VDynamicMethod during binding.
                        fieldMember.Type = new CodeTypeReference(typeof(VMethod));
                        fieldMember.Name = memberName;
                        scriptBase.Members.Add(fieldMember);                      

                        // Second private field that holds a reference to the "OnMethodInvoke" method info
                        fieldMember = new CodeMemberField();
                        fieldMember.Attributes = MemberAttributes.Family | MemberAttributes.Final;
                        // Receives the user's On<Name> MethodInfo during binding, or stays null if
                        // the user class lacks it.
                        fieldMember.Type = new CodeTypeReference(typeof(MethodInfo));
                        fieldMember.Name = "_On" + dm.Name;
                        scriptBase.Members.Add(fieldMember);

                        // OnMethodInvoked -> returns true if the Script node should be revalidated
                        CodeMemberMethod methodMember;
                        // Generated wrapper: if "_On<Name>" is set, it invokes it on this instance
                        // with no arguments and returns true when the handler's boolean result is
                        // true; otherwise it returns false.
                        methodMember = new CodeMemberMethod();
                        methodMember.ReturnType = new CodeTypeReference(typeof(System.Boolean));
                        methodMember.Name = "On" + m.Name + "Invoked";
                        methodMember.Attributes = MemberAttributes.Family | MemberAttributes.Final;
                        methodMember.Parameters.Add(new CodeParameterDeclarationExpression(typeof(object), "sender"));
                        methodMember.Parameters.Add(new CodeParameterDeclarationExpression(typeof(EventArgs), "e"));
                        scriptBase.Members.Add(methodMember);

                        CodeConditionStatement ifMih = new CodeConditionStatement(
                            new CodeBinaryOperatorExpression(
                                new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_On" + m.Name),
                                CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null)));

                        ifMih.TrueStatements.Add(
                            new CodeConditionStatement(
                                new CodeBinaryOperatorExpression(
                                    new CodeCastExpression(typeof(bool), new CodeMethodInvokeExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_On" + m.Name), "Invoke", new CodeThisReferenceExpression(), new CodePrimitiveExpression(null))),
                                    CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(true)),
                                    new CodeMethodReturnStatement(new CodePrimitiveExpression(true))));
                        methodMember.Statements.Add(ifMih);

                        // Also reached when no user handler was bound.
                        methodMember.Statements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(false)));
                    }
                }

                // Generate events
                foreach (VEvent e in this.script.Events)
                {
                    // Only dynamic events receive a generated field and fire methods.
                    VDynamicEvent evnt = e as VDynamicEvent;
                    if (evnt != null)
                    {
                        // First private field that contains the VEvent reference
                        CodeMemberField fieldMember = new CodeMemberField();
                        fieldMember.Attributes = MemberAttributes.Family | MemberAttributes.Final;
                        fieldMember.Type = new CodeTypeReference(typeof(VEvent));
                        fieldMember.Name = GetPrivateMemberFieldName(evnt.Name);
                        scriptBase.Members.Add(fieldMember);

                        // Fire method that uses EventArgs.Empty
                        CodeMemberMethod methodMember;
                        // Parameterless fire method named after the event; it enqueues a fire with
                        // EventArgs.Empty and delay 0.
                        methodMember = new CodeMemberMethod();
                        methodMember.Name = evnt.Name;
                        methodMember.Attributes = MemberAttributes.Family | MemberAttributes.Final;
                        // A null return type produces a void method.
                        methodMember.ReturnType = null;
                        scriptBase.Members.Add(methodMember);

                        methodMember.Statements.Add(
                            new CodeMethodInvokeExpression(
                                new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), GetPrivateMemberFieldName(evnt.Name)),
                                "EnqueueFire", 
                                new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(EventArgs)), "Empty"),
                                new CodePrimitiveExpression(0)));

                        // Fire method that uses a custom delay
                        methodMember = new CodeMemberMethod();
                        // Overload with the same name taking a delay passed straight to
                        // EnqueueFire.
                        methodMember.Name = evnt.Name;
                        methodMember.Attributes = MemberAttributes.Family | MemberAttributes.Final;
                        methodMember.ReturnType = null;
                        methodMember.Parameters.Add(new CodeParameterDeclarationExpression(typeof(int), "delay"));
                        scriptBase.Members.Add(methodMember);

                        methodMember.Statements.Add(
                            new CodeMethodInvokeExpression(
                                new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), GetPrivateMemberFieldName(evnt.Name)),
                                "EnqueueFire",
                                new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(EventArgs)), "Empty"),
                                new CodeVariableReferenceExpression("delay")));
                    }
                }

                // Add ValidateComponent2
                CodeMemberMethod ValidateComponent2Member = new CodeMemberMethod();
                // Generated validation entry point, protected and non-virtual. When groups
                // contains A, it copies each non-output dynamic property's Value into its value
                // field and calls ValidateA. When groups contains Z, it calls ValidateZ and adds z
                // when that returns true. For groups A|Z and a Generate returning true, the result
                // is A|Z|z.
                ValidateComponent2Member.Name = "ValidateComponent2";                
                ValidateComponent2Member.Attributes = MemberAttributes.Family | MemberAttributes.Final;
                ValidateComponent2Member.Parameters.Add(new CodeParameterDeclarationExpression(typeof(VRenderer), "renderer"));
                ValidateComponent2Member.Parameters.Add(new CodeParameterDeclarationExpression(typeof(VDevice), "device"));
                ValidateComponent2Member.Parameters.Add(new CodeParameterDeclarationExpression(typeof(BGroup), "groups"));
                ValidateComponent2Member.ReturnType = new CodeTypeReference(typeof(BGroup));

                {
                    {
                        // Created with no statements; the property reads and the ValidateA call
                        // are appended below.
                        CodeConditionStatement i1 = new CodeConditionStatement(
                            new CodeBinaryOperatorExpression(
                                new CodeBinaryOperatorExpression(
                                    new CodeArgumentReferenceExpression("groups"),
                                    CodeBinaryOperatorType.BitwiseAnd,
                                    new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(BGroup)), "A")),
                                CodeBinaryOperatorType.IdentityInequality,
                                new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(BGroup)), "None")), new CodeStatement[]{});

                        ValidateComponent2Member.Statements.Add(i1);

                        foreach (PropertyDescriptor pd in this.script.Properties)
                        {
                            VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
                            // Only non-output properties are refreshed, so a value the script
                            // wrote to an output is never overwritten here.
                            if (dpd != null && !dpd.IsOutput)
                            {
                                VProperty p = dpd.VProperty;
                                string mn = GetPrivateMemberFieldName(dpd.Name);

                                // Casts the reference field's Value to the property type, for
                                // example "_m_Speed = (float)__m_Speed.Value".
                                CodeAssignStatement read_stmt = new CodeAssignStatement(
                                                    new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), mn),                                                    
                                                    new CodeCastExpression(dpd.PropertyType, new CodePropertyReferenceExpression(
                                                            new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_" + mn),
                                                    "Value")));

                                i1.TrueStatements.Add(read_stmt);
                            }
                        }


                        // ValidateA runs after all inputs have been copied, so Validate sees the
                        // current values.
                        i1.TrueStatements.Add(
                            new CodeMethodInvokeExpression(new CodeThisReferenceExpression(),
                            "ValidateA",
                            new CodeArgumentReferenceExpression("renderer"),
                            new CodeArgumentReferenceExpression("device")));

                        CodeConditionStatement i3 = new CodeConditionStatement(
                            new CodeBinaryOperatorExpression(
                                new CodeBinaryOperatorExpression(
                                    new CodeArgumentReferenceExpression("groups"),
                                    CodeBinaryOperatorType.BitwiseAnd,
                                    new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(BGroup)), "Z")),
                                CodeBinaryOperatorType.IdentityInequality,
                                new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(BGroup)), "None")), new CodeStatement[] { });


                        // Tests whether ValidateZ returns true.
                        CodeConditionStatement ifHasZToValidate = new CodeConditionStatement(
                                        new CodeBinaryOperatorExpression(
                                        new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "ValidateZ",
                                        new CodeArgumentReferenceExpression("renderer"),
                                        new CodeArgumentReferenceExpression("device")), CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(true)));

                        i3.TrueStatements.Add(ifHasZToValidate);

                        ifHasZToValidate.TrueStatements.Add(
                            new CodeAssignStatement(
                                new CodeArgumentReferenceExpression("groups"),
                                new CodeBinaryOperatorExpression(
                                    new CodeArgumentReferenceExpression("groups"),
                                    CodeBinaryOperatorType.BitwiseOr,
                                    (lang == ScriptLanguage.VB
                                        ? (CodeExpression)new CodePrimitiveExpression((int)BGroup.z)
                                        : (CodeExpression)new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(BGroup)), "z")))));

                        ValidateComponent2Member.Statements.Add(i3);
                        // Returns the incoming groups, with z added when Generate reported
                        // changes.
                        ValidateComponent2Member.Statements.Add(new CodeMethodReturnStatement(new CodeArgumentReferenceExpression("groups")));

                        scriptBase.Members.Add(ValidateComponent2Member);

                        CodeMemberMethod ma;
                        ma = new CodeMemberMethod();
                        // ValidateA and ValidateZ are public and final, while the device and
                        // renderer are accepted without being passed on; they call the overridable
                        // Validate and Generate.
                        ma.Name = "ValidateA";
                        ma.Attributes = MemberAttributes.Public | MemberAttributes.Final;
                        ma.Parameters.Add(new CodeParameterDeclarationExpression(typeof(VRenderer), "renderer"));
                        ma.Parameters.Add(new CodeParameterDeclarationExpression(typeof(VDevice), "device"));
                        ma.Statements.Add(
                            new CodeMethodInvokeExpression(new CodeThisReferenceExpression(),
                            "Validate"));

                        scriptBase.Members.Add(ma);


                        ma = new CodeMemberMethod();
                        ma.Name = "ValidateZ";
                        ma.ReturnType = new CodeTypeReference(typeof(bool));
                        ma.Attributes = MemberAttributes.Public | MemberAttributes.Final;
                        ma.Parameters.Add(new CodeParameterDeclarationExpression(typeof(VRenderer), "renderer"));
                        ma.Parameters.Add(new CodeParameterDeclarationExpression(typeof(VDevice), "device"));
                        ma.Statements.Add(new CodeMethodReturnStatement(new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "Generate")));
                        
                        scriptBase.Members.Add(ma);

                        ma = new CodeMemberMethod();
                        ma.Name = "Validate";
                        // Public without Final, so the member is virtual and the user class
                        // overrides it; the base version is empty.
                        ma.Attributes = MemberAttributes.Public;
                        scriptBase.Members.Add(ma);

                        ma = new CodeMemberMethod();
                        ma.Name = "Generate";
                        // Also virtual; the base version returns false, meaning no outputs
                        // changed.
                        ma.Attributes = MemberAttributes.Public;
                        ma.ReturnType = new CodeTypeReference(typeof(bool));
                        ma.Statements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(false)));
                        scriptBase.Members.Add(ma);
                        
                        return ccu;
                    }
                }
            }
            /// <summary>
            /// Shared by generation and binding, so the two always agree on the names: "Speed"
            /// gives "_m_Speed".
            /// </summary>
            protected string GetPrivateMemberFieldName(string name)
            {
                return string.Format("_m_{0}", name);
            }
            /// <summary>
            /// Builds the starter class for the user in the given language and returns its text
            /// without the lines up to and including the first empty line of the generator output.
            /// Exceptions after provider creation give null.
            /// </summary>
            public static string GenerateBase_SourceScript(ScriptLanguage lang, Script script)
            {
                // Get Generator
                ICodeGenerator gen = GetProvider(lang).CreateGenerator();

                // Creat Source
                StringWriter sw = new StringWriter();
                try
                {
                    StringReader sr;
                    // Set up some cool options
                    CodeGeneratorOptions gen_opts = new CodeGeneratorOptions();
                    gen_opts.BracingStyle = "C";

                    // Create Code
                    CodeCompileUnit ccu = GenerateScript_CodeCompileUint(script);

                    // Create a text writer
                    gen.GenerateCodeFromCompileUnit(ccu, sw, gen_opts);

                    // Create a reader 
                    sr = new StringReader(sw.ToString());

                    // Skip everything until we found an empty line in the source
                    string line;
                    // Reads and discards lines until the first empty one; whatever follows is
                    // returned.
                    do
                    {
                        line = sr.ReadLine();
                    } while (line != "");

                    // Return the rest of the source
                    return sr.ReadToEnd();
                }
                catch (Exception)
                {
                    return null;
                }
            }
            /// <summary>
            /// Builds the user's starter class Script, deriving from ScriptBase and IDisposable and
            /// importing System. Header comments list the dynamic inputs with their types, the
            /// methods, the outputs and the events. The class holds empty constructor and Dispose,
            /// overrides of Validate and Generate, and an On&lt;Name&gt; handler for each dynamic
            /// method that returns false.
            /// </summary>
            public static CodeCompileUnit GenerateScript_CodeCompileUint(Script script)
            {
                CodeCompileUnit ccu = new CodeCompileUnit();

                CodeNamespace ns = new CodeNamespace();                
                ns.Imports.Add(new CodeNamespaceImport("System"));
                ccu.Namespaces.Add(ns);

                CodeTypeDeclaration scriptClass = new CodeTypeDeclaration(Script.ScriptResource.SCRIPTCLASS);
                scriptClass.BaseTypes.Add(Script.ScriptResource.BASECLASS);
                scriptClass.BaseTypes.Add(typeof(IDisposable));
                ns.Types.Add(scriptClass);

                scriptClass.Comments.Add(new CodeCommentStatement("Inputs:", false));
                scriptClass.Comments.Add(new CodeCommentStatement("  Properties", false));
                // Lists input properties in the class comment with the name padded to 20
                // characters, so "Speed" of type float gives "Speed" plus 15 spaces, a space and
                // "System.Single".
                foreach (PropertyDescriptor pd in script.Properties)
                {
                    VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
                    if (dpd != null)
                    {
                        if (dpd.IsInput)
                            scriptClass.Comments.Add(new CodeCommentStatement(string.Format("    {0,-20} {1}", dpd.Name, dpd.PropertyType.FullName), false));
                    }
                }
                scriptClass.Comments.Add(new CodeCommentStatement("  Methods", false));
                // Every dynamic method is listed as an input next to the properties.
                foreach (VMethod m in script.Methods)
                {
                    VDynamicMethod dm = m as VDynamicMethod;
                    if (dm != null)
                    {
                        scriptClass.Comments.Add(new CodeCommentStatement(string.Format("    {0}", dm.Name), false));
                    }
                }

                scriptClass.Comments.Add(new CodeCommentStatement("Outputs:", false));
                scriptClass.Comments.Add(new CodeCommentStatement("  Properties", false));
                // Outputs are listed in the same padded layout as inputs.
                foreach (PropertyDescriptor pd in script.Properties)
                {
                    VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
                    if (dpd != null)
                    {
                        if(dpd.IsOutput)
                            scriptClass.Comments.Add(new CodeCommentStatement(string.Format("    {0,-20} {1}", dpd.Name, dpd.PropertyType.FullName), false));
                    }
                }

                scriptClass.Comments.Add(new CodeCommentStatement("  Events", false));
                foreach (VEvent e in script.Events)
                {
                    VDynamicEvent de = e as VDynamicEvent;
                    if (de != null)
                    {
                        scriptClass.Comments.Add(new CodeCommentStatement(string.Format("    {0}", de.Name), false));
                    }
                }

                // Constructor
                CodeConstructor ctor = new CodeConstructor();
                ctor.Attributes = MemberAttributes.Public;
                ctor.Comments.Add(new CodeCommentStatement("This Method is called if the component is loaded/created", false));
                scriptClass.Members.Add(ctor);

                {
                    // Dispose
                    CodeMemberMethod dispose = new CodeMemberMethod();
                    // Explicit interface implementation data, so the generated Dispose implements
                    // IDisposable, which ScriptResource.Dispose casts to.
                    dispose.ImplementationTypes.Add(typeof(IDisposable));
                    dispose.Name = "Dispose";
                    dispose.Attributes = MemberAttributes.Public;
                    dispose.Comments.Add(new CodeCommentStatement("This Method is called if the component is unloaded/disposed", false));
                    scriptClass.Members.Add(dispose);

                    {
                        // Validate
                        CodeMemberMethod validate = new CodeMemberMethod();
                        validate.Name = "Validate";
                        // Overrides the virtual Validate in ScriptBase, called through ValidateA
                        // when group A is validated.
                        validate.Attributes = MemberAttributes.Public | MemberAttributes.Override;
                        validate.Comments.Add(new CodeCommentStatement("This Method is called if an input property has changed its value", false));
                        scriptClass.Members.Add(validate);

                        {
                            // Generate
                            CodeMemberMethod generate = new CodeMemberMethod();
                            generate.Name = "Generate";
                            generate.ReturnType = new CodeTypeReference(typeof(bool));
                            // Overrides the virtual Generate in ScriptBase; its result decides
                            // whether the generated ValidateComponent2 adds z.
                            generate.Attributes = MemberAttributes.Public | MemberAttributes.Override;
                            generate.Comments.Add(new CodeCommentStatement("This Method is called every time before a frame is rendered", false));
                            generate.Statements.Add(new CodeCommentStatement("return true, if output values have been changed"));
                            generate.Statements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(false)));
                            scriptClass.Members.Add(generate);


                            // create method functions
                            CodeMemberMethod memberMethod;
                            foreach (VMethod m in script.Methods)
                            {
                                VDynamicMethod dm = m as VDynamicMethod;
                                if (dm != null)
                                {

                                    // OnMethodInvoked -> returns true if the Script node should be revalidated
                                    memberMethod = new CodeMemberMethod();
                                    memberMethod.ReturnType = new CodeTypeReference(typeof(System.Boolean));
                                    // Public so the name-only GetMethod lookup in the
                                    // ScriptResource constructor can find it and bind it to
                                    // "_On<Name>".
                                    memberMethod.Name = "On" + m.Name;
                                    memberMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
                                    memberMethod.Comments.Add(new CodeCommentStatement(string.Format("This Method is called if the function/method {0} is invoked by the user or a bound event.", m.Name), false));
                                    memberMethod.Comments.Add(new CodeCommentStatement("Return true, if this component has to be revalidated!"));
                                    memberMethod.Statements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(false)));
                                    scriptClass.Members.Add(memberMethod);
                                }
                            }

                            return ccu;
                        }
                    }
                }                
            }
            /// <summary>
            /// Disposes the user's instance only for an ok resource; a failure, including a user
            /// class that no longer implements IDisposable, is logged and not rethrown.
            /// </summary>
            public void Dispose()
            {
                if (this.ok)
                {
                    try
                    {
                        ((IDisposable)this.instance).Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (VLog.Enabled)
                            VLog.Error(Script.ScriptResource.SCRIPTCLASS, "Script Dispose failed", ex, VPopup.None);
                    }
                }
            }
        }

        /// <summary>
        /// Current compiled resource; null until the first validation with group A succeeds in
        /// creating one, and after Dispose.
        /// </summary>
        private ScriptResource script;
        /// <summary>
        /// Set by ITEM.Delete to force the next validation with group A to recompile even with
        /// unchanged source.
        /// </summary>
        private Boolean force;

        #region ICustomModel Members
        /// <summary>
        /// Template lists shared by every Script node and built once by the type initializer;
        /// ITEM.Add uses only their type and direction, so sharing them holds no per-node state.
        /// </summary>
        private static ITEM[] propInputItems;
        private static ITEM[] propOutputItems;
        private static ITEM[] methodItems;
        private static ITEM[] eventItems;
        static Script()
        {
            // Input templates for the five supported value types; the titles are what the designer
            // shows.
            propInputItems = new ITEM[] { 
            new ITEM("float", typeof(float), true),
            new ITEM("int", typeof(int), true),
            new ITEM("bool", typeof(bool), true),
            new ITEM("string", typeof(string), true),
            new ITEM("matrix", typeof(Matrix), true) };

            propOutputItems = new ITEM[] { 
            new ITEM("float", typeof(float), false),
            new ITEM("int", typeof(int), false),
            new ITEM("bool", typeof(bool), false),
            new ITEM("string", typeof(string), false),
            new ITEM("matrix", typeof(Matrix), false) };

            // A single template each for methods and events, built with the dynamic member types
            // that ITEM.Add checks for.
            methodItems = new ITEM[] { new ITEM("Standard Method", typeof(VDynamicMethod), false) };
            eventItems = new ITEM[] { new ITEM("Standard Event", typeof(VDynamicEvent), false) };
        }
        /// <summary>
        /// Sorting is allowed, and "Script" is both the only listed category and the default for
        /// new members.
        /// </summary>
        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed()
        {
            return new string[0];
        }
        public string[] GetSortedCats()
        {
            return new string[] {"Script"};
        }
        public string DefaultCategory
        {
            get { return "Script"; }
        }
        /// <summary>
        /// All four kinds of dynamic member can always be added.
        /// </summary>
        public CustomModelTypes CanAdd
        {
            get { return CustomModelTypes.InputProperty | CustomModelTypes.OutputProperty | CustomModelTypes.Event | CustomModelTypes.Method; }
        }
        /// <summary>
        /// Reports only the kinds that currently have at least one dynamic member to delete. A node
        /// with one input property and no dynamic events or methods reports InputProperty alone.
        /// </summary>
        public CustomModelTypes CanDelete
        {
            get
            {
                CustomModelTypes types = CustomModelTypes.None;
                foreach (PropertyDescriptor pd in this.Properties)
                {
                    VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
                    if (dpd != null)
                    {
                        if (dpd.IsInput)
                            types |= CustomModelTypes.InputProperty;
                        else
                            types |= CustomModelTypes.OutputProperty;
                        // Once both input and output have been seen, the remaining properties
                        // cannot add anything.
                        if ((types & (CustomModelTypes.InputProperty | CustomModelTypes.OutputProperty)) == (CustomModelTypes.InputProperty | CustomModelTypes.OutputProperty))
                            break;
                    }
                }
                // One dynamic event is enough to offer event deletion.
                foreach (VEvent e in this.Events)
                {
                    if (e is VDynamicEvent)
                    {
                        types |= CustomModelTypes.Event;
                        break;
                    }
                }
                foreach (VMethod m in this.Methods)
                {
                    if (m is VDynamicMethod)
                    {
                        types |= CustomModelTypes.Method;
                        break;
                    }
                }
                return types;
            }
        }
        /// <summary>
        /// Returns the template list for the first matching flag in the order input, output,
        /// method, event, so InputProperty|Method yields the input templates only; no matching flag
        /// gives null.
        /// </summary>
        public object[] GetAddItems(CustomModelTypes forType)
        {
            if ((forType & CustomModelTypes.InputProperty) != CustomModelTypes.None)
                return propInputItems;
            if ((forType & CustomModelTypes.OutputProperty) != CustomModelTypes.None)
                return propOutputItems;
            if ((forType & CustomModelTypes.Method) != CustomModelTypes.None)
                return methodItems;
            if ((forType & CustomModelTypes.Event) != CustomModelTypes.None)
                return eventItems;

            return null;
        }
        /// <summary>
        /// Wraps every existing dynamic member of the requested kinds in a new ITEM. Combined flags
        /// gather all kinds into one array, and an empty array results when nothing matches.
        /// </summary>
        public object[] GetDeleteItems(CustomModelTypes forType)
        {
            ArrayList arr = new ArrayList();

            if ((forType & (CustomModelTypes.InputProperty | CustomModelTypes.OutputProperty)) != CustomModelTypes.None)
            {
                foreach (PropertyDescriptor pd in this.Properties)
                {
                    VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
                    if (dpd != null)
                    {
                        // A property counts as input or output by its descriptor flags, so both
                        // requested kinds are checked separately.
                        if ((forType & CustomModelTypes.InputProperty) != CustomModelTypes.None)
                        {
                            if (dpd.IsInput)
                                arr.Add(new ITEM((VProperty)dpd.VProperty));
                        }
                        if ((forType & CustomModelTypes.OutputProperty) != CustomModelTypes.None)
                        {
                            if (dpd.IsOutput)
                                arr.Add(new ITEM((VProperty)dpd.VProperty));
                        }
                    }
                }
            }
            if ((forType & CustomModelTypes.Method) != CustomModelTypes.None)
            {
                foreach (VMethod m in this.Methods)
                {
                    if (m is VDynamicMethod)
                    {
                        arr.Add(new ITEM(m));
                    }
                }
            }
            if ((forType & CustomModelTypes.Event) != CustomModelTypes.None)
            {
                foreach (VEvent e in this.Events)
                {
                    if (e is VDynamicEvent)
                    {
                        arr.Add(new ITEM(e));
                    }
                }
            }

            return arr.ToArray();
        }
        /// <summary>
        /// Anything other than an ITEM is rejected with false; a duplicate method or event name
        /// propagates as ArgumentException from ITEM.Add.
        /// </summary>
        public Boolean AddItem(object item, string name, string cat)
        {
            ITEM i = item as ITEM;
            if (i != null)
                return i.Add(this, name, cat);

            return false;
        }
        /// <summary>
        /// Delegates to ITEM.Delete, which also forces recompilation; non-ITEM objects give false.
        /// </summary>
        public Boolean DeleteItem(object item)
        {
            ITEM i = item as ITEM;
            if (i != null)
                return i.Delete(this);

            return false;
        }
        #endregion
        #region ITextEditorClient Members
        /// <summary>
        /// Marks each compiler message in the editor with a wave line at its source line, labelled
        /// WARNING or ERROR, passing the CompilerError along.
        /// </summary>
        public void TextEditNotify(ITextEditor editor)
        {
            if (this.Errors != null)
                foreach (CompilerError ce in this.Errors)
                {
                    editor.AddWaveLine(ce.Line, ce.IsWarning ? "WARNING" : "ERROR", ce);
                }
        }
        /// <summary>
        /// Compiler errors and output of the last compile, set by the ScriptResource constructor
        /// and cleared before each rebuild.
        /// </summary>
        private CompilerErrorCollection Errors;
        private StringCollection Messages;
        /// <summary>
        /// Exception thrown during the last rebuild, caught in ValidateComponent2 and shown by
        /// GetToolTip.
        /// </summary>
        private Exception CompileException;
        public override string GetToolTip()
        {
            if (this.Errors != null && this.Errors.Count > 0)
            {
                string str = "";
                foreach (CompilerError ce in this.Errors)
                {
                    str += string.Format("{0} line {1}: {2} ({3})\n", ce.IsWarning ? "WARNING" : "ERROR", ce.Line, ce.ErrorText, ce.ErrorNumber);
                }
                return str;
            }
            if (CompileException != null)
                return CompileException.Message;
            return "no errors";
        }
        #endregion


        /// <summary>
        /// When groups contains A, it ensures source text exists and rebuilds the compiled resource
        /// if needed; any exception while doing so is stored for the tooltip and logged. The
        /// validation itself is then forwarded to the resource on every call, whatever groups are
        /// set.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                try
                {
                    // The source is trimmed before the empty check and the comparison, so text
                    // that is null, empty or only whitespace counts as missing.
                    string src = this._Source.Value;
                    if (src != null)
                        src = src.Trim();
                    if (src == null || src == "")
                    {
                        // A missing source is replaced by a generated template, which is stored
                        // back so the editor shows it.
                        src = ScriptResource.GenerateBase_SourceScript(this.Language, this);
                        this._Source.SetValue(src);
                    }
                    // Rebuilds when forced, when nothing was compiled yet, when the last build is
                    // not ok, which retries failing source on each validation with group A, or
                    // when the text differs from the one the resource was built from.
                    if(this.force || this.script == null || !this.script.ok || !(this.script.source == src))
                    {
                        // The old instance is disposed and the reference cleared before the old
                        // messages are reset and the new build starts.
                        if (this.script != null)
                            this.script.Dispose();
                        this.script = null;

                        this.Errors = null;
                        this.Messages = null;
                        this.CompileException = null;

                        this.script = new ScriptResource(this, this.Language, src);
                    }
                }
                catch (Exception ex)
                {
                    // If the ScriptResource constructor threw, script was already set to null
                    // above, so the validation below is skipped until a later rebuild succeeds.
                    CompileException = ex;
                    if (VLog.Enabled)
                        VLog.Error("Script", "Script Validation failed", ex, VPopup.None);
                }
            }

            // Without a resource the groups come back unchanged.
            if (script != null)
                groups = script.ValidateComponent2(this, renderer, device, groups);

            return groups;
        }

        /// <summary>
        /// Disposes the compiled instance through ScriptResource before the base component is
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {            
            if (this.script != null)
                this.script.Dispose();
            this.script = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Method calls that arrive before the first successful build are ignored.
        /// </summary>
        public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e)
        {
            if (script != null)
                script.InvokeUnnamedMethod(method, sender, e);
        }
    }
}
