/*
 * Declares shared interfaces and constants: contracts for frame output, renderer-bound components,
 * video inputs and device setup, plus enums for setup modes, property capabilities, binding
 * groups, serial-port settings and Bink playback options. None of these types holds logic. Several
 * enums are [Flags] sets whose members are combined bitwise, and the serial enums attach a
 * DisplayName string to values whose numbers are not self-describing.
 */
using System;
using Zalrafen.Kernel.CModel;
 
/// <summary>
/// Frame data crosses this interface as unmanaged pointers: GetFrameBuffer returns a pointer and a
/// size through out parameters, and Deliver receives a pointer, so no managed array appears in
/// these signatures.
/// </summary>
public interface IDecklink
{
	void SetAlpha(int alpha);

	int GetFrameBuffer(out IntPtr buffer, out int size);

	void Deliver(IntPtr buffer);
}

namespace Zalrafen.Kernel
{
	/// <summary>
	/// Delivery and preview use low bits (1 and 4), and Desktop and PreRender use high bits (256
	/// and 512). Because the bits are distinct, the sums in the combined members equal bitwise OR;
	/// for example, DPD = 256 + 512 + 1 = 769.
	/// </summary>
	[ Flags ]
	public enum VSetupMode
	{
		NN		=	0,		// No delivery/preview 	
		D		=	1,		// Only Delivery
		F		=	4,		// Only Preview
		Des		=	256,	// Only Desktop
		Pre		=	512,	// Only PreRender		
		DD		=	Des+D,	// Desktop & Delivery
		DF		=	Des+F,	// Desktop & Preview
		PD		=	Pre+D,	// PreRender & Delivery
		PF		=	Pre+F,	// PreRender & Preview
		DPD		=	Des+Pre+D,	// Desktop & PreRender & Delivery
		DPF		=	Des+Pre+F,	// Desktop & PreRender & Preview
	}
}

namespace Zalrafen.Kernel.CModel
{
	public interface ITextEditorClient
	{
		void TextEditNotify(ITextEditor editor);
	}
	
	/// <summary>How well a property runs in real time (VRealtimeAttribute).</summary>
	public enum VRealtimeCaps
	{
		/// <summary>
		/// Values rise with capability, so numeric comparison ranks No below Poor below Yes.
		/// </summary>
		No					=	0	,
		Poor				=	1	,
		Yes					=	2	,
	}

	[ Flags ]
	public enum VExposableCaps
	{
		No					=	0	,	// Impossible to make exposeable (Texture)
		Yes					=	1	,	// This is an RT/Exposeable
	}

	/// <summary>
	/// Each group owns one of the 32 bits of a uint; All sets every bit and so contains every
	/// group, while None contains none.
	/// </summary>
	[ Flags ]
	public enum VBindableGroup : uint
	{
		None			= 0					,
		All				= uint.MaxValue		,

		Group00			= (1<<0)			,
		Group01			= (1<<1)			,
		Group02			= (1<<2)			,
		Group03			= (1<<3)			,
		Group04			= (1<<4)			,
		Group05			= (1<<5)			,
		Group06			= (1<<6)			,
		Group07			= (1<<7)			,
		Group08			= (1<<8)			,
		Group09			= (1<<9)			,
		Group10			= (1<<10)			,
		Group11			= (1<<11)			,
		Group12			= (1<<12)			,
		Group13			= (1<<13)			,
		Group14			= (1<<14)			,
		Group15			= (1<<15)			,
		Group16			= (1<<16)			,
		Group17			= (1<<17)			,
		Group18			= (1<<18)			,
		Group19			= (1<<19)			,
		Group20			= (1<<20)			,
		Group21			= (1<<21)			,
		Group22			= (1<<22)			,
		Group23			= (1<<23)			,
		Group24			= (1<<24)			,
		Group25			= (1<<25)			,
		Group26			= (1<<26)			,
		Group27			= (1<<27)			,
		Group28			= (1<<28)			,
		Group29			= (1<<29)			,
		Group30			= (1<<30)			,
		/// <summary>
		/// Written as 1u because 1&lt;&lt;31 is a negative int constant, which cannot be converted
		/// to this uint-backed enum.
		/// </summary>
		Group31			= (1u<<31)			,
	}
}


namespace Zalrafen.Kernel.Sys
{
	public interface IGlobalComponent
	{
		void	Activate(Zalrafen.Kernel.Gfx.VRenderer renderer);
		void	Deactivate(Zalrafen.Kernel.Gfx.VRenderer renderer);
		void	DeviceReset(Zalrafen.Kernel.Gfx.VRenderer renderer);
		void	DeviceCreated(Zalrafen.Kernel.Gfx.VRenderer renderer);
	}

	public interface INoneDirectShowVideoInput
	{
		SlimDX.Direct3D9.Texture			Texture { get; }
		bool								TransformApply { get; }
		SlimDX.Matrix						TransformMatrix { get; }

		void Pause();
		void Continue();
	}

	/// <summary>
	/// Same members as IMatrox_Base; the two differ only in the enum type of SyncInput.
	/// </summary>
	public interface IDVS_Base
	{
		int						BufferSize		{ get; set; }

		DVS.DvsSyncInput		SyncInput		{ get; set; }
		int						SyncHDelay		{ get; set; }
		int						SyncVDelay		{ get; set; }
	}

	public interface IMatrox_Base
	{
		int						BufferSize		{ get; set; }

		Matrox.GenlockSource	SyncInput		{ get; set; }
		int						SyncHDelay		{ get; set; }
		int						SyncVDelay		{ get; set; }
	}

	/// <summary>
	/// Same members as IDVIRamp2_Base, with separate adapter and multisampling values for windowed
	/// and fullscreen output.
	/// </summary>
	public interface INone_Base
	{
		int						AdapterWindowed		{ get; set; }
		int						MultisamplingWindowed{ get; set; }

		int						AdapterFullscreen { get; set; }
		int						MultisamplingFullscreen { get; set; }
	}

	public interface IDVIRamp2_Base
	{
		int						AdapterWindowed		{ get; set; }
		int						MultisamplingWindowed{ get; set; }

		int						AdapterFullscreen { get; set; }
		int						MultisamplingFullscreen { get; set; }
	}
}

namespace Zalrafen.Kernel.IO
{
	namespace Serial
	{
		public delegate void SerialDataReceivedEventHandler(
			object sender,
			SerialDataReceivedEventArgs e);

		public delegate void SerialErrorReceivedEventHandler(
			object sender,
			SerialErrorReceivedEventArgs e);

		public delegate void SerialPinChangedEventHandler(
			object sender,
			SerialPinChangedEventArgs e);



		/// <summary>
		/// Member values match the same-named System.IO.Ports enums, and the same holds for
		/// SerialError, SerialPinChange, Handshake, Parity and StopBits, so a cast between the
		/// pairs keeps the meaning.
		/// </summary>
		public enum SerialData
		{
			Chars = 1,
			Eof = 2,
		}

		public enum SerialError
		{
			Frame = 8,
			Overrun = 2,
			RXOver = 1,
			RXParity = 4,
			TXFull = 256
		}

		public enum SerialPinChange
		{
			Break = 64,
			CDChanged = 32,
			CtsChanged = 8,
			DsrChanged = 16,
			Ring = 256
		}



		/// <summary>
		/// Each value equals its rate in bits per second, so casting to int gives the number
		/// directly; for example, B9600 is 9600.
		/// </summary>
		public enum BaudRate
		{
			[DisplayName("110")]
			B110 = 110,
			[DisplayName("300")]
			B300 = 300,
			[DisplayName("1200")]
			B1200 = 1200,
			[DisplayName("2400")]
			B2400 = 2400,
			[DisplayName("4800")]
			B4800 = 4800,
			[DisplayName("9600")]
			B9600 = 9600,
			[DisplayName("19200")]
			B19200 = 19200,
			[DisplayName("38400")]
			B38400 = 38400,
			[DisplayName("57600")]
			B57600 = 57600,
			[DisplayName("115200")]
			B115200 = 115200,
			[DisplayName("230400")]
			B230400 = 230400,
			[DisplayName("460800")]
			B460800 = 460800,
			[DisplayName("921600")]
			B921600 = 921600,

		}

		public enum DataBits
		{
			[DisplayName("5")]
			D5 = 5,
			[DisplayName("6")]
			D6 = 6,
			[DisplayName("7")]
			D7 = 7,
			[DisplayName("8")]
			D8 = 8,
		}

		public enum Handshake
		{
			None,
			XOnXOff,
			RequestToSend,
			RequestToSendXOnXOff,
		}

		public enum Parity
		{
			None,
			Odd,
			Even,
			Mark,
			Space
		}

		/// <summary>
		/// Values are not stop-bit counts: OnePointFive is 3. The DisplayName text, not the number,
		/// gives the count.
		/// </summary>
		public enum StopBits
		{
			[DisplayName("None")]
			None,
			[DisplayName("1")]
			One,
			[DisplayName("2")]
			Two,
			[DisplayName("1.5")]
			OnePointFive,
		}
	}
}

namespace Zalrafen.Kernel.Sys.Bink
{
	/*
	 *  enum for bink format options
	 */
	public enum BinkFormat : uint
	{
		/// <summary>
		/// Values are implicit and sequential from 0 in declaration order (Fmt_P8 = 0 through
		/// Fmt_YV12 = 15), so inserting or reordering members renumbers the ones after them.
		/// </summary>
		Fmt_P8,Fmt_24,Fmt_24R, Fmt_32, Fmt_32R, Fmt_32A, Fmt_32RA, 
		Fmt_4444, Fmt_5551, Fmt_555, Fmt_565, Fmt_655, Fmt_664,
		Fmt_YUY2, Fmt_UYVY,
		Fmt_YV12,
	}

	/*
	 *  Bink flag constants
	 */
	[Flags]
	public enum BinkFlags : uint
	{
		None					=	0x00000000,
		YA_Invert				=	0x00000800,
		PreloadAll				=	0x00002000,
		GrayScale				=	0x00020000,
		NoSkip					=	0x00080000,
		Alpha					=	0x00100000,
	}

	/*
	 *  Windows blit flags
	 */
	[Flags]
	public enum BinkCopyFlags : uint
	{
		None					=	      0,
		/// <summary>
		/// The values 0x10000000 through 0x70000000 form a 3-bit field in bits 28–30, not
		/// independent flags. For example, Copy2XW (0x30000000) equals Copy2XH | Copy2XHI, so test
		/// them by masking with 0x70000000 and comparing; CopyAll uses the separate bit 31.
		/// </summary>
		Copy2XH					=	 0x10000000,
		Copy2XHI				=	 0x20000000,
		Copy2XW					=	 0x30000000,
		Copy2XWH				=	 0x40000000,
		Copy2XWHI				=	 0x50000000,
		Copy1XI					=	 0x60000000,
		CopyNoScaling			=	 0x70000000,
		CopyAll					=	 0x80000000,
		/// <summary>
		/// These three values are single bits equal to NoSkip, GrayScale and YA_Invert in
		/// BinkFlags.
		/// </summary>
		NoSkip					=	   0x080000,
		Grayscale				=	   0x020000,
		NoFillIOBuf				=	   0x200000,
		YAInvert				=	     0x0800,
	}
}
