/*
 * Runs an animation node: it holds channels, time slices and a state graph, and drives a state
 * machine from validation. Commands from the IAnimation and timeline interfaces, from command
 * batches or from routing first drop any pending play action and then go to the state machine. The
 * state machine reports back through OnStateMachineStatusChanged, Animate, ApplyState and
 * OnConnectionDone, which set the output properties and mark group Z so the next validation picks
 * them up. A remoting AnimationModel and its Routing are built lazily under lock(this) and dropped
 * on every structural change. Scene and project data animations skip the controller, methods,
 * events and outputs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using Zalrafen.Kernel.CModel;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using System.ComponentModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Remoting4;
using Zalrafen.Remoting4.Templates;
using System.IO;
using System.Drawing.Imaging;
using System.Linq;

namespace Zalrafen.Kernel.Animation
{
    [MetaData]
    [JuicyObject(typeof(Animation), "Animation", "Animation Nodes")]
    public class Animation : VComponent, IAnimationTimelineProcessor, IAnimation, IDisposableEx, IDisposable, IUniqueID, IValueGenerator, ICustomModel2, ICustomModel, ICustomModel3, IDynamicIcon, IGlobalComponent, IInterfaceNotification, IFinalDeserializationCallback, IHostStatus, IRenderPhaseNotification
    {
        /// <summary>
        /// Scene data, project data and the main animation get fixed display names. Normal
        /// animations, and any other function value, fall through to the base class text.
        /// </summary>
        public override string ToString()
        {
            switch (animationFunction)
            {
                case AnimationFunction.SceneData:
                    return "Scene Data";
                case AnimationFunction.ProjectData:
                    return "Project Data";
                case AnimationFunction.MainAnimation:
                    return "Main Animation";

                default:
                    break;
            }

            return base.ToString();
        }

        /// <summary>
        /// Raised with a refresh argument from validation when group D or E changed, with mode,
        /// slice and time from Animate, and with the state from ApplyState when a jump is animated.
        /// </summary>
        public event AnimationMonitorEventHandler AnimationMonitor;
        internal void OnAnimationMonitor(AnimationMonitorEventArgs e)
        {
            if (AnimationMonitor != null)
                AnimationMonitor(this, e);
        }

        /// <summary>
        /// Raises NavigateTo with the given target. Nothing else in this class raises it.
        /// </summary>
        public void OnNavigateTo(object target)
        {
            if (NavigateTo != null)
                NavigateTo(this, target);
        }

        public event EventHandler<object> NavigateTo;


        /// <summary>
        /// Group A carries Control and the state-machine methods. Group B carries GlobalSpeed,
        /// Enabled and AutoBegin, with Control also in B. A change in D or E makes validation
        /// refresh the monitor. Group Z is the state-machine pass, invalidated by
        /// InvalidateTargets, ApplyState, Animate and Reanimate.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A
                    | BGroup.B
                    | BGroup.D
                    | BGroup.E
                    | BGroup.Z
                    ;
            }
        }

        /// <summary>
        /// Bumped once per validation phase by NotifyAfterPhase. Property channel descriptors
        /// compare against it so each output is checked for invalidity at most once per phase.
        /// </summary>
        private int validationGeneration;

        internal int GetValidationGeneration()
        {
            return validationGeneration;
        }
        /// <summary>
        /// A null property, or one whose descriptor is not a property channel descriptor, counts as
        /// invalid, so callers refresh it.
        /// </summary>
        internal bool IsOutputInvalid(VProperty p)
        {
            return (p?.PropertyDescriptor as PropertyChannel.VPropertyChannelPD)?.IsInvalid(validationGeneration) ?? true;
        }
        void IRenderPhaseNotification.NotifyBeforePhase(RenderPhase phase, int index)
        {
        }

        void IRenderPhaseNotification.NotifyAfterPhase(RenderPhase phase, int index)
        {
            // Incremented once per validation phase, so invalid properties are checked once per
            // phase.
            if (phase == RenderPhase.Validation)
                validationGeneration++; // ensures that invalid properties are checked once per validation phase
        }

        /// <summary>
        /// Ordinary members of the component win over channels. Only when the base lookup fails is
        /// the name tried as a data channel, and the result reports whether that channel had a
        /// member.
        /// </summary>
        protected override bool TryGetMember(string name, out IMember member)
        {
            if (base.TryGetMember(name, out member))
                return true;

            member = Channels.GetDataChannel(name)?.Member;

            return (member != null); // This causes that a channel that is a child will hide it's parent from getting it via full-name navigation (i.e. "animation.Box2.Xform"). The TryGetMember none order is not sufficient to fix this.
        }

        /// <summary>
        /// The remoting model's Tag is set to the owning animation when AnimationModel builds it,
        /// so this recovers the animation from a model. A null model, or a Tag that is not an
        /// IAnimation, gives null.
        /// </summary>
        public static IAnimation GetAnimation(Zalrafen.Remoting4.SceneModel.AnimationModel am)
        {
            if (am == null)
                return null;
            
            return am.Tag as IAnimation;
        }

        // Animation Type
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AnimationType animationType;
        public AnimationType AnimationType
        {
            get { return animationType; }
        }

        /// <summary>
        /// Raised by UpdateAnimationType when the computed type changes or the controller's type
        /// differs from the last run.
        /// </summary>
        public event EventHandler AnimationTypeChanged;

        // Scratching
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool scrubbing;
        /// <summary>
        /// A plain flag. Setting it has no side effects in this class.
        /// </summary>
        public bool Scrubbing
        {
            get
            {
                return scrubbing;
            }
            set
            {
                scrubbing = value;
            }
        }

        /// <summary>
        /// How long, in seconds, audio sounds while the time line is scratched; 0 turns it off.
        /// </summary>
        public float ScratchTime { get; set; }


        // Source Type
        public override VSourceType SourceType
        {
            get
            {
                if (animationFunction == AnimationFunction.SceneData)
                    return VSourceType.SceneData;

                if (animationFunction == AnimationFunction.ProjectData)
                    return VSourceType.ProjectData;

                return VSourceType.Animation;
            }
        }
        /// <summary>
        /// Adds this animation's own source type, then pushes a type to every bound target. For a
        /// property binding the source property's animation channel usage picks the type, which is
        /// ORed into the target proxy component. For an event binding the event's usage picks it,
        /// ORed into the method's owner. A usage outside the four listed cases maps to None, which
        /// leaves the target unchanged.
        /// </summary>
        public override void CalcSourceType()
        {
            SourceTypeAll |= SourceType;

            if (Targets.Count > 0)
            {
                foreach (VBinding b in Targets)
                {
                    VPropertyBinding pb = b as VPropertyBinding;
                    if (pb != null)
                    {
                        VSourceType targetType = VSourceType.None;
                        switch (pb.SourceP.AnimationChannel)
                        {
                            case MemberUsage.Animation:
                                targetType = VSourceType.Animation;
                                break;
                            case MemberUsage.AnimationData:
                                targetType = VSourceType.AnimationData;
                                break;
                            case MemberUsage.SceneData:
                                targetType = VSourceType.SceneData;
                                break;
                            case MemberUsage.ProjectData:
                                targetType = VSourceType.ProjectData;
                                break;
                        }

                        pb.TargetProxyC.SourceTypeAll = pb.TargetProxyC.SourceTypeAll | targetType;
                        continue;
                    }

                    VEventBinding eb = b as VEventBinding;
                    if (eb != null)
                    {
                        VSourceType targetType = VSourceType.None;
                        switch (eb.Event.AnimationChannel)
                        {
                            case MemberUsage.Animation:
                                targetType = VSourceType.Animation;
                                break;
                            case MemberUsage.AnimationData:
                                targetType = VSourceType.AnimationData;
                                break;
                            case MemberUsage.SceneData:
                                targetType = VSourceType.SceneData;
                                break;
                            case MemberUsage.ProjectData:
                                targetType = VSourceType.ProjectData;
                                break;
                        }

                        eb.Method.Owner.SourceTypeAll = eb.Method.Owner.SourceTypeAll | targetType;
                        continue;
                    }
                }
            }
        }
        /// <summary>
        /// Always true for animations, whatever their function.
        /// </summary>
        public override bool CanCollapseContent
        {
            get
            {
                return true;
            }
        }

        // Control Type
        public bool IsTimeLineControl
        {
            // False when there is no controller, as for scene and project data.
            get { return Control != null && Control.ControllerType == AnimationControllerType.TimeLine; }
        }
        /// <summary>
        /// Scene and project data never route. Without a resolved controller, a Control binding fed
        /// from scene data counts as routing control.
        /// </summary>
        public bool IsRoutingControl
        {
            get
            {
                if (animationFunction == AnimationFunction.SceneData || animationFunction == AnimationFunction.ProjectData)
                    return false;

                if (Control != null)
                    return Control.ControllerType == AnimationControllerType.Routing;
                else
                {
                    if (_Control.Binding !=null && _Control.Binding.SourceAnimationChannel == MemberUsage.SceneData)
                    {
                       return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        


        public bool IsEmbeddedControl
        {
            get { return Control != null && Control.ControllerType == AnimationControllerType.Embedded; }
        }


        // Control
        protected VController<IAnimationController> _Control;
        /// <summary>
        /// Exposes the controller property itself. It is null for animations constructed as scene
        /// or project data, since the constructor creates it only for normal and main animations.
        /// </summary>
        public VController<IAnimationController> ControlProperty { get { return _Control; } }

        /// <summary>
        /// Cached copy of _Control.Value, kept in sync by ValidateControllerProperty. While it is
        /// non-null an external controller drives the animation, and most commands here become
        /// no-ops.
        /// </summary>
        private IAnimationController controller;
        private StateMachine stateMachine;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AnimationFunction animationFunction;

        /// <summary>
        /// Reads _Control.Value directly, not the cached controller, so it can disagree with the
        /// cache until ValidateControllerProperty runs.
        /// </summary>
        internal bool IsControlled
        {
            get { return _Control != null && _Control.Value != null; }
        }

        [VBindable(Substitutable = true), VCategory("Animation")]
        public IAnimationController Control
        {
            get
            {
                if (_Control == null)
                    return null;
                return _Control.Value;
            }
            // Setting is ignored when the animation has no controller property or the value is
            // unchanged. The cached controller is updated only later, during validation or an
            // interface notification.
            set
            {
                if (_Control != null && value != _Control.Value)
                    _Control.SetValue(value);
            }
        }

        /// <summary>
        /// Two independent bits. SwingingLooped is simply both bits set, so HasFlag reports Looped
        /// and Swing as true for it.
        /// </summary>
        [Flags]
        public enum AutoPlayFlags : byte
        {
            None = 0,
            Looped = 1, // 1 - is the 'looped' value
            Swing = 2,

            SwingingLooped = 3
        };

        [Browsable(false)]
        public AutoPlayFlags AutoPlayMode
        {
            get { return autoPlayFlags; }
            set { autoPlayFlags = value; }
        }
        [Browsable(false)]
        public bool Looped
        {
            get
            {
                return autoPlayFlags.HasFlag(AutoPlayFlags.Looped);
            }
            set
            {
                // Sets or clears only the Looped bit and keeps Swing. For example, SwingingLooped
                // with Looped set to false becomes Swing.
                autoPlayFlags = value ? (autoPlayFlags | AutoPlayFlags.Looped) : (autoPlayFlags & ~AutoPlayFlags.Looped);
            }
        }

        [Browsable(false)]
        public bool Swing
        {
            get
            {
                return autoPlayFlags.HasFlag(AutoPlayFlags.Swing);
            }
            set
            {
                autoPlayFlags = value ? (autoPlayFlags | AutoPlayFlags.Swing) : (autoPlayFlags & ~AutoPlayFlags.Swing);
            }
        }

        /// <summary>
        /// Written as a single byte by Serialize, and read back only from version 8 data.
        /// </summary>
        private AutoPlayFlags autoPlayFlags;

        

        /// <summary>
        /// Priority order: a scene-data binding counts as template control, then an exposed Control
        /// as external, then a simple animation as autoplay, otherwise internal. Only the main
        /// animation reports anything but None.
        /// </summary>
        public MainAnimationControl MainAnimationControl
        {
            get
            {
                // Do exports with property bindings set to SceneData as Template control !!
                if (animationFunction != AnimationFunction.MainAnimation)
                    return MainAnimationControl.None;

                // This check reads the binding's source proxy property, while IsRoutingControl
                // reads the binding's source animation channel.
                if (_Control != null && _Control.Binding != null && _Control.Binding.SourceProxyP.AnimationChannel == MemberUsage.SceneData)
                    return MainAnimationControl.Template;

                if (_Control != null && _Control.IsExposed)
                    return MainAnimationControl.External;

                if (AnimationType == AnimationType.Simple)
                    return MainAnimationControl.AutoPlay;

                return MainAnimationControl.Internal;
            }
        }

        // Animation Type
        public bool IsNormal
        {
            get { return animationFunction == AnimationFunction.Normal; }
        }
        public bool IsSceneData
        {
            get { return animationFunction == AnimationFunction.SceneData; }
        }
        public bool IsProjectData
        {
            get { return animationFunction == AnimationFunction.ProjectData; }
        }
        public bool IsMainAnimation
        {
            get { return animationFunction == AnimationFunction.MainAnimation; }
        }

        /// <summary>
        /// Internal access to the function chosen at construction or read from the stream. It
        /// decides which members exist.
        /// </summary>
        internal AnimationFunction AnimationFunction
        {
            get { return animationFunction; }
        }

        public event AnimationChangedEventHandler AnimationChanged;
        public void OnAnimationChanged(object parameter)
        {
            // Keyframe, rule and "DT"-suffixed objects are excluded from the topology refresh.
            // Their edits leave the state graph alone and would otherwise rebuild the model and
            // type over and over.
            if (parameter != null && !(parameter is KeyFrameCollection)
                    && !(parameter is KeyFrameBase)
                    && !(parameter is StateRule)
                    && !(parameter is StateConnectionRule)
                    && !parameter.GetType().Name.EndsWith("DT")
              )
            {
                // Held under the same lock as AnimationModel and AnimationRouting, so the model is
                // not dropped while another thread is building it.
                lock (this)
                {
                    AnimationStateTopologyChanged(this, null);
                }
            }

            // Listeners are raised for every change, including the excluded keyframe and rule
            // objects that skipped the topology refresh.
            if (AnimationChanged != null)
                AnimationChanged(this, parameter);
        }

        public event AnimationChangedEventHandler InterfacedChannelsChanged;
        /// <summary>
        /// Raised after an interface member connects or disconnects, with the peer member as
        /// parameter.
        /// </summary>
        private void OnInterfacedChannelsChanged(object parameter)
        {
            if (InterfacedChannelsChanged != null)
                InterfacedChannelsChanged(this, parameter);
        }

        public event AnimationChangedEventHandler ChannelValuesChanged;
        /// <summary>
        /// Raised by validation with null when groups D or E change, and by ApplyData with this
        /// animation after data is written into the channels.
        /// </summary>
        internal void OnChannelValuesChanged(object parameter)
        {
            if (ChannelValuesChanged != null)
                ChannelValuesChanged(this, parameter);
        }


        #region Structural
        /// <summary>
        /// The channel collection. Deserialize replaces it, so event handlers are attached again
        /// afterwards.
        /// </summary>
        [Browsable(false)]
        public ChannelCollection Channels
        {
            get { return channels; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ChannelCollection channels;


        /// <summary>
        /// The slice collection. The constructor always puts one slice named default in it, and
        /// DeleteConnection recreates one if the last is disposed.
        /// </summary>
        [Browsable(false)]
        public SliceCollection Slices
        {
            get { return slices; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SliceCollection slices;


        ISliceCollection IAnimation.Slices
        {
            get { return slices; }
        }

        /// <summary>
        /// State graph: states, marks, time marks and connections. Its events drive generation
        /// bumps, type updates and model invalidation.
        /// </summary>
        [Browsable(false)]
        public Logic Logic
        {
            get { return logic; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Logic logic;
        #endregion Structural


        #region Compare with other Animation
        /// <summary>
        /// On every change to the Animation's structure the generation will be increased.
        /// If two Animations are sharing the same ID and Generation, they are defined to have the same structure.
        /// </summary>
        private int generation = 0;

        /// <summary>
        /// Paired with generation for structure comparison. A new Guid is made at construction and
        /// after every load, unless DeserializeUniqueID restores one.
        /// </summary>
        private Guid id;

        #endregion

        /// <summary>
        /// Opaque value held for designers. This class only stores it.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public object DesignTagAnim
        {
            get
            {
                return designTagAnim;
            }
            set
            {
                designTagAnim = value;
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private object designTagAnim;



        #region Animation Control

        /// <summary>
        /// The command methods share one pattern: return at once when there is no controller
        /// property, as for scene and project data, then drop any queued play action, and act only
        /// when no external controller is attached. This one returns the state machine's result, or
        /// false under a controller.
        /// </summary>
        public bool JumpToStateType(StateType stateType)
        {
            if (_Control == null)
                return false;

            CancelConnections();

            if (controller == null)
                return stateMachine.JumpToStateType(stateType);

            return false;
        }

        /// <summary>
        /// Same as JumpToStateType but by state object. The true argument is passed through to the
        /// state machine unchanged.
        /// </summary>
        public void JumpToState(State state)
        {
            if (_Control == null)
                return;

            CancelConnections();

            if (controller == null)
                stateMachine.JumpToState(state, true);
        }

        /// <summary>
        /// Unlike JumpToState, this drives the state machine even while an external controller is
        /// attached. RouteTo and the timeline JumpAction use it.
        /// </summary>
        public void JumpToStateSM(State state)
        {
            if (_Control == null)
                return;

            CancelConnections();

            stateMachine.JumpToState(state, true);

            if (VLog.IsDebugLevel) VLog.Debug(this, string.Format(SR.E22402, state.Name, state.StateID, state.StateType));
        }

        /// <summary>
        /// Invokes the Next method through the state machine, the same path a bound method call
        /// takes. Under a controller nothing happens and false is returned.
        /// </summary>
        bool IAnimation.Next()
        {
            if (_Control == null)
                return false;

            CancelConnections();

            if (controller == null)
                return stateMachine.InvokeUnnamedMethod(_Next, this, EventArgs.Empty);

            return false;
        }

        bool IAnimation.Prev()
        {
            if (_Control == null)
                return false;

            CancelConnections();

            if (controller == null)
                return stateMachine.InvokeUnnamedMethod(_Prev, this, EventArgs.Empty);

            return false;
        }

        void IAnimation.Stop()
        {
            if (_Control == null)
                return;

            CancelConnections();

            if (controller == null)
                stateMachine.Stop();
        }

        /// <summary>
        /// A backward flag becomes SMDirection.Backward. The two null arguments leave stop time and
        /// start time to the state machine.
        /// </summary>
        void IAnimation.StartPlaying(StateConnection c, bool backward, double speed)
        {
            if (_Control == null)
                return;

            CancelConnections();

            if (controller == null)
                stateMachine.StartPlaying(c, backward ? SMDirection.Backward : SMDirection.Forward, speed, null, null);
        }

        /// <summary>
        /// Bypasses the controller check, as JumpToStateSM does, and logs the connection name for
        /// the chosen direction when debug logging is on.
        /// </summary>
        public void StartPlayingSM(StateConnection c, bool backward, double speed)
        {
            if (_Control == null)
                return;

            CancelConnections();

            stateMachine.StartPlaying(c, backward ? SMDirection.Backward : SMDirection.Forward, speed, null, null);
            if (VLog.IsDebugLevel) VLog.Debug(this, string.Format(SR.E22403, (backward) ? c.NameBackward : c.NameForeward, c.ConnectionID, speed));
        }

        /// <summary>
        /// Only slices owned by this animation play. The state and connection outputs are zeroed
        /// first, because slice playback is not on a state or connection. This path does not check
        /// for an external controller.
        /// </summary>
        void IAnimation.StartPlaying(ISlice slice, bool backward, double position, double speed)
        {
            if (_Control == null)
                return;

            CancelConnections();

            if (slice != null && slice.Animation == this)
            {
                _ConnectionID.SetValue(0);
                _ConnectionName.SetValue("");
                _StateCurrentID.SetValue(0);
                _StateStartID.SetValue(0);
                _StateTargetID.SetValue(0);
                invalidateOutputs = true;
                stateMachine.StartPlaying(slice, backward ? SMDirection.Backward : SMDirection.Forward, position, speed);
            }
        }


        /// <summary>
        /// True only while the state machine status is Playing. Being on a state or stopped reads
        /// false.
        /// </summary>
        bool IAnimation.Playing
        {
            get { return stateMachine.status == SMStatus.Playing; }
        }

        /// <summary>
        /// Returns true once a route leg or a jump has started. It returns false for a null state,
        /// for an unknown first connection, or when no route exists and jumping is not allowed.
        /// </summary>
        public bool RouteTo(State state, RouteOption options)
        {
            if (state == null)
                return false;

            List<int> connections;
            if (RouteTo(state.StateID, (options & RouteOption.InterruptPlayingConnection) != 0, out connections))
            {
                // Route entries are signed connection IDs. A negative entry is the backward
                // direction. Only the first leg is started here, at speed 10.
                int connectionID = connections[0];
                bool backward = false;
                if (connectionID < 0)
                {
                    connectionID = -connectionID;
                    backward = true;
                }
                // The connection indexer can return null for an ID that no longer exists. The
                // method then falls through and returns false.
                var connection = this.Logic.Connections[connectionID];
                if (connection != null)
                {
                    StartPlayingSM(connection, backward, 10);
                    return true;
                }
            }
            else
            {
                if (VLog.IsDebugLevel) VLog.Debug(global::SR.Animation_Module, SR.E22404);

                // Without this option a missing route leaves the animation where it is and reports
                // false.
                if ((options & RouteOption.JumpIfNoRouteFound) != 0)
                {
                    JumpToStateSM(state);
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Finds the shortest route from the current state. When idle or not on a state, the search
        /// starts at the target itself. While a connection is playing, the search starts at the
        /// state it is heading for, but only when interrupting is allowed. A negative status ID
        /// means the connection is playing backward, toward Mark1.
        /// </summary>
        private bool RouteTo(int stateTo, bool interruptPlayingConnection, out List<int> connections)
        {
            connections = null;
            if (_Control == null)
                return false;

            int stateFrom = stateTo;
            switch (StateMachineStatus)
            {
                case SMStatus.OnState:
                    stateFrom = StateMachineStatusID;
                    break;
                case SMStatus.Playing:
                    if (!interruptPlayingConnection)
                        return false;
                    // If the connection cannot be looked up, stateFrom stays equal to stateTo.
                    try // try to get the target state - whether backwards or forwards
                    {
                        if (StateMachineStatusID > 0)
                            stateFrom = this.Logic.Connections[StateMachineStatusID].Mark2.State.StateID;
                        else
                            stateFrom = this.Logic.Connections[-StateMachineStatusID].Mark1.State.StateID;
                    }
                    catch { }
                    break;
            }

            try
            {
                // Routing errors are logged and treated as "no route", so the caller may fall back
                // to a jump.
                connections = AnimationRouting.CalculateShortestRoute(stateFrom, stateTo);
            }
            catch (Exception ex)
            {
                VLog.Error(this, SR.E22405, ex, VPopup.DesignOnly);
            }

            // Success means a non-empty list. Both null and an empty route count as failure.
            return connections != null && connections.Count > 0;
        }

        /// <summary>
        /// Maps the built-in commands to their method objects. Unknown commands give null, and so
        /// do all commands on scene and project data, whose method fields are never created.
        /// </summary>
        internal VAnimationMethod GetStateMachineCommandMethod(StateMachineCommand cmd)
        {
            switch (cmd)
            {
                case StateMachineCommand.Next: return _Next;
                case StateMachineCommand.Prev: return _Prev;
                case StateMachineCommand.Begin: return _Begin;
                case StateMachineCommand.End: return _End;
                case StateMachineCommand.Present: return _Present;
                default:
                    return null;
            }
        }

        public event DurationEventHandler EndTargeted;
        public event EventHandler EndReached;
        public event DurationEventHandler BeginTargeted;
        public event EventHandler BeginReached;
        public event EventHandler Presented;

        /// <summary>
        /// The static event is queued for bindings first, then the .NET event is raised with the
        /// same argument object, so both see the same duration.
        /// </summary>
        internal void OnEndTargeted(double duration)
        {
            var evtArgs = new DurationEventArgs(duration);
            _EndTargeted.EnqueueFire(evtArgs);
            if (EndTargeted != null)
                EndTargeted(this, evtArgs);
        }

        internal void OnEndReached()
        {
            _EndReached.EnqueueFire(EventArgs.Empty);
            if (EndReached != null)
                EndReached(this, EventArgs.Empty);
        }

        internal void OnBeginTargeted(double duration)
        {
            var evtArgs = new DurationEventArgs(duration);
            _BeginTargeted.EnqueueFire(evtArgs);
            if (BeginTargeted != null)
                BeginTargeted(this, evtArgs);
        }

        internal void OnBeginReached()
        {
            _BeginReached.EnqueueFire(EventArgs.Empty);
            if (BeginReached != null)
                BeginReached(this, EventArgs.Empty);
        }

        internal void OnPresented()
        {
            _Presented.EnqueueFire(EventArgs.Empty);
            if (Presented != null)
                Presented(this, EventArgs.Empty);
        }
        #endregion

        #region Host Memory
        /// <summary>
        /// Cached result of GetHostStatus, refreshed only in OnStateMachineStatusChanged, so reads
        /// never touch the logic collections.
        /// </summary>
        private Zalrafen.Remoting4.Templates.HostStatus hostStatus;

        Zalrafen.Remoting4.Templates.HostStatus IHostStatus.HostStatus
        {
            get { return hostStatus; }
        }

        /// <summary>
        /// Gives STATE when on a known state, and TRANSITION when playing a known connection toward
        /// a known state. Everything else gives UNKNOWN: other status values, an ID that is no
        /// longer in the logic, or a missing target state.
        /// </summary>
        private Zalrafen.Remoting4.Templates.HostStatus GetHostStatus()
        {
            if (smStatus == SMStatus.OnState)
            {
                // The false argument to the state indexer is passed the same way as in the command
                // lookups. A missing ID yields null here, which falls through to UNKNOWN.
                State state = logic.States[smStatusID, false];
                if (state != null)
                    return Zalrafen.Remoting4.Templates.HostStatus.STATE(smStatusID, ConvertStateType(state.StateType));
            }

            if (smStatus == SMStatus.Playing)
            {
                // smStatusID is signed while playing. The sign gives the direction, and the
                // absolute value is the connection ID.
                StateConnection conn = logic.Connections[Math.Abs(smStatusID)];
                if (conn != null)
                {
                    // The reported target is the state the connection is heading for: Mark1 when
                    // backward, Mark2 when forward.
                    int StateID = smStatusID < 0 ? conn.Mark1.State.StateID : conn.Mark2.State.StateID;
                    State state = logic.States[StateID, false];

                    if (state != null)
                        return Zalrafen.Remoting4.Templates.HostStatus.TRANSITION(smStatusID, StateID, ConvertStateType(state.StateType));
                }
            }

            return Zalrafen.Remoting4.Templates.HostStatus.UNKNOWN;
        }

        protected override void OnNameChanged()
        {
            this.InvalidateModel(); // Only required to update AnimationModel tag
            base.OnNameChanged();
        }
        #endregion

        /// <summary>
        /// Last status pushed by the state machine, kept with its signed ID for routing and batch
        /// waits.
        /// </summary>
        public SMStatus StateMachineStatus
        {
            get { return smStatus; }
        }
        public int StateMachineStatusID
        {
            get { return smStatusID; }
        }

        /// <summary>
        /// The cached host status is refreshed on every status change, so HostStatus readers and
        /// the batch wait never look it up from logic themselves.
        /// </summary>
        internal void OnStateMachineStatusChanged(SMStatus status, int id)
        {
            // Status and ID are stored before GetHostStatus reads them, and the event fires last,
            // so handlers already see the new host status.
            smStatus = status;
            smStatusID = id;
            this.hostStatus = GetHostStatus();

            if (StateMachineStatusChanged != null)
                StateMachineStatusChanged(this, EventArgs.Empty);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SMStatus smStatus;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int smStatusID;

        public event EventHandler StateMachineStatusChanged;
		
        /// <summary>
        /// Recomputes the animation type with UI refresh allowed, then drops the cached model and
        /// routing so both are rebuilt from the new graph.
        /// </summary>
        private void AnimationStateTopologyChanged(object sender, EventArgs e)
        {
            UpdateAnimationType(true);
            InvalidateModel();
        }

        
        /// <summary>
        /// Clears the cached routing and model so they are rebuilt on next access. A controller,
        /// routing control, or data animation also pushes the invalidation up to the controller or
        /// site, so anything holding the parent model sees the change.
        /// </summary>
        public override void InvalidateModel()
        {
            animationRouting = null;
            animationModel = null;
            // After disposal only the caches are cleared. The site and controller are left
            // untouched.
            if (!IsDisposed)
            {
                // Any model-affecting change marks the site as needing to be saved.
                Site.NeedSave = true;

                if (controller != null)
                {
                    controller.InvalidateModel();
                }
                else if (IsRoutingControl)
                {
                    Site.InvalidateModel();
                }
                else if (animationFunction != AnimationFunction.Normal && animationFunction != AnimationFunction.MainAnimation)
                {
                    Site.InvalidateModel();
                }
            }
        }

        #region Secondary Outputs

        #region Connection
        /// <summary>
        /// Signed like the state-machine status: Animate stores the negated ID for backward
        /// playback and 0 when not on a connection.
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("Connection")]
        public int ConnectionID { get { return _ConnectionID.Value; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal VInt32 _ConnectionID;

        /// <summary>
        /// Name for the playing direction, forward or backward, or empty when not on a connection.
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("Connection")]
        public string ConnectionName { get { return _ConnectionName.Value; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal VString _ConnectionName;
        #endregion

        #region State
        /// <summary>
        /// The ID of the current state
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("State")]
        public int StateCurrentID { get { return _StateCurrentID.Value; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal VInt32 _StateCurrentID;

        /// <summary>
        /// State the current connection started from. With backward playback this is the
        /// connection's Mark2 state.
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("State")]
        public int StateStartID { get { return _StateStartID.Value; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal VInt32 _StateStartID;

        /// <summary>
        /// The ID of the state the animation is moving to. Equals the StateCurrentID when on a state.
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("State")]
        public int StateTargetID { get { return _StateTargetID.Value; } }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected VInt32 _StateTargetID;

        #endregion

        #endregion

        #region Methods and Events

        /// <summary>
        /// Category for the state-machine events and methods, and the default category for
        /// user-added methods.
        /// </summary>
        internal const string METHODS_CATEGORY = "StateMachine";

        /// <summary>
        /// Built-in state-machine methods. They are created only for normal and main animations and
        /// stay null for scene and project data.
        /// </summary>
        private VAnimationMethod _Begin;
        private VAnimationMethod _End;
        private VAnimationMethod _Next;
        private VAnimationMethod _Prev;
        private VAnimationMethod _Present;

        /// <summary>
        /// Static events mirrored by the .NET events of the same names. The On methods queue them
        /// before raising those events.
        /// </summary>
        private VStaticEvent _EndTargeted;
        private VStaticEvent _EndReached;
        private VStaticEvent _BeginTargeted;
        private VStaticEvent _BeginReached;
        private VStaticEvent _Presented;
        #endregion



        // Constructors
        public Animation(VSite site, string name)
            : this(site, name, AnimationFunction.Normal)
        {
        }

        

        /// <summary>
        /// Enabled value seen at the last group Z pass. Comparing against it lets the state machine
        /// be told only on the switch from enabled to disabled.
        /// </summary>
        internal bool smEnabled = true;


        #region Generated constructor
        /// <summary>
        /// Members that depend on the function are created in two blocks around the shared
        /// collections. The state machine is created last, and only then can UpdateAnimationType do
        /// its work.
        /// </summary>
        internal Animation(VSite site, string name, AnimationFunction animationFunction)
            : base(site, name)
        {
            this.animationFunction = animationFunction;
            // Only normal and main animations get a controller property and the static events, in
            // group a.
            if (this.animationFunction == AnimationFunction.Normal || this.animationFunction == AnimationFunction.MainAnimation)
            {
                _Control = new VController<Zalrafen.Kernel.Animation.IAnimationController>(BGroup.A | BGroup.B, this, null);
                _EndTargeted = new VStaticEvent(BGroup.a, this, "EndTargeted", METHODS_CATEGORY);
                _EndReached = new VStaticEvent(BGroup.a, this, "EndReached", METHODS_CATEGORY);
                _BeginTargeted = new VStaticEvent(BGroup.a, this, "BeginTargeted", METHODS_CATEGORY);
                _BeginReached = new VStaticEvent(BGroup.a, this, "BeginReached", METHODS_CATEGORY);
                _Presented = new VStaticEvent(BGroup.a, this, "Presented", METHODS_CATEGORY);

            }
            channels = new ChannelCollection(this);
            slices = new SliceCollection(this);
            logic = new Logic(this);
            _GlobalSpeed = new VSingle(BGroup.B, this, 100.0F);
            _Enabled = new VBoolean(BGroup.B, this, true);
            // UpdateAnimationType returns early while stateMachine is null, so any type update
            // triggered by the empty slice below is skipped. The explicit call after the state
            // machine exists sets the first type and hidden flags.
            HookupEvents();
            CreateEmptySlice();
            id = Guid.NewGuid();
            if (this.animationFunction == AnimationFunction.Normal || this.animationFunction == AnimationFunction.MainAnimation)
            {
                _AutoBegin = new VBoolean(BGroup.B, this, true);
                _Begin = new VAnimationMethod(BGroup.A, this, StateMachineCommand.Begin);
                _Next = new VAnimationMethod(BGroup.A, this, StateMachineCommand.Next);
                _Prev = new VAnimationMethod(BGroup.A, this, StateMachineCommand.Prev);
                _Present = new VAnimationMethod(BGroup.A, this, StateMachineCommand.Present);
                _End = new VAnimationMethod(BGroup.A, this, StateMachineCommand.End);
                // The connection and state outputs live in group c, which validation raises when
                // outputs must be refreshed.
                _ConnectionID = new VInt32(BGroup.c, this, 0);
                _ConnectionName = new VString(BGroup.c, this, "");
                _StateCurrentID = new VInt32(BGroup.c, this, 0);
                _StateStartID = new VInt32(BGroup.c, this, 0);
                _StateTargetID = new VInt32(BGroup.c, this, 0);

            }
            else if (this.animationFunction == AnimationFunction.SceneData)
            {
                // A new scene-data animation starts with one state of type PresentedDefault.
                logic.States.Add(SR.Scene_Module, false).StateType = StateType.PresentedDefault;
            }

            stateMachine = new StateMachine(this);
            UpdateAnimationType();
            // Project data enables multithreading on its binding collections. The final
            // deserialization callback repeats this for loaded project data.
            if (IsProjectData)
            {
                Sources.EnableMultithreading(true);
                Targets.EnableMultithreading(true);
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Name objects are released only on an explicit dispose, before the base class
                // disposes the rest.
                channels.ReleaseAllNameObjects();
            }

            base.Dispose(disposing);
        }

        #endregion

        
        #region Generated Serialization
        /// <summary>
        /// The write order must match Deserialize field for field. Version 8 appended
        /// autoPlayFlags, so older data keeps the default flags on read.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            SelectionContext selCtx = context.Context as SelectionContext;
            // The animation counts as selected only when the serialization context is a selection
            // whose container is this animation's parent and which selects it.
            bool isSelected = selCtx != null && Parent == selCtx.Selection.Container && selCtx.Selection.IsSelected(this) != SelectionMode.None;
            // Channels are fixed up against the selection only for a selected animation. Otherwise
            // null is passed.
            channels.FixupSerialisation(isSelected ? selCtx.Selection : null);

            base.Serialize(serializer, context);
            serializer.WriteVersion(8);
            serializer.Write(channels);
            serializer.Write(slices);
            serializer.Write(logic);
            serializer.Write(_Control);
            serializer.Write(stateMachine);
            serializer.Write(_GlobalSpeed);
            serializer.Write(_Enabled);
            serializer.Write(_EndTargeted);
            serializer.Write(_EndReached);
            serializer.Write(_BeginTargeted);
            serializer.Write(_BeginReached);
            serializer.Write(_Presented);
            serializer.Write(_Next);
            serializer.Write(_Prev);
            serializer.Write(_Begin);
            serializer.Write(_End);
            serializer.Write(_Present);
            serializer.Write(_AutoBegin);
            serializer.Write(_ConnectionID);
            serializer.Write(_ConnectionName);
            serializer.Write(_StateCurrentID);
            serializer.Write(_StateStartID);
            serializer.Write(_StateTargetID);
            serializer.Write((byte)animationFunction);
            serializer.Write((byte)autoPlayFlags);    // V8
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Reading accepts any stored version up to 8. Fields before the flags are read the
            // same way for every version.
            byte v = deserializer.ReadVersion(8);
            channels = (ChannelCollection)deserializer.ReadObject();
            slices = (SliceCollection)deserializer.ReadObject();
            logic = (Logic)deserializer.ReadObject();
            _Control = (VController<Zalrafen.Kernel.Animation.IAnimationController>)deserializer.ReadObject();
            stateMachine = (StateMachine)deserializer.ReadObject();
            _GlobalSpeed = (VSingle)deserializer.ReadObject();
            _Enabled = (VBoolean)deserializer.ReadObject();
            // Reset to true whatever Enabled was saved as, so if the stored Enabled is false the
            // first group Z pass sees the change and calls Disabled.
            smEnabled = true;
            _EndTargeted = (VStaticEvent)deserializer.ReadObject();
            _EndReached = (VStaticEvent)deserializer.ReadObject();
            _BeginTargeted = (VStaticEvent)deserializer.ReadObject();
            _BeginReached = (VStaticEvent)deserializer.ReadObject();
            _Presented = (VStaticEvent)deserializer.ReadObject();
            _Next = (VAnimationMethod)deserializer.ReadObject();
            _Prev = (VAnimationMethod)deserializer.ReadObject();
            _Begin = (VAnimationMethod)deserializer.ReadObject();
            _End = (VAnimationMethod)deserializer.ReadObject();
            _Present = (VAnimationMethod)deserializer.ReadObject();
            _AutoBegin = (VBoolean)deserializer.ReadObject();
            _ConnectionID = (VInt32)deserializer.ReadObject();
            _ConnectionName = (VString)deserializer.ReadObject();
            _StateCurrentID = (VInt32)deserializer.ReadObject();
            _StateStartID = (VInt32)deserializer.ReadObject();
            _StateTargetID = (VInt32)deserializer.ReadObject();
            // The function is stored as a byte after all property objects, and it decides the
            // shape of the rest of the object.
            animationFunction = (AnimationFunction)deserializer.ReadByte();

            if (v >= 8)
            {
                autoPlayFlags = (AutoPlayFlags)deserializer.ReadByte();
            }
        }

        /// <summary>
        /// Scene data loaded without states gets its default presented state, with every channel
        /// included. A fresh id means structure comparisons against pre-load copies fail. With
        /// AutoBegin off, the stored outputs are reset so playback does not resume where it was
        /// saved.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Runs after the whole object has been read, so logic and channels are complete when
            // the default scene state is made.
            if (animationFunction == AnimationFunction.SceneData && logic.States.Count == 0)
            {
                State presState = logic.States.Add("Scene", false);

                presState.StateType = StateType.PresentedDefault;

                // Add data channels
                foreach (ChannelBase channel in Channels)
                {
                    presState.SetStateData(channel, StateData.Included);
                }
            }

            // Deserialize replaced channels, slices and logic, so their events are hooked to this
            // animation here, as the constructor does for new ones.
            HookupEvents();
            id = Guid.NewGuid();
            // Scene and project data have no AutoBegin, so the null check skips them.
            if (_AutoBegin != null && !_AutoBegin.Value)
            {
                _ConnectionID.SetValue(0);
                _ConnectionName.SetValue("");
                _StateCurrentID.SetValue(0);
                _StateStartID.SetValue(0);
                _StateTargetID.SetValue(0);
            }

            // Time marks are rebuilt from the loaded logic before the type is computed.
            logic.Marks.FindAllTimeMarks();

            // During loading the type is updated without refreshing editors.
            UpdateAnimationType(false);
        }

        /// <summary>
        /// Runs after the whole load has finished, when binding collections exist, and enables
        /// multithreading for project data as the constructor does.
        /// </summary>
        void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
        {
            if (IsProjectData)
            {
                Sources.EnableMultithreading(true);
                Targets.EnableMultithreading(true);
            }
        }

        private void HookupEvents()
        {
            // Adding, moving or removing a channel bumps the generation and reports the channel as
            // changed.
            channels.ChannelAdded += channels_Modified;
            channels.ChannelMoved += channels_Modified;
            channels.ChannelRemoved += channels_Modified;

            slices.SliceAdded += slices_Modified;
            slices.SliceMoved += slices_Modified;
            slices.SliceRemoved += slices_Modified;
            slices.SliceChanged += slices_Modified;

            // Logic changes also recompute the animation type. Connection updates notify UI
            // listeners, and topology changes rebuild type and model.
            logic.Modified += logic_Modified;
            logic.Connections.Updated += Connections_Updated;
            logic.StateTopologyChanged += AnimationStateTopologyChanged;

            logic.States.Modified += States_Modified;

            // Removing a binding lets each channel drop what depended on it. Any change to either
            // binding collection invalidates the model.
            Targets.BindingRemoved += Targets_BindingRemoved;

            Sources.Modified += Sources_Modified;
            Targets.Modified += Targets_Modified;
        }

        #endregion

        /// <summary>
        /// Equal id and generation means identical structure. Each structural change bumps the
        /// generation.
        /// </summary>
        private bool CompareWith(Animation anim)
        {
            if (anim == null || anim.id != this.id || anim.generation != this.generation)
                return false;

            return true;
        }


        /// <summary>
        /// Built from AnimationModel on first access and cleared by InvalidateModel, so routes
        /// always match the current state graph.
        /// </summary>
        private Zalrafen.Remoting4.Templates.Routing animationRouting;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Zalrafen.Remoting4.Templates.Routing AnimationRouting
        {
            get
            {
                // The routing is built from AnimationModel while this lock is held, and that
                // getter takes the same lock, which is allowed because the lock is re-entrant for
                // the same thread.
                lock (this)
                {
                    if (animationRouting == null)
                        animationRouting = new Zalrafen.Remoting4.Templates.Routing(this.AnimationModel);
                    
                    return animationRouting;
                }
            }
        }

        /// <summary>
        /// Most types map by name. Normal becomes Intermediate and Presented becomes
        /// PresentedIntermediate, and any unlisted value gives Unknown.
        /// </summary>
        public static Zalrafen.Remoting4.SceneModel.State.StateType ConvertStateType(StateType s)
        {
            switch (s)
            {
                case StateType.Normal: return Zalrafen.Remoting4.SceneModel.State.StateType.Intermediate;
                case StateType.Begin: return Zalrafen.Remoting4.SceneModel.State.StateType.Begin;
                case StateType.BeginDefault: return Zalrafen.Remoting4.SceneModel.State.StateType.BeginDefault;
                case StateType.End: return Zalrafen.Remoting4.SceneModel.State.StateType.End;
                case StateType.EndDefault: return Zalrafen.Remoting4.SceneModel.State.StateType.EndDefault;
                case StateType.PresentedDefault: return Zalrafen.Remoting4.SceneModel.State.StateType.PresentedDefault;
                case StateType.Presented: return Zalrafen.Remoting4.SceneModel.State.StateType.PresentedIntermediate;
            }
            return Zalrafen.Remoting4.SceneModel.State.StateType.Unknown;
        }

        /// <summary>
        /// Built lazily under lock(this), the same lock InvalidateModel's callers and
        /// AnimationRouting use. State and connection data are included only for normal and main
        /// animations. Data channels holding a sub-animation add the child model, named by the
        /// channel path without its root.
        /// </summary>
        private Zalrafen.Remoting4.SceneModel.AnimationModel animationModel;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Zalrafen.Remoting4.SceneModel.AnimationModel AnimationModel
        {
            get
            {
                lock (this)
                {
                    if (animationModel == null)
                    {
                        // This local shadows the field, which is assigned only at the end through
                        // OnAnimationModelCreated, so a half-built model is never cached.
                        var animationModel = new Zalrafen.Remoting4.SceneModel.AnimationModel();
                        animationModel.Tag = this;
                        // The top-level data model is built with a null state. Presented states
                        // below get their own data model built for that state.
                        animationModel.DataModel = this.Channels.CreateDataModel(null);

                        if (this.animationFunction == AnimationFunction.Normal || this.animationFunction == AnimationFunction.MainAnimation)
                        {
                            foreach (var s in this.logic.States)
                            {
                                var state = new Zalrafen.Remoting4.SceneModel.State() { ID = s.StateID, Name = s.Name };
                                state.Type = ConvertStateType(s.StateType);

                                if (s.StateType == StateType.Presented || s.StateType == StateType.PresentedDefault)
                                {
                                    state.DataModel = this.Channels.CreateDataModel(s);
                                    state.DisplayName = s.DisplayName;
                                    state.Category = s.Category;
                                    // Channel IDs are sent as one comma-joined string, or null
                                    // when the state has none.
                                    state.ChannelIds = s.ChannelIds != null ? string.Join(",", s.ChannelIds) : null;
                                    state.Description = s.Description;
                                    state.Keywords = s.Keywords != null ? Template.KeywordsToCSV(new ReadOnlyCollection<string>(s.Keywords)) : null;
                                    if (s.Thumbnail != null)
                                    {
                                        using (var ms = new MemoryStream())
                                        {
                                            // The thumbnail is encoded as PNG and sent as a Base64
                                            // string.
                                            s.Thumbnail.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                            state.Thumbnail = Convert.ToBase64String(ms.ToArray());
                                        }
                                    }
                                    // ThumbnailArea is kept in percent and sent as fractions
                                    // rounded to 3 places. 25.5 becomes 0.255.
                                    state.ThumbnailArea = new System.Windows.Rect(Math.Round(s.ThumbnailArea.X / 100.0f, 3), Math.Round(s.ThumbnailArea.Y / 100.0f, 3), Math.Round(s.ThumbnailArea.Width / 100.0f, 3), Math.Round(s.ThumbnailArea.Height / 100.0f, 3));
                                }
                                animationModel.States.Add(state);
                            }

                            // Connections are added in ID order, so the model lists them the same
                            // way each time it is rebuilt.
                            StateConnection[] connections = this.logic.Connections.GetConnectionsSortedByID();
                            foreach (var c in connections)
                            {
                                // From and To always follow Mark1 and Mark2. The reverse direction
                                // is carried by NameReverse and DataPointReverse.
                                Zalrafen.Remoting4.SceneModel.Connection connection = new Zalrafen.Remoting4.SceneModel.Connection() { ID = c.ConnectionID, Name = c.NameForeward, NameReverse = c.NameBackward, From = c.Mark1.State.StateID, To = c.Mark2.State.StateID, Duration = c.Duration, DataPoint = c.DataPoint, DataPointReverse = c.DataPointReverse };
                                // The direction starts empty and gets the Forward and Backward
                                // bits ORed in from the connection's routing flags.
                                connection.RoutingDirection = 0;
                                if (c.RoutingDirection.HasFlag(RoutingDirection.Forward))
                                    connection.RoutingDirection |= Zalrafen.Remoting4.SceneModel.Connection.Direction.Forward;
                                if (c.RoutingDirection.HasFlag(RoutingDirection.Backward))
                                    connection.RoutingDirection |= Zalrafen.Remoting4.SceneModel.Connection.Direction.Backward;

                                animationModel.Connections.Add(connection);
                            }
                        }

                        // This runs for every animation function, so scene and project data still
                        // carry their sub-animations.
                        foreach (ChannelBase channel in this.Channels)
                        {
                            if (channel is IDataChannel)
                            {
                                if (((IDataChannel)channel).SubAnimation is IAnimation)
                                {
                                    // Reading the child's model builds it under the child's own
                                    // lock while this lock is held.
                                    var childAnimationModel = ((IDataChannel)channel).SubAnimation.AnimationModel;
                                    // The getter returns the child's cached model object, so the
                                    // name set here stays on that object.
                                    childAnimationModel.Name = ChannelCollection.RemoveRootFromFullName(channel.TreeNode.FullName);
                                    animationModel.Animations.Add(childAnimationModel);
                                }
                            }
                        }

                        // Derived classes may adjust or replace the model. Whatever they return is
                        // what gets cached and returned.
                        this.animationModel = OnAnimationModelCreated(animationModel);
                    }

                    return this.animationModel;
                }
            }
        }

        protected virtual Zalrafen.Remoting4.SceneModel.AnimationModel OnAnimationModelCreated(Zalrafen.Remoting4.SceneModel.AnimationModel animationModel)
        {
            return animationModel;
        }

        #region IUniqueID Members

        /// <summary>
        /// Writes id and generation, the pair CompareUID and CompareWith treat as structural
        /// identity.
        /// </summary>
        public void SerializeUniqueID(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.WriteStruct(id);
            serializer.Write(generation);
        }

        public void DeserializeUniqueID(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);
            id = deserializer.ReadStruct<Guid>();
            generation = deserializer.ReadInt32();
        }

        /// <summary>
        /// Any object that is not an Animation compares unequal. Otherwise this applies the same id
        /// and generation test as CompareWith.
        /// </summary>
        public bool CompareUID(object with)
        {
            Animation a = with as Animation;
            if (a == null)
                return false;

            return (a.id == this.id && a.generation == this.generation);
        }

        #endregion


        #region  Logic functions

        public void CreateEmptySlice()
        {
            string sliceName;
            uint sliceOrd;
            // Always asks the collection for a unique name and ordinal. Only the name is
            // overridden for the first slice.
            slices.GetUniqueName(out sliceName, out sliceOrd);

            // GetUniqueName yields a suffixed name even for the first slice, so the first slice is
            // forced to "default".
            if (slices.Count == 0)
                sliceName = "default"; // otherwise a "default_1" is returned

            var slice = new Slice(sliceName, sliceOrd, this);
            slices.Add(slice);
        }

        /// <summary>
        /// Name and ordinal come from the collection, so this never throws on duplicates, unlike
        /// the overload that takes them.
        /// </summary>
        public Slice AddSlice()
        {
            string sliceName;
            uint sliceOrd;
            slices.GetUniqueName(out sliceName, out sliceOrd);

            var slice = new Slice(sliceName, sliceOrd, this);

            slices.Add(slice);
            return slice;
        }

        /// <summary>
        /// Duplicate names or ordinals throw instead of being renamed.
        /// </summary>
        public Slice AddSlice(string sliceName, uint sliceOrdinal)
        {
            if (!slices.IsUniqueName(sliceName))
                throw new AnimationException("Slice name already exists.");

            if (!slices.IsUniqueOrdinal(sliceOrdinal))
                throw new AnimationException("Slice ordinal already exists.");

            var slice = new Slice(sliceName, sliceOrdinal, this);

            slices.Add(slice);
            return slice;
        }

        /// <summary>
        /// The factory does the work. This animation is passed as owner together with value, kind,
        /// type and path.
        /// </summary>
        public ChannelBase CreateChannel(object value, bool dataChannel, Type type, params object[] path)
        {
            return ChannelFactory.CreateChannel(value, this, dataChannel, type, path);
        }

        /// <summary>
        /// Each structural handler bumps the generation before reporting, so a model built in
        /// response already belongs to the new generation.
        /// </summary>
        private void channels_Modified(object sender, ChannelBase channel)
        {
            this.IncreaseGeneration();
            this.OnAnimationChanged(channel);
        }

        private void slices_Modified(object sender, ISlice slice)
        {
            this.IncreaseGeneration();
            this.OnAnimationChanged(slice);
        }

        /// <summary>
        /// Logic changes update the type without refreshing editors, before listeners are told.
        /// </summary>
        private void logic_Modified(object sender, EventArgs e)
        {
            this.IncreaseGeneration();
            this.UpdateAnimationType(false);
            this.OnAnimationChanged(logic);
        }

        private void IncreaseGeneration()
        {
            this.generation++;
        }

        #region AnimationType update
        /// <summary>
        /// AnimationType depends only on shape: no slices gives Unknown, any states give
        /// ComplexLogic, otherwise more than one slice gives SimpleMultiSlice, else Simple. The
        /// state-machine members are hidden below ComplexLogic, under a controller, or for routing
        /// control. Scene and project data skip this, since those members are never created for
        /// them.
        /// </summary>
        private void UpdateAnimationType(bool refreshUiAllowed = true)
        {
            if (this.IsDisposed)
                return;

            if (animationFunction == AnimationFunction.SceneData || animationFunction == AnimationFunction.ProjectData)
                return;

            // Null only while the constructor runs, before the state machine exists.
            if (stateMachine == null)
                return;

            AnimationType newAnimationType = AnimationType.Unknown;
            // A missing logic or slice collection, or zero slices, counts as Unknown.
            if (logic == null || slices == null || slices.Count == 0)
                newAnimationType = AnimationType.Unknown;
            else if (logic.States.Count > 0)
                newAnimationType = AnimationType.ComplexLogic;
            else if (slices.Count > 1)
                newAnimationType = AnimationType.SimpleMultiSlice;
            else
                newAnimationType = AnimationType.Simple;

            // Relies on the enum order that puts the complex types above the simple ones.
            bool hideAnimationControllerProperties = newAnimationType < AnimationType.ComplexLogic
                || _Control.Value != null
                || IsRoutingControl
                ;

            // These members exist only for normal and main animations, which is why scene and
            // project data returned earlier.
            _AutoBegin.Hidden = hideAnimationControllerProperties;
            _Enabled.Hidden = hideAnimationControllerProperties;
            _Begin.Hidden = hideAnimationControllerProperties;
            _Next.Hidden = hideAnimationControllerProperties;
            _Prev.Hidden = hideAnimationControllerProperties;
            _Present.Hidden = hideAnimationControllerProperties;
            _End.Hidden = hideAnimationControllerProperties;

            _ConnectionID.Hidden = hideAnimationControllerProperties;
            _ConnectionName.Hidden = hideAnimationControllerProperties;
            _StateCurrentID.Hidden = hideAnimationControllerProperties;
            _StateStartID.Hidden = hideAnimationControllerProperties;
            _StateTargetID.Hidden = hideAnimationControllerProperties;

            _EndTargeted.Hidden = hideAnimationControllerProperties;
            _EndReached.Hidden = hideAnimationControllerProperties;
            _BeginTargeted.Hidden = hideAnimationControllerProperties;
            _BeginReached.Hidden = hideAnimationControllerProperties;
            _Presented.Hidden = hideAnimationControllerProperties;

            foreach (VMethod vm in Methods)
            {
                // User-added methods have command 0 and follow the same visibility as the built-in
                // ones.
                if (vm is VAnimationMethod && ((VAnimationMethod)vm).smCommand == 0) // Only user items
                    vm.Hidden = hideAnimationControllerProperties;
            }

            bool animTypeChanged = this.animationType != newAnimationType;
            // The field is updated before the GlobalSpeed check, so MainAnimationControl below
            // reads the new type.
            this.animationType = newAnimationType;

            // GlobalSpeed
            _GlobalSpeed.Hidden = hideAnimationControllerProperties
                && (!IsMainAnimation || this.MainAnimationControl != MainAnimationControl.AutoPlay);

            // The event also fires when only the controller type changed since the last run.
            // lastAnimCtrlType is updated last so that change can be seen.
            if (((controller != null && lastAnimCtrlType != controller.ControllerType) || animTypeChanged) && AnimationTypeChanged != null)
                AnimationTypeChanged(this, EventArgs.Empty);

            if (animTypeChanged)
            {
                if (refreshUiAllowed && Zalrafen.Kernel.Gfx.VRenderer.DesignMode)
                    RefreshUI();
            }

            // A missing controller is stored as the enum's default value.
            lastAnimCtrlType = controller != null ? controller.ControllerType : default(AnimationControllerType);
        }
        /// <summary>
        /// Editors are refreshed only when a global bridge exists, the site is a live scene, and
        /// its handle is in use by the designer.
        /// </summary>
        private void RefreshUI()
        {
            if (Global.GLOBALBRIDGE == null)
                return;

            var scene = this.Site as Zalrafen.Kernel.Sys.VScene;
            if (scene == null || scene.IsDisposing || scene.IsDisposed)
                return;

            var handle = scene.SceneHandle as Zalrafen.Kernel.Sys.SceneHandle;
            if (handle == null)
                return;

            if (!handle.UsedBy.HasFlag(Zalrafen.Kernel.Sys.SceneUserType.Designer))
                return;

            Global.GLOBALBRIDGE.RefreshEditors(this, true);

        }

        private AnimationControllerType lastAnimCtrlType;

        #endregion



        /// <summary>
        /// Keeps the cached controller in step with the Control property. Any pending command batch
        /// is dropped, the old controller is detached before the new one is attached, and each side
        /// keeps exactly one link back to this animation.
        /// </summary>
        public void ValidateControllerProperty()
        {
            if (animationFunction == AnimationFunction.SceneData || animationFunction == AnimationFunction.ProjectData)
                return;

            // Acts only when the property differs from the cached controller. Repeated calls with
            // an unchanged Control do nothing.
            if (controller != _Control.Value)
            {
                ((IAnimation)this).SetCmdBatch(null);

                if (controller != null)
                    controller.ControlledAnimation = null;

                controller = _Control.Value;
                if (controller != null)
                    controller.ControlledAnimation = this;

                // The type and editors are refreshed only in design mode. At run time the hidden
                // flags keep their old values until the next type update.
                if (VRenderer.DesignMode)
                {
                    UpdateAnimationType(true);
                    RefreshUI();
                }
            }
        }

        /// <summary>
        /// The A group syncs the controller and may request output refresh. The Z group applies
        /// Enabled, runs the batch, then validates the state machine. Enabled is applied first so a
        /// disabled machine neither steps nor reacts to batch jumps.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // The monitor refresh runs for every animation function, before the function check
            // below.
            if ((groups & (BGroup.D | BGroup.E)) != 0 && AnimationMonitor != null)
            {
                OnChannelValuesChanged(null);
                AnimationMonitor(this, AnimationMonitorEventArgs.Refresh);
            }

            if (animationFunction == AnimationFunction.Normal || animationFunction == AnimationFunction.MainAnimation)
            {
                if ((groups & BGroup.A) != 0)
                {
                    ValidateControllerProperty();
                    // Outputs flagged during command calls are refreshed as groups a and b in the
                    // same pass.
                    if (invalidateOutputs)
                    {
                        invalidateOutputs = false;
                        groups |= BGroup.a | BGroup.b;
                    }
                }

                if ((groups & BGroup.Z) != 0)
                {
                    bool wasEnabled = smEnabled;
                    smEnabled = _Enabled.Value;
                    // Only a change from enabled to disabled notifies the state machine, not every
                    // frame spent disabled.
                    if (wasEnabled && !smEnabled)
                        stateMachine.Disabled();

                    ProcessAnimBatch(renderer);

                    // A disabled state machine is not validated, so it neither advances nor marks
                    // its outputs.
                    if (smEnabled && stateMachine.Validate(renderer, device))
                        groups |= BGroup.D | BGroup.E | BGroup.a | BGroup.b;

                    // invalidateOutputs is checked again after the batch and the machine have run,
                    // because they can set it during this frame.
                    if (invalidateOutputs)
                    {
                        invalidateOutputs = false;
                        groups |= BGroup.D | BGroup.E | BGroup.a | BGroup.b | BGroup.c;
                    }
                }
            }

            return groups;
        }

        /// <summary>
        /// An inner animation of a group prefixes the group's path and adds its own name with an
        /// underscore. For example, group path G_ and name Anim give G_Anim_. Any other controller
        /// gives an empty path.
        /// </summary>
        public string GroupPath
        {
            get
            {
                if (Control is AnimationGroup.InnerAnimation)
                    return ((AnimationGroup.InnerAnimation)Control).AnimationGroup.GroupPath + Name + "_";
                return "";
            }
        }

        /// <summary>
        /// Looks for the property channel of p and returns the clone's property. When p has no
        /// channel here, p comes back unchanged and clone stays null.
        /// </summary>
        public VProperty CloneChannel(VProperty p, IVComponent newTarget, out ChannelBase clone)
        {
            clone = null;
            foreach (ChannelBase channel in channels)
            {
                var propertyChannel = channel as PropertyChannel;
                if (propertyChannel != null && propertyChannel.VProperty == p)
                {
                    PropertyChannel newChannel = propertyChannel.Clone(newTarget);
                    newChannel.ReleaseReferences();
                    if (newChannel != null)
                    {
                        clone = newChannel;
                        return newChannel.VProperty;
                    }
                    return p;
                }
            }
            return p;
        }

        /// <summary>
        /// Event version of the channel clone. An unmatched event, or a failed clone, returns e.
        /// </summary>
        public VEvent CloneChannel(VEvent e, IVComponent newTarget, out ChannelBase clone)
        {
            clone = null;
            foreach (ChannelBase channel in channels)
            {
                var eventChannel = channel as EventChannel;
                if (eventChannel != null && eventChannel.Event == e)
                {
                    EventChannel newChannel = eventChannel.Clone(newTarget);
                    if (newChannel != null)
                    {
                        clone = newChannel;
                        return newChannel.Event;
                    }
                    return e;
                }
            }
            return e;
        }

        /// <summary>
        /// Marks group Z so the next validation runs the batch and state-machine pass.
        /// </summary>
        public void InvalidateTargets()
        {
            Invalidate(BGroup.Z);
        }

        public bool IsValidState(State state)
        {
            // Valid means not disposed, owned by this animation's logic and still in its state
            // collection.
            return state != null && !state.IsDisposed && state.Logic.Animation == this && logic.States.Contains(state);
        }

        public State[] States
        {
            get
            {
                // Returns a copy, so callers can iterate while states are added or removed.
                State[] states = new State[logic.States.Count];
                logic.States.CopyTo(states, 0);
                return states;
            }
        }

        public StateConnectionItem[] ConnectionItems
        {
            get
            {
                // For example, three connections give six items: each connection forward, then
                // reverse.
                StateConnection[] connections = logic.Connections.Collect(null);
                int count = connections.Length;
                StateConnectionItem[] items = new StateConnectionItem[count * 2];
                for (int i = 0; i < count; i++)
                {
                    // Each connection appears twice, forward at the even index and reverse at the
                    // odd one.
                    items[i * 2].Connection = connections[i];
                    items[i * 2].Reverse = false;
                    items[i * 2 + 1].Connection = connections[i];
                    items[i * 2 + 1].Reverse = true;
                }
                return items;
            }
        }

        /// <summary>
        /// Keeps the old connection if, after refresh, it still joins s1 to s2 in the same
        /// direction. Otherwise the connection between them is looked up anew.
        /// </summary>
        public StateConnectionItem RefreshConnection(StateConnection old, bool oldReverse, State s1, State s2)
        {
            if (s1 == null || s2 == null)
                return new StateConnectionItem(null, false);

            // A null old connection goes straight to the lookup by states.
            if (old != null)
            {
                StateConnection refreshed = logic.Connections.Refresh(old);
                if (refreshed != null)
                {
                    if (oldReverse)
                    {
                        if (refreshed.Mark2.State == s1 && refreshed.Mark1.State == s2)
                            return new StateConnectionItem(refreshed, oldReverse);
                    }
                    else if (refreshed.Mark1.State == s1 && refreshed.Mark2.State == s2)
                    {
                        return new StateConnectionItem(refreshed, oldReverse);
                    }
                }
            }

            bool reverse;
            // The lookup also reports whether the found connection runs from s2 to s1.
            StateConnection found = logic.Connections.Find(s1, s2, out reverse);
            return new StateConnectionItem(found, reverse);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected VSingle _GlobalSpeed;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected VBoolean _Enabled;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected VBoolean _AutoBegin;







        [VBindable, System.ComponentModel.Category("StateMachine"), Percentage, DefaultValue(100f), MinMax(0f)]
        public float GlobalSpeed
        {
            // A hidden speed reads as 100 percent, and a missing one as 0. Setting clamps negative
            // values to 0.
            get { return _GlobalSpeed != null ? (!_GlobalSpeed.Hidden ? _GlobalSpeed.Value : 100) : 0; }
            set
            {
                if (_GlobalSpeed == null)
                    return;

                if (value < 0) value = 0;
                // SetValue returns true only on a real change, which is then reported. A string is
                // none of the excluded types and its type name does not end in DT, so a speed
                // change also drops the model.
                if (_GlobalSpeed.SetValue(value))
                    OnAnimationChanged("GlobalSpeed");
            }
        }
        public bool IsGlobalSpeedHidden() { return _GlobalSpeed != null ? _GlobalSpeed.Hidden : false; }

        [VBindable, System.ComponentModel.Category("StateMachine"), DefaultValue(true)]
        public bool Enabled
        {
            // Scene and project data have no Enabled flag and read false.
            get { return _Enabled != null ? _Enabled.Value : false; }
            set
            {
                if (_Enabled != null)
                    _Enabled.SetValue(value);
            }
        }

        [VBindable, System.ComponentModel.Category("StateMachine"), DefaultValue(true)]
        public bool AutoBegin
        {
            // Scene and project data have no AutoBegin and read false. Setting it is ignored.
            get { return _AutoBegin != null ? _AutoBegin.Value : false; }
            set
            {
                if (_AutoBegin != null)
                    _AutoBegin.SetValue(value);
            }
        }

        /// <summary>
        /// Last state given to ApplyState. Both Animate overloads clear it, so any timeline
        /// movement ends the repeat check.
        /// </summary>
        private State lastAppliedState = null;
        /// <summary>
        /// A repeated call for the last applied state only reapplies values with the flag true and
        /// refreshes the outputs. It skips the state machine notification and the monitor event, so
        /// repeated jumps do not strobe.
        /// </summary>
        public void ApplyState(State state, bool animateTheJump)
        {
            if (state == lastAppliedState) // Avoid strobing jumps
            {
                if (animateTheJump)
                {
                    state.ApplyValues(true);
                    _ConnectionID.SetValue(0);
                    _ConnectionName.SetValue("");
                    // State IDs are reported only when the state machine drives the animation.
                    // Under an external controller the current state reads 0.
                    if (controller == null)
                    {
                        _StateCurrentID.SetValue(state.StateID);
                        stateName4TT = state.Name;
                    }
                    else
                    {
                        _StateCurrentID.SetValue(0);
                    }
                    _StateStartID.SetValue(0);
                    _StateTargetID.SetValue(0);
                    invalidateOutputs = true;
                }
                return;
            }

            // Without animateTheJump the outputs and values stay as they are, but the state is
            // still recorded and the state machine is still told.
            if (animateTheJump)
            {
                state.ApplyValues(false);
                _ConnectionID.SetValue(0);
                _ConnectionName.SetValue("");
                if (controller == null)
                {
                    _StateCurrentID.SetValue(state.StateID);
                    stateName4TT = state.Name;
                }
                else
                {
                    _StateCurrentID.SetValue(0);
                }
                _StateStartID.SetValue(0);
                _StateTargetID.SetValue(0);
                invalidateOutputs = true;
            }
            lastAppliedState = state;
            // The state machine learns the applied state even when the jump is not animated.
            stateMachine.StateAppliedByAnimation(state);

            if (animateTheJump && AnimationMonitor != null)
                AnimationMonitor(this, new AnimationMonitorEventArgs(state));

            // Marks group Z so the next validation processes the applied state.
            invalidGroups |= BGroup.Z;
        }
        
        /// <summary>
        /// Set by commands and by the state machine's callbacks. Validation clears it and raises
        /// the output groups.
        /// </summary>
        internal bool invalidateOutputs = false;
        public void Mute()
        {
            // Mutes every channel, data channels included.
            foreach (ChannelBase channel in channels)
                channel.Mute();
        }

        public void Animate(ISlice slice, double time, AnimateMode mode, StateConnection scrubConnection = null)
        {
            // Scratching stops the state machine and zeroes every output, since the timeline
            // position no longer belongs to a state or connection.
            if (mode == AnimateMode.Scratch || mode == AnimateMode.ScratchOff)
            {
                stateMachine.Stop();
                _ConnectionID.SetValue(0);
                _ConnectionName.SetValue("");
                _StateCurrentID.SetValue(0);
                _StateStartID.SetValue(0);
                _StateTargetID.SetValue(0);
            }
            else
            {
                // Normal playback is reported to the monitor with mode, slice and time. Scratch
                // modes are not reported.
                if (AnimationMonitor != null)
                    AnimationMonitor(this, new AnimationMonitorEventArgs(mode, (Slice)slice, time));
            }

            // An external controller owns the position, so the state and connection outputs are
            // cleared even for non-scratch animation.
            if (controller != null)
            {
                _ConnectionID.SetValue(0);
                _ConnectionName.SetValue("");
                _StateCurrentID.SetValue(0);
                _StateStartID.SetValue(0);
                _StateTargetID.SetValue(0);
            }

            // Forgetting the last state lets the next ApplyState of that same state run in full
            // instead of being treated as a repeat.
            lastAppliedState = null;
            if (slice != null)
                ((Slice)slice).Animate(time, mode, scrubConnection);

            invalidateOutputs = true;

            // Outputs are refreshed and group Z is marked, as after every Animate call.
            invalidGroups |= BGroup.Z;
        }

        private Slice lastSlice;

        public void Reanimate()
        {
            // Without a remembered slice the first slice is used. With no slices nothing is
            // reanimated, but the outputs are still refreshed.
            if (lastSlice == null)
                if (Slices.Count > 0)
                    lastSlice = Slices[0];

            lastSlice?.Reanimate();

            invalidateOutputs = true;
            invalidGroups |= BGroup.Z;
        }
        /// <summary>
        /// Connection outputs are signed like the status: backward playback reports a negated ID,
        /// the reverse name, and swapped start and target states.
        /// </summary>
        internal void Animate(StateConnection connection, SMDirection direction, double time, AnimateMode mode)
        {
            if (mode == AnimateMode.Scratch || mode == AnimateMode.ScratchOff)
                stateMachine.Stop();
            else
            {
                if (AnimationMonitor != null)
                    AnimationMonitor(this, new AnimationMonitorEventArgs(mode, connection, time));
            }

            // Connection playback also ends the repeat check in ApplyState.
            lastAppliedState = null;
            if (connection.Slice != null)
                connection.Slice.Animate(time, mode, null);

            // While on a connection the current state reads 0. Start, target, ID and name follow
            // the direction.
            _StateCurrentID.SetValue(0);
            if (direction == SMDirection.Forward)
            {
                _ConnectionName.SetValue(connection.NameForeward);
                _ConnectionID.SetValue(connection.ConnectionID);
                _StateStartID.SetValue(connection.Mark1.State.StateID);
                _StateTargetID.SetValue(connection.Mark2.State.StateID);
            }
            else if (direction == SMDirection.Backward)
            {
                _ConnectionName.SetValue(connection.NameBackward);
                _ConnectionID.SetValue(-connection.ConnectionID);
                _StateStartID.SetValue(connection.Mark2.State.StateID);
                _StateTargetID.SetValue(connection.Mark1.State.StateID);
            }

            invalidateOutputs = true;
            invalidGroups |= BGroup.Z;
        }

        #endregion

        #region Notifications to UI
        public event EventHandler ConnectionsChanged;
        /// <summary>
        /// UI listeners are told with a null argument, then the generation is bumped and the change
        /// reported with the logic as parameter.
        /// </summary>
        private void Connections_Updated(object sender, EventArgs e)
        {
            if (ConnectionsChanged != null)
                ConnectionsChanged(this, null);

            this.IncreaseGeneration();
            this.OnAnimationChanged(logic);
        }

        #endregion



        #region Binding and Exchanging Handling
        /// <summary>
        /// Iterates backward because the remover may delete channels from the collection.
        /// </summary>
        private void Targets_BindingRemoved(VBindingCollection bindings, VBinding binding)
        {
            int i = channels.Count;
            while (--i >= 0)
            {
                AnimationChannelRemover.OnBindingRemoved(channels[i], binding);
            }
        }


        /// <summary>
        /// Any change in the target or source binding collections invalidates the model, since the
        /// models carry bound data.
        /// </summary>
        private void Targets_Modified(object sender, EventArgs e)
        {
            InvalidateModel();
        }

        private void Sources_Modified(object sender, EventArgs e)
        {
            InvalidateModel();
        }


        /// <summary>
        /// Each interface notification is forwarded to every channel, walking backward.
        /// </summary>
        void IInterfaceNotification.Connecting(IInterfaceMember interfaceMember, IMember peer)
        {
            int i = channels.Count;
            while (--i >= 0)
            {
                ((IInterfaceNotification)channels[i]).Connecting(interfaceMember, peer);
            }
        }
        void IInterfaceNotification.Connected(IInterfaceMember interfaceMember, IMember peer)
        {
            int i = channels.Count;
            while (--i >= 0)
            {
                ((IInterfaceNotification)channels[i]).Connected(interfaceMember, peer);
            }

            // The Control property may be the member that connected, so the cached controller is
            // synced before channel listeners are told.
            ValidateControllerProperty();
            OnInterfacedChannelsChanged(peer);
        }
        void IInterfaceNotification.Disconnecting(IInterfaceMember interfaceMember, IMember peer)
        {
            int i = channels.Count;
            while (--i >= 0)
            {
                ((IInterfaceNotification)channels[i]).Disconnecting(interfaceMember, peer);
            }
        }
        void IInterfaceNotification.Disconnected(IInterfaceMember interfaceMember, IMember peer)
        {
            int i = channels.Count;
            while (--i >= 0)
            {
                ((IInterfaceNotification)channels[i]).Disconnected(interfaceMember, peer);
            }
            ValidateControllerProperty();
            OnInterfacedChannelsChanged(peer);
        }
        #endregion

        #region Controlled Methods

        /// <summary>
        /// Routing control lets Begin through even under a controller or while disabled. Everything
        /// else is dropped when a controller is attached or the state machine is disabled.
        /// </summary>
        public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e)
        {
            if (IsRoutingControl && method == _Begin)
            {
                stateMachine.InvokeUnnamedMethod(method, sender, e);
                return;
            }

            if ((controller != null) || !smEnabled)
                return;

            var amethod = method as VAnimationMethod;

            if (amethod != null)
                stateMachine.InvokeUnnamedMethod(method, sender, e);
        }
        #endregion

        #region ICustomModel2 Members

        bool ICustomModel2.CustomModelAvailable
        {
            // True only when the Begin method exists and is visible, which UpdateAnimationType
            // allows only for complex logic without a controller or routing control.
            get
            {
                if (this._Begin != null)
                {
                    if (this._Begin.Hidden == false)
                        return true;
                    return false;
                }
                return false;
            }
        }

        string ICustomModel2.GetCategoryForItem(object item)
        {
            return DefaultCategory;
        }
        #endregion

        #region ICustomModel3 Members




        public string DefaultCategory { get { return METHODS_CATEGORY; } }
        public CustomModelTypes CanAdd { get { return CustomModelTypes.Method; } }
        /// <summary>
        /// Method deletion is offered only when at least one user-added method exists. Built-in
        /// commands cannot be deleted.
        /// </summary>
        public CustomModelTypes CanDelete
        {
            get
            {
                CustomModelTypes types = CustomModelTypes.None;
                foreach (VMethod vm in Methods)
                {
                    if (vm is VAnimationMethod && ((VAnimationMethod)vm).smCommand == 0)
                    {
                        types |= CustomModelTypes.Method;
                        break;
                    }
                }
                return types;
            }
        }

        /// <summary>
        /// Two kinds of item: a template with type and caption, listed for adding, and an instance
        /// wrapping an existing user method, listed for renaming, moving or deleting.
        /// </summary>
        class CM_ITEM : ICustomModelItem
        {
            bool isInstance;
            Type type;
            string caption;

            public VAnimationMethod method;

            /// <summary>
            /// Only instance items that wrap a method can be renamed. Templates report no name.
            /// </summary>
            public bool CanChangeName
            {
                get
                {
                    if (isInstance && method != null)
                        return true;
                    return false;
                }
            }
            public string Name
            {
                get
                {
                    if (isInstance && method != null)
                        return method.Name;
                    return null;
                }
                set
                {
                    if (isInstance && method != null)
                        method.Name = value;
                }
            }
            public string TypeName
            {
                get
                {
                    return null;
                }
            }
            public bool CanChangeCategory
            {
                get
                {
                    if (isInstance && method != null)
                        return true;
                    return false;
                }
            }
            public string Category
            {
                get
                {
                    if (isInstance && method != null)
                        return method.Category;
                    return null;
                }
                set
                {
                    if (isInstance && method != null)
                        method.Category = value;
                }
            }

            /// <summary>
            /// Instance item: the caption is fixed to the method's name at creation and does not
            /// follow later renames.
            /// </summary>
            public CM_ITEM(VAnimationMethod method)
            {
                this.type = method.GetType();
                this.method = method;
                caption = method.Name;
                isInstance = true;
            }
            public CM_ITEM(Type type, string caption)
            {
                this.type = type;
                this.caption = caption;
                isInstance = false;
            }
            /// <summary>
            /// Only templates add members. An instance item returns false and leaves both outputs
            /// null.
            /// </summary>
            public bool Add(Animation anim, string name, string cat, out IMember newInput, out IMember newOutput)
            {
                newInput = null;
                newOutput = null;

                if (isInstance)
                    return false;

                // Without a name, a unique member name is made from the template's caption.
                if (name == null)
                    name = CustomModelHelper.GetUniqueMemberName(anim, ToString());

                if (type == typeof(VAnimationMethod))
                {
                    int iconID = 0;
                    // Picks the lowest iconID not used by any animation method.
                    bool isUnique;
                    // The scan restarts after each bump, so order does not matter. With methods
                    // using 1 and then 0, the first pass bumps 0 to 1, the next pass bumps 1 to 2,
                    // and the third finds 2 free.
                    do
                    {
                        isUnique = true;
                        foreach (VMethod m in anim.Methods)
                        {
                            if (m is VAnimationMethod && ((VAnimationMethod)m).iconID == iconID)
                            {
                                isUnique = false;
                                ++iconID;
                                break;
                            }
                        }
                    }
                    while (!isUnique);

                    var mi = new VAnimationMethod(BGroup.A, anim, iconID);
                    mi.Name = name;
                    mi.Category = cat;
                    newInput = mi;

                    return true;
                }

                return false;
            }
            /// <summary>
            /// Only instance items delete, by disposing their method. Templates and empty items
            /// return false.
            /// </summary>
            public bool Delete()
            {
                if (!isInstance)
                    return false;

                if (method != null)
                {
                    method.Dispose();
                    return true;
                }

                return false;
            }

            public override string ToString()
            {
                return caption;
            }
        }
        /// <summary>
        /// One shared template list for all animations. Its only entry adds a user method.
        /// </summary>
        static CM_ITEM[] methodItems = new CM_ITEM[] {
				new CM_ITEM(typeof(VAnimationMethod), SR.Animation_Method),
		};

        /// <summary>
        /// Returns the shared template array for method requests, and null for any other type.
        /// </summary>
        public object[] GetAddItems(CustomModelTypes forType)
        {
            if ((forType & CustomModelTypes.Method) != 0)
                return methodItems;
            return null;
        }

        /// <summary>
        /// Builds new wrappers on each call, so GetItem has to match by wrapped method rather than
        /// by item identity.
        /// </summary>
        public object[] GetDeleteItems(CustomModelTypes forType)
        {
            ArrayList list = new ArrayList();
            if ((forType & CustomModelTypes.Method) != 0)
            {
                foreach (VMethod vm in Methods)
                {
                    if (vm is VAnimationMethod && ((VAnimationMethod)vm).smCommand == 0)
                        list.Add(new CM_ITEM((VAnimationMethod)vm));
                }
            }
            return list.ToArray();
        }
        string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
        {
            addTypes = CustomModelTypes.Method;
            return SR.Animation_Methods;
        }

        /// <summary>
        /// A null member, or one that is not a user method, gives null.
        /// </summary>
        object ICustomModel3.GetItem(IMember m)
        {
            if (m != null)
            {
                foreach (CM_ITEM item in GetDeleteItems(CustomModelTypes.All))
                {
                    if (item.method == m)
                        return item;
                }
            }
            return null;
        }

        /// <summary>
        /// The finally block recomputes the type even on failure, so a new method at once gets the
        /// current hidden state.
        /// </summary>
        public bool AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
        {
            try
            {
                newInput = null;
                newOutput = null;

                CM_ITEM di = item as CM_ITEM;
                if (di != null)
                {
                    return di.Add(this, name, cat, out newInput, out newOutput);
                }

                return false;
            }
            finally
            {
                UpdateAnimationType();
            }
        }

        /// <summary>
        /// The type is updated after deleting as well, to refresh the hidden flags on the remaining
        /// members.
        /// </summary>
        public bool DeleteItem(object item)
        {
            try
            {
                CM_ITEM di = item as CM_ITEM;
                if (di != null)
                {
                    return di.Delete();
                }

                return false;
            }
            finally
            {
                UpdateAnimationType();
            }
        }
        public event EventHandler StatesModified;
        private void States_Modified(object sender, EventArgs e)
        {
            if (StatesModified != null)
                StatesModified(this, EventArgs.Empty);
        }
        #endregion

        #region IClassIconProvider Members

        /// <summary>
        /// Icon 2 marks routing control. Otherwise icon 1 is used from ComplexLogicMultiSlice
        /// upward in the enum and icon 0 below it.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            if (this.IsRoutingControl == false)
            {
                if (this.AnimationType < AnimationType.ComplexLogicMultiSlice)
                    return classIconProvider.GetClassIcon(typeof(Animation), 0);
                else
                    return classIconProvider.GetClassIcon(typeof(Animation), 1);
            }
            else
            {
                return classIconProvider.GetClassIcon(typeof(Animation), 2);
            }
        }
        #endregion

        #region IInternalGlobalComponent Members

        /// <summary>
        /// Autoplay takes precedence. Otherwise Begin runs on activation only when AutoBegin is on
        /// with no Control, or for routing control.
        /// </summary>
        void IGlobalComponent.Activate(VRenderer renderer, int delay)
        {
            // Data animations have no Begin method and never start anything on activation.
            if (animationFunction == AnimationFunction.SceneData || animationFunction == AnimationFunction.ProjectData)
                return;

            if (StartAutoPlay())
                return;

            if (_AutoBegin.Value && _Control.Value == null || IsRoutingControl)
                stateMachine.InvokeUnnamedMethod(_Begin, this, EventArgs.Empty);
        }

        /// <summary>
        /// Only a main animation whose control mode is autoplay starts, which needs the Simple type
        /// with no template binding and no exposed Control.
        /// </summary>
        public bool StartAutoPlay()
        {
            if (IsMainAnimation && MainAnimationControl == MainAnimationControl.AutoPlay)
            {
                stateMachine.StartAutoPlay(false);
                return true;
            }
            return false;
        }

        void IGlobalComponent.Deactivate()
        {
        }

        void IGlobalComponent.DeviceReset(VRenderer renderer) { }
        void IGlobalComponent.DeviceCreated(VRenderer renderer) { }
        void IGlobalComponent.SceneHierarchyModified() { }

        /// <summary>
        /// An external controller is named in the tooltip. Otherwise the current state name, then
        /// the connection name, are shown, and plain base text when neither applies.
        /// </summary>
        public override string GetToolTip()
        {
            if (controller == null)
            {
                // The name comes from ApplyState, which records it only when no controller is
                // attached.
                if (_StateCurrentID.Value != 0)
                    return string.Format(global::SR.Animation_on_state, base.GetToolTip(), stateName4TT);
                else if (!string.IsNullOrEmpty(_ConnectionName.Value))
                    return string.Format(global::SR.Animation_on_connection, base.GetToolTip(), _ConnectionName.Value);
            }
            else
                return string.Format(global::SR.Animation_controlled_by, base.GetToolTip(), controller.ToString());
            return base.GetToolTip();
        }

        #endregion
        #region IAnimation Members


        /// <summary>
        /// The same cached host status as IHostStatus, refreshed on each state-machine status
        /// change.
        /// </summary>
        HostStatus IAnimation.PlayActionStatus
        {
            get { return ((IHostStatus)this).HostStatus; }
        }
        /// <summary>
        /// The element is held just long enough for ApplyData to write it into the channels, then
        /// cleared.
        /// </summary>
        void IAnimationTimelineProcessor.ApplyData(Remoting4.Templates.ITemplateDataElement dataElement)
        {
            playActionData = dataElement;
            ApplyData();
        }
        /// <summary>
        /// Only the first data element is passed on, and a null TemplateData passes null.
        /// </summary>
        void IAnimation.JumpAction(int stateID, TemplateData data)
        {
            ((IAnimationTimelineProcessor)this).JumpAction(stateID, data?[0]);
        }

        bool IAnimationTimelineProcessor.JumpAction(StateType stateType, ITemplateDataElement dataElement)
        {
            // The play-action queue is dropped even when the state is not found and false is
            // returned.
            CancelConnections();

            State state = logic.States[stateType];
            if (state != null)
            {
                // Jumps through the state-machine path that ignores an attached controller, then
                // applies the data once.
                JumpToStateSM(state);

                playActionData = dataElement;
                ApplyData();

                return true;
            }

            return false;
        }

        bool IAnimationTimelineProcessor.JumpAction(int stateID, ITemplateDataElement dataElement)
        {
            CancelConnections();

            State state = logic.States[stateID, false];
            if (state != null)
            {
                JumpToStateSM(state);

                playActionData = dataElement;
                ApplyData();

                return true;
            }

            return false;
        }
    
        /// <summary>
        /// Scrubbing through IAnimation uses only the first data element and never requests audio.
        /// </summary>
        void IAnimation.ScrubAction(int connection, double relativePosition, TemplateData data)
        {
            ((IAnimationTimelineProcessor)this).ScrubAction(connection, relativePosition, data?[0], false);
        }

        /// <summary>
        /// The result is the data point as a fraction of the connection's duration. A zero duration
        /// gives an infinite or NaN value, and a missing data point gives null.
        /// </summary>
        double? IAnimationTimelineProcessor.GetDataPointRelative(int connection)
        {
            // The sign of the connection picks the forward or the reverse data point. An unknown
            // connection gives null.
            var conn = Logic.Connections[Math.Abs(connection)];
            if (conn == null)
                return null;
        
            var dp = connection > 0 ? conn.DataPoint : conn.DataPointReverse;
            var duration = conn.Duration;

            return dp / duration;
        }

        /// <summary>
        /// relativePosition is clamped to [0,1]. Forward counts from Mark1, backward from Mark2.
        /// With marks at 2 and 6, 0.25 gives 3 forward and 5 backward. The final clamp only absorbs
        /// floating-point overshoot.
        /// </summary>
        void IAnimationTimelineProcessor.ScrubAction(int connection, double relativePosition, ITemplateDataElement dataElement, bool withAudio)
        {
            var conn = Logic.Connections[Math.Abs(connection)];
            if (conn != null)
            {
                if (relativePosition < 0)
                    relativePosition = 0;
                else if (relativePosition > 1)
                    relativePosition = 1;

                double time;
                double start = conn.Mark1.Position;
                double end = conn.Mark2.Position;

                if (connection > 0)
                {
                    time = (end - start) * relativePosition + start;

                    if (time > end) time = end; // Avoid numerical issues
                }
                else
                {
                    time = end - (end-start)*relativePosition;

                    if (time < start) time = start; // Avoid numerical issues
                }

                // The element is stored before Animate so that ApplyData, right after the scratch,
                // writes the data into the channels.
                playActionData = dataElement;
                Animate(conn.Slice, time, AnimateMode.ScratchOff, conn);
                ApplyData();
            }
        }

        private void CancelAnimBatch()
        {
            // Clears everything, pending proceeds included. SetCmdBatch calls it while already
            // holding this lock.
            lock (this)
            {
                animBatch = null;
                animBatchIndex = 0;
                animBatchTimeoutStarted = null;
                animBatchPendingProceeds = 0;
                animBatchConnectionEndState = null;
            }
        }

        /// <summary>
        /// Replacing the batch also discards proceeds queued for the old one.
        /// ValidateControllerProperty passes null to stop any batch.
        /// </summary>
        void IAnimation.SetCmdBatch(AnimCmdBatch animBatch)
        {
            lock (this)
            {
                CancelAnimBatch();

                this.animBatch = animBatch;
            }
        }

        void IAnimation.ProceedBatch()
        {
            // Proceeds can arrive before the wait they release. They are counted and consumed in
            // order by later waits.
            lock (this)
            {
                animBatchPendingProceeds++;
            }
        }

        /// <summary>
        /// Runs the queued command batch from the Z validation once per frame, under the same lock
        /// as SetCmdBatch and ProceedBatch. Each pass either moves on to the next command with
        /// continue or leaves with return until a later frame. An empty or finished batch resets
        /// all batch state.
        /// </summary>
        private void ProcessAnimBatch(VRenderer renderer)
        {
            lock (this)
            {
                while (true)
                {
                    // A negative or past-the-end index also ends the batch. Pending proceeds are
                    // not cleared here.
                    if (animBatch == null || animBatchIndex < 0 || animBatchIndex >= animBatch.Count)
                    {
                        animBatch = null;
                        animBatchIndex = 0;
                        animBatchTimeoutStarted = null;
                        animBatchConnectionEndState = null;
                        return;
                    }
                    var cmd = animBatch[animBatchIndex];
                    {
                        var cmdState = cmd as AnimCmdState;
                        if (cmdState != null)
                        {
                            // The jump ignores an attached controller. An unknown state is skipped
                            // without a log, and the batch moves on.
                            var state = this.logic.States[cmdState.State, false];

                            if (state != null)
                                this.stateMachine.JumpToState(state, true);

                            animBatchIndex++;
                            continue;
                        }
                    }
                    {
                        var cmdConnection = cmd as AnimCmdConnection;
                        if (cmdConnection != null)
                        {
                            // A connection command has two phases. The first pass starts playback
                            // and records the state it ends on. Later passes wait until the host
                            // status reports that state, then move to the next command.
                            if (animBatchConnectionEndState.HasValue)
                            {
                                // The host status is refreshed by the state machine, so the wait
                                // finishes in the frame after the status reports the end state.
                                var status = ((IHostStatus)this).HostStatus;
                                if (status.IsState && status.State == animBatchConnectionEndState.Value)
                                {
                                    animBatchConnectionEndState = null;
                                    animBatchIndex++;
                                    continue;
                                }
                                else
                                    return;
                            }
                            else
                            {
                                var conn = this.logic.Connections[Math.Abs(cmdConnection.Connection)];

                                if (conn != null)
                                {
                                    var dir = cmdConnection.Connection < 0 ? SMDirection.Backward : SMDirection.Forward;
                                    // A negative connection ID runs backward and ends on Mark1's
                                    // state. A positive one ends on Mark2's state.
                                    animBatchConnectionEndState = cmdConnection.Connection < 0 ? conn.Mark1.State.StateID : conn.Mark2.State.StateID;

                                    // SpeedPosition is overloaded. A positive value is a speed,
                                    // scaled by 10 as in RouteTo. Zero or a negative value is a
                                    // relative position, stored negated and capped at 1.
                                    if (cmdConnection.SpeedPosition > 0)
                                    {
                                        // Returns to wait. The end state recorded above makes a
                                        // later frame check for arrival.
                                        this.stateMachine.StartPlaying(conn, dir, cmdConnection.SpeedPosition * 10, null, null);
                                        return;
                                    }
                                    else
                                    {
                                        double pos = -cmdConnection.SpeedPosition;

                                        if (pos > 1)
                                            pos = 1;

                                        double time;
                                        double start = conn.Mark1.Position;
                                        double end = conn.Mark2.Position;

                                        if (cmdConnection.Connection > 0)
                                        {
                                            time = (end - start) * pos + start;

                                            if (time > end) time = end;
                                        }
                                        else
                                        {
                                            time = end - (end - start) * pos;

                                            if (time < start) time = start;
                                        }


                                        // With no speed given, the position is applied as an
                                        // instant scratch, so the transition takes no time.
                                        if (cmdConnection.Speed == null) // snap forward scratch -> zero time transition
                                            this.Animate(conn.Slice, time, AnimateMode.ScratchOff, conn);
                                        else
                                            this.stateMachine.StartPlaying(conn, dir, 10 * cmdConnection.Speed.Value, null, time);

                                        return;
                                    }
                                }
                            }
                            // Also reached when the connection ID is unknown. The index does not
                            // move, so the batch stays stuck on this command until it is cancelled
                            // or replaced.
                            return;
                        }
                    }
                    {
                        var cmdWait = cmd as AnimCmdWait;
                        if (cmdWait != null)
                        {
                            // A wait ends on whichever comes first: its timeout in seconds, or a
                            // pending ProceedBatch call. A timeout of zero or less waits only for
                            // a proceed.
                            if (cmdWait.Timeout > 0)
                            {
                                if (!animBatchTimeoutStarted.HasValue)
                                    animBatchTimeoutStarted = renderer.ClusterFrameCounter;

                                // Compensate for existing time if timeout is extrapolated after last frame
                                int num, den;
                                renderer.ClusterClock.GetRate(out num, out den);
                                // Elapsed seconds are cluster frames times den over num. At a 50/1
                                // rate, 100 frames give 2.0 s. The frame count is taken from the
                                // first frame this wait was seen, not from when the batch was set.
                                double elapsed = (ulong)((long)(renderer.ClusterFrameCounter - animBatchTimeoutStarted.Value) * den) / (double)num;

                                if (elapsed >= cmdWait.Timeout)
                                {
                                    animBatchIndex++;
                                    animBatchTimeoutStarted = null;
                                    continue;
                                }
                            }

                            // Each ProceedBatch call releases exactly one wait. Extra calls are
                            // kept for later waits.
                            if (animBatchPendingProceeds > 0)
                            {
                                animBatchPendingProceeds--;

                                animBatchIndex++;
                                animBatchTimeoutStarted = null;
                                continue;
                            }
                            return;
                        }
                    }
                    {
                        var cmdRoute = cmd as AnimCmdRoute;
                        // A route command is swapped in place for the connection commands of the
                        // shortest route, with an optional wait between legs. If no route is found
                        // it becomes a direct state jump. The loop then runs again on the
                        // rewritten batch at the same index.
                        if (cmdRoute != null)
                        {
                            // The batch is copied so the route command can be swapped in place
                            // without touching the old batch object.
                            List<AnimCmdBase> cmds = new List<AnimCmdBase>(animBatch.ToArray());
                            cmds.RemoveAt(animBatchIndex);
                            // This Routing is never used. RouteTo uses the cached AnimationRouting
                            // instead.
                            Routing routing = new Routing(this.animationModel);
                            List<int> connections;
                            int insertPos = animBatchIndex;
                            // Routing is allowed to interrupt a playing connection. A failed
                            // search is logged by RouteTo.
                            if (this.RouteTo(cmdRoute.State, true, out connections))
                            {
                                for (int i = 0; i < connections.Count; i++)
                                {
                                    // With a timeout, every leg after the first is preceded by a
                                    // wait, so a three-leg route becomes connection, wait,
                                    // connection, wait, connection.
                                    if (i > 0 && cmdRoute.Timeout != null)
                                        cmds.Insert(insertPos++, new AnimCmdWait(cmdRoute.Timeout.Value));

                                    // Each routed leg uses SpeedPosition 1, which plays at speed
                                    // 10 (1 × 10).
                                    cmds.Insert(insertPos++, new AnimCmdConnection(connections[i], 1));
                                }
                            }
                            else
                            {
                                cmds.Insert(insertPos++, new AnimCmdState(cmdRoute.State));
                            }

                            // The index is unchanged, so the next loop pass runs the first
                            // inserted command.
                            animBatch = new AnimCmdBatch(cmds.ToArray());
                            continue;
                        }
                    }
                }
            }
        }

        #region Set Action
        /// <summary>
        /// Properties and values must have the same length, otherwise nothing is set. Each failed
        /// entry is logged on its own and the rest still apply.
        /// </summary>
        void IAnimation.Set(string[] properties, object[] values, string[] methods, object[] args)
        {
            if (properties != null && values != null)
            {
                try
                {
                    int count = properties.Length;
                    if (values.Length == count)
                    {
                        for (int i = 0; i < count; ++i)
                        {
                            // Properties are channel paths looked up from the data root. A missing
                            // node and a node without a channel are logged differently.
                            ChannelTreeNode node = channels.RootData.Find(properties[i]);
                            if (node == null)
                            {
                                VLog.Error(this, string.Format(SR.E22406, properties[i]), VPopup.Never);
                            }
                            else if (node.Channel == null)
                            {
                                VLog.Error(this, string.Format(SR.E22407, properties[i]), VPopup.Never);
                            }
                            else
                            {
                                try
                                {
                                    node.Channel.SetValue(values[i]);
                                }
                                catch (Exception ex)
                                {
                                    VLog.Error(this, string.Format(SR.E22408, properties[i]), ex, VPopup.Never);
                                }
                            }
                        }
                    }
                }
                catch (Exception logEx)
                {
                    VLog.Error(this, string.Format(SR.E22409, this), logEx, VPopup.Never);
                }
            }
        }
        #endregion

        internal void ApplyData()
        {
            // Applies the pending element at most once. The field is cleared whether or not there
            // was data.
            if (playActionData != null)
                ApplyData(playActionData.GetDataStorage());

            playActionData = null;
        }

        internal void ApplyData(IDataStorage data)
        {
            try
            {
                // Starts at the data root and sets values. Any error escaping the walk is logged
                // instead of thrown.
                ApplyData(data, channels.RootData, true);
            }
            catch (Exception ex)
            {
                VLog.Error(this, SR.E22410, ex, VPopup.Never);
            }
        }

        /// <summary>
        /// Walks the channel tree by name. Nested storages are followed only into pure group nodes.
        /// With setData false, each channel's current value is written back into the storage
        /// instead of being set from it.
        /// </summary>
        internal void ApplyData(IDataStorage data, ChannelTreeNode node, bool setData)
        {
            if (node == null || data == null)
                return;
            object value = null;
            foreach (ChannelTreeNode dataItem in node)
            {
                // Only names present in the storage are visited. Tree nodes missing from the data
                // keep their values.
                if (data.TryGetValue<object>(dataItem.Name, ref value))
                {
                    if (value is IDataStorage)
                    {
                        // A nested storage beside a node that has a channel is ignored rather than
                        // applied.
                        if (dataItem.Channel == null)
                            ApplyData((IDataStorage)value, dataItem, setData);
                    }
                    else if (dataItem.Channel != null)
                    {
                        if (setData)
                        {
                            try
                            {
                                dataItem.Channel.SetValue(value);
                            }
                            catch (Exception ex)
                            {
                                VLog.Error(this, string.Format(SR.E22408, dataItem.FullName), ex, VPopup.Never);
                            }
                        }
                        else
                        {
                            try
                            {
                                data.SetValue(dataItem.Name, dataItem.Channel.SetValue(KeyFrameBase.NOVALUE));
                            }
                            catch (Exception ex)
                            {
                                VLog.Error(this, string.Format(SR.E22411, dataItem.FullName), ex, VPopup.Never);
                            }
                        }
                    }
                }
            }

            // Listeners are told after every walk, including each nested level and walks that
            // matched nothing.
            OnChannelValuesChanged(this);
        }


        void IAnimation.PlayAction(int connection, double duration, TemplateData data)
        {
            ((IAnimationTimelineProcessor)this).PlayAction(connection, duration, data?[0]);
        }
        /// <summary>
        /// Builds a short queue: an optional stop time, then the signed connection and duration
        /// tuple, and starts it at once.
        /// </summary>
        void IAnimationTimelineProcessor.PlayAction(int connection, double duration, ITemplateDataElement dataElement)
        {
            CancelConnections();

            // A fresh queue replaces any pending one, after CancelConnections cleared it.
            playActionQueue = new Queue<object>();
            playActionData = dataElement;

            bool dataPointSet = false;
            bool quePosition = false;

            StateConnection conn = Logic.Connections[Math.Abs(connection)];
            if (conn != null)
            {
                if(!quePosition)
                {
                    quePosition = true;
                    // Backward playback starts from Mark2's position and forward from Mark1's.
                    if(connection < 0)
                        playActionQueue.Enqueue(conn.Mark2.Position);
                    else
                        playActionQueue.Enqueue(conn.Mark1.Position);
                }

                if (playActionData != null && !dataPointSet)
                {
                    var dp = connection < 0 ? conn.DataPointReverse : conn.DataPoint;
                    if (dp.HasValue)
                    {
                        // The data point is an offset from Mark1 whichever way the connection
                        // runs, so the target time is Mark1's position plus that offset. Starting
                        // from Mark1 keeps a rounding overshoot from carrying the target past a
                        // mark onto the next connection.
                        playActionQueue.Enqueue(dp.Value + conn.Mark1.Position); // OBS: We always calculate from mark1, otherwise the DataPoint might skip a mark due to round off, 100.0001% etc., and thus move connection

                        // quePosition is always true at this point, so when a data point exists it
                        // replaces the start position queued above and at most one double comes
                        // before the tuple.
                        if (quePosition) 
                            playActionQueue.Dequeue();

                        dataPointSet = true;
                    }

                }

                // The tuple carries the signed ID, so NextPlayQueueItem recovers the direction
                // from its sign.
                playActionQueue.Enqueue(new Tuple<int, double>(connection, duration));
            }
            else
            {
                // An unknown connection is logged and nothing is queued, so the call below finds
                // an empty queue and clears the play-action state.
                VLog.Error(this, string.Format(SR.E22412, connection), VPopup.Never);
            }

            NextPlayQueueItem();
        }
        /// <summary>
        /// The queue holds at most one optional double (the stop-at time) followed by one Tuple of
        /// (signed connection ID, requested duration). Negative IDs play backward. Once the queue
        /// is empty, the play action's state is cleared.
        /// </summary>
        void NextPlayQueueItem()
        {
            if (playActionQueue.Count > 0)
            {
                double? toItem = null;
                object o = playActionQueue.Dequeue();
                if (o is double)
                {
                    toItem = (double)o;
                    // A double is always followed by the tuple, so a second dequeue is expected to
                    // find one.
                    o = playActionQueue.Dequeue();
                }
                Tuple<int, double> data = (Tuple<int, double>)o;
                StateConnection conn = Logic.Connections[Math.Abs(data.Item1)];
                // An unknown connection is logged and the rest of the queue is tried, which ends
                // in CancelConnections once the queue is empty.
                if (conn == null)
                {
                    VLog.Error(this, string.Format(SR.E22412, data), VPopup.Never);
                    NextPlayQueueItem();
                    return;
                }
                // Remembered so that only this connection's completion advances the queue.
                playActionConnection = conn;

                // Speed is the connection's native duration over the requested one. A 2 s
                // connection requested in 0.5 s plays at 4. A requested duration of zero gives an
                // infinite or NaN speed.
                double speedup = conn.Duration / data.Item2;

                // The optional double is passed as the stop time. The trailing null leaves the
                // start time to the state machine.
                stateMachine.StartPlaying(conn, data.Item1 < 0 ? SMDirection.Backward : SMDirection.Forward, speedup, toItem, null);
            }
            else
                CancelConnections();
        }

        private AnimCmdBatch animBatch;
        private int animBatchIndex = 0;
        /// <summary>
        /// Cluster frame counter at the first frame the current wait was seen, or null when no
        /// timed wait is running.
        /// </summary>
        private ulong? animBatchTimeoutStarted;
        /// <summary>
        /// State the current connection command must reach before the batch moves on.
        /// </summary>
        private int? animBatchConnectionEndState;
        private int animBatchPendingProceeds;

        /// <summary>
        /// Data element applied after a jump, a scrub or a played connection. ApplyData clears it.
        /// </summary>
        private Zalrafen.Remoting4.Templates.ITemplateDataElement playActionData;
        /// <summary>
        /// Pending play-action items. It is null when no play action is active.
        /// </summary>
        private Queue<object> playActionQueue;
        private StateConnection playActionConnection;

        /// <summary>
        /// Only the connection started by NextPlayQueueItem moves the queue on, so a connection
        /// finished by some other command leaves pending play-action items alone.
        /// </summary>
        internal void OnConnectionDone(StateConnection _currentConnection)
        {
            if (playActionConnection == _currentConnection
                && playActionQueue != null && playActionQueue.Count > 0)
            {
                NextPlayQueueItem();
            }
        }
        /// <summary>
        /// Drops the queue and its connection but leaves any running playback, and any command
        /// batch, in place.
        /// </summary>
        void CancelConnections()
        {
            playActionQueue = null;
            playActionConnection = null;
        }
        #endregion
        #region Animation for Connector & Animator
        /// <summary>
        /// Address forms: a number is a state ID, a quoted string is a state name, and B, P or E
        /// (any case) is the default begin, presented or end state. An empty quoted name ("") is
        /// rejected by the length check.
        /// </summary>
        private State GetCommandState(string stateAddress, bool throwNotFoundException)
        {
            if (string.IsNullOrEmpty(stateAddress))
                throw new Exception("No state specified");

            State state = null;
            // A leading digit means an ID, so a text such as 12a throws FormatException.
            if (char.IsDigit(stateAddress[0]))
            {
                int stateID;
                if (!int.TryParse(stateAddress, out stateID))
                    throw new FormatException("Invalid state ID");
                state = logic.States[stateID, false];
            }
            else if (stateAddress[0] == '"') // Quote
            {
                // A quoted name such as "Idle" looks up Idle. A missing closing quote, or just the
                // quotes, throws.
                if (stateAddress.Length > 2 && stateAddress[stateAddress.Length - 1] == '"')
                    state = logic.States[stateAddress.Substring(1, stateAddress.Length - 2)];
                else
                    throw new FormatException("State name must be enclosed in double quotes (\"\")."); // Bad state name exception
            }
            else if (string.Equals(stateAddress, "B", StringComparison.InvariantCultureIgnoreCase)) // Begin state
                state = logic.States[StateType.BeginDefault];
            else if (string.Equals(stateAddress, "P", StringComparison.InvariantCultureIgnoreCase)) // Presented state
                state = logic.States[StateType.PresentedDefault];
            else if (string.Equals(stateAddress, "E", StringComparison.InvariantCultureIgnoreCase)) // End state
                state = logic.States[StateType.EndDefault];
            else
                throw new FormatException(string.Format("Invalid state: {0}", stateAddress)); // Bad state name exception

            // A state that is not found is returned as null unless the caller asked for an
            // exception.
            if (state == null &&
                throwNotFoundException)
                throw new Exception(string.Format("State {0} not found", stateAddress)); // State not found exception

            return state;
        }

        /// <summary>
        /// A leading '-' or a digit means a signed ID, with a negative ID meaning backwards. A
        /// quoted string is a name, and the lookup also reports the direction.
        /// </summary>
        private StateConnection GetCommandConnection(string connectionAddress, out bool backwards, bool throwNotFoundException)
        {
            backwards = false;
            if (string.IsNullOrEmpty(connectionAddress))
                throw new Exception("No connection specified");

            StateConnection conn = null;
            // A signed ID such as -3 gives connection 3 played backwards. A lone '-' fails to
            // parse and throws FormatException.
            if (connectionAddress[0] == '-' || char.IsDigit(connectionAddress[0]))
            {
                int connectionID;
                if (!int.TryParse(connectionAddress, out connectionID))
                    throw new FormatException("Invalid connection ID");
                if (connectionID < 0)
                {
                    connectionID = -connectionID;
                    backwards = true;
                }
                conn = logic.Connections[connectionID];
            }
            else if (connectionAddress[0] == '"') // Quote
            {

                // The name lookup sets backwards when the quoted name matches the connection's
                // backward name.
                if (connectionAddress.Length > 2 && connectionAddress[connectionAddress.Length - 1] == '"')
                    conn = logic.Connections.Find(connectionAddress.Substring(1, connectionAddress.Length - 2), out backwards);
                else
                    throw new FormatException("Connection name must be enclosed in double quotes (\"\").");
                // Bad connection name exception
            }
            else
                throw new FormatException(string.Format("Invalid connection: {0}", connectionAddress)); // Bad connection name exception

            // The connection-not-found message is built from the address as given.
            if (conn == null &&
                throwNotFoundException)
                throw new Exception(string.Format(SR.E22412, connectionAddress)); // Connection not found exception

            return conn;
        }
        #endregion

        #region Animation Copy

        /// <summary>
        /// Source-side nodes are put at the front and counted in inputs. Target nodes are appended
        /// after them.
        /// </summary>
        public static IVComponent[] GetBoundNodes(ChannelTreeNode treeNode, out int inputs, IDictionary<VBinding, IVComponent> bindingsPerNode)
        {
            // The optional map is cleared first, so it only holds bindings of this call.
            if (bindingsPerNode != null)
                bindingsPerNode.Clear();

            List<IVComponent> ret = new List<IVComponent>();
            inputs = 0;
            if (treeNode != null && treeNode.Channel != null)
            {
                Animation anim = treeNode.Animation;
                // Targets are scanned before sources. Source-side nodes still end up at the front,
                // because they are inserted at index 0.
                foreach (VBinding b in anim.Targets)
                    GetBoundNodes2(ret, b, treeNode.Channel, ref inputs, bindingsPerNode);
                foreach (VBinding b in anim.Sources)
                    GetBoundNodes2(ret, b, treeNode.Channel, ref inputs, bindingsPerNode);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// When the channel's property or event is the binding's source, the other end is appended
        /// as a target. When it is the binding's target, the other end is inserted at the front and
        /// counted as an input, once per node.
        /// </summary>
        private static void GetBoundNodes2(List<IVComponent> nodes, VBinding b, ChannelBase channelBase, ref int inputs, IDictionary<VBinding, IVComponent> bindingsPerNode)
        {
            var pb = b as VPropertyBinding;
            if (pb != null)
            {
                var pc = channelBase as PropertyChannel;
                if (pc != null)
                {
                    // Comparing against the channel's own property tells which end of the binding
                    // this channel sits on.
                    if (pb.SourceP == pc.VProperty)
                    {
                        if (!nodes.Contains(pb.TargetProxyC))
                            nodes.Add(pb.TargetProxyC);
                        if (bindingsPerNode != null)
                            bindingsPerNode.Add(pb, pb.TargetProxyC);
                    }
                    else if (pb.TargetP == pc.VProperty)
                    {
                        if (!nodes.Contains(pb.SourceProxyC))
                        {
                            nodes.Insert(0, pb.SourceProxyC);
                            ++inputs;
                        }
                        if (bindingsPerNode != null)
                            bindingsPerNode.Add(pb, pb.SourceProxyC);
                    }
                }
            }
            else
            {
                var eb = b as VEventBinding;
                if (eb != null)
                {
                    var ec = channelBase as EventChannel;
                    if (ec != null)
                    {
                        if (eb.Event == ec.Event)
                        {
                            if (!nodes.Contains(eb.TargetC))
                                nodes.Add(eb.TargetC);
                            if (bindingsPerNode != null)
                                bindingsPerNode.Add(eb, eb.TargetC);
                        }
                        else if (eb.Method == ec.Method)
                        {
                            if (!nodes.Contains(eb.SourceC))
                            {
                                nodes.Insert(0, eb.SourceC);
                                ++inputs;
                            }
                            if (bindingsPerNode != null)
                                bindingsPerNode.Add(eb, eb.SourceC);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removing a connection trims its slice. If it is the only connection, the slice is
        /// disposed, replaced by an empty one when it was the last. The first or last connection
        /// cuts keyframes and time marks off that end. An inner connection splits the slice, moving
        /// everything from Mark2 onward into a new slice rebased to 0. Data channels are not
        /// touched.
        /// </summary>
        public void DeleteConnection(StateConnection conn)
        {
            if (IsSceneData || IsProjectData || conn == null)
                return;

            Slice slice = conn.Slice;
            Animation anim = slice.Animation;

            List<StateMark> stateMarks = new List<StateMark>();
            // Marks are collected in the order the logic enumerates them for the slice. Positions
            // in this list decide first, last and inner connections.
            IEnumerator enumerator = anim.Logic.Marks.Enumerate(slice);
            while (enumerator.MoveNext())
                stateMarks.Add((StateMark)enumerator.Current);

            List<TimeMark> timeMarks = new List<TimeMark>();
            enumerator = anim.Logic.TimeMarks.Enumerate(slice);
            while (enumerator.MoveNext())
                timeMarks.Add((TimeMark)enumerator.Current);

            int index1 = stateMarks.IndexOf(conn.Mark1);
            int index2 = stateMarks.IndexOf(conn.Mark2);
            int markCount = stateMarks.Count;

            // With two marks, only a connection from the first to the second disposes the slice.
            // Any other pair leaves it alone.
            if (markCount == 2)
            {
                if (index1 == 0 && index2 == 1)
                {
                    slice.Dispose();
                    if (anim.Slices.Count == 0)
                        anim.CreateEmptySlice();
                }
            }
            else if (markCount > 2)
            {
                if (index1 == 0 && index2 == 1)
                {
                    // First connection of the slice: cut away everything before its end mark
                    conn.Mark1.Dispose();
                    double cut = conn.Mark2.Position;
                    foreach (ChannelBase channel in anim.Channels)
                    {
                        if (channel.IsDataChannel)
                            continue;

                        KeyFrameCollection keyFrames = slice.GetKeyFrameCollection(channel);
                        if (keyFrames == null)
                            continue;

                        // A soft state mark gets an explicit keyframe first, so the value at the
                        // cut survives once the earlier keys are gone.
                        if (conn.Mark2.IsSoftState)
                            keyFrames.CreateKeyFrame(conn.Mark2.Position);

                        List<IDisposable> toDispose = new List<IDisposable>();
                        keyFrames.BeginUpdate();
                        try
                        {
                            foreach (KeyFrameBase keyFrame in keyFrames)
                            {
                                // Glued keys survive the cut. Others strictly before the cut go,
                                // so a key exactly at the cut stays.
                                if (keyFrame.Position < cut && !keyFrame.IsGlued)
                                    toDispose.Add(keyFrame);
                            }
                            foreach (IDisposable item in toDispose)
                                item.Dispose();
                        }
                        finally
                        {
                            keyFrames.EndUpdate();
                        }
                    }

                    // Time marks strictly before the cut are disposed. One exactly at the cut
                    // stays.
                    foreach (TimeMark timeMark in timeMarks)
                    {
                        if (timeMark.Position < cut)
                            timeMark.Dispose();
                    }
                }
                else if (index1 == markCount - 2 && index2 == markCount - 1)
                {
                    // Last connection of the slice: cut away everything after its start mark
                    conn.Mark2.Dispose();
                    double cut = conn.Mark1.Position;
                    foreach (ChannelBase channel in anim.Channels)
                    {
                        if (channel.IsDataChannel)
                            continue;

                        KeyFrameCollection keyFrames = slice.GetKeyFrameCollection(channel);
                        if (keyFrames == null)
                            continue;

                        if (conn.Mark1.IsSoftState)
                            keyFrames.CreateKeyFrame(conn.Mark1.Position);

                        List<IDisposable> toDispose = new List<IDisposable>();
                        keyFrames.BeginUpdate();
                        try
                        {
                            foreach (KeyFrameBase keyFrame in keyFrames)
                            {
                                // Keys strictly after the cut go unless glued. One exactly at the
                                // cut stays.
                                if (keyFrame.Position > cut && !keyFrame.IsGlued)
                                    toDispose.Add(keyFrame);
                            }
                            foreach (IDisposable item in toDispose)
                                item.Dispose();
                        }
                        finally
                        {
                            keyFrames.EndUpdate();
                        }
                    }

                    foreach (TimeMark timeMark in timeMarks)
                    {
                        if (timeMark.Position > cut)
                            timeMark.Dispose();
                    }
                }
                else if (index1 > 0 && index1 == index2 - 1)
                {
                    // Inner connection: split the slice, the part after the connection moves to a new slice
                    double start = conn.Mark1.Position;
                    double end = conn.Mark2.Position;
                    List<KeyFrameBase> leftGlued = new List<KeyFrameBase>();
                    // The new slice gets a fresh unique name and ordinal from AddSlice.
                    Slice newSlice = anim.AddSlice();
                    foreach (ChannelBase channel in anim.Channels)
                    {
                        if (channel.IsDataChannel)
                            continue;

                        KeyFrameCollection oldKeyFrames = slice.GetKeyFrameCollection(channel);
                        KeyFrameCollection newKeyFrames = newSlice.GetKeyFrameCollection(channel);
                        List<KeyFrameBase> keep = new List<KeyFrameBase>();
                        List<KeyFrameBase> move = new List<KeyFrameBase>();
                        List<IDisposable> toDispose = new List<IDisposable>();

                        if (conn.Mark1.IsSoftState)
                            oldKeyFrames.CreateKeyFrame(conn.Mark1.Position);
                        if (conn.Mark2.IsSoftState)
                            oldKeyFrames.CreateKeyFrame(conn.Mark2.Position);

                        foreach (KeyFrameBase keyFrame in oldKeyFrames)
                        {
                            // For example, with start 2 and end 6, a key at 1 is kept, a key at 7
                            // moves and becomes 1, and a key at 4 is disposed. Glue to Mark1 or
                            // Mark2 overrides the position test.
                            if (keyFrame.Position <= start || keyFrame.IsGlued && keyFrame.Glue.StateMark == conn.Mark1)
                                keep.Add(keyFrame);
                            else if (keyFrame.Position >= end || keyFrame.IsGlued && keyFrame.Glue.StateMark == conn.Mark2)
                                move.Add(keyFrame);
                            else
                                toDispose.Add(keyFrame);
                        }

                        oldKeyFrames.BeginUpdate();
                        newKeyFrames.BeginUpdate();
                        try
                        {
                            foreach (KeyFrameBase keyFrame in move)
                            {
                                double position = keyFrame.Position - end;
                                // Left-glued keys that would land before 0 are parked at NaN. They
                                // are set to 0 only after the marks have moved, so the glue can
                                // reattach to the moved mark.
                                if (position < 0 && keyFrame.IsLeftGlue && !leftGlued.Contains(keyFrame))
                                {
                                    leftGlued.Add(keyFrame);
                                    keyFrame.SetPositionInternal(double.NaN);
                                }
                                else
                                {
                                    keyFrame.SetPositionInternal(position);
                                }
                            }

                            foreach (IDisposable item in toDispose)
                                item.Dispose();

                            // Both collections are replaced inside the update bracket, so each
                            // ends with exactly the kept or moved keys.
                            oldKeyFrames.SetKeyFramesInternal(keep.ToArray());
                            newKeyFrames.SetKeyFramesInternal(move.ToArray());
                        }
                        finally
                        {
                            oldKeyFrames.EndUpdate();
                            newKeyFrames.EndUpdate();
                        }
                    }

                    // Marks from Mark2 on move to the new slice, shifted by end, so Mark2 lands at
                    // position 0.
                    for (int i = index2; i < markCount; i++)
                        stateMarks[i].SetSlice(newSlice, stateMarks[i].Position - end);

                    foreach (KeyFrameBase keyFrame in leftGlued)
                        keyFrame.Position = 0;

                    foreach (TimeMark timeMark in timeMarks)
                    {
                        // Time marks at or after end move with the same shift. Those strictly
                        // between start and end are disposed, and those at or before start stay.
                        if (timeMark.Position >= end)
                            timeMark.SetSlice(newSlice, timeMark.Position - end);
                        else if (timeMark.Position > start)
                            timeMark.Dispose();
                    }

                    // Both slices' connections are rebuilt from their new mark lists.
                    anim.Logic.Marks.UpdateConnections(slice);
                    anim.Logic.Marks.UpdateConnections(newSlice);
                }
            }

            // Every slice's automatic name is refreshed, since slices may have been added, split
            // or removed.
            foreach (Slice s in slices)
                s.UpdateAutoName();
        }

        public ChannelTreeNode TreeNodeClone(ChannelTreeNode treeNode, bool cloneAnimChannels, ChannelTreeNode toParent)
        {
            // In a data tree a property channel holding the controller is never cloned here, and
            // null is returned.
            if (treeNode.IsDataTree && treeNode.Channel is PropertyChannel && ((PropertyChannel)treeNode.Channel).PropertyType == typeof(IAnimationController))
                return null;

            return TreeNodeCloneInternal(treeNode, cloneAnimChannels, toParent, true);
        }

        internal ChannelTreeNode TreeNodeCloneInternal(ChannelTreeNode treeNode, bool cloneAnimChannels, ChannelTreeNode toParent, bool deep)
        {
            // Without a target parent, the clone becomes a sibling under a unique name made from
            // the original's name, or from Clone when the name is blank.
            if (toParent == null)
            {
                if (treeNode == null || treeNode.ParentNode == null)
                    return null;

                string name = treeNode.Name;
                if (string.IsNullOrWhiteSpace(name))
                    name = "Clone";

                string uniqueName = treeNode.ParentNode.GetUniqueName(name);
                treeNode.ParentNode.Add(null, new object[] { uniqueName });
                toParent = treeNode.ParentNode[uniqueName];
            }
            else
            {
                // Under a given parent the original name is made unique among that parent's
                // children.
                string uniqueName = toParent.GetUniqueName(treeNode.Name);
                toParent.Add(null, new object[] { uniqueName });
                toParent = toParent[uniqueName];
            }

            if (treeNode.Channel == null)
            {
                // A group node copies its data item, and when deep its children are cloned through
                // TreeNodeClone, which applies the controller filter again.
                toParent.CopyDataItem(treeNode);
                if (deep)
                {
                    foreach (ChannelTreeNode child in treeNode.OfType<ChannelTreeNode>().ToArray())
                        TreeNodeClone(child, cloneAnimChannels, toParent);
                }
            }
            else if (treeNode.Channel is PropertyChannel)
            {
                var propertyChannel = (PropertyChannel)treeNode.Channel;
                // cloneAnimChannels lets a controller channel in a data tree be cloned.
                // TreeNodeClone has already excluded that case before reaching here.
                if (cloneAnimChannels || !treeNode.IsDataTree || propertyChannel.PropertyType != typeof(IAnimationController))
                {
                    ChannelBase clone;
                    treeNode.Channel.Animation.CloneChannel(propertyChannel.VProperty, null, out clone);
                    toParent.SetChannel(clone);
                }
            }
            else if (treeNode.Channel is EventChannel)
            {
                ChannelBase clone;
                treeNode.Channel.Animation.CloneChannel(((EventChannel)treeNode.Channel).Event, null, out clone);
                toParent.SetChannel(clone);
            }

            return toParent;
        }

        /// <summary>
        /// State name shown by GetToolTip. ApplyState sets it only while no controller is attached.
        /// </summary>
        private string stateName4TT;

        #endregion
    }



}
