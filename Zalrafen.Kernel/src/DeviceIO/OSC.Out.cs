/*
 * Sends the values of user-added dynamic input properties as a single OSC message, either on
 * demand or whenever an input changes. Inputs are added, renamed, moved and deleted through the
 * custom-model interfaces, using ITEM wrappers and the static propInputItems templates. Each
 * change renumbers the dynamic descriptors with FixupSorting. Serialization writes the descriptors
 * as tags. They are rebuilt in OnDeserialization from late data that Deserialize stores, so
 * Properties is only complete after both calls have run. Validation caches the continuous-sending
 * flag from group A and, on a group B change, sends through the base class.
 */
using System;
using System.Linq;

using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using vpd = Zalrafen.Kernel.CModel.VPropertyDescriptor;
using Zalrafen.Kernel.IO;
using Zalrafen.OSC;

namespace Zalrafen.DeviceIO
{
  [MetaData]
  public class OSCOut : OSCBaseOut, ICustomModel3
  {
    protected VBoolean _SendOnChange;
    /// <summary>
    /// Copy of _SendOnChange taken during group A validation; the send decision reads this copy,
    /// not the property.
    /// </summary>
    private bool sendOnChange;

    /// <summary>
    /// Adds group B, the group every dynamic input is created in, so an input change reaches
    /// ValidateComponent2 with B set.
    /// </summary>
    protected override BGroup InputGroups { get { return base.InputGroups | BGroup.B; } }

    /// <summary>
    /// Send continously the values of all inputs, as soon as they change.
    /// </summary>
    /// <VEnum-meaning>
    /// True
    /// - Messages are sent as soon as the value of an input is changed.
    /// 
    /// False
    /// - Messages are only send when Send is called.
    /// </VEnum-meaning>  
    /// 
    /// <VP3A-category>OSC</VP3A-category>
    /// <VP3A-template>$sname:Continous Sending,$group:6</VP3A-template> 
    [global::System.ComponentModel.DefaultValue(true)]
#pragma warning disable 0618 // Use of obsolete symbol
    [VCategory("OSC"), Sort(1, 0)]
#pragma warning restore
    public bool SendOnChange { get { return _SendOnChange.Value; } set { _SendOnChange.SetValue(value); } }

    // Constructor
    public OSCOut(VSite site, string name) : base(site, name)
    {
      // Lives in group A, so toggling it revalidates with A and refreshes the cached sendOnChange.
      _SendOnChange = new VBoolean(BGroup.A, this, true);
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      // Stream layout after the base data: version 1, the flag, then a true marker before each
      // dynamic descriptor tag, and a closing false.
      serializer.WriteVersion(1);
      serializer.Write(_SendOnChange);

      foreach (System.ComponentModel.PropertyDescriptor pd in Properties)
        if (pd is VDynamicPropertyDescriptor)
        {
          serializer.Write(true);
          serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag((VDynamicPropertyDescriptor)pd));
        }
      serializer.Write(false);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);

      // Reads in exactly the order Serialize wrote.
      _SendOnChange = (VBoolean)deserializer.ReadObject();

      var props = new System.Collections.ArrayList();
      while (deserializer.ReadBoolean())
        props.Add(deserializer.ReadObject());      
      // The descriptors are only created in OnDeserialization; until then the tags wait as late
      // data under the key "CM".
      deserializer.AddLateData(this, "CM", props);
    }

    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);
      System.Collections.ArrayList props;

      if (((IDeserializer)sender).TryGetLateData(this, "CM", out props))
        foreach (VDynamicPropertyDescriptor.SerialisationTag tag in props)
          Properties.Add(tag.Create());
      // Renumbers the restored descriptors 1, 2, 3… in collection order.
      FixupSorting(Properties);
    }

    protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
    {
      if ((groups & BGroup.A) != 0)
      {
        sendOnChange = _SendOnChange.Value;
      }

      // Any change to an input in group B sends at once while continuous sending is on: the
      // elements go into the bundle before the base's group Z sends it, or after the base when
      // its group A makes the writer anew.
      bool send = ((groups & BGroup.B) != 0) && sendOnChange;
      // Example: with only B set, the message goes out before the base runs. With A and B both
      // set, it goes out after the base has rebuilt its state.
      if (send && (groups & BGroup.A) == 0)
      {
        SendInternal();
        send = false;
      }

      groups = base.ValidateComponent2(renderer, device, groups);

      if (send)
      {
        SendInternal();
      }

      return (groups);
    }

    protected override void AddElements(OscBundle bundle)
    {
      // SanityCheck
      if (address != null)
      {
        var args = from pd in Properties.Cast<PropertyDescriptor>().Where(pd => pd is VDynamicPropertyDescriptor)
                   let vdpd = ((VDynamicPropertyDescriptor)pd)
                   select new { VDPD = vdpd, Value = ((Func<object>)(() =>{ try { return vdpd.GetValue(this); } catch { return null;}} ))() };

        try
        {
          // args is a lazy query, so the getters run here at ToArray, inside the try.
          bundle.AddElement(new OscElement(address, args.Select(a =>
          {
            var val = a.Value;
            // Tag 0 comes from the "stringUni" template and is wrapped as a Unicode OSC string.
            // Tag 1 ("stringAsc") is passed on as a plain string.
            if (val is string && a.VDPD.Tag == 0) // As UTF8 (C# Default String)
              val = new OscUnicodeString((string)a.Value);
            
            return val;
          }).ToArray()));
        }
        catch (Exception ex)
        {
          // A failure while building the element is logged without a popup, and the bundle stays
          // without it.
          VLog.Error(this, SR.E20837, ex, VPopup.Never);
        }
      }
    }


#region ICustomModel

    CustomModelTypes ICustomModel.CanAdd { get { return CustomModelTypes.PropertyInput; } }
    CustomModelTypes ICustomModel.CanDelete 
    {
      get 
      { 
        // Deletion is offered as soon as any dynamic descriptor is an input.
        foreach (var pd in Properties)
          if (pd is VDynamicPropertyDescriptor vpd
            && ((VDynamicPropertyDescriptor)pd).IsInput)
            return CustomModelTypes.PropertyInput;

        return CustomModelTypes.None; 
      }
    }

    object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
    {
      var res = new System.Collections.ArrayList();
      // Wraps each dynamic input in an ITEM so the editor can delete or edit it.
      if ((forType & CustomModelTypes.PropertyMask) != 0)
        foreach (var pd in Properties)
          if (pd is VDynamicPropertyDescriptor vpd
            && (forType & CustomModelTypes.PropertyInput) != 0
            && vpd.IsInput)
            res.Add(new ITEM(vpd.VProperty));

      return res.ToArray();
    }

    string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
    {
      addTypes = CustomModelTypes.Inputs;
      return Zalrafen.Kernel.MetaData.Nodes.OSCOut_CM_AddItem;
    }

    object ICustomModel3.GetItem(IMember m)
    {
      if (m != null)
      {
        // Rebuilds the wrappers for all deletable inputs and returns the one whose Property equals
        // m, or null if none does.
        foreach (var c in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All).Cast<ITEM>().ToArray())
          if (c.Property == m)
            return c;
      }
      return null;
    }

    object[] ICustomModel.GetAddItems(CustomModelTypes forType)
    {
      // Only input templates exist; any other type request gets null rather than an empty array.
      if ((forType & CustomModelTypes.PropertyInput) != 0)
        return propInputItems;
      return null;
    }

    bool ICustomModel.DeleteItem(object item)
    {
      ITEM oi = item as ITEM;
      if (oi != null)
        return oi.Delete(this);
      return false;
    }

    string ICustomModel.DefaultCategory { get { return ("Args"); } }

    bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
    {
      newInput = null;
      newOutput = null;
      ITEM oi = item as ITEM;
      if (oi != null)
        return oi.Add(this, name, cat, out newInput, out newOutput);
      return false;
    }

    public void MoveItem(object item, object target, bool before)
    {
      VProperty m = ((item is ITEM) ? ((ITEM)item).Property : null);
      VProperty tm = ((target is ITEM) ? ((ITEM)target).Property : null);
      if (m != null)
      {
        // Example with [a,b,c,d]: moving b before d removes b at 1, tidx 3 drops to 2, giving
        // [a,c,b,d]. Moving b after d gives [a,c,d,b].
        int idx = Properties.IndexOf(m.PropertyDescriptor);
        // With no target, moving the last property further down is a no-op.
        if ((idx + 1) == Properties.Count)
          if (!before && tm == null)
            return;

        int tidx = (tm != null) ? Properties.IndexOf(tm.PropertyDescriptor) : -1;
        // Without a target the move is one step. Before moves up (idx 0 gives tidx -1 and no
        // move). After moves down.
        if (tidx < 0)
        {
          if (before)
            tidx = idx - 1;
          else
            tidx = idx + 1;
        }

        if ((idx >= 0) && (tidx >= 0) && (idx != tidx))
        {
          // Removing the item first shifts later indexes down by one, so the target index is
          // corrected before the insert.
          if (idx < tidx) tidx--;
          if (!before) tidx++;

          // Not very nice, but works without changing any implementations
          for (int sz = Properties.Count; sz > 0; sz >>= 1)
          {
            if (sz == 1)
            {
              Properties.Add(m.PropertyDescriptor);
              Properties.RemoveAt(Properties.Count - 1);
              break;
            }
          }

          Properties.RemoveAt(idx);
          Properties.Insert(tidx, m.PropertyDescriptor);
        }
      }
      FixupSorting(Properties);
    }

    /// <summary>
    /// Used in two ways. It wraps an existing property for delete and edit, or it serves as an add
    /// template holding a title, value type and direction.
    /// </summary>
    [Localizable(false)]
    class ITEM : ICustomModelItem, ICustomModelItemDetails
    {
      string title;
      Type addType;
      bool isInput;

      object delObject;

      public VProperty Property { get { return delObject as VProperty; } }
      public string TooltipText { get; set; }
      public string Icon { get; set; }

      public bool CanChangeName { get { return true; } }

      public string Name
      {
        get
        {
          if (delObject is VProperty)
            return ((VProperty)delObject).PropertyDescriptor.Name;
          return null;
        }
        set
        {
          value = value?.Trim();
          // The name is trimmed first. Blank or unchanged names are ignored, and others are made
          // unique among the owner's members.
          if (value != Name && !string.IsNullOrWhiteSpace(value))
          {
            value = CustomModelHelper.GetUniqueMemberName(((VProperty)delObject).Owner, value);
            (((VProperty)delObject).PropertyDescriptor as VDynamicPropertyDescriptor).SetName(value);
          }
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
            (((VProperty)delObject).PropertyDescriptor as VDynamicPropertyDescriptor).SetCategory(value);
        }
      }


      /// <summary>
      /// Wrapper mode: the title is the property's current name, and Add has no type to match, so
      /// it returns false.
      /// </summary>
      public ITEM(VProperty p)
      {
        title = p.PropertyDescriptor.Name;
        delObject = p;
      }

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

      public bool Add(OSCOut pd, string name, string category, out IMember newInput, out IMember newOutput)
      {
        newInput = null;
        newOutput = null;
        VProperty vdres = null;
        try
        {
          // Without a name, a unique one is derived from the title, for example from "float".
          if (name == null)
            name = CustomModelHelper.GetUniqueMemberName(pd, ToString());

          // Each type gets a value holder in group B for inputs or Output otherwise, starting at
          // 0, false or null, followed by renumbering.
          if (addType == typeof(float))
          {
            pd.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput,
              vdres = new VSingle(isInput ? BGroup.B : BGroup.Output, pd, 0), typeof(float)));
            FixupSorting(pd.Properties);
            return true;
          }
          if (addType == typeof(int))
          {
            pd.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput,
              vdres = new VInt32(isInput ? BGroup.B : BGroup.Output, pd, 0), typeof(int)));
            FixupSorting(pd.Properties);
            return true;
          }
          if (addType == typeof(bool))
          {
            pd.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput,
              vdres = new VBoolean(isInput ? BGroup.B : BGroup.Output, pd, false), typeof(bool)));
            FixupSorting(pd.Properties);
            return true;
          }
          if (addType == typeof(string))
          {
            pd.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput,
              vdres = new VString(isInput ? BGroup.B : BGroup.Output, pd, null), typeof(string)) { Tag = 0 });
            FixupSorting(pd.Properties);
            return true;
          }
          if (addType == typeof(AsciiString))
          {
            pd.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput,
              vdres = new VString(isInput ? BGroup.B : BGroup.Output, pd, null), typeof(string)) { Tag = 1 });
            FixupSorting(pd.Properties);
            return true;
          }
        }
        finally
        {
          // Runs even when no type matched or an exception escapes, so the out parameter for the
          // direction is then null.
          if (isInput)
            newInput = vdres;
          else
            newOutput = vdres;
        }
        return false;
      }

      public bool Delete(OSCOut pd)
      {
        if (delObject is VProperty)
        {
          VProperty sp = (VProperty)delObject;
          // The descriptor is removed before the value holder is disposed, and the remaining
          // descriptors are renumbered.
          VComponent.SaveRemoveProperty(pd.Properties, sp.PropertyDescriptor);
          sp.Dispose();
          FixupSorting(pd.Properties);
          return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Marker type only: selecting it in Add creates a string input with Tag 1.
    /// </summary>
    private class AsciiString { }

    /// <summary>
    /// Templates returned by GetAddItems; each one creates an input.
    /// </summary>
    static ITEM[] propInputItems = new ITEM[]
    {
      new ITEM("float",    typeof(float),  true ) {  Icon = "AppIcons.CustomModelEditor.ValueFloat" },
      new ITEM("int",      typeof(int),    true ) {  Icon = "AppIcons.CustomModelEditor.ValueInteger" },
      new ITEM("bool",     typeof(bool),   true ) {  Icon = "AppIcons.CustomModelEditor.ValueBoolean" },
      new ITEM("stringUni",typeof(string), true ) {  Icon = "AppIcons.CustomModelEditor.ValueString" },
      new ITEM("stringAsc",typeof(AsciiString), true ) {  Icon = "AppIcons.CustomModelEditor.ValueString" },
    };

    /// <summary>
    /// Gives dynamic descriptors sort numbers from 1 in collection order and skips all other
    /// descriptors; three dynamic ones get 1, 2, 3.
    /// </summary>
    internal static void FixupSorting(PropertyDescriptorCollection properties)
    {
      int sort = 1;
      foreach (var p in properties)
        if (p is VDynamicPropertyDescriptor pd)
          pd.SetSort(sort++, 0);
    }

#endregion ICustomModel

  }

}
