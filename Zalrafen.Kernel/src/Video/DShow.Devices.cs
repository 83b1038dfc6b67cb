/*
 * Wraps DirectShow device monikers for audio capture and audio rendering devices. Each constructor
 * reads the moniker's display name, then binds the moniker to a property bag to read FriendlyName
 * and CLSID, and throws if any of them is missing. The output device also reads an optional
 * DSGuid. Equality and hashing both go by the display name. CreateFilter later binds the kept
 * moniker to an IBaseFilter and wraps it as a BaseFilter with the friendly name.
 */
using System;
using System.Runtime.InteropServices.ComTypes;

namespace Zalrafen.Video
{
    public sealed class AudioInputDevice
    {
        /// <summary>
        /// Kept so CreateFilter can bind the device later. The names and CLSID are read once, in
        /// the constructor.
        /// </summary>
        IMoniker moniker;
        string displayName;
        string friendlyName;
        Guid clsid;

        /// <summary>
        /// Gets the device's display name
        /// </summary>
        public string DisplayName
        {
            get { return displayName; }
        }

        /// <summary>
        /// Gets the device's friendly name
        /// </summary>
        public string FriendlyName
        {
            get { return friendlyName; }
        }

        /// <summary>
        /// Gets the device's CLSID
        /// </summary>
        public Guid CLSID
        {
            get { return clsid; }
        }


        /// <summary>
        /// Reads every identifying value up front, so a moniker without a display name, property
        /// bag, FriendlyName or CLSID string never yields an instance. Each of these failures
        /// throws NullReferenceException.
        /// </summary>
        private AudioInputDevice(IMoniker moniker)
        {
            if (moniker == null) throw new ArgumentNullException("moniker");

            this.moniker = moniker;

            moniker.GetDisplayName(null, null, out displayName);
            if (displayName == null) throw new NullReferenceException("could not get DisplayName");

            Object b;
            Guid propertyBagId = typeof(DShowInternal.IPropertyBag).GUID;
            // Binding to storage with the IPropertyBag interface ID gives the device's stored
            // properties. The as-cast below turns any other result into null.
            moniker.BindToStorage(null, null, ref propertyBagId, out b);
            DShowInternal.IPropertyBag bag = b as DShowInternal.IPropertyBag;
            if (bag == null) throw new NullReferenceException("could not bind moniker");


            object val;
            bag.Read("FriendlyName", out val, null);
            friendlyName = val as string;
            if (friendlyName == null) throw new NullReferenceException("could not get FriendlyName");

            object obj_vClsid = null;
            bag.Read("CLSID", out obj_vClsid, null);
            // The bag holds the CLSID as a string. The Guid constructor parses it and throws
            // FormatException if the string is malformed.
            if (!(obj_vClsid is string)) throw new NullReferenceException("could not get CLSID");
            clsid = new Guid((string)obj_vClsid);
        }

        /// <summary>
        /// Gets the device's FriendlyName as ToString
        /// </summary>
        public override string ToString()
        {
            return friendlyName;
        }

        /// <summary>
        /// Gets if the object references the same device
        /// </summary>
        public override bool Equals(object obj)
        {
            AudioInputDevice other = obj as AudioInputDevice;
            if (other != null)
            {
                // Two wrappers are the same device when their display names match, which agrees
                // with GetHashCode below. displayName is never null after construction.
                return other.displayName == displayName;
            }
            return false;
        }

        /// <summary>
        /// Gets the devices hashcode
        /// </summary>
        public override int GetHashCode()
        {
            // Cannot throw, because the constructor rejects a null display name.
            return displayName.GetHashCode();
        }


        /// <summary>
        /// Creates a new filter for the devices
        /// </summary>
        public BaseFilter CreateFilter()
        {
            Guid baseFilterID = typeof(DShowInternal.IBaseFilter).GUID;
            object b;
            // Asks the moniker for the device's filter through the IBaseFilter interface ID. The
            // friendly name is passed along with it to BaseFilter.
            moniker.BindToObject(null, null, ref baseFilterID, out b);
            BaseFilter filter = new BaseFilter((DShowInternal.IBaseFilter)b, friendlyName);
            return filter;
        }
    }

    public sealed class AudioOutputDevice
    {
        IMoniker moniker;
        string displayName;
        string friendlyName;
        Guid clsid;
        Guid driverGuid;

        /// <summary>
        /// Gets the device's display name
        /// </summary>
        public string DisplayName
        {
            get { return displayName; }
        }

        /// <summary>
        /// Gets the device's friendly name
        /// </summary>
        public string FriendlyName
        {
            get { return friendlyName; }
        }

        /// <summary>
        /// Gets the device's CLSID
        /// </summary>
        public Guid CLSID
        {
            get { return clsid; }
        }

        /// <summary>
        /// Gets the device's driver GUID
        /// </summary>
        public Guid DriverGuid
        {
            get { return driverGuid; }
        }


        /// <summary>
        /// The audio renderers of this machine, as the system device enumerator lists them
        /// </summary>
        public static AudioOutputDevice[] EnumOutputDevices()
        {
            var list = new System.Collections.Generic.List<AudioOutputDevice>();
            // Builds one wrapper per moniker of the audio renderer category. If any moniker lacks
            // a required property, the constructor throws and the whole enumeration fails, so no
            // partial list is returned.
            foreach (IMoniker m in DShowInternal.GetDeviceMonikers(DShowInternal.CLSID_AudioRendererCategory))
                list.Add(new AudioOutputDevice(m));
            return list.ToArray();
        }

        private AudioOutputDevice(IMoniker moniker)
        {
            if (moniker == null) throw new ArgumentNullException("moniker");

            this.moniker = moniker;

            // The same checks as in AudioInputDevice. A missing display name, bag, FriendlyName or
            // CLSID string throws NullReferenceException.
            moniker.GetDisplayName(null, null, out displayName);
            if (displayName == null) throw new NullReferenceException("could not get DisplayName");

			object b;
			Guid propertyBagId = typeof(DShowInternal.IPropertyBag).GUID;
			moniker.BindToStorage(null, null, ref propertyBagId, out b);
			DShowInternal.IPropertyBag bag = b as DShowInternal.IPropertyBag;
			if (bag == null) throw new NullReferenceException("could not bind moniker");


            object val;
            bag.Read("FriendlyName", out val, null);
            friendlyName = val as string;
            if (friendlyName == null) throw new NullReferenceException("could not get FriendlyName");

            object obj_vClsid = null;
            bag.Read("CLSID", out obj_vClsid, null);
            if (!(obj_vClsid is string)) throw new NullReferenceException("could not get CLSID");
            clsid = new Guid((string)obj_vClsid);

            // DSGuid is optional. If the read throws, gives no string or holds a malformed GUID,
            // the catch swallows it and driverGuid stays Guid.Empty.
            try
            {
                object obj_vDsGuid = null;
                bag.Read("DSGuid", out obj_vDsGuid, null);
                if (obj_vDsGuid is string)
                {
                    driverGuid = new Guid((string)obj_vDsGuid);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gets the device's FriendlyName as ToString
        /// </summary>
        public override string ToString()
        {
            return friendlyName;
        }

        /// <summary>
        /// Gets if the object references the same device
        /// </summary>
        public override bool Equals(object obj)
        {
            AudioOutputDevice other = obj as AudioOutputDevice;
            if (other != null)
            {
                // Identity goes by display name only. Two wrappers of one renderer enumerated at
                // different times compare equal.
                return other.displayName == displayName;
            }
            return false;
        }

        /// <summary>
        /// Gets the devices hashcode
        /// </summary>
        public override int GetHashCode()
        {
            return displayName.GetHashCode();
        }


        /// <summary>
        /// Creates a new filter for the devices
        /// </summary>
        public BaseFilter CreateFilter()
        {
            Guid baseFilterID = typeof(DShowInternal.IBaseFilter).GUID;
            object b;
            // Binds anew from the stored moniker. A device that has gone away since enumeration
            // fails here, not at construction.
            moniker.BindToObject(null, null, ref baseFilterID, out b);
            BaseFilter filter = new BaseFilter((DShowInternal.IBaseFilter)b, friendlyName);
            return filter;
        }
    }
}
