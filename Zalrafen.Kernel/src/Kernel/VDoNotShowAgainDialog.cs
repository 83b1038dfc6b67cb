/*
 * Remembers which warning messages the user asked never to see again, and shows the others in a
 * task dialog with a footer checkbox. The ignored messages are kept in an in-memory set that is
 * filled lazily from a file in the designer user folder on the first CanShowIgnorableMessage call.
 * Ticking the box adds the message to both the set and that file. Matching uses the exact message
 * text, so any change in wording makes a suppressed message show again.
 */
using System;

namespace Zalrafen.Kernel
{
    internal sealed class VDoNotShowAgainDialog
    {
        /// <summary>
        /// File name under DESIGNER_USER, holding one ignored message per line.
        /// </summary>
        private const string IgnoreFile = "IgnoreDialogs";

        private static System.Collections.Generic.HashSet<string> IgnoreSet = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// WriteIgnoreEntry does nothing while this is false, so a message suppressed before the
        /// first CanShowIgnorableMessage call is never stored.
        /// </summary>
        private static bool Initialized = false;

        [System.ComponentModel.Localizable(false)]
        private static void InitializeIgnoreSet()
        {
            string ignoreFilePath = System.IO.Path.Combine(Zalrafen.Kernel.IO.IOConstants.DESIGNER_USER, IgnoreFile);
            if (System.IO.File.Exists(ignoreFilePath))
            {
                string[] lines = System.IO.File.ReadAllLines(ignoreFilePath);
                if (lines != null && lines.Length > 0)
                {
                    foreach (string item in lines)
                    {
                        // Turns the placeholder characters back into line breaks, so stored
                        // entries compare equal to the original multi-line message text.
                        string itemSave = item.Replace(char.ToString('\u001D'), "\r\n");
                        itemSave = itemSave.Replace(char.ToString('\u001E'), "\n");
                        IgnoreSet.Add(itemSave);
                    }
                }
            }
            // This is set even when the file is missing, so the file is read at most once and a
            // file created later is not loaded.
            Initialized = true;
        }

        [System.ComponentModel.Localizable(false)]
        private static void WriteIgnoreEntry(string entry)
        {
            if (string.IsNullOrWhiteSpace(entry))
                return;

            if (Initialized)
            {
                if (!IgnoreSet.Contains(entry))
                {
                    IgnoreSet.Add(entry);
                }
                try
                {
                    entry = entry.Replace("\r\n", char.ToString('\u001D'));
                    entry = entry.Replace("\n", char.ToString('\u001E'));
                    using (System.IO.StreamWriter w = System.IO.File.AppendText(System.IO.Path.Combine(Zalrafen.Kernel.IO.IOConstants.DESIGNER_USER, IgnoreFile)))
                    {
                        w.WriteLine(entry);
                    }
                }
                catch (Exception ex)
                {
                    // This only logs the failure; the entry stays in the set, so it is still
                    // suppressed for the rest of the session.
                    VLog.Error(nameof(VDoNotShowAgainDialog), "Writing 'IgnoreFile' failed", ex, VPopup.Never);
                }
            }
        }
        
        internal static bool ShowIgnorableMessage(string message, VLevel level, string instruction)
        {
            return ShowIgnorableMessage(message,level,instruction,null,null,null,null);
        }

        internal static bool ShowIgnorableMessage(string message, VLevel level, string instruction, 
            EventHandler cmdClickDelegate, string cmdName , string cmdText)
        {
            return ShowIgnorableMessage(message, level, instruction, cmdClickDelegate, cmdName, cmdText, null);
        }

        internal static bool ShowIgnorableMessage(string message, VLevel level, string instruction, 
            EventHandler cmdClickDelegate, string cmdName, string cmdText, string cmdInstruction)
        {
            // This call also loads the ignore file the first time, which lets the checkbox
            // handling below persist the entry.
            if (CanShowIgnorableMessage(message))
            {
                try
                {
                    Microsoft.WindowsAPICodePack.Dialogs.TaskDialog dialog = new Microsoft.WindowsAPICodePack.Dialogs.TaskDialog();
                    dialog.Caption = level.ToString();
                    dialog.Text = message;
                    dialog.InstructionText = instruction;
                    dialog.FooterCheckBoxText = SR.VLog_do_not_show_this_message_again;
                    dialog.StandardButtons = Microsoft.WindowsAPICodePack.Dialogs.TaskDialogStandardButtons.Ok;
                    dialog.Icon = Microsoft.WindowsAPICodePack.Dialogs.TaskDialogStandardIcon.Warning;

                    // The command link is added only when a click handler is given, so the name
                    // and text arguments may be null otherwise.
                    if(cmdClickDelegate!=null)
                    {
                        var cmd = new Microsoft.WindowsAPICodePack.Dialogs.TaskDialogCommandLink();
                        cmd.Name = cmdName;
                        cmd.Text = cmdText;
                        cmd.Instruction = cmdInstruction;
                        cmd.Click += cmdClickDelegate;
                        dialog.Controls.Add(cmd);
                    }

                    Microsoft.WindowsAPICodePack.Dialogs.TaskDialogResult result = dialog.Show();

                    // FooterCheckBoxChecked is a nullable bool, so only an explicit true counts.
                    if (dialog.FooterCheckBoxChecked == true)
                    {
                        DoNotShowMessageAgain(message);
                    }
                    // True means the dialog was shown, whichever button closed it.
                    return true;
                }
                catch (Exception ex)
                {
                    VLog.Error(nameof(VDoNotShowAgainDialog), "TaskDialog crashed", ex, VPopup.Never);
                }
            }
            // Reached when the message is blank, already ignored, or the dialog threw.
            return false;
        }

        internal static bool CanShowIgnorableMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            if(!Initialized)
                InitializeIgnoreSet();

            if (IgnoreSet.Contains(message))
            {
                return false;
            }
            return true;            
        }

        internal static void DoNotShowMessageAgain(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            // A message that is already in the set is skipped, so it is not appended to the file
            // twice.
            if (!IgnoreSet.Contains(message))
            {
                WriteIgnoreEntry(message);
            }
        }
    }
}
