/*
 * Exposes a JSON value as a node whose output properties are generated from the shape of the data:
 * a root object, a list of objects, a list of plain values, or a single value. ValidateComponent2
 * takes the Json input when group A is requested and copies values into the dynamic outputs
 * through TransferData, picking the list element given by Index. AutoUpdateOutputs inspects the
 * data and creates, retypes or deletes those outputs through CMItem, either directly or as a dry
 * run that only collects messages for the user to confirm. The dynamic outputs are cached in
 * dataProperties, which OnDataPropertiesChanged must rebuild after every change to Properties.
 */
using fastJSON;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Nodes.Data
{
    /// <summary>
    /// Each dynamic output is a VDynamicPropertyDescriptor in Properties. Its Tag is 1 for the
    /// single "Value" output, which is fed a whole list element or the root value. It is 0 for
    /// outputs fed from the same-named key of a JSON object.
    /// </summary>
    [MetaData()]
    public class JsonParser : Zalrafen.Kernel.CModel.VComponent, ICustomModel3, ICustomModel, ICustomVerbs, IDynamicIcon, IManagedCategories
    {
        /// <summary>
        /// Reports A and B as input groups; these are the groups the Json and Index inputs are
        /// given in the constructor and again after deserialization.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.B;
            }
        }

        // Inputs
        protected VTypedObject<JsonObject> _Json;
        /// <summary>
        /// Selects which list element TransferData reads when the root JSON is a list; out-of-range
        /// values are clamped there rather than rejected.
        /// </summary>
        private VInt32 _Index;

        // Outputs
        protected VInt32 _Count; // number of items in JSON

        /// <summary>
        /// Maps each dynamic output's name to its VProperty as a cached view of Properties. Any
        /// code that adds, removes or renames a dynamic descriptor has to call
        /// OnDataPropertiesChanged, or lookups in Ensure and TransferData go stale.
        /// </summary>
        private Dictionary<string, VProperty> dataProperties;
        /// <summary>
        /// Last value taken from Json by ParseInput, null until the first parse; TransferData,
        /// Count, the icon and the tooltip all read this instead of Json.
        /// </summary>
        private JsonObject parsedJson;

        /// <summary>
        /// The closing OnDataPropertiesChanged call is what creates dataProperties; without it the
        /// first TransferData would iterate a null dictionary.
        /// </summary>
        public JsonParser(VSite site, string name) : base(site, name)
        {
            // Json gets groups A and B and Index only B; in ValidateComponent2, A leads to a
            // reparse and a Count update, while B leads to a transfer into the outputs.
            _Json = new VTypedObject<JsonObject>(BGroup.A | BGroup.B, this, null);
            _Index = new VInt32(BGroup.B, this, 0);
            _Count = new VInt32(BGroup.a, this, 0);

            OnDataPropertiesChanged();
        }

        #region Inputs

        /// <summary>
        /// The setter only stores the value through SetValue; reading it into parsedJson waits for
        /// the next validation with group A.
        /// </summary>
        [VBindable]
        [VCategory("Json")]
        [DefaultValue("")]
        [TextEditor(VTextType.PlainMultiLine, false)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        [Zalrafen.Kernel.CModel.Sort(10, 0)]
        public JsonObject Json
        {
            get { return _Json.Value; }
            set { _Json.SetValue(value); }
        }

        /// <summary>
        /// No range check here; TransferData clamps the value against the current list length each
        /// time it runs.
        /// </summary>
        [VBindable()]
        [Category("Json")]
        [DefaultValue(0)]
        [Sort(15, 0)]
        public int Index
        {
            get { return _Index.Value; }
            set { _Index.SetValue(value); }
        }

        #endregion Inputs

        #region Outputs

        /// <summary>
        /// Read-only output set in ValidateComponent2 from the element count of the parsed data, or
        /// 0 when nothing has been parsed.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Json")]
        public int Count { get { return _Count.Value; } }

        #endregion Outputs

        #region Serialization

        /// <summary>
        /// Version 1 layout: the three fixed members, then one SerialisationTag per dynamic output,
        /// then a null marker. Deserialize reads in the same order and stops at that null, so the
        /// marker must stay last and the fixed members must keep their order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Json);
            serializer.Write(_Index);
            serializer.Write(_Count);

            // Only VDynamicPropertyDescriptor entries are written in this loop; other descriptors
            // in Properties are skipped.
            foreach (PropertyDescriptor p in Properties)
            {
                var pd = p as VDynamicPropertyDescriptor;
                if (pd != null)
                    serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(pd));
            }
            serializer.WriteNull();
        }

        /// <summary>
        /// Reads the layout Serialize writes. The dynamic outputs are not recreated here; their
        /// tags are kept as late data under "props" and turned into descriptors in
        /// OnDeserialization.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Json = (VTypedObject<JsonObject>)deserializer.ReadObject();
            _Index = (VInt32)deserializer.ReadObject();
            _Count = (VInt32)deserializer.ReadObject();

            List<VDynamicPropertyDescriptor.SerialisationTag> props = new List<VDynamicPropertyDescriptor.SerialisationTag>();

            // Loops until the null written by Serialize; a stream with no dynamic outputs yields
            // an empty list.
            while (true)
            {
                VDynamicPropertyDescriptor.SerialisationTag tag = (VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject();
                if (tag == null)
                    break;
                props.Add(tag);
            }

            deserializer.AddLateData(this, "props", props);
        }

        /// <summary>
        /// Recreates each stored output in group b, the group CMItem.Add also uses, then reapplies
        /// the groups of the Json and Index inputs. Finally it rebuilds dataProperties, which also
        /// invalidates A and B so the outputs get refilled.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            List<VDynamicPropertyDescriptor.SerialisationTag> props;

            // If no late data exists under this key, no dynamic outputs are added, but the inputs
            // still get their groups and the cache is still rebuilt.
            if (((IDeserializer)sender).TryGetLateData(this, "props", out props))
            {
                foreach (var tag in props)
                {
                    var vpdp = tag.Create();

                    vpdp.VProperty.SetBGroup(BGroup.b);
                    Properties.Add(vpdp);
                }
            }

            _Json.SetBGroup(BGroup.A | BGroup.B);
            _Index.SetBGroup(BGroup.B);

            OnDataPropertiesChanged();
        }

        #endregion Serialization

        /// <summary>
        /// Rebuilds the name lookup from scratch instead of patching it, so renames and deletions
        /// never leave old keys behind; if two dynamic outputs share a name, the later one in
        /// Properties wins.
        /// </summary>
        private void OnDataPropertiesChanged()
        {
            if (dataProperties == null)
                dataProperties = new Dictionary<string, VProperty>();

            dataProperties.Clear();

            foreach (PropertyDescriptor p in Properties)
            {
                var pd = p as VDynamicPropertyDescriptor;
                if (pd != null)
                    dataProperties[pd.Name] = pd.VProperty;
            }

            // Invalidating A as well as B means the next validation also re-reads the input and
            // recomputes Count, not only the transfer.
            Invalidate(BGroup.A | BGroup.B); // force the index to be reapplied
        }

        /// <summary>
        /// Raised by the parameterless AutoUpdateOutputs and consumed, then cleared, by the next
        /// ValidateComponent2.
        /// </summary>
        private bool _AutoUpdateOutputs;

        /// <summary>
        /// Returns the requested groups plus a when Count changed, and plus b whenever B was
        /// requested, since TransferData always reports true.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Ok, we need to parse our inputs now to tell if any properties etc need a change
            if (_AutoUpdateOutputs)
            {
                // Cleared before scheduling so a later validation does not queue the update twice;
                // the update then runs after the next render, and any exception it throws is
                // logged instead of escaping the callback.
                _AutoUpdateOutputs = false;
                renderer.AddCallbackAfterNextRender(() =>
                {
                    try { AutoUpdateOutputs(null); }
                    catch (Exception e) { VLog.Error(this, SR.E20206, e, VPopup.DesignOnly); }
                });
            }
            if (groups.HasFlag(BGroup.A))
            {
                ParseInput();

                // A true result from SetValue is taken as a change, and only then is a added to
                // the returned groups; a null parse yields a Count of 0.
                if (_Count.SetValue(parsedJson == null ? 0 : parsedJson.ElementCount))
                    groups |= BGroup.a;
            }

            if (groups.HasFlag(BGroup.B))
                if (TransferData(_Index.Value))
                    groups |= BGroup.b;

            return groups;
        }

        /// <summary>
        /// Only takes the current Json value; no text parsing happens here. ParsingError, read by
        /// the icon and the tooltip, comes from the JsonObject itself.
        /// </summary>
        private void ParseInput()
        {
            parsedJson = Json;
        }

        /// <summary>
        /// Defers the update: it only raises the flag that ValidateComponent2 turns into an
        /// after-render call of AutoUpdateOutputs(null).
        /// </summary>
        public void AutoUpdateOutputs()
        {
            _AutoUpdateOutputs = true;
        }

        /// <summary>
        /// With a null list the outputs are changed at once. With a list the method is a dry run
        /// that appends one message per intended change and leaves Properties untouched. InvokeVerb
        /// runs the dry run first and repeats with null once the user agrees.
        /// </summary>
        public void AutoUpdateOutputs(List<string> preprocessMessages)
        {
            ParseInput();

            // Create a shallow copy to remove old values that are not used anymore
            var obsoleteData = new Dictionary<string, VProperty>(dataProperties);

            // The root shape picks the template. A JSON object is used as is. For a non-empty list
            // whose items are all objects, the first item's keys stand for every item, so keys
            // found only in later items get no output.
            var jsonDictionary = parsedJson?.AsDictionary();
            IList<object> jsonList = null;
            // An empty list still assigns jsonList but fails the count test, and the list branch
            // then adds nothing, so every existing output ends up reported or removed as obsolete.
            if (jsonDictionary == null && (jsonList = parsedJson?.AsList())?.Count > 0)
            {
                // See if first item of list is a dictionary
                if (jsonList.All(o => o is IDictionary<string, object>))
                {
                    jsonDictionary = (IDictionary<string, object>)jsonList[0];
                }
            }
            if (jsonDictionary != null)
            {
                // Convert a dictionary with key/values
                foreach (var kvp in jsonDictionary)
                {
                    var key = kvp.Key;
                    var someValue = kvp.Value;

                    // A key keeps its output only when one of the cases below matches, and a
                    // matched key is taken out of obsoleteData; a null value counts as a string,
                    // so it yields a String output.
                    if (someValue == null || someValue is string)
                    {
                        CM_String.Ensure(this, key, dataProperties, preprocessMessages);
                        obsoleteData.Remove(key);
                    }
                    else if (someValue is double)
                    {
                        CM_Number.Ensure(this, key, dataProperties, preprocessMessages);
                        obsoleteData.Remove(key);
                    }
                    else if (someValue is long)
                    {
                        // Only a long value selects Integer; a double value selects Number even
                        // when it has no fractional part.
                        CM_Integer.Ensure(this, key, dataProperties, preprocessMessages);
                        obsoleteData.Remove(key);
                    }
                    else if (someValue is bool)
                    {
                        CM_Boolean.Ensure(this, key, dataProperties, preprocessMessages);
                        obsoleteData.Remove(key);
                    }
                    else if (kvp.Value is IDictionary<string, object>)
                    {
                        CM_Object.Ensure(this, key, dataProperties, preprocessMessages);
                        obsoleteData.Remove(key);
                    }
                    else if (someValue is IList<object>)
                    {
                        // List
                        var l = (IList<object>)someValue;
                        // An empty list gives no element type to infer, so any existing output for
                        // that key is left as it is, and a dry run adds a message naming the key.
                        if (l.Count == 0)
                        {
                            preprocessMessages?.Add(string.Format(SR.E20207, key));
                            obsoleteData.Remove(key);
                        }
                        else
                        {
                            someValue = ((IList<object>)someValue)[0];

                            // Order matters: all-long is tested before long-or-double, so a list
                            // of long 1 and long 2 becomes an IntegerArray, while long 1 with
                            // double 2.5 fails that test and becomes a NumberArray. Lists of
                            // objects or of lists become one Object output, and any other mix
                            // falls back to StringArray.
                            if (l.All(o => o is bool))
                            {
                                CM_BooleanArray.Ensure(this, key, dataProperties, preprocessMessages);
                                obsoleteData.Remove(key);
                            }
                            else if (l.All(o => o is long))
                            {
                                CM_IntegerArray.Ensure(this, key, dataProperties, preprocessMessages);
                                obsoleteData.Remove(key);
                            }
                            else if (l.All(o => o is double || o is long))
                            {
                                CM_NumberArray.Ensure(this, key, dataProperties, preprocessMessages);
                                obsoleteData.Remove(key);
                            }
                            else if (l.All(o => o is string || o == null))
                            {
                                CM_StringArray.Ensure(this, key, dataProperties, preprocessMessages);
                                obsoleteData.Remove(key);
                            }
                            else if (l.All(o => o is IDictionary<string, object>))
                            {
                                CM_Object.Ensure(this, key, dataProperties, preprocessMessages);
                                obsoleteData.Remove(key);
                            }
                            else if (l.All(o => o is IList<object>))
                            {
                                CM_Object.Ensure(this, key, dataProperties, preprocessMessages);
                                obsoleteData.Remove(key);
                            }
                            else
                            {
                                CM_StringArray.Ensure(this, key, dataProperties, preprocessMessages);
                                obsoleteData.Remove(key);
                            }
                        }
                    }
                    else
                    {
                        // Values of any other type get no output; the key stays in obsoleteData,
                        // so an existing output of that name is reported or removed below.
                        VLog.Warning(this, string.Format(SR.E20208, key), VPopup.DesignOnly);
                    }
                }
            }
            else if (jsonList != null) // Convert list items directly
            {
                // A list of plain values maps to one output named "Value" with the value flag set,
                // so TransferData fills it with the element at Index instead of looking up a key.
                // The same type order as for nested arrays applies, and a mixed list falls back to
                // String.
                if (jsonList.Count > 0)
                {
                    string key = "Value";

                    if (jsonList.All(o => o is bool))
                    {
                        CM_Boolean.Ensure(this, key, dataProperties, preprocessMessages, true);
                        obsoleteData.Remove(key);
                    }
                    else if (jsonList.All(o => o is long))
                    {
                        CM_Integer.Ensure(this, key, dataProperties, preprocessMessages, true);
                        obsoleteData.Remove(key);
                    }
                    else if (jsonList.All(o => o is double || o is long))
                    {
                        CM_Number.Ensure(this, key, dataProperties, preprocessMessages, true);
                        obsoleteData.Remove(key);
                    }
                    else if (jsonList.All(o => o is string || o == null))
                    {
                        CM_String.Ensure(this, key, dataProperties, preprocessMessages, true);
                        obsoleteData.Remove(key);
                    }
                    else
                    {
                        CM_String.Ensure(this, key, dataProperties, preprocessMessages, true);
                        obsoleteData.Remove(key);
                    }
                }
            }
            else
            {
                // Anything that is neither object nor list is treated as one value. A null
                // parsedJson also lands here with o null, so a null Json input still yields a
                // String output named "Value". A value of any other type creates nothing, leaving
                // all existing outputs obsolete.
                var o = parsedJson?.Data;
                string key = "Value";

                // single value
                if (o is bool)
                {
                    CM_Boolean.Ensure(this, key, dataProperties, preprocessMessages, true);
                    obsoleteData.Remove(key);
                }
                else if (o is long)
                {
                    CM_Integer.Ensure(this, key, dataProperties, preprocessMessages, true);
                    obsoleteData.Remove(key);
                }
                else if (o is double)
                {
                    CM_Number.Ensure(this, key, dataProperties, preprocessMessages, true);
                    obsoleteData.Remove(key);
                }
                else if (o is string || o == null)
                {
                    CM_String.Ensure(this, key, dataProperties, preprocessMessages, true);
                    obsoleteData.Remove(key);
                }
            }

            // Remove obsolete outputs
            foreach (var kvp in obsoleteData)
            {
                // In a dry run each leftover output only yields a message with its name and type
                // name; otherwise it is deleted, which also disposes its VProperty.
                if (preprocessMessages != null)
                    preprocessMessages.Add(string.Format(SR.E20209, kvp.Value.Name, kvp.Value.PropertyDescriptor.PropertyType.Name));
                else
                    CMItem.Delete(this, kvp.Value);
            }

            // Only a real update refills the outputs right away, so new outputs show data without
            // waiting for a validation; open editors are then refreshed when a global bridge is
            // set.
            if (preprocessMessages == null)
                TransferData(_Index.Value);

            if (preprocessMessages == null && Global.GLOBALBRIDGE != null)
                Global.GLOBALBRIDGE.RefreshEditors(this, false);
        }

        /// <summary>
        /// Copies values from parsedJson into every dynamic output. It always returns true, so
        /// ValidateComponent2 adds b whenever B was requested.
        /// </summary>
        private bool TransferData(int index)
        {
            IDictionary<string, object> values = null;

            var rootData = parsedJson?.Data;
            IList<object> jsonList = parsedJson?.AsList();

            // Clamping example: with three items, index 5 becomes 2 and index -4 becomes 0. For an
            // empty list the upper clamp sets index to -1, the range check below fails, and values
            // stays null.
            if (jsonList != null)
            {
                // List with index
                if (index < 0)
                    index = 0;
                else if (index >= jsonList.Count)
                    index = jsonList.Count - 1;

                // An element that is not an object leaves values null, so every keyed output is
                // reset for that index.
                if (index >= 0 && index < jsonList.Count)
                    values = jsonList[index] as IDictionary<string, object>;
            }
            else
            {
                // Root dictionary
                values = parsedJson?.AsDictionary();
            }

            // A value output (Tag 1) takes the element at the clamped index, or the whole root
            // value when no list element is usable. A keyed output takes the same-named entry of
            // values, or null when the key or values is missing, as for a root that is neither
            // object nor list.
            foreach (var kvp in dataProperties)
            {
                bool isValueProperty = ((VDynamicPropertyDescriptor)kvp.Value.PropertyDescriptor).Tag == 1;

                object val = null;
                if (isValueProperty)
                {
                    if (jsonList != null && index >= 0 && index < jsonList.Count)
                        val = jsonList[index];
                    else
                        val = rootData;
                }
                else
                {
                    values?.TryGetValue(kvp.Key, out val);
                }

                // Every value is converted to the output's declared type first, so a missing key
                // resets the output to that type's default instead of keeping the old value. A
                // failing setter is logged, and the loop goes on with the next output.
                val = Convert(val, kvp.Value.PropertyDescriptor.PropertyType);
                try
                {
                    kvp.Value.PropertyDescriptor.SetValue(this, val);
                }
                catch (Exception e)
                {
                    VLog.Error(this, string.Format(SR.E20210, kvp.Key), e, VPopup.Never);
                }
            }
            return true;
        }

        /// <summary>
        /// Arrays are built element by element from a JSON list, and a dictionary or scalar gives
        /// null for an array type. JsonObject outputs wrap an object or a list in a new JsonObject,
        /// and every other type goes to the scalar ChangeType. float[] is handled too, matching the
        /// float types Ensure accepts as convertible.
        /// </summary>
        private object Convert(object value, Type pType)
        {
            if (pType == typeof(string[]))
            {
                // The dictionary test excludes values that implement both interfaces, so a JSON
                // object never becomes an array here.
                if (value is IList<object> && !(value is IDictionary<string, object>))
                    return ((IList<object>)value).Select(obj => ChangeType<string>(obj)).ToArray();
                else
                    return null;
            }
            else if (pType == typeof(float[]))
            {
                if (value is IList<object> && !(value is IDictionary<string, object>))
                    return ((IList<object>)value).Select(obj => ChangeType<float>(obj)).ToArray();
                else
                    return null;
            }
            else if (pType == typeof(double[]))
            {
                if (value is IList<object> && !(value is IDictionary<string, object>))
                    return ((IList<object>)value).Select(obj => ChangeType<double>(obj)).ToArray();
                else
                    return null;
            }
            else if (pType == typeof(int[]))
            {
                if (value is IList<object> && !(value is IDictionary<string, object>))
                    return ((IList<object>)value).Select(obj => ChangeType<int>(obj)).ToArray();
                else
                    return null;
            }
            else if (pType == typeof(bool[]))
            {
                if (value is IList<object> && !(value is IDictionary<string, object>))
                    return ((IList<object>)value).Select(obj => ChangeType<bool>(obj)).ToArray();
                else
                    return null;
            }
            else if (pType == typeof(JsonObject))
            {
                // source data should be an object, too
                if (value is IDictionary<string, object> || value is IList<object>)
                    return new JsonObject(value);
                else
                    return null;
            }
            else
            {
                return ChangeType(value, pType);
            }
        }

        /// <summary>
        /// Covers string, float, double, int and bool. Any other type is logged and the value is
        /// handed back unconverted, leaving the property setter to accept it or fail and be logged
        /// in TransferData.
        /// </summary>
        private object ChangeType(object value, Type pType)
        {
            if (pType == typeof(string))
                return ChangeType<string>(value);
            else if (pType == typeof(float))
                return ChangeType<float>(value);
            else if (pType == typeof(double))
                return ChangeType<double>(value);
            else if (pType == typeof(int))
                return ChangeType<int>(value);
            else if (pType == typeof(bool))
                return ChangeType<bool>(value);

            VLog.Error(this, string.Format(SR.E20211, pType.Name), VPopup.Never);
            return value;
        }

        /// <summary>
        /// Null maps to default(T): strings get null, numbers 0, bools false. A list or object
        /// requested as a string is written back as JSON text with fastJSON. Everything else is
        /// converted with the invariant culture, so number formats do not depend on the user's
        /// locale. Conversion errors are logged and also yield default(T).
        /// </summary>
        private T ChangeType<T>(object value)
        {
            try
            {
                if (value == null)
                    return default(T);

                // only if source data is a list or object
                if (typeof(T) == typeof(string) && (value is IList<object> || value is IDictionary<string, object>))
                    return (T)(object)JSON.Instance.ToJSON(value);
                else
                    return (T)VConvert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                VLog.Error(this, SR.E20212, e, VPopup.Never);
            }
            return default(T);
        }

        #region ICustomModel

        /// <summary>
        /// Shared prototypes, one per output kind. Type is the code that Ensure and Add switch on:
        /// lower case for a single value, upper case for its array form, 'o' for a JSON object.
        /// </summary>
        private static CMItem CM_String = new CMItem() { Title = "String", Type = 's', Icon = "AppIcons.CustomModelEditor.ValueString" };
        private static CMItem CM_StringArray = new CMItem() { Title = "StringArray", Type = 'S', Icon = "AppIcons.CustomModelEditor.ValueStringArray" };
        private static CMItem CM_Number = new CMItem() { Title = "Number", Type = 'n', Icon = "AppIcons.CustomModelEditor.ValueFloat" };
        private static CMItem CM_NumberArray = new CMItem() { Title = "NumberArray", Type = 'N', Icon = "AppIcons.CustomModelEditor.ValueFloatArray" };
        private static CMItem CM_Integer = new CMItem() { Title = "Integer", Type = 'i', Icon = "AppIcons.CustomModelEditor.ValueInteger" };
        private static CMItem CM_IntegerArray = new CMItem() { Title = "IntegerArray", Type = 'I', Icon = "AppIcons.CustomModelEditor.ValueIntegerArray" };
        private static CMItem CM_Boolean = new CMItem() { Title = "Boolean", Type = 'b', Icon = "AppIcons.CustomModelEditor.ValueBoolean" };
        private static CMItem CM_BooleanArray = new CMItem() { Title = "BooleanArray", Type = 'B', Icon = "AppIcons.CustomModelEditor.ValueBooleanArray" };
        private static CMItem CM_Object = new CMItem() { Title = "Object", Type = 'o' };
        /// <summary>
        /// Offered by GetAddItems as the kinds a user can add by hand.
        /// </summary>
        private static CMItem[] addItems = new CMItem[] { CM_String, CM_StringArray, CM_Number, CM_NumberArray, CM_Integer, CM_IntegerArray, CM_Boolean, CM_BooleanArray, CM_Object };

        /// <summary>
        /// Only outputs can be added; the component offers no custom inputs.
        /// </summary>
        public CustomModelTypes CanAdd
        {
            get { return CustomModelTypes.PropertyOutput; }
        }

        /// <summary>
        /// Returns the shared prototypes themselves, so AddItem receives one of them and Add works
        /// from its Type.
        /// </summary>
        public object[] GetAddItems(CustomModelTypes forType)
        {
            if ((forType & CustomModelTypes.PropertyOutput) != 0)
            {
                return addItems;
            }
            else return new object[0];
        }

        /// <summary>
        /// With no name given, a unique name is derived from the item's ToString, which for a
        /// prototype is its Title, such as "Number". Outputs added this way have Tag 0, so they are
        /// filled from a key of that name.
        /// </summary>
        public bool AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
        {
            newInput = null;
            newOutput = null;
            CMItem cmitem = item as CMItem;
            if (cmitem == null)
                return false;

            return cmitem.Add(this, name ?? CustomModelHelper.GetUniqueMemberName(this, item.ToString()), cat, out newInput, out newOutput);
        }

        /// <summary>
        /// Deletion is offered as soon as at least one dynamic output exists.
        /// </summary>
        public CustomModelTypes CanDelete
        {
            get
            {
                foreach (PropertyDescriptor p in Properties)
                {
                    var pd = p as VDynamicPropertyDescriptor;
                    if (pd != null)
                        return CustomModelTypes.PropertyOutput;
                }
                return CustomModelTypes.None;
            }
        }

        /// <summary>
        /// Builds a fresh CMItem around each dynamic output on every call; these wrappers carry no
        /// Type, so they serve for deleting and renaming, not for Add or Ensure.
        /// </summary>
        public object[] GetDeleteItems(CustomModelTypes forType)
        {
            List<object> items = new List<object>();
            if (forType.HasFlag(CustomModelTypes.PropertyOutput))
            {
                foreach (PropertyDescriptor p in Properties)
                {
                    var pd = p as VDynamicPropertyDescriptor;
                    if (pd != null)
                        items.Add(new CMItem() { Property = pd.VProperty });
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// Returns false for anything other than a CMItem, and also for a prototype, whose Property
        /// is null.
        /// </summary>
        public bool DeleteItem(object item)
        {
            CMItem cmitem = item as CMItem;
            if (cmitem == null)
                return false;

            return cmitem.Delete(this);
        }

        public string DefaultCategory
        {
            get { return "Data"; }
        }

        /// <summary>
        /// Plays two roles: a static prototype with Title, Type and Icon but no Property, and a
        /// wrapper around an existing output with Property set.
        /// </summary>
        private class CMItem : ICustomModelItem, ICustomModelItemDetails
        {
            [System.ComponentModel.Localizable(false)]
            public string Title { get; set; }

            public char Type { get; set; }

            public VProperty Property { get; set; }

            #region ICustomModelItem

            public bool CanChangeName
            {
                get { return true; }
            }

            /// <summary>
            /// Renaming writes through to the descriptor and rebuilds dataProperties, so
            /// TransferData looks up the JSON key under the new name; a blank name is ignored.
            /// </summary>
            public string Name
            {
                get { return Property == null ? Title : Property.PropertyDescriptor.Name; }
                set
                {
                    value = value?.Trim();  // otherwise weird errors with strings being merged, events not getting updated, etc
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        ((VDynamicPropertyDescriptor)Property.PropertyDescriptor).SetName(value);
                        (Property.Owner as JsonParser)?.OnDataPropertiesChanged();
                    }
                }
            }

            /// <summary>
            /// Every output is placed in the "Data" category, and assigning a category has no
            /// effect.
            /// </summary>
            public string Category
            {
                get { return "Data"; }
                set { /* Ignore */ }
            }

            public bool CanChangeCategory
            {
                get { return false; }
            }

            public string TypeName
            {
                get { return "TypeName"; }
            }

            public string TooltipText { get; set; }

            [System.ComponentModel.Localizable(false)]
            public string Icon { get; set; }

            #endregion ICustomModelItem

            /// <summary>
            /// Maps the Type code to the .NET type of the output and delegates; an unknown code
            /// returns false and changes nothing.
            /// </summary>
            public bool Ensure(JsonParser jsonParser, string name, Dictionary<string, VProperty> dictionary, List<string> preprocessMessages, bool isValueProperty = false)
            {
                switch (Type)
                {
                    case 's':
                        return Ensure(jsonParser, name, typeof(string), dictionary, preprocessMessages, isValueProperty);
                    case 'S':
                        return Ensure(jsonParser, name, typeof(string[]), dictionary, preprocessMessages, isValueProperty);
                    case 'n':
                        return Ensure(jsonParser, name, typeof(double), dictionary, preprocessMessages, isValueProperty);
                    case 'N':
                        return Ensure(jsonParser, name, typeof(double[]), dictionary, preprocessMessages, isValueProperty);
                    case 'i':
                        return Ensure(jsonParser, name, typeof(int), dictionary, preprocessMessages, isValueProperty);
                    case 'I':
                        return Ensure(jsonParser, name, typeof(int[]), dictionary, preprocessMessages, isValueProperty);
                    case 'b':
                        return Ensure(jsonParser, name, typeof(bool), dictionary, preprocessMessages, isValueProperty);
                    case 'B':
                        return Ensure(jsonParser, name, typeof(bool[]), dictionary, preprocessMessages, isValueProperty);
                    case 'o':
                        return Ensure(jsonParser, name, typeof(JsonObject), dictionary, preprocessMessages, isValueProperty);
                }
                return false;
            }

            /// <summary>
            /// An existing output is kept when name, type and value flag all match. Otherwise a
            /// mismatching output is kept if its type is a convertible numeric match, or else
            /// replaced. In a dry run the delete and add are only described as messages; otherwise
            /// the old output is deleted and a new one added with the requested value flag.
            /// </summary>
            private bool Ensure(JsonParser jsonParser, string name, Type type, Dictionary<string, VProperty> dictionary, List<string> preprocessMessages, bool isValueProperty = false)
            {
                VProperty property;
                // Example: an existing int output "size" meeting a double gives ptype int and type
                // double, a listed pair, so the int output stays and at most a message is added. A
                // string output meeting an int is not listed and gets replaced, as does an output
                // whose only difference is the value flag, since all listed pairs need differing
                // types.
                if (!dictionary.TryGetValue(name, out property) || property.PropertyDescriptor.PropertyType != type
                    || ((VDynamicPropertyDescriptor)property.PropertyDescriptor).Tag != (isValueProperty ? 1 : 0))
                {
                    // delete if existing with different type
                    if (property != null)
                    {
                        Type ptype = property.PropertyDescriptor.PropertyType;

                        // convertible values
                        if ((ptype == typeof(double) && type == typeof(int))
                            || (ptype == typeof(int) && type == typeof(double))
                            || (ptype == typeof(float[]) && type == typeof(double[]))
                            || (ptype == typeof(float) && type == typeof(double))
                            || (ptype == typeof(int[]) && type == typeof(double[]))
                            || ((ptype == typeof(double[]) && type == typeof(int[]))))
                        {
                            preprocessMessages?.Add(string.Format(SR.E20213, name, ptype.Name, type.Name));
                            return true;
                        }
                        else
                        {
                            if (preprocessMessages != null)
                                preprocessMessages.Add(string.Format(SR.E20214, name, ptype.Name));
                            else
                                Delete(jsonParser, property);
                        }
                    }

                    // add new
                    if (preprocessMessages != null)
                    {
                        preprocessMessages.Add(string.Format(SR.E20215, name, type.Name));
                    }
                    else
                    {
                        IMember dummyInput, dummyOutput;
                        Add(jsonParser, name, Category, out dummyInput, out dummyOutput, isValueProperty);
                    }
                }

                return true;
            }

            /// <summary>
            /// Creates the typed holder in group b, registers a descriptor carrying the value flag
            /// in Tag, and rebuilds dataProperties. The finally block copies the holder to
            /// newOutput on every exit, so newOutput is null when Type matches no case and false is
            /// returned; newInput is always null.
            /// </summary>
            public bool Add(JsonParser jsonParser, string name, string cat, out IMember newInput, out IMember newOutput, bool isValueProperty = false)
            {
                VProperty output = null;
                newInput = null;
                try
                {
                    byte valueProperty = isValueProperty ? (byte)1 : (byte)0;

                    switch (Type)
                    {
                        case 's':
                            var outputString = new VString(BGroup.b, jsonParser, "");
                            output = outputString;
                            jsonParser.Properties.Add(new VDynamicPropertyDescriptor(name, cat, false, outputString, typeof(string)) { Tag = valueProperty });
                            jsonParser.OnDataPropertiesChanged();
                            return true;
                        case 'S':
                            var outputStringArray = new VArray<string>(BGroup.b, jsonParser, null);
                            output = outputStringArray;
                            jsonParser.Properties.Add(new VDynamicPropertyDescriptor(name, cat, false, outputStringArray, typeof(string[])) { Tag = valueProperty });
                            jsonParser.OnDataPropertiesChanged();
                            return true;
                        case 'n':
                            var outputDouble = new VDouble(BGroup.b, jsonParser, 0);
                            output = outputDouble;
                            jsonParser.Properties.Add(new VDynamicPropertyDescriptor(name, cat, false, outputDouble, typeof(double)) { Tag = valueProperty });
                            jsonParser.OnDataPropertiesChanged();
                            return true;
                        case 'N':
                            var outputDoubleArray = new VArray<double>(BGroup.b, jsonParser, null);
                            output = outputDoubleArray;
                            jsonParser.Properties.Add(new VDynamicPropertyDescriptor(name, cat, false, outputDoubleArray, typeof(double[])) { Tag = valueProperty });
                            jsonParser.OnDataPropertiesChanged();
                            return true;
                        case 'i':
                            var outputInteger = new VInt32(BGroup.b, jsonParser, 0);
                            output = outputInteger;
                            jsonParser.Properties.Add(new VDynamicPropertyDescriptor(name, cat, false, outputInteger, typeof(int)) { Tag = valueProperty });
                            jsonParser.OnDataPropertiesChanged();
                            return true;
                        case 'I':
                            var outputIntegerArray = new VArray<int>(BGroup.b, jsonParser, null);
                            output = outputIntegerArray;
                            jsonParser.Properties.Add(new VDynamicPropertyDescriptor(name, cat, false, outputIntegerArray, typeof(int[])) { Tag = valueProperty });
                            jsonParser.OnDataPropertiesChanged();
                            return true;
                        case 'b':
                            var outputBool = new VBoolean(BGroup.b, jsonParser, false);
                            output = outputBool;
                            jsonParser.Properties.Add(new VDynamicPropertyDescriptor(name, cat, false, outputBool, typeof(bool)) { Tag = valueProperty });
                            jsonParser.OnDataPropertiesChanged();
                            return true;
                        case 'B':
                            var outputBoolArray = new VArray<bool>(BGroup.b, jsonParser, null);
                            output = outputBoolArray;
                            jsonParser.Properties.Add(new VDynamicPropertyDescriptor(name, cat, false, outputBoolArray, typeof(bool[])) { Tag = valueProperty });
                            jsonParser.OnDataPropertiesChanged();
                            return true;
                        case 'o':
                            var outputObject = new VTypedObject<JsonObject>(BGroup.b, jsonParser, null);
                            output = outputObject;
                            jsonParser.Properties.Add(new VDynamicPropertyDescriptor(name, cat, false, outputObject, typeof(JsonObject)) { Tag = valueProperty });
                            jsonParser.OnDataPropertiesChanged();
                            return true;
                    }
                }
                finally
                {
                    newOutput = output;
                }
                return false;
            }

            /// <summary>
            /// Removes the descriptor, disposes the holder and rebuilds dataProperties, in that
            /// order; a null property returns false without changing anything.
            /// </summary>
            public static bool Delete(JsonParser jsonParser, VProperty property)
            {
                if (property == null)
                    return false;
                VComponent.SaveRemoveProperty(jsonParser.Properties, property.PropertyDescriptor);
                property.Dispose();
                jsonParser.OnDataPropertiesChanged();
                return true;
            }

            public bool Delete(JsonParser jsonParser)
            {
                return Delete(jsonParser, Property);
            }

            /// <summary>
            /// Prototypes report their Title through Name, and wrappers report the output's current
            /// name.
            /// </summary>
            public override string ToString()
            {
                if (Property != null)
                    return Property.Name;
                return Name;
            }
        }

        /// <summary>
        /// Matches by reference against freshly built wrappers, so even for the same member the
        /// returned CMItem is a new object each time.
        /// </summary>
        object ICustomModel3.GetItem(IMember m)
        {
            if (m != null)
                foreach (CMItem i in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All))
                    if (i.Property == m)
                        return i;
            return null;
        }

        #endregion ICustomModel

        #region ICustomVerbs

        /// <summary>
        /// Handles extraction of a JsonObject output: a new JsonParser named after that output is
        /// added to the same parent, with its Json input bound to the output.
        /// </summary>
        private class Extractor : MemberExtraction
        {
            private VDynamicPropertyDescriptor vdpd;

            public Extractor(VDynamicPropertyDescriptor vdpd)
                : base(null)
            {
                this.vdpd = vdpd;
            }

            /// <summary>
            /// Acts only when the extracted members include this extractor's output; otherwise it
            /// returns false and adds nothing.
            /// </summary>
            public override bool Extract(System.Collections.Generic.List<IMember> members)
            {
                foreach (var m in members)
                    if (vdpd.VProperty == m)
                        return ExtractObjectOutput();
                return false;
            }

            /// <summary>
            /// AutoUpdateOutputs(null) runs at once rather than through the deferred flag, so the
            /// new component has its outputs before this returns. The source component's design tag
            /// is cloned for it when that tag supports IDesignTagEx.
            /// </summary>
            public bool ExtractObjectOutput()
            {
                JsonParser jsonOut = new JsonParser(vdpd.VProperty.Owner.Site, vdpd.Name);
                vdpd.VProperty.Owner.Parent.Components.Add(jsonOut);
                jsonOut._Json.BindTo(vdpd.VProperty);

                jsonOut.AutoUpdateOutputs(null);

                ((vdpd.VProperty.Owner.DesignTag as IDesignTagEx))?.CloneFor(jsonOut);
                return true;
            }
        }

        /// <summary>
        /// Index 0 in this array is the update verb handled by InvokeVerb.
        /// </summary>
        private static CustomVerb[] CVS = new CustomVerb[]
        {
            new CustomVerb(SR.Json_verb_update, SR.Json_verb_update_desc)
        };

        CustomVerb[] ICustomVerbs.GetVerbs()
        {
            return CVS;
        }

        object ICustomVerbs.Instance { get { return this; } set { } }

        /// <summary>
        /// The update verb runs a dry run first; only when it produced messages are they shown in a
        /// yes/no box, and answering yes runs the real update. With no messages nothing further
        /// happens, and any index other than 0 does nothing.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        void ICustomVerbs.InvokeVerb(int index)
        {
            switch (index)
            {
                case 0:
                    {
                        var preprocessMessages = new List<string>();
                        AutoUpdateOutputs(preprocessMessages);
                        if (preprocessMessages.Count > 0)
                        {
                            string msg = SR.JSON_Update_Query + "\n\n" + string.Join("\n", preprocessMessages.ToArray());
                            if (MessageBox.Show(Global.GLOBALBRIDGE as IWin32Window, msg, SR.JSON_Update, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                            {
                                AutoUpdateOutputs(null);
                            }
                        }
                        break;
                    }
            }
        }

        int ICustomVerbs.DefaultToolboxVerb
        {
            get { return -1; }
        }

        #endregion ICustomVerbs

        #region ICustomModel3

        /// <summary>
        /// Labels the add command with the data-outputs caption and limits it to outputs.
        /// </summary>
        string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
        {
            addTypes = CustomModelTypes.Outputs;
            return SR.CV_DataOutputs;
        }

        #endregion ICustomModel3

        /// <summary>
        /// Icon variant 1 is chosen when the parsed value reports a non-blank ParsingError; variant
        /// 0 covers every other case, including no parsed value.
        /// </summary>
        Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(GetType(), parsedJson != null && !string.IsNullOrWhiteSpace(parsedJson.ParsingError) ? 1 : 0);
        }

        /// <summary>
        /// Shows the parse error first, then the parsed data's own text, and falls back to the base
        /// tooltip only when nothing has been parsed.
        /// </summary>
        public override string GetToolTip()
        {
            if (parsedJson != null && !string.IsNullOrWhiteSpace(parsedJson.ParsingError))
                return parsedJson.ParsingError;
            else if (parsedJson != null)
                return parsedJson.ToString();
            return base.GetToolTip();
        }

        bool IManagedCategories.CanSort
        {
            get { return true; }
        }

        /// <summary>
        /// Lists the Json category, which holds the inputs and Count, before Data, which holds the
        /// generated outputs.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        string[] IManagedCategories.GetSortedCats()
        {
            return new string[] { "Json", "Data" };
        }

        string[] IManagedCategories.GetDefaultCollapsed()
        {
            return null;
        }

        #region Extraction

        /// <summary>
        /// Only dynamic outputs of type JsonObject get these extraction kinds; every other member,
        /// including the fixed inputs and Count, goes to the base class.
        /// </summary>
        public override MemberExtractionType CanExtract(IMember m)
        {
            var vdpd = (m as VProperty)?.PropertyDescriptor as VDynamicPropertyDescriptor;
            if (vdpd?.PropertyType == typeof(JsonObject))
                return MemberExtractionType.Content | MemberExtractionType.AllMembers;
            return base.CanExtract(m);
        }

        /// <summary>
        /// Returns an Extractor bound to that output's descriptor, which builds a follow-up
        /// JsonParser when run.
        /// </summary>
        public override MemberExtraction Extract(IMember m)
        {
            var vdpd = (m as VProperty)?.PropertyDescriptor as VDynamicPropertyDescriptor;
            if (vdpd?.PropertyType == typeof(JsonObject))
                return new Extractor(vdpd);
            return base.Extract(m);
        }

        #endregion Extraction
    }
}
