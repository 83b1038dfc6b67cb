/*
 * Keeps a position on a slice's time line and ties its lifetime to that slice. The constructor and
 * SetSlice subscribe to the slice's Disposed event, so disposing the slice disposes this mark,
 * which unhooks and raises its own Disposed. Deserialization restores the fields without
 * subscribing, and OnDeserialization adds the subscription afterwards. Marks sort by position
 * alone.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.ComponentModel.Design;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;


namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// A mark on the slice time line
	/// </summary>
	[JuicyObject(typeof(TimeMark), "Animation", "Time Marks")]
    public sealed class TimeMark : IDisposableEx, IComparable, IVSerializable, IDeserializationCallback
    {
        private Slice      slice;
        private double		 position;
        private object		 designTag;
		
        [Browsable(false)]
        public Slice Slice
        {
            get { return slice; }
        }
  
        /// <summary>
        /// Unhooks before swapping, so the old slice's disposal no longer disposes this mark. A
        /// null newPosition keeps the current position. A given value is clamped at zero but not
        /// rounded, and raises no PositionChanged.
        /// </summary>
        public void SetSlice(Slice slice, double? newPosition)
        {
            UnhookEvents();
            this.slice = slice;
            if (newPosition.HasValue)
                position = Math.Max(0, newPosition.Value);
            HookEvents();
        }

		
		[Browsable(false)]
		public double Position
		{
			get { return position;  }
			set
			{
				// Rounding comes before the equality test, so values differing only past the fifth
				// decimal raise no event. For example, 1.234567 is stored as 1.23457 and -0.3 as
				// 0.
				value = Math.Round(value, 5);
				if (value < 0) value = 0;
				if (position != value)
				{
					position = value;
					if (PositionChanged != null) PositionChanged(this, EventArgs.Empty);
				}
			}
		}
		public event EventHandler PositionChanged;

        [Browsable(false)]
        public object DesignTag
        {
            get { return designTag;  }
            set { designTag = value; }
        }

        /// <summary>
        /// The position is stored as given, without the setter's rounding or clamping.
        /// </summary>
        public TimeMark(Slice slice, double position)
        {
            if (slice == null) throw new AnimationException("missing slice");
            this.slice = slice;
            this.position = position;
            HookEvents();
        }

        void HookEvents()
        {
            this.slice.Disposed += new EventHandler(slice_Disposed);
        }

        void UnhookEvents()
        {
            this.slice.Disposed -= new EventHandler(slice_Disposed);
        }
//
// Serialization
//
        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write(slice);
            serializer.Write(position);
        }

        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            // Only the fields are set here; the Disposed handler is attached later in
            // OnDeserialization.
            deserializer.ReadVersion(1);
            slice = (Slice)deserializer.ReadObject();
            position = deserializer.ReadDouble();
        }

        public void OnDeserialization(object sender)
        {
            HookEvents();
        }
       
		[Browsable(false)]
        public bool IsDisposed
        {
            get { return isDisposed; }
        }

        bool isDisposed;

        ~TimeMark()
        {
            Dispose(false);
        }

        public event EventHandler Disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only Dispose() does any work, because the finalizer passes false. isDisposed is set
        /// before unhooking, so repeated calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && !isDisposed)
            {
                isDisposed = true;

                UnhookEvents();

                if (Disposed != null)
                    Disposed(this, EventArgs.Empty);
            }
        }

        private void slice_Disposed(object sender, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Only positions are compared, so marks on different slices can compare equal.
        /// </summary>
        public int CompareTo(object obj)
        {
			if (obj is TimeMark)
            	return this.position.CompareTo((obj as TimeMark).position);
			else 
				throw new ArgumentException("object is not a TimeMark");
        }

        public override string ToString()
        {
            return String.Format(global::SR.ANIM_TimeMark);
        }
    }
}
