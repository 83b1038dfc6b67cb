/*
 * Keeps one key frame collection per animation channel for a single slice of an animation, and
 * plays those collections back together. The channel-to-collection map is kept in step with the
 * animation's channel list through ChannelAdded/ChannelRemoved handlers, and each collection's
 * Animate is chained into one multicast delegate that Animate and Reanimate invoke. Serialize
 * writes the header fields, channel/collection pairs and stops. Deserialize only parks the pairs
 * in a temporary array, so OnDeserialization must run afterwards to rebuild the map and hook
 * events. The slice name is either set explicitly or built from the state marks that refer to this
 * slice, and CloneSlice copies time marks, key frames, state marks and glue into a new slice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Animation
{
	[Localizable(false)]
	public class Slice : ISlice, IVSerializable, IDisposableEx, IDisposable, IDeserializationCallback
	{
		#region Fields
		/// <summary>
		/// Explicit name; null means the slice is auto-named, and the setter stores whitespace-only
		/// input as null.
		/// </summary>
		string name;
		/// <summary>
		/// Cached automatic name; null forces AutoName to rebuild it on its next read.
		/// </summary>
		string autoName;      
		uint ordinal;
		Animation animation;
		bool            disposed;
        object         designTag;
		StopCollection  stops;
		/// <summary>
		/// Position and mode from the latest Animate call, replayed by Reanimate.
		/// </summary>
		double lastPosition;
		AnimateMode lastMode;
		/// <summary>
		/// Multicast of every stored collection's Animate; each add or remove in kfcForChannel is
		/// paired with an add or remove here so both stay in step.
		/// </summary>
		AnimateEventHandler     kfcHandlers;
		/// <summary>
		/// Flat array alternating channel and collection, filled by Deserialize and used and
		/// released by OnDeserialization.
		/// </summary>
		object[]    deserializedKFC;
		/// <summary>
		/// Maps ChannelBase to its KeyFrameCollection; channels whose collection factory returned
		/// null have no entry.
		/// </summary>
		Hashtable kfcForChannel = new Hashtable();
	    #endregion

        #region Constructor

        /// <summary>
        /// The first argument is ignored, so name stays null and a new slice starts auto-named.
        /// Collections for channels already present are created here, and channels added later
        /// arrive through slice_ChannelAdded once HookEvents runs.
        /// </summary>
        public Slice(string name_not_used, uint ordinal, Animation animation)		
		{
			this.ordinal = ordinal;
			this.animation = animation;
            AddExitingChannels(animation.Channels);
			stops = new StopCollection(this);
			HookEvents();
        }
        /// <summary>
        /// Runs only when Dispose was not called; Dispose(false) just sets the disposed flag and
        /// touches no other objects.
        /// </summary>
        ~Slice()
        {
            Dispose(false);
        }
        #endregion
        
        private void HookEvents()
		{
			animation.Channels.ChannelAdded     +=new ChannelEventHandler(slice_ChannelAdded);
			animation.Channels.ChannelRemoved   +=new ChannelEventHandler(slice_ChannelRemoved);
		}
        private void HookEvents(KeyFrameCollection kfc)
		{
			kfc.CollectionChanged   += new EventHandler(kfc_CollectionChanged);
		}

        /// <summary>
        /// Unsubscribing with a new delegate instance works because delegates compare equal by
        /// target and method.
        /// </summary>
        private void UnookEvents()
        {
            animation.Channels.ChannelAdded -= new ChannelEventHandler(slice_ChannelAdded);
            animation.Channels.ChannelRemoved -= new ChannelEventHandler(slice_ChannelRemoved);
        }
        private void UnookEvents(KeyFrameCollection kfc)
        {
            kfc.CollectionChanged -= new EventHandler(kfc_CollectionChanged);
        }

		/// <summary>
		/// Yields null for a channel with no entry; the as-cast also yields null if the stored
		/// value is not a KeyFrameCollection.
		/// </summary>
		public KeyFrameCollection this[ChannelBase ch]
		{
			get { return kfcForChannel[ch] as KeyFrameCollection; }
		}
		
#region IVSerializable members
		/// <summary>
		/// Output order is version, name, ordinal, animation, design tag, pair count, pairs and
		/// stops, and Deserialize reads in that same order. A partial write happens when the
		/// context holds a SelectionContext whose selection container is the animation's parent.
		/// </summary>
		public void Serialize(ISerializer serializer, StreamingContext context)
		{
            SelectionContext selc = context.Context as SelectionContext;
			
			bool partial = (selc != null && object.ReferenceEquals(animation.Parent, selc.Selection.Container));

			serializer.WriteVersion(1);
			serializer.Write(name);
			serializer.Write(ordinal);
			serializer.Write(animation);
			serializer.Write(designTag, SkipLevel.Design);

			if (partial)
			{
				// Keys and values are stored alternately, so the pair count is half the list
				// length, e.g. three qualifying channels give six entries and a written count of
				// 3. Only pairs with a non-null collection whose channel's
				// TreeNode.needSerialization is set are kept.
				ArrayList nhash = new ArrayList();
				foreach (DictionaryEntry item in kfcForChannel)
					if (item.Value != null && ((ChannelBase)item.Key).TreeNode.needSerialization)
					{
						nhash.Add(item.Key);
						nhash.Add(item.Value);                        
					}
				
				if (nhash.Count > 0)
				{
					serializer.Write(nhash.Count / 2);
					for (int i=0;i<nhash.Count/2;i++)
					{
						serializer.Write(nhash[i*2+0]);
						serializer.Write(nhash[i*2+1]);
					}
				} else {
					serializer.Write(0);
				}
			} else {
				// Full write: every map entry, including any with a null value.
				serializer.Write(kfcForChannel.Count);
				foreach (DictionaryEntry item in kfcForChannel)
				{
					serializer.Write(item.Key);
					serializer.Write(item.Value);
				}
			}

			serializer.Write(stops);
		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			name = deserializer.ReadString();
            ordinal = deserializer.ReadUInt32();
		    animation = (Animation)deserializer.ReadObject();
			
			designTag = deserializer.ReadObject();

            // read temp kfc list as we can hook events only when the animation is already available
            int count = deserializer.ReadInt32();
            
			// Each pair holds two objects, so a count of 4 reads 8 objects in channel, collection
			// order.
			deserializedKFC=new object[count*2];

			for (int i=0;i<count*2;i++)
			   deserializedKFC[i] = deserializer.ReadObject();

			stops = (StopCollection)deserializer.ReadObject();
        }


		/// <summary>
		/// The design tag is given this slice as owner. The map built by the field initializer is
		/// replaced with a fresh one, and pairs with a null collection are dropped. Each kept
		/// collection is hooked and joined to the Animate delegate, exactly as slice_ChannelAdded
		/// does.
		/// </summary>
		public void OnDeserialization(Object sender) 
		{
		   IDesignTag tag = designTag as IDesignTag;
		   if (tag != null)
		       tag.Owner = this;

		   HookEvents();
		   kfcForChannel = new Hashtable();

            for (int i = 0; i < deserializedKFC.Length / 2; i++)
			{
				ChannelBase      cb  = (ChannelBase)deserializedKFC[i*2+0];
				KeyFrameCollection kfc = (KeyFrameCollection)deserializedKFC[i*2+1];
			   	
				if (kfc != null)
				{
					HookEvents(kfc);
					kfcForChannel.Add(cb,kfc);
					kfcHandlers += kfc.Animate;
				}
            }

			deserializedKFC = null;
        }


#endregion
		public bool IsDisposed
		{
			get { return disposed; }
		}
		public void Dispose() 
		{
			Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag is set first, so repeated calls do nothing. Unhooking the channel events,
        /// clearing the map and raising Disposed happen only on the explicit Dispose path, never
        /// from the finalizer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
                if (disposing)
                {
                    UnookEvents();
                    kfcForChannel.Clear();

                    if (Disposed != null)
                        Disposed(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler Disposed;

        /// <summary>
        /// Returns null for a channel without an entry. The direct cast means a stored value of
        /// another type throws instead of returning null.
        /// </summary>
        public KeyFrameCollection GetKeyFrameCollection(ChannelBase channel)
		{
			return (KeyFrameCollection)kfcForChannel[channel];
		}
		/// <summary>
		/// Scans every state mark in the animation's logic and keeps those whose Slice is this one;
		/// marks at 2, 5 and 1 give minX 1 and maxX 5. With no such mark both stay NaN and the
		/// result is false.
		/// </summary>
		public bool GetMarkBounds(out double minX, out double maxX)
		{
			minX=double.NaN;
			maxX = double.NaN;

			bool res = false;
            foreach (StateMark mark in animation.Logic.Marks)
            {
                if (mark.Slice == this)
                {
                    res = true;
                    double pos = mark.Position;
                    if (double.IsNaN(maxX) || pos > maxX) maxX = pos;
                    if (double.IsNaN(minX) || pos < minX) minX = pos;
                }
            }

			return res;
		}

        /// <summary>
        /// KF min/max ignoring gaps
        /// </summary>
        /// <param name="minX"></param>
        /// <param name="minY"></param>
        /// <param name="maxX"></param>
        /// <param name="maxY"></param>
        /// <returns></returns>
		public bool GetSliceBounds(out double minX, out double minY, out double maxX, out double maxY)
		{
			// All outputs start as NaN, and false is returned at once when the map is null or
			// empty.
			minX=double.NaN;
			maxX = double.NaN;
			minY=double.NaN;
			maxY = double.NaN;
			bool res = false;
			if (kfcForChannel == null || kfcForChannel.Count <= 0) return false;
			foreach (KeyFrameCollection kfc in kfcForChannel.Values) //iterate over all channels
            {
                if (kfc != null)
                {
                    double a, b, ca, cb;
                    // A NaN accumulator is always overwritten, even by a NaN candidate, while a
                    // NaN candidate never replaces a number. res therefore turns true as soon as
                    // any collection reports bounds.
                    if (kfc.GetCollectionBounds(out a, out ca, out b, out cb))
                    {
                        //minX,minY
                        if (double.IsNaN(minX) || (!double.IsNaN(a) && a < minX)) { minX = a; res = true; }
                        if (double.IsNaN(minY) || (!double.IsNaN(ca) && ca < minY)) { minY = ca; res = true; }
                        //maxX,maxY
                        if (double.IsNaN(maxX) || (!double.IsNaN(b) && b > maxX)) { maxX = b; res = true; }
                        if (double.IsNaN(maxY) || (!double.IsNaN(cb) && cb > maxY)) { maxY = cb; res = true; }
                    }
                }
            }
			return res;
		}
		/// <summary>
		/// Same accumulation, but only over the given channels; channels without a collection are
		/// skipped. It returns false for an empty map or a null or empty channel array.
		/// </summary>
		public bool GetSliceBounds(ChannelBase[] channels, out double minX, out double minY, out double maxX, out double maxY)
		{
			minX=double.NaN;
			maxX = double.NaN;
			minY=double.NaN;
			maxY = double.NaN;
			bool res = false;
			if (kfcForChannel.Count == 0 || channels == null || channels.Length == 0) return false;
			foreach (ChannelBase item in channels) //iterate over selected channels
            {
                KeyFrameCollection kfc = (KeyFrameCollection)kfcForChannel[item];
                if (kfc != null)
                {
                    double a, b, ca, cb;
                    if (kfc.GetCollectionBounds(out a, out ca, out b, out cb))
                    {
                        //minX,minY
                        if (double.IsNaN(minX) || (!double.IsNaN(a) && a < minX)) { minX = a; res = true; }
                        if (double.IsNaN(minY) || (!double.IsNaN(ca) && ca < minY)) { minY = ca; res = true; }
                        //maxX,maxY
                        if (double.IsNaN(maxX) || (!double.IsNaN(b) && b > maxX)) { maxX = b; res = true; }
                        if (double.IsNaN(maxY) || (!double.IsNaN(cb) && cb > maxY)) { maxY = cb; res = true; }
                    }
                }
            }
			return res;
		}

        #region Animation

        /// <summary>
        /// Animates all the channels in this slice
        /// </summary>
        /// <param name="position"></param>
        /// <param name="mode"></param>
        /// <param name="scrubConnection"></param>
		public void Animate(double position, AnimateMode mode, StateConnection scrubConnection = null)
		{
            // Stored before dispatch so Reanimate can repeat this call; with no collections
            // nothing is invoked.
            lastPosition = position; lastMode = mode;
            if (kfcHandlers != null)
                kfcHandlers(this, position, mode, scrubConnection);
		}
		/// <summary>
		/// Replays the last position and mode without a scrub connection; before any Animate call
		/// these hold their default values.
		/// </summary>
		public void Reanimate()
		{
            if (kfcHandlers != null)
                kfcHandlers(this, lastPosition, lastMode, null);
		}

        #endregion

        #region IAnimObject
        public event EventHandler NameChanged;

		public event SliceEventHandler SliceChanged;
        
		// Name
		public event ValueChangeEventHandler NameChanging;

        public bool IsAutoName
        {
            get
            {
                return  name==null;
            }           
        }

        /// <summary>
        /// Clears the cache and reads AutoName to rebuild it. Because the cache is null at that
        /// point, the comparison in AutoName raises NameChanged on every rebuild, even when the
        /// text did not change.
        /// </summary>
        internal void UpdateAutoName()
        {
            autoName = null;
            string current = AutoName;
        }

        /// <summary>
        /// Joins the state names of this slice's marks with '-' in enumeration order, e.g. marks on
        /// Idle, Walk and Run give "Idle-Walk-Run". The result is cached until UpdateAutoName
        /// clears it.
        /// </summary>
        private string AutoName
        {
            get
            {                
                if (autoName == null)
                {
                    StringBuilder sb = new StringBuilder();
                    IEnumerator ie = Animation.Logic.Marks.Enumerate(this);
                    List<StateMark> foundMarks = new List<StateMark>();
                    while (ie.MoveNext())
                    {
                        StateMark mark = (StateMark)ie.Current;
                        foundMarks.Add(mark);
                        if (sb.Length == 0)
                        {
                            sb.AppendFormat("{0}", mark.State.Name);
                        }
                        else
                        {
                            sb.AppendFormat("-{0}", mark.State.Name);
                        }
                    }
                    string newAutoName = sb.ToString();

                    // Past 30 characters only the first and last names are kept around "-...-". If
                    // that is still too long, each name is cut to 15 characters, so two
                    // 20-character names give 15+5+15 = 35 characters, which can still exceed 30.
                    if (newAutoName.Length > 30)
                    {
                        string snf = foundMarks[0].State.Name;
                        string snl = foundMarks[foundMarks.Count - 1].State.Name;
                        newAutoName = String.Format("{0}-...-{1}", snf, snl);
                        if (newAutoName.Length > 30)
                        {
                            snf = snf.Substring(0, Math.Min(15, snf.Length));
                            snl = snl.Substring(0, Math.Min(15, snl.Length));
                            newAutoName = String.Format("{0}-...-{1}", snf, snl);
                        }
                    }
                    else if (newAutoName == "")
                    {
                        // With no marks, the sole slice gets the dedicated resource name and
                        // others get the slice resource plus a 1-based index, e.g. the third slice
                        // gets "(3)". A slice missing from Slices gets index -1 and so "(0)".
                        int idx = animation.Slices.IndexOf(this);
                        if (idx == 0 && animation.Slices.Count == 1)
                        {
                            newAutoName = SR.ANIM_Only_Slice_Name;
                        }
                        else
                        {
                            newAutoName = String.Format("{0} ({1})", SR.ANIM_Slice, idx + 1);
                        }
                    }
                    if (autoName != newAutoName)
                    {
                        autoName = newAutoName;
                        if (NameChanged != null)
                            NameChanged(this, EventArgs.Empty);
                    }
                }
                return autoName;
            }
        }

        public string Name
		{
			get { return IsAutoName ? AutoName : name;	}
			// Whitespace-only input becomes null, which switches the slice back to its automatic
			// name. A NameChanging handler sees the proposed value and can cancel the change
			// before anything is stored.
			set
			{
                if (String.IsNullOrWhiteSpace(value))
                    value = null;

				if (name != value)
				{
                    if (NameChanging != null)
                    {
                        ValueChangeEventArgs args = new ValueChangeEventArgs(value);
                        NameChanging(this, args);
                        if (args.Cancel)
                            return;
                    }

					name=value;
					if (NameChanged != null)
						NameChanged(this, EventArgs.Empty);
				}
			}
		}

		// Ordinal
		public event EventHandler OrdinalChanged;
		public event ValueChangeEventHandler OrdinalChanging;

		public uint Ordinal
		{
			get { return ordinal; }
			// Same cancelable change pattern as Name: OrdinalChanging may veto, and OrdinalChanged
			// fires only after the store.
			set
			{
				if (ordinal != value)
				{
					if (OrdinalChanging != null)
					{
						ValueChangeEventArgs args = new ValueChangeEventArgs(value);
						OrdinalChanging(this, args);
						if (args.Cancel)
							return;
					}

					ordinal = value;
					if (OrdinalChanged != null)
						OrdinalChanged(this, EventArgs.Empty);
				}
			}
		}
        
		#endregion

        #region ISlice

		public Animation Animation
		{
			get { return animation; }
		}

		IAnimation ISlice.Animation
		{
			get { return animation; }
		}

		public object DesignTag
		{
			get { return designTag; }
			set { designTag = value; }
		}

		/// <summary>
		/// Smallest FirstPosition over all non-null collections, using the same NaN rule as the
		/// bounds methods; NaN when there are no collections.
		/// </summary>
		public double SliceStart
		{
			get
			{
				double start = double.NaN;
				foreach (KeyFrameCollection kfc in kfcForChannel.Values)
				{
					if (kfc != null)
					{
						double pos = kfc.FirstPosition;
						if (double.IsNaN(start) || (!double.IsNaN(pos) && pos < start))
							start = pos;
					}
				}
				return start;
			}
		}

		/// <summary>
		/// Largest LastPosition over all non-null collections, NaN when there are none.
		/// </summary>
		public double SliceEnd
		{
			get
			{
				double end = double.NaN;
				foreach (KeyFrameCollection kfc in kfcForChannel.Values)
				{
					if (kfc != null)
					{
						double pos = kfc.LastPosition;
						if (double.IsNaN(end) || (!double.IsNaN(pos) && pos > end))
							end = pos;
					}
				}
				return end;
			}
		}

        #endregion

        #region Event Handling
		/// <summary>
		/// The channel builds the collection for this slice; a null result leaves the channel
		/// without an entry. Hashtable.Add throws if the channel is already mapped.
		/// </summary>
		private void slice_ChannelAdded(object sender, ChannelBase channel)
		{
            KeyFrameCollection kfc = channel.CreateControlPointCollection(this);
			if (kfc != null)
            {
                HookEvents(kfc);
                kfcForChannel.Add(channel, kfc);
                kfcHandlers += kfc.Animate;
            }
		}

		/// <summary>
		/// Undoes exactly what slice_ChannelAdded did; channels without an entry are ignored.
		/// </summary>
		private void slice_ChannelRemoved(object sender, ChannelBase channel)
		{
			KeyFrameCollection kfc = (KeyFrameCollection)kfcForChannel[channel];
			if (kfc != null)
			{
				UnookEvents(kfc);
                kfcForChannel.Remove(channel);
				kfcHandlers -= kfc.Animate;
			}
		}
        /// <summary>
        /// Replaces the collection only for channels that already have one. The Animate delegate
        /// list is moved to the new collection.
        /// </summary>
        internal void SetKFC(ChannelBase channel, KeyFrameCollection kfc)
        {
            KeyFrameCollection oldKfc = (KeyFrameCollection)kfcForChannel[channel];
            if (oldKfc != null)
            {
                // The old collection is fully detached before the new one is attached, so the
                // delegate never fires both for one channel.
                UnookEvents(oldKfc);
                kfcHandlers -= oldKfc.Animate;
                kfcForChannel[channel] = kfc;
                HookEvents(kfc);
                kfcHandlers += kfc.Animate;
            }
        }

        /// <summary>
        /// Hashtable.Add throws ArgumentException for a channel already in the map, so each channel
        /// may go through this path only once; the constructor calls it before the channel events
        /// are hooked.
        /// </summary>
        internal void AddExitingChannels(ChannelCollection channels)
        {
            for (var i = 0; i < channels.Count; i++)
            {
                KeyFrameCollection kfc = channels[i].CreateControlPointCollection(this);
                if (kfc != null)
                {
                    HookEvents(kfc);
                    kfcForChannel.Add(channels[i], kfc);
                    kfcHandlers += kfc.Animate;
                }
            }
        }
		/// <summary>
		/// Any key frame collection change is raised again as SliceChanged, with the slice as both
		/// sender and argument.
		/// </summary>
		void kfc_CollectionChanged(object sender, EventArgs e) 
		{
			if (SliceChanged != null)
			{
			    SliceChanged.Invoke(this, this);
			}
        }

		#endregion

        #region Misc
        /// <summary>
        /// Returns only the explicit name, so an auto-named slice prints as an empty string, unlike
        /// Name.
        /// </summary>
        public override string ToString()
        {
            if (name == null) return "";
            return name;
        }
		#endregion

        #region Clone
        /// <summary>
        /// Clones the current slice including corresponding marks and keyframes. 
        /// </summary>
        /// <returns>The cloned slice</returns>
        public Slice CloneSlice()
		{
			// Starts from Name, so an auto-name is used when no explicit name is set. Any existing
			// clone prefix is stripped before the prefix is added again, so cloning a clone does
			// not stack prefixes. GetUniqueName then produces both the name and the ordinal.
			string name = Name;
			uint ordinal;
			string protoName = SR.ANIM_Cloned_Slice_Name_Prefix;

			// Remove old copy prefix if there is one
			if (name.StartsWith(protoName)) name = name.Substring(protoName.Length);
			animation.Slices.GetUniqueName(String.Format("{0} {1}",protoName,name),out name,out ordinal);
			
			Slice slice = new Slice(name,ordinal,animation);
            // The constructor has already created the new slice's collections for the existing
            // channels, which is why slice.GetKeyFrameCollection returns targets below.
            animation.Slices.Add(slice);
            
            //Clone TimeMarks
            IEnumerator ietm = animation.Logic.TimeMarks.Enumerate(this);
            // Marks are collected into a list first, so adding new marks to TimeMarks does not
            // change the collection being enumerated.
            List<TimeMark> tml = new List<TimeMark>();
            while (ietm.MoveNext()) tml.Add((TimeMark)ietm.Current);

            foreach (TimeMark tm in tml)
                animation.Logic.TimeMarks.Add(new TimeMark(slice, tm.Position));

			// Clone all KFs
			Dictionary<KeyFrameBase, KeyFrameBase> kfdict = new Dictionary<KeyFrameBase, KeyFrameBase>();
			HashSet<Glue> gluedict = new HashSet<Glue>();

			// Use animation.Channels index to select one of the crossposted proto-channels
			foreach (ChannelBase cb in animation.Channels)
			{
				// Data channels are skipped. Every other channel is expected to have a collection
				// in both slices, since oldKfc and newKfc are used without a null check.
				if (cb.IsDataChannel) continue;
				KeyFrameCollection oldKfc = GetKeyFrameCollection(cb);
				KeyFrameCollection newKfc = slice.GetKeyFrameCollection(cb);
				int count = oldKfc.Count;
				KeyFrameBase[] kn = new KeyFrameBase[count];
				for (int i=0;i<count;i++)
				{
					kn[i] = oldKfc[i].Clone();
					// kfdict links each original key frame to its clone so glue can be rebuilt
					// later. The HashSet keeps each glue only once, even when several key frames
					// share it.
					kfdict.Add(oldKfc[i],kn[i]);
					if (oldKfc[i].Glue != null)
						gluedict.Add(oldKfc[i].Glue);
				}
				newKfc.SetKeyFramesInternal(kn);
				newKfc.Validate();
			}

			// Clone States
			IEnumerator ie = animation.Logic.Marks.Enumerate(this);
			List<StateMark> oldMarks = new List<StateMark>();
			while(ie.MoveNext()) oldMarks.Add((StateMark)ie.Current);
			Dictionary<StateMark, StateMark> marksDict = new Dictionary<StateMark,StateMark>();
			foreach(StateMark sm in oldMarks)
			{
				// Each state gets a new mark at the same position but bound to the new slice, and
				// marksDict records which new mark replaces each old one.
				StateMark mn = sm.State.Marks.AddInternal(slice,sm.Position);
				marksDict.Add(sm,mn);
			}

			// Connect Glue
			foreach (Glue glue in gluedict)
			{
				KeyFrameBase kfLeft, kfRight;
				StateMark newMark;
				// A glue is recreated only when both of its key frames and its state mark have
				// copies; otherwise it is dropped. The new glue is stored on the new mark under
				// the channel that owns the cloned left key frame.
				if (kfdict.TryGetValue(glue.leftKF,out kfLeft) &&
					kfdict.TryGetValue(glue.rightKF,out kfRight) &&
					marksDict.TryGetValue(glue.stateMark,out newMark))
				{
					Glue nGlue = new Glue(newMark,kfLeft,kfRight);
					newMark.AddGlueInternal(kfLeft.Collection.Channel,nGlue);
				}
			}

			return slice;
		}
        #endregion
    }
}
