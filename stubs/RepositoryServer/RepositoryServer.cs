// Stand-in for the repository server behind RemoteRepFileStorage (tcp://HOST:PORT/Repositories?name=NAME), which
// the first commit doesn't hold: a program that publishes IRemoteServer over .NET remoting (TCP) on a port of this
// machine and keeps each repository in a folder of its own under the folder it is given: the catalogue as
// Repository.vzr (its generation, then the catalogue's bytes, as the file repository writes it) and each item's
// data as Data/ID.vrd. A repository is locked by one client at a time; a second lock is refused until the first is
// given back, and every change needs the lock.
//   mono Zalrafen.RepositoryServer.exe FOLDER PORT
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Zalrafen.Repository;

namespace Zalrafen.RepositoryServer
{
    public static class Program
    {
        /// <summary>The object Uri that the server is published under.</summary>
        public const string ObjectUri = "Repositories";

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Zalrafen.RepositoryServer FOLDER PORT");
                return 1;
            }
            var provider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            ChannelServices.RegisterChannel(new TcpChannel(new Hashtable { { "port", int.Parse(args[1]) }, { "name", "repositories" } }, null, provider), false);
            RemotingServices.Marshal(new RemoteServer(Path.GetFullPath(args[0])), ObjectUri, typeof(IRemoteServer));
            Console.WriteLine("Repositories of {0} at tcp://localhost:{1}/{2}?name=NAME", Path.GetFullPath(args[0]), args[1], ObjectUri);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>The repositories in one folder, each in its subfolder.</summary>
    public class RemoteServer : MarshalByRefObject, IRemoteServer
    {
        readonly string folder;
        readonly Dictionary<string, RemoteRepository> open = new Dictionary<string, RemoteRepository>(StringComparer.OrdinalIgnoreCase);

        public RemoteServer(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        public override object InitializeLifetimeService() { return null; }

        /// <summary>The new repository's catalogue is made by the repository library, as a client of its own.</summary>
        public void CreateRepository(string name, string docu, string password)
        {
            if (File.Exists(Path.Combine(folder, name ?? "", RemoteRepository.CatalogueName)))
                throw new InvalidOperationException("Repository " + name + " already exists");
            new Repository.Repository(new RemoteRepFileStorage(OpenRepository(name), false), name, docu, password);
        }

        public IRemoteRepository OpenRepository(string name)
        {
            if (name == null || name.Trim() == "" || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Bad repository name: " + name);
            lock (open)
            {
                RemoteRepository r;
                if (!open.TryGetValue(name, out r)) open[name] = r = new RemoteRepository(Path.Combine(folder, name));
                return r;
            }
        }
    }

    /// <summary>The lock a client holds; it hands it back with every change.</summary>
    public class RemoteLock : MarshalByRefObject, IRemoteLock
    {
        public readonly string Client;

        public RemoteLock(string client) { Client = client; }

        public override object InitializeLifetimeService() { return null; }
    }

    public class RemoteRepository : MarshalByRefObject, IRemoteRepository
    {
        public const string CatalogueName = "Repository.vzr";
        readonly string folder;
        RemoteLock held;

        public RemoteRepository(string folder) { this.folder = folder; }

        public override object InitializeLifetimeService() { return null; }

        string Catalogue { get { return Path.Combine(folder, CatalogueName); } }

        string DataFile(Guid itemID) { return Path.Combine(folder, "Data", itemID.ToString("N") + ".vrd"); }

        public IRemoteLock Lock(string client)
        {
            lock (this)
            {
                if (held != null) throw new InvalidOperationException("Repository is locked by " + held.Client);
                return held = new RemoteLock(client);
            }
        }

        public void Unlock(IRemoteLock remoteLock)
        {
            lock (this)
            {
                if (held != null && held == remoteLock) held = null;
            }
        }

        void Check(IRemoteLock remoteLock)
        {
            lock (this)
            {
                if (remoteLock == null || held != remoteLock) throw new InvalidOperationException("Repository is not locked by this client");
            }
        }

        /// <summary>0 before the catalogue is first written.</summary>
        public int Generation
        {
            get
            {
                if (!File.Exists(Catalogue)) return 0;
                using (var r = new BinaryReader(File.OpenRead(Catalogue))) return r.ReadInt32();
            }
        }

        public byte[] GetRawRepository(IRemoteLock remoteLock)
        {
            Check(remoteLock);
            if (!File.Exists(Catalogue)) throw new FileNotFoundException("No repository at " + folder);
            byte[] file = File.ReadAllBytes(Catalogue);
            byte[] raw = new byte[file.Length - 4];
            Array.Copy(file, 4, raw, 0, raw.Length);
            return raw;
        }

        public void SetRawRepository(byte[] raw, int generation, IRemoteLock remoteLock)
        {
            Check(remoteLock);
            Directory.CreateDirectory(Path.Combine(folder, "Data"));
            using (var w = new BinaryWriter(File.Create(Catalogue)))
            {
                w.Write(generation);
                w.Write(raw);
            }
        }

        /// <summary>An item's data file is made when its data is first written.</summary>
        public void CreateItem(Guid itemID, IRemoteLock remoteLock)
        {
            Check(remoteLock);
        }

        public void DeleteItem(Guid itemID, IRemoteLock remoteLock)
        {
            Check(remoteLock);
            File.Delete(DataFile(itemID));
        }

        public Stream GetDataReader(Guid itemID, IRemoteLock remoteLock)
        {
            Check(remoteLock);
            return File.OpenRead(DataFile(itemID));
        }

        public Stream GetDataWriter(Guid itemID, IRemoteLock remoteLock)
        {
            Check(remoteLock);
            return File.Create(DataFile(itemID));
        }
    }
}
