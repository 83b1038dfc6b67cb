using System;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Attribute to mark members of the model which can be bindings
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Property)]
    public class VBindableAttribute : Attribute
    {
        /// <summary>
        /// Default attribute, supporting both source and target with normal binding
        /// </summary>
        public static readonly VBindableAttribute Default = new VBindableAttribute();
        /// <summary>
        /// Attribute which should no be bindable
        /// </summary>
		public static readonly VBindableAttribute No = new VBindableAttribute(VBindableSupport.None);
        /// <summary>
        /// Attribute which marks the member only bindable to sources
        /// </summary>
		public static readonly VBindableAttribute SourceOnly = new VBindableAttribute(VBindableSupport.Source);

        /// <summary>
        /// Flags value; SupportSource and SupportTarget test single bits, so Both must hold both
        /// bits.
        /// </summary>
        private VBindableSupport support;
        private bool substitutable = false;

        /// <summary>
        /// Returns the support for this attribute
        /// </summary>
        public VBindableSupport Support { get { return support; } }

        /// <summary>
        /// Returns wether or not the attribute supports the property to be a bind source
        /// </summary>
        public bool SupportSource { get { return (support & VBindableSupport.Source) != 0; } }
        /// <summary>
        /// Returns wether the member can ONLY be used as a bind source
        /// </summary>
		public bool SupportSourceOnly { get { return support == VBindableSupport.Source; } }

        /// <summary>
        /// returns whether or not the attribute supports the property to be a bind target
        /// </summary>
        public bool SupportTarget { get { return (support & VBindableSupport.Target) != 0; } }

        /// <summary>
        /// The actual value does not change when resolving binding targets
        /// </summary>
        public bool Substitutable
        {
            get { return substitutable; }
            set { substitutable = value; }
        }

        /// <summary>
        /// Construct attribute supporting both source and target
        /// </summary>
        public VBindableAttribute()
            : this(VBindableSupport.Both)
        {
        }

        /// <summary>
        /// Construct attribute with specified support
        /// </summary>
		public VBindableAttribute(VBindableSupport support)
        {
            this.support = support;
        }

        /// <summary>
        /// Substitutable is left out of the hash, which is allowed because equal attributes still
        /// give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)support;
        }

        public override bool Equals(object obj)
        {
            VBindableAttribute o = obj as VBindableAttribute;
            // Substitutable is part of equality, so Default and an otherwise equal instance with
            // Substitutable set are not equal.
            return o != null && o.support == support && o.substitutable == substitutable;
        }

        /// <summary>
        /// Defers to the base behaviour, so Default is not treated specially here.
        /// </summary>
        public override bool IsDefaultAttribute()
        {
            return base.IsDefaultAttribute();
        }
    }
}
