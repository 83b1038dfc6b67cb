using System;
using System.IO;

using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	/// <summary>
	/// Represents an entry for one hardware set.
	/// </summary>
	/// <remarks>
  /// Serialisation done for <see cref="VProfile" />
  /// </remarks>
	public class HardwareEntry : VProfileItem
  {
    #region Instanciation / Private ModCtr / Serialisation

    /// <summary>
    /// Protected Constructor for derived classes.
    /// </summary>
    protected HardwareEntry (){}

    /// <summary>
    /// Protected Constructor for derived classes to
    /// initialize object which then can be cloned.
    /// </summary>
    protected HardwareEntry (HardwareEntry entry, bool clone) : base (entry, clone) {}
    #endregion

    #region Edit / Copy / Clone

    /// <summary>
    /// Returns true, if the entry represents an entry that
    /// can be ediited by the user (for Video Devices)
    /// </summary>
    public virtual bool CanEdit { get {return false;}}

    /// <summary>
    /// Deep clone
    /// </summary>
    /// <returns>a copy</returns>
    public HardwareEntry Copy () 
    {
      return ((IProfileItem) this).Copy () as HardwareEntry;
    }

    /// <summary>
    /// Clone
    /// </summary>
    /// <returns>a copy <see cref="Copy()" /></returns>
    public HardwareEntry Clone () 
    {
      return ((ICloneable) this).Clone () as HardwareEntry;
    }
    #endregion

    #region Printing
    /// <summary>
    /// Print to TextWriter writer.
    /// </summary>
    /// <param name="writer">stream to print to</param>
    /// <param name="indent">indent level</param>
    public override void Print (TextWriter writer, int indent)
    {
      // Uses the plain ToString(), not the ToString(HardwareSet) overload, which returns null
      // here.
      writer.WriteLine ("{0}{1}", new String (' ', indent), this);
    }


    /// <summary>
    /// Returns a textual representation of the settings.
    /// </summary>
    /// <returns>the string</returns>
    public virtual string ToString (HardwareSet hwSet)
    {
      return null;
    }
    #endregion

    #region Optional Gadget, Used for Default Profile

    /// <summary>
    /// Returns true, if it contains local hardware, that might not be available
    /// on remote PCs.
    /// </summary>
    public virtual bool IsLocalHardwareDependent { get { return false; } }

    #endregion
  }
}
