using System;
using System.Security;
using System.Security.Permissions;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zalrafen.License
{
    /// <summary>
    /// <para>Helps with versions and verions of the OS.</para>
    /// </summary>
    public sealed class OSInfo
    {
        OS os;
        bool os64;
        bool process64;
        bool server;

        /// <summary>
        /// Index order must follow the numeric values of the OS enum, and the two arrays must stay
        /// parallel, because ToString indexes both with (int)os.
        /// </summary>
        static string[] wsNames = new string[] { "Unsupported Operating System", "Windows XP", "Windows Vista", "Windows 7", "Unknown Windows OS" };
        static string[] svrNames = new string[] { "Unsupported Operating System", "Windows Server 2003", "Windows Server 2008", "Windows Server 2008 R2", "Unknown Windows Server OS" };

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool IsWow64Process(IntPtr process, out bool isWow64);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool GetVersionEx(ref OSVERSIONINFOEX ver);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct OSVERSIONINFOEX
        {
            public int OSVersionInfoSize;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CSDVersion;
            public Int16 wServicePackMajor;
            public Int16 wServicePackMinor;
            public Int16 wSuiteMask;
            public byte wProductType;
            byte wReserved;
        }

        /// <summary>
        /// True if the current OS is supported by Zalrafen
        /// </summary>
        public bool ValidOS { get { return os != OS.Unsupported; } }
        /// <summary>
        /// The operating system type
        /// </summary>
        public OS OperatingSystem { get { return os; } }
        /// <summary>
        /// True if OS is 32bit
        /// </summary>
        public bool OperatingSystemIs32 { get { return !os64; } }
        /// <summary>
        /// True if OS is 64bit
        /// </summary>
        public bool OperatingSystemIs64 { get { return os64; } }
        /// <summary>
        /// True if Windows is running in 32bit on a 64bit OS (result of IsWow64Process())
        /// </summary>
        public bool ProcessIs32 { get { return !process64; } }
        /// <summary>
        /// True if Windows is running in 64bit on a 64bit OS (result of IsWow64Process())
        /// </summary>
        public bool ProcessIs64 { get { return process64; } }
        /// <summary>
        /// Number of logical processors of the machine
        /// </summary>
        public int NumberOfCPUCores { get { return Environment.ProcessorCount; } }
        /// <summary>
        /// True if it is a server edition
        /// </summary>
        public bool IsServer { get { return server; } }
        /// <summary>
        /// True if it is not a server edition
        /// </summary>
        public bool IsWorkstation { get { return !server; } }

        /// <summary>
        /// Only use a single reference
        /// </summary>
        public OSInfo()
        {
            OSVERSIONINFOEX ver = new OSVERSIONINFOEX();
            // GetVersionEx reads the size field to tell which structure layout it was given, so
            // the size must be set before the call.
            ver.OSVersionInfoSize = Marshal.SizeOf(ver);
            // If the call fails, every field keeps its default, and os keeps its zero value. Where
            // kernel32 has no GetVersionEx (Mono on Linux), the call fails the same way.
            try
            {
                if (!GetVersionEx(ref ver))
                    return;
            }
            catch (DllNotFoundException) { return; }
            catch (EntryPointNotFoundException) { return; }
            // A product type of 1 marks a workstation. Any other value counts as a server edition.
            server = !(ver.wProductType == 1);

            // Major 5 with a minor other than 1 or 2, and any major below 5, leave os unchanged.
            if (ver.MajorVersion == 5)
            {
                if (ver.MinorVersion == 1)
                    os = OS.WindowsXP;
                else if (ver.MinorVersion == 2)
                    os = OS.WindowsXP;
            }
            else if (ver.MajorVersion == 6)
            {
                if (ver.MinorVersion == 0)
                    os = OS.WindowsVista;
                else if (ver.MinorVersion == 1)
                    os = OS.Windows7;
                else if (ver.MinorVersion > 1)
                    os = OS.Future;
            }
            else if(ver.MajorVersion >= 6)
                os = OS.Future;

            bool isWow64;
            IsWow64Process(Process.GetCurrentProcess().Handle, out isWow64);
            // A 32-bit process under WOW64 can only run on a 64-bit OS.
            if (isWow64)
            {
                os64 = true;
                process64 = false;
                return;
            }
            
            // Outside WOW64 the OS matches the process, and pointer size 8 means 64-bit.
            process64 = IntPtr.Size == 8;
            os64 = process64;
        }

        /// <summary>
        /// Converts the instance to a string.
        /// </summary>
        /// <returns>Human readable infos about the system and process.</returns>
        public override string ToString()
        {
            if (!ValidOS)
                return "Unsupported Operating System";
            return string.Format("{0} process on {1} {2}",
                process64 ? "64bit" : "32bit",
                server ? svrNames[(int)os] : wsNames[(int)os],
                os64 ? "64bit" : "32bit");
        }
    }
}
