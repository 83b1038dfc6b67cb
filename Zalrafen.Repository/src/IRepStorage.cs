/*
 * Declares the storage contract a Repository relies on: locking, loading and saving the whole
 * repository, per-item create, change and delete, generation queries and item data streams.
 */
using System.IO;

namespace Zalrafen.Repository
{
  public interface IRepStorage
  {
    void SetRepository(Repository repository);

    bool IsLocked { get;}

    void Lock();
    void Unlock();
    Repository Reload();
    void SaveRepository();

    bool CreateItem(RepItem ri);
    bool ChangeItem(RepItem ri);
    bool DeleteItem(RepItem ri);

    int GetGeneration();

    Stream GetDataReader(RepItem ri);
    Stream GetDataWriter(RepItem ri);

    bool CanRecover { get; }
    void RecoverLostItems();
  }
}
