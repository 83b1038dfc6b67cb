/*
 * Sends OSC messages over UDP from a node. OSCBaseOut holds the port, IP and address settings, and
 * on the Init pass asks the resource manager for a VResNetWriter that NetWriterRG builds around a
 * UdpWriter. Subclasses add elements to the writer's pending bundle through AddElements. The End
 * pass sends that bundle and drops it, so each pass starts with an empty one. OSCOut lets the user
 * add typed input properties, packs their values in order into one element at the configured
 * address on Render passes, and stores those properties in its serialized stream so they are
 * rebuilt on load.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Runtime.Serialization;
using Zalrafen.OSC;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace DeviceIO
{
  [Serializable]
  [VToolBoxItem("OSC Output", "", "Icons.OSC_OUT.png", "Zalrafen.Nodes.Design", BaseItem = typeof(OSCBaseIO), ParentItem=typeof(OSCBaseIO))]
  [ClassIcon("Icons.OSC_OUT.png", "Zalrafen.Nodes.Design")]
  [Zalrafen.Kernel.CModel.Sort(320)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  [Category("I/O")]
  public class OSCBaseOut : VComponent, IValueGenerator
  {
    protected VInt32 _Port;
    protected VString _IP;
    protected VString _Address;
    private VStaticMethod _Send;

    /// <summary>
    /// Null until the first Init pass. The writer inside may still be null if the UDP writer could
    /// not be created; in that case sends do nothing.
    /// </summary>
    protected VResNetWriter resNetWriter;

    /// <summary>
    /// Copy of the address taken on each Init pass. AddElements uses this copy rather than the live
    /// property, so address edits reach the bundle only after the next Init.
    /// </summary>
    protected string address;

    protected override VEdition Edition
    {
      get { return VEdition.PRO; }
    }

    /// <summary>
    /// Init obtains the writer and End sends the collected bundle.
    /// </summary>
    protected override BGroup InputGroups
    {
      get { return BGroup.Init | BGroup.End; }
    }

    [VBindable]
    [Sort(10)]
    [Category("OSC")]
    [DefaultValue(7000)]
    [MinMax(1, 65535)]
    public int Port 
    {
      get { return _Port.Value; }
      set { _Port.SetValue(value); }
    }

    [VBindable]
    [Sort(20)]
    [Category("OSC")]
    [DefaultValue("")]
    [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    [TextEditor(VTextType.SingleLine, false)]
    public string IP
    {
      get { return _IP.Value; }
      set 
      {
        // Null becomes an empty string, so the stored value is never null.
        if (value == null) value = "";
        _IP.SetValue(value); 
      }
    }

    [VBindable]
    [Sort(30)]
    [Category("OSC")]
    [DefaultValue("")]
    [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    [TextEditor(VTextType.SingleLine, false)]
    public string Address
    {
      get { return _Address.Value; }
      set 
      {
        // Null becomes empty and a missing leading slash is added, so "foo/bar" is stored as
        // "/foo/bar". An empty value stays empty and is not validated.
        if (value == null) 
          value = "";
        else if (value != "" && !value.StartsWith("/"))
          value = "/" + value;

        // A pattern that fails validation is only logged; the value is still stored.
        if (value != "")
        {
          try
          {
            OscElement.ValidateAddressPattern(value);
          }
          catch (Exception ex)
          {
            VLog.Error("OSC", "Invalid OSC Address",ex);
          }
        }

        
        _Address.SetValue(value);
      
      }
    }
    
    public OSCBaseOut(VSite site, string name): base(site,name)
    {
      _Port = new VInt32(BGroup.Init, this, 7000);
      _IP = new VString(BGroup.Init, this, "");
      _Address = new VString(BGroup.Init, this, "");

      // Exposes Send as a method the user can trigger; it routes to SendInternal.
      _Send = new VStaticMethod(BGroup.Init, this, "Send", "Send", true);
    }

    [Category("OSC")]
    protected void Send(object sender, EventArgs e)
    {
      SendInternal();
    }

    /// <summary>
    /// Adds this node's elements to the writer's pending bundle. Nothing goes out until the next
    /// End pass calls SendBundle, and nothing happens before the first Init.
    /// </summary>
    protected void SendInternal()
    {
      if (resNetWriter != null)
      {
        OscBundle Bundle = resNetWriter.GetBundle();
        if (Bundle != null)
        {
          AddElements(Bundle);
        }
      }
    }

   
    /// <summary>
    /// Override point for subclasses; the base adds no elements.
    /// </summary>
    protected virtual void AddElements(OscBundle bundle)
    {
      
    }

    /// <summary>
    /// Version 1 layout: base data, then port, IP, address and the send method. Deserialize reads
    /// them back in exactly this order.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);

      serializer.Write(_Port);
      serializer.Write(_IP);
      serializer.Write(_Address);
      
      serializer.Write(_Send);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Port = (VInt32)deserializer.ReadObject();
      _IP = (VString)deserializer.ReadObject();
      _Address = (VString)deserializer.ReadObject();
      
      _Send = (VStaticMethod)deserializer.ReadObject();
    }

    /// <summary>
    /// Init fetches or rebuilds the writer for the current port and IP and captures the address,
    /// and End flushes the bundle. When both flags are set, Init runs first, so the End send uses
    /// the new writer.
    /// </summary>
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      if ((groups & BGroup.Init) != 0)
      {
        int Port = _Port.Value;
        string IP = _IP.Value;
        string Addr = _Address.Value;
        address = Addr;

        // The current writer is passed in as the one to reuse. The parameter set holds only port
        // and IP; the address is not part of it.
        resNetWriter = (VResNetWriter)renderer.ResourceManager.GetResource(this, resNetWriter, NetWriterRG.SINGLETON, new NetWriterPS(Port, IP), null);
      }
      if ((groups & BGroup.End) != 0 && resNetWriter != null)
      {
        resNetWriter.SendBundle();
      }
      return base.ValidateComponent2(renderer, device, groups);
    }

    #region Struct NetWriterPS
    private struct NetWriterPS
    {
      public int Port;
      public string Addr;

      public NetWriterPS(int Port, string Addr)
      {
        this.Port = Port;
        this.Addr = Addr;
      }

      public override string ToString()
      {
        return String.Format("OSC NetWriter {0} {1}", Port, Addr);
      }
    } 
    #endregion

    private class NetWriterRG : IResourceGenerator
    {
      public static readonly NetWriterRG SINGLETON = new NetWriterRG();

      /// <summary>
      /// Disposes the writer held by a reused resource, then opens a new UdpWriter to the address
      /// and port. If construction throws, the error is logged and a resource with a null writer is
      /// returned, and its IsValid and IsAlive then report false.
      /// </summary>
      public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
      {
        NetWriterPS p = (NetWriterPS)parameterSet;

        NetWriter netWriter = null;
        try
        {
          if (reuse != null && reuse is VResNetWriter)
            ((VResNetWriter)reuse).SetNetWriter(null);

          netWriter = new UdpWriter(p.Addr, p.Port);
        }
        catch (Exception e)
        {
          VLog.Error("OSC", "Couldn't initialize OSC NetWriter", e);
        }

        return new VResNetWriter(manager, netWriter);
      }
    }

    /// <summary>
    /// Wraps one NetWriter and one pending bundle. GetBundle creates the bundle lazily and
    /// SendBundle discards it.
    /// </summary>
    protected class VResNetWriter : VResource
    {
      OscBundle bundle;
      NetWriter netWriter;

      public OscBundle GetBundle()
      {
        if (bundle == null)
          bundle = new OscBundle();

        return bundle;
      }


      /// <summary>
      /// Send failures are swallowed. The bundle is cleared in every case, even with no writer, so
      /// elements never carry over into the next pass.
      /// </summary>
      public void SendBundle()
      {
        if (netWriter != null && bundle != null)
        {
          try
          {
            netWriter.SendBundle(bundle);
          }
          catch
          {}
        }
        bundle = null;
      }

      public override object Value
      {
        get { return netWriter; }
      }

      protected override void DisposeResource()
      {
        if (netWriter != null)
        {
          netWriter.Dispose();
          netWriter = null;
        }

        base.DisposeResource();
      }

      public override bool IsValid
      {
        get { return netWriter != null;  }
      }

      public override bool IsAlive
      {
        get { return netWriter !=null; }
      }

      public VResNetWriter(VResourceManager resManager, NetWriter netWriter)
        : base(resManager, null, typeof(NetWriter))
      {
        SetNetWriter(netWriter);
      }

      /// <summary>
      /// The old writer is disposed before it is replaced, so the resource never holds two writers.
      /// </summary>
      public void SetNetWriter(NetWriter netWriter)
      {
        if (this.netWriter != null)
        {
          this.netWriter.Dispose();
          this.netWriter = null;
        }
        this.netWriter = netWriter;
      }
    }
  }

  [Serializable]
  [VToolBoxItem("OSC Output", "", "Icons.OSC_OUT.png", "Zalrafen.Nodes.Design", ParentItem = typeof(OSCBaseOut), BaseItem = typeof(OSCBaseOut))]
  [ClassIcon("Icons.OSC_OUT.png", "Zalrafen.Nodes.Design")]
  [Zalrafen.Kernel.CModel.Sort(322)]

  [Category("I/O")]
  [EditorBrowsable(EditorBrowsableState.Never)]
  public class OSCOut : OSCBaseOut, ICustomModel, ICustomModelOrdered
  {
    /// <summary>
    /// Persisted setting. sendOnChange is the copy taken on Init and is the one read on Render
    /// passes.
    /// </summary>
    protected VBoolean _SendOnChange;
    /// <summary>
    /// Holds the serialization tags read by Deserialize until OnDeserialization turns them into
    /// properties.
    /// </summary>
    private ArrayList _deser;
    private bool sendOnChange;

    /// <summary>
    /// Adds Render so that changes to input values lead to sending.
    /// </summary>
    protected override BGroup InputGroups
    {
      get
      {
        return base.InputGroups | BGroup.Render;
      }
    }

    [DefaultValue(true)]
    [Category("OSC")]
    [Sort(1)]
    public bool SendOnChange
    {
      get
      {
        return _SendOnChange.Value;
      }
      set
      {
        _SendOnChange.SetValue(value);
      }
    }

    public OSCOut(VSite site, string name) : base(site, name)
    {
      _SendOnChange = new VBoolean(BGroup.Init, this, true);
    }

    /// <summary>
    /// After the base layout, writes the flag, then a true marker plus a tag for each dynamic
    /// property, then a closing false. Two dynamic properties give: true, tag, true, tag, false.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);

      serializer.Write(_SendOnChange);

      foreach (System.ComponentModel.PropertyDescriptor p in this.Properties)
      {
        VDynamicPropertyDescriptor prop = p as VDynamicPropertyDescriptor;
        if (prop != null)
        {
          serializer.Write(true);
          serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(prop));
        }
      }

      serializer.Write(false);

    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _SendOnChange = (VBoolean)deserializer.ReadObject();
      _deser = new ArrayList();
      bool b;
      // Reads until the false marker. A stream with no dynamic properties holds just false and
      // leaves the list empty.
      do
      {
        b = deserializer.ReadBoolean();
        if (b)
          _deser.Add(deserializer.ReadObject());
      } while (b);
    }

    /// <summary>
    /// Properties are rebuilt here rather than in Deserialize, in stored order, and the temporary
    /// list is then cleared.
    /// </summary>
    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);
      
      foreach(VDynamicPropertyDescriptor.SerialisationTag o in _deser)
      {
        this.Properties.Add(o.Create());
      }

      _deser.Clear();
    }
    
    /// <summary>
    /// sendOnChange is refreshed only on Init, so the Render branch uses the value from the last
    /// Init pass.
    /// </summary>
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      
      if ((groups & BGroup.Init) != 0)
      {
        sendOnChange = _SendOnChange.Value;
      }

      // Render is checked before the base runs, so elements are in the bundle before the End group
      // sends it; when the base's Init makes the writer anew, they are added after it instead.
      bool send = (groups & BGroup.Render) != 0 && sendOnChange;
      // Without Init the writer already exists, so elements are added now, before the base's End
      // sends them. Example: a Render|End pass adds the elements and sends them in the same pass.
      if (send && (groups & BGroup.Init) == 0)
      {
        SendInternal();
        send = false;
      }

      groups = base.ValidateComponent2(renderer, device, groups);
      if (send)
        SendInternal();
      return groups;
    }
    
    #region Add/Remove/Move dynamic ICustomModel
    /// <summary>
    /// Collects the value of every dynamic property, in property order, into one OSC element at the
    /// address captured on Init. A getter that throws contributes null in its slot, so the argument
    /// count equals the number of dynamic properties.
    /// </summary>
    protected override void AddElements(OscBundle bundle)
    {
      if (address != null)
      {
        ArrayList Values = new ArrayList();
        foreach (PropertyDescriptor p in this.Properties)
        {
          VDynamicPropertyDescriptor prop = p as VDynamicPropertyDescriptor;
          if (prop != null)
          {
            object val = null;
            try
            {
              val = prop.GetValue(this);
            }
            catch
            {}
            Values.Add(val);
          }
        }
        
        object[] oValues;
        try
        {
          oValues = Values.ToArray();
          for (int i = 0; i < oValues.Length; i++)
          {
            // Strings are wrapped as OscUnicodeString; floats, ints and bools go in as they are.
            if (oValues[i] is string) oValues[i] = new OscUnicodeString((string)oValues[i]);
          }

          // Failures while building the element are logged, and the bundle is left without it.
          bundle.AddElement(new OscElement(address, oValues));
        }
        catch (Exception e)
        {
          VLog.Error("OSC Out", "Couldn't create OscElements", e);

        }
        
      }



    }

    #region implementation ICustomModel
    CustomModelTypes ICustomModel.CanAdd
    {
      get 
      { 
        return CustomModelTypes.Input; 
      }
    }

    /// <summary>
    /// Reports Input as deletable as soon as one dynamic input property exists; otherwise reports
    /// None.
    /// </summary>
    CustomModelTypes ICustomModel.CanDelete 
    { 
      get 
      {
        foreach (PropertyDescriptor p in this.Properties)
        {
          VDynamicPropertyDescriptor prop = p as VDynamicPropertyDescriptor;
          if (prop != null)
          {
            if (prop.IsInput)
            {
              return CustomModelTypes.Input;
            }
          }
        }
        return CustomModelTypes.None;    
      } 
    }


    /// <summary>
    /// Only input properties are offered, even when Output is also asked for. Each one is wrapped
    /// in an ITEM bound to its VProperty.
    /// </summary>
    object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
    {
      ArrayList items = new ArrayList();
      if ((forType & (CustomModelTypes.Input | CustomModelTypes.Output)) != 0)
      {
        foreach (PropertyDescriptor p in this.Properties)
        {
          VDynamicPropertyDescriptor prop = p as VDynamicPropertyDescriptor;
          if (prop != null)
          {
            if ((forType & CustomModelTypes.Input) != 0 && prop.IsInput)
          {
            items.Add(new ITEM(((VPropertyDescriptor)prop).VProperty));
          }
          }
        }
      }
      return items.ToArray();
    }

    /// <summary>
    /// Returns the shared template list, or null for any request that does not include Input.
    /// </summary>
    object[] ICustomModel.GetAddItems(CustomModelTypes forType)
    {
      if ((forType & CustomModelTypes.Input) != 0)
        return propInputItems;
      
      return null;
    }

    bool ICustomModel.DeleteItem(object item)
    {
      ITEM i = item as ITEM;
      return i != null && i.Delete(this);
    }

    string ICustomModel.DefaultCategory
    {
      get { return "Args"; }
    }

    bool ICustomModel.AddItem(object item, string name, string cat)
    {
      ITEM i = item as ITEM;
      return i != null && i.Add(this, name, cat);
    }

    /// <summary>
    /// Templates for the four types the add menu offers. They hold no property, only a title, a
    /// type and a direction.
    /// </summary>
    private static ITEM[] propInputItems = new ITEM[] {
      new ITEM("float", typeof(float), true),
      new ITEM("int", typeof(int), true), 
      new ITEM("bool", typeof(bool), true),
      new ITEM("string", typeof(string), true)
    };

    #endregion

    #region ICustomModelOrdered Member

    /// <summary>
    /// Moves a property next to its target, or one step when the target is null or not found.
    /// Example: item at 1, target at 3, before true: tar drops to 2 for the removal shift, so the
    /// item lands just ahead of the target; with before false tar becomes 3, just after it.
    /// </summary>
    public void MoveItem(object item, object target, bool before)
    {
      VProperty iprop = item is ITEM ? ((ITEM)item).Property : null;
      VProperty tprop = target is ITEM ? ((ITEM)target).Property : null;

      if (iprop != null)
      {
        int iit = this.Properties.IndexOf(iprop.PropertyDescriptor);
        int tar = tprop == null ? -1 : this.Properties.IndexOf(tprop.PropertyDescriptor);

        // With no target, before means one step up and after means one step down. Example: item at
        // 1, after: tar 2, shifted to 1, raised to 2, so the item moves down one.
        if (tar < 0)
        {
          if (before)
            tar = iit-1;

          else
            tar = iit+1; 
        }

        // Out-of-range indices and moves onto the item itself are ignored. Moving the first item
        // up gives tar -1, and nothing changes.
        if (iit >= 0 && tar >= 0 && tar < this.Properties.Count && iit != tar)
        {
          // Removing the item first shifts later indices down by one, so a target after it is
          // lowered to match.
          if (iit < tar)
            tar--;

          if (!before)
            tar++;

          for (int i = this.Properties.Count; i > 0; i >>= 1)
          {
            if (i == 1)
            {
              this.Properties.Add(iprop.PropertyDescriptor);
              this.Properties.RemoveAt(this.Properties.Count - 1);
              break;
            }
          }
          
          this.Properties.RemoveAt(iit);
          this.Properties.Insert(tar, iprop.PropertyDescriptor);
        }
      }
      
    }

    #endregion

    #region struct ITEM
    /// <summary>
    /// Plays two roles. Built from a title, type and direction it is an add template; built from a
    /// VProperty it is a handle used for delete, move and category edits. Name, TypeName and
    /// Category return null for templates.
    /// </summary>
    class ITEM : ICustomModelItem
    {
      public VProperty Property
      { get { return delObject as VProperty; } }

      public bool CanChangeName { get { return false; } }

      private string title;

      private Type addType;
      private bool isInput;

      private object delObject;

      public string Name
      {
        get
        {
          if (delObject is VProperty)
            return ((VProperty)delObject).PropertyDescriptor.Name;

          return null;
        }
        // Renaming is not supported, and assigned names are ignored.
        set
        {
          return;
        }
      }

      public string TypeName
      {
        get 
        {
          if (delObject is VProperty)
            return ((VProperty)delObject).PropertyDescriptor.PropertyType.Name;

          return null;
        }
      }


      public bool CanChangeCategory { get { return true; } }
      public string Category
      {
        get
        {
          if (delObject is VProperty)
            return ((VProperty)delObject).PropertyDescriptor.Category;

          return null;
        }
        set
        {
          if (delObject is VProperty)
            ((VDynamicPropertyDescriptor)((VProperty)delObject).PropertyDescriptor).SetCategory(value);
        }
      }

      public ITEM(VProperty p)
      {
        this.title = p.PropertyDescriptor.Name;
        this.delObject = p;
      }

      public ITEM(string title, Type type, bool isInput)
      {
        this.title = title;
        this.isInput = isInput;
        this.addType = type;
      }

      public override string ToString()
      {
        return this.title;
      }
      
      /// <summary>
      /// Inputs get Render-group values and other properties get KeepRenderThread; start values are
      /// 0, false or null. A type outside the four templates returns false and adds nothing.
      /// </summary>
      public bool Add(OSCOut oscOut, string name, string category)
      {
        if (addType == typeof(float))
        {
          oscOut.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, new VSingle(isInput ? BGroup.Render : BGroup.KeepRenderThread, oscOut, 0), typeof(float)));
          return true;
        }

        if (addType == typeof(int))
        {
          oscOut.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, new VInt32(isInput ? BGroup.Render : BGroup.KeepRenderThread, oscOut, 0), typeof(int)));
          return true;
        }

        if (addType == typeof(bool))
        {
          oscOut.Properties.Add(new VDynamicPropertyDescriptor(name , category, isInput, new VBoolean(isInput ? BGroup.Render : BGroup.KeepRenderThread, oscOut, false), typeof(bool)));
          return true;
        }

        if (addType == typeof(string))
        {
          oscOut.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, new VString(isInput ? BGroup.Render : BGroup.KeepRenderThread, oscOut, null), typeof(string)));
          return true;
        }

        return false;
      }

      /// <summary>
      /// Removes the descriptor from the component's list, then disposes the property. Templates
      /// return false.
      /// </summary>
      public bool Delete(OSCOut oscOut)
      {
        if (delObject is VProperty)
        {
          VProperty del = (VProperty)delObject;
          VComponent.SaveRemoveProperty(oscOut.Properties, del.PropertyDescriptor);
          del.Dispose();
          return true;
        }
        return false;
      }
    }
    #endregion
  }
  #endregion
}
