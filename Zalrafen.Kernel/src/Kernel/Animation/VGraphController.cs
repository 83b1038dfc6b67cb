using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Animation
{
    /// <summary>
    /// An animation property holding an IGraphController. When bound, its value is pulled from the
    /// source property and local writes are ignored.
    /// </summary>
    public class VGraphController : VProperty
    {
        #region //        --[[ Class Internal ]]--
        // do not forget to change Ctor, Property baseProp, Clonectors, Serialize and DeserializeCtor!!
        private VGraphController baseProp;
        /// <summary>
        /// The last known value. When bound, it is refreshed on each read of Value and kept on
        /// binding errors.
        /// </summary>
        private IGraphController _value;

        /// <summary>
        /// A single-target property, so only one binding source applies at a time.
        /// </summary>
        public override bool IsSingleTarget { get { return true; } }

        public VGraphController(BGroup bGroup, VComponent owner, IGraphController value)
            : base(bGroup, owner)
        {
            this._value = value;
        }
        #endregion Class Internal

        #region //        --[[ Base Properties ]]--        
        /// <summary>
        /// The setter casts, so assigning a base property of any other VProperty type throws
        /// InvalidCastException.
        /// </summary>
        public override VProperty BaseProperty { get { return baseProp; } set { baseProp = (VGraphController)value; } }
        #endregion Properties

        #region //        --[[ VProperty ]]--
        /// <summary>
        /// Gets the base property (as it is given).
        /// </summary>
        protected override object GetValue()
        {
            return Value;
        }

        /// <summary>
        /// Internal SetValue function of the base property
        /// </summary>
        /// <param name="value"></param>
        protected override void SetValue(object value)
        {
            // A non-IGraphController argument becomes null through the as-cast, and is stored as
            // null when unbound.
            this.Value = value as IGraphController;
        }
        #endregion VProperty

        #region //        --[[ Typed Access ]]--

        /// <summary>
        /// Sets the value without causing invalidations.
        /// Called by the Owner during initialization.
        /// </summary>
        public void SetValueByOwner(IGraphController value)
        {
            // Skips the binding check and Invalidate, so it also overwrites the cached value of a
            // bound property.
            this._value = value;
        }

        /// <summary>
        /// Sets the value if different
        /// </summary>
        /// <param name="value"></param>
        /// <returns><b>true</b> if the vlue was changed, <b>false</b> otherwise</returns>
        public bool SetValue(IGraphController value)
        {
            // Readonly if Bound
            if (binding != null)
                return false;

            // Compares by reference. Assigning the same instance again neither invalidates nor
            // returns true.
            if (this._value != value)
            {
                this._value = value;
                Owner.Invalidate(BGroup);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the owner's property to null through its descriptor before the base handling
        /// runs, so no stale controller stays visible.
        /// </summary>
        protected override void OnLostBindingOrInterfaceDisconnected()
        {
            if (this.PropertyDescriptor != null)
                this.PropertyDescriptor.SetValue(Owner, null);
            
            base.OnLostBindingOrInterfaceDisconnected();
        }

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        /// <remarks>
        /// For Read only properties (that are bound to by others),
        /// the set accessor is empty.
        /// </remarks>
        public IGraphController Value
        {
            get
            {
                // Reading a bound property pulls from the source each time. If that throws, the
                // previously cached value is returned.
                if (binding != null)
                {
                    // Update from Binding
                    try
                    {
                        _value = ((VGraphControllerBinding)binding).Value;
                    }
                    catch
                    {
                        // Don't Care (just use the old value)
                    }
                    // This property is Read only id bound.
                }
                return _value;
            }
            // Unlike SetValue(IGraphController), this setter never invalidates the owner, so
            // renderers are not told of the change.
            set 
			{                
                // Readonly if Bound
                if (binding != null)
                    return;
            
                if (this._value != value)
                {
                    this._value = value;
				}
			}
        }
        #endregion Typed Access

        #region //        --[[ Primitive ]]--
        public override bool IsPrimitive { get { return false; } }
        #endregion Primitive

        #region //        --[[ Create Proxy ]]--

        internal override VProperty CreateProxy(IVContainer owner, VProperty baseProp)
        {
            // The proxy gets no value of its own; it only stores baseProp.
            return new VGraphController(baseProp.BGroup, owner, (VGraphController)baseProp);
        }

        #endregion Create Proxy

        #region //        --[[ Create Port Proxy ]]--
        internal override VProperty CreatePortProxy(BGroup bGroup, VComponent port, VProperty basedOn)
        {
            // The port proxy copies the current value from the owner through the descriptor. Later
            // changes to the source are not followed.
            return new VGraphController(bGroup, port, (IGraphController)basedOn.PropertyDescriptor.GetValue(basedOn.Owner));
        }
        #endregion Create Port Proxy

        #region //        --[[ Proxy Ctor ]]--

        /// <summary>
        /// Internal Ctor for Proxies
        /// </summary>
        /// <param name="bGroup"></param>
        /// <param name="owner"></param>
        /// <param name="baseProp"></param>
        private VGraphController(BGroup bGroup, IVComponent owner, VGraphController baseProp)
            : base(bGroup, owner)
        {
            // Overwrite (with same value)
            this.baseProp = baseProp;
        }
        #endregion //        --[[ Proxy Ctor ]]--
        #region Binding
        /// <summary>
        /// checkOnly is passed through to SetBinding, so whether the binding is applied or only
        /// validated is decided there.
        /// </summary>
        protected override VPropertyBinding CreateBinding(VProperty source, bool checkOnly)
        {
            return SetBinding(new VGraphControllerBinding(source, this), checkOnly);
        }

        /// <summary>
        /// Class to Wrap a Binding for a property of the same type. 
        /// </summary>
        private class VGraphControllerBinding : VPropertyBinding
        {
            private VGraphController direct;
            
            /// <summary>
            /// Returns the current value of the bound property.
            /// </summary>
            public IGraphController Value 
            { 
                get { 
                    // Before ExamineMethod has run, or when the source is not a VGraphController,
                    // the binding yields null.
                    if (direct != null) return direct.Value;
                    return null;
                }
            }
            protected override object GetValue() { return Value; }
            
            /// <summary>
            /// Create new <see cref="VGraphControllerBinding"/>
            /// </summary>
            public VGraphControllerBinding(VProperty source, VGraphController target)
                : base(source, target) { }

            protected override void ExamineMethod()
            {
                // Only a source of the same type gets the Direct bind method; any other source
                // leaves the method unset here.
                direct = source as VGraphController;
                
                if (direct != null) bindMethod = VPropertyBindMethod.Direct;
            }
        }
        #endregion

        #region Serialize

        /// <summary>
        /// baseProp is always written. The value is written only when the base asks for it,
        /// otherwise null goes in its slot, so the reader always finds two objects.
        /// </summary>
        protected override bool Serialize(ISerializer serializer, StreamingContext context)
        {
            // base
            bool writeValue = base.Serialize(serializer, context);

            // own
            serializer.WriteVersion(1);
            // The write order must match Deserialize: version, then baseProp, then the value.
            serializer.Write(baseProp);
            serializer.Write(writeValue ? _value : null);

            return writeValue;
        }

        /// <summary>
        /// Read the VGraphController from deserializer
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            // A null slot written by Serialize comes back as a null _value.
            baseProp = (VGraphController)deserializer.ReadObject();
            _value = (IGraphController)deserializer.ReadObject();
        }

        #endregion Serialize
    }
}
