/*
 * Declares an interface through which implementing types expose a single read-only integer,
 * OfficeDocumentOrdinal.
 */
using Zalrafen.NodeSupport.Attributes;
using System.Windows.Forms;
using Zalrafen.NodeSupport.CModel;
using Zalrafen.NodeSupport.Indexers;
using Zalrafen.NodeSupport.Security;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Mixing;


#pragma warning disable 169, 1591

namespace Zalrafen.Data.Design
{
  public interface IMSOfficeDocument
  {
    int OfficeDocumentOrdinal { get; }
  }
}
