/*
 * Holds a DMX Range as a VResource owned by a VResourceManager, and reports it valid and alive
 * while a range is held. SetRange, which the constructor also uses, calls DisposeResource before
 * storing the new range. DisposeResourceInternal disposes the held range, ignores any exception it
 * throws, clears it and then runs the base cleanup.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.DeviceIO;
using Zalrafen.DeviceIO.DMX;

namespace Zalrafen.DeviceIO {
  public class VResDMXRange : VResource {
    private Range range;

    public override bool IsValid {
      get { return (range != null); }
    }
    public override bool IsAlive {
      get { return (this.range != null); }
    }
    public override object Value {
      get { return this.range; }
    }
    public override ResourceInfo ResourceInformation {
      get {
        string id = null;
        // The id stays null unless ParameterSet implements IResourcePSName.
        if (ParameterSet is IResourcePSName)
          id = ((IResourcePSName)ParameterSet).GetResourcePSName();
        return new ResourceInfo(ResourceCategories.Data, id);
      }
    }
    public override ResourceMemoryLoad ResourceMemoryUse {
      get {
        // Memory use is None when no range is held and Unknown otherwise.
        return (this.range == null ? 
          ResourceMemoryLoad.None
          : ResourceMemoryLoad.Unknown);
      }
    }
    public Range Range { 
      get { return this.range; } 
    }
    public void SetRange(Range range) {
      DisposeResource();

      this.range = range;
      // The inherited generation counter goes up on every call, including when null is passed.
      this.generation++;
    }

    public VResDMXRange(VResourceManager manager, Range range)
        : base(manager, null) {
      this.SetRange(range);
    }

    protected override void DisposeResourceInternal() {
      if (this.range != null) {
        try {
          range.Dispose();
        } catch {
        }
        range = null;
      }

      base.DisposeResourceInternal();
    }

  }
}
