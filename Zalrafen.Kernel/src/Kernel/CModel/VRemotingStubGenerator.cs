/*
 * Builds a dynamic assembly with Reflection.Emit that holds three types: an interface with one
 * member per accepted external, a MarshalByRefObject base with unlimited remoting lifetime, and a
 * class that derives from that base and implements the interface. Generate also returns, by member
 * name, the message dispatchers that serve the remoting calls. These read or write property
 * externals, or pass method externals to the module's EnqueueCall. Filter decides which externals
 * take part, and Check runs the same filter only to count and report problems. The generated
 * method bodies do no work; the dispatchers do, and RESPONSE shapes their replies.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;

using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Metadata;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Remoting;
using System.Text.RegularExpressions;

namespace Zalrafen.Kernel.CModel
{
	#region VRemotingStubGenerator

	/// <summary>
	/// Provides Generation of Remoting-Stubs from VExternalCollection
	/// </summary>
	public class VRemotingStubGenerator
	{
		/// <summary>
		/// Generates an internal helper assembly whose types can later be used for remote invocation of the scene
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="externals">externals for which the stub-code shell be generated</param>
		/// <param name="dispatchers">generated export-dispatchers</param>
		/// <param name="dir">the directory in which the file shell be created</param>
		public Type Generate(VModule module, VExternalCollection externals, out Hashtable dispatchers, out Type interfaceType, string dir)
		{
			dispatchers = new Hashtable();

			// The module name becomes the assembly and file name with slashes and the extension
			// text removed, so "scenes/main.vzs" gives "scenesmain" and the file "scenesmain.dll".
			string moduleName = module.Name;
			moduleName = moduleName.Replace("/", "");
			moduleName = moduleName.Replace(".vzs", "");

			// No handler is passed, so externals that fail the checks are skipped without any
			// message; Check reports the reasons.
			Filtered filtered = Filter(externals, null);

			// Setup AssemblyBuilder			
			AssemblyName asmName = new AssemblyName();
			asmName.Version = new Version(1, 0, 0, 0);
			asmName.Name = moduleName;

			// RunAndSave lets the types be used at once and also written to dir; the Save at the
			// end happens only when dir is not null.
			AssemblyBuilder asmBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(
				asmName, AssemblyBuilderAccess.RunAndSave, dir);

			// Setup ModuleBuilder
			ModuleBuilder moduleBuilder = asmBuilder.DefineDynamicModule(moduleName + ".dll", moduleName + ".dll");

			// Setup TypeBuilder
			Hashtable interfaceMethods = new Hashtable();
			// ClassSemanticsMask has the same value as TypeAttributes.Interface, so together with
			// Abstract this defines an interface.
			TypeBuilder ifBuilder = moduleBuilder.DefineType("Zalrafen.Remote.ISimpleScene",
				TypeAttributes.Public | TypeAttributes.ClassSemanticsMask | TypeAttributes.Abstract);

			// First pass: interfaceType is null, so AddMember declares abstract members, records
			// each MethodBuilder in interfaceMethods by accessor or method name, and registers the
			// dispatchers. This pass must run before the class pass, which looks those builders
			// up.
			foreach (DictionaryEntry en in filtered.Names)
			{
				string name = (string)en.Key;
				VExternal ent = (VExternal)en.Value;
				// add members to type builder

				AddMember(ifBuilder, name, ent, dispatchers, null, interfaceMethods);
			}

			// The interface has to be created before the class that implements it is defined.
			interfaceType = ifBuilder.CreateType();

			TypeBuilder remoteObjectBuilder = moduleBuilder.DefineType("System.SimpleSceneBase",
				TypeAttributes.Public, typeof(MarshalByRefObject));

			//InitializeLifetimeService --> lifetime will never exceed
			MethodBuilder mbInitializeLifetimeService = remoteObjectBuilder.DefineMethod("InitializeLifetimeService", MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(object), new Type[] { });
			// The body only returns null; for a MarshalByRefObject, a null lease from
			// InitializeLifetimeService means the remoted object never expires by lease.
			ILGenerator generatorInitializeLifetimeService = mbInitializeLifetimeService.GetILGenerator();
			generatorInitializeLifetimeService.Emit(OpCodes.Ldnull);
			generatorInitializeLifetimeService.Emit(OpCodes.Ret);

			Type baseType = remoteObjectBuilder.CreateType();

			// The concrete class derives from the base created above and implements the interface.
			TypeBuilder typeBuilder = moduleBuilder.DefineType("Zalrafen.Remote.SimpleScene",
				TypeAttributes.Public, baseType, new Type[] { ifBuilder });

			// fill in methods

			typeBuilder.AddInterfaceImplementation(ifBuilder);

			// Second pass: with interfaceType set, AddMember gives each member a body that does
			// nothing and maps it onto the matching interface member; dispatchers and
			// interfaceMethods are only read here.
			foreach (DictionaryEntry en in filtered.Names)
			{
				string name = (string)en.Key;
				VExternal ent = (VExternal)en.Value;
				AddMember(typeBuilder, name, ent, dispatchers, interfaceType, interfaceMethods);
			}

			// Only this concrete type is returned; the interface goes to the caller through
			// interfaceType.
			Type t = typeBuilder.CreateType();
			if (dir != null) asmBuilder.Save(moduleName + ".dll");

			return t;
		}

		#region Private implementation
		/// <summary>
		/// Defines one external as members of typeBuilder: abstract slots when interfaceType is
		/// null, concrete stubs otherwise. A property gets a getter when it is input or output and
		/// a setter only when it is input, so an output-only property is read-only. Methods take no
		/// arguments and return nothing. Any other kind of external throws, though Filter lets only
		/// properties and methods through.
		/// </summary>
		private void AddMember(TypeBuilder typeBuilder, string extName, VExternal ext, Hashtable dispatchers, Type interfaceType, Hashtable interfaceMethods)
		{
			MethodAttributes ma;
			if (interfaceType != null)
				ma = MethodAttributes.Public | MethodAttributes.Virtual;
			else
				ma = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Abstract;

			if (ext is VExternalProperty)
			{
				// define property
				PropertyBuilder pb = typeBuilder.DefineProperty(extName, PropertyAttributes.None, ext.DataType, null);
				if (ext.IsOutput || ext.IsInput)
				{

					// The get_ prefix gives the key that the interface pass and the class pass
					// share in interfaceMethods, and that names the dispatcher.
					string getName = "get_" + extName;

					MethodBuilder mb = typeBuilder.DefineMethod(getName, ma, ext.DataType, new Type[] { });
					pb.SetGetMethod(mb);

					if (interfaceType != null)
					{
						ILGenerator ilgen = mb.GetILGenerator();
						ilgen.Emit(OpCodes.Ldnull);
						ilgen.Emit(OpCodes.Ret);

						typeBuilder.DefineMethodOverride(mb, (MethodInfo)interfaceMethods[getName]);
					}
					else
					{
						interfaceMethods[getName] = mb;
						// writer false: this dispatcher answers with the property's current value.
						dispatchers.Add(getName, new PDisp(getName, (VExternalProperty)ext, false));
					}
				}
				if (ext.IsInput)
				{
					string setName = "set_" + extName;
					MethodBuilder mb = typeBuilder.DefineMethod(setName, ma, null, new Type[] { ext.DataType });
					pb.SetSetMethod(mb);

					if (interfaceType != null)
					{
						ILGenerator ilgen = mb.GetILGenerator();
						ilgen.Emit(OpCodes.Ret);

						typeBuilder.DefineMethodOverride(mb, (MethodInfo)interfaceMethods[setName]);
					}
					else
					{
						interfaceMethods[setName] = mb;
						// writer true: this dispatcher stores the first argument of the call.
						dispatchers.Add(setName, new PDisp(setName, (VExternalProperty)ext, true));
					}
				}
			}
			else if (ext is VExternalMethod)
			{
				string methodName = extName;
				MethodBuilder mb = typeBuilder.DefineMethod(methodName, ma, null, null);
				if (interfaceType != null)
				{
					ILGenerator ilgen = mb.GetILGenerator();
					ilgen.Emit(OpCodes.Ret);

					typeBuilder.DefineMethodOverride(mb, (MethodInfo)interfaceMethods[methodName]);
				}
				else
				{
					interfaceMethods[methodName] = mb;
					// Hashtable.Add throws on a key that is already present; Filter's
					// duplicate-name check keeps the external names distinct.
					dispatchers.Add(extName, new MDisp(methodName, (VExternalMethod)ext));
				}
			}
			else
				throw new Exception(string.Format("unable to add member for {0}", ext));
		}


		#region Dispatcher for External-Types
		/// <summary>
		/// Serves the get_ and set_ calls of one property external; writer picks the direction.
		/// </summary>
		private class PDisp : IVMessageDispatcher
		{
			private VExternalProperty ext;
			private string name;
			private bool writer;

			public PDisp(string name, VExternalProperty ext, bool writer)
			{
				this.name = name;
				this.ext = ext;
				this.writer = writer;
			}

			#region IVMessageDispatcher Member

			public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, System.IO.Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out System.IO.Stream responseStream)
			{
				object response = null;
				if (writer)
				{
					// The setter's single argument is the new value; the reply then carries a null
					// return value.
					ext.SetValue(((IMethodCallMessage)requestMsg).Args[0]);
				}
				else
				{
					response = ext.GetValue();
				}

				responseMsg = new RESPONSE((IMethodCallMessage)requestMsg, response);
				responseHeaders = null;
				responseStream = null;

				return ServerProcessing.Complete;
			}
			#endregion
		}

		private class MDisp : IVMessageDispatcher
		{
			private VExternalMethod ext;
			private string name;

			public MDisp(string name, VExternalMethod ext)
			{
				this.name = name;
				this.ext = ext;
			}
			#region IVMessageDispatcher Member

			/// <summary>
			/// The method is not run here. It is handed to the owning VModule's EnqueueCall with
			/// this dispatcher as sender, and the reply, with a null return value, is built right
			/// away.
			/// </summary>
			public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, System.IO.Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out System.IO.Stream responseStream)
			{
				((VModule)ext.Component.Site).EnqueueCall(ext.Method, this, EventArgs.Empty, 0);
				responseMsg = new RESPONSE((IMethodCallMessage)requestMsg, null);
				responseHeaders = null;
				responseStream = null;

				return ServerProcessing.Complete;
			}

			#endregion
		}
		#endregion
		#endregion

		#region Checker / Filter
		/// <summary>
		/// Wraps the caller's handler so that Check can count errors and warnings while still
		/// passing every message on; the constructor hands out the wrapping delegate through
		/// mapHandler.
		/// </summary>
		class VStubErrorHandlerMapper
		{
			public int CountErrors;
			public int CountWarnings;

			private VStubErrorHandler errHandler;

			public VStubErrorHandlerMapper(VStubErrorHandler errHandler, out VStubErrorHandler mapHandler)
			{
				this.errHandler = errHandler;
				mapHandler = new VStubErrorHandler(MapErrors);
			}

			private void MapErrors(object sender, VStubErrorEventArgs e)
			{
				// Info messages are counted in neither total.
				if (e.Error) CountErrors++;
				else if (e.Warning) CountWarnings++;

				if (errHandler != null) errHandler(sender, e);
			}
		}

		/// <summary>
		/// checks the given externals for stub-generation
		/// </summary>
		/// <param name="externals">to check</param>
		/// <param name="errHandler">handler to use possible error-messages from check</param>
		/// <param name="errors">number of errors</param>
		/// <param name="warnings">number of warnings</param>
		/// <returns>true if no errors and no warnings occured</returns>
		public bool Check(VExternalCollection externals, VStubErrorHandler errHandler, out int errors, out int warnings)
		{
			// Runs the same Filter as Generate, but only for its messages, and drops the filtered
			// result. If a handler sets Cancel, Filter throws and the exception leaves Check.
			VStubErrorHandler mapHndl;
			VStubErrorHandlerMapper mapper = new VStubErrorHandlerMapper(errHandler, out mapHndl);

			Filter(externals, mapHndl);
			errors = mapper.CountErrors;
			warnings = mapper.CountWarnings;
			return mapper.CountErrors == 0 && mapper.CountWarnings == 0;
		}

		/// <summary>
		/// Accepts ASCII letters, digits and underscores, not starting with a digit, ignoring case:
		/// "Speed_2" passes, while "2Speed" and "motor-speed" fail.
		/// </summary>
		static readonly Regex Net_Name_RegEx = new Regex(@"^[A-Z_][A-Z0-9_]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		class Filtered
		{
			public VExternalCollection Externals;
			public Hashtable Names;

			public Filtered(VExternalCollection Externals, Hashtable Names)
			{
				this.Externals = Externals;
				this.Names = Names;
			}
		}

		/// <summary>
		/// Returns the accepted externals both as a collection and keyed by name. The type is
		/// checked before the name, so an external with an unsupported type gets only the type
		/// warning. Names are compared ignoring case and the first one wins: given "Speed" and then
		/// "speed", the second is reported as a duplicate and dropped. Each accepted external is
		/// reported at Info level.
		/// </summary>
		private Filtered Filter(VExternalCollection externals, VStubErrorHandler errHandler)
		{
			VExternalCollection coll = new VExternalCollection(null);
			Hashtable names = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

			foreach (VExternal ext in externals)
			{
				if (!CheckType(ext, errHandler)) continue;
				if (!CheckName(ext.Name, errHandler)) continue;

				if (names.ContainsKey(ext.Name))
				{
					Error(errHandler, string.Format("duplicate name {0} in component {1} (case insensitive)", ext.Name, ext.Owner));
					continue;
				}

				names[ext.Name] = ext;

				Info(errHandler, ext.ToString());
				coll.Add(ext);
			}

			return new Filtered(coll, names);
		}

		private bool CheckName(string name, VStubErrorHandler errHandler)
		{
			if (name == null)
			{
				Error(errHandler, "external has no name");
				return false;
			}
			if (!Net_Name_RegEx.IsMatch(name))
			{
				Error(errHandler, string.Format("Invalid Name: {0}", name));
				return false;
			}
			return true;
		}
		private bool CheckType(VExternal ext, VStubErrorHandler errHandler)
		{
			if (ext is VExternalProperty)
				return CheckPropertyType((VExternalProperty)ext, errHandler);

			if (ext is VExternalMethod)
				return true;

			if (ext is VExternalEvent)
			{
				Warning(errHandler, "events currently not support in remoting");
				return false;
			}

			Warning(errHandler, string.Format("unsupported external: {0}", ext.GetType().Name));
			return false;
		}

		/// <summary>
		/// These are compared by exact Type equality, so decimal, char, DateTime, enums and
		/// nullable forms are all rejected.
		/// </summary>
		static Type[] validTypes = new Type[] { 
			typeof(bool), typeof(float), typeof(double), typeof(string),
			typeof(sbyte), typeof(byte), typeof(short), typeof(ushort),
			typeof(int), typeof(uint), typeof(long), typeof(ulong),
			};

		private bool CheckPropertyType(VExternalProperty ext, VStubErrorHandler errHandler)
		{
			if (Array.IndexOf(validTypes, ext.DataType) >= 0) return true;
			Warning(errHandler, string.Format("unsupported PropertyType for remoting: {0}", ext.DataType.FullName));
			return false;
		}

		private void Info(VStubErrorHandler errHandler, string message)
		{
			Message(errHandler, message, VStubErrorLevel.Info);
		}
		private void Warning(VStubErrorHandler errHandler, string message)
		{
			Message(errHandler, message, VStubErrorLevel.Warning);
		}
		private void Error(VStubErrorHandler errHandler, string message)
		{
			Message(errHandler, message, VStubErrorLevel.Error);
		}

		/// <summary>
		/// Without a handler, messages are dropped. A handler that sets Cancel on the event aborts
		/// the whole filter run with an exception.
		/// </summary>
		private void Message(VStubErrorHandler errHandler, string message, VStubErrorLevel level)
		{
			if (errHandler != null)
			{
				VStubErrorEventArgs e = new VStubErrorEventArgs(message, level);
				errHandler(this, e);
				if (e.Cancel) throw new Exception("Cancelled");
			}
		}
		#endregion

		#region RESPONSE
		/// <summary>
		/// A minimal return message for a dispatched call. It copies the call's identity (method,
		/// type name, URI, signature) and the return value. It reports no arguments, no out
		/// arguments, no exception and no call context.
		/// </summary>
		class RESPONSE : IMethodReturnMessage
		{
			object returnValue;
			string uri;
			MethodBase methodBase;
			string methodName;
			string typeName;
			object methodSignature;

			public RESPONSE(IMethodCallMessage msg, object returnValue)
			{
				methodBase = msg.MethodBase;
				methodName = msg.MethodName;
				typeName = msg.TypeName;
				uri = msg.Uri;
				methodSignature = msg.MethodSignature;
				this.returnValue = returnValue;
			}
			#region IMethodReturnMessage Member

			public object ReturnValue
			{
				get { return returnValue; }
			}

			#endregion

			#region IMethodMessage Member
			public int OutArgCount
			{
				get { return 0; }
			}

			public string GetOutArgName(int index)
			{
				return null;
			}

			public object[] OutArgs
			{
				get { return null; }
			}

			public object GetOutArg(int argNum)
			{
				return null;
			}

			#endregion

			#region IMethodReturnMessage Member


			public Exception Exception
			{
				get { return null; }
			}

			#endregion

			#region IMethodMessage Member

			public object[] Args
			{
				get
				{
					return null;
				}
			}

			public object GetArg(int argNum)
			{
				return null;
			}

			public string Uri
			{
				get { return uri; }
			}

			public MethodBase MethodBase
			{
				get { return methodBase; }
			}

			public string MethodName
			{
				get { return methodName; }
			}

			public bool HasVarArgs
			{
				get { return false; }
			}

			public System.Runtime.Remoting.Messaging.LogicalCallContext LogicalCallContext
			{
				get { return null; }
			}

			public int ArgCount
			{
				get { return 0; }
			}

			public string TypeName
			{
				get { return typeName; }
			}

			public string GetArgName(int index)
			{
				return null;
			}

			public object MethodSignature
			{
				get { return methodSignature; }
			}

			#endregion

			#region IMethodReturnMessage Member
			public System.Collections.IDictionary Properties
			{
				get { return null; }
			}
			#endregion
		}
		#endregion
	}
	#endregion

	/// <summary> Serves the remoting calls of one member of a generated stub (the dispatchers that Generate hands out, by member name). </summary>
	public interface IVMessageDispatcher
	{
		/// <summary>
		/// The implementations in this file fill all three out values, with null headers and
		/// stream, and return Complete.
		/// </summary>
		ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, System.IO.Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out System.IO.Stream responseStream);
	}
}
