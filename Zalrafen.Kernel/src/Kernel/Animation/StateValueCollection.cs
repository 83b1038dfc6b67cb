using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// The values a <see cref="State"/> holds, one per channel. Changes are handed on to the
	/// glues of the state's marks.
	/// </summary>
	public sealed class StateValueCollection : IVSerializable, IDeserializationCallback
	{
		private State state;
		private Dictionary<ChannelBase, object> values = new Dictionary<ChannelBase, object>();
		// needed by deserializer
		private ChannelBase[] loadedChannels;
		private object[] loadedValues;

		public event StateValueChangedHandler ValueChanged;
		public event StateValueLostHandler ValueLost;

		private StateValueCollection()
		{
		}

		internal StateValueCollection(State state)
		{
			if (state == null) throw new ArgumentNullException("state", "missing state");
			this.state = state;
		}

		public State State { get { return state; } }

		public int Count { get { return values.Count; } }

		public bool HasValue(ChannelBase channel)
		{
			return channel != null && values.ContainsKey(channel);
		}

		/// <summary>
		/// Returns null for a channel without value. Setting another value hands it on to all marks.
		/// </summary>
		public object this[ChannelBase channel]
		{
			get
			{
				object value;
				return channel != null && values.TryGetValue(channel, out value) ? value : null;
			}
			set { SetValue(channel, value, true); }
		}

		public void SetValue(ChannelBase channel, object value, bool synchronizeMarks)
		{
			if (channel == null) throw new ArgumentNullException("channel");
			if (!channel.HasStateValues) return;
			// A set of the value held changes nothing: the marks' glues set it back here.
			object held;
			if (values.TryGetValue(channel, out held) && Equals(held, value)) return;
			values[channel] = value;
			if (synchronizeMarks)
			{
				foreach (StateMark mark in state.Marks)
					mark.SynchronizeValue(channel, value);
			}
			if (ValueChanged != null) ValueChanged(this, channel, value);
		}

		public void SetValueToNull(ChannelBase channel)
		{
			if (channel == null || !values.Remove(channel)) return;
			if (ValueLost != null) ValueLost(this, channel);
		}

		/// <summary>
		/// Gives <paramref name="target"/> the value held for <paramref name="source"/>, if any.
		/// </summary>
		public void CopyValue(ChannelBase source, ChannelBase target)
		{
			object value;
			if (source != null && target != null && values.TryGetValue(source, out value))
				SetValue(target, value, false);
		}

		/// <summary>
		/// Pushes every held value into the glues of <paramref name="mark"/>.
		/// </summary>
		public void SyncronizeMark(StateMark mark)
		{
			foreach (KeyValuePair<ChannelBase, object> pair in new List<KeyValuePair<ChannelBase, object>>(values))
				mark.SynchronizeValue(pair.Key, pair.Value);
		}

		public ChannelBase[] GetChannels()
		{
			ChannelBase[] channels = new ChannelBase[values.Count];
			values.Keys.CopyTo(channels, 0);
			return channels;
		}

		#region IVSerializable Member

		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(state);
			ChannelBase[] channels = GetChannels();
			object[] vals = new object[channels.Length];
			for (int i = 0; i < channels.Length; i++) vals[i] = values[channels[i]];
			serializer.Write(channels);
			serializer.Write(vals);
		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			state = (State)deserializer.ReadObject();
			loadedChannels = (ChannelBase[])deserializer.ReadObject();
			loadedValues = (object[])deserializer.ReadObject();
		}

		public void OnDeserialization(object sender)
		{
			// The channels are complete only once the whole graph is read.
			values = new Dictionary<ChannelBase, object>();
			if (loadedChannels != null)
				for (int i = 0; i < loadedChannels.Length; i++)
					if (loadedChannels[i] != null) values[loadedChannels[i]] = loadedValues[i];
			loadedChannels = null;
			loadedValues = null;
		}

		#endregion
	}
}
