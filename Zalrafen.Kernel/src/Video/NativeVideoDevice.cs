/*
 * Wraps a capture card driven outside DirectShow as a video input, and leaves the capture members
 * abstract for the concrete device classes. The static Create and EditNoneDirectShowConfig methods
 * choose the concrete class by the device name's prefix. The VDevice property keeps the object
 * subscribed to the current rendering device's lost, reset and destroyed events, and the private
 * handlers forward each event to the matching abstract method. Dispose and the finalizer both go
 * through Dispose(bool).
 */
using System;
using SlimDX.Direct3D9;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys.Broadcast;
using System.Timers;
using System.Windows.Forms;

namespace Zalrafen.Video
{
    abstract class NativeVideoDevice : IDisposable, INoneDirectShowVideoInputEx
    {
        private string deviceName;

        protected abstract void DeviceLost();
        protected abstract void DeviceReset();
        protected abstract void DeviceDestroyed();

        #region VideoInput interface
        public abstract Texture Texture { get; }

        public abstract bool TransformApply { get; }

        public abstract SlimDX.Matrix TransformMatrix { get; }

        public abstract void Pause();

        public abstract void Continue();

        public abstract NoneDirectShowVideoInputStatus Status { get; }

        public abstract void DoFrame(VRenderer renderer);

        public abstract bool ShouldDisposeByVResource { get; }

        public abstract void DisposeByVResource();
        #endregion

        protected VDevice vDevice;
        public string DeviceName { get { return this.deviceName; } }

        public VDevice VDevice
        {
            get { return this.vDevice; }
            set
            {
                // Assigning the device already held does nothing, so the hooks don't run and
                // handlers are not attached twice.
                if (this.vDevice != value)
                {
                    // Runs while the old device is still stored and subscribed, and
                    // OnVDeviceChanged runs once the new one is hooked up.
                    this.OnVDeviceChanging();
                    if (this.vDevice != null)
                    {
                        // Detaching from the old device first stops its events from reaching this
                        // object.
                        this.vDevice.DeviceLost -= this.vDevice_DeviceLost;
                        this.vDevice.DeviceReset -= this.vDevice_DeviceReset;
                        this.vDevice.DeviceDestroyed -= this.vDevice_DeviceDestroyed;
                    }
                    this.vDevice = value;
                    if (this.vDevice != null)
                    {
                        this.vDevice.DeviceLost += this.vDevice_DeviceLost;
                        this.vDevice.DeviceReset += this.vDevice_DeviceReset;
                        this.vDevice.DeviceDestroyed += this.vDevice_DeviceDestroyed;
                    }
                    this.OnVDeviceChanged();
                }
            }
        }

        protected virtual void OnVDeviceChanging() { }
        protected virtual void OnVDeviceChanged() { }

        public static NativeVideoDevice Create(string deviceName, VDevice vDevice, object config)
        {
            // Matching is case-sensitive and by prefix, so "DATAPATH 1" selects NativeDatapath. A
            // config of the wrong type arrives as null through the as cast, and a null name throws
            // from StartsWith.
            if (deviceName.StartsWith("DELTACAST")) return new NativeDeltacast(deviceName, vDevice, config as NativeDeltacastConfig);
            if (deviceName.StartsWith("DATAPATH")) return new NativeDatapath(deviceName, vDevice, config as NativeDatapathConfig);
            // Unrecognised names give null, so callers must check the result.
            return null;
        }

        public static DialogResult EditNoneDirectShowConfig(IWin32Window parent, object currentConfig, string deviceName, out object newConfig)
        {
            if (deviceName.StartsWith("DELTACAST")) return NativeDeltacast.EditNoneDirectShowConfig(parent, currentConfig, out newConfig);
            if (deviceName.StartsWith("DATAPATH")) return NativeDatapath.EditNoneDirectShowConfig(parent, currentConfig, out newConfig);
            // Unknown devices have no editor, so Ignore is returned with no config.
            newConfig = null;
            return System.Windows.Forms.DialogResult.Ignore;
        }

        protected NativeVideoDevice(string deviceName, VDevice vDevice)
        {
            this.deviceName = deviceName;
            // Setting the device through the property attaches the events, so the virtual hooks
            // run from the base constructor, before any derived constructor body.
            this.VDevice = vDevice;
        }

        void vDevice_DeviceLost(object sender, EventArgs e)
        {
            this.DeviceLost();
        }

        void vDevice_DeviceReset(object sender, EventArgs e)
        {
            this.DeviceReset();
        }

        void vDevice_DeviceDestroyed(object sender, EventArgs e)
        {
            this.DeviceDestroyed();
        }

        ~NativeVideoDevice()
        {
            this.Dispose(false);
        }

        protected bool disposed = false;

        public void Dispose()
        {
            this.Dispose(true);
            // After an explicit Dispose, the finalizer doesn't need to run.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The base class only records disposal, so overrides release their own resources.
            this.disposed = true;
        }
    }
}
