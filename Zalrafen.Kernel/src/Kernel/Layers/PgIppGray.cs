/*
 * A grayscale-style effect configured by four channel weights in percent, a tint colour and an
 * overall amount. Each setting is a V-value object registered under BGroup.A. The members are
 * created with their defaults in CreateMembers, or replaced by the objects Deserialize reads.
 * CreateIPPInternal appends one TailGray tail to the builder, fed from the fields mix, tint and
 * amount rather than from the properties directly. PRESETS offers named settings that change the
 * weights and the tint but never Amount.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Drawing;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Layers
{
	[MetaData]
	public class PgIppGray : PgIppEffect
	{
		/// <summary>
		/// The default channel weights elsewhere in this class are the BT.709 luma coefficients
		/// in percent: 21.26, 71.52 and 7.22.
		/// </summary>
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }

		/// <summary>
		/// Amount and the channel weights accept 0 to 100 in steps of 0.1, as set by MinMax.
		/// </summary>
		protected VSingle _Amount;
		[Sort(10, 1)]
		[DefaultValue(100f), MinMax(0f, 100f, 0.1f), Percentage]
		public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

		protected VSingle _R;
		[Sort(11, 2)]
		[DefaultValue(21.26f), MinMax(0f, 100f, 0.1f), Percentage]
		public float R { get { return _R.Value; } set { _R.SetValue(value); } }

		protected VSingle _G;
		[Sort(12, 2)]
		[DefaultValue(71.52f), MinMax(0f, 100f, 0.1f), Percentage]
		public float G { get { return _G.Value; } set { _G.SetValue(value); } }

		protected VSingle _B;
		[Sort(13, 2)]
		[DefaultValue(7.22f), MinMax(0f, 100f, 0.1f), Percentage]
		public float B { get { return _B.Value; } set { _B.SetValue(value); } }

		protected VSingle _A;
		[Sort(14, 2)]
		[DefaultValue(0f), MinMax(0f, 100f, 0.1f), Percentage]
		public float A { get { return _A.Value; } set { _A.SetValue(value); } }

		protected VColor _Tint;
		[Sort(21, 2)]
		[DefaultValue(typeof(Color), "White")]
		public Color Tint { get { return _Tint.Value; } set { _Tint.SetValue(value); } }

		public override EffectFlag EffectFlags {  get { return EffectFlag.None; } }

		public PgIppGray(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		protected override void CreateMembers()
		{
			base.CreateMembers();
			// These defaults repeat the DefaultValue attributes and the fallback branch of
			// Deserialize, so a change to one belongs in all three places.
			_R = new VSingle(BGroup.A, Component, 21.26f);
			_G = new VSingle(BGroup.A, Component, 71.52f);
			_B = new VSingle(BGroup.A, Component, 7.22f);
			_A = new VSingle(BGroup.A, Component, 0.0f);

			_Tint = new VColor(BGroup.A, Component, Color.White);

			_Amount = new VSingle(BGroup.A, Component, 100);
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 comes before the six members, which are written in the order Deserialize
			// reads them back: R, G, B, A, Tint, Amount.
			serializer.WriteVersion(2);

			serializer.Write(_R);
			serializer.Write(_G);
			serializer.Write(_B);
			serializer.Write(_A);
			serializer.Write(_Tint);

			serializer.Write(_Amount);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			Int32 rev = deserializer.ReadVersion(2);

			// For a revision below 2, nothing more is read from the stream, and every member is
			// rebuilt with the same defaults CreateMembers uses.
			if (rev >= 2)
			{
				_R = (VSingle)deserializer.ReadObject();
                _G = (VSingle)deserializer.ReadObject();
                _B = (VSingle)deserializer.ReadObject();
                _A = (VSingle)deserializer.ReadObject();

                _Tint = (VColor)deserializer.ReadObject();
				_Amount = (VSingle)deserializer.ReadObject();
			}
			else
			{
				_R = new VSingle(BGroup.A, Component, 21.26f);
				_G = new VSingle(BGroup.A, Component, 71.52f);
				_B = new VSingle(BGroup.A, Component, 7.22f);
				_A = new VSingle(BGroup.A, Component, 0.0f);
				_Tint = new VColor(BGroup.A, Component, Color.White);
				_Amount = new VSingle(BGroup.A, Component, 100);
			}
		}

		/// <summary>
		/// These values are handed to TailGray in CreateIPPInternal; wantCreateIpp is what
		/// WantCreateIPP reports, so it decides whether CreateIPP emits anything.
		/// </summary>
		Vector4 mix;
		Vector3 tint;
		Single amount;
        Boolean wantCreateIpp;

		protected override Boolean WantCreateIPP { get { return wantCreateIpp; } }

		static internal readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset []
		{
			new PropertyGroupPreset<PgIppGray>("Gray", pg =>
			{
				pg.R = 21.26f;
				pg.G = 71.52f;
				pg.B = 7.22f;
				pg.A = 0.0f;

				pg.Tint = Color.White;
			}),

			new PropertyGroupPreset<PgIppGray>("Sepia", pg =>
			{
				pg.R = 21.26f;
				pg.G = 71.52f;
				pg.B = 7.22f;
				pg.A = 0.0f;
				
				// Uses the same weights as Gray; only the tint differs.
				pg.Tint = Color.FromArgb(239, 206, 173);
			}),

			new PropertyGroupPreset<PgIppGray>("Red only", pg =>
			{
                // Each single-channel preset puts 100 on one weight and 0 on the other three.
                pg.R = 100f;
                pg.G = 0f;
                pg.B = 0f;
                pg.A = 0f;

				pg.Tint = Color.White;
			}),

			new PropertyGroupPreset<PgIppGray>("Green only", pg =>
			{
                pg.R = 0f;
                pg.G = 100f;
                pg.B = 0f;
                pg.A = 0f;

				pg.Tint = Color.White;
			}),

			new PropertyGroupPreset<PgIppGray>("Blue only", pg =>
			{
                pg.R = 0f;
                pg.G = 0f;
                pg.B = 100f;
                pg.A = 0f;

				pg.Tint = Color.White;
			}),

			new PropertyGroupPreset<PgIppGray>("Alpha only", pg =>
			{
                pg.R = 0f;
                pg.G = 0f;
                pg.B = 0f;
                pg.A = 100f;

				pg.Tint = Color.White;
			})
		};

		protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, System.Action prepare)
		{
			// NewTail allocates a tail of type TailGray, and its result goes, together with mix,
			// tint and amount, to the builder's Current stage.
			var b = ippBuilder.NewTail(IppProcessType.TailGray);
		    ippBuilder.Current.TailGray(b, mix, tint, amount);
		}
	}
}
