// The parameter blocks of the particle engine's modules, and their enums: the kernel's particle nodes get
// a block from ParticleStream.AddModule and write it through a pointer; the renderer reads it. Plain
// sequential structs, as the renderer takes them. Flags the renderer reads as on/off are ints (0 or 1).
using System;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Particles
{
    /// <summary>The modules a stream can hold.</summary>
    public enum ModuleName
    {
        /// <summary>
        /// Values are implicit and count from 0 in this order (Emit 0, PKSYS_MODID_EMITDATA 1,
        /// PKSYS_MODID_EMITSPLINE2 2, Repeater 3, and so on), so inserting or moving a member
        /// renumbers every member after it.
        /// </summary>
        Emit,
        PKSYS_MODID_EMITDATA,
        PKSYS_MODID_EMITSPLINE2,
        Repeater,
        Forces,
        GravityAnim,
        AnimGradient,
        AnimConstColor,
        AnimAnimation,
        AnimTexture,
        AnimPathForward,
        AnimSpeedForward,
        AnimRotate,
        AnimSwizzle,
        AnimCurl,
        AnimData,
        ANIMACCELERATE,
        ANIMREMAP,
        ANIMMATH,
        Zalrafen_AnimWobble,
        Zalrafen_AnimNoise,
        WriteSimulateCC,
        Sprite,
        ChunkGeometry,
        MeshEmitter,
        Lines,
        PKSYS_MODID_EMITSPLINE,
        WriteSimulate,
        AnimTimeoutEvent,
        AnimCollisionPlane,
        AnimTouch,
        EmitSecondary,
        LinkIn,
        LinkOut,
        EmitGrid,
        EmitLissajous,
        EmitMeshVertex,
        EmitNexusMesh,
        EmitNexusRandom,
        WriteNexus,
    }

    /// <summary>What the engine reports of a module once the stream is prepared.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ModuleInfo
    {
        public Base.ParticleSimulateType Simulation;
    }

    // ---- attributes: where modules read from and write to ----

    /// <summary>A particle attribute (or a constant, random or distance) that a module reads.</summary>
    public enum SourceAttr
    {
        /// <summary>
        /// None is 0, so a zeroed block reads no source; the last four members, PointDist to
        /// PlaneMirroredDist, are the distances that take their centre and size from SourcePara.
        /// </summary>
        None,
        Constant,
        One,
        Random,
        Time,
        Age,
        ObjectId,
        PositionX,
        PositionY,
        PositionZ,
        Speed,
        Color,
        ColorR,
        ColorG,
        ColorB,
        Alpha,
        ColorAlpha,
        Size,
        SizeX,
        SizeY,
        SizeZ,
        SizeXYZ,
        SpriteRotation,
        Animation,
        Amount,
        AmountR,
        AmountG,
        AmountB,
        AmountA,
        Aux0,
        Aux0_R,
        Aux0_G,
        Aux0_B,
        Aux0_A,
        Aux1,
        Aux1_R,
        Aux1_G,
        Aux1_B,
        Aux1_A,
        Aux2,
        Aux2_R,
        Aux2_G,
        Aux2_B,
        Aux2_A,
        Aux3,
        Aux3_R,
        Aux3_G,
        Aux3_B,
        Aux3_A,
        Path0,
        Path1,
        PointDist,
        AxisDist,
        PlaneOneSidedDist,
        PlaneMirroredDist,
    }

    /// <summary>The values a source attribute takes: a constant, seed or scale in Dir.x; a centre and size for distances.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SourcePara
    {
        /// <summary>
        /// The layout is sequential: Pos, then Dir, then Size. The struct is embedded by value in
        /// the gradient, animation, texture, remap and math blocks, so adding a field here shifts
        /// every later field in each of those blocks.
        /// </summary>
        public Vector3 Pos, Dir;
        public float Size;
    }

    /// <summary>A particle attribute that a module writes.</summary>
    public enum DestAttr
    {
        /// <summary>
        /// Values are implicit, from PositionX at 0 to Aux3 at 26, so PositionX is what a zeroed
        /// block writes.
        /// </summary>
        PositionX,
        PositionY,
        PositionZ,
        LocalPositionX,
        LocalPositionY,
        LocalPositionZ,
        LocalPositionXYZ,
        GlobalPositionX,
        GlobalPositionY,
        GlobalPositionZ,
        GlobalPositionXYZ,
        Color,
        Alpha,
        ColorAlpha,
        Size,
        SizeX,
        SizeY,
        SizeZ,
        Uniform,
        SpriteRotation,
        Animation,
        Amount,
        ObjectId,
        Aux0,
        Aux1,
        Aux2,
        Aux3,
    }

    /// <summary>How a module's result combines with the attribute it writes; the values of the editor's DestOperationEnum.</summary>
    public enum DestOp
    {
        /// <summary>
        /// The explicit values keep these numbers tied to the editor's enum whatever the order of
        /// the lines; Default = 0 is also what a zeroed block carries.
        /// </summary>
        Default = 0,
        Overwrite = 1,
        Add = 2,
        Mul = 3,
    }

    /// <summary>Where an emitter writes the position along its path.</summary>
    public enum PathDest
    {
        /// <summary>
        /// Stateful is 0, so it is the PathOut of a zeroed emitter block.
        /// </summary>
        Stateful,
        Tex0,
        Tex1,
        Forward,
        Point,
        PathDestination,
    }

    // ---- emitters ----

    public enum SimEmitterMode
    {
        /// <summary>
        /// Pass is 0, so it is the mode of a zeroed SimEmitter.
        /// </summary>
        Pass,
        Constant,
        Lifetime,
        Distance,
    }

    /// <summary>How a simulated stream treats the particles of an emitter.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SimEmitter
    {
        /// <summary>
        /// SimEmitter is embedded by value as the Sim field of ParaEmitData, ParaEmitSplinePath,
        /// ParaEmitLissajous, ParaEmitGrid, both mesh emitters and ParaEmitNexusRandom, at a
        /// different position in each, so a change to its size moves the fields that follow it in
        /// all of them.
        /// </summary>
        public SimEmitterMode EmitterMode;
        public float Lifetime, Force;
        public int AutoKill, Kill, Trigger, TriggerOnReset;
    }

    /// <summary>
    /// Cube is the only named value, 0, so both shape fields of a zeroed ParaEmitSource already
    /// hold it.
    /// </summary>
    public enum ParaEmitShape
    {
        Cube,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaEmitSource
    {
        public Matrix44A Ms2Ws;
        public Vector3 RandomPos, Speed, RandomSpeed;
        /// <summary>
        /// Like every enum field in these blocks, the two shape fields use the default int backing
        /// and so take four bytes each in the sequential layout.
        /// </summary>
        public ParaEmitShape RandomPosShape, RandomSpeedShape;
        public float Rate, Lifetime, LifetimeRand, Jitter, Amount;
        public int LimitRandom, BaseSeed, Burst, SameRandom;
    }

    /// <summary>
    /// Many field names match ParaEmitSource, but this block has no Ms2Ws or shape fields and
    /// starts with Pos, so the two layouts are not interchangeable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParaEmitSecondary
    {
        public Vector3 Pos, RandomPos, Speed, RandomSpeed;
        public float Rate, Lifetime, LifetimeRand, Jitter, Amount, OriginalSpeed;
        public int LimitRandom, BaseSeed, Burst;
        public int PerParticleAmount;
    }

    /// <summary>The particle data an emitter takes from the caller's records.</summary>
    [Flags]
    public enum ParaEmitDataAttr
    {
        /// <summary>
        /// Each attribute owns one bit: Pos 1, Speed 2, Forward 4, Tangent 8, ColorAlpha 16, and so
        /// on up to Aux3 at 1 &lt;&lt; 14 = 16384. The extra names on a line are aliases of the
        /// same bit, so Position, UsePos and kPE_Pos test exactly the same thing.
        /// </summary>
        Pos = 1 << 0,
        Position = Pos,
        UsePos = Pos,
        kPE_Pos = Pos,
        Speed = 1 << 1,
        kPE_Speed = Speed,
        Forward = 1 << 2,
        UseForward = Forward,
        kPE_Rot = Forward,
        Tangent = 1 << 3,
        UseTangent = Tangent,
        ColorAlpha = 1 << 4,
        Color = ColorAlpha,
        Size = 1 << 5,
        Width = 1 << 6,
        Length = 1 << 7,
        SpriteRotation = 1 << 8,
        /// <summary>
        /// Rotation and SpriteR share bit 256 with SpriteRotation, just as Anim shares 512 with
        /// SpriteAnimation; ParaEmitAttr reuses these two numbers.
        /// </summary>
        Rotation = SpriteRotation,
        SpriteR = SpriteRotation,
        SpriteAnimation = 1 << 9,
        Anim = SpriteAnimation,
        Lifetime = 1 << 10,
        Aux0 = 1 << 11,
        Aux1 = 1 << 12,
        Aux2 = 1 << 13,
        Aux3 = 1 << 14,
        /// <summary>
        /// Pos | Forward | Tangent = 1 | 4 | 8 = 13.
        /// </summary>
        DefaultAttributeFlags = Pos | Forward | Tangent,
    }

    /// <summary>The sprite attributes an emitter sets, with the bits of the same attributes in ParaEmitDataAttr.</summary>
    public enum ParaEmitAttr
    {
        /// <summary>
        /// This enum is not marked [Flags]. Its two values, 256 and 512, are the same numbers as
        /// ParaEmitDataAttr.SpriteRotation and SpriteAnimation, so a cast between the two enums
        /// keeps the bit.
        /// </summary>
        Rotation = ParaEmitDataAttr.SpriteRotation,
        Animation = ParaEmitDataAttr.SpriteAnimation,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaEmitData
    {
        public Matrix44A Ms2Ws;
        /// <summary>
        /// A ParaEmitDataAttr mask; the default set is 13 (position, forward, tangent).
        /// </summary>
        public ParaEmitDataAttr Attributes;
        public int MaxCount, CurrentCount, NoNormalization;
        public PathDest PathOut;
        public SimEmitter Sim;
    }

    /// <summary>The particle data a spline path emitter sets: by default position, forward and tangent, as ParaEmitDataAttr.</summary>
    [Flags]
    public enum ParaEmitSplinePathAttr
    {
        /// <summary>
        /// The only named value is 13, the same number as ParaEmitDataAttr.DefaultAttributeFlags.
        /// Because both enums are int-backed, other ParaEmitDataAttr bits can still be stored in
        /// Attrs with a cast.
        /// </summary>
        DefaultAttributeFlags = ParaEmitDataAttr.DefaultAttributeFlags,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaEmitSplinePath
    {
        public Matrix44A Ms2Ws;
        public ParaEmitSplinePathAttr Attrs;
        public int Count, PathCount;
        public float Extent, Mid, Jitter;
        public PathDest PathOut;
        public SimEmitter Sim;
    }

    /// <summary>
    /// Z is the only member, value 0, so a zeroed ParaEmitLissajous uses it.
    /// </summary>
    public enum ParaEmitLissajousUpVector
    {
        Z,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaEmitLissajous
    {
        public Matrix44A Ms2Ws;
        public SimEmitter Sim;
        public int Count;
        public ParaEmitLissajousUpVector UpVector;
        public PathDest PathOut;
        public float Untangle;
        public Vector3 Frequency, Phase, Amplitude;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaEmitGrid
    {
        public Matrix44A Ms2Ws;
        public SimEmitter Sim;
        /// <summary>
        /// PathOutX and PathOutY are separate PathDest values, so each axis of the grid can be
        /// routed to a different target.
        /// </summary>
        public PathDest PathOutX, PathOutY;
        public int CountX, CountY;
        public float JitterX, JitterY, SizeX, SizeY;
        public int AlphaKillEnable;
        public float AlphaKillThreshold;
        /// <summary>
        /// TexHandle is a uint handle, as are MeshHandle and GradientHandle elsewhere, and not a
        /// pointer like the IntPtr GfxState fields of the renderers.
        /// </summary>
        public uint TexHandle;
    }

    /// <summary>The vertex attributes a mesh emitter copies to its particles.</summary>
    [Flags]
    public enum ParaEmitMeshVertexAttr
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaEmitMeshVertex
    {
        public Matrix44A Ms2Ws;
        public SimEmitter Sim;
        public uint MeshHandle;
        public ParaEmitMeshVertexAttr Attributes;
        public float Frame, Speed;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaEmitNexusMesh
    {
        public Matrix44A Ms2Ws;
        public SimEmitter Sim;
        public uint MeshHandle;
    }

    /// <summary>
    /// Box is 0 and is the default; the values run up to Ring at 4.
    /// </summary>
    public enum ParaEmitNexusRandomShape
    {
        Box,
        Sphere,
        Bubble,
        Disk,
        Ring,
    }

    [Flags]
    public enum ParaEmitNexusRandomEdgeFlags
    {
        /// <summary>
        /// Active (1) and RelativeCountMode (4) match ParaEmitNexusRandomTriFlags, but bit 2 is
        /// named Directed here and Undirected there, so the same value has opposite names in the
        /// two masks.
        /// </summary>
        Active = 1 << 0,
        Directed = 1 << 1,
        RelativeCountMode = 1 << 2,
    }

    [Flags]
    public enum ParaEmitNexusRandomTriFlags
    {
        Active = 1 << 0,
        Undirected = 1 << 1,
        RelativeCountMode = 1 << 2,
    }

    /// <summary>
    /// In the other emitter blocks Ms2Ws and Sim come first; here they come after the shape and
    /// connection settings, so the field offsets do not follow the other emitters' pattern.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParaEmitNexusRandom
    {
        public ParaEmitNexusRandomShape Shape;
        public float ShapeDensity, ShapeFuzz;
        public Vector3 Size;
        public int NexusConnectEnable;
        public float MaxDist;
        public ParaEmitNexusRandomEdgeFlags EdgeFlags;
        /// <summary>
        /// Each of the edge and triangle counts comes as an absolute uint and a relative float,
        /// next to a RelativeCountMode bit in the matching flags.
        /// </summary>
        public uint EdgeCountAbs;
        public float EdgeCountRel;
        public ParaEmitNexusRandomTriFlags TriFlags;
        public uint TriCountAbs;
        public float TriCountRel;
        public Matrix44A Ms2Ws;
        public SimEmitter Sim;
        public uint Seed;
        public int PointCount;
        public float MinDist;
    }

    /// <summary>A stream's particles taken in from the stream of the same link name.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParaEmitLinkIn
    {
    }

    /// <summary>A stream's particles handed on under a link name.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteLinkOut
    {
    }

    [Flags]
    public enum ParaRepeaterFlags
    {
        /// <summary>
        /// This is the single bit, value 1; it stays clear when Flags is zero.
        /// </summary>
        RepeatingNonIndependant = 1 << 0,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaRepeater
    {
        public ParaRepeaterFlags Flags;
        public PathDest PathOut;
        public int RepeatCount;
        public Vector3 Scale, Rotate, Translate, Pivot, RandTranslate;
        public float Size, RandSize, RandRotate;
        public uint RandSeed;
    }

    // ---- animators ----

    public enum ParaAnimForceMode
    {
        /// <summary>
        /// General and Point are both 0, and each upper-case name is an alias: PLANE 1, SPHERE 2,
        /// AXIS 3. AXIS_TANGENTIAL at 4 has no mixed-case twin. The explicit values keep these
        /// numbers fixed whatever the order of the lines.
        /// </summary>
        General = 0,
        Point = General,
        Plane = 1,
        PLANE = Plane,
        Sphere = 2,
        SPHERE = Sphere,
        Axis = 3,
        AXIS = Axis,
        AXIS_TANGENTIAL = 4,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimForce
    {
        public ParaAnimForceMode Mode;
        public int RangeMode, PerParticleAmount;
        public Matrix44A Matrix;
        public float Amount, Range, DistanceBias, RandomDistanceBias, Power, AmplifyForce, ConstantForce, MinDistance;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimDirGravity
    {
        public Vector3 Gravity;
        public float Amount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimCollisionPlane
    {
        public Vector3 Translate;
        public float Inclination, Azimut, Elasticity;
        /// <summary>
        /// Mode is a bare int, not an enum, so nothing here names its values.
        /// </summary>
        public int Invert;
        public int Mode, EventEnable;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimGradient
    {
        /// <summary>
        /// Operation, Source, SourceF and Dest form the same head, in the same order, as in
        /// ParaAnimAnimation and ParaAnimTexture; ParaAnimRemap has the same head after its
        /// Function field.
        /// </summary>
        public DestOp Operation;
        public SourceAttr Source;
        public SourcePara SourceF;
        public DestAttr Dest;
        public uint GradientHandle;
        public float Stretch, Offset, Amount;
        public int Wrap;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimConstColor
    {
        public float Amount;
        /// <summary>
        /// Color is a Vector4 of floats, unlike the packed uint HoverColor of ParaAnimTouch.
        /// </summary>
        public Vector4 Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimAnimation
    {
        public DestOp Operation;
        public SourceAttr Source;
        public SourcePara SourceF;
        public DestAttr Dest;
        public int LoopTime;
        public float Amount, Base, BaseRand, Speed, SpeedRand, Time, TimeRand;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimTexture
    {
        public DestOp Operation;
        /// <summary>
        /// There are two sources, one for each texture coordinate, and each has its own SourcePara:
        /// TexUF goes with TexU and TexVF with TexV.
        /// </summary>
        public SourceAttr TexU, TexV;
        public SourcePara TexUF, TexVF;
        public DestAttr Dest;
        public uint TexHandle;
        /// <summary>
        /// TexAddress is a bare int; no enum here names its values.
        /// </summary>
        public int TexAddress;
        public float Remap0, Remap1, Rotate, Amount;
        public Vector2 Scale, Translate, Pivot;
    }

    /// <summary>Turns particles towards their path: no settings.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimPathForward
    {
    }

    /// <summary>Turns particles towards their speed: no settings.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimSpeedForward
    {
    }

    /// <summary>
    /// Euler is 0, Axis 1 and Random 2; Euler is what a zeroed block selects.
    /// </summary>
    public enum ParaAnimRotationMode
    {
        Euler,
        Axis,
        Random,
    }

    public enum ParaAnimRotationOrder
    {
        /// <summary>
        /// XYZ is the only named order, value 0.
        /// </summary>
        XYZ,
    }

    /// <summary>What the per-particle amount scales: nothing, the amount, or the euler angles and the amount.</summary>
    public enum ParaAnimRotationPpa
    {
        /// <summary>
        /// Off is 0, so a zeroed ParaAnimRotate leaves the per-particle amount out.
        /// </summary>
        Off,
        AmountOnly,
        EulerAnglesAndAmount,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimRotate
    {
        public ParaAnimRotationMode Mode;
        public ParaAnimRotationOrder Order;
        public ParaAnimRotationPpa PerParticleAmount;
        public Vector3 Axis, EulerAngles;
        public float Factor, RandomFactor, Bias, RandomBias;
    }

    public enum ParaAnimSwizzleChannel
    {
        /// <summary>
        /// Red 0, Green 1, Blue 2, Alpha 3, GrayscaleSafe 4. Each of the Red, Green, Blue and Alpha
        /// fields of ParaAnimSwizzle takes one of these, so a zeroed block holds Red in all four
        /// fields.
        /// </summary>
        Red,
        Green,
        Blue,
        Alpha,
        GrayscaleSafe,
    }

    public enum ParaAnimSwizzleAttr
    {
        /// <summary>
        /// Default, 0, is the only value for both Source and Dest.
        /// </summary>
        Default,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimSwizzle
    {
        public ParaAnimSwizzleAttr Source, Dest;
        public ParaAnimSwizzleChannel Red, Green, Blue, Alpha;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimCurl
    {
        public int Octaves, PerParticleAmount;
        /// <summary>
        /// Curl, wobble and noise share the run of Scale, Rotate, Translate and Amplitude vectors,
        /// but at different offsets. Curl puts two ints before it, wobble a target and one int, and
        /// noise a target and four ints.
        /// </summary>
        public Vector3 Scale, Rotate, Translate, Amplitude;
        public float Amount, Phase, Falloff;
    }

    public enum ParaAnimWobbleTarget
    {
        /// <summary>
        /// Position is the only target, value 0.
        /// </summary>
        Position,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimWobble
    {
        public ParaAnimWobbleTarget Target;
        public int PerParticleAmount;
        public Vector3 Scale, Rotate, Translate, Amplitude;
        public float Amount;
    }

    public enum ParaAnimNoiseTarget
    {
        /// <summary>
        /// Position is the only target, value 0, as in ParaAnimWobbleTarget.
        /// </summary>
        Position,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimNoise
    {
        public ParaAnimNoiseTarget Target;
        public int Octaves, FlagThreeD, FlagAbs, PerParticleAmount;
        public Vector3 Scale, Rotate, Translate, Amplitude;
        public float Amount, Phase, Falloff;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimAccelerate
    {
        public int PerParticleAmount, Randomize;
        public float Amount, Break;
        public Vector3 Force;
        public Vector2 Random;
    }

    public enum ParaAnimRemapFunction
    {
        /// <summary>
        /// Linear is 0 and is the default; the Gamma float of ParaAnimRemap is a separate field.
        /// </summary>
        Linear,
        GammaColor,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimRemap
    {
        public ParaAnimRemapFunction Function;
        public DestOp Operation;
        public SourceAttr Source;
        public SourcePara SourceF;
        public DestAttr Dest;
        public float Amount, Gamma, MapInput0, MapInput1, MapOutput0, MapOutput1;
    }

    public enum ParaAnimMathFunction
    {
        /// <summary>
        /// Add here and Clamp in ParaAnimMathClamping are each the only named value, 0, so a zeroed
        /// ParaAnimMath already holds both.
        /// </summary>
        Add,
    }

    public enum ParaAnimMathClamping
    {
        Clamp,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimMath
    {
        public ParaAnimMathFunction Function;
        public ParaAnimMathClamping Clamping;
        public DestOp Operation;
        /// <summary>
        /// SourceA goes with SourceAF and SourceB with SourceBF. The declaration order puts both
        /// attributes first and then both paras, and that order fixes their offsets.
        /// </summary>
        public SourceAttr SourceA, SourceB;
        public SourcePara SourceAF, SourceBF;
        public DestAttr Dest;
        /// <summary>
        /// This block has only MapOutput0 and MapOutput1, with no MapInput pair as in
        /// ParaAnimRemap.
        /// </summary>
        public float Amount, MapOutput0, MapOutput1;
    }

    public enum ParaAnimDataSource
    {
        /// <summary>
        /// Constant is 0 and Value is 1.
        /// </summary>
        Constant,
        Value,
    }

    public enum ParaAnimDataDest
    {
        /// <summary>
        /// Output is 0, and the Attr members follow as 1 to 4.
        /// </summary>
        Output,
        AttrPosition,
        AttrColor,
        AttrAttr0_V3,
        AttrAttr1_V3,
    }

    public enum ParaAnimDataOp
    {
        /// <summary>
        /// Set is the only named value, 0.
        /// </summary>
        Set,
    }

    public enum ParaAnimDataOverrun
    {
        /// <summary>
        /// Freeze is the only named value, 0.
        /// </summary>
        Freeze,
    }

    /// <summary>Values from the caller's array (extra data of ArrayCount elements) written to an attribute.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimData
    {
        public ParaAnimDataSource Source;
        public ParaAnimDataDest Dest;
        public ParaAnimDataOp Op;
        public ParaAnimDataOverrun Overrun;
        /// <summary>
        /// ArrayCount is the block's last field, and the block holds no array field of its own.
        /// </summary>
        public int ArrayCount;
    }

    public enum ParaAnimTouchWhich
    {
        /// <summary>
        /// Touch1, None and Alpha are each the only value, 0, of their enums, so a zeroed block
        /// already selects them.
        /// </summary>
        Touch1,
    }

    public enum ParaAnimTouchOutputAttr
    {
        None,
    }

    public enum ParaAnimTouchFeedbackSelect
    {
        Alpha,
    }

    /// <summary>Touch on particles: the settings the kernel writes, and what the renderer reports back (the
    /// Touch* events are set by the renderer and cleared by the kernel once handled).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimTouch
    {
        public int DisableTouch;
        public float Scale, HoverToColor, HoverAlpha;
        /// <summary>
        /// HoverColor is a packed uint, while HoverToColor and HoverAlpha next to it are floats.
        /// </summary>
        public uint HoverColor;
        public int TouchEnter, TouchLeave, TouchBegin, TouchEnd, TouchInside, TouchPressed;
        public float FeedbackValue;
        public Vector41 Pos;
        public ParaAnimTouchWhich Which;
        public ParaAnimTouchOutputAttr TouchToAttr, HoverToAttr;
        public ParaAnimTouchFeedbackSelect FeedbackSelect;
    }

    /// <summary>What a simulation reports back when its particles time out.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParaAnimTimeoutEvent
    {
    }

    // ---- simulation ----

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteSimulate
    {
        /// <summary>
        /// Friction is the only field of both simulate blocks, so ParaWriteSimulate and
        /// ParaWriteSimulateCC have the same layout.
        /// </summary>
        public float Friction;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteSimulateCC
    {
        public float Friction;
    }

    // ---- renderers ----

    /// <summary>The vertex data a renderer feeds its material: the instance matrices, an instance colour, a vertex colour.</summary>
    [Flags]
    public enum VertexFormatAttributes
    {
        /// <summary>
        /// Each attribute is one bit: Transform0 1, Transform1 2, Color 4, VertexColor 8. Both
        /// instance matrices plus the instance colour give 1 | 2 | 4 = 7.
        /// </summary>
        None = 0,
        Transform0 = 1 << 0,
        Transform1 = 1 << 1,
        Color = 1 << 2,
        VertexColor = 1 << 3,
    }

    public enum SortAlgo
    {
        /// <summary>
        /// None is 0 and is the default of Sort in a zeroed renderer block.
        /// </summary>
        None,
        Radix,
    }

    /// <summary>Radix sort settings: the precision (1..5) in the low bits, the key from bit 12 (0 depth, 1 distance, 2 age), reversed.</summary>
    [Flags]
    public enum SortFlags
    {
        None = 0,
        /// <summary>
        /// The value 3 sits in the low bits as the precision and overlaps no other member.
        /// </summary>
        Precision15 = 3,
        /// <summary>
        /// 0 &lt;&lt; 12 is 0, the same value as None, so the key is depth whenever the bits from
        /// 12 up are clear, and HasFlag(DepthSort) is true for any value. Following the summary,
        /// distance would be 1 &lt;&lt; 12 = 4096 and age 2 &lt;&lt; 12 = 8192; neither is named
        /// here.
        /// </summary>
        DepthSort = 0 << 12,
        /// <summary>
        /// The value is 65536. For example, Precision15 | Reverse = 3 + 65536 = 65539, a reversed
        /// depth sort at precision 3.
        /// </summary>
        Reverse = 1 << 16,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteSprite
    {
        /// <summary>
        /// GfxState is an IntPtr, so its size follows the process's pointer size, and it shifts the
        /// offset of every later field between 32- and 64-bit processes.
        /// </summary>
        public IntPtr GfxState;
        public uint TexHandle;
        public PointSpriteBillboard Billboard;
        public PointSpriteAlign Align;
        public int BillboardInvert, BillboardSetNormal, PreMultiply, AnimationFiltering, ZNearFadeoutEnable;
        public float Scale, Aspect, ZNearFadeout;
        public Vector2 Offset;
        public Vector40 BillboardDirI, BillboardDirJ;
        public Vector41 BillboardPos;
        public SortAlgo Sort;
        /// <summary>
        /// SortFlags is read together with Sort, since its summary describes it as the radix sort's
        /// settings.
        /// </summary>
        public SortFlags SortFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteChunk
    {
        public IntPtr GfxState;
        public uint MeshHandle;
        /// <summary>
        /// This is a VertexFormatAttributes mask; for example, 7 gives both matrices and the
        /// instance colour.
        /// </summary>
        public VertexFormatAttributes OutAttributes;
        public Matrix44A Transform;
        public SortAlgo Sort;
        public SortFlags SortFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteMeshEmitters
    {
        /// <summary>
        /// GfxState is the only field of both ParaWriteMeshEmitters and ParaWriteLines.
        /// </summary>
        public IntPtr GfxState;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteLines
    {
        public IntPtr GfxState;
    }

    public enum ParaWriteExtruderBevel
    {
        /// <summary>
        /// None 0, Flat 1, Invert 2, Missing 3; FormMode in ParaWriteExtruder holds one of them.
        /// </summary>
        None,
        Flat,
        Invert,
        Missing,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteExtruder
    {
        public int EnableExtruder, MaxSegments, PathTesselate, Interpolation;
        public float TwirlFromAmount, ShortenSpline;
        public float Diameter;
        public int FormTesselate;
        public ParaWriteExtruderBevel FormMode;
        public int BevelCount;
        public float BevelSize, ScaleTextureU, ScaleTextureV;
        public int EnableSlicer, SlicerSegments;
        public float SlicerPercentage, SlicerOffset;
        public int MaxMeshCount, MiddleMeshStep;
        /// <summary>
        /// FirstMesh, MiddleMesh and LastMesh are uint handles. Each pairs by name with its own
        /// matrix and GfxState in the next two lines.
        /// </summary>
        public uint FirstMesh, MiddleMesh, LastMesh;
        public Matrix44A FirstMatrix, MiddleMatrix, LastMatrix;
        /// <summary>
        /// These are five pointer-sized IntPtr fields, so this block's size differs between 32- and
        /// 64-bit processes.
        /// </summary>
        public IntPtr GfxStateTube, GfxStateCap, FirstGfxState, MiddleGfxState, LastGfxState;
        public VertexFormatAttributes OutAttributesTube, OutAttributesMesh;
    }

    // ---- nexus: points, edges and triangles between particles ----

    [Flags]
    public enum ParaWriteNexusPrimFlags
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteNexusPrim
    {
        public IntPtr GfxState;
        public int Active;
        public ParaWriteNexusPrimFlags Flags;
        public float Amount, Bias;
        /// <summary>ModuleCount selector blocks of ModuleStride bytes each, each starting with a ParaWriteNexusModule.</summary>
        public IntPtr Modules;
        /// <summary>
        /// Block i starts at Modules + i * ModuleStride, so ModuleStride has to be at least the
        /// size of the largest modifier struct used. For example, with ModuleCount 3 the blocks
        /// start at 0, ModuleStride and 2 * ModuleStride bytes.
        /// </summary>
        public int ModuleCount, ModuleStride;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteNexus
    {
        /// <summary>
        /// Three ParaWriteNexusPrim blocks in a row, points, then edges, then triangles; each has
        /// its own GfxState, Active switch and modifier list.
        /// </summary>
        public ParaWriteNexusPrim Vert, Edge, Tri;
    }

    public enum ParaWriteNexusModuleKind
    {
        /// <summary>
        /// The values run from NexusModRandom 0 to Wave 4, one for each ParaWriteNexusMod struct
        /// below; the Kind in a block's head tells which of them the block is.
        /// </summary>
        NexusModRandom,
        NexusModSize,
        Distance,
        Perlin4,
        Wave,
    }

    [Flags]
    public enum ParaWriteNexusModuleFlags
    {
        None = 0,
        Active = 1 << 0,
        /// <summary>
        /// Active | 1 &lt;&lt; 1 is 1 | 2 = 3, because the shift binds tighter than the |. Setting
        /// CheckBounds therefore also sets Active, and HasFlag(CheckBounds) is true only when both
        /// bits are set.
        /// </summary>
        CheckBounds = Active | 1 << 1,
    }

    /// <summary>The head that every nexus modifier's block starts with.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteNexusModule
    {
        /// <summary>
        /// Kind comes first, so it lies at offset 0 of every modifier block.
        /// </summary>
        public ParaWriteNexusModuleKind Kind;
        public ParaWriteNexusModuleFlags ModFlags;
        public float Amount, Bias;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteNexusModRandom
    {
        /// <summary>
        /// Base is the first field of every ParaWriteNexusMod struct, so a pointer to any block can
        /// be read as a ParaWriteNexusModule to get Kind before the rest is read.
        /// </summary>
        public ParaWriteNexusModule Base;
        public float Probability;
        public uint Seed;
    }

    [Flags]
    public enum ParaWriteNexusSizeFlags
    {
        /// <summary>
        /// Default, 0, is the only named flag.
        /// </summary>
        Default = 0,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteNexusModSize
    {
        public ParaWriteNexusModule Base;
        public ParaWriteNexusSizeFlags Flags;
        public float Min, MinFuzz, Max, MaxFuzz;
    }

    [Flags]
    public enum ParaWriteNexusDistanceFlags
    {
        None = 0,
        /// <summary>
        /// Hypercube is 1 and Gamma is 2, so both together make 3.
        /// </summary>
        Hypercube = 1 << 0,
        Gamma = 1 << 1,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteNexusModDistance
    {
        public ParaWriteNexusModule Base;
        public ParaWriteNexusDistanceFlags Flags;
        /// <summary>
        /// Distance, Perlin4 and Wave all follow the head and their flags with a Matrix44A
        /// Transform, so Transform sits at the same offset in all three.
        /// </summary>
        public Matrix44A Transform;
        public float Threshold, Gamma;
    }

    [Flags]
    public enum ParaWriteNexusModPerlin4Flags
    {
        None = 0,
        /// <summary>
        /// BlendLinear is the single bit, 1.
        /// </summary>
        BlendLinear = 1 << 0,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteNexusModPerlin4
    {
        public ParaWriteNexusModule Base;
        public ParaWriteNexusModPerlin4Flags Flags;
        public Matrix44A Transform;
        public int Octaves;
        public float Falloff, Phase, PhaseAnim, Gamma;
    }

    [Flags]
    public enum ParaWriteNexusWaveFlags
    {
        None = 0,
        /// <summary>
        /// Sinus 1, Gamma 2, CircInvert 4, StaticWidth 8; for example, Sinus | StaticWidth = 9.
        /// </summary>
        Sinus = 1 << 0,
        Gamma = 1 << 1,
        CircInvert = 1 << 2,
        StaticWidth = 1 << 3,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParaWriteNexusModWave
    {
        public ParaWriteNexusModule Base;
        public ParaWriteNexusWaveFlags Flags;
        public Matrix44A Transform;
        public float Frequency, Phase, Pulsewidth, Gamma;
    }
}
