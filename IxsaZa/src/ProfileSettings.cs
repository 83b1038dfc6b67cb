/*
 * Records in an XML file which hardware profile GUID each VPR file should use, keyed by file path
 * compared without regard to case. Load reads the file or starts empty. GetID, SetID and RemoveID
 * look up, create or drop VPR records through FindVPR. Save writes the whole list back.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
  [XmlRoot("ProfileSettings")]
  public class ProfileSettings
  {
    static public Guid USE_INTERNAL;

    /// <summary>
    /// The choices are kept in ProfileSettings.xml in the machine-wide application data folder.
    /// </summary>
    static XmlSerializer xml = new XmlSerializer (typeof (ProfileSettings));
    static string path = Path.Combine (IOConstants.ZALRAFEN_APP_DATA_PATH, "ProfileSettings.xml");
    static public ProfileSettings Load ()
    {
      try
      {
        using (StreamReader sr = new StreamReader (path))
        {
          ProfileSettings settings = xml.Deserialize (sr) as ProfileSettings;
          if (settings != null)
            return settings;
        }
      }
      catch (FileNotFoundException)
      {}

      // Reached when the file is missing or deserialises to null; other read errors are not
      // caught.
      return new ProfileSettings ();
    }

    public void Save ()
    {
      using (StreamWriter sw = new StreamWriter (path, false))
        xml.Serialize (sw, this);
    }

    private VPR FindVPR (string vprFile, bool create)
    {
      foreach (VPR vpr in VPR)
        if (vpr.file.ToLower () == vprFile.ToLower ())
          return vpr;

      if (create == false)
        return null;

      VPR newVpr = new VPR ();
      newVpr.file = vprFile.ToLower ();
      // A record created on demand starts at USE_INTERNAL until the caller overwrites it, as SetID
      // does next.
      newVpr.profile = USE_INTERNAL.ToString("N");
      VPR.Add (newVpr);
      return newVpr;
    }

    public Guid GetID (string vprFile)
    {
      if (VPR != null)
      {
        VPR vpr = FindVPR (vprFile, false);
        if (vpr != null)
          try
          {
            // A profile attribute that is not a valid GUID string falls through to USE_INTERNAL
            // instead of throwing.
            return new Guid (vpr.profile);
          }
          catch(FormatException)
          {
          }
      }
      return USE_INTERNAL;
    }

    public void SetID (string vprFile, Guid ID)
    {
      VPR vpr = FindVPR (vprFile, true);
      vpr.profile = ID.ToString("N");
    }

    public void RemoveID (string vprFile)
    {
      if (VPR != null)
      {
        VPR vpr = FindVPR (vprFile, false);
        if (vpr != null)
          VPR.Remove (vpr);
      }
    }


	  [XmlArrayItem("VPR", typeof(VPR))]
	  public ArrayList VPR = new ArrayList ();
  }

  public class VPR
  {
    [XmlText] public string file;
    /// <summary>
    /// The file path is written as the element text, and the GUID is written as an attribute in
    /// 32-digit form without hyphens.
    /// </summary>
    [XmlAttribute] public string profile;
  }
}
