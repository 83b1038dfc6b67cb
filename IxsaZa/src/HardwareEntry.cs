using System;
using System.IO;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	/// <summary>
	/// Base class for all hardware set entries.
	/// </summary>
	public class HardwareEntry : VProfileItem
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="HardwareEntry"/> class.
		/// </summary>
		protected HardwareEntry()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="HardwareEntry"/> class.
		/// </summary>
		/// <param name="entry">entry to copy/clone.</param>
		/// <param name="clone">true to clone; otherwise copy.</param>
		protected HardwareEntry(HardwareEntry entry, bool clone)	:base (entry, clone)
		{
		}

		/// <summary>
		/// Gets a value indicating whether the entry can be edited.
		/// </summary>
		public virtual bool CanEdit { get { return false; } }

		/// <summary>
		/// Copies this instance.
		/// </summary>
		/// <returns></returns>
		new public HardwareEntry Copy()
		{
			// Null only if the copy constructor yields another type, which the Activator call does
			// not do.
			return ((IProfileItem)this).Copy() as HardwareEntry;
		}

		#region ICloneable Members

		/// <summary>
		/// Clones this instance.
		/// </summary>
		/// <returns></returns>
		new public HardwareEntry Clone()
		{
			return ((ICloneable)this).Clone() as HardwareEntry;
		}

		#endregion

		/// <summary>
		/// Prints the specified hardware entry into a readable format.
		/// </summary>
		/// <param name="writer">The writer.</param>
		/// <param name="indent">Text indent.</param>
		public override void Print(TextWriter writer, int indent)
		{
			// Writes ToString() of the entry, e.g. "Off" for Tracking_EntryOff.
			writer.WriteLine("{0}{1}", new string(' ', indent), this);
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>
		/// A string that represents the current object.
		/// </returns>
		public virtual string ToString(HardwareSet hwSet)
		{
			// The base returns null; derived entries can override this to describe themselves
			// relative to a set.
			return null;
		}

		/// <summary>
		/// true if the entry hangs on the local system.
		/// </summary>
		public virtual bool IsLocalHardwareDependent
		{
			get
			{
				// The base entry does not depend on local hardware;
				// HardwareSet.IsLocalHardwareDependent is true if any entry overrides this to
				// true.
				return false;
			}
		}
	}
}
