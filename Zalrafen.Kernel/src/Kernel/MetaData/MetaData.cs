/*
 * Declares the two metadata kinds, Root and Class, and an interface exposing ApplyResources.
 */
using System.Reflection.Emit;

namespace Zalrafen.Kernel.MetaData
{
  public enum MetaDataType
  {
    Root,
    Class,
  }

  public interface IApplyResources
  {
    void ApplyResources();
  }
}
