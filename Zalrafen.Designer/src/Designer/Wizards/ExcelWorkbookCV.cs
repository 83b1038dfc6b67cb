/*
 * Supplies one custom verb for an Excel workbook: when Instance holds an ExcelWorkbook, GetVerbs
 * offers "Open Excel Workbook", and InvokeVerb with index 0 passes the workbook's file URI to the
 * designer's document manager to open in the explorer.
 */
using System.ComponentModel.Design;
using System.ComponentModel;

namespace Zalrafen.Designer.Wizards
{
  public class ExcelWorkbookCV : Zalrafen.Kernel.CModel.ICustomVerbs
  {
    private Zalrafen.Data.ExcelWorkbook wb;

    public ExcelWorkbookCV()
      : base() 
    {
    }

    public object Instance
    {
      get
      {
        return wb;
      }
      set
      {
        // Any other type, or null, leaves wb null, which makes GetVerbs return an empty array and
        // InvokeVerb do nothing.
        wb = value as Zalrafen.Data.ExcelWorkbook;
      }
    }

    public Zalrafen.Kernel.CModel.CustomVerb[] GetVerbs()
    {
      if (wb == null) return new Zalrafen.Kernel.CModel.CustomVerb[] {};
      
      return new Zalrafen.Kernel.CModel.CustomVerb[]{
        new Zalrafen.Kernel.CModel.CustomVerb("Open Excel Workbook", "Open Excel Workbook", Zalrafen.Designer.Properties.Resources.Excel)
      };
    }

    public int DefaultToolboxVerb { get { return -1; } }

    public void InvokeVerb(int index)
    {
      if (wb == null) return;

      switch (index) 
      {
        case 0:

          System.Uri file = wb.File;
          Shared.IDocumentManager dm = Shared.VDesigner.ZalrafenDesigner.DocumentManager;

          dm.OpenInExplorer(file);

          break;
      }
    }
  }
}
