// Stand-in for the Designer's update check and release notes: the maker's update server
// can't be had, so the check always finds no update and names no server.
using System;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
  /// <summary> The update check of the Help menu and of the automatic check at start. </summary>
  public static class CheckUpdateForm
  {
    /// <summary> Checks for an update of <paramref name="edition"/> and tells the user the result. </summary>
    public static void CheckUpdate(IWin32Window owner, string edition)
    {
      MessageBox.Show(owner, "No update is available for " + edition + " " + Application.ProductVersion + ".", "Check for Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary> The automatic check: speaks only when an update is found, so it stays silent. </summary>
    public static void CheckUpdateAutomatic(IWin32Window owner, string edition)
    {
    }
  }

  /// <summary> Shows the release notes; without the update server there are none but the running version. </summary>
  public class ReleaseNotesForm : Form
  {
    public ReleaseNotesForm()
    {
      Text = "Release Notes";
      StartPosition = FormStartPosition.CenterParent;
      Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = Application.ProductName + " " + Application.ProductVersion });
    }
  }
}
