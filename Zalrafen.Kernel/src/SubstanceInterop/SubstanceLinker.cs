/*
 * Wraps a native linker library through P/Invoke: raw entry points first, then Context and Handle
 * classes that own native pointers, then the fixed-layout structs and enums passed across the
 * boundary. A Context is built first from an API version and engine id, and a Handle is built from
 * a Context's pointer; each object records itself in a static dictionary keyed by its native
 * pointer. Each Context and Handle method that calls the library checks the returned status and
 * throws a SubstanceException carrying the matching ErrorCodes name. Native callbacks are
 * registered once per Context and routed, by the handle pointer the library passes back, to the
 * Action fields of the Handle registered under that pointer.
 */
using System;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

namespace SubstanceInterop {
public static class SubstanceLinker {


    /// <summary>
    /// Every DllImport below names this one library, so changing the constant retargets all entry
    /// points at once.
    /// </summary>
    public const string libraryPath = "substance_linker.dll";

    /// <summary>
    /// All entry points use Cdecl and return a uint status where they return one; out values come
    /// back through caller-allocated native slots passed as IntPtr.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerGetCurrentVersion")]
    static extern void substanceLinkerGetCurrentVersion(IntPtr version);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerGetEnginesList")]
    static extern IntPtr substanceLinkerGetEnginesList();
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerContextInit")]
    static extern uint substanceLinkerContextInit(IntPtr context, uint apiVersion, uint targetEngineId);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerContextRelease")]
    static extern uint substanceLinkerContextRelease(IntPtr context);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerContextSetOption")]
    static extern uint substanceLinkerContextSetOption(IntPtr context, OptionEnum optionType, IntPtr value);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerContextSetCallback")]
    static extern uint substanceLinkerContextSetCallback(IntPtr context, CallbackEnum callbackType, IntPtr callbackPtr);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleInit")]
    static extern uint substanceLinkerHandleInit(IntPtr handle, IntPtr context);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleRelease")]
    static extern uint substanceLinkerHandleRelease(IntPtr handle);
    /// <summary>
    /// An in parameter is marshalled by reference, so the library receives the address of the Push
    /// struct, not a copy of its bytes.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandlePushAssemblyEx")]
    static extern uint substanceLinkerHandlePushAssemblyEx(IntPtr handle, in Push src);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandlePushAssemblyFileA")]
    static extern uint substanceLinkerHandlePushAssemblyFileA(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string filepath);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandlePushAssemblyFileW")]
    static extern uint substanceLinkerHandlePushAssemblyFileW(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string filepath);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandlePushAssemblyMemory")]
    static extern uint substanceLinkerHandlePushAssemblyMemory(IntPtr handle, IntPtr ptrData, ulong sizeData);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleSelectOutputs")]
    static extern uint substanceLinkerHandleSelectOutputs(IntPtr handle, Select action, uint outputUID);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleCreateOutputEx")]
    static extern uint substanceLinkerHandleCreateOutputEx(IntPtr handle, IntPtr outputUID, in OutputCreate options);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleCreateOutput")]
    static extern uint substanceLinkerHandleCreateOutput(IntPtr handle, IntPtr outputUID, uint format, uint mipmapLevelsCount, HVFlip hvFlip, in Shuffle channels);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleSetOutputFormat")]
    static extern uint substanceLinkerHandleSetOutputFormat(IntPtr handle, uint outputUID, uint format, int mipmapLevelsCount);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerConnectOutputToInput")]
    static extern uint substanceLinkerConnectOutputToInput(IntPtr handle, uint inputUID, uint outputUID);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerFuseInputs")]
    static extern uint substanceLinkerFuseInputs(IntPtr handle, uint input0UID, uint input1UID);
    /// <summary>
    /// With in on an IntPtr the library receives the address of the pointer-sized value, not the
    /// value itself.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerConstifyInput")]
    static extern uint substanceLinkerConstifyInput(IntPtr handle, uint inputUID, in IntPtr value);
    /// <summary>
    /// The library writes a data pointer and a 64-bit size into the two slots; Link reads both
    /// back.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleLink")]
    static extern uint substanceLinkerHandleLink(IntPtr handle, IntPtr resultData, IntPtr resultSize);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleSetUserData")]
    static extern uint substanceLinkerHandleSetUserData(IntPtr handle, ulong userData);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleGetUserData")]
    static extern uint substanceLinkerHandleGetUserData(IntPtr handle, IntPtr userData);
    /// <summary>
    /// previousCacheData goes through as a plain pointer value, while cacheData and cacheSize are
    /// output slots.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleGetCacheMapping")]
    static extern uint substanceLinkerHandleGetCacheMapping(IntPtr handle, IntPtr cacheData, IntPtr cacheSize, IntPtr previousCacheData);
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl, EntryPoint="substanceLinkerHandleGetMetrics")]
    static extern uint substanceLinkerHandleGetMetrics(IntPtr handle, IntPtr pMetrics);
    /// <summary>
    /// Uses an unmanaged block the size of Version as an output slot, because the library writes
    /// the struct through a pointer. No status is returned, so nothing is checked here.
    /// </summary>
    public static void GetCurrentVersion(out Version version) {
        IntPtr pVersion = Marshal.AllocHGlobal(Marshal.SizeOf<Version>());
        SubstanceLinker.substanceLinkerGetCurrentVersion(pVersion);
        // PtrToStructure copies the LPStr fields into new managed strings; freeing the block below
        // releases only the struct's own bytes, not the memory those string pointers reference.
        version = Marshal.PtrToStructure<Version>(pVersion);
        Marshal.FreeHGlobal(pVersion);
    }
    /// <summary>
    /// Returns the raw pointer without reading it; callers decode it themselves, for example as
    /// EngineDesc records.
    /// </summary>
    public static IntPtr GetEnginesList() {
        return SubstanceLinker.substanceLinkerGetEnginesList();

    }
    /// <summary>
    /// Owns one native context pointer; its callback delegates serve every Handle created from it.
    /// </summary>
    public class Context : IDisposable {

        internal IntPtr ptr = IntPtr.Zero;

        /// <summary>
        /// While a Context sits in this static map it stays reachable, and so do the delegate
        /// fields whose function pointers the library holds. Only the constructor adds and only
        /// Dispose removes entries.
        /// </summary>
        internal static ConcurrentDictionary<IntPtr, Context> instances = new ConcurrentDictionary<IntPtr, Context>();

        /// <summary>
        /// The library keeps only function pointers made from these delegates, so each one must
        /// stay referenced for as long as the context can call back.
        /// </summary>
        CallbackDependency cbDependency = null;
        CallbackError cbError = null;
        CallbackArchiveXml cbArchiveXml = null;
        CallbackArchiveAsm cbArchiveAsm = null;
        CallbackUIDCollision cbUIDCollision = null;
        CallbackArchiveExtra cbArchiveExtra = null;
        /// <summary>
        /// The library writes the new context pointer into a one-pointer slot, which is read out
        /// and freed before the status is checked so a failure doesn't leak the slot.
        /// </summary>
        public Context(uint apiVersion, uint targetEngineId) {
            IntPtr pContext = Marshal.AllocHGlobal(Marshal.SizeOf<IntPtr>());
            uint r = SubstanceLinker.substanceLinkerContextInit(pContext, apiVersion, targetEngineId);
            this.ptr = Marshal.PtrToStructure<IntPtr>(pContext);
            Marshal.FreeHGlobal(pContext);
            // For a status that has no ErrorCodes member, Enum.GetName returns null and the
            // exception gets a null name.
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
            // Callbacks are set only after a successful init, because SetCallback needs a valid
            // this.ptr; registration in instances comes last, so a failed init leaves nothing in
            // the map.
            SetupCallbacks();
            instances[this.ptr] = this;
        }
        /// <summary>
        /// Removes the map entry before releasing, and clears ptr before checking the status, so a
        /// failed release still leaves the object disposed.
        /// </summary>
        public void Dispose() {
            // Makes a second Dispose a no-op, since ptr is zero after the first.
            if (this.ptr == IntPtr.Zero) return;
            Context tmp;
            instances.TryRemove(this.ptr, out tmp);
            uint r = SubstanceLinker.substanceLinkerContextRelease(this.ptr);
            this.ptr = IntPtr.Zero;
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        /// <summary>
        /// value is passed straight through as a pointer-sized argument; the option type decides
        /// how the library reads it.
        /// </summary>
        public void SetOption(OptionEnum optionType, IntPtr value) {
            uint r = SubstanceLinker.substanceLinkerContextSetOption(this.ptr, optionType, value);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void SetCallback(CallbackEnum callbackType, IntPtr callbackPtr) {
            uint r = SubstanceLinker.substanceLinkerContextSetCallback(this.ptr, callbackType, callbackPtr);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        /// <summary>
        /// Installs six forwarding delegates, one per CallbackEnum value. Each one looks up the
        /// calling handle in Handle.instances with the indexer, which throws KeyNotFoundException
        /// for a pointer not registered there. The null-conditional Invoke then skips any Action
        /// the Handle left unset.
        /// </summary>
        void SetupCallbacks() {
            // += on a null delegate field simply stores the lambda, so each field ends up holding
            // exactly one delegate.
            cbDependency += (IntPtr handle, string assemblyFilepath, uint assemblyUID) => {

                Handle.instances[handle].Dependency?.Invoke(assemblyFilepath, assemblyUID);
            };
            // The function pointer stays valid only while cbDependency is referenced; the field
            // provides that reference.
            SetCallback(CallbackEnum.Callback_Dependency, Marshal.GetFunctionPointerForDelegate(cbDependency));
            cbError += (IntPtr handle, uint severity, string msg) => {

                Handle.instances[handle].Error?.Invoke(severity, msg);
            };
            SetCallback(CallbackEnum.Callback_Error, Marshal.GetFunctionPointerForDelegate(cbError));
            cbArchiveXml += (IntPtr handle, string basename, string xmlContent) => {

                Handle.instances[handle].ArchiveXml?.Invoke(basename, xmlContent);
            };
            SetCallback(CallbackEnum.Callback_ArchiveXml, Marshal.GetFunctionPointerForDelegate(cbArchiveXml));
            cbArchiveAsm += (IntPtr handle, string basename, IntPtr asmContent, ulong asmSize) => {

                Handle.instances[handle].ArchiveAsm?.Invoke(basename, asmContent, asmSize);
            };
            SetCallback(CallbackEnum.Callback_ArchiveAsm, Marshal.GetFunctionPointerForDelegate(cbArchiveAsm));
            cbUIDCollision += (IntPtr handle, UIDCollisionType collisionType, uint previousUid, uint newUid) => {

                Handle.instances[handle].UIDCollision?.Invoke(collisionType, previousUid, newUid);
            };
            SetCallback(CallbackEnum.Callback_UIDCollision, Marshal.GetFunctionPointerForDelegate(cbUIDCollision));
            cbArchiveExtra += (IntPtr handle, string basename, IntPtr extraContent, ulong extraSize) => {

                Handle.instances[handle].ArchiveExtra?.Invoke(basename, extraContent, extraSize);
            };
            SetCallback(CallbackEnum.Callback_ArchiveExtra, Marshal.GetFunctionPointerForDelegate(cbArchiveExtra));
        }
    }
    /// <summary>
    /// Owns one native handle pointer made from a Context. The public Action fields receive that
    /// handle's callbacks, and since the lookup happens at call time they can be assigned or
    /// replaced after construction.
    /// </summary>
    public class Handle : IDisposable {
        /// <summary>
        /// Arguments follow the native callback order minus the leading handle pointer: here the
        /// assembly path, then its UID.
        /// </summary>
        public Action<string, uint> Dependency = null;
        public Action<uint, string> Error = null;
        public Action<string, string> ArchiveXml = null;
        public Action<string, IntPtr, ulong> ArchiveAsm = null;
        public Action<UIDCollisionType, uint, uint> UIDCollision = null;
        public Action<string, IntPtr, ulong> ArchiveExtra = null;

        internal IntPtr ptr = IntPtr.Zero;

        /// <summary>
        /// The Context's forwarding delegates use this map to turn the native handle pointer back
        /// into this object; an entry lives from a successful constructor until Dispose.
        /// </summary>
        internal static ConcurrentDictionary<IntPtr, Handle> instances = new ConcurrentDictionary<IntPtr, Handle>();

        /// <summary>
        /// Passes context.ptr, so the Context must not be disposed yet; the handle's callbacks then
        /// go through that Context's delegates.
        /// </summary>
        public Handle(in Context context) {
            IntPtr pHandle = Marshal.AllocHGlobal(Marshal.SizeOf<IntPtr>());
            uint r = SubstanceLinker.substanceLinkerHandleInit(pHandle, context.ptr);
            this.ptr = Marshal.PtrToStructure<IntPtr>(pHandle);
            Marshal.FreeHGlobal(pHandle);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
            // Runs before registration in instances; the method body is empty, so routing depends
            // only on the Context's delegates and this map.
            SetupCallbacks();
            instances[this.ptr] = this;
        }
        public void Dispose() {
            if (this.ptr == IntPtr.Zero) return;
            Handle tmp;
            instances.TryRemove(this.ptr, out tmp);
            uint r = SubstanceLinker.substanceLinkerHandleRelease(this.ptr);
            this.ptr = IntPtr.Zero;
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        /// <summary>
        /// The Push struct is passed by reference; srcType picks which overlapping field the
        /// library reads.
        /// </summary>
        public void PushAssemblyEx(in Push src) {
            uint r = SubstanceLinker.substanceLinkerHandlePushAssemblyEx(this.ptr, src);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void PushAssemblyFileA(string filepath) {
            uint r = SubstanceLinker.substanceLinkerHandlePushAssemblyFileA(this.ptr, filepath);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void PushAssemblyFileW(string filepath) {
            uint r = SubstanceLinker.substanceLinkerHandlePushAssemblyFileW(this.ptr, filepath);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void PushAssemblyMemory(IntPtr ptrData, ulong sizeData) {
            uint r = SubstanceLinker.substanceLinkerHandlePushAssemblyMemory(this.ptr, ptrData, sizeData);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void SelectOutputs(Select action, uint outputUID) {
            uint r = SubstanceLinker.substanceLinkerHandleSelectOutputs(this.ptr, action, outputUID);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        /// <summary>
        /// The new UID comes back through a uint-sized slot, read and freed before the status
        /// check.
        /// </summary>
        public void CreateOutputEx(out uint outputUID, in OutputCreate options) {
            IntPtr poutputUID = Marshal.AllocHGlobal(Marshal.SizeOf<uint>());
            uint r = SubstanceLinker.substanceLinkerHandleCreateOutputEx(this.ptr, poutputUID, options);
            outputUID = Marshal.PtrToStructure<uint>(poutputUID);
            Marshal.FreeHGlobal(poutputUID);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void CreateOutput(out uint outputUID, uint format, uint mipmapLevelsCount, HVFlip hvFlip, in Shuffle channels) {
            IntPtr poutputUID = Marshal.AllocHGlobal(Marshal.SizeOf<uint>());
            uint r = SubstanceLinker.substanceLinkerHandleCreateOutput(this.ptr, poutputUID, format, mipmapLevelsCount, hvFlip, channels);
            outputUID = Marshal.PtrToStructure<uint>(poutputUID);
            Marshal.FreeHGlobal(poutputUID);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void SetOutputFormat(uint outputUID, uint format, int mipmapLevelsCount) {
            uint r = SubstanceLinker.substanceLinkerHandleSetOutputFormat(this.ptr, outputUID, format, mipmapLevelsCount);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void ConnectOutputToInput(uint inputUID, uint outputUID) {
            uint r = SubstanceLinker.substanceLinkerConnectOutputToInput(this.ptr, inputUID, outputUID);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void FuseInputs(uint input0UID, uint input1UID) {
            uint r = SubstanceLinker.substanceLinkerFuseInputs(this.ptr, input0UID, input1UID);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        /// <summary>
        /// value is passed by address, as the native declaration receives it.
        /// </summary>
        public void ConstifyInput(uint inputUID, in IntPtr value) {
            uint r = SubstanceLinker.substanceLinkerConstifyInput(this.ptr, inputUID, value);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        /// <summary>
        /// Allocates one pointer slot and one 64-bit slot, reads both and frees both before
        /// checking the status, so neither leaks when the call fails.
        /// </summary>
        public void Link(out IntPtr resultData, out ulong resultSize) {
            IntPtr presultData = Marshal.AllocHGlobal(Marshal.SizeOf<IntPtr>());
            IntPtr presultSize = Marshal.AllocHGlobal(Marshal.SizeOf<ulong>());
            uint r = SubstanceLinker.substanceLinkerHandleLink(this.ptr, presultData, presultSize);
            resultData = Marshal.PtrToStructure<IntPtr>(presultData);
            Marshal.FreeHGlobal(presultData);
            resultSize = Marshal.PtrToStructure<ulong>(presultSize);
            Marshal.FreeHGlobal(presultSize);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void SetUserData(ulong userData) {
            uint r = SubstanceLinker.substanceLinkerHandleSetUserData(this.ptr, userData);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        public void GetUserData(out ulong userData) {
            IntPtr puserData = Marshal.AllocHGlobal(Marshal.SizeOf<ulong>());
            uint r = SubstanceLinker.substanceLinkerHandleGetUserData(this.ptr, puserData);
            userData = Marshal.PtrToStructure<ulong>(puserData);
            Marshal.FreeHGlobal(puserData);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        /// <summary>
        /// previousCacheData goes to the library unchanged; only cacheData and cacheSize are read
        /// back from the output slots.
        /// </summary>
        public void GetCacheMapping(out IntPtr cacheData, out ulong cacheSize, IntPtr previousCacheData) {
            IntPtr pcacheData = Marshal.AllocHGlobal(Marshal.SizeOf<IntPtr>());
            IntPtr pcacheSize = Marshal.AllocHGlobal(Marshal.SizeOf<ulong>());
            uint r = SubstanceLinker.substanceLinkerHandleGetCacheMapping(this.ptr, pcacheData, pcacheSize, previousCacheData);
            cacheData = Marshal.PtrToStructure<IntPtr>(pcacheData);
            Marshal.FreeHGlobal(pcacheData);
            cacheSize = Marshal.PtrToStructure<ulong>(pcacheSize);
            Marshal.FreeHGlobal(pcacheSize);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        /// <summary>
        /// The metrics struct is 32 bytes of uints, so PtrToStructure needs no string copying here.
        /// </summary>
        public void GetMetrics(out HandleMetrics pMetrics) {
            IntPtr ppMetrics = Marshal.AllocHGlobal(Marshal.SizeOf<HandleMetrics>());
            uint r = SubstanceLinker.substanceLinkerHandleGetMetrics(this.ptr, ppMetrics);
            pMetrics = Marshal.PtrToStructure<HandleMetrics>(ppMetrics);
            Marshal.FreeHGlobal(ppMetrics);
            if(r != 0) throw new SubstanceException(r, Enum.GetName(typeof(ErrorCodes), r));
        }
        /// <summary>
        /// Empty: per-handle callbacks are registered by the Context, not here.
        /// </summary>
        void SetupCallbacks() {
        }
    }
    /// <summary>
    /// Several names share a value: INVALID and BLEND are both 0, xb1d3d11 and d3d11xb1 are both
    /// 13, and xb1avx and xb1 are both 28, so a value alone can't tell those names apart.
    /// </summary>
    public enum EngineIDEnum : int {
        EngineID_INVALID = 0,
        EngineID_BLEND = 0,
        EngineID_d3d10pc = 7,
        EngineID_d3d11pc = 11,
        EngineID_ogl3 = 12,
        EngineID_xb1d3d11 = 13,
        EngineID_d3d11xb1 = 13,
        EngineID_ps4gnm = 14,
        EngineID_stdc = 16,
        EngineID_sse2 = 19,
        EngineID_neon = 27,
        EngineID_xb1avx = 28,
        EngineID_xb1 = 28,
        EngineID_ps4avx = 29,
        EngineID_xb1d3d12 = 30,

    }

    /// <summary>
    /// The uint id fills bytes 0 to 4 and the first pointer starts at 8, so these offsets match
    /// 8-byte pointers, as in a 64-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct EngineDesc {
        [FieldOffset(0)] public uint id;
        /// <summary>
        /// Marshalled as LPStr, so reading an EngineDesc with PtrToStructure copies the pointed-to
        /// narrow text into a managed string.
        /// </summary>
        [FieldOffset(8), MarshalAs(UnmanagedType.LPStr)] public string shortName;
        [FieldOffset(16), MarshalAs(UnmanagedType.LPStr)] public string description;
        /// <summary>
        /// versionData follows the second 8-byte pointer at 16, giving offset 24.
        /// </summary>
        [FieldOffset(24)] public uint versionData;
    }

    /// <summary>
    /// Values are the uint statuses the entry points return; 0 means success and is the only value
    /// the wrappers accept without throwing.
    /// </summary>
    public enum ErrorCodes : int {
        Error_None = 0,
        Error_InvalidContext = 1,
        Error_InvalidHandle = 2,
        Error_InvalidParams = 3,
        Error_InternalError = 4,
        Error_NYI = 5,
        Error_APIVersionMismatch = 6,
        Error_UnsupportedEngine = 7,
        Error_OpenAssembly = 8,
        Error_InvalidAssembly = 9,
        Error_NoAssemblyToLink = 10,
        Error_LinkFailed = 11,
        Error_InvalidUID = 12,
        Error_HaveDependencies = 13,
        Error_MissingDependency = 14,
        Error_InvalidArchive = 15,
        Error_EmptyArchive = 16,
        Error_SameAssembly = 17,
        Error_CyclicDependency = 18,
        Error_DisabledInput = 19,
        Error_TypeMismatch = 20,
        Error_InvalidType = 21,
        Error_NoLink = 22,
        Error_NoPushWithUID = 23,
        Error_InvalidMapping = 24,
        Error_NeedOutputUID = 25,
        Error_NoSBSARSupport = 26,

    }



    public enum OptionEnum : int {
        Option_INVALID = 0,
        Option_Optimizations = 1,
        Option_SizeLimit = 2,
        Option_GlobalTweaks = 3,
        Option_TargetPlatform = 4,

    }

    /// <summary>
    /// Fuse values 1 and 2 are single bits and Global_FuseAll is 255, which covers every low bit,
    /// so 1 | 2 falls within FuseAll.
    /// </summary>
    public enum OptionGlobal : int {
        Global_FuseNone = 0,
        Global_FuseTime = 1,
        Global_FuseNormalFormat = 2,
        Global_FuseAll = 255,

    }

    public enum OptionOpt : int {
        Opt_None = 0,
        Opt_MergeData = 1,
        Opt_MergeGraph = 2,
        Opt_Full = 255,

    }

    /// <summary>
    /// The architecture values take 0 to 3, while 256, 4096 and 65536 each sit on a separate bit
    /// above them, so an OR keeps both readable: Platform_Windows_x64 | Platform_Supports_SSE4_1 is
    /// 3 | 256 = 259.
    /// </summary>
    public enum OptionPlatform : int {
        Platform_UNIX_x86 = 0,
        Platform_UNIX_x64 = 1,
        Platform_Windows_x86 = 2,
        Platform_Windows_x64 = 3,
        Platform_Supports_SSE4_1 = 256,
        Platform_Bytecode = 4096,
        Platform_Current = 65536,

    }

    /// <summary>
    /// The three uints fill 0 to 12, and the first string pointer starts at 16, leaving 12 to 16 as
    /// padding so the pointer is 8-byte aligned.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Version {
        [FieldOffset(0)] public uint versionMajor;
        [FieldOffset(4)] public uint versionMinor;
        [FieldOffset(8)] public uint versionPatch;

        /// <summary>
        /// PtrToStructure turns each LPStr pointer into a managed string copy when
        /// GetCurrentVersion reads the struct.
        /// </summary>
        [FieldOffset(16), MarshalAs(UnmanagedType.LPStr)]
        public string currentStage;

        [FieldOffset(24), MarshalAs(UnmanagedType.LPStr)]
        public string buildDate;

        /// <summary>
        /// Follows the two 8-byte pointers at 16 and 24, so it sits at 32.
        /// </summary>
        [FieldOffset(32)] public uint sourcesRevision;
    }
    /// <summary>
    /// ptr occupies 0 to 8 and size 8 to 16, which makes Buffer 16 bytes on a 64-bit process. ptr
    /// points to size bytes of the assembly, handed over unchanged, as PushAssemblyMemory takes them.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Buffer {
        [FieldOffset(0)] public IntPtr ptr;
        [FieldOffset(8)] public UInt64 size;
    }


    /// <summary>
    /// The marshalling attributes decide the text width: paths and basenames arrive as wide LPWStr
    /// and messages and XML as narrow LPStr, each copied into a managed string before the lambda
    /// runs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CallbackDependency(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string assemblyFilepath, uint assemblyUID);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CallbackError(IntPtr handle, uint severity, [MarshalAs(UnmanagedType.LPStr)] string msg);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CallbackArchiveXml(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string basename, [MarshalAs(UnmanagedType.LPStr)] string xmlContent);

    /// <summary>
    /// The content comes as a raw pointer and a 64-bit size with no copy, so ArchiveAsm receives
    /// the same pointer the library passed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CallbackArchiveAsm(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string basename, IntPtr asmContent, UInt64 asmSize);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CallbackArchiveExtra(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string basename, IntPtr extraContent, UInt64 extraSize);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CallbackUIDCollision(IntPtr handle, UIDCollisionType collisionType, uint previousUid, uint newUid);

    /// <summary>
    /// Each value selects which slot SetCallback fills; Context.SetupCallbacks sets all six.
    /// </summary>
    public enum CallbackEnum : int {
        Callback_Dependency = 0,
        Callback_Error = 1,
        Callback_ArchiveXml = 2,
        Callback_ArchiveAsm = 3,
        Callback_UIDCollision = 4,
        Callback_ArchiveExtra = 5,

    }

    /// <summary>
    /// buffer, filepathA and filepathW all overlap at offset 8, and srcType decides which one the
    /// linker reads. uid sits at 24, right after the 16-byte Buffer. Being a union, its fields are
    /// native pointers: a string field would take the same place as the others.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Push {
        [FieldOffset(0)] public PushSrcType srcType;
        [FieldOffset(8)] public Buffer buffer;
        [FieldOffset(8)] public IntPtr filepathA;
        /// <summary>
        /// filepathW points to the wide path that Src_FilepathW names (Marshal.StringToHGlobalUni),
        /// filepathA to a narrow one (Marshal.StringToHGlobalAnsi).
        /// </summary>
        [FieldOffset(8)] public IntPtr filepathW;
        [FieldOffset(24)] public uint uid;
    }

    /// <summary>
    /// Chooses which field of the Push union the library reads: Src_Buffer reads buffer, and the
    /// filepath values read the matching pointer at offset 8.
    /// </summary>
    public enum PushSrcType : int {
        Src_Buffer = 0,
        Src_FilepathA = 1,
        Src_FilepathW = 2,

    }

    /// <summary>
    /// Tells UIDCollision whether the clashing UIDs are outputs or inputs; previousUid and newUid
    /// follow it in the callback.
    /// </summary>
    public enum UIDCollisionType : int {
        UIDCollision_Output = 0,
        UIDCollision_Input = 1,
    }

    /// <summary>
    /// Eight consecutive uints at 4-byte steps make the struct 32 bytes, the size GetMetrics
    /// allocates.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct HandleMetrics {
        [FieldOffset(0)] public uint nodeCount;
        [FieldOffset(4)] public uint pixProcNodeCount;
        [FieldOffset(8)] public uint bitmapNodeCount;
        [FieldOffset(12)] public uint bitmapPixelCount;
        [FieldOffset(16)] public uint svgVerticeCount;
        [FieldOffset(20)] public uint non1x1UniformNodeCount;
        [FieldOffset(24)] public uint dynamicOutputSizeResolutionIncreasingNodeCount;
        [FieldOffset(28)] public uint blurNodesNotPrecededBySVGCount;

    }

    public enum Select : int {
        Select_Unselect = 0,
        Select_Select = 1,
        Select_UnselectAll = 2,
    }
    /// <summary>
    /// Seven 4-byte fields fill offsets 0 to 28, and the Shuffle starts right after them at 28.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct OutputCreate {
        [FieldOffset(0)] public int format;
        [FieldOffset(4)] public int mipmapLevelsCount;
        [FieldOffset(8)] public HVFlip hvFlip;
        [FieldOffset(12)] public int forceWidth;
        [FieldOffset(16)] public int forceHeight;
        [FieldOffset(20)] public uint useShuffling;
        [FieldOffset(24)] public uint outputUID;

        /// <summary>
        /// Shuffle needs only 4-byte alignment, since its members are uints and floats, so offset
        /// 28 works.
        /// </summary>
        [FieldOffset(28)] public Shuffle shuffle;
    }
    /// <summary>
    /// Four 16-byte Channel records at 0, 16, 32 and 48, then useLevels at 64, for 68 bytes in
    /// total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Shuffle {
        [FieldOffset(0)] public Channel channels0;
        [FieldOffset(16)] public Channel channels1;
        [FieldOffset(32)] public Channel channels2;
        [FieldOffset(48)] public Channel channels3;
        [FieldOffset(64)] public uint useLevels;
    }
    /// <summary>
    /// Two uints and two floats, 16 bytes, matching the 16-byte steps in Shuffle.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Channel {
        [FieldOffset(0)] public uint outputUID;
        [FieldOffset(4)] public uint channelIndex;
        [FieldOffset(8)] public float levelMin;
        [FieldOffset(12)] public float levelMax;
    }
    /// <summary>
    /// Flip_Both is 3, which is Flip_Horizontal | Flip_Vertical (1 | 2).
    /// </summary>
    public enum HVFlip : int {
        Flip_No = 0,
        Flip_Horizontal = 1,
        Flip_Vertical = 2,
        Flip_Both = 3,
    }
}
}
