/*
 * Describes a property added to a component at run time, backed by a VProperty that holds the
 * value, so property grids read and write that VProperty rather than a CLR member. Each descriptor
 * is either an input (two-way bindable) or an output (source-only bindable), which sets its
 * starting attributes, and it may carry an optional default value used by the reset logic. The
 * nested SerialisationTag writes a live descriptor's state as a versioned stream and, when
 * deserialized, holds the values read until Create builds a new descriptor from them. After
 * construction, attributes can be replaced by type or appended.
 */
using System;
using Zalrafen.Kernel.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
    public class VDynamicPropertyDescriptor : VPropertyDescriptor
	{ 
        /// <summary>
        /// Starting attribute sets for input and output descriptors; the constructors pick one of
        /// the two by isInput.
        /// </summary>
        static System.Attribute[] attrsInput = new System.Attribute[] { 
			System.ComponentModel.BrowsableAttribute.Yes,
			VBindableAttribute.Default };
			
        static System.Attribute[] attrsOutput = new System.Attribute[] { 
			System.ComponentModel.BrowsableAttribute.Yes,
			VBindableAttribute.SourceOnly };

        /// <summary>
        /// Plays two roles: when serializing it reads from the wrapped descriptor, and when
        /// deserializing it fills its own fields, which Create then turns into a new descriptor.
        /// Serialize must write in the same order that Deserialize reads.
        /// </summary>
        [Localizable(false)]
        public sealed class SerialisationTag : IVSerializable, IDeserializationCallback
        {
            /// <summary>
            /// Source for Serialize only; Deserialize and Create use the fields below instead.
            /// </summary>
            VDynamicPropertyDescriptor vdpd;
            internal string  name;
            internal string  category;
            bool             isInput;
            VProperty        property;
            Type             propertyType;

            bool hasDefaultValue;
            object defaultValue;

            byte tag;
            object tag2;

            public SerialisationTag(VDynamicPropertyDescriptor vdpd)
            {
                this.vdpd = vdpd;
            }

            public VDynamicPropertyDescriptor Create()
            {
                VDynamicPropertyDescriptor res = null;
                // Choosing the constructor by hasDefaultValue keeps an explicit null default
                // distinct from having no default at all.
                if (hasDefaultValue)
                    res = new VDynamicPropertyDescriptor(name, category, isInput, property, propertyType, defaultValue);
                else
                    res = new VDynamicPropertyDescriptor(name, category, isInput, property, propertyType);

                res.Tag = this.tag;
                res.Tag2 = this.tag2;
                return res;
            }


			void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
			{
                // Writes version 3; Deserialize reads Tag2 only from streams at version 3 or
                // later.
                serializer.WriteVersion(3, Zalrafen6.V6_04, "SerializationTag", false);
                
                serializer.Write(vdpd.Name);
                serializer.Write(vdpd.category);
                serializer.Write(vdpd.isInput);
                serializer.Write(vdpd.property);
                // The type is stored by FullName only, without its assembly name, and is resolved
                // again with Type.GetType on reading.
                serializer.Write(vdpd.propertyType.FullName);
                serializer.Write(vdpd.hasDefaultValue);
                // The default value is written only when one exists, which matches the conditional
                // read in Deserialize.
                if(vdpd.hasDefaultValue)
                    serializer.Write(vdpd.defaultValue);

                serializer.Write( vdpd.Tag );
                serializer.Write( vdpd.Tag2 );
			}

			void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
			{
                byte version = deserializer.ReadVersion(3);
                name = deserializer.ReadString();
                category = deserializer.ReadString();
                isInput = deserializer.ReadBoolean();
                property = (VProperty)deserializer.ReadObject();
                string pt = deserializer.ReadString();
                // Type.GetType returns null when it cannot resolve a bare full name, as with types
                // outside the calling assembly and mscorlib. The fallbacks below map a few known
                // names, and any other unresolved name leaves propertyType null.
                propertyType = Type.GetType(pt);

                // Replacements for PropertyTypes that are not around anymore...
                if (propertyType == null)
                {
                    if (pt == "Microsoft.DirectX.Matrix" || pt == "SlimDX.Matrix")
                        propertyType = typeof(SlimDX.Matrix);
                    else if (pt == "System.Drawing.Color")
                        propertyType = typeof(System.Drawing.Color);
                    else if (pt == "SlimDX.Matrix[]")
                        propertyType = typeof(SlimDX.Matrix[]);
                    else if (pt == "System.Uri")
                        propertyType = typeof(System.Uri);
                }

                hasDefaultValue = deserializer.ReadBoolean();
                if (hasDefaultValue)
                    defaultValue = deserializer.ReadObject();

                // Tag is a single byte and is read for every version.
                this.tag = deserializer.ReadByte();
                
                // Streams older than version 3 carry no Tag2, so it is set to null.
                this.tag2 = version >= 3 ? deserializer.ReadObject() : null;
            }

			public void OnDeserialization(object sender)
			{
			}
            
        }

        internal VProperty Property
        {
            get { return property; }
        }

        /// <summary>Auxiliary tag for this property (user-defined)</summary>
        public byte Tag { get; set; }

        /// <summary>Auxiliary tag for this property (user-defined)</summary>
        public object Tag2 { get; set; }

        string  category;
        Type    propertyType;
        bool    isInput;
        VProperty property;

        /// <summary>
        /// defaultValue only counts while hasDefaultValue is true, which lets null itself be a
        /// valid default.
        /// </summary>
        object defaultValue;
        bool hasDefaultValue;

        /// <summary>Gets/Sets the Default Value of this Property</summary>
        public object DefaultValue
        {
            get { return hasDefaultValue ? defaultValue : null; }
            // Assigning null removes the default entirely, whereas SetDefaultValue(null) keeps a
            // null default that ResetValue will then apply.
            set { hasDefaultValue = value != null; defaultValue = value; }
        }

        /// <summary>Sets the Default Value of this Property</summary>
        public void SetDefaultValue(object value)
        {
            hasDefaultValue = true;
            defaultValue = value;
        }

        /// <summary>Is this an Input or an Output Property</summary>
        public bool IsInput
        {
            get { return isInput; }
        }

        /// <summary>Is this an Input or an Output Property</summary>
        public bool IsOutput
        {
            get { return !isInput; }
        }


        /// <summary>Sets the sort ordinal for this property</summary>
        public void SetSort(int index, int group = 0)
        {
            this.SetAttribute(new SortAttribute(index, group));
        }


        /// <summary>
        /// Replaces the first attribute whose exact runtime type equals that of attr, or appends
        /// attr if none matches; subclasses do not count as matches. Example: with [Browsable,
        /// VBindable] and a new SortAttribute nothing matches, so i reaches 2, the array grows to
        /// three and the sort attribute goes last; a later SetSort overwrites that slot.
        /// </summary>
        public void SetAttribute(Attribute attr) 
        {
            Attribute[] arr = this.AttributeArray;

            // A missing or empty array is replaced by a one-element array holding attr.
            if (arr == null || arr.Length == 0)
            {
                this.AttributeArray = new Attribute[1] { attr };
                return;
            }

            Type t = attr.GetType();
            int i;
            for (i = 0; i < arr.Length; i++)
                if (arr[i].GetType() == t)
                    break;

            if (i == arr.Length)
                Array.Resize(ref arr, i + 1);

            arr[i] = attr;

            this.AttributeArray = arr;
        }



        /// <summary>
        /// Builds a descriptor with no default value. The base constructor receives property.Owner,
        /// so property must not be null, and the VProperty is pointed back at this descriptor
        /// through SetVPD.
        /// </summary>
        public VDynamicPropertyDescriptor(
            [Localizable(false)]string name, [Localizable(false)]string category, 
            bool isInput, 
            VProperty property, System.Type propertyType) : base(name, property.Owner, property)
        {
            this.isInput = isInput;

            this.property = property;
            this.propertyType = propertyType;
            this.category = category;

            // One input/output choice sets both the attribute array and the bindable field: inputs
            // are two-way bindable and outputs source-only.
            this.AttributeArray = isInput ? attrsInput : attrsOutput;
            this.bindable = isInput ? VBindableAttribute.Default : VBindableAttribute.SourceOnly;

            this.property.SetVPD(this);

            this.hasDefaultValue = false;            
        }


        /// <summary>
        /// Same as the other constructor, but records defaultValue as present even when it is null.
        /// </summary>
        public VDynamicPropertyDescriptor(
            [Localizable(false)]string name, [Localizable(false)]string category, 
            bool isInput, 
            VProperty property, System.Type propertyType, object defaultValue) : base(name, property.Owner, property)
        {
            this.isInput = isInput;

            this.property = property;
            this.propertyType = propertyType;
            this.category = category;

            this.AttributeArray = isInput ? attrsInput : attrsOutput;
            this.bindable = isInput ? VBindableAttribute.Default : VBindableAttribute.SourceOnly;

            this.property.SetVPD(this);

            this.hasDefaultValue = true;
            this.defaultValue = defaultValue;
        }

        /// <summary>
        /// Unlike SetAttribute, this appends without looking for an existing attribute of the same
        /// type, so duplicates can occur.
        /// </summary>
        public void AddAttribute(params Attribute[] attrs)
        {
            var list = this.AttributeArray.ToList();
            list.AddRange(attrs);
            this.AttributeArray = list.ToArray();
        }
        

        public void CopyAttributesFrom(VDynamicPropertyDescriptor vdpd)
        {
            this.AttributeArray = vdpd.AttributeArray;
        }
        /// <summary>
        /// Reads name, category, input flag, VProperty and Type in that order and always builds a
        /// descriptor without a default value; Tag and Tag2 are not read.
        /// </summary>
        public static VDynamicPropertyDescriptor Deserialize(IDeserializer deserializer,
            StreamingContext context)
        {
            return new VDynamicPropertyDescriptor(
                deserializer.ReadString(),
                deserializer.ReadString(), 
                deserializer.ReadBoolean(),
                (VProperty)deserializer.ReadObject(),
                (System.Type)deserializer.ReadObject()
            );
        }


        public override bool IsBrowsable
        {
            get { return true; }
        }


        public override string Name
        {
            get { return base.Name; }
        }
        public void SetName(string name)
        {
            // Writes the underlying member name through reflection, because PropertyDescriptor
            // offers no name setter.
            this.SetNameInternal(name);
        }

        public override string Category
        {
            get { return category; }
        }

        public void SetCategory(string value)
        {
            category = value;
        }


        /// <summary>
        /// Ignores the component argument; the value always comes from the backing VProperty.
        /// </summary>
        public override object GetValue(object component)
        {
            return property.Value;
        }

        public override void SetValue(object component, object value)
        {
            property.Value = value;
            // Invalidate follows every write, including the writes made by ResetValue.
            property.Invalidate();
        }

        /// <summary>
        /// Resettable only when a default exists and the current value differs from it under
        /// object.Equals; any exception while reading counts as not resettable.
        /// </summary>
        public override bool CanResetValue(object component)
        {
            if (!hasDefaultValue)
                return false;

            try
            {
                object o = this.GetValue(component);
                return !object.Equals(o, defaultValue);
            }
            catch { return false; };
        }

        /// <summary>
        /// Writes the default through SetValue, so Invalidate runs as well. Exceptions are
        /// swallowed, and when there is no default nothing changes.
        /// </summary>
        public override void ResetValue(object component)
        {
            if (hasDefaultValue)
            {
                try
                {
                    this.SetValue(component, defaultValue);
                }
                catch { };
            }
        }


        public override Type PropertyType
        {
            get { return propertyType; }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

    }
}
