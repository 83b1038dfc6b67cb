/*
 * Binds a field that holds a VEvent and is marked with OrdinaryEventAttribute to its owner object
 * through reflection. Construct fills the field when it is empty. Serialize writes the member name
 * and then the event, and Deserialize reads the event back into the field. Both the newly built
 * event and the one read back pass through SetVEvent, which copies the attribute's category onto
 * them.
 */
using System.Reflection;
using System.ComponentModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
  internal class OrdinaryEvent : OrdinaryMember
  {
    public static OrdinaryEvent Create(FieldInfo fld, OrdinaryEventAttribute attr)
    {
      // Without the attribute the field is not an event member, so the caller gets null rather
      // than an instance.
      if (attr == null) return null;
      return new OrdinaryEvent(fld, attr);
    }
    public override void Serialize(object owner, ISerializer serializer)
    {
      var vEvent = fld.GetValue(owner) as VEvent;

        serializer.Write(Name);
      serializer.Write(vEvent);
    }
    public override IMember Deserialize(object owner, IDeserializer deserializer)
    {
      // Only the event object is read here, so the stream is expected to be positioned just past
      // the name that Serialize writes first.
      var vEvent = deserializer.ReadObject() as VEvent;

      SetVEvent(owner, vEvent);

      return vEvent;
    }
    private OrdinaryEvent(FieldInfo fld, OrdinaryEventAttribute attr) : base(fld.DeclaringType)
    {
      this.fld = fld;
      this.attr = attr;
    }
    public override string Name { get { return fld.Name; } }
    public override string Category { get { return attr.Category; } }
    public override bool AutoHide { get { return attr.AutoHide; } }
    public override bool Construct(object owner, bool deserializing, bool silent)
    {
      var pgOwner = GetPropertyGroup(owner);
      var cOwner = GetComponent(owner);
      var vEvent = GetVEvent(owner);
      if (vEvent == null)
      {
        if (pgOwner != null)
        {
          vEvent = new VGroupEvent(pgOwner, fld.Name, "*")
          {
            Favored = attr.Favored
          };
        }
        else
        {
          vEvent = new VStaticEvent(BGroup.A, cOwner, fld.Name, attr.Category ?? "Misc")
          {
            Favored = attr.Favored
          };
        }
        SetVEvent(owner, vEvent);
      }
      return vEvent != null;
    }
    private void SetVEvent(object owner, VEvent vEvent)
    {
      // A null vEvent, e.g. when the deserialized object is not a VEvent, is stored as is.
      if (vEvent != null) vEvent.Category = attr.Category;
      fld.SetValue(owner, vEvent);
    }
    public VEvent GetVEvent(object owner) { return fld.GetValue(owner) as VEvent; }
    private FieldInfo fld;
    private OrdinaryEventAttribute attr;
  }
}
