using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using SR = global::SR;

namespace Zalrafen.Sound {
  /// <summary>
  /// Base Presentation Group for the settings and output data of an audio analyzer.
  /// </summary>
  [MetaData]
  abstract class PgAnalyzerBase : PropertyGroup {
    /// <summary>
    /// Returns null when no matching analyzer result exists; signed tells whether data can be
    /// negative.
    /// </summary>
    public abstract float[] GetData(Sound.VResAnalyzer res, out bool signed);
    /// <summary>
    /// Builds the typed parameter set for the analyzer this group drives.
    /// </summary>
    public abstract System.ValueType MakePS(ref Sound.AnalyzerBasePS baseps);

    public PgAnalyzerBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
      SetFlag(PgFlags.Collapsed, false);
    }
  }
}
