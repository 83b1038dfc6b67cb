/*
 * Turns script text, in the language chosen by Language, into a live scene component whose dynamic
 * inputs, outputs, methods and events are generated from the editor's items. Commit stores the
 * edited source and references, reconciles the dynamic members with the items, and then
 * invalidates A, G and Z. On the next ValidateComponent2, group G disposes the old ScriptResource
 * and builds a new one, which then takes over validation of the groups. Inputs are created in A|Z
 * and outputs and events in z, and GetBaseClassSourceCode emits the ScriptBase class that moves
 * values between those properties and the user's Validate and Generate. Serialize and Deserialize
 * must stay aligned field for field, and OnDeserialization finishes loading by turning the stored
 * tags into descriptors.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Script;
using Zalrafen.Kernel.Tools;
using System.IO;
using System.CodeDom.Compiler;

namespace Zalrafen.Basics
{
	using Nodes = Zalrafen.Kernel.MetaData.Nodes;
	#region Script
	/// <summary>
	/// Script Component.
	/// </summary>
	[CustomVerbs("Zalrafen.Designer.Wizards.ScriptCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData]
	public abstract partial class Script : VComponent, IValueGenerator, IManagedCategories, IScriptSource, IUriLoader, IDoNotOptimize
	{
		/// <summary>
		/// Selects the CodeDOM provider for generation and compilation, and changes how the z
		/// constant is emitted for VB.
		/// </summary>
		protected abstract ScriptLanguage Language { get; }

		/// <summary>
		/// The three groups match those used elsewhere in this class: the compiler options are
		/// created in G, dynamic inputs in A|Z by Commit and OnDeserialization, and dynamic outputs
		/// and events in z, which is not part of this set.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				// A triggers user Validate, G triggers a full recompile, Z triggers Generate.
				// Invalidating any of them reaches ValidateComponent2.
				return BGroup.A | BGroup.G | BGroup.Z;
			}
		}

		#region Source (optional legacy functionality to allow serialization of shows)

        /// <summary>
        /// Kept ordered: framework assemblies must come before the Zalrafen assemblies.
        /// </summary>
        private List<ScriptReference> references = null;

		/// <summary>
		/// srcCode, srcState and compilerOptions are the persisted script state. _Source exists
		/// only to read older shows.
		/// </summary>
		string srcCode = null;
		/// <summary>
		/// GetSource returns this for any request other than PlainText. Commit replaces it, and
		/// OnDeserialization clears it when no references were read.
		/// </summary>
		string srcState = null;
		/// <summary>
		/// Written Base64-encoded by Serialize and read back by Deserialize. OnDeserialization
		/// resets it to empty when no references were read.
		/// </summary>
		string compilerOptions = "";

		/// <summary>
		/// Legacy storage. OnDeserialization moves its value into srcCode and disposes it.
		/// </summary>
		protected VString _Source;


		object editorState = null;

		/// <summary>
		/// Persisted per component and handed to every new ScriptResource. New components always
		/// set it to true.
		/// </summary>
		bool isReValidationFix;

		/// <summary>
		/// _Source is created in group G, like the compiler options, so a value set through here
		/// counts as a compiler change.
		/// </summary>
		protected virtual string Source
		{
			get { return _Source.Value; }
			set
			{
				_Source.SetValue(value);
			}
		}
		#endregion

		#region Platform (Property)

		/// <summary>
		/// Holds a TargetPlatform as an int; group G so a change recompiles.
		/// </summary>
		protected VInt32 _Platform;

		[VBindable(VBindableSupport.None)]
		[VCategory("Compiler Options")]
		[SortAttribute(1)]
		[DefaultValue(TargetPlatform.AnyCPU)]
		public TargetPlatform Platform
		{
			// The stored int is cast straight back with no range check. Compile compares it only
			// against TargetPlatform.Current, so every other value is treated the same way there.
			get { return (TargetPlatform)_Platform.Value; }
			set { _Platform.SetValue((int)value); }
		}

		#endregion

		#region Optimized (Property)

		/// <summary>
		/// Adds /optimize+ only in non-debug builds.
		/// </summary>
		protected VBoolean _Optimized;

		[VBindable(VBindableSupport.None)]
		[VCategory("Compiler Options")]
		[SortAttribute(2)]
		[DefaultValue(true)]
		public bool Optimized
		{
			// Compile reads this only on the non-debug path. With Debug set, /optimize+ is never
			// added, whatever this value is.
			get { return _Optimized.Value; }
			set { _Optimized.SetValue(value); }
		}

		#endregion

		#region UnsafeCode (Property)

		/// <summary>
		/// Adds /unsafe to the compiler options.
		/// </summary>
		protected VBoolean _UnsafeCode;

		[VBindable(VBindableSupport.None)]
		[VCategory("Compiler Options")]
		[SortAttribute(3)]
		[DefaultValue(false)]
		public bool UnsafeCode
		{
			// Applies to debug and non-debug compiles alike. For example, with Debug off,
			// Optimized on and UnsafeCode on, the options string is "/optimize+ /unsafe ", plus a
			// platform switch when Platform is Current.
			get { return _UnsafeCode.Value; }
			set { _UnsafeCode.SetValue(value); }
		}

		#endregion

		#region Constructor / Destructor
		/// <summary>
		/// All compiler options are in group G, so changing any of them forces a recompile on the
		/// next validation.
		/// </summary>
		public Script(VSite site, string name)
		: base(site, name)
        {
            _Source = new VString(BGroup.G, this, null);
            _Platform = new VInt32(BGroup.G, this, 0);
            _Optimized = new VBoolean(BGroup.G, this, true);
            _UnsafeCode = new VBoolean(BGroup.G, this, false);
            // Apart from this constructor, only Deserialize assigns this flag, taking the stored
            // boolean. ValidateComponent2 passes it to every ScriptResource it creates.
            isReValidationFix = true;
            srcCode = null;
            srcState = null;
            compilerOptions = "";
            // Add some default assemblies
            CreateDefaultReferences();
        }

        /// <summary>
        /// Replaces the reference list entirely with the built-in framework and kernel assemblies.
        /// </summary>
        private void CreateDefaultReferences()
        {
            // The field gets a new list of nine entries: five global assemblies first, then four
            // ZalrafenAssembly entries. Compile walks the entries in this same order.
            references = new List<ScriptReference>();
            // PLEASE NOTE: Make sure to put the base framework before the Zalrafen assemblies !!! This is due
            // to the plugin system resolvers of the ScriptResource !!!
            references.Add(new ScriptReference(ScriptReferenceType.GlobalAssembly, "System", "System.dll", true));
            references.Add(new ScriptReference(ScriptReferenceType.GlobalAssembly, "System.Core", "System.Core.dll"));
            references.Add(new ScriptReference(ScriptReferenceType.GlobalAssembly, "System.Data", "System.Data.dll"));
            references.Add(new ScriptReference(ScriptReferenceType.GlobalAssembly, "System.XML", "System.XML.dll"));
            references.Add(new ScriptReference(ScriptReferenceType.GlobalAssembly, "Microsoft.CSharp", "Microsoft.CSharp.dll"));

            references.Add(new ScriptReference(ScriptReferenceType.ZalrafenAssembly, "Zalrafen.Kernel", "Zalrafen.Kernel.dll", true));
            references.Add(new ScriptReference(ScriptReferenceType.ZalrafenAssembly, "Zalrafen.Remoting", "Zalrafen.Remoting.dll"));
            references.Add(new ScriptReference(ScriptReferenceType.ZalrafenAssembly, "Zalrafen.OSC", "Zalrafen.OSC.dll"));
            // SlimDX is typed ZalrafenAssembly. Compile therefore adds it through GetReferencePath
            // and does not look it up in the GAC by display name.
            references.Add(new ScriptReference(ScriptReferenceType.ZalrafenAssembly, "SlimDX", "SlimDX.dll"));
        }
		#endregion

		#region Serialization / Deserialization
        /// <summary>
        /// Version 6 layout. Deserialize must read the same fields in exactly this order.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
            // The base data goes first. Deserialize also reads the base part before its own
            // version number, so the marker below comes after it in the stream.
            base.Serialize(serializer, context);

			// Deserialize checks ReadVersion(6). A change to the layout below means changing both
			// numbers and both method bodies together.
			serializer.WriteVersion(6);

            // Only VDynamicPropertyDescriptor entries are written here. The fixed option
            // properties are written as their own fields at the end. For example, two dynamic
            // properties give the sequence true, tag, true, tag, false.
            foreach (System.ComponentModel.PropertyDescriptor prop in this.Properties)
            {
                VDynamicPropertyDescriptor vd = prop as VDynamicPropertyDescriptor;

                if (vd != null)
                {
                    // Each dynamic property is written behind a true marker; the false after the
                    // loop ends the list.
                    serializer.Write(true);
                    serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vd));
                }
            }

            serializer.Write(false);

            // Placeholder where Deserialize reads the editor state object; it is always written as
            // null.
            serializer.WriteNull();

			// Comes before the three strings, in the same place Deserialize reads it.
			serializer.Write(isReValidationFix);

			// Base64 of the UTF-16 bytes. This only encodes the text and does not hide it; for
			// example "A" becomes "QQA=".
			serializer.Write(Encrypt(srcCode));
			// null strings stay null through Encrypt and Decrypt, so a script that was never
			// committed round-trips with srcCode null.
			serializer.Write(Encrypt(srcState));
			serializer.Write(Encrypt(compilerOptions));

            // Count first, so Deserialize can size the array.
            serializer.Write(references.Count);
            // Each reference writes its own fields in turn. Deserialize reads the count and then
            // calls Deserialize on each array slot in the same order.
            for (int i = 0; i < references.Count; i++)
                references[i].Serialize(serializer, context);

            // The three option properties are written last as whole objects. Deserialize reads
            // them back as new instances, which replace the ones the constructor made.
            serializer.Write(_Platform);
            serializer.Write(_Optimized);
            serializer.Write(_UnsafeCode);
        }

        /// <summary>
        /// Holds the deserialized property tags until OnDeserialization, when Properties is ready
        /// to receive them.
        /// </summary>
        System.Collections.ArrayList _deser;        

        /// <summary>
        /// Mirrors Serialize field for field. Any change to one must be matched in the other, or
        /// later fields are read misaligned.
        /// </summary>
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
            base.Deserialize(deserializer, context);
			
            // Must match the 6 written by Serialize.
            deserializer.ReadVersion(6);

			// A new list on each load. OnDeserialization turns these tags into descriptors and
			// then clears the list.
			_deser = new System.Collections.ArrayList();

            bool hasMore = false;
            // Reads a marker before each object, matching the true markers and closing false
            // written by Serialize.
            do
            {
                // The first false ends the loop. For example, a component with no dynamic
                // properties costs exactly one boolean in the stream.
                hasMore = deserializer.ReadBoolean();
                if (hasMore)
                    _deser.Add(deserializer.ReadObject());
            } while (hasMore);

			// Consumes the null slot written by Serialize, so the boolean and the strings that
			// follow are read from the right position.
			editorState = deserializer.ReadObject();
			
			// Read before the strings, in the order Serialize wrote it.
			isReValidationFix = deserializer.ReadBoolean();

			// Decrypt reverses the Base64 of UTF-16 bytes; for example "QgBDAA==" gives "BC". A
			// non-null string that is not valid Base64 makes Convert.FromBase64String throw
			// FormatException.
			srcCode = Decrypt(deserializer.ReadString());
			srcState = Decrypt(deserializer.ReadString());
			compilerOptions = Decrypt(deserializer.ReadString());

            // Allocates the array from the stored count, then each element reads its own fields.
            ScriptReference[] refs = new ScriptReference[deserializer.ReadInt32()];
            for(int i = 0; i < refs.Length; i++)
                refs[i].Deserialize(deserializer, context);
            
            // A stored count of zero still gives an empty, non-null list. OnDeserialization then
            // keeps that empty set and does not restore the default references.
            references = new List<ScriptReference>(refs);

            // These replace the constructor's instances with the stored objects, in the order
            // Serialize wrote them.
            _Platform = (VInt32)deserializer.ReadObject();
            _Optimized = (VBoolean)deserializer.ReadObject();
            _UnsafeCode = (VBoolean)deserializer.ReadObject();
        }

        private static string Encrypt(string s)
		{
			// null maps to null, and an empty string maps to an empty Base64 string.
			if (s == null)
				return null;

			return Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(s));
		}
		/// <summary>
		/// Inverse of Encrypt; null passes through in both directions.
		/// </summary>
		private static string Decrypt(string s)
		{
			if (s == null)
				return null;

			return System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(s));
		}
		#endregion

        /// <summary>
        /// Finishes loading: migrates legacy source, rebuilds dynamic properties, and restores
        /// default references if none were stored.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Legacy shows kept the code in _Source. Copying it into srcCode and dropping the
            // property makes the next Serialize use the current format.
            if (_Source != null)
            {
                srcCode = _Source.Value;
                _Source.Dispose();
                _Source = null;
            }

            // Each stored tag rebuilds one descriptor. Inputs are moved into A|Z, and an output
            // keeps whatever group its tag restores.
            foreach (VDynamicPropertyDescriptor.SerialisationTag tag in _deser)
            {
                VDynamicPropertyDescriptor pd = tag.Create();
                // Inputs are placed in A|Z, matching Commit, so a change both revalidates and
                // regenerates.
                if (pd.IsInput)
                { pd.VProperty.SetBGroup(BGroup.A|BGroup.Z); }

                this.Properties.Add(pd);
            }
            // Cleared once all descriptors are added, so running this loop again adds nothing.
            _deser.Clear();

            // A null list means no stored references were read. Compiler state is then reset, and
            // only srcCode is kept.
            if (references == null)
            {
                srcState = null;
                compilerOptions = "";
                CreateDefaultReferences();
            }
        }

		#region CustomCode

		/// <summary>
		/// A requested G throws away the old instance and recompiles before the groups are passed
		/// on, so the same call already validates the new instance.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Commit, a Debug change and any change to a compiler option property invalidate G,
			// because all of them sit in or request that group.
			if ((groups & BGroup.G) != 0)
			{
				try
				{
					// The old instance is disposed before compiling, so its resources are released
					// even if the new compile fails.
					if (script != null)
						script.Dispose();

					script = null;
					// Cleared first so the tooltip never shows errors from an earlier compile.
					Errors = null;
					CompileException = null;

					// Progress reporting is optional. A renderer without a Progress object
					// compiles without a message.
					if (null != renderer.Progress)
					{
						renderer.Progress.Message(
							Nodes.Script_Progress_Compile, 
							Language, Name, GetHashCode());
					}

                    // Throws on compile errors or when scripts are disabled. script then stays
                    // null, and later frames do nothing until G is invalidated again.
                    script = new ScriptResource(this, isReValidationFix, renderer.UriManager);
				}
				catch (Exception e)
				{
					// Stored for GetToolTip, which shows its Message when there are no compiler
					// errors. The exception is not rethrown, so this method still goes on and
					// returns the groups.
					CompileException = e;

					// When VLog is disabled, nothing is logged, but the exception is still stored
					// above.
					if (VLog.Enabled)
					{
						VLog.Error(this, SR.E20846, e, VPopup.Never);
					}
				}
			}

			// A resource with ok false still gets here, but it returns the groups unchanged.
			if (script != null)
			{
				// Whatever groups the resource returns become this method's result. Without a
				// resource, the incoming groups pass through unchanged.
				groups = script.ValidateComponent2(this, renderer, device, groups);
			}

			return groups;
		}

		/// <summary>
		/// Clears a pending z (the script's output group), so that z is invalid after the user's
		/// validation only when the script set an output during it.
		/// </summary>
		internal void __Remove_z_FromInvalideGroups()
		{
			// For example, invalidGroups of A|z becomes A. All bits other than z are left as they
			// were.
			invalidGroups &= ~BGroup.z;
		}

		/// <summary>Whether z (the script's output group) is invalid.</summary>
		internal bool __Is_z_Invalid()
		{
			// Tests only the z bit. For A|z this returns true, and for A alone it returns false.
			return (invalidGroups & BGroup.z) != 0;
		}

        #region Instance

        /// <summary>
        /// Replaced on every G validation, disposed before replacement and in Dispose. While it is
        /// null, InvokeUnnamedMethod ignores calls and ValidateComponent2 returns the groups
        /// unchanged.
        /// </summary>
        ScriptResource script = null;
        /// <summary>
        /// Set only while a method dispatch is running. Used to warn about events that fire outside
        /// Generate.
        /// </summary>
        private VMethod currentlyCalledMethod = null;
        private CompilerErrorCollection Errors;
        /// <summary>
        /// Set when creating the ScriptResource throws, and cleared at the start of every G
        /// validation.
        /// </summary>
        Exception CompileException;

        /// <summary>
        /// SCRIPTCLASS must match the class name in the source template, because the resource looks
        /// the type up by this name.
        /// </summary>
        private const string SCRIPT_FIELD = "__SCRIPT__";
        /// <summary>
        /// BASECLASS names the class emitted by GetBaseClassSourceCode. GenerateSourceTemplate uses
        /// the same name as the base type of the starter class.
        /// </summary>
        private const string BASECLASS = "ScriptBase";
        private const string SCRIPTCLASS = "Script";

        /// <summary>
        /// Not written by Serialize, so a loaded component starts with Debug off.
        /// </summary>
        private bool _debug = false;
        #endregion


        /// <summary>
        /// <para>Only for debugging! Please do not release scripts with
        /// &lt;Debug&gt; set to &lt;True&gt;.</para>
        /// If debug is set to &lt;True&gt; the script generates temporary
        /// files which can be used for debugging.
        /// </summary>
        #region Debug (Property)
        [System.ComponentModel.Browsable(false)]
        public bool Debug
        {
            get { return _debug; }
            // Changing it invalidates G, because debug builds are compiled to files with symbols
            // instead of in memory.
            set 
            {
                // Setting the same value again does nothing, so repeated sets never trigger an
                // extra recompile.
                if (_debug != value)
                {
                    _debug = value;
                    Invalidate(BGroup.G);
                }
            }
        }
		#endregion

		#region Dispose

		/// <summary>
		/// Disposes the script instance before the component, because the instance still holds
		/// references to its properties.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (script != null)
				script.Dispose();
			
			script = null;

			base.Dispose(disposing);
		}
		#endregion

		#region Invoke Events / Input

		/// <summary>
		/// Records the current method so EnqueuedUnnamedEvent can detect events fired from it. The
		/// finally clears it even if dispatch throws.
		/// </summary>
		public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e)
		{
			// Without a compiled instance the call is dropped, and currentlyCalledMethod stays
			// null.
			if (null != script)
			{
				currentlyCalledMethod = method;
				try
				{
					script.InvokeUnnamedMethod(method, sender, e);
				}
				finally
				{
					currentlyCalledMethod = null;
				}
			}
		}

		/// <summary>
		/// Only immediate events are checked; an event with a delay is never warned about.
		/// </summary>
		public override void EnqueuedUnnamedEvent(VEvent ev, EventArgs e, int delay)
		{
			// For example, an event enqueued with delay 0 while a method dispatch is running logs
			// a debug message naming both the event and the method. The same event with delay 5,
			// or one fired outside a dispatch, logs nothing.
			if (delay == 0)
			{
				if (currentlyCalledMethod != null)
				{
					VLog.Debug(this, String.Format("Event {0} fired in method (On){1} : Script events should only be fired in method Generate()", ev.Name, currentlyCalledMethod.Name));
				}
			}
		}

		#endregion

		#region IManagedCategories Members

		public bool CanSort { get { return true; } }

		/// <summary>
		/// Category names must match the VCategory attribute on the compiler option properties.
		/// </summary>
		[Localizable(false)]
		static string[] COLLAPSED = new string[]
		{
			"Compiler Options" // Same as default
		};

		/// <summary>
		/// Compiler Options sorts before Script, and it is the only category listed as collapsed by
		/// default.
		/// </summary>
		[Localizable(false)]
		static string[] SORTED = new string[]
		{
			"Compiler Options", // Same as default
			"Script",
		};

		public string[] GetDefaultCollapsed()
		{
			// Both getters return the shared static arrays themselves, not copies, so callers must
			// not modify them.
			return COLLAPSED;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}

		#endregion

		#region GetToolTip
		/// <summary>
		/// Compiler errors take priority over a compile exception; one line per error.
		/// </summary>
		public override string GetToolTip()
		{
			// Errors wins whenever it holds at least one entry, warnings included. An empty
			// collection falls through to CompileException.
			if (Errors != null && Errors.Count > 0)
			{
				string ret = "";

				foreach (System.CodeDom.Compiler.CompilerError e in Errors)
				{
					// Each line holds the warning or error label, the line label, the line number,
					// the error text and the error number in parentheses, followed by a newline.
					// The result therefore always ends with a newline.
					ret += string.Format("{0} {1} {2}: {3} ({4})", e.IsWarning ? SR.General_Warning : SR.General_Error, SR.General_Line, e.Line, e.ErrorText, e.ErrorNumber) + "\n";
				}

				return ret;
			}
			else if (CompileException != null)
			{
				return CompileException.Message;
			}

			// With neither set, the no-errors text is returned, including before the first compile
			// has run.
			return SR.General_NoErrors;
		}

		#endregion
        #endregion

        #region IScriptSource Members
        /// <summary>
        /// The explicit interface members give the editor the component's language and use the
        /// component's Name as the title.
        /// </summary>
        ScriptLanguage IScriptSource.Language
        {
            get { return Language; }
        }

        string IScriptSource.Title
        {
            get { return Name; }
        }

        #region ScriptItemTemplates
        /// <summary>
        /// Shortcut keys repeat between the input and output lists; each template's direction is
        /// set by INPUT or OUTPUT.
        /// </summary>
        ScriptItemTemplate[] IScriptSource.ScriptItemTemplates
        {
            get
            {
                // The list order is: input scalars, separator, input arrays, separator, the method
                // entry, output scalars and Animation, separator, output arrays, separator, and
                // the event entry.
                List<ScriptItemTemplate> l = new List<ScriptItemTemplate>();

                // Scalars use Ctrl+Shift with a letter, and arrays use Ctrl+Alt with the same
                // letter. For example, F gives Single with Ctrl+Shift and Float[] with Ctrl+Alt.
                l.Add(
                    new ScriptItemTemplate(
                        "Single", Keys.F | Keys.Shift | Keys.Control, "Single",
                        ScriptPropertyItem.INPUT(typeof(float))));

                l.Add(
                    new ScriptItemTemplate(
                        "Double", Keys.D | Keys.Shift | Keys.Control, "Double",
                        ScriptPropertyItem.INPUT(typeof(double))));

                l.Add(
                    new ScriptItemTemplate(
                        "Integer", Keys.I | Keys.Shift | Keys.Control, "Int",
                        ScriptPropertyItem.INPUT(typeof(int))));

                l.Add(
                    new ScriptItemTemplate(
                        "Boolean", Keys.B | Keys.Shift | Keys.Control, "Bool",
                        ScriptPropertyItem.INPUT(typeof(bool))));

                l.Add(
                    new ScriptItemTemplate(
                        "String", Keys.S | Keys.Shift | Keys.Control, "String",
                        ScriptPropertyItem.INPUT(typeof(string))));

                l.Add(
                    new ScriptItemTemplate(
                        "Matrix", Keys.X | Keys.Shift | Keys.Control, "Matrix",
                        ScriptPropertyItem.INPUT(typeof(SlimDX.Matrix))));

                l.Add(
                    new ScriptItemTemplate(
                        "Object", Keys.O | Keys.Shift | Keys.Control, "Object",
                        ScriptPropertyItem.INPUT(typeof(object))));

                l.Add(ScriptItemTemplate.SEPARATOR_INPUT);

                l.Add(
                    new ScriptItemTemplate(
                        "Float[]", Keys.F | Keys.Control | Keys.Alt, "FloatArray",
                        ScriptPropertyItem.INPUT(typeof(float[]))));

                l.Add(
                        new ScriptItemTemplate(
                            "Double[]", Keys.D | Keys.Control | Keys.Alt, "DoubleArray",
                            ScriptPropertyItem.INPUT(typeof(double[]))));

                l.Add(
                    new ScriptItemTemplate(
                        "Int[]", Keys.I | Keys.Control | Keys.Alt, "IntArray",
                        ScriptPropertyItem.INPUT(typeof(int[]))));

                l.Add(
                    new ScriptItemTemplate(
                        "Boolean[]", Keys.B | Keys.Control | Keys.Alt, "BoolArray",
                        ScriptPropertyItem.INPUT(typeof(bool[]))));

                // Byte[] uses Y, because B already belongs to Boolean[] in this list.
                l.Add(
                    new ScriptItemTemplate(
                        "Byte[]", Keys.Y | Keys.Control | Keys.Alt, "ByteArray",
                        ScriptPropertyItem.INPUT(typeof(byte[]))));

                l.Add(
                    new ScriptItemTemplate(
                        "String[]", Keys.S | Keys.Control | Keys.Alt, "StringArray",
                        ScriptPropertyItem.INPUT(typeof(string[]))));

                l.Add(
                    new ScriptItemTemplate(
                        "Matrix[]", Keys.X | Keys.Control | Keys.Alt, "MatrixArray",
                        ScriptPropertyItem.INPUT(typeof(SlimDX.Matrix[]))));

                l.Add(ScriptItemTemplate.SEPARATOR_INPUT);

                // Ctrl+Shift+M adds a method. Ctrl+Shift+E, at the end of the list, adds an event.
                l.Add(
                    new ScriptItemTemplate(
                        "Method", Keys.M | Keys.Shift | Keys.Control, "Method",
                        ScriptMethodEventItem.METHOD()));

                l.Add(
                    new ScriptItemTemplate(
                        "Single", Keys.F | Keys.Shift | Keys.Control, "Single",
                        ScriptPropertyItem.OUTPUT(typeof(float))));

                l.Add(
                    new ScriptItemTemplate(
                        "Double", Keys.D | Keys.Shift | Keys.Control, "Double",
                        ScriptPropertyItem.OUTPUT(typeof(double))));

                l.Add(
                    new ScriptItemTemplate(
                        "Integer", Keys.I | Keys.Shift | Keys.Control, "Int",
                        ScriptPropertyItem.OUTPUT(typeof(int))));

                l.Add(
                    new ScriptItemTemplate(
                        "Boolean", Keys.B | Keys.Shift | Keys.Control, "Bool",
                        ScriptPropertyItem.OUTPUT(typeof(bool))));

                l.Add(
                    new ScriptItemTemplate(
                        "String", Keys.S | Keys.Shift | Keys.Control, "String",
                        ScriptPropertyItem.OUTPUT(typeof(string))));

                l.Add(
                    new ScriptItemTemplate(
                        "Matrix", Keys.X | Keys.Shift | Keys.Control, "Matrix",
                        ScriptPropertyItem.OUTPUT(typeof(SlimDX.Matrix))));

                l.Add(
                    new ScriptItemTemplate(
                        "Object", Keys.O | Keys.Shift | Keys.Control, "Object",
                        ScriptPropertyItem.OUTPUT(typeof(object))));

                // Animation is offered only as an output; the generated property exposes it as
                // IScriptedAnimation.
                l.Add(
                    new ScriptItemTemplate(
                        "Animation", Keys.A | Keys.Shift | Keys.Control, "Animation",
                        ScriptPropertyItem.OUTPUT(typeof(IAnimationController))));

                l.Add(ScriptItemTemplate.SEPARATOR_OUTPUT);

                l.Add(
                    new ScriptItemTemplate(
                        "Float[]", Keys.F | Keys.Control | Keys.Alt, "FloatArray",
                        ScriptPropertyItem.OUTPUT(typeof(float[]))));

                l.Add(
                        new ScriptItemTemplate(
                            "Double[]", Keys.D | Keys.Control | Keys.Alt, "DoubleArray",
                            ScriptPropertyItem.OUTPUT(typeof(double[]))));

                l.Add(
                    new ScriptItemTemplate(
                        "Int[]", Keys.I | Keys.Control | Keys.Alt, "IntArray",
                        ScriptPropertyItem.OUTPUT(typeof(int[]))));

                l.Add(
                    new ScriptItemTemplate(
                        "Boolean[]", Keys.B | Keys.Control | Keys.Alt, "BoolArray",
                        ScriptPropertyItem.OUTPUT(typeof(bool[]))));

                l.Add(
                    new ScriptItemTemplate(
                        "Byte[]", Keys.Y | Keys.Control | Keys.Alt, "ByteArray",
                        ScriptPropertyItem.OUTPUT(typeof(byte[]))));

                l.Add(
                    new ScriptItemTemplate(
                        "String[]", Keys.S | Keys.Control | Keys.Alt, "StringArray",
                        ScriptPropertyItem.OUTPUT(typeof(string[]))));

                l.Add(
                    new ScriptItemTemplate(
                        "Matrix[]", Keys.X | Keys.Control | Keys.Alt, "MatrixArray",
                        ScriptPropertyItem.OUTPUT(typeof(SlimDX.Matrix[]))));

                l.Add(ScriptItemTemplate.SEPARATOR_OUTPUT);

                l.Add(
                    new ScriptItemTemplate(
                        "Event", Keys.E | Keys.Shift | Keys.Control, "Event", 
                        ScriptMethodEventItem.EVENT()));

                return l.ToArray();
            }
        }

        string IScriptSource.ScriptItemFormat
        {
            get 
            {
                return null;
            }
        }

        #endregion

        #region ScriptItems

        /// <summary>
        /// A property can be both input and output, and then yields two items that share the same
        /// Tag.
        /// </summary>
        ScriptItem[] IScriptSource.ScriptItems
        {
            get
            {
                // Properties come first, then methods, then events. Only dynamic members are
                // listed, never the fixed compiler option properties.
                List<ScriptItem> l = new List<ScriptItem>();

                foreach (PropertyDescriptor prop in Properties)
                {
                    VDynamicPropertyDescriptor vd = prop as VDynamicPropertyDescriptor;

                    if (vd != null)
                    {
                        if (vd.IsInput)
                        {
                            // The third constructor argument is false for an input item and true
                            // for an output item, as the two branches show.
                            ScriptItem i =
                                new ScriptPropertyItem(vd.Name, vd.Category, false, vd.PropertyType);
                            i.Tag = vd;

                            l.Add(i);
                        }

                        if (vd.IsOutput)
                        {
                            ScriptItem i = new ScriptPropertyItem(vd.Name, vd.Category, true, vd.PropertyType);
                            i.Tag = vd;

                            l.Add(i);
                        }
                    }
                }

                foreach (VMethod m in Methods)
                {
                    if (m is VDynamicMethod)
                    {
                        // For ScriptMethodEventItem, false marks a method here, and true marks an
                        // event in the loop below.
                        ScriptItem i =
                            new ScriptMethodEventItem(
                                m.Name, m.Category,
                                false);
                        // Tag links each item back to its live member, so Commit can rename it
                        // instead of recreating it.
                        i.Tag = m;
                        l.Add(i);
                    }
                }

                foreach (VEvent ev in Events)
                {
                    if (ev is VDynamicEvent)
                    {
                        ScriptItem i =
                            new ScriptMethodEventItem(
                                ev.Name, ev.Category,
                                true);
                        i.Tag = ev;
                        l.Add(i);
                    }
                }

                return l.ToArray();
            }
        }
        #endregion

        /// <summary>
        /// For example "Speed" gives "_m_Speed". The VProperty field adds another underscore:
        /// "__m_Speed".
        /// </summary>
        private string GetPrivateMemberFieldName(string name)
        {
            return String.Format("_m_{0}", name);
        }

        #region GetBaseClassSourceCode

        /// <summary>
        /// Builds the ScriptBase class the user class derives from. Every member name here is
        /// looked up by reflection or by string in ScriptResource, so renaming one breaks binding
        /// without any compile error.
        /// </summary>
        string IScriptSource.GetBaseClassSourceCode(ScriptItem[] scriptItems)
        {
            string s = null;

            // The namespace has no name, so ScriptBase is emitted in the global namespace. The
            // starter class from GenerateSourceTemplate is emitted the same way.
            System.CodeDom.CodeCompileUnit compileUnit = new System.CodeDom.CodeCompileUnit();

            System.CodeDom.CodeNamespace ns = new System.CodeDom.CodeNamespace();
            compileUnit.Namespaces.Add(ns);

            System.CodeDom.CodeTypeDeclaration c = new System.CodeDom.CodeTypeDeclaration(BASECLASS);
            ns.Types.Add(c);

            // DebuggerNonUserCode lets the debugger step over the generated plumbing.
            c.CustomAttributes.Add(new System.CodeDom.CodeAttributeDeclaration(new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.DebuggerNonUserCodeAttribute))));

            // Base Constructor
            System.CodeDom.CodeConstructor cc = new System.CodeDom.CodeConstructor();
            // For a script with methods Fire and Reset, this body becomes two statements that set
            // _m_Fire and _m_Reset to null.
            cc.Attributes = System.CodeDom.MemberAttributes.Public;

            // The parameterless constructor nulls the method fields explicitly; ScriptResource
            // fills them after construction.
            foreach (ScriptItem item in scriptItems)
            {
                ScriptMethodEventItem mi = item as ScriptMethodEventItem;
                if (mi != null && mi.IsMethod)
                {
                    string fieldName = GetPrivateMemberFieldName(mi.Name);

                    // statements
                    cc.Statements.Add(
                        new System.CodeDom.CodeAssignStatement(
                            new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), fieldName), new System.CodeDom.CodePrimitiveExpression(null)));
                }
            }


            c.Members.Add(cc);

            // Private member fields
            System.CodeDom.CodeMemberField field = new System.CodeDom.CodeMemberField(typeof(VSite), "_Site");
            // _Site is set only by the site constructor and read only by the generated Scene
            // property. DebuggerBrowsable Never hides it from debugger views.
            field.Attributes = System.CodeDom.MemberAttributes.Private;
            field.CustomAttributes.Add(new System.CodeDom.CodeAttributeDeclaration(new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.DebuggerBrowsableAttribute)),
                new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(System.Diagnostics.DebuggerBrowsableState)), "Never"))));

            c.Members.Add(field);

            // Site constructor
            System.CodeDom.CodeConstructor siteC = new System.CodeDom.CodeConstructor();
            // The VSite constructor only stores the site. Unlike the parameterless constructor, it
            // does not null the method fields.
            siteC.Attributes = System.CodeDom.MemberAttributes.Public;
            siteC.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(
                new System.CodeDom.CodeTypeReference(typeof(VSite)),
                "site"));

            siteC.Statements.Add(
               new System.CodeDom.CodeAssignStatement(
                   new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_Site"),
                   new System.CodeDom.CodeVariableReferenceExpression("site")));

            c.Members.Add(siteC);

            foreach (ScriptItem item in scriptItems)
            {
                ScriptPropertyItem it = item as ScriptPropertyItem;

                if (it != null)
                {
                    // For example, an item named Gain gets the value field _m_Gain and the
                    // VProperty field __m_Gain.
                    string fieldName = GetPrivateMemberFieldName(it.Name);

                    System.CodeDom.CodeMemberField pfield = null;
                    // A cached value field is created for inputs and for non-array outputs. Array
                    // outputs and animations write straight through the VProperty.
                    if (!it.PropertyType.IsArray || !it.IsOutput)
                    {
                        if (it.PropertyType != typeof(IAnimationController))
                        {
                            pfield = new System.CodeDom.CodeMemberField(it.PropertyType, fieldName);
                            pfield.Attributes = System.CodeDom.MemberAttributes.Private;
                            pfield.CustomAttributes.Add(new System.CodeDom.CodeAttributeDeclaration(new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.DebuggerBrowsableAttribute)),
                              new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(System.Diagnostics.DebuggerBrowsableState)), "Never"))));

                            c.Members.Add(pfield);
                        }
                    }

                    // Always generated. ScriptResource sets it to the live VProperty.
                    pfield = new System.CodeDom.CodeMemberField(it.VPropertyType, "_" + fieldName);
                    pfield.Attributes = System.CodeDom.MemberAttributes.Private;
                    pfield.CustomAttributes.Add(new System.CodeDom.CodeAttributeDeclaration(new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.DebuggerBrowsableAttribute)),
                      new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(System.Diagnostics.DebuggerBrowsableState)), "Never"))));

                    c.Members.Add(pfield);

                    bool isInput = it.IsInput;

                    System.CodeDom.CodeMemberProperty prop = new System.CodeDom.CodeMemberProperty();
                    // The property keeps the item's own name. Script code therefore uses Gain,
                    // while the generated fields are _m_Gain and __m_Gain.
                    prop.Name = it.Name;
                    // Animation outputs are exposed as IScriptedAnimation, not as the controller
                    // type.
                    prop.Type = new System.CodeDom.CodeTypeReference(it.PropertyType == typeof(IAnimationController) ? typeof(IScriptedAnimation) : it.PropertyType);
                    // Family|Final makes the property protected and non-virtual, so derived
                    // classes such as the user's Script class can use it.
                    prop.Attributes = System.CodeDom.MemberAttributes.Family | System.CodeDom.MemberAttributes.Final;

                    // Inputs get a getter and no setter, so script code cannot assign to an input.
                    if (isInput)
                    {
                        // Inputs return the value cached at the last A validation, so reads within
                        // one validation stay consistent.
                        prop.GetStatements.Add(
                            new System.CodeDom.CodeMethodReturnStatement(
                                new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), fieldName)));
                    }

                    if (!isInput)
                    {
                        if (!it.PropertyType.IsArray)
                        {
                            // An animation output gets only a getter, which casts the VProperty's
                            // Value to IScriptedAnimation. The setter section below adds nothing
                            // for it either.
                            if (it.PropertyType == typeof(IAnimationController))
                            {
                                prop.GetStatements.Add(
                                    new System.CodeDom.CodeMethodReturnStatement(
                                        new System.CodeDom.CodeCastExpression(
                                            typeof(IScriptedAnimation), 
                                            new System.CodeDom.CodePropertyReferenceExpression(
                                                new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_" + fieldName), "Value"))));
                            }
                            else
                            {
                                // A non-array, non-animation output reads back its value field.
                                // Its setter first stores the value in that field and then,
                                // further down, pushes it into the VProperty.
                                prop.GetStatements.Add(
                                    new System.CodeDom.CodeMethodReturnStatement(
                                        new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), fieldName)));

                                prop.SetStatements.Add(
                                    new System.CodeDom.CodeAssignStatement(
                                        new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), fieldName),
                                        new System.CodeDom.CodePropertySetValueReferenceExpression()));
                            }
                        }

                        // This if has no braces: only the next statement belongs to it, and the
                        // else-if pairs with it. Object outputs go through ISetValue<object>;
                        // other non-animation outputs call SetValue directly.
                        if (it.PropertyType == typeof(object))
                        prop.SetStatements.Add(
                            new System.CodeDom.CodeMethodInvokeExpression(
                                new System.CodeDom.CodeCastExpression(typeof(ISetValue<object>), new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_" + fieldName)), "SetValue", new System.CodeDom.CodePropertySetValueReferenceExpression()));
                        else if (it.PropertyType != typeof(IAnimationController))
                            prop.SetStatements.Add(
                                new System.CodeDom.CodeMethodInvokeExpression(
                                    new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_" + fieldName), "SetValue", 
                                    new System.CodeDom.CodePropertySetValueReferenceExpression()));
                    }

                    // The resulting shapes are: an input has a getter only; a scalar output has a
                    // getter and a setter; an array output has only a setter, which writes
                    // straight to the VProperty; an animation output has a getter only.
                    c.Members.Add(prop);
                }
            }

            #region Scene property
            // Returns the scene handle when the site is a VScene, otherwise null.
            System.CodeDom.CodeMemberProperty scene = new System.CodeDom.CodeMemberProperty();
            scene.Name = "Scene";
            scene.Type = new System.CodeDom.CodeTypeReference(typeof(Zalrafen.Remoting2.IScriptScene));
            scene.Attributes = System.CodeDom.MemberAttributes.Family | System.CodeDom.MemberAttributes.Final;
            scene.CustomAttributes.Add(
                new System.CodeDom.CodeAttributeDeclaration(
                    new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.DebuggerBrowsableAttribute)),
                        new System.CodeDom.CodeAttributeArgument(
                            new System.CodeDom.CodeFieldReferenceExpression(
                                new System.CodeDom.CodeTypeReferenceExpression(typeof(System.Diagnostics.DebuggerBrowsableState)),
                        "Never"))));

            // The getter tests typeof(VScene).IsInstanceOfType(_Site). A null site or a site that
            // is not a scene fails the test and reaches the final return null.
            System.CodeDom.CodeTypeOfExpression cteScene = new System.CodeDom.CodeTypeOfExpression(new System.CodeDom.CodeTypeReference(typeof(VScene)));
            System.CodeDom.CodeMethodInvokeExpression cmiScene = new System.CodeDom.CodeMethodInvokeExpression(cteScene, "IsInstanceOfType", new System.CodeDom.CodeExpression[]{new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_Site")});
            System.CodeDom.CodeVariableDeclarationStatement cvdsScene = new System.CodeDom.CodeVariableDeclarationStatement(typeof(VScene), "_scene", new System.CodeDom.CodeCastExpression(new System.CodeDom.CodeTypeReference(typeof(VScene)), new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_Site")));
            System.CodeDom.CodeMethodReturnStatement cmrsReturn = new System.CodeDom.CodeMethodReturnStatement(new System.CodeDom.CodeCastExpression(new System.CodeDom.CodeTypeReference(typeof(Zalrafen.Remoting2.IScriptScene)), new System.CodeDom.CodePropertyReferenceExpression(new System.CodeDom.CodeVariableReferenceExpression("_scene"), "SceneHandle")));
            System.CodeDom.CodeConditionStatement csTest = new System.CodeDom.CodeConditionStatement(cmiScene, new System.CodeDom.CodeStatement[]{cvdsScene, cmrsReturn});
            scene.GetStatements.Add(csTest);
            scene.GetStatements.Add(new System.CodeDom.CodeMethodReturnStatement(new System.CodeDom.CodePrimitiveExpression(null)));
            c.Members.Add(scene);
            #endregion

            #region Method impl

            // For each method: the VMethod field, two MethodInfo fields for On<Name>() and
            // On<Name>(int), and the On<Name>Invoked wrapper.
            foreach (ScriptItem item in scriptItems)
            {
                ScriptMethodEventItem mi = item as ScriptMethodEventItem;
                if (mi != null && mi.IsMethod)
                {
                    string fieldName = GetPrivateMemberFieldName(mi.Name);

                    // For a method named Fire, this loop adds _m_Fire, _OnFire and _OnFire__ARG,
                    // plus the private OnFireInvoked wrapper below.
                    System.CodeDom.CodeMemberField bfield = new System.CodeDom.CodeMemberField(typeof(VMethod), fieldName);
                    bfield.Attributes = System.CodeDom.MemberAttributes.Private;
                    bfield.CustomAttributes.Add(new System.CodeDom.CodeAttributeDeclaration(new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.DebuggerBrowsableAttribute)),
                        new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(System.Diagnostics.DebuggerBrowsableState)), "Never"))));
                    c.Members.Add(bfield);

                    bfield = new System.CodeDom.CodeMemberField(typeof(System.Reflection.MethodInfo), "_On" + mi.Name);
                    bfield.Attributes = System.CodeDom.MemberAttributes.Private;
                    bfield.CustomAttributes.Add(new System.CodeDom.CodeAttributeDeclaration(new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.DebuggerBrowsableAttribute)),
                        new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(System.Diagnostics.DebuggerBrowsableState)), "Never"))));
                    c.Members.Add(bfield);

                    bfield = new System.CodeDom.CodeMemberField(typeof(System.Reflection.MethodInfo), "_On" + mi.Name + "__ARG");
                    bfield.Attributes = System.CodeDom.MemberAttributes.Private;
                    bfield.CustomAttributes.Add(new System.CodeDom.CodeAttributeDeclaration(new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.DebuggerBrowsableAttribute)),
                        new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(System.Diagnostics.DebuggerBrowsableState)), "Never"))));
                    c.Members.Add(bfield);

                    // Generated logic: if On<Name>(int) exists, it is called with the
                    // VEventArgsInt32.Arg value, or 0 for other args; otherwise On<Name>() is
                    // called if present. The result is true only when the handler returned true.
                    System.CodeDom.CodeMemberMethod method = new System.CodeDom.CodeMemberMethod();
                    // The wrapper takes sender and e like an event handler and returns whether a
                    // user handler reported true.
                    method.ReturnType = new System.CodeDom.CodeTypeReference(typeof(bool));
                    method.Name = "On" + mi.Name + "Invoked";
                    method.Attributes = System.CodeDom.MemberAttributes.Private;
 
                    // Add signature
                    method.Parameters.Add(
                        new System.CodeDom.CodeParameterDeclarationExpression(typeof(object), "sender"));

                    method.Parameters.Add(
                        new System.CodeDom.CodeParameterDeclarationExpression(typeof(EventArgs), "e"));


                    c.Members.Add(method);
                    
                    // Body
                    System.CodeDom.CodeConditionStatement cm = 
                        new System.CodeDom.CodeConditionStatement(
                            // if statement condition
                            new System.CodeDom.CodeBinaryOperatorExpression(
                                new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_On" + mi.Name + "__ARG"),
                                System.CodeDom.CodeBinaryOperatorType.IdentityInequality,
                                new System.CodeDom.CodePrimitiveExpression(null)));

                     System.CodeDom.CodeConditionStatement cm2 =
                        new System.CodeDom.CodeConditionStatement(
                            // if statement condition
                            new System.CodeDom.CodeBinaryOperatorExpression(
                                new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_On" + mi.Name),
                                System.CodeDom.CodeBinaryOperatorType.IdentityInequality,
                                new System.CodeDom.CodePrimitiveExpression(null)));


                    // Variables needed
                    System.CodeDom.CodeVariableReferenceExpression eExpr = new System.CodeDom.CodeVariableReferenceExpression("e");


                    // The emitted test reads: e is not null, and its runtime type is
                    // VEventArgsInt32 or derives from it. ReferenceEquals is used, so no
                    // overloaded equality on e takes part.
                    System.CodeDom.CodeConditionStatement cmIfCheckArgs =
                        new System.CodeDom.CodeConditionStatement(
                            // if statement condition
                            new System.CodeDom.CodeBinaryOperatorExpression(
                                new System.CodeDom.CodeBinaryOperatorExpression(
                                    new System.CodeDom.CodeMethodInvokeExpression(
                                        new System.CodeDom.CodeTypeReferenceExpression(typeof(object)),
                                        "ReferenceEquals", 
                                        eExpr, new System.CodeDom.CodePrimitiveExpression(null)),
                                    System.CodeDom.CodeBinaryOperatorType.ValueEquality,
                                    new System.CodeDom.CodePrimitiveExpression(false)), 
                                System.CodeDom.CodeBinaryOperatorType.BooleanAnd,
                                new System.CodeDom.CodeMethodInvokeExpression(
                                    new System.CodeDom.CodeTypeOfExpression(new System.CodeDom.CodeTypeReference("Zalrafen.Kernel.CModel.VEventArgsInt32")),
                                    "IsAssignableFrom",
                                    new System.CodeDom.CodeMethodInvokeExpression(eExpr, "GetType", new System.CodeDom.CodeExpression[0]))));

                    // The assignment target is a type-reference expression that prints as the bare
                    // name arg, so it writes the local declared above.
                    cmIfCheckArgs.TrueStatements.Add(
                        new System.CodeDom.CodeAssignStatement(
                            new System.CodeDom.CodeTypeReferenceExpression("arg"), 
                            new System.CodeDom.CodePropertyReferenceExpression(
                                new System.CodeDom.CodeCastExpression(new System.CodeDom.CodeTypeReference("Zalrafen.Kernel.CModel.VEventArgsInt32"), eExpr), "Arg")));

                    // Array
                    System.CodeDom.CodeArrayCreateExpression arr =new System.CodeDom.CodeArrayCreateExpression(typeof(object), 1);
                    // A one-slot object array, because MethodInfo.Invoke takes its arguments as
                    // object[].
                    System.CodeDom.CodeVariableDeclarationStatement cmArrs = new System.CodeDom.CodeVariableDeclarationStatement(typeof(object[]), "args", arr);
                    // arg starts at 0. An event whose args are not VEventArgsInt32, such as
                    // EventArgs.Empty, therefore calls On<Name>(int) with 0.
                    System.CodeDom.CodeVariableDeclarationStatement cmVal = new System.CodeDom.CodeVariableDeclarationStatement(typeof(int), "arg", new System.CodeDom.CodePrimitiveExpression(0));

                    System.CodeDom.CodeArrayIndexerExpression arrAssign = new System.CodeDom.CodeArrayIndexerExpression(new System.CodeDom.CodeVariableReferenceExpression("args"), new System.CodeDom.CodeExpression[]{new System.CodeDom.CodePrimitiveExpression(0)});

                    // Flagged as boxing so the int goes into the object[] as a boxed value.
                    System.CodeDom.CodeCastExpression cmCastInt = new System.CodeDom.CodeCastExpression(typeof(int), new System.CodeDom.CodeVariableReferenceExpression("arg"));
                    cmCastInt.UserData["CastIsBoxing"] = true;
                    cmCastInt.UserData["DoubleCast"] = false;

                    System.CodeDom.CodeAssignStatement arrAssign1 = new System.CodeDom.CodeAssignStatement(arrAssign, cmCastInt);

                    // === Arg Path ===
                    System.CodeDom.CodeConditionStatement cm2_2 =
                        new System.CodeDom.CodeConditionStatement(
                            // if statement condition
                            new System.CodeDom.CodeBinaryOperatorExpression(
                                new System.CodeDom.CodeCastExpression(typeof(bool), new System.CodeDom.CodeMethodInvokeExpression(
                                                                                       new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_On" + mi.Name + "__ARG"),
                                                                                       "Invoke", new System.CodeDom.CodeThisReferenceExpression(), new System.CodeDom.CodeVariableReferenceExpression("args"))),
                                System.CodeDom.CodeBinaryOperatorType.ValueEquality,
                                new System.CodeDom.CodePrimitiveExpression(true)));

                    // Worked example: e carries Arg 7, so args[0] is 7 and OnFire(7) runs. If it
                    // returns true, the wrapper returns true; if it returns false, control falls
                    // through to the final return false.
                    cm2_2.TrueStatements.Add(
                    // return true;
                        new System.CodeDom.CodeMethodReturnStatement(new System.CodeDom.CodePrimitiveExpression(true)));
                    // === Arg Path ===

                    // === Maybe non-Arg Path ===
                    System.CodeDom.CodeConditionStatement cm2_3 =
                        new System.CodeDom.CodeConditionStatement(
                            // if statement condition
                            new System.CodeDom.CodeBinaryOperatorExpression(
                                new System.CodeDom.CodeCastExpression(typeof(bool), new System.CodeDom.CodeMethodInvokeExpression(
                                                                                       new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_On" + mi.Name), 
                                                                                       "Invoke", new System.CodeDom.CodeThisReferenceExpression(), new System.CodeDom.CodePrimitiveExpression(null))),
                                System.CodeDom.CodeBinaryOperatorType.ValueEquality,
                                new System.CodeDom.CodePrimitiveExpression(true)));

                    // The parameterless handler is invoked with a null argument array. Its result
                    // must be a bool, since the emitted code casts it before comparing with true.
                    cm2_3.TrueStatements.Add(
                    // return true;
                        new System.CodeDom.CodeMethodReturnStatement(new System.CodeDom.CodePrimitiveExpression(true)));
                    // === Maybe non-Arg Path ===

                    cm.TrueStatements.Add(cmVal);
                    // The declarations come before the check that assigns arg, and the args slot
                    // is filled after it.
                    cm.TrueStatements.Add(cmArrs);
                    cm.TrueStatements.Add(cmIfCheckArgs);
                    cm.TrueStatements.Add(arrAssign1);
                    cm.TrueStatements.Add(cm2_2);

                    cm2.TrueStatements.Add(cm2_3);

                    // The parameterless handler is used only when no int overload exists.
                    cm.FalseStatements.Add(cm2);

                    method.Statements.Add(cm);

                    // Every path that does not get true from a handler ends here with false,
                    // including the case where neither MethodInfo field is set.
                    method.Statements.Add(
                        new System.CodeDom.CodeMethodReturnStatement(new System.CodeDom.CodePrimitiveExpression(false)));
                }
            }

            #endregion

            #region Events

            // For each event: a VEvent field and two protected overloads, one without an argument
            // and one with an int. A private overload also takes a delay. All of them enqueue
            // rather than fire directly.
            foreach (ScriptItem item in scriptItems)
            {
                ScriptMethodEventItem mi = item as ScriptMethodEventItem;
                if (mi != null && mi.IsEvent)
                {
                    // member field
                    System.CodeDom.CodeMemberField field2 = new System.CodeDom.CodeMemberField(typeof(VEvent), GetPrivateMemberFieldName(mi.Name));
                    // For an event named Done, the field is _m_Done. The script can call Done() or
                    // Done(3), and Done(3, delay) can be called only from inside ScriptBase.
                    field2.Attributes = System.CodeDom.MemberAttributes.Private;
                    field2.CustomAttributes.Add(new System.CodeDom.CodeAttributeDeclaration(new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.DebuggerBrowsableAttribute)),
                        new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(System.Diagnostics.DebuggerBrowsableState)), "Never"))));

                    c.Members.Add(field2);

                    //Property With No Arg
                    System.CodeDom.CodeMemberMethod methode = new System.CodeDom.CodeMemberMethod();
                    methode.Name = mi.Name;
                    methode.Attributes = System.CodeDom.MemberAttributes.Family | System.CodeDom.MemberAttributes.Final;
                    methode.ReturnType = null;
                    c.Members.Add(methode);

                    // Done() enqueues EventArgs.Empty with delay 0.
                    methode.Statements.Add(
                        new System.CodeDom.CodeMethodInvokeExpression(
                            new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), GetPrivateMemberFieldName(mi.Name)),
                            "EnqueueFire", new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(EventArgs)), "Empty"), new System.CodeDom.CodePrimitiveExpression(0)));

                    // Property With INT Arg
                    methode = new System.CodeDom.CodeMemberMethod();
                    methode.Name = mi.Name;
                    methode.Attributes = System.CodeDom.MemberAttributes.Family | System.CodeDom.MemberAttributes.Final;
                    methode.ReturnType = null;
                    methode.Parameters.Add(
                        new System.CodeDom.CodeParameterDeclarationExpression(typeof(int), "arg"));

                    c.Members.Add(methode);

                    // Done(3) wraps 3 in a new VEventArgsInt32, the same type the Invoked wrappers
                    // unpack into their arg value.
                    methode.Statements.Add(
                        new System.CodeDom.CodeMethodInvokeExpression(
                            new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), GetPrivateMemberFieldName(mi.Name)),
                            "EnqueueFire",
                                new System.CodeDom.CodeObjectCreateExpression(new System.CodeDom.CodeTypeReference("Zalrafen.Kernel.CModel.VEventArgsInt32"),
                                                                              new System.CodeDom.CodeVariableReferenceExpression("arg")), new System.CodeDom.CodePrimitiveExpression(0)));


                    // Property With INT Arg and delay
                    methode = new System.CodeDom.CodeMemberMethod();
                    methode.Name = mi.Name;
                    // This overload is private, so the user's Script class cannot call it.
                    methode.Attributes = System.CodeDom.MemberAttributes.Private | System.CodeDom.MemberAttributes.Final;
                    methode.ReturnType = null;
                    methode.Parameters.Add(
                        new System.CodeDom.CodeParameterDeclarationExpression(typeof(int), "arg"));
                    methode.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(int), "delay"));

                    c.Members.Add(methode);

                    methode.Statements.Add(
                        new System.CodeDom.CodeMethodInvokeExpression(
                            new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), GetPrivateMemberFieldName(mi.Name)),
                            "EnqueueFire",
                                new System.CodeDom.CodeObjectCreateExpression(new System.CodeDom.CodeTypeReference("Zalrafen.Kernel.CModel.VEventArgsInt32"),
                                                                              new System.CodeDom.CodeVariableReferenceExpression("arg")), new System.CodeDom.CodeVariableReferenceExpression("delay")));

                }
            }

            #endregion
            #region OnValidate
            // Validate Method
            System.CodeDom.CodeMemberMethod m = new System.CodeDom.CodeMemberMethod();
            // The emitted body runs as follows: if groups contains A, copy the inputs into their
            // value fields and call ValidateA; if groups contains Z, call ValidateZ and OR in z
            // when it returns true; then return groups.
            m.Name = "ValidateComponent2";
            m.Attributes = System.CodeDom.MemberAttributes.Private | System.CodeDom.MemberAttributes.Final;
            m.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(VRenderer), "renderer"));
            m.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(VDevice), "device"));
            m.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(BGroup), "groups"));
            m.ReturnType = new System.CodeDom.CodeTypeReference(typeof(BGroup));

            // The A branch is created empty and filled by the loop below, so the input copies run
            // in item order before ValidateA.
            System.CodeDom.CodeConditionStatement cm1 =
                new System.CodeDom.CodeConditionStatement(
                    // if statement condition
                    new System.CodeDom.CodeBinaryOperatorExpression(
                        new System.CodeDom.CodeBinaryOperatorExpression(
                            new System.CodeDom.CodeArgumentReferenceExpression("groups"),
                            System.CodeDom.CodeBinaryOperatorType.BitwiseAnd,
                            new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(BGroup)), "A")),
                        System.CodeDom.CodeBinaryOperatorType.IdentityInequality,
                        new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(BGroup)), "None")),

                    // true statements
                    new System.CodeDom.CodeStatement[0]);

            m.Statements.Add(cm1);



            foreach (ScriptItem item in scriptItems)
            {
                ScriptPropertyItem it = item as ScriptPropertyItem;

                if (it != null)
                {
                    // Only inputs are refreshed here. An output's value field keeps whatever the
                    // script last assigned to it.
                    if (!it.IsOutput)
                    {
                        string fieldName = GetPrivateMemberFieldName(it.Name);

                        System.CodeDom.CodeStatement assign1 = null;
                        if (!it.PropertyType.IsArray)
                        {
                            // Non-array inputs copy the VProperty's Value through a cast to the
                            // property type. For a value type such as float this is a copy, so
                            // later changes to the VProperty are not seen until the next A
                            // validation.
                            assign1 =
                                new System.CodeDom.CodeAssignStatement(
                                    new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), fieldName),
                                    new System.CodeDom.CodeCastExpression(it.PropertyType, new System.CodeDom.CodePropertyReferenceExpression(
                                          new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_" + fieldName), "Value")));
                        }
                        else
                        {
                            // Array inputs are cloned, so the script cannot change the property's
                            // own array. A null value becomes a null field.
                            assign1 =
                                new System.CodeDom.CodeConditionStatement(
                                       // if statement condition
                                       new System.CodeDom.CodeBinaryOperatorExpression(
                                           new System.CodeDom.CodePropertyReferenceExpression(
                                               new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_" + fieldName), "Value"),
                                           System.CodeDom.CodeBinaryOperatorType.IdentityInequality,
                                           new System.CodeDom.CodePrimitiveExpression(null)));

                            System.CodeDom.CodeAssignStatement onTrue =
                                new System.CodeDom.CodeAssignStatement(
                                            new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), fieldName),
                                            new System.CodeDom.CodeCastExpression(it.PropertyType, new System.CodeDom.CodeMethodInvokeExpression(
                                                   new System.CodeDom.CodePropertyReferenceExpression(
                                                       new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), "_" + fieldName), "Value"), "Clone")));
                            System.CodeDom.CodeAssignStatement onFalse = new System.CodeDom.CodeAssignStatement(
                                       new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), fieldName),
                                   new System.CodeDom.CodePrimitiveExpression(null));

                            ((System.CodeDom.CodeConditionStatement)assign1).TrueStatements.Add(onTrue);
                            ((System.CodeDom.CodeConditionStatement)assign1).FalseStatements.Add(onFalse);
                        }

                        cm1.TrueStatements.Add(assign1);
                    }
                }
            }

            // ValidateA is added after all input copies, so the user's Validate sees the fresh
            // values.
            cm1.TrueStatements.Add(new System.CodeDom.CodeMethodInvokeExpression(new System.CodeDom.CodeThisReferenceExpression(), "ValidateA",
                            new System.CodeDom.CodeArgumentReferenceExpression("renderer"),
                            new System.CodeDom.CodeArgumentReferenceExpression("device")));

            // if do validate (Z)
            System.CodeDom.CodeConditionStatement cmZ =
                new System.CodeDom.CodeConditionStatement(
                    // if statement condition
                    new System.CodeDom.CodeBinaryOperatorExpression(
                        new System.CodeDom.CodeBinaryOperatorExpression(
                            new System.CodeDom.CodeArgumentReferenceExpression("groups"),
                            System.CodeDom.CodeBinaryOperatorType.BitwiseAnd,
                            new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(BGroup)), "Z")),
                        System.CodeDom.CodeBinaryOperatorType.IdentityInequality,
                        new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(BGroup)), "None")),

                        // true statements
                    new System.CodeDom.CodeStatement[0]);
            
            // Worked example: groups A|Z with Generate returning true gives A|Z|z, and with
            // Generate returning false it stays A|Z. Groups without Z skip Generate entirely.
            cmZ.TrueStatements.Add(
                new System.CodeDom.CodeConditionStatement(
                    // if statement condition
                    new System.CodeDom.CodeBinaryOperatorExpression(
                         new System.CodeDom.CodeMethodInvokeExpression(new System.CodeDom.CodeThisReferenceExpression(), "ValidateZ",
                            new System.CodeDom.CodeArgumentReferenceExpression("renderer"),
                            new System.CodeDom.CodeArgumentReferenceExpression("device")), 
                        System.CodeDom.CodeBinaryOperatorType.ValueEquality,
                            new System.CodeDom.CodePrimitiveExpression(true)),
                    new System.CodeDom.CodeStatement[1]{
                        new System.CodeDom.CodeAssignStatement(
                            new System.CodeDom.CodeArgumentReferenceExpression("groups"),
                                new System.CodeDom.CodeBinaryOperatorExpression(
                                    new System.CodeDom.CodeArgumentReferenceExpression("groups"),
                                    System.CodeDom.CodeBinaryOperatorType.BitwiseOr,
                                        Language != ScriptLanguage.VB ? new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(BGroup)), "z") : 
                                        (System.CodeDom.CodeExpression)new System.CodeDom.CodePrimitiveExpression((int)BGroup.z)))}
                    ));
            // For VB, the z bit is emitted as its integer value. Every other language refers to
            // BGroup.z by name.
            m.Statements.Add(cmZ);

            m.Statements.Add(new System.CodeDom.CodeMethodReturnStatement(
                            new System.CodeDom.CodeArgumentReferenceExpression("groups")));
            c.Members.Add(m);


            // Breakpoint line
            System.CodeDom.CodeMemberMethod mm = new System.CodeDom.CodeMemberMethod();
            // BREAK, CLEAR, PRINT and PRINTFRAME carry Conditional("DEBUG"), so calls to them are
            // compiled only where DEBUG is defined at the call site. The options Compile builds
            // contain no define switch.
            mm.Name = "BREAK";
            mm.Attributes = System.CodeDom.MemberAttributes.Final | System.CodeDom.MemberAttributes.Family;
            mm.CustomAttributes.Add(new System.CodeDom.CodeAttributeDeclaration(
                                        new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.DebuggerHiddenAttribute)),
                                           new System.CodeDom.CodeAttributeArgument[0]));

            mm.CustomAttributes.Add(new System.CodeDom.CodeAttributeDeclaration(
                                        new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.ConditionalAttribute)),
                                            new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodePrimitiveExpression("DEBUG"))));

            // Break is only reached when Launch returns true.
            System.CodeDom.CodeConditionStatement cmLaunch = new System.CodeDom.CodeConditionStatement(
                    new System.CodeDom.CodeMethodInvokeExpression(
                        new System.CodeDom.CodeTypeReferenceExpression(typeof(System.Diagnostics.Debugger)), "Launch"),
                    new System.CodeDom.CodeStatement[0]);

            cmLaunch.TrueStatements.Add(new System.CodeDom.CodeExpressionStatement(
                new System.CodeDom.CodeMethodInvokeExpression(
                    new System.CodeDom.CodeTypeReferenceExpression(typeof(System.Diagnostics.Debugger)), "Break")));

            mm.Statements.Add(cmLaunch);
            c.Members.Add(mm);

            // Clear line
            System.CodeDom.CodeMemberMethod clear = new System.CodeDom.CodeMemberMethod();
            clear.Name = "CLEAR";
            clear.Attributes = System.CodeDom.MemberAttributes.Final | System.CodeDom.MemberAttributes.Family;
            clear.CustomAttributes.Add(
                    new System.CodeDom.CodeAttributeDeclaration(
                        new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.ConditionalAttribute)),
                        new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodePrimitiveExpression("DEBUG"))));
            
            // CLEAR, PRINT and PRINTFRAME forward to PerfMon.ClearConsole, PrintConsoleLF and
            // PrintFrameLF. PRINT and PRINTFRAME pass their text through unchanged.
            clear.Statements.Add(
                new System.CodeDom.CodeExpressionStatement(
                    new System.CodeDom.CodeMethodInvokeExpression(
                        new System.CodeDom.CodeTypeReferenceExpression(typeof(Zalrafen.Kernel.Tools.PerfMon)), "ClearConsole")));
            c.Members.Add(clear);

            //Print line
            System.CodeDom.CodeMemberMethod print = new System.CodeDom.CodeMemberMethod();
            print.Name = "PRINT";
            print.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(string), "text"));
            print.Attributes = System.CodeDom.MemberAttributes.Final | System.CodeDom.MemberAttributes.Family;
            print.CustomAttributes.Add(
                    new System.CodeDom.CodeAttributeDeclaration(
                        new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.ConditionalAttribute)),
                        new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodePrimitiveExpression("DEBUG"))));

            print.Statements.Add(
                new System.CodeDom.CodeExpressionStatement(
                    new System.CodeDom.CodeMethodInvokeExpression(
                        new System.CodeDom.CodeTypeReferenceExpression(typeof(Zalrafen.Kernel.Tools.PerfMon)), "PrintConsoleLF", new System.CodeDom.CodeArgumentReferenceExpression("text"))));

            c.Members.Add(print);

            // PrintFrame line
            System.CodeDom.CodeMemberMethod printFrame = new System.CodeDom.CodeMemberMethod();
            printFrame.Name = "PRINTFRAME";
            printFrame.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(string), "text"));
            printFrame.Attributes = System.CodeDom.MemberAttributes.Final | System.CodeDom.MemberAttributes.Family;
            printFrame.CustomAttributes.Add(
                    new System.CodeDom.CodeAttributeDeclaration(
                        new System.CodeDom.CodeTypeReference(typeof(System.Diagnostics.ConditionalAttribute)),
                        new System.CodeDom.CodeAttributeArgument(new System.CodeDom.CodePrimitiveExpression("DEBUG"))));

            printFrame.Statements.Add(
                new System.CodeDom.CodeExpressionStatement(
                    new System.CodeDom.CodeMethodInvokeExpression(
                        new System.CodeDom.CodeTypeReferenceExpression(typeof(Zalrafen.Kernel.Tools.PerfMon)), "PrintFrameLF", new System.CodeDom.CodeArgumentReferenceExpression("text"))));

            c.Members.Add(printFrame);

            // ValidateA
            System.CodeDom.CodeMemberMethod validate1 = new System.CodeDom.CodeMemberMethod();
            // ValidateA and ValidateZ are the private steps the generated ValidateComponent2 calls
            // to reach the user's Validate and Generate.
            validate1.Name = "ValidateA";
            validate1.Attributes = System.CodeDom.MemberAttributes.Private;
            validate1.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(VRenderer), "renderer"));
            validate1.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(VDevice), "device"));


            validate1.Statements.Add(
                        new System.CodeDom.CodeMethodInvokeExpression(new System.CodeDom.CodeThisReferenceExpression(), "Validate"));
            c.Members.Add(validate1);
            
            // ValidateZ
            validate1 = new System.CodeDom.CodeMemberMethod();
            validate1.Name = "ValidateZ";
            // ValidateZ returns Generate's result unchanged, and that bool decides whether z is
            // added.
            validate1.ReturnType = new System.CodeDom.CodeTypeReference(typeof(bool));
            validate1.Attributes = System.CodeDom.MemberAttributes.Private;
            validate1.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(VRenderer), "renderer"));
            validate1.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(VDevice), "device"));

            System.CodeDom.CodeMethodReturnStatement cmr = new System.CodeDom.CodeMethodReturnStatement(new System.CodeDom.CodeMethodInvokeExpression(new System.CodeDom.CodeThisReferenceExpression(), "Generate"));
            validate1.Statements.Add(cmr);
            c.Members.Add(validate1);

            // Validate (can be overridden from script)
            validate1 = new System.CodeDom.CodeMemberMethod();
            // Empty virtual hooks; the user class overrides them.
            validate1.Name = "Validate";
            validate1.Attributes = System.CodeDom.MemberAttributes.Public;
            c.Members.Add(validate1);

            // Generate (can be overridden from script)
            validate1 = new System.CodeDom.CodeMemberMethod();
            validate1.Name = "Generate";
            validate1.Attributes = System.CodeDom.MemberAttributes.Public;
            validate1.ReturnType = new System.CodeDom.CodeTypeReference(typeof(bool));
            // The default Generate returns false, so z is never set.
            validate1.Statements.Add(new System.CodeDom.CodeMethodReturnStatement(new System.CodeDom.CodePrimitiveExpression(false)));

            c.Members.Add(validate1);

            // Releases the array inputs of the script
            System.CodeDom.CodeMemberMethod dispose = new System.CodeDom.CodeMemberMethod();
            // DisposeInternal nulls only the value fields of array inputs. Scalar fields, outputs
            // and the VProperty fields keep their references.
            dispose.Name = "DisposeInternal";

            dispose.Attributes = System.CodeDom.MemberAttributes.Private;

            foreach (ScriptItem item in scriptItems)
            {
                ScriptPropertyItem it = item as ScriptPropertyItem;

                if (it != null && it.PropertyType.IsArray && it.IsInput)
                {
                    string fieldName = GetPrivateMemberFieldName(it.Name);

                    dispose.Statements.Add(
                            new System.CodeDom.CodeAssignStatement(
                                new System.CodeDom.CodeFieldReferenceExpression(new System.CodeDom.CodeThisReferenceExpression(), fieldName), new System.CodeDom.CodePrimitiveExpression(null)));
                }
            }

            c.Members.Add(dispose);
            #endregion

            // The provider is chosen from the same Language that decided how z is emitted, so the
            // emitted text and the compiler agree.
            CodeDomProvider provider = ScriptItem.GetProvider(Language);
            System.IO.StringWriter sw = new System.IO.StringWriter();
            System.CodeDom.Compiler.CodeGeneratorOptions options = new System.CodeDom.Compiler.CodeGeneratorOptions();
            // C bracing puts each brace on its own line.
            options.BracingStyle = "C";
            provider.GenerateCodeFromCompileUnit(compileUnit, sw, options);
   
            // Only text is returned. Compile passes this text, together with the user source, to
            // CompileAssemblyFromSource.
            s = sw.ToString();

            return s;
        }

        #endregion

        #region GenerateSourceTemplate

        /// <summary>
        /// Produces the starter source shown to the user. Its class name and base types must agree
        /// with SCRIPTCLASS and BASECLASS.
        /// </summary>
        string IScriptSource.GenerateSourceTemplate()
        {
            string s = null;

            System.CodeDom.CodeCompileUnit compileUnit = new System.CodeDom.CodeCompileUnit();

            System.CodeDom.CodeNamespace ns = new System.CodeDom.CodeNamespace();
            ns.Imports.Add(new System.CodeDom.CodeNamespaceImport("System"));
            ns.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Linq"));
            ns.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Collections"));
            ns.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Collections.Generic"));
            ns.Imports.Add(new System.CodeDom.CodeNamespaceImport("Zalrafen.Kernel"));

            compileUnit.Namespaces.Add(ns);

            // Script names ScriptBase as its base only by that name. The name resolves because
            // both classes are compiled into one assembly in the global namespace.
            System.CodeDom.CodeTypeDeclaration c = new System.CodeDom.CodeTypeDeclaration(SCRIPTCLASS);
            c.BaseTypes.Add(BASECLASS);

            // Required: ScriptResource.Dispose casts the instance to IDisposable.
            c.BaseTypes.Add(typeof(System.IDisposable));

            ns.Types.Add(c);

            // Private member fields
            System.CodeDom.CodeMemberField field = new System.CodeDom.CodeMemberField(typeof(bool), "changed");
            field.Attributes = System.CodeDom.MemberAttributes.Private;
            // The comment texts come from the Nodes resources and are split into one comment per
            // line by AddComment.
            AddComment(field.Comments, Nodes.Script_Comment_changed_field);
            c.Members.Add(field);

            // Constructor
            System.CodeDom.CodeConstructor cons = new System.CodeDom.CodeConstructor();
            cons.Attributes = System.CodeDom.MemberAttributes.Public;
            AddComment(cons.Comments, Nodes.Script_Comment_constructor);
            AddComment(cons.Statements, Nodes.Script_Comment_constructor_body);
            c.Members.Add(cons);


            // Dispose
            System.CodeDom.CodeMemberMethod dispose = new System.CodeDom.CodeMemberMethod();
            // ImplementationTypes makes the VB generator emit Implements IDisposable.Dispose. In
            // C#, the public Dispose matches the interface member directly.
            dispose.ImplementationTypes.Add(typeof(System.IDisposable));

            dispose.Name = "Dispose";
            dispose.Attributes = System.CodeDom.MemberAttributes.Public;
            AddComment(dispose.Comments, Nodes.Script_Comment_dispose);
            c.Members.Add(dispose);


            // Validate
            System.CodeDom.CodeMemberMethod validate = new System.CodeDom.CodeMemberMethod();
            validate.Name = "Validate";
            // Override pairs with the Validate emitted in ScriptBase. The body holds only the
            // resource comment lines.
            validate.Attributes = System.CodeDom.MemberAttributes.Public | System.CodeDom.MemberAttributes.Override;
            AddComment(validate.Comments, Nodes.Script_Comment_validate);
            AddComment(validate.Statements, Nodes.Script_Comment_validate_body);
            c.Members.Add(validate);

            // Generate
            System.CodeDom.CodeMemberMethod generate = new System.CodeDom.CodeMemberMethod();
            generate.Name = "Generate";
            generate.ReturnType = new System.CodeDom.CodeTypeReference(typeof(bool));
            generate.Attributes = System.CodeDom.MemberAttributes.Public | System.CodeDom.MemberAttributes.Override;
            AddComment(generate.Comments, Nodes.Script_Comment_generate);

            // Template pattern: Generate reports a change once, then clears the flag.
            System.CodeDom.CodeConditionStatement csChanged = new System.CodeDom.CodeConditionStatement(
                                    new System.CodeDom.CodeVariableReferenceExpression("changed"),
                                    new System.CodeDom.CodeStatement[]{
                                        new System.CodeDom.CodeAssignStatement(new System.CodeDom.CodeTypeReferenceExpression("changed"), new System.CodeDom.CodePrimitiveExpression(false)),
                                        new System.CodeDom.CodeMethodReturnStatement(new System.CodeDom.CodePrimitiveExpression(true))
                                    });

            // Emitted as: if (changed) { changed = false; return true; }. For example, user code
            // that sets changed to true makes the next Generate return true once, and the call
            // after that returns false.
            generate.Statements.Add(csChanged);

            // An empty snippet leaves a blank line where user code goes.
            generate.Statements.Add(
                new System.CodeDom.CodeSnippetStatement(""));


            generate.Statements.Add(new System.CodeDom.CodeMethodReturnStatement(new System.CodeDom.CodePrimitiveExpression(false)));


            c.Members.Add(generate);

            CodeDomProvider provider = ScriptItem.GetProvider(Language);
            System.IO.StringWriter sw = new System.IO.StringWriter();
            System.CodeDom.Compiler.CodeGeneratorOptions options = new System.CodeDom.Compiler.CodeGeneratorOptions();
            options.BracingStyle = "C";
            provider.GenerateCodeFromCompileUnit(compileUnit, sw, options);

            // Skip the generated header up to the first empty line
            System.IO.StringReader reader = new System.IO.StringReader(sw.ToString());
            // Lines are discarded up to and including the first empty line, which ends the
            // provider's generated header. The rest, starting with the using or Imports lines, is
            // the text shown to the user.
            do
            {
            } while (reader.ReadLine() != "");

            s = reader.ReadToEnd();

            return s;
        }

        [Localizable(false)]
        internal static void AddComment(System.CodeDom.CodeStatementCollection coll, string comment)
        {
            // One comment statement per line; CRLF is normalized first, so no stray carriage
            // returns are left.
            coll.AddRange(comment.Replace("\r\n", "\n").Split('\n').Select(s => new System.CodeDom.CodeCommentStatement(s)).ToArray());
        }

        [Localizable(false)]
        internal static void AddComment(System.CodeDom.CodeCommentStatementCollection coll, string comment)
        {
            // Uses the same split as the statement overload, but for member comments. For example,
            // "one\r\ntwo" becomes the comments "one" and "two", and a trailing newline adds one
            // empty comment line.
            coll.AddRange(comment.Replace("\r\n", "\n").Split('\n').Select(s => new System.CodeDom.CodeCommentStatement(s)).ToArray());
        }
        #endregion

        ScriptReference[] IScriptSource.References
        {
            get
            {
                // A new array is built on each call, so callers cannot change the stored list
                // through it.
                return references.ToArray();
            }
        }

        #region GetSource (optional legacy functionality to allow serialization of shows)

        /// <summary>
        /// PlainText returns the code; every other type returns the stored editor state.
        /// </summary>
        string IScriptSource.GetSource(ScriptSourceType sourceType, out bool isReadOnly)
        {
            isReadOnly = false;

            // The result is never read-only. For example, PlainText yields srcCode, and any other
            // ScriptSourceType yields srcState. Both can be null before the first Commit.
            if (sourceType == ScriptSourceType.PlainText)
                return srcCode;
            else
                return srcState;
        }

        #endregion

        /// <summary>
        /// Test compiles write to a file, which Compile deletes on success.
        /// </summary>
        CompilerResults IScriptSource.TestCompile(string sourceCode, ScriptReference[] references, ScriptItem[] scriptItems, UriManager uriManager)
        {
            // In test mode the assembly is built on disk and deleted again when it compiled with
            // no errors.
            return Compile(sourceCode, references, scriptItems, true, uriManager);
        }

        /// <summary>
        /// Applies an edited script: stores the source and references, then reconciles dynamic
        /// members with the items. Tagged items are renamed in place, untagged ones are created,
        /// and leftovers are disposed.
        /// </summary>
        void IScriptSource.Commit(string sourceCode, string stateSourceCode, ScriptReference[] references, ScriptItem[] scriptItems)
        {
            // Source, state and references are replaced first, and the dynamic members are
            // reconciled afterwards. Nothing is compiled here; the Invalidate at the end leaves
            // that to the next validation.
            srcCode = sourceCode;
            srcState = stateSourceCode;

            this.references.Clear();
            // A null references argument leaves the list empty, not filled with the defaults.
            if(references != null)
                this.references.AddRange(references);

            // Marks the owning scene as needing a save. Sites of other types get no flag.
            if (Site is VScene)
            {
                ((VScene)Site).NeedSave = true;
            }

            // Starts with every dynamic member as a candidate for removal; each one still matched
            // by an item is taken off the list.
            ArrayList remove = new ArrayList();

            foreach (PropertyDescriptor prop in Properties)
            {
                if (prop is VDynamicPropertyDescriptor)
                {
                    remove.Add(prop);
                }
            }

            foreach (VMethod m in Methods)
            {
                if (m is VDynamicMethod)
                {
                    remove.Add(m);
                }
            }

            foreach (VEvent ev in Events)
            {
                if (ev is VDynamicEvent)
                {
                    remove.Add(ev);
                }
            }

            foreach (ScriptItem item in scriptItems)
            {
                ScriptNamedItem ni = item as ScriptNamedItem;
                if (ni != null)
                {
                    if (ni.Tag != null)
                    {
                        if (ni.Tag is VDynamicPropertyDescriptor)
                        {
                            VDynamicPropertyDescriptor vp = (VDynamicPropertyDescriptor)ni.Tag;

                            // Property descriptors cannot be renamed, so a replacement sharing the
                            // same VProperty is put in at the same index.
                            if (ni.Name != vp.Name || ni.Category != vp.Category)
                            {
                                VDynamicPropertyDescriptor vp2 = new VDynamicPropertyDescriptor(
                                    ni.Name, ni.Category, vp.IsInput, vp.VProperty, vp.PropertyType);

                                // For example, with vp at index 3, vp2 is inserted at 4, and
                                // removing index 3 shifts vp2 to 3. The position in Properties is
                                // kept.
                                int i = Properties.IndexOf(vp);
                                Properties.Insert(i + 1, vp2);
                                Properties.RemoveAt(i);
                            }
                        }
                        else if (ni.Tag is VDynamicMethod)
                        {
                            ((VDynamicMethod)ni.Tag).Name = ni.Name;
                            ((VDynamicMethod)ni.Tag).Category = ni.Category;
                        }
                        else if (ni.Tag is VDynamicEvent)
                        {
                            ((VDynamicEvent)ni.Tag).Name = ni.Name;
                            ((VDynamicEvent)ni.Tag).Category = ni.Category;
                        }

                        // Taking the Tag off the removal list keeps that member alive. A Tag that
                        // is not in the list makes ArrayList.Remove do nothing.
                        remove.Remove(ni.Tag);
                    }
                    else if (ni is ScriptPropertyItem)
                    {
                        ScriptPropertyItem it = (ScriptPropertyItem)ni;

                        // Inputs get A|Z and outputs get z. For example, a new float input named
                        // Gain becomes a VSingle in A|Z starting at 0f.
                        bool isInput = it.IsInput;

                        // This if has no else, so float is checked separately; the double chain
                        // below does not match floats, so only one descriptor is added.
                        if (it.PropertyType == typeof(float))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VSingle((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, 0f), typeof(float)));
                        }

                        if (it.PropertyType == typeof(double))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VDouble((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, 0d), typeof(double)));
                        }
                        else if (it.PropertyType == typeof(int))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VInt32((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, 0), typeof(int)));
                        }
                        else if (it.PropertyType == typeof(bool))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VBoolean((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, false), typeof(bool)));
                        }
                        else if (it.PropertyType == typeof(string))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VString((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, null), typeof(string)));
                        }
                        else if (it.PropertyType == typeof(SlimDX.Matrix))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VMatrix((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, default(SlimDX.Matrix)), typeof(SlimDX.Matrix)));
                        }
                        else if (it.PropertyType == typeof(object))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VAnyObject((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, null), typeof(object)));
                        }
                        else if (it.PropertyType == typeof(IAnimationController))
                        {
                            // Animation starts with a null controller. The array kinds below start
                            // with zero-length arrays instead, so a new array input first reads as
                            // an empty clone. A type outside this list adds no descriptor.
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VController<IAnimationController>((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, null), typeof(IAnimationController)));
                        }

                        // Arrays
                        else if (it.PropertyType == typeof(float[]))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VArray<float>((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, new float[0]), typeof(float[])));
                        }
                        else if (it.PropertyType == typeof(double[]))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VArray<double>((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, new double[0]), typeof(double[])));
                        }
                        else if (it.PropertyType == typeof(int[]))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VArray<int>((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, new int[0]), typeof(int[])));
                        }
                        else if (it.PropertyType == typeof(byte[]))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VArray<byte>((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, new byte[0]), typeof(byte[])));
                        }
                        else if (it.PropertyType == typeof(bool[]))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VArray<bool>((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, new bool[0]), typeof(bool[])));
                        }
                        else if (it.PropertyType == typeof(string[]))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VArray<string>((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, new string[0]), typeof(string[])));
                        }
                        else if (it.PropertyType == typeof(SlimDX.Matrix[]))
                        {
                            // add to RootComponent if not found there
                            Properties.Add(new VDynamicPropertyDescriptor(
                                it.Name, it.Category, isInput, new VArray<SlimDX.Matrix>((isInput ? (BGroup.A | BGroup.Z) : BGroup.z), this, new SlimDX.Matrix[0]), typeof(SlimDX.Matrix[])));
                        }
                    }
                    else if (ni is ScriptMethodEventItem)
                    {
                        ScriptMethodEventItem md = (ScriptMethodEventItem)ni;
                        if (md.IsMethod)
                        {
                            // add to RootComponent if not found there
                            VDynamicMethod md2 = new VDynamicMethod(
                                BGroup.A, this);
                            // A new method is created in group A and a new event, below, in group
                            // z. Both are constructed with this component as owner and then named
                            // from the item.
                            md2.Name = md.Name;
                            md2.Category = md.Category;
                        }
                        else if (md.IsEvent)
                        {
                            // add to RootComponent if not found there
                            VDynamicEvent md2 = new VDynamicEvent(
                                BGroup.z, this);
                            md2.Name = md.Name;
                            md2.Category = md.Category;
                        }
                    }
                }
            }

            // Disposal happens after all new members are added, so a property that was moved or
            // replaced is never disposed.
            foreach (object n in remove)
            {
                // A descriptor has its VProperty disposed before it is taken out of Properties.
                // Methods and events are just disposed.
                if (n is VDynamicPropertyDescriptor)
                {
                    ((VDynamicPropertyDescriptor)n).VProperty.Dispose();
                    VComponent.SaveRemoveProperty(Properties, (VDynamicPropertyDescriptor)n);
                }
                else if (n is VDynamicMethod)
                {
                    ((IDisposable)n).Dispose();
                }
                else if (n is VDynamicEvent)
                {
                    ((IDisposable)n).Dispose();
                }
            }

            remove.Clear();

            // Create a new script! With this hint we want the
            // System to recompile the script - mainly due to a 
            // strange binding error that will remain in the
            // script if we don't recompile!
            Invalidate(BGroup.A | BGroup.G | BGroup.Z);
        }

        #region Compile
        /// <summary>
        /// Builds compiler parameters from the component options, resolves references by type,
        /// compiles, then loads local and project assemblies so they resolve at runtime. Returns
        /// null only when the provider is unavailable for J#.
        /// </summary>
        private CompilerResults Compile
            (
                string sourceCode, ScriptReference[] references, ScriptItem[] scriptItems,
                bool testMode, UriManager uriManager
            )
        {
            CodeDomProvider provider = ScriptItem.GetProvider(Language);

            CompilerParameters new_param = new CompilerParameters();

            // This local hides the compilerOptions field, which Compile leaves as it is. The
            // switches collected here go only into new_param.
            string compilerOptions = "";

            if (_debug)
            {
                new_param.IncludeDebugInformation = true;
                // Debug builds go to TEMP with files kept, so the debugger can load the symbols.
                new_param.GenerateInMemory = false;
                new_param.TempFiles = new System.CodeDom.Compiler.TempFileCollection(Environment.GetEnvironmentVariable("TEMP"));
                new_param.TempFiles.KeepFiles = true;
            }
            else
            {
                new_param.IncludeDebugInformation = false;
                // Test builds are written to disk, so they stay out of the host process.
                new_param.GenerateInMemory = !testMode;

                // For example, Optimized on and Debug off gives "/optimize+ ". The trailing space
                // separates it from the next switch.
                if (_Optimized.Value)
                {
                    compilerOptions += "/optimize+ ";
                }
            }

            // Only TargetPlatform.Current adds a /platform switch. Any other value leaves the
            // compiler's default platform.
            if (_Platform.Value == (int)TargetPlatform.Current)
            {
                // Matches the host process bitness, so the script loads into it.
                if (Zalrafen.License.LicInfo.OS.ProcessIs32)
                    compilerOptions += "/platform:x86 ";
                else
                    compilerOptions += "/platform:x64 ";
            }

            if (_UnsafeCode.Value)
            {
                compilerOptions += "/unsafe ";
            }

            new_param.GenerateExecutable = false;
            new_param.MainClass = "";
            new_param.CompilerOptions = compilerOptions;
            // Level 2 keeps warnings moderate; they are logged but never block loading.
            new_param.WarningLevel = 2;

            if (references != null)
            {
                // GAC references are resolved against the 4.0 framework assemblies.
                Version frameworkVersion = new Version(4, 0, 0, 0);

                for (int pos = 0; pos < references.Length; pos++)
                {
                    // Each kind resolves differently: GlobalAssembly by GAC lookup on the display
                    // name, ZalrafenAssembly through GetReferencePath, and local and project
                    // assemblies through the UriManager's local path.
                    switch (references[pos].Type)
                    {
                        case ScriptReferenceType.GlobalAssembly:
                            bool resolved = false;
                            try
                            {
                                System.Reflection.Assembly tempAssembly =
                                    GAC.GetAssemblyForReflection(references[pos].DisplayName, frameworkVersion);

                                // A null assembly or a null location is turned into an exception,
                                // so both failures go through the same catch and logging.
                                if ((tempAssembly != null) && (tempAssembly.Location != null))
                                {
                                    new_param.ReferencedAssemblies.Add(tempAssembly.Location);

                                    resolved = true;
                                }
                                else
                                {
                                    throw new FileNotFoundException(string.Format(SR.E20852, references[pos].DisplayName));
                                }
                            }
                            catch (Exception ex)
                            {
                                VLog.Error(this, string.Format(SR.E20853, references[pos].DisplayName), ex, VPopup.Never);
                            }

                            // A failure is logged twice, once with the exception and once without;
                            // compilation continues without that reference.
                            if (!resolved)
                                VLog.Error(this, string.Format(SR.E20853, references[pos].DisplayName), VPopup.Never);
                            break;

                        case ScriptReferenceType.ZalrafenAssembly:
                            new_param.ReferencedAssemblies.Add(references[pos].GetReferencePath());
                            break;

                        case ScriptReferenceType.LocalAssembly:
                            // references[pos].Name must be an absolute URI, because new Uri throws
                            // UriFormatException for one it cannot parse.
                            string localPath = uriManager.GetLocalFSPath(new Uri(references[pos].Name));
                            new_param.ReferencedAssemblies.Add(localPath);
                            break;

                        case ScriptReferenceType.ProjectAssembly:
                            string projPath = uriManager.GetLocalFSPath(new Uri(references[pos].Name));
                            new_param.ReferencedAssemblies.Add(projPath);
                            break;

                        default:
                            // A reference of an unknown kind is skipped with a warning, and
                            // compilation goes on without it.
                            VLog.Warning(this, string.Format("Unsupported reference type {0}", references[pos].Type), VPopup.Never);
                            break;
                    }
                }
            }

            try
            {
                // The generated ScriptBase and the user source are passed as two sources of one
                // assembly, which is how Script can derive from ScriptBase.
                CompilerResults res = provider.CompileAssemblyFromSource
                    (
                        new_param,
                        ((IScriptSource)this).GetBaseClassSourceCode(scriptItems),
                        sourceCode
                    );

                // Only clean test builds are deleted; a failed build leaves nothing worth keeping.
                if (testMode && res.Errors.Count == 0)
                {
                    try
                    {
                        // A failed delete is ignored, and the test assembly then stays on disk.
                        File.Delete(res.PathToAssembly);
                    }
                    catch { }
                }

                List<Exception> l = new List<Exception>();

                // Loads referenced local and project assemblies into the process. A name clash
                // with a different build is collected and thrown together, so the script is
                // rejected.
                foreach (ScriptReference reference in references)
                {
                    try
                    {
                        // ok stays true for global and Zalrafen references, which are not loaded
                        // by this loop.
                        bool ok = true;

                        if (reference.Type == ScriptReferenceType.LocalAssembly)
                        {
                            Uri tmp = new Uri(reference.Name);
                            string localPath = uriManager.GetLocalFSPath(tmp);

                            System.Reflection.Assembly asm = System.Reflection.Assembly.LoadFrom(localPath);
                            
                            ok = ScriptResource.RegisterLoadedAssembly(asm, tmp);
                        }
                        else if (reference.Type == ScriptReferenceType.ProjectAssembly)
                        {
                            Uri tmp = new Uri(reference.Name);

                            // Project assemblies are read through the renderer's UriManager, not
                            // the uriManager parameter. They are loaded from bytes with
                            // Assembly.Load, so no file handle is kept on them.
                            Stream data = VRenderer.INSTANCE.UriManager.GetReadStream(tmp);

                            // Reads the whole stream in one call, like the assembly resolver.
                            byte[] b = new byte[data.Length];
                            data.Read(b, 0, (int)data.Length);

                            System.Reflection.Assembly asm = System.Reflection.Assembly.Load(b);

                            ok = ScriptResource.RegisterLoadedAssembly(asm, tmp);
                        }

                        if (!ok)
                            throw new Exception(String.Format(SR.E20854, reference.FileName, reference.Name));
                    }
                    catch(Exception ex)
                    {
                        // Errors are collected instead of thrown one at a time, so every failing
                        // reference is logged before the aggregate exception is raised.
                        l.Add(ex);
                        VLog.Error(this, SR.E20855, ex, VPopup.Never);
                    }
                }

                // This check runs regardless of res. A compile with no errors is still rejected
                // when a reference failed to load or register.
                if (l.Count > 0)
                    throw new AggregateException(SR.E20856, l.ToArray());

                return res;
            }
            catch (InvalidOperationException ex)
            {
                // Only J# handles this exception, by logging and returning null. For every other
                // language the exception propagates to the caller.
                if (Language == ScriptLanguage.JSharp)
                {
                    VLog.Error(this, "Visual J# 2.0 SE not found. Please install from Microsoft http://www.microsoft.com/downloads/details.aspx?familyid=E9D87F37-2ADC-4C32-95B3-B5E3A21BAB2C",
                        VPopup.DesignOnly);
                }
                else throw ex;
            }
            return null;
        }

        #endregion
        #endregion
    }
    #endregion
}
