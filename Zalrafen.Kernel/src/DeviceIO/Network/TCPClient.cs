/*
 * Models a network component that sends text messages to a TCP server. Each message is a pair: a
 * dynamic string property named Out plus a suffix, and a dynamic method named Send plus the same
 * suffix, kept in the pairs table under that suffix. Invoking a Send method HTML-decodes the
 * paired string, appends the chosen end-of-text terminator, encodes it and queues the bytes on a
 * VResTcpClient resource, whose worker thread later reports back through the Succeeded or Failed
 * event. The resource and the terminator and encoding copies are refreshed only in
 * ValidateComponent2, so server setting changes apply once the matching group has been validated.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using static Zalrafen.Kernel.Tools.PerfMon;
using Token = Zalrafen.Kernel.Tools.PerfMon.Token;
using System.Web;

namespace Zalrafen.DeviceIO.Network
{
	using Nodes = Zalrafen.Kernel.MetaData.Nodes;
	[MetaData]
	public class TcpClient : NetworkBase, ICustomModel3, IManagedCategories, IDoNotOptimize
    {
        #region Members

        /// <summary>
        /// Fired from the resource's send thread through RaiseSuccessEvent and RaiseFailedEvent
        /// after each queued message has been written or has failed; both belong to group z and the
        /// Sending category.
        /// </summary>
        VStaticEvent _Succeeded;
		VStaticEvent _Failed;

		/// <summary>
		/// Address and port live in group A, the group ValidateComponent2 checks before requesting
		/// the resource for this endpoint.
		/// </summary>
		VString _ServerAddress;
		VInt32 _ServerPort;
		/// <summary>
		/// Terminator and encoding are stored as ints in group B and cast to their enums by the
		/// properties; ValidateComponent2 copies them into etx and enc.
		/// </summary>
		VInt32 _ServerEndOfText;
        VInt32 _ServerEncoding;


		/// <summary>
		/// Group A covers the endpoint, B covers terminator and encoding, and C covers the dynamic
		/// message strings and Send methods.
		/// </summary>
		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.B | BGroup.C; }
		}


		/// <summary>
		/// Stays null until group A has been validated; while it is null, Send invocations are
		/// dropped without a log entry or event.
		/// </summary>
		VResTcpClient resTcpClient; // Runtime Value
        /// <summary>
        /// Working copies read at send time; they start as the zero value of each enum and are
        /// replaced only when group B is validated.
        /// </summary>
        NetworkETX etx = new NetworkETX();
        NetworkEncoding enc = new NetworkEncoding();

        #endregion

        #region Construction

        /// <summary>
        /// Defaults are port 80, LF terminator and ASCII encoding, and one message named 1 is
        /// created whose Out1 string holds Message, so a new component starts with one usable
        /// message.
        /// </summary>
        public TcpClient(VSite site, string name)
			: base(site, name)
		{
			_ServerAddress	= new VString(BGroup.A, this, null);
			_ServerPort		= new VInt32(BGroup.A, this, 80);
			_ServerEndOfText= new VInt32(BGroup.B, this, (int)NetworkETX.LF);
            _ServerEncoding = new VInt32(BGroup.B, this, (int)NetworkEncoding.ASCII);

            _Succeeded = new VStaticEvent(BGroup.z, this, "Succeeded", "Sending");
            _Failed = new VStaticEvent(BGroup.z, this, "Failed", "Sending");

			pairs = new Hashtable();

			// Initial Methods

			var x = new ITEM("");
			VDynamicMethod methodSend;
			VString vString;
			x.Add(this,"1", ((ICustomModel)this).DefaultCategory,out methodSend, out vString);
			vString.SetValue("Message");

        }

        #endregion

        #region Server Properties

        [VBindable]
		[VCategory("Server")]
        [Sort(1)]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[TextEditor(VTextType.PlainSingleLine, false)]
		[DefaultValue(null)]
		public string ServerAddress 
		{ 
			get { return _ServerAddress.Value; }
			set { 
				_ServerAddress.SetValue(value); 
			}
		}

		[VBindable]
		[VCategory("Server")]
        [Sort(2)]
        [DefaultValue(80)]
        public int ServerPort
		{ 
			get { return _ServerPort.Value; }
			set { _ServerPort.SetValue(value); }
		}

		[VBindable]
		[VCategory("Server")]
        [Sort(3)]
        [DefaultValue(NetworkETX.LF)]
        public NetworkETX ServerEndOfText
		{
            get { return (NetworkETX)_ServerEndOfText.Value; }
            set { _ServerEndOfText.SetValue((int)value); }
        }

        [VBindable]
        [VCategory("Server")]
        [Sort(4)]
        [DefaultValue(NetworkEncoding.ASCII)]
        public NetworkEncoding ServerEncoding
        {
            get { return (NetworkEncoding)_ServerEncoding.Value; }
            set { _ServerEncoding.SetValue((int)value); }
        }
        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The write order must match Deserialize exactly: version, the four settings, the two
			// events, then one tag per dynamic property ended by a null.
			serializer.WriteVersion(2);

			serializer.Write(_ServerAddress);
			serializer.Write(_ServerPort);

			serializer.Write(_ServerEndOfText);
			serializer.Write(_ServerEncoding);

			serializer.Write(_Succeeded);
			serializer.Write(_Failed);

			// Only dynamic descriptors, the Out strings, are written here; the methods are not, so
			// OnDeserialization rebuilds the pairs from whatever methods exist after loading.
			foreach (PropertyDescriptor pd in Properties)
			{
				VDynamicPropertyDescriptor vdpd = pd as VDynamicPropertyDescriptor;
				if (vdpd != null)
					serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vdpd));

			}

			// The null marks the end of the variable-length tag list for the read loop in
			// Deserialize.
			serializer.WriteNull();
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(2);

			_ServerAddress  = (VString)deserializer.ReadObject();
			_ServerPort     = (VInt32)deserializer.ReadObject();

			_ServerEndOfText= (VInt32)deserializer.ReadObject();
			_ServerEncoding = (VInt32)deserializer.ReadObject();

			_Succeeded      = (VStaticEvent)deserializer.ReadObject();
			_Failed         = (VStaticEvent)deserializer.ReadObject();

			// Dynamic Properties

			// Remember them until all deserializing is done because they 
			// are linked to our VStrings
			var dynProps = new ArrayList();
			object Data;
			// Reads tags until the null terminator; they are handed over as late data under the
			// key CM and turned into descriptors in OnDeserialization.
			while ((Data = deserializer.ReadObject()) != null)
				dynProps.Add (Data);
			deserializer.AddLateData(this, "CM", dynProps);
		}


		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
            // Each tag becomes a descriptor with the same editor attributes that ITEM.Add
            // attaches, so loaded messages are edited like newly added ones.
            if (((IDeserializer)sender).TryGetLateData(this, "CM", out ArrayList User))
            {
                foreach (VDynamicPropertyDescriptor.SerialisationTag TAG in User)
                {
                    VDynamicPropertyDescriptor PD = TAG.Create();
                    PD.AddAttribute(attr1, attr2);
                    Properties.Add(PD);
                }
            }

            // Init Pairs list
            pairs = new Hashtable();
            foreach (var m in Methods)
				if (m is VDynamicMethod)
					if (m.Name.StartsWith("Send"))
					{
						string name = m.Name.Substring(4);
						VDynamicPropertyDescriptor pd = Properties["Out" + name] as VDynamicPropertyDescriptor;
						if (pd != null)
						{
							AddPair(new Pair(name, (VString)pd.VProperty, (VDynamicMethod)m));
						}
					}


        }

		#endregion

        protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
		{
			// Asks the resource manager for the client for the current address and port, passing
			// the existing resource so the generator can reconfigure it instead of building
			// another.
			if ((groups & BGroup.A) != 0)
				resTcpClient = (VResTcpClient)renderer.ResourceManager.GetResource(this,
				  resTcpClient, VResTcpClient.RG.SINGLETON,
                  new VResTcpClient.PS(_ServerAddress.Value, _ServerPort.Value));

            if ((groups & BGroup.B) != 0)
            {
                etx = ServerEndOfText;
                enc = ServerEncoding;
            }

            return base.ValidateComponent2(renderer, device, groups);
		}

        [Localizable(false)]
        public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e)
		{
			// Only dynamic methods whose names start with Send are handled here; every other
			// method goes to the base class.
			if (method is VDynamicMethod)
				if (method.Name.StartsWith("Send"))
				{
					// The suffix after Send is the pairs key, e.g. Send1 gives 1.
					string name = method.Name.Substring(4);
					Pair p = pairs[name] as Pair;
					// A missing pair or a missing resource ends the call silently, without calling
					// the base class and without a Failed event.
					if (p!=null)
						if (resTcpClient != null)
						{
							try
							{
								// A null message is treated as empty, so only the terminator bytes
								// are sent.
								string v = p.vString.Value;
								if (v == null)
									v = "";

                                // HtmlDecode object message
                                v = HttpUtility.HtmlDecode(v);

                                // Decoding happens before the terminator is appended. Example:
                                // a&amp;b with CRLF becomes a&b followed by CR LF, which ASCII
                                // encodes to 5 bytes; the default branch appends nothing.
                                switch (etx)
								{
									default:	break;
									case NetworkETX.Zero:	v += "\x00";	break;
									case NetworkETX.LF:		v += "\x0A";	break;
									case NetworkETX.CR:		v += "\x0D";	break;
									case NetworkETX.CRLF:	v += "\x0D\x0A";	break;
								}

                                byte[] temp;

                                switch(enc)
                                {
                                    // Any encoding value not listed falls back to ASCII, which
                                    // replaces characters above 127 with a question mark.
                                    default:
                                    case NetworkEncoding.ASCII:
                                        temp = Encoding.ASCII.GetBytes(v);
                                        break;
                                    case NetworkEncoding.Unicode:
                                        temp = Encoding.Unicode.GetBytes(v);
                                        break;
                                    case NetworkEncoding.BigEndianUnicode:
                                        temp = Encoding.BigEndianUnicode.GetBytes(v);
                                        break;
                                    case NetworkEncoding.UTF7:
                                        temp = Encoding.UTF7.GetBytes(v);
                                        break;
                                    case NetworkEncoding.UTF8:
                                        temp = Encoding.UTF8.GetBytes(v);
                                        break;
                                }

                                // Only queues the bytes; the outcome is reported later by the
                                // events, and the method name travels along for logging.
                                resTcpClient.EnqueueSend(this, temp, method.Name);

								return;
							}
							catch (Exception ex)
							{
								// Errors while building the message are only logged; no Failed
								// event fires for them.
								VLog.Error(this, SR.E21117, ex);
							}
						}
					return;
				}

			base.InvokeUnnamedMethod(method, sender, e);
		}

		/// <summary>
		/// Called from the resource's worker thread once a queued message has been written or has
		/// failed.
		/// </summary>
		internal void RaiseSuccessEvent()
		{
			_Succeeded.EnqueueFire(EventArgs.Empty);
		}
		internal void RaiseFailedEvent()
		{
			_Failed.EnqueueFire(EventArgs.Empty);
		}


		#region ICustomModel Members

		CustomModelTypes ICustomModel.CanAdd
		{
			get { return CustomModelTypes.Method; }
		}

		/// <summary>
		/// Deleting is offered as soon as any dynamic method exists; the loop stops at the first
		/// one found.
		/// </summary>
		CustomModelTypes ICustomModel.CanDelete
		{
			get 
			{ 
				CustomModelTypes t = CustomModelTypes.None;
				
				foreach (var m in Methods)
					if (m is VDynamicMethod)
					{
						t |= CustomModelTypes.Method;
						break;
					}

				return t;
			}
		}
		/// <summary>
		/// Returns one wrapper ITEM per pair, in Hashtable order, which is unspecified.
		/// </summary>
		object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
		{
			var ret = new ArrayList();

			if ((forType & CustomModelTypes.Method) != 0)
			{
				foreach (Pair pair in pairs.Values)
					ret.Add(new ITEM(pair));
			}

			return ret.ToArray();
		}

		/// <summary>
		/// Offers a single add template titled Send; any type without the Method flag gets null.
		/// </summary>
		object[] ICustomModel.GetAddItems(CustomModelTypes forType)
		{
			if (forType.HasFlag(CustomModelTypes.Method))
				return new object[] { new ITEM("Send") };

			return null;
		}

        string ICustomModel.DefaultCategory
        {
            get { return "Messages"; }
        }

		/// <summary>
		/// Only ITEM instances are accepted; the new Out string is returned as newInput while
		/// newOutput stays null.
		/// </summary>
		bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
		{
			newInput = null;
			newOutput = null;

			ITEM modelItem = item as ITEM;
			if (modelItem != null)
			{
				if (name == null)
				{
					// Without a name, a unique member name is built from Send plus the item title,
					// and its first four characters are stripped to leave the suffix.
					name = CustomModelHelper.GetUniqueMemberName(this, "Send" + item.ToString()).Substring(4);
				}

				VDynamicMethod m;
                VString s;
                if (modelItem.Add(this,name,cat,out m, out s))
				{
					newInput = s;
					return true;
				}
			}

			return false;
		}

		bool ICustomModel.DeleteItem(object item)
		{
			ITEM modelItem = item as ITEM;
			if (modelItem != null)
			{
				return modelItem.Delete(this);
			}

			return false;
		}

		#endregion

		#region ICustomModel3 Members

		string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
		{
			// Reports Inputs as the add type together with the localized add label.
			addTypes = CustomModelTypes.Inputs;

			return Nodes.TcpClient_CustomModel_AddLabel;
		}

		// GET Current Item by corresponding method or propertydescriptor
		object ICustomModel3.GetItem(IMember m)
		{
			// Builds the item list anew and returns the one whose pair owns m, either as its Send
			// method or as its Out string; null if none matches.
			if (m != null)
			{
				foreach (var i in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All))
				{
					if (i is ITEM && (((ITEM)i).pair.vMethod == m)
					||	i is ITEM && (((ITEM)i).pair.vString == m))
						return i;
				}
			}

			return null;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Links a message suffix with its Out string and Send method; because the pairs table is
		/// keyed by Name, a rename has to re-key the table.
		/// </summary>
		class Pair : IDisposable
		{
			private string name;
			public string Name { get { return name; } }
			public VString vString;
			public VDynamicMethod vMethod;

			public Pair(string name, VString vString, VDynamicMethod vMethod)
			{
				this.name = name;
				this.vString = vString;
				this.vMethod = vMethod;
			}

			/// <summary>
			/// Removes the Out descriptor from the owner's properties before disposing the string,
			/// and nulls both references so a second call does nothing.
			/// </summary>
			public void Dispose()
			{
				if (vString != null)
				{
					VComponent.SaveRemoveProperty(vString.Owner.Properties, vString.PropertyDescriptor);
					vString.Dispose();
				}
				vString = null;

				if (vMethod != null)
					vMethod.Dispose();
				vMethod = null;
			}
			/// <summary>
			/// Trims the new name and ignores blank names; a name already used as a pairs key
			/// leaves everything unchanged. Otherwise the old key is removed, the method becomes
			/// Send plus value, the descriptor becomes Out plus value, and the pair is stored under
			/// the new key. Only the pairs table is checked for clashes.
			/// </summary>
			internal void Rename(string value)
			{
				if (value != null)
				{
					value = value.Trim();
				}

				// No name ?
				if (string.IsNullOrWhiteSpace(value))
					return;

				var comp = vMethod.Owner as TcpClient; 
                
                if (!comp.pairs.ContainsKey(value))
                {
                    comp.pairs.Remove(Name);
                    name = value;

                    vMethod.Name = "Send" + value;
                    (vString.PropertyDescriptor as VDynamicPropertyDescriptor).SetName("Out" + value);

                    comp.pairs.Add(Name, this);
                }

				return;
			}
		}

        /// <summary>
        /// Shared editor attributes attached to every Out descriptor, both newly added and
        /// deserialized.
        /// </summary>
        static Attribute attr1 = new EditorAttribute("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor));
        static Attribute attr2 = new TextEditorAttribute(VTextType.PlainSingleLine, false);

        /// <summary>
        /// Wraps either an add template (title only, no pair) or an existing pair; only templates
        /// can Add, and only wrappers can Delete or be renamed.
        /// </summary>
        class ITEM : ICustomModelItem
		{
			#region Locals
			// Add ITEM ?
			private bool isAddItem;
			private string title;

			public Pair pair;

			#endregion

			#region ICustomModelItem Standard
			public bool CanChangeName { get { return true; } }
			public string Name
			{
				get
				{
					if (pair != null)
						return pair.Name;
					else
						return null;
				}
				set
				{
					if (pair != null)
						pair.Rename(value);
				}
			}
			public string TypeName { get { return null; } }
			public bool CanChangeCategory { get { return false; } }
			public string Category
			{
				get
				{
					if (pair != null && pair.vMethod != null)
						return pair.vMethod.Category;
					else
						return null;
				}
				// Category changes are ignored, in line with CanChangeCategory returning false.
				set
				{
				}
			}
			#endregion

			#region ctors

			public ITEM(string title)
			{
				isAddItem = true;
				this.title = title;
			}

			public ITEM(Pair pair)
			{
				isAddItem = false;
				this.pair = pair;
				title = pair?.Name;
			}
			#endregion

			public override string ToString()
			{
				return title;
			}
			#region  Add/Delete Item

			// methods Add/Delete/Rename
			public bool Add(TcpClient tcpClient, string name, string category, out VDynamicMethod m, out VString s)
			{
				// Returns false without side effects on a wrapper item, for a null or empty name,
				// or when Out or Send plus that name already exists.
				m = null;
				s = null;

				if (!isAddItem)
					return false;

				if (name == null || name == "")
					return false;

                // name in use ?
                if (tcpClient.Properties["Out" + name] != null)
                {
                    return false;
                }

                if (tcpClient.Methods["Send" + name] != null)
                {
                    return false;
                }

                // The string and the method both go into group C, and group C is invalidated once
                // they are registered.
                s = new VString(BGroup.C, tcpClient, "");

                {
                    var pd = new VDynamicPropertyDescriptor("Out" + name, category, true, s, typeof(string));
                    pd.AddAttribute(attr1, attr2);
                    tcpClient.Properties.Add(pd);
                }

                m = new VDynamicMethod(BGroup.C, tcpClient);
				m.Name = "Send" + name;
				m.Category = category;

                tcpClient.AddPair(new Pair(name,s,m));

                tcpClient.Invalidate(BGroup.C);
				
				return true;
			}

			public bool Delete(TcpClient tcpClient)
			{
				// Takes the pair out of the table, then disposes its members; template items have
				// no pair and return false.
				if (pair != null)
				{
                    tcpClient.RemovePair(pair);
                    pair.Dispose();
					return true;
				}

				return false;
			}
			#endregion

		}

        /// <summary>
        /// Maps a message suffix to its Pair; recreated both in the constructor and in
        /// OnDeserialization.
        /// </summary>
        Hashtable pairs;

		void AddPair(Pair p)
		{
		    // Indexer assignment replaces any pair already stored under the same name instead of
		    // throwing.
		    pairs[p.Name] = p;
		}

        void RemovePair(Pair p)
        {
            pairs.Remove(p.Name);
        }
        #endregion




        #region IManagedCategories Members

        bool IManagedCategories.CanSort { get { return true; } }

        /// <summary>
        /// Shows the Server settings above the Messages category.
        /// </summary>
        string[] IManagedCategories.GetSortedCats()
        {
            return new[] { "Server", 
                           "Messages" };
        }

        string[] IManagedCategories.GetDefaultCollapsed(){return null;}

        #endregion


        #region IDoNotOptimize Members

        /// <summary>
        /// Gives Sender as the reason reported through IDoNotOptimize.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Sender;
        }

        #endregion
    }
}
