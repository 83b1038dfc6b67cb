/*
 * Declares a camera tracking protocol, two callback delegate shapes, and the contract profile
 * items follow for copying, change tracking and text output.
 */
using System;
using System.IO;

namespace IxsaZa
{
	public enum CameraTrackingProtocol
	{
		TrackMen = 1,
	}

	public delegate object CreateSubMenuHandler(object parent, string text, object data);

	public delegate void NameChangingHandler(object sender, string newName);

	public interface IProfileItem : ICloneable
	{
		object Copy();
		bool IsModified { get; }
		event EventHandler Modified;
		void ResetIsModified();
		void Print(TextWriter writer);
	}
}
