/*
 * Applies a lens-like UV distortion built from offset, zoom, centre, aspect, tilt, barrel and two
 * radial terms, all scaled by the clamped Amount. Fourteen values in group A are created with
 * neutral defaults and persisted in a fixed order. This class has no cached state:
 * CreateIPPInternal reads the properties directly each time. It derives aspect scale factors and a
 * worst-case radial magnification, then passes everything to TailUvDistort on a new UvDistort
 * tail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.Engine.Misc;



namespace Zalrafen.Kernel.Layers
{
	[MetaData]
	public partial class PgIppUvDistort : PgIppEffect
	{
		/// <summary>
		/// Strength in percent, clamped to [0, 1] after dividing by 100. Every distortion term is
		/// multiplied by the resulting factor.
		/// </summary>
		protected VSingle _Amount;
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return "";  } }
		public override EffectFlag EffectFlags { get { return EffectFlag.NeedMargin; } }

		[Sort(10, 0), MinMax(0f, 100f, 0.1f)]
		[DefaultValue(100.0f), Percentage]
		public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

		protected VSingle _OffsetX;
		protected VSingle _OffsetY;
		protected VSingle _ZoomX;
		protected VSingle _ZoomY;
		protected VSingle _CenterX;
		protected VSingle _CenterY;

		/// <summary>
		/// Offsets and centres are raw UV units with 0.001 steps, unlike the percentage zooms.
		/// </summary>
		[Sort(11, 1), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		[DefaultValue(0.0f)]
		public float OffsetX { get { return _OffsetX.Value; } set { _OffsetX.SetValue(value); } }
		[Sort(12, 1), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		[DefaultValue(0.0f)]
		public float OffsetY { get { return _OffsetY.Value; } set { _OffsetY.SetValue(value); } }
		[Sort(13, 1), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(100.0f), Percentage]
		public float ZoomX { get { return _ZoomX.Value; } set { _ZoomX.SetValue(value); } }
		[Sort(14, 1), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(100.0f), Percentage]
		public float ZoomY { get { return _ZoomY.Value; } set { _ZoomY.SetValue(value); } }
		[Sort(15, 1), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		[DefaultValue(0.0f)]
		public float CenterX { get { return _CenterX.Value; } set { _CenterX.SetValue(value); } }
		[Sort(16, 1), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		[DefaultValue(0.0f)]
		public float CenterY { get { return _CenterY.Value; } set { _CenterY.SetValue(value); } }

		/// <summary>
		/// Aspect is an exponent of 2: 0 gives 1 and 1 gives 2. When AspectStretch is false, the x
		/// factor is also multiplied by the display aspect.
		/// </summary>
		protected VSingle _Aspect;
		protected VBoolean _AspectStretch;
		[Sort(21, 2), MinMax(float.MinValue, float.MaxValue, 0.01f)]
		[DefaultValue(0.0f)]
		public float Aspect { get { return _Aspect.Value; } set { _Aspect.SetValue(value); } }
		[Sort(22, 2)]
		[DefaultValue(false)]
		public bool AspectStretch { get { return _AspectStretch.Value; } set { _AspectStretch.SetValue(value); } }

		/// <summary>
		/// Raw distortion coefficients, passed on multiplied by the Amount factor.
		/// </summary>
		protected VSingle _XTilt;
		protected VSingle _YTilt;
		protected VSingle _XBarrel;
		protected VSingle _YBarrel;
		protected VSingle _Radial1;
		protected VSingle _Radial2;
		[Sort(31, 3), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		[DefaultValue(0.0f)]
		public float XTilt { get { return _XTilt.Value; } set { _XTilt.SetValue(value); } }
		[Sort(32, 3), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		[DefaultValue(0.0f)]
		public float YTilt { get { return _YTilt.Value; } set { _YTilt.SetValue(value); } }
		[Sort(33, 3), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		[DefaultValue(0.0f)]
		public float XBarrel { get { return _XBarrel.Value; } set { _XBarrel.SetValue(value); } }
		[Sort(34, 3), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		[DefaultValue(0.0f)]
		public float YBarrel { get { return _YBarrel.Value; } set { _YBarrel.SetValue(value); } }
		[Sort(35, 3), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		[DefaultValue(0.0f)]
		public float Radial1 { get { return _Radial1.Value; } set { _Radial1.SetValue(value); } }
		[Sort(36, 3), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		[DefaultValue(0.0f)]
		public float Radial2 { get { return _Radial2.Value; } set { _Radial2.SetValue(value); } }



		/// <summary>
		/// The preset list is empty.
		/// </summary>
		internal static readonly IEnumerable<PropertyGroupPreset> PRESETS =
            new PropertyGroupPreset[0];



		public PgIppUvDistort(IGroupProperty groupProperty,
			 PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		/// <summary>
		/// All values are in BGroup.A. AspectStretch is the only VBoolean, which matters for the
		/// read order in Deserialize.
		/// </summary>
		protected override void CreateMembers()
		{
			base.CreateMembers();

			this._Amount = new VSingle(BGroup.A, this.Component, 100);

			this._OffsetX = new VSingle(BGroup.A, this.Component, 0);
			this._OffsetY = new VSingle(BGroup.A, this.Component, 0);
			this._ZoomX = new VSingle(BGroup.A, this.Component, 100);
			this._ZoomY = new VSingle(BGroup.A, this.Component, 100);
			this._CenterX = new VSingle(BGroup.A, this.Component, 0);
			this._CenterY = new VSingle(BGroup.A, this.Component, 0);

			this._Aspect = new VSingle(BGroup.A, this.Component, 0);
			this._AspectStretch = new VBoolean(BGroup.A, this.Component, false);
			this._XTilt = new VSingle(BGroup.A, this.Component, 0);
			this._XBarrel = new VSingle(BGroup.A, this.Component, 0);
			this._YTilt = new VSingle(BGroup.A, this.Component, 0);
			this._YBarrel   = new VSingle(BGroup.A, this.Component, 0);
			this._Radial1 = new VSingle(BGroup.A, this.Component, 0);
			this._Radial2 = new VSingle(BGroup.A, this.Component, 0);
		}
		#region Serialization


		/// <summary>
		/// The write order puts XTilt and XBarrel before YTilt, which differs from the property
		/// order. Deserialize follows this write order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// base
			base.Serialize(serializer, context);

			// version
			serializer.WriteVersion(1);

			// properties
			serializer.Write(this._Amount);


			serializer.Write(this._OffsetX);
			serializer.Write(this._OffsetY);
			serializer.Write(this._ZoomX);
			serializer.Write(this._ZoomY);
			serializer.Write(this._CenterX);
			serializer.Write(this._CenterY);
			serializer.Write(this._Aspect);
			serializer.Write(this._AspectStretch);
			serializer.Write(this._XTilt);
			serializer.Write(this._XBarrel);
			serializer.Write(this._YTilt);
			serializer.Write(this._YBarrel);
			serializer.Write(this._Radial1);
			serializer.Write(this._Radial2);
		}

		/// <summary>
		/// The VBoolean sits in the eighth position. Reading in a different order than Serialize
		/// would fail at that cast or swap VSingle values silently.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			// Base
			base.Deserialize(deserializer, context);

			// Version
			deserializer.ReadVersion(1);

			// Properties
			this._Amount = (VSingle)deserializer.ReadObject();

			this._OffsetX = (VSingle)deserializer.ReadObject();
			this._OffsetY = (VSingle)deserializer.ReadObject();
			this._ZoomX = (VSingle)deserializer.ReadObject();
			this._ZoomY = (VSingle)deserializer.ReadObject();
			this._CenterX = (VSingle)deserializer.ReadObject();
			this._CenterY = (VSingle)deserializer.ReadObject();
			this._Aspect = (VSingle)deserializer.ReadObject();
			this._AspectStretch = (VBoolean)deserializer.ReadObject();
			this._XTilt = (VSingle)deserializer.ReadObject();
			this._XBarrel = (VSingle)deserializer.ReadObject();
			this._YTilt = (VSingle)deserializer.ReadObject();
			this._YBarrel = (VSingle)deserializer.ReadObject();
			this._Radial1 = (VSingle)deserializer.ReadObject();
			this._Radial2 = (VSingle)deserializer.ReadObject();
		}
		#endregion

		

		//--------------------------------------------------------
		//  IPP
		//--------------------------------------------------------
		#region IPP

		protected override bool WantCreateIPP
		{
			get
			{
				// No distortion stage is requested when Amount is 0.
				return Amount > 0;
			}
		}

		protected override void CreateIPPInternal( IppBuilder bld, LayoutEngine layout, Action prepare )
		{
			// With Amount 50, a = 0.5, and values above 100 are clamped to a = 1.
			float a = ( Amount / 100f ).Clamp( 0f, 1f );


            // With Aspect 1 and a = 1, usedaspect = 2, sx ≈ 1.414 and sy ≈ 0.707. The product sx ×
            // sy stays 1.
            float usedaspect = Pow(2, Aspect * a);
            float sx = Sqrt(usedaspect);
			float sy = 1f/sx;
			if (!AspectStretch)
				sx *=layout.displayAspectWithPixel;

			// Final formula from:	X²+Y² = (aX/2)²+(Y/2)²
			float r = Sqrt(sx/2*sx/2 + sy/2*sy/2);
			// Worst case scenario: 
			float rx = sx / 2;
			// rx and ry are half-extents along each axis, while r is the half-diagonal to the
			// corner.
			float ry = sy / 2;

			// Radial magnification 1 + k1·r + k2·r² is checked at the corner and at both edge
			// midpoints, and the largest is kept. With sx = sy = 1, Radial1 = 0.5 and a = 1, the
			// corner gives 1 + 0.707 × 0.5 ≈ 1.354 and an edge gives 1.25, so rmul ≈ 1.354.
			float rmul = 1 + r * Radial1 * a + r*r*Radial2*a;
			// Use worst case scenario
			rmul = Math.Max(rmul, 1 + rx * Radial1 * a + rx * rx * Radial2 * a);
			// With a negative Radial1, the corner value is the smallest, so one of the edge values
			// wins.
			rmul = Math.Max(rmul, 1 + ry * Radial1 * a + ry* ry * Radial2 * a);

			// Zoom is inverted into a sampling scale. ZoomX 200 with a = 1 gives 0.5, and a = 0
			// gives 1.
			float zoomx = 1/((ZoomX / 100 - 1)*a+1);
			float zoomy = 1/((ZoomY / 100 - 1)*a+1);
			// The centre is relative to the middle of the UV square; 0.5 is added at the call.
			float centerX = (CenterX * a);
			float centerY = (CenterY * a);

			var uv = bld.NewUvTail( IppProcessType.UvDistort, layout.renderRect.SizeX, layout.renderRect.SizeY, layout.margin, false, IppSamplerType.Alpha);

			// The offset is negated and the centre is shifted by 0.5. Every coefficient is scaled
			// by a, while sx, sy and rmul pass through as computed above.
			bld.Current.TailUvDistort(uv,
				new Vector2(zoomx, zoomy),
				new Vector2(-OffsetX * a, -OffsetY*a),
				new Vector2(centerX + 0.5f, centerY + 0.5f),
				XTilt*a, XBarrel*a, YTilt*a, YBarrel*a, Radial1*a, Radial2*a, 
				sx,sy,rmul);
		}

		#endregion
	}
}
