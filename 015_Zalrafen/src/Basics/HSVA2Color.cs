/*
 * Builds one color output from four float inputs: hue in degrees from 0 to 360, and saturation,
 * value and alpha as percentages from 0 to 100. The setters store into values tagged Input0.
 * ValidateComponent2 clamps each input to its range, scales it to a fraction and passes the four
 * fractions to ColorHSB.ToColor. It adds Output0 to the groups when the resulting color differs.
 * Serialization writes the four inputs and then the color under version 1, and reading follows
 * that same order.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Objects;

namespace Zalrafen.Basics
{
	[Category("Color")]
	[Sort(100+10)]
	[VToolBoxItemAttribute("HSVA to Color", "", "Icons.HSVA2Color.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.HSVA2Color.png", "Zalrafen.Nodes.Design")]
	public class HSVA2Color : VComponent
	{
		/// <summary>
		/// Output value tagged Output0, and read through the read-only Color property.
		/// </summary>
		VColor _Color;

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Input0;
			}
		}

		public HSVA2Color(VSite site, string name)
			: base(site, name)
		{
			// Defaults are hue 0, full saturation, half value and full opacity, matching the
			// DefaultValue attributes below.
			_H = new VSingle(BGroup.Input0, this, 0);
			_S = new VSingle(BGroup.Input0, this, 100);
			_V = new VSingle(BGroup.Input0, this, 50);
			_A = new VSingle(BGroup.Input0, this, 100);
			_Color = new VColor(BGroup.Output0, this, Color.White);
		}
		#region Properties

		[Category("Color")]
		[WithAlpha(true)]
		[VBindable(VBindableSupport.Read)]
		[Sort(0)]
		public System.Drawing.Color Color
		{
			get
			{
				return _Color.Value;
			}
		}

		#region H
		protected VSingle _H;

		[Category("HSVA")]
		[Sort(0)]
		[DefaultValue((float)(0))]
		[MinMax((float)(0), (float)(360), (float)1)]
		public Single H
		{
			get { return _H.Value; }
			set { _H.SetValue(value); }
		}
		#endregion
		#region S
		protected VSingle _S;

		[Category("HSVA")]
		[Sort(1)]
		[DefaultValue((float)(100))]
		[MinMax((float)(0), (float)100, (float)1)]
		public Single S
		{
			get { return _S.Value; }
			set { _S.SetValue(value); }
		}
		#endregion
		#region V
		protected VSingle _V;

		[Category("HSVA")]
		[DefaultValue((float)(50))]
		[Sort(2)]
		[MinMax((float)(0), (float)100, (float)1)]
		public Single V
		{
			get { return _V.Value; }
			set { _V.SetValue(value); }
		}
		#endregion
		#region A
		protected VSingle _A;

		[Category("HSVA")]
		[DefaultValue((float)(100))]
		[MinMax((float)(0), (float)100, (float)1)]
		[Sort(3)]
		public Single A
		{
			get { return _A.Value; }
			set { _A.SetValue(value); }
		}
		#endregion

		#endregion Properties

		#region Serialization
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize reads these objects back in this exact order, so the two methods must
			// change together.
			serializer.WriteVersion(1);
			serializer.Write(_H);
			serializer.Write(_S);
			serializer.Write(_V);
			serializer.Write(_A);

			serializer.Write(_Color);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_H = (VSingle)deserializer.ReadObject();
			_S = (VSingle)deserializer.ReadObject();
			_V = (VSingle)deserializer.ReadObject();
			_A = (VSingle)deserializer.ReadObject();

			_Color = (VColor)deserializer.ReadObject();
		}

		#endregion Serialization

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// The color is recomputed only when Input0 is among the groups passed in.
			if ((groups & BGroup.Input0) != 0)
			{
				var h = _H.Value;
				var s = _S.Value;
				var v = _V.Value;
				var a = _A.Value;

				// Out-of-range inputs are pinned to the nearest bound. For example, h = 400
				// becomes 360 and s = -5 becomes 0, so every fraction below lies in 0..1.
				if (h < 0)			h = 0;
				else if (h > 360)	h = 360;

				if (s < 0)			s = 0;
				else if (s > 100)	s = 100;

				if (v < 0)			v = 0;
				else if (v > 100)	v = 100;

				if (a < 0)			a = 0;
				else if (a > 100)	a = 100;

				// Each input is divided by its maximum. For example, h = 180, s = 100, v = 50 and
				// a = 100 become ToColor(0.5, 1, 0.5, 1). Output0 is set only when SetValue
				// reports a new color.
				if (_Color.SetValue(ColorHSB.ToColor(h / 360.0f, s / 100.0f, v / 100.0f, a / 100.0f)))
				{
					groups |= BGroup.Output0;
				}
			}

			return groups;
		}
	}
}
