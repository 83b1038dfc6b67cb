/*
 * Wraps an out-of-process HTML snapshot COM component that renders a URL to an image, exposing a
 * small managed surface: start a snapshot, then read the result as a bitmap handle or encoded
 * bytes. The constructor creates the COM object, unlocks it with a code and subscribes a nested
 * sink object to its connection point. Because SnapUrl runs asynchronously, the component reports
 * back through that sink, which forwards to OnStatus and OnProgress, and these raise the public
 * Finish, Timeout, StatusMessage and Progress events. Callers should wait for Finish before
 * calling GetHBitmap or GetImageBytes, and call Dispose to remove the event subscription.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zalrafen.ImageProc
{
	internal class HTML2IMAGE : IDisposable
	{
		/// <summary>
		/// Without an InterfaceType attribute a ComImport interface is treated as dual, so calls go
		/// through vtable slots assigned in declaration order; reordering, inserting or removing
		/// members here shifts every later slot and makes calls land on the wrong native method,
		/// whatever their DispIds.
		/// </summary>
		[ComImport(), Guid("7EFF9499-6361-4B45-8BAC-41BBABF5CA54")]
		private interface IHtmlSnap
		{
			[DispId(1)]
			void SnapUrl(			
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strUrl, 
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strPicFile
				);

			[DispId(2)]
			void GetThumbnailImage(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strInputFile, 
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strOutputFile,
				[In] 
				int cx, 
				[In]
				int cy, 							
				[In]
				int bRemainRatio);

			[DispId(3)]
			void SetCode(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strCode);

			[DispId(4)]
			void SetAsync(
				[In] 
				int bAsync);

			[DispId(5)]
			void SetTimeOut(			
				[In]
				int nTimeOut);

			[DispId(6)]
			void SetDelayTime(
				[In]
				int nDelayTime);

			[DispId(7)]
			void WaitUntilDone(
				[In]
				int nTimeOut);

			[DispId(8)]
			void EnableActiveX(
				[In]
				int bVal);

			[DispId(9)]
			void EnableJava(
				[In] 
				int bVal);

			[DispId(10)]
			void EnableScript(
				[In]
				int bVal);

			[DispId(11)]
			[return : MarshalAs(UnmanagedType.Struct)]
			object GetLinks();

			[DispId(12)]
			[return : MarshalAs(UnmanagedType.BStr)]
			string GetTitle();

			[DispId(13)]
			[return : MarshalAs(UnmanagedType.BStr)]
			string GetSource();

			[DispId(14)]
			int GetPageRank(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strUrl);		

			[DispId(15)]
			void SetSnapDimension(
				[In] 
				int cx,
				[In] 
				int cy);

			[DispId(16)]
			void SetJPEGQuality(
				[In]
				int nQuality);

			[DispId(17)]
			void SnapHtmlString(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strHtml,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strPicFile);

			[DispId(18)]
			[return : MarshalAs(UnmanagedType.Struct)]
			object GetFrames();

			/// <summary>
			/// Returns the raw handle as produced by the component; the wrapper passes it through
			/// without copying it, so the caller receives whatever handle the component holds.
			/// </summary>
			[DispId(19)]
			IntPtr GetBitmapHandle();

			[DispId(21)]
			int GetImageWidth();

			[DispId(22)]
			int GetImageHeight();

			[DispId(23)]
			void SetClipRect(
				[In]
				int x,
				[In]
				int y,
				[In]
				int w,
				[In]
				int h);

			[DispId(24)]
			void SaveImage(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strPicFile);			

			[DispId(25)]
			[return : MarshalAs(UnmanagedType.BStr)]
			string GetText();

			[DispId(26)]
			void SetPostData(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strData);

			[DispId(27)]
			[return : MarshalAs(UnmanagedType.BStr)]
			string GetCookie();

			[DispId(28)]
			void SetCookie(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strUrl,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strCookieName,	
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strCookieValue);

			[DispId(29)]
			[return : MarshalAs(UnmanagedType.BStr)]
			string GetCookie2(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strUrl);

			[DispId(30)]
			[return : MarshalAs(UnmanagedType.IDispatch)]
			object GetHtmlDocument();

			[DispId(31)]
			void ReSnap();

			[DispId(32)]
			void EnableSnapDimensionAsImageSize(
				[In]
				int bVal);

			[DispId(33)]
			void MakeGrayImage(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strInputFile, 
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strOutputFile, 
				[In] 
				int bGrayOrBW);

			[DispId(34)]
			void Clear();

			[DispId(35)]
			int GetErrorCode();

			[DispId(36)]
			void SetTIFFEncoder(	
				[In]
				HTMLSNAPTIFFCOMPRESSION nCompression);

			[DispId(37)]
			void SetThreshold(	
				[In]
				int nThreshold);

			[DispId(38)]
			void ReduceColor(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strInputFile, 
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strOutputFile, 
				[In] 
				int nMaxColor);

			[DispId(39)]
			void SetForceSnap(
				[In]
				int bForceSnap);

			[DispId(40)]
			void SetDither(	
				[In]
				HTMLSNAPDITHER nDither);

			[DispId(41)]
			void SaveWebPageToMHT(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strUrl, 
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strMHT);

			[DispId(42)]
			void SetZoom(
				[In]
				double fZoomRatio);

			[DispId(43)]
            [return: MarshalAs(UnmanagedType.Struct)]
			object GetImageBytes(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strFormat);

			[DispId(44)]
			[return : MarshalAs(UnmanagedType.Struct)]
			object GetThumbImageBytes(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strFormat,
				[In] 
				int cx, 
				[In]
				int cy,
				[In]
				int bRemainRatio);

			[DispId(45)]
            [return: MarshalAs(UnmanagedType.Struct)]
			object GetFramesEx();
			
			[DispId(46)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
			object GetFrameHtmlDocument(
				[In]
				int iFrame);

			[DispId(47)]
			void SetDPI(
				[In]
				int x,
				[In]
				int y);

			[DispId(48)]
			void SetLogonUser(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strUser,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strDomain,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strPasswd);

			[DispId(49)]
			void SetGIFOption(				
				[In]
				int bTrans,
				[In]
				int nColor);

			[DispId(50)]
			void SetGIFOption2(				
				[In]
				int nColor);

			[DispId(51)]
			void ConvertEMFToImage(				
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strMetaFile, 
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strImageFile,			
				[In]
				int nWidth,
				[In]
				int nHeight,
				[In]
				int nKeepRatio);

			[DispId(52)]
			void SnapWebBrowser(
				[In, MarshalAs(UnmanagedType.IDispatch)] 
				object pBrowser,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strFile);

			[DispId(53)]
			int SnapWebBrowserAsBitmap(
				[In, MarshalAs(UnmanagedType.IDispatch)] 
				object pBrowser);

			[DispId(54)]
			void SetSnapUrlWorkingMode(
				[In]
				int nMode);

			[DispId(55)]
			void AutoClipMargin(
				[In]
				int nMinMargin);

			[DispId(56)]
			int GetClipX();
			
			[DispId(57)]
			int GetClipY();
			
			[DispId(58)]
			int GetClipWidth();
			
			[DispId(59)]
			int GetClipHeight();

			[DispId(60)]
			void DrawTxt(				
				[In]
				int x,
				[In]
				int y,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strText,
				[In]
				int nFontSize,
				[In]
				int nColor,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strFontName);

			[DispId(61)]
			void SetAuthUserAndPasswd(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strAuthUser,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strAuthPasswd);

			[DispId(62)]
			void SetFillColor(
				[In]
				int nColor);

			[DispId(63)]
			int IsGoodUrlForSnap(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strUrl);

			[DispId(64)]
			void SetPlacableWMF(
				[In]
				int nPlacable);

			[DispId(65)]
			void SetSmoothingMode(				
				[In]
				int nValue);

			[DispId(66)]
			void SetInterpolationMode(				
				[In]
				int nValue);

			[DispId(67)]
			void SaveMultipageTiff(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strPicFile,
				[In]
				int nHeight);

			[DispId(68)]
			[return : MarshalAs(UnmanagedType.BStr)]
			string GetImageMap();

			[DispId(69)]
			[return : MarshalAs(UnmanagedType.Struct)]
			object GetLinksExtra();

			[DispId(70)]
			void ConvertEMFToMultipleTiff(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strMetaFile, 
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strImageFile,			
				[In]
				int nWidth,
				[In]
				int nHeight,
				[In]
				int nPageHeight);

			[DispId(71)]
			void SetRenderEngine(				
				[In]
				int nValue);

			[DispId(72)]
			void TiffCommand(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strInput,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strOutput,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string command);

			[DispId(73)]
			void SetProxy(
				[In, MarshalAs(UnmanagedType.BStr)] 
				string proxyUrl,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strUser,
				[In, MarshalAs(UnmanagedType.BStr)] 
				string strPasswd,
				[In]
				int autoConfig);
		}

		/// <summary>
		/// Numeric values must match the component's own constants because they are passed through
		/// as plain integers.
		/// </summary>
		private enum HTMLSNAPDITHER
		{
			DITHER_FLOYD = 1,
			DITHER_NONE = 0,
			DITHER_ORDERED = 2
		}
		/// <summary>
		/// Codes the component reports in OnStatus; negative values are failures, 1 signals a
		/// completed snapshot.
		/// </summary>
		private enum HTMLSNAPSTATUS
		{
			ERR_NONE = 0,
			ERR_FINISH = 1,
			ERR_NAVIGATE = -3,
			ERR_SAVEFILE = -2,
			ERR_SNAPHTML = -1,
			ERR_TIMEOUT = -4
		}
		private enum HTMLSNAPTIFFCOMPRESSION
		{
			TIFF_CCITT3 = 1,
			TIFF_CCITT4 = 2,
			TIFF_LZW = 0,
			TIFF_NONE = 4,
			TIFF_RLE = 3
		}

		/// <summary>
		/// Dispatch-only, so the component invokes sink methods by DispId; the C# method names are
		/// not what binds them.
		/// </summary>
		[ComImport(), Guid("91B46E87-4CBE-4C1D-BEAC-51342BE2B2E1"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
		private interface IHtmlSnapEvents
		{

			[DispId(1)]
			void OnStatus([In, MarshalAs(UnmanagedType.BStr)] string strStatus, [In] HTMLSNAPSTATUS nCode);

			[DispId(2)]
			void OnProgress([In] int nPos);
		}

		// Fields
		private object HtmlSnap;
		/// <summary>
		/// Same COM object as HtmlSnap, cast to the typed interface; the constructor also casts it
		/// to IConnectionPointContainer.
		/// </summary>
		private IHtmlSnap iHtmlSnap;

		private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer container;
		private System.Runtime.InteropServices.ComTypes.IConnectionPoint connectionPoint;
		/// <summary>
		/// Advise cookie; zero means no live subscription, which Dispose uses to skip Unadvise.
		/// </summary>
		private int cookie;

		static System.Guid CLSID_HtmlSnap = new Guid("ADF55FB4-E4A0-47C8-A7B4-89C7328A9AB5");
		static System.Guid IID_HtmlEvents = new Guid("91B46E87-4CBE-4C1D-BEAC-51342BE2B2E1");
		static Type TYPE_HtmlSnap = Type.GetTypeFromCLSID(CLSID_HtmlSnap);
		/// <summary>
		/// Kept in a field so the sink handed to Advise stays referenced from this wrapper for as
		/// long as the wrapper lives.
		/// </summary>
		IHtmlSnapEventsClass eventReceiver;
		// Methods
		public HTML2IMAGE()
		{
			// Order matters: the code is set before any other call, and the connection point is
			// found and advised only after the object exists, so events emitted by a later SnapUrl
			// reach the sink.
			this.HtmlSnap = Zalrafen.Utilities.ComActivation.CreateInstance(TYPE_HtmlSnap);
			this.iHtmlSnap = (IHtmlSnap)this.HtmlSnap;
			this.iHtmlSnap.SetCode("HTMLSNAP_LICENSE_CODE");
			this.container = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)this.HtmlSnap;
			// The GUID is read from the interface attribute, so the connection point requested
			// always matches the sink's declared interface.
			System.Guid HtmlEvents = typeof(IHtmlSnapEvents).GUID;
			this.container.FindConnectionPoint(ref HtmlEvents, out this.connectionPoint);
			this.eventReceiver = new IHtmlSnapEventsClass(this);
			this.connectionPoint.Advise(this.eventReceiver, out this.cookie);
		}
		/// <summary>
		/// Runs only if Dispose was never called, and still unadvises the sink.
		/// </summary>
		~HTML2IMAGE()
		{
			this.Dispose(false);
		}
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		private void Dispose(bool disposing)
		{
			// Serialises Dispose against a concurrent call from the finalizer or another thread so
			// Unadvise runs at most once per cookie.
			lock (this)
			{
				try
				{
					if (this.cookie != 0)
					{
						this.connectionPoint.Unadvise(this.cookie);
					}
					// Not reached if Unadvise throws; the exception is swallowed and the cookie
					// stays set, so a later Dispose retries.
					this.cookie = 0;
				}
				catch
				{ }
			}
		}
		
		// Events
		public event EventHandler Finish;
		public event EventHandler Timeout;
		public event StatusMessageHandler StatusMessage;
		public event ProgressHandler Progress;
		
		
		/// <summary>
		/// Clear resets earlier state, SetAsync(1) makes SnapUrl return immediately, and the
		/// dimension must be set before the snap starts. The result is ready only once Finish
		/// fires; Timeout fires instead if the component gives up.
		/// </summary>
		public void SnapUrl(string url, int width, int height)
		{
			this.iHtmlSnap.Clear();
			this.iHtmlSnap.SetAsync(1);
			this.iHtmlSnap.SetSnapDimension(width, height);
			this.iHtmlSnap.SnapUrl(url, "*");
		}

		public IntPtr GetHBitmap()
		{
			return this.iHtmlSnap.GetBitmapHandle();
		}

		public byte[] GetImageBytes(string format)
		{
			return (byte[])this.iHtmlSnap.GetImageBytes(format);
		}
				
		/// <summary>
		/// StatusMessage and the debug log are both skipped when the text is null or nobody
		/// subscribed, so with no StatusMessage handler nothing is logged. The code then picks the
		/// event: 1 raises Finish, -4 raises Timeout, and 0, -1, -2 and -3 return silently, so a
		/// navigation failure (-3) raises neither Finish nor Timeout.
		/// </summary>
		private void OnStatus(string strStatus, HTMLSNAPSTATUS nCode)
		{
			if (strStatus != null && this.StatusMessage != null)
			{
				this.StatusMessage(this, strStatus);
				if (global::Zalrafen.Kernel.VLog.IsDebugLevel)
				{
					global::Zalrafen.Kernel.VLog.Debug("Html2Image", strStatus);
				}
			}

			switch (nCode)
			{
				case HTMLSNAPSTATUS.ERR_FINISH:
					if (this.Finish != null)
					{
						this.Finish(this, null);
					}
					return;

				case HTMLSNAPSTATUS.ERR_TIMEOUT:
					if (this.Timeout != null)
					{
						this.Timeout(this, null);
					}
					return;

				case HTMLSNAPSTATUS.ERR_NONE:
				case HTMLSNAPSTATUS.ERR_NAVIGATE:
				case HTMLSNAPSTATUS.ERR_SAVEFILE:
				case HTMLSNAPSTATUS.ERR_SNAPHTML:
					return;
			}
		}

		/// <summary>
		/// Forwards the component's position value unchanged; its range is whatever the component
		/// sends.
		/// </summary>
		private void OnProgress(int nPos)
		{
			if (this.Progress != null)
			{
				this.Progress(this, nPos);
			}
		}

		/// <summary>
		/// Separate sink class so the outer class can keep OnStatus and OnProgress private while
		/// the component still has a public IHtmlSnapEvents implementation to call.
		/// </summary>
		private class IHtmlSnapEventsClass : IHtmlSnapEvents
		{
			HTML2IMAGE html2image;

			public IHtmlSnapEventsClass(HTML2IMAGE html2image)
			{
				this.html2image = html2image;
			}

			public void OnStatus(string strStatus, HTMLSNAPSTATUS nCode)
			{
				this.html2image.OnStatus(strStatus, nCode);
			}

			public void OnProgress(int nPos)
			{
				this.html2image.OnProgress(nPos);
			}
		}	
	}	
}
