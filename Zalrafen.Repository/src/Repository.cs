/*
 * Keeps an in-memory tree of repository items and routes modifications through a nested update
 * scope backed by an IRepStorage lock. The outermost BeginUpdate locks storage; additions,
 * deletions and changes are queued in three lists, and the outermost EndUpdate replays them to
 * storage, raises the generation, saves the whole repository and unlocks. Public edit methods
 * first compare the local generation with the storage's; if storage is newer they reload, mark
 * this instance dead and perform the edit on the matching item of the new repository, which
 * Reloaded subscribers receive.
 */
using System;
using System.Collections;

using System.Drawing;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

using Zalrafen.Kernel.IO;
using System.IO;

namespace Zalrafen.Repository
{
  public sealed class RepositoryException : Exception
  {
    public RepositoryException(string message) : base(message)
    {
    }
  }


  public enum RepItemType
  {
    None = 0,
    Folder,
    Data,
    Root
  }

  public enum RepToolboxCategory : short
  {
    NotAvailable = -1,
    None = 0,
    Animation,
    World,
    Logic,
    Slides,
    Color,
    Geometry,
    IO,
    Light,
    RenderOptions,
    Texture,
    Data,
    Shader,
    Text,
    Sound,
    User_0 = 100,
    User_1,
    User_2,
    User_3,
    User_4,
    User_5,
    User_6,
    User_7,
    User_8,
    User_9
  }


  public sealed class Repository : IVSerializable, IDeserializationCallback
  {
    // persistent
    internal int generation;
    string name;
    string docu;
    RepItem root;
    /// <summary>
    /// Persisted list of all items; allItemsHash is an id index over it, rebuilt after
    /// deserialization and kept in step by Update.
    /// </summary>
    RepItemCollection allItems = null;

    //nonpersistent;
    Hashtable allItemsHash = null;
    /// <summary>
    /// Set by UpdateInfo so the next flush saves even when no item changed.
    /// </summary>
    bool infoChanged;


    private string password;
    public string Password
    {
      get { return password; }
    }
  
    internal IRepStorage storage = null;

    /// <summary>
    /// Nesting depth of update scopes: the step from 0 to 1 locks storage, and the return to 0
    /// flushes and unlocks.
    /// </summary>
    int updating = 0;
    ArrayList addedList = null;
    ArrayList changedList = null;
    ArrayList deletedList = null;

    /// <summary>
    /// Set by Died once a newer repository has replaced this one; EndUpdate then skips flushing so
    /// this copy is not saved.
    /// </summary>
    bool died = false;

    public event ReloadedHandler Reloaded;

    public RepItem[] GetAllSceneItems()
    {
      ArrayList ris = new ArrayList();

      foreach(RepItem ri in allItems)
      {
        if(ri.itemType == RepItemType.Data)
          if(ri.tagFormat == "SceneInfo")
            ris.Add(ri);
      }

      return (RepItem[]) ris.ToArray(typeof(RepItem));
    }

    /// <summary>
    /// Uses the Hashtable keys as a set, so each keyword appears once and the order is unspecified.
    /// </summary>
    public string[] GetAllUsedKeywords()
    {
      Hashtable keyWords = new Hashtable();

      foreach(RepItem ri in allItems)
      {
        string[] kws = ri.keyWords;
        if(kws != null)
        {
          for(int i = 0; i < kws.Length; i++)
          {
            keyWords[kws[i]] = null;
          }
        }
      }

      string[] res = new string[keyWords.Count];
      keyWords.Keys.CopyTo(res, 0);
      return res;
    }


    /// <summary>
    /// Returns only Data items whose category is neither NotAvailable nor None.
    /// </summary>
    public RepItem[] CollectAllToolboxItems()
    {
      ArrayList ris = new ArrayList();

      foreach(RepItem ri in allItems)
      {
        if(ri.itemType == RepItemType.Data)
          if(ri.category != RepToolboxCategory.NotAvailable)
            if(ri.category != RepToolboxCategory.None)
              ris.Add(ri);
      }

      return (RepItem[]) ris.ToArray(typeof(RepItem));
    }

    public int Generation
    {
      get
      {
        return generation;
      }
    }

    public RepItem Root
    {
      get
      {
        return root;
      }
    }

    public string Name
    {
      get
      {
        return name;
      }
    }

    public string Docu
    {
      get
      {
        return docu;
      }
    }

    public RepItem this[Guid id]
    {
      get
      {
        // Yields null for an unknown id rather than throwing.
        return allItemsHash[id] as RepItem;
      }
    }

    public Repository(IRepStorage storage, string name, string docu, string password)
    {
      if(storage == null)
      {
        throw new RepositoryException("No storage specified");
      }
      this.storage = storage;
      this.storage.SetRepository(this);

      // The name is trimmed before the check, so "  " is rejected; a blank docu and an empty
      // password are stored as null.
      if(name == null || (name = name.Trim()) == "")
      {
        throw new RepositoryException("Invalid Repository Name");
      }

      if(docu != null && (docu = docu.Trim()) == "")
      {
        docu = null;
      }

      if(password == "")
      {
        password = null;
      }

      this.password = password;
      this.name = name;
      this.docu = docu;
      allItems = new RepItemCollection();
      allItemsHash = new Hashtable();

      // The root folder is queued inside an update scope, so EndUpdate creates it in storage and
      // saves, raising generation from 0 to 1.
      BeginUpdate();

      try
      {
        root = new RepItem(this, null, RepItemType.Folder, "Data", null, null, null, null, 0, RepToolboxCategory.NotAvailable, null, null, null);
        this.ItemAdded(root);
      }

      finally
      {
        EndUpdate();
      }
    }



    /// <summary>
    /// The name is checked without trimming; infoChanged makes the closing EndUpdate save even
    /// though no item changed.
    /// </summary>
    public void UpdateInfo(string name, string docu, string pw)
    {

      if(name == null || name == "")
      {
        throw new ArgumentException("Bad Repository Name");
      }

      if(pw == "")
      {
        pw = null;
      }
    
      BeginUpdate();
      try
      {
        this.name = name;
        this.docu = docu;
        this.password = pw;
        infoChanged = true;
      }

      finally
      {
        EndUpdate();
      }
    }

    /// <summary>
    /// Field order must match Deserialize; the trailing password is read back only for version 2 or
    /// later, so older data loads with no password.
    /// </summary>
    public void Serialize(ISerializer serializer, StreamingContext context)
    {
      serializer.WriteVersion(2);
      serializer.Write(generation);
      serializer.Write(name);
      serializer.Write(docu);
      serializer.Write(root);
      serializer.Write(allItems);
      serializer.Write(password);
    }

    public void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      byte version = deserializer.ReadVersion(2);
      generation = deserializer.ReadInt32();
      name = deserializer.ReadString();
      docu = deserializer.ReadString();
      root = (RepItem) deserializer.ReadObject();
      allItems = (RepItemCollection) deserializer.ReadObject();

      if(version >= 2)
        password = deserializer.ReadString();
      else
        password = null;
    }

    /// <summary>
    /// Rebuilds the id index, which is not persisted; Hashtable.Add throws if two items share an
    /// id.
    /// </summary>
    public void OnDeserialization(object sender)
    {
      allItemsHash = new Hashtable();

      foreach(RepItem ri in allItems)
      {
        allItemsHash.Add(ri.id, ri);
      }
    }

    /// <summary>
    /// If storage is already locked, the generation check is skipped and the item comes back
    /// unchanged with updateBegan false. Otherwise an update is opened and, when storage reports a
    /// newer generation, the repository is reloaded, this instance is marked dead, and the item
    /// with the same id in the new repository is returned, or null if it is absent there or repItem
    /// was null. When updateBegan is true, the caller must call EndUpdate.
    /// </summary>
    public RepItem BeginUpdate(RepItem repItem, out bool updateBegan)
    {
      updateBegan = false;

      if(storage.IsLocked)
      {
        return repItem;
      }


      BeginUpdate();
      updateBegan = true;
 
      int newGeneration = storage.GetGeneration();

      if(newGeneration > generation)
      {
        Guid id = (repItem == null) ? Guid.Empty : repItem.id;
        Repository newRepository = Reload();

        Died();

        if(repItem == null)
        {
          return null;
        }

        return newRepository[id];
      }

      return repItem;
    }

    /// <summary>
    /// Returns the reloaded repository when storage holds a newer generation, otherwise null; any
    /// exception, including a failed generation query, also yields null.
    /// </summary>
    public Repository Refresh()
    {
      try
      {
        int newGeneration = storage.GetGeneration();

        if(newGeneration > generation)
        {
          Repository result = Reload();
          Died();
          return result;
        }
      }

      catch(Exception)
      {
      }

      return null;
    }

    /// <summary>
    /// Raises Reloaded with the old and new instances before the caller marks this one dead.
    /// </summary>
    private Repository Reload()
    {
      Repository newRepository;
      newRepository = storage.Reload();

      if(Reloaded != null)
      {
        Reloaded(this, newRepository);
      }

      return newRepository;
    } 

    
    public void BeginUpdate()
    {
      if(updating == 0)
      {
        storage.Lock();
      }
      updating++;
    }


    /// <summary>
    /// An unmatched call still clamps the count to 0 and flushes; Unlock sits in finally, so
    /// storage is released even when Update throws.
    /// </summary>
    public void EndUpdate()
    {
      if(--updating <= 0)
      {
        updating = 0;

        try
        {
          if(!died)
          {
            Update();
          }
        }
        finally
        {
          storage.Unlock();
        }
      }
    }

    /// <summary>
    /// Acts once: it drops any held lock at once, and later EndUpdate calls still unlock but no
    /// longer flush.
    /// </summary>
    public void Died()
    {
      if(!died)
      {
        if(storage.IsLocked)
        {
          storage.Unlock();
        }

        died = true;
      }
    }

    /// <summary>
    /// Queues are replayed in the order added, deleted, changed, each calling storage and, for adds
    /// and deletes, updating allItems and allItemsHash; any queued work or info change raises
    /// generation by one before saving.
    /// </summary>
    private void Update()
    {
      bool changed = infoChanged;
      infoChanged = false;

      if(addedList != null)
      {
        foreach(RepItem ri in addedList)
        {
          changed = true;
          storage.CreateItem(ri);
          allItems.Add(ri);
          allItemsHash.Add(ri.id, ri);
        }
        addedList.Clear();
      }

      if(deletedList != null)
      {
        foreach(RepItem ri in deletedList)
        {
          changed = true;
          storage.DeleteItem(ri);
          allItems.Remove(ri);
          allItemsHash.Remove(ri.id);
        }
        deletedList.Clear();
      }

      if(changedList != null && changedList.Count > 0)
      {
        foreach(RepItem ri in changedList)
        {
          changed = true;
          storage.ChangeItem(ri);
        }
        changedList.Clear();
      }

      if(changed)
      {
        generation++;

        // Saving is tried up to 20 times with 100 ms sleeps between attempts, about 1.9 s in
        // total; only RepositoryException is retried, and the last one is rethrown.
        int tries = 20;

        while(tries > 0)
        {
          try
          {
            storage.SaveRepository();
            break;
          }
          catch(RepositoryException)
          {
            if(--tries > 0)
            {
              System.Threading.Thread.Sleep(100);
            }
            else
            {
              throw;
            }
          }
        }
      }
    }

    internal void ItemAdded(RepItem repItem)
    {
      if(addedList == null)
      {
        addedList = new ArrayList();
      }

      addedList.Add(repItem);
    }

    /// <summary>
    /// Drops a still-pending add of the same item, yet the item is queued for deletion as well.
    /// </summary>
    internal void ItemDeleted(RepItem repItem)
    {
      if(deletedList == null)
      {
        deletedList = new ArrayList();
      }

      if(addedList != null && addedList.Contains(repItem))
      {
        addedList.Remove(repItem);
      }

      deletedList.Add(repItem);
    }

    /// <summary>
    /// Duplicates are not filtered, so an item changed twice gets two ChangeItem calls.
    /// </summary>
    internal void ItemChanged(RepItem repItem)
    {
      if(changedList == null)
      {
        changedList = new ArrayList();
      }
      changedList.Add(repItem);
    }

    /// <summary>
    /// Returns null for a null or non-Data item; otherwise the item may be swapped for its copy in
    /// a reloaded repository, and the stream is requested inside that repository's own update
    /// scope.
    /// </summary>
    public Stream GetDataReader(RepItem item)
    {
      if(item == null || item.itemType != RepItemType.Data)
      {
        return null;
      }

      bool ub;
      item = BeginUpdate(item, out ub);
      try
      {
        if(item == null)
        {
          throw new RepositoryException("missing item");
        }

        item.repository.BeginUpdate();
        try
        {
          return storage.GetDataReader(item);
        }

        finally
        {
          item.repository.EndUpdate();
        }
      }

      finally
      {
        if(ub)
        {
          EndUpdate();
        }
      }
    }

    /// <summary>
    /// Mirrors GetDataReader, returning a write stream for the possibly reloaded item.
    /// </summary>
    public Stream GetDataWriter(RepItem item)
    {
      if(item == null || item.itemType != RepItemType.Data)
      {
        return null;
      }

      bool ub;
      item = BeginUpdate(item, out ub);
      try
      {
        if(item == null)
        {
          throw new RepositoryException("missing item");
        }

        item.repository.BeginUpdate();
        try
        {
          return storage.GetDataWriter(item);
        }

        finally
        {
          item.repository.EndUpdate();
        }
      }

      finally
      {
        if(ub)
        {
          EndUpdate();
        }
      }
    }

    /// <summary>
    /// Throws for a null parent; after a reload the child is created under the new repository's
    /// copy of parent, and pending work is flushed when the outermost scope closes.
    /// </summary>
    public RepItem AddItem(
      RepItemType itemType, 
      RepItem parent, 
      string name, 
      string hint, 
      string docu, 
      Image image, 
      Image snapshot, 
      int sort,
      RepToolboxCategory category, string[] keyWords,
      string tagFormat,
      object tag,
      byte[] data
      )
    {
      if(parent == null)
      {
        throw new ArgumentNullException("parent");
      }

      bool ub;
      RepItem parentCopy = BeginUpdate(parent, out ub);
      try
      {
        if(parentCopy == null)
        {
          throw new RepositoryException("missing parent");
        }

        parentCopy.repository.BeginUpdate();
        RepItem result = null;

        try
        {
          result = parentCopy.Ingest(itemType, name, hint, docu, image, snapshot, sort, category, keyWords, tagFormat, tag);
          result.SetData(data);
        
          return result;
        }

        finally
        {
          parentCopy.repository.EndUpdate();
        }
      }

      finally
      {
        if(ub)
        {
          EndUpdate();
        }
      }
    }

    /// <summary>
    /// Follows the same reload-aware pattern as AddItem, deleting the matching item of the current
    /// repository.
    /// </summary>
    public void DeleteItem(RepItem item)
    {
      if(item == null)
      {
        throw new ArgumentNullException("item");
      }

      bool ub;
      RepItem itemCopy = BeginUpdate(item, out ub);
      try
      {
        if(itemCopy == null)
        {
          throw new RepositoryException("missing item");
        }

        itemCopy.repository.BeginUpdate();
        try
        {
          itemCopy.Delete();
        }

        finally
        {
          itemCopy.repository.EndUpdate();
        }
      }

      finally
      {
        if(ub)
        {
          EndUpdate();
        }
      }
    }

    public void RecoverLostItems()
    {
      storage.RecoverLostItems();
    }

    public bool CanRecover
    {
      get
      {
        return storage.CanRecover;
      }
    }



    /// <summary>
    /// A folder gets no snapshot, sort 0, toolbox category NotAvailable and no keywords, tag
    /// format, tag or data.
    /// </summary>
    public RepItem AddFolder(
      RepItem parent, 
      string name, 
      string hint, 
      string docu, 
      Image image)
    {
      return AddItem(RepItemType.Folder, parent, name, hint, docu, image, 
                     null, 0, RepToolboxCategory.NotAvailable, null, null, null, null);
    }


    public void ChangeFolder(
      RepItem folder, 
      string name, 
      string hint, 
      string docu, 
      Image image, 
      Image snapshot, 
      int sort,
      RepToolboxCategory category, string[] keyWords)
    {
      if(folder == null)
      {
        throw new ArgumentNullException("folder");
      }

      bool ub;
      RepItem folderCopy = BeginUpdate(folder, out ub);
      try
      {
        if(folderCopy == null)
        {
          throw new RepositoryException("missing folder");
        }

        folderCopy.repository.BeginUpdate();
        try
        {
          folderCopy.Change(name, hint, docu, image, snapshot, sort, category, keyWords);
        }

        finally
        {
          folderCopy.repository.EndUpdate();
        }
      }

      finally
      {
        if(ub)
        {
          EndUpdate();
        }
      }
    }


    public void DeleteFolder(RepItem folder)
    {
      DeleteItem(folder);
    }
  }

  /// <summary>
  /// Receives the replaced repository as sender and its fresh replacement.
  /// </summary>
  public delegate void ReloadedHandler(Repository sender, Repository newRepository);

}
