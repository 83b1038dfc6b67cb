/*
 * Create Scene wizard contract returning a named VScene under a parent window.
 */
namespace Zalrafen.Kernel.Sys
{
  using Zalrafen.Kernel.CModel;
  using System.Windows.Forms;

  [DisplayName("Create Scene")]
  public interface ICreateSceneWizard : IWizard
  {
    VScene CreateScene(IWin32Window parent, string name);
  }
}
