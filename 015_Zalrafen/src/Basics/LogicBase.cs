/*
 * Abstract base type whose constructor only forwards site and name to VComponent.
 */
namespace Zalrafen.Basics
{
  public abstract class LogicBase : Zalrafen.Kernel.CModel.VComponent
  {
    public LogicBase(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name) { }
  }
}
