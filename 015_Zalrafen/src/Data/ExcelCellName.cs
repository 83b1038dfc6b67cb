/*
 * Resolves a spreadsheet range through a workbook-level defined name rather than through a cell
 * address. The bindable ExcelName value is copied into a private cached field only during a
 * Validate pass. GetRange and Name both read that cached copy, so a newly set name takes effect
 * only after validation. The component's Name is that defined name and cannot be renamed.
 * Serialization writes version 1 and then the name value.
 */
using System;

using Syncfusion.ExcelRW;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Data
{
  [Serializable]
  [ClassIcon("Icons.ExcelCell.png", "Zalrafen.Nodes.Design")]
  [Zalrafen.Kernel.CModel.VToolBoxItem( "Excel Cell (Name)", "", "Icons.ExcelCell.png", "Zalrafen.Nodes.Design",
    BaseItem = typeof(ExcelCellBase)
    )]
  [System.ComponentModel.Category("Data")]
  public class ExcelCellName : ExcelCellBase
  {
    protected VString _ExcelName;

    /// <summary>
    /// Snapshot of _ExcelName taken in ValidateComponent2. It stays null until the first Validate
    /// pass, and while null, Name returns "" and GetRange returns null.
    /// </summary>
    string excelName;

    [VBindable]
    [System.ComponentModel.Category("Excel")]
    [System.ComponentModel.DefaultValue("")]
    public string ExcelName
    {
      get { return _ExcelName.Value; }
      set { _ExcelName.SetValue(value); }
    }


    public override bool CanChangeName
    {
      get
      {
        return false;
      }
    }

    public override string Name
    {
      get
      {
        return (excelName == null) ? "" : excelName;
      }
    }



    public ExcelCellName(VSite site, string name)
      : base(site, name)
    {
      _ExcelName = new VString(BGroup.Validate, this, "");
    }

    protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer,
      System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      serializer.WriteVersion((byte)1);
      serializer.Write(_ExcelName);
    }

    protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer,
      System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion((byte)1);
      // Reads in the same order that Serialize wrote, right after the base class data.
      _ExcelName = (VString)deserializer.ReadObject();
    }

    protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
    {
      if ((groups & BGroup.Validate) != 0)
      {
        excelName = _ExcelName.Value;
      }
      return base.ValidateComponent2(renderer, device, groups);
    }


    protected override IRange GetRange(IWorkbook wb)
    {
      try
      {
        // A null workbook or an empty or unset name yields no range. Any failure in the name
        // lookup is caught below and also yields null.
        if (wb == null || excelName == null || excelName == "") return null;
        return wb.Names[excelName].RefersToRange;
      }
      catch
      {
        return null;
      }
    }
  }
}
