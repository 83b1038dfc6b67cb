/*
 * Lets an editor add and remove user-defined dynamic properties on the compositing node.
 * GetAddItems offers static CMItem templates: the standard outputs are skipped once present, and
 * the custom inputs and outputs are always offered. AddItem passes the chosen template to its Add,
 * which picks a unique four-character name, builds the descriptor through the template's factory
 * and appends it to Properties. GetDeleteItems wraps each existing dynamic property in a fresh
 * CMItem, which DeleteItem removes and disposes. After each change OnCustomModelPropertiesChanged
 * rebuilds the cmProperties map, which HaveCMItem scans and ValidateComponent2 hands to
 * VideoTexture.HandleANC.
 */
using System;
using Zalrafen.Kernel;
using System.Collections.Generic;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;
using System.ComponentModel;

namespace Zalrafen.Basics
{
    public partial class CompositeVio
    {
        #region Custom Model


        /// <summary>
        /// Tags below 100 mark fixed-name items (FixedName true, CanChangeName false), so these two
        /// outputs cannot be renamed. GetAddItems offers each of them only while no property with
        /// its tag exists.
        /// </summary>
        static CMItem[] Std_Items = new CMItem[] 
        {
            new CMItem((byte)20, true, "PROJ", "Projection Matrix", "ANC", "AppIcons.CustomModelEditor.ValueMatrix", (name, cat, owner, tag) => new VDynamicPropertyDescriptor(name, cat, isInput: false, property: new VMatrix(BGroup.z, owner, SlimDX.Matrix.Identity), propertyType: typeof(SlimDX.Matrix)){Tag = tag}),
            new CMItem((byte)21, true, "CAMR", "Camera Matrix", "ANC", "AppIcons.CustomModelEditor.ValueMatrix", (name, cat, owner, tag) => new VDynamicPropertyDescriptor(name, cat, isInput: false, property: new VMatrix(BGroup.z, owner, SlimDX.Matrix.Identity), propertyType: typeof(SlimDX.Matrix)){Tag = tag})
		};

        /// <summary>
        /// User outputs with tags 200 and up; they can be renamed and are offered every time, so
        /// any number may be added. Like the standard items they are created in BGroup.z.
        /// </summary>
        static CMItem[] Custom_Output_Items = new CMItem[] 
        {
             new CMItem((byte)200, true, "DAT", "Byte Array", "UserData", "AppIcons.CustomModelEditor.ValueByteArray", (name, cat, owner, tag) => new VDynamicPropertyDescriptor(name, cat, isInput: false, property: new VArray<byte>(BGroup.z, owner, initialValue: null), propertyType: typeof(byte[])){Tag = tag}),
            new CMItem((byte)201, true, "MAT", "Matrix", "UserData", "AppIcons.CustomModelEditor.ValueMatrix", (name, cat, owner, tag) => new VDynamicPropertyDescriptor(name, cat, isInput: false, property: new VMatrix(BGroup.z, owner, SlimDX.Matrix.Identity), propertyType: typeof(SlimDX.Matrix)){Tag = tag}),
        };

        /// <summary>
        /// User inputs with tags 100 and 101, created with isInput true and in BGroup.Z, which is
        /// one of the groups that makes ValidateComponent2 call HandleANC.
        /// </summary>
        static CMItem[] Custom_Input_Items = new CMItem[] 
        {
            new CMItem((byte)100, true, "BIN", "Byte Array", "UserData", "AppIcons.CustomModelEditor.ValueByteArray", (name, cat, owner, tag) => new VDynamicPropertyDescriptor(name, cat, isInput: true, property: new VArray<byte>(BGroup.Z, owner, initialValue: null), propertyType: typeof(byte[])){Tag = tag}),
            new CMItem((byte)101, true, "MTX", "Matrix", "UserData", "AppIcons.CustomModelEditor.ValueMatrix", (name, cat, owner, tag) => new VDynamicPropertyDescriptor(name, cat, isInput: true, property: new VMatrix(BGroup.Z, owner, SlimDX.Matrix.Identity), propertyType: typeof(SlimDX.Matrix)){Tag = tag}),
        };

        /// <summary>
        /// Maps each dynamic property's current name to its VProperty. It holds only
        /// VDynamicPropertyDescriptor entries, and it is stale until OnCustomModelPropertiesChanged
        /// runs after a change.
        /// </summary>
        Dictionary<string, VProperty> cmProperties;
        /// <summary>
        /// Rebuilds the map from scratch by scanning Properties, so the caller has to invoke it
        /// after every add, delete, rename and deserialization. If two descriptors share a name,
        /// the later one wins.
        /// </summary>
        void OnCustomModelPropertiesChanged()
        {
            if (cmProperties == null)
                cmProperties = new Dictionary<string, VProperty>();
            cmProperties.Clear();

            foreach (var prop in this.Properties)
            {
                var vdpd = prop as VDynamicPropertyDescriptor;

                if (vdpd != null)
                {
                    cmProperties[vdpd.Name] = vdpd.VProperty;
                }
            }
        }

        /// <summary>
        /// Linear scan of the map that compares descriptor tags. It returns false when the map has
        /// not been built yet.
        /// </summary>
        bool HaveCMItem(byte tag)
        {
            if (cmProperties != null)
                foreach (var p in cmProperties)
                    if (((VDynamicPropertyDescriptor)p.Value.PropertyDescriptor).Tag == tag)
                        return true;
            return false;
        }

        [Localizable(false)]
        class CMItem : ICustomModelItem2, ICustomModelItemDetails
        {
            public VProperty property;
            byte tag;
            public byte Tag { get { return tag; } }
            bool? isANC;
            string title, name, category;
            /// <summary>
            /// Factory taking the name, category, owner and tag. It is null on wrappers, so their
            /// Add returns false.
            /// </summary>
            System.Func<string, string, VComponent, byte, VDynamicPropertyDescriptor> createProperty;
            public string Icon { get; private set; }

            /// <summary>
            /// The tag is read back from the descriptor, so the fixed-name rules still hold for
            /// existing properties. Title, Icon and isANC stay null.
            /// </summary>
            public CMItem(VProperty property)
            {
                this.property = property;
                tag = ((VDynamicPropertyDescriptor)property.PropertyDescriptor).Tag;
                this.name = this.property.PropertyDescriptor.Name;
                this.category = this.property.PropertyDescriptor.Category;
            }

            public CMItem(byte tag, bool isANC, string name, string title, string category, string icon, System.Func<string, string, VComponent, byte, VDynamicPropertyDescriptor> createProperty)
            {
                this.tag = tag;
                this.isANC = isANC;
                this.name = name;
                this.title = title;
                this.category = category;
                this.createProperty = createProperty;
                this.Icon = icon;
            }

            public override string ToString()
            {
                return this.name;
            }

            string ICustomModelItemDetails.TooltipText { get { return title; } }
            public string Name
            {
                get { return name; }
                // Renaming only works on wrappers; on templates, where property is null, the
                // setter does nothing.
                set
                {
                    if ((value != null) && (property != null))
                    {
                        // adjust name
                        value = AdjustFourCC(value);
                        var comp = property.Owner as CompositeVio;

                        // The rename is applied only when GetUniqueMemberName returns the adjusted
                        // name unchanged; otherwise it is silently ignored.
                        if (CustomModelHelper.GetUniqueMemberName(comp, value) == value)
                        {
                            ((VDynamicPropertyDescriptor)property.PropertyDescriptor).SetName(value);
                            comp.OnCustomModelPropertiesChanged();
                        }
                    }
                }
            }
            public bool CanChangeName { get { return tag >= 100; } }
            public string Category { get { return category; } set { } }
            public bool CanChangeCategory { get { return false; } }
            public string TypeName { get { return "TypeName"; } }
            public bool FixedName { get { return tag < 100; } }

            /// <summary>
            /// Keeps '_' and ASCII letters and digits, pads with underscores and cuts to four
            /// characters. For example "a-b" gives "ab__", and an empty or all-invalid name gives
            /// "____".
            /// </summary>
            public string AdjustFourCC(string name)
            {
                string n = "";

                foreach (var ch in name)
                {
                    if (ch == '_' || (ch > 32 && ch < 127 && char.IsLetterOrDigit(ch)))
                    {
                        n += ch;
                    }
                }

                n += "____";

                return n.Substring(0, 4);
            }

            /// <summary>
            /// The name and cat arguments are not used here; the name comes from the template's own
            /// name.
            /// </summary>
            public bool Add(CompositeVio compositeVio, string name, string cat)
            {
                if (createProperty != null)
                {
                    // First attempt: the unique name suggested for name+"1", cut to four
                    // characters. For "PROJ" the cut leaves "PROJ".
                    var nn = isANC == true
                        ? AdjustFourCC(CustomModelHelper.GetUniqueMemberName(compositeVio, this.name + "1"))
                        : this.name;
                    // While the candidate is taken, the code tries the template name shortened to
                    // leave room for the counter: "PRO1", "PRO2" … "PRO9", then "PR10". From i =
                    // 1000 the prefix is empty and the name is just the number.
                    for (int i = 1; isANC == true && CustomModelHelper.GetUniqueMemberName(compositeVio, nn) != nn; i++)
                        nn = AdjustFourCC(this.name.Substring(0, Math.Max(0, Math.Min(this.name.Length, 4 - i.ToString().Length))) + i);
                    compositeVio.Properties.Add(createProperty(nn, this.category, compositeVio, tag));

                    compositeVio.OnCustomModelPropertiesChanged();
                    return true;
                }

                return false;
            }

            /// <summary>
            /// The descriptor is removed before the property is disposed, and the map is rebuilt
            /// last so it never holds the disposed property.
            /// </summary>
            public bool Delete(CompositeVio compositeVio)
            {
                if (this.property != null)
                {
                    VComponent.SaveRemoveProperty(compositeVio.Properties, this.property.PropertyDescriptor);
                    this.property.Dispose();
                    compositeVio.OnCustomModelPropertiesChanged();
                    return true;
                }
                return false;
            }

            public string GetCategoryForItem() { return category; }
        }

        public CustomModelTypes CanAdd { get { return CustomModelTypes.PropertyMask; } }
        /// <summary>
        /// The order is standard outputs, then custom outputs, then custom inputs. A forType that
        /// carries both flags gets all three.
        /// </summary>
        public object[] GetAddItems(CustomModelTypes forType)
        {
            var items = new List<object>();

            if (forType.HasFlag(CustomModelTypes.PropertyOutput))
            {
                // add standard items
                foreach (var item in Std_Items)
                {
                    if (HaveCMItem(item.Tag)) continue;
                    items.Add(item);
                }

                // add user items
                items.AddRange(Custom_Output_Items);
            }

            if (forType.HasFlag(CustomModelTypes.PropertyInput))
            {
                // add user items
                items.AddRange(Custom_Input_Items);
            }


            return items.ToArray();
        }
        /// <summary>
        /// Both out members are always null, and any item that is not a CMItem is rejected.
        /// </summary>
        public bool AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
        {
            newInput = null;
            newOutput = null;
            var ci = item as CMItem;
            if (ci == null) return false;

            return ci.Add(this, name, cat);
        }

        /// <summary>
        /// ORs one flag per dynamic property, so it returns None when there are none and both flags
        /// when inputs and outputs both exist.
        /// </summary>
        public CustomModelTypes CanDelete
        {
            get
            {
                CustomModelTypes ret = CustomModelTypes.None;
                foreach (var p in this.Properties)
                {
                    var dp = p as VDynamicPropertyDescriptor;
                    if (dp != null)
                    {
                        ret |= (dp.IsInput) ? CustomModelTypes.PropertyInput : CustomModelTypes.PropertyOutput;
                    }
                }
                return ret;
            }
        }
        /// <summary>
        /// New wrappers are built on every call, so the same property yields a different CMItem
        /// object each time.
        /// </summary>
        public object[] GetDeleteItems(CustomModelTypes forType)
        {
            List<object> items = new List<object>();

            foreach (var p in Properties)
            {
                VDynamicPropertyDescriptor dp;

                if ((dp = p as VDynamicPropertyDescriptor) != null)
                {
                    if (dp.IsInput && forType.HasFlag(CustomModelTypes.PropertyInput))
                        items.Add(new CMItem(dp.VProperty));

                    if (!dp.IsInput && forType.HasFlag(CustomModelTypes.PropertyOutput))
                        items.Add(new CMItem(dp.VProperty));
                }
            }

            return items.ToArray();


        }
        string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
        {
            addTypes = CustomModelTypes.All;
            return Zalrafen.Kernel.MetaData.Nodes.CompositeVio_CM_AddLabel;
        }

        /// <summary>
        /// Because wrappers are rebuilt on each call, an item is found by comparing its wrapped
        /// property with m rather than by comparing CMItem objects. A null m returns null.
        /// </summary>
        object ICustomModel3.GetItem(IMember m)
        {
            if (m != null)
            {
                foreach (var i in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All))
                {
                    var member = (CMItem)i;

                    if (member.property == m)
                        return member;
                }
            }

            return null;
        }
        public bool DeleteItem(object item)
        {
            var ci = item as CMItem;
            if (ci == null) return false;

            return ci.Delete(this);
        }

        #endregion
    }
}
