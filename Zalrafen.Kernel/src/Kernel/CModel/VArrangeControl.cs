/*
 * Holds an IArrange reference as a component property that either owns its value or mirrors
 * another VArrangeControl through a binding. Reads through Value refresh the cached _value from
 * the bound source, while SetValue refuses changes whenever a binding exists and otherwise
 * invalidates the owner's group on a real change. Proxies keep a link to the property they were
 * based on, and serialization writes that link before the value.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;


namespace Zalrafen.Kernel.CModel
{
	public class VArrangeControl : VProperty
	{
		private IArrange		_value;
        /// <summary>
        /// Property this one was proxied from; set by the private constructor, the BaseProperty
        /// setter or Deserialize, and written by Serialize.
        /// </summary>
        private VArrangeControl baseProp;

        override public VProperty BaseProperty
        {
            get
            {
                return baseProp;
            }
            set
            {
                // A property of any other type makes this cast throw InvalidCastException; null
                // passes through.
                baseProp = (VArrangeControl)value;
            }
        }

		public VArrangeControl(BGroup bGroup, VComponent owner) : base(bGroup, owner)
		{
			_value = null;
		}

        protected override object GetValue()
        {
            return Value;
        }

        /// <summary>
        /// Stores the reference without the binding check or the Owner.Invalidate call that the
        /// public SetValue performs.
        /// </summary>
        public void SetValueByOwner(IArrange value)
        {
            _value = value;
        }

        protected override void SetValue(object value)
        {
            _value = value as IArrange;
        }

        public bool SetValue(IArrange value)
		{
            // A bound property takes its value from the source, so outside sets are rejected with
            // false.
            if (binding != null) return false;

            // Compares references only; assigning the same instance again neither invalidates the
            // owner nor reports a change.
            if (_value != value)
            {
                _value = value;
                Owner.Invalidate(bGroup);
                return true;
            }

            return false;
		}

        protected override void OnLostBindingOrInterfaceDisconnected()
        {
            if (PropertyDescriptor != null)
                PropertyDescriptor.SetValue(Owner, null);

            // The null literal resolves to the IArrange overload, so the owner is invalidated only
            // if a value was held and no binding remains.
            SetValue(null);

        }

		public IArrange Value
		{
            get
            {
                if (binding != null)
                {
                    try
                    {
                        // A failing read from the source is swallowed and the last cached value is
                        // returned.
                        _value = ((VArrangeControlBinding)binding).Value;
                    }
                    catch
                    {
                    }
                }

                return _value;
            }

			set
			{
                if (binding != null) return;

                if (_value != value)
				{
					_value = value;
				}
			}
		}

        public override bool IsPrimitive
        {
            get
            {
                return false;
            }
        }

        internal override VProperty CreateProxy(IVContainer owner, VProperty baseProp)
        {
            // The proxy starts with a null value and remembers baseProp; its bGroup is taken from
            // the base property.
            return new VArrangeControl(baseProp.BGroup, owner, (VArrangeControl) baseProp);
        }


        internal override VProperty CreatePortProxy(BGroup bGroup, VComponent port, VProperty basedOn )
        {
            // Port proxies get a fresh, unlinked property; nothing is copied from basedOn.
            return new VArrangeControl(bGroup, port);
        }

        private VArrangeControl(BGroup bGroup, IVComponent owner, VArrangeControl baseProp)
            : base(bGroup, owner)
        {
            this.baseProp = baseProp;
        }

        protected override VPropertyBinding CreateBinding(VProperty source, bool checkOnly)
        {
            return SetBinding(new VArrangeControlBinding(source, this), checkOnly);
        }

        private class VArrangeControlBinding : VPropertyBinding
        {
            private VArrangeControl direct;
            public IArrange Value
            {
                get
                {
                    if (direct != null) return direct.Value;
                    return null;
                }
            }

            protected override object GetValue()
            {
                return Value;
            }

            public VArrangeControlBinding(VProperty source, VArrangeControl target) : base(source, target)
            {
               
            }

            protected override void ExamineMethod()
            {
                // Only a VArrangeControl source is read; for any other source direct stays null
                // and Value yields null.
                direct = source as VArrangeControl;

                if (direct != null)
                {
                    bindMethod = VPropertyBindMethod.Direct;
                    return;
                }
            }
        }

        protected override bool Serialize(ISerializer serializer, StreamingContext context)
        {
            bool res = base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(baseProp);
            // When base.Serialize returns false a null is written in place of the value, so
            // Deserialize can always read one object here.
            serializer.Write(res ? _value: null);

            return res;
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            baseProp = (VArrangeControl)deserializer.ReadObject();

            _value = (IArrange)deserializer.ReadObject();
        }
	}
}
