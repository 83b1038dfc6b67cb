/*
 * Represents a named hardware profile made of eight hardware sets: video in, audio in and out,
 * MIDI in and out, gamepad, serial and tracking. The static constructor builds the built-in
 * default profile with fixed entry counts, publishes a clone of it to ActiveProfile.DEFAULT, and
 * only then loads PROFILES, because loading can fall back to a collection that clones DEFAULT. The
 * private copy constructor serves both Clone, which keeps the id, name and default flag, and Copy,
 * which makes a new id, a "copy of" name and a non-default profile. Serialization is at version 4,
 * and older data gets default gamepad, serial and tracking sets. Renaming trims the name, rejects
 * blank names and raises NameChanging before the change and Modified after it.
 */
using System;
using System.IO;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
    public sealed class VProfile : VProfileItem, IProfile
    {
        #region Static Template / Edit

        /// <summary>
        /// Filled by VProfileCollection.Load at the end of the static constructor.
        /// </summary>
        public static VProfileCollection PROFILES;

        /// <summary>
        /// Internal template that VProfileCollection's constructor clones to make the profile at
        /// index 0.
        /// </summary>
        internal static VProfile DEFAULT;

        static VProfile()
        {
            //
            // Default profile, this is not edittable!
            //
            VProfile vp = new VProfile("Default");
            // Each device category has its own try block, so a failure is logged without a popup
            // and the later categories are still filled; a category can end up with only part of
            // its entries.
            try
            {
                // Video input entries are numbered 0 to 7.
                vp.VIDEO_IN.Add(new VideoIn_EntryDirectMapping(0));
                vp.VIDEO_IN.Add(new VideoIn_EntryDirectMapping(1));
                vp.VIDEO_IN.Add(new VideoIn_EntryDirectMapping(2));
                vp.VIDEO_IN.Add(new VideoIn_EntryDirectMapping(3));
                vp.VIDEO_IN.Add(new VideoIn_EntryDirectMapping(4));
                vp.VIDEO_IN.Add(new VideoIn_EntryDirectMapping(5));
                vp.VIDEO_IN.Add(new VideoIn_EntryDirectMapping(6));
                vp.VIDEO_IN.Add(new VideoIn_EntryDirectMapping(7));
            }
            catch (Exception ex)
            {
                VLog.Error("HardwareProfile", "Error enumerating VideoIn devices", ex, VPopup.Never);
            }
            try
            {
                // Audio input and output entries are numbered 0 to 3.
                vp.AUDIO_IN.Add(new AudioIn_EntryDirectMapping(0));
                vp.AUDIO_IN.Add(new AudioIn_EntryDirectMapping(1));
                vp.AUDIO_IN.Add(new AudioIn_EntryDirectMapping(2));
                vp.AUDIO_IN.Add(new AudioIn_EntryDirectMapping(3));
            }
            catch (Exception ex)
            {
                VLog.Error("HardwareProfile", "Error enumerating AudioIn devices", ex, VPopup.Never);
            }
            try
            {
                vp.AUDIO_OUT.Add(new AudioOut_EntryDirectMapping(0));
                vp.AUDIO_OUT.Add(new AudioOut_EntryDirectMapping(1));
                vp.AUDIO_OUT.Add(new AudioOut_EntryDirectMapping(2));
                vp.AUDIO_OUT.Add(new AudioOut_EntryDirectMapping(3));
            }
            catch (Exception ex)
            {
                VLog.Error("HardwareProfile", "Error enumerating AudioOut devices", ex, VPopup.Never);
            }
            try
            {
                // MIDI input entries are numbered 1 to 4, while MIDI output entries below are
                // numbered 0 to 3.
                vp.MIDI_IN.Add(new MidiIn_EntryDirectMapping(1));
                vp.MIDI_IN.Add(new MidiIn_EntryDirectMapping(2));
                vp.MIDI_IN.Add(new MidiIn_EntryDirectMapping(3));
                vp.MIDI_IN.Add(new MidiIn_EntryDirectMapping(4));
            }
            catch (Exception ex)
            {
                VLog.Error("HardwareProfile", "Error enumerating MidiIn devices", ex, VPopup.Never);
            }
            try
            {
                vp.MIDI_OUT.Add(new MidiOut_EntryDirectMapping(0));
                vp.MIDI_OUT.Add(new MidiOut_EntryDirectMapping(1));
                vp.MIDI_OUT.Add(new MidiOut_EntryDirectMapping(2));
                vp.MIDI_OUT.Add(new MidiOut_EntryDirectMapping(3));
            }
            catch (Exception ex)
            {
                VLog.Error("HardwareProfile", "Error enumerating MidiOut devices", ex, VPopup.Never);
            }
            try
            {
                // Gamepad entries are numbered 0 to 3; Deserialize adds the same four when it
                // upgrades version 1 data.
                vp.GAMEPAD.Add(new Gamepad_EntryEnumerateConnected(0));
                vp.GAMEPAD.Add(new Gamepad_EntryEnumerateConnected(1));
                vp.GAMEPAD.Add(new Gamepad_EntryEnumerateConnected(2));
                vp.GAMEPAD.Add(new Gamepad_EntryEnumerateConnected(3));
            }
            catch (Exception ex)
            {
                VLog.Error("HardwareProfile", "Error enumerating Gamepad devices", ex, VPopup.Never);
            }

            try
            {
                // Serial entries are numbered 0 to 7, the same eight that Deserialize adds for
                // data older than version 3.
                vp.SERIAL.Add(new Serial_EntryEnumerateAll(0));
                vp.SERIAL.Add(new Serial_EntryEnumerateAll(1));
                vp.SERIAL.Add(new Serial_EntryEnumerateAll(2));
                vp.SERIAL.Add(new Serial_EntryEnumerateAll(3));
                vp.SERIAL.Add(new Serial_EntryEnumerateAll(4));
                vp.SERIAL.Add(new Serial_EntryEnumerateAll(5));
                vp.SERIAL.Add(new Serial_EntryEnumerateAll(6));
                vp.SERIAL.Add(new Serial_EntryEnumerateAll(7));
            }
            catch (Exception ex)
            {
                VLog.Error("HardwareProfile", "Error enumerating SerialIO devices", ex, VPopup.Never);
            }

            try
            {
                // Eight tracking slots, all set to off; Deserialize fills data older than version
                // 4 the same way.
                vp.TRACKING.Add(new Tracking_EntryOff());
                vp.TRACKING.Add(new Tracking_EntryOff());
                vp.TRACKING.Add(new Tracking_EntryOff());
                vp.TRACKING.Add(new Tracking_EntryOff());
                vp.TRACKING.Add(new Tracking_EntryOff());
                vp.TRACKING.Add(new Tracking_EntryOff());
                vp.TRACKING.Add(new Tracking_EntryOff());
                vp.TRACKING.Add(new Tracking_EntryOff());
            }
            catch (Exception ex)
            {
                VLog.Error("HardwareProfile", "Error enumerating Tracking devices", ex, VPopup.Never);
            }

            // These are set after construction because the field initializer gives every new
            // profile a random id and marks it as not default.
            vp.isDefault = true;
            vp.id = Guid.Empty;

            // DEFAULT must be assigned before the Load below, because Load's fallback, new
            // VProfileCollection(), clones VProfile.DEFAULT.
            DEFAULT = vp;
            // ActiveProfile gets its own clone, with the same id and name but separately cloned
            // sets.
            ActiveProfile.DEFAULT = vp.Clone();

            // Load ...
            PROFILES = VProfileCollection.Load();
        }

        #endregion

        #region Private Members

        /// <summary>
        /// A new random id for each new profile; the copy constructor keeps it for Clone and draws
        /// a new one for Copy.
        /// </summary>
        private Guid id = Guid.NewGuid();
        private string name;
        /// <summary>
        /// Copy clears this flag and Clone keeps it, and it is also serialized, so the default
        /// marker survives a save and load.
        /// </summary>
        private bool isDefault = false; // Protect the default profile

        private VideoIn_Set video_in;
        private AudioIn_Set audio_in;
        private AudioOut_Set audio_out;
        private MidiIn_Set midi_in;
        private MidiOut_Set midi_out;
        private Gamepad_Set gamepad;
        private Serial_Set serial;
        private Tracking_Set tracking;

        #endregion

        #region Properties

        /// <summary>
        /// VideoIn Set
        /// </summary>
        public VideoIn_Set VIDEO_IN { get { return video_in; } }

        /// <summary>
        /// AudioIn Set
        /// </summary>
        public AudioIn_Set AUDIO_IN { get { return audio_in; } }

        /// <summary>
        /// AudioOut Set
        /// </summary>
        public AudioOut_Set AUDIO_OUT { get { return audio_out; } }

        /// <summary>
        /// MidiIn Set
        /// </summary>
        public MidiIn_Set MIDI_IN { get { return midi_in; } }

        /// <summary>
        /// MidiOut Set
        /// </summary>
        public MidiOut_Set MIDI_OUT { get { return midi_out; } }

        /// <summary>
        /// Gamepad Set
        /// </summary>
        public Gamepad_Set GAMEPAD { get { return gamepad; } }

        /// <summary>
        /// SerialIO Set
        /// </summary>
        public Serial_Set SERIAL { get { return serial; } }

        /// <summary>
        /// Tracking Set
        /// </summary>
        public Tracking_Set TRACKING { get { return tracking; } }

        /// <summary>
        /// HardwareSets
        /// </summary>
        public HardwareSet[] HardwareSets { get { return new HardwareSet[] { video_in, audio_in, audio_out, midi_in, midi_out, gamepad, serial, tracking }; } }

        /// <summary>
        /// ID
        /// </summary>
        public Guid ID { get { return id; } }

        /// <summary>
        /// Name
        /// </summary>
        public String Name
        {
            get { return name; }
            set
            {
                // Null is rejected, and so is a name that is empty after trimming; both throw
                // ArgumentNullException.
                if (value == null)
                    throw new ArgumentNullException("name");

                // Surrounding whitespace is removed, so "  Studio " becomes "Studio", and "   "
                // becomes empty and is rejected.
                value = value.Trim();
                if (value == "")
                    throw new ArgumentNullException("name");

                // A name equal to the current one after trimming causes no event and no
                // modification.
                if (value != name)
                {
                    // Handlers run before the assignment, so they still see the old name on the
                    // sender and get the new one as the argument.
                    if (bs != null)
                        bs(this, value);

                    name = value;
                    // VProfileCollection listens for this Modified notification and passes it on
                    // as its own modification.
                    OnModified();
                }
            }
        }

        /// <summary>
        /// Add and remove are Synchronized, so they lock on this instance while updating bs.
        /// </summary>
        public event NameChangingHandler NameChanging
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { bs += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { bs -= value; }
        }

        /// <summary>
        /// Holds the NameChanging subscribers; it is null when there are none, which the Name
        /// setter checks.
        /// </summary>
        private NameChangingHandler bs; // Multi-cast handler

        /// <summary>
        /// HardwareSet
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        IProfile_HardwareSet IProfile.this[HardwareSetType t]
        {
            get
            {
                // Forwards to the public indexer, so both return the same set.
                return this[t];
            }
        }

        /// <summary>
        /// HardwareSet
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public HardwareSet this[HardwareSetType t]
        {
            get
            {
                switch (t)
                {
                    // TransportV and any value not listed have no set in a profile and give null.
                    case HardwareSetType.VideoIn: return video_in;
                    case HardwareSetType.TransportV: return null;
                    case HardwareSetType.AudioIn: return audio_in;
                    case HardwareSetType.AudioOut: return audio_out;
                    case HardwareSetType.MidiIn: return midi_in;
                    case HardwareSetType.MidiOut: return midi_out;
                    case HardwareSetType.Gamepad: return gamepad;
                    case HardwareSetType.SerialIO: return serial;
                    case HardwareSetType.Tracking: return tracking;
                }
                return null;
            }
        }

        /// <summary>
        /// HardwareEntry
        /// </summary>
        /// <param name="t"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public HardwareEntry this[HardwareSetType t, int index]
        {
            get
            {
                // A category with no set gives null here; any other index goes to the set's own
                // indexer without a bounds check.
                HardwareSet s = this[t];
                if (s == null)
                    return null;

                return s[index];
            }
        }

        /// <summary>
        /// IsDefault
        /// </summary>
        public bool IsDefault { get { return isDefault; } }

        #endregion

        #region Other Functions

        /// <summary>
        /// Copy
        /// </summary>
        /// <returns></returns>
        public VProfile Copy() { return ((IProfileItem)this).Copy() as VProfile; }

        /// <summary>
        /// Clone
        /// </summary>
        /// <returns></returns>
        public VProfile Clone() { return ((ICloneable)this).Clone() as VProfile; }

        /// <summary>
        /// VProfile
        /// </summary>
        /// <param name="name"></param>
        public VProfile(String name)
        {
            // Name is validated first, so a null or blank name throws before any set is created.
            Name = name;
            video_in = new VideoIn_Set();
            audio_in = new AudioIn_Set();
            audio_out = new AudioOut_Set();
            midi_in = new MidiIn_Set();
            midi_out = new MidiOut_Set();
            gamepad = new Gamepad_Set();
            serial = new Serial_Set();
            tracking = new Tracking_Set();
        }

        private VProfile(VProfile profile, bool clone)
            : base(profile, clone)
        {
            // For a clone, the id, name and default flag are kept; for a copy they become a new
            // id, "copy of X" and not default.
            id = (clone ? profile.id : Guid.NewGuid());
            // Goes through the Name setter, so the name is trimmed; for example, copying "Default"
            // gives "copy of Default".
            Name = (clone ? profile.name : "copy of " + profile.name);
            isDefault = (clone ? profile.isDefault : false);

            // Each set is replaced by the result of its own Clone(), so the profiles do not share
            // set objects.
            video_in = (VideoIn_Set)profile.video_in.Clone();
            audio_in = (AudioIn_Set)profile.audio_in.Clone();
            audio_out = (AudioOut_Set)profile.audio_out.Clone();
            midi_in = (MidiIn_Set)profile.midi_in.Clone();
            midi_out = (MidiOut_Set)profile.midi_out.Clone();
            gamepad = (Gamepad_Set)profile.gamepad.Clone();
            serial = (Serial_Set)profile.serial.Clone();
            tracking = (Tracking_Set)profile.tracking.Clone();
        }

        #endregion

        #region ISerializable Members

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            // The base data is written before the version tag, the reverse of the Tracking_Entry
            // order, and Deserialize follows the same order.
            base.Serialize(serializer, context);
            serializer.WriteVersion(4);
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

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The version read decides which of the later sets exist in the stream.
            short version = deserializer.ReadVersion(4);

            id = deserializer.ReadGuid();
            // The name is assigned directly, so it is not trimmed or checked and no NameChanging
            // is raised.
            name = deserializer.ReadString();
            isDefault = deserializer.ReadBoolean();

            video_in = (VideoIn_Set)deserializer.ReadObject();
            audio_in = (AudioIn_Set)deserializer.ReadObject();
            audio_out = (AudioOut_Set)deserializer.ReadObject();
            midi_in = (MidiIn_Set)deserializer.ReadObject();
            midi_out = (MidiOut_Set)deserializer.ReadObject();

            // Data older than version 2 has no gamepad set, so four default gamepad entries are
            // put in its place.
            if (version < 2)
            {
                gamepad = new Gamepad_Set();
                gamepad.Add(new Gamepad_EntryEnumerateConnected(0));
                gamepad.Add(new Gamepad_EntryEnumerateConnected(1));
                gamepad.Add(new Gamepad_EntryEnumerateConnected(2));
                gamepad.Add(new Gamepad_EntryEnumerateConnected(3));
            }
            else
            {
                gamepad = (Gamepad_Set)deserializer.ReadObject();
            }

            // Data older than version 3 has no serial set, so eight default serial entries are
            // created.
            if (version < 3)
            {
                serial = new Serial_Set();
                serial.Add(new Serial_EntryEnumerateAll(0));
                serial.Add(new Serial_EntryEnumerateAll(1));
                serial.Add(new Serial_EntryEnumerateAll(2));
                serial.Add(new Serial_EntryEnumerateAll(3));
                serial.Add(new Serial_EntryEnumerateAll(4));
                serial.Add(new Serial_EntryEnumerateAll(5));
                serial.Add(new Serial_EntryEnumerateAll(6));
                serial.Add(new Serial_EntryEnumerateAll(7));
            }
            else
            {
                serial = (Serial_Set)deserializer.ReadObject();
            }

            // Data older than version 4 has no tracking set, so eight tracking entries set to off
            // are created.
            if (version < 4)
            {
                tracking = new Tracking_Set();
                tracking.Add(new Tracking_EntryOff());
                tracking.Add(new Tracking_EntryOff());
                tracking.Add(new Tracking_EntryOff());
                tracking.Add(new Tracking_EntryOff());
                tracking.Add(new Tracking_EntryOff());
                tracking.Add(new Tracking_EntryOff());
                tracking.Add(new Tracking_EntryOff());
                tracking.Add(new Tracking_EntryOff());
            }
            else
            {
                tracking = (Tracking_Set)deserializer.ReadObject();
            }
        }

        #endregion

        #region Enumeration String from Int

        /// <summary>
        /// Get "1st", "2nd", "3rd", ...
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static String EnumerationString(int n)
        {
            // Zero and negative numbers come back as plain digits, with no suffix.
            if (n < 1)
                return n.ToString();

            int n100 = n % 100;
            // The teens take "th": 11, 12, 13 and 112 give "11th", "12th", "13th" and "112th".
            if (n100 >= 11 && n100 <= 13)
                return string.Format("{0}th", n);

            int n10 = n % 10;

            // Otherwise the last digit decides the suffix: 21 gives "21st", 102 gives "102nd", 3
            // gives "3rd", and 4 or 20 give "th".
            switch (n10)
            {
                case 1:
                    return string.Format("{0}st", n);
                case 2:
                    return string.Format("{0}nd", n);
                case 3:
                    return string.Format("{0}rd", n);
            }

            return string.Format("{0}th", n);
        }

        #endregion

        #region IPrintable Members

        public override void Print(TextWriter writer, int indent)
        {
            // Each nested level is indented by one more space.
            writer.WriteLine("{0}Profile {1} ({2}):", new string(' ', indent), name, id);
            video_in.Print(writer, indent + 1);
            audio_in.Print(writer, indent + 1);
            audio_out.Print(writer, indent + 1);
            midi_in.Print(writer, indent + 1);
            midi_out.Print(writer, indent + 1);
            gamepad.Print(writer, indent + 1);
            serial.Print(writer, indent + 1);
            tracking.Print(writer, indent + 1);
        }

        #endregion

        /// <summary>
        /// IsLocalHardwareDependent
        /// </summary>
        public bool IsLocalHardwareDependent
        {
            get
            {
                // True as soon as any one of the eight sets reports a dependency on local
                // hardware.
                return
                    (
                        video_in.IsLocalHardwareDependent ||
                        audio_in.IsLocalHardwareDependent ||
                        audio_out.IsLocalHardwareDependent ||
                        midi_in.IsLocalHardwareDependent ||
                        midi_out.IsLocalHardwareDependent ||
                        gamepad.IsLocalHardwareDependent ||
                        serial.IsLocalHardwareDependent ||
                        tracking.IsLocalHardwareDependent
                    );
            }
        }


        /// <summary>
        /// ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For example, a dependent profile named "Studio" shows as "Studio
            // (HardwareDependent)".
            if (IsLocalHardwareDependent)
                return string.Format("{0} (HardwareDependent)", name);
            else
                return name;
        }
    }
}
