/*
 * Turns a serial port into a text-message component. Outgoing messages are written with an
 * optional start marker and an end-of-text terminator taken from the settings. Incoming lines are
 * polled during validation, stripped of the start marker, stored as the last message, and matched
 * against user-defined receive messages to fire their events. Each user message is a Pair that
 * links a dynamic string property ("Out" or "In" plus a name) to a dynamic "Send" method or "On"
 * event; all pairs live in one hashtable keyed by the property name. Validation works in stages:
 * the G group recomputes the markers, the A group reloads the pair texts, and the Z group reads
 * input.
 */
namespace Zalrafen.DeviceIO.Serial
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Runtime.Serialization;
  using System.Text;

  using Zalrafen.Kernel;
  using Zalrafen.Kernel.CModel;
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.IO;
  using System.Web;
  using Zalrafen.Kernel.MetaData;

  [MetaData]
  public class SerialCOMText : SerialCOM_Simple, ICustomModel3, IDoNotOptimize
  {
    /// <summary>
    /// Adds A and Z to the base groups; ValidateComponent2 uses A to reload pair texts and Z to
    /// poll incoming lines.
    /// </summary>
    protected override BGroup InputGroups
    {
      get { return base.InputGroups | BGroup.A | BGroup.Z; }
    }

    /// <summary>
    /// Text encoding setting, handed to the base class through the GetEncoding override.
    /// </summary>
    private VInt32 _Encoding;
    [VBindable]
    [VCategory("Port")]
    [Sort(10)]
    [DefaultValue(SerEncoding.ISO_8859_1)]
    public SerEncoding Encoding
    {
      get { return (SerEncoding)this._Encoding.Value; }
      set { this._Encoding.SetValue((int)value); }
    }

    /// <summary>
    /// Start marker choice; GetSTX turns it into the string cached in STX, and Custom takes its
    /// text from CustomSTX.
    /// </summary>
    private VInt32 _StartOfText;
    [VBindable]
    [VCategory("Port")]
    [Sort(11)]
    [DefaultValue(SerSTX.None)][Visual(VisualFlag.Advanced | VisualFlag.Singleton)] 
    public SerSTX StartOfText 
    {
      get { return (SerSTX)this._StartOfText.Value; }
      set { this._StartOfText.SetValue((int)value); }
    }
 
    /// <summary>
    /// HTML-encoded custom start marker, decoded by GetSTX and used only when StartOfText is
    /// Custom; it is hidden otherwise.
    /// </summary>
    private VString _CustomSTX;
    [VBindable]
    [VCategory("Port")]
    [Sort(12)]
    [DefaultValue("")]
    public string CustomSTX
    {
      get { return this._CustomSTX.Value; }
      set { this._CustomSTX.SetValue(value); }
    }
      
    /// <summary>
    /// End marker choice, mapped to a terminator by GetNewLine; None also turns off reading,
    /// because canInput then becomes false.
    /// </summary>
    private VInt32 _EndOfText;
    [VBindable]
    [VCategory("Port")]
    [Sort(13)]
    [DefaultValue(SerETX.CRLF)][Visual(VisualFlag.Advanced | VisualFlag.Singleton)] 
    public SerETX EndOfText 
    {
      get { return (SerETX)this._EndOfText.Value; }
      set { this._EndOfText.SetValue((int)value); }
    }
 
    /// <summary>
    /// HTML-encoded custom terminator, read by GetNewLine only when EndOfText is Custom; text that
    /// decodes to nothing falls back to CR LF.
    /// </summary>
    private VString _CustomETX;
    [VBindable]
    [VCategory("Port")]
    [Sort(14)]
    [DefaultValue("&#13;&#10;")]
    public string CustomETX
    {
      get { return this._CustomETX.Value; }
      set { this._CustomETX.SetValue(value); }
    }

    /// <summary>
    /// Read-only output holding the most recent accepted line, after the start marker has been
    /// removed.
    /// </summary>
    private VString _LastMessage;
    [VBindable(VBindableSupport.Source)]
    [VCategory("In")]
    public string LastMessage
    {
      get { return this._LastMessage.Value; }
    }

    //=============================================================================================
    #region Our members
    //=============================================================================================

    private VStaticEvent _OnMessage;

    /// <summary>
    /// Set during G validation; when false, the Z stage discards incoming bytes instead of reading
    /// lines.
    /// </summary>
    private bool canInput;
    /// <summary>
    /// BytesToRead as it stood before the last ReadLine attempt; the read loop repeats only while
    /// more bytes than this are waiting, so a stalled partial line is not retried until new bytes
    /// arrive.
    /// </summary>
    private int lastBytesToRead;
    /// <summary>
    /// Decoded start marker, cached by G validation. It is prepended to every sent message and
    /// required at the start of every received line. It stays null until the first G validation.
    /// </summary>
    private string STX;

    /// <summary>
    /// Maps property names such as "OutHello" or "InHello" to their Pair objects.
    /// </summary>
    private Hashtable pairs;

    //=============================================================================================
    #endregion
    //=============================================================================================

    // -------------------------------------------------------------------------------------------
    public SerialCOMText(VSite site, string name) : base(site, name)
    {
      // These initial values match the DefaultValue attributes on the public properties.
      this._Encoding = new VInt32(BGroup.G, this, (int)SerEncoding.ISO_8859_1);
      this._StartOfText = new VInt32(BGroup.G, this, (int)SerSTX.None);
      this._CustomSTX = new VString(BGroup.G, this, "");
      this._EndOfText = new VInt32(BGroup.G, this, (int)SerETX.CRLF);
      this._CustomETX = new VString(BGroup.G, this, "&#13;&#10;");
      this._LastMessage = new VString(BGroup.z, this, "");

      this.pairs = new Hashtable();
      this._OnMessage = new VStaticEvent(BGroup.z, this, "OnMessage", "In");

      // Hides both custom marker fields, since the defaults (None and CRLF) are not Custom.
      this.UpdatePropertyVisibility();
    }

    /// <summary>
    /// Deserialize must read fields in this exact order: the version, five fields, a descriptor
    /// list ended by false, then the two custom markers.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(3);
      serializer.Write(this._Encoding);
      serializer.Write(this._StartOfText);
      serializer.Write(this._EndOfText);
      serializer.Write(this._LastMessage);
      serializer.Write(this._OnMessage);

      // Each dynamic property descriptor is written as a true flag followed by its tag; the false
      // written after the loop ends the list.
      foreach (PropertyDescriptor pd in this.Properties)
      {
        VDynamicPropertyDescriptor vpd = pd as VDynamicPropertyDescriptor;
        if (vpd != null)
        {
          serializer.Write(true);
          serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vpd));
        }
      }
      serializer.Write(false);

      // Version 3: Custom STX, Custom ETX
      serializer.Write(this._CustomSTX);
      // The custom markers are written after the list, so a reader can skip them for streams older
      // than version 3.
      serializer.Write(this._CustomETX);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      // The returned stream version decides below whether the custom marker fields are present.
      byte version = deserializer.ReadVersion(3);
      this._Encoding = (VInt32)deserializer.ReadObject();
      this._StartOfText = (VInt32)deserializer.ReadObject();
      this._EndOfText = (VInt32)deserializer.ReadObject();
      this._LastMessage = (VString)deserializer.ReadObject();
      this._OnMessage = (VStaticEvent)deserializer.ReadObject();

      ArrayList Props = new ArrayList();
      // Reads tags until the false terminator written by Serialize.
      while (deserializer.ReadBoolean())
      {
        Props.Add(deserializer.ReadObject());
      }

      // The tags are parked as late data under "CM"; OnDeserialization picks them up and creates
      // the property descriptors.
      deserializer.AddLateData(this, "CM", Props);

      // Version 3: Custom STX, Custom ETX
      if (version >= 3)
      {
        this._CustomSTX = (VString)deserializer.ReadObject();
        this._CustomETX = (VString)deserializer.ReadObject();
      }
      else
      {
        // Streams older than version 3 have no custom markers, so the constructor defaults are
        // used.
        this._CustomSTX = new VString(BGroup.G, this, "");
        this._CustomETX = new VString(BGroup.G, this, "&#13;&#10;");
      }
    }

    /// <summary>
    /// Pairs are not serialized themselves. After the stored descriptors are restored, the table is
    /// rebuilt by matching names: a dynamic method "SendX" with a property "OutX" becomes a send
    /// pair, and a dynamic event "OnX" with a property "InX" becomes a receive pair. Their Data
    /// stays empty until the next A validation.
    /// </summary>
    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);

      ArrayList Props;
      if (((IDeserializer)sender).TryGetLateData(this, "CM", out Props))
      {
        foreach (VDynamicPropertyDescriptor.SerialisationTag st in Props)
        {
          Properties.Add(st.Create());
        }
      }

      this.pairs = new Hashtable();

      foreach (VMethod vm in Methods)
      {
        if (vm is VDynamicMethod && vm.Name.StartsWith("Send"))
        {
          string key = vm.Name.Substring(4);
          VDynamicPropertyDescriptor vpd = Properties["Out" + key] as VDynamicPropertyDescriptor;

          // A method or event with no matching dynamic property gets no pair.
          if (vpd != null)
          {
            this.AddPair(new Pair(key, (VString)vpd.VProperty, (VDynamicMethod)vm));
          }
        }
      }

      foreach (VEvent ve in Events)
      {
        if (ve is VDynamicEvent && ve.Name.StartsWith("On"))
        {
          string key = ve.Name.Substring(2);
          VDynamicPropertyDescriptor vpd = Properties["In" + key] as VDynamicPropertyDescriptor;

          if (vpd != null)
          {
            // A send pair and a receive pair with the same key keep separate table slots.
            this.AddPair(new Pair(key, (VString)vpd.VProperty, (VDynamicEvent)ve));
          }
        }
      }
    }

    /// <summary>
    /// Called from the constructor and from G validation, so only the custom field for the selected
    /// Custom option is shown.
    /// </summary>
    private void UpdatePropertyVisibility()
    {
      _CustomSTX.Hidden = (StartOfText != SerSTX.Custom); 
      _CustomETX.Hidden = (EndOfText != SerETX.Custom);
    }

    // -------------------------------------------------------------------------------------------
    #region Port In/Out
    // -------------------------------------------------------------------------------------------

    public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e)
    {
      // Dynamic Send methods are handled entirely here and never reach the base class; the call
      // does nothing if the pair is missing or the port is closed.
      if (method is VDynamicMethod && method.Name.StartsWith("Send"))
      {
        // The pair key is "Out" plus the method name after "Send", e.g. "SendHello" looks up
        // "OutHello".
        Pair p = pairs["Out" + method.Name.Substring(4)] as Pair;

        if (p != null && p.IsSendPair && this.serialPort != null && this.serialPort.IsOpen)
        {
          try
          {
            if (VLog.IsDebugLevel)
            {
              VLog.Debug(this, string.Format("Sending {0}", p.Data));
            }

            // With EndOfText None the terminator is empty, so the text is encoded with the port's
            // encoding and written without a line ending; otherwise WriteLine appends the port's
            // NewLine. Example: with StartOfText STX and Data "PING", character 2 followed by
            // "PING" is sent.
            if (GetNewLine() == "")
            {
              byte[] bytes = serialPort.Encoding.GetBytes(this.STX + p.Data);
              serialPort.Write(bytes, 0, bytes.Length);
            }
            else
            {
              serialPort.WriteLine(this.STX + p.Data);
            }
          }
          catch (Exception ex)
          {
            // Write failures are logged and not rethrown to the caller.
            VLog.Error(this, SR.E21113, ex);
          }
        }
        return;
      }

      base.InvokeUnnamedMethod(method, sender, e);
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      // The base validation runs first; the groups it returns are extended below, for example with
      // z when a message arrives.
      groups = base.ValidateComponent2(renderer, device, groups);

      if ((groups & BGroup.G) != 0)
      {
        this.canInput = (EndOfText != SerETX.None);
        this.STX = GetSTX();
        UpdatePropertyVisibility();

        // Resets the read-loop baseline so the next Z pass reads whatever is waiting.
        this.lastBytesToRead = 0;

        if (this.serialPort != null && this.serialPort.IsOpen)
        {
          // A zero ReadTimeout stops ReadLine from waiting for data that has not arrived.
          try { serialPort.ReadTimeout = 0; }
          catch (Exception ex) { VLog.Error(this, SR._21114, ex); }
        }
      }

      // Reload every pair's text from its dynamic property, HTML-decoded so markers and payloads
      // can hold entities such as "&#13;".
      if ((groups & BGroup.A) != 0)
      {
        foreach (PropertyDescriptor pd in Properties)
        {
          VDynamicPropertyDescriptor vpd = pd as VDynamicPropertyDescriptor;
          
          if (vpd != null && vpd.PropertyType == typeof(string))
          {
            // Pairs are keyed by their property's name, e.g. "OutHello"; other properties find
            // none.
            Pair p = pairs[vpd.Name] as Pair;

            if (p != null)
            {
              // A null property value is treated as empty, so Data is never null after this stage.
              var v = vpd.GetValue(this) as string;
              if (v == null) { v = ""; }

              v = HttpUtility.HtmlDecode(v);
              p.Data = v;
            }
          }
        }
      }

      if ((groups & BGroup.Z) != 0)
      {
        if (serialPort != null && serialPort.IsOpen)
        {
          if (this.canInput)
          {
            // Example: 5 bytes are waiting and the baseline is 0, so the loop runs and sets the
            // baseline to 5. A successful read resets it to 0 and the test runs again; if the read
            // fails and no new bytes arrive, 5 > 5 is false and the loop ends.
            while (serialPort.BytesToRead > this.lastBytesToRead)
            {
              this.lastBytesToRead = serialPort.BytesToRead;
              try
              {
                var input = serialPort.ReadLine();
                this.lastBytesToRead = 0;

                if (input != null)
                {
                  if (this.STX != null && this.STX != "")
                  {
                    // A line without the start marker is dropped; the baseline is already 0, so
                    // the loop test runs again on what is left.
                    if (!input.StartsWith(this.STX))
                    {
                      continue;
                    }
                    input = input.Substring(this.STX.Length);
                  }

                  if (VLog.IsDebugLevel)
                  {
                    VLog.Debug(this, string.Format("Received {0}", input));
                  }

                  // Every accepted line updates LastMessage, queues OnMessage, and adds z to the
                  // groups returned to the caller.
                  this._LastMessage.SetValue(input);
                  this._OnMessage.EnqueueFire(EventArgs.Empty);
                  groups |= BGroup.z;

                  // Matching is an exact, case-sensitive comparison of the whole line with each
                  // receive pair's decoded text; every pair with equal text fires, not only the
                  // first.
                  foreach (Pair p in this.pairs.Values)
                  {
                    if (p.IsReceivePair && p.Data == input)
                    {
                      if (VLog.IsDebugLevel)
                      {
                        VLog.Debug(this, string.Format("Fire event {0}", p.Event.Name));
                      }

                      p.Event.EnqueueFire(EventArgs.Empty);
                    }
                  }
                }
              }
              catch (System.IO.IOException)
              {
                // Timeout etc... just exit..
                break;
              }
              catch (Exception ex)
              {
                // Any other read error is logged, and the loop continues only if more bytes have
                // arrived since the attempt.
                VLog.Error(this, SR.E21114, ex);
              }
            }
          }
          else
          {
            try
            {
              // With reading disabled, each Z pass empties the input buffer, and any error there
              // is ignored.
              serialPort.DiscardInBuffer();
            }
            catch
            {
            }
          }

        }
      }

      return groups;
    }

    // -------------------------------------------------------------------------------------------
    #endregion
    // -------------------------------------------------------------------------------------------
    
    // -------------------------------------------------------------------------------------------
    #region Misc
    // -------------------------------------------------------------------------------------------

    protected override SerEncoding GetEncoding()
    {
      return this.Encoding;
    }

    [Localizable(false)]
    protected override string GetNewLine()
    {
      // Maps the end-of-text setting to the terminator string; the empty result for None makes the
      // send path skip WriteLine.
      switch (EndOfText)
      {
        case SerETX.CR: return "\r";
        case SerETX.LF: return "\n";
        case SerETX.CRLF: return "\r\n";
        case SerETX.Zero: return "\0";
        // Character 3, the ASCII end-of-text control code.
        case SerETX.ETX: return ((char)0x0003).ToString();
        case SerETX.None: return "";
        case SerETX.Custom:
          try
          {
            // The custom marker is stored HTML-encoded so control characters can be typed; the
            // default "&#13;&#10;" decodes to CR LF.
            string sCustomETX = System.Web.HttpUtility.HtmlDecode(this.CustomETX);
            // A custom terminator that decodes to nothing logs a design-time error and falls back
            // to CR LF.
            if (sCustomETX.Length == 0)
            {
              VLog.Error(this, SR.E21110, VPopup.DesignOnly);
              return "\r\n";
            }
            return sCustomETX;
          }
          catch (Exception e)
          {
            VLog.Error(this, SR.E21111, e, VPopup.DesignOnly);
            return "\r\n";
          }
      }
      // Setting values not listed above give no terminator.
      return "";
    }

    protected string GetSTX()
    {
      // Maps the start setting to a marker: character 2 for STX, nothing for None, or the decoded
      // custom text. An empty custom text turns off the marker check on receive. A decode failure
      // logs an error and also yields an empty marker.
      switch (StartOfText)
      {
        case SerSTX.STX: return ((char)0x0002).ToString();
        case SerSTX.None: return "";
        case SerSTX.Custom:
          try
          {
            string sCustomSTX = System.Web.HttpUtility.HtmlDecode(this.CustomSTX);
            return sCustomSTX;
          }
          catch (Exception e)
          {
            VLog.Error(this, SR.E21112, e, VPopup.DesignOnly);
            return "";
          }
      }
      return "";
    }

    private void AddPair(Pair p)
    {
      // Keyed by the property name ("Out" or "In" plus the pair name), so a send and a receive
      // pair with the same name keep separate entries.
      this.pairs[p.KeyFor(p.Name)] = p;
    }

    /// <summary>
    /// Uses the pair's current name and kind, so it must run before a rename or before Dispose
    /// clears the method or event that KeyFor depends on.
    /// </summary>
    private void RemovePair(Pair p)
    {
      this.pairs.Remove(p.KeyFor(p.Name));
    }

    /// <summary>
    /// One user message, either a send pair holding a method or a receive pair holding an event.
    /// Which one is fixed by the constructor used. Data holds the HTML-decoded text loaded during A
    /// validation.
    /// </summary>
    private class Pair : IDisposable
    {
      public string Name
      {
        get { return this.name; }
        // A rename happens only when the new key is free; a null or taken name is silently
        // ignored. Example: renaming send pair "Hello" to "Bye" removes "OutHello", renames the
        // method to "SendBye" and the property to "OutBye", then re-adds the pair under "OutBye".
        set
        {
          if (value != null)
          {
            // Nothing changes unless the property's owner is a SerialCOMText.
            SerialCOMText me = this.vString.Owner as SerialCOMText;
            if (me != null)
            {
              if (!me.pairs.ContainsKey(this.KeyFor(value)))
              {
                me.RemovePair(this);
                this.name = value;
                if (this.vMethod != null)
                {
                  this.vMethod.Name = "Send" + value;
                }

                if (this.vEvent != null)
                {
                  this.vEvent.Name = "On" + value;
                }

                (this.vString.PropertyDescriptor as VDynamicPropertyDescriptor).SetName(this.KeyFor(value));

                me.AddPair(this);
              }
            }
          }
        }
      }

      public VString String { get { return this.vString; } }
      public VDynamicMethod Method { get { return this.vMethod; } }
      public VDynamicEvent Event { get { return this.vEvent; } }

      /// <summary>
      /// Exactly one of these is true, since each constructor sets one of the two fields and leaves
      /// the other null.
      /// </summary>
      public bool IsSendPair { get { return this.vMethod != null; } }
      public bool IsReceivePair { get { return this.vEvent != null; } }

      /// <summary>
      /// The property name, and so the pairs key, for a pair of this kind named name: "Out" or
      /// "In" plus the name.
      /// </summary>
      public string KeyFor(string name) { return (this.IsSendPair ? "Out" : "In") + name; }

      public string Data
      {
        get { return this.data; }

        set { this.data = value; }
      }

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
        this.vEvent = vEvent;
        this.vMethod = null;

        this.data = "";
      }

      private string name;

      private VString vString;

      private VDynamicMethod vMethod;
      private VDynamicEvent vEvent;

      private string data;

      #region IDisposable Members

      /// <summary>
      /// Removes the pair's property descriptor from its owner and disposes the property, method
      /// and event. Afterwards the fields are null and KeyFor reports an "In" key, so callers
      /// remove the pair from the table first.
      /// </summary>
      public void Dispose()
      {
        if (this.vString != null)
        {
          VComponent.SaveRemoveProperty(this.vString.Owner.Properties, this.vString.PropertyDescriptor);
          this.vString.Dispose();
        }

        this.vString = null;

        if (this.vMethod != null)
        {
          this.vMethod.Dispose();
        }

        this.vMethod = null;

        if (this.vEvent != null)
        {
          this.vEvent.Dispose();
        }

        this.vEvent = null;
      }

      #endregion
    }


    //=============================================================================================
    #endregion
    //=============================================================================================


    // -------------------------------------------------------------------------------------------
    #region ICustomModel IMPL
    // -------------------------------------------------------------------------------------------

    CustomModelTypes ICustomModel.CanAdd
    {
      // Both send methods and receive events can always be added.
      get { return CustomModelTypes.Event | CustomModelTypes.Method; }
    }

    CustomModelTypes ICustomModel.CanDelete
    {
      // Reports Event or Method only when at least one dynamic member of that kind exists.
      get
      {
        var Can = CustomModelTypes.None;
        foreach (var v in Events)
        {
          if (v is VDynamicEvent)
          {
            Can |= CustomModelTypes.Event;
            break;
          }
        }

        foreach (var v in Methods)
        {
          if (v is VDynamicMethod)
          {
            Can |= CustomModelTypes.Method;
            break;
          }
        }
        return Can;
      }
    }

    /// <summary>
    /// Wraps each matching pair in a fresh ITEM, listing send pairs before receive pairs when both
    /// kinds are requested.
    /// </summary>
    object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
    {
      ArrayList List = new ArrayList();
      if ((forType & CustomModelTypes.Method) != 0)
      {
        foreach (Pair p in this.pairs.Values)
        {
          if (p.IsSendPair)
          {
            List.Add(new ITEM(p));
          }
        }
      }

      if ((forType & CustomModelTypes.Event) != 0)
      {
        foreach (Pair p in this.pairs.Values)
        {
          if (p.IsReceivePair)
          {
            List.Add(new ITEM(p));
          }
        }
      }

      return List.ToArray();
    }

    object[] ICustomModel.GetAddItems(CustomModelTypes forType)
    {
      // Method wins when both flags are set, so All yields only the Send item; null comes back
      // when neither flag is set.
      if (forType.HasFlag(CustomModelTypes.Method))
      {
        return new object[] { new ITEM("Send", true) };
      }
      else
        if (forType.HasFlag(CustomModelTypes.Event))
      {
        return new object[] { new ITEM("Receive", false) };
      }
      return null;
    }

    string ICustomModel.DefaultCategory
    {
      get { return "Messages"; }
    }

    /// <summary>
    /// Both outputs stay null unless the item is an ITEM that succeeds in adding.
    /// </summary>
    bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
    {
      newInput = null;
      newOutput = null;
      ITEM i = item as ITEM;
      return ((i != null) && i.Add(this, name, cat, out newInput, out newOutput));
    }

    bool ICustomModel.DeleteItem(object item)
    {
      ITEM i = item as ITEM;
      return ((i != null) && i.Delete(this));
    }

    /// <summary>
    /// Plays two roles: an add template built from a title and a send flag, or a handle on an
    /// existing pair used for renaming and deleting.
    /// </summary>
    class ITEM :
      ICustomModelItem
    {
      public ITEM(string title, bool sendMsg)
      {
        this.isAddItem = true;
        this.title = title;
        this.sendMsg = sendMsg;
      }

      public ITEM(Pair pair)
      {
        this.isAddItem = false;
        this.pair = pair;
        this.title = pair.Name;
      }

      #region ICustomModelItem Members

      public bool CanChangeName { get { return true; } }

      /// <summary>
      /// Add templates have no pair, so their Name is null and setting it does nothing.
      /// </summary>
      public string Name
      {
        get { return (this.pair == null) ? null : this.pair.Name; }
        set { if (this.pair != null) { this.pair.Name = value; } }
      }

      public string TypeName { get { return null; } }

      public bool CanChangeCategory { get { return false; } }

      public string Category
      {
        // The category follows the pair kind, and the setter ignores any value.
        get { return (this.pair == null) ? "" : (this.pair.IsReceivePair ? "In" : "Out"); }
        set { }
      }
      #endregion
    

      public override string ToString()
      {
        return this.title;
      }

      /// <summary>
      /// Works only for add templates. It creates a property and a method or event under a name. It
      /// refuses with false if the property or member name already exists. It invalidates A so the
      /// next validation loads the new pair's text.
      /// </summary>
      public bool Add(SerialCOMText serText, string name, string category, out IMember newInput, out IMember newOutput)
      {
        newInput = null;
        newOutput = null;

        if (!this.isAddItem)
          return false;

        if (this.sendMsg)
        {
          if (name == null)
          {
            // Drops the first four characters, the length of "Send", from the unique member name
            // to get the pair name.
            name = CustomModelHelper.GetUniqueMemberName(serText, "SendMessage").Substring(4);
          }

          if (serText.Properties["Out" + name] != null)
            return false;

          if (serText.Methods["Send" + name] != null)
            return false;

          VString newProperty = new VString(Zalrafen.Kernel.CModel.BGroup.A, serText, "");

          serText.Properties.Add(new VDynamicPropertyDescriptor("Out" + name, category, true, newProperty, typeof(System.String)));
          // A send pair reports only its property as newInput; newOutput stays null.
          newInput = newProperty;

          VDynamicMethod newMethod = new VDynamicMethod(Zalrafen.Kernel.CModel.BGroup.A, serText);
          newMethod.Name = "Send" + name;
          newMethod.Category = category;

          serText.AddPair(new Pair(name, newProperty, newMethod));
          serText.Invalidate(Zalrafen.Kernel.CModel.BGroup.A);
          return true;
        }

        if (name == null)
        {
          // Drops the first two characters, the length of "On", from the unique member name.
          name = CustomModelHelper.GetUniqueMemberName(serText, "OnMessage").Substring(2);
        }

        if (serText.Properties["In" + name] != null)
          return false;

        if (serText.Events["On" + name] != null)
          return false;

        VString newProp = new VString(Zalrafen.Kernel.CModel.BGroup.A, serText, "");

        serText.Properties.Add(new VDynamicPropertyDescriptor("In" + name, category, true, newProp, typeof(System.String)));
        newInput = newProp;

        VDynamicEvent newEvent = new VDynamicEvent(BGroup.z, serText);
        // A receive pair reports its property as newInput and its event as newOutput.
        newOutput = newEvent;
        newEvent.Name = "On" + name;
        newEvent.Category = category;

        serText.AddPair(new Pair(name, newProp, newEvent));
        serText.Invalidate(Zalrafen.Kernel.CModel.BGroup.A);
        return true;
      }

      /// <summary>
      /// Removes the pair from the table before disposing it, because its key depends on the method
      /// or event that Dispose clears.
      /// </summary>
      public bool Delete(SerialCOMText serText)
      {
        if (this.isAddItem) return false;

        if (this.pair != null)
        {
          serText.RemovePair(this.pair);
          this.pair.Dispose();

          return true;
        }
        return false;
      }

      private bool isAddItem;

      private string title;
      public bool sendMsg;
      public Pair pair;
    }


    string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
    {
      addTypes = CustomModelTypes.All;
      return Nodes.SerialCOMText_CustomModel_AddLabel;
    }

    /// <summary>
    /// Searches newly built ITEMs for the pair that owns the given property, event or method, so
    /// each call returns a new ITEM object; a null member or no match returns null.
    /// </summary>
    object ICustomModel3.GetItem(IMember m)
    {
      if (m != null)
      {
        foreach (ITEM it in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All))
        {
          if (it.pair != null)
          {
            if ((m == it.pair.String) || (m == it.pair.Event) || (m == it.pair.Method))
            {
              return it;
            }  
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Always reports Sender as the reason this component is not optimized.
    /// </summary>
    public OptimzationBanReason GetReason()
    {
      return OptimzationBanReason.Sender;
    }

    #endregion


  }
}
