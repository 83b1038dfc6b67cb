/*
 * Describes a property that a port interface exposes, backed by a VProperty proxy that must
 * implement IInterfaceMember. Its name, category, description and default come from an
 * ExposeAttributes value rather than from the base descriptor. Its type, read-only state and
 * binding direction come from the interface member. When Connection links it to an inner
 * VProperty, it borrows most of that property's attributes, and a change to its ExposeAttributes
 * pushes its name onto the descriptor that exposes the connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.CModel
{
    public class VPortInterfacePropertyDescriptor : VPropertyDescriptor, IExposeAttributes
	{
        ExposeAttributes exposeAttr;
        VProperty connection;

        public VProperty Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        /// <summary>
        /// Setting a different value marks the owner's site as needing a save. When the connection
        /// is exposed by an IExposeAttributes descriptor, it also brings that descriptor's name
        /// override into line; an equal value changes nothing.
        /// </summary>
        public ExposeAttributes ExposeAttributes
        {
            get { return exposeAttr; }
            set 
            {
                if (!exposeAttr.Equals(value))
                {
                    exposeAttr = value;

                    this.VProperty.Owner.Site.NeedSave = true;

                    if (connection != null && connection.Exposing != null &&
                        connection.Exposing.PropertyDescriptor is IExposeAttributes)
                    {
                        var ct = (IExposeAttributes)connection.Exposing.PropertyDescriptor;
                        var cea = ct.ExposeAttributes;

                        string name = this.Name;
                        string connectionOuterName = connection.Exposing.PropertyDescriptor.Name;
                        string connectionInnerName = connection.PropertyDescriptor.Name;

                        // If this name already equals the exposing descriptor's name, the name
                        // override is left as it is, though the attributes are still written back.
                        // Example: inner name Gain, exposed as Volume; renaming this to Gain
                        // clears the override, while renaming it to Level sets Name to Level with
                        // Use_Name true.
                        if (name != connectionOuterName)
                        {
                            if (name == connectionInnerName)
                            {
                                cea.Name = null;
                                cea.Use_Name = false;
                            }
                            else
                            {
                                cea.Name = name;
                                cea.Use_Name = true;
                            }
                        }

                        ct.ExposeAttributes = cea;
                    }
                }
            }
        }       

        /// <summary>
        /// Built anew on every read: the exposed attributes first, then the connection's own
        /// attributes minus binding, category, default, description, min/max and percentage ones,
        /// and finally Bindable inserted at the front.
        /// </summary>
        public override AttributeCollection Attributes
        {
            get
            {
                List<Attribute> res = new List<Attribute>(exposeAttr.CreateAttributes());

                if (connection != null && connection.PropertyDescriptor != null)
                {
                    foreach (Attribute ct in connection.PropertyDescriptor.Attributes)
                    {
                        if (ct is VBindableAttribute) continue;
                        if (ct is System.ComponentModel.CategoryAttribute) continue;
                        if (ct is System.ComponentModel.DefaultValueAttribute) continue;
                        if (ct is System.ComponentModel.DescriptionAttribute) continue;
                        if (ct is MinMaxAttribute) continue;
                        if (ct is PercentageAttribute) continue;

                        res.Add(ct);
                    }
                }

                res.Insert(0, Bindable);
                return new AttributeCollection(res.ToArray());
            }
        }

		public VPortInterfacePropertyDescriptor(string name, IScenePort owner, VProperty proxy) : base(name, owner, proxy)
		{
        }

        /// <summary>
        /// True when the current value differs from the exposed default; if reading or comparing
        /// throws, it still reports true.
        /// </summary>
        public override bool CanResetValue(object component)
        {
            try
            {
                return !object.Equals(GetValue(component), exposeAttr.Default);
            }
            catch { };
            return true;
        }

        /// <summary>
        /// Exceptions from writing the default are swallowed.
        /// </summary>
        public override void ResetValue(object component)
        {
            try
            {
                SetValue(component, exposeAttr.Default);
            }
            catch { };
        }

        public override Type PropertyType
        {
            // vProperty must implement IInterfaceMember or this cast throws; IsReadOnly and
            // Bindable depend on the same cast.
            get { return ((IInterfaceMember)vProperty).InterfaceMemberSubType; }
        }


        public override bool IsReadOnly
        {
            // Only output members are read-only.
            get { return ((IInterfaceMember)vProperty).InterfaceMemberType == VInterfaceMemberType.PropertyOutput; }
        }


        public override object GetValue(object component)
        {
            return vProperty.Value;
        }

        /// <summary>
        /// Ignores the component argument; writes go to the proxy and are followed by Invalidate.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            vProperty.Value = value;
            vProperty.Invalidate();
        }

        /// <summary>
        /// Always true, whereas the base class always reports false.
        /// </summary>
        public override bool ShouldSerializeValue(object component)
        {
            return true;
        }



        public override string Description
        {
            get { return exposeAttr.Description; }
        }


        /// <summary>
        /// The name comes from the exposed attributes, not from the name given to the constructor,
        /// and NameHashCode is overridden to follow it.
        /// </summary>
        public override string Name
        {
            get
            {
                return exposeAttr.Name;
            }
        }

        protected override int NameHashCode
        {
            get
            {
                return Name.GetHashCode();
            }
        }
        public override string Category
        {
            get { return exposeAttr.Category; }
        }

        public override VBindableAttribute Bindable
        {
            get
            {
                // Inputs are two-way bindable, outputs source-only, and any other member type is
                // not bindable.
                switch (((IInterfaceMember)vProperty).InterfaceMemberType)
                {
                    case VInterfaceMemberType.PropertyInput: return VBindableAttribute.Default;
                    case VInterfaceMemberType.PropertyOutput: return VBindableAttribute.SourceOnly;
                }
                return VBindableAttribute.No;
            }
        }

        public override string ToString()
        {
            // The escaped backslash puts the two characters \n, not a line break, between name and
            // description. For example, category Audio, name Gain and description Level give Port
            // Interface [Audio] Gain\nLevel.
            return string.Format("Port Interface [{0}] {1}\\n{2}", Category, Name, Description);
        }
	}
}
