using System;
using System.IO;
using System.Collections;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
	/// <summary>
	/// Used to create the default entry and the menu
  /// of the hardware set.
	/// </summary>
	public class HardwareSetCtrData
	{
    /// <summary>
    /// The entry type and constructor arguments used to create an entry when a menu item is picked.
    /// Args is null for types with no arguments.
    /// </summary>
    public Type Type;
    public object [] Args;

    public HardwareSetCtrData (Type Type, object [] Args)
    {
      this.Type = Type;
      this.Args = Args;
    }
	}

	/// <summary>
	/// A set of entries for one hardware type/class.
	/// </summary>
	public abstract class HardwareSet : VProfileItem, ICollection, IProfile_HardwareSet
  {
    #region Properties

    /// <summary>
    /// Name of the hardware set
    /// </summary>
    public abstract string   Name {get;}
    #endregion

    #region Methods

    /// <summary>
    /// Weather or not the type is a possible entry for this
    /// hardware set.
    /// </summary>
    /// <param name="hwSetType"></param>
    /// <returns></returns>
    protected abstract bool CheckType (Type hwSetType);

    #endregion

    #region Virtuals

    /// <summary>
    /// Create a new entry, used when the set is being created,
    /// to fill the first few entries.
    /// </summary>
    /// <returns></returns>
    public abstract HardwareEntry CreateDefaultEntry (int forIndex);


    /// <summary>
    /// Creates the 3rd Level context menu for the hardware set.
    /// </summary>
    public abstract void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler);

    #endregion

    #region [] Access Properties

    /// <summary>
    /// Access Property to easy access the entries.
    /// </summary>
    Object IProfile_HardwareSet.this [int index] {get { return this [index];}}

    /// <summary>
    /// Access Property to easy access the entries.
    /// </summary>
    public HardwareEntry     this [int index] 
    {
      get
      {
        // Out-of-range indices return null instead of throwing; RemoveAt, by contrast, throws.
        if (index < 0 || index >= entries.Count)
          return null;

        return (HardwareEntry) entries [index];
      }
    }

    #endregion

    #region Instanciation / Private ModCtr / Serialisation

    ArrayList entries = new ArrayList ();

    /// <summary>
    /// Protected for Serial..
    /// </summary>
    protected HardwareSet ()
    {}

    /// <summary>
    /// Private Constructor used only by Copy ()
    /// </summary>
    /// <param name="hardwareSet">the set to copy</param>
    /// <param name="clone">clone? or copy?</param>
    protected HardwareSet (HardwareSet hardwareSet, bool clone) : base (hardwareSet, clone)
    {
      // Entries are cloned one by one through Add, so type and duplicate checks apply to the copy
      // too.
      foreach (HardwareEntry p in hardwareSet)
        this.Add (p.Clone ());
    }

    /// <summary>
    /// Serialisation
    /// </summary>
    /// <param name="serializer">Serializer to use</param>
    /// <param name="context"></param>
    protected override void Serialize (ISerializer serializer, StreamingContext context)
    {
      base.Serialize (serializer, context);
      serializer.WriteVersion ((byte) 1); 
      serializer.Write ((HardwareEntry []) entries.ToArray (typeof (HardwareEntry)));
    }

    HardwareEntry [] _entries;

    /// <summary>
    /// Deserialisation
    /// </summary>
    protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize (deserializer, context);
      deserializer.ReadVersion ((byte) 1);
      // Held in _entries until OnDeserialization, which rebuilds the list once the object graph is
      // complete.
      this._entries = (HardwareEntry []) deserializer.ReadObject ();
    }

    /// <summary>
    /// OnDeserialisation
    /// </summary>
    protected override void OnDeserialization (object sender)
    {
      base.OnDeserialization (sender);

      this.entries = new ArrayList ();

      for (int i = 0; i < this._entries.Length; ++i)
        this.entries.Add (this._entries [i]);

      this._entries = null;
    }

    #endregion

    #region Add / IndexOf / Remove / RemoveAt
    /// <summary>
    /// Adds an HardwareEntry to the HardwareSet
    /// </summary>
    /// <param name="entry">the entry to add</param>
    public void Add (HardwareEntry entry)
    {
      if (entry == null)
        throw new ArgumentNullException ("HardwareEntry");

      // Each derived set accepts only its own entry subclasses. The AudioOut check uses
      // IsSubclassOf, so the base entry type itself is rejected.
      if (!CheckType (entry.GetType ()))
        throw new InvalidOperationException ("Invalid type of HardwareEntry");

      // Duplicate checks use ArrayList.Contains, which calls Equals, so it is reference identity
      // unless an entry overrides Equals.
      if (this.entries.Contains (entry))
        throw new InvalidOperationException ("duplicate HardwareEntry");
      
      // Add, Insert and RemoveAt do not call OnModified; only Move does.
      this.entries.Add (entry);
    }

    /// <summary>
    /// Inserts entry entry at Index index.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="entry"></param>
    public void Insert (int index, HardwareEntry entry)
    {
      if (entry == null)
        throw new ArgumentNullException ("HardwareEntry");

      if (!CheckType (entry.GetType ()))
        throw new InvalidOperationException ("Invalid type of HardwareEntry");

      if (this.entries.Contains (entry))
        throw new InvalidOperationException ("duplicate HardwareEntry");
      
      this.entries.Insert (index, entry);
    }

    /// <summary>
    /// Returns the Index at which entry entry was found, or -1 if not.
    /// </summary>
    /// <param name="entry"></param>
    /// <returns></returns>
    public int IndexOf (HardwareEntry entry)
    {
      return this.entries.IndexOf (entry);
    }

    /// <summary>
    /// Removes the entry entry.
    /// </summary>
    /// <param name="entry"></param>
    public void Remove (HardwareEntry entry)
    {
      int index = IndexOf (entry);
      if (index >= 0)
        RemoveAt (index);
    }

    /// <summary>
    /// Removes the entry at position / Index index.
    /// </summary>
    /// <param name="index"></param>
    public void RemoveAt (int index)
    {
      entries.RemoveAt (index);
    }

    /// <summary>
    /// Moves the entry entry to Index newIndex
    /// </summary>
    /// <param name="entry"></param>
    /// <param name="newIndex"></param>
    public void Move (HardwareEntry entry, int newIndex)
    {
      // Unlike the profile Move, the index is not adjusted after removal. newIndex equal to Count
      // can throw from Insert when moving an existing entry.
      if (newIndex < 0 || newIndex > Count)
        throw new IndexOutOfRangeException ();

      int index = IndexOf (entry);
      if (index < 0)
        return;

      if (newIndex != index)
      {
        this.entries.RemoveAt (index);
        this.entries.Insert (newIndex, entry);
        this.OnModified ();
      }
    }


    /// <summary>
    /// Moves the entry at position / Index index to 
    /// Index newIndex.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="newIndex"></param>
    public void Move (int index, int newIndex)
    {
      Move (this [index], newIndex);
    }
    #endregion

    #region Clone / Copy
    public HardwareSet Copy ()
    {
      return ((IProfileItem) this).Copy () as HardwareSet;
    }
    public HardwareSet Clone ()
    {
      return ((ICloneable) this).Clone () as HardwareSet;
    }
    #endregion

    #region ICollection


    /// <summary>
    /// Always returns false
    /// </summary>
    public bool IsSynchronized { get {return false;}}


    /// <summary>
    /// Returns the number of entries in the collection.
    /// </summary>
    public int Count { get {return this.entries.Count;}}


    /// <summary>
    /// Copies this collection to an array.
    /// </summary>
    /// <param name="array">source array</param>
    /// <param name="index">start index in array</param>
    public void CopyTo (Array array, int index) {this.entries.CopyTo (array, index);}


    public object SyncRoot { get {return this;}}

    #endregion

    #region IEnumerable

    /// <summary>
    /// Provides an enumerator
    /// </summary>
    /// <returns></returns>
    public IEnumerator GetEnumerator () {return entries.GetEnumerator();}


    #endregion

    #region Helper / Printer

    /// <summary>
    /// Prints the HardwareSet to the writer, indneted by the value of indent.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="indent"></param>
    public override void Print (TextWriter writer, int indent)
    {
      writer.WriteLine ("{0}{1}:", new String (' ', indent), this.Name);
      for (int i = 0; i < this.Count; ++i)
      {
        writer.Write ("{0}{1} = ", new String (' ', indent + 1), i);
        // The index prefix is written without a newline, and the entry prints at indent 0 to
        // finish the line.
        this [i].Print (writer, 0);
      }
    }

    /// <summary>
    /// Returns true, if it contains local hardware, that might not be available
    /// on remote PCs.
    /// </summary>
    public virtual bool IsLocalHardwareDependent 
    { 
      get {
        foreach (HardwareEntry p in this)
          if (p.IsLocalHardwareDependent)
            return true;

        return false;
      }
    }
    #endregion
  }
}
