/*
 * Four key frame types that are not interpolated along a spline: boolean, colour, string and
 * integer/enum values, each built on KeyFrameBase. Each keeps its value in valueY and caches the
 * channel's visual property in Setup. In Animate, each writes its value into that cached property
 * and returns it; only KfColor blends toward the next key frame. All four Value setters follow one
 * pattern: change the field, mirror it to a glued partner, invalidate and raise change events.
 * Setup must run with a non-null collection before Animate, because Animate dereferences the
 * cached property without a check.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
	public class KfBoolean : KeyFrameBase
	{
        /// <summary>
        /// The key frame's value. CopyTo, Deserialize and a glued partner's setter write it
        /// directly, so those paths raise no change events.
        /// </summary>
        private bool valueY;
        private VBoolean vBoolean;

        /// <summary>
        /// Follows the stored value: a boolean key frame reports a visual value only while it holds
        /// true.
        /// </summary>
        [Browsable(false)]
        public override bool HasVisualValue
        {
            get
            {
                return valueY;
            }
        }

		[VCategory("KeyFrame")]
		[Visual(VisualFlag.Hierarchy | VisualFlag.OutSocket | VisualFlag.Track)]
        public bool Value
        {
			get
			{
				return this.valueY;
			}

			set
			{
				// Assigning the current value again raises no events and does not invalidate.
				if (this.valueY != value)
				{
					this.valueY = value;
                    if (glue != null)
                    {
                        // The glue links two key frames; whichever side this one is, the other
                        // side is taken and cast, so both sides must be KfBoolean.
                        KfBoolean other = (KfBoolean)(glue.leftKF == this ? glue.rightKF : glue.leftKF);
                        // Written to the field rather than through other.Value, so the partner
                        // does not raise OnAnimationChanged; the animation is notified once, by
                        // this key frame below.
                        other.valueY = value;
						other.Invalidate();
						other.OnValueChanged(valueY);
                    }
					Invalidate();
					this.OnValueChanged(valueY);
                    this.OnAnimationChanged(this);
				}
			}
		}

		public override void SetValue(object value)
		{
			// NOVALUE and any argument that is not a boxed bool are ignored without error, leaving
			// the value unchanged.
			if (value != NOVALUE && value is bool)
			{
				bool v = (bool)value;
				this.Value = v;
			}
		}

        public override object GetValue()
        {
            return this.Value;
        }


		public KfBoolean(double position, bool value)
			: base(position)
		{
			this.valueY = value;
		}

		/// <summary>
		/// Takes the same parameter list as the spline key frame constructor but ignores the
		/// interpolation mode and both handle values; the key frame starts at false.
		/// </summary>
		public KfBoolean(double position, SplineInterpolationMode dummy1, double dummy2, double dummy3)
            : base(position)
        {
			this.valueY = false;
		}

		#region CopyTo
		/// <summary>
		/// The target must be a KfBoolean; its value is set directly before the base data is
		/// copied.
		/// </summary>
		protected override void CopyTo(KeyFrameBase kf)
		{
			((KfBoolean)kf).valueY = this.valueY;
			base.CopyTo(kf);
		}
		#endregion

		#region Serialize / Deserialize
		/// <summary>
		/// Base data is written first and the value appended; Deserialize reads in the same order,
		/// so the two methods must change together.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.Write(this.valueY);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			this.valueY = deserializer.ReadBoolean();
		}
		#endregion


        #region Setup
        internal override void Setup(int index, int kfCount, KeyFrameCollection kfc, KeyFrameBase prevKF, KeyFrameBase nextKF)
        {
            if (kfc != null)
            {
                // The cast requires the channel to be a PropertyChannel whose VProperty is a
                // VBoolean. With a null collection, the previously cached property is kept.
                vBoolean = (VBoolean)((PropertyChannel)kfc.Channel).VProperty;
            }
            base.Setup(index, kfCount, kfc, prevKF, nextKF);
        }
        #endregion


		#region Animate
		/// <summary>
		/// Boolean values step rather than blend: the property gets this key frame's value whatever
		/// the position, mode or scrub connection.
		/// </summary>
		public override object Animate(object sender, double position, AnimateMode mode, StateConnection scrubConnection)
		{
            vBoolean.Value = this.valueY;
            return this.valueY;
		}
		#endregion

        #region GetValueAt
		public override object GetValueAt(double position)
		{
			return this.valueY;
		}
		#endregion

		#region GetDoubleValue
		/// <summary>
		/// Non-numeric key frames report 0.0 as their numeric value.
		/// </summary>
		public override double GetDoubleValue()
		{
			return 0.0;
		}
		#endregion

		#region Split / Join
		internal override void Split(KeyFrameBase kf)
		{
			// no-op
		}

		internal override void Join(KeyFrameBase kf, bool isLeft)
		{
			// no-op
		}
		#endregion
	}

	public class KfColor : KeyFrameBase
    {
        private System.Drawing.Color valueY;
        private VColor vColor;
        
        /// <summary>
        /// A colour key frame always reports a visual value, whatever the colour.
        /// </summary>
        [Browsable(false)]
        public override bool HasVisualValue
        {
            get
            {
                return true;
            }
        }

		[VCategory("KeyFrame")]
		[Visual(VisualFlag.Hierarchy | VisualFlag.OutSocket | VisualFlag.Track)]
		public System.Drawing.Color Value
		{
			get
			{
				return this.valueY;
			}

			set
			{
				if (this.valueY != value)
				{
					this.valueY = value;
                    if (glue != null)
                    {
                        KfColor other = (KfColor)(glue.leftKF == this ? glue.rightKF : glue.leftKF);
                        other.valueY = value;
						other.Invalidate();
						other.OnValueChanged(valueY);
                    }
					Invalidate();
					this.OnValueChanged(valueY);
                    this.OnAnimationChanged(this);
				}
			}
		}

		public override void SetValue(object value)
		{
			if (value != NOVALUE && value is System.Drawing.Color)
			{
				System.Drawing.Color v = (System.Drawing.Color)value;
				this.Value = v;
			}
		}

		public override object GetValue()
		{
			return this.Value;
		}


		public KfColor(double position, System.Drawing.Color value)
			: base(position)
		{
			this.valueY = value;
		}

		public KfColor(double position, SplineInterpolationMode dummy1, double dummy2, double dummy3)
            : base(position)
        {
			// Starts at opaque black.
			this.valueY = System.Drawing.Color.Black;
		}

		#region CopyTo
		protected override void CopyTo(KeyFrameBase kf)
		{
			((KfColor)kf).valueY = this.valueY;
			base.CopyTo(kf);
		}
		#endregion

		#region Serialize / Deserialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Stored as one 32-bit ARGB integer. Only the channel values come back on loading, so
			// a named colour is read back as an unnamed one with the same components.
			serializer.Write(this.valueY.ToArgb());
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			this.valueY = System.Drawing.Color.FromArgb(deserializer.ReadInt32());
		}
		#endregion


        #region Setup
		internal override void Setup(int index, int kfCount, KeyFrameCollection kfc, KeyFrameBase prevKF, KeyFrameBase nextKF)
        {
			if (kfc != null)
			{
				this.vColor = (VColor)((PropertyChannel)kfc.Channel).VProperty;
			}
            base.Setup(index, kfCount, kfc, prevKF, nextKF);
        }
        #endregion


		#region Animate
		public override object Animate(object sender, double position, AnimateMode mode, StateConnection scrubConnection)
		{
			double start = this.Position;
			double dist = position - start;
			// At or before its own position, or when flagged as the last key frame, the property
			// takes this key frame's colour unchanged, and nextKF is not read.
			if (dist <= 0 || (this.flags & KeyFrameFlags.Last) != 0)
			{
				return this.vColor.Value = this.valueY;
			}

			// q is the fraction of the way to the next key frame. With this key frame at 2, the
			// next at 6 and position 3, q = (3 - 2) / (6 - 2) = 0.25.
			float q = (float)(dist / (this.nextKF.Position - start));
			return this.vColor.Value = GetColorAt(q);
		}
		#endregion
		
		/// <summary>
		/// Blends each ARGB channel linearly from this key frame's colour toward the next one's by
		/// fraction q; the next key frame must be a KfColor. Without a next key frame, the own
		/// colour is returned.
		/// </summary>
		public System.Drawing.Color GetColorAt(float q)
		{
			if (this.nextKF == null) return this.valueY;
			System.Drawing.Color from = this.valueY;
			System.Drawing.Color to = ((KfColor)this.nextKF).valueY;
			// Each channel is truncated toward zero. From R 0 to R 200 at q 0.25 gives 50; from 0
			// to 255 at q 0.5 gives 127.5, stored as 127.
			return System.Drawing.Color.FromArgb(
				(int)((to.A - from.A) * q + from.A),
				(int)((to.R - from.R) * q + from.R),
				(int)((to.G - from.G) * q + from.G),
				(int)((to.B - from.B) * q + from.B));
		}

		#region GetValueAt
		/// <summary>
		/// Ignores position and returns the own colour, unlike Animate, which blends toward the
		/// next key frame.
		/// </summary>
		public override object GetValueAt(double position)
		{
			return this.valueY;
		}
		#endregion

		#region GetDoubleValue
		public override double GetDoubleValue()
		{
			return 0.0;
		}
		#endregion

		#region Split / Join
		internal override void Split(KeyFrameBase kf)
		{
			// no-op
		}

		internal override void Join(KeyFrameBase kf, bool isLeft)
		{
			// no-op
		}
		#endregion
	}

	public class KfString : KeyFrameBase
	{
        private string valueY;
        private VString vString;

        [Browsable(false)]
        public override bool HasVisualValue
        {
            get
            {
                // Only a non-null, non-empty string counts as a visual value.
                return !String.IsNullOrEmpty(valueY);
            }
        }
		
		[VCategory("KeyFrame")]
		[Visual(VisualFlag.Hierarchy | VisualFlag.OutSocket | VisualFlag.Track)]
        [DefaultValue("")]
        [TextEditor(VTextType.PlainMultiLine, true)]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        public string Value
		{
			get
			{
				return this.valueY;
			}

			set
			{
				// Strings compare by content, so assigning an equal string raises no events.
				if (this.valueY != value)
				{
					this.valueY = value;
                    if (glue != null)
                    {
                        KfString other = (KfString)(glue.leftKF == this ? glue.rightKF : glue.leftKF);
                        other.valueY = value;
						other.Invalidate();
						other.OnValueChanged(valueY);
                    }
					Invalidate();
					this.OnValueChanged(valueY);
                    this.OnAnimationChanged(this);
				}
			}
		}

		public override void SetValue(object value)
		{
			if (value != NOVALUE && value is string)
			{
                this.Value = (string)value;
			}
		}

        public override object GetValue()
        {
            return this.Value;
        }
        
        
        public KfString(double position, string  value)
            : base(position)
        {
			this.valueY = value;
		}

		public KfString(double position, SplineInterpolationMode dummy1, double dummy2, double dummy3)
            : base(position)
        {
			// Starts as an empty string, not null.
			this.valueY = "";
		}

		#region CopyTo
		protected override void CopyTo(KeyFrameBase kf)
		{
			((KfString)kf).valueY = this.valueY;
			base.CopyTo(kf);
		}
		#endregion

		#region Serialize / Deserialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.Write(this.valueY);
		}

		/// <summary>
		/// Reads the value after the base data, matching the write order in Serialize.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			this.valueY = deserializer.ReadString();
		}
		#endregion


        #region Setup
		internal override void Setup(int index, int kfCount, KeyFrameCollection kfc, KeyFrameBase prevKF, KeyFrameBase nextKF)
        {
			if (kfc != null)
			{
				this.vString = (VString)((PropertyChannel)kfc.Channel).VProperty;
			}
            base.Setup(index, kfCount, kfc, prevKF, nextKF);
        }
        #endregion


		#region Animate
		public override object Animate(object sender, double position, AnimateMode mode, StateConnection scrubConnection)
		{
            this.vString.Value = this.valueY;
            return this.valueY;
		}
		#endregion

        #region GetValueAt
		public override object GetValueAt(double position)
		{
			return this.valueY;
		}
		#endregion

		#region GetDoubleValue
		public override double GetDoubleValue()
		{
			return 0.0;
		}
		#endregion

		#region Split / Join
		internal override void Split(KeyFrameBase kf)
		{
			// no-op
		}

		internal override void Join(KeyFrameBase kf, bool isLeft)
		{
			// no-op
		}
		#endregion
	}


	public class KfEnum32 : KeyFrameBase
	{
		private int valueY;
		private VInt32 vInt;

		[Browsable(false)]
		public override bool HasVisualValue
		{
			get
			{
				return true;
			}
		}

		[VCategory("KeyFrame")]
		[Visual(VisualFlag.Hierarchy | VisualFlag.OutSocket | VisualFlag.Track)]
		[DefaultValue(0)]
		[TextEditor(VTextType.PlainMultiLine, true)]
		public int Value
		{
			get
			{
				return this.valueY;
			}

			set
			{
				if (this.valueY != value)
				{
					this.valueY = value;
					if (glue != null)
					{
						KfEnum32 other = (KfEnum32)(glue.leftKF == this ? glue.rightKF : glue.leftKF);
						other.valueY = value;
						other.Invalidate();
						other.OnValueChanged(valueY);
					}
					Invalidate();
					this.OnValueChanged(valueY);
					this.OnAnimationChanged(this);
				}
			}
		}

		public override void SetValue(object value)
		{
			// Null and NOVALUE are ignored.
			if (value != null && value != NOVALUE)
			{
				// Accepts a boxed int or any boxed enum. Unboxing to int succeeds for an enum
				// whose underlying type is int; for other underlying types the cast throws
				// InvalidCastException. The empty catch swallows that, and any exception from the
				// setter's change events, leaving the value unchanged.
				if (value is int || value.GetType().IsEnum)
				{			
					try
					{
						this.Value = (int)value;
					}
					catch (Exception)
					{
					}
				}
			}
		}

		public override object GetValue()
		{
			return this.Value;
		}


		public KfEnum32(double position, int value)
			: base(position)
		{
			this.valueY = value;
		}

		public KfEnum32(double position, SplineInterpolationMode dummy1, double dummy2, double dummy3)
			: base(position)
		{
			// Starts at 0, ignoring the mode and handle arguments.
			this.valueY = 0;
		}

		#region CopyTo
		protected override void CopyTo(KeyFrameBase kf)
		{
			((KfEnum32)kf).valueY = this.valueY;
			base.CopyTo(kf);
		}
		#endregion

		#region Serialize / Deserialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.Write(this.valueY);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			this.valueY = deserializer.ReadInt32();
		}
		#endregion


		#region Setup
		internal override void Setup(int index, int kfCount, KeyFrameCollection kfc, KeyFrameBase prevKF, KeyFrameBase nextKF)
		{
			if (kfc != null)
			{
				this.vInt = (VInt32)((PropertyChannel)kfc.Channel).VProperty;
			}
			base.Setup(index, kfCount, kfc, prevKF, nextKF);
		}
		#endregion


		#region Animate
		public override object Animate(object sender, double position, AnimateMode mode, StateConnection scrubConnection)
		{
			// The integer goes straight into the cached VInt32 property; there is no interpolation
			// between key frames.
			this.vInt.Value = this.valueY;
			return this.valueY;
		}
		#endregion

		#region GetValueAt
		public override object GetValueAt(double position)
		{
			return this.valueY;
		}
		#endregion

		#region GetDoubleValue
		public override double GetDoubleValue()
		{
			return 0.0;
		}
		#endregion

		#region Split / Join
		internal override void Split(KeyFrameBase kf)
		{
			// no-op
		}

		internal override void Join(KeyFrameBase kf, bool isLeft)
		{
			// no-op
		}
		#endregion
	}
}
