/*
 * Keeps an ordered list of profiles with the default profile at index 0. The constructor starts
 * with a clone of VProfile.DEFAULT, RemoveAt and Clear never remove index 0, and Move never places
 * a profile before it. Each profile in the list is hooked so that its Modified event raises the
 * collection's own OnModified, and it is unhooked when removed or replaced. Deserialization keeps
 * the profile array in a buffer until OnDeserialization rebuilds the list and hooks each profile.
 * Saving writes Profiles.bin to the app data folder, and loading also tries the startup folder and
 * finally a fresh collection.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
    public sealed class VProfileCollection : VProfileItem, ICollection
    {
        #region Private Members

        /// <summary>
        /// Holds only VProfile instances, with the default profile first.
        /// </summary>
        private ArrayList profiles = new ArrayList();

        #endregion

        #region Creator

        /// <summary>
        /// new VProfileCollection()
        /// </summary>
        public VProfileCollection()
        {
            // Cloned, so the collection's default profile is a separate object from the static
            // template.
            VProfile def = VProfile.DEFAULT.Clone();
            Hook(def);
            profiles.Add(def);
        }

        /// <summary>
        /// new VProfileCollection(pfc, clone)
        /// </summary>
        /// <param name="pfc"></param>
        /// <param name="clone"></param>
        private VProfileCollection(VProfileCollection pfc, bool clone)
            : base(pfc, clone)
        {
            // Clones keep each profile's id and name, and each clone is hooked to this new
            // collection, not the source.
            foreach (VProfile pf in pfc.profiles)
            {
                VProfile clonePf = pf.Clone();
                profiles.Add(clonePf);
                Hook(clonePf);
            }
        }
        #endregion

        #region ISerializable Members

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            // ToArray(typeof(VProfile)) produces a typed array; an element that is not a VProfile
            // would throw InvalidCastException.
            serializer.Write((VProfile[])profiles.ToArray(typeof(VProfile)));
        }

        /// <summary>
        /// Holds the profiles read by Deserialize until OnDeserialization moves them into the list;
        /// it is null at other times.
        /// </summary>
        VProfile[] _profiles;

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _profiles = (VProfile[])deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // The list is rebuilt in stored order, so whatever profile was saved first is again
            // treated as the protected index 0.
            profiles = new ArrayList();
            for (int i = 0; i < _profiles.Length; i++)
            {
                profiles.Add(_profiles[i]);
                Hook(_profiles[i]);
            }
            _profiles = null;
        }

        #endregion

        #region Change / Remove Profiles

        public VProfile Add() { return Add("Profile"); }

        public VProfile Add(String name)
        {
            // GetUniqueName adds a number if needed, for example "Profile", then "Profile1", then
            // "Profile2".
            VProfile pf = new VProfile(GetUniqueName(name));
            profiles.Add(pf);
            Hook(pf);
            OnModified();
            return pf;
        }

        public VProfile Add(VProfile template)
        {
            // Copy gives a new id and the name "copy of X"; that name is not passed through
            // GetUniqueName.
            VProfile pf = template.Copy();
            profiles.Add(pf);
            Hook(pf);
            OnModified();
            return pf;
        }

        public void Clear()
        {
            // Counts down so that removing an item does not shift the indices still to be visited,
            // and stops at 1 so the default stays.
            for (int i = profiles.Count - 1; i >= 1; --i)
                this.RemoveAt(i);
        }

        public int IndexOf(VProfile profile)
        { return profiles.IndexOf(profile); }

        public VProfileCollection Clone()
        { return new VProfileCollection(this, true); }

        public void Remove(VProfile profile)
        {
            int i = this.IndexOf(profile);
            if (i >= 0)
                this.RemoveAt(i);
        }

        public void RemoveAt(int index)
        {
            // Index 0 and negative indices do nothing; an index at or past Count throws from the
            // list indexer.
            if (index > 0)
            {
                VProfile p = this[index];
                profiles.RemoveAt(index);
                Unhook(p);
                OnModified();
            }
        }

        public void Change(VProfile oldP, VProfile newP)
        {
            int idx = IndexOf(oldP);
            // Does nothing if newP is null, is the same object, or oldP is not in the list; the
            // replacement keeps the same index and does not call OnModified.
            if (newP != null && newP != oldP && idx >= 0)
            {
                Unhook(oldP);
                profiles[idx] = newP;
                Hook(newP);
            }
        }

        public void Move(VProfile profile, int newIndex)
        {
            // newIndex may equal Count, which means move to the end.
            if (newIndex < 0 || newIndex > Count)
                throw new IndexOutOfRangeException();

            int oldIndex = IndexOf(profile);
            // A profile that is not found (-1) or is the default (0) is left where it is.
            if (oldIndex < 1)
                return;
            // The default keeps index 0, so a target of 0 places the profile just after it.
            if (newIndex < 1)
                newIndex = 1;

            if (newIndex != oldIndex)
            {
                profiles.RemoveAt(oldIndex);
                // newIndex is an insertion point in the list before removal; for [D,A,B,C,E],
                // moving A to 4 gives [D,B,C,A,E], and moving it to 5 puts it last.
                profiles.Insert((newIndex <= oldIndex ? newIndex : newIndex - 1), profile);
                OnModified();
            }
        }

        public void Move(int index, int newIndex)
        {
            // An out-of-range index throws from the list indexer before Move runs.
            Move(this[index], newIndex);
        }

        #endregion

        #region Get Unique Name

        private String GetUniqueName(String template)
        {
            int i = 0;
            String name = template;
            // The template itself is tried first and then numbered from 1; names are compared
            // exactly, so case matters.
            while (this[name] != null)
                name = template + ++i;

            return name;
        }
        #endregion

        #region IList Members

        public VProfile this[int index] { get { return (VProfile)profiles[index]; } }

        public VProfile this[String name]
        {
            get
            {
                // A linear search that returns the first match, so with duplicate names the
                // earliest profile wins.
                foreach (VProfile p in profiles)
                    if (p.Name == name)
                        return p;
                return null;
            }
        }

        public VProfile this[Guid id]
        {
            get
            {
                foreach (VProfile p in profiles)
                    if (p.ID == id)
                        return p;
                return null;
            }
        }

        #endregion

        #region ICollection Members

        public bool IsSynchronized { get { return false; } }
        public int Count { get { return profiles.Count; } }
        public void CopyTo(Array array, int index) { profiles.CopyTo(array, index); }
        /// <summary>
        /// Returns the collection itself as the lock object; the collection does no locking of its
        /// own.
        /// </summary>
        public object SyncRoot { get { return this; } }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator() { return profiles.GetEnumerator(); }

        #endregion

        #region Eventhandling

        private void Hook(VProfile profile)
        {
            // Every path that puts a profile into the list calls Hook exactly once for it.
            profile.NameChanging += new NameChangingHandler(profile_NameChanging);
            profile.Modified += new EventHandler(profile_Modified);
        }

        private void Unhook(VProfile profile)
        {
            // Removing with a new delegate works because delegates with the same target and method
            // compare equal.
            profile.NameChanging -= new NameChangingHandler(profile_NameChanging);
            profile.Modified -= new EventHandler(profile_Modified);
        }

        /// <summary>
        /// Name changes are accepted without any check here.
        /// </summary>
        private void profile_NameChanging(object sender, String newName) { }
        /// <summary>
        /// A change inside any member profile marks the whole collection as modified.
        /// </summary>
        private void profile_Modified(object sender, EventArgs e) { OnModified(); }

        #endregion

        #region IPrintable Members
        public override void Print(TextWriter writer, int indent)
        {
            writer.WriteLine("{0}Profiles:", new string(' ', indent));
            foreach (VProfile p in this)
                p.Print(writer, indent + 1);
        }
        #endregion

        #region Save / Load

        /// <summary>
        /// Save
        /// </summary>
        public void Save()
        {
            VProfileCollection.Save(this);
        }

        /// <summary>
        /// Save
        /// </summary>
        public void Save(System.IO.Stream stream)
        {
            VProfileCollection.Save(stream, this);
        }

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="profiles"></param>
        public static void Save(VProfileCollection profiles)
        {
            string path = System.IO.Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH, "Profiles.bin");
            // File.Create replaces any existing Profiles.bin.
            using (var stream = File.Create(path))
            {
                Save(stream, profiles);
            }
        }

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="profiles"></param>
        public static void Save(Stream stream, VProfileCollection profiles)
        {
            VBinaryFormatter f = new VBinaryFormatter();
            f.Serialize(stream, profiles);
        }

        /// <summary>
        /// Load
        /// </summary>
        /// <returns></returns>
        public static VProfileCollection Load()
        {
            // Any exception on the app data file leads to the startup folder copy; if that also
            // fails, a new collection holding only the default is returned.
            try
            {
                string path = System.IO.Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH , "Profiles.bin");
                using (var stream = File.OpenRead(path))
                {
                    // If the file deserializes to something that is not a VProfileCollection, the
                    // "as" cast gives null and that null is returned without trying the other
                    // locations.
                    return Load(stream);
                }
            }
            catch
            {
                try
                {
                    string path = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Profiles.bin");
                    using (var stream = File.OpenRead(path))
                    {
                        return Load(stream);
                    }
                }
                catch { }
                return new VProfileCollection();
            }
        }

        /// <summary>
        /// Load
        /// </summary>
        /// <returns></returns>
        public static VProfileCollection Load(Stream stream)
        {
            VBinaryFormatter f = new VBinaryFormatter();
            return f.Deserialize(stream) as VProfileCollection;
        }
        #endregion

        /// <summary>
        /// Edit
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="profiles"></param>
        /// <returns></returns>
        public static bool Edit(IWin32Window parent, ref VProfileCollection profiles)
        {
            // A null collection is replaced first; the ref parameter lets the dialog hand back
            // another collection instance.
            if (profiles == null)
                profiles = new VProfileCollection();

            // One dialog instance is created on first use and reused by every later call.
            if (profilesForms == null)
                profilesForms = new ProfilesForm();

            return (profilesForms.ShowDialog(parent, ref profiles) == DialogResult.OK);
        }

        /// <summary>
        /// Static and never disposed here, so the same dialog object serves every Edit call.
        /// </summary>
        static ProfilesForm profilesForms;
    }
}
