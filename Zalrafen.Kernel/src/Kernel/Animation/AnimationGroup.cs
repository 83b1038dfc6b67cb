/*
 * Groups several animations under a single controller so they can be driven and described as one
 * unit. Each call to CreateControllerProperty adds an InnerAnimation. That object acts as a
 * routing IAnimationController which a child animation binds to, and it records the animation that
 * bound to it. ValidateControllerProperty connects the group itself, as an IAnimation, to whatever
 * controller its Control property holds, so groups can nest. The group's AnimationModel is built
 * lazily from the children's models. It is cached until InvalidateModel runs, and InvalidateModel
 * also calls up through the controller so parent groups drop their caches too. Most IAnimation
 * playback members do nothing here.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using System.ComponentModel;
using System.Runtime.Serialization;
using System;
using System.Collections.Generic;

namespace Zalrafen.Kernel.Animation
{
    [MetaData]
    public class AnimationGroup : VComponent, IAnimationGroup, IInterfaceNotification
    {
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }

        /// <summary>
        /// One controller slot of a group. Its controllerProperty holds the slot itself as its
        /// value, so a child bound to that property sees this object as its controller. The child
        /// then sets ControlledAnimation, which records the child and invalidates the owning
        /// group's model.
        /// </summary>
        internal class InnerAnimation : IAnimationController, IControllerInterface, IVSerializable, IDeserializationCallback
        {
            private AnimationGroup animGroup;
            private VController<IAnimationController> controllerProperty = null;
            private IAnimation controlledAnimation = null;

            public AnimationGroup AnimationGroup
            {
                get
                {
                    return animGroup;
                }
            }

            public VController<IAnimationController> ControllerProperty
            {
                get
                {
                    return controllerProperty;
                }
            }

            public InnerAnimation(AnimationGroup animGroup)
            {
                this.animGroup = animGroup;
                // The property is owned by the group, so it shows up among the group's properties,
                // while its value is this slot.
                controllerProperty = new VController<IAnimationController>(BGroup.b, this.animGroup, this);
                controllerProperty.Value = this;

                new PD(this); // for System.ComponentModel
            }

            public override string ToString()
            {
                return animGroup.ToString();
            }

            #region IAnimationController Members

            public IAnimation ControlledAnimation
            {
                get
                {
                    return controlledAnimation;
                }
                set
                {
                    // Stores the animation and drops the group's cached model; hooking is left to
                    // the group.
                    controlledAnimation = value;
                    animGroup.InvalidateModel();
                }
            }

            public AnimationControllerType ControllerType
            {
                get
                {
                    return AnimationControllerType.Routing;
                }
            }

            #endregion

            public void InvalidateModel()
            {
                animGroup.InvalidateModel();
            }

            #region IVSerializable Members

            /// <summary>
            /// Writes version 1, the owning group, the property, and then the controlled animation.
            /// The animation is replaced by a null only when all of these hold: a SelectionContext
            /// is present, the animation is non-null, its Parent is the selection's container, and
            /// it is not selected. For example, copying the group without an unselected sibling
            /// child drops that child, whereas a child living in another container is still
            /// written.
            /// </summary>
            public void Serialize(ISerializer serializer, StreamingContext context)
            {
                serializer.WriteVersion(1);

                serializer.Write(animGroup);

                serializer.Write(controllerProperty);

                var ctx = context.Context as SelectionContext;
                if (ctx == null || controlledAnimation == null ||
                    ((VComponent)controlledAnimation).Parent != ctx.Selection.Container ||
                    ctx.Selection.IsSelected(controlledAnimation as VComponent) != SelectionMode.None)
                    serializer.Write(controlledAnimation);
                else
                    serializer.WriteNull();
            }

            /// <summary>
            /// Reads in the same order Serialize wrote, so the group, property and animation all
            /// come back together.
            /// </summary>
            public void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                deserializer.ReadVersion(1);

                animGroup = (AnimationGroup)deserializer.ReadObject();

                controllerProperty = (VController<IAnimationController>)deserializer.ReadObject();

                controlledAnimation = (IAnimation)deserializer.ReadObject();
            }

            #endregion

            #region IDeserializationCallback Members

            /// <summary>
            /// Re-creates the descriptor and puts this slot back as the property's value. Both are
            /// skipped when no property was read.
            /// </summary>
            public void OnDeserialization(object sender)
            {
                if (controllerProperty != null)
                {
                    new PD(this); // for System.ComponentModel
                    controllerProperty.Value = this;
                }
            }

            #endregion

            /// <summary>
            /// Descriptor named "IA" that is bound to the group and to this slot's property. It is
            /// hidden from browsing and read-only. Its GetValue returns null and its SetValue
            /// ignores the value, so editors cannot read or change the slot through it.
            /// </summary>
            class PD : VPropertyDescriptor
            {
                public PD(InnerAnimation innerAnimation)
                    : base("IA", innerAnimation.animGroup, innerAnimation.controllerProperty)
                {
                }

                public override bool IsBrowsable
                {
                    get
                    {
                        return false;
                    }
                }

                public override string Name
                {
                    get
                    {
                        return "IA";
                    }
                }

                public override object GetValue(object component)
                {
                    return null;
                }

                public override void SetValue(object component, object value)
                {
                }

                public override bool CanResetValue(object component)
                {
                    return false;
                }

                public override Type PropertyType
                {
                    get
                    {
                        return typeof(IAnimationController);
                    }
                }

                public override bool IsReadOnly
                {
                    get
                    {
                        return true;
                    }
                }
            }
        }


        /// <summary>
        /// Backs the Control property, meaning the controller this group binds to.
        /// </summary>
        private VController<IAnimationController> _Control;

        /// <summary>
        /// The controller last connected by ValidateControllerProperty. Comparing it with
        /// _Control.Value shows whether a rebinding is needed and which old controller must be
        /// released.
        /// </summary>
        private IAnimationController controller;
        /// <summary>
        /// One entry per controller slot. Serialization, model building and ControlledAnimations
        /// all use it in insertion order.
        /// </summary>
        List<InnerAnimation> innerAnimations;

        public AnimationGroup(VSite site, string name)
            : base(site, name)
        {
            // Created with a null third argument, unlike the slot properties, which pass the slot
            // itself.
            _Control = new VController<IAnimationController>(BGroup.A | BGroup.B, this, null);

            innerAnimations = new List<InnerAnimation>();

            Targets.BindingRemoved += Targets_BindingRemoved;
        }

        /// <summary>
        /// When a property binding is removed from the targets, its source property is handed to
        /// RemoveControllerProperty, so the matching slot and its property are discarded.
        /// </summary>
        void Targets_BindingRemoved(VBindingCollection bindings, VBinding binding)
        {
            if (binding is VPropertyBinding)
                RemoveControllerProperty(((VPropertyBinding)binding).SourceP);
        }

        /// <summary>
        /// Only calls SetValue when the value actually changes. Hooking the new controller is left
        /// to ValidateControllerProperty during validation.
        /// </summary>
        [VBindable(Substitutable = true)]
        [VCategory("Animation")]
        public IAnimationController Control
        {
            get
            {
                return _Control.Value;
            }
            set
            {
                if (value != _Control.Value)
                    _Control.SetValue(value);
            }
        }


        /// <summary>
        /// Writes version 1 and the control, then a count followed by that many slots, so
        /// Deserialize knows how many objects to read.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Control);

            serializer.Write(innerAnimations.Count);
            foreach (var ia in innerAnimations)
            {
                serializer.Write(ia);
            }
        }

        /// <summary>
        /// Builds a fresh slot list from the count that was written. A count of zero leaves the
        /// list empty.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Control = (VController<IAnimationController>)deserializer.ReadObject();

            int n = deserializer.ReadInt32();

            innerAnimations = new List<InnerAnimation>();
            for (int i = 0; i < n; i++)
            {
                innerAnimations.Add((InnerAnimation)deserializer.ReadObject());
            }
        }

        /// <summary>
        /// Restores the BindingRemoved subscription the constructor attaches, so removing a binding
        /// from a loaded group still removes its slot.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            Targets.BindingRemoved += Targets_BindingRemoved;
        }


        /// <summary>
        /// Connects the group to the current Control value. The old controller is released by
        /// setting its ControlledAnimation to null, and then the new one receives this group. For
        /// example, if Control switches from parent slot P1 to P2, P1 forgets the group and P2
        /// records it, and each slot setter invalidates its parent group's model. Nothing happens
        /// when the value is unchanged. In design mode the editors are refreshed after a rebinding.
        /// </summary>
        public void ValidateControllerProperty()
        {
            IAnimationController ctrl = _Control.Value;
            if (controller != ctrl)
            {
                if (controller != null) // unhook from the old
                    controller.ControlledAnimation = null;

                controller = ctrl;

                if (controller != null) // hook up the new
                    controller.ControlledAnimation = this;

                if (VRenderer.DesignMode)
                    Global.GLOBALBRIDGE?.RefreshEditors(this, false);
            }
        }

        /// <summary>
        /// The group only reacts to validation group A. Groups are returned unchanged, so nothing
        /// beyond what was requested is marked for validation.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
                ValidateControllerProperty();

            return groups;
        }


        #region IAnimation Members

        /// <summary>
        /// A group reports itself as routing control and takes no part in playback. In the members
        /// below, event subscriptions are discarded, queries return false, empty arrays, null or an
        /// empty item, and commands do nothing.
        /// </summary>
        bool IAnimation.IsRoutingControl
        {
            get { return true; }
        }

        AnimationType IAnimation.AnimationType
        {
            get { return AnimationType.Unknown; }
        }

        void IAnimation.SetCmdBatch(Zalrafen.Remoting4.AnimCmdBatch batch)
        {
            // NOP
        }

        void IAnimation.ProceedBatch()
        {
            // NOP
        }

        event EventHandler IAnimation.ConnectionsChanged
        {
            add { }
            remove { }
        }

        event EventHandler IAnimation.StatesModified
        {
            add { }
            remove { }
        }

        event DurationEventHandler IAnimation.EndTargeted
        {
            add { }
            remove { }
        }

        event EventHandler IAnimation.EndReached
        {
            add { }
            remove { }
        }

        event DurationEventHandler IAnimation.BeginTargeted
        {
            add { }
            remove { }
        }

        event EventHandler IAnimation.BeginReached
        {
            add { }
            remove { }
        }

        event EventHandler IAnimation.Presented
        {
            add { }
            remove { }
        }

        bool IAnimation.IsValidState(State state)
        {
            return false;
        }

        State[] IAnimation.States
        {
            get
            {
                return new State[0];
            }
        }

        StateConnectionItem[] IAnimation.ConnectionItems
        {
            get
            {
                return new StateConnectionItem[0];
            }
        }

        StateConnectionItem IAnimation.RefreshConnection(StateConnection old, bool oldReverse, State s1, State s2)
        {
            return new StateConnectionItem();
        }

        void IAnimation.ApplyState(State state, bool animateTheJump)
        {

        }

        void IAnimation.Animate(ISlice slice, double time, AnimateMode mode, StateConnection scrubConnection)
        {

        }

        ISliceCollection IAnimation.Slices
        {
            get
            {
                return null;
            }
        }

        void IAnimation.InvalidateTargets()
        {

        }

        VProperty IAnimation.CloneChannel(VProperty p, IVComponent newTarget, out ChannelBase clone)
        {
            clone = null;
            return null;
        }

        VEvent IAnimation.CloneChannel(VEvent e, IVComponent newTarget, out ChannelBase clone)
        {
            clone = null;
            return null;
        }

        void IAnimation.JumpToState(State state)
        {

        }

        bool IAnimation.JumpToStateType(StateType stateType)
        {
            return false;
        }

        bool IAnimation.Next()
        {
            return false;
        }

        bool IAnimation.Prev()
        {
            return false;
        }

        void IAnimation.Stop()
        {

        }

        void IAnimation.StartPlaying(StateConnection c, bool backward, double speed)
        {

        }

        void IAnimation.StartPlaying(ISlice slice, bool backward, double position, double speed)
        {

        }

        bool IAnimation.RouteTo(State state, RouteOption options)
        {
            return false;
        }

        bool IAnimation.Playing
        {
            get
            {
                return false;
            }
        }

        void IAnimation.PlayAction(int connection, double duration, Remoting4.Templates.TemplateData data)
        {

        }

        void IAnimation.ScrubAction(int connection, double relativePosition, Remoting4.Templates.TemplateData data)
        {

        }

        /// <summary>
        /// The parameter has the same name as the field, which is why the assignment below goes
        /// through this.
        /// </summary>
        int stateID = 0;
        void IAnimation.JumpAction(int stateID, Remoting4.Templates.TemplateData data)
        {
            this.stateID = stateID;
        }

        /// <summary>
        /// Reports the last jumped state. A value of zero or below gives UNKNOWN, and JumpAction(3)
        /// afterwards gives STATE(3, SwitchState).
        /// </summary>
        Remoting4.Templates.HostStatus IAnimation.PlayActionStatus
        {
            get
            {
                if (stateID <= 0)
                    return Remoting4.Templates.HostStatus.UNKNOWN;
                else
                    return Remoting4.Templates.HostStatus.STATE(stateID, Remoting4.SceneModel.State.StateType.SwitchState);
            }
        }

        void IAnimation.Set(string[] properties, object[] values, string[] methods, object[] args)
        {

        }

        #endregion

        /// <summary>
        /// Recursive dotted path made of the enclosing groups. A group whose Control is not a slot
        /// returns an empty string, so the top group's own name is never included. With G1 at the
        /// top, G2 bound to a slot of G1 and G3 bound to a slot of G2, the paths are "", "G2." and
        /// "G2.G3.".
        /// </summary>
        public string GroupPath
        {
            get
            {
                if (Control is InnerAnimation)
                    return ((InnerAnimation)Control).AnimationGroup.GroupPath + Name + ".";
                else
                    return "";
            }
        }

        Remoting4.SceneModel.AnimationModel animModel = null;
        /// <summary>
        /// Clears the cached model. While the group has a site and is not disposed, it also
        /// invalidates the site and the controller. When that controller is a parent's slot, the
        /// parent's InvalidateModel runs as well, so the caches are cleared all the way up a
        /// nesting chain.
        /// </summary>
        public override void InvalidateModel()
        {
            animModel = null;
            if (Site != null && !IsDisposed)
            {
                Site.InvalidateModel();
                if (controller != null)
                    controller.InvalidateModel();
            }
            base.InvalidateModel();
        }


        /// <summary>
        /// Built on first access and reused until InvalidateModel. The result is a group model that
        /// contains the model of every slot that has an animation, in slot order, with each child
        /// model's Name overwritten by that animation's component Name. Slots with no animation are
        /// skipped.
        /// </summary>
        Remoting4.SceneModel.AnimationModel IAnimation.AnimationModel
        {
            get
            {
                if (animModel == null)
                {
                    // group base model!
                    Remoting4.SceneModel.AnimationModel model = new Remoting4.SceneModel.AnimationModel()
                    {
                        IsGroup = true,
                        Tag = this
                    };

                    for (int i = 0; i < innerAnimations.Count; i++)
                        if (innerAnimations[i].ControlledAnimation != null)
                        {
                            var R1 = innerAnimations[i].ControlledAnimation.AnimationModel;
                            R1.Name = ((VComponent)innerAnimations[i].ControlledAnimation).Name;
                            model.Animations.Add(R1);
                        }

                    animModel = model;
                }
                return animModel;
            }
        }

        public static bool IsSupportedType(Type type)
        {
            return type == typeof(IAnimationController);
        }

        /// <summary>
        /// Accepts only IAnimationController, matching IsSupportedType; any other type throws. The
        /// new slot is appended and the model invalidated, and the slot's property is returned for
        /// the caller to bind.
        /// </summary>
        public VProperty CreateControllerProperty(Type type)
        {
            if (type != typeof(IAnimationController))
                throw new InvalidOperationException();

            InnerAnimation ret = new InnerAnimation(this);
            innerAnimations.Add(ret);

            InvalidateModel();

            return ret.ControllerProperty;
        }

        /// <summary>
        /// Scans from the end so that RemoveAt does not shift entries that have not been checked
        /// yet. Every slot whose property matches is removed, and each removal disposes the
        /// property and invalidates the model.
        /// </summary>
        public void RemoveControllerProperty(VProperty controllerProperty)
        {
            for (int i = innerAnimations.Count - 1; i >= 0; i--)
                if (innerAnimations[i].ControllerProperty == controllerProperty)
                {
                    controllerProperty.Dispose();
                    innerAnimations.RemoveAt(i);
                    InvalidateModel();
                }
        }

        /// <summary>
        /// Yields one entry per slot, including null for slots nothing is bound to. It yields
        /// nothing when the list is missing.
        /// </summary>
        public IEnumerable<IAnimation> ControlledAnimations
        {
            get
            {
                if (innerAnimations != null)
                {
                    foreach (InnerAnimation ia in innerAnimations)
                        yield return ia.ControlledAnimation;
                }
            }
        }

        #region IInterfaceNotification Members

        /// <summary>
        /// Any change to the group's interface connections can change which animations the model
        /// contains, so each notification drops the cache.
        /// </summary>
        public void Connecting(IInterfaceMember interfaceMember, IMember peer)
        {
            InvalidateModel();
        }

        public void Connected(IInterfaceMember interfaceMember, IMember peer)
        {
            InvalidateModel();
        }

        public void Disconnecting(IInterfaceMember interfaceMember, IMember peer)
        {
            InvalidateModel();
        }

        /// <summary>
        /// After a disconnect the group's controller may be gone, so the binding is checked again
        /// and the old controller is released.
        /// </summary>
        public void Disconnected(IInterfaceMember interfaceMember, IMember peer)
        {
            InvalidateModel();
            ValidateControllerProperty();
        }

        #endregion
    }
}
