using System;

namespace Zalrafen.Kernel.DMX
{
	/// <summary>What a DMX trigger reacts to (DMXTrigger node, IDMXDriver.GetTrigger).</summary>
	public enum DMXTriggerType
	{
		/// <summary>A trigger on a DMX channel.</summary>
		Channel = 0,
		/// <summary>The keys of an Art-Net trigger packet: an ASCII key, a macro, a soft key, a show.</summary>
		Ascii,
		Macro,
		Soft,
		Show,
	}

	/// <summary>A DMX universe the project reads: its 512 channels as last received.</summary>
	public interface IDMXInputUniverse
	{
		/// <summary>Whether data came in lately.</summary>
		bool Active { get; }
		byte[] GetChannels();
	}

	/// <summary>
	/// One writer's share of a DMX universe the project sends; the writers' channels are merged.
	/// Disposing it withdraws its channels.
	/// </summary>
	public interface IDMXOutputUniverse : IDisposable
	{
		bool Active { get; }
		byte[] GetChannels();
		void SetChannel(int index, byte value);
		void SetChannels(int index, byte[] values, int count = -1, int offset = 0);
	}

	/// <summary>
	/// A DMX transport (Art-Net, sACN): its input and output universes by index, the triggers it
	/// received, and its part of each validation pass (inputs are taken before, outputs sent after).
	/// </summary>
	public interface IDMXDriver : IDisposable
	{
		IDMXInputUniverse GetInputUniverse(int index);
		int GetInputUniverseCount();
		IDMXOutputUniverse GetOutputUniverse(int index);
		int GetOutputUniverseCount();
		bool GetTrigger(DMXTriggerType type, int index);
		void OnPreValidate();
		void OnPostValidate();
	}
}
