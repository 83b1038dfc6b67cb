/*
 * Level meter results are turned into a single display value. Mode and Window are in group A: they
 * shape the analyzer through MakePS and invalidate the component when changed. Logarithmic, Floor
 * and Falloff are in group B and act only in GetData, which holds a decaying peak and can map it
 * to a 0-to-1 scale above Floor.
 */
using System;

using SR = global::SR;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Sound {
  /// <summary>
  /// Presentation Group that turns level meter results into a single level value.
  /// </summary>
  [MetaData]
  class PgAnalyzerVUMeter : PgAnalyzerBase, IFinalDeserializationCallback {
    public enum VUMode {
      Peak = 0, RMS = 1,
    } 

    [OrdinaryProperty(null, Category = "Settings", BGroup = BGroup.A, Default = VUMode.Peak, Sort = 10, PropertyType = typeof(VUMode))]
    VInt32 Mode;

    [OrdinaryProperty(null, Category = "Settings", BGroup = BGroup.A, Default = 16f, Sort = 10, Min = 10f, Max = 250f, Unit = "ms")]
    VSingle Window;

    [OrdinaryProperty(null, Category = "Settings", BGroup = BGroup.B, Default = false, Sort = 20)]
    VBoolean Logarithmic;

    [OrdinaryProperty(null, Category = "Settings", BGroup = BGroup.B, Min = -90f, Max = -0f, Default = -60f, Unit = "dB", Sort = 22)]
    VSingle Floor;

    [OrdinaryProperty(null, Category = "Settings", BGroup = BGroup.B, Min = 0, Max = 100, Default = 100, DisplayMode = MinMaxDisplayMode.Bar, Percentage = true, Sort = 30)]
    VSingle Falloff;

    float[] output;
    /// <summary>
    /// Level held across calls. It decays by the hold factor and jumps up to any higher reading.
    /// </summary>
    float peak;

    public PgAnalyzerVUMeter(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {
      UpdateHiddenProperties();
    }

    public override string StaticName { get { return DN; } }

    public override string DisplayName {
      get {
        return null;
      }
    }

    public override float[] GetData(Sound.VResAnalyzer res, out bool signed) {
      signed = false;

      Sound.AnalyzerVUMeter a = res?.Analyzer as Sound.AnalyzerVUMeter;

      bool log = this.Logarithmic.Value;
      float floor = Misc.Clamp(Floor.Value, -90, 0);
      float fill = Misc.Clamp(Falloff.Value, 0, 100) / 100.0f;
      // Falloff 100% gives hold factor 0, so the value follows each reading; 50% keeps 0.75 of the
      // last peak per call.
      fill = 1 - (fill * fill);

      var rs = a?.GetResult() as Sound.AnalyzerVUMeter.Result;
      if (rs == null)
        return null;

      float data = rs.VU;

      peak = Sound.AnalyzerBase.FixDenormal(Math.Max(data, peak * fill));
      if (log) {
        double range = Math.Pow(10.0, -floor / 20.0);
        // Note: Using double to correct a float-rounding-issue at x==0.999f
        double cf = 1 / Math.Log(range);
        // Example with Floor at -20 dB: range is 10, so a peak of 0.1 maps to 0 and 1 maps to 1.
        // The log is taken of the held peak, not of the raw reading.
        data = (float)Math.Max(0, Math.Log(peak * range) * cf);
      } else {
        data = peak;
      }


      if (output == null)
        output = new float[1];
      output[0] = data;
      return output;
    }

    public override System.ValueType MakePS(ref Sound.AnalyzerBasePS baseps) {
      // Window milliseconds are multiplied by 48 to get samples. The default 16 ms gives 768
      // samples and 250 ms gives 12000, within the 16384-sample ring.
      var ps = new Sound.AnalyzerVUMeter.PS { Base = baseps, RMS = Mode.Value == (int)VUMode.RMS, Window = (int)(48 * Misc.Clamp(Window.Value, 10, 250)) };
      return ps;
    }

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups) {
      if (groups.HasFlag(BGroup.A))
        Component.Invalidate(BGroup.A);

      if (groups.HasFlag(BGroup.B)) {
        UpdateHiddenProperties();
      }
    }

    public void OnDeserialization(object sender, StreamingContext context) {
      UpdateHiddenProperties();
    }

    void UpdateHiddenProperties() {
      // Floor only matters on the logarithmic scale, so it is hidden otherwise. Editors are
      // refreshed so the change shows.
      Floor.Hidden = !Logarithmic.Value;
      Global.GLOBALBRIDGE?.RefreshEditors(this, false);
    }


  }

}
