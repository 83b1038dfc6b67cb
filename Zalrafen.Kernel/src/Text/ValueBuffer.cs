/*
 * Keeps a user-defined list of value items, each pairing an input property with an output
 * property, and holds every input back until it is passed. ValidateComponent2 runs each item's
 * Validate on input changes to record the latest value and raise Changed. On Pass, Bypass or Reset
 * it then copies the recorded values, or type defaults, to the outputs. Items are added and
 * removed through ICustomModel from the static AddItems prototypes. Each new item takes the next
 * input group in a cycle from A to L. Items are serialized as a null-terminated run and rebuild
 * their property descriptors in OnDeserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.Drawing.Design;
using System.ComponentModel;

using SlimDX;

namespace Zalrafen.Text
{
    [MetaData]
    [Creator("Zalrafen.Designer.Wizards.ValueBufferCreator, Zalrafen.Designer", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer")]
    public class ValueBuffer : VComponent, ICustomModel3, IManagedCategories
    {
        [Localizable(false)]
        private static string[] SORTED = { "Buffer", "In", "Out" };

        /// <summary>
        /// All input groups are watched because each item takes its own group from A to L.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.AllInputs;
            }
        }

        #region Events
        private VStaticEvent _Changed;
        private VStaticEvent _Passed;
        private VStaticMethod _Pass;
        private VStaticMethod _Reset;

        protected VBoolean _Bypass;
        #endregion

        #region Methods
        /// <summary>
        /// Pending requests set by Pass, Reset or Bypass. reset makes the pass block write type
        /// defaults instead of recorded values. Both flags are cleared in ValidateComponent2.
        /// </summary>
        private bool passNow;
        private bool reset;

        [VCategory("Buffer")]
        private void Pass(object sender, EventArgs e)
        {
            passNow = true;
            // Invalidating group H makes ValidateComponent2 run and enter the pass block even when
            // no input changed.
            Invalidate(BGroup.H);
        }

        [VCategory("Buffer")]
        private void Reset(object sender, EventArgs e)
        {
            passNow = true;
            reset = true;
            Invalidate(BGroup.H);
        }
        #endregion

        #region Properties
        [VCategory("Buffer")]
        [System.ComponentModel.DefaultValueAttribute(false)]
        [Sort(2)]
        public bool Bypass
        {
            get { return _Bypass.Value; }
            set { _Bypass.SetValue(value); }
        }
        #endregion

        public ValueBuffer(VSite site, string name) : base(site, name)
        {
            _Bypass = new VBoolean(BGroup.A, this, false);
            _Pass = new VStaticMethod(BGroup.A, this, "Pass", "Pass", true);
            _Reset = new VStaticMethod(BGroup.A, this, "Reset", "Reset", true);

            _Changed = new VStaticEvent(BGroup.a, this, "Changed", "Buffer");
            _Passed = new VStaticEvent(BGroup.a, this, "Passed", "Buffer");
            valueItems = new List<ValueItem>();
        }

        #region Serialization
        /// <summary>
        /// Items follow the fixed members and end with a null written as a terminator, which
        /// Deserialize uses to stop reading. The order must mirror Deserialize.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Bypass);
            serializer.Write(_Pass);
            serializer.Write(_Reset);
            serializer.Write(_Changed);
            serializer.Write(_Passed);

            foreach (var v in valueItems)
                serializer.Write(v);

            serializer.WriteNull();
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            byte version = deserializer.ReadVersion(1);
            
            _Bypass = (VBoolean)deserializer.ReadObject();
            _Pass = (VStaticMethod)deserializer.ReadObject();
            _Reset = (VStaticMethod)deserializer.ReadObject();

            _Changed = (VStaticEvent)deserializer.ReadObject();
            _Passed = (VStaticEvent)deserializer.ReadObject();

            // Reads items until the null terminator, so a stream with no items yields an empty
            // list.
            valueItems = new List<ValueItem>();
            while (true)
            {
                var v = (ValueItem)deserializer.ReadObject();
                if (v == null)
                    break;
                valueItems.Add(v);
            }
        }

        /// <summary>
        /// Descriptors are not serialized, so each item registers its In and Out properties again
        /// here, which also resets its recorded value to the type default. lastBGroup ends as the
        /// last item's input group, so GetNextBGroup continues the cycle after it.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            foreach (var v in valueItems)
            {
                v.InitVPD(this);
                lastBGroup = v.GetBGroup();
            }
        }
        #endregion

        #region Updating
        protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, 
            Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
        {

            // While a pass is pending the inputs are not read, so the pass copies the values
            // recorded earlier. Any item change fires Changed once, however many items changed.
            if (!passNow && (groups & BGroup.AllInputs) != BGroup.None)
            {
                bool changed = false;

                foreach (var v in valueItems)
                {
                    if (v.Validate())
                        changed = true;
                }


                if (changed)
                    _Changed.EnqueueFire(EventArgs.Empty, 0);

                // Bypass makes the pass block below run in this same call.
                if (_Bypass.Value)
                    passNow = true;
            }

            if ((groups & BGroup.H) != BGroup.None || passNow)
            {
                // Group H alone, with no pending request, only clears passNow.
                if (passNow)
                {
                    BGroup retBG = BGroup.None;
                    bool fireEvt = false;

                    // Reset writes each type's default to the outputs and never fires Passed. The
                    // reset request replaces the pass that Reset also requested.
                    if (reset)
                    {
                        foreach (var v in valueItems)
                        {
                            retBG |= v.Reset();
                        }

                        reset = false;
                    }
                    else
                    {
                        // Each item returns the output group it changed, or None. All changed
                        // groups are added to the result, and Passed fires if at least one item
                        // wrote its output.
                        foreach (var v in valueItems)
                        {
                            BGroup ret = v.Pass();

                            retBG |= ret;
                            fireEvt |= (ret != BGroup.None);
                        }
                    }

                    groups |= retBG;
                    if (fireEvt)
                        _Passed.EnqueueFire(EventArgs.Empty);


                }
                passNow = false;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        #endregion

        #region ICustomModel Members

        #region Items (Input/Output)

        /// <summary>
        /// One input/output pair. The static prototypes in AddItems carry only a name, the
        /// primitive type and the VProperty type, and Add builds working items from them. lastValue
        /// holds the input recorded by Validate that is waiting to be passed.
        /// </summary>
        private class ValueItem : ICustomModelItem, ICustomModelItemDetails, IVSerializable
        {
            private string name;

            public VProperty inputP, outputP;

            private Type tPRIMITIVE;
            private Type tVPROPERTY;

            object lastValue;
            /// <summary>
            /// Generation of a VAnyObject input when it was last recorded. It stays 0 for other
            /// property types.
            /// </summary>
            int lastVAnyObjGeneration;
            public void GetProperties(out VProperty inputP, out VProperty outputP)
            {
                inputP = this.inputP;
                outputP = this.outputP;
            }

            public ValueItem()
            {
            }

            public ValueItem([Localizable(false)] string name, Type typePrimitive, Type typeVProperty)
            {
                this.name = name;
                tPRIMITIVE = typePrimitive;
                tVPROPERTY = typeVProperty;
            }

            #region ICustomModelItem Members

            public string TooltipText { get; set; }

            [Localizable(false)]
            public string Icon { get; set; }

            #endregion

            #region ICustomModelItemDetails Members

            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    // Trims the new name and ignores null, blank or unchanged names. The rename
                    // happens only when the unique In and Out names share a suffix once "In" and
                    // "Out" are cut off. For example, "InSpeed" and "OutSpeed" both give "Speed".
                    // If only one of them came back altered, the suffixes differ and the name
                    // stays as it was.
                    value = value == null ? null : value.Trim();

                    if (value != Name && !string.IsNullOrWhiteSpace(value))
                    {
                        var owner = (inputP.Owner as ValueBuffer);

                        var inName = CustomModelHelper.GetUniqueMemberName(owner, "In" + value);
                        var outName = CustomModelHelper.GetUniqueMemberName(owner, "Out" + value);

                        if (inName.Substring(2) == outName.Substring(3))
                        {
                            name = value;

                            (inputP.PropertyDescriptor as VDynamicPropertyDescriptor).SetName(inName);
                            (outputP.PropertyDescriptor as VDynamicPropertyDescriptor).SetName(outName);
                        }
                    }
                }
            }

            public bool CanChangeName
            {
                get { return true; }
            }

            /// <summary>
            /// Items always show under In, and setting the category has no effect.
            /// </summary>
            public string Category
            {
                get
                {
                    return "In";
                }
                set
                {

                }
            }

            public bool CanChangeCategory
            {
                get { return false; }
            }

            public string TypeName
            {
                get { return name; }
            }

            public override string ToString()
            {
                return name;
            }
            #endregion

            /// <summary>
            /// Called on a prototype, and the new item's properties are created with this
            /// prototype's property type. The output group is the input group's bits shifted left
            /// by eight, so every output flag sits eight bit positions above its input flag.
            /// </summary>
            public ValueItem Add(ValueBuffer valueBuffer, string name, BGroup inputBG, out IMember newInput, out IMember newOutput)
            {
                ValueItem vi = new ValueItem();
                vi.name = name;
                vi.tPRIMITIVE = this.tPRIMITIVE;

                vi.inputP = CreateVProperty(valueBuffer, inputBG);
                newInput = vi.inputP;

                BGroup outBG = (BGroup)(((int)inputBG) << 8);
                vi.outputP = CreateVProperty(valueBuffer, outBG);
                newOutput = vi.outputP;

                vi.InitVPD(valueBuffer);

                return vi;
            }

            /// <summary>
            /// Tries the parameterless constructor and then sets group and owner. If any step
            /// throws, it falls back to the constructor taking the group, the owner and a null
            /// third argument.
            /// </summary>
            private VProperty CreateVProperty(IVComponent c, BGroup bGroup)
            {
                try
                {
                    var ret = (VProperty)Activator.CreateInstance(tVPROPERTY);
                    ret.SetBGroup(bGroup);
                    ret.SetOwner(c);

                    return ret;
                }
                catch
                {
                    return (VProperty)Activator.CreateInstance(tVPROPERTY, bGroup, c, null);
                }
            }

            /// <summary>
            /// Removes both descriptors from the owner's property list before disposing the
            /// properties.
            /// </summary>
            public bool Delete(ValueBuffer valueBuffer)
            {
                VComponent.SaveRemoveProperty(valueBuffer.Properties, inputP.PropertyDescriptor);
                VComponent.SaveRemoveProperty(valueBuffer.Properties, outputP.PropertyDescriptor);

                inputP.Dispose();
                outputP.Dispose();
                return true;
            }

            #region IVSerializable Members

            /// <summary>
            /// The write order must match the read order in Deserialize.
            /// </summary>
            public void Serialize(ISerializer serializer, StreamingContext context)
            {
                serializer.WriteVersion(1);

                serializer.Write(name);
                serializer.Write(inputP);
                serializer.Write(outputP);
                serializer.WriteType(tPRIMITIVE);
            }

            public void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                deserializer.ReadVersion(1);

                name = deserializer.ReadString();
                inputP = (VProperty)deserializer.ReadObject();
                outputP = (VProperty)deserializer.ReadObject();
                tPRIMITIVE = deserializer.ReadType();
            }

            #endregion

            /// <summary>
            /// Needs inputP and outputP already set, either by Add or by deserialization. The
            /// recorded value starts as the type default: 0 for Int, false for Bool, null for
            /// String or Object.
            /// </summary>
            public void InitVPD(ValueBuffer valueBuffer)
            {
                //Create initial value
                lastValue = tPRIMITIVE.IsValueType ? Activator.CreateInstance(tPRIMITIVE) : null;


                VDynamicPropertyDescriptor vdpdIn = new VDynamicPropertyDescriptor(
                    "In" + name, "In", true, inputP, tPRIMITIVE);
                valueBuffer.Properties.Add(vdpdIn);

                VDynamicPropertyDescriptor vdpdOut = new VDynamicPropertyDescriptor(
                    "Out" + name, "Out", false, outputP, tPRIMITIVE);
                valueBuffer.Properties.Add(vdpdOut);
            }

            /// <summary>
            /// Writes the type default only when the output differs from it. Example: an Int output
            /// of 5 becomes 0 and returns its group, while an output already at 0 returns None.
            /// </summary>
            internal BGroup Reset()
            {
                object v = tPRIMITIVE.IsValueType ? Activator.CreateInstance(tPRIMITIVE) : null;

                if ((outputP.Value == null && v != null) ||
                     (outputP.Value != null && !outputP.Value.Equals(v)))
                {
                    outputP.Value = v;
                    return outputP.BGroup;
                }
                else
                    return BGroup.None;
            }

            internal BGroup Pass()
            {
                int vObjGen = 0;
                if (inputP is VAnyObject)
                    vObjGen = (inputP as VAnyObject).Generation;


                // Writes the recorded value when the output differs from it, when a VAnyObject
                // generation has moved, or when Validate flagged a new value. So a value equal to
                // the current output still passes once after each recorded change, and canPass
                // then stays cleared until the next change.
                if ((outputP.Value == null && lastValue != null) ||
                     (outputP.Value != null && !outputP.Value.Equals(lastValue)) ||
                     vObjGen != lastVAnyObjGeneration ||
                     canPass)
                {
                    lastVAnyObjGeneration = vObjGen;
                    outputP.Value = lastValue;
                    canPass = false;
                    return outputP.BGroup;
                }
                else
                    return BGroup.None;
            }

            bool canPass;

            internal bool Validate()
            {
                // Records the input when it differs by Equals from the last recorded value or its
                // VAnyObject generation changed. It then returns true and sets canPass so the next
                // Pass writes it.
                object cur = inputP.Value;

                int vObjGen = 0;
                if (inputP is VAnyObject)
                    vObjGen = (inputP as VAnyObject).Generation;

                if ((lastValue == null && cur != null) ||
                     (lastValue != null && !lastValue.Equals(cur)) ||
                     vObjGen != lastVAnyObjGeneration)
                {
                    lastVAnyObjGeneration = vObjGen;
                    lastValue = cur;
                    canPass = true;
                    return true;
                }
                else
                    return false;
            }

            /// <summary>
            /// A null input gives None, which GetNextBGroup treats as the start of the cycle.
            /// </summary>
            internal BGroup GetBGroup()
            {
                return inputP == null ? BGroup.None : inputP.BGroup;
            }
        }
        #endregion

        private List<ValueItem> valueItems;

        private BGroup lastBGroup;


        string ICustomModel.DefaultCategory
        {
            get { return "In"; }
        }

        /// <summary>
        /// Prototypes offered for adding, one per supported value type. Only their name, types and
        /// icon are used, and working items come from their Add method.
        /// </summary>
        private static ValueItem[] AddItems = new ValueItem[]{
            new ValueItem("Float", typeof(float), typeof(VSingle)) {Icon="AppIcons.CustomModelEditor.ValueFloat"},
            new ValueItem("Double", typeof(double), typeof(VDouble)) {Icon="AppIcons.CustomModelEditor.ValueDouble"},
            new ValueItem("Int", typeof(int), typeof(VInt32)) {Icon="AppIcons.CustomModelEditor.ValueInteger"},
            new ValueItem("Bool", typeof(bool), typeof(VBoolean)) {Icon="AppIcons.CustomModelEditor.ValueBoolean"},
            new ValueItem("String", typeof(string), typeof(VString)) {Icon="AppIcons.CustomModelEditor.ValueString"},
            new ValueItem("Byte", typeof(byte), typeof(VByte)) {Icon="AppIcons.CustomModelEditor.ValueByte"},
            new ValueItem("Matrix", typeof(Matrix), typeof(VMatrix)) {Icon="AppIcons.CustomModelEditor.ValueMatrix"},
            new ValueItem("Uri", typeof(Uri), typeof(VUri)),
            new ValueItem("Object", typeof(object), typeof(VAnyObject)) {Icon="AppIcons.MenueBar.Help"},
        };

        CustomModelTypes ICustomModel.CanAdd
        {
            get { return CustomModelTypes.PropertyInput; }
        }

        /// <summary>
        /// Prototypes are returned only when the request includes the PropertyInput flag; any other
        /// request gets an empty array.
        /// </summary>
        object[] ICustomModel.GetAddItems(CustomModelTypes forType)
        {
            if (forType.HasFlag(CustomModelTypes.PropertyInput))
                return AddItems;
            else
                return new object[0];
        }

        public static object[] GetAddItems()
        {
            return AddItems;
        }

        CustomModelTypes ICustomModel.CanDelete
        {
            // Deletion is offered only while at least one item exists.
            get { return valueItems != null && valueItems.Count > 0 ? CustomModelTypes.PropertyInput : CustomModelTypes.None; }
        }

        object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
        {
            // Unlike GetAddItems, this needs forType to be exactly PropertyInput, not just to
            // contain the flag.
            if (forType == CustomModelTypes.PropertyInput)
                return valueItems.ToArray();
            else
                return new object[0];
        }

        /// <summary>
        /// Builds a string item from a fresh prototype. TextBuffer uses this when it swaps itself
        /// for a ValueBuffer, and the out values are the new item's input and output properties.
        /// </summary>
        public void AddStringItem(string name, out VProperty inputP, out VProperty outputP)
        {
            ValueItem vi = new ValueItem("String", typeof(string), typeof(VString));

            IMember newInput, newOutput;
            ValueItem newVi = vi.Add(this, name, GetNextBGroup(),
                out newInput, out newOutput);

            valueItems.Add(newVi);

            newVi.GetProperties(out inputP, out outputP);
        }

        bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
        {
            newInput = null;
            newOutput = null;

            // Without a name, a unique member name is made from "In" plus the prototype's name and
            // then stripped of "In", so "InFloat" gives "Float".
            if (name == null)
                name = CustomModelHelper.GetUniqueMemberName(this, "In" + item.ToString()).Substring(2);


            ValueItem vi = ((ValueItem)item).Add(this, name, GetNextBGroup(),
                out newInput, out newOutput);

            valueItems.Add(vi);

            return true;
        }

        bool ICustomModel.DeleteItem(object item)
        {
            // Short-circuits. Anything that is not an item, or an item not in the list, is left
            // alone. Only a removed item has its properties deleted, and the result is true only
            // when every step succeeds.
            return (item is ValueItem) &&
                valueItems.Remove(item as ValueItem) &&
                (item as ValueItem).Delete(this);
        }

        #endregion

        /// <summary>
        /// Hands out input groups A through L in turn and wraps from L back to A, so the thirteenth
        /// item shares group A with the first. Example: lastBGroup C gives D. Any value outside
        /// None and A to L throws.
        /// </summary>
        private BGroup GetNextBGroup()
        {
            BGroup retBG;

            switch (lastBGroup)
            {
                case BGroup.None: retBG = BGroup.A; break;
                case BGroup.A: retBG = BGroup.B; break;
                case BGroup.B: retBG = BGroup.C; break;
                case BGroup.C: retBG = BGroup.D; break;
                case BGroup.D: retBG = BGroup.E; break;
                case BGroup.E: retBG = BGroup.F; break;
                case BGroup.F: retBG = BGroup.G; break;
                case BGroup.G: retBG = BGroup.H; break;
                case BGroup.H: retBG = BGroup.I; break;
                case BGroup.I: retBG = BGroup.J; break;
                case BGroup.J: retBG = BGroup.K; break;
                case BGroup.K: retBG = BGroup.L; break;
                case BGroup.L: retBG = BGroup.A; break;
                default: throw new ArgumentException("Invalid BGroup for ValueBuffer Property!");
            }

            lastBGroup = retBG;

            return retBG;
        }

        #region IManagedCategories Members

        public bool CanSort
        {
            get
            {
                return true;
            }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        #endregion

        #region ICustomModel3 Member

        string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
        {
            // Reports every add type under the label "Values", while CanAdd reports only
            // PropertyInput.
            addTypes = CustomModelTypes.All;
            return "Values";
        }

        #endregion

        /// <summary>
        /// Finds the item owning a member by reference match on its input or output property. A
        /// null member or no match gives null.
        /// </summary>
        object ICustomModel3.GetItem(IMember m)
        {
            if (m != null)
                foreach (var v in valueItems)
                {
                    if (v.inputP == m || v.outputP == m)
                        return v;
                }

            return null;
        }
    }
}
