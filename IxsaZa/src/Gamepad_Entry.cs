using System;
using System.Collections.Generic;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.Runtime.Serialization;
using SlimDX.DirectInput;

namespace IxsaZa
{
    /// <summary>
    /// Base class and interface between Profiles and Platform.
    /// </summary>
    public abstract class Gamepad_Entry : HardwareEntry, IProfile_Gamepad
    {
        #region IProfileGamepad        

        /// <summary>
        /// Ask this entry for the Gamepad answer. A null answer indicates that we didn't
        /// get to the given answer.
        /// </summary>
        public abstract DeviceInstance GetDeviceInstance();

        /// <summary>
        /// Ask this entry for the Gamepad answer. A null answer indicates that we didn't
        /// get to the given answer.
        /// </summary>
        public abstract Guid GetDeviceGuid();
        #endregion IProfileGamepad

        #region Ctor
        /// <summary>
        /// Default Ctor (for Serialization)
        /// </summary>
        public Gamepad_Entry() { }

        /// <summary>
        /// Protected Clone Ctor
        /// </summary>
        protected Gamepad_Entry(Gamepad_Entry entry, bool clone)
            : base(entry, clone) { }
        #endregion Ctor        
    }
    #region Off
    /// <summary>
    /// Off
    /// </summary>
    public class Gamepad_EntryOff : Gamepad_Entry
    {
        #region Ctor

        /// <summary>
        /// Default Ctor (for Serialization)
        /// </summary>
        public Gamepad_EntryOff() { }

        /// <summary>
        /// Protected Clone Ctor
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="clone"></param>
        protected Gamepad_EntryOff(Gamepad_EntryOff entry, bool clone)
            : base(entry, clone)
        { }
        #endregion Ctor


        #region IProfile_Gamepad
        /// <summary>
        /// Ask this entry for the Gamepad answer. A null answer indicates that we didn't
        /// get to the given answer.
        /// </summary>
        public override DeviceInstance GetDeviceInstance()
        {
            // exception will be catched by the caller
            throw new InvalidOperationException("Off");
        }
        /// <summary>
        /// Ask this entry for the Gamepad answer. A null answer indicates that we didn't
        /// get to the given answer.
        /// </summary>
        public override Guid GetDeviceGuid()
        {
            return Guid.Empty;
        }

        #endregion IProfileGamepad

        #region ToString
        /// <summary>
        /// We are always a Gamepad Off.
        /// </summary>
        public override string ToString()
        {
            return "Off";
        }
        #endregion ToString
    }
    #endregion Off

    #region EntryEnumerateAll
    /// <summary>
    /// All
    /// </summary>
    public class Gamepad_EntryEnumerateAll : Gamepad_Entry
    {
        #region Fields
        // do not forget to change Ctor, Clonector, Serialize and DeserializeCtor!!
        int deviceIndex;

        /// <summary>
        /// Negative indices are clamped to 0. An index past the device count is kept, and lookups
        /// then return null.
        /// </summary>
        public int DeviceIndex
        {
            get { return deviceIndex; }
            set 
            {
                if (value < 0) value = 0;
                deviceIndex = value; 
            }
        }
        #endregion Fileds

        #region Ctor

        /// <summary>
        /// Default Ctor (for Serialization)
        /// </summary>
        public Gamepad_EntryEnumerateAll(int deviceIndex)
        {
            // Clamped like the setter, so a negative index never reaches serialization from this
            // path.
            if (deviceIndex < 0) deviceIndex = 0;
            this.deviceIndex = deviceIndex;
        }

        /// <summary>
        /// Protected Clone Ctor
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="clone"></param>
        protected Gamepad_EntryEnumerateAll(Gamepad_EntryEnumerateAll entry, bool clone)
            : base(entry, clone)
        {
            this.deviceIndex = entry.deviceIndex;
        }
        #endregion Ctor

        #region Serialize
        /// <summary>
        /// The field order and version written here must match Deserialize exactly. The stored
        /// index is written as is.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(deviceIndex);
        }

        /// <summary>
        /// A deserialized index bypasses the negative clamp; GetDeviceInstanceInternal then returns
        /// null for it.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this.deviceIndex = deserializer.ReadInt32();
        }

        #endregion Serialize

        #region IProfile_Gamepad
        /// <summary>
        /// Ask this entry for the Gamepad answer. A null answer indicates that we didn't
        /// get to the given answer.
        /// </summary>
        public override DeviceInstance GetDeviceInstance()
        {
            return GetDeviceInstanceInternal(deviceIndex);
        }
        /// <summary>
        /// Ask this entry for the Gamepad answer. A null answer indicates that we didn't
        /// get to the given answer.
        /// </summary>
        public override Guid GetDeviceGuid()
        {
            // A null instance (index out of range, or device gone) yields Guid.Empty, the same
            // value Off reports.
            var instance = GetDeviceInstance();
            if (instance == null)
                return Guid.Empty;
            else
                return instance.InstanceGuid;
        }
        #endregion IProfileGamepad

        #region Helper
        /// <summary>
        /// Return the device count of DX enumerated Gamepad Controller
        /// </summary>
        /// <returns></returns>
        public static int GetDeviceCount()
        {
            int result = 0;
            // A fresh DirectInput object per call keeps no native state between calls. The cost is
            // a full enumeration each time.
            using (DirectInput directInput = new DirectInput())
            {
                result = directInput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AllDevices).Count;
            }
            return result;
        }

        /// <summary>
        /// Try to get the Device Instance of DX enumerated Gamepad Controller
        /// </summary>
        /// <param name="index"></param>
        /// <returns>A matching <see cref="DeviceInstance"/> or <b>null</b> on failure.</returns>
        protected static DeviceInstance GetDeviceInstanceInternal(int index)
        {
            // Indices refer to enumeration order over all devices. That order can shift when
            // devices are added or removed, so a stored index may point at a different controller.
            System.Collections.Generic.IList<DeviceInstance> deviceInstances = null;

            using (DirectInput directInput = new DirectInput())
            {
                deviceInstances = directInput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AllDevices);
            }

            if (deviceInstances == null)
                return null;
            // Out-of-range indices, including any past the current count, return null rather than
            // throwing.
            if (index < 0 || index >= deviceInstances.Count)
                return null;
            return deviceInstances[index];
        }
        #endregion Helper

        #region ToString
        /// <summary>
        /// Return the device name.
        /// Tries to lookup a device, if not found returns "None'
        /// </summary>
        public override string ToString()
        {
            return ToString(deviceIndex);
        }

        public static string ToString(int deviceIndex)
        {
            DeviceInstance deviceInstance = GetDeviceInstanceInternal(deviceIndex);
            string nameOfGamepadDevice = "None";
            if (deviceInstance != null && deviceInstance.InstanceGuid != Guid.Empty)             
                nameOfGamepadDevice = deviceInstance.InstanceName;

            // The displayed number is one-based: index 0 is passed as 1 to EnumerationString.
            // "None" shows when no device sits at that index.
            return String.Format("{0} Connected Device ({1})", VProfile.EnumerationString(deviceIndex + 1), nameOfGamepadDevice);
        }
        #endregion
    }
    #endregion EntryEnumerateAll

    #region EntryEnumerateConnected
    /// <summary>
    /// ConnectedEntry
    /// </summary>
    public class Gamepad_EntryEnumerateConnected : Gamepad_Entry
    {
        #region Fields
        // do not forget to change Ctor, Clonector, Serialize and DeserializeCtor!!
        int deviceIndex;

        /// <summary>
        /// Negative indices are clamped to 0, matching the enumerate-all variant.
        /// </summary>
        public int DeviceIndex
        {
            get { return deviceIndex; }
            set
            {
                if (value < 0) value = 0;
                deviceIndex = value;
            }
        }
        #endregion Fileds

        #region Ctor

        /// <summary>
        /// Default Ctor (for Serialization)
        /// </summary>
        public Gamepad_EntryEnumerateConnected(int deviceIndex)
        {
            // Clamped like the setter.
            if (deviceIndex < 0) deviceIndex = 0;
            this.deviceIndex = deviceIndex;
        }

        /// <summary>
        /// Protected Clone Ctor
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="clone"></param>
        protected Gamepad_EntryEnumerateConnected(Gamepad_EntryEnumerateConnected entry, bool clone)
            : base(entry, clone)
        {
            this.deviceIndex = entry.deviceIndex;
        }
        #endregion Ctor

        #region Serialize
        /// <summary>
        /// Uses the same layout as the enumerate-all entry, version 1 followed by the index. The
        /// two types are told apart only by the serialized type itself.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(deviceIndex);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this.deviceIndex = deserializer.ReadInt32();
        }
        #endregion Serialize

        #region IProfile_Gamepad
        /// <summary>
        /// Ask this entry for the Gamepad answer. A null answer indicates that we didn't
        /// get to the given answer.
        /// </summary>
        public override DeviceInstance GetDeviceInstance()
        {
            // The index counts attached controllers only, so unplugging an earlier device moves
            // later ones down by one.
            return GetDeviceInstanceInternal(deviceIndex);
        }
        /// <summary>
        /// Ask this entry for the Gamepad answer. A null answer indicates that we didn't
        /// get to the given answer.
        /// </summary>
        public override Guid GetDeviceGuid()
        {
            var instance = GetDeviceInstance();            
            if (instance == null)
                return Guid.Empty;
            else
                return instance.InstanceGuid;
        }
        #endregion IProfileGamepad

        #region Helper
        /// <summary>
        /// Return the device count of DX enumerated Gamepad Controller
        /// </summary>
        /// <returns></returns>
        public static int GetDeviceCount()
        {
            int result = 0;
            using (DirectInput directInput = new DirectInput())
            {
                // AttachedOnly, unlike the enumerate-all entry, so the count drops when a
                // controller is unplugged.
                result = directInput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly).Count;
            }
            return result;
        }

        /// <summary>
        /// Try to get the Device Instance of DX enumerated Gamepad Controller
        /// </summary>
        /// <param name="index"></param>
        /// <returns>A matching <see cref="DeviceInstance"/> or <b>null</b> on failure.</returns>
        protected static DeviceInstance GetDeviceInstanceInternal(int index)
        {
            System.Collections.Generic.IList<DeviceInstance> deviceInstances = null;

            using (DirectInput directInput = new DirectInput())
            {
                // Enumeration must match GetDeviceCount's flags, so that menu indices and lookups
                // refer to the same list.
                deviceInstances = directInput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly);
            }

            if (deviceInstances == null)
                return null;
            if (index < 0 || index >= deviceInstances.Count)
                return null;
            return deviceInstances[index];
        }
        #endregion Helper

        #region ToString
        /// <summary>
        /// Return the device name.
        /// Tries to lookup a device, if not found returns "None'
        /// </summary>
        public override string ToString()
        {
            return ToString(deviceIndex);
        }

        public static string ToString(int deviceIndex)
        {
            DeviceInstance deviceInstance = GetDeviceInstanceInternal(deviceIndex);
            string nameOfGamepadDevice = "None";
            if (deviceInstance != null && deviceInstance.InstanceGuid != Guid.Empty)             
                nameOfGamepadDevice = deviceInstance.InstanceName;
                        
            // Label is one-based like the enumerate-all variant, but without the word "Connected".
            return String.Format("{0} Device ({1})", VProfile.EnumerationString(deviceIndex + 1), nameOfGamepadDevice);
        }
        #endregion ToString
    }
    #endregion EntryEnumerateConnected
}
