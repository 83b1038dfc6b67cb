namespace Zalrafen.Kernel.Sys.Broadcast
{
	using System;
	using Zalrafen.Kernel.Sys;

	/// <summary>
	/// A maker of broadcast boards. BroadcastManager creates every class of the kernel that
	/// implements it, lists its <see cref="Boards"/> and opens a board through
	/// <see cref="InitializeBoard"/> with a configuration of <see cref="ConfigurationClass"/>.
	/// </summary>
	public interface IBoardVendor
	{
		bool ApiAvailable { get; }
		Version ApiVersion { get; }
		string Name { get; }
		BoardDescriptor[] Boards { get; }
		Type ConfigurationClass { get; }
		BroadcastBoard InitializeBoard(BoardDescriptor bd, BroadcastConfiguration config, object tag);
		GenlockSource[] GenlockSources { get; }
		bool IsDVI { get; }
		bool CanPreview { get; }
		bool CanThreadedDMA { get; }
		bool CanChangeBufferSize { get; }
		BoardInputDescriptor[] GetUsableInputs(BoardDescriptor bd, BroadcastConfiguration config);
		bool ShouldExcludeDirectShowDevice(string displayName);
	}
}
