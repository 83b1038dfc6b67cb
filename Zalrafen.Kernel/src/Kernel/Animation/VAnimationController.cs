/*
 * Holds an animation controller reference as a bindable component property. The value is set
 * directly, pulled from another VAnimationController through a binding, or left empty on a proxy
 * that points back at a base property. While a binding exists, the Value getter refreshes the
 * cached field from the bound source and both setters refuse changes. Only
 * SetValue(IAnimationController) invalidates the owner; the Value setter and SetValueByOwner just
 * store the reference. Serialize and Deserialize must keep the same order: base data, version,
 * base property, then the value.
 */
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Animation
{
    public class VAnimationController : VProperty
    {
        private VAnimationController baseProp;
        private IAnimationController _value;

        public override bool IsSingleTarget { get { return true; } }

        public VAnimationController(BGroup bGroup, VComponent owner, IAnimationController value)
            : base(bGroup, owner)
        {
            this._value = value;
        }

        public override VProperty BaseProperty
        {
            get { return baseProp; }
            // The cast throws if a property of another kind is assigned; null is accepted.
            set { baseProp = (VAnimationController)value; }
        }
        protected override object GetValue()
        {
            return this.Value;
        }

        public void SetValueByOwner(IAnimationController value)
        {
            _value = value;
        }

        protected override void SetValue(object value)
        {
            // The as-cast turns a value of any other type into null before it reaches the Value
            // setter.
            this.Value = value as IAnimationController;
        }

        public bool SetValue(IAnimationController value)
        {
            // A bound property takes its value from the source, so direct changes are rejected and
            // false is returned.
            if (this.binding != null)
            {
                return false;
            }
            if (this._value != value)
            {
                this._value = value;
                // Marks the owner dirty for this property's group only, and only when the
                // reference actually changed.
                this.Owner.Invalidate(this.bGroup);
                return true;
            }

            return false;
        }



        protected override void OnLostBindingOrInterfaceDisconnected()
        {
            // Clears the owner's underlying property value through its descriptor before the base
            // class runs its own handling.
            base.PropertyDescriptor?.SetValue(base.Owner, null);
            base.OnLostBindingOrInterfaceDisconnected();
        }

        public IAnimationController Value
        {
            get
            {
                if (this.binding != null)
                {
                    try
                    {
                        // Reading through the binding can walk a chain, because the source's own
                        // Value may come from its binding in turn; any failure is swallowed and
                        // the last cached value is returned.
                        this._value = ((VAnimationControllerBinding)this.binding).Value;
                    }
                    catch { }
                }
                return this._value;
            }
            set
            {
                if (this.binding != null)
                {
                    return;
                }
                if (this._value != value)
                {
                    this._value = value;
                }
            }
        }

        public override bool IsPrimitive
        {
            get { return false; }
        }

        // If we are not the base - we need to create a proxy ...
        internal override VProperty CreateProxy(IVContainer owner, VProperty baseProp)
        {
            // The proxy gets no value of its own; it only links back to the base property it was
            // made from.
            return new VAnimationController(baseProp.BGroup, owner, (VAnimationController)baseProp);
        }

        // If we are not the base - we need to create a proxy ...
        internal override VProperty CreatePortProxy(BGroup bGroup, VComponent port, VProperty basedOn)
        {
            // Unlike CreateProxy, a port proxy copies the current value, read through the
            // descriptor from basedOn's owner.
            return new VAnimationController(bGroup, port, (IAnimationController)basedOn.PropertyDescriptor.GetValue(basedOn.Owner));
        }

        private VAnimationController(BGroup bGroup, IVComponent owner, VAnimationController baseProp)
            : base(bGroup, owner)
        {
            this.baseProp = baseProp;
        }

        private class VAnimationControllerBinding : VPropertyBinding
        {
            private VAnimationController direct;

            public new IAnimationController Value
            {
                get
                {
                    // With no direct source set by ExamineMethod, the binding yields null.
                    if (this.direct != null)
                    {
                        return this.direct.Value;
                    }
                    return null;
                }
            }

            protected override object GetValue()
            {
                return this.Value;
            }

            public VAnimationControllerBinding(VProperty source, VAnimationController target)
                : base(source, target)
            {
            }

            protected override void ExamineMethod()
            {
                // Only a VAnimationController source gets the Direct method; for any other source
                // bindMethod stays as the base class left it.
                this.direct = this.source as VAnimationController;
                if (this.direct != null)
                {
                    this.bindMethod = VPropertyBindMethod.Direct;
                }
            }
        }

        protected override VPropertyBinding CreateBinding(VProperty source, bool checkOnly)
        {
            return this.SetBinding(new VAnimationControllerBinding(source, this), checkOnly);
        }

        protected override bool Serialize(ISerializer serializer, StreamingContext context)
        {
            var r = base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(this.baseProp);
            // The value is written only when the base call returned true; otherwise a null
            // placeholder keeps the stream layout that Deserialize expects.
            serializer.Write(r ? this._value : null);
            return r;
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this.baseProp = (VAnimationController)deserializer.ReadObject();
            this._value = (IAnimationController)deserializer.ReadObject();
        }

    }
}
