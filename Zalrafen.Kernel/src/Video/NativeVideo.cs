/*
 * Keeps one shared native device object per device name in a static dictionary, creating it on
 * first request and disposing it on Destroy, with all dictionary access serialized by locking on
 * the NativeVideo type. Devices lists descriptors from two native sources gated by license, and
 * ShouldExcludeDirectShowDevice lets DirectShow enumeration skip devices whose names contain
 * either source's string. UpdateAllFrames drives a frame on every cached device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Microsoft.Win32;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Sys.Broadcast;
using Zalrafen.License;

namespace Zalrafen.Video
{
    /// <summary>
    /// Wrapper class for non directshow video inputs (e.g. Datapath, Deltacast)
    /// </summary>
    static class NativeVideo
    {
        public static NativeVideoDeviceDescriptor[] Devices
        {
            get
            {
                var list = new List<NativeVideoDeviceDescriptor>();
                // The first source is listed only in the Broadcast edition and the second only
                // with professional features; each read builds a fresh array.
                if (LicInfo.Edition == LicEdition.Broadcast) {
                    NativeDeltacast.FillDeviceList(list);
                }
                if (LicInfo.ProfessionalFeatures) {
                    NativeDatapath.FillDeviceList(list);
                }

                return list.ToArray();
            }
        }

        public static bool ShouldExcludeDirectShowDevice(string dsDeviceName)
        {
            // A null name is never excluded; matching is a case-insensitive substring test and
            // applies only with professional features.
            if (dsDeviceName != null && LicInfo.ProfessionalFeatures) {
                if (dsDeviceName.IndexOf("deltacast", StringComparison.InvariantCultureIgnoreCase) >= 0) {
                    return true;
                }
                if (dsDeviceName.IndexOf("datapath", StringComparison.InvariantCultureIgnoreCase) >= 0) {
                    return true;
                }
            }

            return false;
        }

        public static void UpdateAllFrames(VRenderer renderer)
        {
            // The lock is held across every device's DoFrame, so lookups and Destroy wait until
            // the whole pass finishes.
            lock (typeof(NativeVideo)) {
                foreach (var d in devices.Values) {
                    d.DoFrame(renderer);
                }
            }
        }

        public static INoneDirectShowVideoInput GetNoneDirectShowVideoInput(VDevice device, string deviceName, object config) {
            lock (typeof(NativeVideo)) {
                NativeVideoDevice ret;
                // A missing or null entry triggers creation, and a null result is not cached, so
                // the next call retries. The config is used only at creation, so later calls'
                // configs are ignored for a cached device.
                if (!devices.TryGetValue(deviceName, out ret) || ret == null) {
                    ret = NativeVideoDevice.Create(deviceName, device, config);
                    if (ret != null) {
                        devices[deviceName] = ret;
                    }
                }

                if (ret != null) {
                    // Reassigned on every call, so a cached device is rebound to the most recent
                    // caller's VDevice.
                    ret.VDevice = device;
                }

                return ret;
            }
        }

        public static DialogResult EditNoneDirectShowConfig(IWin32Window parent, object currentConfig, string deviceName, out object newConfig)
        {
            return NativeVideoDevice.EditNoneDirectShowConfig(parent, currentConfig, deviceName, out newConfig);
        }

        public static void Destroy(string deviceName)
        {
            lock (typeof(NativeVideo)) {
                NativeVideoDevice ret;
                // An unknown name is ignored; a known one is disposed before it is removed.
                if (devices.TryGetValue(deviceName, out ret)) {
                    ret.Dispose();
                    devices.Remove(deviceName);
                }
            }
        }

        /// <summary>
        /// Uses the default string comparer, so device names are matched case-sensitively.
        /// </summary>
        static Dictionary<string, NativeVideoDevice> devices = new Dictionary<string, NativeVideoDevice>();
    }

    /// <summary>
    /// Pairs a display name with the device name used as the key in NativeVideo; ToString returns
    /// the display name for lists.
    /// </summary>
    class NativeVideoDeviceDescriptor
    {
        private string friendlyName;
        private string deviceName;

        public string FriendlyName
        {
            get
            {
                return friendlyName;
            }
        }

        public string DeviceName
        {
            get { return deviceName; }
        }

        public NativeVideoDeviceDescriptor(string friendlyName, string deviceName)
        {
            this.friendlyName = friendlyName;
            this.deviceName = deviceName;
        }

        public override string ToString()
        {
            return friendlyName;
        }
    }
}
