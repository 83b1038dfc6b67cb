/*
 * Defines the hardware set for MIDI input slots. It accepts only entry types derived from
 * MidiIn_Entry, fills empty slots with MidiIn_EntryOff, and builds a selection menu of numbered
 * direct-mapping choices plus Off.
 */
using System;
using System.Security;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
#region Set

  public class MidiIn_Set : HardwareSet, Zalrafen.Kernel.IMidiIn_Set
  {
    public override string Name { get { return "MIDI Input"; } }

    public MidiIn_Set()
    {
    }

    protected MidiIn_Set(MidiIn_Set midi, bool clone)
      : base(midi, clone)
    {
    }

    protected override bool CheckType(Type hwSetType)
    {
      return (hwSetType.IsSubclassOf(typeof(MidiIn_Entry)));
    }

    public int GetDeviceID(int index)
    {
      // Relies on the stored entry deriving from MidiIn_Entry, as CheckType requires; any other
      // entry type makes this cast throw InvalidCastException.
      MidiIn_Entry entry = (MidiIn_Entry)this[index];
      return entry.GetDeviceID();
    }

    public override HardwareEntry CreateDefaultEntry(int forIndex)
    {
      return new MidiIn_EntryOff();
    }

    public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
    {
      if (createSubMenuHandler == null) { return; }

      object child;

      //////////////////////////////////////////////////////////////////////////
      child = createSubMenuHandler(parent, "By System Enumeration", null);
      // Offers five direct-mapping choices numbered 1 to 5; unlike the output menu, no choice 0 is
      // listed.
      for (int i = 0; i < 5; i++)
      {
        createSubMenuHandler(child, MidiIn_EntryDirectMapping.ToString(i + 1), new HardwareSetCtrData(typeof(MidiIn_EntryDirectMapping), i + 1));
      }

      //////////////////////////////////////////////////////////////////////////
      child = createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(MidiIn_EntryOff), null));
    }
  }

#endregion // Set
}
