namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// Image or movie format a playout to disk writes (stored as Int32 in PlayoutConfig and
	/// PlayoutConfig2). TestNull renders without writing; the XDCAM formats go through the
	/// advanced codecs.
	/// </summary>
	public enum PlayoutImageFormat
	{
		None = 0,
		TGA,
		TIF,
		JPG,
		PNG,
		BMP,
		XDCAMIMX,
		XDCAMHD422GOP,
		TestNull,
	}

	/// <summary>
	/// How a playout to disk interlaces its images: progressive output (None) or two timeline
	/// frames or fields per output image.
	/// </summary>
	public enum PlayoutInterlacing
	{
		None = 0,
		Progressive = None,
		Frame,
		Field,
	}

	/// <summary>
	/// Which input events a playout captures (PlayoutConfig.CapturedEvents, the filter of VMacro).
	/// </summary>
	[System.Flags]
	public enum PlayoutCaptureEvents
	{
		None = 0,
		WindowsKeys = 0x01,
		WindowsMouse = 0x02,
		DirectXKeys = 0x04,
		DirectXMouse = 0x08,
		WinKeys = WindowsKeys,
		WinMouse = WindowsMouse,
	}

	/// <summary>
	/// What a playout to disk writes: one movie file or a sequence of images.
	/// </summary>
	public enum PlayoutOutput
	{
		AVI = 0,
		Images,
	}

	/// <summary>
	/// The remote interface of the Render-To-Disk service (RenderToDisk, marshalled by
	/// VCommonRemoting2): command recording and the playout of recorded commands to files.
	/// </summary>
	public interface IRenderToDisk
	{
		void StartRenderToDiskMode();
		void StopRenderToDiskMode();
		void StartCommandRecording(ulong when);
		void StopCommandRecording(ulong when);
		void ClearRecordedCommands();
		void StartPlayoutToDisk(int frameRate, bool useTimeBase1001, PlayoutImageFormat imageFormat, string outputFolder, string baseName, bool keepAlpha, bool doNotFireSceneEvents, bool playbackInteraction, bool playbackRemoteCommands);
		void StartPlayoutToDisk(int frameRate, bool useTimeBase1001, PlayoutImageFormat imageFormat, uint frameWidth, uint frameHeight, string outputFolder, string baseName, bool keepAlpha, bool doNotFireSceneEvents, bool playbackInteraction, bool playbackRemoteCommands);
		void StartPlayoutToDisk(int frameRate, bool useTimeBase1001, PlayoutImageFormat imageFormat, PlayoutInterlacing interlaceMode, uint frameWidth, uint frameHeight, string outputFolder, string baseName, bool keepAlpha, bool doNotFireSceneEvents, bool playbackInteraction, bool playbackRemoteCommands);
		void StartPlayoutToDisk(int frameRate, bool useTimeBase1001, PlayoutImageFormat imageFormat, PlayoutInterlacing interlaceMode, bool withAudio, uint frameWidth, uint frameHeight, string outputFolder, string baseName, bool keepAlpha, bool doNotFireSceneEvents, bool playbackInteraction, bool playbackRemoteCommands);
		void StartPlayoutToDisk(int frameRate, bool useTimeBase1001, PlayoutImageFormat imageFormat, PlayoutInterlacing interlaceMode, uint encoderFlags, bool withAudio, uint frameWidth, uint frameHeight, string outputFolder, string baseName, bool keepAlpha, bool doNotFireSceneEvents, bool playbackInteraction, bool playbackRemoteCommands);
		void StopPlayoutToDisk();
		void RendererDuringCommandRecording(bool enableUpdate);
		double GetPlayoutProgress();
	}
}
