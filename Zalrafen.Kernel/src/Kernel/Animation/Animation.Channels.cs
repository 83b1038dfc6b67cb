/*
 * Holds an animation's channels in a growable array with an explicit count, and exposes them as an
 * IList with lookups by index, Guid, full name, data-channel name and controlled member. Insert,
 * RemoveAt, Clear and the On* helpers bump a generation counter that enumerators compare when
 * Current is read. They also raise Added, Removed or Moved events, each Added or Removed event
 * followed by its Late counterpart. Channels added through Add are watched for Disposed so that a
 * disposed channel leaves the collection, while RemoveAt itself disposes the channel it removes.
 * Serialization writes the animation, the count and the array, filtered to flagged channels for a
 * matching selection context, and OnDeserialization re-subscribes the Disposed handlers.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Animation
{

    // Base Class
    [Localizable(false)]
    public class ChannelCollectionBase : IList, IVSerializable, IDeserializationCallback
    {
        public event ChannelEventHandler ChannelAdded;
        public event ChannelEventHandler ChannelRemoved;

        public event ChannelEventHandler ChannelAddedLate;
        public event ChannelEventHandler ChannelRemovedLate;

        public event ChannelEventHandler ChannelMoved;
        
        /// <summary>
        /// Backing array: only the first channelCount slots hold channels, the rest are null; it
        /// starts at length 4, doubles when full, and becomes null when the last channel is
        /// removed.
        /// </summary>
        ChannelBase[] channels;
        int channelCount;

        /// <summary>
        /// Compared by enumerators to detect changes made after they were created.
        /// </summary>
        int generation;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        Animation animation;
        public Animation Animation
        {
            get { return this.animation; }
        }

        public ChannelCollectionBase(Animation animation)
        {
            if (animation == null)
                throw new ArgumentNullException("animation");
            this.animation = animation;
        }


        #region IVSerializable Member

        public virtual void Serialize(ISerializer serializer, StreamingContext context)
        {
            SelectionContext sc = context.Context as SelectionContext;
            // Selective mode applies only when the context carries a selection whose container is
            // this animation's parent.
            bool isSel =
                sc != null && animation.Parent == sc.Selection.Container;

            serializer.WriteVersion(1);
            serializer.Write(this.animation);
            if (isSel)
            {
                ArrayList l = new ArrayList();
                // In selective mode only channels whose tree node is flagged needSerialization are
                // written.
                for (int i = 0; i < channelCount; i++)
                    if (this.channels[i].TreeNode.needSerialization)
                        l.Add(channels[i]);
                if (l.Count > 0)
                {
                    serializer.Write(l.Count);
                    serializer.Write((ChannelBase[])l.ToArray(typeof(ChannelBase)));
                }
                else
                {
                    serializer.Write(0);
                    // An empty selection still writes a count and an array slot (0 and null), so
                    // Deserialize reads the same layout.
                    serializer.WriteNull();
                }
            }
            else
            {
                serializer.Write(this.channelCount);
                // The whole backing array is written, which can be longer than the count; since
                // the count is stored separately, the extra null slots stay unused after reading.
                serializer.Write(this.channelCount == 0 ? null : this.channels);
            }
        }

        public virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);
            // Reads in exactly the order Serialize writes: animation, count, array.
            this.animation = (Animation)deserializer.ReadObject();
            this.channelCount = deserializer.ReadInt32();
            this.channels = (ChannelBase[])deserializer.ReadObject();
        }

        public virtual void OnDeserialization(object sender)
        {
            // Event subscriptions are not serialized, so the Disposed handler is attached again
            // for each restored channel.
            for (int i = 0; i < this.channelCount; i++)
                this.HookEvents(this.channels[i]);
        }

        protected void HookEvents(ChannelBase channel)
        {
            channel.Disposed += channel_Disposed;
        }

        protected void UnhookEvents(ChannelBase channel)
        {
            channel.Disposed -= channel_Disposed;
        }

        #endregion

        #region IList Members

        public bool IsReadOnly
        {
            get { return false; }
        }
        object IList.this[int index]
        {
            get { return this[index]; }
            // Channels cannot be replaced in place through IList.
            set { throw new NotSupportedException(); }
        }

        public ChannelBase this[int index]
        {
            // Only the backing array's bounds are checked: an index between Count and the array
            // length returns null instead of throwing.
            get { return this.channels[index]; }
        }

        public ChannelBase this[Guid id]
        {
            get
            {
                // Linear search; the first channel with that ID wins.
                for (int i = 0; i < this.channelCount; i++)
                    if (this.channels[i].ID == id)
                        return this.channels[i];
                return null;
            }
        }

        public ChannelBase this[string fullName]
        {
            get
            {
                if (fullName == null) return null;
                // A 32-character name that parses as a non-empty Guid in "N" form (32 hex digits
                // without hyphens) is looked up by ID only, and a miss returns null without trying
                // the name match.
                if (fullName.Length == 32) {
                    Guid id;
                    if (Guid.TryParseExact(fullName, "N", out id) && id != Guid.Empty)
                        return this[id];
                }
                // Otherwise matches the full name of each channel's tree node, skipping channels
                // that have none.
                for (int i = 0; i < channelCount; i++) {
                    var t = channels[i].TreeNode;
                    if (t != null && t.FullName == fullName)
                        return channels[i];
                }
                return null;
            }
        }

        public ChannelBase GetDataChannel(string fullName)
        {
            if (fullName != null) 
                for (int i = 0; i < channelCount; i++) {
                    var c = channels[i];
                    // Unlike the string indexer, only data channels are considered and no Guid
                    // form is tried.
                    if (c.IsDataChannel)
                        if (c?.TreeNode?.FullName == fullName)
                            return c;
                }
            return null;
        }

        /// <summary>
        /// Returns the Channel controlling the given property.
        /// </summary>
        public ChannelBase this[IMember member]
        {
            get
            {
                if (null == member)
                    return null;

                for (int i = 0; i < this.channelCount; i++)
                {
                    ChannelBase c = this.channels[i];
                    // A channel matches when the member is either its primary or its secondary
                    // member.
                    if (c.Member == member || c.Member2 == member)
                        return c;
                }
                return null;
            }
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (ChannelBase)value);
        }
        void Insert(int index, ChannelBase channel)
        {
            // Growth example: with 4 of 4 slots used, the array is copied into a new array of 8
            // before shifting.
            if (this.channels == null)
                this.channels = new ChannelBase[4];
            else
                if (this.channelCount == this.channels.Length)
                {
                    ChannelBase[] tmp = new ChannelBase[this.channels.Length * 2];
                    Array.Copy(this.channels, 0, tmp, 0, this.channels.Length);
                    this.channels = tmp;
                }
            // Moves the slots from index onward up by one to open a gap; inserting at the end
            // copies nothing.
            Array.Copy(this.channels, index, this.channels, index + 1, this.channelCount - index);
            this.channelCount++;
            this.channels[index] = channel;

            this.generation++;

            // Inserting anywhere but the end raises only ChannelMoved, not ChannelAdded; this path
            // also leaves the Disposed event unsubscribed, unlike Add.
            if (index != this.channelCount - 1)
            {
                if (this.ChannelMoved != null) this.ChannelMoved(this, channel);
            }
            else
            {
                if (this.ChannelAdded != null) this.ChannelAdded(this, channel);
                if (this.ChannelAddedLate != null) this.ChannelAddedLate(this, channel);
            }
        }

        int IList.Add(object value)
        {
            return Add((ChannelBase)value);
        }
        int Add(ChannelBase channel)
        {
            Insert(this.channelCount, channel);
            // The Disposed handler is attached after the Added events have been raised.
            this.HookEvents(channel);
            return this.channelCount - 1;
        }

        void IList.Remove(object value)
        {
            Remove((ChannelBase)value);
        }
        void Remove(ChannelBase channel)
        {
            int index = this.IndexOf(channel);
            // Removing a channel that is not in the collection does nothing.
            if (index >= 0)
                ((IList)this).RemoveAt(index);
        }

        void IList.RemoveAt(int index)
        {
            if (index >= 0 && index < this.channelCount)
            {
                ChannelBase channel = this.channels[index];

                // Unsubscribing before the Dispose call below keeps a Disposed event raised there
                // from re-entering Remove.
                channel.Disposed -= channel_Disposed;
                Array.Copy(this.channels, index + 1, this.channels, index, this.channelCount - index - 1);
                // Clears the vacated last slot so the array holds no reference to the removed
                // channel.
                this.channels[--this.channelCount] = null;

                this.generation++;

                // An empty collection drops its array, and the next Insert allocates a new one.
                if (this.channelCount == 0)
                    this.channels = null;

                if (this.ChannelRemoved != null) this.ChannelRemoved(this, channel);
                if (this.ChannelRemovedLate != null) this.ChannelRemovedLate(this, channel);

                this.UnhookEvents(channel);
                // The collection owns removed channels and disposes them after the Removed events
                // have fired.
                channel.Dispose();
            }
            else
            {
                throw new AnimationException("Illegal channel index!");
            }
        }

        public void Clear()
        {
            // Removing from the end avoids shifting; each removal disposes its channel and raises
            // per-channel Removed events.
            while (this.channelCount > 0)
                ((IList)this).RemoveAt(this.channelCount - 1);
            this.channels = null;
            this.channelCount = 0;

            this.generation++;
            // After all the per-channel events, a final Removed pair with a null channel reports
            // the clear as a whole.
            if (this.ChannelRemoved != null) this.ChannelRemoved(this, null);
            if (this.ChannelRemovedLate != null) this.ChannelRemovedLate(this, null);
        }
        bool IList.Contains(object value)
        {
            return Contains((ChannelBase)value);
        }
        public bool Contains(ChannelBase channel)
        {
            if (this.IndexOf(channel) >= 0)
                return true;
            return false;
        }

        int IList.IndexOf(object value)
        {
            return IndexOf((ChannelBase)value);
        }
        public int IndexOf(ChannelBase channel)
        {
            // Uses Equals and returns the first match, or -1.
            for (int i = 0; i < this.channelCount; i++)
                if (this.channels[i].Equals(channel))
                    return i;
            return -1;
        }

        #endregion
        #region ICollection Members
        public bool IsFixedSize
        {
            get { return false; }
        }
        public bool IsSynchronized
        {
            get { return false; }
        }
        public int Count
        {
            get { return this.channelCount; }
        }

        public void CopyTo(Array array, int index)
        {
            // Copies only the used slots, and nothing when the collection is empty.
            if (this.channelCount > 0)
                Array.Copy(this.channels, 0, array, index, this.channelCount);
        }

        public object SyncRoot
        {
            get { return null; }
        }
        #endregion
        #region IEnumerable Members
        public IEnumerator GetEnumerator()
        {
            return new ChannelCollectionBaseEnumerator(this);
        }

        #endregion

        /// <summary>
        /// Moves a channel within the collection; a target past the end is clamped to the last
        /// slot, e.g. with 5 channels, moving index 1 to 10 shifts slots 2..4 down and puts the
        /// channel at 4. Generation is left unchanged.
        /// </summary>
        public void Move(ChannelBase channel, int newIndex)
        {
            int oldIndex = this.IndexOf(channel);
            if (oldIndex != -1)
            {
                if (newIndex >= 0)
                {
                    if (newIndex >= this.channelCount)
                        newIndex = this.channelCount - 1;

                    ChannelBase temp = channel;
                    if (newIndex > oldIndex)
                    {
                        Array.Copy(this.channels, oldIndex + 1, this.channels, oldIndex, newIndex - oldIndex);
                        this.channels[newIndex] = temp;
                    }
                    else if (newIndex < oldIndex)
                    {
                        Array.Copy(this.channels, newIndex, this.channels, newIndex + 1, oldIndex - newIndex);
                        this.channels[newIndex] = temp;
                    }

                    if (this.ChannelMoved != null) 
                        this.ChannelMoved(this, channel);
                }
                else
                {
                    throw new AnimationException("Negative channel index!");
                }
            }
            else
            {
                throw new AnimationException("Channel not found in channel collection!");
            }
        }

        /// <summary>
        /// Lets code outside the collection announce a change it made, bumping the generation and
        /// raising the matching events.
        /// </summary>
        public void OnChannelAdded(ChannelBase channel)
        {
            this.generation++;
            if (this.ChannelAdded != null) this.ChannelAdded(this, channel);
            if (this.ChannelAddedLate != null) this.ChannelAddedLate(this, channel);
        }
        public void OnChannelRemoved(ChannelBase channel)
        {
            this.generation++;
            if (this.ChannelRemoved != null) this.ChannelRemoved(this, channel);
            if (this.ChannelRemovedLate != null) this.ChannelRemovedLate(this, channel);
        }
        public void OnChannelMoved(ChannelBase channel)
        {
            this.generation++;
            if (this.ChannelMoved != null) 
                this.ChannelMoved(this, channel);
        }


        /// <summary>
        /// Enumerates by position over the live array; only Current checks the generation.
        /// </summary>
        class ChannelCollectionBaseEnumerator : IEnumerator
        {
            private int pos = -1;
            private ChannelCollectionBase coll;
            private int generation;

            public ChannelCollectionBaseEnumerator(ChannelCollectionBase coll)
            {
                this.coll = coll;
                this.generation = coll.generation;
            }

            #region IEnumerator Members

            public void Reset()
            {
                this.pos = -1;
            }

            public object Current
            {
                get
                {
                    // A change since creation is reported on the first Current read, not by
                    // MoveNext.
                    if (generation != coll.generation)
                        throw new System.InvalidOperationException("collection has been modified");
                    if (pos < 0 || pos >= coll.channelCount)
                        throw new System.IndexOutOfRangeException();
                    return coll.channels[pos];
                }
            }

            public bool MoveNext()
            {
                // Advancing past the end simply returns false; Reset starts again from before the
                // first slot.
                return ++pos < coll.channelCount;
            }

            #endregion
        }

        void channel_Disposed(object sender, EventArgs e)
        {
            // A channel that disposes itself while subscribed is removed here; Remove ignores
            // channels that are already gone.
            if (sender is ChannelBase)
                this.Remove((ChannelBase)sender);
        }
    }
}
