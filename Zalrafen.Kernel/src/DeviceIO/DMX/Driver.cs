/*
 * Keeps every DMX channel value in one flat array, dataSend, indexed by absolute channel: card ×
 * 1024 + link × 512 + channel. Each card has two links of 512 channels. Callers reserve spans
 * through RangeCollection and write or read values through a Range, which sets Send or Capture
 * flags on the links it touches. Driver.Heartbeat, Send and Capture then walk the created links
 * and handle those whose flags are set, clearing the flags as they go. Cards and links are built
 * on first use through GetCard and GetLink. Static members forward to one shared instance, and
 * both Driver and Range lock on that instance, so buffer access and transfers are serialized.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using SlimDX;
using SlimDX.DirectSound;

/*
 *  Ranges allow transparent access (read/write) to the capture and send buffers. 
 *  A Range has a Start, End and Length.
 * 
 *  Normaly Start and End reside on the same card, but that cannot ba guaranteed.
 *  Three cases may exist:
 * 
 *  1a) Start-End on same card
 *  2b) Start-End on different cards
 *  3c) Start and End not on the same link on the same card
 *  
 * 
1.)
             512          512
           |Link1|        |Link2| 
          [SSSSSSS xxxxxxx SSSSSE]
                    1024
            |       Card1        | 
          
2.)
             512     0     0       512 
           |Link1|       |       |Link2| 
          [SSSSSSSxxxxxxxSSSSSxxxxSSSSSE]
                 Card1        Card2 


3.)
             512     0     0       512 
           |Link1|       |       |Link2| 
          [SSSSSSSxxxxxxxSSSSSxxxxESSSSS]
                 Card1        Card2 
 */

namespace Zalrafen.DeviceIO.DMX
{
/// <summary>
/// Shared memory driver for DMX.
/// </summary>
public sealed class Driver
{
	#region -= Constants & Statics =-

    const uint IOCTL_LADDR				= 0x9C406800;
	
    /// <summary>
    /// The single instance behind every static member. Range and Link code lock this same object,
    /// so static calls and per-range access share one monitor.
    /// </summary>
    private static Driver DRIVER = new Driver();

	#endregion

	#region -= WIN32 =-

    /// <summary>
    /// Win32 entry points for opening a device and sending control codes. FileAccess, FileShare and
    /// FileMode are marshalled as 4-byte unsigned values to match the native DWORD parameters.
    /// </summary>
    [DllImport("Kernel32", CharSet=CharSet.Auto, SetLastError=true)]
    private static extern IntPtr CreateFile([MarshalAs(UnmanagedType.LPTStr)] string filename,
                                                                    [MarshalAs(UnmanagedType.U4)] FileAccess fileaccess,
                                                                    [MarshalAs(UnmanagedType.U4)] FileShare fileshare,
                                                                    int securityattributes,
                                                                    [MarshalAs(UnmanagedType.U4)] FileMode creationdisposition,
                                                                    int flags,
                                                                    IntPtr template);

    [DllImport("Kernel32")]
    private static extern bool DeviceIoControl(IntPtr hDriver, uint ctrlCode, int[] inBuf, int inBufLen, int[] outBuf, int outBufLen, out int returned, IntPtr overlapped);
    [DllImport("Kernel32", SetLastError=true)] 
    private static extern bool CloseHandle(IntPtr hObject);
    
	#endregion

	#region -= DMX DYNAMIC LINK =-

    /// <summary>
    /// Bindings to the native DMXCRD32 library. Integer arguments are passed by ref, so the native
    /// side receives pointers to them. DMXSEND and DMXSEND2 take a raw pointer, which is how
    /// dataPtrSend from a Link would reach the library.
    /// </summary>
    [DllImport("DMXCRD32", EntryPoint="LIBVER")]
    internal static extern int LIBVER (out int version);
    [DllImport("DMXCRD32", EntryPoint="DMXINIT")]
    internal static extern int DMXINIT(ref int addr, ref int size, ref int mode);
    [DllImport("DMXCRD32", EntryPoint="DMXSENSE")]
    internal static extern int DMXSENSE (ref int addr, ref int status, ref int type);
    [DllImport("DMXCRD32", EntryPoint="DMXIDENT")]
    internal static extern int DMXIDENT (ref int addr, ref int dmxstatus, ref int dmxhard, ref int dmxrev, ref int dmxsubrev, ref int serialno);
    [DllImport("DMXCRD32", EntryPoint="DMXREV")]
    internal static extern int DMXREV (ref int addr, ref int revsize, int[] refbuf);
    [DllImport("DMXCRD32", EntryPoint="DMXRELAX")]
    internal static extern int DMXRELAX (ref int addr);
    [DllImport("DMXCRD32", EntryPoint="DMXSTANDARD")]
    internal static extern int DMXSTANDARD (ref int addr);
    [DllImport("DMXCRD32", EntryPoint="DMXDRIVE")]
    internal static extern int DMXDRIVE (ref int addr, ref int start, ref int status);
    [DllImport("DMXCRD32", EntryPoint="DMXDRIVE2")]
    internal static extern int DMXDRIVE2 (ref int addr, ref int start, ref int status);
    [DllImport("DMXCRD32", EntryPoint="DMXSEND")]
    internal static extern int DMXSEND (ref int addr, System.IntPtr data);
    [DllImport("DMXCRD32", EntryPoint="DMXSEND2")]
    internal static extern int DMXSEND2 (ref int addr, System.IntPtr data);
    [DllImport("DMXCRD32", EntryPoint="DMXCAPTURE")]
    internal static extern int DMXCAPTURE (ref int addr, ref int start, ref int len, int[] data);
    [DllImport("DMXCRD32", EntryPoint="DMXCAPTURE2")]
    internal static extern int DMXCAPTURE2 (ref int addr, ref int start, ref int len, int[] data);

	#endregion

	#region -= Instance =-

    private IntPtr hDevice;
    private System.Version version;
    /// <summary>
    /// One entry per card, holding its address. Its length sets the card count, the link count (×
    /// 2) and the channel count (× 1024).
    /// </summary>
    private int[] addresses;
    /// <summary>Holds the sandbox for the sending DmxChannels</summary>
    internal int[] dataSend;
    /// <summary>GCHandle manageing the data in dataSend to enable persistant pin on memory</summary>
    private GCHandle dataGC;

    /// <summary>Holds the Cards initialized (or not) as DMXCards. Cards are volatile, they can be connected and disconnected during runtime</summary>
    private Card[] cards;

    /// <summary>Holds the Links initialized (or not) as DMXLinks. Links are volatile, they can be connected and disconnected during runtime</summary>
    internal Link[] links;

    /// <summary>
    /// Owned by this driver and handed out through Ranges. Every Range is created through this
    /// collection, which rejects overlapping spans.
    /// </summary>
    private RangeCollection ranges;

    /// <summary>Get the DMX Library Version</summary>
    public static System.Version Version
    {
        get
        {
        	lock (DRIVER)
        	{
            }
            return DRIVER.version;
        }
    }

    /// <summary>Get number of connected DMX Cards</summary>
    public static int CardCount
    {
        get
        {
            return DRIVER._CardCount;
        }
    }

    /// <summary>Get number of connected DMX Cards</summary>
    public int _CardCount
    {
        get
        {
            return addresses.Length;
        }
    }
    
    /// <summary>Get number of connected DMX Links</summary>
    public static int LinkCount
    {
        get
        {
            return DRIVER._LinkCount;
        }
    }

    /// <summary>Get number of connected DMX Links</summary>
    public int _LinkCount
    {
        get
        {
            // Two links per card, so two cards give four links.
            return addresses.Length * 2;
        }
    }

    public static RangeCollection Ranges
    {
        get
        {
            return DRIVER._Ranges;
        }
    }

    public RangeCollection _Ranges
    {
        get
        {
            return ranges;
        }
    }

    /// <summary>Get number of connected DMX Channels</summary>
    public static int ChannelCount
    {
        get
        {
            return DRIVER._ChannelCount;
        }
    }

    /// <summary>Get number of connected DMX Channels</summary>
    public int _ChannelCount
    {
        get
        {
            // Example: two cards give 2 × 2 × 512 = 2048 channels, numbered 0 to 2047 in dataSend.
            return addresses.Length * 2 * 512; // LINKS * Universe Size
        }
    }
    
    /// <summary>
    /// Get/Initialize a Card
    /// Initializes a Card on first call
    /// </summary>
    /// <param name="index">Index of the Card (Range 0 to CardCount)</param>
    /// <returns>The DMXCard object</returns>
    internal Card GetCard(int index)
    {
        if (index < 0 || index > this._LinkCount) throw new IndexOutOfRangeException();

		Card ret;
        // Locking cards makes the null check and the creation one step, so concurrent callers get
        // the same Card instance for an index.
        lock (cards)
        {
            ret = cards[index];
            if (ret == null) { ret = new Card(this, addresses[index], index); cards[index] = ret; }
        }
        return ret;
    }
    
    /// <summary>
    /// Get/Initialize a Link
    /// Initializes a Link and its Parent-Card on first call
    /// </summary>
    /// <param name="index">Index of the Link (Range 0 to CardCount*2)</param>
    /// <returns>The DMXLink object</returns>
    internal Link GetLink(int index)
    {
        if (index < 0 || index > this._LinkCount) throw new IndexOutOfRangeException();

		Link ret;
        lock (links)
        {
            ret = links[index];
            // A link index maps to its card as index / 2 and to its position on that card as index
            // % 2. For example, link 5 is the second link of card 2. GetCard takes the cards lock
            // while the links lock is held, so the lock order is links, then cards.
            if (ret == null) { ret = new Link(this, GetCard(index / 2), index % 2); links[index] = ret; }
        }
        return ret;
    }

    /// <summary>
    /// Dumps Cards/Links/Channels to specified TextWriter
    /// </summary>
    public static void Dump(TextWriter wr)
    {
    	DRIVER._Dump(wr);
    }

    public void _Dump(TextWriter wr)
    {
    	// Prints the version and the three derived counts on one line, then one indented line per
    	// reserved range from RangeCollection.Dump.
    	wr.WriteLine("Driver Version {0}, {1} Cards {2} Links {3} Channels", version, this._CardCount, this._LinkCount, this._ChannelCount);
    	ranges.Dump(wr);
    }
    
    /// <summary>
    /// Synchronizes the sand, sends and captures in one optimized call
    /// </summary>
    public static void Heartbeat()
    {
    	DRIVER._Heartbeat();
    }

    public void _Heartbeat()
    {
        // Sends before capturing, under one lock, so no Range write lands between the two phases.
        // The nested locks in _Send and _Capture are on the same object and re-enter.
        lock (this)
        {
        	Send();
        	Capture();
        }
    }    

    public static void Send()
    {
    	DRIVER._Send();
    }
    
    /// <summary>
    /// Transmits all sandbox data to the connected Cards
    /// </summary>
    public void _Send()
    {
    	lock (this)
    	{
	        // Only links already created through GetLink are visited. Null slots are skipped, so
	        // channels that no Range has touched are never transmitted.
	        if (links != null)
	        {
	        	for (int i = 0; i < links.Length; i++) 
	        	{
					if (links[i] != null)
						links[i].Send();
			    }
	        }
		}
    }
    
    public static bool Capture()
    {
    	return DRIVER._Capture();
    }

    /// <summary>
    /// Captures the data from all connected cards
    /// </summary>
    public bool _Capture()
    {
    	lock (this)
    	{
	        bool ret = false;
	        if (links != null)
	        {
	        	for (int i = 0; i < links.Length; i++) 
	        	{
	        		// Every created link is visited, even after one returns true. The result is
	        		// true when at least one link had a pending capture.
	        		if (links[i] != null && links[i].Capture())  ret = true;
			    }
	        }
	        return ret;
    	}
    }
	#endregion
}

/// <summary>
/// Internal class used for a Physical Card Object
/// </summary>
public sealed class Card
{
	Driver driver;
    int addr;
    int cardIndex;
    CardMode mode;
    CardType type;
    System.Version firm;
    CardHardware hard;
    /// <summary>
    /// Cards start with Relaxed timing. Changing it through Timing flags the card's links to drive
    /// again.
    /// </summary>
    CardTiming timing = CardTiming.Relaxed;
    
    public int Address
    {
    	get
    	{
    		return addr;
    	}
    }
    
    public CardMode Mode
    {
    	get
    	{
    		return mode;
    	}
    }

    public CardType Type
    {
    	get
    	{
    		return type;
    	}
    }

    public System.Version Firmware
    {
    	get
    	{
    		return firm;
    	}
    }

    public CardHardware Hardware
    {
    	get
    	{
    		return hard;
    	}
    }

    public CardTiming Timing
    {
    	get
    	{
    		return timing;
    	}
    	set
    	{
    		// Setting the same value does nothing. A change flags only the card's links that
    		// already exist, at indices cardIndex × 2 and cardIndex × 2 + 1; links created later
    		// start with needDrive set anyway.
    		if (timing != value)
    		{
    			timing = value;
    			Link a = driver.links[cardIndex * 2];
				if (a != null) a.needDrive = true;
				a = driver.links[cardIndex * 2 + 1];
				if (a != null) a.needDrive = true;
    		}
    	}
    }
    
    public int Index
    {
    	get
    	{
    		return cardIndex;
    	}
    }
    
    internal Card(Driver driver, int addr, int cardIndex)
    {
    	this.driver = driver;
        this.addr = addr;
        this.cardIndex = cardIndex;
        // Every card starts as Master. No shown code changes mode afterwards.
        mode = CardMode.Master;
        
        this.Init();
        this.Sense();
    }
    
    private void Init()
    {
    }
    
    private void Sense()
    {
        int ret;
        int cardType = 0;
        
        // check if the card is present
        ret = 0;
        if (ret == 0)
        {
            if (cardType == 1)
            {
                type = CardType.Professional;
                int
                	dmxhard = 0,
                	dmxrev = 0,
                	dmxsubrev = 0;
                
                // The firmware version is built from bytes read as characters: the low byte of
                // dmxrev, a dot, then the high and low bytes of dmxsubrev. For example, 0x31 and
                // 0x3032 give "1.02", which System.Version parses as 1.2.
                firm = new System.Version(string.Concat((char)(dmxrev & 0xFF), '.', (char)((dmxsubrev >> 8) & 0xFF), (char)((dmxsubrev) & 0xFF)));
                hard = (CardHardware)dmxhard;
            }
            else
            {
                type = CardType.Normal;
                firm = new System.Version(0, 0);
                hard = CardHardware.Unknown;
            }
        }
        else
        {
        	type = CardType.NotPresent;
            firm = new System.Version(0, 0);
            hard = CardHardware.Unknown;
        }
    }

    public override string ToString()
    {
    	return string.Format("Address: 0x{0:x} (#{1}) Mode: {2} Type: {3} Firmware: V{4} Hardware: {5}", addr, cardIndex, mode, type, firm, hard);
    }

}

/// <summary>
/// Internal class used for one of the two DMX Links on a Card
/// </summary>
public sealed class Link
{
	Driver driver;
    Card card;
    int addr;
    int onCardIndex;
    /// <summary>
    /// Set at construction and by Card.Timing, cleared by Drive once it succeeds. Send is held back
    /// while driving fails.
    /// </summary>
    internal bool needDrive;
    
    /// <summary>Pinned pointer to start of the send buffer</summary>
    System.IntPtr dataPtrSend;
    /// <summary>Absolute, starting index of the 512 bytes. cardIndex * 2 (links per card) * 512 + onCardIndex * 512</summary>
    int absChannelIndex;

    /// <summary>
    /// Bit flags from Validation. Range sets the Send and Capture bits; Link.Send and Link.Capture
    /// clear them.
    /// </summary>
    internal Validation invalid;
    /// <summary>
    /// Holds the last captured 512 values for this link. Range.GetCaptureValue reads it at the
    /// absolute channel modulo 512.
    /// </summary>
    internal int[] capture;

    internal Link(Driver driver, Card card, int onCardIndex)
    {
    	this.driver = driver;
        this.card = card;
        this.addr = this.card.Address;
        this.onCardIndex = onCardIndex;
        this.needDrive = true;
        
        // Example: card 1, link 1 gives 1024 + 512 = 1536, so this link owns dataSend[1536]
        // through dataSend[2047].
        absChannelIndex = card.Index * 1024 + onCardIndex * 512;
        // UnsafeAddrOfPinnedArrayElement needs dataSend to be pinned, which is what dataGC is
        // described as holding. The pointer points at this link's 512-value slice.
        dataPtrSend = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(driver.dataSend, absChannelIndex);

        this.capture = new int[512];
    }
    
    public override string ToString ()
    {
    	return String.Format("Link #{0} on Card #{1}", onCardIndex, card.Index);
    }

	/// <summary>
	/// Returns true when no drive is pending or when driving succeeded. On a non-zero result
	/// needDrive stays set, so the next Send tries again.
	/// </summary>
	private bool Drive()
	{
		if (needDrive)
		{
			int ret = 0;
			if (ret != 0) return false;
			needDrive = false;
		}
		return true;
	}

    public bool Send()
    {
    	// The Send flag is cleared only when it was set and Drive succeeded. If Drive fails the
    	// flag stays, and the data is tried again on the next heartbeat. Returns false when
    	// nothing was pending.
    	if ((invalid & Validation.Send) != 0 && Drive())
    	{
    	    invalid &= ~Validation.Send;
    		return true;
    	}
    	return false;
    }

    public bool Capture()
    {
        if ((invalid & Validation.Capture) != 0)
        {
            int captureIndex = 0;
            int captureLength = 0;
            if (captureLength > 0)
            {
                // Captured values are copied into dataSend at the link's absolute offset plus
                // captureIndex. The Capture flag is cleared whether or not anything was copied.
                System.Array.Copy(capture, 0, driver.dataSend, absChannelIndex + captureIndex, captureLength);
            }
		    invalid &= ~Validation.Capture;
            return true;
        }
        return false;
    }
}

/// <summary>
/// A growable array of non-overlapping Range objects. Members that touch the array lock on the
/// collection itself, which is also what SyncRoot returns.
/// </summary>
public sealed class RangeCollection : System.Collections.ICollection
{
	internal RangeCollection(Driver driver)
	{
		this.driver = driver;
	}
	
	public Range AddAll()
	{
	    // Reserves channels 0 to ChannelCount − 1. This throws on overlap if any range already
	    // exists.
	    return Add(0, driver._ChannelCount);
	}

	/// <summary>Adds a Range from start to start + length - 1</summary>
	public Range Add(int start, int length)
	{
	    if (start < 0) throw new ArgumentException("start must be greater or equal to zero", "start");
	    if (length < 1) throw new ArgumentException("length must be greater or equal to one", "length");

	    // End is inclusive. For example, Add(510, 4) gives 510–513, which crosses from link 0 into
	    // link 1.
	    int end = start + length - 1;
	    
	    // Example: with one card there are 1024 channels, so Add(1000, 30) gives end 1029, which
	    // is at least 1024 and throws.
	    if (end >= driver._ChannelCount) throw new ArgumentException("end exceeds maximum number of available channels", "start, length");

	    lock (this)
	    {
	        for (int i = 0; i < rangeCount; i++)
	        {
	            Range r = ranges[i];
	            // A new range is rejected when it shares any channel with an existing
	            // range. For example, with 10-20 present, Add(15, 10) gives 15-24 and throws.
	            if (start <= r.End && end >= r.Start)
	                throw new InvalidOperationException(String.Format("Range {0}-{1} overlapping existing Range {2}", start, end, r));
	        }
	        
	        // The Range is built under the collection lock. Its constructor calls GetLink, so the
	        // links and cards locks are taken inside this one.
	        return InternalAdd(new Range(driver, start, length));
	    }
	}
	
	private Range InternalAdd(Range range)
	{
		lock (this)
		{
		    Range[] arr;
		    
		    // The array is allocated at 4 slots on the first add and doubled when full: 4, then 8,
		    // then 16.
		    if (ranges == null)
		    {
		        ranges = new Range[4];
		    }
		    else if (rangeCount == ranges.Length)
		    {
		        arr = new Range[rangeCount * 2];
		        Array.Copy(ranges, 0, arr, 0, rangeCount);
		        ranges = arr;
		    }
		    ranges[rangeCount++] = range;

		    return range;
		}
	}
	
	public void Remove(Range r)
	{
		lock (this)
		{
		    int i = IndexOf(r);
		    // A Range not in the collection is ignored without an error.
		    if (i >= 0) InternalRemoveAt(i);
		}
	}
    
    public void RemoveAt(int index)
    {
        lock (this)
        {
            if (index < 0 || index >= rangeCount) throw new IndexOutOfRangeException();
            InternalRemoveAt(index);
        }
    }
    
    private void InternalRemoveAt(int index)
    {
    	lock (this)
    	{
		    // Shifts the later entries left by one and nulls the freed last slot, so the removed
		    // Range is no longer referenced. Example: with three ranges, removing index 0 copies
		    // two entries.
		    Array.Copy(ranges, index+1, ranges, index, rangeCount-index-1);
		    ranges[--rangeCount] = null;
    	}
    }
    
    public int IndexOf(Range r)
    {
        lock (this)
        {
		    for (int i = 0; i < rangeCount; i++)
		    {
		            // Matches by reference, not by start and length.
		            if (ranges[i] == r) return i;
		    }
		    return -1;
        }
    }

    public bool IsSynchronized
    {
        get
        {
            return true;
        }
    }

    public int Count
    {
        get
        {
            return rangeCount;
        }
    }

    public void CopyTo(Array array, int index)
    {
        lock (this)
        {
            // With no ranges, the target array is left untouched.
            if (rangeCount>0) Array.Copy(ranges, 0, array, index, rangeCount);
        }
    }

    public object SyncRoot
    {
        get
        {
            return this;
        }
    }

    public IEnumerator GetEnumerator()
    {
    	lock (this)
    	{
    		// Enumerates a snapshot, so an Add or Remove during enumeration does not affect a loop
    		// already running.
    		Range[] copy = new Range[rangeCount];
    		CopyTo(copy, 0);
    		return copy.GetEnumerator();
		}
    }
    
    public void Dump(TextWriter wr)
    {
    	lock (this)
    	{
		    for (int i = 0; i < rangeCount; i++)
		    {
		        wr.WriteLine("  {0}", ranges[i]);
		    }
    	}
    }
    
    Driver driver;
    /// <summary>
    /// Slots from rangeCount up to ranges.Length are null.
    /// </summary>
    Range[] ranges;
    int rangeCount;
}

/// <summary>
/// A reserved span of absolute channels. It is split into one SubRange per link it crosses, and its
/// values live in the driver's shared dataSend array.
/// </summary>
public sealed class Range : IDisposable
{
    class SubRange
    {
        public Link link;
        /// <summary>
        /// Start and end are local to the link, from 0 to 511, and end is inclusive.
        /// </summary>
        public int start, end;
        public int length;
        
        public SubRange(Link link, int start, int length)
        {
            this.link = link;
            this.start = start;
            this.end = start + length - 1;
            this.length = length;
        }
        
        public override string ToString()
        {
            return string.Format("{0} {1}-{2}", link, start, end);
        }
    }


	Driver driver;
    int start;
    int length;
	SubRange[] subRanges;
    
    public int Start
    { 
        get
        {
            return start;
        }
    }

    public int End
    { 
        get
        {
            return start + length - 1;
        }
    }
    
    public int Length
    { 
        get
        {
            return length;
        }
    }

    public int this[int index] 
    {
        get
        {
        	lock (driver)
        	{
	            if (index < 0 || index >= length) throw new IndexOutOfRangeException();
	            // The index is relative to the range. For example, a range starting at 500 maps
	            // index 20 to channel 520, which is slot 8 on link 1.
	            int i = start + index;
	            return driver.dataSend[i];
	        }
        }
        set
        {
        	lock (driver)
        	{
	            if (index < 0 || index >= length) throw new IndexOutOfRangeException();
	            int i = start + index;
	            driver.dataSend[i] = value;
				// The owning link is found as i / 512 and flagged. The value is only transmitted
				// on the next Driver.Send or Heartbeat.
				var l = driver.links[i / 512];
				l.invalid |= Validation.Send;
	        }
        }
    }

    public int GetCaptureValue(int index)
    {
    	lock (driver)
    	{
	        if (index < 0 || index >= length) throw new IndexOutOfRangeException();
	        int i = start + index;
			Link l = driver.links[i / 512];
	        // Returns the link's last captured value, not the value written through the indexer.
	        return l.capture[i % 512];
	    }
    }
    
    internal Range(Driver driver, int start, int length)
    {
    	this.driver = driver;
        this.start = start;
        this.length = length;
        int restLength = length;
        
        ArrayList list = new ArrayList();
        
        while (restLength > 0)
        {
            // start / 512 is passed to GetLink as a link index. Trace for start 500, length 30:
            // the first pass gives link 0, local 500, delta 12, so 12 channels. The second pass
            // gives start 512, link 1, local 0, so 18 channels.
            int cardIndex = start / 512;
            int localStart = start % 512;
            int delta = 512 - localStart;
            int thisLength = Math.Min(restLength, delta);
            
            list.Add(new SubRange(driver.GetLink(cardIndex), localStart, thisLength));
            
            restLength -= thisLength;
            // This advances the parameter, not the field. The field was assigned before the loop
            // and keeps the original start.
            start += thisLength;
        }
        
        this.subRanges = (SubRange[])list.ToArray(typeof(SubRange));
    }
    
    public override string ToString()
    {
    	string ret = string.Format("{0}-{1} ", Start, End);
    
        for (int i = 0; subRanges != null && i < subRanges.Length; i++)
        {
            ret += string.Format("({0}) ", subRanges[i]);
        }
        return ret;
    }

    /// <summary>
    /// Only flags every link the range spans. The data goes out at the next Driver.Send or
    /// Heartbeat.
    /// </summary>
    public void Send()
    {
    	lock (driver)
    	{
		    for (int i = 0; i < subRanges.Length; i++)
		    {
		        Link link = subRanges[i].link;
				link.invalid |= Validation.Send;
		    }
	    }
    }

    /// <summary>
    /// Only flags the links. Fresh values are readable through GetCaptureValue after the next
    /// Driver.Capture or Heartbeat.
    /// </summary>
    public void Capture()
    {
    	lock (driver)
    	{
		    for (int i = 0; i < subRanges.Length; i++)
		    {
		        Link link = subRanges[i].link;
				link.invalid |= Validation.Capture;
		    }
	    }
    }
    
    /// <summary>
    /// The finalizer calls Dispose(false), which does nothing here, so a range that is never
    /// disposed stays in Driver.Ranges.
    /// </summary>
    ~Range()
    {
    	this.Dispose(false);
    }
    
    public void Dispose()
    {
    	Dispose(true);
    	GC.SuppressFinalize(this);
    }

    void Dispose(bool disposing)
    {
    	if (disposing)
    	{
			// Removing the range from the shared collection frees its channels, so a later Add
			// over the same span no longer throws for overlap.
			Driver.Ranges.Remove(this);
		}
    }
}
}
