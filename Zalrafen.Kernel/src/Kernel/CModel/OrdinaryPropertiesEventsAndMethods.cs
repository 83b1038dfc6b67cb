/*
 * Finds, for each owner type, the fields marked with the ordinary field, property, method or event
 * attributes, and runs their construction, serialization and deserialization. The non-generic
 * OrdinaryMembers takes a runtime object or Type, closes OrdinaryMembers<T> over it, and caches a
 * delegate or static field for each type in concurrent dictionaries. The static constructor of
 * OrdinaryMembers<T> collects the members declared on T and puts the base type's members ahead of
 * them, going up the hierarchy through the non-generic lookups. Serialization writes a marker
 * byte, lets each member write itself, and ends with a null; deserialization reads names until
 * that null. OrdinaryMember is the common base for the member kinds, and OrdinaryField stores a
 * plain field value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using CSM = System.Runtime.CompilerServices.MethodImplAttribute;
using MIO = System.Runtime.CompilerServices.MethodImplOptions;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

#pragma warning disable 1591

namespace Zalrafen.Kernel.CModel
{
    // These classes "own" their members (OrdinaryProperty, OrdinaryMethod, OrdinaryEvent, *).

    static class OrdinaryMembers
    {
        const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Walks from the owner's runtime type up through its base types while each is a
        /// PropertyGroup or VComponent, running that level's _Construct. Each level's Construct
        /// loops over that level's allmembers, which include inherited members.
        /// </summary>
        public static void Construct(object owner, bool deserializing) {
            // A null owner is a no-op here, unlike Serialize and Deserialize, which throw on
            // GetType.
            if (owner == null) return;
            try {
                for (var type = owner.GetType(); typeof(PropertyGroup).IsAssignableFrom(type) || typeof(VComponent).IsAssignableFrom(type); type = type.BaseType) {
                    // The delegate is built by reflection once per type and then reused from
                    // ConstructT; _Construct is private, so StaticFlags must include NonPublic.
                    ConstructT.GetOrAdd(type, t => (Action<object, bool>)typeof(OrdinaryMembers<>).MakeGenericType(t)
                        .GetMethod("_Construct", StaticFlags)
                        .CreateDelegate(typeof(Action<object, bool>)))(owner, deserializing);
                }
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Uses only the runtime type, because that type's allmembers already include every
        /// inherited member.
        /// </summary>
        public static void Serialize(object owner, ISerializer serializer) {
            SerializeT.GetOrAdd(owner.GetType(), t => (Action<object, ISerializer>)typeof(OrdinaryMembers<>).MakeGenericType(t)
                .GetMethod("_Serialize", StaticFlags)
                .CreateDelegate(typeof(Action<object, ISerializer>)))(owner, serializer);
        }

        public static void Deserialize(object owner, IDeserializer deserializer) {
            DeserializeT.GetOrAdd(owner.GetType(), t => (Action<object, IDeserializer>)typeof(OrdinaryMembers<>).MakeGenericType(t)
                .GetMethod("_Deserialize", StaticFlags)
                .CreateDelegate(typeof(Action<object, IDeserializer>)))(owner, deserializer);
        }

        public static void OnDeserialization(object owner, IDeserializer deserializer) {
            OnDeserializationT.GetOrAdd(owner.GetType(), t => (Action<object, IDeserializer>)typeof(OrdinaryMembers<>).MakeGenericType(t)
                .GetMethod("_OnDeserialization", StaticFlags)
                .CreateDelegate(typeof(Action<object, IDeserializer>)))(owner, deserializer);
        }

        /// <summary>
        /// Reading the static field through reflection triggers the closed type's static
        /// constructor, so the list is filled before it is returned.
        /// </summary>
        public static List<OrdinaryMember> GetAllmembers(Type type) {
            return allmembersT.GetOrAdd(type, t => typeof(OrdinaryMembers<>).MakeGenericType(t)
                .GetField("allmembers", StaticFlags)
                .GetValue(null) as List<OrdinaryMember>);
        }

        /// <summary>
        /// Yields one descriptor for each OrdinaryProperty, base-type properties first; the "as"
        /// cast gives null for any descriptor of another type.
        /// </summary>
        public static IEnumerable<PropertyGroup.VGroupPropertyDescriptor> GetPropertyDescriptors(PropertyGroup pg) {
            return GetAllmembers(pg.GetType())
                .Where(m => m is OrdinaryProperty)
                .Cast<OrdinaryProperty>()
                .Select(op => op.GetVProperty(pg).PropertyDescriptor as PropertyGroup.VGroupPropertyDescriptor);
        }

        /// <summary>
        /// membersDict is private on the generic class, so it is only reachable here through the
        /// NonPublic flag.
        /// </summary>
        public static Dictionary<string, OrdinaryMember> GetMembersDict(Type type) {
            return membersDictT.GetOrAdd(type, t => typeof(OrdinaryMembers<>).MakeGenericType(t)
                .GetField("membersDict", StaticFlags)
                .GetValue(null) as Dictionary<string, OrdinaryMember>);
        }

        /// <summary>
        /// Caches keyed by the closed Type, safe for concurrent first use; a factory may run twice
        /// in a race, but only one result is kept.
        /// </summary>
        static ConcurrentDictionary<Type, Action<object, bool>> ConstructT = new ConcurrentDictionary<Type, Action<object, bool>>();
        static ConcurrentDictionary<Type, Action<object, ISerializer>> SerializeT = new ConcurrentDictionary<Type, Action<object, ISerializer>>();
        static ConcurrentDictionary<Type, Action<object, IDeserializer>> DeserializeT = new ConcurrentDictionary<Type, Action<object, IDeserializer>>();
        static ConcurrentDictionary<Type, Action<object, IDeserializer>> OnDeserializationT = new ConcurrentDictionary<Type, Action<object, IDeserializer>>();
        static ConcurrentDictionary<Type, List<OrdinaryMember>> allmembersT = new ConcurrentDictionary<Type, List<OrdinaryMember>>();
        static ConcurrentDictionary<Type, Dictionary<string, OrdinaryMember>> membersDictT = new ConcurrentDictionary<Type, Dictionary<string, OrdinaryMember>>();
    }

    static class OrdinaryMembers<T>
    {
        
        /// <summary>
        /// members holds fields declared on T only; membersDict maps every Name, inherited ones
        /// included, to its member.
        /// </summary>
        static List<OrdinaryMember> members;
        internal static List<OrdinaryMember> allmembers; // Including inherited members
        static Dictionary<string, OrdinaryMember> membersDict;

        /// <summary>
        /// Splits a comma list such as "a, b,," into "a" and "b" and maps each to the member's
        /// current name; a later duplicate overwrites. It returns om so it can be used inline.
        /// </summary>
        static OrdinaryMember AddOldNames(OrdinaryMember om, OrdinaryMemberAttribute omAttr) {
            if (omAttr.OldNames != null)
            foreach (var old in omAttr.OldNames.Split(',').Select(old => old.Trim()).Where(old => old != string.Empty)) oldNames[old] = om.Name;
            return om;
        }

        /// <summary>
        /// Only non-public instance fields declared on T itself are scanned. Attributes are checked
        /// in the order field, property, method, event, and the first one found decides the kind.
        /// </summary>
        static OrdinaryMembers() {
            members = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Select(fld => {
                    var fieldAttr = fld.GetCustomAttributes(typeof(OrdinaryFieldAttribute), false).FirstOrDefault() as OrdinaryFieldAttribute;
                    if (fieldAttr != null)
                        return AddOldNames(OrdinaryField.Create(fld, fieldAttr), fieldAttr);

                    var propAttr = fld.GetCustomAttributes(typeof(OrdinaryPropertyAttribute), false).FirstOrDefault() as OrdinaryPropertyAttribute;
                    if (propAttr != null) {
                        // A property attribute on a field that is not a VProperty is dropped
                        // silently, through the null filter below.
                        if (!typeof(VProperty).IsAssignableFrom(fld.FieldType)) return null;
                        return AddOldNames(OrdinaryProperty.Create(fld, propAttr), propAttr);
                    }

                    var methodAttr = fld.GetCustomAttributes(typeof(OrdinaryMethodAttribute), false).FirstOrDefault() as OrdinaryMethodAttribute;
                    if (methodAttr != null) {
                        if (!typeof(VMethod).IsAssignableFrom(fld.FieldType)) return null;
                        // For a field named Reset this looks for a non-public void OnReset(object,
                        // EventArgs) declared on T; without it the field is skipped.
                        var method = typeof(T).GetMethod("On" + fld.Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(object), typeof(EventArgs) }, null);
                        if (method == null || method.ReturnType != typeof(void)) return null;
                        return AddOldNames(OrdinaryMethod.Create(fld, method, methodAttr), methodAttr);
                    }

                    var eventAttr = fld.GetCustomAttributes(typeof(OrdinaryEventAttribute), false).FirstOrDefault() as OrdinaryEventAttribute;
                    if (eventAttr != null) {
                        if (!typeof(VEvent).IsAssignableFrom(fld.FieldType)) return null;
                        return AddOldNames(OrdinaryEvent.Create(fld, eventAttr), eventAttr);
                    }

                    return null;
                }).Where(op => op != null).ToList();


            // Getting the base type's lists runs the base's static constructor first, so the chain
            // resolves down to object, which has no base.
            if (typeof(T) != typeof(object)) {
                var bt = typeof(T).BaseType;
                var btm = OrdinaryMembers.GetAllmembers(bt);
                var btd = OrdinaryMembers.GetMembersDict(bt);
                // Base members come first, so serialization and construction handle base members
                // before derived ones.
                allmembers = new List<OrdinaryMember>(btm);
                allmembers.AddRange(members);

                membersDict = new Dictionary<string, OrdinaryMember>(btd);
                // Dictionary.Add throws if a name repeats one already present, which surfaces as a
                // TypeInitializationException for this T.
                foreach (var m in members) membersDict.Add(m.Name, m);
            }
            else {
                allmembers = members;
                // ToDictionary also throws on a repeated name.
                membersDict = members.ToDictionary(m => m.Name);
            }
        }

        static void _Construct(object component, bool deserializing) {
            Construct((T)component, deserializing, false);
        }

        /// <summary>
        /// Filled by AddOldNames while the static constructor runs, so it only holds old names of
        /// members declared on T itself.
        /// </summary>
        static Dictionary<string, string> oldNames = new Dictionary<string, string>();
        public static bool TryGetMember(string name, out OrdinaryMember member) {
            return membersDict.TryGetValue(name, out member);
        }

        /// <summary>
        /// Every member is constructed even after one returns false; the result is true when at
        /// least one member returned false.
        /// </summary>
        public static bool Construct(T component, bool deserializing, bool silent = false) {
            bool succ = false;
            foreach (var m in allmembers) if (m.Construct(component, deserializing, silent) == false) succ = true;
            return succ;
        }

        static void _Serialize(object component, ISerializer serializer) {
            Serialize((T)component, serializer);
        }

        public static void Serialize(T component, ISerializer serializer) {
            // The 42 marker byte lets Deserialize recognise this format before reading member
            // names.
            serializer.Write((byte)42);

            foreach (var m in allmembers) m.Serialize(component, serializer);

            // The trailing null is read back as a null name and ends the read loop.
            serializer.WriteNull();
        }

        static void _Deserialize(object component, IDeserializer deserializer) {
            Deserialize((T)component, deserializer);
        }

        public static void Deserialize(T component, IDeserializer deserializer) {
            // When the byte is not 42 it is still consumed, no members are read, and only
            // Construct runs.
            if (deserializer.ReadByte() == 42) {
                while (true) {
                    var name = deserializer.ReadString();
                    if (name == null) break;

                    OrdinaryMember om;
                    // The current name is tried first; old names are a fallback, so a current
                    // member always wins over an old name of the same text.
                    if (membersDict.TryGetValue(name, out om)) {
                        om.Deserialize(component, deserializer);
                        continue;
                    }

                    string newname;
                    if (oldNames.TryGetValue(name, out newname) && membersDict.TryGetValue(newname, out om)) {
                        om.Deserialize(component, deserializer);
                        continue;
                    }

                    // The value of an unknown name is still read, so the stream stays aligned for
                    // the next name.
                    var obj = deserializer.ReadObject();
                    // An owner implementing IOrdinarySerialization can keep the value by returning
                    // true; otherwise a disposable value is disposed later, in a callback at the
                    // PropertiesAndComponents rank, with a warning logged.
                    if ((component as IOrdinarySerialization)?.HandleUnknownDeserializedObject(deserializer, name, obj) != true && obj is IDisposable disposable)
                    {
                        deserializer.AddDeserializationCallback(DeserializationCallbackRank.PropertiesAndComponents, disp =>
                        {
                            ((IDisposable)disp).Dispose();
                            VLog.Warning("Import", $"Deprecated Property/Method/Event '{disp}' deleted ", VPopup.Never);
                        }, disposable);
                    }

                }
            }
            // Silent construction after reading fills in any members the stream did not provide.
            Construct(component, true, true);
        }

        static void _OnDeserialization(object component, IDeserializer deserializer) {
            OnDeserialization((T)component, deserializer);
        }
        /// <summary>
        /// Runs construction again with silent false once the deserialization callbacks are
        /// reached.
        /// </summary>
        public static void OnDeserialization(T component, IDeserializer deserializer) {
            Construct(component, true);
        }

    }

    abstract class OrdinaryMember
    {
        /// <summary>
        /// Set from the declaring type, so it is true for members declared on a PropertyGroup or a
        /// subclass of it.
        /// </summary>
        public bool IsPgMember { get; private set; }

        [CSM(MIO.AggressiveInlining)]
        protected static PropertyGroup GetPropertyGroup(object owner) { return owner as PropertyGroup; }
        [CSM(MIO.AggressiveInlining)]
        protected static VComponent GetComponent(object owner) {
            VComponent comp = owner as VComponent;
            if (comp == null) {
                PropertyGroup pg = owner as PropertyGroup;
                if (pg == null) return null;
                return pg.Component;
            }
            return comp;
        }

        protected OrdinaryMember(Type ownerType) {
            IsPgMember = typeof(PropertyGroup).IsAssignableFrom(ownerType);
        }

        public abstract string Name { get; }
        public abstract string Category { get; }
        /// <summary>
        /// The result is gathered by OrdinaryMembers&lt;T&gt;.Construct, where a false from any
        /// member makes that method return true.
        /// </summary>
        public abstract bool Construct(object owner, bool deserializing, bool silent);
        public abstract void Serialize(object owner, ISerializer serializer);
        /// <summary>
        /// Called after the member's name has already been read from the stream.
        /// </summary>
        public abstract IMember Deserialize(object owner, IDeserializer deserializer);
        public abstract bool AutoHide { get; }
    }

    class OrdinaryField : OrdinaryMember
    {
        FieldInfo fld;
        OrdinaryFieldAttribute attr;

        public static OrdinaryField Create(FieldInfo fld, OrdinaryFieldAttribute attr) {
            // A null attribute gives null, which the static constructor's filter removes.
            if(attr == null) return null;
            return new OrdinaryField(fld, attr);
        }
        OrdinaryField(FieldInfo fld, OrdinaryFieldAttribute attr) : base(fld.DeclaringType) {
            this.fld = fld;
            this.attr = attr;
        }

        public override void Serialize(object owner, ISerializer serializer) {
            var val = fld.GetValue(owner);
            // The name is written before the value so that Deserialize can look the member up by
            // name.
            serializer.Write(Name);
            serializer.Write(val);
        }
        public override IMember Deserialize(object owner, IDeserializer deserializer) {
            // Reads only the value, because the name has already been read by
            // OrdinaryMembers<T>.Deserialize; the object is stored unchanged in the field.
            var val = deserializer.ReadObject();
            fld.SetValue(owner, val);
            return null;
        }
        public override string Name => fld.Name;
        public override string Category => "";
        public override bool AutoHide => attr.AutoHide;
        public override bool Construct(object owner, bool deserializing, bool silent) {
            // A plain field has nothing to build, so it never makes the aggregate construction
            // result true.
            return true;
        }
    }


}
