using System.Windows.Forms;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
	#region Tracking_Entry
	/// <summary>
	/// Tracking hardware set entry.
	/// </summary>
	/// <remarks>
	/// See TrackingProtocols.cs which contains the individual implementations for the tracking entries.
	/// </remarks>
	public abstract partial class Tracking_Entry : HardwareEntry, IProfile_Tracking
	{
		/// <summary>
		/// Returns tracking device name.
		/// </summary>
		/// <returns></returns>
		public abstract string GetDeviceName();

		/// <summary>
		/// Create a new instace of the given tracking driver
		/// </summary>
		/// <returns>TrackingReceiver</returns>
		public virtual VTrackingReceiver CreateReceiver()
		{
			// Null means this entry creates no receiver; callers must handle that.
			return null;
		}

		/// <summary>
		/// Opens the configuration dialog for the given Tracking driver.
		/// </summary>
		/// <param name="owner">The owner window.</param>
		public virtual void EditConfig(IWin32Window owner)
		{
		}
	}
	#endregion

	#region Tracking_EntryOff
	/// <summary>
	/// Off state of the tracking entry (no tracking data comes in).
	/// </summary>
	public class Tracking_EntryOff : Tracking_Entry
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Tracking_EntryOff"/> class.
		/// </summary>
		public Tracking_EntryOff()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Tracking_EntryOff"/> class.
		/// </summary>
		/// <param name="entry">The entry.</param>
		/// <param name="clone">if set to <c>true</c> then clone.</param>
		protected Tracking_EntryOff(Tracking_EntryOff entry, bool clone) : base(entry, clone)
		{
		}

		/// <summary>
		/// Returns no device name.
		/// </summary>
		/// <returns></returns>
		public override string GetDeviceName()
		{
			// An entry that is off has no device, so callers must expect null here.
			return null;
		}

		/// <summary>
		/// Returns "Off".
		/// </summary>
		/// <returns>A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.</returns>
		public override string ToString()
		{
			return "Off";
		}
	}
	#endregion
}
