/*
 * Presents a proxy VProperty as an exposed property that runs in one of two modes. When connected,
 * it forwards to the real property behind the proxy. When disconnected, it is backed by its own
 * property's value. Connect sets origPD and the real and next references, and Disconnect clears
 * origPD; nearly every override branches on whether origPD is null. Values are read and written
 * through the real property on its owner, while reset, serialization, name, tab and category come
 * from the next property. ExposeAttributes replaces pieces of that metadata through its Use_
 * flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Zalrafen.Kernel.CModel
{
    public class VExposurePropertyDescriptor : VPropertyDescriptor, IExposeAttributes
    {
        private VProperty proxy;
        /// <summary>
        /// Holds the property whose value GetValue and SetValue use while connected.
        /// </summary>
        private VProperty real;
        private IVComponent realComponent;
        /// <summary>
        /// Holds the proxy's base property while connected, which supplies metadata, reset and
        /// serialization; it falls back to this descriptor's own property when disconnected.
        /// </summary>
        private VProperty next;
        private IVComponent nextComponent;
        private ExposeAttributes exposeAttr;

        internal VProperty Proxy { get { return proxy; } }

        /// <summary>
        /// Gets the real property.
        /// </summary>
        public VProperty RealProperty { get { return real; } }

        /// <summary>
        /// Gets the real property owner.
        /// </summary>
        public IVComponent RealComponent { get { return realComponent; } }

        public VProperty Next { get { return next; } }

        /// <summary>
        /// Gets or sets the expose attributes.
        /// </summary>
        public ExposeAttributes ExposeAttributes
        {
            get { return exposeAttr; }
            set
            {
                // Only a changed value marks the owner's site as needing a save, so assigning an
                // equal set of attributes leaves the save state alone.
                if (!exposeAttr.Equals(value))
                {
                    exposeAttr = value;
                    this.VProperty.Owner.Site.NeedSave = true;
                }
            }
        }

        public override AttributeCollection Attributes
        {
            get
            {
                // Starts from the attributes generated by exposeAttr, then copies the next
                // property's attributes only while connected.
                List<Attribute> l = new List<Attribute>(exposeAttr.CreateAttributes());

                if (this.origPD != null && this.next != null && this.next.PropertyDescriptor != null)
                {
                    foreach (Attribute a in this.next.PropertyDescriptor.Attributes)
                    {
                        // Bindable, category, description and percentage attributes are always
                        // dropped, and default value or min/max are dropped when exposeAttr
                        // supplies its own, so no kind appears twice.
                        if (a is VBindableAttribute) continue;
                        if (a is System.ComponentModel.CategoryAttribute) continue;
                        if (a is System.ComponentModel.DescriptionAttribute) continue;
                        if (a is PercentageAttribute) continue;
                        if (a is System.ComponentModel.DefaultValueAttribute && exposeAttr.Use_Default) continue;
                        if (a is MinMaxAttribute && exposeAttr.Use_Edit) continue;
                        l.Add(a);
                    }
                }

                // The Bindable override goes first, so the collection reflects this descriptor's
                // bindability rather than the next property's.
                l.Insert(0, Bindable);
                return new AttributeCollection(l.ToArray());
            }
        }

        #region C'tors
        /// <summary>
        /// Builds a connected descriptor on the proxy's owner and the real property's descriptor;
        /// the proxy's RealProp and BaseProperty must be non-null for Connect to succeed.
        /// </summary>
        public VExposurePropertyDescriptor(VProperty proxy)
            : base(proxy.Owner, proxy.RealProp.PropertyDescriptor, proxy)
        {
            this.proxy = proxy;
            Connect();
            exposeAttr = new ExposeAttributes();
        }

        /// <summary>
        /// Builds a descriptor under the given name that starts disconnected.
        /// </summary>
        public VExposurePropertyDescriptor(string name, IVComponent owner, VProperty proxy)
            : base(name, owner, proxy)
        {
            this.proxy = proxy;
            Disconnect();
        }
        #endregion

        #region Connect/Disconnect
        public void Disconnect()
        {
            // Clearing origPD routes values to the own property's Value and switches every other
            // override to its disconnected branch.
            origPD = null;
            // Pointing real and next at the own property keeps members that use them without
            // checking origPD, such as Name, working.
            real = this.vProperty;
            realComponent = this.vProperty.Owner;
            next = this.vProperty;
            nextComponent = this.vProperty.Owner;
        }

        public void Connect()
        {
            origPD = this.proxy.RealProp.PropertyDescriptor;
            real = this.proxy.RealProp;
            realComponent = real.Owner;
            next = this.proxy.BaseProperty;
            nextComponent = next.Owner;
        }
        #endregion Connect/Disconnect

        #region Overrides
        #region ResetValue
        public override bool CanResetValue(object component)
        {            
            // With an exposed default, the property is resettable exactly when its current value
            // differs from that default, and a failing read counts as resettable.
            if (exposeAttr.Use && exposeAttr.Use_Default)
            {
                try
                {
                    return !object.Equals(GetValue(component), exposeAttr.Default);
                }
                catch
                {
                    return true;
                }
            }
            // Disconnected without an exposed default, the property reports resettable even though
            // ResetValue then does nothing.
            if (origPD == null) return true;
            return next.PropertyDescriptor.CanResetValue(nextComponent);
        }

        public override void ResetValue(object component)
        {
            if (exposeAttr.Use && exposeAttr.Use_Default)
            {
                SetValue(component, exposeAttr.Default);
                return;
            }

            if (origPD == null) return;
            next.PropertyDescriptor.ResetValue(nextComponent);
        }
        #endregion ResetValue

        public override Type PropertyType
        {
            get
            {
                // While disconnected, the type comes from the interface member's subtype.
                if (origPD == null) return ((IInterfaceMember)vProperty).InterfaceMemberSubType;				
				Type t = base.PropertyType;

				return t;
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                // A disconnected member is read-only only when it is a property output.
                if (origPD == null) return ((IInterfaceMember)vProperty).InterfaceMemberType == VInterfaceMemberType.PropertyOutput;
                return base.IsReadOnly;
            }
        }

        public override object GetValue(object component)
        {
            // The component argument is ignored in both branches; when connected, the real
            // property's own owner is read.
            if (origPD == null) return vProperty.Value;
            return this.real.PropertyDescriptor.GetValue(this.real.Owner);
        }

        public override void SetValue(object component, object value)
        {
            if (origPD == null)
            {
                vProperty.Value = value;
                return;
            }
            this.real.PropertyDescriptor.SetValue(this.real.Owner, value);
        }

        public override bool ShouldSerializeValue(object component)
        {
            // Disconnected properties are always serialized.
            if (origPD == null) return true;
            return next.PropertyDescriptor.ShouldSerializeValue(nextComponent);
        }

        public override string Description
        {
            get
            {
                if (exposeAttr.Use_Description) return exposeAttr.Description;
                return base.Description;
            }
        }

        public override string DisplayName
        {
            get
            {
                // Follows Name, so an exposed rename also changes what is displayed.
                return this.Name;
            }
        }

        public override string Name
        {
            get
            {
                // Falls back to the next property's name.
                if (exposeAttr.Use_Name) return exposeAttr.Name;
                return next.PropertyDescriptor.Name;
            }
        }

        public override string TabName
        {
            get
            {
                if (exposeAttr.Use_TabName) return exposeAttr.TabName;
                if (origPD == null)
                {
                    // When disconnected and both name and description are exposed, "*" is stored
                    // as the tab name with its flag set, so later calls return at the Use_TabName
                    // check. This bypasses the ExposeAttributes setter, so no save is flagged.
                    if (exposeAttr.Use_Name && exposeAttr.Use_Description)
                    {
                        exposeAttr.Use_TabName = true;
                        exposeAttr.TabName = "*";
                        return exposeAttr.TabName;
                    }
                    return null;
                }
                return next.PropertyDescriptor.TabName;
            }
        }

        /// <summary>
        /// A null value turns the name override off, and a non-null value turns it on; like
        /// TabName, this mutates exposeAttr directly.
        /// </summary>
        public void SetName(string value)
        {
            if (value != null)
            {
                exposeAttr.Use_Name = true;
                exposeAttr.Name = value;
            }
            else
            {
                exposeAttr.Use_Name = false;
                exposeAttr.Name = null;
            }
        }

        protected override int NameHashCode
        {
            get
            {
                // Hashes the effective Name, so SetName("Speed") changes the hash from that of the
                // next property's name to that of "Speed".
                return this.Name.GetHashCode();
            }
        }

        public override string Category
        {
            get
            {
                if (exposeAttr.Use_Category) return exposeAttr.Category;
                // Disconnected properties without an exposed category use the framework's default
                // category.
                if (origPD == null) return System.ComponentModel.CategoryAttribute.Default.Category;
                return next.PropertyDescriptor.Category;
            }
        }

        public override VBindableAttribute Bindable
        {
            get
            {
                if (origPD == null)
                {
                    // A disconnected input is fully bindable and an output can only be a binding
                    // source; any other member type is not bindable.
                    switch (((IInterfaceMember)vProperty).InterfaceMemberType)
                    {
                        case VInterfaceMemberType.PropertyInput: return VBindableAttribute.Default;
                        case VInterfaceMemberType.PropertyOutput: return VBindableAttribute.SourceOnly;
                    }
                    return VBindableAttribute.No;
                }

                VBindableAttribute t = next.PropertyDescriptor.Bindable;

                // A null bindability from the next property is passed through unchanged.
                if (t == null) return null;

                // When this property's binding targets its own base property, it is reported as
                // source-only.
                if (this.vProperty.Binding != null && this.vProperty.Binding.TargetP == this.vProperty.BaseProperty)
                {
                    return VBindableAttribute.SourceOnly;
                }
                return t;
            }
        }
        #endregion Overrides
        #region ToString
        public override string ToString()
        {
            // Builds the label from the effective category and name.
            string LBL = VComponent.GetMemberLabel(null, this.Category, this.Name, false);

            // Picks the message by state: disconnected, connected on an owner with no parent (port
            // interface), connected on an owner with a parent, or otherwise plainly exposed.
            if (this.origPD == null) return string.Format(global::SR.PE_Disconnected_interface, LBL, this.Description);
            if (this.VProperty != null && this.VProperty.InterfaceMemberStatus == VInterfaceMemberStatus.Connected)
            {
                if (this.VProperty.Owner.Parent == null) return string.Format(global::SR.PE_Exposed_to_portinterface_as, LBL, this.Description);
                return string.Format(global::SR.PE_Exposed_to_interface_as, LBL, this.Description);
            }
            return string.Format(global::SR.PE_Exposed_as, LBL, this.Description);
        }
        #endregion ToString
    }
}
