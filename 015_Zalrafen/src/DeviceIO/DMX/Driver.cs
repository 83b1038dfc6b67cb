using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.DeviceIO.DMX
{
	/// <summary>
	/// Process-wide singleton that owns the card handles and one shared channel buffer. Every
	/// static member forwards to DRIVER, and instance operations lock on that object.
	/// </summary>
	public sealed class Driver
	{
		#region Imports

		[DllImport("Kernel32", EntryPoint="CreateFile", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern System.IntPtr CreateFile(
			[MarshalAs(UnmanagedType.LPTStr)] string filename,
			[MarshalAs(UnmanagedType.U4)] FileAccess fileaccess,
			[MarshalAs(UnmanagedType.U4)] FileShare fileshare,
			int securityattributes,
			[MarshalAs(UnmanagedType.U4)] FileMode creationdisposition,
			int flags,
			IntPtr template);

		const uint IOCTL_LADDR =0x9C406800;
		[DllImport("Kernel32", EntryPoint="DeviceIoControl")]
		private static extern bool DeviceIoControl(
			IntPtr hDriver, uint ctrlCode,
			int[] inBuf, int inBufLen,
			int[] outBuf, int outBufLen,
			out int returned,
			IntPtr overlapped);

		[DllImport("Kernel32", EntryPoint="CloseHandle", SetLastError = true)]
		private static extern bool CloseHandle(System.IntPtr hObject);

		[DllImport("DMXCRD32", EntryPoint="LIBVER")]
		internal static extern int LIBVER([Out] out int version);

		[DllImport("DMXCRD32", EntryPoint="DMXINIT")]
		internal static extern int DMXINIT(
			ref int addr,
			ref int size,
			ref int mode);

		[DllImport("DMXCRD32", EntryPoint="DMXSENSE")]
		internal static extern int DMXSENSE(
			ref int addr,
			ref int status,
			ref int type);

		[DllImport("DMXCRD32", EntryPoint="DMXIDENT")]
		internal static extern int DMXIDENT(
			ref int addr,
			ref int dmxstatus,
			ref int dmxhard,
			ref int dmxrev,
			ref int dmxsubrev,
			ref int serialno);

		[DllImport("DMXCRD32", EntryPoint="DMXREV")]
		internal static extern int DMXREV(
			ref int addr,
			ref int revsize,
			int[] refbuf);

		[DllImport("DMXCRD32", EntryPoint="DMXRELAX")]
		internal static extern int DMXRELAX(
			ref int addr);

		[DllImport("DMXCRD32", EntryPoint="DMXSTANDARD")]
		internal static extern int DMXSTANDARD(
			ref int addr);

		[DllImport("DMXCRD32", EntryPoint="DMXDRIVE")]
		internal static extern int DMXDRIVE(
			ref int addr,
			ref int start,
			ref int status);

		[DllImport("DMXCRD32", EntryPoint="DMXDRIVE2")]
		internal static extern int DMXDRIVE2(
			ref int addr,
			ref int start,
			ref int status);

		[DllImport("DMXCRD32", EntryPoint="DMXSEND")]
		internal static extern int DMXSEND(
			ref int addr,
			IntPtr data);

		[DllImport("DMXCRD32", EntryPoint="DMXSEND2")]
		internal static extern int DMXSEND2(
			ref int addr,
			IntPtr data);

		[DllImport("DMXCRD32", EntryPoint="DMXCAPTURE")]
		internal static extern int DMXCAPTURE(
			ref int addr,
			ref int start,
			ref int len,
			int[] data);

		[DllImport("DMXCRD32", EntryPoint="DMXCAPTURE2")]
		internal static extern int DMXCAPTURE2(
			ref int addr,
			ref int start,
			ref int len,
			int[] data);


		#endregion Imports
		private Driver()
		{
			// setup card addresses
			this.addresses = new int[0];

			// read lib version
			int version;
			// The int's bytes are decoded as text and parsed by Version. If the text is not a
			// valid version, the Version constructor throws, and so does the static initializer of
			// Driver.
			LIBVER(out version);
			this.version = new Version(
				Encoding.Default.GetString(BitConverter.GetBytes(version)));

			// open driver
			this.hDevice = CreateFile(
				@"\\.\dmxpci.vxd",
				FileAccess.Read,
				FileShare.Read,
				0,
				FileMode.Open,
				0,
				IntPtr.Zero);
			
			// setup card addresses
			if (this.hDevice.ToInt32() != -1)
			{
				// send IOCL to driver
				int[] buffer_inp = {sizeof(int)};
				// The first int returned is the card count, followed by one raw address per card.
				int[] buffer_out = new int[1 + 4];
				int returned;
				if (DeviceIoControl(
					this.hDevice,
					IOCTL_LADDR,
					buffer_inp, sizeof(int),
					buffer_out, buffer_out.Length * sizeof(int), 
					out returned, IntPtr.Zero))
				{
					// For this reply value, no addresses are taken, so the driver reports zero
					// cards.
					if (buffer_out[0] != 0x12341235)
					{
						int count = buffer_out[0];
						this.addresses = new int[count];
					
						for (int i = 0; i < count; ++i)
						{
							// Adds 0x800, then drops the low 8 bits, e.g. 0x1234 becomes (0x1234 +
							// 0x800) >> 8 = 0x1A.
							this.addresses[i] = ((buffer_out[i + 1] + 0x800) >> 8);
						}
					}
				}
			}
			else
			{
				// Stored as zero instead of -1, so the finalizer's "> 0" test skips CloseHandle.
				// With no addresses, all counts and buffers are empty.
				this.hDevice = IntPtr.Zero;
			}

			// prepare internal structures
			this.cards = new Card[this._CardCount];
			// Two links per card. The arrays are filled lazily by GetCard and GetLink.
			this.links = new Link[this._LinkCount];
			this.dataSend = new int[this._ChannelCount];
			// Pinned because each Link keeps a raw pointer into this array for the native send
			// calls. The pin lasts until the finalizer frees it.
			this.dataGC = GCHandle.Alloc(this.dataSend, GCHandleType.Pinned);

			// initialize ranges object
			this.ranges = new RangeCollection(this);
		}

		~Driver()
		{
			// Only a real handle is closed. Zero means the device was never opened.
			if (this.hDevice.ToInt32() > 0)
			{
				try
				{
					CloseHandle(this.hDevice);
				}
				catch
				{
				}
				this.hDevice = IntPtr.Zero;
			}

			if (this.dataGC.IsAllocated)
				this.dataGC.Free();
		}

		private IntPtr hDevice;
		private System.Version version;
		private int[] addresses;
		internal int[] dataSend;
		private GCHandle dataGC;
		private Card[] cards;
		internal Link[] links;
		private RangeCollection ranges;

		/// <summary>
		/// returns library version
		/// </summary>
		public static System.Version Version
		{
			get
			{
				lock(DRIVER)
				{
					return DRIVER.version;
				}
			}
		}
		
		/// <summary>
		/// Created during type initialization, so the native library is loaded and the device
		/// opened on the first use of any Driver member.
		/// </summary>
		private static Driver DRIVER = new Driver();

		/// <summary>
		/// returns the number of cards in the system
		/// </summary>
		public static int CardCount
		{
			get { return DRIVER._CardCount; }
		}
		/// <summary>
		/// returns the number of cards in the system
		/// </summary>
		public int _CardCount
		{
			get { return this.addresses.Length; }
		}

		/// <summary>
		/// returns the number of links in the system
		/// </summary>
		public static int LinkCount
		{
			get { return DRIVER._LinkCount; }
		}
		/// <summary>
		/// returns the number of links in the system
		/// </summary>
		public int _LinkCount
		{
			get { return this.addresses.Length * 2; }
		}

		/// <summary>
		/// returns the reference to the range collection manager
		/// of the driver
		/// </summary>
		public static RangeCollection Ranges
		{
			get { return DRIVER._Ranges; }
		}

		/// <summary>
		/// returns the reference to the range collection manager
		/// of the driver
		/// </summary>
		public RangeCollection _Ranges
		{
			get { return this.ranges; }
		}
		/// <summary>
		/// returns the total number of channels the system can handle
		/// </summary>
		public static int ChannelCount
		{
			get {return DRIVER._ChannelCount; }
		}
		/// <summary>
		/// returns the total number of channels the system can handle
		/// </summary>
		public int _ChannelCount
		{
			// Channel layout: card c, link l, channel k maps to c*1024 + l*512 + k. For example,
			// card 1, link 1, channel 3 is 1539. Its link index is 1539 / 512 = 3, and its card is
			// 3 / 2 = 1.
			get {return this.addresses.Length * 2 * 512; }
		}

		internal Card GetCard(int index)
		{
			if (index < 0 || index > this._LinkCount)
				throw new IndexOutOfRangeException();

			// A card is created and initialised on first request and then cached, so the native
			// init and sense calls run once per card.
			lock(this.cards)
			{
				Card card = cards[index];
				if (card == null)
				{
					card = new Card(this, this.addresses[index], index);
					cards[index] = card;
				}

				return card;
			}
		}

		internal Link GetLink(int index)
		{
			if (index < 0 || index > this._LinkCount)
				throw new IndexOutOfRangeException();

			lock(this.links)
			{
				Link link = this.links[index];
				if (link == null)
				{
					// Links 2n and 2n+1 share card n, with socket index = link index % 2.
					link = new Link(this, this.GetCard(index / 2), index % 2);
					this.links[index] = link;
				}

				return link;
			}
		}


		/// <summary>
		/// Dumps the content of that instance to the given TextWriter
		/// </summary>
		/// <param name="wr">TextWriter to dump the data</param>
		public static void Dump(TextWriter wr)
		{
			DRIVER._Dump(wr);
		}
		/// <summary>
		/// Dumps the content of that instance to the given TextWriter
		/// </summary>
		/// <param name="wr">TextWriter to dump the data</param>
		public void _Dump(TextWriter wr)
		{
			wr.WriteLine("Driver Version {0}, {1} Cards {2} Links {3} Channels", 
				this.version, this._CardCount, this._LinkCount, this._ChannelCount);

			ranges.Dump(wr);
		}

		/// <summary>
		/// Static method to send and recieve from the driver
		/// </summary>
		public static void Heartbeat()
		{
			DRIVER._Heartbeat();
		}

		/// <summary>
		/// Method to send and recieve from the driver
		/// </summary>
		public void _Heartbeat()
		{
			// Send runs before Capture under one lock, so a capture cannot interleave with an
			// outgoing frame.
			lock(this)
			{
				Send();
				Capture();
			}
		}

		/// <summary>
		/// Static method to send data from the driver
		/// </summary>
		public static void Send()
		{
			DRIVER._Send();
		}

		/// <summary>
		/// Method to send data from the driver
		/// </summary>
		public void _Send()
		{
			lock(this)
			{
				for(int i = 0; i < this.links.Length; ++i)
				{
					if (this.links[i] != null)
						this.links[i].Send();
				}
			}
		}

		/// <summary>
		/// Static method to capture data from the driver
		/// </summary>
		public static bool Capture()
		{
			return DRIVER._Capture();
		}

		/// <summary>
		/// Method to capture data from the driver
		/// </summary>
		public bool _Capture()
		{
			lock(this)
			{
				bool rc = false;
				// Capture() is written before "|| rc" so every link is captured; with rc first,
				// short-circuiting would skip the rest once one link returns true.
				for(int i = 0; i < this.links.Length; ++i)
				{
					if (this.links[i] != null)
						rc = this.links[i].Capture() || rc;
				}

				return rc;
			}
		}
	}

	/// <summary>
	/// encapsulates a single card in the system
	/// </summary>
	public sealed class Card
	{
		#region Constructor

		internal Card(Driver driver, int addr, int cardIndex)
		{
			this.driver = driver;
			this.addr = addr;
			this.cardIndex = cardIndex;
			this.mode = CardMode.Master;

			// Init must run before Sense. Mode is always Master here.
			Init();
			Sense();
		}
		#endregion Constructor

		#region Functions
		private void Init()
		{
			int addr = this.addr;
			int size = 512;
			int mode = (int)this.mode;

			Driver.DMXINIT(ref addr, ref size, ref mode);
		}

		private void Sense()
		{
			int addr = this.addr;
			int status = 0;
			int type = 0;

			Driver.DMXSENSE(ref addr, ref status, ref type);
			// A status of 0 means a card answered. Only type 1 is identified further through
			// DMXIDENT.
			if (status == 0)
			{
				if (type == 1)
				{
					this.type = CardType.Professional;

					int dmxhard = 0;
					int dmxrev = 0;
					int dmxsubrev = 0;
					int serialno = 0;
			
					Driver.DMXIDENT(ref addr, ref status, ref dmxhard, ref dmxrev, ref dmxsubrev, ref serialno);

					// The revision bytes are taken as characters and parsed by Version, which
					// throws if they don't form a valid version.
					this.firm = new Version("" +
						(char)(dmxrev & 0xff) + '.' +
						(char)((dmxsubrev >> 8) & 0xff) +
						(char)(dmxsubrev & 0xff));
						
					this.hard = (CardHardware)dmxhard;
				}
				else
				{
					this.type = CardType.Normal;
					this.firm = new Version(0, 0);
					this.hard = CardHardware.Unknown;
				}
			}
			else
			{
				this.type = CardType.NotPresent;
				this.firm = new Version(0, 0);
				this.hard = CardHardware.Unknown;
			}
		}
		#endregion Functions

		#region Properties
		/// <summary>
		/// The port address of that card
		/// </summary>
		public int Address { get { return this.addr; } }

		/// <summary>
		/// The current mode of the card
		/// 
		/// At the moment only Master Mode is supported
		/// </summary>
		public CardMode Mode { get { return this.mode; } }

		/// <summary>
		/// The card type
		/// </summary>
		public CardType Type { get { return this.type; } }

		/// <summary>
		/// The firmware version of the card if it's a professional card and 0.0 otherwise
		/// </summary>
		public System.Version Firmware { get { return this.firm; } }

		/// <summary>
		/// The hardware type of the card if it's a professional card and unknow otherwise
		/// </summary>
		public CardHardware Hardware { get { return this.hard; } }

		/// <summary>
		/// Normal Timing is about 33Hz refresh rate which would require reconfiguring receivers
		/// with new movie cards, wheras Relaxed Timing is 44Hz, witch would match the slower DMX
		/// cards (the professional ones are 500) therefore the cards can be used directly
		/// </summary>
		public CardTiming Timing
		{
			get { return this.timing; }
			set
			{
				// The native timing call is made only on a real change. Setting the current value
				// does nothing.
				if (this.timing != value)
				{
					this.timing = value;

					switch(this.timing)
					{
						case CardTiming.Standard:
							Driver.DMXSTANDARD(ref this.addr);
							break;
						case CardTiming.Relaxed:
							Driver.DMXRELAX(ref this.addr);
							break;
					}
					// After Timing change we need to drive the link again
					// since the receivers are loosing synchronization
					if (this.driver.links[this.cardIndex * 2] != null)
						this.driver.links[this.cardIndex * 2].needDrive = true;
					if (this.driver.links[this.cardIndex * 2 + 1] != null)
						this.driver.links[this.cardIndex * 2 + 1].needDrive = true;
				}
			}
		}

		/// <summary>
		/// The index of this card
		/// </summary>
		public int Index { get { return this.cardIndex; } }

		#endregion

		#region Variables
		private Driver driver;
		private int addr;
		private int cardIndex;
		private CardMode mode;
		private CardType type;
		/// <summary>
		/// Starts as Relaxed without a native call, so the first change must be to Standard to
		/// reach the card.
		/// </summary>
		private CardTiming timing = CardTiming.Relaxed;
		private System.Version firm;
		private CardHardware hard;
		#endregion

		#region ToString
		public override string ToString()
		{
			return string.Format(
				"Address: 0x{0:x} (#{1}) Mode: {2} Type: {3} Firmware: V{4} Hardware: {5}",
				this.addr, this.cardIndex, this.mode, this.type, this.firm, this.hard);
		}
		#endregion ToString
	}

	/// <summary>
	/// encapsulates an input or an output of the card
	/// On Zalrafen DMX cards there are two sockets numbered 0
	/// and 1 that would show up as link 0 and link 1 on the
	/// card.
	/// </summary>
	public sealed class Link
	{
		#region Constructor
		internal Link(Driver driver, Card card, int onCardIndex)
		{
			this.driver = driver;
			this.card = card;
			this.addr = this.card.Address;
			this.onCardIndex = onCardIndex;
			// True at first, so the first Send drives the link before sending any data.
			this.needDrive = true;

			// This link's first channel in the shared buffer, e.g. card 2, socket 1 gives 2*1024 +
			// 512 = 2560.
			this.absChannelIndex = card.Index * 1024 + onCardIndex * 512;
			// The pointer stays valid only because Driver pins dataSend for its whole lifetime.
			this.dataPtrSend = Marshal.UnsafeAddrOfPinnedArrayElement(
				driver.dataSend, this.absChannelIndex);

			this.capture = new int[512];
		}
		#endregion Constructor

		#region Functions
		public override string ToString()
		{
			return string.Format ("Link #{0} on Card #{1}", this.onCardIndex, this.card.Index);
		}

		private bool Drive()
		{
			if (this.needDrive)
			{
				int start = 0;
				int status = 0;

				if (this.onCardIndex == 0)
					Driver.DMXDRIVE(ref this.addr, ref start, ref status);
				else
					Driver.DMXDRIVE2(ref this.addr, ref start, ref status);

				// needDrive stays set on failure, so the drive is retried on the next Send.
				// Meanwhile Send returns false and keeps its pending flag.
				if (status != 0)
					return false;

				this.needDrive = false;
			}
			return true;
		}

		public bool Send()
		{
			if (0 != (this.invalid & Validation.Send))
			{
				if (this.Drive())
				{
					if (this.onCardIndex == 0)
						Driver.DMXSEND(ref this.addr, this.dataPtrSend);
					else
						Driver.DMXSEND2(ref this.addr, this.dataPtrSend);

					// The pending flag is cleared only after data reached the native send call.
					// Failed drives leave it set.
					this.invalid &= ~Validation.Send;

					return true;
				}
			}
			return false;
		}

		public bool Capture()
		{
			if (0 != (this.invalid & Validation.Capture))
			{
				int start = 0;
				int len = 0;

				if (this.onCardIndex == 0)
					Driver.DMXCAPTURE(ref this.addr, ref start, ref len, this.capture);
				else
					Driver.DMXCAPTURE2(ref this.addr, ref start, ref len, this.capture);

				// Captured values are copied into the output buffer at the reported offset. The
				// Range indexer then returns them, and the next send uses them.
				if (len > 0)
				{
					System.Array.Copy(this.capture, 0, this.driver.dataSend, this.absChannelIndex + start, len);
				}

				// Cleared even when nothing was captured (len 0), so another Range.Capture is
				// needed to read again.
				this.invalid &= ~Validation.Capture;

				return true;
			}
			return false;
		}
		#endregion Functions
		#region Variables

		private Driver driver;
		private Card card;
		private int addr;
		private int onCardIndex;
		internal bool needDrive;
		private IntPtr dataPtrSend;
		private int absChannelIndex;
		internal Validation invalid;
		internal int[] capture;

		#endregion Variables
	}
	
	/// <summary>
	/// encapsulates a collection of ranges
	/// </summary>
	public sealed class RangeCollection : System.Collections.ICollection
	{
		#region Constructor
		internal RangeCollection(Driver driver)
		{
			this.driver = driver;
		}
		#endregion Constructor

		#region Range Management
		/// <summary>
		/// This function creates and adds a range that contains all channels.
		/// This is useful if only a few channels are required.
		/// </summary>
		public Range AddAll()
		{
			return this.Add(0, this.driver._ChannelCount);
		}

		/// <summary>
		/// This function creates and adds a new range to the collection. Note
		/// that the minimum range size is 2 channels and the starting address
		/// must be an even number (due to DMX implementations). Also the start
		/// address and length are checked for overlapping ranges.
		/// </summary>
		/// <param name="start">The start channel for that range</param>
		/// <param name="length">The number of channels for that range</param>
		/// <returns>The range newly created</returns>
		public Range Add(int start, int length)
		{
			// Only start >= 0, length >= 1 and an end within ChannelCount are checked here.
			if (start < 0)
				throw new ArgumentException(
					"start must be greater or equal to zero", "start");

			if (length < 1)
				throw new ArgumentException(
					"length must be greater or equal to one", "length");
				
			int end = start + length - 1;
			if (end >= this.driver._ChannelCount)
				throw new ArgumentException(
					"end exceeds maximum number of available channels", "start, length");

			lock(this)
			{
				// check ranges
				for(int i = 0; i < this.rangeCount; ++i)
				{
					Range r = this.ranges[i]; 
					// Ends are inclusive. For example, an existing 0-511 range and a new range
					// starting at 511 with length 2 (511-512) overlap at channel 511.
					if (start <= r.End && end >= r.Start)
						throw new InvalidOperationException(
							string.Format("Range {0}-{1} overlapping existing Range {2}", start, end, r));
				}

				return this.InternalAdd(new Range(this.driver, start, length));
			}
		}

		/// <summary>
		/// Internal use only!
		/// </summary>
		/// <param name="r"></param>
		/// <returns></returns>
		private Range InternalAdd(Range range)
		{
			lock(this)
			{
				// Capacity starts at 4 and doubles when full, e.g. 4, 8, 16.
				if (this.ranges == null)
					this.ranges = new Range[4];
				else if (this.rangeCount == this.ranges.Length)
				{
					Range[] larger = new Range[this.rangeCount * 2];
					System.Array.Copy(this.ranges, 0, larger, 0, this.rangeCount);

					this.ranges = larger;
				}

				this.ranges[this.rangeCount++] = range;
				return range;
			}
		}

		/// <summary>
		/// The function Removes a range from the range list. If the range does
		/// not exist in the list of nothing happens.
		/// </summary>
		/// <param name="r"></param>
		public void Remove(Range r)
		{
			lock(this)
			{
				int index = this.IndexOf(r);
				if (index >= 0)
					this.InternalRemoveAt(index);
			}
		}

		/// <summary>
		/// The function Removes a range from the range list. if index is out of bounds an
		/// Exception is thrown.
		/// </summary>
		/// <param name="r"></param>
		public void RemoveAt(int index)
		{
			lock(this)
			{
				if (index < 0 || index >= this.rangeCount)
					throw new IndexOutOfRangeException();

				this.InternalRemoveAt(index);
			}
		}

		private void InternalRemoveAt(int index)
		{
			lock(this)
			{
				// Later ranges move down one slot so order is kept. The freed last slot is nulled.
				System.Array.Copy(this.ranges, index + 1, this.ranges, index, this.rangeCount - index - 1);
				this.ranges[--this.rangeCount] = null;
			}
		}

		/// <summary>
		/// returns the index of a given range or -1 if the range does not exist in the list
		/// </summary>
		/// <param name="r"></param>
		/// <returns></returns>
		public int IndexOf(Range r)
		{
			lock(this)
			{
				// Compares by reference, so only the same Range instance is found.
				for(int i = 0; i < this.rangeCount; ++i)
					if (this.ranges[i] == r)
						return i;

				return -1;
			}
		}
		#endregion Range Management

		#region ICollection Members
		/// <summary>
		/// returns true of the underlying object synchronizes all requests
		/// </summary>
		public bool IsSynchronized
		{
			get { return true; }
		}

		/// <summary>
		/// returns the number of ranges
		/// </summary>
		public int Count
		{
			get { return this.rangeCount; }
		}

		/// <summary>
		/// Copy Elements
		/// </summary>
		/// <param name="array"></param>
		/// <param name="index"></param>
		public void CopyTo(System.Array array, int index)
		{
			lock(this)
			{
				if (this.rangeCount > 0)
				{
					System.Array.Copy(this.ranges, 0, array, index, this.rangeCount);
				}
			}
		}

		/// <summary>
		/// returns the wrapping object for synchronization
		/// </summary>
		public object SyncRoot
		{
			get { return this; }
		}
		#endregion

		#region IEnumerable Members
		public System.Collections.IEnumerator GetEnumerator()
		{
			lock(this)
			{
				// Enumerates a copy taken under the lock, so later adds and removes don't affect a
				// running enumeration.
				if (this.rangeCount > 0)
					return ((Range[])this.ranges.Clone()).GetEnumerator();
				else
					return (new Range[0]).GetEnumerator();
			}
		}
		#endregion

		#region Variables
		private Driver driver;
		private Range[] ranges;
		private int rangeCount;
		#endregion Variables

		#region Dump
		/// <summary>
		/// Dumps the content of that instance to the given TextWriter
		/// </summary>
		/// <param name="wr">TextWriter to dump the data</param>
		public void Dump(TextWriter wr)
		{
			lock(this)
			{
				for(int i = 0; i < this.rangeCount; ++i)
				{
					wr.WriteLine("  {0}", this.ranges[i]);
				}
			}
		}
		#endregion Dump
	}

	/// <summary>
	/// encapsulates a continous range of channels which can also span multiple boards
	/// </summary>
	public sealed class Range : IDisposable
	{
		#region SubRange
		private class SubRange
		{
			public SubRange(Link link, int start, int length)
			{
				this.link = link;
				this.start = start;
				this.end = start + length - 1;
				this.length = length;
			}

			public Link link;
			public int start;
			public int end;
			public int length;

			public override string ToString()
			{
				return string.Format("{0} {1}-{2}", this.link, this.start, this.end);
			}
		}
		#endregion SubRange

		#region Constructor

		internal Range(Driver driver, int start, int length)
		{
			this.driver = driver;
			this.start = start;
			this.length = length;

			int len = length;

			// split range into subranges
			System.Collections.ArrayList subRanges = new System.Collections.ArrayList();
			while (len > 0)
			{
				// Splits the range at each 512-channel link boundary. For example, start 500 with
				// length 30 gives link 0 channels 500-511 and link 1 channels 0-17. GetLink
				// creates the links it touches, so Driver.Send and Capture then include them.
				int linkIdx = (start / 512);
				int linkOff = (start % 512);
				int linkLen = 512 - linkOff;
				int myLen = System.Math.Min(len, linkLen);

				subRanges.Add(
					new SubRange(driver.GetLink(linkIdx), linkOff, myLen));

				len -= myLen;
				start += myLen;
			}

			this.subRanges = (SubRange[])subRanges.ToArray(typeof(SubRange));
		}
		#endregion Constructor

		#region Properties
		/// <summary>
		/// returns the start channel for that range
		/// </summary>
		public int Start { get { return this.start; } }

		/// <summary>
		/// returns the end channel for that range
		/// </summary>
		public int End { get { return this.start + this.length - 1; } }
		
		/// <summary>
		/// returns the number of channels in that range
		/// </summary>
		public int Length { get { return this.length; } }
		
		/// <summary>
		/// indexer to get the data value for a given channel
		/// </summary>
		public int this[int index]
		{
			get
			{
				lock(this.driver)
				{
					if (index < 0 || index >= this.length)
						throw new IndexOutOfRangeException();

					int i = this.start + index;

					return this.driver.dataSend[i];
				}
			}
			set
			{
				// Locks the same Driver object that Send and Capture lock, so a write never
				// overlaps a transfer.
				lock(this.driver)
				{
					if (index < 0 || index >= this.length)
						throw new IndexOutOfRangeException();

					int i = this.start + index;

					this.driver.dataSend[i] = value;
					// Only the link holding this channel is marked, and it is sent on the next
					// Driver.Send or Heartbeat.
					this.driver.links[i / 512].invalid |= Validation.Send;
				}
			}
		}

		/// <summary>
		/// gets the captured value for a given channel
		/// </summary>
		public int GetCaptureValue(int index)
		{
			lock(this.driver)
			{
				if (index < 0 || index >= this.length)
					throw new IndexOutOfRangeException();

				int i = this.start + index;

				// Reads the link's raw capture buffer from the last capture, not the shared output
				// buffer.
				return this.driver.links[i / 512].capture[i % 512];
			}
		}
		#endregion Properties

		#region Variables
		private Driver driver;
		private int start;
		private int length;
		private SubRange[] subRanges;
		#endregion Variables

		#region ToString/Send/Capture
		public override string ToString()
		{
			string str = string.Format("{0}-{1} ", this.Start, this.End);
			for (int i = 0; this.subRanges != null && i < this.subRanges.Length; ++i)
			{
				str += string.Format("({0}) ", this.subRanges[i]);
			}
			return str;
		}
		/// <summary>
		/// Invalidates the output channels and triggers sending the data to the DMX driver
		/// in the next Driver.Send or Driver.Heartbeat call.
		/// </summary>
		public void Send()
		{
			lock(this.driver)
			{
				for(int i = 0; i < this.subRanges.Length; ++i)
				{
					this.subRanges[i].link.invalid |= Validation.Send;
				}
			}
		}

		/// <summary>
		/// Invalidates the input channels and triggers capturing the data from the DMX driver
		/// in the next Driver.Capture or Driver.Heartbeat call.
		/// </summary>
		public void Capture()
		{
			lock(this.driver)
			{
				for(int i = 0; i < this.subRanges.Length; ++i)
				{
					this.subRanges[i].link.invalid |= Validation.Capture;
				}
			}
		}
		#endregion

		#region dtor, Disposable
		~Range ()
		{
			this.Dispose(false);
		}
		/// <summary>
		/// Disposes this object and removes it from the range list
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize (this);
		}
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Only an explicit Dispose removes the range. The finalizer path leaves the
				// collection untouched.
				Driver.Ranges.Remove(this);
			}
		}
		#endregion
	}
}
