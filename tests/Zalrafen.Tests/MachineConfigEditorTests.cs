/*
 * Drives the Designer's Machine Configuration dialog through reflection. RunDialog hooks the
 * ConfigForm through DesignerProjectTests.When, selects each page in the list, edits it and closes
 * the dialog with a named button. It then invokes IxsaZa's EditMachineConfig, which shows the
 * dialog and returns whether it saved. The first test edits every page, saves, reloads the file
 * and checks each value, then cancels an edit and checks that the file is unchanged. Both the file
 * and MachineConfig.CONFIG are restored afterwards. The second test adds a board to
 * BroadcastManager's private list and activates two configurations on the VideoOut page in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zalrafen.Config;
using Zalrafen.DeviceIO;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Sys.Broadcast;

namespace Zalrafen.Tests
{
    /// <summary>The Designer's Tools > Machine Config: IxsaZa.Edit.Launch and its pages in the "Machine Configuration" dialog.</summary>
    public class MachineConfigEditorTests
    {
        /// <summary>
        /// Reads a private instance field by name; a misspelt name makes GetField return null and
        /// the call throw.
        /// </summary>
        static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Collects controls depth-first, parent before children, but does not descend into a
        /// NumericUpDown, so its inner text box is never returned as a TextBox.
        /// </summary>
        static IEnumerable<Control> Inputs(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => x is NumericUpDown ? new[] { x } : new[] { x }.Concat(Inputs(x)));

        // Runs the dialog as the menu handler does, edits each page with `edit` (page label, page) and closes it with `button`.
        static bool RunDialog(MethodInfo editMachineConfig, Action<string, Control> edit, string button)
        {
            // Exceptions in the hook are kept rather than thrown, so the button is still clicked
            // and the dialog closes; the exception is rethrown once Invoke returns.
            Exception failure = null;
            DesignerProjectTests.When<ConfigForm>(form =>
            {
                try
                {
                    // The items are copied first, because selecting them happens while they are
                    // enumerated.
                    foreach (ListViewItem item in ((ListView)Field(form, "listView1")).Items.Cast<ListViewItem>().ToList())
                    {
                        item.Selected = true;
                        // The page to edit is read from panEdit after its item is selected.
                        edit(item.Text, ((Panel)Field(form, "panEdit")).Controls[0]);
                    }
                }
                catch (Exception ex) { failure = ex; }
                ((Button)Field(form, button)).PerformClick();
            });
            DesignerProjectTests.ForgetConfigDialogOwner();
            using (var owner = new Form())
            {
                // Returns once the hook has clicked the button; the bool is the dialog's saved
                // result.
                bool saved = (bool)editMachineConfig.Invoke(null, new object[] { owner });
                if (failure != null) throw failure;
                return saved;
            }
        }

        [Fact]
        public void MachineConfigCommandSavesEveryPageAndCancelKeepsTheFile()
        {
            string file = Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH, "MachineConfig2");
            // null marks that no file existed, and the finally block then deletes the file instead
            // of restoring it.
            byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
            MachineConfig config = MachineConfig.CONFIG;
            // as Mainform.Commands.cs's Tools > Machine Config handler finds the editor
            MethodInfo edit = Assembly.Load("IxsaZa").GetType("IxsaZa.Edit.Launch", false).GetMethod("EditMachineConfig", BindingFlags.Public | BindingFlags.Static);
            try
            {
                // A new MachineConfig ensures that every value checked after reloading comes from
                // the edits or from a new config.
                MachineConfig.CONFIG = new MachineConfig();
                var pages = new List<string>();
                Assert.True(RunDialog(edit, (label, page) =>
                {
                    pages.Add(page.GetType().Name);
                    var inputs = Inputs(page).ToList();
                    switch (label)
                    {
                        case "Machine ID": inputs.OfType<TextBox>().First().Text = "Studio 7"; break;
                        // Per the assertion below, index 2 is saved as TC_25_00.
                        case "Timing": inputs.OfType<ComboBox>().First().SelectedIndex = 2; break;
                        case ".Net": inputs.OfType<NumericUpDown>().First().Value = 19300; break;
                        // A backslash followed by n is typed in; it reads back as a newline
                        // character.
                        case "CLI / Text": inputs.OfType<TextBox>().First().Text = "\\n"; break;
                        case "OSC": inputs.OfType<TextBox>().First().Text = "239.1.2.3"; break;
                        case "Miranda/Vertigo": inputs.OfType<CheckBox>().First().Checked = false; break;
                    }
                }, "btOk"));
                // The seven pages appear in list order; the last, MC_VideoOut, gets no edit.
                Assert.Equal(new[] { "MC_MachineId", "MC_Timing", "MC_RemotingDotNet", "MC_RemotingCli", "MC_RemotingOsc", "MC_RemotingMiranda", "MC_VideoOut" }, pages);

                // CONFIG is cleared so that LoadCONFIG must read the values from the saved file.
                MachineConfig.CONFIG = null;
                Assert.True(MachineConfig.LoadCONFIG());
                MachineConfig loaded = MachineConfig.CONFIG;
                Assert.Equal("Studio 7", loaded.General.Name);
                Assert.Equal(VTimeCodeType.TC_25_00, loaded.Timing.TimeCodeType);
                Assert.Equal(19300, loaded.RemotingDotNet.Port);
                Assert.Equal("\n", loaded.RemotingCli.CmdSep);
                // LineSep was not edited and reads back as CR LF.
                Assert.Equal("\r\n", loaded.RemotingCli.LineSep);
                Assert.Equal("239.1.2.3", loaded.RemotingOsc.Multicast);
                Assert.False(loaded.RemotingMiranda.Enabled);
                // The Miranda port was not edited, so only the checkbox changes that page.
                Assert.Equal(4000, loaded.RemotingMiranda.Port);

                // The bytes written by OK; a cancelled edit of Machine ID must leave them
                // unchanged.
                byte[] saved = File.ReadAllBytes(file);
                Assert.False(RunDialog(edit, (label, page) =>
                {
                    if (label == "Machine ID") Inputs(page).OfType<TextBox>().First().Text = "Studio 8";
                }, "btCancel"));
                Assert.Equal(saved, File.ReadAllBytes(file));
            }
            finally
            {
                // Restores the file as it was before the test, or removes it if there was none.
                if (before != null) File.WriteAllBytes(file, before); else File.Delete(file);
                MachineConfig.CONFIG = config;
            }
        }

        /// <summary>
        /// VideoOut page, with a DVS board that keys externally and internally: a configuration with
        /// external additive key, activated while the page still shows an internal key, keeps its mode.
        /// </summary>
        [Fact]
        public void VideoOutKeepsTheKeyModeOfTheActivatedConfiguration()
        {
            // Both private static lists are reached by reflection; the board added to
            // boardsOrdered is removed again in finally.
            var boards = (List<BoardDescriptor>)typeof(BroadcastManager).GetField("boardsOrdered", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var vendors = (List<IBoardVendor>)typeof(BroadcastManager).GetField("vendors", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // as DVS_Vendor lists a Centaurus II with key channel and mixer licences
            var board = new BoardDescriptor(vendors.Single(v => v.Name == "DVS"), "Centaurus II PCIe (#1)", BoardOperationModes.Fullscreen | BoardOperationModes.AllKeys, VideoFormat.SD, "DVS,0", new BoardInputDescriptor[0], 0);
            boards.Add(board);
            try
            {
                using (var form = new Form())
                {
                    // The page is created by reflection and hosted on a shown form, so its
                    // controls exist before Activate.
                    var page = (Control)Activator.CreateInstance(Assembly.Load("IxsaZa").GetType("IxsaZa.Edit.MC_VideoOut"));
                    form.Controls.Add(page);
                    form.Show();
                    var shown = (BroadcastConfiguration)Activator.CreateInstance(board.Vendor.ConfigurationClass);
                    shown.SetDefault(board);
                    shown.OperationMode = BoardOperationModes.INT_KEY;
                    ((IConfigEditor)page).Activate(shown);
                    // Activating a configuration whose mode the page can show leaves that mode as
                    // it is.
                    Assert.Equal(BoardOperationModes.INT_KEY, shown.OperationMode);

                    var loaded = (BroadcastConfiguration)Activator.CreateInstance(board.Vendor.ConfigurationClass);
                    loaded.SetDefault(board);
                    // Activated while the page still shows INT_KEY, the page must not overwrite
                    // this configuration's mode with the one it shows.
                    loaded.OperationMode = BoardOperationModes.EXT_KEY_ADDITIVE;
                    ((IConfigEditor)page).Activate(loaded);
                    Assert.Equal(BoardOperationModes.EXT_KEY_ADDITIVE, loaded.OperationMode);
                }
            }
            finally { boards.Remove(board); }
        }
    }
}
