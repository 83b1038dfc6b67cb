/*
 * Applies a separate UV offset and zoom to the red, green and blue channels, all weakened together
 * by the Amount percentage. Thirteen VSingle values in group A hold the settings; Serialize and
 * Deserialize persist them in one fixed order. When group A is flagged, Validate turns the
 * percentages into plain floats already scaled by Amount. CreateIPPInternal reads only those
 * cached floats, so Validate must run before it. It builds one affine sampling transform per
 * channel, folds in a non-identity layout margin, and registers a chroma distort head on a new UV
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
	public partial class PgIppUvChroma : PgIppEffect
	{
		/// <summary>
		/// Strength in percent; Validate clamps Amount / 100 to [0, 1] and uses that factor to
		/// blend every offset and zoom toward its neutral value.
		/// </summary>
		protected VSingle _Amount;
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }
		/// <summary>
		/// CreateIPPInternal compensates for layout.margin whenever that margin is not the
		/// identity.
		/// </summary>
		public override EffectFlag EffectFlags { get { return EffectFlag.NeedMargin; } }

		[Sort(10, 0), MinMax(0f, 100f, 0.1f)]
		[DefaultValue(100.0f), Percentage]
		public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

		/// <summary>
		/// Per-channel settings stored as percentages. Offsets are neutral at 0 and zooms at 100,
		/// and CreateMembers uses the same defaults.
		/// </summary>
		protected VSingle _OffsetRX;
		protected VSingle _OffsetRY;
		protected VSingle _ZoomRX;
		protected VSingle _ZoomRY;

		protected VSingle _OffsetGX;
		protected VSingle _OffsetGY;
		protected VSingle _ZoomGX;
		protected VSingle _ZoomGY;

		protected VSingle _OffsetBX;
		protected VSingle _OffsetBY;
		protected VSingle _ZoomBX;
		protected VSingle _ZoomBY;

		/// <summary>
		/// Validate divides by 100, so an offset of 10 shifts that channel's sampling by 0.1 in UV
		/// units, before Amount scaling.
		/// </summary>
		[Sort(11, 1), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(0.0f), Percentage]
		public float OffsetRX { get { return _OffsetRX.Value; } set { _OffsetRX.SetValue(value); } }
		[Sort(11, 1), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(0.0f), Percentage]
		public float OffsetRY { get { return _OffsetRY.Value; } set { _OffsetRY.SetValue(value); } }
		[Sort(12, 1), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(100.0f), Percentage]
		public float ZoomRX { get { return _ZoomRX.Value; } set { _ZoomRX.SetValue(value); } }
		[Sort(12, 1), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(100.0f), Percentage]
		public float ZoomRY { get { return _ZoomRY.Value; } set { _ZoomRY.SetValue(value); } }

		[Sort(13, 2), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(0.0f), Percentage]
		public float OffsetGX { get { return _OffsetGX.Value; } set { _OffsetGX.SetValue(value); } }
		[Sort(13, 2), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(0.0f), Percentage]
		public float OffsetGY { get { return _OffsetGY.Value; } set { _OffsetGY.SetValue(value); } }
		[Sort(14, 2), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(100.0f), Percentage]
		public float ZoomGX { get { return _ZoomGX.Value; } set { _ZoomGX.SetValue(value); } }
		[Sort(14, 2), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(100.0f), Percentage]
		public float ZoomGY { get { return _ZoomGY.Value; } set { _ZoomGY.SetValue(value); } }

		[Sort(15, 3), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(0.0f), Percentage]
		public float OffsetBX { get { return _OffsetBX.Value; } set { _OffsetBX.SetValue(value); } }
		[Sort(15, 3), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(0.0f), Percentage]
		public float OffsetBY { get { return _OffsetBY.Value; } set { _OffsetBY.SetValue(value); } }
		[Sort(16, 3), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(100.0f), Percentage]
		public float ZoomBX { get { return _ZoomBX.Value; } set { _ZoomBX.SetValue(value); } }
		[Sort(16, 3), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(100.0f), Percentage]
		public float ZoomBY { get { return _ZoomBY.Value; } set { _ZoomBY.SetValue(value); } }


		/// <summary>
		/// Values cached by Validate, with Amount already applied: offsets in UV units and zooms as
		/// plain factors, where 1 is neutral. CreateIPPInternal reads only these fields.
		/// </summary>
		float offsetRX;
		float offsetRY;
		float offsetGX;
		float offsetGY;
		float offsetBX;
		float offsetBY;
		float zoomRX;
		float zoomRY;
		float zoomGX;
		float zoomGY;
		float zoomBX;
		float zoomBY;

		/// <summary>
		/// The preset list is empty.
		/// </summary>
		internal static readonly IEnumerable<PropertyGroupPreset> PRESETS =
            new PropertyGroupPreset[0];




		public PgIppUvChroma(IGroupProperty groupProperty,
			 PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		/// <summary>
		/// Every value is created in BGroup.A, the same group Validate checks before recomputing
		/// the cached floats.
		/// </summary>
		protected override void CreateMembers()
		{
			base.CreateMembers();

			this._Amount = new VSingle(BGroup.A, this.Component, 100);

			this._OffsetRX = new VSingle(BGroup.A, this.Component, 0);
			this._OffsetRY = new VSingle(BGroup.A, this.Component, 0);
			this._OffsetGX = new VSingle(BGroup.A, this.Component, 0);
			this._OffsetGY = new VSingle(BGroup.A, this.Component, 0);
			this._OffsetBX = new VSingle(BGroup.A, this.Component, 0);
			this._OffsetBY = new VSingle(BGroup.A, this.Component, 0);
			this._ZoomRX = new VSingle(BGroup.A, this.Component, 100);
			this._ZoomRY = new VSingle(BGroup.A, this.Component, 100);
			this._ZoomGX = new VSingle(BGroup.A, this.Component, 100);
			this._ZoomGY = new VSingle(BGroup.A, this.Component, 100);
			this._ZoomBX = new VSingle(BGroup.A, this.Component, 100);
			this._ZoomBY = new VSingle(BGroup.A, this.Component, 100);
		}
		#region Serialization


		/// <summary>
		/// Writes version 1 and then the values in a fixed order. Deserialize must read them in
		/// exactly this order, or values land on the wrong channel or axis.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// base
			base.Serialize(serializer, context);

			// version
			serializer.WriteVersion(1);

			// properties
			serializer.Write(this._Amount);


			serializer.Write(this._OffsetRX);
			serializer.Write(this._OffsetRY);
			serializer.Write(this._OffsetGX);
			serializer.Write(this._OffsetGY);
			serializer.Write(this._OffsetBX);
			serializer.Write(this._OffsetBY);
			serializer.Write(this._ZoomRX);
			serializer.Write(this._ZoomRY);
			serializer.Write(this._ZoomGX);
			serializer.Write(this._ZoomGY);
			serializer.Write(this._ZoomBX);
			serializer.Write(this._ZoomBY);
		}

		/// <summary>
		/// Every field here is a VSingle, so reading in the wrong order still casts without error
		/// and silently swaps values. The order must match Serialize.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			// Base
			base.Deserialize(deserializer, context);

			// Version
			deserializer.ReadVersion(1);

			// Properties
			this._Amount = (VSingle)deserializer.ReadObject();

			this._OffsetRX = (VSingle)deserializer.ReadObject();
			this._OffsetRY = (VSingle)deserializer.ReadObject();
			this._OffsetGX = (VSingle)deserializer.ReadObject();
			this._OffsetGY = (VSingle)deserializer.ReadObject();
			this._OffsetBX = (VSingle)deserializer.ReadObject();
			this._OffsetBY = (VSingle)deserializer.ReadObject();
			this._ZoomRX = (VSingle)deserializer.ReadObject();
			this._ZoomRY = (VSingle)deserializer.ReadObject();
			this._ZoomGX = (VSingle)deserializer.ReadObject();
			this._ZoomGY = (VSingle)deserializer.ReadObject();
			this._ZoomBX = (VSingle)deserializer.ReadObject();
			this._ZoomBY = (VSingle)deserializer.ReadObject();
		}
		#endregion

		/// <summary>
		/// Recomputes the cached floats only when group A is flagged; otherwise the previous values
		/// stay.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				// With Amount 50, a = 0.5. OffsetRX 10 gives 0.1 × 0.5 = 0.05, and ZoomRX 200
				// gives (2 − 1) × 0.5 + 1 = 1.5. With Amount 0, offsets become 0 and zooms become
				// 1.
				float a = (Amount / 100f).Clamp(0f, 1f);
				this.offsetRX = OffsetRX / 100f * a;
				this.offsetRY = OffsetRY / 100f * a;
				this.offsetGX = OffsetGX / 100f * a;
				this.offsetGY = OffsetGY / 100f * a;
				this.offsetBX = OffsetBX / 100f * a;
				this.offsetBY = OffsetBY / 100f * a;
				this.zoomRX = (ZoomRX / 100f - 1) * a + 1;
				this.zoomRY = (ZoomRY / 100f - 1) * a + 1;
				this.zoomGX = (ZoomGX / 100f - 1) * a + 1;
				this.zoomGY = (ZoomGY / 100f - 1) * a + 1;
				this.zoomBX = (ZoomBX / 100f - 1) * a + 1;
				this.zoomBY = (ZoomBY / 100f - 1) * a + 1;
			}
		}



		//--------------------------------------------------------
		//  IPP
		//--------------------------------------------------------
		#region IPP

		protected override bool WantCreateIPP
		{
			get
			{
				// Amount 0 would give the identity transform anyway, so no IPP stage is requested
				// for it.
				return Amount > 0;
			}
		}

		protected override void CreateIPPInternal( IppBuilder bld, LayoutEngine layout, Action prepare )
		{
			// Each Vector4 is an affine map u × x + z, v × y + w for one channel, in the order R,
			// G, B. The scale is 1/zoom. The translation (1 − 1/zoom) × 0.5 keeps the centre 0.5
			// fixed. For example, zoom 2 gives scale 0.5 and translation 0.25, which maps [0, 1]
			// to [0.25, 0.75], and the offset is then subtracted.
			Vector4[] d = new Vector4[3];

			d[0].Set(
				1f / zoomRX,
				1f / zoomRY,
				-offsetRX + (1.0f - 1.0f / zoomRX) * 0.5f,
				-offsetRY + (1.0f - 1.0f / zoomRY) * 0.5f);

			d[1].Set(
				1f / zoomGX,
				1f / zoomGY,
				-offsetGX + (1.0f - 1.0f / zoomGX) * 0.5f,
				-offsetGY + (1.0f - 1.0f / zoomGY) * 0.5f);

			d[2].Set(
				1f / zoomBX,
				1f / zoomBY,
				-offsetBX + (1.0f - 1.0f / zoomBX) * 0.5f,
				-offsetBY + (1.0f - 1.0f / zoomBY) * 0.5f);

			// The margin maps u to s × u + t; each channel map is composed with its inverse, u ×
			// (1/s) − t/s. With s.x = 1.25 and t.x = −0.1, mxs = 0.8 and mxt = 0.08, so z becomes
			// z × 0.8 + 0.08.
			if (layout.margin.IsIdentity == false)
			{
				float mxs = 1 / layout.margin.s.x;
				float mys = 1 / layout.margin.s.y;
				float mxt = -mxs * layout.margin.t.x;
				float myt = -mys * layout.margin.t.y;

				for (int i = 0; i < 3; i++)
				{
					d[i].x *= mxs;
					d[i].y *= mys;
					d[i].z = d[i].z * mxs + mxt;
					d[i].w = d[i].w * mys + myt;
				}
			}

			// The current UV chain is ended before the new tail is created, so the chroma head
			// attaches to the new tail.
			bld.EndUv();
	
			// The new tail covers the render rectangle one to one and is built with the same
			// margin that was folded into d.
			bld.NewUvTail( IppProcessType.Region1to1, layout.renderRect.SizeX, layout.renderRect.SizeY, layout.margin, true, IppSamplerType.Alpha);
			// Receives the three channel transforms, in R, G, B order, on the tail just created.
			bld.Current.HeadChromaDistort( IppSamplerType.RgbMono, d );
		}

		#endregion

	}
}
