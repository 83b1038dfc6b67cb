/*
 * Binds a state mark to the key frames of one channel so that they move together. The glue holds
 * either a single key frame sitting on the mark or a left/right pair that brackets it.
 * TestNewMarkerPosition checks a planned mark move, and MarkerPositionChanged then shifts the
 * glued key frames by the same delta. Key frame moves pass through PositionChanging, which clamps
 * them. PositionChanged then splits a single key frame into a pair or joins a pair back into one.
 */
using System;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// glue is a KeyFrame on a StateMark.
	/// </summary>
	[JuicyObject(typeof(Glue), "Animation", "Glues"),
	System.ComponentModel.Localizable(false)]
	public sealed class Glue : IVSerializable, IDisposable
	{		
		// needed by deserializer
		internal StateMark stateMark;
		/// <summary>
		/// When leftKF and rightKF are the same object, the glue holds one key frame on the mark.
		/// When they differ, the left one sits at or before the mark and the right one at or after
		/// it, as PositionChanging enforces.
		/// </summary>
		internal KeyFrameBase leftKF;
		internal KeyFrameBase rightKF;
		
#region Getter
		public StateMark StateMark { get { return stateMark; } }
		public KeyFrameBase LeftKF { get { return leftKF; } }
		public KeyFrameBase RightKF { get { return rightKF; } }
#endregion

		#region Constructor
		/// <summary>
		/// Links both key frames back to this glue; used when the pair already exists.
		/// </summary>
		internal Glue(StateMark stateMark, KeyFrameBase leftKF, KeyFrameBase rightKF)
		{
			this.stateMark = stateMark;
			this.leftKF = leftKF;
			this.rightKF = rightKF;
			this.leftKF.SetGlue(this);
			this.rightKF.SetGlue(this);
		}

		/// <summary>
		/// Creates a single-key-frame glue; throws if the key frame already belongs to a glue.
		/// </summary>
		public Glue(StateMark stateMark, KeyFrameBase kf)
		{
			if (kf.IsGlued) throw new AnimationException("KeyFrame already glued");
			this.stateMark = stateMark;
			this.leftKF = kf;
			this.rightKF = kf;
		}
		#endregion

		#region GetKeyFrameFlags
		/// <summary>
		/// For a single-key-frame glue that key frame gets LeftGlue and RightGlue together; a key
		/// frame not held by this glue gets None.
		/// </summary>
		internal KeyFrameFlags GetKeyFrameFlags(KeyFrameBase kf)
		{
			KeyFrameFlags flags = KeyFrameFlags.None;

			if (kf == leftKF ) flags |= KeyFrameFlags.LeftGlue;
			if (kf == rightKF) flags |= KeyFrameFlags.RightGlue;
			return flags;
		}
		#endregion

		#region TestNewXPosition
		// returns whether or not marker can be set to the given position.
		// if it returns false then new position is rejected by state mark
		internal bool TestNewMarkerPosition(double position)
		{
			// Both glued key frames follow the mark by the same delta, so the test runs on their
			// shifted positions. PositionChanging leaves a single key frame's position unchanged.
			// A pair is tested together, with the flag telling whether the move goes left.
			double delta = position - stateMark.Position;
			if (leftKF == rightKF)
				return leftKF.TestPosition(PositionChanging(leftKF, leftKF.Position + delta));
			else
				return leftKF.TestPositionGlue(leftKF.Position + delta,
				                               rightKF.Position + delta,
				                               (delta < 0));
		}
		#endregion
		
		#region MarkerPositionChanged()
		internal void MarkerPositionChanged(double oldPos)
		{
			// Applied after the mark has moved. Example: a mark moved from 10 to 12 gives delta 2,
			// so key frames at 9 and 11 end up at 11 and 13. A single key frame is shifted only
			// once.
			double delta = stateMark.Position - oldPos;
			leftKF.Position += delta;
			if (leftKF != rightKF) rightKF.Position += delta;
		}
		#endregion
		
		#region SetValue
		/// <summary>
		/// Sets the value of the left key frame and the state value of its channel.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public void SetValue(object value)
		{
			leftKF.SetValue(value);
			SetStateValue(value);
		}
		
		/// <summary>
		/// Sets only the state value of the glued channel.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public void SetStateValue(object value)
		{
			// The state's value table is keyed by the channel that owns the left key frame.
			stateMark.State.Values[leftKF.Collection.Channel] = value;
		}
		#endregion
		
		#region PositionChanging()
		/// <summary>
		/// Clamps a proposed position for a split glue. The left key frame may not pass the mark to
		/// the right, and the right one may not pass it to the left. If a key frame would reach its
		/// neighbouring key frame, it keeps its current position. Example: with the mark at 5, a
		/// left key frame at 4 dragged to 6 returns 5. A single-key-frame glue gets the position
		/// back unchanged.
		/// </summary>
		internal double PositionChanging(KeyFrameBase kf, double position)
		{
			// the glue should not be dragged under another key frame,
			// otherwise the glue might be lost
			if (leftKF != rightKF)
			{
				double smPos = stateMark.Position;
				if (leftKF == kf && position > smPos)
					return smPos;
				else if (leftKF == kf && kf.prevKF != null && position <= kf.prevKF.Position)
					return kf.Position;
				else if (rightKF == kf && position < smPos)
					return smPos;
				else if (rightKF == kf && kf.nextKF != null && position >= kf.nextKF.Position)
					return kf.Position;
			}
			return position;
		}
		#endregion
		
		#region PositionChanged()
		internal void PositionChanged(KeyFrameBase kf, double position)
		{
			// A single key frame dragged off the mark beyond precision is split. A new key frame
			// is created at the mark on the side the drag left behind, and the dragged one becomes
			// the other end. Example: with the mark at 2, a key frame dragged to 3 gives a left
			// key frame at 2 and a right one at 3.
			if (leftKF == rightKF)
			{
				double smPos = stateMark.Position;
				if (position != smPos && !KeyFrameCollection.DiffBelowPrecision(position, smPos))
				{
					if (position > smPos)
					{
						kf.Collection.BeginUpdate();
						leftKF = kf.Collection.CreateKeyFrame(smPos);
						if (leftKF != null)
						{
							leftKF.SetGlue(this);
							rightKF.SetGlue(this);
							leftKF.Split(rightKF);
						}
						else
						{
							// If no key frame could be created, the glue falls back to the single
							// key frame.
							leftKF = rightKF;
						}
						kf.Collection.EndUpdate();
					}
					else if (position < smPos)
					{
						kf.Collection.BeginUpdate();
						rightKF = kf.Collection.CreateKeyFrame(smPos);
						if (rightKF != null)
						{
							rightKF.SetGlue(this);
							leftKF.SetGlue(this);
							rightKF.Split(leftKF);
						}
						else
						{
							rightKF = leftKF;
						}
						kf.Collection.EndUpdate();
					}
				}
			}
			else
			{
				// A pair whose ends both sit exactly on the mark collapses into one. The moved key
				// frame absorbs the other, which is disposed, and the glue becomes single again.
				// This comparison is exact, unlike the precision test used for splitting.
				double smPos = stateMark.Position;
				if (leftKF == kf && position == smPos && rightKF.Position == smPos)
				{
					leftKF.Join(rightKF, true);
					rightKF.Dispose();
					rightKF = leftKF;
					rightKF.SetGlue(this);
					rightKF.InvalidateForced(); // mark parent dirty
				}
				else if (rightKF == kf && position == smPos && leftKF.Position == smPos)
				{
					rightKF.Join(leftKF, false);
					leftKF.Dispose();
					leftKF = rightKF;
					leftKF.SetGlue(this);
					leftKF.InvalidateForced(); // mark parent dirty
				}
			}
		}
		#endregion
		
		#region AutoRepair
		private void AutoRepair()
		{
			if (leftKF == null) leftKF = rightKF;
			else if (rightKF == null) rightKF = leftKF;
		}
		#endregion

		#region IVSerializable Members
		public void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			// Field order must match Deserialize: version, mark, left, right.
			serializer.WriteVersion(1);
			serializer.Write(stateMark);
			serializer.Write(leftKF);
			serializer.Write(rightKF);
		}
		
		public void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			deserializer.ReadVersion(1);
			stateMark = (StateMark)deserializer.ReadObject();
			leftKF = (KeyFrameBase)deserializer.ReadObject();
			rightKF = (KeyFrameBase)deserializer.ReadObject();
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Detaches the glue from its key frames without disposing them; either side may be null.
		/// </summary>
		public void Dispose()
		{
			if (leftKF != null) leftKF.SetGlue(null);
			if (rightKF != null) rightKF.SetGlue(null);
		}

		#endregion
	}
}
