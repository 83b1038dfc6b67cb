/*
 * Property that holds a controller interface reference rather than data. It binds directly to
 * another controller property of the same interface type, clears itself when the binding or
 * interface is lost, and writes nothing of its value on save. SingleTargetAttribute marks
 * interfaces, and each closed VController<T> checks T for it once in its static constructor.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Reflection;
using System.Runtime.Serialization;
using Zalrafen.Basics;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
    [AttributeUsage(AttributeTargets.Interface)] public class SingleTargetAttribute : Attribute { }
    
    public class VController<T> : VProperty<T> where T : IControllerInterface
    {
        static VController()
        {
            isSingleTarget = typeof(T).GetCustomAttribute<SingleTargetAttribute>() != null;
        }

        static bool isSingleTarget;
        public override bool IsSingleTarget => isSingleTarget;

        public VController()
        { }
        public VController(BGroup bGroup, VComponent owner, T initialValue)
            : base(bGroup, owner)
        {
            _value = initialValue;
        }

        /// <summary>
        /// Assigns the field directly, with no Invalidate call or binding check.
        /// </summary>
        public void SetValueByOwner(T value)
        {
            _value = value;
        }

        /// <summary>
        /// Keeps the base item's name but drops its value and sets ignoreValue, so no interface
        /// reference is offered as a selectable value.
        /// </summary>
        protected override bool GetValueSelectionItem(out string name, out object value, out bool ignoreValue)
        {
            if (base.GetValueSelectionItem(out name, out value, out ignoreValue))
            {
                value = null;
                ignoreValue = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the owner's property through its descriptor, then this property's own value.
        /// </summary>
        protected override void OnLostBindingOrInterfaceDisconnected()
        {
            if (PropertyDescriptor != null)
                PropertyDescriptor.SetValue(Owner, null);
            SetValue(null);
        }
        /// <summary>
        /// Fills the out parameters and returns false in every case. Direct is chosen when the
        /// source is a VController&lt;T&gt;; for switchable interfaces, a source whose descriptor
        /// type is object switches the method to AsType.
        /// </summary>
        protected override bool ExamineMethod(VProperty source, VProperty<T> target,
            out VProperty<T> direct, out VPropertyBindMethod bindMethod)
        {
            bindMethod = VPropertyBindMethod.None;
            direct = source as VController<T>;
            if (direct != null)
                bindMethod = VPropertyBindMethod.Direct;
            
            if (typeof(ISwitchableControllerInterface).IsAssignableFrom(typeof(T)))
            {
                if (source.PropertyDescriptor?.PropertyType == typeof(object))
                    bindMethod = VPropertyBindMethod.AsType;
            }

            
            return false;
        }

        protected override byte SerializationVersion => 2;
        protected override bool AlwaysDeserializeValue => true;

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
        }
        /// <summary>
        /// Version 2 writes no value. Streams below version 2 carry one object, which is read and
        /// discarded to keep the reader aligned, except for IMeshTester controllers, for which
        /// nothing is read.
        /// </summary>
        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            if (version < 2 && typeof(T) != typeof(Zalrafen.Basics.IMeshTester))
                deserializer.ReadObject();
        }
    }
}
