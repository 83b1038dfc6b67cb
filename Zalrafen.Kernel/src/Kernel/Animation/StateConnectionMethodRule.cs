/*
 * Lets one end of a state connection start playback when a given animation method is raised.
 * PerformRule first checks that the incoming method is the stored one. It then tests the masked
 * condition against the state machine's status and its current state or target at this rule's end.
 * If the test passes, it either only reports a match or starts the machine playing along the
 * connection. The stored method is tracked through its Disposed event, so a disposed method
 * detaches the rule from the connection. Changes to Condition and Speed raise OnAnimationChanged,
 * but changes to Method do not.
 */
using System;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.Drawing;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Animation
{
    #region class StateMachine.StateConnectionRules.MethodRule
    /// <summary>
    /// One rule object sits at one end of a connection: isRule2 picks Mark2 as its end, otherwise
    /// Mark1.
    /// </summary>
    public class StateConnectionMethodRule : StateConnectionRule
    {
        /// <summary>
        /// Assign this through the Method property so that the Disposed subscription stays paired
        /// with the reference; Deserialize assigns it directly and subscribes itself.
        /// </summary>
        VAnimationMethod method;
        /// <summary>
        /// The value holds one mode, picked out with _MASK, plus the separate AllowTurnAround flag
        /// bit.
        /// </summary>
        ConnectionCondition condition = ConnectionCondition.TargetedOrIdle | ConnectionCondition.AllowTurnAround;
        float speed = 10;

        [Browsable(true)]
        [VCategory("Rule")]
        [DefaultValue(ConnectionCondition.TargetedOrIdle | ConnectionCondition.AllowTurnAround)]
        public ConnectionCondition Condition
        {
            get { return condition; }
            set
            {
                if (condition != value)
                {
                    condition = value;
                    OnAnimationChanged(this);
                }
            }
        }

        [Browsable(true)]
        [VCategory("Rule")]
        [DefaultValue(10f)]
        public float Speed
        {
            get { return speed; }
            set
            {
                // Negative speeds are stored as 0, so -3 becomes 0. The comparison runs after this
                // clamp, so setting -3 when the speed is already 0 raises no change event.
                value = (value < 0) ? 0 : value;
                if (speed != value)
                {
                    speed = value;
                    OnAnimationChanged(this);
                }
            }
        }


        [Browsable(false)]
        public VAnimationMethod Method
        {
            get { return method; }
            set
            {
                // The handler is removed from the old method before replacing it, so disposing a
                // method this rule no longer holds leaves the rule alone.
                if (method != value)
                {
                    if (method != null)
                        method.Disposed -= new EventHandler(method_Disposed);

                    method = value;

                    if (method != null)
                        method.Disposed += new EventHandler(method_Disposed);
                }
            }
        }

        /// <summary>
        /// Shows the bound method's image, or nothing while no method is bound.
        /// </summary>
        [Browsable(false)]
        public override Image Image
        {
            get
            {
                if (method != null)
                    return method.Image;
                else
                    return null;
            }
        }

        /// <summary>
        /// Returns 1 when this rule matches and 0 otherwise. The parameter hides the field, hence
        /// this.method. A null field never matches, because the incoming method must be non-null
        /// and equal to it.
        /// </summary>
        internal override int PerformRule(bool testOnly, StateMachine sm, VMethod method, object sender, EventArgs e)
        {
            //Does this method apply to us?
            if (method != null &&
                method == this.method)
            {
                //Check rule
                bool ruleOK = false;

                // The mask strips AllowTurnAround so that the flag does not change which case is
                // chosen; an unrecognised mode falls to default and fails.
                switch (condition & ConnectionCondition._MASK)
                {
                    // Passes only while the machine rests on a state and that state is this rule's
                    // own end.
                    case ConnectionCondition.Idle:
                        //Rule is "only idle"
                        if (sm.status == SMStatus.OnState)
                        {
                            //Yes, we are OnState
                            if (isRule2 && sm.currentState == connection.Mark2.State)
                            {
                                //This is rule2, and this state is the target
                                ruleOK = true;
                            }
                            else
                                if (!isRule2 && sm.currentState == connection.Mark1.State)
                                {
                                    //This is rule1, and this state is the target
                                    ruleOK = true;
                                }
                        }
                        break;

                    case ConnectionCondition.Always:
                        ruleOK = true;
                        break;

                    // Passes only while the machine is playing toward this rule's own end.
                    case ConnectionCondition.Targeted:
                        //Rule is "only while playing to us"
                        if (sm.status == SMStatus.Playing)
                        {
                            //Yes, we are playing
                            if (isRule2 && sm.currentTarget == connection.Mark2.State)
                            {
                                //This is rule2, and this state is the target
                                ruleOK = true;
                            }
                            else
                                if (!isRule2 && sm.currentTarget == connection.Mark1.State)
                                {
                                    //This is rule1, and this state is the target
                                    ruleOK = true;
                                }
                        }
                        break;

                    // Combines the Targeted and Idle checks. The two statuses exclude each other,
                    // so at most one block can set ruleOK.
                    case ConnectionCondition.TargetedOrIdle:

                        //Rule is "only while playing to us"
                        if (sm.status == SMStatus.Playing)
                        {
                            //Yes, we are playing
                            if (isRule2 && sm.currentTarget == connection.Mark2.State)
                            {
                                //This is rule2, and this state is the target
                                ruleOK = true;
                            }
                            else
                                if (!isRule2 && sm.currentTarget == connection.Mark1.State)
                                {
                                    //This is rule1, and this state is the target
                                    ruleOK = true;
                                }
                        }

                        //Rule is "only idle"
                        if (sm.status == SMStatus.OnState)
                        {
                            //Yes, we are OnState
                            if (isRule2 && sm.currentState == connection.Mark2.State)
                            {
                                //This is rule2, and this state is the target
                                ruleOK = true;
                            }
                            else
                                if (!isRule2 && sm.currentState == connection.Mark1.State)
                                {
                                    //This is rule1, and this state is the target
                                    ruleOK = true;
                                }
                        }
                        break;

                    case ConnectionCondition.Never:
                        ruleOK = false;
                        break;

                    default:
                        ruleOK = false;
                        break;
                }


                if (ruleOK)
                {
                    if (!testOnly)
                    {
                        // When the flag is set and the machine is already playing this same
                        // connection, lastTime is passed so playback continues from its current
                        // position; otherwise turnAround stays null. Rule2 then plays Backward and
                        // rule1 plays Forward.
                        double? turnAround = null;
                        if ((0 != (condition & ConnectionCondition.AllowTurnAround)) &&
                            sm.status == SMStatus.Playing &&
                            sm.currentConnection == connection)
                            turnAround = sm.lastTime;

                        //Actually execute the rule
                        sm.StartPlaying(connection, isRule2 ? SMDirection.Backward : SMDirection.Forward, speed, null, turnAround);
                    }
                    // A match is reported even when testOnly skips playback, so callers can probe
                    // whether a method would trigger this rule.
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Goes through the setter so the Disposed subscription is updated.
        /// </summary>
        public override void ApplyMethodToRule(VAnimationMethod method)
        {
            Method = method;
        }


        public StateConnectionMethodRule(StateConnection connection, bool isRule2)
            : base(connection, isRule2)
        { }


        /// <summary>
        /// The handler is removed only on explicit disposal, before the base class disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && method != null)
                method.Disposed -= new EventHandler(method_Disposed);
            base.Dispose(disposing);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Layout: base data, version 2, method, condition as an int, speed. Deserialize reads
            // the same order, so both methods must change together.
            serializer.WriteVersion(2);
            serializer.Write(method);
            serializer.Write((int)condition);
            serializer.Write(speed);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
            // The setter is bypassed here, so the subscription is added by hand.
            method = (VAnimationMethod)deserializer.ReadObject();
            if (method != null)
                method.Disposed += new EventHandler(method_Disposed);
            // Read as a raw int, so an unknown value is kept and later fails in PerformRule's
            // default branch.
            condition = (ConnectionCondition)deserializer.ReadInt32();
            speed = deserializer.ReadSingle();
        }

        /// <summary>
        /// Runs when the bound method is disposed. It drops the reference, and if this rule
        /// occupies the connection's begin slot, or else its end slot, it resets that slot.
        /// </summary>
        void method_Disposed(object sender, EventArgs e)
        {
            // The sender check ignores late events from a method that has already been replaced.
            if (sender == method)
            {
                method.Disposed -= new EventHandler(method_Disposed);
                method = null;
                if (connection.RulesBegin == this)
                    connection.ResetRulesBegin();
                else
                    if (connection.RulesEnd == this)
                        connection.ResetRulesEnd();
            }
        }

        public override string ToString()
        {
            // Without a method the rule is described as never firing, which matches PerformRule
            // never returning 1 in that case.
            if (Method != null)
            {
                // The turn-around suffix is appended to the format string before formatting, so it
                // can use the same placeholders.
                string to = (0 != (condition & ConnectionCondition.AllowTurnAround)) ?
                    SR.ANIM_Rule_turn_around : "";
                switch (condition & ConnectionCondition._MASK)
                {
                    case ConnectionCondition.Always: return string.Format(SR.ANIM_Rule_Always_on + to, Method.Name);
                    case ConnectionCondition.Never: return string.Format(SR.ANIM_Rule_Never + to, Method.Name);
                    case ConnectionCondition.Idle: return string.Format(SR.ANIM_Rule_On__0__if_idle_on__1_ + to, Method.Name, isRule2 ? connection.Mark2.State : connection.Mark1.State);
                    case ConnectionCondition.Targeted: return string.Format(SR.ANIM_Rule_On__0__if__1__targeted + to, Method.Name, isRule2 ? connection.Mark2.State : connection.Mark1.State);
                    case ConnectionCondition.TargetedOrIdle: return string.Format(SR.ANIM_Rule_On__0__if__1__targeted_or_idle_on__1_ + to, Method.Name, isRule2 ? connection.Mark2.State : connection.Mark1.State);
                    // For an unknown mode, the raw condition value fills the second placeholder.
                    default: return string.Format(SR.ANIM_Rule_On__0__if__1_ + to, Method.Name, condition);
                }
            }
            else
                return SR.ANIM_Rule_Never;
        }
        
    }
    #endregion
}
