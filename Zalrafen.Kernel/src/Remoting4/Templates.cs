using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Zalrafen.Remoting4.SceneModel;

// Templates of the Remoting4 protocol: the data filled into a template's data model (TemplateData),
// the status of a template host and the record of a take.
namespace Zalrafen.Remoting4.Templates
{
    public enum DataFormat { Xml, Exchange, Binary }

    [Flags]
    public enum DataOptions { None = 0, Optimize = 1, ExcludeDefaults = 2 }

    /// <summary>Values by data item name; a group's values are a nested IDataStorage.</summary>
    public interface IDataStorage
    {
        /// <summary>True if name exists; value gets the plain value, or the nested storage of a group.</summary>
        bool TryGetValue<T>(string name, ref T value);
        void SetValue(string name, object value);
        /// <summary>The entries of this storage and its groups (names joined by '.') that are a T.</summary>
        IEnumerable<KeyValuePair<string, T>> GetValues<T>();
    }

    public interface ITemplateDataValue
    {
        DataItem DataItem { get; }
        /// <summary>The type of the value; ICommand for a trigger.</summary>
        Type ValueType { get; }
        /// <summary>True if the value is itself template data (a nested template's data).</summary>
        bool IsTemplateData { get; }
        object GetValue();
        void SetValue(object value);
    }

    public interface ITemplateDataElement
    {
        /// <summary>The template the data is for; null for data made from a bare data model.</summary>
        Template Template { get; }
        IDataStorage GetDataStorage();
    }

    public class ResolveTemplateEventArgs : EventArgs
    {
        public ResolveTemplateEventArgs(string ns) { Namespace = ns; }
        /// <summary>What the data names as its template (the root's Namespace attribute).</summary>
        public string Namespace { get; }
        /// <summary>Set by the handler: the template, or only its data model.</summary>
        public Template Template { get; set; }
        public DataModel DataModel { get; set; }
    }

    public delegate void ResolveTemplateEventHandler(object sender, ResolveTemplateEventArgs e);

    /// <summary>
    /// The value of one data item. A trigger's value is whether it can execute, and the value
    /// itself is the trigger's command: executing it hands the trigger to the owning data.
    /// </summary>
    public class TemplateDataValue : ITemplateDataValue, System.Windows.Input.ICommand
    {
        object value;
        internal TemplateData Owner;

        public TemplateDataValue(DataItem item)
        {
            DataItem = item;
            var p = item as Property;
            if (p != null && p.Default != null) value = ConvertFromString(p, p.Default);
            if (item is Trigger) value = true;
        }

        public DataItem DataItem { get; }
        public Type ValueType => DataItem is Trigger ? typeof(System.Windows.Input.ICommand) : ((DataItem as Property)?.PropertyType ?? typeof(object));
        public bool IsTemplateData => value is TemplateData;
        public object GetValue() => value;
        public void SetValue(object value)
        {
            var changed = !Equals(this.value, value);
            this.value = value;
            if (changed)
            {
                if (DataItem is Trigger) CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                else Owner?.RaiseDataPropertyChanged(this);
            }
        }

        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => value is bool && (bool)value;
        public void Execute(object parameter) => Owner?.RaiseDataTriggerExecute(this, parameter);

        internal static object ConvertFromString(Property p, string s)
        {
            var t = p.PropertyType ?? typeof(string);
            if (t == typeof(string) || t == typeof(object)) return s;
            return TypeDescriptor.GetConverter(t).ConvertFromInvariantString(s);
        }

        internal static string ConvertToString(object v)
        {
            if (v == null) return null;
            if (v is string) return (string)v;
            return TypeDescriptor.GetConverter(v.GetType()).ConvertToInvariantString(v);
        }
    }

    public class DataStorage : IDataStorage
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();
        readonly List<string> order = new List<string>();

        public DataStorage(IEnumerable<DataItem> items)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                if (item?.Name == null || entries.ContainsKey(item.Name)) continue;
                var g = item as Group;
                entries[item.Name] = g != null ? (object)new DataStorage(g.Items) : new TemplateDataValue(item);
                itemsByName[item.Name] = item;
                order.Add(item.Name);
            }
        }

        readonly Dictionary<string, DataItem> itemsByName = new Dictionary<string, DataItem>();

        internal object GetEntry(string name) { object e; entries.TryGetValue(name, out e); return e; }
        internal DataItem GetItem(string name) { DataItem i; itemsByName.TryGetValue(name, out i); return i; }
        internal IEnumerable<KeyValuePair<string, object>> Entries => order.Select(n => new KeyValuePair<string, object>(n, entries[n]));

        public bool TryGetValue<T>(string name, ref T value)
        {
            object e;
            if (name == null || !entries.TryGetValue(name, out e)) return false;
            object v = e is ITemplateDataValue ? ((ITemplateDataValue)e).GetValue() : e;
            if (v is T || v == null && default(T) == null) { value = (T)v; return true; }
            return false;
        }

        public void SetValue(string name, object value)
        {
            var v = GetEntry(name) as ITemplateDataValue;
            if (v == null) throw new KeyNotFoundException(name);
            v.SetValue(value);
        }

        public IEnumerable<KeyValuePair<string, T>> GetValues<T>()
        {
            foreach (var kv in Entries)
            {
                if (kv.Value is T) yield return new KeyValuePair<string, T>(kv.Key, (T)kv.Value);
                var sub = kv.Value as DataStorage;
                if (sub != null)
                    foreach (var s in sub.GetValues<T>()) yield return new KeyValuePair<string, T>(kv.Key + "." + s.Key, s.Value);
            }
        }
    }

    /// <summary>
    /// The values for one data model. Text form: &lt;TemplateData Namespace="…"&gt; with a &lt;Value
    /// Name="…"&gt; element per property (invariant text) and a &lt;Group Name="…"&gt; per group;
    /// Binary is the same document, UTF-8, in base64.
    /// </summary>
    public class TemplateData : ITemplateDataElement
    {
        readonly DataStorage storage;

        public TemplateData() : this(null, null) { }
        public TemplateData(DataModel dataModel) : this(dataModel, null) { }
        public TemplateData(Template template) : this(template?.DataModel, template) { }

        TemplateData(DataModel dataModel, Template template)
        {
            DataModel = dataModel ?? new DataModel();
            Template = template;
            storage = new DataStorage(DataModel.Items);
            foreach (var kv in storage.GetValues<TemplateDataValue>()) kv.Value.Owner = this;
        }

        /// <summary>A copy of other's data, with or without its values.</summary>
        protected TemplateData(TemplateData other, bool withSubObjects, bool copyValues)
            : this(other.DataModel, other.Template)
        {
            if (copyValues) Copy(other.storage, storage);
        }

        /// <summary>Called when a trigger of the data is executed.</summary>
        protected virtual void OnDataTriggerExecute(ITemplateDataValue trigger, object parameter) { }
        /// <summary>Called when a value of the data changes.</summary>
        protected virtual void OnDataPropertyChanged(ITemplateDataValue dataValue) { }

        internal void RaiseDataTriggerExecute(ITemplateDataValue trigger, object parameter) => OnDataTriggerExecute(trigger, parameter);
        internal void RaiseDataPropertyChanged(ITemplateDataValue dataValue) => OnDataPropertyChanged(dataValue);

        /// <summary>
        /// The value at a dotted path ("Group.Item"); for a group, a value that reads as the text
        /// of all the group's values. Null if there is no such item.
        /// </summary>
        public ITemplateDataValue this[string path]
        {
            get
            {
                object e = storage;
                DataItem item = null;
                foreach (var part in (path ?? "").Split('.'))
                {
                    var st = e as DataStorage;
                    if (st == null) return null;
                    e = st.GetEntry(part);
                    if (e == null) return null;
                    item = st.GetItem(part);
                }
                return e as ITemplateDataValue ?? new GroupValue(item, (DataStorage)e);
            }
        }

        /// <summary>A group seen as one value: the text of its values, for comparing.</summary>
        sealed class GroupValue : ITemplateDataValue
        {
            readonly DataStorage storage;
            public GroupValue(DataItem item, DataStorage storage) { DataItem = item; this.storage = storage; }
            public DataItem DataItem { get; }
            public Type ValueType => typeof(string);
            public bool IsTemplateData => false;
            public object GetValue()
            {
                var root = new XElement("Group");
                Write(root, storage, DataOptions.None);
                return root.ToString(SaveOptions.DisableFormatting);
            }
            public void SetValue(object value) { throw new NotSupportedException("A group has no value of its own"); }
        }

        public DataModel DataModel { get; }
        public Template Template { get; }
        public string Namespace => Template?.AbsoluteUri?.AbsoluteUri ?? Template?.ID;

        public ITemplateDataElement this[int index]
        {
            get { if (index != 0) throw new ArgumentOutOfRangeException(nameof(index)); return this; }
        }

        public IDataStorage GetDataStorage() => storage;

        public TemplateData Clone() => Clone(true);

        public virtual TemplateData Clone(bool withSubObjects) => new TemplateData(this, withSubObjects, true);

        static void Copy(DataStorage from, DataStorage to)
        {
            foreach (var kv in from.Entries)
            {
                var v = kv.Value as ITemplateDataValue;
                if (v != null) ((ITemplateDataValue)to.GetEntry(kv.Key)).SetValue(v.GetValue());
                else Copy((DataStorage)kv.Value, (DataStorage)to.GetEntry(kv.Key));
            }
        }

        public override string ToString() => ToString(DataFormat.Xml);

        public string ToString(DataFormat format, DataOptions options = DataOptions.None)
        {
            var root = new XElement("TemplateData");
            if (Namespace != null) root.SetAttributeValue("Namespace", Namespace);
            Write(root, storage, options);
            var xml = root.ToString(format == DataFormat.Xml ? SaveOptions.None : SaveOptions.DisableFormatting);
            return format == DataFormat.Binary ? Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) : xml;
        }

        static void Write(XElement parent, DataStorage s, DataOptions options)
        {
            foreach (var kv in s.Entries)
            {
                var v = kv.Value as ITemplateDataValue;
                if (v == null)
                {
                    var g = new XElement("Group", new XAttribute("Name", kv.Key));
                    Write(g, (DataStorage)kv.Value, options);
                    if (g.HasElements || (options & DataOptions.Optimize) == 0) parent.Add(g);
                    continue;
                }
                if (v.DataItem is Trigger) continue;
                var text = TemplateDataValue.ConvertToString(v.GetValue());
                if ((options & DataOptions.ExcludeDefaults) != 0 && text == (v.DataItem as Property)?.Default) continue;
                var e = new XElement("Value", new XAttribute("Name", kv.Key));
                if (text == null) e.SetAttributeValue("Null", "true"); else e.Value = text;
                parent.Add(e);
            }
        }

        public static TemplateData Deserialize(TextReader reader, bool ignoreUnknown, ResolveTemplateEventHandler resolve)
            => Deserialize<TemplateData>(reader, ignoreUnknown, resolve);

        /// <summary>Reads what ToString wrote (any format); resolve supplies the template or data model the values belong to.</summary>
        public static T Deserialize<T>(TextReader reader, bool ignoreUnknown, ResolveTemplateEventHandler resolve) where T : TemplateData
        {
            var text = reader.ReadToEnd().Trim();
            if (!text.StartsWith("<")) text = Encoding.UTF8.GetString(Convert.FromBase64String(text));
            var root = XElement.Parse(text);
            var e = new ResolveTemplateEventArgs((string)root.Attribute("Namespace"));
            resolve?.Invoke(null, e);
            if (e.Template == null && e.DataModel == null) throw new InvalidDataException("Template not found: " + e.Namespace);
            var td = e.Template != null ? new TemplateData(e.Template) : new TemplateData(e.DataModel);
            Read(root, td.storage, ignoreUnknown);
            return (T)td;
        }

        static void Read(XElement parent, DataStorage s, bool ignoreUnknown)
        {
            foreach (var e in parent.Elements())
            {
                var name = (string)e.Attribute("Name");
                var entry = s.GetEntry(name);
                if (entry == null)
                {
                    if (ignoreUnknown) continue;
                    throw new InvalidDataException("Unknown data item: " + name);
                }
                var v = entry as ITemplateDataValue;
                if (v == null) { Read(e, (DataStorage)entry, ignoreUnknown); continue; }
                var p = v.DataItem as Property;
                v.SetValue((string)e.Attribute("Null") == "true" ? null : p != null ? TemplateDataValue.ConvertFromString(p, e.Value) : e.Value);
            }
        }
    }

    public class Template
    {
        /// <summary>Base of every template uri.</summary>
        public static readonly Uri TEMPLATE_BASE = new Uri("template://templates/");

        public string ID { get; set; }
        /// <summary>Uri of the template below TEMPLATE_BASE; names the template in its data.</summary>
        public Uri AbsoluteUri { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public int[] ChannelIds { get; set; }
        public string Description { get; set; }
        public ReadOnlyCollection<string> Keywords { get; set; }
        public DataModel DataModel { get; set; }
        public TemplateHost Host { get; set; }
        public object Tag { get; set; }

        /// <summary>Keywords as comma separated values; a keyword holding ',' or '"' is quoted, '"' doubled.</summary>
        public static string KeywordsToCSV(ReadOnlyCollection<string> keywords)
        {
            return string.Join(",", keywords.Select(k => k.IndexOfAny(new[] { ',', '"' }) >= 0 ? "\"" + k.Replace("\"", "\"\"") + "\"" : k));
        }
    }

    /// <summary>A node of the template tree: its templates, its named data models and its sub-hosts.</summary>
    public class TemplateHost
    {
        readonly Dictionary<string, DataModel> dataModels = new Dictionary<string, DataModel>();

        public TemplateHost(string fullpath) { Fullpath = fullpath; Templates.Owner = this; }

        /// <summary>Path of the host from the root, ending in '/'.</summary>
        public string Fullpath { get; }
        public Uri AbsoluteUri { get; set; }
        public HostCollection Hosts { get; } = new HostCollection();
        public TemplateCollection Templates { get; } = new TemplateCollection();
        public HostStatus Status { get; set; }

        public IEnumerable<string> DataModelNames => dataModels.Keys;
        public DataModel GetDataModel(string name) { DataModel dm; dataModels.TryGetValue(name, out dm); return dm; }
        public void SetDataModel(string name, DataModel dataModel) => dataModels[name] = dataModel;
    }

    /// <summary>One step of a take: what it did and how long it plays, in seconds.</summary>
    public struct TakeDetails
    {
        public TakeDetails(string message, float duration, bool isError = false) { Message = message; Duration = duration; IsError = isError; }
        public string Message { get; }
        public float Duration { get; }
        public bool IsError { get; }
    }

    /// <summary>The record of one take (cue, take or release of templates): its steps and errors.</summary>
    public class TakeInfo
    {
        readonly List<TakeDetails> steps = new List<TakeDetails>();

        public TakeInfo() : this(Guid.NewGuid()) { }
        public TakeInfo(Guid id) { ID = id; }

        public Guid ID { get; }
        /// <summary>Free for the caller, e.g. who waits for the take to finish.</summary>
        public object Tag { get; set; }
        public int Count { get { lock (steps) return steps.Count; } }
        public TakeDetails this[int index] { get { lock (steps) return steps[index]; } }

        public void Add(TakeDetails step) { lock (steps) steps.Add(step); }

        public bool HasErrors { get { lock (steps) return steps.Any(s => s.IsError); } }
        public string AllErrors { get { lock (steps) return string.Join(Environment.NewLine, steps.Where(s => s.IsError).Select(s => s.Message)); } }
    }

    /// <summary>Kind of host status: no state known, resting on a state, or moving along a connection.</summary>
    public enum HostStatusKind { Unknown, State, Transition }

    [Serializable]
    public struct HostStatus : IEquatable<HostStatus>
    {
        HostStatus(HostStatusKind kind, int state, int transition, State.StateType stateType)
        {
            Kind = kind; State = state; Transition = transition; StateType = stateType;
        }

        public static readonly HostStatus UNKNOWN = new HostStatus(HostStatusKind.Unknown, 0, 0, SceneModel.State.StateType.Unknown);
        public static HostStatus STATE(int state, State.StateType type) => new HostStatus(HostStatusKind.State, state, 0, type);
        /// <summary>connection is signed: negative when played backward; state is where it ends.</summary>
        public static HostStatus TRANSITION(int connection, int state, State.StateType type) => new HostStatus(HostStatusKind.Transition, state, connection, type);

        public HostStatusKind Kind { get; }
        public bool IsState => Kind == HostStatusKind.State;
        public bool IsTransition => Kind == HostStatusKind.Transition;
        public int State { get; }
        /// <summary>The signed connection of a transition; 0 otherwise.</summary>
        public int Transition { get; }
        public State.StateType StateType { get; }

        public bool Equals(HostStatus o) => Kind == o.Kind && State == o.State && Transition == o.Transition && StateType == o.StateType;
        public override bool Equals(object obj) => obj is HostStatus && Equals((HostStatus)obj);
        public override int GetHashCode() => ((int)Kind * 397 ^ State) * 397 ^ Transition;
        public override string ToString() => IsState ? "STATE " + State : IsTransition ? "TRANSITION " + Transition + " " + State : "UNKNOWN";
    }

    /// <summary>Finds the way between states of an animation model along its routable connections.</summary>
    public class Routing
    {
        readonly AnimationModel model;

        public Routing(AnimationModel model) { this.model = model; }

        /// <summary>
        /// Connection ids of a shortest way from one state to another (negative: played backward),
        /// empty if from == to, null if there is none.
        /// </summary>
        public List<int> CalculateShortestRoute(int from, int to)
        {
            var prev = new Dictionary<int, KeyValuePair<int, int>>(); // state -> (previous state, signed connection)
            var queue = new Queue<int>();
            queue.Enqueue(from);
            prev[from] = new KeyValuePair<int, int>(from, 0);
            while (queue.Count > 0 && !prev.ContainsKey(to))
            {
                int s = queue.Dequeue();
                foreach (var c in model.Connections)
                {
                    if (c.From == s && c.RoutingDirection.HasFlag(Connection.Direction.Forward) && !prev.ContainsKey(c.To))
                    { prev[c.To] = new KeyValuePair<int, int>(s, c.ID); queue.Enqueue(c.To); }
                    if (c.To == s && c.RoutingDirection.HasFlag(Connection.Direction.Backward) && !prev.ContainsKey(c.From))
                    { prev[c.From] = new KeyValuePair<int, int>(s, -c.ID); queue.Enqueue(c.From); }
                }
            }
            if (!prev.ContainsKey(to)) return null;
            var route = new List<int>();
            for (int s = to; s != from; s = prev[s].Key) route.Insert(0, prev[s].Value);
            return route;
        }
    }
}
