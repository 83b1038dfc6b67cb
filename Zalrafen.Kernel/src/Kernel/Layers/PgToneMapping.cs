/*
 * Three tone-mapping property groups (Reinhard, linear and filmic) that each append one
 * tone-mapping tail to an IppBuilder in Add3dEffects. All three share a PreserveAlpha option. With
 * PreserveFromSource and pending added input, the input is closed as a single head, or a black
 * head is built if none results, and that head is passed to the tail. Otherwise the input is
 * closed normally and the tail gets no head. Each class reads a versioned stream, fills defaults
 * for fields that older versions lack, and disposes values older versions stored that are no
 * longer kept.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Drawing.Design;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
	/// <summary>
	/// Reinhard variant with an adjustable white point, which Validate turns into the reciprocal
	/// square passed to the tail.
	/// </summary>
	[MetaData]
	public class PgToneMappingReinhard : PgToneMapping
	{
		protected VSingle _Whitepoint;
		protected VInt32 _PreserveAlpha;

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }

		[Sort(10, 1)]
		[DefaultValue(1f)]
		[MinMax(0f, float.MaxValue, 0.01f)]
		public float Whitepoint { get { return _Whitepoint.Value; } set { _Whitepoint.SetValue(value); } }

		[Sort(12, 1)]
		[DefaultValue(TonemapAlpha.PreserveFromSource)]
		public TonemapAlpha PreserveAlpha { get { return (TonemapAlpha)_PreserveAlpha.Value; } set { _PreserveAlpha.SetValue((int)value); } }

		public PgToneMappingReinhard(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		protected override void CreateMembers()
		{
			base.CreateMembers();

			_Whitepoint = new VSingle(BGroup.A, Component, 1f);
			_PreserveAlpha = new VInt32(BGroup.A, Component, (int)TonemapAlpha.PreserveFromSource);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(4);
			serializer.Write(_Whitepoint);
			serializer.Write(_PreserveAlpha);
		}

		/// <summary>
		/// Version 1 has no white point, so it defaults to 1. Versions 2 and 3 also stored a gamma
		/// value after it; that value is read to keep the stream aligned and disposed in a late
		/// callback. PreserveAlpha exists from version 3 on, and earlier data loads as Clear rather
		/// than the PreserveFromSource default of new instances.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			int ver = deserializer.ReadVersion(4);
			if (ver >= 2)
			{
				_Whitepoint = (VSingle)deserializer.ReadObject();

				if (ver < 4)
				{
					var _Gamma = (VSingle)deserializer.ReadObject();
					deserializer.AddDeserializationCallback(DeserializationCallbackRank.Late, o => _Gamma.Dispose());
				}
			}
			else
			{
				_Whitepoint = new VSingle(BGroup.A, Component, 1f);
			}
			if (ver >= 3)
			{
				_PreserveAlpha = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_PreserveAlpha = new VInt32(BGroup.A, Component, (int)TonemapAlpha.Clear);
			}
		}
		
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				var wp = Whitepoint;
				// Precomputes 1 / wp²: a white point of 2 gives 0.25 and a white point of 1 gives
				// 1. A white point of 0 yields positive infinity in float arithmetic rather than
				// an exception.
				rsWhite = 1 / (wp * wp);
			}
		}
		float rsWhite;
		public override void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare)
		{
			// prepare is called first, before anything is taken from or added to the builder.
			prepare();
			var pa = PreserveAlpha;
			if (pa == TonemapAlpha.PreserveFromSource)
			{
				// With nothing added there is no input to close as a head, so PreserveFromSource
				// degrades to Preserve and the general path below is used.
				if (bld.AddIsEmpty)
				{
					pa = TonemapAlpha.Preserve;
				}
				else
				{
					var head = bld.EndAddSingle();
					if (head == null)
					{
						// When EndAddSingle yields no head, a black head is built instead.
						// Restoring the saved state afterwards returns the builder to where it was
						// before that head was made, while head still refers to it.
						IppBuilderState state;
						bld.SaveState(out state);
						bld.NewHead(IppSampleMode.S, false, false);
						bld.Current.HeadBlack();
						bld.EndAdd();
						head = bld.Current;
						bld.LoadState(ref state);
					}
					int ap = bld.NewTail(IppProcessType.ToneReinhard);
					// PreserveAlpha equals pa here, since this branch is only reached when it is
					// PreserveFromSource.
					bld.Current.TailToneReinhard(ap, rsWhite, PreserveAlpha, head);
					bld.Current.GBuffer = 0;
					return;
				}
			}

			// no special alpha handling enabled
			bld.EndAdd();

			// General path: the input is closed with EndAdd, and the tail receives pa, which may
			// have become Preserve, and no head.
			int p = bld.NewTail(IppProcessType.ToneReinhard);
			bld.Current.TailToneReinhard(p, rsWhite, pa, null);
			bld.Current.GBuffer = 0;
		}
	}

	[MetaData]
	public class PgToneMappingLinear : PgToneMapping
	{
		protected VInt32 _PreserveAlpha;

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }

		[Sort(12, 1)]
		[DefaultValue(TonemapAlpha.PreserveFromSource)]
		public TonemapAlpha PreserveAlpha { get { return (TonemapAlpha)_PreserveAlpha.Value; } set { _PreserveAlpha.SetValue((int)value); } }

		public PgToneMappingLinear(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		protected override void CreateMembers()
		{
			base.CreateMembers();
			_PreserveAlpha = new VInt32(BGroup.A, Component, (int)TonemapAlpha.PreserveFromSource);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(3);
			serializer.Write(_PreserveAlpha);
		}

		/// <summary>
		/// Before version 3 a gamma value precedes PreserveAlpha. It is read to keep the stream
		/// aligned and parked as late data under "_Gamma" so OnDeserialization can dispose it.
		/// Version 1 has no PreserveAlpha and loads as Clear.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			int ver = deserializer.ReadVersion(3);
			if (ver < 3)
			{
				deserializer.AddLateData(this, "_Gamma", (VSingle)deserializer.ReadObject());
			}
			if (ver >= 2)
			{
				_PreserveAlpha = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_PreserveAlpha = new VInt32(BGroup.A, Component, (int)TonemapAlpha.Clear);
			}
		}
		/// <summary>
		/// Looks up the gamma value parked by Deserialize on the sender, taken as the
		/// IDeserializer, and disposes it if present.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			var d = sender as IDeserializer;
			VSingle _Gamma;
			if (d.TryGetLateData<VSingle>(this, "_Gamma", out _Gamma))
			{
				_Gamma.Dispose();
			}
		}

		/// <summary>
		/// The linear mapping has no parameters to precompute, so nothing is snapshotted here.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
		}

		/// <summary>
		/// Same flow as the Reinhard version, with a ToneLinear tail and no white point.
		/// </summary>
		public override void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare)
		{
			prepare();
			var pa = PreserveAlpha;
			if (pa == TonemapAlpha.PreserveFromSource)
			{
				if (bld.AddIsEmpty)
				{
					pa = TonemapAlpha.Preserve;
				}
				else
				{
					var head = bld.EndAddSingle();
					if (head == null)
					{
						IppBuilderState state;
						bld.SaveState(out state);
						bld.NewHead(IppSampleMode.S, false, false);
						bld.Current.HeadBlack();
						bld.EndAdd();
						head = bld.Current;
						bld.LoadState(ref state);
					}
					int ap = bld.NewTail(IppProcessType.ToneLinear);
					bld.Current.TailToneLinear(ap, PreserveAlpha, head);
					bld.Current.GBuffer = 0;
					return;
				}
			}
			// no special alpha handling enabled
			bld.EndAdd();

			int p = bld.NewTail(IppProcessType.ToneLinear);
			bld.Current.TailToneLinear(p, pa, null);
		}
	}

	[MetaData]
	public class PgToneMappingFilmic : PgToneMapping
	{
		protected VInt32 _PreserveAlpha;

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }

		[Sort(12, 1)]
		[DefaultValue(TonemapAlpha.PreserveFromSource)]
		public TonemapAlpha PreserveAlpha { get { return (TonemapAlpha)_PreserveAlpha.Value; } set { _PreserveAlpha.SetValue((int)value); } }

		public PgToneMappingFilmic(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		protected override void CreateMembers()
		{
			base.CreateMembers();
			_PreserveAlpha = new VInt32(BGroup.A, Component, (int)TonemapAlpha.PreserveFromSource);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(2);
			serializer.Write(_PreserveAlpha);
		}
		/// <summary>
		/// Version 1 has no PreserveAlpha and loads as Clear; from version 2 it is read from the
		/// stream.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			int ver = deserializer.ReadVersion(2);
			if (ver >= 2)
			{
				_PreserveAlpha = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_PreserveAlpha = new VInt32(BGroup.A, Component, (int)TonemapAlpha.Clear);
			}
		}
		/// <summary>
		/// Same flow as the other two classes, building a ToneHejl tail.
		/// </summary>
		public override void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare)
		{
			prepare();
			var pa = PreserveAlpha;
			if (pa == TonemapAlpha.PreserveFromSource)
			{
				if (bld.AddIsEmpty)
				{
					pa = TonemapAlpha.Preserve;
				}
				else
				{
					var head = bld.EndAddSingle();
					if (head == null)
					{
						IppBuilderState state;
						bld.SaveState(out state);
						bld.NewHead(IppSampleMode.S, false, false);
						bld.Current.HeadBlack();
						bld.EndAdd();
						head = bld.Current;
						bld.LoadState(ref state);
					}
					int ap = bld.NewTail(IppProcessType.ToneHejl);
					bld.Current.TailToneJimHejl(ap, PreserveAlpha, head);
					bld.Current.GBuffer = 0;
					return;
				}
			}

			// no special alpha handling enabled
			bld.EndAdd();

			int p = bld.NewTail(IppProcessType.ToneHejl);
			bld.Current.TailToneJimHejl(p, pa, null);
			bld.Current.GBuffer = 0;
		}
	}
}
