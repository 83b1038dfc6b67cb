/*
 * An inversion effect configured by four per-channel switches and an amount percentage. Whenever
 * BGroup.A is flagged, Validate turns these settings into a mix vector and decides whether the
 * effect emits anything. CreateIPPInternal then appends a TailInvert tail that carries that mix.
 * Serialize writes a versioned header followed by the switches and the amount, in the order
 * Deserialize reads them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
	[MetaData]
	public class PgIppInvert : PgIppEffect
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }

		protected VSingle _Amount;
		[Sort(10, 1)]
		[DefaultValue(100f), MinMax(0f, 100f, 0.1f), Percentage]
		public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

		protected VBoolean _R;
		[Sort(11, 2)]
		[DefaultValue(false)]
		public Boolean R { get { return _R.Value; } set { _R.SetValue(value); } }

		protected VBoolean _G;
		[Sort(12, 2)]
		[DefaultValue(false)]
		public Boolean G { get { return _G.Value; } set { _G.SetValue(value); } }

		protected VBoolean _B;
		[Sort(13, 2)]
		[DefaultValue(false)]
		public Boolean B { get { return _B.Value; } set { _B.SetValue(value); } }

		protected VBoolean _A;
		[Sort(14, 2)]
		[DefaultValue(false)]
		public Boolean A { get { return _A.Value; } set { _A.SetValue(value); } }

		public override EffectFlag EffectFlags { get { return EffectFlag.None; } }

		public PgIppInvert(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		protected override void CreateMembers()
		{
			base.CreateMembers();
			_R = new VBoolean(BGroup.A, Component, true);
			_G = new VBoolean(BGroup.A, Component, true);
			_B = new VBoolean(BGroup.A, Component, true);
			_A = new VBoolean(BGroup.A, Component, true);

			_Amount = new VSingle(BGroup.A, Component, 100);
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The five members follow the version in the order Deserialize reads them: R, G, B, A,
			// Amount.
			serializer.WriteVersion(1, Zalrafen6.V6_01, "Layer Effect Invert", false);

			serializer.Write(_R);
			serializer.Write(_G);
			serializer.Write(_B);
			serializer.Write(_A);

			serializer.Write(_Amount);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			Int32 rev = deserializer.ReadVersion(1);

			// There is a single revision, so all five objects are read unconditionally, in
			// Serialize's order.
			_R = (VBoolean)deserializer.ReadObject();
            _G = (VBoolean)deserializer.ReadObject();
            _B = (VBoolean)deserializer.ReadObject();
            _A = (VBoolean)deserializer.ReadObject();

            _Amount = (VSingle)deserializer.ReadObject();
		}

		Vector4 mix;
		Boolean wantCreateIpp;

		public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref BGroup groups)
		{
			// Every member lives in BGroup.A, so the cached mix and flag are recomputed only when
			// that group is flagged.
			if (groups.HasFlag(BGroup.A))
			{
				// Amount is a percentage; for example, Amount 50 with R, G and B on and A off
				// gives amount 0.5 and mix (0.5, 0.5, 0.5, 0).
				var amount = Amount / 100;

				mix.x = R ? amount : 0;
				mix.y = G ? amount : 0;
				mix.z = B ? amount : 0;
				mix.w = A ? amount : 0;

				// This depends on amount only: with Amount 0, CreateIPP returns before prepare
				// runs, but with all four channels off and Amount above 0, a tail is still emitted
				// with a zero mix.
				wantCreateIpp = amount > 0;
			}
		}

		protected override Boolean WantCreateIPP { get { return wantCreateIpp; } }

		static internal readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset []
		{
			new PropertyGroupPreset<PgIppInvert>("Color", pg =>
			{
				pg.R = true;
				pg.G = true;
                pg.B = true;
                pg.A = false;
			}),

			new PropertyGroupPreset<PgIppInvert>("Alpha", pg =>
			{
                // The presets set only the channel switches and leave Amount as it is.
                pg.G = false;
                pg.R = false;
                pg.B = false;
                pg.A = true;
			})
		};

		protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, System.Action prepare)
		{
			// Appends a TailInvert tail and passes its result, along with the mix computed in
			// Validate, to the current builder stage.
			var b = ippBuilder.NewTail(IppProcessType.TailInvert);
            ippBuilder.Current.TailInvert(b, mix, true);
		}
	}
}
