/*
 * Lets a script drive one target animation through a routing controller: jump it to states, play
 * the connections between them, set state data, and list its states and connections. The control
 * keeps the script, a property and the animation; the animation's setter hooks its Disposed event
 * so that disposal detaches it. Every public operation first calls Validate, which drops
 * references that are gone, then resolves a name or ID against the animation. An internal helper
 * then passes a copy of the data to the scene's AnimControl. Failures are logged against the
 * script and returned as false or null, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Remoting4.Templates;
using System.ComponentModel;
using Zalrafen.Remoting4.SceneModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Script
{
    /// <summary>
    /// Implements the Interface Controller, shold be embedded below [SerializableInterfaceControllerAttribute(Script, typeof(ScriptedAnimationController)]
    /// <para> A referenced animation property can get replaced with a scripted one</para>
    /// </summary>
    internal class ScriptedAnimationControl : IAnimationController, IControllerInterface, IScriptedAnimation, IInterfaceNotification
    {
        /// <summary>
        /// We intercept the ControlledAnimation property since we need to handle the Disposing if our target
        /// </summary>
        private IAnimation _ControlledAnimation; // real controlled animation
        /// <summary>
        /// Set only by the constructor and cleared by Validate, so once the script is found gone
        /// every later call fails.
        /// </summary>
        private Basics.Script script;
        private VProperty vProperty;//VdynamicProperty

        /// <summary>
        /// The AnimationController is referenced by this animation
        /// </summary>
        public IAnimation ControlledAnimation
        {
            get { return _ControlledAnimation; }
            set
            {
                // Skipping equal values keeps the Disposed handler from being attached twice to
                // the same animation.
                if (_ControlledAnimation != value)
                {
                    if (_ControlledAnimation != null)
                    {
                        // Unhooks the old animation, so its later disposal cannot clear an
                        // animation attached afterwards.
                        _ControlledAnimation.Disposed -= _ControlledAnimation_Disposed;
                    }

                    _ControlledAnimation = value;

                    if (_ControlledAnimation != null)
                    {
                        _ControlledAnimation.Disposed += _ControlledAnimation_Disposed;
                    }
                }
            }
        }

        /// <summary>
        /// The controlled animation is disposing so detach it
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _ControlledAnimation_Disposed(object sender, EventArgs e)
        {
            // Animation is gone, detach it
            ControlledAnimation = null;
        }

        /// <summary>
        /// This is a Router
        /// </summary>
        public AnimationControllerType ControllerType { get { return AnimationControllerType.Routing; } }

        /// <summary>
        /// Explicitely tell the that our Animation has been replaced
        /// </summary>
        public void InvalidateModel()
        {
        }

        /// <summary>
        /// Neither argument is checked here. A null script or property is caught later by Validate,
        /// and then every call fails.
        /// </summary>
        public ScriptedAnimationControl(Basics.Script script, VProperty vProperty)
        {
            this.script = script;
            this.vProperty = vProperty;
        }

        public override string ToString()
        {
            // Shows the script name and the property name joined by a dot, or <inv> once the
            // references are lost or the script is disposed.
            if (vProperty != null && script != null && !script.IsDisposed)
                return script.Name + "." + vProperty.Name;
            else
                return "<inv>";
        }

        /// <summary>
        /// Works on two levels. If the script or property is lost, all three references are cleared
        /// for good. If the animation is missing or disposed, only the animation is detached, so
        /// the control works again once another animation is set. logError false suppresses only
        /// the logging, not the clearing.
        /// </summary>
        private bool Validate([Localizable(false)] string func, bool logError = true)
        {
            if (script == null || script.IsDisposed || vProperty == null)
            {
                if (logError)
                {
                    VLog.Error("Scripted Animation", string.Format("{0} failed: Lost reference to scripted animation", func), VPopup.Never);
                }
                // Goes through the setter so the Disposed handler is removed from the animation
                // too.
                ControlledAnimation = null;
                script = null;
                vProperty = null;
                return false;
            }

            if (_ControlledAnimation == null || _ControlledAnimation.IsDisposed)
            {
                if (logError)
                {
                    VLog.Error(script, string.Format("{0} failed: scripted animation not connected", func), VPopup.Never);
                }
                this.ControlledAnimation = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Null passes through, so the helpers can forward an absent data argument unchanged.
        /// Otherwise the scene receives data.Clone(false) instead of the caller's instance.
        /// </summary>
        private TemplateData CloneData(TemplateData data)
        {
            if (data == null)
                return null;
            return data.Clone(false);
        }

        public bool IsConnected
        {
            get
            {
                // Validates without logging, but lost references are still cleared as a side
                // effect of reading this.
                return Validate("IsConnected", false);
            }
        }

        /// <summary>
        /// On failure both outputs are set to 0 and false is returned. On success they come from
        /// the animation's PlayActionStatus, with connection taken from Transition.
        /// </summary>
        public bool GetStatus(out int connection, out int state)
        {
            if (!Validate("GetStatus"))
            {
                state = 0;
                connection = 0;
                return false;
            }
            var s = _ControlledAnimation.PlayActionStatus;
            state = s.State;
            connection = s.Transition;
            return true;
        }

        #region IScriptedAnimation Members

        /// <summary>
        /// Creates a clone of the data try for the given state
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public TemplateData CreateData(string state)
        {
            if (!Validate("CreateData"))
                return null;

            if (string.IsNullOrWhiteSpace(state))
            {
                VLog.Error(script, "Jump failed: Invalid or empty state name", VPopup.Never);
                return null;
            }

            // Takes the first state whose Name equals the argument exactly (ordinal,
            // case-sensitive string equality) and wraps that state's DataModel in a new
            // TemplateData.
            var s = _ControlledAnimation.AnimationModel.States.Where(c => c.Name == state).FirstOrDefault();
            if (s != null)
            {
                return new TemplateData(s.DataModel);
            }

            VLog.Error(script, "CreateData failed: state " + state + " not found", VPopup.Never);
            return null;
        }

        /// <summary>
        /// Creates a clone of the data try for the given state
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public TemplateData CreateData(int state)
        {
            if (!Validate("CreateData"))
                return null;
            // An ID of zero or below selects the animation model's own DataModel rather than a
            // state, so this branch never fails the lookup.
            if (state <= 0)
            {
                return new TemplateData(_ControlledAnimation.AnimationModel.DataModel);
            }
            // Searches the model's States by ID, whereas Jump(int) searches the animation's States
            // by StateID.
            var s = _ControlledAnimation.AnimationModel.States.Where(c => c.ID == state).FirstOrDefault();
            if (s != null)
            {
                return new TemplateData(s.DataModel);
            }

            VLog.Error(script, string.Format("CreateData failed: state {0} not found", state), VPopup.Never);
            return null;
        }

        /// <summary>
        /// Jumps the target animation to the state specified
        /// </summary>
        /// <param name="state"></param>
        /// <param name="data"></param>
        public bool Jump(string state, TemplateData data)
        {
            if (!Validate("Jump"))
                return false;

            if (string.IsNullOrWhiteSpace(state))
            {
                VLog.Error(script, "Jump failed: Invalid or empty state name", VPopup.Never);
                return false;
            }

            // Looks the name up in the animation's States; the resolved StateID, not the name, is
            // passed to JumpInternal.
            var s = ControlledAnimation.States.Where(c => c.Name == state).FirstOrDefault();
            if (s == null)
            {
                VLog.Error(script, "Jump failed: state " + state + " not found", VPopup.Never);
                return false;
            }

            return JumpInternal(s.StateID, data);
        }

        /// <summary>
        /// Jumps the target animation to the state specified
        /// </summary>
        /// <param name="state"></param>
        /// <param name="data"></param>
        public bool Jump(int state, TemplateData data)
        {
            if (!Validate("Jump"))
                return false;

            // Unlike CreateData(int), zero and negative IDs are rejected here rather than meaning
            // the base data.
            if (state <= 0)
            {
                VLog.Error(script, string.Format("Jump failed: Invalid state ID {0}", state), VPopup.Never);
                return false;
            }

            var s = ControlledAnimation.States.Where(c => c.StateID == state).FirstOrDefault();
            if (s == null)
            {
                VLog.Error(script, string.Format("Jump failed: state {0} not found", state), VPopup.Never);
                return false;
            }

            return JumpInternal(s.StateID, data);
        }

        /// <summary>
        /// Called only after Validate has passed and the state was resolved, so
        /// _ControlledAnimation is set.
        /// </summary>
        private bool JumpInternal(int stateID, TemplateData data)
        {
            if (VLog.IsDebugLevel)
                VLog.Debug(script, string.Format("Jump to state {0} on {1}", stateID, _ControlledAnimation));

            // The as-casts yield null if the script's Site is not a VScene or its SceneHandle is
            // not a SceneUserBase. The resulting exception is caught and logged like any other
            // AnimControl failure.
            try
            {
                // Update
                data = CloneData(data);
                ((script.Site as VScene).SceneHandle as SceneUserBase).AnimControl(_ControlledAnimation, stateID, data: data);
                return true;
            }
            catch (Exception ex)
            {
                VLog.Error(script, "Jump failed", ex, VPopup.Never);
            }
            return false;
        }

        /// <summary>
        /// Sets the data of the current animation state
        /// </summary>
        /// <param name="data"></param>
        public bool SetData(TemplateData data)
        {
            if (!Validate("SetData"))
                return false;

            // A null data is refused without logging, after the references have already been
            // validated.
            if (data == null)
                return false;

            return SetDataInternal(data);
        }

        private bool SetDataInternal(TemplateData data)
        {
            if (data == null)
                return false;
            try
            {
                // Update
                data = CloneData(data);
                ((script.Site as VScene).SceneHandle as SceneUserBase).AnimControl(_ControlledAnimation, data: data);
                return true;
            }
            catch (Exception ex)
            {
                VLog.Error(script, "SetData failed", ex, VPopup.Never);
            }
            return false;
        }

        /// <summary>
        /// Plays/Routes the target animation to the connection specified, this may jump around states if needed
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="data"></param>
        public bool Play(string connection, double? duration, TemplateData data)
        {
            if (!Validate("Play"))
                return false;

            if (string.IsNullOrWhiteSpace(connection))
            {
                VLog.Error(script, "Play failed: Invalid or empty connection name", VPopup.Never);
                return false;
            }

            // A null Connection on the lookup result is the only case treated as "not found".
            var c = ControlledAnimation.ConnectionItems.Where(cons => cons.Name == connection).FirstOrDefault();
            if (c.Connection == null)
            {
                VLog.Error(script, "Play failed: connection " + connection + " not found", VPopup.Never);
                return false;
            }

            // A null duration compares false with 0, as does a negative one, so both fall back to
            // the connection's Duration divided by 10. For example, a Duration of 25 gives 2.5.
            return PlayInternal(c.ID, duration >= 0 ? duration.Value : c.Connection.Duration / 10.0, data);
        }

        /// <summary>
        /// Plays/Routes the target animation to the connection specified, this may jump around states if needed
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="data"></param>
        public bool Play(int connection, double? duration, TemplateData data)
        {
            if (!Validate("Play"))
                return false;

            // The sign selects the direction. A positive value matches a forward item with that
            // ConnectionID, and a negative value matches a reverse item with the negated ID, so -3
            // means connection 3 reversed. Zero is rejected below.
            StateConnectionItem c = default(StateConnectionItem);

            if (connection > 0)
                c = ControlledAnimation.ConnectionItems.Where(cons => cons.Reverse == false && cons.Connection.ConnectionID == connection).FirstOrDefault();
            else if (connection < 0)
                c = ControlledAnimation.ConnectionItems.Where(cons => cons.Reverse == true && cons.Connection.ConnectionID == -connection).FirstOrDefault();
            else
            {
                VLog.Error(script, "Play failed: Invalid connection: 0", VPopup.Never);
                return false;
            }

            if (c.Connection == null)
            {
                VLog.Error(script, string.Format("Play failed: connection {0} not found", connection), VPopup.Never);
                return false;
            }

            return PlayInternal(c.ID, duration >= 0 ? duration.Value : c.Connection.Duration / 10.0, data);
        }

        /// <summary>
        /// Whether connID is positive is passed to AnimControl as the boolean argument, alongside
        /// the duration.
        /// </summary>
        private bool PlayInternal(int connID, double duration, TemplateData data)
        {
            if (VLog.IsDebugLevel)
                VLog.Debug(script, string.Format("Play connection {0} on {1}", connID, _ControlledAnimation));
            try
            {
                data = CloneData(data);
                ((script.Site as VScene).SceneHandle as SceneUserBase).AnimControl(_ControlledAnimation, connID, connID > 0, duration,
                   data: data);
                return true;
            }
            catch (Exception ex)
            {
                VLog.Error(script, "Play failed", ex, VPopup.Never);
            }
            return false;
        }

        /// <summary>
        /// This is an iterator, so Validate runs, and may log, on the first MoveNext rather than
        /// when the property is read. Nothing is yielded if it fails.
        /// </summary>
        IEnumerable<AnimationState> IScriptedAnimation.States
        {
            get
            {
                if (Validate("Enumerate States"))
                {
                    var states = ControlledAnimation.States;

                    for (int i = 0; i < states.Length; i++)
                    {
                        var s = states[i];
                        // Every enumeration wraps each state in a new AnimationState.
                        yield return new AnimationState(s);
                    }
                }
            }
        }

        IEnumerable<AnimationConnection> IScriptedAnimation.Connections
        {
            get
            {
                if (Validate("Enumerate Connections"))
                {
                    var cons = ControlledAnimation.ConnectionItems;

                    for (int i = 0; i < cons.Length; i++)
                    {
                        var c = cons[i];
                        // A forward item is listed only if its connection allows forward routing,
                        // and a reverse item only if it allows backward routing. A connection can
                        // therefore appear zero, one or two times.
                        if (!c.Reverse && c.Connection.RoutingDirection.HasFlag(RoutingDirection.Forward))
                            yield return new AnimationConnection(c);
                        else if (c.Reverse && c.Connection.RoutingDirection.HasFlag(RoutingDirection.Backward))
                            yield return new AnimationConnection(c);
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when the animation is of the concrete Animation.Animation type; for any other
        /// value, including null, it does nothing.
        /// </summary>
        internal void ValidateControllerProperty()
        {
            if (_ControlledAnimation is Animation.Animation animation)
                animation.ValidateControllerProperty();
        }

        /// <summary>
        /// All four interface notifications, before and after both connecting and disconnecting,
        /// run the same revalidation.
        /// </summary>
        void IInterfaceNotification.Connecting(IInterfaceMember interfaceMember, IMember peer)
        {
            ValidateControllerProperty();
        }

        void IInterfaceNotification.Connected(IInterfaceMember interfaceMember, IMember peer)
        {
            ValidateControllerProperty();
        }

        void IInterfaceNotification.Disconnecting(IInterfaceMember interfaceMember, IMember peer)
        {
            ValidateControllerProperty();
        }

        void IInterfaceNotification.Disconnected(IInterfaceMember interfaceMember, IMember peer)
        {
            ValidateControllerProperty();
        }

        #endregion
    }
}
