/*
 * Produces a boolean that switches between true and false on the renderer's up-time clock. It
 * stays true for DurationTrue seconds, then false for DurationFalse seconds, with the whole cycle
 * shifted by Offset. When group A is invalid, ValidateComponent2 copies the three inputs into
 * private doubles. When group Z is invalid, it calls GenerateValue, which computes the position in
 * the cycle and adds group z only when the output changes. Serialize and Deserialize handle the
 * four backing values in one fixed order under version 1.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Animator which generates an alternating boolean value between true and false
	/// </summary>
	[MetaData]
	public class Alternator : VComponent, IValueGenerator
	{
		#region Properties
		#region DurationTrue
		/// <summary>
		/// Duration the component is true (in seconds)
		///</summary>
		[VCategory("Speed")]
		[DefaultValue(1.0f)]
		[VBindable]
		[MinMax(0.0f)]
		[Unit("s")]
		public float DurationTrue
		{
			get
			{
				return this._DurationTrue.Value;
			}
			set
			{
				this._DurationTrue.SetValue(value);
			}
		}
		private VSingle _DurationTrue;
		#endregion
		#region DurationFalse
		/// <summary>
		/// Duration the component is false (in seconds)
		///</summary>
		[VCategory("Speed")]
		[DefaultValue(1.0f)]
		[VBindable]
		[MinMax(0.0f)]
		[Unit("s")]
		public float DurationFalse
		{
			get
			{
				return this._DurationFalse.Value;
			}
			set
			{
				this._DurationFalse.SetValue(value);
			}
		}
		private VSingle _DurationFalse;
		#endregion
		#region Offset
		/// <summary>
		/// Time Offset (in seconds)
		///</summary>
		[VCategory("Speed")]
		[DefaultValue(0.0f)]
		[VBindable]
		public float Offset
		{
			get
			{
				return this._Offset.Value;
			}
			set
			{
				this._Offset.SetValue(value);
			}
		}
		private VSingle _Offset;
		#endregion

		#region Value
		/// <summary>
		/// Indicates whether the component is true or not
		///</summary>
		[VBindable(VBindableSupport.Source)]
		[VCategory("Value")]
		public bool Value { get { return this._Value.Value; } }
		private VBoolean _Value;
		#endregion
		#endregion

		public override VSourceType SourceType { get { return VSourceType.Animation; } }
		protected override BGroup InputGroups { get { return BGroup.A | BGroup.Z; } }


		/// <param name="site">the site to use for the new instance</param>
		/// <param name="name">the name of the new instance</param>
		public Alternator(VSite site, string name) : base(site, name)
		{
			_DurationTrue = new VSingle(BGroup.A | BGroup.Z, this, 1.0f);
			_DurationFalse = new VSingle(BGroup.A | BGroup.Z, this, 1.0f);
			_Offset = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
			// The output belongs to group z, which is the group GenerateValue adds to the caller's
			// set when the value flips.
			_Value = new VBoolean(BGroup.z, this, false);
			_DurationTrue.Favored = true; _DurationFalse.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			// Deserialize reads these objects back positionally, so this order must match it
			// exactly.
			serializer.Write(this._DurationTrue);
			serializer.Write(this._DurationFalse);
			serializer.Write(this._Offset);
			serializer.Write(this._Value);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._DurationTrue = (VSingle)deserializer.ReadObject();
			this._DurationFalse = (VSingle)deserializer.ReadObject();
			this._Offset = (VSingle)deserializer.ReadObject();
			this._Value = (VBoolean)deserializer.ReadObject();
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				durT = _DurationTrue.Value;
				durF = _DurationFalse.Value;
				offset = _Offset.Value;

				// This flag is set only after group A has been validated once. Until then,
				// GenerateValue does nothing and Value stays false.
				valuesOk = true;
			}

			if ((groups & BGroup.Z) != 0)
				this.GenerateValue(renderer, ref groups);

			return groups;
		}

		#region Implementation
		private double durT;
		private double durF;
		private double offset;
		private bool valuesOk;
		#endregion

		#region IValueGenerator - Implementation

		/// <summary>
		/// Handles the actual Generator
		/// </summary>
		public void GenerateValue(VRenderer renderer, ref BGroup groups)
		{
			if (valuesOk)
			{
				// Negative durations are clamped here, in the cached copies only, so a negative
				// bound input cannot shift the cycle.
				if (durT < 0d)
					durT = 0d;

				if (durF < 0d)
					durF = 0d;

				// For example, with durT=1, durF=2, offset=0.5 and an up-time of 10, d is 10.5,
				// total is 3 and a is 1.5; since 1.5 is not below 1, the value is false. If both
				// durations are 0, d % 0 is NaN and the comparison yields false.
				double total = durT + durF;
				double d = VRenderer.RendererUpTime;

				d += offset;
                // The C# remainder on doubles keeps the sign of d, so a d below zero gives a
                // negative a, which compares as below durT.
                double a = d % total;

				bool v = a < durT;

				// Group z is added to the caller's groups only when SetValue returns true.
				if (_Value.SetValue(v)) 
				  groups |= BGroup.z;
			}
		}

		#endregion


	}
}
