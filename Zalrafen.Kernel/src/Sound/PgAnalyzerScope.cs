using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using VD = Zalrafen.Kernel.Gfx.VDevice;

namespace Zalrafen.Sound
{
  #region "Scope"

  /// <summary>
  /// Property group for the <see cref="AnalyzerScope"/>.
  /// </summary>
  [MetaData]
  internal class PgAnalyzerScope : PgAnalyzerBase
  {
    #region Settings

    /// <summary>
    /// The size of the result array.
    /// </summary>
    [OrdinaryProperty(Category = "Settings", Min = 1, Max = 8000, Default = 800, Sort = 5)]
    VInt32 Size;

    /// <summary>
    /// Snaps begin of buffer to zero crossing.
    /// </summary>
    [OrdinaryProperty(Category = "Settings", Default = true, Sort = 10)]
    VBoolean SyncToZeroCrossing;

    /// <summary>
    /// The High Cut lets you decide how much of the high frequencies of the input signal should be used.
    /// </summary>
    [OrdinaryProperty(Category = "Settings", Min = 0f, Max = 100f, Default = 0f, DisplayMode = MinMaxDisplayMode.Bar, Percentage = true, Sort = 20)]
    VSingle HighCut;

    #endregion

    #region Initialization

    /// <inheritdoc />
    public PgAnalyzerScope(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

    /// <inheritdoc />
    public override string StaticName { get { return DN; } }

    /// <inheritdoc />
    public override string DisplayName { get { return null; } }

    #endregion

    /// <inheritdoc />
    public override float[] GetData (VResAnalyzer res, out bool signed)
    {
      // A missing resource, a non-scope analyzer or a missing result each make this return null
      // instead of throwing.
      AnalyzerScope analyzerScope = res?.Analyzer as AnalyzerScope;
      AnalyzerScope.Result result = analyzerScope?.GetResult() as AnalyzerScope.Result;
      // Scope samples are always reported as signed, even when null is returned.
      signed = true;

      return result?.scope;
    }

    /// <inheritdoc />
    public override ValueType MakePS (ref AnalyzerBasePS baseps)
    {
      // The percentage is clamped to 0..1 and inverted, then squared into HCCoeff. For example,
      // HighCut 50 gives 0.5 and a coefficient of 0.25, HighCut 0 gives 1, and HighCut 100 gives
      // 0.
      var hcLinear = 1f - Misc.Clamp(HighCut.Value / 100f, 0f, 1f);
      baseps.HCCoeff = hcLinear * hcLinear;
      // OutSize is clamped again to the property's 1..8000 range.
      return new AnalyzerScope.PS
      {
        Base   = baseps,
        OutSize = Misc.Clamp(Size.Value, 1, 8000),
        SyncToZero = SyncToZeroCrossing.Value,
      };
    }
    
    /// <inheritdoc />
    public override void Validate (VRenderer renderer, VDevice device, ref BGroup groups)
    {
      // Only a BGroup.A flag triggers invalidation here.
      if (groups.HasFlag(BGroup.A))
        Component.Invalidate(BGroup.A);
    }
  }

  #endregion
}
