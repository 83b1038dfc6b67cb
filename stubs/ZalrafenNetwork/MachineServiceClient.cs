// Stand-in for the client side of the machine service (Zalrafen.Remoting4.MachineService): the
// local system's ID, the discovery of the machines that run it, the VMS2 client, and the scheme
// managers that read a project and its assets from the machine service. The machine service is
// not rebuilt: there is no local system ID, the discovery finds no machine, the client is never
// connected, and the VMS scheme managers hold no files.
using System;
using System.IO;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Remoting4.MachineService
{
    /// <summary>A machine running the machine service, as a discovery lists it.</summary>
    public class VMS
    {
        /// <summary>The ID the machine service gives this system; without the service there is none.</summary>
        public static string LocalSystemId
        {
            get { throw new InvalidOperationException("The machine service is not available"); }
        }

        public int ID { get; set; }
        public int GroupID { get; set; }
        public System.Net.IPAddress IPAddress { get; set; }
        public VMSState State { get; set; }
        public bool IsLocalSystemId { get; set; }
    }

    /// <summary>How far a machine's runtime is; later members are the less ready ones.</summary>
    public enum VMSState
    {
        Invalid,
        Stopped,
        Ready,
        Starting,
        Unstable,
    }

    /// <summary>
    /// Finds the machines that run the machine service, searching every
    /// <paramref name="interval"/> seconds. Without the service none answers: Items stays empty.
    /// </summary>
    public class VMSDiscovery : System.ComponentModel.INotifyPropertyChanged
    {
        public VMSDiscovery(double interval, int port, string address) { }

        public VMS[] Items { get; } = new VMS[0];

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public void Discover() { }
    }
}

namespace Zalrafen.Remoting4.MachineService.VMS2
{
    /// <summary>In-process client of the machine service.</summary>
    public class ClientIntern : IDisposable
    {
        public void Dispose() { }
    }
}

namespace Zalrafen.Kernel.IO
{
    /// <summary>A scheme manager over the machine service; without it no entry exists.</summary>
    public abstract class VMSSchemeManagerBase : SchemeManager
    {
        protected VMSSchemeManagerBase(bool isReadOnly) : base(isReadOnly) { }

        protected override bool ExistsCore(Uri uri) => false;
        protected override Stream GetReadStreamCore(Uri uri) { throw new FileNotFoundException("Not available without the machine service", uri.ToString()); }
        protected override Stream GetWriteStreamCore(Uri uri) { throw new IOException("Not available without the machine service: " + uri); }
        protected override string GetLocalFSPathCore(Uri uri, out long offset, out long length, KeepFilename keepFilename, bool isDirectory)
        {
            offset = 0; length = 0;
            return null;
        }
        protected override void WatchCore(Uri uri, IWatchNotify notify, object stateObject) { }
        protected override void UnwatchCore(Uri uri, IWatchNotify notify, object stateObject) { }
        protected override long GetSizeCore(Uri uri, bool queryExtern) => -1;
        protected override Uri[] GetEntriesCore(Uri pattern) => new Uri[0];
        public override void PurgeWatches() { }
    }

    /// <summary>The project (zalrafen: scheme) of a project held by the machine service.</summary>
    public class ZalrafenProjectSchemeManagerVMS : VMSSchemeManagerBase
    {
        public ZalrafenProjectSchemeManagerVMS(Guid projectId, bool isReadOnly, Zalrafen.Remoting4.MachineService.VMS2.ClientIntern client, bool cached) : base(isReadOnly)
        {
            ProjectID = projectId;
        }

        public Guid ProjectID { get; }
        public override string[] ManagedSchemes => new[] { ZalrafenProjectSchemeManager.ZALRAFEN_SCHEME };
    }

    /// <summary>The assets (vmsasset: scheme) the machine service holds.</summary>
    public class VMSAssetSchemeManager : VMSSchemeManagerBase
    {
        public VMSAssetSchemeManager(bool isReadOnly, Zalrafen.Remoting4.MachineService.VMS2.ClientIntern client, bool cached, bool preload) : base(isReadOnly) { }

        public override string[] ManagedSchemes => new[] { "vmsasset" };
    }
}
