using System;
using System.Collections;
using System.ComponentModel;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation {
	#region StateMark
	/// <summary><see cref="StateMark"/>'s manage <see cref="Glue"/> in the various 
	/// <see cref="Channel{T}"/>'s. They also conect a <see cref="Slice"/> and a 
	/// <see cref="State"/> together, and are 
	/// <see cref="K@Animation.StateMark.Position">position</see> in the Slice.</summary>
    /// <remarks>
	/// These are often (e.g. in originally shipped animations) called 'Keyframes', mainly
	/// due to the fact, that 'almost everyone' calls the time- or <see cref="ValueKeyFrame{T}"/> keyframes.
	/// Since the <see cref="ValueKeyFrame{T}"/> can be created from the <see cref="Machine"/>, and 
	/// <see cref="StateMark"/>'s only from within the Designer, the name 'StateMark' was chosen.
	/// </remarks>
	/// <seealso cref="Zalrafen.Kernel.K@Animation.Channel{T}"/>
	/// <seealso cref="Zalrafen.Kernel.K@Animation.Glue"/>
	/// <seealso cref="Zalrafen.Kernel.K@Animation.Slice"/>
	/// <seealso cref="K@Animation.State"/>
	[Localizable(false)]
    [JuicyObject(typeof(StateMark),"Animation" ,"State Marks")]
    public sealed class StateMark : IDisposableEx, IComparable, IVSerializable, System.Runtime.Serialization.IDeserializationCallback
	{
		private State	state;
		private Slice	slice;
		private double	position;
		private object	designTag;
		private bool	isDisposed;
		private TimeMark timemarkLeft;
		private TimeMark timemarkRight;

		private Hashtable glues = new Hashtable();
		internal StateMark( State state, Slice slice, double position ) 
		{
			if (state == null) 
			{
				throw new AnimationException ("missing State");
			}
			if (slice == null) 
			{
				throw new AnimationException ("missing State");
			}

			this.state = state;
			this.slice = slice;
			this.position = position;

			HookEvents();

			this.slice.UpdateAutoName();
		}

		private void HookEvents() 
		{
			slice.Disposed += new EventHandler(slice_Disposed);
		}
		private void UnhookEvents() 
		{
            slice.Disposed -= new EventHandler(slice_Disposed);
		}

		#region serializing

		#region ISerializable Members

		/// <summary>
		/// override <see cref="Zalrafen.Kernel.IO.IVSerializable.Serialize"/>.
		/// </summary>
		/// <param name="serializer">the serializer to write to</param>
		/// <param name="context">the streaming context (not to be used normally)</param>
		public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context) 
		{

			Kernel.CModel.SelectionContext	selContext		= context.Context as Kernel.CModel.SelectionContext;
			// selectionCopy is true only when the context carries a SelectionContext and this
			// slice's animation sits in the selection's container. Only then are channels with
			// needSerialisation false left out.
			bool							selectionCopy	= (selContext != null) && (slice.Animation.Parent == selContext.Selection.Container);

			serializer.WriteVersion(1);

			serializer.Write(state);
			serializer.Write(slice);		
			serializer.Write(position);

			if(selectionCopy)
			{
				// The kept pairs are gathered first so that the count written ahead of them
				// matches the number of pairs that follow.
				ArrayList glueSerStorage = new ArrayList();
				IDictionaryEnumerator i = glues.GetEnumerator();
				while (i.MoveNext()) 
				{
					ChannelBase channel = (ChannelBase) i.Key;
					object glue = i.Value;
					if(!channel.needSerialisation)
					{
						continue;
					}
					glueSerStorage.Add(new object[] { channel, glue } );
				}

				// Deserialize relies on this layout: a count, then that many channel/glue pairs.
				serializer.Write(glueSerStorage.Count);
				for(int j = 0; j < glueSerStorage.Count; ++j)
				{
					object[]			toSer = (object[])glueSerStorage[j];
					serializer.Write(toSer[0]);
					serializer.Write(toSer[1]);
				}
			}
			else
			{
				serializer.Write(glues.Count);
				IDictionaryEnumerator	i2 = glues.GetEnumerator();
				while (i2.MoveNext()) 
				{
					serializer.Write(i2.Key);
					serializer.Write(i2.Value);
				}
			}


		}

		object[] deserGlues;
		/// <summary>
		/// override <see cref="Zalrafen.Kernel.IO.IVSerializable.Deserialize"/>.
		/// </summary>
		/// <param name="deserializer">the deserializer to read from</param>
		/// <param name="context">the streaming context (not to be used normally)</param>
		public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context) 
		{	
			deserializer.ReadVersion(1);

			state			= (State) deserializer.ReadObject();
			slice			= (Slice) deserializer.ReadObject();
			position		=  deserializer.ReadDouble();

			int glueCount = deserializer.ReadInt32();
			// Pairs are stored flat, with the channel at even indexes and the glue at odd ones.
			// For example, 3 glues give 6 slots: channels at 0, 2 and 4, glues at 1, 3 and 5.
			deserGlues = new object[glueCount*2];

			// ChannelBase and Glue alternate
			for (int i=0; i<glueCount*2; i++) 
			{
				deserGlues[i]				= deserializer.ReadObject();
			}
		}

		/// <summary>
		/// Occurs when deserialization is finished.
		/// </summary>
		/// <param name="sender">The object that initiated the callback. The functionality for this parameter is not currently implemented.</param>
		public void OnDeserialization(Object sender) {

			// Deserialize wires no events. The slice and channel handlers are attached only here,
			// once deserialization has finished.
			HookEvents();

			// Hashtable.Add throws if the same channel appears twice in the stream.
			glues = new Hashtable ();

			int i = 0;
			while (i < deserGlues.Length) 
			{
				ChannelBase	channel			= (ChannelBase) deserGlues[i++];
				Glue		glue			= (Glue) deserGlues[i++];
				glues.Add(channel, glue);
				channel.Disposed			+= new EventHandler(channel_Disposed);
			}

			// The staging array is only needed until the glue table is rebuilt.
			deserGlues = null;
		}
		
		#endregion
		#endregion

		#region TimeMarks & Jump-Modes

        /// <summary>
        /// A left <see cref="TimeMark"/> from this StateMark
        /// The <see cref="TimeMark"/> specifies where to jump to in the <see cref="Zalrafen.Kernel.Animation.Slice">Slice</see> of this StateMark 
        /// so that the <see cref="Zalrafen.Kernel.Animation.Time">Time</see> of the <see cref="Zalrafen.Kernel.Animation.Slice">Slice</see> 
        /// runs in a specific way before/past this StateMarks <see cref="Position">Position</see>.
        /// </summary>
        /// <see cref="TimeMark"/>
		[Browsable(false)]
		public TimeMark TimeMarkLeft 
		{
			get { return timemarkLeft; }
			internal set { timemarkLeft = value; }
		}
        /// <summary>
        /// A right <see cref="TimeMark"/> from this StateMark 
        /// The <see cref="TimeMark"/> specifies where to jump to in the <see cref="Zalrafen.Kernel.Animation.Slice">Slice</see> of this StateMark 
        /// so that the <see cref="Zalrafen.Kernel.Animation.Time">Time</see> of the <see cref="Zalrafen.Kernel.Animation.Slice">Slice</see> 
        /// runs in a specific way before/past this StateMarks <see cref="Position">Position</see>.
        /// </summary>
        /// <see cref="TimeMark"/>
		[Browsable(false)]
		public TimeMark TimeMarkRight 
		{
			get { return timemarkRight; }
			internal set { timemarkRight = value; }
		}

		#endregion

		/// <summary>
		/// Gets an <see cref="ArrayList"/> of all <see cref="Glue"/>s in this StateMark.
		/// </summary>
		/// <returns>A new <see cref="ArrayList"/> with all <see cref="Glue"/>s.</returns>
		public ArrayList GetGlues() 
		{
			return new ArrayList (glues.Values);
		}

		/// <summary>
		/// Provides access to a <see cref="Glue"/> by <see cref="Channel{T}"/>
		/// </summary>
		/// <returns>The <see cref="Glue"/> for the <paramref name="channel"/> in this StateMark or null. </returns>
		public Glue this[ChannelBase channel] 
		{
			get { return glues[channel] as Glue; }
		}

		/// <summary>
		/// Gets the <see cref="State"/> that belongs to this StateMark.
		/// </summary>
		[Browsable(false)]
		public State State 
		{
			get { return state; }
		}

		/// <summary>
		/// Gets the <see cref="Slice"/> that contains this StateMark.
		/// </summary>
		[Browsable(false)]
		public Slice Slice 
		{
			get { return slice; }
		}

		/// <summary>
		/// Sets the <see cref="Slice"/> that contains this StateMark.
		/// </summary>
		/// <param name="slice">The new Slice</param>
		/// <param name="newPosition">The new position, if not null.</param>
		public void SetSlice(Slice slice, double? newPosition) 
		{

			// The handler must leave the old slice first, or disposing that slice would still
			// dispose this mark. Removing a new EventHandler works because delegates with the same
			// target and method compare equal.
			UnhookEvents();
			this.slice = slice;
			HookEvents();

			if (newPosition != null) 
			{
				// A negative position is clamped to 0. Unlike the Position setter, this value is
				// not rounded, and the glues are not consulted.
				position = System.Math.Max(0,  newPosition.Value);
			}

			// Only the new slice refreshes its auto name here.
			this.slice.UpdateAutoName();
		}

		/// <summary>
		/// Gets or sets the Position of the StateMark on the <see cref="Slice"/>.
		/// Position is in seconds relative to the Start of the <see cref="Slice"/>, 
		/// so it must be in the range 0..<see cref="Zalrafen.Kernel.Animation.Slice.Duration">Slice.Duration</see>
		/// of its Slice. Negative values are clamped to 0.
		/// </summary>
		[Browsable(false)]
		public double Position 
		{
			get { return position; }
			set 
			{
				// Rounding to 5 decimals happens before the comparison. For example, 1.234567
				// becomes 1.23457, and a value that rounds to the current position changes
				// nothing.
				value = System.Math.Round(value, 5);
				if (value < 0) 
				{
					value = 0;
				}
				if (position != value) 
				{
					OnChangePosition( value );
				}
			}
		}

		/// <summary>
		/// Moves the mark to a new position if all glues accept it.
		/// </summary>
		/// <param name="newPosition"></param>
		/// <returns></returns>
		private bool OnChangePosition(double newPosition)
		{
			// Remember the old position...
			double oldpos = this.position;
			
			// Two passes: every glue must accept the new position before any glue is told about
			// it. One refusal leaves the position and all glues unchanged and returns false.
			foreach (ChannelBase ch in slice.Animation.Channels) 
			{
				
				// check with glue
				Glue g = (Glue) glues[ch];
				if (g != null) 
				{
					if (!g.TestNewMarkerPosition (newPosition))
					{
						return false;
					}
				}
			}

			// The field is set before MarkerPositionChanged so the glues see the new position,
			// while the old one is passed as the argument.
			this.position = newPosition;

			foreach (ChannelBase ch in slice.Animation.Channels) 
			{
				// update glue
				Glue g = (Glue) glues[ch];
				if (g != null) 
				{
					g.MarkerPositionChanged (oldpos);
				}
			}

			if (this.PositionChanged != null)
				this.PositionChanged(this,null);

			return true;
		}

		/// <summary>
		/// Occurs when <see cref="Position"/> changes.
		/// </summary>
		public event EventHandler PositionChanged;

		/// <summary>
		/// Gets or sets a custom designer tag. Typically used by the designer to keep track of 
		/// design-time classes for design-time controls.
		/// </summary>
		[Browsable(false)]
		public object DesignTag
		{
			get { return designTag; }
			set { designTag = value;}
		}

		/// <summary>
		/// returns 'true' if the <see cref="State"/> of this StateMark has set <see cref="K@Animation.State.IsSoftState"/> to true.
		/// </summary>
		[Browsable(false)]
		public bool IsSoftState 
		{
			get { return state.IsSoftState; }
		}

		#region destructor & IDisposable implementation

		/// <summary>
		/// Finalizes the StateMark.
		/// </summary>
		~StateMark () 
		{
			Dispose (false);
		}

        /// <summary>
        /// Gets a <see cref="bool"/> indicating if this StateMark is disposed.
        /// </summary>
        [Browsable(false)]
        public bool IsDisposed
        {
			get { return isDisposed; }
		}

		/// <summary>
		/// Occurs wehn this StateMark is disposed.
		/// </summary>
		public event EventHandler Disposed;

		/// <summary>
		/// Disposes all <see cref="Glue"/>s in this StateMark and
		/// disposes any <see cref="ValueKeyFrame{T}"/>s that are glued to this StateMark.
		/// </summary>
		public void Dispose() 
		{
			Dispose (true);
			System.GC.SuppressFinalize(this);
		}
		private void Dispose (bool disposing) 
		{
			if (disposing) 
			{
				// isDisposed is set first, so a repeated or re-entrant call does nothing. The
				// finalizer path (disposing false) touches nothing.
				if (!isDisposed) 
				{
					isDisposed = true;

					UnhookEvents();
					IDictionaryEnumerator i = glues.GetEnumerator();
					while (i.MoveNext()) 
					{
						ChannelBase channel = (ChannelBase) i.Key;
						// The channel handler is removed before the glue is disposed, so a later
						// channel disposal no longer reaches this mark.
						channel.Disposed -= new EventHandler(channel_Disposed);
						((Glue)i.Value).Dispose();
					}
					// Clearing happens after the loop because the table is still being enumerated
					// inside it.
					glues.Clear();

					if (Disposed != null)
						Disposed (this, EventArgs.Empty);
				}
			}
		}

		#endregion

		#region Slice Code
		/// <summary>
		/// A mark never outlives its slice.
		/// </summary>
		private void slice_Disposed(object sender, EventArgs e) 
		{
			this.Dispose();
		}


		#region IComparable Members

		/// <summary>
		/// Compares two StateMarks based on their <see cref="Position"/> values.
		/// </summary>
		public int CompareTo(object obj) 
		{
			if (obj is StateMark) 
			{
				// Marks are ordered only by position. Equal positions compare as 0, whatever their
				// states.
				return position.CompareTo(((StateMark)obj).position);
			} 
			else 
			{
				throw new ArgumentException("object is not a StateMark");
			}
		}

		#endregion

		#endregion

		#region State Code
		/// <summary>
		/// Returns a human readable version of the state. (Used by the Designer)
		/// </summary>
		public override string ToString() 
		{
			return string.Format("{0} {1}", SR.ANIM_StateMark, state);
		}
		#endregion

		#region StateMark Code

		/// <summary>
		/// Glues a keyframe of the <paramref name="channel"/> that lies within <paramref name="tolerance"/>
		/// of this StateMark's position, or creates a new one at the position.
		/// </summary>
		/// <param name="channel"><see cref="Channel{T}"/> to glue.</param>
		/// <param name="tolerance">Search range around the position.</param>
		/// <param name="takeValueFromState">If true the value from the <see cref="State"/> will be applied to the glued keyframe.</param>
		internal void AutoGlue(ChannelBase channel, double tolerance, bool takeValueFromState)
		{
			// Event channels and soft states never get glued keyframes. Neither does a channel
			// that has no collection in this slice.
			if (channel is EventChannel)
				return;

			if (state.IsSoftState)
				return;

			KeyFrameCollection collection = slice.GetKeyFrameCollection(channel);
			if (collection == null)
				return;

			// The search window is position ± tolerance. For example, position 2.0 with tolerance
			// 0.1 searches 1.9 to 2.1.
			KeyFrameBase kf = collection.SearchKeyFrame(position - tolerance, position, position + tolerance);
			// A keyframe that is already glued is never reused. If it sits exactly on this
			// position the call fails. Otherwise a new keyframe is created beside it.
			if (kf != null && kf.IsGlued)
			{
				if (kf.Position == position)
					throw new AnimationException("glued controlpoint allready exists at this position");
				kf = null;
			}

			// An unglued keyframe found in range is moved onto the mark's position before it is
			// glued.
			if (kf == null)
				kf = collection.CreateKeyFrame(position);
			else
				kf.Position = position;

			AddGlue(kf, takeValueFromState);
		}

		/// <summary>
		/// Adds a glue (without taking any values or creating <see cref="ValueKeyFrame{T}">ValueKeyFrames</see>.
		/// <para>**INTERNAL** used by the serialisation</para>
		/// </summary>
		/// <param name="channel"><see cref="Channel{T}"/> for which a glue shall be added.</param>
        /// <param name="glue"><see cref="Glue"/> to add.</param>
		internal void AddGlueInternal (ChannelBase channel, Glue glue) 
		{
			// This replaces any existing glue for the channel without disposing it. It also does
			// not call kf.SetGlue or sync values.
			glues[channel] = glue;
			channel.Disposed += new EventHandler(channel_Disposed);
		}

		/// <summary>
		/// Adds a new <see cref="Glue"/> to the <see cref="StateMark"/> and synchronizes its value
		/// with the <see cref="State"/> unless the State is a soft state.
		/// </summary>
		/// <param name="kf">The <see cref="ValueKeyFrame{T}">ValueKeyFrames</see> that shall be glued to this <see cref="StateMark"/>.</param>
		/// <param name="takeValueFromState">If <pararef name="true" /> the value form the <see cref="State"/> will be applied to the glued controlPoint.</param>
		public void AddGlue (KeyFrameBase kf, bool takeValueFromState) 
		{
			if (kf == null) 
			{
				throw new ArgumentNullException ("kf", "ControlPoint");
			}

			if (kf.Collection.Slice != this.Slice) 
			{
				throw new ArgumentException ("ControlPoint", "slice mismatch");
			}

			ChannelBase channel = kf.Collection.Channel;
			// Only one glue is allowed per channel. A second keyframe of the same channel is
			// ignored and stays unglued.
			if (glues.ContainsKey(channel)) 
			{
				return;
			}

			if (channel is EventChannel)
				return;

			// All rejections happen before the keyframe is linked, so a rejected call leaves no
			// partial glue behind.
			Glue newGlue = new Glue(this, kf);
			kf.SetGlue(newGlue);

			glues[channel] = newGlue;

			channel.Disposed += new EventHandler(channel_Disposed);

			// A soft state still receives the glue, but no values are exchanged.
			if (!state.IsSoftState) 
			{
				// With takeValueFromState, the state's stored value wins and is pushed to the
				// keyframe.
				if (takeValueFromState && state.Values.HasValue (channel)) 
				{
					SynchronizeValue(channel, state.Values[channel]);
				} 
				else 
				{
					// A state without a value for this channel adopts the keyframe's value, so the
					// state and the keyframe end up equal.
					if (!state.Values.HasValue(channel))
						state.Values[channel] = kf.GetValue();
					SynchronizeValue (channel, kf.GetValue());
				}
			}
		}

		private void kf_ValueChanged(KeyFrameBase kf, object value) 
		{
			if (!state.IsSoftState) 
			{
				object collectionValue = state.Values[kf.Collection.Channel];
					
				if(collectionValue != value)
				{
					state.Values[kf.Collection.Channel] = value;
				}
			}
		}


		internal void SynchronizeValue(ChannelBase channel, object value) 
		{
			Glue g = (Glue)glues[channel];
			if (g!=null) 
			{
				g.SetValue (value);
			}
		}

		private void channel_Disposed(object sender, EventArgs e) 
		{
			ChannelBase channel = (ChannelBase) sender;
			// The glue is read before removal so it can still be disposed. For a channel with no
			// glue, Remove does nothing.
			Glue g = (Glue) glues[channel];
			glues.Remove(channel);
			channel.Disposed -= new EventHandler(channel_Disposed);
			if (g != null)
				g.Dispose();
		}
		#endregion
		
		#region JumpModes

		/// <summary>
		/// Passes an animation change on to the <see cref="State"/> of this StateMark.
		/// </summary>
		/// <param name="parameter">The change parameter.</param>
		internal void OnAnimationChanged(object parameter)
		{
			// Hand this up to the state
			if(this.state != null)
			{
				this.state.OnAnimationChanged( parameter );
			}
		}


		#endregion

	}
	#endregion
}
