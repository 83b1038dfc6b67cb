#region Using Directives

using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;


using Zalrafen.Kernel.IO;

#endregion

namespace IxsaZa
{
  /// <summary>
  /// A collection of VProfile objects.
  /// </summary>
  /// <example>
  /// Use the static <see cref="Load()" /> (<see cref="Save()" />)
  /// to load (save) the profiles.<br />
  /// <c>
  /// VProfileCollection profiles = VProfileCollection.Load ();<br />
  /// </c>
  /// To edit the profiles one would use <see cref="Edit" />
  /// </example>
  public sealed class VProfileCollection : VProfileItem, ICollection
  {
    /// <summary>
    /// Index 0 always holds the default profile: RemoveAt refuses index 0 and Move never moves the
    /// profile at index 0.
    /// </summary>
    ArrayList profiles = new ArrayList ();

    #region Constructor

    /// <summary>
    /// A new collection is never empty; it starts with a hooked clone of the default profile.
    /// </summary>
    public VProfileCollection() 
    {
      VProfile profile = (VProfile)VProfile.DEFAULT.Clone ();

      this.Hook (profile);
      this.profiles.Add (profile);
    }

    private VProfileCollection (VProfileCollection pfc, bool clone) : base (pfc, clone)
    {
      // Profiles are cloned with their IDs and hooked, so changes in the clone raise the clone's
      // Modified event.
      foreach (VProfile p in pfc.profiles)
      {
        VProfile aa = p.Clone ();
        profiles.Add (aa);
        Hook (aa);
      }
    }
    #endregion

    #region Serialization / Deserialization

    protected override void Serialize (ISerializer serializer, StreamingContext context)
    {
      base.Serialize (serializer, context);
      serializer.WriteVersion ((byte) 1);
      serializer.Write ((VProfile[]) profiles.ToArray (typeof (VProfile)));
    }

    VProfile [] _profiles;
    /// <summary>
    /// The array is held in _profiles until OnDeserialization, which rebuilds the list and hooks
    /// events once the object graph is complete.
    /// </summary>
    protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize (deserializer, context);
      deserializer.ReadVersion ((byte) 1);
      this._profiles = (VProfile []) deserializer.ReadObject ();
    }

    protected override void OnDeserialization (object sender)
    {
      base.OnDeserialization (sender);
      // Replaces the list built by the field initializer, so only the deserialized profiles
      // remain.
      this.profiles = new ArrayList ();

      for (int i = 0; i < this._profiles.Length; ++i)
      {
        this.profiles.Add (this._profiles [i]);
        this.Hook (this._profiles [i]);
      }

      this._profiles = null;
    }

    #endregion

    #region Add / Clear / IndexOf / Clone / Remove / RemoveAt / this[int]

    /// <summary>
    /// Adds a new VProfile with name "Profile" and returns it.
    /// </summary>
    /// <returns>new profile</returns>
    public VProfile Add ()
    {
      return this.Add ("Profile");
    }

    /// <summary>
    /// Adds a new VProfile profile with name name and returns it.
    /// </summary>
    /// <param name="name">the name of the new profile</param>
    /// <returns>new profile</returns>
    public VProfile Add (string name)
    {
      // Avoids a clash by appending a counter: with "Profile" and "Profile1" taken, the result is
      // "Profile2".
      VProfile profile = new VProfile (GetUniqueName (name));
      this.profiles.Add (profile);
      this.Hook (profile);
      this.OnModified ();
      return profile;
    }

    /// <summary>
    /// Adds a new VProfile by deep cloning template and giving it a new GUID, and returns it.
    /// </summary>
    /// <param name="template">Template of the new profile</param>
    /// <returns>new profile</returns>
    public VProfile Add (VProfile template)
    {
      // The copy gets a new ID and a "copy of" name. Unlike Add(string), this name is not made
      // unique.
      VProfile profile = template.Copy ();
      this.profiles.Add (profile);
      this.Hook (profile);
      this.OnModified ();
      return profile;
    }

    /// <summary>
    /// Removes all profiles but the default profile
    /// from this collection.
    /// </summary>
    public void Clear ()
    {
      // Walks backwards so indices stay valid while removing, and stops at 1 so the default stays.
      for (int i = Count - 1; i >= 1; --i)
        RemoveAt (i);
    }

    /// <summary>
    /// Find the profile in the collection
    /// </summary>
    /// <param name="profile">Profile to look for</param>
    /// <returns>index of profile</returns>
    public int IndexOf (VProfile profile)
    {
      return this.profiles.IndexOf (profile);
    }

    /// <summary>
    /// Returns a deep clone of this collection (including all profiles)
    /// </summary>
    /// <returns>the clone</returns>
    public VProfileCollection Clone ()
    {
      return new VProfileCollection (this, true);
    }

    /// <summary>
    /// Remove the specified profile
    /// </summary>
    /// <param name="profile">profile to remove</param>
    public void Remove(VProfile profile)
    {
      int index = IndexOf (profile);
      if (index >= 0)
        RemoveAt (index);
    }

    /// <summary>
    /// Removes the Profile at Position index.
    /// </summary>
    /// <param name="index">Position of the profile (0 ... Count - 1)</param>
    /// <remarks>Exception: cannot remove first (default) profile</remarks>
    public void RemoveAt(int index)
    {
      // Index 0, the default profile, and negative indices are ignored without an error. An index
      // at or past Count throws from the indexer.
      if (index > 0)
      {
        VProfile profile = this [index];
        profiles.RemoveAt (index);
        this.Unhook (profile);
        this.OnModified ();
      }
    }

    /// <summary>
    /// Replaces the oldP-Profile-Instance by newP
    /// in this collection. Note that oldP only replaced if 
    /// it is already in this collection.
    /// </summary>
    /// <param name="oldP">old profile object</param>
    /// <param name="newP">new profile object</param>
    public void Change(VProfile oldP, VProfile newP)
    {
      int i = IndexOf (oldP);
      if (newP != null && newP != oldP && i >= 0)
      {
        // Does not call OnModified; callers must mark the collection modified themselves if
        // needed.
        Unhook (oldP);
        profiles [i] = newP;
        Hook (newP);
      }
    }

    /// <summary>
    /// Move Profile p to newIndex. 
    /// </summary>
    /// <param name="profile">profile to move</param>
    /// <param name="newIndex">new position of profile</param>
    /// <remarks>The first (default) profile may not be moved.</remarks>
    public void Move (VProfile profile, int newIndex)
    {
      // newIndex may equal Count, meaning after the last item. It is adjusted below for the
      // removal.
      if (newIndex < 0 || newIndex > Count)
        throw new IndexOutOfRangeException ();

      int index = IndexOf (profile);
      // Index 0, the default, and profiles not in the collection are ignored.
      if (index < 1)
        return;
      // The default keeps index 0, so a target of 0 places the profile just after it.
      if (newIndex < 1)
        newIndex = 1;

      if (newIndex != index)
      {
        profiles.RemoveAt (index);
        // Once the profile is removed, later positions move down by one. Example: moving index 1
        // to 3 inserts at 2.
        profiles.Insert (newIndex > index ? newIndex - 1 : newIndex, profile);
        this.OnModified ();
      }
    }

    /// <summary>
    /// Move profile with Index index to Index newIndex.
    /// </summary>
    /// <param name="index">profile index to move</param>
    /// <param name="newIndex"></param>
    /// <remarks>The first profile may not be moved.</remarks>
    public void Move (int index, int newIndex)
    {
      // The indexer throws if index is out of range.
      Move (this [index], newIndex);
    }

    private string GetUniqueName (string template)
    {
      int c = 0;
      string name = template;
      // The name lookup compares exact strings, so names that differ only in case count as
      // different.
      while (this [name] != null)
        name = string.Format ("{0}{1}", template, ++c);

      return name;
    }

    /// <summary>
    /// Returns profile at index (0 ... Count -1)
    /// </summary>
    public VProfile this[int index]
    {
      get {return (VProfile) profiles [index];}
    }

    /// <summary>
    /// Returns the profile with the specified name or null if not found.
    /// </summary>
    public VProfile this[string name]
    {
      get
      {
        foreach (VProfile p in profiles)
          if (p.Name == name)
            return p;
        return null;
      }
    }

    /// <summary>
    /// Returns the profile with the specified id or null if not found.
    /// </summary>
    public VProfile this[Guid id]
    {
      get
      {
        foreach (VProfile p in profiles)
          if (p.ID == id)
            return p;
        return null;
      }
    }

    #endregion

    #region ICollection

    public bool IsSynchronized { get {return false;} }
    public int Count { get {return profiles.Count;} }
    public void CopyTo (Array array, int index) {profiles.CopyTo (array, index);}
    public object SyncRoot { get {return this;} }
    #endregion

    #region IEnumerable
    public IEnumerator GetEnumerator () {return profiles.GetEnumerator();}
    #endregion

    #region Private EventHandler
    private void Hook (VProfile profile)
    {
      // Every profile in the list must be hooked once, and unhooked when it is removed or
      // replaced, so edits reach this collection's Modified event.
      profile.NameChanging += new NameChangingHandler(profile_NameChanging);
      profile.Modified += new EventHandler(profile_Modified);
    }

    private void Unhook (VProfile profile)
    {
      profile.NameChanging -= new NameChangingHandler(profile_NameChanging);
      profile.Modified -= new EventHandler(profile_Modified);
    }

    private void profile_NameChanging(object sender, string newName)
    {
    }

    private void profile_Modified(object sender, EventArgs e)
    {
      this.OnModified ();
    }
    #endregion

    #region Print
    public override void Print (TextWriter writer, int indent)
    {
      writer.WriteLine ("{0}Profiles:", new string (' ', indent));
      foreach (VProfile p in this)
        p.Print (writer, indent + 1);
    }
    #endregion

    #region Save/Load
    /// <summary>
    /// Saves the collection to Profiles.bin in the startup path.
    /// </summary>
    public void Save ()
    {
      Save (this);
    }


    /// <summary>
    /// Saves the collection to a stream
    /// </summary>
    /// <param name="stream">to save to</param>
    public void Save (Stream stream)
    {
      Save (stream, this);
    }


    /// <summary>
    /// Saves the collection profiles to Profiles.Bin in the startup path.
    /// </summary>
    /// <param name="profiles">the collection to save</param>
    public static void Save (VProfileCollection profiles)
    {
      string path = Path.Combine (Application.StartupPath, "Profiles.bin");
      // File.Create truncates any existing file first, so a failed write leaves a partial file.
      // Load treats that file as missing.
      using (Stream stream = File.Create (path))
        Save (stream, profiles);
    }

    /// <summary>
    /// Saves the collection profiles to the stream.
    /// </summary>
    /// <param name="stream">the stream</param>
    /// <param name="profiles">the collection to save</param>
    public static void Save (Stream stream, VProfileCollection profiles)
    {
      VBinaryFormatter serializer = new VBinaryFormatter ();
      serializer.Serialize (stream, profiles);
    }


    /// <summary>
    /// Loads the collection from Profiles.Bin in the startup path.
    /// </summary>
    /// <returns>the collection</returns>
    public static VProfileCollection Load ()
    {
      // Any failure, such as a missing file, a corrupt stream or a version error, quietly returns
      // a fresh collection with only the default profile.
      try
      {
        string path = Path.Combine (Application.StartupPath, "Profiles.bin");
        using (Stream stream = File.OpenRead (path))
          return Load (stream);
      }
      catch 
      {
        return new VProfileCollection ();
      }
    }

    /// <summary>
    /// Loads the collection from a stream.
    /// </summary>
    /// <param name="stream">the stream</param>
    /// <returns>the collection</returns>
    public static VProfileCollection Load (Stream stream)
    {
      VBinaryFormatter deserializer = new VBinaryFormatter ();
      // Returns null if the stream holds a different root type.
      return deserializer.Deserialize (stream) as VProfileCollection;
    }
    #endregion

    #region Edit
    /// <summary>
    /// One form is reused for every Edit call.
    /// </summary>
    static ProfilesForm profilesForms = null;

    /// <summary>
    /// Shows the dialog to edit the profiles collection.
    /// </summary>
    /// <param name="parent">the parent window handle or object.</param>
    /// <param name="profiles">the collection</param>
    /// <returns>true, if the user clicked OK, false, if the user cancelled the dialog</returns>
    public static bool Edit (IWin32Window parent, ref VProfileCollection profiles)
    {
      // profiles is passed by ref, so the dialog can replace it; a null is first replaced with a
      // new collection.
      if (profiles == null)
        profiles = new VProfileCollection ();

      if (profilesForms == null)
        profilesForms = new ProfilesForm ();

      return profilesForms.ShowDialog (parent, ref profiles) == DialogResult.OK;
    }

    #endregion
  }
}
