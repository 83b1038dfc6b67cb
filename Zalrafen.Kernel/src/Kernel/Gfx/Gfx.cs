/*
 * Declares the render kernel's shared contracts: delegates, enums for render, texture, resource,
 * layout and node settings, and interfaces for render items, resource generators, outer render
 * controls, render-setup passes, node dependencies and layers, plus GLU-style tessellation
 * constants. None of it holds state or runs logic. The numbers still matter. Many enums are flag
 * sets combined by bitwise OR, some members alias others, and several copy their values from
 * SlimDX Direct3D9 or GLU. Changing a value therefore changes what other code reads, stores or
 * passes on.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Windows.Forms;

using SlimDX;
using SlimDX.Direct3D9;

namespace Zalrafen.Kernel.Gfx
{
  public delegate void EventFiredEventHandler(IRenderItem renderItem, Zalrafen.Kernel.CModel.VEvent method, EventArgs e);
  public delegate void MethodCalledEventHandler(IRenderItem renderItem, Zalrafen.Kernel.CModel.VMethod method, EventArgs e);

  /// <summary>
  /// The contract for anything a VRenderer drives, and it extends IDisposableEx. The callbacks come
  /// in pairs: attach and detach, activate and deactivate, device created and destroying, device
  /// lost and reset. Four Phase_ methods each take the renderer and device, and only Phase_Render
  /// also gets a VRenderContext. Queued calls and fires take a delay, and the matching events pass
  /// the item itself as their first argument.
  /// </summary>
  public interface IRenderItem : Zalrafen.Kernel.IDisposableEx
  {
    void RendererAttached(VRenderer renderer);
    void RendererDetached(VRenderer renderer);

    void Activated(VRenderer renderer);
    /// <summary>
    /// Overload of Activated that also takes an int delay.
    /// </summary>
    void Activated(VRenderer renderer, int delay);
    void Deactivated(VRenderer renderer);

    void DeviceCreated(VRenderer renderer, VDevice device);
    void DeviceDestroying(VRenderer renderer, VDevice device);

    void DeviceLost(VRenderer renderer, VDevice device);
    void DeviceReset(VRenderer renderer, VDevice device);

    void EnqueueCall(Zalrafen.Kernel.CModel.VMethod method, object sender, EventArgs e, int delay);
    void EnqueueFire(Zalrafen.Kernel.CModel.VEvent vEvent, EventArgs e, int delay);

    event MethodCalledEventHandler MethodCalled;
    event EventFiredEventHandler EventFired;

    void Phase_Reset(VRenderer renderer, VDevice device);
    void Phase_GenerateValues(VRenderer renderer, VDevice device);
    void Phase_Validate(VRenderer renderer, VDevice device);
    void Phase_Render(VRenderer renderer, VDevice device, VRenderContext context);


    void SetSelectedComponents(Zalrafen.Kernel.CModel.IVComponent[] components);

    /// <summary>
    /// Write-only, so an implementation gets the selected links but callers can't read them back
    /// through this interface.
    /// </summary>
    Zalrafen.Kernel.CModel.VLink[] DirectSelectedLinks { set; }

    bool IsActivated { get; }

    void PipeIndexChanged(int? newPipeIndex);
    void Connected();
    void Disconnected();
  }



  #region Constants and Enums

  /// <summary>
  /// Members run from 0 (Nothing) to 5 (Recreate) in declaration order.
  /// </summary>
  public enum ReinitLevel
  {
    Nothing,
    Placement,
    Timing,
    RenderSetup,
    Reset,

    Recreate,
  }

  public enum RenderControlModes
  {
    None,
    Windowed,
    VirtualFullscreen,
    ExclusiveFullscreen,
  }

  public delegate void SetRenderPointEventhandler(object sender, SetRenderPointEventArgs e);
  public delegate void PickEventhandler(object sender, PickEventArgs pe);
  public delegate void PickModifyEventhandler(object sender, PickModifyEventArgs pe);

  /// <summary>
  /// Bits 0 to 4 are display toggles and bits 12 to 24 pick statistics pages, so bits 5 to 11 are
  /// unused.
  /// </summary>
  [Flags]
  public enum VRenderFlags
  {
    None = 0,

    ShowBoundingBoxes = 1 << 0,
    ShowStats = 1 << 1,
    Wireframe = 1 << 2,
    ShowAlpha = 1 << 3,

    InputDiag = 1 << 4,

    StatsPerformance = 1 << 12,
    StatsSysInfo = 1 << 13,
    StatsAVInOut = 1 << 14,
    StatsMovies = 1 << 15,

    StatsHistory = 1 << 16,
    StatsAccuBars = 1 << 17,
    StatsStallGPU = 1 << 18,

    StatsUser = 1 << 19,

    StatsScaleToPreview = 1 << 20,

    StatsIppStates = 1 << 21,
    StatsTracking = 1 << 22,
    StatsWatches = 1 << 23,

    StatsGPUInfo = 1 << 24,

    // The names the Designer's main form uses.
    BB = ShowBoundingBoxes,
    /// <summary>
    /// BB equals ShowBoundingBoxes (1), and Stats and DisplayPerf both equal ShowStats (2). Because
    /// several names share one value, Enum.ToString or a property grid may show any of those names
    /// for 1 or 2.
    /// </summary>
    Stats = ShowStats,
    DisplayPerf = ShowStats,

    /// <summary>
    /// Default is None, 0, so a zero-initialized field has no flag set.
    /// </summary>
    Default = None
  }

  [Flags]
  public enum VSpecialFlags
  {
    None = 0,

    ShowDropFrames = 1 << 0,
    AllowPerfLog = 1 << 1,
  }

  public enum ForceFlag
  {
    No,
    Local,
    All,
  }

  /// <summary>
  /// Each alignment axis uses -1, 0 and +1. Y puts Bottom at -1 and Top at +1, and Z puts Front at
  /// -1 and Rear at +1.
  /// </summary>
  public enum VAlignmentX
  {
    Left = -1,
    Center = 0,
    Right = 1,
  }

  public enum VAlignmentY
  {
    Bottom = -1,
    Center = 0,
    Top = 1,
  }

  public enum VAlignmentZ
  {
    Front = -1,
    Center = 0,
    Rear = 1,
  }


  /// <summary>
  /// Override 0 and Next 1 match the first two values of VTextureStage.
  /// </summary>
  public enum VLightIndex
  {
    Override = 0,
    Next = 1,
  }

  /// <summary>
  /// None is an alias of Empty, so both are 0 and default(VStructUsage) is Empty.
  /// </summary>
  public enum VStructUsage
  {
    Empty,
    None = Empty,
    Default,
    Custom,
  }


  /// <summary>
  /// Automatic is 0, and each other value is the whole-number part of its rate. FPS_59_94 is stored
  /// as 59, one below FPS_60_00's 60.
  /// </summary>
  public enum VClusterTiming
  {
    Automatic = 0,
    FPS_50_00 = 50,
    FPS_59_94 = 59,
    FPS_60_00 = 60,
  }

  /// <summary>
  /// Uses bits 0, 1, 4 and 5, leaving bits 2 and 3 free. Off aliases None (0).
  /// </summary>
  [Flags]
  public enum VRender2DiskState
  {
    None = 0,
    Off = None,
    Recording = 1 << 0,
    Playback = 1 << 1,
    RemoteRenderToDisk = 1 << 4,
    TimelineR2D = 1 << 5,
  }

  public enum VRenderLoopState
  {
    UNKNOWN = 0,
    VALIDATE = 1,
    RENDER = 2,
    PRESENT = 3,
    MINIMIZED = 4,
  }

  /// <summary>
  /// Override (0) and Next (1) are modes, while explicit stages are negative: stage n is -n. Stage3
  /// is -3, and negating it gives the 1-based stage number 3.
  /// </summary>
  public enum VTextureStage
  {
    Override = 0,
    Next = 1,
    Stage1 = -1,
    Stage2 = -2,
    Stage3 = -3,
    Stage4 = -4,
    Stage5 = -5,
    Stage6 = -6,
    Stage7 = -7,
    Stage8 = -8,

    /// <summary>
    /// -16 - 241 gives -257 and -16 - 242 gives -258, both below every Stage value (-1 to -8), so
    /// they can't collide with them.
    /// </summary>
    Vertex1 = -16 - 241,
    Vertex2 = -16 - 242,
  }

  /// <summary>
  /// Every value equals its dimension count, 0 meaning Disabled. DisplayName gives the editor
  /// labels "1D" to "4D".
  /// </summary>
  public enum VTextureTransform
  {
    Disabled = 0,

    [Zalrafen.Kernel.CModel.DisplayName("1D")]
    T1D = 1,

    [Zalrafen.Kernel.CModel.DisplayName("2D")]
    T2D = 2,

    [Zalrafen.Kernel.CModel.DisplayName("3D")]
    T3D = 3,

    [Zalrafen.Kernel.CModel.DisplayName("4D")]
    T4D = 4,
  }

  /// <summary>
  /// Each value is copied from SlimDX's TextureArgument, so a cast in either direction keeps the
  /// meaning. TextureColor is this enum's name for TextureArgument.Texture.
  /// </summary>
  public enum VTextureArgumentRead
  {
    Diffuse = TextureArgument.Diffuse,
    Current = TextureArgument.Current,
    TextureColor = TextureArgument.Texture,
    TFactor = TextureArgument.TFactor,
    Specular = TextureArgument.Specular,
    Temp = TextureArgument.Temp,
    Constant = TextureArgument.Constant,
  }

  /// <summary>
  /// Only Current and Temp, again copied from TextureArgument.
  /// </summary>
  public enum VTextureArgumentReadWrite
  {
    Current = TextureArgument.Current,
    Temp = TextureArgument.Temp,
  }

  /// <summary>
  /// 0x10 and 0x20 are Direct3D 9's complement and alpha-replicate modifier bits, which are ORed
  /// onto an argument value. InverseAlphaReplicate is 0x30.
  /// </summary>
  public enum VTextureArgumentModifier
  {
    None = 0,
    Inverse = 0x10,
    AlphaReplicate = 0x20,
    InverseAlphaReplicate = Inverse | AlphaReplicate,
  }

  /// <summary>
  /// The three filter enums copy SlimDX TextureFilter values. Browsable(false) hides None from
  /// property grids. The mip enum has no Anisotropic member.
  /// </summary>
  public enum VTextureFilterMin
  {
    [Browsable(false)]
    None = TextureFilter.None,
    Point = TextureFilter.Point,
    Linear = TextureFilter.Linear,
    Anisotropic = TextureFilter.Anisotropic,
  }

  public enum VTextureFilterMag
  {
    [Browsable(false)]
    None = TextureFilter.None,
    Point = TextureFilter.Point,
    Linear = TextureFilter.Linear,
    Anisotropic = TextureFilter.Anisotropic,
  }

  public enum VTextureFilterMip
  {
    [Browsable(false)]
    None = TextureFilter.None,
    Point = TextureFilter.Point,
    Linear = TextureFilter.Linear,
  }

  /// <summary>
  /// Numbered 0 to 2 here rather than copied from TextureFilter, so a direct cast to TextureFilter
  /// would not keep the meaning.
  /// </summary>
  public enum VAutoMipMaps
  {
    None = 0,

    Linear = 1,
    Anisotropic = 2,
  }

  /// <summary>
  /// Six separate bits, 0 to 5, so any of them can be combined.
  /// </summary>
  [Flags]
  public enum VRendererEditModeFlags
  {
    None = 0,

    EditModeActive = 1 << 0,

    PropertyAligned = 1 << 1,

    Translation = 1 << 2,
    Rotation = 1 << 3,
    Scaling = 1 << 4,

    ShowNonDrawables = 1 << 5,
  }

  public enum VRelation
  {
    Relative = 0,
    Absolute = 1,
    /// <summary>Relative to the parent (as Relative).</summary>
    Local = Relative,
    /// <summary>Relative to the root (as Absolute).</summary>
    ToRoot = Absolute,
  }

  /// <summary>
  /// Resizable is Shrinkable | Enlargable = 0x03. KeepAspect is its own bit, 0x04, and is not part
  /// of Resizable.
  /// </summary>
  [Flags]
  public enum DevCfgSizeModes
  {
    None = 0,

    Shrinkable = 0x01,
    Enlargable = 0x02,
    KeepAspect = 0x04,

    Resizable = Shrinkable | Enlargable,
  }

  /// <summary>
  /// All is OrLower | OrHigher = 0x03.
  /// </summary>
  [Flags]
  public enum DevCfgConstraints
  {
    None = 0,

    OrLower = 0x01,
    OrHigher = 0x02,

    All = OrLower | OrHigher,
  }

  /// <summary>
  /// Each value is row * 3 + column, with rows top to bottom and columns left to right.
  /// BottomCenter is 2 * 3 + 1 = 7, and 7 / 3 = 2 and 7 % 3 = 1 give the row and column back.
  /// </summary>
  public enum DevCfgPlacement
  {
    TopLeft = 0,
    TopCenter = 1,
    TopRight = 2,

    MiddleLeft = 3,
    MiddleCenter = 4,
    MiddleRight = 5,

    BottomLeft = 6,
    BottomCenter = 7,
    BottomRight = 8,
  }

  public enum DisposeResult
  {
    StillUsed,
    Disposed,
    KeepAlive,
  }

  /// <summary>
  /// Numbering starts at 1, so 0, the value of default(GradientMode), matches no member.
  /// </summary>
  public enum GradientMode
  {
    Horizontal = 1,
    Vertical = 2,
    Diagonal = 3,

    [Zalrafen.Kernel.CModel.DisplayName("Horizontal Centered (needs Tessellation>1)")]
    HorizontalCentered = 4,

    [Zalrafen.Kernel.CModel.DisplayName("Vertical Centered (needs Tessellation>1)")]
    VerticalCentered = 5,

    [Zalrafen.Kernel.CModel.DisplayName("Diagonal Centered (needs Tessellation>1)")]
    DiagonalCentered = 6,
  }

  /// <summary>
  /// Also starts at 1, so default(Hull) names no shape.
  /// </summary>
  public enum Hull
  {
    Circle = 1,
    Rectangle = 2,
    Cylinder = 3,
    Cube = 4,
    Sphere = 5,
  }

  public enum MatrixOrder
  {
    Append = 0,
    Override = 1,
    Prepend = 2,
  }

  /// <summary>
  /// Six flags in bits 0 to 5, with All = 0x3F = 63. PossibleRanges' value 6 has the same bits as
  /// Bottom | OuterHull (2 | 4).
  /// </summary>
  [Editor(typeof(FlagsAttribute), typeof(Attribute))]
  [Flags]
  public enum CylinderSubsets
  {
    [Browsable(false)]
    None = 0,

    Top = 1 << 0,
    Bottom = 1 << 1,
    OuterHull = 1 << 2,
    InnerHull = 1 << 3,
    Cover = 1 << 4,

    BevelRound = 1 << 5,

    [Browsable(false)]
    All = Top | Bottom | OuterHull | InnerHull | Cover | BevelRound,

    /// <summary>The number of subsets (index ranges) a cylinder's geometry can have: one per flag above.</summary>
    [Browsable(false)]
    PossibleRanges = 6,
  }

  /// <summary>
  /// Nine single-bit usages in bits 0 to 8. All is (1 &lt;&lt; 9) - 1 = 511, exactly those nine
  /// bits.
  /// </summary>
  [Editor(typeof(FlagsAttribute), typeof(Attribute))]
  [Flags]
  public enum TextureSetUsage
  {
    [Browsable(false)]
    None = 0,

    BaseColor         = 1 << 0, // BaseColor
    AmbientOcclusion  = 1 << 1, // AmbientOcclusion
    Emissive          = 1 << 2, // Emissive
    Specular          = 1 << 3, // Specular
    Gloss             = 1 << 4, // Gloss
    Roughness         = 1 << 5, // Roughness
    Normal            = 1 << 6, // Normal
    Opacity           = 1 << 7, // Opacity
    Displacement      = 1 << 8, // Displacement

    [Browsable(false)]
    All = (1 << 9) - 1,
  }



  /// <summary>
  /// Main categories sit in bits 0 to 5, while Texture (bit 8) and Polygon (bit 9) lie outside
  /// MaskCategories. Bits 10 to 12 describe memory.
  /// </summary>
  [Flags]
  public enum ResourceCategories
  {
    None = 0,

    VideoAudio    = 1 << 0,
    ImageTexture  = 1 << 1,
    Texture       = 1 << 8,

    Geometry  = 1 << 2,
    Polygon   = 1 << 9,

    TextFont = 1 << 3,
    Data = 1 << 4,
    Misc = 1 << 5,

    /// <summary>
    /// GPUMemManaged is 3 &lt;&lt; 10 = 0xC00, which is GPUMemDefault | GPUMemSystem. So a test for
    /// either single bit also matches Managed, and Managed is only recognised by comparing both
    /// bits.
    /// </summary>
    GPUMemDefault = 1 << 10,
    GPUMemSystem = 1 << 11,
    GPUMemManaged = 3 << 10,

    MemoryCritical = 1 << 12,

    /// <summary>
    /// (1 &lt;&lt; 8) - 1 = 0xFF. Masking with it keeps bits 0 to 5 and drops Texture, Polygon and
    /// the memory bits.
    /// </summary>
    MaskCategories = (1 << 8) - 1,
  }

  public enum ResourceSubCategories
  {
    None = 0,

    Video,
    Audio,

    ImageLoader,
    ImageProcessing,

    TextureGenerator,

    SimplePrimitives,
    AdvancedPrimitives,

    Charts,
    
    TextProvider,
    TextRenderer,
    TextEffects,
    FontManagement,

    DataFiles,
    IO,
  }

  /// <summary>
  /// Managed (3) equals System | Video (1 | 2), so it is told apart only by comparing the whole
  /// value.
  /// </summary>
  [Flags]
  public enum MemoryPools
  {
    Undefined = 0,
    System = 1,
    Video = 2,
    Managed = 3,
  }



  /// <summary>
  /// These texture-mode enums share Flat = 1 and Wrap = 2 where both exist, and none of them
  /// defines 0.
  /// </summary>
  public enum TextureModeRR
  {
    Flat = 1,

    Wrap = 2,

    Stretch2x2 = 3,
    Stretch4x4 = 4,
  }

  public enum TextureMode
  {
    Flat = 1,

    Wrap = 2,
  }

  public enum TextureMode3D
  {
    Flat = 1,

    Dice = 2,
  }

  public enum RoundedAlignmentTypes
  {
    Inner,
    Center,
    Outer,
  }

  #endregion


  #region Shader Type constants

  /// <summary>
  /// Marked [Flags], but VertexPixel is its own value, 2, not a combination of Vertex (1) with
  /// another bit.
  /// </summary>
  [Flags]
  public enum ShaderType
  {
    None = 0,
    Vertex = 1,
    VertexPixel = 2,
  }

  #endregion



  public delegate void ResourceMessageHandler(object sender, ResourceMessageEventArgs rme);
  public delegate void ProgressEventHandler(string message, int value);


  public interface IResourceMessage
  {
    [Localizable(false)]
    ResourceMessageEventArgs GetMessage();
  }

  public interface IResourcePSName
  {
    [Localizable(false)]
    string GetResourcePSName();
  }


  /// <summary>
  /// GenerateResource receives the creating component, the manager, a VResource that may be reused,
  /// a parameter set boxed as ValueType, and the device.
  /// </summary>
  public interface IResourceGenerator
  {
    VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device);

    MemoryPools ResourceMemoryPool
    {
      get;
    }

    Kernel.Tools.PerfMon.Token PerformanceToken
    {
      get;
    }
  }

  /// <summary>
  /// Adds per-resource DeviceLost and DeviceReset callbacks on top of generation.
  /// </summary>
  public interface IResourceGeneratorEx : IResourceGenerator
  {
    void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res);
    void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res);
  }

  /// <summary>
  /// Wraps an inner RenderWindow: set it, activate or deactivate it, and Initialize or Uninitialize
  /// with DevCreateParams. ShowPointer can only be set.
  /// </summary>
  public interface IOuterRenderControl
  {
    RenderWindow GetRenderControl();

    void SetInnerControl(RenderWindow innerControl);
    void ActivateInnerControl();
    void DeactivateInnerControl();

    void Initialize(DevCreateParams devParams);
    void Uninitialize();

    Control GetControl();

    RenderControlModes RenderControlMode { get; }

    bool ShowPointer { set; }
  }



  #region Render-Setup phase and helpers

  /// <summary>
  /// Has no access modifier, so it is internal to this assembly.
  /// </summary>
  interface IRenderSetupPass
  {
    RenderChannel Channels { get; set; }

    /// <summary>
    /// Set variants take a VDevice, and SetTransformRef receives the matrix by ref. Get variants
    /// return the result from base values without a device.
    /// </summary>
    void SetTransformRef(VDevice vDevice, Engine.TransformState t, RenderSetupManipulator allowedSetup, ref Matrix m);
    Matrix GetTransform(Matrix baseTransform, Engine.TransformState t, Engine.Viewport? viewport);

    void SetViewport(VDevice vDevice, Engine.Viewport baseViewport, Engine.Viewport subViewport, bool allowSetup, bool adjustModifiers);
    Engine.Viewport GetViewport(Engine.Viewport baseViewport, Engine.Viewport subViewport);


    bool IsViewportModified();

    bool HasModifiers { get; }

    void ModifyProjectionModifiers(Engine.Viewport baseViewport, Engine.Viewport subViewport);
    void ClearSubViewportProjectionModifiers();


    int PassID { get; }

    bool NotifyPassActivated(VRenderSetup renderSetup);
    void NotifyPassDeactivated(VRenderSetup renderSetup);
  }

  #endregion
}

namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// Manual (0x01) and Culling (0x02) can both be set at once.
  /// </summary>
  [Flags]
  public enum AbsBlocked
  {
    None = 0,
    Manual = 0x01,
    Culling = 0x02,
  }

  [Flags]
  public enum AbsBBFlags
  {
    None = 0,
    ApplyTransform = 0x01,
    RCNotAtOrigin = 0x02,
    SCNotAtOrigin = 0x04,
  }

  /// <summary>
  /// Groups use bits 0 to 14. BlockingAndAlpha is 0x101.
  /// </summary>
  [Flags]
  public enum AbsGroup
  {
    None = 0,

    Blocking = 1 << 0,
    World = 1 << 1,
    View = 1 << 2,
    Projection = 1 << 3,
    Viewport = 1 << 4,
    RenderPass = 1 << 5,
    Shader = 1 << 6,
    Geometry = 1 << 7,
    Alpha = 1 << 8,
    Connect = 1 << 9,
    Gesture = 1 << 10,
    RenderSetup = 1 << 11,
    Camera = 1 << 12,
    Recording = 1 << 13,
    /// <summary>The node's transformation to the base changed (its world matrix is rebuilt).</summary>
    T2b = 1 << 14,

    BlockingAndAlpha = Blocking | Alpha,

    /// <summary>
    /// Inactive is bit 19, 0x80000, and each InactiveX is that bit ORed with X. InactiveWorld is
    /// 0x80002. Connect and T2b have no Inactive variant.
    /// </summary>
    Inactive = 1 << 19,
    InactiveBlocking = Inactive | Blocking,
    InactiveWorld = Inactive | World,
    InactiveView = Inactive | View,
    InactiveProjection = Inactive | Projection,
    InactiveViewport = Inactive | Viewport,
    InactiveRenderPass = Inactive | RenderPass,
    InactiveShader = Inactive | Shader,
    InactiveGeometry = Inactive | Geometry,
    InactiveAlpha = Inactive | Alpha,
    InactiveGesture = Inactive | Gesture,
    InactiveRenderSetup = Inactive | RenderSetup,
    InactiveCamera = Inactive | Camera,
    InactiveRecording = Inactive | Recording,

    InactiveBlockingAndAlpha = InactiveBlocking | InactiveAlpha,

    /// <summary>
    /// 0xFFFFF covers bits 0 to 19, which includes the unused bits 15 to 18.
    /// </summary>
    All = 0xfffff,
  }

  [Flags]
  public enum AbsBoundingBoxType
  {
    None = 0,
    Axis = 0x01,
    Line = 0x02,
    Rect = 0x04,
    Box = 0x08,
    Sphere = 0x10,
  }

  /// <summary>
  /// Runtime is Culling | ZSort | Arrange = 0x02 | 0x08 | 0x04 = 0x0E. All, 0x3F, covers all six
  /// bits.
  /// </summary>
  [Flags]
  public enum AbsBBValidationType
  {
    None = 0,

    Design = 0x01,
    Culling = 0x02,
    Arrange = 0x04,
    ZSort = 0x08,
    Dynamic = 0x10,
    Override = 0x20,

    Runtime = Culling | ZSort | Arrange,

    All = 0x3f,
  }



  public enum BoundingBoxRelation
  {
    Undefined = 0,

    Disjoint = 1,
    Superset = 2,
    Subset = 3,
    Intersected = 4,
  }

  public enum ColorType
  {
    NONE = 0,
    DIFFUSE = 1,
    EMISSIVE = 2,
    SPECULAR = 3, SPECULAR_MASK = 4,
    NORMAL = 5,
    DISPLACEMENT = 6,
    TRANSPARENCY = 7,
  }



  public delegate bool AskHandler(string instruction, string text);

  /// <summary>
  /// Values 1, 2, 4 and 8 are powers of two, but the enum has no [Flags] attribute.
  /// </summary>
  public enum ClusterState
  {
    Unknown = 0,
    MachineMissing = 1,
    RuntimeMissing = 2,
    Startup = 4,
    Ready = 8
  }

  public interface IAbsBase
  {
    AbsNodeList DepBlocking { get; }
  }

  /// <summary>
  /// Adds one AbsNodeList per dependency group. AbsGroup's Geometry, Connect, Recording and T2b
  /// groups have no list here.
  /// </summary>
  public interface IAbsBaseExt : IAbsBase
  {
    AbsNodeList DepWorld { get; }
    AbsNodeList DepView { get; }
    AbsNodeList DepProjection { get; }
    AbsNodeList DepViewport { get; }
    AbsNodeList DepRenderPass { get; }
    AbsNodeList DepShader { get; }
    AbsNodeList DepAlpha { get; }
    AbsNodeList DepGesture { get; }
    AbsNodeList DepRenderSetup { get; }
    AbsNodeList DepCamera { get; }
  }

  public interface IAbsAlpha : IAbsBaseExt
  {
    float AlphaValue { get; }
    Gfx.VRelation Relation { get; }
    bool AutoBlocked { get; }
  }
}

namespace Zalrafen.Kernel.Layers
{
  internal interface IIPPTextureProvider
  {
    Gfx.VTexture GetTextureForIPP();
    Engine.TextureHandle GetTextureHandleForIPP();

    void CreateMappingForIPP(IppBuilder ippBuilder, LayoutEngine layout);
  }

  internal interface IIPPColorProvider
  {
    /// <summary>
    /// Returns a nullable vector, so a provider can supply no color.
    /// </summary>
    Engine.Vector4? GetColorForIPP();
  }

  public interface ILayoutEngine
  {
    PgIppEffect.EffectFlag LayoutCallback(LayoutEngine layout);
    void NotifyLayout(LayoutEngine layout);
  }

  internal interface IResolvableLayer
  {
    bool IsResolved { get; }
    void Resolved(LayerResolver resolver);
    void Unresolved(LayerResolver resolver);
  }

  public interface ILayerEditor
  {
    void ClearSelection();
    bool IsSelected(BaseLayer layer);
    /// <summary>
    /// selected defaults to null, which is distinct from true or false.
    /// </summary>
    void SelectLayer(BaseLayer layer, bool multi, bool? selected = default(bool?));
  }

  /// <summary>
  /// Ranks are 0 to 2, with _Max equal to GabageMatte (2). All is 3, one past _Max.
  /// </summary>
  public enum LayerRank
  {
    Default = 0,
    Foreground = 1,
    GabageMatte = 2,

    _Max = GabageMatte,

    All = 3,
  }

  [Flags]
  public enum LayerDropZone
  {
    None    = 0,
    Before  = 1 << 0,
    After   = 1 << 1,
    AsChild = 1 << 2,

    AsFirstChild = 1 << 3,
  }

  public enum SolidMappingAlignment
  {
    Center = 0,
    LeftTop = 1,
    RightBottom = 2,
  }

  public enum SolidMappingExtended
  {
    Stretch = 0,
    Crop = 1,
    Fit = 2,
  }

  [Flags]
  internal enum CameraResolverFlags
  {
    RefChanged = 1 << 0,
    ViewChanged = 1 << 1,
    ProjChanged = 1 << 2,

    /// <summary>
    /// 0xFF covers bits 0 to 7, more than the three defined bits.
    /// </summary>
    All = 0xff,
  }
}

namespace Zalrafen.Kernel.Gfx.Gradients
{
  public enum GradientOp
  {
    Mul,
    Add,
    AddSmooth,
  }
}

namespace Zalrafen.Kernel.Gfx.Tesselation
{
  public enum WindingRule
  {
    /// <summary>
    /// Values are the GLU tessellator winding-rule constants, 100130 to 100134.
    /// </summary>
    Odd = 100130,
    // GLU_TESS_WINDING_ODD

    NonZero = 100131,
    // GLU_TESS_WINDING_NONZERO

    Positive = 100132,
    // GLU_TESS_WINDING_POSITIVE

    Negative = 100133,
    // GLU_TESS_WINDING_NEGATIVE

    AbsGeqTwo = 100134,
    // GLU_TESS_WINDING_ABS_GEQ_TWO
  }

  /// <summary>
  /// Declared out of numeric order: MissingBeginContour is 100152 and MissingBeginPolygon is
  /// 100151.
  /// </summary>
  public enum TessError
  {
    MissingBeginContour = 100152,
    // GLU_TESS_MISSING_BEGIN_CONTOUR

    MissingBeginPolygon = 100151,
    // GLU_TESS_MISSING_BEGIN_POLYGON

    MissingEndContour = 100154,
    // GLU_TESS_MISSING_END_CONTOUR

    MissingEndPolygon = 100153,
    // GLU_TESS_MISSING_END_POLYGON

    CoordTooLarge = 100155,
    // GLU_TESS_COORD_TOO_LARGE

    NeedCombineCallback = 100156,
    // GLU_TESS_NEED_COMBINE_CALLBACK

    OutOfMemory = 100902,
    // from glu library   
  }

  /// <summary>
  /// 100120 to 100124 match GLU's GLU_CW, GLU_CCW, GLU_INTERIOR, GLU_EXTERIOR and GLU_UNKNOWN.
  /// </summary>
  public enum ContourType
  {
    CW = 100120,
    CCW = 100121,
    Interior = 100122,
    Exterior = 100123,
    Unknown = 100124,
  }

  /// <summary>
  /// Receives the tessellator, a position as doubles and an array of VertexWeight, and returns a
  /// uint.
  /// </summary>
  public delegate uint CreateVertexHandler(Tesselator tesselation, double x, double y, double z, VertexWeight[] weights);

  public delegate void ErrorHandler(Tesselator tesselation, TessError error);
}
