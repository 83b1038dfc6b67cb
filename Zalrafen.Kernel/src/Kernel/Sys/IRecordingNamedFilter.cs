/*
 * Named filter component with a group, told old and new names on rename.
 */
namespace Zalrafen.Kernel.Sys
{
  using Zalrafen.Kernel.CModel;

  public interface IRecordingNamedFilter : IVComponent
  {
    string FilterName { get; }
    RecodringNamedFilterGroup FilterGroup { get; }
    void NotifyFilterNameChanged(string oldFilterName, string newFilterName);
  }
}
