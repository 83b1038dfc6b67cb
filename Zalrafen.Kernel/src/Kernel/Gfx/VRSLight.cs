/*
 * Keeps lighting as stacked render state with eight light slots. The outer stack records which
 * slot each Setup filled, and every slot keeps its own stack of light parameters, so Setup and
 * Restore always move both stacks in step. A cursor field picks the next slot, and Restore backs
 * it up again. Group markers bracket a span of setups. A non-inheriting group also saves the
 * cursor and masks every slot with an off light. Apply sends each slot's top light to GfxState
 * unless a shader is active, and the getters read the slot named by the outer top entry.
 */
using System;

using System.Drawing;

using SlimDX;
using SlimDX.Direct3D9;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Layers;

using Matrix = Zalrafen.Kernel.Engine.Matrix;
using LightType = Zalrafen.Kernel.Engine.LightType;

namespace Zalrafen.Kernel.Gfx
{
  public sealed partial class VRSLight : VRSBase
  {
    /// <summary>
    /// Marker for a group begun with BeginGroup(true). Slot entries are 0..7 and the default entry
    /// is -1, so 254 and 255 never match a real slot.
    /// </summary>
    private const int GROUP_STATE = 255;

    /// <summary>
    /// Marker for a group begun with BeginGroup(false); the saved cursor lies directly beneath it.
    /// </summary>
    private const int GROUP_STATE_NO_INHERIT = 254;

    /// <summary>
    /// Number of slots. BeginGroup(false) makes exactly this many Setup(VLightIndex.Next) calls,
    /// one per slot.
    /// </summary>
    public const int MAX_LIGHTS = 8;

    private partial class VRSLightIndex : VRSBase
    {
      /// <summary>
      /// Shared light values used by DefaultState and Setup(). They are filled once in the static
      /// constructor.
      /// </summary>
      static Zalrafen.Kernel.Engine.LightPara DEFAULT_INCLINED;
      static Zalrafen.Kernel.Engine.LightPara DEFAULT_STRAIGHT;
      static Zalrafen.Kernel.Engine.LightPara OFF;

      /// <summary>
      /// Slot number passed to GfxState.SetLight and DisableLight. It is also used to choose the
      /// default state.
      /// </summary>
      int index;
      VRSLight vrsLight;

      public VRSLightIndex(int index, Zalrafen.Kernel.Gfx.VRS vrs, VRSLight vrsLight, Zalrafen.Kernel.Gfx.VDevice vDevice)
        : base(vrs, vDevice)
      {
        this.index = index;
        this.vrsLight = vrsLight;
      }

      /// <summary>
      /// The inclined direction has unit length: 0.4330127² + 0.5² + 0.75² = 0.1875 + 0.25 + 0.5625
      /// = 1. The straight light points along +z.
      /// </summary>
      static VRSLightIndex()
      {
        DEFAULT_INCLINED.Type      = LightType.Directional;
        DEFAULT_INCLINED.Intensity = 1.0f;
        DEFAULT_INCLINED.Ambient   = Color.Black;
        DEFAULT_INCLINED.Diffuse   = Color.White;
        DEFAULT_INCLINED.Specular  = Color.White;
        DEFAULT_INCLINED.Direction = new Zalrafen.Kernel.Engine.Vector3(0.4330127f, -0.5f, 0.75f);
        DEFAULT_INCLINED.Position  = new Zalrafen.Kernel.Engine.Vector3(0, 0, 0);

        DEFAULT_STRAIGHT.Type      = LightType.Directional;
        DEFAULT_STRAIGHT.Intensity = 1.0f;
        DEFAULT_STRAIGHT.Ambient   = Color.Black;
        DEFAULT_STRAIGHT.Diffuse   = Color.White;
        DEFAULT_STRAIGHT.Specular  = Color.White;
        DEFAULT_STRAIGHT.Direction = new Zalrafen.Kernel.Engine.Vector3(0, 0, 1);
        DEFAULT_STRAIGHT.Position  = new Zalrafen.Kernel.Engine.Vector3(0, 0, 0);

        // Only Type is set on OFF, so every other field keeps its default value. Readers check
        // Type against LightType.None before using anything else.
        OFF.Type = LightType.None;
      }

      /// <summary>
      /// Only slot 0 gets a default light, chosen by the owner's defaultLight. Any other slot, or
      /// any other DefaultLights value, starts off.
      /// </summary>
      protected override object DefaultState
      {
        get
        {
          if (index == 0)
          {
              switch (vrsLight.defaultLight)
              {
                  case Layer3DRoot.DefaultLights.Inclined:
                      return DEFAULT_INCLINED;
                  case Layer3DRoot.DefaultLights.Straight:
                      return DEFAULT_STRAIGHT;
              }
          }
          return (VRSLight.VRSLightIndex.OFF);
        }
      }

      /// <summary>
      /// Reads the top light each time it runs. A light of type None turns the device slot off
      /// instead of sending parameters to it.
      /// </summary>
      protected override void Apply2(bool force)
      {
        Zalrafen.Kernel.Engine.LightPara light = (Zalrafen.Kernel.Engine.LightPara)stack.Peek();
        if (light.Type != LightType.None)
        {
          GfxState.SetLight(index, ref light);
        }
        else
        {
          GfxState.DisableLight(index);
        }
      }


      public LightType GetTopLightType()
      {
        Zalrafen.Kernel.Engine.LightPara thisLight = (Zalrafen.Kernel.Engine.LightPara)stack.Peek();
        return thisLight.Type;
      }

      /// <summary>
      /// The light is always written out, even when the result is false.
      /// </summary>
      public bool GetTopLight(out Zalrafen.Kernel.Engine.LightPara light)
      {
        light = (Zalrafen.Kernel.Engine.LightPara)stack.Peek();
        return light.Type != LightType.None;
      }

      /// <summary>
      /// Point lights have no direction, so dir is only written for directional and spot lights.
      /// Otherwise the caller's value stays as it was and the result is false.
      /// </summary>
      public bool GetTopLightDir(ref Zalrafen.Kernel.Engine.Vector3 dir)
      {
		  Zalrafen.Kernel.Engine.LightPara thisLight = (Zalrafen.Kernel.Engine.LightPara)stack.Peek();
        if (thisLight.Type != LightType.None)
        {
          if (thisLight.Type == LightType.Directional || thisLight.Type == LightType.Spot)
          {
			  dir = thisLight.Direction;
            return true;
          }
        }

        return false;
      }

      public bool GetTopLightPos(ref Zalrafen.Kernel.Engine.Vector3 pos)
      {
		  Zalrafen.Kernel.Engine.LightPara thisLight = (Zalrafen.Kernel.Engine.LightPara)stack.Peek();
        if (thisLight.Type != LightType.None)
        {
          if (thisLight.Type == LightType.Point || thisLight.Type == LightType.Spot)
          {
			  pos = thisLight.Position;
            return true;
          }
        }

        return false;
      }

      /// <summary>
      /// Drops the fourth component, so callers get only the red, green and blue channels.
      /// </summary>
      static Zalrafen.Kernel.Engine.Vector3 Rgb(Zalrafen.Kernel.Engine.Vector4 c)
      {
        return new Zalrafen.Kernel.Engine.Vector3(c.x, c.y, c.z);
      }

      /// <summary>The light's colours and, for directional and spot lights, its direction; false when it is off.</summary>
      public bool GetTopLightColorAndDir(ref Zalrafen.Kernel.Engine.Vector3 diffuse, ref Zalrafen.Kernel.Engine.Vector3 ambient, ref Zalrafen.Kernel.Engine.Vector3 specular, ref Zalrafen.Kernel.Engine.Vector3 dir)
      {
        Zalrafen.Kernel.Engine.LightPara thisLight = (Zalrafen.Kernel.Engine.LightPara)stack.Peek();
        if (thisLight.Type == LightType.None) return false;
        diffuse = Rgb(thisLight.Diffuse);
        ambient = Rgb(thisLight.Ambient);
        specular = Rgb(thisLight.Specular);
        // For a point light dir is left as passed, but the result is still true.
        GetTopLightDir(ref dir);
        return true;
      }

      /// <summary>The light's colours, its position and its attenuation (constant, linear, quadratic, range).</summary>
      public bool GetTopLightColorPosAndAtt(ref Zalrafen.Kernel.Engine.Vector3 diffuse, ref Zalrafen.Kernel.Engine.Vector3 ambient, ref Zalrafen.Kernel.Engine.Vector3 specular, ref Zalrafen.Kernel.Engine.Vector3 pos, ref Zalrafen.Kernel.Engine.Vector4 att)
      {
        Zalrafen.Kernel.Engine.LightPara thisLight = (Zalrafen.Kernel.Engine.LightPara)stack.Peek();
        if (thisLight.Type == LightType.None) return false;
        diffuse = Rgb(thisLight.Diffuse);
        ambient = Rgb(thisLight.Ambient);
        specular = Rgb(thisLight.Specular);
        // pos is only written for point and spot lights. For a directional light the caller's
        // value stays.
        GetTopLightPos(ref pos);
        // Packs constant, linear and quadratic attenuation into x, y and z, and puts Range into w.
        att = new Zalrafen.Kernel.Engine.Vector4(thisLight.Attn0, thisLight.Attn1, thisLight.Attn2, thisLight.Range);
        return true;
      }

      public Zalrafen.Kernel.Engine.Vector3 GetTopLightAmbientColor() { return Rgb(((Zalrafen.Kernel.Engine.LightPara)stack.Peek()).Ambient); }
      public Zalrafen.Kernel.Engine.Vector3 GetTopLightDiffuseColor() { return Rgb(((Zalrafen.Kernel.Engine.LightPara)stack.Peek()).Diffuse); }
      public Zalrafen.Kernel.Engine.Vector3 GetTopLightSpecularColor() { return Rgb(((Zalrafen.Kernel.Engine.LightPara)stack.Peek()).Specular); }

      /// <summary>
      /// Puts an off light on top of this slot. The caller fills the slot afterwards with its own
      /// changes.
      /// </summary>
      public void Setup()
      {
        base.Setup(VRSLight.VRSLightIndex.OFF);
      }

      public void Setup(Zalrafen.Kernel.Engine.LightPara light)
      {
        base.Setup(light);
      }

    }




    /// <summary>
    /// One child state per slot, built in the constructor. Every lookup indexes this array with a
    /// value from 0 to MAX_LIGHTS - 1.
    /// </summary>
    VRSLight.VRSLightIndex[] lights = new VRSLight.VRSLightIndex[MAX_LIGHTS];

    public VRSLight(Zalrafen.Kernel.Gfx.VRS vrs, Zalrafen.Kernel.Gfx.VDevice vDevice)
      :
        base(vrs, vDevice)
    {
      for (int i = 0; i < MAX_LIGHTS; i++)
      {
        lights[i] = new VRSLightIndex(i, vrs, this, vDevice);
      }
    }

    /// <summary>
    /// Cursor for the slot most recently set up, with -1 meaning none. It is separate from the
    /// stack top: groups save and reset it, and Restore moves it back by one.
    /// </summary>
    private int currentLight = -1;

    /// <summary>
    /// -1 as the bottom entry means no slot is in use, and the getters then return their fallback
    /// values.
    /// </summary>
    protected override object DefaultState
    {
      get
      {
        return -1;
      }
    }

    /// <summary>
    /// The top entry must be a slot index, because markers and the -1 default would index the array
    /// out of range. CleanUp and EndGroup stop or divert before those values.
    /// </summary>
    public override object Restore()
    {
      int ci = (int)stack.Peek();
      lights[ci].Restore();
      // Backs up the cursor so the next Next reuses the freed slot. For example, with slots 0, 1
      // and 2 set up the cursor is 2; Restore frees slot 2 and leaves the cursor at 1.
      if (ci == currentLight)
        currentLight--;

      return base.Restore();
    }

    private Zalrafen.Kernel.Layers.Layer3DRoot.DefaultLights defaultLight;

    internal void Reset(
      Zalrafen.Kernel.Layers.Layer3DRoot.DefaultLights defaultLight
      )
    {
      // Assigned before Reset runs, because slot 0's DefaultState reads this field.
      this.defaultLight = defaultLight;
      this.Reset();
    }

    public override void Reset()
    {
      base.Reset();
      for (int i = 0; i < MAX_LIGHTS; i++)
      {
        lights[i].Reset();
      }
    }

    /// <summary>
    /// While a shader is applied the slots are left alone. applyNeeded is set and the method
    /// returns before any slot is touched.
    /// </summary>
    protected override void Apply2(bool force)
    {
      if (vrs.ShaderApplied != ShaderType.None)
      {
        applyNeeded = true;
        return;
      }

      // This local is the stack top, not the cursor field. The field is only cleared when no slot
      // is on the stack.
      int currentLight = (int)stack.Peek();
      for (int i = 0; i < MAX_LIGHTS; i++)
      {
        lights[i].Apply(force);
      }
      if (currentLight < 0)
      {
        this.currentLight = -1;
      }
    }

    public LightType GetTopLightType()
    {
      int currentLight = (int)stack.Peek();

      if (currentLight > -1 && currentLight < MAX_LIGHTS)
      {
        return lights[currentLight].GetTopLightType();
      }
      // With no slot on the stack, the light type is reported as directional.
      return LightType.Directional;
    }

    public bool GetTopLightDir(ref Zalrafen.Kernel.Engine.Vector3 dir)
    {
      int currentLight = (int)stack.Peek();
      return currentLight > -1 && currentLight < MAX_LIGHTS && lights[currentLight].GetTopLightDir(ref dir);
    }

    public bool GetTopLightColorAndDir(ref Zalrafen.Kernel.Engine.Vector3 diffuse, ref Zalrafen.Kernel.Engine.Vector3 ambient, ref Zalrafen.Kernel.Engine.Vector3 specular, ref Zalrafen.Kernel.Engine.Vector3 dir)
    {
      int currentLight = (int)stack.Peek();
      return currentLight > -1 && currentLight < MAX_LIGHTS && lights[currentLight].GetTopLightColorAndDir(ref diffuse, ref ambient, ref specular, ref dir);
    }

    public bool GetTopLightColorPosAndAtt(ref Zalrafen.Kernel.Engine.Vector3 diffuse, ref Zalrafen.Kernel.Engine.Vector3 ambient, ref Zalrafen.Kernel.Engine.Vector3 specular, ref Zalrafen.Kernel.Engine.Vector3 pos, ref Zalrafen.Kernel.Engine.Vector4 att)
    {
      int currentLight = (int)stack.Peek();
      return currentLight > -1 && currentLight < MAX_LIGHTS && lights[currentLight].GetTopLightColorPosAndAtt(ref diffuse, ref ambient, ref specular, ref pos, ref att);
    }

    public bool GetTopLightPos(ref Zalrafen.Kernel.Engine.Vector3 pos)
    {
      int currentLight = (int)stack.Peek();
      return currentLight > -1 && currentLight < MAX_LIGHTS && lights[currentLight].GetTopLightPos(ref pos);
    }

    public Zalrafen.Kernel.Engine.Vector3 GetTopLightAmbientColor()
    {
      int currentLight = (int)stack.Peek();
      if (currentLight > -1 && currentLight < MAX_LIGHTS)
      {
		  return lights[currentLight].GetTopLightAmbientColor();
      }
      else
      {
        // With no slot on the stack, the colour is black, which becomes (0, 0, 0).
        SlimDX.Color4 tmp = (SlimDX.Color4)Color.Black;
		return new Zalrafen.Kernel.Engine.Vector3(ref tmp);
      }
    }

    public Zalrafen.Kernel.Engine.Vector3 GetTopLightDiffuseColor()
    {
      int currentLight = (int)stack.Peek();
      if (currentLight > -1 && currentLight < MAX_LIGHTS)
      {
		  return lights[currentLight].GetTopLightDiffuseColor();
      }
      else
      {
        SlimDX.Color4 tmp = (SlimDX.Color4)Color.Black;
		return new Zalrafen.Kernel.Engine.Vector3(ref tmp);
      }
    }

    public Zalrafen.Kernel.Engine.Vector3 GetTopLightSpecularColor()
    {
      int currentLight = (int)stack.Peek();
      if (currentLight > -1 && currentLight < MAX_LIGHTS)
      {
		  return lights[currentLight].GetTopLightSpecularColor();
      }
      else
      {
        SlimDX.Color4 tmp = (SlimDX.Color4)Color.Black;
		return new Zalrafen.Kernel.Engine.Vector3(ref tmp);
      }
    }

    /// <summary>
    /// Reads a slot directly by number, whatever the stack top is. The index must lie within
    /// 0..MAX_LIGHTS - 1, since it is not range-checked here.
    /// </summary>
    public bool GetLightDir(int index, ref Zalrafen.Kernel.Engine.Vector3 dir)
    {
      return lights[index].GetTopLightDir(ref dir);
    }

    public bool GetLight(int index, out Zalrafen.Kernel.Engine.LightPara light)
    {
      return lights[index].GetTopLight(out light);
    }

    /// <summary>
    /// Moves the cursor for the requested mode. Any VLightIndex value other than these two cases
    /// leaves it unchanged.
    /// </summary>
    private void GetLightToUse(VLightIndex lightIndex)
    {
      switch (lightIndex)
      {
        case VLightIndex.Override:
          // Override reuses the current slot. Only when none is in use does it start at slot 0,
          // since -1 + 1 = 0.
          if (currentLight < 0)
          {
            currentLight = currentLight < (MAX_LIGHTS - 1) ? currentLight + 1 : 0;
          }
          break;

        case VLightIndex.Next:
          // Next moves to the following slot and wraps from 7 back to 0, so a ninth setup overlays
          // slot 0.
          currentLight = currentLight < (MAX_LIGHTS - 1) ? currentLight + 1 : 0;
          break;
      }
    }

    /// <summary>
    /// Unwinds everything above the default entry; group markers go through EndGroup with the
    /// matching kind, so a saved cursor is popped with its marker, not taken as a light index.
    /// </summary>
    public void CleanUp()
    {
      // The bottom entry is the -1 default, which must stay, so the loop stops at one entry.
      while (stack.Count > 1)
      {
        int ci = (int)stack.Peek();
        if (ci == GROUP_STATE)
        {
          this.EndGroup(true);
        }
        else if (ci == GROUP_STATE_NO_INHERIT)
        {
          this.EndGroup(false);
        }
        else
        {
          Restore();
        }
      }
    }


    /// <summary>
    /// Opens a span that EndGroup closes. Calls should be paired with the same inheritLights value.
    /// </summary>
    public void BeginGroup(bool inheritLights)
    {
      if (!inheritLights)
      {
        // The saved cursor goes below the marker, and EndGroup(false) pops it back after the
        // marker.
        Setup(currentLight);
        Setup(GROUP_STATE_NO_INHERIT);

        // Starting from -1, the eight Next setups fill slots 0 through 7 in order. Each pushes an
        // off light, so every light from outside the group is masked.
        currentLight = -1;

        Setup(VLightIndex.Next);
        Setup(VLightIndex.Next);
        Setup(VLightIndex.Next);
        Setup(VLightIndex.Next);
        Setup(VLightIndex.Next);
        Setup(VLightIndex.Next);
        Setup(VLightIndex.Next);
        Setup(VLightIndex.Next);

        // Clears the cursor again so the group's first Next lands on slot 0. It then covers the
        // off entry on that slot.
        currentLight = -1;
      }
      else
      {
        // An inheriting group only pushes a marker. Outer lights stay active, and the cursor
        // carries on from its current value.
        Setup(GROUP_STATE);
      }
    }

    /// <summary>
    /// Restores entries until it finds either kind of marker, undoing each slot setup on the way.
    /// The argument only decides whether a saved cursor is popped after the marker.
    /// </summary>
    public void EndGroup(bool inheritLights)
    {
      while (true)
      {
        int ci = (int)stack.Peek();
        if (ci == GROUP_STATE || ci == GROUP_STATE_NO_INHERIT)
        {
          stack.Pop();
          //Light state
          if (inheritLights)
          {
            break;
          }
          else
          {
            // Puts back the cursor saved by BeginGroup(false). This replaces whatever the Restore
            // calls in the loop had left in the field.
            currentLight = (int)stack.Pop();
            break;
          }
        }

        Restore();
      }
    }

    public void Setup(VLightIndex lightIndex)
    {
      GetLightToUse(lightIndex);

      // Both stacks only change when the cursor names a real slot, so a mode that leaves the
      // cursor at -1 pushes nothing.
      if (currentLight >= 0 && currentLight < MAX_LIGHTS)
      {
        lights[currentLight].Setup();
        Setup(currentLight);
      }
    }

    /// <summary>
    /// Works like Setup(VLightIndex) but puts the given light on the chosen slot instead of an off
    /// light.
    /// </summary>
    public void Setup(VLightIndex lightIndex, Zalrafen.Kernel.Engine.LightPara light)
    {
      GetLightToUse(lightIndex);

      if (currentLight >= 0 && currentLight < MAX_LIGHTS)
      {
        lights[currentLight].Setup(light);
        Setup(currentLight);
      }
    }

  }

}
