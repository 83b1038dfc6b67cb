/*
 * Holds a stack of point rendering settings (size and its limits, scaling, sprites and the A, B, C
 * scale factors) and copies the top one into GfxState. Unlike the material and render option
 * classes, Setup here builds a complete State from its arguments rather than modifying the current
 * top. Apply2 writes only when the top differs from the last state written or when force is true.
 */
using System;
using System.Runtime.InteropServices;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using SlimDX;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Gfx
{
  [Serializable]
  public sealed class VRSPoints : VRSBase
  {
    public VRSPoints( VRS vrs, VDevice vDevice ) : base( vrs, vDevice ) { }

    protected override Object DefaultState 
    {
      get { return State.Default(); }
    }

    [StructLayout( LayoutKind.Sequential, Pack = 4 )]
    [Serializable]
    public struct State
    {
      public float Size;
      public float SizeMin;
      public float SizeMax;
      public bool Scale;
      public bool Sprites;

      public float A;
      public float B;
      public float C;

      // Dummy values are required so there is no uninitialized space inside the struct which will contain garbage.
      bool Dummy1, Dummy2;

      /// <summary>
      /// The object initializer leaves Dummy1 and Dummy2 false, whereas the constructor copies
      /// Scale into them.
      /// </summary>
      public static State Default()
      {
        return new State()
        {
          Size = 1,
          SizeMin = 0,
          SizeMax = 64,
          Scale = false,
          Sprites = false,
          A = 1,
          B = 0,
          C = 0
        };
      }

      /// <summary>
      /// A struct constructor must assign every field, so the padding booleans take Scale's value;
      /// no comparison reads them.
      /// </summary>
      public State (float Size, float SizeMin, float SizeMax, bool Scale, bool Sprites, float A, float B, float C)
      {
        this.Size = Size;
        this.SizeMin = SizeMin;
        this.SizeMax = SizeMax;
        this.Scale = Scale;
        this.Sprites = Sprites;
        this.A = A;
        this.B = B;
        this.C = C;
        this.Dummy1 = Scale;
        this.Dummy2 = Scale;
      }

      /// <summary>
      /// Floats are compared exactly, and a NaN field never equals itself, so a state holding NaN
      /// is rewritten on every Apply2.
      /// </summary>
      public static bool FastEquals(ref State st1, ref State st2)
      {
        return
          st1.Size == st2.Size &&
          st1.SizeMin == st2.SizeMin &&
          st1.SizeMax == st2.SizeMax &&
          st1.Scale == st2.Scale &&
          st1.Sprites == st2.Sprites &&
          st1.A == st2.A &&
          st1.B == st2.B &&
          st1.C == st2.C;
      }

      public override bool Equals(object obj)
      {
        if (!(obj is State))
          return false;
        State other = (State)obj;
        return
          (Size == other.Size) &&
          (SizeMin == other.SizeMin) &&
          (SizeMax == other.SizeMax) &&
          (Scale == other.Scale) &&
          (Sprites == other.Sprites) &&
          (A == other.A) &&
          (B == other.B) &&
          (C == other.C);
      }

      /// <summary>
      /// Only Size is hashed, which stays consistent with Equals since equal states have equal
      /// sizes.
      /// </summary>
      public override int GetHashCode()
      {
        return Size.GetHashCode();
      }

    }

    /// <summary>
    /// Starts zero-filled, which differs from Default() in Size, SizeMax and A, so the first
    /// unforced Apply2 of a default state still writes.
    /// </summary>
    State last;

    protected override void Apply2(bool force)
    {
      State st = (State)stack.Peek();

      if (!force && State.FastEquals(ref last, ref st))
        return;

      GfxState.PointSize = st.Size;
      GfxState.PointSizeMin = st.SizeMin;
      GfxState.PointSizeMax = st.SizeMax;
      GfxState.PointScaleEnable = st.Scale;
      GfxState.PointSpriteEnable = st.Sprites;
      GfxState.PointScaleA = st.A;
      GfxState.PointScaleB = st.B;
      GfxState.PointScaleC = st.C;

      last = st;
    }

    /// <summary>
    /// Every field comes from the arguments; nothing is inherited from the current top.
    /// </summary>
    public void Setup(float Size, float SizeMin, float SizeMax, bool Scale, bool Sprites, float A, float B, float C)
    {
      Setup(
        new VRSPoints.State(
          Size,
          SizeMin,
          SizeMax,
          Scale,
          Sprites,
          A,
          B,
          C
        )
      );
    }
  }
}
