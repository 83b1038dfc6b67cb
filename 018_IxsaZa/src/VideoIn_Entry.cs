/*
 * Abstract base for video input entries, each giving a device ID, a config lookup key and its
 * input device.
 */
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	public abstract class VideoIn_Entry : HardwareEntry
	{
		public abstract int GetDeviceID();
		public abstract object ConfigKey
		{ 
			get;
		}
		
		public abstract Zalrafen.Video.VideoInputDevice GetVideoInputDevice();
	

		public VideoIn_Entry() : base()
		{
		}

		protected VideoIn_Entry(VideoIn_Entry entry, bool clone) : base(entry, clone)
		{
		}
	}
}
