namespace Zalrafen.Kernel.Sys.Broadcast
{
	using System;

	/// <summary>
	/// SD or HD class of a <see cref="VideoStandard"/> (stored as Int32 in its serialization).
	/// </summary>
	public enum VideoCategory
	{
		SD = 0,
		HD = 1,
	}

	/// <summary>
	/// Field order of a <see cref="VideoStandard"/>: progressive frames or interlaced fields with
	/// the even or the odd field first (stored as Int32 in its serialization).
	/// </summary>
	public enum VideoFrameFormat
	{
		Progressive = 0,
		InterlacedEven = 1,
		InterlacedOdd = 2,
	}

	/// <summary>
	/// State of a board's video input that is not read through DirectShow.
	/// </summary>
	public enum NoneDirectShowVideoInputStatus
	{
		NotAvailable = 0,
		Stopped = 1,
		NoSignal = 2,
		Running = 3,
	}

	/// <summary>
	/// Output modes of a broadcast board. A board descriptor ORs the modes the board supports;
	/// a configuration holds exactly one. The masks group the external and internal key modes
	/// and the additive ones; XOR with a key mask switches between its multiplicative and
	/// additive mode. The upper-case names are the IxsaZa pages' names of the same modes, the
	/// matte names the ones of the old machine configuration (fullscreen matte: external key,
	/// windowed matte: internal key over the input).
	/// </summary>
	[Flags]
	public enum BoardOperationModes
	{
		NONE = 0,
		Fullscreen = 1 << 0,
		ExternalKeyMultiplicative = 1 << 1,
		ExternalKeyAdditive = 1 << 2,
		InternalKeyMultiplicative = 1 << 3,
		InternalKeyAdditive = 1 << 4,

		ExternalKeyMask = ExternalKeyMultiplicative | ExternalKeyAdditive,
		InternalKeyMask = InternalKeyMultiplicative | InternalKeyAdditive,
		KeyAdditiveMask = ExternalKeyAdditive | InternalKeyAdditive,
		AllKeys = ExternalKeyMask | InternalKeyMask,

		ALL_DISABLED = Fullscreen,
		EXT_KEY = ExternalKeyMultiplicative,
		EXT_KEY_ADDITIVE = ExternalKeyAdditive,
		INT_KEY = InternalKeyMultiplicative,
		INT_KEY_ADDITIVE = InternalKeyAdditive,

		OpaqueMatte_Fullscreen = ExternalKeyMultiplicative,
		AdditiveMatte_Fullscreen = ExternalKeyAdditive,
		OpaqueMatte_Windowed = InternalKeyMultiplicative,
		AdditiveMatte_Windowed = InternalKeyAdditive,
	}
}
