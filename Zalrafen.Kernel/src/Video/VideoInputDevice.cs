using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace Zalrafen.Video
{
    /// <summary>
    /// A video input: a DirectShow capture device, by its moniker like AudioInputDevice. (Native
    /// board inputs, NativeVideo's Deltacast/Datapath, are not in the build yet.)
    /// </summary>
    public sealed class VideoInputDevice
    {
        IMoniker moniker;
        string displayName;
        string friendlyName;

        /// <summary>
        /// Gets the device's display name (the native device name for a board input)
        /// </summary>
        public string DisplayName { get { return displayName; } }

        /// <summary>
        /// Gets the device's friendly name
        /// </summary>
        public string FriendlyName { get { return friendlyName; } }

        /// <summary>
        /// True for a DirectShow device; a native board input is configured by EditNoneDirectShowConfig.
        /// </summary>
        public bool IsDirectShow { get { return moniker != null; } }

        private VideoInputDevice(IMoniker moniker)
        {
            this.moniker = moniker;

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
        }

        /// <summary>
        /// The video inputs of this machine: the DirectShow devices of the category.
        /// </summary>
        public static VideoInputDevice[] EnumInputDevices(DeviceInputCategory category)
        {
            var list = new List<VideoInputDevice>();
            Guid cat = category == DeviceInputCategory.Audio ? DShowInternal.CLSID_AudioInputDeviceCategory : DShowInternal.CLSID_VideoInputDeviceCategory;
            foreach (IMoniker m in DShowInternal.GetDeviceMonikers(cat))
            {
                try
                {
                    list.Add(new VideoInputDevice(m));
                }
                catch
                {
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Creates a new filter for the device (DirectShow devices only)
        /// </summary>
        public BaseFilter CreateFilter()
        {
            if (moniker == null) return null;
            Guid baseFilterID = typeof(DShowInternal.IBaseFilter).GUID;
            object b;
            moniker.BindToObject(null, null, ref baseFilterID, out b);
            return new BaseFilter((DShowInternal.IBaseFilter)b, friendlyName);
        }

        /// <summary>
        /// Edits the configuration of a native board input; none is listed while NativeVideo is not built.
        /// </summary>
        public DialogResult EditNoneDirectShowConfig(IWin32Window parent, object currentConfig, out object newConfig)
        {
            throw new NotSupportedException("native board video inputs are not available");
        }

        public override string ToString()
        {
            return friendlyName;
        }

        public override bool Equals(object obj)
        {
            VideoInputDevice other = obj as VideoInputDevice;
            return other != null && other.displayName == displayName;
        }

        public override int GetHashCode()
        {
            return displayName.GetHashCode();
        }
    }
}
