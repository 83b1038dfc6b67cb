/*
 * Wizard contract displayed as Create Project, creating a project from a ProjectFile.
 */
namespace Zalrafen.Kernel.Sys
{
  using Zalrafen.Kernel.CModel;

  [DisplayName("Create Project")]
  public interface ICreateProjectWizard : IWizard
  {
    void CreateProject(ProjectFile projectFile);
  }
}
