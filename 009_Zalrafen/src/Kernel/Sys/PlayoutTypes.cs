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
