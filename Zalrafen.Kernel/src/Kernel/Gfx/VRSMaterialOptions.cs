/*
 * Keeps a stack of material render settings (ambient color, shade mode, specular, normal
 * normalization, dithering and texture factor) and copies the top one into GfxState. Each public
 * Setup reads the current top with stack.Peek(), builds a changed copy through a static State
 * helper, and hands it to the inherited Setup. Apply2 later writes the top state to GfxState. It
 * skips the write when the top matches the last state written, unless forced, and defers entirely
 * while a shader is applied.
 */
using System;
using System.Runtime.InteropServices;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using SlimDX;

namespace Zalrafen.Kernel.Gfx
{
  [Serializable]
  public sealed class VRSMaterialOptions : VRSBase
  {
    public VRSMaterialOptions( VRS vrs, VDevice vDevice ) : base( vrs, vDevice ) { }

    protected override Object DefaultState
    {
      get { return State.Default(); }
    }

    /// <summary>
    /// Being a value type, each helper's State st = prev is a full copy, so edits never reach the
    /// state the caller passed in.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 4 ), Serializable]
    public struct State
    {
      public Int32 AmbientColor;
      public ShadeMode ShadeMode;
      public Boolean SpecularEnable;
      public Boolean NormalizeNormals;
      public Boolean Dithering;
      public Int32 TFactor;

      public static State Default()
      {
        return new State()
        {
          AmbientColor = 0x000000,
          ShadeMode = ShadeMode.Phong,
          SpecularEnable = true,
          NormalizeNormals = true,
          Dithering = false,
          TFactor = -1
        };
      }

      public static State Setup( State prev, Int32 TFactor )
      {
        State st = prev;
        st.TFactor = TFactor;
        return st;
      }

      /// <summary>
      /// Inherit and Unspecified arguments keep prev's value, and inheritAmbient true keeps prev's
      /// ambient. For example, prev.NormalizeNormals true with YesNo.No yields false, while
      /// YesNo.Inherit keeps it true. SpecularEnable and TFactor always carry over.
      /// </summary>
      public static State Setup( State prev,
          Boolean inheritAmbient, Int32 AmbientColor,
          ShadeMode ShadeMode, YesNo NormalizeNormals, YesNo Dithering )
      {
        State st = prev;
        if( !inheritAmbient )
          st.AmbientColor = AmbientColor;
        if( ShadeMode != ShadeMode.Unspecified )
          st.ShadeMode = ShadeMode;
        if( NormalizeNormals != YesNo.Inherit )
          st.NormalizeNormals = NormalizeNormals == YesNo.Yes;
        if( Dithering != YesNo.Inherit )
          st.Dithering = Dithering == YesNo.Yes;
        return st;
      }

      public static State Setup( State prev,
          ShadeMode ShadeMode, YesNo NormalizeNormals, YesNo Dithering, Boolean SpecularEnable )
      {
        State st = prev;
        if( ShadeMode != ShadeMode.Unspecified )
          st.ShadeMode = ShadeMode;
        if( NormalizeNormals != YesNo.Inherit )
          st.NormalizeNormals = NormalizeNormals == YesNo.Yes;
        if( Dithering != YesNo.Inherit )
          st.Dithering = Dithering == YesNo.Yes;
        // Specular is set unconditionally, with no inherit option.
        st.SpecularEnable = SpecularEnable;
        return st;
      }

      public static State Setup( State prev, Boolean SpecularEnable )
      {
        State st = prev;
        st.SpecularEnable = SpecularEnable;
        return st;
      }

      /// <summary>
      /// Unlike the Setup overloads, shadeMode is assigned as given, even ShadeMode.Unspecified.
      /// </summary>
      public static State SetupSpecularAndShadeMode( State prev, Boolean specularEnable, ShadeMode shadeMode )
      {
        State st = prev;
        st.SpecularEnable = specularEnable;
        st.ShadeMode = shadeMode;
        return st;
      }

      /// <summary>
      /// Compares all six fields through ref parameters, avoiding the boxing that Equals(object)
      /// needs; Apply2 uses it to detect an unchanged state.
      /// </summary>
      public static bool FastEquals( ref State st1, ref State st2 )
      {
        return
            st1.AmbientColor == st2.AmbientColor &&
            st1.ShadeMode == st2.ShadeMode &&
            st1.SpecularEnable == st2.SpecularEnable &&
            st1.NormalizeNormals == st2.NormalizeNormals &&
            st1.Dithering == st2.Dithering &&
            st1.TFactor == st2.TFactor;
      }

      public override bool Equals( object obj )
      {
        if( !( obj is State ) ) return false;
        State other = (State)obj;
        return ( AmbientColor == other.AmbientColor &&
                 ShadeMode == other.ShadeMode &&
                 SpecularEnable == other.SpecularEnable &&
                 NormalizeNormals == other.NormalizeNormals &&
                 Dithering == other.Dithering &&
                 TFactor == other.TFactor );
      }

      /// <summary>
      /// Hashes only AmbientColor, which stays consistent with Equals because equal states share
      /// that field.
      /// </summary>
      public override int GetHashCode()
      {
        return AmbientColor.GetHashCode();
      }
    }

    /// <summary>
    /// Last state written to GfxState. It starts zero-filled, so an unforced first Apply2 skips a
    /// top state that happens to be all zeros.
    /// </summary>
    State last;

    public Boolean TopSpecularEnabled()
    {
      return ( (State)stack.Peek() ).SpecularEnable;
    }

    protected override void Apply2( bool force )
    {
      // While a shader is applied nothing is written: applyNeeded is set and last is left
      // untouched, so the pending change is not mistaken for one already applied.
      if( vrs.ShaderApplied != ShaderType.None )
      {
        applyNeeded = true;
        return;
      }

      State st = (State)stack.Peek();

      if( !force && State.FastEquals( ref last, ref st ) )
        return;

      // The Int32 fields are cast to UInt32 bit for bit in an unchecked context, so the default
      // TFactor of -1 reaches GfxState as 0xFFFFFFFF.
      GfxState.AmbientColor = (UInt32)st.AmbientColor;
      GfxState.SpecularEnable = st.SpecularEnable;
      GfxState.ShadeMode = st.ShadeMode;
      GfxState.NormalizeNormals = st.NormalizeNormals;
      GfxState.DitherEnable = st.Dithering;
      GfxState.StageFactor = (UInt32)st.TFactor;

      // Recorded only after a real write, so a deferred or skipped call never updates it.
      last = st;
    }

    /// <summary>
    /// Every instance Setup below starts from a copy of the current top, so only the named fields
    /// change and the rest inherit.
    /// </summary>
    public void Setup( Boolean inheritAmbient, Int32 AmbientColor, ShadeMode ShadeMode, YesNo NormalizeNormals, YesNo Dithering )
    {
      Setup( State.Setup( (State)stack.Peek(), inheritAmbient, AmbientColor, ShadeMode, NormalizeNormals, Dithering ) );
    }

    public void Setup( ShadeMode ShadeMode, YesNo NormalizeNormals, YesNo Dithering, Boolean SpecularEnable )
    {
      Setup( State.Setup( (State)stack.Peek(), ShadeMode, NormalizeNormals, Dithering, SpecularEnable ) );
    }

    public void Setup( Boolean SpecularEnable )
    {
      Setup(State.Setup((State)stack.Peek(), SpecularEnable));
    }

    public void SetupSpecularAndShadeMode( bool specularEnable, ShadeMode shadeMode )
    {
      Setup(State.SetupSpecularAndShadeMode((State)stack.Peek(), specularEnable, shadeMode));
    }

    public void Setup(Int32 TFactor)
    {
      Setup(State.Setup((State)stack.Peek(), TFactor));
    }
  }
}
