/*
 * Applies the inherited fog settings plus a range-fog flag as Direct3D vertex fog while this
 * node's part of the tree renders. Validating group A copies the bindable values into plain fields
 * and clamps density. SetupAbs then saves the device's current fog render states, writes the
 * cached values and enables fog, and RestoreAbs writes the saved states back. The saved fields
 * hold one snapshot per node, so each SetupAbs must be followed by its RestoreAbs before the next.
 */
using Microsoft.DirectX.Direct3D;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Text;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Native;

using Color = System.Drawing.Color;
using Font = System.Drawing.Font;

namespace Zalrafen.Basics
{
  [VToolBoxItem("Vertex Fog", "VxFog", "Icons.FogVertex.png", "Zalrafen.Nodes.Design", BaseItem=typeof(FogBase), ParentItem=typeof(FogBase))]
  [ClassIcon("Icons.FogVertex.png", "Zalrafen.Nodes.Design")]
  [System.ComponentModel.Category("Color")]
  public class VertexFog : FogBase
	{
    private VBoolean _RangeFog;

		public VertexFog(VSite site, string name)
			: base(site, name)
		{
			// Range fog starts off and joins group A along with the inherited fog values.
			_RangeFog = new VBoolean(BGroup.A, this, false);
		}

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      // This node's own version tag and field follow FogBase's data, so Deserialize must read them
      // in the same order.
      serializer.WriteVersion(1);
      serializer.Write(_RangeFog);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);

      _RangeFog = (VBoolean)deserializer.ReadObject();
    }

    [DefaultValue(false)]
    [VBindable]
    [System.ComponentModel.Category("Fog")]
    public bool RangeFog { get { return _RangeFog.Value; } set { _RangeFog.SetValue(value); } }

    /// <summary>
    /// SetupAbs reads these cached copies, not the wrapped values.
    /// </summary>
    private Color color;	                        // FogColor
    private FogMode mode;		                      // FogTableMode , FogVertexMode
    private float start;		                        // FogStart
    private float end;		                        // FogEnd
    private float dens;
    private bool range;

    protected override BGroup InputGroups { get { return BGroup.A; } }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      if ((groups & BGroup.A) != 0)
      {
        color = _Color.Value;
        mode = (FogMode)_Mode.Value;
        start = _Start.Value;
        end = _End.Value;
        dens = _Density.Value;
        // Density is clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0. Start and End are
        // passed on unchecked.
        if (dens < 0) dens = 0;
        else if (dens > 1) dens = 1;
        range = _RangeFog.Value;
      }

      // The groups are returned unchanged, and the base validation is not called here.
      return groups;
    }

    #region Runtime

    /// <summary>
    /// These hold the device fog state captured in SetupAbs and written back in RestoreAbs.
    /// </summary>
    private Color colorSaved;                 // FogColor
    private FogMode modeSaved;                // FogTableMode , FogVertexMode
    private float startSaved;                 // FogStart
    private float endSaved;                   // FogEnd
    private float densSaved;
    private bool rangeSaved;
    private bool enabledSaved;

    public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
    {
      colorSaved = device.Device.RenderState.FogColor;
      modeSaved = device.Device.RenderState.FogVertexMode;
      startSaved = device.Device.RenderState.FogStart;
      endSaved = device.Device.RenderState.FogEnd;
      densSaved = device.Device.RenderState.FogDensity;
      rangeSaved = device.Device.RenderState.RangeFogEnable;
      enabledSaved = device.Device.RenderState.FogEnable;

      device.Device.RenderState.FogColor = color;
      // Mode is written only to the vertex fog mode; the table fog mode is left as it was. In
      // Direct3D, Start and End apply in linear mode and density applies in the exponential modes.
      device.Device.RenderState.FogVertexMode = mode;
      device.Device.RenderState.FogStart = start;
      device.Device.RenderState.FogEnd = end;
      device.Device.RenderState.FogDensity = dens;
      device.Device.RenderState.RangeFogEnable = range;
      // Fog is forced on; the previous enable state was saved above.
      device.Device.RenderState.FogEnable = true;

      return true;
    }

    public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
    {
      // Restores every state that SetupAbs changed, including the enable flag.
      device.Device.RenderState.FogColor = colorSaved;
      device.Device.RenderState.FogVertexMode = modeSaved;
      device.Device.RenderState.FogStart = startSaved;
      device.Device.RenderState.FogEnd = endSaved;
      device.Device.RenderState.FogDensity = densSaved;
      device.Device.RenderState.RangeFogEnable = rangeSaved;
      device.Device.RenderState.FogEnable = enabledSaved;
    }

    #endregion
	}
}
