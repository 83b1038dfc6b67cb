/*
 * Declares an IAbsBase contract exposing readable and writable AbsBlocked flags.
 */
namespace Zalrafen.Kernel.Sys
{

  public interface IAbsBlocking : IAbsBase
  {
    AbsBlocked BlockFlags { get; set; }
  }

}
