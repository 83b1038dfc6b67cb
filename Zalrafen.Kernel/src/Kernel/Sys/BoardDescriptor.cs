using System;

using Zalrafen.Kernel.Sys.Broadcast;

namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// Encapsulates a board instance created by a board vendor.
  /// </summary>
  [Serializable]
  public sealed class BoardDescriptor
  {
    /// <summary>
    /// Cached board vendor instance.
    /// </summary>
    [NonSerialized]
    private IBoardVendor vendor;

    /// <summary>
    /// Gets the board vendor instance this BoardDescriptor is associated with.
    /// </summary>
    public IBoardVendor Vendor
    {
      get
      {
        return vendor;
      }
    }

    /// <summary>
    /// User friendly name of the board.
    /// </summary>
    private string name;

    /// <summary>
    /// Gets the user friendly name of the board.
    /// </summary>
    /// <value>The name.</value>
    public string Name
    {
      get
      {
        return name;
      }
    }

    private BoardOperationModes operationModes;

    public BoardOperationModes OperationModes
    {
      get
      {
        return operationModes;
      }
    }

    private VideoFormat[] videoFormats;

    /// <summary>
    /// Gets a copy of the VideoFormat array containing the video formats
    /// supported by the board
    /// </summary>
    public VideoFormat[] VideoFormats
    {
      get
      {
        // Returns a copy so callers cannot change the board's list; the constructor makes sure the
        // array is never null.
        return (VideoFormat[])videoFormats.Clone();
      }
    }

    public bool SupportsVideoFormat(VideoFormat format)
    {
      // Formats are compared with VideoFormat.Equals, so all fields, raw size included, must
      // match.
      if (videoFormats == null) return false;
      return Array.IndexOf<VideoFormat>(videoFormats, format) >= 0;
    }

    /// <summary>
    /// Unique ID string selecting this particular board.
    /// </summary>
    private string uniqueID;

    /// <summary>
    /// Gets the unique ID of the board.
    /// </summary>
    /// <value>The unique ID.</value>
    public string UniqueID
    {
      get
      {
        return uniqueID;
      }
    }

    private BoardInputDescriptor[] inputs;

    /// <summary>
    /// Gets a copy of the array of inputs available on the board.
    /// </summary>
    /// <value>The inputs.</value>
    public BoardInputDescriptor[] Inputs
    {
      get
      {
        return (BoardInputDescriptor[])inputs.Clone();
      }
    }

    /// <summary>
    /// Appends at most count entries from the start of additionalInputs; a null or empty array
    /// leaves the inputs unchanged.
    /// </summary>
    public void AddInputDescriptor(BoardInputDescriptor[] additionalInputs, int count)
    {
      if (additionalInputs == null || additionalInputs.Length == 0)
        return;

      int oldLength = inputs.Length;
      // If count is larger than the array, only the array length is used; a negative count would
      // make Array.Copy throw.
      int newLenght = Math.Min(additionalInputs.Length, count);
      Array.Resize(ref inputs, oldLength + newLenght);
      Array.Copy(additionalInputs, 0, inputs, oldLength, newLenght);
    }

    /// <summary>
    /// Tag object which can be used by vendors to pass additional info
    /// </summary>
    private object tag;

    /// <summary>
    /// Gets the tag object 
    /// </summary>
    public object Tag
    {
      get
      {
        return tag;
      }
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="vendor">The board vendor instance to associate with this descriptor.</param>
    /// <param name="name">The user friendly name of the board.</param>
    /// <param name="operationModes">The operation modes of the board.</param>
    /// <param name="videoFormats">The video formats supported by the board.</param>
    /// <param name="uniqueID">The unique ID of the board.</param>
    /// <param name="inputs">The input list.</param>
    /// <param name="tag">The tag object.</param>
    public BoardDescriptor(IBoardVendor vendor, string name, BoardOperationModes operationModes, VideoFormat[] videoFormats, string uniqueID, BoardInputDescriptor[] inputs, object tag)
    {
      this.vendor = vendor;
      this.name = name;
      this.operationModes = operationModes;
      // Null becomes an empty array and other arrays are copied, so later changes by the caller do
      // not reach this descriptor.
      this.videoFormats = videoFormats == null ? new VideoFormat[0] : (VideoFormat[])videoFormats.Clone();
      this.uniqueID = uniqueID;
      this.inputs = inputs == null ? new BoardInputDescriptor[0] : (BoardInputDescriptor[])inputs.Clone();
      this.tag = tag;
    }

    /// <summary>
    /// Retrieves a string representation of this board descriptor.
    /// </summary>
    /// <returns>A string in the format "VendorName VApiVersion: BoardName".</returns>
    public override string ToString()
    {
      // Throws when the descriptor was made without a vendor, or after deserialization, because
      // the vendor field is not serialized.
      return string.Format("{0} V{1}: {2}", vendor.Name, vendor.ApiVersion, name);
    }
  }
}
