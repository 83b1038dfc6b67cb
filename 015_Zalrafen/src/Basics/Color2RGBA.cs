/*
 * Splits one color input into four integer channel outputs for the node graph. Setting Color
 * stores it in the Input0-tagged value and invalidates Input0. ValidateComponent2 then copies the
 * color's R, G, B and A bytes into the Output0-tagged integers, and adds Output0 to the returned
 * groups when any of them changed. Serialize and Deserialize handle the four channels and then the
 * color, in one fixed order under version 1.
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
	[Sort(100)]
	[VToolBoxItemAttribute("Color to RGBA", "", "Icons.Color2RGBA.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.Color2RGBA.png", "Zalrafen.Nodes.Design")]
	public class Color2RGBA : VComponent
	{
		/// <summary>
		/// Input value tagged Input0. It starts as white, which matches the four channel outputs
		/// all starting at 255.
		/// </summary>
		VColor _Color;

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Input0;
			}
		}

		public Color2RGBA(VSite site, string name)
			: base(site, name)
		{
			_R = new VInt32(BGroup.Output0, this, 255);
			_G = new VInt32(BGroup.Output0, this, 255);
			_B = new VInt32(BGroup.Output0, this, 255);
			_A = new VInt32(BGroup.Output0, this, 255);
			_Color = new VColor(BGroup.Input0, this, Color.White);
		}
		#region Properties

		#region Color
		[Category("Color")]
		[WithAlpha(true)]
		[DefaultValue(typeof(Color), "White")]
		[VBindable]
		public System.Drawing.Color Color
		{
			get { return _Color.Value; }
			// Invalidate runs only when SetValue reports a change, so assigning the color already
			// held leaves Input0 alone.
			set { if (_Color.SetValue(value)) Invalidate(BGroup.Input0); }
		}
		#endregion

		#region R
		protected VInt32 _R;

		[Category("RGBA")]
		[VBindable(VBindableSupport.Read)]
		[Sort(1)]
		public Int32 R
		{
			get { return _R.Value; }
		}
		#endregion
		#region G
		protected VInt32 _G;

		[Category("RGBA")]
		[Sort(2)]
		[VBindable(VBindableSupport.Read)]
		public Int32 G
		{
			get { return _G.Value; }
		}
		#endregion
		#region B
		protected VInt32 _B;

		[Category("RGBA")]
		[Sort(3)]
		[VBindable(VBindableSupport.Read)]
		public Int32 B
		{
			get { return _B.Value; }
		}
		#endregion
		#region A
		protected VInt32 _A;

		[Category("RGBA")]
		[Sort(4)]
		[VBindable(VBindableSupport.Read)]
		public Int32 A
		{
			get { return _A.Value; }
		}
		#endregion

		#endregion Properties

		#region Serialization
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The read order in Deserialize must match this write order exactly: version, R, G, B,
			// A, then the color.
			serializer.WriteVersion(1);
			serializer.Write(_R);
			serializer.Write(_G);
			serializer.Write(_B);
			serializer.Write(_A);

			serializer.Write(_Color);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_R = (VInt32)deserializer.ReadObject();
			_G = (VInt32)deserializer.ReadObject();
			_B = (VInt32)deserializer.ReadObject();
			_A = (VInt32)deserializer.ReadObject();

			_Color = (VColor)deserializer.ReadObject();
		}

		#endregion Serialization

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// The channels are recomputed only when Input0 is among the groups passed in;
			// otherwise the groups pass through unchanged.
			if ((groups & BGroup.Input0) != 0)
			{
				System.Drawing.Color col = _Color.Value;

				// Counts how many channels changed. For example, going from white to opaque red
				// (255, 0, 0, 255) changes only G and B, so Result ends at 2.
				int Result = 0;

				// Color channels are bytes, so each value widens to an int in 0..255 with no
				// clamping needed.
				if (_R.SetValue(col.R))
				{
					Result++;
				}
				if (_G.SetValue(col.G))
				{
					Result++;
				}
				if (_B.SetValue(col.B))
				{
					Result++;
				}
				if (_A.SetValue(col.A))
				{
					Result++;
				}

				// A change in a single channel is enough to mark every output in Output0 as
				// changed.
				if (Result > 0) groups |= BGroup.Output0;

			}

			return groups;
		}
	}
}
