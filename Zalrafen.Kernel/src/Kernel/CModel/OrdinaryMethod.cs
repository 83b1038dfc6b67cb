/*
 * Binds a field that holds a VMethod and is marked with OrdinaryMethodAttribute to the handler
 * method passed in as mth. Construct creates the VMethod only while the field is empty: it builds
 * the group form when the owner has a property group and the static form otherwise. Serialize
 * writes the name and then the object. Deserialize reads the object and stores it through
 * SetVMethod.
 */
using System.Reflection;
using System.ComponentModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
  internal class OrdinaryMethod : OrdinaryMember
  {
    public static OrdinaryMethod Create(FieldInfo fld, MethodInfo mth, OrdinaryMethodAttribute attr)
    {
      if (attr == null) return null;
      return new OrdinaryMethod(fld, mth, attr);
    }
    public override void Serialize(object owner, ISerializer serializer)
    {
      var bOp = fld.GetValue(owner) as VMethod;

        serializer.Write(this.Name);
      serializer.Write(bOp);
    }
    public override IMember Deserialize(object owner, IDeserializer deserializer)
    {
      var bOp = deserializer.ReadObject() as VMethod;

      SetVMethod(owner, bOp);

      return bOp;
    }
    private OrdinaryMethod(FieldInfo fld, MethodInfo mth, OrdinaryMethodAttribute attr) : base(fld.DeclaringType)
    { 
      this.fld = fld;
      this.mth = mth;
      this.attr = attr;
    }
    public override string Name { get { return fld.Name; } }
    public override string Category { get { return attr.Category; } }
    public override bool AutoHide { get { return attr.AutoHide; } }
    public override bool Construct(object owner, bool deserializing, bool silent)
    {
      var pgOwner = GetPropertyGroup(owner);
      var cOwner = GetComponent(owner);
      var vOperation = GetVMethod(owner);
      // A field that already holds a VMethod is left unchanged and counts as success.
      if (vOperation == null)
      {
        if (pgOwner != null)
        {
          vOperation = new VGroupMethodWithHandler(pgOwner, fld.Name, mth, false)
          {
            Favored = attr.Favored,
          };
        }
        else
        {
          vOperation = new VStaticMethod(BGroup.A, cOwner, fld.Name, mth, false, attr.Category ?? "Misc")
          {
            Favored = attr.Favored
          };
        }
        SetVMethod(owner, vOperation);
      }
      return vOperation != null;
    }
    private void SetVMethod(object owner, VMethod vMethod)
    {
      // The handler is reattached to every group method stored here, so one read back by
      // Deserialize gets this member's mth, the same as a newly built one.
      if(vMethod is VGroupMethodWithHandler vgmwh)
      {
        vgmwh.Handler = mth;
      }
      fld.SetValue(owner, vMethod);
    }
    public VMethod GetVMethod(object owner) { return fld.GetValue(owner) as VMethod; }
    private FieldInfo fld;
    private MethodInfo mth;
    private OrdinaryMethodAttribute attr;
  }
}
