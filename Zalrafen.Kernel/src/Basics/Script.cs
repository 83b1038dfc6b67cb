/*
 * Compiles a script's plain-text source into an in-memory assembly, creates one instance of the
 * generated script class and wires it to the host Script through reflection. The instance then
 * receives validation, method invocations and disposal through the same resource. The constructor
 * fills private fields on the generated base type with the site, dynamic properties, methods and
 * events. It also caches the MethodInfo handles that ValidateComponent2 and InvokeUnnamedMethod
 * call later, and `ok` gates every later call. A static AssemblyResolve handler looks for
 * dependencies among loaded assemblies, then in a shared folder, then in a data-pool stream, and
 * records each one it loads by file name and module version id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Script;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Zalrafen.Utilities;

namespace Zalrafen.Basics
{
	public partial class Script
	{
		#region Class ScriptResource

		/// <summary>
		/// A cachable resource that holds everything we need
		/// to call a script instance.
		/// </summary>
		internal class ScriptResource : IDisposable
		{
			#region Variables

			Script script;
			ScriptItem[] scriptItems;

			System.Reflection.Assembly assembly;
			Type baseType;
			Type scriptType;
			object instance;
			/// <summary>
			/// Handle to the base type's ValidateComponent2(VRenderer, VDevice, BGroup); if it is
			/// not found, ok stays false.
			/// </summary>
			System.Reflection.MethodInfo validateComponent2;
			System.Reflection.MethodInfo disposeInternal;
			/// <summary>
			/// Set once by the constructor; it selects between two handling paths in
			/// ValidateComponent2 and InvokeUnnamedMethod.
			/// </summary>
			bool fixReValidationBug;
			/// <summary>
			/// True only after compilation succeeded and ValidateComponent2 was found; validation,
			/// method invocation and Dispose all return early while it is false.
			/// </summary>
			public bool ok = false;

			/// <summary>
			/// Plain-text source read in the constructor; when it is null, construction stops early
			/// and the resource stays inert.
			/// </summary>
			public string source;

            /// <summary>
            /// Keyed by the first comma-separated part of an assembly's full name followed by
            /// ".dll", and shared by every resource; entries are only ever added.
            /// </summary>
            internal static Dictionary<string, AssemblyID> LoadedCustomAssemblies = new Dictionary<string, AssemblyID>();
            #endregion

            #region Perf

            protected static PerfMon.Token PerfToken = new PerfMon.Token(SCRIPTCLASS, 4294926384u);

			#endregion

			#region Validation

			/// <summary>
			/// Reused for every call to avoid allocating, so concurrent calls on the same resource
			/// would overwrite each other's arguments.
			/// </summary>
			object[] validateComponent2Args = new object[3];
			/// <summary>
			/// Returns the groups reported by the script instance; when ok is false or the invoked
			/// method throws, the requested groups are returned unchanged.
			/// </summary>
			public BGroup ValidateComponent2(Script script, VRenderer renderer, VDevice device, BGroup groups)
			{
                if (ok)
                {
                    using (PerfToken.MeasureCpu)
                    {
                        try
                        {
                            validateComponent2Args[0] = renderer;
                            validateComponent2Args[1] = device;
                            validateComponent2Args[2] = groups;

                            // With the flag set, the call is forwarded directly and the z handling
                            // below is skipped.
                            if (fixReValidationBug)
                                return (BGroup)validateComponent2.Invoke(instance, validateComponent2Args);

                            // If a validate(A) has been requested we want to block the network group
                            // and it will be regenerated in the generate call after that.
                            if (groups == BGroup.A)
                            {
                                // z is cleared first so that __Is_z_Invalid afterwards reflects
                                // only invalidations raised during this call; if the script
                                // invalidated z while validating A, the result is A's outcome with
                                // z added.
                                script.__Remove_z_FromInvalideGroups();
                                BGroup ret = (BGroup)validateComponent2.Invoke(instance, validateComponent2Args);
                                if (script.__Is_z_Invalid())
                                    ret |= BGroup.z;
                                return ret;
                            }
                            return (BGroup)validateComponent2.Invoke(instance, validateComponent2Args);
                        }
                        catch (Exception ex)
                        {
                            if (VLog.Enabled)
                            {
                                // Reflection wraps exceptions thrown by the invoked method, so the
                                // inner exception is logged when there is one.
                                Exception e = ex;
                                if (ex.InnerException != null)
                                    e = ex.InnerException;

                                string msg = String.Format(SR.E20847, this.script.Name);

                                VLog.Error(this.script, msg, e, VPopup.Never);
                            }
                        }
                    }                    
                }
                return groups;
			}

			#endregion

			#region Invoke Events / Input
			object[] methodArgs = new object[2];
			/// <summary>
			/// Maps each VDynamicMethod to its On&lt;Name&gt;Invoked(object, EventArgs) method on
			/// the base type; it is filled only in the constructor, and a method without such a
			/// handler looks up as null and is ignored.
			/// </summary>
			Hashtable methods = new Hashtable();
			public void InvokeUnnamedMethod(VMethod method, Object sender, EventArgs e)
			{
				if (!ok)
					return;

				System.Reflection.MethodInfo h = (System.Reflection.MethodInfo)methods[method];

				if (h != null)
				{
					try
					{
						methodArgs[0] = sender;
						methodArgs[1] = e;

						object ret = h.Invoke(instance, methodArgs);

                        // With the flag set, only a true return invalidates group A; otherwise any
                        // bool return, true or false, does. A null or non-bool return never
                        // invalidates.
                        if (fixReValidationBug)
                        {
                            // If the script is forcing a new generation of the user
                            // methods, we should invalidate the scripts groups A.
                            if (ret != null && ret is bool && (bool)ret)
                                script.Invalidate(BGroup.A);
                        }
                        else
                        {
                            // If the script is forcing a new generation of the user
                            // methods, we should invalidate the scripts groups A.
                            if (ret != null && ret is bool)
                                script.Invalidate(BGroup.A);
                        }
					}
					catch (System.Reflection.TargetInvocationException ex)
					{
						if (VLog.Enabled)
						{
							// Dropping "Invoked" reports the handler by its user-facing name, so
							// OnClickInvoked appears as OnClick.
							string msg = String.Format(SR.E20848, h.Name.Replace("Invoked", ""), script.Name);

							VLog.Error(script, msg, ex, VPopup.Never);
						}
					}
					catch (Exception ex)
					{
						if (VLog.Enabled)
						{
							// Failures not raised inside the script method, such as an argument
							// mismatch, get a general message.
							VLog.Error(script, SR.E20849, ex, VPopup.Never);
						}
					}
				}
			}

			#endregion

			#region Create / Construct

            /// <summary>
            /// Compiles the resource.
            /// </summary>
            public ScriptResource(Script script, bool fixReValidationBug, UriManager uriManager)
			{
				// Throws before any state is set when scripts are disabled by the startup options.
				if (UserStartupOptions.NoScripts)
					throw new Exception(SR.E20851);

				this.script = script;
				
				bool isReadOnly;

				source = ((IScriptSource)script).GetSource(ScriptSourceType.PlainText, out isReadOnly);

                this.fixReValidationBug = fixReValidationBug;

				scriptItems = ((IScriptSource)script).ScriptItems;

				// A null source returns with ok still false, so the object exists but ignores all
				// calls.
				if (source == null)
					return;

				System.CodeDom.Compiler.CompilerResults res =
					script.Compile(source, script.references.ToArray(), scriptItems, false, uriManager);

				// Errors are stored on the script and each one is logged as a warning or an error;
				// only real errors abort construction below.
				script.Errors = res.Errors;

				if (script.Errors != null)
				{
					foreach (System.CodeDom.Compiler.CompilerError e in script.Errors)
					{
						if (e.IsWarning)
						{
							VLog.Warning(this.script, e.ToString(), VPopup.Never);
						}
						else
						{
							VLog.Error(this.script, e.ToString(), VPopup.Never);
						}
					}
				}

				if (script.Errors.HasErrors)
					throw new Exception(SR.E20850);

				assembly = res.CompiledAssembly;

				if (assembly != null)
				{
					// The generated class is found by the SCRIPTCLASS name. Every field named
					// below must exist on its base type, because GetField returns null for a
					// missing field and the SetValue call then throws.
					scriptType = assembly.GetType(SCRIPTCLASS);
					baseType = scriptType.BaseType;

					instance = Activator.CreateInstance(scriptType);

					baseType.GetField("_Site",
						System.Reflection.BindingFlags.Instance|
						System.Reflection.BindingFlags.NonPublic).SetValue(instance, this.script.Site);

					foreach (System.ComponentModel.PropertyDescriptor d in this.script.Properties)
					{
						VDynamicPropertyDescriptor vd = d as VDynamicPropertyDescriptor;

						if (vd != null)
						{
							// Each dynamic property's field is "_" plus the private member field
							// name, and it receives the VProperty object itself rather than its
							// value.
							baseType.GetField("_" + script.GetPrivateMemberFieldName(vd.Name),
								System.Reflection.BindingFlags.Instance |
								System.Reflection.BindingFlags.Public|
								System.Reflection.BindingFlags.NonPublic).SetValue(instance, vd.VProperty);

							// If we're assigning an animation, we're possibly serializing
							// and should make sure the Value doesn't get returned as a 
							// BoundAnimationController!
							ISetValue<IAnimationController> setValue = vd.VProperty as ISetValue<IAnimationController>;

							if (setValue != null)
							{
								// An existing ScriptedAnimationControl gives up its animation,
								// which moves to a new control bound to this script, so only one
								// control holds the animation.
								ScriptedAnimationControl oldControl = vd.VProperty.Value as ScriptedAnimationControl;
								IAnimation oldAnimation = (null != oldControl) ? oldControl.ControlledAnimation : null;
								if (oldControl != null)
									oldControl.ControlledAnimation = null;
								ScriptedAnimationControl newControl = new ScriptedAnimationControl(this.script, vd.VProperty);
								newControl.ControlledAnimation = oldAnimation;
								setValue.SetValue(newControl);
								newControl.ValidateControllerProperty();
							}
						}
					}

					foreach (VMethod m in this.script.Methods)
					{
						// Only dynamic methods get fields and handlers; other methods are left
						// untouched.
						if (m is VDynamicMethod)
						{
							baseType.GetField(script.GetPrivateMemberFieldName(m.Name),
								System.Reflection.BindingFlags.Instance |
								System.Reflection.BindingFlags.Public |
								System.Reflection.BindingFlags.NonPublic).SetValue(instance, m);

							// Ask for the On method without parameters
							System.Reflection.MethodInfo me = scriptType.GetMethod("On" + m.Name, new Type[0]);

							if (me != null)
							{
								baseType.GetField("_On" + m.Name,
									System.Reflection.BindingFlags.Instance |
									System.Reflection.BindingFlags.Public |
									System.Reflection.BindingFlags.NonPublic).SetValue(instance, me);
							}

							// Ask for On method with Parameters (attention namechange at end...)
							me = scriptType.GetMethod("On" + m.Name, new Type[] { typeof(int) });

							if (me != null)
							{
								baseType.GetField("_On" + m.Name + "__ARG",
									System.Reflection.BindingFlags.Instance |
									System.Reflection.BindingFlags.Public |
									System.Reflection.BindingFlags.NonPublic).SetValue(instance, me);
							}

							// The Invoked wrapper is looked up on the base type, not on the
							// generated class, and is recorded for InvokeUnnamedMethod.
							me = baseType.GetMethod(
								"On" + m.Name + "Invoked",
								System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                                null, new Type[] { typeof(object), typeof(EventArgs) }, null);

							if (me != null)
								methods.Add(m, me);
						}
					}

					foreach (VEvent e in this.script.Events)
					{
						if (e is VDynamicEvent)
						{
							baseType.GetField(script.GetPrivateMemberFieldName(e.Name),
								System.Reflection.BindingFlags.Instance |
								System.Reflection.BindingFlags.Public |
								System.Reflection.BindingFlags.NonPublic).SetValue(instance, e);
						}
					}

					// Found by exact signature; whether this method exists is the only condition
					// for setting ok.
					validateComponent2 = baseType.GetMethod(
						"ValidateComponent2",
						System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
						null, new Type[] { typeof(VRenderer), typeof(VDevice), typeof(BGroup) }, null);

                    try
                    {
                        // DisposeInternal is optional; if the lookup fails, the field stays null
                        // and Dispose skips it.
                        disposeInternal = baseType.GetMethod(
    						"DisposeInternal",
    						System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    }
                    catch
                    {
                    }
					if (null != validateComponent2)
						ok = true;
				}
			}

			/// <summary>
			/// Runs once, on first use of the class, so the handler is attached to the AppDomain
			/// only once.
			/// </summary>
			static ScriptResource()
			{
				// Hook up to resolve event to be able to resolve assemblies that were
				// loaded directly with Assembly.Load
				AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
			}

			/// <summary>
			/// Allows the script to resolve assemblies that were loaded
			/// directly with Assembly.Load
			/// </summary>
			static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
			{
				try
				{
					// Don't try to resolve resource assemblies
					// We need to do that to not expose our SR class
					if (args.Name.Contains(".resources"))
						return null;

					// Try to find already loaded assemblies with same
					// display name
					System.Reflection.Assembly res =
						AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);

					if (res != null)
					{
						return res;
					}

					// Try to find it in our /Shared folder (LocalApplicationCommon)
					string dll = args.Name.Split(',')[0] + ".dll".ToLower();

					// System.Drawing names are never resolved from the shared folder or the data
					// pool.
					if (dll.ToLowerInvariant().Contains("system.drawing"))
						return null;

					string filePath = System.IO.Path.Combine(IOConstants.LAC, dll);

					if (File.Exists(filePath))
					{
						// Loaded from disk and registered under the file URI.
						res = System.Reflection.Assembly.LoadFrom(filePath);

                        RegisterLoadedAssembly(res, new Uri(filePath));
                    }
					else
					{
						// As last resort try our datapool cache
						Uri fromCache =
							UriEx.FromDataPool(DataPoolEx.Intern, dll);

						Stream dllAssembly = VRenderer.INSTANCE.UriManager.GetReadStream(fromCache);

						if (dllAssembly != null)
						{
							// The whole stream is read into memory and loaded as raw bytes, then
							// registered under the data-pool URI.
							byte[] m = new byte[dllAssembly.Length];
							dllAssembly.Read(m, 0, (int)dllAssembly.Length);

							res = System.Reflection.Assembly.Load(m);

                            RegisterLoadedAssembly(res, fromCache);
                        }
					}

                    // Null when neither location has the file; any exception also returns null, so
                    // the runtime reports its own load failure.
                    return res;
				}
				catch (Exception)
				{
					return null;
				}
			}

            /// <summary>
            /// Returns true when the name is new, in which case an entry is added, or when it is
            /// already registered with the same module version id. Returns false when a different
            /// build under the same file name was registered first, and the existing entry is never
            /// replaced.
            /// </summary>
            internal static bool RegisterLoadedAssembly(System.Reflection.Assembly asm, Uri uri)
            {
                string FilePath = asm.FullName.Split(',')[0] + ".dll".ToLower();

                AssemblyID loadedAssembly = null;
                if (!LoadedCustomAssemblies.TryGetValue(FilePath, out loadedAssembly))
                {
                    LoadedCustomAssemblies.Add(
                        FilePath,
                        new ScriptResource.AssemblyID(
                             uri.ToString(), asm.Modules.FirstOrDefault().ModuleVersionId
                            ));

                    return true;
                }
                else
                {
                    if (loadedAssembly.ModuleID == asm.Modules.FirstOrDefault().ModuleVersionId)
                        return true;
                }
                return false;
            }

			#endregion

			#region Destruct
			/// <summary>
			/// Disposes the script.
			/// </summary>
			public void Dispose()
			{
				// Nothing was created unless ok is set, so there is nothing to dispose.
				if (!ok)
					return;

				try
				{
					try
					{
						// Errors from DisposeInternal are swallowed so that the instance's own
						// Dispose still runs. A failure there, including the cast, is only logged.
						if (disposeInternal != null)
							disposeInternal.Invoke(instance, null);
					}
					catch {	}
					((IDisposable)instance).Dispose();
				}
				catch (Exception e)
				{
					if (VLog.Enabled)
					{
						VLog.Error(script, "Script Dispose failed", e, VPopup.Never);
					}
				}
			}
            #endregion

            #region Nested
            /// <summary>
            /// Two ids are equal only when both the path and the module version id match; the hash
            /// combines the same two values.
            /// </summary>
            internal class AssemblyID
            {
                internal string FilePath { get; private set; }
                internal Guid ModuleID { get; private set; }

                internal AssemblyID(string filePath, Guid moduleID)
                {
                    // Blank or whitespace paths are rejected at construction.
                    if (string.IsNullOrWhiteSpace(filePath))
                        throw new ArgumentException("Invalid Assembly file path!");

                    FilePath = filePath;
                    ModuleID = moduleID;
                }

                public override int GetHashCode()
                {
                    return ModuleID.GetHashCode() + FilePath.GetHashCode();
                }

                public override bool Equals(object obj)
                {
                    AssemblyID otherId = obj as AssemblyID;
                    if (otherId == null)
                        return false;
                    return otherId.FilePath == FilePath &&
                        otherId.ModuleID == ModuleID;
                }
            }
            #endregion
        }
		#endregion

		#region Nested

		public enum TargetPlatform
		{
			/// <summary>
			/// Use AnyCPU as platform
			/// </summary>
			AnyCPU = 0,

			/// <summary>
			/// Use the build of the current operating system
			/// </summary>
			Current,
		}

		#endregion

        #region IUriLoader
        /// <summary>
        /// Returns an empty array for the optimization context and null when there are no
        /// project-assembly references; otherwise one URI per such reference, built from its Name.
        /// </summary>
        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {

            if (context == VModule.OptimizationContext)
                return new Uri[0];

            List<Uri> lstUri = new List<Uri>();
            foreach (ScriptReference scriptReference in references)
            {
                if (scriptReference.Type == ScriptReferenceType.ProjectAssembly)
                {
                    lstUri.Add(new Uri(scriptReference.Name));
                }
            }

            if (lstUri.Count == 0)
                return null;

            return lstUri.ToArray();
        }

        /// <summary>
        /// Always returns false whatever the arguments, so no URI is rewritten.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            return false;
        }

        /// <summary>
        /// Always reports Sender as the reason.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Sender;
        }
        #endregion
    }
}
