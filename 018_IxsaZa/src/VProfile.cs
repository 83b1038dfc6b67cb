#region Using Directives

using Zalrafen.Kernel.Sys;

using System;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

#endregion

namespace IxsaZa
{
  /// <summary>
  /// Represents one hardware profile
  /// </summary>
  /// <remarks>
  /// This class holds all hardware profile information, such as
  /// <see cref="VIDEO_IN" />, <see cref="AUDIO_IN" />,
  /// <see cref="AUDIO_OUT" />, <see cref="MIDI_IN" />,
  /// <see cref="MIDI_OUT" />, <see cref="GAMEPAD" />,
  /// <see cref="SERIAL" />, and <see cref="TRACKING" /> with all
  /// the individual <see cref="HardwareEntry" />. One can be set active
  /// per Kernel Layer (typically a VPR FreeApp, but an app might even
  /// run multiple profiles at the same time).
  /// 
  /// Do not use the constructor outside the static initialization process.
  /// Instead use <see cref="Add()" /> on the collection.
  /// </remarks>
  public sealed class VProfile : VProfileItem, IProfile
  {
    /// <summary>
    /// Loaded once from Profiles.bin by the static constructor, after DEFAULT and
    /// ActiveProfile.DEFAULT are set, so a missing or unreadable file still yields a collection
    /// holding a clone of the default.
    /// </summary>
    static public VProfileCollection PROFILES;

    #region Special Profiles

    internal static VProfile DEFAULT;

    /// <summary>
    /// Runs before any static member is touched. DEFAULT must be assigned before
    /// VProfileCollection.Load, because a failed load builds a new collection that clones DEFAULT.
    /// </summary>
    static VProfile()
    {
      // Goes through the public constructor, so it briefly gets a random ID that is replaced with
      // Guid.Empty below.
      VProfile profile = new VProfile ("Default");

      profile.VIDEO_IN.Add (new VideoIn_EntryDirectMapping (0));
      profile.VIDEO_IN.Add (new VideoIn_EntryDirectMapping (1));
      profile.VIDEO_IN.Add (new VideoIn_EntryDirectMapping (2));
      profile.VIDEO_IN.Add (new VideoIn_EntryDirectMapping (3));
      profile.VIDEO_IN.Add (new VideoIn_EntryDirectMapping (4));
      profile.VIDEO_IN.Add (new VideoIn_EntryDirectMapping (5));
      profile.VIDEO_IN.Add (new VideoIn_EntryDirectMapping (6));
      profile.VIDEO_IN.Add (new VideoIn_EntryDirectMapping (7));

      profile.AUDIO_IN.Add (new AudioIn_EntryDirectMapping (0));
      profile.AUDIO_IN.Add (new AudioIn_EntryDirectMapping (1));
      profile.AUDIO_IN.Add (new AudioIn_EntryDirectMapping (2));
      profile.AUDIO_IN.Add (new AudioIn_EntryDirectMapping (3));

      profile.AUDIO_OUT.Add (new AudioOut_EntryDirectMapping (0));
      profile.AUDIO_OUT.Add (new AudioOut_EntryDirectMapping (1));
      profile.AUDIO_OUT.Add (new AudioOut_EntryDirectMapping (2));
      profile.AUDIO_OUT.Add (new AudioOut_EntryDirectMapping (3));

      // MIDI input mappings start at 1, while every other direct mapping here starts at 0.
      profile.MIDI_IN.Add (new MidiIn_EntryDirectMapping (1));
      profile.MIDI_IN.Add (new MidiIn_EntryDirectMapping (2));
      profile.MIDI_IN.Add (new MidiIn_EntryDirectMapping (3));
      profile.MIDI_IN.Add (new MidiIn_EntryDirectMapping (4));

      profile.MIDI_OUT.Add (new MidiOut_EntryDirectMapping (0));
      profile.MIDI_OUT.Add (new MidiOut_EntryDirectMapping (1));
      profile.MIDI_OUT.Add (new MidiOut_EntryDirectMapping (2));
      profile.MIDI_OUT.Add (new MidiOut_EntryDirectMapping (3));

      profile.GAMEPAD.Add (new Gamepad_EntryEnumerateConnected (0));
      profile.GAMEPAD.Add (new Gamepad_EntryEnumerateConnected (1));
      profile.GAMEPAD.Add (new Gamepad_EntryEnumerateConnected (2));
      profile.GAMEPAD.Add (new Gamepad_EntryEnumerateConnected (3));

      profile.SERIAL.Add (new Serial_EntryEnumerateAll (0));
      profile.SERIAL.Add (new Serial_EntryEnumerateAll (1));
      profile.SERIAL.Add (new Serial_EntryEnumerateAll (2));
      profile.SERIAL.Add (new Serial_EntryEnumerateAll (3));
      profile.SERIAL.Add (new Serial_EntryEnumerateAll (4));
      profile.SERIAL.Add (new Serial_EntryEnumerateAll (5));
      profile.SERIAL.Add (new Serial_EntryEnumerateAll (6));
      profile.SERIAL.Add (new Serial_EntryEnumerateAll (7));

      profile.TRACKING.Add (new Tracking_EntryOff ());
      profile.TRACKING.Add (new Tracking_EntryOff ());
      profile.TRACKING.Add (new Tracking_EntryOff ());
      profile.TRACKING.Add (new Tracking_EntryOff ());
      profile.TRACKING.Add (new Tracking_EntryOff ());
      profile.TRACKING.Add (new Tracking_EntryOff ());
      profile.TRACKING.Add (new Tracking_EntryOff ());
      profile.TRACKING.Add (new Tracking_EntryOff ());

      // Marks the profile as not editable, and Guid.Empty gives the default a fixed ID that every
      // clone of it keeps.
      profile.isDefault = true;
      profile.id = Guid.Empty;

      DEFAULT = profile;

      // Initialize the Kernel's Default Profile
      ActiveProfile.DEFAULT = profile.Clone();
      PROFILES = VProfileCollection.Load ();
    }

    #endregion

    #region Data

    Guid id;
    string name;
    bool isDefault;
    
    VideoIn_Set video_in;
    AudioIn_Set audio_in;
    AudioOut_Set audio_out;
    MidiIn_Set midi_in;
    MidiOut_Set midi_out;
    Gamepad_Set gamepad;
    Serial_Set serial;
    Tracking_Set tracking;

    #endregion

    #region Properties

    /// <summary>
    /// Video In Hardware Set
    /// </summary>
    public VideoIn_Set      VIDEO_IN { get { return this.video_in;} }

    /// <summary>
    /// Audio In Hardware Set
    /// </summary>
    public AudioIn_Set      AUDIO_IN { get { return this.audio_in;} }
    
    /// <summary>
    /// Audio Out Hardware Set
    /// </summary>
    public AudioOut_Set     AUDIO_OUT { get { return this.audio_out;} }

    /// <summary>
    /// Midi In Hardware Set
    /// </summary>
    public MidiIn_Set       MIDI_IN { get { return this.midi_in;} }

    /// <summary>
    /// Midi Out Hardware Set
    /// </summary>
    public MidiOut_Set      MIDI_OUT { get { return this.midi_out;} }

    /// <summary>
    /// Gamepad Hardware Set
    /// </summary>
    public Gamepad_Set      GAMEPAD { get { return this.gamepad;} }

    /// <summary>
    /// Serial Hardware Set
    /// </summary>
    public Serial_Set       SERIAL { get { return this.serial;} }

    /// <summary>
    /// Tracking hardware Set
    /// </summary>
    public Tracking_Set     TRACKING { get { return this.tracking;} }

    /// <summary>
    /// Returns all hardware sets of this profile.
    /// </summary>
    public HardwareSet[]        HardwareSets
    {
      get
      {
        // Order: video in, audio in, audio out, MIDI in, MIDI out, gamepad, serial, tracking. This
        // matches the serialization order and the order used by Print.
        HardwareSet[] retval = new HardwareSet [8];
        retval [0] = this.video_in;
        retval [1] = this.audio_in;
        retval [2] = this.audio_out;
        retval [3] = this.midi_in;
        retval [4] = this.midi_out;
        retval [5] = this.gamepad;
        retval [6] = this.serial;
        retval [7] = this.tracking;
        return retval;
      }
    }

    /// <summary>
    /// Returns a unique ID that represents this profile.
    /// </summary>
    public Guid ID {get {return this.id;}}

    /// <summary>
    /// Name of the profile (getter/setter)
    /// </summary>
    public string   Name
    {
      get {return name;}
      set
      {
        // Null and all-whitespace names both throw, so a profile never has an empty name once this
        // setter has run.
        if (value == null)
          throw new ArgumentNullException ("name");

        value = value.Trim ();
        if (value == "")
          throw new ArgumentNullException ("name");

        // Only a real change raises NameChanging and Modified. Handlers see the new value while
        // the old name is still stored.
        if (value != this.name)
        {
          if (this.NameChanging != null)
            this.NameChanging (this, value);

          this.name = value;
          this.OnModified ();
        }
      }
    }

    /// <summary>
    /// Occurs if a profile's name changes
    /// </summary>
    public event NameChangingHandler NameChanging;

    /// <summary>
    /// Provides the direct access to the hardware sets, if one does not want
    /// to access them directly.
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    IProfile_HardwareSet IProfile.this [HardwareSetType t]
    {
      get { return this [t]; }
    }

    /// <summary>
    /// Provides the direct access to the hardware sets, if one does not want
    /// to access them directly.
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    public HardwareSet this [HardwareSetType t]
    {
      get
      {
        switch (t)
        {
          case HardwareSetType.VideoIn:       return this.video_in;
          // MonitorAxis has no set in a profile, so it returns null just like an unknown type;
          // callers must check for null.
          case HardwareSetType.MonitorAxis:   return null;
          case HardwareSetType.AudioIn:       return this.audio_in;
          case HardwareSetType.AudioOut:      return this.audio_out;
          case HardwareSetType.MidiIn:        return this.midi_in;
          case HardwareSetType.MidiOut:       return this.midi_out;
          case HardwareSetType.PadIn:         return this.gamepad;
          case HardwareSetType.SerialIn:      return this.serial;
          case HardwareSetType.TrackingIn:    return this.tracking;
        }

        return null;
      }
    }

    /// <summary>
    /// Provides the direct access to the hardware entries of the hardware sets, if one does not want
    /// to access them directly.
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    public HardwareEntry this [HardwareSetType t, int index]
    {
      get
      {
        // Returns null for a type without a set, and for an index out of range, because the set
        // indexer also returns null instead of throwing.
        HardwareSet set = this [t];
        if (set == null)
          return null;

        return set [index];
      }
    }

    /// <summary>
    /// Returns true, if the profile is the default profile
    /// and can not be edited.
    /// </summary>
    public bool IsDefault
    { 
      get { return this.isDefault;}
    }

    #endregion

    #region Copy / Clone

    /// <summary>
    /// Returns a deep copy of this profile with a new ID.
    /// </summary>
    /// <returns>the copy</returns>
    public VProfile Copy ()
    {
      // Copy gives a new ID, a "copy of" name and clears the default flag. Clone keeps all three.
      return ((IProfileItem) this).Copy () as VProfile;
    }

    /// <summary>
    /// Returns a deep clone of this profile (ID cloned, too).
    /// </summary>
    /// <returns>the clone</returns>
    public VProfile Clone ()
    {
      return ((ICloneable) this).Clone () as VProfile;
    }

    #endregion

    #region Constructor and Private ModCtr

    /// <summary>
    /// Private Constructor used only by Copy ()
    /// </summary>
    /// <param name="profile">the profile to copy</param>
    /// <param name="clone">True, if it's a clone operation (GUID cloned, too)</param>
    private VProfile (VProfile profile, bool clone) : base (profile, clone)
    {
      // A clone keeps the ID, so two instances can share one ID; only a copy is told apart by ID.
      this.id = clone ? profile.id : Guid.NewGuid ();
      // Goes through the setter. Subscribers cannot exist yet on a new instance, so only
      // OnModified runs.
      this.Name = clone ? profile.name : string.Format ("copy of {0}", profile.name);
      // A copy of the default profile becomes an ordinary, editable profile.
      this.isDefault = clone ? profile.isDefault : false;

      // Every set is cloned, so edits to the copy never reach the source profile's entries.
      this.video_in = (VideoIn_Set) profile.video_in.Clone ();
      this.audio_in = (AudioIn_Set) profile.audio_in.Clone ();
      this.audio_out = (AudioOut_Set) profile.audio_out.Clone ();

      this.midi_in = (MidiIn_Set) profile.midi_in.Clone ();
      this.midi_out = (MidiOut_Set) profile.midi_out.Clone ();

      this.gamepad = (Gamepad_Set) profile.gamepad.Clone ();
      this.serial = (Serial_Set) profile.serial.Clone ();
      this.tracking = (Tracking_Set) profile.tracking.Clone ();
    }

    /// <summary>
    /// Initializes an empty profile.  This method is
    /// called if a new profile is explicitly being created.
    /// </summary>
    /// <remarks>
    /// Typically one should not use the Constructor to create a new
    /// profile but instead using <see cref="VProfileCollection.Add()" />
    /// </remarks>
    /// <param name="name">Name of the template</param>
    public VProfile(string name)
    {
      this.id = Guid.NewGuid ();
      // The setter throws on a null or blank name, so the constructor fails before any set is
      // created.
      this.Name = name;


      this.video_in = new VideoIn_Set ();
      this.audio_in = new AudioIn_Set ();
      this.audio_out = new AudioOut_Set ();
      this.midi_in = new MidiIn_Set ();
      this.midi_out = new MidiOut_Set ();
      this.gamepad = new Gamepad_Set ();
      this.serial = new Serial_Set ();
      this.tracking = new Tracking_Set ();        
    }

    #endregion

    #region Serialisation / Deserialisation

    /// <summary>
    /// Application specific (de)serialisation
    /// </summary>
    /// <param name="serializer">streamer to use</param>
    /// <param name="context">serialisation context</param>
    protected override void Serialize (ISerializer serializer, StreamingContext context)
    {
      base.Serialize (serializer, context);
      // Version 4 marks a stream that contains gamepad, serial and tracking sets. Deserialize
      // fills in defaults for older versions, so the field order here must not change.
      serializer.WriteVersion ((byte) 4);

      serializer.Write(id);
      serializer.Write(name);
      serializer.Write(isDefault);

      serializer.Write(video_in);
      serializer.Write(audio_in);
      serializer.Write(audio_out);
      serializer.Write(midi_in);
      serializer.Write(midi_out);
      serializer.Write(gamepad);
      serializer.Write(serial);
      serializer.Write(tracking);
    }

    /// <summary>
    /// Application specific (de)serialisation
    /// </summary>
    /// <param name="deserializer">streamer to use</param>
    /// <param name="context">serialisation context</param>
    protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize (deserializer, context);
      // name is assigned directly to its field, so a stored name is not trimmed or validated and
      // raises no events.
      short version = deserializer.ReadVersion ((byte) 4);

      this.id = deserializer.ReadGuid ();
      this.name = deserializer.ReadString ();
      this.isDefault = deserializer.ReadBoolean ();

      this.video_in = (VideoIn_Set) deserializer.ReadObject ();
      this.audio_in = (AudioIn_Set) deserializer.ReadObject ();
      this.audio_out = (AudioOut_Set) deserializer.ReadObject ();
      this.midi_in = (MidiIn_Set) deserializer.ReadObject ();
      this.midi_out = (MidiOut_Set) deserializer.ReadObject ();

      // Streams before version 2 have no gamepad set. Four enumerate-connected entries are
      // created, the same as the default profile.
      if (version < 2)
      {
        this.gamepad = new Gamepad_Set ();
        this.gamepad.Add (new Gamepad_EntryEnumerateConnected (0));
        this.gamepad.Add (new Gamepad_EntryEnumerateConnected (1));
        this.gamepad.Add (new Gamepad_EntryEnumerateConnected (2));
        this.gamepad.Add (new Gamepad_EntryEnumerateConnected (3));
      }
      else
        this.gamepad = (Gamepad_Set) deserializer.ReadObject ();

      // Streams before version 3 have no serial set. Eight enumerate-all entries are created, the
      // same as the default.
      if (version < 3)
      {
        this.serial = new Serial_Set ();
        this.serial.Add (new Serial_EntryEnumerateAll (0));
        this.serial.Add (new Serial_EntryEnumerateAll (1));
        this.serial.Add (new Serial_EntryEnumerateAll (2));
        this.serial.Add (new Serial_EntryEnumerateAll (3));
        this.serial.Add (new Serial_EntryEnumerateAll (4));
        this.serial.Add (new Serial_EntryEnumerateAll (5));
        this.serial.Add (new Serial_EntryEnumerateAll (6));
        this.serial.Add (new Serial_EntryEnumerateAll (7));
      }
      else
        this.serial = (Serial_Set) deserializer.ReadObject ();

      // Streams before version 4 have no tracking set. Eight off entries are created, the same as
      // the default.
      if (version < 4)
      {
        this.tracking = new Tracking_Set ();
        this.tracking.Add (new Tracking_EntryOff ());
        this.tracking.Add (new Tracking_EntryOff ());
        this.tracking.Add (new Tracking_EntryOff ());
        this.tracking.Add (new Tracking_EntryOff ());
        this.tracking.Add (new Tracking_EntryOff ());
        this.tracking.Add (new Tracking_EntryOff ());
        this.tracking.Add (new Tracking_EntryOff ());
        this.tracking.Add (new Tracking_EntryOff ());
      }
      else
        this.tracking = (Tracking_Set) deserializer.ReadObject ();
    }

    #endregion

    #region Helper

    /// <summary>
    /// English ordinal suffix. Examples: 1 gives "1st", 22 gives "22nd", 13 and 113 give "13th", 0
    /// and negative numbers return the plain number.
    /// </summary>
    public static string EnumerationString (int n)
    {
      if (n < 1)
        return n.ToString ();

      // 11 to 13 take "th" even though they end in 1, 2 or 3, so this check must come before the
      // switch.
      if (n % 100 >= 11 && n % 100 <= 13)
        return string.Format ("{0}th", n);

      switch (n % 10)
      {
        case 1:  return string.Format ("{0}st", n); 
        case 2:  return string.Format ("{0}nd", n); 
        case 3:  return string.Format ("{0}rd", n); 
        default: return string.Format ("{0}th", n); 
      }
    }
    #endregion

    #region Print / Cloning
    /// <summary>
    /// Prints the content of the profile to writer, indented by indent.
    /// </summary>
    /// <param name="writer">Stream to print to</param>
    /// <param name="indent">Starting indent</param>
    public override void Print (TextWriter writer, int indent)
    {
      writer.WriteLine ("{0}Profile {1} ({2}):", new string (' ', indent), name, id);

      this.video_in.Print (writer, indent + 1);
      this.audio_in.Print (writer, indent + 1);
      this.audio_out.Print (writer, indent + 1);
      this.midi_in.Print (writer, indent + 1);
      this.midi_out.Print (writer, indent + 1);
      this.gamepad.Print (writer, indent + 1);
      this.serial.Print (writer, indent + 1);
      this.tracking.Print (writer, indent + 1);
    }
                    
    /// <summary>
    /// Returns true, if it contains local hardware, that might not be available
    /// on remote PCs.
    /// </summary>
    public bool IsLocalHardwareDependent
    {
      // True if any entry in any set reports local hardware.
      get 
      {
        return
          this.video_in.IsLocalHardwareDependent || 
          this.audio_in.IsLocalHardwareDependent || 
          this.audio_out.IsLocalHardwareDependent || 
          this.midi_in.IsLocalHardwareDependent || 
          this.midi_out.IsLocalHardwareDependent || 
          this.gamepad.IsLocalHardwareDependent || 
          this.serial.IsLocalHardwareDependent ||
          this.tracking.IsLocalHardwareDependent;
      }
    }

    public override string ToString()
    {
      // Shown in lists with a marker so users can see the profile may not work on other PCs.
      if (this.IsLocalHardwareDependent)
        return string.Format ("{0} (HardwareDependent)", this.name);

      return this.name;
    }

    #endregion
  }
}
