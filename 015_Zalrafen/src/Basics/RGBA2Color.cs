/*
 * Combines four integer channel inputs into a color output and an alpha percentage. The channel
 * setters store into values tagged Input0. ValidateComponent2 clamps each channel to 0..255,
 * builds the color with Color.FromArgb and derives Alpha as a * 100 / 255, adding Output0 when
 * either output changes. Serialization uses version 2, which adds Alpha after the color. When
 * version 1 data is read, Alpha is rebuilt from the A channel instead.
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
	[VToolBoxItemAttribute("RGBA to Color", "", "Icons.RGBA2Color.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.RGBA2Color.png", "Zalrafen.Nodes.Design")]
	public class RGBA2Color : VComponent
	{
		VColor _Color;
		/// <summary>
		/// Alpha output as a percentage from 0 to 100. It shares the Output0 group with the color.
		/// </summary>
		VSingle _Alpha;

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Input0;
			}
		}

		public RGBA2Color(VSite site, string name)
			: base(site, name)
		{
			_R = new VInt32(BGroup.Input0, this, 255);
			_G = new VInt32(BGroup.Input0, this, 255);
			_B = new VInt32(BGroup.Input0, this, 255);
			_A = new VInt32(BGroup.Input0, this, 255);
			_Color = new VColor(BGroup.Output0, this, Color.White);
			// Starts at 100, which is consistent with A starting at 255 (255 * 100 / 255 = 100).
			_Alpha = new VSingle(BGroup.Output0, this, 100);
		}
		#region Properties

		[Category("Color")]
		[WithAlphaAttribute(true)]
		[Sort(0)]
		[VBindable(VBindableSupport.Read)]
		public System.Drawing.Color Color
		{
			get { return _Color.Value; }
		}

		[Category("Color")]
		[Sort(1)]
		[Percentage]
		[VBindable(VBindableSupport.Read)]
		public Single Alpha
		{
			get
			{
				return _Alpha.Value;
			}

		}

		#region R
		protected VInt32 _R;

		[Category("RGBA")]
		[DefaultValue(255)]
		[Sort(0)]
		[MinMax(0, 255, 1)]
		public Int32 R
		{
			get { return _R.Value; }
			set { _R.SetValue(value); }
		}
		#endregion
		#region G
		protected VInt32 _G;

		[Category("RGBA")]
		[Sort(1)]
		[DefaultValue(255)]
		[MinMax(0, 255, 1)]
		public Int32 G
		{
			get { return _G.Value; }
			set { _G.SetValue(value); }
		}
		#endregion
		#region B
		protected VInt32 _B;

		[Category("RGBA")]
		[Sort(2)]
		[DefaultValue(255)]
		[MinMax(0, 255, 1)]
		public Int32 B
		{
			get { return _B.Value; }
			set { _B.SetValue(value); }
		}
		#endregion
		#region A
		protected VInt32 _A;

		[Category("RGBA")]
		[Sort(3)]
		[DefaultValue(255)]
		[MinMax(0, 255, 1)]
		public Int32 A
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

			// Version 2 appends _Alpha after _Color. Version 1 data ends at the color, which is
			// why Deserialize branches on the version it reads.
			serializer.WriteVersion(2);
			serializer.Write(_R);
			serializer.Write(_G);
			serializer.Write(_B);
			serializer.Write(_A);

			serializer.Write(_Color);
			serializer.Write(_Alpha);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// The version read back is kept because the rest of the layout depends on it.
			short version = deserializer.ReadVersion(2);

			_R = (VInt32)deserializer.ReadObject();
			_G = (VInt32)deserializer.ReadObject();
			_B = (VInt32)deserializer.ReadObject();
			_A = (VInt32)deserializer.ReadObject();

			_Color = (VColor)deserializer.ReadObject();

			if (version > 1)
			{
				_Alpha = (VSingle)deserializer.ReadObject();
			}
			else
			{
				// Older data has no stored Alpha, so it is derived from A using the same formula
				// as ValidateComponent2. For example, A = 128 gives about 50.2.
				_Alpha = new VSingle(BGroup.Output0, this, _A.Value * 100f / 255f);
			}

		}

		#endregion Serialization

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// The outputs are recomputed only when Input0 is among the groups passed in.
			if ((groups & BGroup.Input0) != 0)
			{
				var r = _R.Value;
				var g = _G.Value;
				var b = _B.Value;
				var a = _A.Value;

				// Color.FromArgb throws for components outside 0..255, so each channel is pinned
				// first. For example, r = 300 becomes 255 and b = -10 becomes 0.
				if (r < 0)			r = 0;
				else if (r > 255)	r = 255;

				if (g < 0)			g = 0;
				else if (g > 255)	g = 255;

				if (b < 0)			b = 0;
				else if (b > 255)	b = 255;

				if (a < 0)			a = 0;
				else if (a > 255)	a = 255;

				// The four-argument FromArgb carries A into the color. The Alpha output also
				// reports it as a percentage.
				if (_Color.SetValue(Color.FromArgb(a, r, g, b)))
				{
					groups |= BGroup.Output0;
				}
				// Example: a = 51 gives 51 * 100 / 255 = 20. A new color with unchanged alpha
				// still marks Output0 through the previous check.
				if (_Alpha.SetValue(a * 100.0f / 255.0f))
				{
					groups |= BGroup.Output0;
				}
			}

			// Returns the incoming groups, with Output0 added when either output changed.
			return groups;
		}
	}
}
