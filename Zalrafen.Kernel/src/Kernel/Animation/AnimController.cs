/*
 * Gives a component control over one IAnimation and is the base for concrete animation
 * controllers. The controlled animation is set through ControlledAnimation. That setter moves the
 * Disposed and ConnectionsChanged subscriptions from the old animation to the new one and then
 * calls OnAnimationChanged, which subclasses override to react. The Controller property exposes
 * the value held in _Controller, and OnDeserialization hands that value back to this object after
 * loading. Interface connection notifications are forwarded to the controlled animation's
 * ValidateControllerProperty whenever that animation is an Animation.
 */
using System;
using Zalrafen.Kernel.CModel;
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Animation
{
    [MetaData]
    public abstract class AnimController : VComponent, IAnimationController, IInterfaceNotification

    {
        protected abstract AnimationControllerType GetControllerType();

        /// <summary>
        /// Read by subclasses. Its event subscriptions are kept in step by HookAnimation and
        /// UnhookAnimation, so assign it through ControlledAnimation rather than directly.
        /// </summary>
        protected IAnimation animation = null;
        protected VController<IAnimationController> _Controller;

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.None;
            }
        }

        AnimationControllerType IAnimationController.ControllerType
        {
            get
            {
                return GetControllerType();
            }
        }

        [Browsable(false)]
        public IAnimation Animation
        {
            get
            {
                return animation;
            }
        }

        public AnimController(VSite site, string name)
            : base(site, name)
        {
            _Controller = new VController<IAnimationController>(BGroup.a | BGroup.b, this, this);
        }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Animation")]
        [Browsable(true)]

        public IAnimationController Controller
        {

            get
            {
                return _Controller.Value;
            }
        }

        /// <summary>
        /// Write order is base data, version 1, controller, animation. Without a SelectionContext
        /// the animation is always written. With one, it is written only when it is part of the
        /// selection; otherwise a null takes its place, so a copied controller does not carry an
        /// unselected animation with it.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Controller);

            SelectionContext ctx = context.Context as SelectionContext;
            if (ctx == null || ctx.Selection.IsSelected(animation as VComponent) != SelectionMode.None)
                serializer.Write(animation);
            else
                serializer.WriteNull();

        }

        /// <summary>
        /// Reads the fields in the same order Serialize wrote them. Event hooks are not restored
        /// here; OnDeserialization does that once the whole graph is loaded.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Controller = (VController<IAnimationController>)deserializer.ReadObject();
            animation = (IAnimation)deserializer.ReadObject();
        }


        protected override void OnDeserialization(object sender)
        {
            // set the control via the property to keep the ValueOwner
            _Controller.SetValueByOwner(this);
            base.OnDeserialization(sender);
            HookAnimation();
        }

        /// <summary>
        /// Unhooking happens before the field is replaced, so no handlers stay attached to the old
        /// animation. Assigning the current value again does nothing, which prevents duplicate
        /// subscriptions and a spurious OnAnimationChanged.
        /// </summary>
        public IAnimation ControlledAnimation
        {
            get
            {
                return animation;
            }
            set
            {
                if (value != animation)
                {
                    UnhookAnimation();

                    animation = value;

                    HookAnimation();

                    OnAnimationChanged();
                }
            }
        }

        private void HookAnimation()
        {
            if (animation != null)
            {
                animation.Disposed += animation_Disposed;
                animation.ConnectionsChanged += animation_ConnectionsChanged;
            }
        }

        private void UnhookAnimation()
        {
            if (animation != null)
            {
                animation.Disposed -= animation_Disposed;
                animation.ConnectionsChanged -= animation_ConnectionsChanged;
            }
        }

        /// <summary>
        /// Assigning null goes through the setter, which unhooks the disposed animation and
        /// notifies subclasses.
        /// </summary>
        void animation_Disposed(object sender, EventArgs e)
        {
            ControlledAnimation = null;
        }

        void animation_ConnectionsChanged(object sender, EventArgs e)
        {
            OnAnimationChanged();
        }

        protected virtual void OnAnimationChanged()
        {
            // NOP
        }

        #region IInterfaceNotification Members

        /// <summary>
        /// All four notifications do the same thing: they ask an Animation to revalidate its
        /// controller binding, so a connection change on this controller is seen by the animation
        /// it drives.
        /// </summary>
        public virtual void Connecting(IInterfaceMember interfaceMember, IMember peer)
        {
            if (animation is Animation)
                ((Animation)animation).ValidateControllerProperty();
        }

        public virtual void Connected(IInterfaceMember interfaceMember, IMember peer)
        {
            if (animation is Animation)
                ((Animation)animation).ValidateControllerProperty();
        }

        public virtual void Disconnecting(IInterfaceMember interfaceMember, IMember peer)
        {
            if (animation is Animation)
                ((Animation)animation).ValidateControllerProperty();
        }

        public virtual void Disconnected(IInterfaceMember interfaceMember, IMember peer)
        {
            if (animation is Animation)
                ((Animation)animation).ValidateControllerProperty();
        }

        #endregion
    }
}
