/*
 * Hardware set of video inputs that also keeps a video config per entry in a hashtable keyed by
 * each entry's ConfigKey, so entries with equal keys share one config. Serialize writes one config
 * per entry index after the base data. Deserialize holds these configs in _cfg, and
 * OnDeserialization rebuilds the table by pairing each config with the entry at the same index.
 * The menu offers eight positional devices, each enumerated local device and an Off entry.
 */
using System;
using System.Collections;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	/// <summary> A Set of Video Input Devices </summary>
	/// <example> Configuring a Video-Input-Device Set </example>
	/// <example> Structure of a Video-Input-Device Set </example>
	public class VideoIn_Set : IxsaZa.HardwareSet, Zalrafen.Video.IProfile_VideoInput
	{
		/// <summary>
		/// Keys are ConfigKey values, for example an int device position or a display name string.
		/// </summary>
		private Hashtable videoConfigs = new Hashtable();
		private object[] _cfg;

		public object GetConfig(VideoIn_Entry forEntry)
		{
			return videoConfigs[forEntry.ConfigKey];
		}

		public void SetConfig(VideoIn_Entry forEntry, object config)
		{
			// A null config removes the key instead of storing null, so GetConfig returns null
			// afterwards.
			if (config == null)
			{
				videoConfigs.Remove(forEntry.ConfigKey);
				return;
			}
			
			videoConfigs[forEntry.ConfigKey] = config;
		}

		public override string Name 
		{
			get
			{
				return "Video Input";
			}
		}

	
		
		public VideoIn_Set() : base()
		{
		}

		protected VideoIn_Set(VideoIn_Set video, bool clone) : base(video, clone)
		{
			IDictionaryEnumerator enumerator = video.videoConfigs.GetEnumerator();
			while (enumerator.MoveNext())
			{
				ICloneable cloneable = enumerator.Value as ICloneable;
				// Each config is cloned for the copy, and values that are not ICloneable are
				// stored as null.
				videoConfigs[enumerator.Key] = cloneable != null ? cloneable.Clone() : null;
			}
		}

		protected override void Serialize (ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer, context);
			serializer.WriteVersion((byte)1);
			serializer.Write(Count);
			// Writes one config per entry index, which is null where none is stored.
			for (int i=0; i < Count; i++)
			{
				serializer.Write(GetConfig((VideoIn_Entry) this[i]));
			}
		}

		protected override void Deserialize (IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion((byte)1);
			int count = deserializer.ReadInt32();
			// Held until OnDeserialization, where each config is paired with its entry.
			_cfg = new object[count];
			for (int i=0; i < count; i++)
			{
				_cfg[i] = deserializer.ReadObject();
			}
		}

		protected override void OnDeserialization(object sender) 
		{
			base.OnDeserialization (sender);
			// Starts from an empty table; SetConfig drops null configs, and _cfg is released
			// afterwards.
			videoConfigs = new Hashtable();
			for (int i=0; i < _cfg.Length; i++)
			{
				SetConfig((VideoIn_Entry) this[i], _cfg[i]);
			}
			_cfg = null;
		}

		protected override bool CheckType(Type hwSetType)
		{
			return hwSetType.IsSubclassOf(typeof(VideoIn_Entry));
		}

		public int GetDeviceID(int index)
		{
			VideoIn_Entry entry = (VideoIn_Entry) this[index];
			return entry.GetDeviceID();
		}

		public override HardwareEntry CreateDefaultEntry(int forIndex)
		{
			return new VideoIn_EntryOff();
		}

		public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
		{
			if (createSubMenuHandler == null) return;
			
			object mnu;

			mnu = createSubMenuHandler(parent, "By System Enumerated", null);

			// Eight fixed positional slots, IDs 0 to 7, whether or not that many devices exist.
			for (int i=0; i < 8; i++)
			{
				createSubMenuHandler(mnu, VideoIn_EntryDirectMapping.ToString(i), new HardwareSetCtrData(typeof(VideoIn_EntryDirectMapping), i));
			}
			
			string name, displayName;

			mnu = createSubMenuHandler(parent, "Local Hardware", null);
			// Adds one item per enumerated device until TestHardware returns false.
			for (int i=0; VideoIn_EntryLocalHardware.TestHardware(i, out name, out displayName); i++)
			{
				createSubMenuHandler(mnu, name, new HardwareSetCtrData(typeof(VideoIn_EntryLocalHardware), name, displayName));
			}

			mnu = createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(VideoIn_EntryOff), null));
		}

		public Zalrafen.Video.VideoInputDevice GetVideoInputDevice(int ordinal, out Zalrafen.Video.IProfile_VideoInputConfig config)
		{
			// An out-of-range ordinal yields null for both the device and the config.
			if (ordinal < 0 || ordinal >= this.Count)
			{
				config = null;
				return null;
			}
			
			VideoIn_Entry entry = (VideoIn_Entry) this[ordinal];
			config = GetConfig(entry) as Zalrafen.Video.IProfile_VideoInputConfig;
			return entry.GetVideoInputDevice();
		}
	}
}
