/*
 * Carries a user-defined list of values, plus method/event pairs, across a cluster. Users add
 * typed dynamic properties through the custom-model interface, and each AddItem call creates an
 * input property, inserted after the existing inputs, and a same-named output property appended at
 * the end. Properties therefore holds the fixed members, then the inputs, then the outputs in
 * matching order. Sending packs the input values for the owning module's SendClusterValue, and
 * SetValues writes received values into the outputs and fires Received. Custom methods and events
 * live in two parallel lists; a method call is forwarded by its index to InvokeClusterEvent, and
 * InvokeEvent fires the event at that index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.IO;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.IO;
using Zalrafen.DeviceIO;

using CModel = Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
    using Nodes = Zalrafen.Kernel.MetaData.Nodes;
    #region --- VClusterValue ----------------------------

    /// <summary>
    /// Implements the custom-model interfaces so an editor can add, rename, recategorize and delete
    /// the dynamic members, and IManagedCategories so the "Message" category is listed for sorting.
    /// </summary>
    [MetaData]
    public class ClusterValue : ClusterValueBase, ICustomModel3, CModel.ICustomModel, CModel.IManagedCategories
    {
        #region --- protected fields ---


        /// <summary>
        /// Backing value of SendOnChange, registered in group A with a default of true; group A is
        /// where ValidateComponent2 re-reads it.
        /// </summary>
        protected CModel.VBoolean _SendOnChange;

        #endregion

        #region --- Protected ---


        /// <summary>
        /// The three groups ValidateComponent2 handles: A refreshes the cached send-on-change flag,
        /// B may trigger a send, and C adds the output group b.
        /// </summary>
        protected override CModel.BGroup InputGroups
        {
            get
            {
                return CModel.BGroup.A | CModel.BGroup.B | CModel.BGroup.C;
            }
        }

        #endregion

        #region --- Stuff ---


        
        #region -- Send --

        /// <summary>
        /// Static method member named Send, created in group A by the constructor and replaced by
        /// the stored instance on load.
        /// </summary>
        CModel.VStaticMethod _Send;
        /// <summary>
        /// Calls SendInternal directly, so a manual send goes out whatever SendOnChange holds.
        /// </summary>
        [CModel.VCategoryAttribute("Message")]
        [CModel.Sort(1)]
        protected void Send(object sender, EventArgs e)
        {
            SendInternal();
        }

        #endregion

        #region -- SendOnChange --

        /// <summary>
        /// When true, any validation of group B, such as a change of a dynamic input value or of
        /// the pipe index, sends the inputs automatically.
        /// </summary>
        [CModel.VCategoryAttribute("Message")]
        [System.ComponentModel.DefaultValue(true)]
        [CModel.SortAttribute(2)]
        public bool SendOnChange
        {
            get { return _SendOnChange.Value; }
            set
            {
                _SendOnChange.SetValue(value);
            }
        }

        /// <summary>
        /// Fired by SetValues for every received value message, even one that wrote no output
        /// values.
        /// </summary>
        CModel.VStaticEvent _Received;
        #endregion



        #region --- Custom Model ---

        /// <summary>
        /// Dynamic methods added by the user; index i pairs with _CustomEvents[i], and that index
        /// is what InvokeUnnamedMethod passes to the module and InvokeEvent receives.
        /// </summary>
        private List<CModel.VDynamicMethod> _CustomMethods = new List<CModel.VDynamicMethod>();
        /// <summary>
        /// Paired by index with _CustomMethods; AddItem and Delete add and remove both halves
        /// together so the lists keep the same length.
        /// </summary>
        private List<CModel.VDynamicEvent> _CustomEvents = new List<CModel.VDynamicEvent>();
        #endregion


        #endregion


        #region --- Constructor, Serialisation & De-Serialsation ---

        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterValue"/> class.
        /// </summary>
        /// <param name="site">The site.</param>
        /// <param name="name">The name.</param>
        public ClusterValue(CModel.VSite site, string name) :
            base(site, name)
        {
            // Deserialize replaces all three members with the stored instances, so these
            // constructor values only last for a freshly created node.
            _SendOnChange = new CModel.VBoolean(CModel.BGroup.A, this, true);
            _Send = new CModel.VStaticMethod(CModel.BGroup.A, this, "Send", "Send", true);
            _Received = new CModel.VStaticEvent(CModel.BGroup.z, this, "Received", "Message");
        }
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 layout, read back by Deserialize in exactly this order: SendOnChange,
            // Send, Received, the dynamic property tags, then the method and event arrays.
            serializer.WriteVersion(1);

            serializer.Write(_SendOnChange);

            serializer.Write(_Send);
            serializer.Write(_Received);

            // Each dynamic property is written as a true marker plus a tag, in Properties order,
            // so inputs still precede outputs when they are appended again on load; a single false
            // ends the list. Example: two inputs and two outputs write four true/tag pairs, then
            // false.
            foreach (System.ComponentModel.PropertyDescriptor p in Properties)
            {
                if (p is CModel.VDynamicPropertyDescriptor vdpd)
                {
                    serializer.Write(true);
                    serializer.Write(new CModel.VDynamicPropertyDescriptor.SerialisationTag(vdpd));
                }
            }
            serializer.Write(false);

            // Written as arrays so the parallel order of methods and events survives the round
            // trip.
            serializer.Write(_CustomMethods.ToArray());
            serializer.Write(_CustomEvents.ToArray());
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Must match the version written by Serialize.
            deserializer.ReadVersion(1);

            _SendOnChange = (CModel.VBoolean)deserializer.ReadObject();

            _Send = (CModel.VStaticMethod)deserializer.ReadObject();
            _Received = (CModel.VStaticEvent)deserializer.ReadObject();

            // Reads tags until the false terminator written after the last dynamic property.
            var pdesc = new System.Collections.ArrayList();
            while (deserializer.ReadBoolean())
            {
                pdesc.Add(deserializer.ReadObject());

            }
            // The tags and arrays are only parked as late data under CM, DM and DE;
            // OnDeserialization turns them into members after the whole graph has been read.
            deserializer.AddLateData(this, "CM", pdesc);
            deserializer.AddLateData(this, "DM", (CModel.VDynamicMethod[])deserializer.ReadObject());
            deserializer.AddLateData(this, "DE", (CModel.VDynamicEvent[])deserializer.ReadObject());
        }

        /// <summary>
        /// Without a CM entry this returns at once, so the method and event lists are then left as
        /// they are too.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // resolve prop descriptors here
            if (!((IDeserializer)sender).TryGetLateData(this, "CM", out System.Collections.ArrayList v))
                return;

            // Recreated descriptors are appended in stored order, after the fixed properties and
            // with inputs before outputs, which FirstDynOutputPropIndex relies on.
            foreach (CModel.VDynamicPropertyDescriptor.SerialisationTag s in v)
                Properties.Add(s.Create());
            
            // Called after every change to Properties in this class so the sort order reflects the
            // new list.
            OSCOut.FixupSorting(Properties);

            // The lists are replaced, not merged, so they hold exactly the stored methods and
            // events.
            if (((IDeserializer)sender).TryGetLateData(this, "DM", out CModel.VDynamicMethod[] dm))
                _CustomMethods = new List<CModel.VDynamicMethod>(dm);

            if (((IDeserializer)sender).TryGetLateData(this, "DE", out CModel.VDynamicEvent[] de))
                _CustomEvents = new List<CModel.VDynamicEvent>(de);
        }

        #endregion

        #region --- Validate etc... ---

        /// <summary>
        /// Copy of SendOnChange taken when group A validates; the group B check reads this copy,
        /// not the property.
        /// </summary>
        bool sendOnChange = false;
        /// <summary>
        /// Handles A before B, so when both are invalid in the same pass the send decision uses the
        /// freshly read flag.
        /// </summary>
        protected override CModel.BGroup ValidateComponent2(Kernel.Gfx.VRenderer renderer, Kernel.Gfx.VDevice device, CModel.BGroup groups)
        {
            if ((groups & CModel.BGroup.A) != 0)
                sendOnChange = _SendOnChange.Value;
            
            // AddInput creates the dynamic inputs in group B, so with the flag set an input change
            // sends all inputs.
            if ((groups & CModel.BGroup.B) != 0 && sendOnChange)
                SendInternal();

            // Outputs are created in group b, so after SetValues invalidates C the returned groups
            // also report b.
            if ((groups & CModel.BGroup.C) != 0)
                groups |= CModel.BGroup.b;

            return groups;
        }

        /// <summary>
        /// Forwards the dynamic method's list index, the delay value and an optional integer
        /// argument to the module's InvokeClusterEvent; InvokeEvent fires the event at the same
        /// index.
        /// </summary>
        public override void InvokeUnnamedMethod(CModel.VMethod method, object sender, EventArgs e)
        {
            if (!DoesOperate)
                return;

            var dyn = method as CModel.VDynamicMethod;
            // A method not in _CustomMethods, including a null from a non-dynamic method, gives -1
            // and is ignored.
            int ind = _CustomMethods.IndexOf(dyn);
            if (ind <= -1)
                return;

            // Only VEventArgsInt32 carries an argument; any other EventArgs sends null.
            int? arg = null;
            if (e is CModel.VEventArgsInt32 ea)
                arg = ea.Arg;

            ((Kernel.Sys.VModule)Site).InvokeClusterEvent(this, _Delay.Value, arg, ind);
        }
        #endregion

        /// <summary>
        /// Packs the dynamic input values and passes them to the module, but only while the
        /// component operates and the cluster action manager is in server mode.
        /// </summary>
        private void SendInternal()
        {
            if (!DoesOperate)
                return;

            if (Kernel.Sys.ClusterActionManager.ServerMode)
            {
                try
                {
                    var cnt = Properties.Count;
                    // cnti counts the properties from the first output on. Example: two fixed
                    // properties, inputs at 2 and 3, outputs at 4 and 5: FirstDynOutputPropIndex
                    // is 4 and cnti is 2.
                    var cnti = cnt - FirstDynOutputPropIndex;

                    List<object> o = null;
                    // With no outputs the list stays null and the module receives null instead of
                    // an empty array.
                    if (cnti > 0)
                    {
                        o = new List<object>();
                        for (int i = 0; i < cnt; i++)
                        {
                            if (Properties[i] is CModel.VDynamicPropertyDescriptor vdypd)
                            {
                                // The first dynamic output ends the scan, so only inputs are
                                // packed; fixed properties are skipped because they are not
                                // dynamic descriptors. In the example above, indexes 2 and 3 are
                                // packed and the loop stops at 4.
                                if (vdypd.IsOutput)
                                    break;

                                var v = vdypd.GetValue(this);
                                // Strings are wrapped as OscUnicodeString; other values pass
                                // unchanged.
                                if (v is string s)
                                    v = new OSC.OscUnicodeString(s);

                                o.Add(v);
                            }
                        }
                    }
                    ((Kernel.Sys.VModule)Site).SendClusterValue(this, _Delay.Value, o?.ToArray());
                }
                catch (Exception ex)
                {
                    // Any failure while reading values or sending is logged without a popup and
                    // does not reach the caller.
                    VLog.Error(this, "Creating argument list for ClusterValue failed: " + ex.Message, VPopup.Never);
                }
            }
        }

        public override void Notify(Kernel.Sys.TransactionStatus status, int? eventArg)
        {
            // local events - don't care...
        }

        /// <summary>
        /// Fires the custom event at eventIndex, with a VEventArgsInt32 when an argument is present
        /// and EventArgs.Empty otherwise.
        /// </summary>
        public override void InvokeEvent(int eventIndex, int? eventArg)
        {
            if (!DoesOperate)
                return;

            try
            {
                EventArgs e = eventArg == null ? System.EventArgs.Empty : new CModel.VEventArgsInt32(eventArg.Value);
                // The bound is checked on _CustomMethods, which holds because both lists have the
                // same length; an index beyond it is dropped silently and any exception is logged.
                if (_CustomMethods.Count > eventIndex)
                {
                    _CustomEvents[eventIndex].EnqueueFire(e);
                }
            }
            catch (Exception ex)
            {
                VLog.Error(this, "Invoking received Cluster event failed: " + ex.Message, VPopup.Never);
            }
        }

        /// <summary>
        /// Writes args, starting at argStartIndex, into the outputs from FirstDynOutputPropIndex
        /// on, stopping when either runs out.
        /// </summary>
        public override void SetValues(int argStartIndex, params object[] args)
        {
            if (args == null)
                return;

            if (!DoesOperate)
                return;

            try
            {
                var fi = FirstDynOutputPropIndex;
                if (argStartIndex < args.Length)
                {
                    // Example: outputs at 4 and 5, argStartIndex 1, three args: Properties[4] gets
                    // args[1], Properties[5] gets args[2]; extra args or outputs are left alone.
                    for (int i = fi; i < Properties.Count & argStartIndex < args.Length; i++)
                        Properties[i].SetValue(this, args[argStartIndex++]);

                    // ValidateComponent2 turns C into an added group b, where the outputs live.
                    Invalidate(CModel.BGroup.C);
                }
                // Fires even when argStartIndex is past the end and nothing was written.
                _Received.EnqueueFire(System.EventArgs.Empty);
            }
            catch (Exception ex)
            {
                VLog.Error(this, "Setting received Cluster values failed: " + ex.Message, VPopup.Never);
            }
        }

        /// <summary>
        /// Index just after the last dynamic input, where outputs begin and where AddInput inserts.
        /// With no dynamic inputs it is Properties.Count, so SetValues then writes nothing and
        /// SendInternal sends null. Example: inputs at 2 and 3 give 4.
        /// </summary>
        internal int FirstDynOutputPropIndex
        {
            get
            {
                var ret = Properties.Count;
                var cnt = Properties.Count;
                var hasDIn = false;
                // Keeps the last input index seen, so inputs have to stay contiguous before the
                // outputs.
                for (int i = 0; i < cnt; i++)
                {
                    if (Properties[i] is CModel.VDynamicPropertyDescriptor vdypd)
                    {
                        if (vdypd.IsInput)
                        {
                            ret = i;
                            hasDIn = true;
                        }
                    }
                }

                if(hasDIn)
                    return ret + 1;

                return ret;
            }
        }
        #region --- Custom Model Interface ---

        /// <summary>
        /// Only inputs are offered; AddItem creates the matching output too.
        /// </summary>
        CModel.CustomModelTypes ICustomModel.CanAdd => CModel.CustomModelTypes.Inputs;

        /// <summary>
        /// Deleting is offered once at least one dynamic input exists.
        /// </summary>
        CModel.CustomModelTypes ICustomModel.CanDelete =>
            Properties.OfType<CModel.VDynamicPropertyDescriptor>().Any(v => v.IsInput) ? CModel.CustomModelTypes.PropertyInput : CModel.CustomModelTypes.None;

        /// <summary>
        /// Returns one ITEM per input/output pair and per method/event pair; deleting that item
        /// removes both halves.
        /// </summary>
        object[] ICustomModel.GetDeleteItems(CModel.CustomModelTypes forType)
        {
            var ret = new System.Collections.ArrayList();
            if ((forType & CModel.CustomModelTypes.PropertyInput) > 0)
            {
                var cnt = FirstDynOutputPropIndex;
                int? savedInpPropCount = null;
                for (int i = 0; i < cnt; i++)
                {
                    var p = Properties[i] as CModel.VDynamicPropertyDescriptor;
                    var vdpd = p;
                    if(p != null && vdpd.IsInput)
                    {
                        if (savedInpPropCount == null)
                            savedInpPropCount = i;

                        // The paired output sits at the same offset among the outputs: i minus the
                        // first input index plus the first output index. Example: inputs at 2 and
                        // 3, cnt 4: input 2 pairs with 4, input 3 with 5.
                        ret.Add(new ITEM(vdpd.VProperty, ((CModel.VDynamicPropertyDescriptor)Properties[i - (int)savedInpPropCount + cnt]).VProperty));
                    }
                }
            }
            if ((forType & CModel.CustomModelTypes.Method) > 0 &&
                _CustomMethods != null)
            {
                for (int i = 0; i < _CustomMethods.Count; i++)
                {
                    // Methods and events share an index, so _CustomEvents has to be at least as
                    // long as _CustomMethods.
                    ret.Add(new ITEM(_CustomMethods[i], _CustomEvents[i]));
                }
            }
            return ret.ToArray();
        }


        /// <summary>
        /// Offers all add types with a localized label from the metadata nodes.
        /// </summary>
        string ICustomModel3.GetAddLabel(out CModel.CustomModelTypes addTypes)
        {
            addTypes = CModel.CustomModelTypes.All;
            return Nodes.ClusterValue_CM_AddLabel;
        }

        /// <summary>
        /// Finds the pair item whose input or output side is m, so either half yields the same
        /// item; returns null for null or unknown members.
        /// </summary>
        object ICustomModel3.GetItem(IMember m)
        {
            if(m != null)
            {
                var arr = ((ICustomModel)this).GetDeleteItems(CModel.CustomModelTypes.All);
                foreach (ITEM a in arr)
                {
                    if (a.Member == m || a.MemberOut == m)
                    {
                        return a;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns templates: the four value types for inputs and one Method template, which
        /// AddInput and AddOutput turn into a method/event pair.
        /// </summary>
        object[] ICustomModel.GetAddItems(CModel.CustomModelTypes forType)
        {
            var ret = new List<object>();
            if ((forType & CModel.CustomModelTypes.PropertyInput) > 0)
                ret.AddRange(propInputItems);

            if ((forType & CModel.CustomModelTypes.Method) > 0)
                ret.Add(new ITEM("Method", typeof(CModel.VDynamicMethod), true) { Icon = "AppIcons.PropertyEditor.Method" });

            return ret.ToArray();
        }

        /// <summary>
        /// Only items built from existing members can delete; anything else returns false.
        /// </summary>
        bool ICustomModel.DeleteItem(object item)
        {
            return item is ITEM it && it.Delete(this);
        }

        /// <summary>
        /// AddOutput appends "Out", so outputs added under this default land in "ArgsInOut".
        /// </summary>
        string ICustomModel.DefaultCategory => "ArgsIn";

        /// <summary>
        /// Shared templates holding only a title, a type and the input flag; Delete on them returns
        /// false because they wrap no member.
        /// </summary>
        private static readonly ITEM[] propInputItems =
        {
            new ITEM("float", typeof(float), true) { Icon = "AppIcons.CustomModelEditor.ValueFloat" },
            new ITEM("int", typeof(int), true) { Icon = "AppIcons.CustomModelEditor.ValueInteger" },
            new ITEM("bool", typeof(bool), true) { Icon = "AppIcons.CustomModelEditor.ValueBoolean" },
            new ITEM("string", typeof(string), true) { Icon = "AppIcons.CustomModelEditor.ValueString" }
        };

        /// <summary>
        /// Two roles: a template from a title and type that AddInput and AddOutput use to create
        /// members, or a wrapper around an existing pair (input with output, or method with event)
        /// used to rename, recategorize and delete both together.
        /// </summary>
        [Localizable(false)]
        class ITEM : CModel.ICustomModelItem, CModel.ICustomModelItemDetails
        {
            public CModel.IMember Member => delObject as CModel.IMember;
            public CModel.IMember MemberOut => delObjectOut as CModel.IMember;

            public CModel.VProperty Property => delObject as CModel.VProperty;
            public CModel.VDynamicMethod Method => delObject as CModel.VDynamicMethod;
            public string TooltipText { get; set; }
            public string Icon { get; set; }

            public bool CanChangeName => true; 
            
            #region --- ICustomModelItemDetails ---
            /// <summary>
            /// Read from the input side; a method pair gives the method name, a template gives
            /// null.
            /// </summary>
            public string Name
            {
                get
                {
                    if (delObject is CModel.VProperty vp)
                        return vp.PropertyDescriptor.Name;

                    if (delObject is CModel.VDynamicMethod vm)
                        return vm.Name;

                    return null;
                }
                set
                {
                    // Blank or unchanged names are ignored; otherwise the name is made unique
                    // within the owner and set on both halves, keeping the shared name Delete uses
                    // to find the output.
                    if(value != Name && !string.IsNullOrWhiteSpace(value))
                    {
                        if (delObject is CModel.IMember m)
                        {
                            value = CModel.CustomModelHelper.GetUniqueMemberName(m.Owner, value);
                            SetName(delObject, value);
                            SetName(delObjectOut, value);
                        }
                    }
                }
            }

            /// <summary>
            /// Renames a dynamic property, method or event; any other object, including null, is
            /// left alone.
            /// </summary>
            private static void SetName(object obj, string name)
            {
                if (obj is CModel.VProperty vp)
                {
                    if(vp.PropertyDescriptor is CModel.VDynamicPropertyDescriptor vpd)
                    {
                        vpd.SetName(name);
                        return;
                    }
                }

                if (obj is CModel.VDynamicMethod vm)
                {
                    vm.Name = name;
                    return;
                }

                if (obj is CModel.VDynamicEvent ve)
                {
                    ve.Name = name;
                    return;
                }
            }
            
            /// <summary>
            /// Type shown in the editor: the property's CLR type name, "Method" for methods, null
            /// for templates.
            /// </summary>
            public string TypeName
            {
                get
                {
                    if (delObject is CModel.VProperty vp)
                        return vp.PropertyDescriptor.PropertyType.Name;

                    if (delObject is CModel.VDynamicMethod vm)
                        return "Method";

                    return null;
                }
            }
            
            public bool CanChangeCategory => true;
            /// <summary>
            /// Category of the input side only; setting it leaves the output's category unchanged.
            /// </summary>
            public string Category
            {
                get
                {
                    if (delObject is CModel.VProperty vp)
                        return vp.PropertyDescriptor.Category;

                    if (delObject is CModel.VDynamicMethod vm)
                        return vm.Category;

                    return null;
                }
                // For a property the descriptor is cast to VDynamicPropertyDescriptor, which holds
                // for pair items from GetDeleteItems; templates ignore the value.
                set
                {
                    if (delObject is CModel.VProperty vp)
                    {
                        ((CModel.VDynamicPropertyDescriptor)vp.PropertyDescriptor).SetCategory(value);
                        return;
                    }
                    if (delObject is CModel.VDynamicMethod vm)
                    {
                        vm.Category = value;
                        return;
                    }
                }
            }
            #endregion

            #region --- ToString ---
            public ITEM(CModel.VProperty p, CModel.VProperty pOut) : base()
            {
                this.title = p.PropertyDescriptor.Name;
                this.delObject = p;
                this.delObjectOut = pOut;
            }

            public ITEM(CModel.VDynamicMethod dm, CModel.VDynamicEvent de) : base()
            {
                this.title = dm.Name;
                this.delObject = dm;
                this.delObjectOut = de;
            }
            /// <summary>
            /// Template item; isInput goes to the new input property and selects group B for it.
            /// </summary>
            public ITEM(string title, Type type, bool isInput) : base()
            {
                this.title = title;
                this.isInput = isInput;
                this.addType = type;
            }

            public override string ToString()
            {
                return title;
            }

            private string title;
            private Type addType;
            private bool isInput = false;
            private object delObject;
            private object delObjectOut;
            #endregion

            /// <summary>
            /// Creates the input side from the template type, inserted at FirstDynOutputPropIndex,
            /// after existing inputs and before outputs; input properties join group B, so editing
            /// them can trigger a send. Returns false for an unknown type.
            /// </summary>
            internal bool AddInput(ClusterValue cv, string name, string category, out CModel.IMember m)
            {
                m = null;
                CModel.VProperty first = null;
                try
                {
                    if (addType == typeof(float))
                    {
                        CModel.VSingle prop;
                        cv.Properties.Insert(cv.FirstDynOutputPropIndex, new CModel.VDynamicPropertyDescriptor(name, category, isInput, first = prop = new CModel.VSingle(isInput ? CModel.BGroup.B : CModel.BGroup.b, cv, 0), typeof(float)));
                        OSCOut.FixupSorting(cv.Properties);
                        return true;
                    }

                    if (addType == typeof(int))
                    {
                        CModel.VInt32 prop;
                        cv.Properties.Insert(cv.FirstDynOutputPropIndex, new CModel.VDynamicPropertyDescriptor(name, category, isInput, first = prop = new CModel.VInt32(isInput ? CModel.BGroup.B : CModel.BGroup.b, cv, 0), typeof(int)));
                        OSCOut.FixupSorting(cv.Properties);
                        return true;
                    }
                    if (addType == typeof(bool))
                    {
                        CModel.VBoolean prop;
                        cv.Properties.Insert(cv.FirstDynOutputPropIndex, new CModel.VDynamicPropertyDescriptor(name, category, isInput, first = prop = new CModel.VBoolean(isInput ? CModel.BGroup.B : CModel.BGroup.b, cv, false), typeof(bool)));
                        OSCOut.FixupSorting(cv.Properties);
                        return true;
                    }
                    if (addType == typeof(string))
                    {
                        CModel.VString prop;
                        // String properties carry Tag 0 here and in AddOutput.
                        cv.Properties.Insert(cv.FirstDynOutputPropIndex, new CModel.VDynamicPropertyDescriptor(name, category, isInput, first = prop = new CModel.VString(isInput ? CModel.BGroup.B : CModel.BGroup.b, cv, null), typeof(string)) { Tag = 0 });
                        OSCOut.FixupSorting(cv.Properties);
                        return true;
                    }
                    if (addType == typeof(CModel.VDynamicMethod))
                    {
                        // The Method template adds a VDynamicMethod instead of a property, named
                        // from the method count rather than the name argument: two existing
                        // methods give "Method03".
                        var m2 = new CModel.VDynamicMethod(CModel.BGroup.B, cv);
                        m2.Category = category;
                        m2.Name = string.Format("Method{0:00}", cv._CustomMethods.Count + 1);
                        m = m2;
                        cv._CustomMethods.Add(m2);
                        return true;
                    }
                }
                finally
                {
                    // For properties m is set here, after the return value is chosen, so callers
                    // receive the new VProperty.
                    if (first != null)
                        m = first;
                }

                return false;
            }
            /// <summary>
            /// Creates the output side: a non-input property in group b appended at the end,
            /// keeping outputs in their inputs' order, or a VDynamicEvent for the Method template.
            /// </summary>
            internal bool AddOutput(ClusterValue cv, string name, string category, out CModel.IMember m)
            {
                m = null;
                CModel.VProperty first = null;
                // Example: "ArgsIn" becomes "ArgsInOut".
                category += "Out";
                try
                {
                    if (addType == typeof(float))
                    {
                        CModel.VSingle prop;
                        cv.Properties.Add(new CModel.VDynamicPropertyDescriptor(name, category, false, first = prop = new CModel.VSingle(CModel.BGroup.b, cv, 0), typeof(float)));
                        OSCOut.FixupSorting(cv.Properties);
                        return true;
                    }

                    if (addType == typeof(int))
                    {
                        CModel.VInt32 prop;
                        cv.Properties.Add(new CModel.VDynamicPropertyDescriptor(name, category, false, first = prop = new CModel.VInt32(CModel.BGroup.b, cv, 0), typeof(int)));
                        OSCOut.FixupSorting(cv.Properties);
                        return true;
                    }

                    if (addType == typeof(bool))
                    {
                        CModel.VBoolean prop;
                        cv.Properties.Add(new CModel.VDynamicPropertyDescriptor(name, category, false, first = prop = new CModel.VBoolean(CModel.BGroup.b, cv, false), typeof(bool)));
                        OSCOut.FixupSorting(cv.Properties);
                        return true;
                    }
                    if (addType == typeof(string))
                    {
                        CModel.VString prop;
                        cv.Properties.Add(new CModel.VDynamicPropertyDescriptor(name, category, false, first = prop = new CModel.VString(CModel.BGroup.b, cv, null), typeof(string)) { Tag = 0 });
                        OSCOut.FixupSorting(cv.Properties);
                        return true;
                    }

                    if (addType == typeof(CModel.VDynamicMethod))
                    {
                        var m2 = new CModel.VDynamicEvent(CModel.BGroup.b, cv);
                        m2.Category = category;
                        // Numbered from the count before adding, like its method, so Method03
                        // pairs with Event03 while the lists are in step.
                        m2.Name = string.Format("Event{0:00}", cv._CustomEvents.Count + 1);
                        cv._CustomEvents.Add(m2);
                        m = m2;
                        return true;
                    }
                }
                finally
                {
                    if (first != null)
                        m = first;
                }

                return false;
            }

            /// <summary>
            /// Removes and disposes both halves of a pair item; returns false for templates and for
            /// methods no longer in the list.
            /// </summary>
            public bool Delete(ClusterValue cv)
            {
                if (delObject is CModel.VProperty vProp)
                {
                    //Remove DyProp & VProp
                    string pName = vProp.PropertyDescriptor.Name;

                    // The input is removed first; the output, which shares its name, is then found
                    // by that name among the remaining properties.
                    CModel.VComponent.SaveRemoveProperty(cv.Properties, vProp.PropertyDescriptor);
                    vProp.Dispose();
                    vProp = null;

                    //Find old VProp with the same name
                    for (int i = 0; i < cv.Properties.Count; ++i)
                    {
                        // The first remaining property with that name is taken as the output half.
                        if (cv.Properties[i].Name.Equals(pName))
                        {
                            vProp = ((CModel.VDynamicPropertyDescriptor)cv.Properties[i]).Property;
                            break;
                        }
                    }

                    //Remove old VProp
                    if (vProp != null)
                    {
                        CModel.VComponent.SaveRemoveProperty(cv.Properties, vProp.PropertyDescriptor);
                        vProp.Dispose();
                    }

                    OSCOut.FixupSorting(cv.Properties);

                    return true;
                }
                else if (delObject is CModel.VDynamicMethod vm)
                {
                    // Method and event at the same index go together, keeping the lists parallel.
                    var ind = cv._CustomMethods.IndexOf(vm);
                    if(ind >= 0)
                    {
                        cv._CustomMethods[ind].Dispose();
                        cv._CustomMethods.RemoveAt(ind);
                        cv._CustomEvents[ind].Dispose();
                        cv._CustomEvents.RemoveAt(ind);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// AddInput creates the input side and AddOutput the output side, both under the same name;
        /// returns true if either side was created.
        /// </summary>
        bool CModel.ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
        {
            newInput = null;
            newOutput = null;
            if (item is ITEM it)
            {
                // A null name is derived from the template title and made unique within this
                // component.
                if (name == null)
                    name = CModel.CustomModelHelper.GetUniqueMemberName(this, it.ToString());

                bool ret = it.AddInput(this, name, cat, out newInput);
                ret |= it.AddOutput(this, name, cat, out newOutput);
                return ret;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// A non-negative pipe index invalidates group B, which sends the inputs when the cached
        /// flag is true; null or negative values are ignored.
        /// </summary>
        public override void PipeIndexChanged(int? newPipeIndex)
        {
            if (newPipeIndex.HasValue && newPipeIndex.Value >= 0)
                Invalidate(Kernel.CModel.BGroup.B);
        }

        #region --- Sort & Expand ---
        /// <summary>
        /// Returned by GetSortedCats; it names only the "Message" category, which holds Send and
        /// SendOnChange.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new string[] { "Message" };

        public string[] GetSortedCats() => SORTED;
        /// <summary>
        /// No category is collapsed by default.
        /// </summary>
        public string[] GetDefaultCollapsed() => null;
        public bool CanSort => true;
        #endregion
    }
    #endregion

}
