/*
 * Defines DMX range components: DMXRangeBase holds a Channel address (0–4095, group A), and
 * DMXRange1–4 add one to four writable byte values (0–255, group B). DMXRangeInBase holds the same
 * Channel, and DMXRangeIn1–2 expose one or two read-only source values in group z. Each property
 * wraps a VInt32 that the component creates in its constructor and tags with a group.
 * Serialization is layered: every override calls base first, then writes its own version number
 * and its fields in a fixed order. Deserialize reads them back in that same order, so a new field
 * means changing both methods and the version together. Validation in both bases returns the
 * requested groups unchanged.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.DeviceIO
{
	/// <summary>
	/// Shared base for the writable DMX ranges: it adds the Channel start address and lists groups
	/// A, B and Z as inputs.
	/// </summary>
	[MetaData]
	public class DMXRangeBase : DMXRangeInOutBase, IValueGenerator
	{
		#region Construction
		public DMXRangeBase(VSite site, string name)
			: base(site, name)
		{
			// Created in group A with default 0, matching the DefaultValue on Channel; the
			// subclass values use group B instead.
			_Channel = new VInt32(BGroup.A, this, 0);
		}
		#endregion

		#region Properties
		[VBindable]
		[VCategory("DMX")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 4095)]
		public int Channel { get => _Channel.Value; set => _Channel.SetValue(value); }

		/// <summary>
		/// Returns 0 at this level; DMXRange1–4 do not override it.
		/// </summary>
		protected virtual int ChannelCount => 0;
		#endregion

		#region VComponent implementation
		/// <summary>
		/// Includes B, where the subclass values live; the input-only base below leaves B out
		/// because its values sit in the output group z.
		/// </summary>
		protected override BGroup InputGroups => BGroup.A | BGroup.B | BGroup.Z;

		/// <summary>
		/// Writes the inherited state first, then version 1 and the Channel; Deserialize must
		/// mirror this order exactly or the VInt32 cast on ReadObject fails.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Channel);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			// Replaces the VInt32 made by the constructor with the stored one, so the default 0
			// survives only for newly created components.
			_Channel = (VInt32)deserializer.ReadObject();
		}

		/// <summary>
		/// No per-group work happens here; the requested groups come back as they went in, so
		/// nothing beyond them is reported as changed.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			return groups;
		}
		#endregion

		#region Member
		protected VInt32 _Channel;
		#endregion
	}

	/// <summary>
	/// Single-value range: one writable byte Value0 in group B beside the inherited Channel.
	/// </summary>
	[MetaData]
	public class DMXRange1 : DMXRangeBase, IValueGenerator
	{
		#region Construction
		public DMXRange1(VSite site, string name)
			: base(site, name)
		{
			_Value0 = new VInt32(BGroup.B, this, 0);
		}
		#endregion

		#region Properties
		[VBindable]
		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 255)]
		public int Value0 { get => _Value0.Value; set => _Value0.SetValue(value); }
		#endregion

		#region VComponent implementation
		/// <summary>
		/// Runs after the base has written its own data, so the stream holds the base version,
		/// Channel, this version 1 and then Value0, in that sequence.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Value0);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Value0 = (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region Member
		private VInt32 _Value0;
		#endregion
	}

	/// <summary>
	/// Two-value range; Value0 and Value1 are serialized in declaration order after the base data.
	/// </summary>
	[MetaData]
	public class DMXRange2 : DMXRangeBase, IValueGenerator
	{
		#region Construction
		public DMXRange2(VSite site, string name)
			: base(site, name)
		{
			_Value0 = new VInt32(BGroup.B, this, 0);
			_Value1 = new VInt32(BGroup.B, this, 0);
		}
		#endregion

		#region Properties
		[VBindable]
		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 255)]
		public int Value0 { get => _Value0.Value; set => _Value0.SetValue(value); }

		[VBindable]
		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 255)]
		public int Value1 { get => _Value1.Value; set => _Value1.SetValue(value); }
		#endregion

		#region VComponent implementation
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Value0);
			serializer.Write(_Value1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Value0 = (VInt32)deserializer.ReadObject();
			// Must stay after _Value0, because the values are read by position in the order
			// Serialize wrote them.
			_Value1 = (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region Member
		private VInt32 _Value0;
		private VInt32 _Value1;
		#endregion
	}

	/// <summary>
	/// Three-value range with the same layout as DMXRange2, plus Value2 appended.
	/// </summary>
	[MetaData]
	public class DMXRange3 : DMXRangeBase, IValueGenerator
	{
		#region Construction
		public DMXRange3(VSite site, string name)
			: base(site, name)
		{
			_Value0 = new VInt32(BGroup.B, this, 0);
			_Value1 = new VInt32(BGroup.B, this, 0);
			_Value2 = new VInt32(BGroup.B, this, 0);
		}
		#endregion

		#region Properties
		[VBindable]
		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 255)]
		public int Value0 { get => _Value0.Value; set => _Value0.SetValue(value); }

		[VBindable]
		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 255)]
		public int Value1 { get => _Value1.Value; set => _Value1.SetValue(value); }

		[VBindable]
		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 255)]
		public int Value2 { get => _Value2.Value; set => _Value2.SetValue(value); }
		#endregion

		#region VComponent implementation
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Value0);
			serializer.Write(_Value1);
			serializer.Write(_Value2);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Value0 = (VInt32)deserializer.ReadObject();
			_Value1 = (VInt32)deserializer.ReadObject();
			_Value2 = (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region Member
		private VInt32 _Value0;
		private VInt32 _Value1;
		private VInt32 _Value2;
		#endregion
	}

	/// <summary>
	/// Four-value range; its version also stays 1, because each class versions only its own fields.
	/// </summary>
	[MetaData]
	public class DMXRange4 : DMXRangeBase, IValueGenerator
	{
		#region Construction
		public DMXRange4(VSite site, string name)
			: base(site, name)
		{
			_Value0 = new VInt32(BGroup.B, this, 0);
			_Value1 = new VInt32(BGroup.B, this, 0);
			_Value2 = new VInt32(BGroup.B, this, 0);
			_Value3 = new VInt32(BGroup.B, this, 0);
		}
		#endregion

		#region Properties
		[VBindable]
		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 255)]
		public int Value0 { get => _Value0.Value; set => _Value0.SetValue(value); }

		[VBindable]
		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 255)]
		public int Value1 { get => _Value1.Value; set => _Value1.SetValue(value); }

		[VBindable]
		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 255)]
		public int Value2 { get => _Value2.Value; set => _Value2.SetValue(value); }

		[VBindable]
		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 255)]
		public int Value3 { get => _Value3.Value; set => _Value3.SetValue(value); }
		#endregion

		#region VComponent implementation
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Value0);
			serializer.Write(_Value1);
			serializer.Write(_Value2);
			serializer.Write(_Value3);
		}

		/// <summary>
		/// Reads four objects after the base's data; a stream written by a range class with a
		/// different number of values would put the wrong object in each field here.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Value0 = (VInt32)deserializer.ReadObject();
			_Value1 = (VInt32)deserializer.ReadObject();
			_Value2 = (VInt32)deserializer.ReadObject();
			_Value3 = (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region Member
		private VInt32 _Value0;
		private VInt32 _Value1;
		private VInt32 _Value2;
		private VInt32 _Value3;
		#endregion
	}

	/// <summary>
	/// Input counterpart of DMXRangeBase: it has the same Channel in group A, but InputGroups drops
	/// B because its values are read-only outputs.
	/// </summary>
	[MetaData]
	public class DMXRangeInBase : DMXRangeInOutBase, IValueGenerator
	{
		#region Construction
		public DMXRangeInBase(VSite site, string name)
			: base(site, name)
		{
			_Channel = new VInt32(BGroup.A, this, 0);
		}
		#endregion

		#region Properties
		[VBindable]
		[VCategory("DMX")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 4095)]
		public int Channel { get => _Channel.Value; set => _Channel.SetValue(value); }
		#endregion

		#region VComponent implementation
		/// <summary>
		/// Only the device group A and Z, with no B.
		/// </summary>
		protected override BGroup InputGroups => BGroup.A | BGroup.Z;

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Channel);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Channel = (VInt32)deserializer.ReadObject();
		}

		/// <summary>
		/// Returns the groups untouched, as in DMXRangeBase.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			return groups;
		}
		#endregion

		#region Member
		protected VInt32 _Channel;
		#endregion
	}

	/// <summary>
	/// One read-only DMX input value, exposed as a binding source.
	/// </summary>
	[MetaData]
	public class DMXRangeIn1 : DMXRangeInBase, IValueGenerator
	{
		#region Construction
		public DMXRangeIn1(VSite site, string name)
			: base(site, name)
		{
			// Placed in the lowercase z group, which is separate from the Z input group listed in
			// InputGroups.
			_Value0 = new VInt32(BGroup.z, this, 0);
		}
		#endregion

		#region Properties
		/// <summary>
		/// Getter only and marked as a binding source, so bindings can read Value0 but cannot drive
		/// it.
		/// </summary>
		[VCategory("Value")]
		[VBindable(VBindableSupport.Source)]
		public int Value0 => _Value0.Value;
		#endregion

		#region VComponent implementation
		/// <summary>
		/// Serialized even though it is read-only, so a loaded component starts with the last
		/// stored value.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Value0);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Value0 = (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region Member
		private VInt32 _Value0;
		#endregion
	}

	/// <summary>
	/// Two-value input variant; both values follow the same read-only pattern in group z as
	/// DMXRangeIn1.
	/// </summary>
	[MetaData]
	public class DMXRangeIn2 : DMXRangeInBase, IValueGenerator
	{
		#region Construction
		public DMXRangeIn2(VSite site, string name)
			: base(site, name)
		{
			_Value0 = new VInt32(BGroup.z, this, 0);
			_Value1 = new VInt32(BGroup.z, this, 0);
		}
		#endregion

		#region Properties
		[VCategory("Value")]
		[VBindable(VBindableSupport.Source)]
		public int Value0 => _Value0.Value;

		[VCategory("Value")]
		[VBindable(VBindableSupport.Source)]
		public int Value1 => _Value1.Value;
		#endregion

		#region VComponent implementation
		/// <summary>
		/// The order Value0, then Value1, must match Deserialize below.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Value0);
			serializer.Write(_Value1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Value0 = (VInt32)deserializer.ReadObject();
			_Value1 = (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region Member
		private VInt32 _Value0;
		private VInt32 _Value1;
		#endregion
	}
}
