/*
 * Defines the audio-output hardware set of a profile. It accepts only entries derived from
 * AudioOut_Entry and fills new slots with off entries. It builds the menu from which a user picks
 * an entry type, and answers device queries by ordinal. Each menu leaf carries a
 * HardwareSetCtrData naming the entry type and its constructor arguments. The query methods cast
 * the indexed entry and delegate to it.
 */
using System;

using Zalrafen.Kernel.IO;
using Zalrafen.Video;

namespace IxsaZa
{
	/// <summary>
	/// Implements the Audio Output Hardware Set.
	/// </summary>
	public class AudioOut_Set : HardwareSet, IProfile_AudioOutput
    {
    #region Properties

    public override string Name { get { return "Audio Output"; } }

    #endregion

    #region InitModel / Serialsiation / Deserialisation

    /// <summary>
    /// Default Constructor (don't use since s-l experts want to have them
    /// created and filled explicitly).
    /// </summary>
    public AudioOut_Set () {}

    protected AudioOut_Set  (AudioOut_Set audio, bool clone) : base (audio, clone)
    {
    }

    protected override bool CheckType  (Type hwSetType)
    { // should check, if it's from AudioOut_Entr
      // IsSubclassOf is strict, so an entry whose type is exactly AudioOut_Entry is rejected. Only
      // derived types pass the Add and Insert checks in the base set.
      return hwSetType.IsSubclassOf (typeof (AudioOut_Entry));
    }
    #endregion // Instanciation / Serialisation

    public int GetDeviceID (int index)
    {
      // The cast relies on the base set storing only types that passed CheckType.
      AudioOut_Entry entry = (AudioOut_Entry)this [index];
      return entry.GetDeviceID ();
    }

	   public override HardwareEntry CreateDefaultEntry (int forIndex)
	    {
		    // Every default slot becomes an off entry, whatever forIndex is.
		    return new AudioOut_EntryOff ();
	    }


    public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
    {
      if (createSubMenuHandler == null)
        return;

      object mnu = createSubMenuHandler (parent, "By System Enumeration", null);

      // Direct-mapping choices are fixed at ordinals 0 to 4, each passed as the single constructor
      // argument.
      for (int i = 0; i < 5; ++i)
			  createSubMenuHandler (mnu,
				  AudioOut_EntryDirectMapping.ToString (i), 
				  new HardwareSetCtrData (typeof (AudioOut_EntryDirectMapping), new Object [] {i}));

		  mnu = createSubMenuHandler (parent, "Local Hardware", null);
		  // Probes local hardware from index 0 upward and stops at the first index TestHardware
		  // rejects. The menu therefore lists only the unbroken run of detected devices.
		  for (int i = 0;; ++i)
		  {
			  string name, file;
			  Guid guid;
			  if (!AudioOut_EntryLocalHardware.TestHardware (i, out name, out file, out guid))
				  break;
			  createSubMenuHandler (mnu, 
				  name,
				  new HardwareSetCtrData (typeof (AudioOut_EntryLocalHardware), new object [] {name, file, guid}));
		  }

		  mnu = createSubMenuHandler (parent,
			  "Off",
			  new HardwareSetCtrData (typeof (AudioOut_EntryOff), null));
    }       
    #region IProfile_AudioOutput Members

    public AudioOutputDevice GetAudioOutputDevice(int ordinal)
    {
      if (ordinal < 0 || ordinal >= this.Count)
        return null;

      AudioOut_Entry entry = (AudioOut_Entry)this[ordinal];

      return entry.GetAudioOutputDevice();
    }

    public Guid GetAudioOutputDeviceDriver(int ordinal)
    {
      // Unlike GetAudioOutputDevice, which returns null, an out-of-range ordinal throws here.
      if (ordinal < 0 || ordinal >= this.Count)
      {
        throw new System.Exception("no device");
      }
      AudioOut_Entry entry = (AudioOut_Entry)this[ordinal];
      return entry.GetAudioOutputDeviceDriver ();
    }

    #endregion
  }
}
