using System;

namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// This class provides access to hardware profiles.
  /// </summary>
  public sealed class ActiveProfile
  {
    /// <summary>
    /// Default Hardware profile.
    /// </summary>
    public static IProfile DEFAULT;

    private static IProfile profile;

    /// <summary>
    /// Invoked when a new profile is set.
    /// </summary>
    public static event EventHandler ProfileChanged;

    private ActiveProfile()
    {
    }

    /// <summary>
    /// Returns the Hardware Profile that is currently selected.
    /// </summary>
    public static IProfile Profile
    {
      get
      {
        return profile;
      }
    }

    /// <summary>
    /// Sets the Hardware Profile that is currently selected.
    /// </summary>
    public static void SetProfile(IProfile profile, bool defaultFallback)
    {
      if (profile == null && defaultFallback)
      {
        // Use Default as fallback!
        VLog.Warning("Hardware Profile", "couldn't find selected Hardware Profile. Using Default", VPopup.Always);

        // Uses a clone so the selected profile never shares state with DEFAULT; this throws if
        // DEFAULT is unset or cannot be cloned.
        profile = (IProfile)((ICloneable)DEFAULT).Clone();
      }
      
      // Uses reference comparison, so setting the same instance again does not raise the event.
      if (ActiveProfile.profile != profile)
      {
        ActiveProfile.profile = profile;

        if (ProfileChanged != null)
        {
          try
          {
            // Exceptions thrown by handlers are swallowed, and any handler after the one that
            // threw is not called.
            ProfileChanged(typeof(ActiveProfile), EventArgs.Empty);
          }
          catch { }
        }
      }
    }
  }
}
