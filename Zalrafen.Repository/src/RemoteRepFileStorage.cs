/*
 * Implements repository storage over a remote server object obtained with Activator.GetObject.
 * Open reads the repository name from the URL query, builds a proxy for the server part of the URL
 * and returns the repository loaded by a new instance. Whole-repository state travels as a byte
 * array serialized with VBinaryFormatter, while item data moves through buffered remote streams.
 * The token held in remoteLock gates saving, item creation and deletion and stream access, so Lock
 * must precede them and Unlock releases the token.
 */
using System;
using System.Collections;
using System.IO;

using System.Runtime;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Repository
{
  public class RemoteRepFileStorage : IRepStorage
  {
    IRemoteLock remoteLock;
    IRemoteRepository remote;    

    /// <summary>
    /// Only asks the server at the URL to create the repository; Open must follow to obtain a
    /// Repository instance.
    /// </summary>
    public static void Create(Uri url, string name, string docu, string password)
    {
      IRemoteServer service = (IRemoteServer) Activator.GetObject(typeof(IRemoteServer), url.ToString());
      service.CreateRepository(name, docu, password);
    }

    public static Repository Open(Uri url)
    {
      string s = url.Query;
      if(s == null || s == "")
      {
        throw new ArgumentException("Repository name missed");
      }

      // Substring(1) drops the leading '?'; segments containing more than one '=' are ignored.
      string[] query1 = s.Substring(1).Split(new char[] { '&' });
      Hashtable query = new Hashtable();

      foreach(string q1 in query1)
      {
        string[] q2 = q1.Split(new char[] { '=' });
        if(q2.Length == 1)
          query[q2[0].ToLower()] = null;
        else if(q2.Length == 2)
          query[q2[0].ToLower()] = Uri.UnescapeDataString(q2[1]);
      }


      string name = (string) query["name"];
      if(name == null)
      {
        throw new ArgumentException("Repository name missed");
      }

      string su = url.AbsoluteUri;
      // Cuts the query off the absolute URI to get the server endpoint passed to GetObject.
      su = su.Substring(0, su.IndexOf(url.Query));

      IRemoteServer service = (IRemoteServer) Activator.GetObject(typeof(IRemoteServer), su);
      return new RemoteRepFileStorage(service.OpenRepository(name), true).repository;
    }

    /// <summary>
    /// With open set, the repository is loaded under a temporary lock and linked back to this
    /// storage; otherwise it has to be supplied through SetRepository.
    /// </summary>
    public RemoteRepFileStorage(IRemoteRepository remote, bool open)
    {
      this.remote = remote;

      if(open)
      {
        Lock();
        try
        {
          repository = InternalLoad();
          repository.storage = this;
        }
        finally
        {
          Unlock();
        }
      }
    }

    Repository repository;

    public void SetRepository(Repository repository)
    {
      this.repository = repository;
    }

    public bool IsLocked
    {
      get
      {
        return remoteLock != null;
      }
    }

    /// <summary>
    /// Releases any held token first, so a repeated Lock replaces it instead of stacking; a null
    /// token from the server counts as failure and every error surfaces as RepositoryException.
    /// </summary>
    public void Lock()
    {
      try
      {
        Unlock();

        remoteLock = remote.Lock("CLIENT ID");
        if(remoteLock == null)
        {
          throw new Exception();
        }
      }
      catch(Exception e)
      {
        throw new RepositoryException("Unable to lock Repository: " + e.Message);
      }
    }

    public void Unlock()
    {
      try
      {
        if(remoteLock != null)
        {
          remote.Unlock(remoteLock);
        }

        // Cleared only after a successful remote Unlock; if that call throws, the token stays set
        // and IsLocked remains true.
        remoteLock = null;
      }

      catch(Exception e)
      {
        throw new RepositoryException("Unable to unlock Repository: " + e.Message);
      }
    }

    /// <summary>
    /// Replaces the held repository with a fresh copy from the server and returns it, locking only
    /// for the load and leaving storage unlocked even if it was locked before the call.
    /// </summary>
    public Repository Reload()
    {
      Lock();

      try
      {
        repository = InternalLoad();
        repository.storage = this;

        return repository;
      }
      finally
      {
        Unlock();
      }
    }

    public void SaveRepository()
    {
      InternalSave();
    }


    public bool CreateItem(RepItem ri)
    {
      if(!IsLocked)
      {
        throw new RepositoryException("Repository must be locked");
      }

      try
      {
        remote.CreateItem(ri.id, remoteLock);
        return true;
      }
      catch(Exception e)
      {
        throw new RepositoryException("unable to create Repository Item: " + e.Message);
      }
    }


    public bool ChangeItem(RepItem ri)
    {
      return true;
    }


    public bool DeleteItem(RepItem ri)
    {
      if(!IsLocked)
      {
        throw new RepositoryException("Repository must be locked");
      }

      try
      {
        remote.DeleteItem(ri.id, remoteLock);
        return true;
      }
      catch(Exception e)
      {
        throw new RepositoryException("unable to delete Repository Item: " + e.Message);
      }
    }


    public int GetGeneration()
    {
      try
      {
        return remote.Generation;
      }
      catch(Exception e)
      {
        throw new RepositoryException("unable to acquire remote Repository Status: " + e.Message);
      }
    }


    public Stream GetDataReader(RepItem ri)
    {
      if(!IsLocked)
      {
        throw new RepositoryException("Repository must be locked");
      }

      try
      {
        // Wraps the remote stream so small reads are batched into 8192-byte transfers; the
        // returned stream is not closed here, so the caller owns it.
        return new BufferedStream(remote.GetDataReader(ri.id, remoteLock), 8192);
      }
      catch(Exception e)
      {
        throw new RepositoryException("unable to read remote Repository Data: " + e.Message);
      }
    }


    public Stream GetDataWriter(RepItem ri)
    {
      if(!IsLocked)
      {
        throw new RepositoryException("Repository must be locked");
      }

      try
      {
        return new BufferedStream(remote.GetDataWriter(ri.id, remoteLock), 8192);
      }
      catch(Exception e)
      {
        throw new RepositoryException("unable to write remote Repository Data: " + e.Message);
      }
    }


    private Repository InternalLoad()
    {
      try
      {
        // The current token is passed along, so loads from the constructor and Reload happen while
        // locked.
        byte[] raw = remote.GetRawRepository(remoteLock);

        if(raw == null)
        {
          throw new Exception("invalid no raw data");
        } 

        VBinaryFormatter vbf = new VBinaryFormatter();
        
        MemoryStream ms = new MemoryStream(raw, false);
        Repository r = vbf.Deserialize(ms) as Repository;

        if(r == null)
        {
          throw new Exception("invalid raw data");
        }

        return r;
      }

      catch(Exception e)
      {
        throw new RepositoryException("unable to load Repository: " + e.Message);
      }
    }


    private void InternalSave()
    {
      if(!IsLocked)
      {
        throw new RepositoryException("Repository must be locked");
      }

      try
      {
        VBinaryFormatter vbf = new VBinaryFormatter();
        
        MemoryStream ms = new MemoryStream();

        vbf.Serialize(ms, repository);

        // Sends the whole serialized repository with its generation number, which Repository
        // compares against GetGeneration to detect a newer copy.
        remote.SetRawRepository(ms.ToArray(), repository.generation, remoteLock);
      }

      catch(Exception e)
      {
        throw new RepositoryException("unable to store Repository: " + e.Message);
      }
    }

    public bool CanRecover
    {
      get
      {
        return false;
      }
    }

    public void RecoverLostItems()
    {
    }
  };
}
