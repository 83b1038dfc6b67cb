/*
 * Keeps a stack of rasterizer options (color write mask, culling, fill mode, line last-pixel and
 * antialiasing, lighting) and mirrors the top one into GfxState. Each public Setup variant peeks
 * the current top, derives a changed copy with a static State helper, and passes it to the
 * inherited Setup; SetupDefault passes a fresh default instead. Two overloads take Direct3D 9 cull
 * and fill enums and translate them to the engine's own before following the same path. Apply2
 * writes the top state only when it differs from the last one written or when forced.
 */
using System;
using System.Runtime.InteropServices;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using SlimDX;

namespace Zalrafen.Kernel.Gfx
{
  [Serializable]
  public sealed class VRSRenderOptions : VRSBase
  {
    public VRSRenderOptions( VRS vrs, VDevice vDevice ) : base( vrs, vDevice ) { }
    /// <summary>
    /// Last state written by Apply2; it stays zero-filled until the first write.
    /// </summary>
    private State last;

    protected override Object DefaultState
    {
      get { return State.Default(); }
    }

    [StructLayout( LayoutKind.Sequential, Pack = 4 ), Serializable]
    public struct State
    {
      public ColorWriteEnable ColorWrite;
      public CullMode CullMode;
      public FillMode FillMode;
      public bool LastPixel;
      public bool AntiAliasedLineEnable;
      public bool Lighting;

      public static State Default()
      {
        return new State() 
        { 
          ColorWrite = ColorWriteEnable.All, 
          CullMode = CullMode.CounterClockwise,
          LastPixel = false,
          AntiAliasedLineEnable = false,
          FillMode = FillMode.Solid,
          Lighting = true
        };
      }

      /// <summary>
      /// Assigns ColorWrite as given, with no inherit value.
      /// </summary>
      public static State SetupColorWrite( State prev, ColorWriteEnable ColorWrite )
      {
        State st = prev;
        st.ColorWrite = ColorWrite;
        return st;
      }

      /// <summary>
      /// CullMode.Unspecified leaves prev's mode in place; SetupFillMode follows the same rule for
      /// FillMode.Unspecified.
      /// </summary>
      public static State SetupCullMode( State prev, CullMode CullMode )
      {
        State st = prev;
        if( CullMode != CullMode.Unspecified )
          st.CullMode = CullMode;
        return st;
      }

      public static State SetupFillMode( State prev, FillMode FillMode )
      {
        State st = prev;
        if( FillMode != FillMode.Unspecified )
          st.FillMode = FillMode;
        return st;
      }

      /// <summary>
      /// ColorWrite is always taken from the argument. Cull and fill modes skip Unspecified, and
      /// the two YesNo flags skip Inherit. For example, LineAntiAlias YesNo.Yes with LastPixel
      /// YesNo.Inherit turns antialiasing on and keeps prev's LastPixel. Lighting always carries
      /// over.
      /// </summary>
      public static State Setup( State prev,
          ColorWriteEnable ColorWrite, CullMode CullMode, FillMode FillMode,
          YesNo LineAntiAlias, YesNo LastPixel )
      {
        State st = prev;
        st.ColorWrite = ColorWrite;
        if( CullMode != CullMode.Unspecified )
          st.CullMode = CullMode;
        if( FillMode != FillMode.Unspecified )
          st.FillMode = FillMode;
        if( LineAntiAlias != YesNo.Inherit )
          st.AntiAliasedLineEnable = LineAntiAlias == YesNo.Yes;
        if( LastPixel != YesNo.Inherit )
          st.LastPixel = LastPixel == YesNo.Yes;
        return st;
      }

      /// <summary>
      /// Both line flags are set as given, with no inherit option.
      /// </summary>
      public static State SetupLine( State prev,
           Boolean LastPixel, Boolean AntiAliasedLineEnable )
      {
        State st = prev;
        st.LastPixel = LastPixel;
        st.AntiAliasedLineEnable = AntiAliasedLineEnable;
        return st;
      }

      public static State SetupLight( State prev, Boolean Lighting)
      {
        State st = prev;
        st.Lighting= Lighting;
        return st;
      }

      /// <summary>
      /// Compares field by field through refs, avoiding boxing; Apply2 uses it to skip redundant
      /// writes.
      /// </summary>
      public static bool FastEquals( ref State st1, ref State st2 )
      {
        return
            st1.ColorWrite == st2.ColorWrite &&
            st1.CullMode == st2.CullMode &&
            st1.LastPixel == st2.LastPixel &&
            st1.AntiAliasedLineEnable == st2.AntiAliasedLineEnable &&
            st1.FillMode == st2.FillMode &&
            st1.Lighting == st2.Lighting;
      }

      public override bool Equals( object obj ) 
      {
        if( !( obj is State ) ) return false;
        State other = (State) obj;
        return ( ColorWrite == other.ColorWrite &&
                 CullMode == other.CullMode &&
                 LastPixel == other.LastPixel &&
                 AntiAliasedLineEnable == other.AntiAliasedLineEnable &&
                 FillMode == other.FillMode &&
                 Lighting == other.Lighting );
      }

      /// <summary>
      /// Hashes only ColorWrite, consistent with Equals since equal states share it.
      /// </summary>
      public override int GetHashCode()
      {
        return ColorWrite.GetHashCode();
      }

    }

    protected override void Apply2(bool force)
    {
      State st = (State)stack.Peek();

      if( !force && State.FastEquals( ref last, ref st ) )
          return;

      // The mask is narrowed to a byte, so only its low eight bits reach GfxState.
      GfxState.ColorWriteEnable = (byte)st.ColorWrite;
      GfxState.CullMode = st.CullMode;
      GfxState.LineLastPixel = st.LastPixel;
      GfxState.LineAntialiasing = st.AntiAliasedLineEnable;
      GfxState.FillMode = st.FillMode;
      GfxState.LightEnable = st.Lighting;

      last = st;
    }

    public void Setup( ColorWriteEnable ColorWrite )
    {
      Setup( State.SetupColorWrite( (State)stack.Peek(), ColorWrite ) );
    }

    public void Setup( CullMode CullMode )
    {
      Setup( State.SetupCullMode( (State)stack.Peek(), CullMode ) );
    }

    public void Setup( FillMode FillMode )
    {
      Setup( State.SetupFillMode( (State)stack.Peek(), FillMode ) );
    }

    /// <summary>The Direct3D 9 cull mode (the broadcast boards' own draws), as the engine's.</summary>
    public void Setup( SlimDX.Direct3D9.Cull cull )
    {
      // Clockwise maps to CW and Counterclockwise to CCW. Every other value, None included,
      // becomes CullMode.None, so Unspecified never results and the current mode is always
      // replaced.
      Setup( cull == SlimDX.Direct3D9.Cull.Clockwise ? CullMode.CW : cull == SlimDX.Direct3D9.Cull.Counterclockwise ? CullMode.CCW : CullMode.None );
    }

    /// <summary>The Direct3D 9 fill mode, as the engine's.</summary>
    public void Setup( SlimDX.Direct3D9.FillMode fillMode )
    {
      // Wireframe and Point map to Wireframe and Points; anything else becomes Solid.
      Setup( fillMode == SlimDX.Direct3D9.FillMode.Wireframe ? FillMode.Wireframe : fillMode == SlimDX.Direct3D9.FillMode.Point ? FillMode.Points : FillMode.Solid );
    }

    public void Setup(ColorWriteEnable ColorWrite, CullMode CullMode, FillMode FillMode, 
      YesNo LineAntiAlias, YesNo LastPixel)
    {
      Setup( 
        State.Setup( (State)stack.Peek(), ColorWrite, CullMode, FillMode, LineAntiAlias, LastPixel));
    }
    
    public void SetupLine( Boolean LastPixel, Boolean AntiAliasedLineEnable)
    {
      Setup( State.SetupLine((State)stack.Peek(), LastPixel, AntiAliasedLineEnable)); 
    }

    public void SetupLight(Boolean Lighting)
    {
      Setup(State.SetupLight((State)stack.Peek(), Lighting));
    }
    
    /// <summary>
    /// Takes the same path as Setup(ColorWriteEnable).
    /// </summary>
    public void SetupColorWrite(ColorWriteEnable rgba)
    {
      Setup(State.SetupColorWrite((State)stack.Peek(), rgba));
    }

    /// <summary>
    /// Replaces every field with the defaults rather than merging with the current top.
    /// </summary>
    public void SetupDefault()
    {
      Setup(State.Default());
    }

  }
}
