/*
 * Holds one key frame of an animation controller channel. Its value is a state, a connection
 * between two states walked forward or backward, or nothing. Setup links each frame to its
 * neighbours and its channel. SetState and SetConnection edit the value, mirror it to glued and
 * neighbouring frames, and invalidate so that Validate later recomputes the frame type against the
 * controlled animation. A frame can be disconnected, holding its value as names joined by '¶';
 * Connect resolves that text back into references. Animate either applies a state or moves along
 * the connection between this frame's position and the next frame's.
 */
namespace Zalrafen.Kernel.Animation
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.IO;

    public class ControllerKeyFrame : KeyFrameBase
    {
        /// <summary>
        /// Current value. When its Disconnected text is non-null, the methods here use only that
        /// text and ignore the state and connection references.
        /// </summary>
        private CKFValue _value;
        /// <summary>
        /// Set by Invalidate and cleared by Validate; Valid reports its negation.
        /// </summary>
        private bool invalid;

        /// <summary>
        /// Neighbour frames cached by Setup. They are null at either end of the collection, or when
        /// the neighbour is not a ControllerKeyFrame.
        /// </summary>
        private ControllerKeyFrame prevCKF;
        private ControllerKeyFrame nextCKF;
        private AnimationControllerChannel channel;

        /// <summary>
        /// Classification computed by Validate and exposed through Type.
        /// </summary>
        private CKF_Type ckfType;

        /// <summary>
        /// Negated result of the last Connect call; ConnectionFailed reports it only while the
        /// frame is still disconnected.
        /// </summary>
        private bool connectionFailed;

        /// <summary>
        /// Returns a value indicating if the key frame is a jump point
        /// </summary>
        public bool IsJump()
        {
            // A disconnected frame has no references to compare, so it is never a jump.
            if (_value.Disconnected != null) return false;

            if (this.prevCKF == null) return false;
            if (this.index == 0) return false;

            // Finds the state the previous frame ends in: the far mark of its connection (Mark1
            // when reversed, Mark2 otherwise), or its plain state when it has no connection. This
            // frame is a jump when it starts from a different state.
            State ST = this.prevCKF._value.StateConnection != null ?
                this.prevCKF._value.Reverse ? this.prevCKF._value.StateConnection.Mark1.State : this.prevCKF._value.StateConnection.Mark2.State :
                this.prevCKF._value.State;

            return _value.State != ST;
        }

        internal void Disconnect()
        {
            // Only the first call captures the text; a second call would find the references
            // already cleared and store an empty string.
            if (_value.Disconnected == null)
            {
                // The text is built before the references below are cleared, because
                // GetDisconnected reads them.
                _value.Disconnected = GetDisconnected();
                _value.State = null;
                _value.StateConnection = null;
                _value.Reverse = false;
            }
        }

        private string GetDisconnected()
        {
            // A connection is preferred over a plain state, because its text also carries both end
            // state names.
            if (_value.StateConnection != null)
                return GetDisconnected(_value.StateConnection, _value.Reverse);

            if (_value.State != null)
                return GetDisconnected(_value.State);

            // Empty text stands for a frame with no value; Validate maps it to CKF_Type.Empty.
            return "";
        }

        private static string GetDisconnected(State s)
        {
            return s.Name;
        }

        // Default is okay here,
        // it's not a SHL name...
        [System.ComponentModel.Localizable(false)]
        private static string GetDisconnected(StateConnection c, bool reverse)
        {
            // Builds three '¶'-separated parts: the connection name for the walked direction, then
            // the start and end state names. When reversed, the backward name is used and the
            // marks are swapped, so the second part is always the start state.
            if (reverse)
                return string.Format("{0}¶{1}¶{2}", c.NameBackward, c.Mark2.State.Name, c.Mark1.State.Name);

            return string.Format("{0}¶{1}¶{2}", c.NameForeward, c.Mark1.State.Name, c.Mark2.State.Name);
        }

        /// <summary>
        /// Gets whether the connection of "Connect" has failed
        /// </summary>
        public bool ConnectionFailed
        {
            get { return _value.Disconnected != null && this.connectionFailed; }
        }

        internal bool Connect(bool forceValidValues, bool tryOnly)
        {
            // Remembers the outcome so that ConnectionFailed can report it later.
            var ret = Connect2(forceValidValues, tryOnly);
            this.connectionFailed = !ret;
            return ret;
        }

        /// <summary>
        /// Resolves the disconnected text against the channel's Animation. It returns false only
        /// when forceValidValues is set and nothing matched; in that case the value is cleared
        /// unless tryOnly is set. With tryOnly the value is never changed, only tested. A frame
        /// that is not disconnected returns true at once.
        /// </summary>
        private bool Connect2(bool forceValidValues, bool tryOnly)
        {
            if (_value.Disconnected != null)
            {
                try
                {
                    Animation anim = channel.ControlledAnimation as Animation;

                    // Without an Animation there is nowhere to look names up; this fails only when
                    // valid values are forced.
                    if (anim == null)
                    {
                        if (forceValidValues)
                        {
                            if (!tryOnly)
                                _value.Clear();
                            return false;
                        }
                        return true;
                    }

                    string[] parts = _value.Disconnected.Split('¶');
                    int pcount = parts.Length;

                    // Empty text resolves to an empty value and counts as success, even when valid
                    // values are forced.
                    if (_value.Disconnected == "")
                    {
                        if (forceValidValues)
                        {
                            if (!tryOnly)
                                _value.Clear();
                            return true;
                        }
                        return true;
                    }

                    // A single part is a bare state name, looked up in the animation logic.
                    if (pcount == 1)
                    {
                        State state = anim.Logic.States[parts[0]];
                        if (state != null)
                        {
                            if (!tryOnly)
                                _value = new CKFValue(state);
                            return true;
                        }
                        if (forceValidValues)
                        {
                            if (!tryOnly)
                                _value.Clear();
                            return false;
                        }
                        return true;
                    }

                    // Three parts come from GetDisconnected(StateConnection, bool). The connection
                    // name is searched with reverse false, then true. If both fail, the connection
                    // between the two named states is looked up, and that lookup also sets
                    // reverse.
                    if (pcount == 3)
                    {
                        bool reverse = false;
                        StateConnection c = anim.Logic.Connections.Find(parts[0], reverse);
                        if (c == null)
                        {
                            reverse = true;
                            c = anim.Logic.Connections.Find(parts[0], reverse);
                        }

                        if (c == null)
                        {
                            State state0 = anim.Logic.States[parts[1]];
                            State state1 = anim.Logic.States[parts[2]];

                            if (state0 != null && state1 != null)
                                c = anim.Logic.Connections.Find(state0, state1, out reverse);
                        }

                        if (c != null)
                        {
                            // Stores the start of the walked direction as the state: Mark2 when
                            // reversed, Mark1 otherwise, matching SetConnection.
                            if (!tryOnly)
                                _value = new CKFValue(reverse ? c.Mark2.State : c.Mark1.State, c, reverse);
                            return true;
                        }

                        // No connection matched, so the frame falls back to the start state name
                        // alone and becomes a plain state frame.
                        State fromState = anim.Logic.States[parts[1]];
                        if (fromState != null)
                        {
                            if (!tryOnly)
                                _value = new CKFValue(fromState);
                            return true;
                        }

                        if (forceValidValues)
                        {
                            if (!tryOnly)
                                _value.Clear();
                            return false;
                        }
                        return true;
                    }

                    // Any other part count is text this code cannot resolve.
                    if (forceValidValues)
                    {
                        if (!tryOnly)
                            _value.Clear();
                        return false;
                    } // force
                }
                finally
                {
                    // Runs on every path, including failures, so the glued state mark receives the
                    // frame's state, or the whole value when there is no state.
                    if (this.IsGlued)
                    {
                        if (_value.State != null)
                            this.glue.StateMark.State.Values.SetValue(this.channel, _value.State, false);
                        else
                            this.glue.StateMark.State.Values.SetValue(this.channel, _value, false);
                    }
                }
            } // disconnected
            return true;
        }

        [System.ComponentModel.Browsable(false)]
        public CKF_Type Type
        {
            get { return ckfType; }
        }

        [System.ComponentModel.Browsable(false)]
        public override bool HasVisualValue
        {
            get { return true; }
        }

        [System.ComponentModel.Browsable(false)]
        public CKFValue Value
        {
            get
            {
                return _value;
            }
            set
            {
            }
        }

        /// <summary>
        /// Sets the frame's state. While disconnected, a non-null state only rewrites the stored
        /// name and asks the channel to restore references; null is ignored. Otherwise the change
        /// is mirrored to the partner of a single glue and to the glue, and this frame and its
        /// predecessor are invalidated. keepConnection false also drops this frame's connection.
        /// </summary>
        public void SetState(State state, bool keepConnection)
        {
            if (_value.Disconnected != null)
            {
                if (state != null)
                {
                    _value.Disconnected = GetDisconnected(state);
                    this.channel.___RestoreReferences(true);
                }
                return;
            }

            // Clearing an already empty value would only raise change notifications, so it returns
            // early.
            if (state == null && _value.State == null && _value.StateConnection == null && !_value.Reverse)
                return;

            // Paired with EndUpdate in the finally block, so the bracket closes even if a nested
            // SetState or SetConnection call throws.
            kfc.BeginUpdate();
            try
            {
                // A left-glue frame never keeps a connection; SetConnection likewise forces null
                // on such frames.
                if ((this.flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.LeftGlue)
                    keepConnection = false;

                if (state == null)
                {
                    _value.State = null;
                    _value.StateConnection = null;
                    _value.Reverse = false;
                    // Mirrors the change to the other frame of a single glue. The inequality check
                    // stops the two frames from calling each other without end once both hold the
                    // same state.
                    if ((this.flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.LeftGlue)
                    {
                        ControllerKeyFrame rgkf = (ControllerKeyFrame)glue.rightKF;
                        if (rgkf._value.State != state)
                            rgkf.SetState(state, true);
                    }
                    else if ((this.flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.RightGlue)
                    {
                        ControllerKeyFrame rgkf = (ControllerKeyFrame)glue.leftKF;
                        if (rgkf._value.State != state)
                            rgkf.SetState(state, false);
                    }

                    if (glue != null)
                    {
                        glue.SetValue(state);
                    }

                    // The previous frame's connection ended in this frame's old state, so it is
                    // dropped.
                    if (prevCKF != null)
                    {
                        prevCKF.SetConnection(null, false);
                    }

                    OnAnimationChanged(this);
                }
                else
                {
                    // Mirroring happens only on a real change; setting the same state again only
                    // touches the connection and raises notifications.
                    if (_value.State != state)
                    {
                        _value.State = state;
                        if ((this.flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.LeftGlue)
                        {
                            ControllerKeyFrame rgkf = (ControllerKeyFrame)glue.rightKF;
                            if (rgkf._value.State != state)
                                rgkf.SetState(state, true);
                        }
                        else if ((this.flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.RightGlue)
                        {
                            ControllerKeyFrame rgkf = (ControllerKeyFrame)glue.leftKF;
                            if (rgkf._value.State != state)
                                rgkf.SetState(state, false);
                        }
                        if (glue != null)
                        {
                            glue.SetValue(state);
                        }
                    }
                    // SetConnection passes true here for the next frame, so that frame keeps its
                    // own outgoing connection while its start state changes.
                    if (!keepConnection)
                        SetConnection(null, false);
                    OnAnimationChanged(this);
                }
                // The predecessor is invalidated because its Validate passes this frame's state to
                // RefreshConnection.
                if (this.prevCKF != null)
                    this.prevCKF.Invalidate();
                Invalidate();
            }
            finally
            {
                kfc.EndUpdate();
            }
        }

        /// <summary>
        /// Makes the frame walk the connection in the given direction. The frame's state becomes
        /// the start mark, and the next frame's state becomes the end mark. Example: reversed, this
        /// frame takes Mark2 and the next frame takes Mark1. Null clears only the connection and
        /// keeps the state. While disconnected, a non-null connection only rewrites the text, as in
        /// SetState.
        /// </summary>
        public void SetConnection(StateConnection connection, bool reverse)
        {
            if (_value.Disconnected != null)
            {
                if (connection != null)
                {
                    _value.Disconnected = GetDisconnected(connection, reverse);
                    this.channel.___RestoreReferences(true);
                }
                return;
            }

            kfc.BeginUpdate();
            try
            {
                // A left-glue frame cannot hold a connection, so any request turns into a clear.
                if ((this.flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.LeftGlue)
                {
                    connection = null;
                    reverse = false;
                }

                if (connection == null)
                {
                    _value.StateConnection = null;
                    _value.Reverse = false;

                    OnAnimationChanged(this);
                }
                else
                {
                    _value.StateConnection = connection;
                    _value.Reverse = reverse;

                    if (reverse)
                    {
                        if (_value.State != connection.Mark2.State)
                        {
                            _value.State = connection.Mark2.State;
                            if (glue != null)
                            {
                                glue.SetValue(_value.State);
                            }
                        }
                        if (this.nextCKF != null)
                        {
                            // keepConnection true preserves the next frame's own connection while
                            // its state is aligned to this connection's end.
                            this.nextCKF.SetState(connection.Mark1.State, true);
                        }
                    }
                    else
                    {
                        if (_value.State != connection.Mark1.State)
                        {
                            _value.State = connection.Mark1.State;
                            if (glue != null)
                            {
                                glue.SetValue(_value.State);
                            }
                        }
                        if (this.nextCKF != null)
                        {
                            this.nextCKF.SetState(connection.Mark2.State, true);
                        }

                    }

                    OnAnimationChanged(this);
                }
                Invalidate();
            }
            finally
            {
                kfc.EndUpdate();
            }
        }

        /// <summary>
        /// Sets the keyframe value using an object.
        /// </summary>
        /// <param name="value">An object. This can be a State or a CKFValue.</param>
        public override void SetValue(object value)
        {
            // A State is applied while keeping any connection, null clears both state and
            // connection, and other types are ignored.
            if (value != null && value is CKFValue)
            {
                Value = (CKFValue)value;
                return;
            }

            if (value is State)
            {
                SetState((State)value, true);
                return;
            }

            if (value == null)
            {
                SetState(null, false);
            }
        }

        /// <summary>
        /// Gets the keyframe value as an object.
        /// </summary>
        /// <returns>The unboxed value of this keyframe.</returns>
        public override object GetValue()
        {
            return _value;
        }

        public override bool Valid
        {
            get
            {
                return !invalid;
            }
        }

        public override void Invalidate()
        {
            kfc.BeginUpdate();
            try
            {
                invalid = true;
                base.Invalidate();
            }
            finally
            {
                kfc.EndUpdate();
            }
        }

        public override void Validate()
        {
            // Already valid: the cached type stays.
            if (!invalid) return;

            // A disconnected frame is classified from its text alone: empty is Empty, a '¶' after
            // the first character means Connection, and anything else is a state name.
            if (_value.Disconnected != null)
            {
                invalid = false;
                if (_value.Disconnected == "")
                {
                    this.ckfType = CKF_Type.Empty;
                }
                else if (_value.Disconnected.IndexOf('¶') > 0)
                {
                    this.ckfType = CKF_Type.Connection;
                }
                else
                {
                    this.ckfType = CKF_Type.State;
                }

                return;
            }

            // Remembered so that the glue is notified only when validation changes the state.
            State StateOld = _value.State;

            // Without a channel there is nothing to validate against, so the value is emptied.
            if (channel == null)
            {
                _value.State = null;
                _value.StateConnection = null;
                _value.Reverse = false;

                this.ckfType = CKF_Type.Empty;
            }
            else
            {
                if (channel.ControlledAnimation != null)
                {
                    if (_value.StateConnection != null)
                    {
                        // RefreshConnection is given the connection, its direction, this state and
                        // the next frame's state, and returns the connection and direction to
                        // keep.
                        var CI = channel.ControlledAnimation.RefreshConnection(_value.StateConnection, _value.Reverse, _value.State, this.nextCKF != null ? this.nextCKF._value.State : null);
                        _value.StateConnection = CI.Connection;
                        _value.Reverse = CI.Reverse;
                    }
                    // A state the animation no longer accepts is dropped.
                    if (_value.State != null && !channel.ControlledAnimation.IsValidState(_value.State))
                    {
                        _value.State = null;
                    }
                }
                else
                {
                    _value.State = null;
                    _value.StateConnection = null;
                    _value.Reverse = false;
                }

                // A connection takes precedence over a plain state when classifying.
                if (_value.StateConnection != null)
                {
                    this.ckfType = CKF_Type.Connection;
                }
                else
                {
                    if (_value.State != null)
                    {
                        this.ckfType = CKF_Type.State;
                    }
                    else
                    {
                        this.ckfType = CKF_Type.Empty;
                    }
                }
            }

            if (this.glue != null && StateOld != _value.State)
            {
                this.glue.SetValue(_value.State);
            }
            invalid = false;
        }

        public ControllerKeyFrame(double position) :
            base(position)
        { }

        #region IO Stuff

        /// <summary>
        /// Copies the value and the cached validation and connection flags as they are; neighbours
        /// and channel are set later by Setup.
        /// </summary>
        protected override void CopyTo(KeyFrameBase kf)
        {
            ControllerKeyFrame a = (ControllerKeyFrame)kf;
            a._value = _value;
            a.ckfType = ckfType;
            a.invalid = invalid;
            a.connectionFailed = this.connectionFailed;

            base.CopyTo(kf);
        }

        /// <summary>
        /// Version 2 layout is either a single string holding disconnected text, or state,
        /// connection and reverse flag. The text form is written when the frame is already
        /// disconnected. It is also written when saving a selection whose container is the parent
        /// of the controlled animation while that animation is itself unselected, so the output
        /// carries names rather than references.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);

            SelectionContext scontext = context.Context as SelectionContext;
            if (_value.Disconnected != null
                || (
                    scontext != null && this.channel.ControlledAnimation != null && ((VComponent)channel.ControlledAnimation).Parent == scontext.Selection.Container && scontext.Selection.IsSelected((VComponent)channel.ControlledAnimation) == SelectionMode.None))
            {
                serializer.Write(_value.Disconnected != null ? _value.Disconnected : GetDisconnected());
                return;
            }

            serializer.Write(_value.State);
            serializer.Write(_value.StateConnection);
            serializer.Write(_value.Reverse);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);

            // The type of the first object tells the two layouts written by Serialize apart; in
            // the reference form, two more items follow in the same order.
            object value = deserializer.ReadObject();
            if (value is string)
            {
                _value = new CKFValue((string)value);
            }
            else
            {
                _value = new CKFValue((State)value,(StateConnection)deserializer.ReadObject(),deserializer.ReadBoolean());
            }
        }
        #endregion

        /// <summary>
        /// Caches the neighbours as controller frames and the owning channel. SetState,
        /// SetConnection, IsJump, Validate and Animate rely on these fields.
        /// </summary>
        internal override void Setup(
            int index,
            int kfCount,
            KeyFrameCollection kfc,
            KeyFrameBase prevKF,
            KeyFrameBase nextKF)
        {

            base.Setup(index, kfCount, kfc, prevKF, nextKF);

            this.prevCKF = prevKF as ControllerKeyFrame;
            this.nextCKF = nextKF as ControllerKeyFrame;
            this.channel = kfc.Channel as AnimationControllerChannel;
        }

        /// <summary>
        /// Drives the controlled animation at the given position. With a connection, positions
        /// before this frame, or a frame flagged Last, just apply the state. Otherwise the elapsed
        /// fraction toward the next frame maps linearly onto the connection's mark positions.
        /// Example: frame at 10, next at 20, position 12.5 gives 0.25; with marks at 2 and 6 the
        /// slice animates at 3, or at 5 when reversed (1 - 0.25 = 0.75).
        /// </summary>
        public override object Animate(object sender, double position, AnimateMode mode, StateConnection scrubConnection)
        {
            // Disconnected frames have no references to apply.
            if (_value.Disconnected != null) return null;

            IAnimation anim = this.channel.ControlledAnimation;
            if (anim == null) return null;

            StateConnection sconnection = _value.StateConnection;

            if (sconnection != null)
            {
                double frametime = position - this.position;
                if (frametime < 0 || (this.flags & KeyFrameFlags.Last) != 0)
                {
                    channel.ControlledAnimation.ApplyState(_value.State, true);
                }
                else
                {
                    // StateConnection is used, because it is faster to 
                    // access and the Animate function is a hot spot now...

                    double smark_pos1 = sconnection.Mark1.Position;
                    double smark_pos2 = sconnection.Mark2.Position;

                    // Divides by the distance to the next frame, so this path needs nextCKF.
                    double value = frametime / (this.nextCKF.position - this.position);
                    if (_value.Reverse)
                        value = 1.0 - value;

                    anim.Animate(
                        sconnection.Slice,
                        smark_pos1 + (smark_pos2 - smark_pos1) * value,
                        mode, scrubConnection);
                    return null;
                }
            }
            else if (_value.State != null)
            {
                channel.ControlledAnimation.ApplyState(_value.State, true);
            }
            return null;
        }


        /// <summary>
        /// The value does not vary inside the frame's span, so the position is ignored.
        /// </summary>
        public override object GetValueAt(double position)
        {
            return _value;
        }

        /// <summary>
        /// Controller frames have no numeric value and report 0.
        /// </summary>
        public override double GetDoubleValue()
        {
            return 0.0;
        }

        /// <summary>
        /// Handles splitting a glue, where kf is the partner frame; frames that are not glued,
        /// single glues and non-controller partners are ignored. A right-glued frame takes the
        /// partner's value and the partner drops its connection. A left-glued frame takes the
        /// partner's state. Disconnected text is cut at the first '\0', on the partner for a right
        /// glue and on this frame for a left glue.
        /// </summary>
        internal override void Split(KeyFrameBase kf)
        {
            ControllerKeyFrame ckf = kf as ControllerKeyFrame;
            if (this.IsGlued == false || this.IsSingleGlue || ckf == null) return;

            if (this.IsRightGlue)
            {
                if (ckf._value.Disconnected == null)
                {
                    _value = ckf._value;
                    ckf.SetConnection(null, false);
                }
                else
                {
                    _value = ckf._value;
                    string[] d = ckf._value.Disconnected.Split('\0');

                    if (d.Length > 0)
                    {
                        ckf._value.Disconnected = d[0];
                    }
                }

                Invalidate();
            }
            else if (this.IsLeftGlue)
            {
                if (ckf._value.Disconnected == null)
                {
                    SetState(ckf._value.State, false);
                }
                else
                {
                    string[] d = ckf._value.Disconnected.Split('\0');

                    if (d.Length > 0)
                    {
                        _value.Disconnected = d[0];
                    }
                }
            }
        }

        /// <summary>
        /// Joining as the left frame takes the value of the next frame.
        /// </summary>
        internal override void Join(KeyFrameBase kf, bool isLeft)
        {
            if (isLeft)
            {
                _value = nextCKF._value;
            }
        }
    }
}
