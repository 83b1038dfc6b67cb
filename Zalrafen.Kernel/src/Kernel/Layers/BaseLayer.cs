/*
 * Defines the abstract base for layers, which owns three grouped property sets (layout, blending,
 * effects), a packed flag word and six read-only size outputs. The layout engine calls
 * LayoutCallback, which gathers effect flags, lets the layout preset fill the engine and then
 * derives layer, project and device sizes, marking them for update when any value changes. The
 * flag setters and PreValidateComponent2 invalidate the abstract render nodes, so blocking,
 * viewport and alpha state are recomputed on the next validation. The nested ABS node turns the
 * layout result into viewports and, in offscreen mode, redirects rendering into a texture between
 * its Setup and Restore calls. Serialize and Deserialize use a five-step version scheme and must
 * stay in the same field order.
 */
using SlimDX;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Basics;
using Zalrafen.Remoting4;

namespace Zalrafen.Kernel.Layers {
  /// <summary>
  /// Layer base class, exposed to the designer under the Nodes and Layers categories; it also acts
  /// as the layout engine callback for its own render node.
  /// </summary>
  [JuicyObjectAttribute(typeof(BaseLayer), "Nodes", "Layers")]
  [MetaData]
  [CustomVerbs("Zalrafen.Designer.Wizards.BaseImportedNodeCV, Zalrafen.Designer", typeof(ICustomVerbs))]
  public abstract class BaseLayer : VLinkable, IGlobalComponent, IBBSumBlocker, ILayoutEngine {

    /// <summary>The root component of a container layer (the node tree of a 3D or solid layer); null for other layers.</summary>
    public IVContainerRoot LayerRoot { get { return (this as IVLinkableContainer)?.Root; } }

    /// <summary>
    /// The getter and setter of LayoutMode map each non-Default value to one layout preset type;
    /// Default stands for a null layout or for the LayerLayoutDefault preset.
    /// </summary>
    public enum LayoutModes {
      Default = 0,
      Percentage = 1,
      Pixels = 2,
      Aspect = 3,
      Offscreen = 4,
    }

    //################################# Layer Parameter
    private enum LayerFlags {
      /// <summary>
      /// Bits 0 to 5 and bit 9 are single switches, and bits 6 to 8 hold the rank; all of them
      /// share the one _flags word.
      /// </summary>
      None = 0,
      /// <summary>
      /// Covers bits 0 to 15, and only those bits are written and read back, so HiddenByLogic (bit
      /// 17) is runtime state that a saved layer never restores.
      /// </summary>
      SerializationMask = 65535,
      LockedForEditing = 1 << 0,
      Expanded = 1 << 1,
      Design = 1 << 2,
      VisibleInPreview = 1 << 3,
      VisibleInProgram = 1 << 4,
      Foreground = 1 << 5,
      /// <summary>
      /// Three bits at shift 6 (7 &lt;&lt; 6 = 448), giving rank values 0 to 7.
      /// </summary>
      RankMask = 7 << 6,
      LockedVisibility = 1 << 9,
      HiddenByLogic = 1 << 17,
    }


    public bool containsCoverRank;
    public bool containsForegroundRank;

    /// <summary>
    /// A null Value here means no layout, which LayoutMode reports as Default; its preset changes
    /// are handled by OnLayoutModePresetChanged.
    /// </summary>
    protected VGroupProperty<LayerLayout> _Layout;
    /// <summary>
    /// Stored inverted so that the field's default of false means touch is enabled; TouchEnabled
    /// flips it back.
    /// </summary>
    private bool touchDisabled;
    /// <summary>
    /// Placed in the BLOCKED group, so a change to blending triggers the blocking recomputation in
    /// PreValidateComponent2.
    /// </summary>
    protected VGroupProperty<LayerBlending> _Blending;
    protected VGroupProperty<PgIppMaskedGroup> _Effects;

    /// <summary>
    /// The six size outputs are written only by LayoutCallback and are read through the bindable
    /// LayerWidth to DeviceHeight properties; they share the BGroup.b group, which
    /// ValidateComponent2 raises when they change.
    /// </summary>
    protected VSingle _LayerWidth;
    protected VSingle _LayerHeight;
    protected VSingle _ProjectWidth;
    protected VSingle _ProjectHeight;
    protected VSingle _DeviceWidth;
    protected VSingle _DeviceHeight;

    /// <summary>
    /// A new layer starts visible in both preview and program, unlocked, collapsed and with rank 0.
    /// </summary>
    private LayerFlags _flags = LayerFlags.VisibleInPreview | LayerFlags.VisibleInProgram;
    /// <summary>
    /// Set by LayoutCallback when any size output changed; ValidateComponent2 clears it once it has
    /// added BGroup.b for dependents.
    /// </summary>
    private bool outputsNeedUpdate;

    /// <summary>
    /// Together with oldRRes, this lets UpdateTexture detect both a different resource object and a
    /// regenerated one (new Generation) before invalidating the layout.
    /// </summary>
    private ushort oldGen = UInt16.MaxValue;
    /// <summary>
    /// The BlockedByAlpha value seen at the last PG validation, kept so that a change of opacity
    /// alone can force the blocking recomputation.
    /// </summary>
    private bool blockedByAlphaState;

    public abstract string Description { get; }
    public abstract bool CanNavigateToContent { get; }

    [System.ComponentModel.Browsable(false)]
    [VBindable(VBindableSupport.None)]
    public override bool Blocked {
      get { return base.Blocked; }
      set { base.Blocked = value; }
    }

    [System.ComponentModel.Browsable(false)]
    [VBindable(VBindableSupport.None)]
    public override bool Inactive {
      get { return base.Inactive; }
      set { base.Inactive = value; }
    }

    /// <summary>
    /// By default every blend mode except PassThrough is accepted; subclasses may widen or narrow
    /// this.
    /// </summary>
    internal virtual bool IsSupportedBlendMode(LayerBlending.BlendModes flag) { return flag != LayerBlending.BlendModes.PassThrough; }

    public virtual bool IsLegacyMode { get { return false; } }
    public virtual bool IsLegacyModeAdvanced { get { return false; } }
    public virtual bool HasSubLayers { get { return false; } }
    public virtual bool CanAddLayersIntern { get { return false; } }
    public virtual bool IsLayerCullingDisabled { get { return false; } }

    /// <summary>
    /// The groups that OnLayoutModePresetChanged invalidates when the layout preset is swapped.
    /// </summary>
    protected override BGroup InputGroups { get { return BGroup.A | BGroup.B | BGroup.PG; } }

    /////////////////////////////////////////////////////////////////////////////////////////////////////

    #region Constructor

    /////////////////////////////////////////////////////////////////////////////////////////////////////

    ///<summary>Constructor, no Serialization</summary>
    public BaseLayer(VSite site, string name)
      : base(site, name) {

      // The preset handler is attached before the presets are selected below; deserialized layers
      // skip this constructor and attach it in OnDeserialization instead.
      _Layout = new VGroupProperty<LayerLayout>(this, BGroup.B);
      _Layout.PresetChanged += OnLayoutModePresetChanged;
      _Blending = new VGroupProperty<LayerBlending>(this, BGroup.BLOCKED);
      _Effects = new VGroupProperty<PgIppMaskedGroup>(this, BGroup.A);

      // All six outputs start at 0 and keep that value until the first LayoutCallback.
      _LayerWidth = new VSingle(BGroup.b, this, 0f);
      _LayerHeight = new VSingle(BGroup.b, this, 0f);
      _ProjectWidth = new VSingle(BGroup.b, this, 0f);
      _ProjectHeight = new VSingle(BGroup.b, this, 0f);
      _DeviceWidth = new VSingle(BGroup.b, this, 0f);
      _DeviceHeight = new VSingle(BGroup.b, this, 0f);

      // LayerLayoutDefault is not one of the types LayoutMode checks, so a new layer reports
      // LayoutModes.Default while Layout is non-null and IsLayoutActive is true.
      _Layout.SelectPreset<LayerLayoutDefault>(null);
      _Blending.SelectPreset<LayerBlending>(null);
      _Effects.SelectPreset<PgIppMaskedGroup>(null);

      // These use the property getters and therefore must follow the SelectPreset calls, which
      // supply the group values.
      Layout.Collapsed = true;
      Blending.Collapsed = true;
    }

    #endregion

    #region Layout

    /// <summary>
    /// The layout preset writes its rectangles into the engine first; then the margin is taken as a
    /// percentage of the larger display side, e.g. margin 5 on a 1920 x 1080 display gives 5 / 100
    /// * 1920 = 96.
    /// </summary>
    public virtual void DoLayout(LayoutEngine layoutEngine) {
      Layout.DoLayout(layoutEngine);

      layoutEngine.layerMargin = Effects.GetMargin() / 100.0f * Math.Max(layoutEngine.displayRect.SizeX, layoutEngine.displayRect.SizeY);
    }
    /// <summary>
    /// Called by the layout engine for this layer. Effect flags are collected first so the
    /// NeedMargin request reaches the engine before DoLayout runs; afterwards the display rectangle
    /// is scaled into the three size pairs, and the combined flags are returned to the caller.
    /// </summary>
    public PgIppEffect.EffectFlag LayoutCallback(LayoutEngine layout) {

      var flags = PgIppEffect.EffectFlag.None;
      // Effects count only when the whole effects group is enabled and the single effect is
      // enabled; null entries are skipped.
      if (_Effects.Value.IsEnabled) {
        foreach (PgIppEffect e in _Effects.Value.FX.Items)
          if (e != null && e.IsEnabled)
            flags |= e.EffectFlags;
      }

      if ((flags & PgIppEffect.EffectFlag.NeedMargin) != 0) layout.needsMargin = true;

      // A layer without a site keeps whatever pipe index the engine already holds.
      if (Site != null) {
        layout.pipeIndexPositive = Site.PipeIndexPositive;
      }

      DoLayout(layout);

      var device = layout.displayRect;
      var devWidth = device.SizeX;
      var devHeight = device.SizeY;
      // SetValue's result is OR-ed into outputsNeedUpdate, so one changed output keeps the flag
      // set until ValidateComponent2 consumes it.
      outputsNeedUpdate |= _DeviceWidth.SetValue(devWidth);
      outputsNeedUpdate |= _DeviceHeight.SetValue(devHeight);

      // The display width is scaled by project over device resolution, e.g. width 960, device 1920
      // and project 3840 give 960 * 3840 / 1920 = 1920; a device resolution of 0 or less yields 0
      // instead of dividing by it.
      if (layout.deviceResolution.x > 0) {
        outputsNeedUpdate |= _ProjectWidth.SetValue(devWidth * layout.projectResolution.x / layout.deviceResolution.x);
        outputsNeedUpdate |= _LayerWidth.SetValue(devWidth * layout.layerResolution.x / layout.deviceResolution.x);
      } else {
        outputsNeedUpdate |= _ProjectWidth.SetValue(0f);
        outputsNeedUpdate |= _LayerWidth.SetValue(0f);
      }

      // Same scaling for heights, e.g. height 540 with device 1080 and layer 2160 gives
      // LayerHeight 1080.
      if (layout.deviceResolution.y > 0) {
        outputsNeedUpdate |= _ProjectHeight.SetValue(devHeight * layout.projectResolution.y / layout.deviceResolution.y);
        outputsNeedUpdate |= _LayerHeight.SetValue(devHeight * layout.layerResolution.y / layout.deviceResolution.y);
      } else {
        outputsNeedUpdate |= _ProjectHeight.SetValue(0f);
        outputsNeedUpdate |= _LayerHeight.SetValue(0f);
      }

      // Invalidating B is what lets ValidateComponent2 see the pending outputs and add BGroup.b.
      if (outputsNeedUpdate)
        Invalidate(BGroup.B);

      return flags;
    }

    public virtual void NotifyLayout(LayoutEngine layout) { }

    #endregion

    #region VisibleInDesignOnly

    /// <summary>
    /// Runtime-only hiding (never serialized); a real change invalidates Blocking so
    /// IsBlockedDueOtherReasons is evaluated again.
    /// </summary>
    public bool HiddenByLogic {
      get { return _flags.HasFlag(LayerFlags.HiddenByLogic); }
      set {
        if (value != HiddenByLogic) {
          if (value)
            _flags |= LayerFlags.HiddenByLogic;
          else
            _flags &= ~LayerFlags.HiddenByLogic;

          if (absNodes != null)
            absNodes.Invalidate(AbsGroup.Blocking);
        }
      }
    }

    /// <summary>
    /// Marks the layer as shown only outside Render mode; like the other visibility setters it
    /// invalidates only on an actual change.
    /// </summary>
    public bool IsVisibleInDesignOnly {
      get { return _flags.HasFlag(LayerFlags.Design); }
      set {
        if (value != IsVisibleInDesignOnly) {
          if (value)
            _flags |= LayerFlags.Design;
          else
            _flags &= ~LayerFlags.Design;

          if (absNodes != null)
            absNodes.Invalidate(AbsGroup.Blocking);
        }
      }
    }

    /// <summary>
    /// True only when the Design flag is set and the local machine is not in Render mode, so a
    /// design-only layer renders normally on a render machine.
    /// </summary>
    private bool IsBlockedDueToDesignOnly { get { return IsVisibleInDesignOnly && MachineManager.Local.Mode != MachineMode.Render; } }

    #endregion

    /// <summary>
    /// Indicates if this layer is locked for editing
    /// This function redirects to the level of a container if inside a container
    /// </summary>
    public bool IsLockedForEditing {
      // Container layers keep their lock in the container's durability: Level0 reads as unlocked
      // and any other level as locked; the LockedForEditing bit is ignored for them.
      get {
        var container = this as IVLinkableContainer;
        if (container != null)
          return container.Durability != Substance.Level0;
        else
          return _flags.HasFlag(LayerFlags.LockedForEditing);
      }
      // At Level2 the lock can't be lifted: unlocking logs an error and locking leaves it
      // unchanged; otherwise true and false map to Level1 and Level0. No render node is
      // invalidated here.
      set {
        var container = this as IVLinkableContainer;
        if (container != null) {
          if (container.Durability == Substance.Level2) {
            if (!value) VLog.Error(this, SR.E21001, VPopup.DesignOnly);
          } else {
            container.SetDurability(
              value ? Substance.Level1 : Substance.Level0
              );
          }
        } else {
          if (value)
            _flags |= LayerFlags.LockedForEditing;
          else
            _flags &= ~LayerFlags.LockedForEditing;
        }
      }
    }

    /// <summary>Indicates if this layer's visibility is locked in preview and program window</summary>
    public bool IsLockedVisibility {
      // A plain stored switch with no change check and no invalidation.
      get { return _flags.HasFlag(LayerFlags.LockedVisibility); }
      set {
        if (value)
          _flags |= LayerFlags.LockedVisibility;
        else
          _flags &= ~LayerFlags.LockedVisibility;
      }
    }

    /// <summary>
    /// A real change invalidates Blocking, because IsVisibleByFilters reads this flag on every
    /// blocking decision.
    /// </summary>
    public bool IsVisibleInPreview {
      get { return _flags.HasFlag(LayerFlags.VisibleInPreview); }
      set {
        if (value != IsVisibleInPreview) {
          if (value)
            _flags |= LayerFlags.VisibleInPreview;
          else
            _flags &= ~LayerFlags.VisibleInPreview;

          if (absNodes != null)
            absNodes.Invalidate(AbsGroup.Blocking);
        }
      }
    }

    /// <summary>
    /// Same pattern as IsVisibleInPreview for program pipes.
    /// </summary>
    public bool IsVisibleInProgram {
      get { return _flags.HasFlag(LayerFlags.VisibleInProgram); }
      set {
        if (value != IsVisibleInProgram) {
          if (value)
            _flags |= LayerFlags.VisibleInProgram;
          else
            _flags &= ~LayerFlags.VisibleInProgram;

          if (absNodes != null)
            absNodes.Invalidate(AbsGroup.Blocking);
        }
      }
    }

    /// <summary>
    /// Counts the effect entries whether or not they are enabled.
    /// </summary>
    public bool HasEffects { get { return _Effects.Value.FX.Count > 0; } }

    /// <summary>
    /// Returns the layer itself when it is a Layer3D, the resolved target for a Layer3DRef, and
    /// null for any other layer.
    /// </summary>
    public Layer3D GetLayer3D {
      get {
        Layer3D layer = this as Layer3D;
        if (layer == null) {
          var layer3dRef = this as Layer3DRef;
          if (layer3dRef != null) {
            layer = layer3dRef.GetResolvedLayer3D();
          }
        }
        return layer;
      }
    }

    #region Masking

    public bool HasMasks { get { return _Blending.Value.HasMasks; } }

    #endregion

    #region Rank

    /// <summary>
    /// Bits 6 to 8 of _flags, e.g. rank 3 is stored as 3 &lt;&lt; 6 = 192 and read back as (192
    /// &amp; 448) &gt;&gt; 6 = 3; OnRankChanged fires only when the value really changes.
    /// </summary>
    public LayerRank Rank {
      get { return (LayerRank)((int)(_flags & LayerFlags.RankMask) >> 6); }
      set {
        var oldRank = Rank;
        if (value != oldRank) {
          _flags = (_flags & ~LayerFlags.RankMask) | ((LayerFlags)((int)value << 6));
          OnRankChanged(oldRank, value);
        }
      }
    }

    protected virtual void OnRankChanged(LayerRank oldRank, LayerRank newRank) { }

    #endregion

    #region Layout


    [VBindable(VBindableSupport.None)]
    [Sort(10)]
    [PropertyGroupOption(typeof(LayerLayoutDefault), null, typeof(LayerLayoutPercentage), typeof(LayerLayoutPixels), typeof(LayerLayoutAspect), null, typeof(LayerLayoutOffscreen))]
    public LayerLayout Layout {
      set { _Layout.SetValue(value); }
      get { return _Layout.Value; }
    }



    /// <summary>
    /// True for any non-null layout, including LayerLayoutDefault. Only setting false changes the
    /// layout, via LayoutMode; either change marks the site for saving and refreshes the editors.
    /// </summary>
    public bool IsLayoutActive {
      get { return _Layout.Value != null; }
      set {
        if (value != IsLayoutActive) {
          if (!value) LayoutMode = LayoutModes.Default;
          Site.NeedSave = true;
          if (Global.GLOBALBRIDGE != null) Global.GLOBALBRIDGE.RefreshEditors(this, false);
        }
      }
    }

    /// <summary>
    /// The getter tests the preset type; null and LayerLayoutDefault both yield Default. The setter
    /// acts only on a change, so setting Default while LayerLayoutDefault is selected leaves it in
    /// place.
    /// </summary>
    public LayoutModes LayoutMode {

      get {
        if (Layout is LayerLayoutPercentage) return LayoutModes.Percentage;
        if (Layout is LayerLayoutPixels) return LayoutModes.Pixels;
        if (Layout is LayerLayoutAspect) return LayoutModes.Aspect;
        if (Layout is LayerLayoutOffscreen) return LayoutModes.Offscreen;
        return LayoutModes.Default;
      }
      set {
        if (LayoutMode != value) {
          switch (value) {
            case LayoutModes.Percentage: _Layout.SelectPreset<LayerLayoutPercentage>(null); break;
            case LayoutModes.Pixels: {
                _Layout.SelectPreset<LayerLayoutPixels>(null);
                break;
              }
            case LayoutModes.Aspect: _Layout.SelectPreset<LayerLayoutAspect>(null); break;
            case LayoutModes.Offscreen: _Layout.SelectPreset<LayerLayoutOffscreen>(null); break;
            // Default clears the preset, leaving Layout null; OnLayoutModePresetChanged then
            // invalidates the render node groups.
            default: _Layout.SelectPreset(null, null, MigrationData.None); break;
          }
          Site.NeedSave = true;
        }
      }
    }

    /// <summary>
    /// Enabling or disabling the layout changes EffectiveLayoutMode, so the viewports must be
    /// recomputed.
    /// </summary>
    void OnLayoutIsEnabledChanged(object sender, EventArgs e) {
      if (absNodes != null)
        absNodes.Invalidate(AbsGroup.Viewport);
    }

    // LayoutMode only returns "Default" when the layout
    // property is set to null. But in some places we also
    // would like to have a "Default" when the property is
    // not null but disabled

    public LayoutModes EffectiveLayoutMode {
      get {
        if (Layout == null || !Layout.IsEnabled) return LayoutModes.Default;
        return LayoutMode;
      }
    }

    /// <summary>
    /// Only inverts the stored touchDisabled field.
    /// </summary>
    internal bool TouchEnabled {
      get {
        return !touchDisabled;
      }
      set {
        touchDisabled = !value;
      }
    }

    /// <summary>
    /// Moves the IsEnabledChanged subscription from the old layout to the new one, so only the
    /// current layout drives viewport invalidation.
    /// </summary>
    protected void OnLayoutModePresetChanged(object sender, VGroupProperty<LayerLayout>.PresetChangedEventArgs e) {

      // UnHook Old Reference
      if (e.OldValue != null) {
        e.OldValue.IsEnabledChanged -= OnLayoutIsEnabledChanged;
      }

      // Hook New Reference
      if (e.NewValue != null) {
        e.NewValue.IsEnabledChanged += OnLayoutIsEnabledChanged;

        // Special Default values on Layout
        if (e.NewValue is LayerLayoutPixels) {
          // A new pixel layout starts at the project's format size; a width or height below 100 is
          // kept but warned about in the designer.
          var fmt = MachineManager.LocalInternal.Renderer.ProjectFile.Config.Format;
          if (fmt.Width < 100 || fmt.Height < 100)
            VLog.Warning(this, string.Format(SR.E21002, fmt.Width, fmt.Height), VPopup.DesignOnly);

          var layout = Layout as LayerLayoutPixels;
          layout.Width = fmt.Width;
          layout.Height = fmt.Height;
        }
      } else {
        // New value is null (preset changed to default), but un-hooking earlier not necessary
        if (absNodes != null) {
          // Removing the layout changes how the node blocks, sizes, blends and sets up rendering,
          // so all four groups are invalidated.
          absNodes.Invalidate(AbsGroup.Blocking | AbsGroup.Viewport | AbsGroup.Alpha | AbsGroup.RenderSetup);
        }
      }

      // Invalidates A, B and PG, so effects, layout outputs and the alpha blocking check are all
      // revalidated.
      Invalidate(InputGroups);

      if (Global.GLOBALBRIDGE != null) {
        var s = Site;
        // Editors are not refreshed while the site is in an update.
        if (s == null || s.Updating == false)
          Global.GLOBALBRIDGE.RefreshEditors(this, false);
      }

      // Offscreen layers render into their own texture, so the blending group is hidden in the
      // editor; OnDeserialization applies the same rule.
      _Blending.Hidden = (e.NewValue is LayerLayoutOffscreen);
    }

    #endregion

    #region Blending

    [VBindable(VBindableSupport.None)]
    [PropertyGroupOption(typeof(LayerBlending), UIDisabled = true)]
    [Sort(5)]
    public LayerBlending Blending {
      set { _Blending.SetValue(value); }
      get { return _Blending.Value; }
    }

    /// <summary>
    /// False when there is no blending group.
    /// </summary>
    public bool IsBlendingEnabled {
      get {
        var b = Blending;
        return b != null && b.IsEnabled;
      }
    }

    #endregion

    #region Effects

    [VBindable(VBindableSupport.None)]
    [PropertyGroupOption(typeof(PgIppMaskedGroup), UIDisabled = true)]
    [Sort(20)]
    public PgIppMaskedGroup Effects { get { return _Effects.Value; } }

    #endregion

    #region LayerContext Parameters

    /// <summary>
    /// The six size outputs are read-only binding sources whose values come only from
    /// LayoutCallback.
    /// </summary>
    [VCategory("Layer"), Sort(1)]
    [VBindable(VBindableSupport.Source)]
    public float LayerWidth {
      get { return _LayerWidth.Value; }
    }

    [VCategory("Layer"), Sort(2)]
    [VBindable(VBindableSupport.Source)]
    public float LayerHeight {
      get { return _LayerHeight.Value; }
    }

    [VCategory("Project"), Sort(3)]
    [VBindable(VBindableSupport.Source)]
    public float ProjectWidth {
      get { return _ProjectWidth.Value; }
    }

    [VCategory("Project"), Sort(4)]
    [VBindable(VBindableSupport.Source)]
    public float ProjectHeight {
      get { return _ProjectHeight.Value; }
    }

    [VCategory("Device"), Sort(5)]
    [VBindable(VBindableSupport.Source)]
    public float DeviceWidth {
      get { return _DeviceWidth.Value; }
    }

    [VCategory("Device"), Sort(6)]
    [VBindable(VBindableSupport.Source)]
    public float DeviceHeight {
      get { return _DeviceHeight.Value; }
    }

    #endregion

    /////////////////////////////////////////////////////////////////////////////////////////////////////

    #region Serialization

    /////////////////////////////////////////////////////////////////////////////////////////////////////

    protected override void Serialize(ISerializer serializer, StreamingContext context) {
      // The field order must match Deserialize exactly; the flags are masked so that HiddenByLogic
      // is never written.
      base.Serialize(serializer, context);

      // Version
      serializer.WriteVersion(5);

      // Serialize Flags
      serializer.Write((int)(_flags & LayerFlags.SerializationMask));

      // Write Data
      serializer.Write(_Layout);
      serializer.Write(_Blending);
      serializer.Write(_Effects);

      //Version 4
      serializer.Write(_ProjectWidth);
      serializer.Write(_ProjectHeight);

      //Version 5
      serializer.Write(_LayerWidth);
      serializer.Write(_LayerHeight);
      serializer.Write(_DeviceWidth);
      serializer.Write(_DeviceHeight);
    }

    /// <summary>
    /// Reads version 1 to 5 streams. Before version 2 the effects came as a separate list and are
    /// rebuilt in a callback; version 3 stored project size as integers; version 4 added the float
    /// project size and version 5 the layer and device sizes. Any output absent from the stream is
    /// created with value 0.
    /// </summary>
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
      base.Deserialize(deserializer, context);

      // Version
      int version = deserializer.ReadVersion(5);

      // Deserialize Flags
      _flags = (LayerFlags)(deserializer.ReadInt32() & (int)LayerFlags.SerializationMask);

      // Read Data
      _Layout = (VGroupProperty<LayerLayout>)deserializer.ReadObject();
      _Blending = (VGroupProperty<LayerBlending>)deserializer.ReadObject();

      // Effects (since Version 2)
      if (version < 2) {
        // Effects where previously part of blending
        var _imported_FX = (VGroupPropertyList<PgIppEffect>)deserializer.ReadObject();

        // The new effects group is built in a deserialization callback, where the imported effects
        // are moved into its FX list, the old list is disposed and the properties are refreshed.
        deserializer.AddDeserializationCallback(DeserializationCallbackRank.Normal + 9999, (o) => {
          _Effects = new VGroupProperty<PgIppMaskedGroup>(this, BGroup.A);
          _Effects.SelectPreset<PgIppMaskedGroup>(null);
          _imported_FX.MoveAllTo(_Effects.Value.FXProperty, false);
          _imported_FX.Dispose();
          __RefreshProperties();
        }, null);

      } else {
        _Effects = (VGroupProperty<PgIppMaskedGroup>)deserializer.ReadObject();
      }

      //Version 3
      if (version >= 3) {
        if (version >= 4) {
          _ProjectWidth = (VSingle)deserializer.ReadObject();
          _ProjectHeight = (VSingle)deserializer.ReadObject();
          if (version >= 5) {
            _LayerWidth = (VSingle)deserializer.ReadObject();
            _LayerHeight = (VSingle)deserializer.ReadObject();
            _DeviceWidth = (VSingle)deserializer.ReadObject();
            _DeviceHeight = (VSingle)deserializer.ReadObject();
          }
        } else {
          // Version 3 streams hold integer sizes; new float outputs are created now and take those
          // values in a callback, after which the integer objects are disposed.
          var oldWidth = (VInt32)deserializer.ReadObject();
          var oldHeight = (VInt32)deserializer.ReadObject();
          _ProjectWidth = new VSingle(BGroup.b, this, 0f);
          _ProjectHeight = new VSingle(BGroup.b, this, 0f);
          deserializer.AddDeserializationCallback(DeserializationCallbackRank.Normal + 9999, (o) => {
            _ProjectWidth.Value = oldWidth.Value;
            _ProjectHeight.Value = oldHeight.Value;
            oldWidth.Dispose();
            oldHeight.Dispose();
          }, null);
        }
      }

      // Outputs missing from older streams are created at 0 and only get real values on the next
      // LayoutCallback.
      if (_ProjectWidth == null) {
        _ProjectWidth = new VSingle(BGroup.b, this, 0f);
      }
      if (_ProjectHeight == null) {
        _ProjectHeight = new VSingle(BGroup.b, this, 0f);
      }
      if (_LayerWidth == null) {
        _LayerWidth = new VSingle(BGroup.b, this, 0f);
      }
      if (_LayerHeight == null) {
        _LayerHeight = new VSingle(BGroup.b, this, 0f);
      }
      if (_DeviceWidth == null) {
        _DeviceWidth = new VSingle(BGroup.b, this, 0f);
      }
      if (_DeviceHeight == null) {
        _DeviceHeight = new VSingle(BGroup.b, this, 0f);
      }
    }

    /// <summary>
    /// Deserialize replaced _Layout with a read object, so the preset handler and the current
    /// layout's IsEnabledChanged handler are attached here, and the layout group is put back into
    /// BGroup.B.
    /// </summary>
    protected override void OnDeserialization(object sender) {
      base.OnDeserialization(sender);
      _Layout.PresetChanged += OnLayoutModePresetChanged;
      if (Layout != null)
        Layout.IsEnabledChanged += OnLayoutIsEnabledChanged;
      _Blending.Hidden = (Layout is LayerLayoutOffscreen);
      _Layout.SetBGroup(BGroup.B);
    }

    #endregion

    /////////////////////////////////////////////////////////////////////////////////////////////////////

    #region Editor Stuff
    /////////////////////////////////////////////////////////////////////////////////////////////////////

    //################################# Layout

    [System.ComponentModel.Browsable(false)]
    public bool Selected {
      // Reads false when no layer editor exists; the setter passes the request to the editor.
      get { return LayerManager.LayerEditor == null ? false : LayerManager.LayerEditor.IsSelected(this); }
      set { LayerManager.LayerEditor.SelectLayer(this, true, value); }
    }
    [System.ComponentModel.Browsable(false)]
    public bool Expanded {
      // Stored in bit 1, so it is saved with the layer.
      get { return _flags.HasFlag(LayerFlags.Expanded); }
      set {
        if (Expanded != value) {
          _flags = (_flags & ~LayerFlags.Expanded) | (value ? LayerFlags.Expanded : 0);
        }
      }
    }

    public bool BlockedByBlending { get { return _Blending.Value.Blocked; } }

    /// <summary>
    /// Blocks only at an opacity of exactly 0 with BlockOnFullTransparency set; e.g. opacity 0.001
    /// is still rendered.
    /// </summary>
    public bool BlockedByAlpha { get { return (_Blending.Value.Opacity == 0 && _Blending.Value.BlockOnFullTransparency); } }

    /// <summary>
    /// True when an active block stems from a bound value: the layer's own Blocked bound and true,
    /// blending's block bound while it blocks, or an alpha block whose opacity or option is bound.
    /// </summary>
    internal bool IsBlockedBound {
      get {
        if (_Blocked.Value && _Blocked.IsBound ||
            (BlockedByBlending && _Blending.Value._Blocked.IsBound ||
            BlockedByAlpha && (_Blending.Value._Opacity.IsBound || _Blending.Value._BlockOnFullTransparency.IsBound))) return true;
        return false;
      }
    }

    #endregion

    /////////////////////////////////////////////////////////////////////////////////////////////////////

    #region Component Handling

    /////////////////////////////////////////////////////////////////////////////////////////////////////

    protected override BGroup PreValidateComponent2(VRenderer renderer, ref BGroup groups) {
      // For PG, a change of BlockedByAlpha since the last check forces the blocking step even when
      // BLOCKED is absent. The step recomputes blocked from three sources, then invalidates only
      // the render node groups whose state actually changed, plus the reverse nodes.
      var rebuildBad = false;

      if ((groups & BGroup.PG) != 0) {
        rebuildBad = blockedByAlphaState != BlockedByAlpha;
        blockedByAlphaState = BlockedByAlpha;
      }

      if ((groups & BGroup.BLOCKED) != 0 || rebuildBad) {
        rebuildBad = false;
        bool b = __blocked;
        bool c = __inactive;
        __blocked = (_Blocked.Value || BlockedByBlending || BlockedByAlpha);
        __inactive = _Inactive.Value;
        if (absNodes != null) {
          AbsGroup abs = AbsGroup.None;
          if (b != __blocked) abs |= AbsGroup.Blocking;
          if (c != __inactive) abs |= AbsGroup.Inactive;
          if (abs != AbsGroup.None) {
            absNodes.Invalidate(abs);
            absNodes.InvalidateRevNodes();
          }
        }
      }
      return groups;
    }

    /// <summary>
    /// A change in effects (A) or layout (B) moves the viewport, so the render node's viewport is
    /// invalidated.
    /// </summary>
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
      if ((groups & BGroup.A) != 0 || (groups & BGroup.B) != 0) {
        if (absNodes != null)
          absNodes.Invalidate(AbsGroup.Viewport);
      }

      // Adding BGroup.b here lets the base validation update dependents of the size outputs once
      // per pending change.
      if ((groups & BGroup.B) != 0 && outputsNeedUpdate) {
        outputsNeedUpdate = false;
        groups |= BGroup.b;
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    /// <summary>
    /// Without a device or render context the layer counts as visible. Otherwise it must be enabled
    /// for at least one kind of pipe it renders into, e.g. a layer hidden in preview still shows in
    /// a pipe whose flags include Program when VisibleInProgram is set.
    /// </summary>
    private bool IsVisibleByFilters(VDevice device) {
      if (device == null || device.renderContext == null) return true; // Needed to render Editor Layers (ie Layer3D in EditMode)
      PipeFlags f = PipeTools.GetPipeFlags(device.renderContext.PipeIndex, device.renderContext.PipeUsage);
      return (IsVisibleInProgram && (f & PipeFlags.Program) != 0) || (IsVisibleInPreview && (f & PipeFlags.Preview) != 0);
    }

    //################################# Rendering

    internal void UpdateTexture(VResource vRes) {
      // Only offscreen layouts use a texture. The render target is taken from a texture resource,
      // or cleared for other resources, and the layout is invalidated in C when the resource
      // object or its generation differs from the last one seen.
      if (EffectiveLayoutMode != LayoutModes.Offscreen)
        return;

      if (vRes != null) {
        (Layout as LayerLayoutOffscreen).UpdateTexture(vRes);

        VResTexture tex = vRes as VResTexture;
        if (tex != null) {
          rt = tex.Texture;
        } else {
          rt = null;
        }

        if (oldRRes == null || (oldRRes != vRes) || oldGen != vRes.Generation) {
          oldRRes = vRes;
          oldGen = vRes.Generation;
          Layout.Invalidate(BGroup.C);
        }
      }
    }

    /// <summary>
    /// Target used by ABS.Setup in offscreen mode; it stays null when the resource is not a
    /// texture.
    /// </summary>
    private VTexture rt;
    private VResource oldRRes;

    protected override AbsNodeBase CreateAbsNode() {
      return new ABS(this);
    }

    /// <summary>
    /// Render node of the layer. It holds three viewports: rendering (position in the parent
    /// target), real (same size at origin 0,0) and cluster (display pixels), all derived from its
    /// own layout engine in Validate.
    /// </summary>
    public class ABS : AbsNode, IAbsView, IAbsProjection, IAbsViewport, IAbsAlpha, IAbsGesture, IAbsRenderSetup, IAbsLayer {
      private BaseLayer _layer;
      protected LayoutEngine _layoutEngine = new LayoutEngine();
      protected Viewport _viewportRendering;
      protected Viewport _viewportReal;
      protected Viewport _viewportCluster;
      private bool VP_Cleared;

      public ABS(BaseLayer layer)
        : base(layer) {
        _layer = layer;

        IsBlockedDueOtherReasonsFunc = IsBlockedDueOtherReasons;

        // For an offscreen layer with a live texture, all viewports start at the full texture
        // size, so the node is usable before its first Validate.
        if (layer.Layout is LayerLayoutOffscreen && _layer.rt != null && !_layer.rt.Disposed) {
          _viewportRendering.X = 0;
          _viewportRendering.Y = 0;
          _viewportRendering.Width = _layer.rt.SizeX;
          _viewportRendering.Height = _layer.rt.SizeY;
          _viewportReal = _viewportRendering;
          _layoutEngine.Reset(_layer.rt.SizeX, _layer.rt.SizeY);
        }
      }

      public override void Validate(VRenderer renderer, VDevice device) {

        // Recomputes only when the viewport group is invalid; in offscreen mode the texture
        // resource is refreshed first, so the layout below sees the current texture.
        if ((InvalidGroups & AbsGroup.InactiveViewport) != 0) {
          Rect real;

          if (_layer.EffectiveLayoutMode == LayoutModes.Offscreen && (InvalidGroups & AbsGroup.Viewport) != 0) {
            //---------- Generate Texture ------------
            LayerLayoutOffscreen lo = _layer.Layout as LayerLayoutOffscreen;
            Viewport parentViewport = device.RenderSetupBaseViewport, vp = Viewport.GetViewport(device, false);

            // Special Handling in Cluster
            vp = MachineManager.LocalInternal[_layer.Site.PipeIndexPositive].GetVisualViewport(parentViewport, vp);

            // Ignore empty viewports
            if (vp.Width == 0 || vp.Height == 0) vp = parentViewport;

            // The texture size follows the layout's size rule relative to the parent and visual
            // viewports; the render target parameters are keyed by the layer's hash code.
            var size = lo.Size.GetSize(parentViewport, vp);
            RenderTarget.PS ps = new RenderTarget.PS(_layer.GetHashCode(), size.Width, size.Height, false,
              VRenderTargetMultisampling.None, -1, lo.CachedFormat, lo.CachedAutoMipMap,
              GammaEnum.Gamma1_0);

            if (VLog.IsDebugLevel)
              if (size.Width != lo.TextureWidth || size.Height != lo.TextureHeight)
                VLog.Debug("RenderTarget", string.Format("Created RT Surface [{0} x {1}] for: '{2}'", size.Width, size.Height, _layer.Name));

            lo.TextureWidth = size.Width;
            lo.TextureHeight = size.Height;

            // The resource is fetched for the current parameters and passed to UpdateTexture,
            // which stores the target and invalidates the layout if it changed.
            var newResource = renderer.ResourceManager.GetResource(_layer, lo.Texture, RenderTarget.RG.SINGLETON, ps, device);
            _layer.UpdateTexture(newResource);
          }

          //---------- Viewport ------------

          _layoutEngine.Layout(Viewport.Layoutengine, _layer);

          _viewportRendering.X = _layoutEngine.renderRect.x0;
          _viewportRendering.Y = _layoutEngine.renderRect.y0;
          _viewportRendering.Width = _layoutEngine.renderRect.SizeX;
          _viewportRendering.Height = _layoutEngine.renderRect.SizeY;

          _viewportCluster.X = _layoutEngine.displayRectPx.x0;
          _viewportCluster.Y = _layoutEngine.displayRectPx.y0;
          _viewportCluster.Width = _layoutEngine.displayRectPx.SizeX;
          _viewportCluster.Height = _layoutEngine.displayRectPx.SizeY;

          // The real viewport is the render rectangle moved to the origin, e.g. x0 100, y0 50,
          // size 800 x 600 becomes 0, 0, 800, 600.
          real = _layoutEngine.renderRect;
          real.Move(-_layoutEngine.renderRect.x0, -_layoutEngine.renderRect.y0);
          _viewportReal.X = real.x0;
          _viewportReal.Y = real.y0;
          _viewportReal.Width = real.SizeX;
          _viewportReal.Height = real.SizeY;


          // Culling depends on the new viewport size, so Blocking is invalidated too.
          InvalidateViewport();

          //render/cull decision dependend on viewport
          InvalidGroups |= AbsGroup.Blocking;
        }

        base.Validate(renderer, device);
      }

      /// <summary>
      /// Culling is allowed only for layers that are not resolved resolvable layers, not offscreen,
      /// and whose child layer nodes allow it and don't disable it; the check recurses through
      /// DepBlocking.
      /// </summary>
      private bool CanCull { get { return (_layer as IResolvableLayer)?.IsResolved != true && !(_layer.Layout is LayerLayoutOffscreen) && CanChildrenCull(); } }

      private bool CanChildrenCull() {
        foreach (var child in DepBlocking.Nodes) {
          if (child is ABS baseAbs) {
            if (!baseAbs.CanCull || baseAbs._layer.IsLayerCullingDisabled)
              return false;
          }
        }
        return true;
      }

      private bool IsBlockedDueOtherReasons(VRenderer renderer) {
        if (_layer.IsLayerCullingDisabled && CanCull &&
            (_viewportRendering.Width == 0 || _viewportRendering.Height == 0)) {
          BlockFlags |= AbsBlocked.Culling;
        } else {
          BlockFlags &= ~AbsBlocked.Culling;
        }
        // The node is blocked when design-only outside Render mode, hidden by logic, filtered out
        // for the current pipe, collapsed to a zero-size viewport where culling applies, or
        // offscreen with a render mode set and no forced refresh.
        return (_layer.IsBlockedDueToDesignOnly || _layer.HiddenByLogic ||
            !_layer.IsVisibleByFilters(renderer.Device) ||
            (!_layer.IsLayerCullingDisabled && CanCull && // optimization, if layers can not cull, always return false for performance
             (_viewportRendering.Width == 0 || _viewportRendering.Height == 0)) ||
            (_layer.Layout is LayerLayoutOffscreen lol && lol.RenderMode != null && !lol.ForceRefreshUnblock));
      }

      /// <summary>
      /// Validate available/unavailable something
      /// </summary>
      protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked) {
        // Manually blocked nodes skip these invalidations; the others refresh each sub-state whose
        // inactive group is invalid.
        if (!manualBlocked) {
          if ((InvalidGroups & AbsGroup.InactiveView) != 0)
            InvalidateView();
          if ((InvalidGroups & AbsGroup.InactiveProjection) != 0)
            InvalidateProjection();
          if ((InvalidGroups & AbsGroup.InactiveAlpha) != 0)
            InvalidateAlpha();
          if ((InvalidGroups & AbsGroup.InactiveGesture) != 0)
            InvalidateGesture();
          if ((InvalidGroups & AbsGroup.InactiveRenderSetup) != 0)
            InvalidateRenderSetup();
        }
      }

      #region Setup/Restore
      /// <summary>
      /// Device state captured in Setup and put back in Restore, so each Setup must be followed by
      /// its matching Restore.
      /// </summary>
      bool oldrendertarget;
      bool saveNestedViewport;
      Viewport saveResultViewport;
      /// <summary>
      /// Uses the same early-out test as Restore, so Restore does nothing exactly when Setup
      /// applied nothing. Viewport modes nest the viewport and reset VP_Cleared so ApplyViewport
      /// clears depth and stencil once; offscreen mode switches to the layer's texture and pushes
      /// viewport, projection and view. The return value reports whether state was applied.
      /// </summary>
      protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context) {
        if (_layer.IsBlockedDueToDesignOnly || !_layer.IsVisibleByFilters(device) ||
            (CanCull && (_viewportRendering.Width == 0 || _viewportRendering.Height == 0))) {
          return false;
        }

        var wasApplied = false;
        oldrendertarget = device.InRenderTarget;

        switch (_layer.EffectiveLayoutMode) {
          case LayoutModes.Default:
          case LayoutModes.Percentage:
          case LayoutModes.Pixels:
          case LayoutModes.Aspect: {
              //viewport layers (skip IPP Pass, this must be done in Child-Layer)
              saveNestedViewport = device.IsViewportNested;
              saveResultViewport = device.ResultViewport;
              device.IsViewportNested = true;
              device.ResultViewport = _viewportRendering;
              VP_Cleared = false;

              device.VRS.Viewport.Setup(this);
              device.VRS.Viewport.Apply(false);

              wasApplied = true;
            }
            break;

          case LayoutModes.Offscreen: {
              var layout = _layer.Layout as LayerLayoutOffscreen;

              // Without a live render target, offscreen mode applies nothing and returns false.
              if (_layer.rt != null && !_layer.rt.Disposed) {
                ((VResTextureDepthStencil)layout.Texture).NeedCopy = true;
                device.VRS.RenderTarget.Setup(_layer.rt);
                device.VRS.RenderTarget.Apply(false);
                device.InRenderTarget = true;
                saveNestedViewport = device.IsViewportNested;
                saveResultViewport = device.ResultViewport;
                device.IsViewportNested = true;
                device.ResultViewport = _viewportRendering;
                VP_Cleared = true; // Not in Layouteditor
                device.VRS.Viewport.Setup(this);
                device.VRS.Projection.Setup(this);
                device.VRS.View.Setup(this);
                device.VRS.Viewport.Apply(false);
                wasApplied = true;
              }
            }
            break;
        }

        // Recording starts after any target switch, so OldColorTarget holds the target that is on
        // top at this point.
        if (IPPRecordingHandle != null) {
          IPPRecordingHandle.Para.OldColorTarget = device.VRS.RenderTarget.GetTopRenderTarget().Handle.Handle;
          IPPRecordingHandle.Begin();
        }

        // 3D layers report nothing applied unless an IPP recording is running.
        if (_layer is Layer3D || _layer is Layer3DRef) {
          if (IPPRecordingHandle == null) {
            wasApplied = false;
          }
        }

        return wasApplied;
      }

      /// <summary>
      /// Undoes Setup in reverse: optional bounding boxes and edit overlay, ending IPP recording,
      /// then restoring viewport (and for offscreen, target, projection and view) and the saved
      /// nesting state.
      /// </summary>
      protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context) {
        if (_layer.IsBlockedDueToDesignOnly || !_layer.IsVisibleByFilters(device) ||
          (CanCull && (_viewportRendering.Width == 0 || _viewportRendering.Height == 0))) {
          return;
        }

        switch (_layer.EffectiveLayoutMode) {
          case LayoutModes.Default:
          case LayoutModes.Percentage:
          case LayoutModes.Pixels:
          case LayoutModes.Aspect: {
              if ((renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != 0) {
                device.RenderAbsBoundingBoxes(device, this);
              }

              if ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0) {
                device.RenderSceneEditingOverlay(this);
              }

              if (IPPRecordingHandle != null) {
                IPPRecordingHandle.End();
              }

              device.VRS.Viewport.Restore();
              device.ResultViewport = saveResultViewport;
              device.IsViewportNested = saveNestedViewport;
            }
            break;

          case LayoutModes.Offscreen: {
              if (_layer.rt != null && !_layer.rt.Disposed) {
                if ((renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != 0) {
                  VP_Cleared = true;
                  device.VRS.Viewport.Apply(false);
                  device.RenderAbsBoundingBoxes(device, this);
                }

                if ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0) {
                  device.RenderSceneEditingOverlay(this);
                }

                if (IPPRecordingHandle != null) {
                  IPPRecordingHandle.End();
                }

                device.VRS.RenderTarget.Restore();
                device.VRS.RenderTarget.Apply(false);
                // Puts back the InRenderTarget value captured in Setup.
                device.InRenderTarget = oldrendertarget;
                device.VRS.Viewport.Restore();
                device.VRS.Projection.Restore();
                device.VRS.View.Restore();

                device.ResultViewport = saveResultViewport;
                device.IsViewportNested = saveNestedViewport;
              } else {
                if (IPPRecordingHandle != null) {
                  IPPRecordingHandle.End();
                }
              }
            }
            break;

          // Any mode outside the enum only ends the recording.
          default: {
              if (IPPRecordingHandle != null) {
                IPPRecordingHandle.End();
              }
              break;
            }
        }
      }
      #endregion

      #region IView Members

      SlimDX.Matrix IAbsView.ViewMatrix { get { return View.ViewMatrix; } }
      SlimDX.Vector3 IAbsView.ViewDirection { get { return View.ViewDirection; } }
      SlimDX.Vector3 IAbsView.ViewPosition { get { return View.ViewPosition; } }
      SlimDX.Matrix IAbsView.ViewOrigin { get { return View.ViewOrigin; } }

      /// <summary>
      /// In offscreen mode a request that includes Layout uses the node's own flags, which drop
      /// Viewport; otherwise the caller's flags pass through.
      /// </summary>
      void IAbsView.ApplyView(VDevice device, RenderSetupManipulator allowedSetup) {
        if (_layer.EffectiveLayoutMode == LayoutModes.Offscreen &&
            allowedSetup.HasFlag(RenderSetupManipulator.Layout)) {
          View.ApplyView(device,
            this.RenderSetupFlags());
        } else {
          View.ApplyView(device, allowedSetup);
        }
      }

      #endregion

      #region IProjection Members

      SlimDX.Matrix IAbsProjection.GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport) {
        if (_layer.EffectiveLayoutMode == LayoutModes.Offscreen &&
            allowedSetup.HasFlag(RenderSetupManipulator.Layout)) {
          return Projection.GetProjectionMatrix(device, RenderSetupFlags(), viewport);
        } else {
          return Projection.GetProjectionMatrix(device, allowedSetup, viewport);
        }
      }

      void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup) {
        if (_layer.EffectiveLayoutMode == LayoutModes.Offscreen &&
            allowedSetup.HasFlag(RenderSetupManipulator.Layout)) {
          Projection.ApplyProjection(device, RenderSetupFlags());
        } else {
          Projection.ApplyProjection(device, allowedSetup);
        }
      }

      #endregion

      #region IViewport Members

      public bool AllowRSViewport { get { return false; } }

      /// <summary>
      /// Every enum mode strips Viewport from the render setup flags; the default branch applies
      /// only to values outside the enum.
      /// </summary>
      public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = 0) {
        switch (_layer.EffectiveLayoutMode) {
          case LayoutModes.Default:
          case LayoutModes.Percentage:
          case LayoutModes.Pixels:
          case LayoutModes.Aspect:
          case LayoutModes.Offscreen:
            return RenderSetup.RenderSetupFlags() & ~(RenderSetupManipulator.Viewport);
          default:
            return RenderSetup.RenderSetupFlags();
        }
      }

      public Viewport RootViewport {
        get {
          return _viewportReal;
        }
      }

      /// <summary>
      /// Hidden, filtered or inactive layers defer to the parent viewport. Viewport modes skip a
      /// zero-size viewport and clear depth and stencil once per Setup; offscreen mode also clears
      /// color, and depth and stencil only when a depth stencil target is on top.
      /// </summary>
      void IAbsViewport.ApplyViewport(VDevice device) {
        if (_layer.IsBlockedDueToDesignOnly || !_layer.IsVisibleByFilters(device) || Inactive) {
          Viewport.ApplyViewport(device);
        } else {
          switch (_layer.EffectiveLayoutMode) {
            case LayoutModes.Default:
            case LayoutModes.Percentage:
            case LayoutModes.Pixels:
            case LayoutModes.Aspect: {
                if (_viewportRendering.Width == 0 || _viewportRendering.Height == 0)
                  break;

                device.SetViewport(AllowRSViewport, RootViewport, _viewportReal);
                if (!VP_Cleared) {
                  EngineApi.ClearViewport(TargetFlag.Depth | TargetFlag.Stencil, 0, 1, 0);
                  VP_Cleared = true;
                }
              }
              break;
            case LayoutModes.Offscreen: {
                device.SetViewport(AllowRSViewport, RootViewport, _viewportReal);
                if (!VP_Cleared) {
                  if (device.VRS.RenderTarget.IsDepthStencilOnTop)
                    EngineApi.ClearViewport(TargetFlag.Render | TargetFlag.Depth | TargetFlag.Stencil, 0, 1, 0);
                  else
                    EngineApi.ClearViewport(TargetFlag.Render, 0, 1, 0);
                  VP_Cleared = true;
                }
              }
              break;
            default:
              return;
          }
        }
      }

      /// <summary>
      /// Inactive nodes report the parent viewport; active ones return the cluster or real
      /// viewport.
      /// </summary>
      Viewport IAbsViewport.GetViewport(VDevice device, bool inClusterSpace) {
        if (Inactive) {
          return Viewport.GetViewport(device, inClusterSpace);
        } else {
          if (inClusterSpace)
            return _viewportCluster;
          else
            return _viewportReal;
        }
      }

      Viewport IAbsViewport.ViewportD3D {
        get {
          if (Inactive) {
            return Viewport.ViewportD3D;
          } else {
            return _viewportRendering;
          }
        }
      }

      /// <summary>
      /// For an active offscreen layer the cleared state is the node's own VP_Cleared, so setting
      /// Cleared from outside controls whether ApplyViewport clears again.
      /// </summary>
      bool IAbsViewport.Cleared {
        get {
          if (_layer.IsBlockedDueToDesignOnly) return Viewport.Cleared;
          if (_layer.EffectiveLayoutMode == LayoutModes.Offscreen && !Inactive) {
            return VP_Cleared;
          }
          return Viewport.Cleared;
        }
        set {
          if (_layer.EffectiveLayoutMode == LayoutModes.Offscreen && !Inactive) {
            VP_Cleared = value;
            return;
          }
          Viewport.Cleared = value;
        }
      }

      #endregion

      #region ILayer Member
      public LayoutEngine Layoutengine {
        get { return _layoutEngine; }
      }
      public RecordingHandleWrapper IPPRecordingHandle { get; set; }
      #endregion

      #region IGestureListener Members

      /// <summary>
      /// Percentage and pixel layouts supply their Blocking option; other layouts never auto-block.
      /// </summary>
      public bool AutoBlocked {
        get {
          if (_layer.Layout is LayerLayoutPercentage)
            return ((_layer.Layout as LayerLayoutPercentage)).Blocking;
          if (_layer.Layout is LayerLayoutPixels)
            return ((_layer.Layout as LayerLayoutPixels)).Blocking;
          return false;
        }
      }

      #endregion

      #region IAbsAlpha Members

      public VRelation Relation { get { return Alpha.Relation; } }

      public float AlphaValue { get { return Alpha.AlphaValue; } }

      #endregion

      #region IGestureListener Members

      public GestureMappingType GetGestureMappingType() { return GestureMappingType.None; }

      #endregion

      #region ITouchListener Members

      /// <summary>
      /// Touch handling binds nothing and accepts every touch type, so all these handlers do
      /// nothing.
      /// </summary>
      public bool HasBoundTouch(Zalrafen.Kernel.Input.Touch touch) {
        return false;
      }

      public void ReleaseAllTouches() {

      }

      public bool CanHandleTouchType(Zalrafen.Kernel.Input.Touch.TouchType type, Zalrafen.Basics.TouchGroup touchGroup, Zalrafen.Kernel.Input.TouchMethodEnum touchMethod) {
        return true;
      }

      public void HandleTouchBegin(VRenderer renderer, Input.DeviceMultiTouch.TouchEventEntry tEventEntry) {
      }

      public void HandleTouchUpdate(VRenderer renderer, Input.DeviceMultiTouch.TouchEventEntry tEventEntry) {
      }

      public void HandleTouchRemove(VRenderer renderer, Input.DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled) {
      }

      #endregion
    }

    #endregion

    public void Deactivate() {
    }

    /// <summary>
    /// Device reset, device creation and activation all request the offscreen texture again.
    /// </summary>
    public void DeviceReset(VRenderer renderer) {
      NeedRegenTexture(renderer);
    }

    public void DeviceCreated(VRenderer renderer) {
      NeedRegenTexture(renderer);
    }

    public void Activate(VRenderer renderer, int delay) {
      NeedRegenTexture(renderer);
    }

    public void SceneHierarchyModified() {
    }

    internal void NeedRegenTexture(VRenderer renderer) {
      // Layers that can't be seen now don't request a texture.
      if (IsBlockedDueToDesignOnly || !IsVisibleByFilters(renderer.Device))
        return;

      LayerLayoutOffscreen layoutOffscreen = Layout as LayerLayoutOffscreen;
      if (layoutOffscreen != null) {
        layoutOffscreen.NeedRegenTexture(renderer);
        Invalidate(BGroup.A); // need to call the Generate resource Setup Method 
      }
    }

    /// <summary>
    /// Builds the post-processing chain in order: 3D effects of the root node, then the layer's
    /// effects unless noFX is set, and blending last with the pass state and matrix.
    /// </summary>
    internal void CreateIPP(IppBuilder ippBuilder, LayoutEngine layout, IppState passState, Matrix33ST? passMat, bool noFX, Action prepare) {
      var l3d = GetLayer3D;
      if (l3d != null && l3d.RootNode != null) {
        l3d.RootNode.Add3dEffects(ippBuilder, layout, prepare);
      }

      if (!noFX)
        _Effects.Value.CreateIPP(ippBuilder, layout, prepare);

      _Blending.Value.CreateIPP(ippBuilder, layout, prepare, passState, passMat);
    }
  }
}
