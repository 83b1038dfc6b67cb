/*
 * An analyzer is wrapped in a managed resource, and the analyzer type is chosen to match the
 * parameter set. AnalyzerRG disposes the analyzer held by a reused resource before creating the
 * new one. It then stores the result in that resource or in a new VResAnalyzer. If creation fails
 * or the parameter set is not accepted, a resource still comes back but holds no analyzer, so
 * IsAlive and IsValid report false.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Gfx;

using Zalrafen.Kernel.CModel;

using static Zalrafen.Video.VideoPipe;

namespace Zalrafen.Sound {
  class VResAnalyzer : VResource {

    public VResAnalyzer(VResourceManager resManager, VDevice device, AnalyzerBase a) : base(resManager, device) {
      Set(a);
    }

    protected override void DisposeUnmanagedResource() {
      Set(null);
    }
    public override bool IsAlive => Analyzer != null;

    public override object Value => Analyzer;

    public override bool IsValid => Analyzer != null;

    public override ResourceMemoryLoad ResourceMemoryUse => new ResourceMemoryLoad(
      new MemoryUsage(8192, true),
      new MemoryUsage(0)
    );

    public override ResourceInfo ResourceInformation => new ResourceInfo {
      Category = ResourceCategories.VideoAudio,
      Name = "Audio analyzer",
    };

    public AnalyzerBase Analyzer { get; private set; }
    /// <summary>
    /// Disposes any analyzer already held before storing the new one. Calling Set(null) is how the
    /// resource releases its analyzer.
    /// </summary>
    public void Set(AnalyzerBase a) {
      if (Analyzer != null) {
        Analyzer.Dispose();
      }
      Analyzer = a;
    }
  }

  class AnalyzerRG : IResourceGenerator {

    public static AnalyzerRG Singleton = new AnalyzerRG();

    public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device) {

      AnalyzerBase a = null;
      // This cast sits outside the try, so a parameter set that is not an IAnalyzerPS throws to
      // the caller instead of being logged.
      var ps = ((IAnalyzerPS)parameterSet).BasePS;
      try {
        (reuse as VResAnalyzer)?.Set(null);

        // Pair values outside 0 to 7, or a parameter set type the switch does not list, leave no
        // analyzer.
        if (ps.Pair >= 0 && ps.Pair < 8) {
          switch (parameterSet) {
            case AnalyzerScope.PS s: a = new AnalyzerScope(ref s, device.VRenderer.ClusterClock); break;
            case AnalyzerSpectrum.PS f: a = new AnalyzerSpectrum(ref f, device.VRenderer.ClusterClock); break;
            case AnalyzerVUMeter.PS v: a = new AnalyzerVUMeter(ref v, device.VRenderer.ClusterClock); break;
          }
        }
      } catch (Exception exc) {
        VLog.Error(creator, SR.E20403, exc, VPopup.Never);
      }

      if (reuse != null) {
        ((VResAnalyzer)reuse).Set(a);
        reuse.IsProfileDependent = true;
        return reuse;
      } else {
        return new VResAnalyzer(manager, device, a) {
          IsProfileDependent = true
        };
      }
    }

    public MemoryPools ResourceMemoryPool => MemoryPools.System;

    public PerfMon.Token PerformanceToken => VResourceManager.VResMiscToken;
  }

}
