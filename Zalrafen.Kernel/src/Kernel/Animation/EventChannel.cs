/*
 * Turns timeline keyframes and method calls into fired events. EventChannel owns a hidden
 * AnimationEvent exposed as its Member; invoking the channel, or giving it a value through
 * SetValue, enqueues a fire of that event. AnimEventKeyFrameCollection picks which keyframes fire
 * on each Animate call by comparing the new position with the last one and reading each keyframe's
 * direction flags. The channel's lastAnimatedSlice and ValueSetBySetValue are state shared between
 * SetValue and Animate. ChangeBinding moves the channel's event bindings to another event channel,
 * and OnBindingRemoved deletes the channel once no binding refers to it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Animation
{
    /// <summary>
    /// Event member whose name is the channel's full tree path. Description and Category are fixed
    /// and their setters ignore input.
    /// </summary>
    public class AnimationEvent : VEvent
    {
        private EventChannel channel = null;
        public EventChannel Channel { get { return channel; } }

        public override string Description { get { return ""; } set { } }
        /// <summary>
        /// Any exception while reading the path, such as a channel with no tree node, yields null.
        /// </summary>
        public override string Name { get { try { return channel.TreeNode.FullName; } catch (Exception) { return null; } } set { } }
        public override string Category { get { return global::SR.ANIM_Default_Event_Category; } set { } }

        public AnimationEvent(EventChannel channel)
            :
            base(BGroup.a, channel.Animation)
        {
            this.channel = channel;
        }

        /// <summary>
        /// The channel reference follows the base data under its own version 1; Deserialize reads
        /// in the same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(channel);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this.channel = (EventChannel)deserializer.ReadObject();
        }

    }

    /// <summary>
    /// Method member of an event channel; calling it fires the channel's event.
    /// </summary>
    public class AnimationMethod : VMethod
    {
        private EventChannel channel = null;
        public EventChannel Channel { get { return channel; } }

        public override string Description { get { return ""; } set { } }
        /// <summary>
        /// Unlike AnimationEvent.Name, no exception is caught here, so a channel without a tree
        /// node throws.
        /// </summary>
        public override string Name { get { return channel.TreeNode.FullName; } set { } }
        public override string Category { get { return global::SR.ANIM_Default_Event_Category; } set { } }

        public override System.Drawing.Image Image { get { return null; } set { } }

        public AnimationMethod(EventChannel channel)
            :
            base(BGroup.A, channel.Animation)
        {
            this.channel = channel;
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(channel);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this.channel = (EventChannel)deserializer.ReadObject();
        }

        internal override void Invoke(object sender, EventArgs e, Gfx.IRenderItem renderItem, Gfx.MethodCalledEventHandler MethodCalled)
        {
            // Forwards to the channel with this method as sender.
            channel.Invoke(this, e, renderItem, MethodCalled);
        }

        /// <summary>
        /// Queues a call of this method on the module of its animation: it runs in the module's next
        /// GenerateValues phase, after <paramref name="delay"/> frames.
        /// </summary>
        public void EnqueueCall(object sender, EventArgs e, int delay)
        {
            // Does nothing when the animation's site is not a VModule.
            var module = channel.Animation.Site as VModule;
            if (module != null)
                module.EnqueueCall(this, sender, e, delay);
        }

    }

    public class EventChannel : ChannelBase
    {
        /// <summary>
        /// Slice last animated for this channel; Play fires the keyframes passed over since the
        /// last position only when it is the same slice again.
        /// </summary>
        internal Slice lastAnimatedSlice = null;


        private AnimationEvent vEvent = null;
        /// <summary>
        /// Starts null and is not assigned in this class; Member2 and IsBindingAttached read it.
        /// </summary>
        protected AnimationMethod vMethod = null;

        /// <summary>
        /// Set by SetValue and cleared at the end of every Animate, so the first Play after a
        /// SetValue fires only keyframes at the exact position.
        /// </summary>
        internal bool ValueSetBySetValue = false;

        /// <summary>
        /// True for VMethod and any subclass of it.
        /// </summary>
        public static bool IsSupportedType(Type type)
        {
            return type == typeof(VMethod) || type.IsSubclassOf(typeof(VMethod));
        }

        public override IMember Member { get { return vEvent; } }
        public override IMember Member2 { get { return vMethod; } }
        public AnimationEvent Event { get { return vEvent; } }
        public AnimationMethod Method { get { return vMethod; } }

        public override ChannelStyle Style { get { return ChannelStyle.Event; } }

        public EventChannel(Animation animation)
            :
            base(animation)
        {
            vEvent = new AnimationEvent(this) { Hidden = true };
            // Data event channels get a usage chosen by the animation kind (scene, project or
            // animation data); all others are marked as plain animation.
            vEvent.AnimationChannel = this is DataEventChannel ? (animation.IsSceneData ? MemberUsage.SceneData : animation.IsProjectData ? MemberUsage.ProjectData : MemberUsage.AnimationData) : MemberUsage.Animation;
        }

        /// <summary>
        /// Removes the channel once its last event binding is gone. KeepChannel always keeps it; in
        /// Project machine mode the data and animation delete settings can keep it too.
        /// </summary>
        public override void OnBindingRemoved(VBinding binding)
        {
            if (KeepChannel)
                return;

            if (MachineManager.Local.Mode == Zalrafen.Remoting4.MachineMode.Project)
            {
                if (IsDataChannel && !DeleteDataChannelOnLostBinding)
                    return;
                if (!IsDataChannel && !DeleteAnimChannelOnLostBinding)
                    return;
            }


            if (binding is VEventBinding)
            {
                if (((VEventBinding)binding).Event == vEvent
                 || ((VEventBinding)binding).Method == vMethod)
                {
                    // Any other binding in Targets or Sources that still uses this event or method
                    // keeps the channel alive.
                    foreach (VBinding bnd in this.Animation.Targets)
                        if (bnd is VEventBinding
                         && ((VEventBinding)bnd).Event == vEvent)
                            return;

                    foreach (VBinding bnd in this.Animation.Sources)
                        if (bnd is VEventBinding
                         && ((VEventBinding)bnd).Method == vMethod)
                            return;

                    // Channels of project-data animations are never removed here.
                    if (animation.AnimationFunction != AnimationFunction.ProjectData)
                    {
                        this.Animation.Channels.RemoveChannel(this, /* withPath = */ true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty event channel for the other animation; nothing is copied.
        /// </summary>
        public override ChannelBase CreateCloneInstance(Animation forAnimation)
        {
            return new EventChannel(forAnimation);
        }

        /// <summary>
        /// Collects the methods bound to this channel's event and the events bound to its method,
        /// disposes those bindings, then binds each to the matching member of toChannel. A
        /// toChannel that is not an EventChannel leaves everything unchanged.
        /// </summary>
        protected override void ChangeBinding(ChannelBase toChannel)
        {
            if (!(toChannel is EventChannel))
                return;

            ArrayList meths = new ArrayList();
            ArrayList evs = new ArrayList();
            ArrayList tmp = new ArrayList();
            foreach (VBinding bnd in this.Animation.Targets)
            {
                if (bnd is VEventBinding)
                {
                    if (((VEventBinding)bnd).Event == this.Event)
                    {
                        meths.Add(((VEventBinding)bnd).Method);
                        tmp.Add(bnd);
                    }
                    else if (((VEventBinding)bnd).Method == this.Method)
                    {
                        evs.Add(((VEventBinding)bnd).Event);
                        tmp.Add(bnd);
                    }
                }
            }

            foreach (VPropertyBinding bnd in tmp)
                bnd.Dispose();

            Hashtable done = new Hashtable();
            // done records both the original method and the one actually bound, so a method met
            // twice, directly or through exposure, is bound only once.
            foreach (VMethod m in meths)
            {
                if (!done.ContainsKey(m))
                {
                    done[m] = null;
                    VEvent ev = ((EventChannel)toChannel).Event;
                    VMethod m_atChannelOwnerLevel = m;
                    // Follows Exposing up until the method's owner shares a parent with the new
                    // event's owner, so the binding is made at the same level.
                    for (; m_atChannelOwnerLevel.Owner.Parent != ev.Owner.Parent; m_atChannelOwnerLevel = (VMethod)m_atChannelOwnerLevel.Exposing) ;
                    done[m_atChannelOwnerLevel] = null;
                    m_atChannelOwnerLevel.BindTo(ev);
                }
            }

            foreach (VEvent e in evs)
            {
                if (!done.ContainsKey(e))
                {
                    done[e] = null;
                    VMethod m = ((EventChannel)toChannel).Method;
                    VEvent e_atChannelOwnerLevel = e;
                    // Same walk for events, stopping at the level of the new method's owner.
                    for (; e_atChannelOwnerLevel.Owner.Parent != m.Owner.Parent; e_atChannelOwnerLevel = (VEvent)e_atChannelOwnerLevel.Exposing) ;
                    done[e_atChannelOwnerLevel] = null;
                    m.BindTo(e_atChannelOwnerLevel);
                }
            }
        }

        public virtual EventChannel Clone(IVComponent newTarget)
        {
            // The clone stays in this channel's animation; CloneChannel copies the content onto
            // the new target.
            var ret = new EventChannel(this.Animation);
            this.CloneChannel(ret, newTarget);
            return ret;
        }


        /// <summary>
        /// Both members are disposed and cleared only on an explicit dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (vEvent != null)
                    vEvent.Dispose();
                vEvent = null;

                if (vMethod != null)
                    vMethod.Dispose();
                vMethod = null;
            }

            base.Dispose(disposing);
        }


        /// <summary>
        /// Only the event is stored; vMethod is not written.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(vEvent);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this.vEvent = (AnimationEvent)deserializer.ReadObject();
        }


        /// <summary>
        /// Reapplies the same usage and Hidden state the constructor sets, since Deserialize
        /// restores only the event object.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            vEvent.AnimationChannel = this is DataEventChannel ? (animation.IsSceneData ? MemberUsage.SceneData : animation.IsProjectData ? MemberUsage.ProjectData : MemberUsage.AnimationData) : MemberUsage.Animation;
            vEvent.Hidden = true;
        }


        /// <summary>
        /// A true bool fires with argument 0; an AKFValue whose Direction is not None fires with
        /// its Argument. Returns true when it fired, false otherwise; the flag is set in every
        /// case.
        /// </summary>
        public override object SetValue(object value)
        {
            this.ValueSetBySetValue = true;
            if (value is bool && (bool)value)
            {
                this.Event.EnqueueFire(new VEventArgsInt32(0));
                return true;
            }

            if (value is AKFValue && ((AKFValue)value).Direction != AKFValueDirection.None)
            {
                this.Event.EnqueueFire(new VEventArgsInt32(((AKFValue)value).Argument));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keyframes of event channels hold AKFValue data.
        /// </summary>
        internal override KeyFrameCollection CreateControlPointCollection(Slice slice)
        {
            return new AnimEventKeyFrameCollection(this, slice);
        }

        /// <summary>
        /// Attached means an event binding that names this channel's event or its method.
        /// </summary>
        internal override bool IsBindingAttached(VBinding binding)
        {
            return (binding is VEventBinding)
                && (((VEventBinding)binding).Event == vEvent
                || ((VEventBinding)binding).Method == vMethod);
        }





        #region modworks
        /// <summary>
        /// Fires the event, refreshes the animation monitor, and for data channels also tells the
        /// scene or the project data.
        /// </summary>
        public void Invoke(object sender, EventArgs e, Gfx.IRenderItem renderItem, Gfx.MethodCalledEventHandler MethodCalled)
        {
            vEvent.EnqueueFire(e);

            this.animation.OnAnimationMonitor(AnimationMonitorEventArgs.Refresh);


            // Also "Notify" Scene
            if (this is IDataChannel)
            {
                try
                {
                    if (this.Animation.Site is VScene)
                    {
                        // In a scene, only a Trigger node whose Mode includes the Trigger flag
                        // gets the event scheduled on the scene handle.
                        var node = ((VScene)this.Animation.Site).SceneModelHelper[(IDataChannel)this];
                        if (node is Zalrafen.Remoting4.SceneModel.Trigger && 0 != (node.Mode & Zalrafen.Remoting4.SceneModel.EventMode.Trigger))
                        {
                            var handle = (SceneHandle)((VScene)this.Animation.Site).SceneHandle;
                            handle.ScheduleEvent((Zalrafen.Remoting4.SceneModel.Trigger)node, e);
                        }
                    }
                    else if (this.Animation.AnimationFunction == AnimationFunction.ProjectData && animation.DesignTag is ProjectData && this is DataEventChannel)
                        ((ProjectData)animation.DesignTag).OnEventFired(((DataEventChannel)this).Event, e);
                }
                catch
                { };
            }
        }
        #endregion
    }

    public class AnimEventKeyFrameCollection : KeyFrameCollection
    {
        /// <summary>
        /// Starts at the lowest double, so on a forward Play every keyframe up to the position
        /// counts as passed.
        /// </summary>
        double lastAnimatedPosition = double.MinValue;
        EventChannel evChannel = null;

        public AnimEventKeyFrameCollection(EventChannel channel, Slice slice)
            :
            base(channel, slice)
        {
            evChannel = channel;

            this.lastAnimatedPosition = double.MinValue;
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // The typed channel and the position are restored after loading, since neither is
            // written.
            this.evChannel = (EventChannel)base.channel;
            this.lastAnimatedPosition = double.MinValue;
        }


        /// <summary>
        /// Play on the same slice without an intervening SetValue fires every keyframe crossed;
        /// scratching with a connection fires crossed keyframes within its marks; any other case
        /// fires only a keyframe exactly at position.
        /// </summary>
        public override void Animate(object sender, double position, AnimateMode mode, StateConnection scrubConnection)
        {
            // Play on the same slice, with no SetValue since the last call, replays every
            // keyframe crossed since the last position.
            if (mode == AnimateMode.Play
            && !evChannel.ValueSetBySetValue && evChannel.lastAnimatedSlice == slice)
            {
                FireSkippedEvents(position);
            }
            else
            {
                if (scrubConnection != null && (mode == AnimateMode.Scratch || mode == AnimateMode.ScratchOff))
                {
                    FireSkippedEvents(position, scrubConnection);
                }
                else
                {
                    // Only the first keyframe at the exact position fires; a value that is not an
                    // AKFValue fires with empty arguments.
                    for (int i = 0; i < keyFrameCount; i++)
                    {
                        if (keyFrames[i].Position == position)
                        {
                            object val = keyFrames[i].GetValue();
                            if (val is AKFValue)
                                evChannel.Event.EnqueueFire(new VEventArgsInt32(((AKFValue)val).Argument));
                            else
                                evChannel.Event.EnqueueFire(EventArgs.Empty);
                            break;
                        }
                    }
                }
            }


            // Updated after every call whatever branch ran, so the next call measures from here.
            evChannel.ValueSetBySetValue = false;
            this.lastAnimatedPosition = position;
            evChannel.lastAnimatedSlice = slice;
        }

        /// <summary>
        /// Fires keyframes between the last and the new position whose direction matches the way of
        /// travel. Bounds are 0 to the largest double unless scrubbing on the same slice, where
        /// they are the two marks. The early breaks rely on keyFrames being ordered by position.
        /// </summary>
        private void FireSkippedEvents(double position, StateConnection scrubConnection = null)
        {
            double minP = 0;
            double maxP = double.MaxValue;

            if (scrubConnection != null && evChannel.lastAnimatedSlice == scrubConnection.Slice)
            {
                double p1 = scrubConnection.Mark1.Position;
                double p2 = scrubConnection.Mark2.Position;
                minP = Math.Min(p1, p2);
                maxP = Math.Max(p1, p2);
            }

            // Forward covers (last, position]: with last 1.0, position 3.0 and keys at 0.5, 2.0,
            // 3.0 and 4.0, the keys at 2.0 and 3.0 fire if they have the Right flag, and 4.0 ends
            // the loop. An equal position fires nothing.
            if (position > lastAnimatedPosition)
            {
                for (int i = 0; i < keyFrameCount; i++)
                {
                    double p = keyFrames[i].Position;

                    if (p <= this.lastAnimatedPosition
                    || p < minP)
                        continue;

                    if (p > position || p > maxP)
                        break;

                    if (p > this.lastAnimatedPosition
                    && (((AnimEventKeyFrame)keyFrames[i])._value.Direction & AKFValueDirection.Right) != 0)
                        evChannel.Event.EnqueueFire(new VEventArgsInt32(((AnimEventKeyFrame)keyFrames[i])._value.Argument));

                }
            }
            else if (position < lastAnimatedPosition)
            {
                // Backward walks from the end and covers [position, last): with last 3.0 and
                // position 1.0, only 2.0 fires, and only if it has the Left flag.
                for (int i = keyFrameCount - 1; i >= 0; i--)
                {
                    double p = keyFrames[i].Position;

                    if (p > this.lastAnimatedPosition
                    || p > maxP)
                        continue;

                    if (p < position || p < minP)
                        break;

                    if (p < this.lastAnimatedPosition
                    && (((AnimEventKeyFrame)keyFrames[i])._value.Direction & AKFValueDirection.Left) != 0)
                        evChannel.Event.EnqueueFire(new VEventArgsInt32(((AnimEventKeyFrame)keyFrames[i])._value.Argument));

                }
            }
        }

        protected override KeyFrameBase CreateKeyFrameInternal(double position)
        {
            return new AnimEventKeyFrame(position);
        }

        /// <summary>
        /// Event channels have no value between keyframes.
        /// </summary>
        public override object GetValueAt(double position)
        {
            return KeyFrameBase.NOVALUE;
        }
    }

    /// <summary>
    /// Argument sent with a fired event, plus direction flags choosing whether the keyframe fires
    /// on forward or backward travel.
    /// </summary>
    [Localizable(false)]
    public struct AKFValue : IVSerializable
    {
        public int Argument;
        public AKFValueDirection Direction;

        public override string ToString()
        {
            return String.Format("{0} ({1})", Direction, Argument);
        }



        #region IVSerializable Members

        /// <summary>
        /// Writes Argument before Direction; AnimEventKeyFrame writes the same two fields in the
        /// opposite order.
        /// </summary>
        public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write(Argument);
            serializer.Write((byte)Direction);
        }

        public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            deserializer.ReadVersion(1);
            Argument = deserializer.ReadInt32();
            Direction = (AKFValueDirection)deserializer.ReadByte();
        }

        #endregion
    }


    public class AnimEventKeyFrame : KeyFrameBase
    {
        internal AKFValue _value;

        [VCategory("KeyFrame")]
        [Visual(VisualFlag.ReadOnly | VisualFlag.Category | VisualFlag.AllowMultiselect)]
        public AKFValue Directions { get { return this._value; } set { _value = value; } }

        /// <summary>
        /// Adds one and keeps the two low bits, so the direction values go 0, 1, 2, 3 and back to
        /// 0.
        /// </summary>
        public void CycleValue()
        {
            int n = (int)_value.Direction;
            _value.Direction = (AKFValueDirection)((n + 1) & 3);
        }

        public AnimEventKeyFrame(double position)
            :
            base(position)
        {
            // New keyframes fire in both directions with argument 0.
            _value.Direction = AKFValueDirection.Both;
        }

        /// <summary>
        /// The value is copied before the base class copies its own fields.
        /// </summary>
        protected override void CopyTo(KeyFrameBase kf)
        {
            ((AnimEventKeyFrame)kf)._value = this._value;

            base.CopyTo(kf);
        }

        /// <summary>
        /// Firing is done by the collection, so a single keyframe does nothing here.
        /// </summary>
        public override object Animate(object sender, double position, AnimateMode mode, StateConnection scrubConnection)
        {
            return null;
        }

        public override double GetDoubleValue()
        {
            return 0;
        }
        public override object GetValue()
        {
            return _value;
        }
        public override object GetValueAt(double position)
        {
            return _value;
        }


        public override bool HasVisualValue { get { return false; } }


        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 layout: direction as one byte, then the argument.
            serializer.WriteVersion(2);
            serializer.Write((byte)_value.Direction);
            serializer.Write(_value.Argument);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
            this._value.Direction = (AKFValueDirection)deserializer.ReadByte();
            this._value.Argument = deserializer.ReadInt32();
        }



        /// <summary>
        /// Joining and splitting do nothing for event keyframes.
        /// </summary>
        internal override void Join(KeyFrameBase kf, bool isLeft)
        {
        }

        internal override void Split(KeyFrameBase kf)
        {
        }


        /// <summary>
        /// Values that are not AKFValue are ignored.
        /// </summary>
        public override void SetValue(object value)
        {
            if (value is AKFValue)
                _value = (AKFValue)value;
        }
    }
}
