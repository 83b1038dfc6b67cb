/*
 * Configures a layer that renders offscreen into a texture. The texture's size comes from a
 * selectable size group (for example a manual width and height), and a render mode group either
 * refreshes automatically or waits for an explicit RenderNow. CreateMembers builds the members and
 * tags them with BGroup flags, and Validate reacts to the dirty groups. It caches the pixel format
 * and mip-map flag, invalidates the component's AbsNodes and copies the touch setting to the
 * owning BaseLayer. Serialization writes a version and then the members in a fixed order. Older
 * streams read obsolete members into late data, which OnDeserialization disposes before the final
 * callback registers the size groups and selects a preset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Layers
{
  /// <summary>
  /// Layout of a layer whose content goes to an offscreen texture; DoLayout sizes the layout engine
  /// from TextureWidth and TextureHeight instead of from the parent.
  /// </summary>
  [MetaData]
  public class LayerLayoutOffscreen : LayerLayout, IFinalDeserializationCallback
  {
    /// <summary>
    /// The size, render mode, options and touch members are tagged BGroup.A, while the texture and
    /// its dimensions are tagged BGroup.a (see CreateMembers).
    /// </summary>
    protected VGroupProperty<PgRenderTargetSize> _Size;
    protected VGroupProperty<PgRenderOnce> _RenderMode;
    protected VInt32 _Options;
    protected VBoolean _TouchEnabled;
    protected VResourceProperty _Texture;
    protected VInt32 _TextureWidth, _TextureHeight;

    public override string StaticName
    {
      get { return PropertyGroups.LayerLayoutOffscreen_DN_Offscreen; }
    }
    public override string DisplayName
    {
      // Null when no size group is selected, which can happen after an old stream is read and
      // before the final deserialization callback runs.
      get { return Size?.DisplayName; }
    }

    public LayerLayoutOffscreen(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    protected override void CreateMembers()
    {
      base.CreateMembers();

      _Size = new VGroupProperty<PgRenderTargetSize>(this, BGroup.A);
      _RenderMode = new VGroupProperty<PgRenderOnce>(this, BGroup.A);
      // Defaults to MipMaps, matching the DefaultValue attribute on Options.
      _Options = new VInt32(BGroup.A, Component, (int) OffScreenOptions.MipMaps);
      _TouchEnabled = new VBoolean(BGroup.A, Component, false);

      _Texture = new VResourceProperty(BGroup.a, Component, typeof(VResTexture));
      _TextureWidth = new VInt32(BGroup.a, Component, 0);
      _TextureHeight = new VInt32(BGroup.a, Component, 0);

      // New layouts start with the full-layer preset; the final deserialization callback selects
      // the same preset when Size is still null.
      _Size.SelectPreset<PgRenderTargetLayerSize>(PgRenderTargetLayerSize.PRESET_FULL);
    }

    /// <summary>
    /// Render mode group: AutoRefresh decides whether a texture regeneration request forces a
    /// render at once, and the RenderNow method forces one on demand.
    /// </summary>
    [MetaData]
    public class PgRenderOnce : PropertyGroup
    {
      protected VBoolean _AutoRefresh;
      protected VGroupMethod _RenderNow;

      /// <summary>
      /// Copy of AutoRefresh taken only in Validate when group B is dirty, so a change reaches
      /// NeedRegenTexture only after that Validate.
      /// </summary>
      private bool autoRefresh;

      public override string StaticName
      {
        get { return DN; }
      }
      public override string DisplayName
      {
        // Reads the live property, not the cached copy, so the shown name can change before
        // Validate runs.
        get { return AutoRefresh ? AUTO_REFRESH : ON_DEMAND; }
      }

      [VCategory("Layout"), DefaultValue(true), Sort(10, 0)]
      public bool AutoRefresh
      {
        get { return _AutoRefresh.Value; }
        set { _AutoRefresh.SetValue(value); }
      }

      internal static string AUTO_REFRESH = PropertyGroups.PgRenderOnce_DN_AutoRefresh;
      internal static string ON_DEMAND = PropertyGroups.PgRenderOnce_DN_OnDemand;

      /// <summary>
      /// Sets ForceRefresh on the owning offscreen layout and invalidates the blocking and viewport
      /// groups of the component's AbsNodes; while ForceRefresh is already true, further calls do
      /// nothing.
      /// </summary>
      internal void __RenderNow(object sender, EventArgs e)
      {
        // If this group is not hosted by a LayerLayoutOffscreen, the cast yields null and nothing
        // happens.
        var lay = GroupProperty.PropertyGroup as LayerLayoutOffscreen;
        if (lay != null && !lay.ForceRefresh)
        {
          lay.ForceRefresh = true;

          var myBase = Component as BaseLayer;
          if (myBase != null)
          {
            var ln = myBase.AbsNodes;
            if (ln != null) ln.Invalidate(AbsGroup.Blocking | AbsGroup.Viewport);
          }
        }
      }

      /// <summary>
      /// In on-demand mode this does nothing, so the texture is only redrawn when RenderNow is
      /// invoked.
      /// </summary>
      internal void NeedRegenTexture(VRenderer renderer)
      {
        if (autoRefresh) __RenderNow(this, null);
      }

      /// <summary>
      /// Only the RenderNow method is handled; any other method is ignored.
      /// </summary>
      public override void InvokeMethod(VGroupMethod method, object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
      {
        if (method == _RenderNow) __RenderNow(sender, e);
      }

      public PgRenderOnce(IGroupProperty groupProperty, PropertyGroupPreset preset)
        : base(groupProperty, preset)
      {
      }

      protected override void CreateMembers()
      {
        base.CreateMembers();
        // Tagged group B, which Validate watches to refresh the cached autoRefresh; the default
        // true matches the DefaultValue attribute.
        _AutoRefresh = new VBoolean(BGroup.B, Component, true);
        _RenderNow = new VGroupMethod(this, "RenderNow", true, "*");
      }

      /// <summary>
      /// The write order here must match the read order in Deserialize.
      /// </summary>
      protected override void Serialize(ISerializer serializer, StreamingContext context)
      {
        base.Serialize(serializer, context);
        serializer.WriteVersion(1);
        serializer.Write(_AutoRefresh);
        serializer.Write(_RenderNow);
      }

      protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
      {
        base.Deserialize(deserializer, context);
        deserializer.ReadVersion(1);
        _AutoRefresh = (VBoolean) deserializer.ReadObject();
        _RenderNow = (VGroupMethod) deserializer.ReadObject();
      }

      /// <summary>
      /// Only group B is handled, and groups is not changed.
      /// </summary>
      public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
      {
        if ((groups & BGroup.B) != 0)
        {
          autoRefresh = AutoRefresh;
        }
      }
    }

    [Flags]
    public enum OffScreenOptions
    {
      None = 0,
      /// <summary>
      /// Bit values 32 and 64 are stored in the _Options integer; None means no flag is set.
      /// </summary>
      [GroupFlags(32, false)] MipMaps = 32,
      [GroupFlags(64, false), Browsable(false)] ScreenAligned = 64
    };

    [VCategory("Layout"), DefaultValue(false), Sort(15, 1)]
    public bool TouchEnabled
    {
      get { return _TouchEnabled.Value; }
      set { _TouchEnabled.SetValue(value); }
    }

    [VBindable(VBindableSupport.None), VCategory("Layout"), DefaultValue(OffScreenOptions.MipMaps), Sort(12, 1)]
    public OffScreenOptions Options
    {
      // Stored as an int, so values are cast in both directions.
      get { return (OffScreenOptions) _Options.Value; }
      set { _Options.SetValue((int) value); }
    }

    [VBindable(VBindableSupport.None), Sort(10, 1)]
    [PropertyGroupOption(typeof(PgRenderTargetLayerSize), typeof(PgRenderTargetManualSize))]
    public PgRenderTargetSize Size
    {
      get { return _Size.Value; }
      set { _Size.SetValue(value); }
    }

    [VBindable(VBindableSupport.None), Sort(11, 1)]
    [PropertyGroupOption("Always", typeof(PgRenderOnce))]
    public PgRenderOnce RenderMode
    {
      get { return _RenderMode.Value; }
      set { _RenderMode.SetValue(value); }
    }

    [VBindable(VBindableSupport.Source), VCategory("Texture"), Sort(10, 3)]
    public VResTexture Texture
    {
      // Read-only here; the texture is replaced only through UpdateTexture.
      get { return (VResTexture) _Texture.Value; }
    }

    [VBindable(VBindableSupport.Source), VCategory("Texture"), Sort(11, 3)]
    public int TextureWidth
    {
      get { return _TextureWidth.Value; }
      set { _TextureWidth.SetValue(value); }
    }

    [VBindable(VBindableSupport.Source), VCategory("Texture"), Sort(12, 3)]
    public int TextureHeight
    {
      get { return _TextureHeight.Value; }
      set { _TextureHeight.SetValue(value); }
    }


    /// <summary>
    /// Forwards to the render mode group; if no render mode is selected, the request is dropped.
    /// </summary>
    internal void NeedRegenTexture(VRenderer renderer)
    {
      var rm = RenderMode;
      if (rm != null) rm.NeedRegenTexture(renderer);
    }

    /// <summary>
    /// When disabled, the layout engine is left untouched; when enabled, it is reset to the
    /// texture's dimensions.
    /// </summary>
    internal override void DoLayout(LayoutEngine layer)
    {
      if (IsEnabled)
      {
        // needsMargin is saved around Reset and restored, so the engine keeps its margin
        // requirement as it was before the call.
        var needsMargin = layer.needsMargin;
        layer.Reset(TextureWidth, TextureHeight);
        layer.needsMargin = needsMargin;
      }
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      // Version 4 layout: texture, width, height, size, render mode, options, touch. Deserialize
      // must read in this order.
      serializer.WriteVersion(4);

      serializer.Write(_Texture);
      serializer.Write(_TextureWidth);
      serializer.Write(_TextureHeight);

      serializer.Write(_Size);
      serializer.Write(_RenderMode);
      serializer.Write(_Options);
      serializer.Write(_TouchEnabled);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      // Streams below version 3 hold a different set of members. A version 1 stream holds 13
      // objects (10 obsolete, plus texture, width and height), and a version 2 stream holds 11 (8
      // obsolete). Only texture, width and height are kept from either.
      var version = deserializer.ReadVersion(4);
      if (version < 3)
      {
        List<IMember> lateRemove = new List<IMember>();
        lateRemove.Add((IMember)deserializer.ReadObject());
        lateRemove.Add((IMember)deserializer.ReadObject());
        if (version < 2) lateRemove.Add((IMember)deserializer.ReadObject());
        _Texture = (VResourceProperty) deserializer.ReadObject();
        if (version < 2) lateRemove.Add((IMember)deserializer.ReadObject());
        lateRemove.Add((IMember)deserializer.ReadObject());
        lateRemove.Add((IMember)deserializer.ReadObject());
        lateRemove.Add((IMember)deserializer.ReadObject());
        lateRemove.Add((IMember)deserializer.ReadObject());
        lateRemove.Add((IMember)deserializer.ReadObject());
        lateRemove.Add((IMember)deserializer.ReadObject());
        _TextureWidth = (VInt32) deserializer.ReadObject();
        _TextureHeight = (VInt32) deserializer.ReadObject();
        // Obsolete members are parked under "toRemove" for OnDeserialization; _Size, _RenderMode
        // and _Options are not in old streams and are created there.
        deserializer.AddLateData(this, "toRemove", lateRemove);
      }
      else
      {
        _Texture = (VResourceProperty) deserializer.ReadObject();
        _TextureWidth = (VInt32) deserializer.ReadObject();
        _TextureHeight = (VInt32) deserializer.ReadObject();

        _Size = (VGroupProperty<PgRenderTargetSize>) deserializer.ReadObject();
        _RenderMode = (VGroupProperty<PgRenderOnce>) deserializer.ReadObject();
        _Options = (VInt32) deserializer.ReadObject();
      }

      // Streams below version 4 have no touch member, so the CreateMembers default (false, group
      // A) is rebuilt.
      if (version < 4) _TouchEnabled = new VBoolean(BGroup.A, Component, false);
      else _TouchEnabled = (VBoolean) deserializer.ReadObject();
    }

    /// <summary>
    /// Only for old streams carrying "toRemove" data. It disposes each obsolete member that
    /// implements IDisposable, then creates size, render mode and options with the CreateMembers
    /// defaults before the base runs.
    /// </summary>
    protected override void OnDeserialization(object sender)
    {
      var deserializer = sender as IDeserializer;
      List<IMember> lateRemove;
      if (deserializer != null && deserializer.TryGetLateData(this, "toRemove", out lateRemove))
      {
        foreach (var m in lateRemove) (m as IDisposable)?.Dispose();

        _Size = new VGroupProperty<PgRenderTargetSize>(this, BGroup.A);
        _RenderMode = new VGroupProperty<PgRenderOnce>(this, BGroup.A);
        _Options = new VInt32(BGroup.A, Component, (int) OffScreenOptions.MipMaps);
      }
      base.OnDeserialization(sender);
    }

    /// <summary>
    /// After an old stream, the new size groups have no selection. Both are registered with _Size's
    /// owner, and the full-layer preset is applied so the layout gets a size.
    /// </summary>
    void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
    {
      if (Size == null)
      {
        _Size.Owner.Register(_Size);
        _Size.Owner.Register(_RenderMode);
        _Size.SelectPreset<PgRenderTargetLayerSize>(PgRenderTargetLayerSize.PRESET_FULL);
      }
    }


    internal void UpdateTexture(VResource vRes)
    {
      // A null resource is ignored and the current texture stays.
      if (vRes != null) _Texture.Value = vRes;
    }



    // After the Validate-Call, these contain values that can be accessed via
    // PropertyGroup.Validated-Call
    public bool CachedAutoMipMap { get { return autoMipMap; } }
    public PixelFormat CachedFormat { get { return format; } }
    private bool autoMipMap;
    private PixelFormat format;

    /// <summary>
    /// Set by PgRenderOnce.__RenderNow; while true, further RenderNow calls do not invalidate
    /// again.
    /// </summary>
    internal bool ForceRefresh { get; set; }
    internal bool ForceRefreshUnblock { get; set; }

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      // Group A caches the highest RGB format of the local machine and the mip-map flag. It casts
      // Component to VLinkable without a check, so Component must be one.
      if ((groups & BGroup.A) != 0)
      {
        format = MachineManager.LocalInternal.HighestRgbFormat;
        autoMipMap = Options.HasFlag(OffScreenOptions.MipMaps);

        var rl = ((VLinkable) Component).AbsNodes;
        if (rl != null) rl.Invalidate(AbsGroup.Viewport);

        var bl = Component as BaseLayer;
        if (bl != null) bl.TouchEnabled = _TouchEnabled.Value;
      }

      if ((groups & BGroup.B) != 0)
      {
        var rl = ((VLinkable) Component).AbsNodes;
        if (rl != null) rl.Invalidate(AbsGroup.Blocking | AbsGroup.Viewport | AbsGroup.RenderSetup);
      }

      if ((groups & BGroup.C) != 0)
      {
        // A dirty group C also marks the texture group a dirty.
        groups |= BGroup.a;
      }

      // Group pg is added on every call, whatever else was dirty.
      groups |= BGroup.pg;
    }
  }

  [MetaData]
  public abstract class PgRenderTargetSize : PropertyGroup
  {
    /// <summary>
    /// Render target edges are limited to 1 to 16384 pixels by the MinMax attributes and by
    /// clamping in Validate and GetSize.
    /// </summary>
    protected const int MIN_RT_SIZE = 1;
    protected const int MAX_RT_SIZE = 16384;

    /// <summary>
    /// Each size group computes the render target size from the two viewports; the manual size
    /// ignores both.
    /// </summary>
    internal abstract Size GetSize(Viewport vpBase, Viewport vpParent);

    public PgRenderTargetSize(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    protected override void CreateMembers()
    {
      base.CreateMembers();
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
    }
  }

  [MetaData]
  public class PgRenderTargetManualSize : PgRenderTargetSize
  {
    /// <summary>
    /// Each preset sets Width and Height together.
    /// </summary>
    internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
    {
      new PropertyGroupPreset<PgRenderTargetManualSize>("256 x 256", pg =>
      {
        pg.Width = 256; pg.Height = 256;
      }),

      new PropertyGroupPreset<PgRenderTargetManualSize>("512 x 512", pg =>
      {
        pg.Width = 512; pg.Height = 512;
      }),

      new PropertyGroupPreset<PgRenderTargetManualSize>("1024 x 1024", pg =>
      {
        pg.Width = 1024; pg.Height = 1024;
      }),
      
      new PropertyGroupPreset<PgRenderTargetManualSize>("2048 x 2048", pg =>
      {
        pg.Width = 2048; pg.Height = 2048;
      }),
      null,
      new PropertyGroupPreset<PgRenderTargetManualSize>("1920 x 1080", pg =>
      {
        pg.Width = 1920; pg.Height = 1080;
      }),
    };

    private VInt32 _Width, _Height;
    /// <summary>
    /// Clamped copies set in Validate; GetSize returns these, so it reflects the last validated
    /// values rather than the live properties.
    /// </summary>
    private int width;
    private int height;

    public override string StaticName
    {
      get { return DN; }
    }
    public override string DisplayName
    {
      // Uses the raw properties, so a width of 20000 shows as "20000 x 512" even though Validate
      // clamps it.
      get { return $"{Width} x {Height}"; } 
    }

    [DefaultValue(512), MinMax(MIN_RT_SIZE, MAX_RT_SIZE), VBindable(VBindableSupport.Both), Sort(10, 1)]
    public int Width
    {
      get { return _Width.Value; }
      set { _Width.SetValue(value); }
    }

    [DefaultValue(512), MinMax(MIN_RT_SIZE, MAX_RT_SIZE), VBindable(VBindableSupport.Both), Sort(11, 1)]
    public int Height
    {
      get { return _Height.Value; }
      set { _Height.SetValue(value); }
    }

    public PgRenderTargetManualSize(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    protected override void CreateMembers()
    {
      base.CreateMembers();
      _Width = new VInt32(BGroup.A, Component, 512);
      _Height = new VInt32(BGroup.A, Component, 512);
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Width);
      serializer.Write(_Height);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Width = (VInt32) deserializer.ReadObject();
      _Height = (VInt32) deserializer.ReadObject();
    }

    /// <summary>
    /// Clamps both properties. For example, Width 20000 becomes 16384, and Height 0 becomes 1. Only
    /// when a clamped value differs from the cached one does it ask the BaseLayer to regenerate its
    /// texture and add group pg.
    /// </summary>
    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      if ((groups & BGroup.A) != 0)
      {
        bool changed = false;

        var w = VMath.ClipToBounds(_Width.Value, MIN_RT_SIZE, MAX_RT_SIZE);
        var h = VMath.ClipToBounds(_Height.Value, MIN_RT_SIZE, MAX_RT_SIZE);
        if (w != width) { width = w; changed = true; }
        if (h != height) { height = h; changed = true; }

        if (changed)
        {
          var myBase = Component as BaseLayer;
          if (myBase != null) myBase.NeedRegenTexture(renderer);
          groups |= BGroup.pg;
        }
      }
    }

    internal override Size GetSize(Viewport vpBase, Viewport vpParent)
    {
      // Clamped again, so before the first Validate, when both fields are 0, the result is 1 x 1.
      return new Size(
          Misc.Clamp(width, MIN_RT_SIZE, MAX_RT_SIZE),
          Misc.Clamp(height, MIN_RT_SIZE, MAX_RT_SIZE)
        );
    }

  }
}
