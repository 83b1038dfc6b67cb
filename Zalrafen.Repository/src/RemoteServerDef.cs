/*
 * Declares the remote contracts: a server that creates and opens named repositories, and a
 * repository that issues lock tokens and takes one for raw load and save, item create and delete,
 * and data streams.
 */
using System;
using System.IO;

namespace Zalrafen.Repository
{
  public interface IRemoteServer
  {
    void CreateRepository(string name, string docu, string password);
    IRemoteRepository OpenRepository(string name);
  }


  public interface IRemoteRepository
  {
    IRemoteLock Lock(string client);
    void Unlock(IRemoteLock remoteLock);

    int Generation
    {
      get;
    }

    byte[] GetRawRepository(IRemoteLock remoteLock);
    void SetRawRepository(byte[] raw, int generation, IRemoteLock remoteLock);    

    void CreateItem(Guid itemID, IRemoteLock remoteLock);
    void DeleteItem(Guid itemID, IRemoteLock remoteLock);

    Stream GetDataReader(Guid itemID, IRemoteLock remoteLock);
    Stream GetDataWriter(Guid itemID, IRemoteLock remoteLock);
  } 
}
