/*
 * Runs a serial-port node that exchanges text lines, with a configurable encoding, optional start
 * prefix and line terminator. Users add named send messages (an Out text property plus a Send
 * method) and receive messages (an In text property plus an On event). Each one is tracked as a
 * Pair in a table keyed by its property name. During validation, a Configuration change recomputes
 * the prefix and input mode, and a Settings change copies property text into the pairs. A Props
 * pass reads complete lines, publishes the last one and fires OnMessage plus every receive event
 * whose text matches. Calling a Send method writes the prefix and that pair's text with WriteLine.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Runtime.Serialization;
using System.Text;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.VMath;

namespace Zalrafen.DeviceIO.Serial
{
	[ClassIcon("Icons.Serial.png", "Zalrafen.Nodes.Design"), VToolBoxItem("SerialText", "", "Icons.Serial.png", "Zalrafen.Nodes.Design", BaseItem=typeof(SerialCOM), ParentItem=typeof(SerialCOM))]
	[Category("I/O"), Browsable(true), EditorBrowsable(EditorBrowsableState.Advanced), Serializable]
	public class SerialCOMText: SerialCOM_Simple, ICustomModel2
	{
		VInt32 _Encoding;
		VInt32 _StartOfText;
		VInt32 _EndOfText;
		VString _LastMessage;
		VStaticEvent _OnMessage;

		/// <summary>
		/// False when EndOfText is None. Lines can't be split without a terminator, so incoming
		/// bytes are then discarded instead of read.
		/// </summary>
		bool canInput;
		/// <summary>
		/// Cached start prefix, set only in a Configuration pass of ValidateComponent2. It is null
		/// before that, and string concatenation then treats it as empty.
		/// </summary>
		string STX;
		
		#region Cons

		public SerialCOMText(VSite site, string name)
			: base(site, name)
		{
			_Encoding = new VInt32(BGroup.Configuration, this, 0);
			_StartOfText = new VInt32(BGroup.Configuration, this, 99);
			_EndOfText = new VInt32(BGroup.Configuration, this, 2);
			
			_LastMessage = new VString(BGroup.Output, this, "");
			_OnMessage = new VStaticEvent(BGroup.Output, this, "OnMessage", "In");

			// A fresh component has no dynamic members, so the table starts empty;
			// OnDeserialization rebuilds it from the restored members.
			pairs = new Hashtable();
		}

		protected override BGroup InputGroups
		{
			get
			{
				// Settings and Props are added so that ValidateComponent2 also receives the
				// text-copy and input-reading stages.
				return base.InputGroups| BGroup.Settings | BGroup.Props;
			}
		}

		#endregion

		#region Properties

		[DefaultValue(SerEncoding.ASCII), VBindable, Category("Port"), Sort(10)]
		public SerEncoding Encoding
		{
			get {return (SerEncoding)_Encoding.Value;}
			set {_Encoding.SetValue((int)value);}
		}

		[DefaultValue(SerSTX.None), VBindable, Category("Port"), Sort(11)]
		public SerSTX StartOfText
		{
			get {return (SerSTX)_StartOfText.Value;}
			set {_StartOfText.SetValue((int)value);}
		}

		[DefaultValue(SerETX.CRLF), VBindable, Category("Port"), Sort(12)]
		public SerETX EndOfText
		{
			get {return (SerETX)_EndOfText.Value;}
			set {_EndOfText.SetValue((int)value);}
		}

		/// <summary>
		/// Holds BytesToRead from the last failed read attempt, so a partial line is only retried
		/// after more bytes arrive. Example: 5 bytes with no terminator set this to 5 and the read
		/// fails; a later pass still seeing 5 skips reading, while one seeing 8 tries again.
		/// </summary>
		int lastBytesToRead = 0;

		[VBindable(VBindableSupport.Read), Category("In")]
		public string LastMessage
		{
			get { return _LastMessage.Value; }
		}

		#endregion

		#region Converter

		protected override SerEncoding GetEncoding()
		{
			return Encoding;
		}

		/// <summary>
		/// Maps EndOfText to its terminator text; None and any unlisted value give an empty string.
		/// </summary>
		protected override string GetNewLine()
		{
			switch(EndOfText)
			{
				case SerETX.CR: return "\r";
				case SerETX.LF: return "\n";
				case SerETX.CRLF: return "\r\n";
				case SerETX.Zero: return "\0";
				case SerETX.ETX: return "" + '\u0003';
				case SerETX.None: return "";
			}
			return "";
		}

		/// <summary>
		/// Returns a non-empty prefix only for SerSTX.STX; every other stored value, including the
		/// constructor's default, yields an empty string.
		/// </summary>
		protected string GetSTX()
		{
			switch(StartOfText)
			{
				case SerSTX.STX: return "" + '\u0002';
				case SerSTX.None: return "";
			}
			return "";
		}

		#endregion

		#region Load/Save

		/// <summary>
		/// Writes version 1, then the five values in fixed order, then a true marker plus a tag for
		/// each dynamic property, and finally false. Deserialize reads exactly this sequence back.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_Encoding);
			serializer.Write(_StartOfText);
			serializer.Write(_EndOfText);
			serializer.Write(_LastMessage);
			serializer.Write(_OnMessage);

			foreach(PropertyDescriptor p in this.Properties) 
			{
				VDynamicPropertyDescriptor vp = p as VDynamicPropertyDescriptor;
				if(vp != null) 
				{
					serializer.Write(true);
					serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vp));
				}
			}
			serializer.Write(false);
		}

		/// <summary>
		/// Holds the property tags read by Deserialize until OnDeserialization adds them. The
		/// properties are therefore not created while the stream is being read.
		/// </summary>
		ArrayList _deser;

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Encoding = (VInt32)deserializer.ReadObject();
			_StartOfText = (VInt32)deserializer.ReadObject();
			_EndOfText = (VInt32)deserializer.ReadObject();
			_LastMessage = (VString)deserializer.ReadObject();
			_OnMessage = (VStaticEvent)deserializer.ReadObject();
			
			_deser = new ArrayList();

			while (true) 
			{
				// A false marker ends the tag list, matching the final Write(false) in Serialize.
				if (!deserializer.ReadBoolean()) break;
				_deser.Add(deserializer.ReadObject());
			}
		}

		/// <summary>
		/// Re-creates the saved dynamic properties, then pairs them with the dynamic members by
		/// name. A Send or On member whose matching Out or In property is missing gets no pair, so
		/// it neither sends nor fires.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			foreach(VDynamicPropertyDescriptor.SerialisationTag tag in _deser) 
			{
				Properties.Add(tag.Create());
			}
			_deser.Clear();


			pairs = new Hashtable();
			foreach(VMethod m in this.Methods) 
			{
				if (m is VDynamicMethod && m.Name.StartsWith("Send")) 
				{
					// Strips "Send": "SendHello" becomes "Hello", which is then looked up as the
					// property "OutHello".
					string name = m.Name.Substring(4);
					VDynamicPropertyDescriptor d = this.Properties["Out" + name] as VDynamicPropertyDescriptor;
					if(d != null) AddPair(new Pair(name, (VString)d.VProperty, (VDynamicMethod)m));
				}
			}
			foreach(VEvent m in this.Events) 
			{
				if (m is VDynamicEvent && m.Name.StartsWith("On")) 
				{
					// Strips "On": "OnBeep" becomes "Beep", which is then looked up as "InBeep".
					string name = m.Name.Substring(2);
					VDynamicPropertyDescriptor d = this.Properties["In" + name] as VDynamicPropertyDescriptor;
					if(d != null) AddPair(new Pair(name, (VString)d.VProperty, (VDynamicEvent)m));
				}
			}
		}

		#endregion

		#region ICustomModel

		/// <summary>
		/// Keyed by the text property name ("Out" or "In" plus the message name), so an Out and an
		/// In message with the same name keep separate entries.
		/// </summary>
		Hashtable pairs;

		/// <summary>
		/// Links a message name, its text property and either a method (send) or an event
		/// (receive). Each constructor sets exactly one of the two. Data is the decoded text that
		/// is sent or matched.
		/// </summary>
		class Pair: IDisposable
		{
			string name;
			VString vString;
			VDynamicMethod vMethod;
			VDynamicEvent vEvent;
			string data;

			public string Name { get{return name;} }
			public VDynamicEvent Event{get{return vEvent;}}

			public bool IsSendPair{get{return vMethod != null;}}
			public bool IsReceivePair{get{return vEvent != null;}}
			public string Data {get{return data;} set{ data = value;}}

			public Pair(string name, VString vString, VDynamicMethod vMethod)
			{
				this.name = name;
				this.vString = vString;
				this.vMethod = vMethod;
				this.vEvent = null;
				this.data = "";
			}

			public Pair(string name, VString vString, VDynamicEvent vEvent)
			{
				this.name = name;
				this.vString = vString;
				this.vMethod = null;
				this.vEvent = vEvent;
				this.data = "";
			}

			/// <summary>
			/// Removes the text property from its owner and disposes all three members. The fields
			/// are then nulled, so a second call does nothing.
			/// </summary>
			public void Dispose()
			{
				if(vString != null) 
				{
					VComponent.SaveRemoveProperty(vString.Owner.Properties, vString.PropertyDescriptor);
						vString.Dispose();
				}
				vString = null;
				if(vMethod != null) vMethod.Dispose();
				vMethod = null;
				if(vEvent != null) vEvent.Dispose();
				vEvent = null;
			}
		}

		private void AddPair(Pair p)
		{
			// An entry with the same key replaces the earlier one.
			pairs[(p.IsSendPair ? "Out" : "In") + p.Name] = p;
		}

		private void RemovePair(Pair p)
		{
			pairs.Remove((p.IsSendPair ? "Out" : "In") + p.Name);
		}
		
		CustomModelTypes ICustomModel.CanAdd
		{
			get
			{
				return CustomModelTypes.Event | CustomModelTypes.Method;	
			}
		}

		/// <summary>
		/// Offers deletion for a kind only while at least one dynamic member of that kind exists.
		/// </summary>
		CustomModelTypes ICustomModel.CanDelete
		{
			get
			{
				CustomModelTypes ret = CustomModelTypes.None;
				foreach(VEvent e in this.Events) 
				{
					if(e is VDynamicEvent) 
					{
						ret |= CustomModelTypes.Event;
						break;
					}
				}
				foreach(VMethod m in this.Methods) 
				{
					if(m is VDynamicMethod) 
					{
						ret |= CustomModelTypes.Method;
						break;
					}
				}
				return ret;
			}
		}

		/// <summary>
		/// Serves either as an add template (title plus sendMsg) or as a wrapper around one
		/// existing dynamic member. isAddItem decides whether Add or Delete can succeed.
		/// </summary>
		class ITEM: ICustomModelItem
		{
			private bool isAddItem;
			private string title;
			public bool sendMsg;			

			#region for Delete

			VDynamicMethod deleteMethod;
			VDynamicEvent deleteEvent;

			#endregion

			public bool CanChangeName{get{return false;}}

			public string Name
			{
				get 
				{
					// Strips the four-character "Send" or the two-character "On" prefix. A
					// template wraps no member and returns null.
					if(deleteMethod != null) return deleteMethod.Name.Substring(4);
					if(deleteEvent != null) return deleteEvent.Name.Substring(2);
					return null;
				}
				set {}
			}

			public string TypeName { get { return null; } }

			public bool CanChangeCategory { get { return false; } }

			public string Category
			{
				get
				{
					if(deleteMethod != null) return deleteMethod.Category;
					if(deleteEvent != null) return deleteEvent.Category;
 					return null;
				}
				set {}
			}

			/// <summary>
			/// Template constructor. The delete constructors leave sendMsg at its default of false.
			/// </summary>
			public ITEM(string title, bool sendMsg) 
			{
				isAddItem = true;
				this.title = title;
				this.sendMsg = sendMsg;
			}

			public ITEM(VDynamicMethod deleteMethod) 
			{
				isAddItem = false;
				this.deleteMethod = deleteMethod;
				title = deleteMethod.Name.Substring(4);
			}

			public ITEM(VDynamicEvent deleteEvent) 
			{
				isAddItem = false;
				this.deleteEvent = deleteEvent;
				title = deleteEvent.Name.Substring(2);
			}

			public override string ToString()
			{
				return title;
			}

			/// <summary>
			/// Fails for deletion items, for empty names and for any clash with an existing
			/// property or member. Example: adding a send message named "Start" creates the
			/// property "OutStart" and the method "SendStart" in category cat, registers the pair,
			/// and invalidates Settings so the next validation fills its Data.
			/// </summary>
			public bool Add(SerialCOMText serText, string name, string category)
			{
				if(!isAddItem) return false;
				if(name == null || name == "") return false;

				if(sendMsg)
				{
					// check for name collisions
					if(serText.Properties["Out" + name] != null) return false;
					if(serText.Methods["Send" + name] != null) return false;

					//add Out Property
					VString newVString = new VString(BGroup.Settings, serText, "");
					serText.Properties.Add(new VDynamicPropertyDescriptor("Out" + name, category, true, newVString, typeof(string)));

					//add Send Method
					VDynamicMethod newVMethod = new VDynamicMethod(BGroup.Settings, serText);
					newVMethod.Name = "Send" + name;
					newVMethod.Category = category;
					
					serText.AddPair(new Pair(name, newVString, newVMethod));
					serText.Invalidate(BGroup.Settings);

					return true;
				}
				else
				{
 					// check for name collisions
					if(serText.Properties["In" + name] != null) return false;
					if(serText.Events["On" + name] != null) return false;

					//add In Property
					VString newVString = new VString(BGroup.Settings, serText, "");
					serText.Properties.Add(new VDynamicPropertyDescriptor("In" + name, category, true, newVString, typeof(string)));

					//add On Event
					VDynamicEvent newVEvent = new VDynamicEvent(BGroup.Output, serText);					
					newVEvent.Name = "On" + name;
					newVEvent.Category = category;
					
					serText.AddPair(new Pair(name, newVString, newVEvent));
					serText.Invalidate(BGroup.Settings);

					return true;
				}
			}

			/// <summary>
			/// Finds the pair through the wrapped member's name and disposes it, which removes both
			/// the text property and the member. It returns true once the prefix matches, even if
			/// no pair was found.
			/// </summary>
			public bool Delete(SerialCOMText serText)
	
			{
				if(isAddItem) return false;

				if(deleteMethod != null) 
				{
					string name = deleteMethod.Name;
					if(name.StartsWith("Send")) 
					{
						name = name.Substring(4);

						Pair p = serText.pairs["Out" + name] as Pair;
						if(p != null) 
						{
							serText.RemovePair(p);
							p.Dispose();
						}
						return true;
					}					
				}
				else if(deleteEvent != null) 
				{
					string name = deleteEvent.Name;
					if(name.StartsWith("On")) 
					{
						name = name.Substring(2);

						Pair p = serText.pairs["In" + name] as Pair;
						if(p != null) 
						{
							serText.RemovePair(p);
							p.Dispose();
						}
						return true;
					}					
				}

				return false;
			}
		}

		/// <summary>
		/// forType may combine flags; one deletion item is produced per dynamic member of each
		/// requested kind.
		/// </summary>
		object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
		{
			ArrayList l = new ArrayList();

			if((forType & CustomModelTypes.Method) == CustomModelTypes.Method) 
			{
				foreach(VMethod m in this.Methods) 
				{
					if(m is VDynamicMethod) l.Add(new ITEM((VDynamicMethod)m));
				}
			}
			if((forType & CustomModelTypes.Event) == CustomModelTypes.Event) 
			{
				foreach(VEvent e in this.Events) 
				{
					if(e is VDynamicEvent) l.Add(new ITEM((VDynamicEvent)e));
				}
			}

			return l.ToArray();
		}

		/// <summary>
		/// Only an exact single flag gets a template; a combined flag or None returns null.
		/// </summary>
		object[] ICustomModel.GetAddItems(CustomModelTypes forType)
		{
			if(forType == CustomModelTypes.Method)
				return new ITEM[]
				{
					new ITEM("Send Message", true)
				};
			if(forType == CustomModelTypes.Event)
				return new ITEM[]
				{
					new ITEM("Receive Message", false)
				};
			return null;
		}

		string ICustomModel.DefaultCategory
		{
			get
			{
				return "Messages";
			}
		}

		bool ICustomModel.AddItem(object item, string name, string cat) 
		{
			ITEM it = item as ITEM;
			if(it != null) return it.Add(this, name, cat);
			return false;
		}
		bool ICustomModel.DeleteItem(object item) 
		{
			ITEM it = item as ITEM;
			if(it != null) return it.Delete(this);
			return false;
		}

		/// <summary>
		/// Deletion items never set sendMsg, so they always report "In"; only send templates report
		/// "Out".
		/// </summary>
		string ICustomModel2.GetCategoryForItem(object item)
		{
			ITEM it = item as ITEM;
			if(it != null) 
			{
				if(!it.sendMsg) return "In";
				return "Out";
			}
			return ((ICustomModel)this).DefaultCategory;
		}

		#endregion

		#region Send/Receive Messages

		/// <summary>
		/// Dynamic Send methods are handled here and never reach the base. Nothing is written
		/// without a pair or an open port, and write errors are logged and swallowed.
		/// </summary>
		public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e)
		{
			if(method is VDynamicMethod && method.Name.StartsWith("Send")) 
			{
				Pair p = pairs["Out" + method.Name.Substring(4)] as Pair;
				if(p != null && p.IsSendPair && serialPort != null && serialPort.IsOpen) 
				{
					try
					{
						if(VLog.DEBUG) VLog.Debug("SERIAL", string.Format("Sending {0}", p.Data));
						serialPort.WriteLine(STX + p.Data);
					}
					catch(Exception ex) 
					{
						VLog.Error("SERIAL", "Couldn't send message", ex);
					}
				}
				return;
			}
			base.InvokeUnnamedMethod(method, sender, e);
		}

		/// <summary>
		/// The base runs first. The Configuration stage comes before the Props stage, so canInput
		/// and STX are current when input is read in the same pass.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			groups = base.ValidateComponent2 (renderer, device, groups);
			if((groups & BGroup.Configuration) != BGroup.None) 
			{
				canInput = EndOfText != SerETX.None;
				STX = GetSTX();

				// Restarts the partial-line guard so the next Props pass attempts a read.
				lastBytesToRead = 0;

				if ((serialPort != null) && serialPort.IsOpen)
				{
					try
					{
						// A zero timeout stops ReadLine from waiting for a line that hasn't fully
						// arrived.
						serialPort.ReadTimeout=0;
					}
					catch(Exception e) 
					{
						VLog.Error("SERIAL", "Couldn't set timeouts", e);
					}
				}
			}

			if((groups & BGroup.Settings) != BGroup.None) 
			{
				foreach(PropertyDescriptor pa in this.Properties) 
				{
					VDynamicPropertyDescriptor p = pa as VDynamicPropertyDescriptor;
					// Only string dynamic properties are considered; those without a pair are
					// skipped.
					if(p == null || p.PropertyType != typeof(string)) continue;

					string name = p.Name;
					if(name.StartsWith("In")) name = name.Substring(2);
					else if(name.StartsWith("Out")) name = name.Substring(3);
					else continue;

					// Pairs are keyed by the full property name, so p.Name is the lookup key as it
					// stands.
					Pair pair = pairs[p.Name] as Pair;
					if(pair == null) continue;

					string val = p.GetValue(this) as string;
					if(val == null) val = "";

					// hack: some editors (e.g. VFList) save special characters using &#DIGIT; notation (e.g. &#21;) to avoid saving some invalid XML characters.
					// this snippet decodes back the string.
					val = System.Web.HttpUtility.HtmlDecode(val);

					pair.Data = val;
				}
			}

			if((groups & BGroup.Props) != BGroup.None && serialPort != null && serialPort.IsOpen) 
			{
				// fetch input
				if(canInput)
				{
					// Each pass keeps reading while the buffer holds more bytes than at the last
					// failed attempt.
					while(serialPort.BytesToRead>lastBytesToRead) 
					{
						lastBytesToRead = serialPort.BytesToRead;
						try
						{
							string _data = serialPort.ReadLine();

							// Cleared after a successful read, so any remaining buffered bytes
							// trigger another read in the same loop.
							lastBytesToRead = 0;

							if(_data == null) continue;
							// With a prefix configured, lines without it are dropped entirely: no
							// LastMessage update and no events.
							if(STX != null && STX != "") 
							{
								if(_data.StartsWith(STX)) _data = _data.Substring(STX.Length);
								else continue;
							}
							
							if(VLog.DEBUG) VLog.Debug("SERIAL", string.Format("Received {0}", _data));

							_LastMessage.SetValue(_data);
							_OnMessage.EnqueueFire(EventArgs.Empty);

							// Tells the caller that LastMessage changed in this pass.
							groups |= BGroup.Output;

							// Matching is exact and case-sensitive; every receive pair with the
							// same text fires.
							foreach(Pair p in pairs.Values) 
							{
								if(p.IsReceivePair) 
								{
									if(p.Data == _data) 
									{
										if(VLog.DEBUG) VLog.Debug("SERIAL", string.Format("Throw event {0}", p.Event.Name));
										p.Event.EnqueueFire(EventArgs.Empty);
									}
								}
							}
						}
						catch(System.IO.IOException) 
						{
							// ignore
							break;
						}
						catch(Exception e) 
						{
							VLog.Error("SERIAL", "Error receiving Data", e);
						}
					}
				}
				else
				{
				    try 
				    {
				        // Discarding keeps unread input from piling up while no terminator is set;
				        // errors here are ignored.
				        serialPort.DiscardInBuffer();
				    }
				    catch
				    {
				    }
				}
			}

			return groups;
		}

		#endregion
	}
	
}
