/*
 * Keeps a base DevCfg, a DevCfg of replacement values and a DevCfgField selection, and merges them
 * through DevCfg.Override when GetResult is called.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Config
{
  internal class OverrideDevCfg : CFG_Base
  {
    public static readonly OverrideDevCfg DEFAULT = new OverrideDevCfg();

    public DevCfg original;
    public DevCfg overrides;
    public DevCfgField fields;

    public DevCfg GetResult() { return DevCfg.Override(original, overrides, fields); }
    public void CopyFromOriginal(DevCfgField fields) { overrides.Override(original, fields); }

    /// <summary>
    /// Uses clones of DevCfg.DEFAULT rather than the shared instance itself, with a field selection
    /// of 0.
    /// </summary>
    public OverrideDevCfg()
      : this((DevCfg)DevCfg.DEFAULT.Clone(), (DevCfg)DevCfg.DEFAULT.Clone(), 0)
    {
    }

    public OverrideDevCfg(DevCfg original, DevCfg overrides, DevCfgField fields)
    {
      this.original = original;
      this.overrides = overrides;
      this.fields = fields;
    }

    protected override IConfiguration GetDefault()
    {
      return DEFAULT;
    }

    protected override void CopyValues(IConfiguration config)
    {
      // Throws InvalidCastException if config is not an OverrideDevCfg.
      OverrideDevCfg devCfg = (OverrideDevCfg)config;

      // CopyFrom fills the existing objects, so references to original and overrides stay the
      // same.
      original.CopyFrom(devCfg.original);
      overrides.CopyFrom(devCfg.overrides);
      fields = devCfg.fields;
    }
  }

}
