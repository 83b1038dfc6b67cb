/*
 * Holds the shared fog settings (color, mode, start, end and density) as bindable values in input
 * group A, and exposes them as editor properties that forward reads and writes to those values.
 * Subclasses such as VertexFog read the protected fields during validation and apply them to the
 * device. Serialization writes the settings after the base data under version 1, and reading must
 * follow the same order.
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
using Zalrafen.ONL;

namespace Zalrafen.Basics
{
  [ClassIcon("Icons.FogBase.png", "Zalrafen.Nodes.Design")]
  [VToolBoxItem("Fog", "Fog", "Icons.FogBase.png", "Zalrafen.Nodes.Design")]
  [System.ComponentModel.Category("Color")]
	[Sort(30)]
  public class FogBase : VSingleLinkable
	{
    /// <summary>
    /// Each setting is held in a wrapper value rather than a plain field; the properties below only
    /// forward to these wrappers.
    /// </summary>
    protected VColor _Color;
    protected VInt32 _Mode;
    protected VSingle _Start;
    protected VSingle _End;
    protected VSingle _Density;

    protected override BGroup InputGroups { get { return BGroup.A; } }

		
		public FogBase(VSite site, string name)
      : base(site, name)
    {
      // All five values join group A, matching InputGroups. The defaults are white, linear mode,
      // range 0 to 50 and density 1.
      _Color = new VColor(BGroup.A, this, Color.White);
      _Mode = new VInt32(BGroup.A, this, (int)FogMode.Linear);
      _Start = new VSingle(BGroup.A, this, 0);
      _End = new VSingle(BGroup.A, this, 50);
      _Density = new VSingle(BGroup.A, this, 1);

      // Only Start and End are marked Favored.
      _Start.Favored = true;
      _End.Favored = true;
		}

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      // The fields are written in a fixed order after the version tag, and Deserialize reads them
      // back by position, so the two lists must stay in step.
      serializer.WriteVersion(1);
      serializer.Write(_Color);
      serializer.Write(_Mode);
      serializer.Write(_Start);
      serializer.Write(_End);
      serializer.Write(_Density);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);

      // The stored wrapper objects replace the ones the constructor created.
      _Color = (VColor)deserializer.ReadObject();
      _Mode = (VInt32)deserializer.ReadObject();
      _Start = (VSingle)deserializer.ReadObject();
      _End = (VSingle)deserializer.ReadObject();
      _Density = (VSingle)deserializer.ReadObject();
    }

    [Visual(VisualFlag.All)]
    [VBindable]
    [DefaultValue(typeof(Color), "White")]
    [System.ComponentModel.Category("Fog")]
    [WithAlpha(false)]
    [Sort(3)]
    public Color Color { get { return _Color.Value; } set { _Color.SetValue(value); } }

    /// <summary>
    /// Mode is stored as an int and cast to and from FogMode on every access.
    /// </summary>
    [DefaultValue(FogMode.Linear)]
    [VBindable]
    [System.ComponentModel.Category("Fog")]
		[Sort(4)]
    public FogMode Mode { get { return (FogMode)_Mode.Value; } set { _Mode.SetValue((int)value); } }

    [Sort(1)]
    [DefaultValue(0f)]
    [VBindable]
    [System.ComponentModel.Category("Fog")]
    public float Start { get { return _Start.Value; } set { _Start.SetValue(value); } }

    [VBindable]
    [System.ComponentModel.Category("Fog")]
    [Sort(2)]
    [DefaultValue(50f)]
    public float End { get { return _End.Value; } set { _End.SetValue(value); } }
    
    /// <summary>
    /// The editor range for density is 0 to 1 in steps of 0.01. VertexFog also clamps the value at
    /// validation, so bound values outside that range are limited there.
    /// </summary>
    [MinMax(0f, 1.0f, 0.01f)]
    [DefaultValue(1f)]
    [VBindable]
    [System.ComponentModel.Category("Fog")]
    [Sort(5)]
    public float Density { get { return _Density.Value; } set { _Density.SetValue(value); } }
		
	}
}
