/*
 * Plain value types for a DVI format and for a 16-channel audio layout stored as four groups of
 * four.
 */
namespace Zalrafen.Kernel.Sys.DELTACAST
{
	public struct DviFormat
	{
		public int Width;
		public int Height;
		public int RefreshRate;
		public bool Interlaced;
		public string Message;

		public bool IsEmpty
		{
			// A zero in width, height or refresh rate makes the format empty, whatever the other
			// fields hold.
			get { return Width == 0 || Height == 0 || RefreshRate == 0; }
		}

		/// <summary>
		/// Compares width and height only; refresh rate and interlacing are ignored.
		/// </summary>
		public bool SizeEquals(DviFormat dvi)
		{
			return Width == dvi.Width && Height == dvi.Height;
		}

		public override string ToString()
		{
			// Message is shown only for empty formats; a null Message prints "Empty". Otherwise,
			// 1920, 1080, 60 and not interlaced give "1920x1080@60p".
			if (IsEmpty)
				return Message == null ? "Empty" : Message;
			return string.Format("{0}x{1}@{2}{3}",
				Width, Height, RefreshRate, (Interlaced ? "i" : "p"));
		}
    }

	public struct AudioInfo
	{
		/// <summary>
		/// Channel n maps to group n/4, slot n%4; for example, 9 gives group 2, slot 1. Indexes
		/// outside 0 to 15 return a default AudioChannel.
		/// </summary>
		public AudioChannel Get(int channel)
		{
			switch (channel)
			{
				case 0: return AudioGroups_0.AudioChannels_0;
				case 1: return AudioGroups_0.AudioChannels_1;
				case 2: return AudioGroups_0.AudioChannels_2;
				case 3: return AudioGroups_0.AudioChannels_3;
				case 4: return AudioGroups_1.AudioChannels_0;
				case 5: return AudioGroups_1.AudioChannels_1;
				case 6: return AudioGroups_1.AudioChannels_2;
				case 7: return AudioGroups_1.AudioChannels_3;
				case 8: return AudioGroups_2.AudioChannels_0;
				case 9: return AudioGroups_2.AudioChannels_1;
				case 10: return AudioGroups_2.AudioChannels_2;
				case 11: return AudioGroups_2.AudioChannels_3;
				case 12: return AudioGroups_3.AudioChannels_0;
				case 13: return AudioGroups_3.AudioChannels_1;
				case 14: return AudioGroups_3.AudioChannels_2;
				case 15: return AudioGroups_3.AudioChannels_3;
				default: return default(AudioChannel);
			}
		}

		/// <summary>
		/// Uses the same mapping as Get; indexes outside 0 to 15 are ignored. Because this is a
		/// struct, calling Set on a copy changes only that copy.
		/// </summary>
		public void Set(int channel, AudioChannel value)
		{
			switch (channel)
			{
				case 0: AudioGroups_0.AudioChannels_0 = value; break;
				case 1: AudioGroups_0.AudioChannels_1 = value; break;
				case 2: AudioGroups_0.AudioChannels_2 = value; break;
				case 3: AudioGroups_0.AudioChannels_3 = value; break;
				case 4: AudioGroups_1.AudioChannels_0 = value; break;
				case 5: AudioGroups_1.AudioChannels_1 = value; break;
				case 6: AudioGroups_1.AudioChannels_2 = value; break;
				case 7: AudioGroups_1.AudioChannels_3 = value; break;
				case 8: AudioGroups_2.AudioChannels_0 = value; break;
				case 9: AudioGroups_2.AudioChannels_1 = value; break;
				case 10: AudioGroups_2.AudioChannels_2 = value; break;
				case 11: AudioGroups_2.AudioChannels_3 = value; break;
				case 12: AudioGroups_3.AudioChannels_0 = value; break;
				case 13: AudioGroups_3.AudioChannels_1 = value; break;
				case 14: AudioGroups_3.AudioChannels_2 = value; break;
				case 15: AudioGroups_3.AudioChannels_3 = value; break;
			}
		}


		public AudioGroup AudioGroups_0;
		public AudioGroup AudioGroups_1;
		public AudioGroup AudioGroups_2;
		public AudioGroup AudioGroups_3;
    }
}
