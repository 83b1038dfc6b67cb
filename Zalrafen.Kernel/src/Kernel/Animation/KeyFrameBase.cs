using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using System.Drawing.Design;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// Base class for all KeyFrames
	/// </summary>
	/// <example>
	/// <para>Worked example article <conceptualLink target="d4afce90-a8cf-4dfb-a959-f2b9c7c7f9a5">vSet and Keyframes</conceptualLink></para>
	/// </example>
	[Serializable]
	public abstract class KeyFrameBase : IVSerializable , IDisposable
	{
		#region Data Members

		public static readonly object NOVALUE = new object();

		protected double position;
		protected Glue glue;
		protected bool isDisposed = false;
		object designTag = null;
		protected int index = -1;
		protected KeyFrameCollection kfc = null;
		protected KeyFrameFlags flags = 0;

		/// <summary>
		/// These are set only by Setup, and FallInPeriod uses them to find its limits.
		/// </summary>
		internal KeyFrameBase prevKF = null;
		internal KeyFrameBase nextKF = null;

		#endregion

		#region Abstract Functions

		internal abstract void Split(KeyFrameBase kf);

		internal abstract void Join(KeyFrameBase kf, bool isLeft);

		public abstract void SetValue(object value);

		public abstract object GetValue();

		public abstract double GetDoubleValue();

		public abstract object Animate(object sender, double position, AnimateMode mode, StateConnection scrubConnection);

		/// <summary>
		/// Gets the value at the given position, without setting it as the current value.
		/// </summary>
		/// <param name="position">The position.</param>
		/// <returns>The value at that position.</returns>
		public abstract object GetValueAt(double position);

		/// <summary>
		/// Gets a value indicating whether this keyframe has a visual value
		/// </summary>
		[Browsable(false)]
		public abstract bool HasVisualValue { get; }

		#endregion

		public override string ToString()
		{
			return SR.ANIM_KeyFrame;
		}

		internal void OnAnimationChanged(object parameter)
		{
			if (kfc != null) kfc.OnAnimationChanged(parameter);
		}


		/// <summary>
		/// Called right after a new keyframe for the parameter has been added. Can be used to further adjust the value, which may be useful when sub-properties need to be aliagned together, like the X/Y/Z of the GCam or the RGB of a Color
		/// </summary>
		/// <param name="value">The value to be set for the newly added Keyframe</param>
		/// <returns>The new value to be set for the keyframe</returns>
		public virtual object AdjustValueForNewKeyframe(object value)
		{
			return value;
		}


		/// <summary>
		/// Reserved for designer usage
		/// </summary>
		[Browsable(false)]
		public object DesignTag
		{
			get { return designTag; }
			set
			{
				designTag = value;
			}
		}

		/// <summary>
		/// Gets the <see cref="KeyFrameCollection"/> this keyframe is owned by.
		/// </summary>
		[Browsable(false)]
		public KeyFrameCollection Collection { get { return kfc; } }

		/// <summary>
		/// Gets the <see cref="Glue"/> of this keyframe.
		/// </summary>
		[Browsable(false)]
		public Glue Glue { get { return glue; } }

		/// <summary>
		/// Gets a value indicating whether this keyframes belongs to a glue.
		/// </summary>
		[Browsable(false)]
		public bool IsGlued { get { return glue != null; } }

		internal virtual void SetGlue(Glue glue)
		{
			this.glue = glue;
			// Only the glue bits are replaced, so First and Last stay as Setup left them.
			if (this.glue != null)
				flags = (flags & ~KeyFrameFlags.GlueMask) | this.glue.GetKeyFrameFlags(this);
			else
				flags &= ~KeyFrameFlags.GlueMask;
		}

		/// <summary>
		/// Gets various flags for this keyframe. 
		/// </summary>
		[Browsable(false)]
		public KeyFrameFlags Flags
		{
			get { return flags; }
		}

		/// <summary>
		/// Gets a value indicating whether this is the first keyframe in the <see cref="KeyFrameCollection"/>.
		/// </summary>
		[Browsable(false)]
		public bool IsFirst { get { return (flags & KeyFrameFlags.First) == KeyFrameFlags.First; } }

		/// <summary>
		/// Gets a value indicating whether this is the last keyframe in the <see cref="KeyFrameCollection"/>.
		/// </summary>
		[Browsable(false)]
		public bool IsLast { get { return (flags & KeyFrameFlags.Last) == KeyFrameFlags.Last; } }

		/// <summary>
		/// Gets a value indicating whether this keyframes is not glued and a single keyframe in the <see cref="KeyFrameCollection"/>.
		/// </summary>
		[Browsable(false)]
		public bool IsSingle { get { return (flags & KeyFrameFlags.Single) == KeyFrameFlags.Single; } }

		/// <summary>
		/// Gets a value indicating whether this keyframes is the left part of a glued pair.
		/// </summary>
		[Browsable(false)]
		public bool IsLeftGlue { get { return (flags & KeyFrameFlags.LeftGlue) == KeyFrameFlags.LeftGlue; } }

		/// <summary>
		/// Gets a value indicating whether this keyframes is the right part of a glued pair.
		/// </summary>
		[Browsable(false)]
		public bool IsRightGlue { get { return (flags & KeyFrameFlags.RightGlue) == KeyFrameFlags.RightGlue; } }

		/// <summary>
		/// Gets a value indicating whether this keyframes is a glued keyframe without the an other glued neighbour. 
		/// </summary>
		[Browsable(false)]
		public bool IsSingleGlue { get { return (flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.SingleGlue; } }

		/// <summary>
		/// Gets or sets the position of this keyframe.
		/// </summary>
		[Browsable(false)]
		public double Position
		{
			get { return position; }
			set
			{
				if (isDisposed) throw new ObjectDisposedException(SR.ANIM_KeyFrame);
				// Rounding comes before the glue adjustment and the equality check, so 1.2345649
				// and 1.2345651 both become 1.23456 and count as no change.
				value = Math.Round(value, 5);

				if (glue != null)
					value = glue.PositionChanging(this, value);

				if (position == value) return;

				// A position that would break the order is dropped without an exception. The
				// setter needs a collection set by Setup, because TestPosition reads kfc.
				if (TestPosition(value))
				{
					position = value;
					Invalidate();
					if (glue != null) 
						glue.PositionChanged(this, value);
                    // The collection is told only after the own position and the glue partner have
                    // been updated.
                    kfc.KeyFramePositionChanged(this.index);
				}
			}
		}

        /// <summary>
        /// This skips rounding, glue and order checks. Negative values are clamped, so -2.5 becomes
        /// 0.
        /// </summary>
        internal void SetPositionInternal(double p)
        {
            if (double.IsNaN(p))
            {
                this.position = p;
                return;
            }
            this.position = Math.Max(0, p);
        }

		/// <summary>
		/// Gets or sets the position of the keyframe (float version of <see cref="Position"/> for SCALE_)
		/// </summary>
		[VCategory("KeyFrame")]
		[Visual(VisualFlag.HIDE | VisualFlag.UI_PROPERTY | VisualFlag.READWRITE )]
		public float KeyFramePosition
		{
			// The float cast keeps about 7 significant digits, so reading back can differ from
			// Position.
			get { return (float)this.Position; }
			set { this.Position = (double)value; }
		}

		/// <summary>
		/// Tests if the given keyframe position is valid
		/// </summary>
		/// <param name="position">The position to test for.</param>
		/// <returns>true if the given position would not invalidate the sorting order of keyframes. false otherwise.</returns>
		public bool TestPosition(double position)
		{
			KeyFrameIndexRelation rel;
			int l = kfc.FindIndex(position, out rel);

			// Here FindIndex found a keyframe at exactly this position. Only a glued keyframe may
			// share a position.
			if (rel == KeyFrameIndexRelation.Exact) // Same Index
			{
				if (glue == null) return false; // No glue -> keyframes cannot be at same position

				if ((this.Flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.SingleGlue) 
					return false; // Single glue, cant change pos. to exactly a glue

				return true; // else always OK for Glue.
			}

			// A position after the found keyframe never breaks the order.
			if (rel == KeyFrameIndexRelation.After) // After Keyframe -> always OK
				return true;

			// We are before the current keyframe -> Check details.
			
			if (glue != null)
			{
				if ((this.Flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.SingleGlue &&
					(l - 1 >= 0) && (kfc[l - 1].flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.LeftGlue)
					// Single Glue and glues with Left Single Kf -> Deny
					return false;

				return true; // else always OK for Glue.
			}

			if (l == 0) return true; // Before the first keyframe -> OK

			// An unglued keyframe may not move directly before a keyframe whose glue bits are
			// RightGlue alone.
			if ((kfc[l].flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.RightGlue)
				// Single keyframe that is glued with the next -> deny
				return false;

			return true;
		}

		/// <summary>
		/// Tests if the given two keyframe positions, glued together, are valid
		/// </summary>
		/// <param name="positionLeft">The position of the left keyframe.</param>
		/// <param name="positionRight">The position of the right keyframe.</param>
		/// <param name="moveLeft">if set to <c>true</c> left keyframe is [being] manipulated. Right manipulation otherwise.</param>
		/// <returns>
		/// 	<c>true</c> if the given positions would not invalidate the sorting order of keyframes. 
		/// 	<c>false</c> otherwise.
		/// </returns>
		public bool TestPositionGlue(double positionLeft, double positionRight, bool moveLeft)
		{
			// Both ends are located separately. Each accepted case below names the index distance
			// the pair must keep for the side being moved.
			KeyFrameIndexRelation relLeft, relRight;
			int leftIndex = kfc.FindIndex(positionLeft, out relLeft);
			int rightIndex = kfc.FindIndex(positionRight, out relRight);

			// Both are before and neighbour -> OK
			if (relLeft == KeyFrameIndexRelation.Before && relRight == KeyFrameIndexRelation.Before &&
				leftIndex + 1 == rightIndex)
				return true;

			// Left before, right after, same index -> OK (when inserting)
			if (relLeft == KeyFrameIndexRelation.Before && relRight == KeyFrameIndexRelation.After && leftIndex == rightIndex)
				return true;

			// OK if the left on index 0 and left of right
			if ( moveLeft && relLeft == KeyFrameIndexRelation.Before && relRight == KeyFrameIndexRelation.Exact 
				&& leftIndex +1 == rightIndex)
				return true;

			// ok if right is behind one kf from left
			if ( !moveLeft && relLeft == KeyFrameIndexRelation.Exact && relRight == KeyFrameIndexRelation.Before &&
				leftIndex + 2 == rightIndex)
				return true;

			// ok if right after left OR border kf
			if ( !moveLeft && relLeft == KeyFrameIndexRelation.Exact && relRight == KeyFrameIndexRelation.After &&
				leftIndex + 1 == rightIndex)
				return true;

			return false;
		}

		/// <summary>
		/// Gets the index of this keyframe in the <see cref="KeyFrameCollection"/>.
		/// </summary>
		[Browsable(false)]
		public int Index
		{
			get { return index; }
		}

		/// <summary>
		/// Gets a value indicating whether this keyframe is in a valid state.
		/// </summary>
		[Browsable(false)]
		public virtual bool Valid
		{
			get { return true; }
		}

		protected void OnValueChanged(object value)
		{
			if (glue != null) glue.SetValue(value);
		}

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="KeyFrameBase"/> class.
		/// </summary>
		/// <param name="position">The position of this new keyframe.</param>
		protected KeyFrameBase(double position)
		{
			// Only negatives are clamped; NaN passes through, since NaN < 0 is false.
			if (position < 0) position = 0;
			this.position = position;
		}

		#endregion

		#region ICloneable Members

		/// <summary>
		/// Clones this keyframe.
		/// </summary>
		/// <returns>A copy of this keyframe that may be added to an other parameter or collection.</returns>
		public KeyFrameBase Clone()
		{
			// The copy is made without running any constructor or field initializer, so index
			// starts at 0 rather than -1, isDisposed is false, and kfc, glue and flags are empty
			// until Setup. Only what CopyTo writes carries over.
			KeyFrameBase kf = (KeyFrameBase)FormatterServices.GetSafeUninitializedObject(this.GetType());
			CopyTo(kf);
			return kf;
		}

		protected virtual void CopyTo(KeyFrameBase kf)
		{
			kf.position = position;
		}
		#endregion

		#region Serialization
		void IVSerializable.Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
			Serialize(serializer, context);
		}

		protected virtual void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
			// The version byte and the field order, position then glue, must match Deserialize.
			serializer.WriteVersion(1);
			serializer.Write(position);
			serializer.Write(glue);
		}

		void IVSerializable.Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			Deserialize(deserializer, context);
		}

		protected virtual void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			position = deserializer.ReadDouble();
			if (double.IsNaN(position)) position = 500;
			// The glue is read here, but its flags are only applied in Setup or SetGlue.
			glue = (Glue)deserializer.ReadObject();
		}
		#endregion

		#region Setup Functions

		internal virtual void Setup(int index, int kfCount, KeyFrameCollection kfc, KeyFrameBase prevKF, KeyFrameBase nextKF)
		{
			if (isDisposed) throw new ObjectDisposedException(SR.ANIM_KeyFrame);
			this.index = index;
			this.kfc = kfc;

			// Setup rebuilds all flags: bit 1 for index 0 and bit 2 for the last index. With
			// kfCount 1 and index 0 the result is 3, so a lone keyframe is both. Glue bits are
			// then added back from the glue.
			flags = (KeyFrameFlags)(((index == 0) ? 1 : 0) | ((index == (kfCount - 1)) ? 2 : 0));

			if (glue != null) flags |= glue.GetKeyFrameFlags(this);

			this.prevKF = prevKF;
			this.nextKF = nextKF;
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Invalidates this keyframe. 
		/// </summary>
		/// <remarks>
		/// This will lead to a reload of the animation output for next access on the animation.
		/// </remarks>
		public virtual void Invalidate()
		{
			// After disposal the collection is no longer invalidated.
			if (isDisposed) return;
			if (kfc != null) kfc.Invalidate();
		}

		public void InvalidateForced()
		{
			Validate();
			Invalidate();
		}

		public virtual void Validate()
		{
		}

		/// <summary>
		/// Disposes this keyframe and removes it from its collection.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Take yourself off the Finalization queue 
			// to prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the first call with disposing true marks the keyframe and tells the collection.
		/// Later calls, and any call with false, do nothing.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called. 
			if (disposing && !isDisposed)
			{
				isDisposed = true;
				if (kfc != null) kfc.KeyFrameDisposed(index);
			} 
		} 
		#endregion

		/// <summary>
		/// Compares the position of this keyframe with a given and returns:
		/// -1 = The position is before this keyframe
		/// 0  = The position is at this keyframe
		/// 1  = The position is after this keyframe
		/// </summary>
		/// <param name="position">The position.</param>
		/// <returns></returns>
		public int FallInPeriod(double position)
		{
			// With keyframes at 1 and 3, a call on the first gives 0 for 2, +1 for 3 and 0 for
			// 0.5. The result is -1 only when a previous keyframe exists, and +1 only when a next
			// one exists.
			double mypos = this.Position;
			if (position >= mypos)
			{
				// After my position
				if (nextKF != null && !(position < nextKF.Position)) return +1;
				else return 0; // No next kf or before next
			}
			else
			{
				if (prevKF != null) return -1;
				else return 0;
			}
		}
	}
}
