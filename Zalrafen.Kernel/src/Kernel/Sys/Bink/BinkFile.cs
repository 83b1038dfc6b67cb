namespace Zalrafen.Kernel.Sys.Bink
{
	using System;
	using System.IO;

	using System.Windows.Forms;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Runtime.InteropServices;

	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.Sys;
	using Zalrafen.Kernel.Sys.Profiling;
    using Microsoft.DirectX.DirectSound;
 

	/// <summary>
	/// Field order, sizes and packing must match the native layout, because the library reads and
	/// writes this memory directly.
	/// </summary>
	[ StructLayout( LayoutKind.Sequential, Pack=8)]
		internal struct BINKRECT     // exactly matches RECT struct, for passing to Windows
	{
		public Int32 Left;
		public Int32 Top;
		public Int32 Width;
		public Int32 Height;
	}
		 
	// information on the bik being played
	[ StructLayout( LayoutKind.Sequential, Pack=8)]
	internal unsafe struct BINK
	{
		// info for user
		public Int32 Width;                      // Width per plane, in pixels
		public Int32 Height;                     // Height per plane, in pixels
		public Int32 Frames;                     // Number of frames in the file
		public Int32 FrameNum;                   // Current frame number (0 is the first frame, Frames-1 is the last frame)
		public Int32 LastFrameNum;               // Last frame number (always Frames-1)
		public Int32 FrameRate;                  // Frame rate of the source file
		public Int32 FrameRateDiv;               // Divide the frame rate by this to get the actual rate
		public Int32 ReadError;                  // Did a read error occur at some point?

		// internal Bink data follows...
		public Int32 OpenFlags;                 // The flags passed to BinkOpen()
		public Int32 BinkType;                  // File nomenclature - UNUSED

		public Int32 Size;                       // File size
		public Int32 FrameSize;                  // Size - sizeof(BinkHeader) - first frame offset
		public Int32 SndSize;                    // Sum of all the audio packet sizes (if the file was encoded with BinkGrabSound)

		/// <summary>
		/// These eight rectangles stand in for a fixed native array. Their count and order keep the
		/// later fields at their native offsets.
		/// </summary>
		public BINKRECT FrameRect0;
		public BINKRECT FrameRect1;
		public BINKRECT FrameRect2;
		public BINKRECT FrameRect3;
		public BINKRECT FrameRect4;
		public BINKRECT FrameRect5;
		public BINKRECT FrameRect6;
		public BINKRECT FrameRect7;
		public Int32 NumRects;                   // Number of blitting rectangles
		public IntPtr FrameBuffers;             // array of 3 frames
	
		public IntPtr MaskPlane;                // Alpha mask plane
		public UInt32 MaskPitch;                // Alpha mask plane pitch in bytes
		public UInt32 MaskLength;               // number of bytes in the alpha mask

		public Int32 LargestFrameSize;          // biggest frame size seen during playback

		public Int32 InternalFrames;            // frame number used during IO operations to synchronize multi-threaded calls
		public Int32 NumTracks;                 // Number of audio tracks	

		public Int32 Highest1SecRate;              // Highest 1 second playrate of data so far so we can track if there's any throttling being needed.
		public Int32 Highest1SecFrame;             // The frame we started the highest 1 second rate on.

		public Int32 Paused;

		public IntPtr BackgroundThread;   
	}


	/// <summary>
	/// Owns one native Bink handle and the DirectSound device created for it. The properties read
	/// the native struct through the bink pointer and do not check the handle, so they are valid
	/// only between a successful open and Dispose.
	/// </summary>
	public class BinkFile : IDisposable
	{
		private   bool videoEnabled = true;
		private   bool soundEnabled = true;
		#region DllImports
		[ DllImport("binkw32", EntryPoint="BinkOpen" )]
		static private extern IntPtr BinkOpen([ MarshalAs(UnmanagedType.LPStr)] string filename, UInt32 flags );
		/// <summary>
		/// This overload is used only together with BINK_FILE_OFFSET, when the source is an address
		/// rather than a file name.
		/// </summary>
		[ DllImport("binkw32", EntryPoint="BinkOpen" )]
		static private extern IntPtr BinkOpen( IntPtr addr, UInt32 flags  );
		[ DllImport("binkw32", EntryPoint="BinkClose" )]
		static private extern void BinkClose(  IntPtr hBink );
    
		[ DllImport("binkw32", EntryPoint="BinkDoFrame" )]
		static private extern int BinkDoFrame(  IntPtr hBink );
    
		[ DllImport("binkw32", EntryPoint="BinkCopyToBuffer" )]
		static private extern int  BinkCopyToBuffer( IntPtr hBink, IntPtr dstAddr, Int32 dstPitch, Int32 dstHeight, Int32 dstX, Int32 dstY, UInt32 flags );
    
		[ DllImport("binkw32", EntryPoint="BinkCopyToBufferRect" )]
		static private extern int  BinkCopyToBufferRect( IntPtr hBink, IntPtr dstAddr, Int32 dstPitch, Int32 dstHeight, Int32 dstX, Int32 dstY, Int32 srcX, Int32 srcY, Int32 srcW, Int32 srcH, UInt32 flags );
    
		[ DllImport("binkw32", EntryPoint="BinkNextFrame" )]
		static private extern void  BinkNextFrame( IntPtr hBink );
    
		[ DllImport("binkw32", EntryPoint="BinkWait" )]
		static private extern Int32  BinkWait( IntPtr hBink );
    
		[ DllImport("binkw32", EntryPoint="BinkPause" )]
		static private extern Int32  BinkPause( IntPtr hBink, Int32 pause );
    
		[ DllImport("binkw32", EntryPoint="BinkGoto" )]
		static private extern void  BinkGoto( IntPtr hBink, Int32 frameNumber, UInt32 flags );
    
		[ DllImport("binkw32", EntryPoint="BinkGetKeyFrame" )]
		static private extern Int32  BinkGetKeyFrame( IntPtr hBink, Int32 frameNumber, UInt32 flags );
    
		[ DllImport("binkw32", EntryPoint="BinkShouldSkip" )]
		static private extern Int32  BinkShouldSkip( IntPtr hBink );
    
		[ DllImport("binkw32", EntryPoint="BinkService" )]
		static private extern void  BinkService( IntPtr hBink );
    
		[ DllImport("binkw32", EntryPoint="BinkSetVolume" )]
		static private extern void  BinkSetVolume( IntPtr hBink, Int32 trackID, Int32 volume );
    
		[ DllImport("binkw32", EntryPoint="BinkSetPan" )]
		static private extern void  BinkSetPan( IntPtr hBink, Int32 trackID, Int32 volume );
    
		[ DllImport("binkw32", EntryPoint="BinkSetVideoOnOff" )]
		static private extern Int32  BinkSetVideoOnOff( IntPtr hBink, Int32 onoff );
    
		[ DllImport("binkw32", EntryPoint="BinkSetSoundOnOff" )]
		static private extern Int32  BinkSetSoundOnOff( IntPtr hBink, Int32 onoff );

		/// <summary>
		/// BinkSetSoundTrack and BinkSetFrameRate take no handle. They set state for the next
		/// BinkOpen, so they must be called before it, together with the matching open flag.
		/// </summary>
		[ DllImport("binkw32", EntryPoint="BinkSetSoundTrack" )]
		static private extern void BinkSetSoundTrack( Int32 trackCound, [In][MarshalAs(UnmanagedType.LPArray)]int[] tracksIDs   );
    
		[ DllImport("binkw32", EntryPoint="BinkSetFrameRate" )]
		static private extern void  BinkSetFrameRate( Int32 frameRate, Int32 frameRateDiv );
    
		[ DllImport("binkw32", EntryPoint="BinkLogoAddress" )]
		static private extern IntPtr  BinkLogoAddress();

		[ DllImport("binkw32", EntryPoint="BinkSetSoundSystem" )]
		static private extern Int32 BinkSetSoundSystem(UIntPtr soundFunction, IntPtr lpDirectSound);   

		[DllImport("kernel32", EntryPoint="LoadLibrary")]
		static extern IntPtr LoadLibrary(string lpFileName);

		[DllImport("kernel32", EntryPoint="GetProcAddress")]
		static extern UIntPtr GetProcAddress(IntPtr hModule, string procName);
    
		#endregion

		private IntPtr hBink;

		unsafe private BINK* bink;

		private Microsoft.DirectX.DirectSound.Device dsDevice;
	
		#region Properties

		public unsafe int Width
		{ get{ return bink->Width; } }

		public unsafe int Height
		{ get{ return bink->Height; } }

		public unsafe int FrameCount
		{ get{ return bink->Frames; } }

		public unsafe bool ReadError
		{ get{ return bink->ReadError != 0; } }

		/// <summary>
		/// The actual rate is FrameRate divided by FrameRateDiv. For example, 30000 / 1001 gives
		/// about 29.97 frames per second.
		/// </summary>
		public unsafe BinkFrameRate FrameRate
		{ get{ return new BinkFrameRate( bink->FrameRate, bink->FrameRateDiv); } }

		public unsafe int FrameNext
		{ get{ return bink->FrameNum; } }

		public unsafe int FrameLast
		{ get{ return bink->LastFrameNum; } }

		public unsafe int TracksCount
		{ get{ return (int)( bink->NumTracks ); } }

		public unsafe bool Paused
		{
			get{ return bink->Paused != 0; }
			set
			{ 
				this.CheckHBink();
				BinkPause( hBink, value ? 1 : 0); 
			}
		}

		public bool VideoEnabled
		{
			get { return videoEnabled; }
			set
			{
				this.CheckHBink();
				// Stores what the native call returns, so the property reflects the resulting
				// state rather than the requested value. AudioEnabled below works the same way.
				videoEnabled = ( BinkSetVideoOnOff( hBink, value ? 1 : 0 ) != 0 );
			}
		}

		public bool AudioEnabled
		{
			get { return soundEnabled; }
			set
			{
				this.CheckHBink();
				soundEnabled = ( BinkSetSoundOnOff( hBink, value ? 1 : 0 ) != 0 );
			}
		}

		public static IntPtr LogoAddress
		{ get
			{return BinkLogoAddress();}
		}

		/// <summary>
		/// A zero handle means the file was closed. Every native call goes through this check
		/// first.
		/// </summary>
		protected void CheckHBink()
		{
			if(hBink == IntPtr.Zero)
				throw new ObjectDisposedException("BinkFile");
		}
		#endregion

		#region Constructors




		public BinkFile( string filename, BinkFlags binkFlags, int[]soundTracks, BinkFrameRate frameRate, Guid directSoundDevice)
		{
			if( filename == null )
				throw new ArgumentNullException("filename");
		
			this.Initialize( filename, binkFlags, soundTracks, frameRate, directSoundDevice);

		}



		unsafe private void Initialize( object fileOrAddr /* string or IntPtr */,  BinkFlags binkFlags, int[] soundTracks, BinkFrameRate frameRate, Guid directSoundDevice)
		{
			// The caller's flags are combined with the flags implied by the sound-track and
			// frame-rate arguments.
			uint nativeFlags = (uint)binkFlags;

			if( soundTracks != null )
			{
				nativeFlags |= (uint)BinkFlags.BINK_SNDTRACK;
				BinkSetSoundTrack(soundTracks.Length, soundTracks);
			}

			// Only a rate that differs from BinkFrameRate.Default overrides the rate stored in the
			// file.
			if(!frameRate.Equals(BinkFrameRate.Default))
			{
				nativeFlags |= (uint)BinkFlags.BINK_FRAMERATES;
				BinkSetFrameRate(frameRate.Counter, frameRate.Divisor );
			}
		
			#region dsound stuff

			// Created from the caller's device GUID. It is owned by this instance and disposed in
			// Dispose.
			dsDevice = new Microsoft.DirectX.DirectSound.Device( directSoundDevice );

			IntPtr hwnd = LoadLibrary("binkw32");						// get dll handle
			// The name carries the stdcall decoration for a function taking one 4-byte argument.
			UIntPtr funcPtr = GetProcAddress(hwnd, "_BinkOpenDirectSound@4");		// get BinkOpenDirectSound
			IntPtr iptr = dsDevice.GetObjectByValue(-759872593); 

			// A failure here does not stop the open; the file is still opened afterwards.
			if( BinkSetSoundSystem(funcPtr, iptr)==0)
				System.Console.WriteLine("DirectSound failed");
			#endregion
		
			// A string is opened by file name. Any other value is cast to IntPtr, which throws if
			// the cast fails.
			if( fileOrAddr is string )
				hBink = BinkOpen( (string) fileOrAddr, nativeFlags );
			else
			{
				nativeFlags |= (uint)BinkFlags.BINK_FILE_OFFSET;
				hBink = BinkOpen( (IntPtr) fileOrAddr, nativeFlags );
			}

			if( hBink == IntPtr.Zero )
				throw new BinkException();

			// Points into the native block owned by the handle. It stays usable only until
			// BinkClose.
			bink = (BINK*)hBink;
		}





		#endregion

		#region Methods

		public bool DoFrame()
		{
			this.CheckHBink();

			return BinkDoFrame( hBink ) != 0;
		}



		public bool CopyToBuffer( IntPtr dstAddr, int dstPitch, int dstHeight, int dstX, int dstY, BinkFormat dstFmt, BinkCopyFlags flags )
		{
			this.CheckHBink();

			// The pixel format and the copy flags share one native flags word.
			return BinkCopyToBuffer( hBink, dstAddr, dstPitch, dstHeight, dstX, dstY, (uint)dstFmt|(uint)flags ) != 0;
		}

		public bool CopyToBuffer( IntPtr dstAddr, int dstPitch, int dstHeight, int dstX, int dstY,  int srcX, int srcY, int srcW, int srcH,  BinkFormat dstFmt, BinkCopyFlags flags )
		{
			this.CheckHBink();

			return BinkCopyToBufferRect( hBink, dstAddr, dstPitch, dstHeight, dstX, dstY, srcX, srcY, srcW, srcH, (uint)dstFmt|(uint)flags  ) != 0;
		}

		public void NextFrame()
		{
			this.CheckHBink();
            

			BinkNextFrame( hBink );
		}

		public bool Wait()
		{
			this.CheckHBink();

			return BinkWait( hBink ) != 0;
		}

		public void Goto( int frame )
		{
			this.CheckHBink();
            
			BinkGoto( hBink, frame, 0 );
		}

		// 1 is "fast"
		public void GotoQuick( int frame )
		{
			this.CheckHBink();
            
			BinkGoto( hBink, frame, 1 );
		}

		// 2 is "very fast" but can omit soundtrack
		public void GotoQuickSound( int frame )
		{
			this.CheckHBink();
            
			BinkGoto( hBink, frame, 2 );
		}

		//128 non equal; 1 go forward 2 shortest
		public int GetPreviousKeyFrame( int frame,bool notEqual )
		{
			this.CheckHBink();
            
			// Passing neither the forward nor the shortest bit asks for the key frame at or before
			// the given frame.
			return BinkGetKeyFrame( hBink, frame, (UInt32)( ( notEqual ? KeyFramePrefs.BINKGOTOKEEPNOTEQUAL  : 0) )); 
		}

		public int GetNextKeyFrame( int frame, bool notEqual )
		{
			this.CheckHBink();
            
			return BinkGetKeyFrame( hBink, frame, (UInt32)( (int)KeyFramePrefs.BINKGOTOFORWARD|( notEqual ? (int)KeyFramePrefs.BINKGOTOKEEPNOTEQUAL  : 0)  )); 
		}

		public int GetClosestKeyFrame( int frame, bool notEqual ) 
		{
			this.CheckHBink();
            
			return BinkGetKeyFrame( hBink, frame, (UInt32)( (int)KeyFramePrefs.BINKGOTOSHORTEST|( notEqual ? (int)KeyFramePrefs.BINKGOTOKEEPNOTEQUAL  : 0) )); 
		}

		public bool ShouldSkip()
		{
			this.CheckHBink();
            
			return BinkShouldSkip( hBink  ) != 0; 
		}

		public void Service()
		{
			this.CheckHBink();
            
            BinkService(hBink);
		}

		public void SetVolume( int trackID , float volume)
		{
			this.CheckHBink();
			//volume is between 0 and 1
			int volumectr =  (int)( volume * (float)32768 );
			// The input is scaled to 0..32768 and clamped. For example, 0.5 gives 16384, 1.5 gives
			// 49152 and is clamped to 32768, and any negative value gives 0.
			if( volumectr < 0 )
				volumectr = 0;
			else if( volumectr > 32768 )
				volumectr = 32768;

			BinkSetVolume( hBink, trackID, volumectr  ); 
		}


		public void SetPan( int trackID , float pan)
		{
			this.CheckHBink();
			//pan is between -1 and 1
			int pandctr =  (int)( pan * (float)32768 ) + 32768;
			// The input is shifted to 0..65536 with centre at 32768. For example, -0.5 gives
			// 16384, 0 gives 32768, and 2 gives 98304, which is clamped to 65536.
			if( pandctr< 0 )
				pandctr = 0;
			else if( pandctr > 32768*2 )
				pandctr = 32768*2;

			BinkSetPan( hBink, trackID, pandctr  ); 
		}

		#endregion

		#region Destructor/Dispose

		~BinkFile()
		{
			this.Dispose( false );
		}

        
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Can run more than once: the handle is zeroed after BinkClose and the device reference is
		/// nulled. Both the explicit and the finalizer path close the native handle; only the
		/// explicit path disposes the device.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if( hBink != IntPtr.Zero )
				BinkClose(hBink);   
            
			hBink = IntPtr.Zero;

            if(disposing && dsDevice != null)
				dsDevice.Dispose();
			
			dsDevice = null;
		}

		#endregion
	}
}
