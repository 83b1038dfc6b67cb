/*
 * Keeps one component's bindings in an array segment that is replaced on every add or remove.
 * Readers take one snapshot of bindingsArraySegment and work on it without locking, while writers
 * can be serialized through an optional lock. Each added binding is watched through its Disposed
 * event, and disposal is how removal happens: RemoveAt, Dispose and the property and event cleanup
 * all dispose bindings, and binding_Disposed then removes them. The collection also serializes its
 * bindings, filtered by a selection when one is given. Data-binding entries that are read on load
 * stay pending until the final deserialization callback creates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Runtime = System.Runtime.Serialization;

using Zalrafen.Kernel.Animation;
using I = Zalrafen.Kernel.IO;
using System.Collections.Concurrent;


namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Exception for binding failures that can carry any arguments object along with the message
    /// and inner exception; the constructors without args leave Arguments null.
    /// </summary>
    public class VBindException : Exception
    {
        private object args;

        public object Arguments { get { return args; } }

        public VBindException(Exception ex)
            : base(ex.Message, ex)
        {
        }

        public VBindException(string message)
            : base(message)
        {
        }
        public VBindException(string message, Exception ex)
            : base(message, ex)
        {
        }

        /// <summary>
        /// Each args overload chains to the matching constructor and then stores args, which is the
        /// only value Arguments returns.
        /// </summary>
        public VBindException(Exception ex, object args)
            : this(ex)
        {
            this.args = args;
        }

        public VBindException(string message, object args)
            : this(message)
        {
            this.args = args;
        }
        public VBindException(string message, Exception ex, object args)
            : this(message, ex)
        {
            this.args = args;
        }


    }

    /// <summary>
    /// Represents a collection of bindings on their owner component
    /// </summary>
    public sealed class VBindingCollection : System.Collections.ICollection, IDisposable, I.IVSerializable, Runtime.IDeserializationCallback, I.IFinalDeserializationCallback
    {
        /// <summary>
        /// Shared zero-length array used when a deserialized collection has no bindings, so the
        /// segment wraps an array after load even when none was written.
        /// </summary>
        private static VBinding[] emptyBindings = new VBinding[0];

        #region Basic Add/Remove/Collection Functions

        /// <summary>
        /// Events that is fired when one or more bindings are modified
        /// </summary>
        public event EventHandler Modified;

        /// <summary>
        /// Events that is fired when a binding is added
        /// </summary>
        public event VBindingEventHandler BindingAdded;

        /// <summary>
        /// Events that is fired when a binding is removed
        /// </summary>
        public event VBindingEventHandler BindingRemoved;

        /// <summary>
        /// A modification locking object that protect all modification to the collection
        /// </summary>
        private object bindingsModificationLock = null;

        /// <summary>
        /// Turns the modification lock on or off. While a lock object exists, InternalAdd and
        /// InternalRemoveAt take it. Calls already running keep the object they read, so switching
        /// it off does not touch a lock that is held.
        /// </summary>
        public void EnableMultithreading(bool enable)
        {
            if (enable != UseMultithreaded)
            {
                UseMultithreaded = enable;
                if (UseMultithreaded)
                {
                    bindingsModificationLock = new object();
                }
                else
                {
                    bindingsModificationLock = null;
                }
            }
        }

        /// <summary>
        /// Fire the Modified was modified if there are any listeners
        /// </summary>
        private void OnModified()
        {
            // The owner's site is updated before listeners hear of the change; a collection built
            // without an owner skips this step.
            if (owner != null && owner.Site != null)
                owner.Site.Update();

            SetAllSourceGroups();

            if (this.Modified != null)
                this.Modified(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fire the BindingAdded event
        /// </summary>
        /// <param name="binding"></param>
        private void OnBindingAdded(VBinding binding)
        {
            if (this.BindingAdded != null)
                this.BindingAdded(this, binding);
        }

        /// <summary>
        /// Fire the BindingRemoved event
        /// </summary>
        /// <param name="binding"></param>
        private void OnBindingRemoved(VBinding binding)
        {
            if (this.BindingRemoved != null)
                this.BindingRemoved(this, binding);
        }

        /// <summary>
        /// Counts, across all collections, the targets that InvalidateDependants has invalidated.
        /// </summary>
        internal static int ActivatedBindingsCount = 0;

        /// <summary>
        /// Disposes every property binding whose source or target is p, unless the owner is already
        /// disposed.
        /// </summary>
        internal void PropertyDisposed(VProperty p)
        {
            if (owner.IsDisposed) return;

            var bindings = this.bindingsArraySegment;
            for (int i = 0; i < bindings.Count; i++)
            {
                VPropertyBinding b = bindings.Array[i] as VPropertyBinding;
                if (b != null)
                {
                    if (b.SourceP == p || b.TargetP == p)
                    {
                        // When b's Dispose raises the Disposed event this collection subscribed
                        // to, binding_Disposed removes b and publishes a new segment. Stepping i
                        // back and re-reading the segment makes the next pass look at the binding
                        // that moved into slot i.
                        b.Dispose();
                        i--;
                        bindings = this.bindingsArraySegment;
                    }
                }
            }
        }

        internal void EventDisposed(VEvent e)
        {
            if (owner.IsDisposed) return;

            var bindings = this.bindingsArraySegment;
            for (int i = 0; i < bindings.Count; i++)
            {
                VEventBinding b = bindings.Array[i] as VEventBinding;
                if (b != null && b.Event == e)
                {
                    // As in PropertyDisposed, the index steps back and the segment is re-read,
                    // because disposing can remove b from the collection.
                    b.Dispose();
                    i--;
                    bindings = this.bindingsArraySegment;
                }
            }
        }

        private void SetAllSourceGroups()
        {
        }

        /// <summary>
        /// Appends a binding. When a lock object is present, the method calls itself inside the
        /// lock with ignoreLock true, so the body runs once and under the lock; a null binding is
        /// rejected there.
        /// </summary>
        internal void InternalAdd(VBinding binding, bool ignoreLock = false)
        {
            var lockObj = ignoreLock ? null : bindingsModificationLock;

            if (lockObj != null)
                lock (lockObj)
                    InternalAdd(binding, true);
            else
            {
                if (binding == null)
                    throw new ArgumentNullException("binding");

                var bindings = bindingsArraySegment;
                VBinding[] array = bindings.Array;
                int count = bindings.Count;

                // Capacity starts at 8 and doubles when full: the ninth add copies 8 entries into
                // a 16-slot array. Otherwise the binding goes into a free slot of the current
                // array, past the count that older snapshots see.
                if (array == null || array.Length == 0)
                    array = new VBinding[8];

                else if (count == array.Length)
                {
                    // resize
                    VBinding[] newArray = new VBinding[count * 2];
                    Array.Copy(array, 0, newArray, 0, count);
                    array = newArray;
                }

                array[count++] = binding;

                // Add listener for Disposed
                binding.Disposed += binding_Disposed;

                // The new segment is assigned only after the slot is filled, so no reader sees a
                // count that covers an empty slot. BindingAdded and Modified fire after this, so
                // handlers already find the binding.
                this.bindingsArraySegment = new ArraySegment<VBinding>(array, 0, count);

                OnBindingAdded(binding);
                OnModified();
            }
        }

        /// <summary>
        /// Removes the entry at index by building a new array and never writes into the array that
        /// existing snapshots hold. An index outside 0..count-1 throws IndexOutOfRangeException. It
        /// takes the lock the same way InternalAdd does.
        /// </summary>
        internal void InternalRemoveAt(int index, bool ignoreLock = false)
        {
            var lockObj = ignoreLock ? null : bindingsModificationLock;

            if (lockObj != null)
                lock (lockObj)
                    InternalRemoveAt(index, true);
            else
            {
                var bindings = bindingsArraySegment;
                VBinding[] array = bindings.Array;
                int count = bindings.Count;
                VBinding binding = null;

                if (index < 0 || index >= count)
                    throw new IndexOutOfRangeException();

                binding = array[index];
                // Copies into a new array without the removed entry; with count 5 and index 1,
                // elements 2..4 move to 1..3 and the old array is left untouched for readers.
                VBinding[] newArray = new VBinding[array.Length];
                Array.Copy(array, 0, newArray, 0, index);
                Array.Copy(array, index + 1, newArray, index, count - index - 1);
                array = newArray;
                --count;

                // Remove listener for Disposed
                binding.Disposed -= binding_Disposed;

                // The Disposed handler is detached before publishing, and BindingRemoved and
                // Modified fire after it, so handlers no longer find the binding.
                this.bindingsArraySegment = new ArraySegment<VBinding>(array, 0, count);

                OnBindingRemoved(binding);
                OnModified();
            }
        }

        /// <summary>
        /// Removes by reference; null or a binding not in the collection is ignored. The lock is
        /// taken inside InternalRemoveAt.
        /// </summary>
        internal void InternalRemove(VBinding binding)
        {
            int index = this.IndexOf(binding);
            if (index >= 0)
                this.InternalRemoveAt(index, false);
        }

        /// <summary>
        /// Attached to every binding in the collection; this handler is what turns disposal into
        /// removal.
        /// </summary>
        private void binding_Disposed(object sender, EventArgs e)
        {
            InternalRemove((VBinding)sender);
        }

        /// <summary>
        /// Linear search by reference equality over one snapshot; returns -1 for null or an absent
        /// binding.
        /// </summary>
        public int IndexOf(VBinding binding)
        {
            var bindings = bindingsArraySegment;
            VBinding[] array = bindings.Array;
            int count = bindings.Count;

            if (binding != null)
            {
                for (int i = 0; i < count; i++)
                    if (array[i] == binding)
                        return i;
            }

            return -1;
        }

        /// <summary>
        /// Does not remove directly: it disposes the binding and leaves removal to
        /// binding_Disposed, so the collection shrinks only when that binding raises Disposed.
        /// </summary>
        public void RemoveAt(int index)
        {
            var bindings = bindingsArraySegment;
            VBinding[] array = bindings.Array;
            int count = bindings.Count;

            if (index < 0 || index >= count)
                throw new IndexOutOfRangeException();

            array[index].Dispose();
        }

        public void Remove(VBinding binding)
        {
            int idx = this.IndexOf(binding);
            if (idx >= 0)
                this.RemoveAt(idx);
        }

        /// <summary>
        /// Reads one snapshot so that the bounds check and the read use the same count.
        /// </summary>
        public VBinding this[int index]
        {
            get
            {
                var bindings = bindingsArraySegment;
                VBinding[] array = bindings.Array;
                int count = bindings.Count;

                if (index < 0 || index >= count)
                    throw new IndexOutOfRangeException();

                return array[index];
            }
        }

        #endregion // Basic Add/Remove/Collection Functions

        #region Constructor and Properties

        internal VComponent Owner { get { return owner; } }

        /// <summary>
        /// With no owner, OnModified skips the site update.
        /// </summary>
        public VBindingCollection()
        {
            this.owner = null;
        }

        /// <summary>
        /// Constructor that associates the collection with an owner,
        /// used for finer control of modification events
        /// </summary>
        /// <param name="owner"></param>
        internal VBindingCollection(VComponent owner, bool isTargetCollection)
        {
            // isTargetCollection decides whether WriteBindings also writes data-binding entries
            // for this collection's bindings.
            if (owner == null) throw new ArgumentNullException("owner");
            this.owner = owner;
            this.isTargetCollection = isTargetCollection;
        }
        #endregion // Constructor and Properties

        #region Private Member Variables
        /// <summary>
        /// The raw data in a single array
        /// </summary>
        private ArraySegment<VBinding> bindingsArraySegment;

        private bool isTargetCollection = false;

        private bool UseMultithreaded = false;

        private VComponent owner = null;

        #endregion // Private Member Variables

        #region Update handling

        internal Func<VProperty, int?, bool> IsIndividualOutputInvalid;

        /// <summary>
        /// Invalidates the targets of property bindings whose SourceGroup shares a flag with group
        /// and whose source property belongs to propertyGroup; with the default null, only sources
        /// without a property group match. For an Animation owner, a target is invalidated only
        /// when IsOutputInvalid reports that source's output invalid; other owners invalidate every
        /// match.
        /// </summary>
        internal void InvalidateDependants(BGroup group, PropertyGroup propertyGroup = null)
        {
            var bindings = bindingsArraySegment;
            VBinding[] binds = bindings.Array;
            int c = bindings.Count;

            if (c > 0)
            {
                var animation = owner as Animation.Animation;

                for (int i = 0; i < c; i++)
                {
                    if ((binds[i].SourceGroup & group) != 0)
                    {
                        VPropertyBinding pBind = binds[i] as VPropertyBinding;
                        var srcProp = pBind?.SourceP;
                        if (pBind != null)
                        {
                            if (srcProp.PropertyDescriptor.PropertyGroup == propertyGroup)
                            {
                                if (animation?.IsOutputInvalid(srcProp) ?? true)
                                {
                                    pBind.InvalidateTarget();
                                    ActivatedBindingsCount++;

                                }
                            }
                        }
                        // After each binding that matches group, the snapshot is re-read because
                        // invalidating a target can change the collection; i keeps counting over
                        // the new segment.
                        bindings = bindingsArraySegment;
                        binds = bindings.Array;
                        c = bindings.Count;
                    }
                }
            }
        }

        #endregion // Update handling

        #region System.Collections.ICollection Members

        /// <summary>
        /// Always false, and SyncRoot is the collection itself, so locking on SyncRoot does not
        /// coordinate with the internal modification lock.
        /// </summary>
        public bool IsSynchronized
        {
            get { return false; }
        }

        public int Count
        {
            get
            {
                return bindingsArraySegment.Count;
            }
        }

        /// <summary>
        /// Copies the current entries into array starting at index; an empty collection copies
        /// nothing.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            var bindings = bindingsArraySegment;
            VBinding[] ourArray = bindings.Array;
            int count = bindings.Count;

            if (ourArray != null && count > 0)
                Array.Copy(ourArray, 0, array, index, count);
        }

        public object SyncRoot
        {
            get { return this; }
        }

        #endregion // ICollection

        #region IEnumerable Members

        /// <summary>
        /// Enumerates a private copy of the current entries, so adds or removes during enumeration
        /// do not affect it.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            // Thread safe access to array
            var bindings = bindingsArraySegment;
            VBinding[] ourArray = bindings.Array;
            int count = bindings.Count;
            VBinding[] newArray = new VBinding[count];

            if (ourArray != null && count > 0)
                Array.Copy(ourArray, 0, newArray, 0, count);

            return newArray.GetEnumerator();
        }
        #endregion IEnumerable Members


        /// <summary>
        /// True when the source or target proxy of any binding has selContainer as its parent.
        /// </summary>
        bool ProxyInSelection(IVContainer selContainer)
        {
            // Are any of the bindings belongs to selContainer?
            var b = bindingsArraySegment; VBinding[] binds = b.Array;
            for (int i = 0, c = b.Count; i < c; i++)
            {
                if (binds[i].SourceProxyC.Parent == selContainer) return true;
                if (binds[i].TargetProxyC.Parent == selContainer) return true;
            }
            return false;
        }

        /// <summary>
        /// Writes version 2, the owner, isTargetCollection and then the bindings through
        /// WriteBindings, in the order Deserialize reads them. With a SelectionContext, only
        /// bindings that fit the selection are passed on; without one, all entries are.
        /// </summary>
        void I.IVSerializable.Serialize(I.ISerializer serializer, Runtime.StreamingContext context)
        {
            var cont = context.Context as SelectionContext;
            const byte version = 2;
            serializer.WriteVersion(version);
            serializer.Write(owner);
            serializer.Write(isTargetCollection);

            var array = bindingsArraySegment; var binds = array.Array; var c = array.Count;

            if (cont != null)
            {
                if (c > 0)
                {
                    var selection = cont.Selection;
                    List<VBinding> b = new List<VBinding>();

                    var wrapper = selection.Container;
                    for (int i = 0; i < c; i++)
                    {
                        if (cont.ContentOnly)
                        {
                            // In content-only mode a binding is kept when source and target are on
                            // the same side of ContentProvider, both underneath it or both outside
                            // it.
                            if (VProperty.IsUnderneath(binds[i].SourceC, cont.ContentProvider) == VProperty.IsUnderneath(binds[i].TargetC, cont.ContentProvider))
                                b.Add(binds[i]);
                        }
                        else
                        {
                            var sourceIdx = binds[i].SourceProxyC.Parent == wrapper;
                            var targetIdx = binds[i].TargetProxyC.Parent == wrapper;
                            var selected = selection.IsSelected(binds[i]);

                            // Otherwise a binding is kept when neither end's proxy is a direct
                            // child of the selection container, or when the binding itself is
                            // directly selected.
                            if (!(sourceIdx | targetIdx) || selected == SelectionMode.Direct)
                            {
                                if (wrapper != null && sourceIdx == false && targetIdx == false)
                                {
                                    // levels
                                    int wrapperLevel = wrapper.Level;
                                    int sourceLevel = binds[i].SourceProxyC.Level;
                                    int targetLevel = binds[i].TargetProxyC.Level;

                                    // A binding with neither end directly in the container is
                                    // dropped when either proxy sits at or above the container's
                                    // level. With container level 2, proxy levels 3 and 2 skip the
                                    // binding, while 3 and 4 keep it.
                                    if (sourceLevel <= wrapperLevel || targetLevel <= wrapperLevel) continue;
                                }
                                b.Add(binds[i]);
                            }
                        }
                    }
                    if (b.Count > 0)
                        WriteBindings(serializer, b.Count, b.ToArray(), cont);
                    else
                        WriteBindings(serializer, 0, null, cont);
                }
                else
                    WriteBindings(serializer, 0, null, cont);
            }
            else
                WriteBindings(serializer, c, binds, cont);

        }

        /// <summary>
        /// Writes the count and array of bindings, then a sequence of data-binding entries that a
        /// null closes.
        /// </summary>
        private void WriteBindings(I.ISerializer serializer, int count, VBinding[] b, SelectionContext selContext)
        {
            // Find any bindings that applies - for now only data bindings
            if (count > 0)
            {
                var db = selContext != null && selContext.ContentOnly;
                // Drops empty slots and bindings whose source is project data, and in content-only
                // mode also those whose source is scene data. The count follows the filtered
                // length, and an empty result is written as count 0 with a null array.
                b = b.Where((_b) => _b != null && !_b.SourceIsProjectData && (!db || !_b.SourceIsSceneData)).ToArray();
                count = b.Length;
            }

            serializer.Write(count);
            serializer.Write(count > 0 ? b : null);

            var bindings = bindingsArraySegment;
            VBinding[] binds = bindings.Array;
            int myCount = bindings.Count;


            // Only a non-target collection writes data-binding entries, and only for its bindings
            // not already written above. Content-only mode limits them to bindings whose target
            // proxy is the owner, written with level -1. Otherwise the selection container's level
            // is passed, or -1 without one.
            if (isTargetCollection == false && myCount > 0)
            {
                for (int i = 0; i < myCount; i++)
                {
                    if (b == null || b.Length == 0 || Array.IndexOf(b, binds[i]) < 0)
                    {
                        // This binding is not already serialized

                        // Always serialize data bindings
                        if (selContext != null && selContext.ContentOnly)
                        {
                            if (binds[i].TargetProxyC == this.Owner)
                                binds[i].SerializeDataBinding(serializer, -1, selContext);
                        }
                        else
                            binds[i].SerializeDataBinding(serializer, selContext?.Selection.Container?.Level ?? -1, selContext);
                    }
                }
            }

            // Entries read on load but not yet turned into bindings are written back as name and
            // member pairs, so another save keeps them. Content-only mode keeps those whose member
            // belongs to this owner; otherwise only members whose owner lies deeper than the
            // container level.
            if (_deser_data_bindings != null && _deser_data_bindings.Count > 0)
                foreach (var b2 in _deser_data_bindings)
                {
                    if (selContext != null && selContext.ContentOnly)
                    {
                        if (b2.Item2.Owner == this.Owner)
                        {
                            serializer.Write(b2.Item1);
                            serializer.Write(b2.Item2);
                        }
                    }
                    else
                    {
                        var lvl = selContext?.Selection.Container?.Level ?? -1;
                        if (b2.Item2.Owner.Level > lvl)
                        {
                            serializer.Write(b2.Item1);
                            serializer.Write(b2.Item2);
                        }
                    }
                }

            // Ends the entry sequence; Deserialize reads entries until DeserializeDataBinding
            // yields null.
            serializer.WriteNull();
        }

        /// <summary>
        /// Pending data-binding entries read by Deserialize, each a string and a member; null when
        /// none are pending.
        /// </summary>
        List<Tuple<string, IMember>> _deser_data_bindings;
        /// <summary>
        /// Reads fields in the order Serialize writes them. The segment wraps the read array with
        /// the read count, or the shared empty array when the array is null. Disposed listeners are
        /// not attached here; OnDeserialization(object) attaches them.
        /// </summary>
        void I.IVSerializable.Deserialize(I.IDeserializer deserializer, Runtime.StreamingContext context)
        {
            deserializer.ReadVersion(2);
            owner = (VComponent)deserializer.ReadObject();
            isTargetCollection = deserializer.ReadBoolean();
            var count = deserializer.ReadInt32();

            var a = (VBinding[])deserializer.ReadObject();
            bindingsArraySegment = a != null ? new ArraySegment<VBinding>(a, 0, count) : new ArraySegment<VBinding>(emptyBindings, 0, 0);

            while (true)
            {
                var b = VBinding.DeserializeDataBinding(deserializer);
                if (b == null)
                    break;

                if (_deser_data_bindings == null)
                    _deser_data_bindings = new List<Tuple<string, IMember>>();
                _deser_data_bindings.Add(b);
            }
        }

        /// <summary>
        /// True when there are bindings or pending entries left to write.
        /// </summary>
        internal bool NeedSerialization() { return Count > 0 || (_deser_data_bindings != null && _deser_data_bindings.Count > 0); }

        /// <summary>
        /// Tries to create each pending data binding. Each one created is removed, and the index
        /// steps back to stay on the next entry. The list becomes null once all are created;
        /// failures stay pending for a later save.
        /// </summary>
        void I.IFinalDeserializationCallback.OnDeserialization(object sender, Runtime.StreamingContext context)
        {
            if (_deser_data_bindings != null)
            {
                for (var i = 0; i < _deser_data_bindings.Count; i++)
                    if (VBinding.DeserializeDataBindingCreate(sender as I.IDeserializer, owner, _deser_data_bindings[i], context))
                    {
                        _deser_data_bindings.RemoveAt(i);
                        i--;
                    }

                if (_deser_data_bindings.Count == 0)
                    _deser_data_bindings = null;
            }
        }

        /// <summary>
        /// Deserialize fills the segment without subscribing, so binding_Disposed is attached here;
        /// without it, disposing a loaded binding would leave it in the collection.
        /// </summary>
        public void OnDeserialization(object sender)
        {
            // Hook up listeners
            var bindings = this.bindingsArraySegment;
            VBinding[] b = bindings.Array;
            for (int i = 0, c = bindings.Count; i < c; i++)
                b[i].Disposed += binding_Disposed;

            SetAllSourceGroups();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes bindings starting from the last; each disposal removes its binding through
        /// binding_Disposed, and the loop ends once those removals bring the count to zero.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
                while (bindingsArraySegment.Count > 0)
                    bindingsArraySegment.Array[bindingsArraySegment.Count - 1].Dispose();
        }
    }
}
