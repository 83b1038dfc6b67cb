/*
 * A state of an animation's state machine, owned by a StateCollection that hands out its ID,
 * checks new names and IDs, and leads to the Logic that hears of every change. The Name, StateID
 * and StateType setters each notify the Logic of a topology change and then of an animation
 * change. Per-channel StateData lives in a dictionary that is written as two parallel arrays. On
 * reading, those arrays are held until OnDeserialization rebuilds the dictionary. Dispose raises
 * Disposed so the collections listening can drop the state and its marks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// A state of an animation's state machine: it holds the channel values that apply when the
	/// animation jumps to it, the <see cref="StateMark"/>s that place it on slices, and its rule.
	/// </summary>
	[Localizable(false)]
	[JuicyObject(typeof(State), "Animation", "States")]
	public sealed class State : IDisposableEx, IVSerializable, IDeserializationCallback
	{
		private StateCollection collection;
		private string name;
		private int stateID;
		private StateType stateType;
		private bool softState;
		private StateMarkCollection marks;
		private StateValueCollection values;
		private StateRule rule;
		private Dictionary<ChannelBase, StateData> stateData = new Dictionary<ChannelBase, StateData>();
		// needed by deserializer
		private ChannelBase[] loadedDataChannels;
		private StateData[] loadedData;
		private bool disposed;

		/// <summary>
		/// Leaves every field at its default; Deserialize fills them in, so collection stays null
		/// until then.
		/// </summary>
		private State()
		{
		}

		/// <summary>
		/// The collection is required because it supplies the ID through GetFreeStateID; rule stays
		/// null until a method is first applied.
		/// </summary>
		internal State(StateCollection collection, string name, bool softState)
		{
			if (collection == null) throw new ArgumentNullException("collection", "missing state collection");
			this.collection = collection;
			this.name = name;
			this.softState = softState;
			this.stateID = collection.GetFreeStateID();
			this.marks = new StateMarkCollection(this);
			this.values = new StateValueCollection(this);
		}

		[Browsable(false)]
		public Logic Logic { get { return collection.Logic; } }

		[VCategory("State")]
		public string Name
		{
			get { return name; }
			set
			{
				// Setting the same name returns before any check or notification; a new name is
				// stored only after CheckNewName returns.
				if (value == name) return;
				collection.CheckNewName(value);
				name = value;
				Logic.NotifyStateTopologyChange();
				OnAnimationChanged(this);
			}
		}

		[VCategory("State")]
		public int StateID
		{
			get { return stateID; }
			set
			{
				if (value == stateID) return;
				// With the lookup's second argument false, a missing ID gives null. Example: this
				// state has ID 3 and another has 5; setting 5 gives the other 3 and this one 5. A
				// free ID is instead passed to CheckNewID first.
				State other = collection[value, false];
				if (other != null)
				{
					// A taken ID is swapped with its owner, so IDs stay unique.
					other.stateID = stateID;
				}
				else
				{
					collection.CheckNewID(value);
				}
				stateID = value;
				Logic.NotifyStateTopologyChange();
				OnAnimationChanged(this);
			}
		}

		[VCategory("State")]
		[DefaultValue(StateType.Normal)]
		public StateType StateType
		{
			get { return stateType; }
			set
			{
				// An unchanged type returns early, so no notifications are raised.
				if (value == stateType) return;
				stateType = value;
				Logic.NotifyStateTopologyChange();
				OnAnimationChanged(this);
			}
		}

		/// <summary>
		/// A soft state holds no values; its marks only join connections.
		/// </summary>
		[Browsable(false)]
		public bool IsSoftState { get { return softState; } }

		[Browsable(false)]
		public StateMarkCollection Marks { get { return marks; } }

		[Browsable(false)]
		public StateValueCollection Values { get { return values; } }

		[Browsable(false)]
		public StateRule Rule { get { return rule; } }

		[Browsable(false)]
		public object DesignTag { get; set; }

		#region Presented state description

		[VCategory("Presentation")]
		[DefaultValue(null)]
		public string DisplayName { get; set; }

		[VCategory("Presentation")]
		[DefaultValue(null)]
		public string Category { get; set; }

		[VCategory("Presentation")]
		[DefaultValue(null)]
		public string Description { get; set; }

		[VCategory("Presentation")]
		[DefaultValue(null)]
		public string[] Keywords { get; set; }

		[VCategory("Presentation")]
		[DefaultValue(null)]
		public int[] ChannelIds { get; set; }

		[VCategory("Presentation")]
		[DefaultValue(null)]
		public Image Thumbnail { get; set; }

		/// <summary>
		/// The part of the thumbnail shown, in percent of its size.
		/// </summary>
		[VCategory("Presentation")]
		public RectangleF ThumbnailArea { get; set; }

		#endregion

		#region State data

		public StateData GetStateData(ChannelBase channel)
		{
			StateData data;
			// A null channel or a channel with no entry both yield StateData.None.
			return channel != null && stateData.TryGetValue(channel, out data) ? data : StateData.None;
		}

		public void SetStateData(ChannelBase channel, StateData data)
		{
			if (channel == null) throw new ArgumentNullException("channel");
			// Storing None removes the entry, so the dictionary only ever holds real data and
			// Serialize writes only those channels.
			if (data == StateData.None)
				stateData.Remove(channel);
			else
				stateData[channel] = data;
		}

		#endregion

		/// <summary>
		/// Sets every channel that has a value in this state to that value.
		/// </summary>
		/// <param name="repeated">true when the state is applied again while it is the current
		/// state.</param>
		public void ApplyValues(bool repeated)
		{
			// Channels already disposed are skipped; each other channel receives its stored value
			// with this state as the source.
			foreach (ChannelBase channel in values.GetChannels())
			{
				if (!channel.IsDisposed)
					channel.SetValue(values[channel], this);
			}
		}

		#region Rules

		public void ApplyMethodToRule(VAnimationMethod method)
		{
			// The rule is created lazily on the first applied method, and the change is reported
			// after it is applied.
			if (rule == null) rule = new StateRule(this);
			rule.ApplyMethodToRule(method);
			OnAnimationChanged(this);
		}

		internal int PerformRule(bool testOnly, StateMachine sm, VMethod method, object sender, EventArgs e)
		{
			// A state without a rule reports 0.
			return rule != null ? rule.PerformRule(testOnly, sm, method, sender, e) : 0;
		}

		#endregion

		internal void OnAnimationChanged(object parameter)
		{
			// The guard covers a state whose collection or Logic is not yet set, such as one still
			// being read.
			if (collection != null && collection.Logic != null)
				collection.Logic.OnAnimationChanged(parameter);
		}

		public override string ToString()
		{
			return name;
		}

		#region IDisposableEx Member

		[Browsable(false)]
		public bool IsDisposed { get { return disposed; } }

		public event EventHandler Disposed;

		public void Dispose()
		{
			// A second call returns here; disposed is set before the rule is disposed and the
			// event is raised.
			if (disposed) return;
			disposed = true;
			if (rule != null) rule.Dispose();
			// The collections listening here remove the state and its marks.
			if (Disposed != null) Disposed(this, EventArgs.Empty);
		}

		#endregion

		#region IVSerializable Member

		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Deserialize reads these values back in exactly this order, so any added field must
			// go at the same place in both methods.
			serializer.WriteVersion(1);
			serializer.Write(collection);
			serializer.Write(name);
			serializer.Write(stateID);
			serializer.Write((int)stateType);
			serializer.Write(softState);
			serializer.Write(marks);
			serializer.Write(values);
			serializer.Write(rule);
			// The dictionary is split into two arrays of equal length, where index i of data
			// belongs to index i of channels.
			ChannelBase[] channels = new ChannelBase[stateData.Count];
			stateData.Keys.CopyTo(channels, 0);
			StateData[] data = new StateData[channels.Length];
			for (int i = 0; i < channels.Length; i++) data[i] = stateData[channels[i]];
			serializer.Write(channels);
			serializer.Write(data);
			serializer.Write(DisplayName);
			serializer.Write(Category);
			serializer.Write(Description);
			serializer.Write(Keywords);
			serializer.Write(ChannelIds);
			serializer.Write(Thumbnail);
			// The thumbnail area is written as four floats: X, Y, Width, then Height.
			serializer.Write(ThumbnailArea.X);
			serializer.Write(ThumbnailArea.Y);
			serializer.Write(ThumbnailArea.Width);
			serializer.Write(ThumbnailArea.Height);
		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			collection = (StateCollection)deserializer.ReadObject();
			name = deserializer.ReadString();
			stateID = deserializer.ReadInt32();
			stateType = (StateType)deserializer.ReadInt32();
			softState = deserializer.ReadBoolean();
			marks = (StateMarkCollection)deserializer.ReadObject();
			values = (StateValueCollection)deserializer.ReadObject();
			rule = (StateRule)deserializer.ReadObject();
			// The arrays are kept aside rather than put into the dictionary here.
			loadedDataChannels = (ChannelBase[])deserializer.ReadObject();
			loadedData = (StateData[])deserializer.ReadObject();
			DisplayName = deserializer.ReadString();
			Category = deserializer.ReadString();
			Description = deserializer.ReadString();
			Keywords = (string[])deserializer.ReadObject();
			ChannelIds = (int[])deserializer.ReadObject();
			Thumbnail = (Image)deserializer.ReadObject();
			// C# evaluates arguments left to right, so the four reads match the X, Y, Width,
			// Height order they were written in.
			ThumbnailArea = new RectangleF(deserializer.ReadSingle(), deserializer.ReadSingle(), deserializer.ReadSingle(), deserializer.ReadSingle());
		}

		public void OnDeserialization(object sender)
		{
			// The channels are complete only once the whole graph is read.
			stateData = new Dictionary<ChannelBase, StateData>();
			// Null channel entries are skipped, and each remaining channel takes the data at the
			// same index.
			if (loadedDataChannels != null)
				for (int i = 0; i < loadedDataChannels.Length; i++)
					if (loadedDataChannels[i] != null) stateData[loadedDataChannels[i]] = loadedData[i];
			// The temporary arrays are cleared once the dictionary holds their contents.
			loadedDataChannels = null;
			loadedData = null;
		}

		#endregion
	}
}
