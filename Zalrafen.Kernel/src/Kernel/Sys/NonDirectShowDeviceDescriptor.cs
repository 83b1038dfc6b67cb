using System;
using System.Windows.Forms;

namespace Zalrafen.Kernel.Sys
{
/// <summary>
/// Descriptor for non Direct Show Devices
/// </summary>
public struct NonDirectShowDeviceDescriptor
{
	/// <summary>
	/// Get's or Sets the Friendly Name of the device
	/// </summary>
	public string FriendlyName;
	/// <summary>
	/// Get's or Sets the Display Name of the device
	/// </summary>
	public string DisplayName;
	/// <summary>
	/// Get's or Sets the Index of the device
	/// </summary>
	public int Index;

	/// <summary>
	/// Constructs a new NonDirectShow Device Descriptor With the given properties
	/// </summary>
	/// <param name="FriendlyName">Friendly Name of the device</param>
	/// <param name="DisplayName">Display Name of the device</param>
	/// <param name="Index">Index of the device</param>
	public NonDirectShowDeviceDescriptor(string FriendlyName, string DisplayName, int Index) 
	{
		// Parameter names shadow the fields, so each field is set through this.
		this.FriendlyName = FriendlyName;
		this.DisplayName = DisplayName;
		this.Index = Index;
	}
}
}
