/*
 * Keeps the set of model members watched for one site and renders their current state as a text
 * block. Each watch is held twice: watchList gives the display order and watches maps a member to
 * its watch. Every change is made under lock(this) and keeps both structures in step, and Changed
 * is raised after the lock is released. Members of another site are forwarded to that site's
 * manager. Watches come in property, method, event and fallback kinds, each producing one line,
 * and a watch removes itself when its member is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using System.Collections.Concurrent;

namespace Zalrafen.Kernel.CModel
{
    public sealed class WatchManager : IVSerializable, IDeserializationCallback, IMemberProvider
    {
        /// <summary>
        /// The site whose members this manager holds; Add compares against it, and the header of
        /// the watch text names it.
        /// </summary>
        private VSite site;
        private List<Watch> watchList = new List<Watch>();
		/// <summary>
		/// Read without the lock by TryGetWatch, IsWatched and IsEmpty, and changed only under the
		/// lock.
		/// </summary>
		private ConcurrentDictionary<IMember, Watch> watches = new ConcurrentDictionary<IMember, Watch>();

		/// <summary>
		/// Returns the watch through IWatch; a null member returns false instead of throwing.
		/// </summary>
		public bool TryGetWatch(IMember member, out IWatch watch)
		{
			Watch _watch;
			if (member != null && watches.TryGetValue(member, out _watch))
			{
				watch = _watch;
				return true;
			}
			else
			{
				watch = null;
				return false;
			}
		}

		#region IMemberProvider Membets

		IEnumerable<IMember> IMemberProvider.Members
        {
            // Yields members in watchList order, so consumers see the display order; the list is
            // read lazily and without the lock.
            get { return watchList.Select(w => w.Member); }
        }

        #endregion

        #region IVSerializable Members

        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write(site);
            serializer.Write(watchList.ToArray());
        }

        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            byte ver = deserializer.ReadVersion(1);
            site = (VSite)deserializer.ReadObject();
            // The watch array is deferred through AddLateData instead of being assigned here;
            // OnDeserialization collects it.
            deserializer.AddLateData(this, "watchList", (Watch[])deserializer.ReadObject());
        }

        #endregion

        #region IDeserializationCallback Members

        void IDeserializationCallback.OnDeserialization(object sender)
        {
            // sender is expected to be the deserializer that stored the late data; if none was
            // stored, the current collections are kept.
            var deserializer = sender as IDeserializer;
            Watch[] nc;
            if (deserializer.TryGetLateData(this, "watchList", out nc))
			{
				watchList = new List<Watch>(nc);
				// The dictionary is rebuilt from the same array so both structures match; the
				// ConcurrentDictionary constructor throws if two watches share a member.
				watches = new ConcurrentDictionary<IMember, Watch>(nc.Select(_w => new KeyValuePair<IMember, Watch>(_w.Member, _w)));
			}
        }

        #endregion

        public event EventHandler Changed;

        public WatchManager(VSite site)
        {
            this.site = site;
        }

        /// <summary>
        /// Silently ignores a null member or one with no owner or site. A member of another site is
        /// passed to that site's manager, so each member is watched only by its own site.
        /// </summary>
        public void Add(IMember m)
        {
            VSite site = m?.Owner?.Site;
            if (site == null) return;
            if (site != this.site)
            {
                site.WatchManager.Add(m);
                return;
            }

            bool changed = false;
            lock (this)
            {
				// Inside the lock the factory runs only for a new member, so the watch is appended
				// once and changed turns true only then; adding a member that is already watched
				// raises no Changed.
				watches.GetOrAdd(m, (IMember _m) =>
				{
					var w = Watch.Create(this, _m);
					watchList.Add(w);
					changed = true;
					return w;
				});
            }
            if (changed) Changed?.Invoke(this, EventArgs.Empty);
        }

		/// <summary>
		/// For each member, TryRemove comes before Dispose, because Dispose calls Remove(Member)
		/// again and must then find nothing. The lock is re-entrant on the same thread, so that
		/// nested call does not deadlock. Null entries are skipped, and one Changed is raised for
		/// the whole batch.
		/// </summary>
		internal void Remove(IEnumerable<IMember> members)
		{
			if (members == null) return;
			var changed = false;
			lock (this)
			{
				foreach (var item in members)
				{
					Watch w;
					if (item != null && watches.TryRemove(item, out w))
					{
						w.Dispose();
						watchList.Remove(w);
						changed = true;
					}
				}
			}
			if (changed) Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Follows the same order as the batch overload; Changed is raised only if the member was
		/// actually watched.
		/// </summary>
		public void Remove(IMember m)
		{
			var changed = false;
			lock (this)
			{
				Watch w;
				if (m != null && watches.TryRemove(m, out w))
				{
					w.Dispose();
					watchList.Remove(w);
					changed = true;
				}
			}
			if (changed) Changed?.Invoke(this, EventArgs.Empty);
		}

		public bool IsWatched(IMember m)
		{
			return m != null && watches.ContainsKey(m);
		}

        public void Clear()
        {
            bool changed = false;
            lock (this)
            {
				// A snapshot is taken and both collections are emptied before disposing, so each
				// Dispose calls back into Remove, finds no entry and leaves the lists alone.
				var all = watches.ToArray();
				changed = all.Length >= 0;
				watches.Clear();
				watchList.Clear();
				foreach (var item in all)
					item.Value.Dispose();
            }
            if (changed) Changed?.Invoke(this, EventArgs.Empty);
        }

        public bool IsEmpty
        {
            get { return watches.Count == 0; }
        }


        /// <summary>
        /// Swaps the watch with its neighbour in watchList; the dictionary is unaffected. Example:
        /// with order A,B,C, Move(B, true) gives B,A,C. Moving the first item up or the last item
        /// down returns false and raises nothing.
        /// </summary>
        public bool Move(IMember m, bool moveUp)
        {
            if (m == null) return false;

            bool changed = false;
            lock (this)
            {
                Watch w;
                if (watches.TryGetValue(m, out w))
                {
                    int i = watchList.IndexOf(w);
                    if (moveUp && i > 0)
                    {
                        watchList[i] = watchList[i - 1];
                        watchList[i - 1] = w;
                        changed = true;
                    }
                    else if (!moveUp && i < watchList.Count - 1)
                    {
                        watchList[i] = watchList[i + 1];
                        watchList[i + 1] = w;
                        changed = true;
                    }
                }
            }

            if (changed) Changed?.Invoke(this, EventArgs.Empty);
            return changed;
        }

        /// <summary>
        /// Returns null when nothing is watched; otherwise a header line, one line per watch in
        /// display order, and a trailing form-feed character.
        /// </summary>
        public string GetWatchString()
        {
            lock (this)
            {
                if (watches.Count == 0)
                    return null;

                VScene scene = site as VScene;
                ISceneHandle sceneHandle = scene?.SceneHandle;

                // A scene with a handle is named by its identity followed directly by its instance
                // id; any other site is named by its ToString.
                var header = sceneHandle != null ? 
                    "[tc:66f Watches of " + sceneHandle.Identity + sceneHandle.InstanceId + "]" :
                    string.Format("[tc:66f Watches of (site) {0}]", site);

                var text = header + "\n" + string.Join("\n", watchList.Select(w => w.GetWatchString())) + "\u000c";
                return text;
            }
        }

        /// <summary>
        /// Sets ChangeOrder to -1 on every watched member that is an IMonitorMember and zeroes the
        /// site's two trigger ranks.
        /// </summary>
        internal void ResetChangeOrder()
        {
            lock (this)
            {
				foreach (var w in watches)
				{
					var itm = w.Key as IMonitorMember;
					if (itm != null) itm.ChangeOrder = -1;
				}
                site.TriggerRankEvent = 0;
                site.TriggerRankMethod = 0;
            }
        }

        /// <summary>
        /// Base type for one watched member. It subscribes to the member's Disposed event in the
        /// constructor and again on deserialization, and removes itself from the manager when that
        /// event fires.
        /// </summary>
        private abstract class Watch : IVSerializable, IWatch
        {
            private WatchManager watchManager;
            private string name;

            #region Properties

            public IMember Member
            {
                get;
                private set;
            }

            protected abstract string GetName();

            /// <summary>
            /// A name set to null, empty or whitespace falls back to GetName, so assigning an empty
            /// string restores the computed name.
            /// </summary>
            public string Name
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(name))
                        return name;
                    return GetName();
                }
                set
                {
                    name = value;
                }
            }

            #endregion

            #region Ctor

            protected Watch(WatchManager watchManager, IMember member)
            {
                this.watchManager = watchManager;
                Member = member ??
                    throw new ArgumentNullException("member");
                Member.Disposed += Member_Disposed;
            }

            #endregion

            /// <summary>
            /// Unsubscribes first, then asks the manager to drop this member; if the manager has
            /// already removed the entry, that call does nothing.
            /// </summary>
            public void Dispose()
            {
                Member.Disposed -= Member_Disposed;
                watchManager.Remove(Member);
            }

            private void Member_Disposed(object sender, EventArgs e)
            {
                Dispose();
            }

            public abstract string GetWatchString();

            #region IVSerializable Members
            void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
            {
                Serialize(serializer, context);
            }

            void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                Deserialize(deserializer, context);
            }

            protected virtual void Serialize(ISerializer serializer, StreamingContext context)
            {
                // Always writes version 2. Deserialize reads the name only for version 2 or later,
                // so older streams leave it null and Name falls back to GetName.
                serializer.WriteVersion(2);
                serializer.Write(watchManager);
                serializer.Write(Member);
                serializer.Write(name);
            }

            protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                byte ver = deserializer.ReadVersion(2);
                watchManager = (WatchManager)deserializer.ReadObject();
                Member = (IMember)deserializer.ReadObject();
                Member.Disposed += Member_Disposed;
                if (ver >= 2)
                    name = deserializer.ReadString();
            }
            #endregion

            /// <summary>
            /// Chooses the subclass from the member's runtime type, checked in the order property,
            /// method, event; any other member gets WatchUnknown.
            /// </summary>
            public static Watch Create(WatchManager watchManager, IMember member)
            {
                if (member == null)
                    throw new ArgumentNullException("member");

                VProperty prop;
                VMethod method;
                VEvent evt;
                if ((prop = member as VProperty) != null)
                    return new WatchProperty(watchManager, prop);
                else if ((method = member as VMethod) != null)
                    return new WatchMethod(watchManager, method);
                else if ((evt = member as VEvent) != null)
                    return new WatchEvent(watchManager, evt);
                else
                    return new WatchUnknown(watchManager, member);
            }


            /// <summary>
            /// Strings longer than 122 characters are cut to their first 120 plus "...", so strings
            /// of 121 or 122 characters pass whole. Square brackets are backslash-escaped because
            /// each watch line wraps the value in bracketed tag markup.
            /// </summary>
            protected static string EscapeString(string str)
            {
                if (str.Length > 122)
                    str = str.Substring(0, 120) + "...";
                return Remoting4.StringEncoding.Encode(str.Replace("[", @"\[").Replace("]", @"\]"), '"', '\0', false, false, false);
            }
        }

        private class WatchUnknown : Watch
        {
            public WatchUnknown(WatchManager watchManager, IMember member) :
                base(watchManager, member)
            {
            }

            protected override string GetName()
            {
                return Member.Name;
            }

            public override string GetWatchString()
            {
                // Shows the member's ToString after a "?" marker.
                return string.Format("? {0}", Member);
            }
        }

        private class WatchProperty : Watch
        {
            public VProperty Property
            {
                get { return Member as VProperty; }
            }

            public WatchProperty(WatchManager watchManager, VProperty property) :
                base(watchManager, property)
            {
            }

            protected override string GetName()
            {
                // The owner's name plus the descriptor's display name, or plus the member name
                // when there is no descriptor or display name.
                return Member.Owner.Name + "." + (Property.PropertyDescriptor?.DisplayName ?? Member.Name);
            }

            public override string GetWatchString()
            {
            string str = "<???>";
                try
                {
                    object value = null;

                    // With a descriptor, the value is read from the owner and, if its runtime type
                    // doesn't fit the property type, converted with VConvert; a failed conversion
                    // keeps the raw value.
                    VPropertyDescriptor pd = Property.PropertyDescriptor;

                    if (pd != null)
                    {
                        value = pd.GetValue(Property.Owner);
                        if (value != null && !pd.PropertyType.IsAssignableFrom(value.GetType()))
                        {
                            try
                            {
                                value = VConvert.ChangeType(value, pd.PropertyType);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        value = Property.Value;
                    }

                    if (value == null)
                    {
                        str = "<null>";
                    }
                    else
                    {
                        // The invariant-culture conversion keeps the text independent of the
                        // machine's locale.
                        str = VTypeDescriptor.GetConverter(value).ConvertToInvariantString(value);
                    }
                    // "<null>" is wrapped as well; only an exception anywhere in this block
                    // produces the bare "<error>".
                    str = "[tc:ff0 " + EscapeString(str) + "]";
                }
                catch
                {
                    str = "<error>";
                }

                return "P " + Name + ": " + str;
            }
        }

        private abstract class WatchTrigger : Watch
        {
            /// <summary>
            /// Set when a trigger is seen at full strength and kept afterwards, so the name keeps
            /// showing the last recorded frame and change order.
            /// </summary>
            protected ulong? triggerClock;
            protected int? triggerOrder;

            protected WatchTrigger(WatchManager watchManager, IMonitorMember monitorMember) :
                base(watchManager, monitorMember)
            {
            }

            protected override string GetName()
            {
                return Member.Owner.Name + "." + Member.Name;
            }

            /// <summary>
            /// Scales the member's MonitorTag to a fade level and a colour digit. Example: tag 10
            /// scales to 6, giving fade digit 9. Tag 25 scales to 15, giving digit 0 and recording
            /// the current cluster frame and change order. Tag 0 gives digit f.
            /// </summary>
            protected string GetWatchString(char t, string text)
            {
                var itm = Member as IMonitorMember;

                int tag = itm.MonitorTag;
                object value = itm.MonitorData;

                //Fading
                tag = tag * 3 / 5;


                // With no data, or with EventArgs.Empty, the line shows the given text while the
                // scaled tag is above zero and nothing once it has faded out.
                if (value == null || value == EventArgs.Empty)
                {
                    value = tag > 0 ? text : "";
                }

                if (tag == 15)
                {
                    triggerClock = VRenderer.INSTANCE.ClusterFrameCounter;
                    triggerOrder = itm.ChangeOrder;
                }

                char fadeColor = (15 - tag).ToString("x")[0];

                string name = triggerClock.HasValue ?
                    string.Format("{0} ({1}|{2})", Name, triggerClock.Value, triggerOrder.Value) :
                        Name;

                return string.Format("{0} {1} [tc:f{2}0 {3}]",
                    t, name, fadeColor, EscapeString(value.ToString()));
            }

        }

        /// <summary>
        /// Method and event watches differ only in the leading letter and in the text shown when
        /// the trigger carries no data.
        /// </summary>
        private class WatchMethod : WatchTrigger
        {
            public VMethod Method
            {
                get { return (VMethod)Member; }
            }

            public WatchMethod(WatchManager watchManager, VMethod method) :
                base(watchManager, method)
            {
            }

            public override string GetWatchString()
            {
                return GetWatchString('M', "Invoked");
            }
        }

        private class WatchEvent : WatchTrigger
        {
            public VEvent Event
            {
                get { return (VEvent)Member; }
            }

            public WatchEvent(WatchManager watchManager, VEvent @event) :
                base(watchManager, @event)
            {
            }

            public override string GetWatchString()
            {
                return GetWatchString('E', "Fired");
            }
        }
    }
}
