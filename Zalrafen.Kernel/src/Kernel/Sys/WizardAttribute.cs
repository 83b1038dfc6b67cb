/*
 * Attribute for any target that carries a yes/no wizard flag, with shared Yes and No instances and
 * No as the default. Equality and hashing use only that flag, so IsDefault never affects
 * comparison. IsDefaultAttribute is true for every instance whose flag is false.
 */
using System;

namespace Zalrafen.Kernel.Sys
{
    [AttributeUsage(AttributeTargets.All)]
    public class WizardAttribute : Attribute
    {
        public static readonly WizardAttribute Yes = new WizardAttribute(true);
        public static readonly WizardAttribute No = new WizardAttribute(false);
        public static readonly WizardAttribute Default = WizardAttribute.No;

        private bool wizard;
        public bool Wizard
        {
            get { return wizard;}
        }

        private bool isDefault = false;
        public bool IsDefault
        {
            get { return isDefault; }
            // IsDefault can become true only on a wizard-enabled instance; setting it on a No
            // instance leaves it false.
            set { this.isDefault = this.wizard && value; }
        }

        public WizardAttribute(bool wizard)
        {
            this.wizard = wizard;
        }

        public override bool Equals(object obj) 
        {
            if (obj == this) return true;

            WizardAttribute att = obj as WizardAttribute;

            if (att == null) return false;

            return (att.wizard == this.wizard);
        }

        public override int GetHashCode() 
        {
            return (Wizard.GetHashCode());
        }

        public override bool IsDefaultAttribute()
        {
            return Equals(Default);
        }
    }
}
