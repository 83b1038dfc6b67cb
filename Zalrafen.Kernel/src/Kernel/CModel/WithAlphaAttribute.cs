/*
 * Marks a property or field with a single flag for alpha and offers shared Yes and No instances;
 * equality and hash follow that flag alone.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
  public class WithAlphaAttribute : Attribute
  {
    /// <summary>
    /// Shared instances; Default is the same object as No, so IsDefaultAttribute is true for any
    /// attribute without alpha.
    /// </summary>
    public static readonly WithAlphaAttribute No = new WithAlphaAttribute(false);
    public static readonly WithAlphaAttribute Yes = new WithAlphaAttribute(true);
    public static readonly WithAlphaAttribute Default = No;

    private bool withAlpha;
    /// <summary>
    /// The flag is set only by the constructor, so an instance never changes after construction.
    /// </summary>
    public bool WithAlpha { get { return withAlpha; } }

    public WithAlphaAttribute(bool withAlpha)
    {
      this.withAlpha = withAlpha;
    }

    public override bool Equals(object obj)
    {
      if (obj == this) return true;
      WithAlphaAttribute a = obj as WithAlphaAttribute;
      if (a == null) return false;

      return a.withAlpha == withAlpha;
    }

    public override int GetHashCode()
    {
      // A bool hashes to one value per flag, so attributes that Equals treats as equal always hash
      // alike.
      return withAlpha.GetHashCode();
    }

    public override bool IsDefaultAttribute()
    {
      return Equals(Default);
    }
  }
}
