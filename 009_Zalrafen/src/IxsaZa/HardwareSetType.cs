namespace IxsaZa
{
    /// <summary>
    /// The hardware lists of a profile; VProfile's indexers pick a HardwareSet by it, and a
    /// property's profile attribute names the list its value indexes.
    /// </summary>
    public enum HardwareSetType
    {
        VideoIn,
        TransportV,
        AudioIn,
        AudioOut,
        MidiIn,
        MidiOut,
        Gamepad,
        SerialIO,
        Tracking
    }
}
