/*
 * Sets up the librime engine once per process and exposes it through the static API property. The
 * static constructor stores the engine's API table pointer in _api before any instance exists, and
 * Session code reads function pointers from that table. Initialize builds the single instance
 * under a lock. The constructor then runs setup, initialization and an optional deployment wait,
 * and reads the available schema IDs into Schemas. Dispose finalizes the engine, and CreateSession
 * hands out independent input sessions.
 */
namespace Zalrafen.Basics.Rime
{
    using System;
    using System.Runtime.InteropServices;
    using Zalrafen.Remoting4.Internal;

    /// <summary>Representation of a raw Rime API object (instantiated once per process)</summary>
    internal class LIBRIME : IDisposable
    {
        /// <summary>
        /// Set once by the static constructor from rime_get_api. Session's static constructor adds
        /// a slot offset to it and reads a function pointer there, so this must be set before any
        /// Session type is used.
        /// </summary>
        internal static IntPtr _api;

        /// <summary>
        /// The layout has three pointer-sized fields. This is why the constructor steps through the
        /// native list with a stride of 3 * IntPtr.Size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct RimeSchemaListItem
        {
            IntPtr schema_id;
            IntPtr name;
            IntPtr reserved;

            public string SchemeId => Marshal.PtrToStringAnsi(this.schema_id);

            public string Name => Marshal.PtrToStringAnsi(this.name);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct RimeSchemaList
        {
            /// <summary>
            /// Number of entries in the native array that list points to.
            /// </summary>
            public int size;
            public IntPtr list;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct RimeTraits
        {
            /// <summary>
            /// Filled in by the constructor before the struct is passed to RimeSetup and
            /// RimeInitialize.
            /// </summary>
            public int data_size;
            [MarshalAs(UnmanagedType.LPStr)]
            public string shared_data_dir;
            [MarshalAs(UnmanagedType.LPStr)]
            public string user_data_dir;
            [MarshalAs(UnmanagedType.LPStr)]
            public string distribution_name;
            [MarshalAs(UnmanagedType.LPStr)]
            public string distribution_code_name;
            [MarshalAs(UnmanagedType.LPStr)]
            public string distribution_version;
            [MarshalAs(UnmanagedType.LPStr)]
            public string app_name;
            public IntPtr modules;
            public int min_log_level;
            [MarshalAs(UnmanagedType.LPStr)]
            public string log_dir;
        }

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void RimeSetup(ref RimeTraits traits);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void RimeInitialize(ref RimeTraits traits);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void RimeFinalize();

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void RimeSetupLogging([MarshalAs(UnmanagedType.LPStr)] string app_name);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RimeNotificationHandler(IntPtr context_object, IntPtr session_id, IntPtr message_type, IntPtr message_value);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void RimeSetNotificationHandler(RimeNotificationHandler handler, IntPtr context_object);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr rime_get_api();

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeStartMaintenance(bool full_check);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void RimeJoinMaintenanceThread();

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeGetSchemaList(ref RimeSchemaList schema_list);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void RimeFreeSchemaList(ref RimeSchemaList schema_list);

        public string[] Schemas { get; private set; }
        private RimeNotificationHandler _notification;
        private bool disposedValue;

        static LIBRIME()
        {
            _api = rime_get_api();
        }

        internal static LIBRIME API { get; private set; }

        internal static void Initialize()
        {
            // Locking the type object serializes the first creation. Two threads calling at once
            // still produce one instance, and later calls do nothing.
            lock (typeof(LIBRIME))
            {
                if (API == null)
                {
                    var asm = System.IO.Path.GetDirectoryName(typeof(LIBRIME).Assembly.Location);
                    // On 64-bit, list item 2 would start at 48 bytes. With the assembly in C:\app,
                    // the shared data dir becomes C:\app\Rime\data.
                    var data = System.IO.Path.Combine(asm, "Rime", "data"); // shared data dir is read-only
                    // The user data dir comes from IOConstants.RIME, and deploy is always true
                    // here, so the first initialization waits for maintenance.
                    API = new LIBRIME(data, IOConstants.RIME, true);
                }
            }
        }

        /// <summary>Create a new Rime instance</summary>
        private LIBRIME(string dataDir, string buildDir, bool deploy)
        {
            var traits = new RimeTraits();
            // data_size tells the engine how large the struct passed by the caller is, not counting the size field itself.
            traits.data_size = Marshal.SizeOf(traits) - sizeof(int);
            traits.app_name = "zalrafen";
            traits.min_log_level = 3; //FATAL
            traits.shared_data_dir = dataDir;
            traits.user_data_dir = buildDir;
            // RimeSetup must run before RimeInitialize, and both receive the same traits.
            RimeSetup(ref traits);
            _notification = Notification;
            RimeInitialize(ref traits);
            if (deploy)
            {
                // A nonzero result means a maintenance thread was started with a full check.
                // Joining blocks until deployment finishes, so the schema list read next reflects
                // the deployed data.
                if (RimeStartMaintenance(true) != 0)
                    RimeJoinMaintenanceThread();
            }

            var schemas = new System.Collections.Generic.List<string>();
            var schemaList = new RimeSchemaList();
            // If the call fails, Schemas ends up as an empty array. Otherwise only schema_id (the
            // first pointer of item i, at byte offset i * 3 * IntPtr.Size) is read.
            if (RimeGetSchemaList(ref schemaList) != 0)
            {
                // traverse the list
                for (int i = 0; i < schemaList.size; i++)
                    schemas.Add(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(schemaList.list, IntPtr.Size * 3 * i)));
                // The IDs were already copied into managed strings by PtrToStringAnsi, so the
                // native list can be released here.
                RimeFreeSchemaList(ref schemaList);
            }
            Schemas = schemas.ToArray();
        }

        private void Notification(IntPtr context_object, IntPtr session_id, IntPtr _message_type, IntPtr _message_value)
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            // This guard ensures RimeFinalize runs at most once, whether reached through Dispose
            // or the finalizer.
            if (!disposedValue)
            {
                RimeFinalize();
                disposedValue = true;
            }
        }

        ~LIBRIME()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // After an explicit Dispose, the finalizer is skipped, so cleanup is not repeated by
            // the garbage collector.
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Each call returns a new Session that creates its own native session. The caller owns it
        /// and should dispose it.
        /// </summary>
        public Session CreateSession() => new Session();
    }
}
