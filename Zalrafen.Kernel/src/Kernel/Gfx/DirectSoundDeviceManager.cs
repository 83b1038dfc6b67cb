/*
 * Keeps one DirectSound object per driver GUID, creating it on the first GetDevice call and
 * returning that same instance afterward. GetDeviceCaps only reports devices already created this
 * way, and ReleaseAllDevices disposes them all and empties the cache.
 */
using System;
using SlimDX.DirectSound;
using System.Collections.Generic;
using System.Windows.Forms;



namespace Zalrafen.Kernel.Gfx
{
	//-----------------------------------------------------------------------------

	public static class DirectSoundDeviceManager
	{
		private static Dictionary<Guid, DirectSound> devices = new Dictionary<Guid, DirectSound>();

        public static DirectSound GetDevice(Guid driverID, Form appForm)
		{
			DirectSound device = null;
			devices.TryGetValue(driverID, out device);
			if (device == null)
			{
                device = new DirectSound(driverID );
				devices[driverID] = device;
			}

            // This runs on every call, cached devices included, so the cooperative level is tied
            // to the most recently passed form's handle.
            device.SetCooperativeLevel(appForm.Handle , CooperativeLevel.Priority);

			return device;
		}

		public static bool GetDeviceCaps( Guid driverID, out Capabilities caps)
		{
			DirectSound device = null;
			devices.TryGetValue(driverID, out device);
			if (device == null)
			{
				// A driver that GetDevice has not yet created yields false and default
				// capabilities.
				caps = default(Capabilities);
				return false;
			}

			caps = device.Capabilities;
			return true;
		}


		#region INTERNAL

		internal static void ReleaseAllDevices()
		{
			if (devices != null && devices.Count > 0)
			{
				foreach (KeyValuePair<Guid, DirectSound> kv in devices)
				{
					if (!kv.Value.Disposed)
					{
						kv.Value.Dispose();
					}
				}
				// After clearing, a later GetDevice call for the same GUID creates a new device.
				devices.Clear();
			}
		}

		#endregion


	}//class DirectSoundDeviceManager
}//namespace
