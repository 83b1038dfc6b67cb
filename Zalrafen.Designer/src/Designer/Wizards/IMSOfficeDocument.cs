/*
 * Exposes one read-only integer, OfficeDocumentOrdinal, to implementing classes.
 */
namespace Zalrafen.Designer.Wizards
{
  public interface IMSOfficeDocument
  {
    int OfficeDocumentOrdinal
    {
      get;
    }
  }
}
