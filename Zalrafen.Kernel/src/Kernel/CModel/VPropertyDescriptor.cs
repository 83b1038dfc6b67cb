/*
 * Base descriptor that ties a property shown in a property grid to a VProperty and to the object
 * that owns it. It works in two modes. It either wraps an existing PropertyDescriptor and forwards
 * attributes, value, type and read-only state to it using the stored owner, or stands alone by
 * name with nothing wrapped, in which case subclasses must override those members. Both
 * constructors register the descriptor with its VProperty through SetVPD. It also derives sort and
 * tab names from its category, name and attributes, and lets subclasses rename it after
 * construction.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.CModel
{
    public class VPropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// The hint reserved for the property by its DynamicHintTagAttribute; without one there is
        /// none and the property's description is shown.
        /// </summary>
        public string GetDynamicHintTag(out string customDescription)
        {
            var dh = (DynamicHintTagAttribute)Attributes[typeof(DynamicHintTagAttribute)];
            customDescription = dh == null ? Description : null;
            return dh == null ? null : dh.Tag;
        }

        /// <summary>
        /// Owner object; the value members below pass this stored owner to the wrapped descriptor
        /// and ignore their own component argument.
        /// </summary>
        protected object component;
        /// <summary>
        /// Null in name-only mode, so members that forward to it throw there unless a subclass
        /// overrides them.
        /// </summary>
        protected PropertyDescriptor origPD;

        protected VProperty vProperty;
        protected VBindableAttribute bindable;

        /// <summary>
        /// Returns true if the Owner of this object is a PropertyGroup
        /// </summary>
        public bool IsPropertyGroupMember
        {
            get { return component is PropertyGroup; }
        }

        /// <summary>
        /// Returns the PropertyGroup that owns this object or null if there is none
        /// </summary>
        public PropertyGroup PropertyGroup
        {
            get { return component as PropertyGroup; }
        }

        /// <summary>
        /// Returns the VComponent that owns this object or null if there is none
        /// </summary>
        public VComponent Component
        {
            get { return component as VComponent; }
        }

        internal PropertyDescriptor OriginalPD
        {
            get { return origPD; }
        }

        public virtual VProperty VProperty
        {
            get { return vProperty; }
        }

        internal void _SetVProperty(VProperty vProperty)
        {
            this.vProperty = vProperty;
        }

        public virtual VBindableAttribute Bindable
        {
            get { return bindable; }
        }

        /// <summary>
        /// Cached FieldInfo for the private name field of MemberDescriptor, looked up on the first
        /// rename.
        /// </summary>
        private System.Reflection.FieldInfo fiName = null;
        protected void SetNameInternal(string name)
        {
            if (fiName == null)
                fiName = typeof(System.ComponentModel.MemberDescriptor).GetField("name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // If the field cannot be found, the rename is silently skipped.
            if (fiName != null)
                fiName.SetValue(this, name);
        }

        /// <summary>
        /// Gets the name of the feature for sorting:
        /// "{category}${feature name}"
        /// </summary>
        public string SortName
        {
            // For example, category Input and name Gain give Input$Gain.
            get { return this.Category + "$" + this.Name; }
        }

        public virtual string TabName
        {
            get
            {
                TabNameAttribute tna = Attributes[typeof(TabNameAttribute)] as TabNameAttribute;
                // Without a TabNameAttribute the tab name is *.
                return (tna != null) ? tna.TabName : "*";
            }
            // Assignments are ignored.
            set { }
        }

        public override AttributeCollection Attributes
        {
            get
            {
                // In wrapping mode the wrapped descriptor's attributes are returned, so an
                // attribute array set on this instance is not seen there.
                if (origPD == null)
                    return base.Attributes;
                else
                    return origPD.Attributes;
            }
        }


        protected static readonly Attribute[] NO_ATTRIBUTES = new Attribute[0];


        /// <summary>
        /// Name-only mode; binding defaults to source-only, and subclasses may replace it through
        /// the bindable field. A null component throws ArgumentNullException, and vProperty must
        /// not be null because SetVPD is called on it.
        /// </summary>
        public VPropertyDescriptor(string name, object component, VProperty vProperty) : base(name, NO_ATTRIBUTES)
        {
            this.component = component ?? throw new ArgumentNullException("component");
            this.origPD = null;
            this.vProperty = vProperty;
            this.vProperty.SetVPD(this);
            this.bindable = VBindableAttribute.SourceOnly;
        }

        public VPropertyDescriptor(object component, PropertyDescriptor origPD, VProperty vProperty) : base(origPD)
        {
            // Only bindable properties can be wrapped: a missing VBindableAttribute throws
            // VBindException before the other fields are set.
            this.bindable = (VBindableAttribute)origPD.Attributes[typeof(VBindableAttribute)] ?? throw new VBindException("cannot create a VPropertyDescriptor for a non-bindable property");
            this.component = component ?? throw new ArgumentNullException("component");
            this.origPD = origPD;
            this.vProperty = vProperty;
            this.vProperty.SetVPD(this);
        }

        public override string ToString()
        {
            return Name;
        }


        public override object GetValue(object component)
        {
            return this.origPD.GetValue(this.component);
        }

        public override void SetValue(object component, object value)
        {
            this.origPD.SetValue(this.component, value);
        }

        public override bool CanResetValue(object component)
        {
            return this.origPD.CanResetValue(this.component);
        }

        public override void ResetValue(object component)
        {
            this.origPD.ResetValue(this.component);
        }

        /// <summary>
        /// Never asks for the value to be serialized.
        /// </summary>
        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }



        public override Type PropertyType
        {
            get { return this.origPD.PropertyType; }
        }

        public override Type ComponentType
        {
            get { return this.component.GetType(); }
        }

        public override bool IsReadOnly
        {
            get { return this.origPD.IsReadOnly; }
        }

        /// <summary>
        /// Change handlers are neither stored nor raised, here or in RemoveValueChanged.
        /// </summary>
        public override void AddValueChanged(object component, EventHandler handler)
        {

        }

        public override void RemoveValueChanged(object component, EventHandler handler)
        {

        }

        /// <summary>
        /// Returns false by default; subclasses can override it.
        /// </summary>
        public virtual bool Invalidate()
        {
            return false;
        }
    }
}
