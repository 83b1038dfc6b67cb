/*
 * Exposes incoming OSC message arguments as a user-defined list of typed output properties, on top
 * of the OSCBase machinery. The dynamic outputs live in Properties as VDynamicPropertyDescriptor
 * entries. An editor adds, deletes, renames and reorders them through the custom-model interface,
 * which works with the nested ITEM wrappers. GetValues copies each message's arguments into those
 * outputs by position. The set of outputs is persisted as serialisation tags and rebuilt after
 * deserialization, and OSCOut.FixupSorting is called on Properties after each structural change.
 */
using System;
using System.Collections;
using System.Linq;
using Zalrafen.OSC;
using System.ComponentModel;
using System.Globalization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

#pragma warning disable 162 // unreachable
#pragma warning disable 219 // not used
#pragma warning disable 618 // obsolete
#pragma warning disable 1591 // WriteRemotingMetaData

namespace Zalrafen.DeviceIO
{
    /// <summary>
    /// The four fixed ArgN properties are separate from the dynamic outputs that GetValues fills;
    /// they only read back the matching VSingle fields.
    /// </summary>
    [MetaData]
    public class OSCIn 
        : OSCBase
        , ICustomModel3
    {
        protected VSingle _Arg1;
        protected VSingle _Arg2;
        protected VSingle _Arg3;
        protected VSingle _Arg4;

        [VBindable(VBindableSupport.Source), VCategory("Arguments")]
        public float Arg1 { get { return _Arg1.Value; } }
        [VBindable(VBindableSupport.Source), VCategory("Arguments")]
        public float Arg2 { get { return _Arg2.Value; } }
        [VBindable(VBindableSupport.Source), VCategory("Arguments")]
        public float Arg3 { get{ return _Arg3.Value; } }
        [VBindable(VBindableSupport.Source), VCategory("Arguments")]
        public float Arg4 { get { return _Arg4.Value; } }

        public OSCIn(VSite site, string name)
            : base(site, name)
        {
        }

        /// <summary>
        /// Writes version 1, then a true flag followed by a SerialisationTag for each dynamic
        /// descriptor, then a false flag that ends the list; Deserialize reads this layout back in
        /// the same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            foreach (PropertyDescriptor pd in Properties)
            {
                VDynamicPropertyDescriptor pdd = pd as VDynamicPropertyDescriptor;
                if (pdd != null)
                {
                    serializer.Write(true);
                    serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(pdd));
                }
            }
            serializer.Write(false);
        }

        /// <summary>
        /// Reads flag and object pairs until the false terminator and parks the tags as late data
        /// under "CM" instead of adding descriptors here; OnDeserialization must use the same key
        /// to pick them up.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            var cm = new ArrayList();
            while (deserializer.ReadBoolean())
            {
                cm.Add(deserializer.ReadObject());
            }
            deserializer.AddLateData(this, "CM", cm);
        }

        /// <summary>
        /// Recreates a descriptor from each stored tag once deserialization has finished, then
        /// re-sorts so the restored outputs end up in their proper order.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            ArrayList cm;
            if (((IDeserializer)sender).TryGetLateData<ArrayList>(this, "CM", out cm))
            {
                foreach (VDynamicPropertyDescriptor.SerialisationTag tag in cm)
                {
                    Properties.Add(tag.Create());
                }
            }            
            OSCOut.FixupSorting(this.Properties);
        }

        /// <summary>
        /// Pairs message arguments with dynamic output properties by position, in the current order
        /// of Properties. With 3 outputs and 5 arguments, arguments 1 to 3 are assigned and 4 and 5
        /// are dropped; with null Args nothing is assigned.
        /// </summary>
        protected override void GetValues(OscElement element)
        {
            var outputs = new ArrayList();

            foreach (PropertyDescriptor pd in Properties)
            {
                VDynamicPropertyDescriptor vpd = pd as VDynamicPropertyDescriptor;
                if (vpd != null && vpd.IsOutput)
                {
                    outputs.Add(vpd);
                }
            }

            int outCount = outputs.Count;
            // A message without an argument array counts as zero arguments, so the loop below
            // never runs.
            int inCount = element.Args != null ? element.Args.Length : 0;

            int count = Math.Min(outCount, inCount);

            for (int i = 0;i < count;i++)
            {
                object value = element.Args[i];
                VDynamicPropertyDescriptor p = (VDynamicPropertyDescriptor)outputs[i];

                try
                {
                    // The argument is converted to the output's declared type with the invariant
                    // culture, so string arguments parse the same way whatever the machine locale
                    // is.
                    p.SetValue(this, VConvert.ChangeType(value, p.PropertyType, CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    // A failed conversion or assignment only logs a warning, with a 1-based
                    // argument number, and the loop goes on to the next argument.
                    VLog.Warning(this, string.Format("Could not assign arg #{0} to Property {1}", i + 1, p.Name), ex, VPopup.Never);
                }
            }
        }

        #region IVCustomModel

        /// <summary>
        /// Only output properties can be added; the editor never offers inputs for this node.
        /// </summary>
        CustomModelTypes ICustomModel.CanAdd { get { return CustomModelTypes.PropertyOutput; } }
        /// <summary>
        /// Deletion is offered once at least one dynamic output exists, which is found by stopping
        /// at the first match.
        /// </summary>
        CustomModelTypes ICustomModel.CanDelete
        {
            get
            {
                foreach (PropertyDescriptor pd in Properties)
                {
                    VDynamicPropertyDescriptor vpd = pd as VDynamicPropertyDescriptor;
                    if (vpd != null && vpd.IsOutput)
                    {
                        return CustomModelTypes.PropertyOutput;
                    }
                }
                return CustomModelTypes.None;
            }
        }

        /// <summary>
        /// Builds a fresh ITEM wrapper for each dynamic output on every call, so separate calls
        /// never return the same instances. Requests outside the property types, or that leave out
        /// PropertyOutput, return an empty array rather than null.
        /// </summary>
        object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
        {
            var al = new ArrayList();

            if ((forType & CustomModelTypes.PropertyMask) != 0)
            {
                foreach (PropertyDescriptor pd in Properties)
                {
                    VDynamicPropertyDescriptor vpd = pd as VDynamicPropertyDescriptor;
                    if (vpd != null && (forType & CustomModelTypes.PropertyOutput) != 0 && vpd.IsOutput)
                    {
                        al.Add(new ITEM(vpd.VProperty));
                    }
                }
            }



            return al.ToArray();
        }

        /// <summary>
        /// The label comes from localised metadata, and the add types are reported as outputs to
        /// match CanAdd.
        /// </summary>
        string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
        {
            addTypes = CustomModelTypes.Outputs;
            return Zalrafen.Kernel.MetaData.Nodes.OSCIn_CM_AddLabel;
        }

        /// <summary>
        /// Looks up the wrapper whose VProperty is the given member. The object casts force a
        /// reference comparison, and a member that is not a dynamic output yields null.
        /// </summary>
        object ICustomModel3.GetItem(IMember m)
        {
            if (m!=null)
            {
                foreach (var item in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All).Cast<ITEM>().ToArray())
                {
                    if ((object)item.Property == (object)m)
                        return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Shared templates for the add menu, one for each supported value type. All are created
        /// with isInput false, so ITEM.Add always builds outputs from them.
        /// </summary>
        private static readonly ITEM[] propOutputItems = new[]
            {
                new ITEM("float", typeof(float), false) { Icon = "AppIcons.CustomModelEditor.ValueFloat" },
                new ITEM("int", typeof(int), false) { Icon = "AppIcons.CustomModelEditor.ValueInteger" },
                new ITEM("bool", typeof(bool), false) { Icon = "AppIcons.CustomModelEditor.ValueBoolean" },
                new ITEM("string", typeof(string), false) { Icon = "AppIcons.CustomModelEditor.ValueString" }
            };

        /// <summary>
        /// Callers get the same static array each time, and null when outputs are not requested.
        /// </summary>
        object[] ICustomModel.GetAddItems(CustomModelTypes forType)
        {
            if ((forType & CustomModelTypes.PropertyOutput) != 0)
            {
                return propOutputItems;
            }
            return null;
        }

        /// <summary>
        /// Anything that is not an ITEM, including null, is rejected with false.
        /// </summary>
        bool ICustomModel.DeleteItem(object item)
        {
            ITEM modelItem = item as ITEM;
            return modelItem != null && modelItem.Delete(this);
        }

        string ICustomModel.DefaultCategory { get { return "Args"; } }
        bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
        {
            // The out parameters are set first, because short-circuiting skips ITEM.Add when the
            // item is not an ITEM and would otherwise leave them unassigned.
            newInput = null; newOutput = null;
            ITEM modelItem = item as ITEM;
            return modelItem != null && modelItem.Add(this, name, cat, out newInput, out newOutput);
        }

        /// <summary>
        /// An ITEM works in two modes: it either wraps an existing property (delObject set) for
        /// delete, rename and recategorise, or acts as an add template (title, addType, isInput
        /// set). Name, TypeName, Category and Property return null for templates.
        /// </summary>
        [Localizable(false), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2211")]
        class ITEM : ICustomModelItem, ICustomModelItemDetails
        {
            public VProperty Property { get { return delObject as VProperty; } }
            string title;
            public string TooltipText { get; set; }
            public string Icon { get; set; }

            Type addType;
            bool isInput;
            object delObject;

            public bool CanChangeName { get { return true; } }
            public string Name
            {
                get
                {
                    if (delObject is VProperty)
                    {
                        return ((VProperty)delObject).PropertyDescriptor.Name;
                    }
                    return null;
                }
                // The new name is trimmed; blank or unchanged names are ignored, and otherwise the
                // name is made unique among the owner's members before it is applied to the
                // descriptor.
                set
                {
                    value = value == null ? null : value.Trim();

                    if (value != Name && !string.IsNullOrWhiteSpace(value))
                    {
                        value = CustomModelHelper.GetUniqueMemberName(((VProperty)delObject).Owner, value);
                        (((VProperty)delObject).PropertyDescriptor as VDynamicPropertyDescriptor).SetName(value);
                    }
                }
            }
            public string TypeName
            {
                get
                {
                    if (delObject is VProperty)
                    {
                        return ((VProperty)delObject).PropertyDescriptor.PropertyType.Name;
                    }
                    return null;
                }
            }

            public bool CanChangeCategory { get { return true; } }
            public string Category
            {
                get
                {
                    if (delObject is VProperty)
                    {
                        return ((VProperty)delObject).PropertyDescriptor.Category;
                    }
                    return null;
                }
                // Category changes apply only to a wrapped property; on a template the call does
                // nothing.
                set
                {
                    if (delObject is VProperty)
                    {
                        ((VDynamicPropertyDescriptor)((VProperty)delObject).PropertyDescriptor).SetCategory(value);
                    }
                }
            }

            public ITEM(VProperty p)
            {
                this.title = p.PropertyDescriptor.Name;
                this.delObject = p;
            }

            public ITEM(string title, Type type, bool isInput)
            {
                this.title = title;
                this.isInput = isInput;
                this.addType = type;
            }

            public override string ToString()
            {
                return this.title;
            }

            /// <summary>
            /// When name is null, a unique name is derived from the template title, for example
            /// "float". Each branch creates the matching V-typed property with a default value,
            /// adds its descriptor and re-sorts.
            /// </summary>
            public bool Add(OSCIn oscIn, string name, string category, out IMember newInput, out IMember newOutput)
            {
                newInput = null; newOutput=null;
                VProperty newProp=null;

                name = name == null ? CustomModelHelper.GetUniqueMemberName(oscIn, ToString()) : name;

                try
                {
                    if (this.addType == typeof(float))
                    {
                        newProp = new VSingle(isInput ? BGroup.Input : BGroup.Output, oscIn, 0f);
                        oscIn.Properties.Add(new VDynamicPropertyDescriptor(
                                name, category, isInput, 
                                newProp, 
                                typeof(float)));
                        OSCOut.FixupSorting(oscIn.Properties);
                        return true;
                    }
                    else if (this.addType == typeof(int))
                    {
                        newProp = new VInt32(isInput ? BGroup.Input : BGroup.Output, oscIn, 0);
                        oscIn.Properties.Add(new VDynamicPropertyDescriptor(
                                name, category, isInput, 
                                newProp, 
                                typeof(int)));
                        OSCOut.FixupSorting(oscIn.Properties);
                        return true;
                    }
                    else if (this.addType == typeof(bool))
                    {
                        newProp = new VBoolean(isInput ? BGroup.Input : BGroup.Output, oscIn, false);
                        oscIn.Properties.Add(new VDynamicPropertyDescriptor(
                                name, category, isInput, 
                                newProp, 
                                typeof(bool)));
                        OSCOut.FixupSorting(oscIn.Properties);
                        return true;
                    }
                    else if (this.addType == typeof(string))
                    {
                        newProp = new VString(isInput ? BGroup.Input : BGroup.Output, oscIn, null);
                        oscIn.Properties.Add(new VDynamicPropertyDescriptor(
                                name, category, isInput, 
                                newProp, 
                                typeof(string)));
                        OSCOut.FixupSorting(oscIn.Properties);
                        return true;
                    }
                }
                finally
                {
                    // This runs after the return statements, so the caller still receives the new
                    // property through newInput or newOutput. For an unsupported addType newProp
                    // is still null, and the method returns false.
                    if (isInput) newInput = newProp;
                    else newOutput = newProp;
                }

                return false;
            }

            /// <summary>
            /// Removes the descriptor from Properties, disposes the property and re-sorts. A
            /// template ITEM has no property and returns false.
            /// </summary>
            public bool Delete(OSCIn oscIn)
            {
                if (delObject is VProperty)
                {
                    var prop = (VProperty)this.delObject;
                        
                    VComponent.SaveRemoveProperty(oscIn.Properties, prop.PropertyDescriptor);
                    prop.Dispose();
                    OSCOut.FixupSorting(oscIn.Properties);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Moves a property next to the target item, or one step before or after when there is no
        /// target. Items that are not ITEMs are ignored apart from the final re-sort.
        /// </summary>
        public void MoveItem(object item, object target, bool before)
        {
            VProperty prop = (item is ITEM) ? ((ITEM)item).Property : null;
            VProperty targetProp = (target is ITEM) ? ((ITEM)target).Property : null;

            if (prop != null)
            {
                int idx = this.Properties.IndexOf(prop.PropertyDescriptor);
                // With no target, moving the last property one step after is not possible, so
                // nothing happens. In that case FixupSorting is also skipped.
                if (idx + 1 == this.Properties.Count && !before && targetProp == null)
                {
                    // this is the last, and we want a move after, which is impossible
                    return;
                }

                // With no target, or a target that is not in Properties, the destination becomes
                // the neighbouring index. Moving the first property before nothing gives -1, so
                // the guard below skips the move.
                int e = (targetProp == null ? -1 : Properties.IndexOf(targetProp.PropertyDescriptor));
                if (e < 0)
                {
                    if (before) e = idx - 1;
                    else e = idx + 1;
                }

                // The index is adjusted because the remove below shifts later entries down by one.
                // Example with [A,B,C,D], moving A after C: idx 0, e 2, then e becomes 1, then 2;
                // removing A gives [B,C,D], and inserting at 2 gives [B,C,A,D].
                if (idx >= 0 && e >= 0 && idx != e)
                {
                    if (idx < e) e--;
                    if (!before) e++;

                    for (int i = Properties.Count; i > 0; i >>= 1)
                    {
                        if (i == 1)
                        {
                            Properties.Add(prop.PropertyDescriptor);
                            Properties.RemoveAt(Properties.Count - 1);
                            break;
                        }
                    }

                    // The property is removed before it is inserted, so the adjusted index e
                    // refers to positions in the shortened list.
                    this.Properties.RemoveAt(idx);
                    this.Properties.Insert(e, prop.PropertyDescriptor);
                }
            }
            // The re-sort runs even when no move happened, except on the early return above.
            OSCOut.FixupSorting(this.Properties);
        }

        #endregion
    }


}
