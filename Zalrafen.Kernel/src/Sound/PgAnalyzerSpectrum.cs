/*
 * Spectrum analyzer results are turned into display bands. GetData takes the magnitudes of the
 * first 1024 FFT bins and keeps a decaying peak per bin. It averages bins into linear bands or
 * table-driven logarithmic bands, and can map each band to a 0-to-1 decibel scale above Floor.
 * MakePS passes only the shared base settings to the analyzer, so these display settings take
 * effect on the next GetData call without a new analyzer. The per-bin peaks and the output array
 * persist between calls.
 */
using System;

using SR = global::SR;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Sound;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;

using System.Runtime.Serialization;

namespace Zalrafen.Sound {
  /// <summary>
  /// Presentation Group that turns spectrum analyzer results into frequency bands.
  /// </summary>
  [MetaData]
  class PgAnalyzerSpectrum : PgAnalyzerBase, IFinalDeserializationCallback {
    public enum FFTBands {
      [DisplayName("1024 (linear)")]
      Lin1024,

      [DisplayName("512 (linear)")]
      Lin512,

      [DisplayName("256 (linear)")]
      Lin256,

      [DisplayName("128 (linear)")]
      Lin128,

      [DisplayName("64 (linear)")]
      Lin64,

      [DisplayName("32 (linear)")]
      Lin32,

      [DisplayName("16 (linear)")]
      Lin16,
      
      [DisplayName("30 (logarithmic)")]
      Log30,

      [DisplayName("20 (logarithmic)")]
      Log20,

      [DisplayName("10 (logarithmic)")]
      Log10,

    }

    /// <summary>
    /// Bins per band, lowest frequency first. The ten widths add up to exactly 1024.
    /// </summary>
    static readonly int[] bands10 = new int[] { 2, 2, 4, 8, 16, 32, 64, 128, 256, 512 };
    /// <summary>
    /// These widths add up to 1058, so the SIZE check in the averaging loop cuts the last band to
    /// 224 bins.
    /// </summary>
    static readonly int[] bands20 = new int[] {
      1, 2, 2, 3, 4, 5, 7,
      9, 12, 16, 21, 28, 37, 49, 64, 85,
      112, 148, 195, 258
    };
    /// <summary>
    /// These widths add up to 1037, so the last band is cut to 150 bins.
    /// </summary>
    static readonly int[] bands30 = new int[] {
      1, 1, 2, 2, 2, 3, 3, 4, 5,
      5, 6, 8, 9, 11, 13, 15, 18, 21, 25, 30,
      35, 42, 50, 59, 70, 83, 98, 116, 137, 163
    };

    [OrdinaryProperty(null, Category = "Settings", Default = FFTBands.Lin1024, Sort = 5, PropertyType = typeof(FFTBands))]
    VInt32 Bands;

    [OrdinaryProperty(null, Category = "Settings", Default = true, Sort = 10)]
    VBoolean Logarithmic;

    [OrdinaryProperty(null, Category = "Settings", Min = -90f, Max = -0f, Default = -60f, Unit = "dB", Sort = 12)]
    VSingle Floor;

    [OrdinaryProperty(null, Category = "Settings", Min = 0, Max = 100, Default = 100, DisplayMode = MinMaxDisplayMode.Bar, Percentage = true, Sort = 22)]
    VSingle Falloff;

    const int SIZE = 1024;
    float[] spectrum ;
    float[] output;

    public PgAnalyzerSpectrum(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {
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

      Sound.AnalyzerSpectrum a = res?.Analyzer as Sound.AnalyzerSpectrum;
      Sound.AnalyzerSpectrum.Result rs = a?.GetResult() as Sound.AnalyzerSpectrum.Result;
      if (rs == null)
        return null;

      bool log = this.Logarithmic.Value;

      float floor = Misc.Clamp(Floor.Value, -90, 0);
      float fill = Misc.Clamp(Falloff.Value, 0, 100) / 100.0f;
      // Falloff is squared into a hold factor. 100% gives 0, so there is no hold; 50% gives 0.75;
      // 0% gives 1, so peaks never fall.
      fill = 1 - (fill * fill);

      if (spectrum == null)
        spectrum = new float[Sound.AnalyzerSpectrum.FFT_SIZE / 2];

      int cnt;
      for (cnt = 0; cnt < SIZE; cnt++) {
        float re = rs.fftdata[cnt].Re;
        float im = rs.fftdata[cnt].Im;
        // The magnitude is scaled by 1024, half the FFT length.
        float m = (float)Math.Sqrt(re * re + im * im) / SIZE;

        // Keeps the larger of the new magnitude and the decayed old one, so bins fall back
        // gradually.
        spectrum[cnt] = Sound.AnalyzerBase.FixDenormal(Math.Max(m, spectrum[cnt] * fill));
      }

      int bincount = 0;
      int bands = 1;
      int[] special_bands = null;

      switch ((FFTBands)Bands.Value) {
        case FFTBands.Lin512: bincount = 512; bands = 2; break;
        case FFTBands.Lin256: bincount = 256; bands = 4; break;
        case FFTBands.Lin128: bincount = 128; bands = 8; break;
        case FFTBands.Lin64: bincount = 64; bands = 16; break;
        case FFTBands.Lin32: bincount = 32; bands = 32; break;
        case FFTBands.Lin16: bincount = 16; bands = 64; break;
        case FFTBands.Log30: bincount = 30; special_bands = bands30; break;
        case FFTBands.Log20: bincount = 20; special_bands = bands20; break;
        case FFTBands.Log10: bincount = 10; special_bands = bands10; break;
        default: bincount = SIZE; bands = 1; break;
      }

      // Reallocated only when the band count changes. Until then callers get the same array,
      // overwritten on each call.
      if (output == null || output.Length != bincount)
        output = new float[bincount];

      int srci = 0;
      for (int i = 0; i < bincount; i++) {
        int numVals = (special_bands != null) ? special_bands[i] : bands;
        float sum = 0;
        int j;
        for (j = 0; j < numVals && srci < SIZE; j++)
          sum += spectrum[srci++];
        // Divides by the number of bins actually taken, so a band that was cut short is still an
        // average.
        output[i] = sum / j;
      }

      if (log) {
        // With Floor at -60 dB, range is 1000. A level of 1 maps to 1, 0.001 (-60 dB) maps to 0,
        // and about 0.0316 (-30 dB) maps to 0.5. Anything below the floor is clamped to 0.
        double range = Math.Pow(10.0, -floor / 20.0);
        // Note: Using double to correct a float-rounding-issue at x==0.999f
        double cf = 1 / Math.Log(range);
        for (int i = 0; i < bincount; i++) {
          output[i] = (float)Math.Max(0, Math.Log(output[i] * range) * cf);
        }
      }

      return output;
    }

    public override System.ValueType MakePS(ref Sound.AnalyzerBasePS baseps) {
      var ps = new Sound.AnalyzerSpectrum.PS { Base = baseps, };
      return ps;
    }

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups) {
      if (groups.HasFlag(BGroup.A)) {
        UpdateHiddenProperties();
      }
    }

    public void OnDeserialization(object sender, StreamingContext context) {
      UpdateHiddenProperties();
    }

    void UpdateHiddenProperties() {
      Floor.Hidden = !Logarithmic.Value;
      Global.GLOBALBRIDGE?.RefreshEditors(this, false);
    }


  }

}
