/*
 * Placeholder video input entry for the off state: it has no device, its config key is the fixed
 * string Off, and GetDeviceID throws because no device number exists.
 */
using System;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	public class VideoIn_EntryOff : VideoIn_Entry
	{
		public VideoIn_EntryOff() : base()
		{
		}

		protected VideoIn_EntryOff(VideoIn_EntryOff entry, bool clone) : base(entry, clone)
		{
		}

		public override int GetDeviceID()
		{
			throw new InvalidOperationException("Off");
		}
	
		public override string ToString() 
		{
			return "Off";
		}

		public override object ConfigKey
		{ 
			get 
			{ 
				return "Off";
			}
		}
		
		public override Zalrafen.Video.VideoInputDevice GetVideoInputDevice()
		{
			return null;
		}
	}
}
