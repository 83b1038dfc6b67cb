/*
 * Finds the installed Video for Windows compressors that can take RGB frames of a given size, and
 * wraps each one's handler code, capability flags and names in an ICInfo. The collection's
 * constructor fills in one bitmap header (32 bit when alpha is asked for, else 24), then walks the
 * codec indices through msvfw32. Each codec is opened in query mode and sent a compress query for
 * that header; only the codecs that accept it are listed, and every opened handle is closed again.
 * If msvfw32 can't be loaded, the list stays empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Describes one installed Video for Windows codec (the ICINFO of msvfw32).
    /// Uncompressed stands for "no codec" and has a zero handler.
    /// </summary>
    public class ICInfo
    {
        // VIDCF_ flags of ICINFO.dwFlags
        const int VIDCF_QUALITY = 0x0001;
        const int VIDCF_CRUNCH = 0x0002;
        const int VIDCF_TEMPORAL = 0x0004;

        /// <summary>
        /// With its zero handler, IsUncompressed is true for this entry, and its zero flags make
        /// each capability property false.
        /// </summary>
        public static readonly ICInfo Uncompressed = new ICInfo(IntPtr.Zero, 0, "Uncompressed", "Uncompressed");

        public readonly IntPtr fccHandler;
        public readonly int Flags;
        public readonly string Name;
        public readonly string Description;

        public ICInfo(IntPtr fccHandler, int flags, string name, string description)
        {
            this.fccHandler = fccHandler;
            this.Flags = flags;
            this.Name = name;
            this.Description = description;
        }

        public bool IsUncompressed { get { return fccHandler == IntPtr.Zero; } }
        public bool CanQuality { get { return (Flags & VIDCF_QUALITY) != 0; } }
        public bool CanTemporal { get { return (Flags & VIDCF_TEMPORAL) != 0; } }
        /// <summary>
        /// Both bits must be set: flags 0x0003 give true, while 0x0001 alone gives false.
        /// </summary>
        public bool CanCrunchAndQuality { get { return (Flags & (VIDCF_CRUNCH | VIDCF_QUALITY)) == (VIDCF_CRUNCH | VIDCF_QUALITY); } }

        public override string ToString()
        {
            // The name is shown when the description is null or empty.
            return string.IsNullOrEmpty(Description) ? Name : Description;
        }
    }

    /// <summary>
    /// The installed video compressors that accept RGB frames of the given size (32 bit with
    /// alpha, else 24 bit). Where msvfw32 is missing, there are none.
    /// </summary>
    public class ICVideoCompressionInfoCollection : IEnumerable
    {
        /// <summary>
        /// With CharSet.Unicode, the ByValTStr strings are fixed inline arrays of 16 and 128
        /// characters, so Marshal.SizeOf includes them in dwSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ICINFO
        {
            public int dwSize;
            public int fccType;
            public int fccHandler;
            public int dwFlags;
            public int dwVersion;
            public int dwVersionICM;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string szName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szDescription;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szDriver;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct BITMAPINFOHEADER
        {
            public int biSize, biWidth, biHeight;
            public short biPlanes, biBitCount;
            public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        }

        [DllImport("msvfw32.dll")]
        static extern bool ICInfo(int fccType, int fccHandler, ref ICINFO info);
        [DllImport("msvfw32.dll")]
        static extern IntPtr ICOpen(ICType type, IntPtr handler, ICMode mode);
        [DllImport("msvfw32.dll")]
        static extern int ICGetInfo(IntPtr hic, ref ICINFO info, int size);
        [DllImport("msvfw32.dll")]
        static extern int ICSendMessage(IntPtr hic, int msg, ref BITMAPINFOHEADER input, int dw2);
        [DllImport("msvfw32.dll")]
        static extern int ICClose(IntPtr hic);

        const int ICM_COMPRESS_QUERY = 0x4000 + 6;

        List<ICInfo> list = new List<ICInfo>();

        public ICVideoCompressionInfoCollection(int width, int height, bool alpha)
        {
            BITMAPINFOHEADER bih = new BITMAPINFOHEADER();
            bih.biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER));
            bih.biWidth = width;
            bih.biHeight = height;
            bih.biPlanes = 1;
            bih.biBitCount = (short)(alpha ? 32 : 24);
            // Width times height times bytes per pixel, so 100 by 50 at 24 bit gives 100*50*24/8 =
            // 15000.
            bih.biSizeImage = width * height * bih.biBitCount / 8;
            try
            {
                ICINFO info = new ICINFO();
                info.dwSize = Marshal.SizeOf(typeof(ICINFO));
                // ICInfo returns false once the index passes the last installed codec, which ends
                // the loop. The same struct is filled again at each index.
                for (int i = 0; ICInfo((int)ICType.Video, i, ref info); i++)
                {
                    // A codec whose handler can't be opened is skipped and never listed.
                    IntPtr hic = ICOpen(ICType.Video, new IntPtr(info.fccHandler), ICMode.Query);
                    if (hic == IntPtr.Zero)
                        continue;
                    try
                    {
                        ICINFO full = new ICINFO();
                        full.dwSize = info.dwSize;
                        // The flags and names come from the open handle through ICGetInfo. The
                        // handler code comes from the enumeration.
                        ICGetInfo(hic, ref full, full.dwSize);
                        // ICERR_OK: the codec can compress this format.
                        if (ICSendMessage(hic, ICM_COMPRESS_QUERY, ref bih, 0) == 0)
                            list.Add(new ICInfo(new IntPtr(info.fccHandler), full.dwFlags, full.szName, full.szDescription));
                    }
                    finally
                    {
                        // Each handle that opened is closed here, whether the query accepts,
                        // refuses or throws.
                        ICClose(hic);
                    }
                }
            }
            catch (DllNotFoundException)
            {
            }
        }

        public int Count { get { return list.Count; } }

        /// <summary>
        /// The compressor with the given handler, or null.
        /// </summary>
        public ICInfo this[IntPtr fccHandler]
        {
            // Find returns null when no handler matches, and the first match when several do.
            get { return list.Find(delegate(ICInfo i) { return i.fccHandler == fccHandler; }); }
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }
}
