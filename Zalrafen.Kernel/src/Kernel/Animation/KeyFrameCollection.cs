/*
 * Keeps one slice's key frames for a channel in an array sorted by position, with only the first
 * keyFrameCount slots in use. Inserts go through FindInsertionIndex and InternalAdd, and removals
 * through KeyFrameDisposed. A position change either re-sorts the array or refreshes the cached
 * first and last positions. After each change, FixUpToEnd calls Setup on the affected frames so
 * each knows its index, neighbours and the count, and structural changes bump generation so open
 * enumerators fail. BeginUpdate and EndUpdate nest: while the counter is above zero, change events
 * are held back, and closing the outermost update validates and raises CollectionChanged once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Animation
{
    public abstract class KeyFrameCollection : System.Collections.ICollection, System.Collections.IComparer, IVSerializable, IDeserializationCallback
    {
        protected ChannelBase channel;
        protected Slice slice;
        /// <summary>
        /// Sorted ascending by Position; slots from keyFrameCount onwards are spare capacity or
        /// null.
        /// </summary>
        protected KeyFrameBase[] keyFrames;
        protected int keyFrameCount;

        public ChannelBase Channel { get { return channel; } }
        public Slice Slice { get { return slice; } }

        /// <summary>
        /// Bumped on insert, removal and Sort; each enumerator records it and throws once it
        /// differs. SetKeyFramesInternal does not bump it.
        /// </summary>
        private int generation;

        // for design time mode
        private double firstPosition;
        /// <summary>
        /// Cached by FixUpBounds from the first and last used slots; NaN after an empty collection
        /// is fixed up, and 0 before any fix-up has run.
        /// </summary>
        private double lastPosition;

        public double FirstPosition { get { return firstPosition; } }
        public double LastPosition { get { return lastPosition; } }

        // invalidate on key frame remove and on collection changes
        private bool invalid;
        public bool Invalid { get { return invalid; } }

        // key frames and collection, can not be serialized, done by the channel
        protected bool isDisposed;


        public event System.EventHandler CollectionChanged;

        /// <summary>
        /// Suppressed while an update is open; EndUpdate raises it once when the outermost update
        /// closes, so nested changes give a single event.
        /// </summary>
        virtual protected void OnCollectionChanged()
        {
            // Don't fire events while updateing
            if (updateCounter <= 0) CollectionChanged?.Invoke(this, null);
        }

        protected KeyFrameCollection(ChannelBase channel, Slice slice)
        {
            if (channel == null) throw new ArgumentNullException("channel", "No channel specified");
            if (slice == null) throw new ArgumentNullException("slice", "No slice specified");

            this.channel = channel;
            this.slice = slice;
        }

        internal void SetKeyFramesInternal(KeyFrameBase[] kfs)
        {
            // Works on a copy of the caller's array, so later edits to kfs do not reach the
            // collection; the copy has no spare slot, so the next insert grows it.
            this.keyFrames = (KeyFrameBase[])kfs.Clone();
            this.keyFrameCount = kfs.Length;

            FixUpAll();

            invalid = true;
            Validate();
        }

        // ------------------------------------------------------------------
        // update counter 

        int updateCounter;
        virtual public void BeginUpdate()
        {
            updateCounter++;
        }

        virtual public void EndUpdate()
        {
            // An unmatched EndUpdate is clamped back to 0 rather than going negative; only the
            // call that closes the outermost update validates and notifies.
            if (--updateCounter <= 0)
            {
                updateCounter = 0;
                Validate();
                OnCollectionChanged();
            }
        }

        // ------------------------------------------------------------------
        // validation

        public void Validate()
        {
            // Frames are validated only when the collection flag is set, and whole passes repeat
            // while anything sets the flag again during one, for example a key frame's Validate.
            while (invalid)
            {
                invalid = false;

                for (int i = 0; i < keyFrameCount; i++)
                {
                    keyFrames[i].Validate();
                }
            }
        }


        // ------------------------------------------------------------------
        // serialiszation


        void IVSerializable.Serialize(IO.ISerializer serializer, StreamingContext context)
        {
            this.Serialize(serializer, context);
        }

        protected virtual void Serialize(IO.ISerializer serializer, StreamingContext context)
        {
            // Layout: version 1, channel and slice as references, the count, then the array or
            // null when empty. Subclasses append their own data after this, so Deserialize must
            // read the same fields in the same order.
            serializer.WriteVersion(1);
            serializer.Write(channel); // id ref

            serializer.Write(slice); // id ref

            serializer.Write(this.keyFrameCount);
            serializer.Write(this.keyFrameCount == 0 ? null : this.keyFrames);
        }

        void IVSerializable.Deserialize(IO.IDeserializer deserializer, StreamingContext context)
        {
            this.Deserialize(deserializer, context);
        }

        protected virtual void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
        {
            // Only restores raw fields; frame links and cached bounds are rebuilt in
            // OnDeserialization once the whole graph has been read.
            deserializer.ReadVersion(1);
            this.channel = (ChannelBase)deserializer.ReadObject();
            this.slice = (Slice)deserializer.ReadObject();

            this.keyFrameCount = deserializer.ReadInt32();
            this.keyFrames = (KeyFrameBase[])deserializer.ReadObject();
        }

        void IDeserializationCallback.OnDeserialization(object sender)
        {
            this.OnDeserialization(sender);
        }

        protected virtual void OnDeserialization(object sender)
        {
            // Relinks every frame and forces a validation pass now that all referenced objects
            // exist.
            FixUpAll();
            invalid = true;
            Validate();
        }

        // ------------------------------------------------------------------
        // collection

        #region Collection Members

        public bool IsSynchronized { get { return false; } }

        public int Count { get { return keyFrameCount; } }

        public void CopyTo(Array array, int index)
        {
            // Copies only the used slots, so spare capacity never reaches the target array.
            if (keyFrameCount > 0) Array.Copy(keyFrames, 0, array, index, keyFrameCount);
        }

        public object SyncRoot { get { return this; } }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Get an enumerator for the collection
        /// </summary>
        /// <returns></returns>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return new KeyFrameCollectionEnumerator(this, 0, this.keyFrameCount);
        }

        /// <summary>
        /// Get an enumerator for the collection
        /// </summary>
        /// <param name="start"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public System.Collections.IEnumerator GetEnumerator(int start, int length)
        {
            return new KeyFrameCollectionEnumerator(this, start, length);
        }

        /// <summary>
        /// Get an enumerator for a time range
        /// </summary>
        /// <param name="rangeStart"></param>
        /// <param name="rangeEnd"></param>
        /// <returns></returns>
        public System.Collections.IEnumerator GetEnumerator(double rangeStart, double rangeEnd)
        {
            // Includes the frame just before rangeStart so the range's start is covered. With
            // frames at 0, 10 and 20 and a range of 5 to 15, FindIndex gives start 1 (Before) and
            // end 2 (Before); start steps back to 0, so length is 3 and all three frames are
            // visited.
            int start, end; KeyFrameIndexRelation srel, erel;
            FindIndex(rangeStart, out start, out srel, rangeEnd, out end, out erel);

            // Returns null rather than an empty enumerator when the range starts after the last
            // frame or the collection is empty.
            if (srel == KeyFrameIndexRelation.After) return null;
            if (srel == KeyFrameIndexRelation.Before && start > 0) start--;
            int length = end - start + 1;

            if (length <= 0) return null;
            return new KeyFrameCollectionEnumerator(this, start, length);
        }


        /// <summary>
        /// Walks length slots from startIndex against the live array, and fails as soon as the
        /// collection's generation changes.
        /// </summary>
        private class KeyFrameCollectionEnumerator : System.Collections.IEnumerator
        {
            private KeyFrameCollection kfc;
            private int pos;
            private int gen;
            private int startIndex;
            private int length;

            public KeyFrameCollectionEnumerator(KeyFrameCollection kfc, int startIndex, int length)
            {
                this.kfc = kfc;
                this.gen = this.kfc.generation;
                this.startIndex = startIndex;
                this.length = length;
                // Starts one before the first slot so the first MoveNext lands on startIndex.
                this.pos = startIndex - 1;
            }


            public void Reset()
            {
                this.pos = startIndex - 1;
            }

            public object Current
            {
                get 
                {
                    if (this.kfc.generation != this.gen) throw new InvalidOperationException("collection has been modified");
                    // MoveNext checks only the requested length; the keyFrameCount bound makes a
                    // position past the used slots throw here.
                    if (this.pos < startIndex || this.pos >= startIndex + length || this.pos >= this.kfc.keyFrameCount)
                        throw new IndexOutOfRangeException();

                    return this.kfc.keyFrames[this.pos];
                }
            }

            public bool MoveNext()
            {
                if (this.kfc.generation != this.gen) throw new InvalidOperationException("collection has been modified");

                return ++this.pos < startIndex + length;
            }

        }

        #endregion

        // ------------------------------------------------------------------
        //  changes

        internal void KeyFrameDisposed(int index)
        {
            BeginUpdate();
            try
            {
                // An out-of-range index is ignored. The surrounding update makes the
                // CollectionChanged raised below fire only from EndUpdate.
                if (index < 0 || index >= this.keyFrameCount) return;
                
                // let the previous and next one recalc
                if (index > 0) this.keyFrames[index - 1].Invalidate();
                // Both neighbours lose a partner, so they are invalidated before the shift.
                if (index < this.keyFrameCount - 1) this.keyFrames[index + 1].Invalidate();
            
                // The hook runs while the frame still sits in its slot.
                OnKeyFrameRemoved(keyFrames[index]);

                // remove item
                int rest = this.keyFrameCount - index - 1;
                // Example: with 4 frames and index 1, rest is 2, slots 2 and 3 move to 1 and 2,
                // slot 3 is cleared and the count drops to 3.
                if (rest > 0) Array.Copy(keyFrames, index + 1, keyFrames, index, rest);
                this.keyFrames[--this.keyFrameCount] = null;

                // fixup bounds
                FixUpToEnd(index > 0 ? index - 1 : index);
                generation++;

                // collection has been changed
                OnCollectionChanged();
            }
            finally
            {
                EndUpdate();
            }
        }

        internal virtual void OnKeyFrameRemoved(KeyFrameBase kf)
        {
            // -
        }

        internal void KeyFramePositionChanged(int index)
        {
            this.BeginUpdate();
            try
            {
                double pos = this.keyFrames[index].Position;
                // The frame at index already holds its new position. The ends compare against
                // MinValue and MaxValue, so the first and last frames are checked against one
                // neighbour only.
                double prevPos = index > 0 ? this.keyFrames[index - 1].Position : Double.MinValue;
                double nextPos = index < this.keyFrameCount - 1 ? this.keyFrames[index + 1].Position : Double.MaxValue;

                // Out of order: Sort reorders, relinks and invalidates everything. Still in order:
                // only the cached first and last positions can have changed.
                if (pos < prevPos || pos > nextPos)
                {
                    this.Sort();
                }
                else
                {
                    FixUpBounds();
                }
            }
            finally
            {
                EndUpdate();
                // Called after EndUpdate so the counter is back at zero when no outer update is
                // open; OnAnimationChanged does nothing while one is.
                this.OnAnimationChanged(this);
            }
        }

        private bool InternalAdd(KeyFrameBase kf)
        {
            KeyFrameBase dummy;
            return InternalAdd(kf, out dummy);
        }

        private bool InternalAdd(KeyFrameBase kf, out KeyFrameBase existing)
        {
            // Returns false without touching the array when FindInsertionIndex gives -1; existing
            // is set only when a frame already sits at that position.
            existing = null;

            BeginUpdate();
            try
            {
                int insIndex = FindInsertionIndex(kf.Position, out existing);

                if (insIndex >= 0)
                {
                    GrowArray();

                    int rest = this.keyFrameCount - insIndex;
                    // Shifts the tail one slot right to open insIndex; GrowArray has ensured a
                    // spare slot.
                    if (rest > 0) Array.Copy(keyFrames, insIndex, keyFrames, insIndex + 1, rest);
                    keyFrames[insIndex] = kf;
                    keyFrameCount++;

                    // Starts one before insIndex because the previous frame's next neighbour is
                    // now kf.
                    FixUpToEnd(insIndex > 0 ? insIndex - 1 : insIndex);

                    kf.Invalidate();

                    generation++;
                    OnCollectionChanged();
                    return true; // inserted
                }
                else
                {
                    return false; // exist already at the same position
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        protected int FindInsertionIndex(double position)
        {
            KeyFrameBase dummy;
            return FindInsertionIndex(position, out dummy);
        }

        protected int FindInsertionIndex(double position, out KeyFrameBase existing)
        {
            // Returns the slot where a frame at position belongs, or -1 when one already exists
            // there within KF_TIME_DIFF_PRECISION (reported through existing) or insertion is
            // refused. For an empty collection FindIndex yields -1 with After, so the result is 0.
            existing = null;

            KeyFrameIndexRelation rel;
            int index = FindIndex(position, out rel);

            switch (rel)
            {
                case KeyFrameIndexRelation.Before: 
                    // Refused when, past the first slot, the frame that would follow has exactly
                    // RightGlue among its SingleGlue bits; existing stays null in that case.
                    if (index > 0 && (keyFrames[index].Flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.RightGlue)
                    {
                        return -1;
                    }
                    else
                    {
                        return index;
                    }
                // Past the last frame: append after it.
                case KeyFrameIndexRelation.After: return index + 1;
                case KeyFrameIndexRelation.Exact:
                default:
                    existing = keyFrames[index];
                    return -1;
            }
        }

        private void GrowArray()
        {
            // Starts at four slots and doubles when full. Math.Max covers a zero-length array, for
            // example after SetKeyFramesInternal with an empty array: 0 * 2 gives 0, so the new
            // size is 1.
            if (keyFrames == null)
            {
                this.keyFrames = new KeyFrameBase[4];
            }
            else if (keyFrameCount == keyFrames.Length)
            {
                KeyFrameBase[] tmp = new KeyFrameBase[Math.Max(keyFrameCount * 2, 1)];
                Array.Copy(keyFrames, 0, tmp, 0, keyFrameCount);
                this.keyFrames = tmp;
            }
        }

        internal void FixUpAll()
        {
            FixUpToEnd(0);
        }

        private void FixUpToEnd(int startIndex)
        {
            // Calls Setup on each frame from startIndex to the end with its index, the count, this
            // collection and its neighbours. The neighbour before startIndex is read from the
            // array, so starting mid-array still links correctly. Indexes after an insert or
            // removal all shift, which is why everything to the end is redone.
            KeyFrameBase prevKF = null;
            KeyFrameBase currKF = null;

            if (startIndex > 0) prevKF = this.keyFrames[startIndex - 1];

            for (int i = startIndex; i < this.keyFrameCount; i++)
            {
                currKF = this.keyFrames[i];
                currKF.Setup(i, this.keyFrameCount, this, prevKF, (i < this.keyFrameCount - 1 ? this.keyFrames[i + 1] : null));

                prevKF = currKF;
            }

            FixUpBounds();
        }

        private void FixUpBounds()
        {
            if (this.keyFrameCount > 0)
            {
                firstPosition = this.keyFrames[0].Position;
                lastPosition = this.keyFrames[this.keyFrameCount - 1].Position;
            }
            else
            {
                firstPosition = lastPosition = Double.NaN;
            }
        }

        public void Invalidate()
        {
            // Only flags the collection; no frame is touched until Validate runs, for example at
            // the end of an update.
            this.invalid = true;
        }

        public void Invalidate(int index)
        {
            Invalidate(index, 1);
        }

        public void InvalidateAll()
        {
            Invalidate(0, this.keyFrameCount);
        }

        public void Invalidate(int startIndex, int length)
        {
            // Indices outside the used slots are skipped, so ranges may overrun. Validate and
            // CollectionChanged are deferred to EndUpdate.
            BeginUpdate();
            try
            {
                for (int i = startIndex; i < startIndex + length; i++)
                {
                    if (i >= 0 && i < this.keyFrameCount) this.keyFrames[i].Invalidate();
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        public KeyFramePositionTest TestPosition(double p)
        {
            // Emptiness is checked first because the cached bounds are NaN or stale then.
            // Positions within KF_TIME_DIFF_PRECISION of an end count as inside: with the first
            // frame at 1.0, p = 0.999995 differs by 0.000005 and gives BetweenFirstAndLast.
            if (this.keyFrameCount == 0) return KeyFramePositionTest.NoKeyFrames;
            if (p < this.firstPosition && !DiffBelowPrecision(p, this.firstPosition)) return KeyFramePositionTest.BeforeFirst;
            if (p > this.lastPosition && !DiffBelowPrecision(p, this.lastPosition)) return KeyFramePositionTest.AfterLast;

            return KeyFramePositionTest.BetweenFirstAndLast;
        }

        /// <summary>
        /// Tolerance for every position comparison here, so positions closer than this count as the
        /// same position.
        /// </summary>
        internal static readonly Double KF_TIME_DIFF_PRECISION = 0.00001;

        /// <summary>
        /// Checks if the difference between 2 double values is too small
        /// </summary>
        /// <param name="value1">Value 1</param>
        /// <param name="value2">Value 2</param>
        /// <returns>True if the difference between values is below the specified precision</returns>
        static public bool DiffBelowPrecision(double value1, double value2)
        {
            // Strictly below: a difference equal to the tolerance does not count as the same
            // position.
            if (Math.Abs(value1 - value2) < KF_TIME_DIFF_PRECISION)
            {
                return true;
            }
            return false;
        }

        public KeyFrameBase SearchKeyFrame(double min, double pos, double max)
        {
            // Returns a frame matching pos within tolerance, otherwise the frame on the following
            // side of pos if it lies within [min, max]; null when pos is outside [min, max] or
            // nothing qualifies.
            if (pos < min || max < pos) return null;

            KeyFrameIndexRelation rel;
            int index = FindIndex(pos, out rel);

            switch (rel)
            {
                case KeyFrameIndexRelation.Exact: return this.keyFrames[index];

                case KeyFrameIndexRelation.After:
                    // After means pos lies past the last frame, so index is the last slot, or -1
                    // when empty.
                    if (index < 0) return null;
                    KeyFrameBase kf1 = this.keyFrames[index];
                    if (kf1.Position >= min) return kf1;
                    return null;

                case KeyFrameIndexRelation.Before:
                    // Before means index is the first frame after pos; the frame preceding pos is
                    // not considered.
                    KeyFrameBase kf2 = this.keyFrames[index];
                    if (kf2.Position <= max) return kf2;
                    return null;
                default:
                    return null;
            }            
        }

        public int FindIndex(double position, out KeyFrameIndexRelation relation)
        {
            // Returns the first frame at or after position: Exact when within tolerance, Before
            // when position lies ahead of it. Before the first frame gives 0 with Before; after
            // the last, or an empty collection, gives the last slot (-1 when empty) with After.
            // With frames at 0, 10 and 20, position 10.000001 gives 1 Exact and 12 gives 2 Before.
            switch (TestPosition(position))
            {
                case KeyFramePositionTest.BeforeFirst: relation = KeyFrameIndexRelation.Before; return 0;
                case KeyFramePositionTest.NoKeyFrames:
                case KeyFramePositionTest.AfterLast: relation = KeyFrameIndexRelation.After; return this.keyFrameCount - 1;
            }

            for (int i = 0; i < this.keyFrameCount; i++)
            {
                double t = keyFrames[i].Position;

                if (position <= t || DiffBelowPrecision(position, t))
                {
                    relation = DiffBelowPrecision(position, t) ? KeyFrameIndexRelation.Exact : KeyFrameIndexRelation.Before;
                    return i;
                }
            }

            relation = KeyFrameIndexRelation.After;
            return this.keyFrameCount - 1;
        }

        public void FindIndex(double pos1, out int index1, out KeyFrameIndexRelation relation1,
            double pos2, out int index2, out KeyFrameIndexRelation relation2)
        {

            // Gives the same results as two single FindIndex calls, in one pass. The search for
            // pos2 resumes at pos1's frame, so pos2 is not looked for before it. If pos1 lies past
            // the last frame, both keep these After defaults.
            index1 = index2 = this.keyFrameCount - 1;
            relation1 = relation2 = KeyFrameIndexRelation.After;

            KeyFramePositionTest test1 = TestPosition(pos1);
            KeyFramePositionTest test2 = TestPosition(pos2);

            // Both on the same side outside the frames, or both in an empty collection: answered
            // without scanning.
            if (test1 == test2)
            {
                switch (test1)
                {
                    case KeyFramePositionTest.BeforeFirst:
                        index1 = index2 = 0;
                        relation1 = relation2 = KeyFrameIndexRelation.Before;
                        return;
                    case KeyFramePositionTest.NoKeyFrames:
                    case KeyFramePositionTest.AfterLast:
                        index1 = index2 = this.keyFrameCount - 1;
                        relation1 = relation2 = KeyFrameIndexRelation.After;
                        return;
                }
            }

            for (int i = 0; i < this.keyFrameCount; i++)
            {
                double t = keyFrames[i].Position;

                if (pos1 <= t || DiffBelowPrecision(pos1, t))
                {
                    index1 = i;
                    relation1 = DiffBelowPrecision(pos1, t) ? KeyFrameIndexRelation.Exact : KeyFrameIndexRelation.Before;

                    for (; i < this.keyFrameCount; i++)
                    {
                        t = keyFrames[i].Position;

                        if (pos2 <= t || DiffBelowPrecision(pos2, t))
                        {
                            index2 = i;
                            relation2 = DiffBelowPrecision(pos2, t) ? KeyFrameIndexRelation.Exact : KeyFrameIndexRelation.Before;

                            return;
                        }
                    }

                    return;
                }
            }
        }

        public abstract void Animate(Object sender, double position, AnimateMode mode, StateConnection scrubConnection);

        public abstract object GetValueAt(double position);

        public KeyFrameBase this[int index]
        {
            get
            {
                // Out-of-range indices give null instead of throwing.
                if (index < 0 || index >= this.keyFrameCount) return null;
                return keyFrames[index];
            }
        }

        public void Sort()
        {
            // Bumps generation first so open enumerators fail. It then orders the used slots by
            // Position through Compare, relinks, and invalidates every frame.
            generation++;
            Array.Sort(keyFrames, 0, keyFrameCount, this);
            FixUpAll();
            InvalidateAll();
        }

        public void RemoveAt(int index)
        {
            if (index < 0 || index >= this.keyFrameCount) return;

            // Only disposes the frame; the array itself changes in KeyFrameDisposed, not here.
            keyFrames[index].Dispose();
        }

        protected abstract KeyFrameBase CreateKeyFrameInternal(double position);

        public KeyFrameBase CreateKeyFrame(double position)
        {
            return _GetOrCreateKeyFrame(position, false);
        }

        public KeyFrameBase GetOrCreateKeyFrame(double position)
        {
            return _GetOrCreateKeyFrame(position, true);
        }

        private KeyFrameBase _GetOrCreateKeyFrame(double position, bool returnExisting)
        {
            // A candidate is always built first. If inserted, its value is initialised from
            // channel.SetValue(NOVALUE) passed through AdjustValueForNewKeyframe; any exception
            // there is swallowed and the frame stays inserted. Otherwise the candidate is
            // disposed, and with returnExisting the frame already at that position is returned,
            // which is null when insertion was refused for a glue flag.
            KeyFrameBase newOne = CreateKeyFrameInternal(position);
            KeyFrameBase oldOne = null;

            BeginUpdate();
            try
            {
                if (newOne != null && InternalAdd(newOne, out oldOne))
                {
                    try
                    {
                        newOne.SetValue(newOne.AdjustValueForNewKeyframe(channel.SetValue(KeyFrameBase.NOVALUE)));
                    }
                    catch
                    {
                        // ignore
                    }

                    return newOne;
                }
                else
                {
                    if (newOne != null) newOne.Dispose();

                    return returnExisting ? oldOne : null;
                }
            }
            finally
            {
                EndUpdate();
            }
        }



        #region IComparer Members

        public int Compare(object x, object y)
        {
            // Orders by Position only, equal positions comparing as 0; arguments that are not key
            // frames throw.
            KeyFrameBase kf1 = x as KeyFrameBase;
            KeyFrameBase kf2 = y as KeyFrameBase;

            if (kf1 == null || kf2 == null) throw new ArgumentException();

            if (kf1.Position < kf2.Position) return -1;
            if (kf1.Position > kf2.Position) return 1;
            return 0;
        }

        #endregion



        /// <summary>
        /// Get the bounds of the collection 
        /// </summary>
        /// <param name="xMin"></param>
        /// <param name="yMin"></param>
        /// <param name="xMax"></param>
        /// <param name="yMax"></param>
        /// <returns>false if collection is empty</returns>
        public virtual bool GetCollectionBounds(out double xMin, out double yMin, out double xMax, out double yMax)
        {
            // X bounds are the cached first and last positions, so they are NaN for an emptied
            // collection.
            xMin = FirstPosition;
            xMax = LastPosition;

            yMin = double.NaN;
            yMax = double.NaN;

            if (this.keyFrameCount == 0) return false;

            for (int i = 0; i < this.keyFrameCount; i++)
            {
                double v = this.keyFrames[i].GetDoubleValue();

                // A NaN value is taken only while the running bound is still NaN, so NaN entries
                // are skipped once a number is seen: values NaN, 3, 1 give yMin 1 and yMax 3. All
                // NaN leaves both NaN.
                if (double.IsNaN(yMin) || (!double.IsNaN(v) && v < yMin)) yMin = v;
                if (double.IsNaN(yMax) || (!double.IsNaN(v) && v > yMax)) yMax = v;
            }

            return true;
        }

        /// <summary>
        /// Toggles the animation change event
        /// Do not raise this events while updating!!!
        /// </summary>
        /// <param name="parameter">The object to be passed to the channel </param>
        internal void OnAnimationChanged(Object parameter)
        {
            // Unlike CollectionChanged, this is not raised again by EndUpdate, so a call made
            // during an update is dropped.
            if (this.updateCounter <= 0)
            {
                channel?.OnAnimationChanged(parameter);
            }
        }
    }
}
