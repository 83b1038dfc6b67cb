using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using System.Xml;
using Tasks = System.Threading.Tasks;
using static Zalrafen.Kernel.Tools.PerfMon;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.WindowsAPICodePack.Dialogs;
using Zalrafen.License;
using Zalrafen.License.Flow;
using System.Linq;
using Zalrafen.Utilities;
using Zalrafen.Network.Configuration;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using System.Threading.Tasks;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel
{
	/// <summary>
	/// This class provides an interface to log event messages to an external windwo
	/// and optionally to a legacy-file
	/// </summary>
	[Localizable(false)]
	public sealed class VLog
	{
		public static bool Design = false;
		public static bool Enabled = false;
		public static bool IsFatalLevel = false;
		public static bool IsErrorLevel = false;
		public static bool IsWarningLevel = false;
		public static bool IsInfoLevel = false;
		public static bool IsDebugLevel = false;
		public static bool IsDebugFFmpegLevel = false;

		public static int WriteInfoLevelDelay { get; private set; } = 30;
		static int InfoMsgCount = 0;

		private static VLevel maxLevel = VLevel.None;

		private static Stream lastFileOutputStream;

		public static void SetFileOutput(string path, bool doNotOverwrite, bool backupOldLogs = false, int maxLogFiles = 0) {

			// Close old one
			if (lastFileOutputStream != null) {
				// Only the stream this class opened is closed. A writer assigned through Output is
				// replaced below but not closed here.
				lastFileOutputStream.Close();
			}
			lastFileOutputStream = null;

			try {

				// Create dir
				if (!Directory.Exists(Path.GetDirectoryName(path))) {
					// The log's directory is created before any backup or open, because both need
					// it to exist.
					Directory.CreateDirectory(Path.GetDirectoryName(path));
				}

				if (backupOldLogs) {
					BackupOldLogs(path, maxLogFiles);
				}

				// Open
				FileMode fm = FileMode.Create;
				// After a backup the old file has been moved away, so CreateNew is used. If the
				// move failed, CreateNew throws, and the catch below logs the error with no file
				// open.
				if (backupOldLogs) {
					fm = FileMode.CreateNew;
				} else if (doNotOverwrite) {
					fm = FileMode.Append;
				}

				lastFileOutputStream = File.Open(path, fm, FileAccess.Write, FileShare.Read);

				output = new StreamWriter(lastFileOutputStream);

				// Write DelayLists
				if (PreInitLogs.Count > 0) {

					foreach (var message in PreInitLogs) {
						// Messages logged before the file existed are written with their original
						// timestamps, using the Format that is current now. So a later switch to
						// Debug gives them millisecond precision too.
						output.WriteLine(Format, message.Item1, message.Item2, message.Item3);
					}
					output.Flush();
				}

			} catch (Exception ex) {
				// At this point output is null, so this error itself goes to the replay list and
				// the console, and no popup is shown.
				VLog.Error(global::SR.VLOG_Log, "Error creating log file: " + path, ex, VPopup.Never);
			}
		}


		public static bool NoUI { get; set; }

		/// <summary>
		/// Renames the current log to "&lt;name&gt;_&lt;yyyy_MM_dd__HH_mm&gt;.log", using the
		/// file's last access time. Example: app.log accessed at 14:05 becomes
		/// app_2020_01_31__14_05.log. When maxLogFiles &gt; 0, it then prunes old backups. All
		/// failures are swallowed, so a failed backup never stops logging.
		/// </summary>
		private static void BackupOldLogs(string logPath, int maxLogFiles) {
			try {
				string logDirAndFilenames;
				var fileInfo = new System.IO.FileInfo(logPath);
				// The base name without its extension. It is the prefix for both the backup names
				// and the pruning pattern.
				logDirAndFilenames = fileInfo.Name.Replace(fileInfo.Extension, "");
				if (fileInfo.Exists) {
					string creationdate = fileInfo.LastAccessTime.ToString("yyyy_MM_dd__HH_mm") ?? "";

					var backupName = Path.Combine(Path.GetDirectoryName(logPath), logDirAndFilenames + "_" + creationdate + ".log");

					try {

						// If the minute-stamped name is taken, suffixes __1 to __9 are tried in
						// turn. If all of them fail, the file stays where it is.
						File.Move(logPath, backupName);
					} catch (IOException) {
						for (int i = 1; i < 10; i++) {
							backupName = Path.Combine(Path.GetDirectoryName(logPath), string.Format("{0}_{1}__{2}.log",
								logDirAndFilenames, creationdate, i));
							try {
								File.Move(logPath, backupName);
								break;
							} catch { }
						}
					}
				}
				if (maxLogFiles > 0) {
					// Backups are searched in IOConstants.LOGS, not in the directory of logPath.
					// The pattern needs an underscore after the base name, so the live log itself
					// never matches.
					var logs = new List<string>(Directory.GetFiles(IOConstants.LOGS, logDirAndFilenames + "_*"));
					var removecount = logs.Count - maxLogFiles;
					if (removecount > 0) {
						// Ordinal sort puts the stamps oldest first, so the oldest are deleted.
						// Example: 12 backups with maxLogFiles 10 deletes the first 2, leaving 10.
						logs.Sort((a, b) => { return a.CompareTo(b); });
						for (int i = 0; i < removecount; i++) {
							File.Delete(logs[i]);
						}
					}
				}
			} catch (Exception) { }
		}

		/// <summary>
		/// Both switches are checked for every argument, so -log and -logwrite can be mixed freely.
		/// Arguments are trimmed and lower-cased before matching. Unknown arguments are ignored,
		/// and for repeated options the last one wins. Returns the arguments that are no -log/-logwrite options.
		/// </summary>
		public static string[] ParseArgs(string[] args) {
			var rest = new System.Collections.Generic.List<string>();
			// Check Args
			if (args != null && args.Length > 0) {
				for (int i = 0; i < args.Length; i++) {
					string arg = args[i].ToLower(CultureInfo.InvariantCulture).Trim();
					if (!arg.StartsWith("-log:") && !arg.StartsWith("-logwrite:")) rest.Add(args[i]);

					switch (arg) {
						case "-log:0":
						case "-log:none":
							VLog.MaxLevel = VLevel.None;
							break;
						case "-log:1":
						case "-log:fatal":
							VLog.MaxLevel = VLevel.Fatal;
							break;
						case "-log:2":
						case "-log:error":
							VLog.MaxLevel = VLevel.Error;
							break;
						case "-log:3":
						case "-log:warning":
							VLog.MaxLevel = VLevel.Warning;
							break;
						case "-log:4":
						case "-log:info":
							VLog.MaxLevel = VLevel.Info;
							break;
						case "-log:5":
						case "-log:debug":
							VLog.MaxLevel = VLevel.Debug;
							break;
						case "-log:6":
						case "-log:debugff":
							VLog.MaxLevel = VLevel.DebugFFmpeg;
							break;
					}
					switch (arg) {
						case "-logwrite:0":
						case "-logwrite:none":
							VLog.MaxWriteLevelDelayed = VLevel.None;
							break;
						case "-logwrite:1":
						case "-logwrite:fatal":
							VLog.MaxWriteLevelDelayed = VLevel.Fatal;
							break;
						case "-logwrite:2":
						case "-logwrite:error":
							VLog.MaxWriteLevelDelayed = VLevel.Error;
							break;
						case "-logwrite:3":
						case "-logwrite:warning":
							VLog.MaxWriteLevelDelayed = VLevel.Warning;
							break;
						case "-logwrite:4":
						case "-logwrite:info":
							VLog.MaxWriteLevelDelayed = VLevel.Info;
							break;
						case "-logwrite:5":
						case "-logwrite:debug":
							VLog.MaxWriteLevelDelayed = VLevel.Debug;
							break;
						case "-logwrite:6":
						case "-logwrite:debugff":
							VLog.MaxWriteLevelDelayed = VLevel.DebugFFmpeg;
							break;
					}
				}
			}
			return rest.ToArray();
		}

		/// <summary>
		/// Write level that takes effect only after WriteInfoLevelDelay Info messages. Until then
		/// MaxWriteLevel stays at Debug.
		/// </summary>
		public static VLevel MaxWriteLevelDelayed = VLevel.Debug;
		public static VLevel MaxWriteLevel {
			get; private set;
		} = VLevel.Debug;

		/// <summary>
		/// All messages lower than this level will be silently ignored.
		/// </summary>
		public static VLevel MaxLevel {
			get {
				return maxLevel;
			}
			// The Is*Level flags are cumulative: any level enables every level below it. Enabled
			// is true for any value from None upward. Debug and above switch to millisecond
			// timestamps and enable debug logging in AltonaLite.
			set {
				maxLevel = value;

				Enabled = (VLevel.None <= value);
				IsFatalLevel = (VLevel.Fatal <= value);
				IsErrorLevel = (VLevel.Error <= value);
				IsWarningLevel = (VLevel.Warning <= value);
				IsInfoLevel = (VLevel.Info <= value);
				IsDebugLevel = (VLevel.Debug <= value);
				IsDebugFFmpegLevel = (VLevel.DebugFFmpeg <= value);

				if (value < VLevel.Debug) {
					Format = FormatNorm;
				} else {
					Format = FormatDbg;
				}

				AltonaLite.EnableLogLevelDebug(VLevel.Debug <= value);
			}
		}

		/// <summary>
		/// The Parent window is used by the static Popup(s) to center and set the modal ownership
		/// </summary>
		static private IWin32Window parentWindow = null;

		/// <summary>
		/// Gets or sets the _ parent window.
		/// </summary>
		/// <value>The _ parent window.</value>
		static public IWin32Window ParentWindow {
			get { return parentWindow; }
			set { parentWindow = value; }
		}

		public static event EventHandler OnShowingPopup;

		static List<Tuple<DateTime, String, String>> PreInitLogs = new List<Tuple<DateTime, String, String>>();

		static TextWriter output = null;

		static TextWriter outputVisual = Console.Out;

		public static TextWriter Output {
			get {
				return output;
			}
			set {
				output = value;
			}
		}

		/// <summary>
		/// The writer to use for live updates. Is set to console window
		/// </summary>
		public static TextWriter OutputVisual { get { return outputVisual; } }

		#region Log components
		/// <summary>
		/// A fatal error has occured, the user should be notified,
		/// the component pipeline has been broken
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		/// <param name="popup"></param>
		public static void Fatal(string module, string message, VPopup popup) {
			// The message is written first, so it reaches the file even if the popup blocks or
			// fails. The popup is raised before the live view call so the view can mark the entry
			// as popped up.
			Write(VLevel.Fatal, string.Format("{0} {1}", module, message));

			var hasPopup = Popup(VLevel.Fatal, module, message, null, popup);
			VisualLog(VLevel.Fatal, module, message, Guid.Empty, hasPopup);
		}

		/// <summary>
		/// A fatal error has occured, the user should be notified,
		/// the component pipeline has been broken
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		/// <param name="ex">Exception</param>
		/// <param name="popup"></param>
		public static void Fatal(string module, string message, Exception ex, VPopup popup = VPopup.Never) {
			// The file line carries the full exception chain. The popup gets the bare message, and
			// the exception is shown in its details.
			Write(VLevel.Fatal, string.Format("{0} {1} {2}", module, message, GetExceptionMessages(ex)));

			bool hasPopup = Popup(VLevel.Fatal, module, message, ex, popup);
			VisualLog(VLevel.Fatal, module, string.Format("{0}: {1}", message, VLog.GetExceptionMessages(ex)), Guid.Empty, hasPopup);
		}

		/// <summary>
		/// A fatal error has occured, the user should be notified,
		/// the component pipeline has been broken
		/// </summary>
		/// <param name="component">Original source of message</param>
		/// <param name="message">Message</param>
		/// <param name="popup"></param>
		public static void Fatal(IVComponent component, string message, VPopup popup) {
			Guid id;
			string module = VLog.GetModule(component, out id);

			VLog.Write(VLevel.Fatal, string.Format("{0} {1}", module, message));

			bool hasPopup = Popup(VLevel.Fatal, module, message, null, popup);
			VisualLog(VLevel.Fatal, module, message, id, hasPopup);
		}

		/// <summary>
		/// A fatal error has occured, the user should be notified,
		/// the component pipeline has been broken
		/// </summary>
		/// <param name="component">Original source of message</param>
		/// <param name="message">Message</param>
		/// <param name="ex">Exception</param>
		/// <param name="popup"></param>
		public static void Fatal(IVComponent component, string message, Exception ex, VPopup popup) {
			Guid id;
			string module = VLog.GetModule(component, out id);
			VLog.Write(VLevel.Fatal, string.Format("{0} {1} {2}", module, message, GetExceptionMessages(ex)));

			bool hasPopup = Popup(VLevel.Fatal, module, message, ex, popup);
			VisualLog(VLevel.Fatal, module, string.Format("{0}: {1}", message, VLog.GetExceptionMessages(ex)), id, hasPopup);
		}

		/// <summary>
		/// An unexpected error has occured. the user should be notified,
		/// in most cases it is permissable to continue with work.
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		/// <param name="popup"></param>
		public static void Error(string module, string message, VPopup popup) {
			Write(VLevel.Error, string.Format("{0} {1}", module, message));

			var hasPopup = Popup(VLevel.Error, module, message, null, popup);
			VisualLog(VLevel.Error, module, message, Guid.Empty, hasPopup);
		}

		/// <summary>
		/// An unexpected error has occured. the user should be notified,
		/// in most cases it is permissable to continue with work.
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		/// <param name="ex">Exception</param>
		/// <param name="popup"></param>
		public static void Error(string module, string message, Exception ex, VPopup popup = VPopup.Never) {

			Write(VLevel.Error, string.Format("{0} {1} {2}", module, message, GetExceptionMessages(ex)));

			bool hasPopup = Popup(VLevel.Error, module, message, ex, popup);
			VisualLog(VLevel.Error, module, string.Format("{0}: {1}", message, VLog.GetExceptionMessages(ex)), Guid.Empty, hasPopup);
		}

		/// <summary>
		/// An unexpected error has occured. the user should be notified,
		/// in most cases it is permissable to continue with work.
		/// </summary>
		/// <param name="component">Original source of message</param>
		/// <param name="message">Message</param>
		/// <param name="popup"></param>
		public static void Error(IVComponent component, string message, VPopup popup) {
			Guid id;
			string module = VLog.GetModule(component, out id);

			Write(VLevel.Error, string.Format("{0} {1}", module, message));

			bool hasPopup = Popup(VLevel.Error, module, message, null, popup);
			VisualLog(VLevel.Error, module, message, id, hasPopup);
		}

		/// <summary>
		/// An unexpected error has occured. the user should be notified,
		/// in most cases it is permissable to continue with work.
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		/// <param name="popup"></param>
		public static void Error(Guid id, string module, string message, VPopup popup) {
			Write(VLevel.Error, string.Format("{0} {1}", module, message));

			var hasPopup = Popup(VLevel.Error, module, message, null, popup);
			VisualLog(VLevel.Error, module, message, id, hasPopup);
		}


		/// <summary>
		/// An unexpected error has occured. the user should be notified,
		/// in most cases it is permissable to continue with work.
		/// </summary>
		/// <param name="component">Original source of message</param>
		/// <param name="message">Message</param>
		/// <param name="ex">Exception</param>
		/// <param name="popup"></param>
		public static void Error(IVComponent component, string message, Exception ex, VPopup popup = VPopup.Never) {
			Guid id;
			string module = VLog.GetModule(component, out id);

			Write(VLevel.Error, string.Format("{0} {1} {2}", module, message, VLog.GetExceptionMessages(ex)));

			bool hasPopup = Popup(VLevel.Error, module, message, ex, popup);
			VisualLog(VLevel.Error, module, string.Format("{0}: {1}", message, VLog.GetExceptionMessages(ex)), id, hasPopup);
		}

		/// <summary>
		/// A user level error has occured. the user should be notified,
		/// in most cases it is permissable to continue with work.
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		/// <param name="popup"></param>
		public static void Warning(string module, string message, VPopup popup) {
			Write(VLevel.Warning, string.Format("{0} {1}", module, message));

			var hasPopup = Popup(VLevel.Warning, module, message, null, popup);
			VisualLog(VLevel.Warning, module, message, Guid.Empty, hasPopup);
		}

		/// <summary>
		/// An unexpected error has occured. the user should be notified,
		/// in most cases it is permissable to continue with work.
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		/// <param name="ex">Exception</param>
		/// <param name="popup"></param>
		public static void Warning(string module, string message, Exception ex, VPopup popup = VPopup.Never) {
			Write(VLevel.Warning, string.Format("{0} {1} {2}", module, message, GetExceptionMessages(ex)));

			bool hasPopup = Popup(VLevel.Warning, module, message, ex, popup);
			VisualLog(VLevel.Warning, module, string.Format("{0}: {1}", message, VLog.GetExceptionMessages(ex)), Guid.Empty, hasPopup);
		}

		/// <summary>
		/// An unexpected error has occured. the user should be notified,
		/// in most cases it is permissable to continue with work.
		/// </summary>
		/// <param name="component">Original source of message</param>
		/// <param name="message">Message</param>
		/// <param name="popup"></param>
		public static void Warning(IVComponent component, string message, VPopup popup) {
			Guid id;
			string module = VLog.GetModule(component, out id);

			Write(VLevel.Warning, string.Format("{0} {1}", module, message));

			bool hasPopup = Popup(VLevel.Warning, module, message, null, popup);
			VisualLog(VLevel.Warning, module, message, id, hasPopup);
		}

		/// <summary>
		/// An unexpected error has occured. the user should be notified,
		/// in most cases it is permissable to continue with work.
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		/// <param name="popup"></param>
		public static void Warning(Guid id, string module, string message, VPopup popup) {
			Write(VLevel.Warning, string.Format("{0} {1}", module, message));

			var hasPopup = Popup(VLevel.Warning, module, message, null, popup);
			VisualLog(VLevel.Warning, module, message, id, hasPopup);
		}


		/// <summary>
		/// An unexpected error has occured. the user should be notified,
		/// in most cases it is permissable to continue with work.
		/// </summary>
		/// <param name="component">Original source of message</param>
		/// <param name="message">Message</param>
		/// <param name="ex">Exception</param>
		/// <param name="popup"></param>
		public static void Warning(IVComponent component, string message, Exception ex, VPopup popup = VPopup.Never) {
			Guid id;
			string module = VLog.GetModule(component, out id);

			Write(VLevel.Warning, string.Format("{0} {1} {2}", module, message, VLog.GetExceptionMessages(ex)));

			bool hasPopup = Popup(VLevel.Warning, module, message, ex, popup);
			VisualLog(VLevel.Warning, module, string.Format("{0}: {1}", message, VLog.GetExceptionMessages(ex)), id, hasPopup);
		}

		/// <summary>
		/// informational message, the user is unlikely to care about this, it is more indented for us
		/// </summary>
		/// <param name="message">Message</param>
		public static void Info(string message) { Info("", message, VPopup.Never); }


		/// <summary>
		/// informational message, the user is unlikely to care about this, it is more indented for us
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		public static void Info(string module, string message) { Info(module, message, VPopup.Never); }

		/// <summary>A warning without a popup.</summary>
		public static void Warning(string module, string message) { Warning(module, message, VPopup.Never); }

		/// <summary>A warning without a popup.</summary>
		public static void Warn(string module, string message) { Warning(module, message, VPopup.Never); }

		/// <summary>An error without a popup.</summary>
		public static void Error(string module, string message) { Error(module, message, VPopup.Never); }

		/// <summary>An error of a component without a popup.</summary>
		public static void Error(IVComponent component, string message) { Error(component, message, VPopup.Never); }
		public static void Error(Guid id, string module, string message) { Error(id, module, message, VPopup.Never); }

		/// <summary>The parts of the kernel whose assertions are logged.</summary>
		public enum DebugChannel
		{
			Resources,
		}

		/// <summary>Logs a debug message on the channel when the condition does not hold.</summary>
		public static void Assert(DebugChannel channel, bool condition, string message)
		{
			if (!condition)
				Debug(channel.ToString(), "Assertion failed: " + message);
		}

		/// <summary>
		/// Measures a block (using): its duration is logged as a debug message of the module when
		/// the returned object is disposed.
		/// </summary>
		public static IDisposable Time(string module, [CallerMemberName] string what = null)
		{
			return new TimeMeasure(module, what);
		}

		private sealed class TimeMeasure : IDisposable
		{
			readonly string module, what;
			readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();

			public TimeMeasure(string module, string what)
			{
				this.module = module;
				this.what = what;
			}

			public void Dispose()
			{
				if (watch.IsRunning)
				{
					watch.Stop();
					Debug(module, string.Format("{0} took {1} ms", what, watch.ElapsedMilliseconds));
				}
			}
		}

		/// <summary>
		/// informational message, the user is unlikely to care about this, it is more indented for us
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		/// <param name="popup"></param>
		public static void Info(string module, string message, VPopup popup) {
			Write(VLevel.Info, string.Format("{0} {1}", module, message));

			var hasPopup = VLog.Popup(VLevel.Info, module, message, null, popup);
			VisualLog(VLevel.Info, module, message, Guid.Empty, hasPopup);
		}

		/// <summary>
		/// informational message, the user is unlikely to care about this, it is more indented for us
		/// </summary>
		/// <param name="component">Original source of message</param>
		/// <param name="message">Message</param>
		public static void Info(IVComponent component, string message) { Info(component, message, VPopup.Never); }

		/// <summary>
		/// informational message, the user is unlikely to care about this, it is more indented for us
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		public static void Info(Guid id, string module, string message, VPopup popup) {
			Write(VLevel.Info, string.Format("{0} {1}", module, message));

			var hasPopup = Popup(VLevel.Info, module, message, null, popup);
			VisualLog(VLevel.Info, module, message, id, hasPopup);
		}

		/// <summary>
		/// informational message, the user is unlikely to care about this, it is more indented for us
		/// </summary>
		/// <param name="component">Original source of message</param>
		/// <param name="message">Message</param>
		/// <param name="popup"></param>
		public static void Info(IVComponent component, string message, VPopup popup) {
			Guid id;
			string module = VLog.GetModule(component, out id);

			Write(VLevel.Info, string.Format("{0} {1}", module, message));

			bool hasPopup = Popup(VLevel.Info, module, message, null, popup);
			VisualLog(VLevel.Info, module, message, id, hasPopup);
		}

		/// <summary>
		/// Debug level message, this is even less important than info level messages. The user is very unlikely to care about 
		/// this debug messages exist to aid in real-time debugging.
		/// </summary>
		/// <param name="message">Message</param>
		public static void Debug(string message) { Debug("", message); }

		/// <summary>
		/// Debug level message, this is even less important than info level messages. The user is very unlikely to care about 
		/// this debug messages exist to aid in real-time debugging.
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		public static void Debug(string module, string message) {
			Write(VLevel.Debug, string.Format("{0} {1}", module, message));
			VisualLog(VLevel.Debug, module, message, Guid.Empty, false);
		}

		/// <summary>
		/// Debug level message, this is even less important than info level messages. The user is very unlikely to care about 
		/// this debug messages exist to aid in real-time debugging.
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		public static void Debug(Guid id, string module, string message) {
			Write(VLevel.Debug, string.Format("{0} {1}", module, message));
			VisualLog(VLevel.Debug, module, message, id, false);
		}

		/// <summary>
		/// Debug level message, this is even less important than info level messages. The user is very unlikely to care about 
		/// this debug messages exist to aid in real-time debugging.
		/// </summary>
		/// <param name="component">Original source of message</param>
		/// <param name="message">Message</param>
		public static void Debug(IVComponent component, string message) {
			Guid id;
			string module = VLog.GetModule(component, out id);

			Write(VLevel.Debug, string.Format("{0} {1}", module, message));
			VisualLog(VLevel.Debug, module, message, id, false);
		}

		/// <summary>
		/// Adds the render timing context: the live time in milliseconds, the cluster frame
		/// counter, whether the call is on the main thread, and the pipe index. The pipe index is
		/// "?" when the component or its site is missing.
		/// </summary>
		internal static void DebugAdv(IVComponent component, string message) {
			var AT = VRenderer.LiveTimeInMS;
			var CC = VCommonRemoting2.Renderer.ClusterFrameCounter;

			string Pipe = "?";
			if (component != null && component.Site != null) Pipe = component.Site.PipeIndexPositive.ToString();

			string module = VLog.GetModule(component, out Guid id);

			Write(VLevel.Debug, string.Format("{0} [AT: {1} CC: {2} MT: {3} Pipe: {4}] {5}", module, AT, CC, VRenderer.IsMainThread, Pipe, message));
			VisualLog(VLevel.Debug, module, string.Format("[AT: {0} CC: {1} MT: {2} Pipe: {3}] {4}", AT, CC, VRenderer.IsMainThread, Pipe, message), id, false);
		}



		/// <summary>
		/// FFmpeg debug level message. This message is logged when VLog.DebugFFmpegLevel is turned on.
		/// </summary>
		/// <param name="message">Message</param>
		public static void DebugFFmpeg(string message) { DebugFFmpeg("", message); }
		/// <summary>
		/// FFmpeg debug level message. This message is logged when VLog.DebugFFmpegLevel is turned on.
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		public static void DebugFFmpeg(string module, string message) {
			// Checked early, so no format string is built when FFmpeg debugging is off.
			if (MaxLevel < VLevel.DebugFFmpeg) return;

			Write(VLevel.DebugFFmpeg, string.Format("{0} {1}", module, message));
			VisualLog(VLevel.DebugFFmpeg, module, message, Guid.Empty, false);
		}

		/// <summary>
		/// FFmpeg debug level message. This message is logged when VLog.DebugFFmpegLevel is turned on.
		/// </summary>
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		public static void DebugFFmpeg(Guid id, string module, string message) {
			if (MaxLevel < VLevel.DebugFFmpeg) return;

			Write(VLevel.DebugFFmpeg, string.Format("{0} {1}", module, message));
			VisualLog(VLevel.DebugFFmpeg, module, message, id, false);
		}

		/// <summary>
		/// FFmpeg debug level message. This message is logged when VLog.DebugFFmpegLevel is turned on.
		/// </summary>
		/// <param name="component">Original source of message</param>
		/// <param name="message">Message</param>
		public static void DebugFFmpeg(IVComponent component, string message) {
			if (MaxLevel < VLevel.DebugFFmpeg) return;

			Guid id;
			string module = VLog.GetModule(component, out id);

			Write(VLevel.DebugFFmpeg, string.Format("{0} {1}", module, message));
			VisualLog(VLevel.DebugFFmpeg, module, message, id, false);
		}

		/// <summary>
		/// log a message at any level
		/// </summary>
		/// <param name="level">The logging level */
		/// <param name="module">Module</param>
		/// <param name="message">Message</param>
		public static void Log(VLevel level, string module, string message, Guid id) {
			Write(level, string.Format("{0} {1}", module, message));
			VisualLog(level, module, message, id, false);
		}

		/// <summary>
		/// The text is logged only when the dialog reports true, and only if writeToLog is set.
		/// </summary>
		public static void ShowIgnorableDialog(string message, string module, string instruction, VLevel level, bool writeToLog) {

			var ret = VDoNotShowAgainDialog.ShowIgnorableMessage(message, level, instruction);

			if (ret && writeToLog)
				VLog.Log(level, module, message, Guid.Empty);
		}


		public static void ShowIgnorableDialogWithURLButton(string message, string module, VLevel level, bool writeToLog, string buttontext, string url) {

			// Failures to open the URL are swallowed, so a bad link never throws out of the
			// dialog's button handler.
			var ret = VDoNotShowAgainDialog.ShowIgnorableMessage(message, level, null,
				new EventHandler((object s, EventArgs e) => { try { Process.Start(url); } catch { } }),
				"Button", buttontext);

			if (ret && writeToLog)
				VLog.Log(level, module, message, Guid.Empty);
		}

		public static void ShowIgnorableDialogWithURLButton(string message, string module, string instruction, VLevel level, bool writeToLog, string buttontext, string url) {

			var ret = VDoNotShowAgainDialog.ShowIgnorableMessage(message, level, instruction,
				new EventHandler((object s, EventArgs e) => { try { Process.Start(url); } catch { } }),
				"Button", buttontext);

			if (ret && writeToLog)
				VLog.Log(level, module, message, Guid.Empty);
		}

		#endregion

		#region Helpers

		/// <summary>
		/// A null component is logged as "Unknown" with an empty id.
		/// </summary>
		private static string GetModule(IVComponent component, out Guid id) {
			if (component == null) {
				id = Guid.Empty;
				return "Unknown";
			} else {
				id = component.ID;
				return component.ToString();
			}
		}

		/// <summary>
		/// Joins the messages of the whole inner-exception chain with " / ". Example: an outer
		/// "Load failed" with inner "Access denied" gives "Load failed / Access denied". A null
		/// Message is shown as &lt;no_error_msg&gt;. Only in test runs outside Design is the
		/// outermost stack trace appended.
		/// </summary>
		private static string GetExceptionMessages(Exception ex) {
			string verbose = "";
			if (ex != null) verbose = ex.StackTrace;

			string norm = "";
			while (ex != null) {
				if (norm != "") norm += " / ";

				if (ex.Message == null) {
					norm += "<no_error_msg>";
				} else {
					norm += ex.Message;
				}
				ex = ex.InnerException;
			}

			if (VLog.Design || !UserStartupOptions.Testing) {
				return norm;
			} else {
				return string.Format("{0}: {1}", norm, verbose);
			}
		}

		#endregion

		/// <summary>
		/// Both the attribute and the explicit lock take the type-level monitor, the same one
		/// VisualLog uses. So a view cannot receive live items while the replay is still running.
		/// </summary>
		/// <summary>Sets the WinForms view; the WPF view stays.</summary>
		public static void SetLogView(VLogView customLogView) {
			SetLogView(customLogView, logViewWPF);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void SetLogView(VLogView customLogView, VLogViewWPF customLogViewWPF) {
			lock (typeof(VLog)) {
				if (logView != customLogView) {
					logView = customLogView;
					if (logView != null) {
						// A newly set view gets the whole replay list first. The level is parsed
						// back from the stored name and stays None if parsing fails. Replayed
						// items carry no module and no source id.
						foreach (Tuple<DateTime, string, string> message in PreInitLogs) {
							VLevel level = VLevel.None;
							Enum.TryParse<VLevel>(message.Item2, true, out level);
							logView.AddItem(level, null, message.Item3, Guid.Empty, false);
						}
					}
				}
				if (logViewWPF != customLogViewWPF) {
					logViewWPF = customLogViewWPF;
					if (logViewWPF != null) {
						foreach (Tuple<DateTime, string, string> message in PreInitLogs) {
							VLevel level = VLevel.None;
							Enum.TryParse<VLevel>(message.Item2, true, out level);
							logViewWPF.AddItem(level, null, message.Item3, Guid.Empty, false);
						}
						return;
					}
				}
			}
		}

		private static VLogView logView = null;
		private static VLogViewWPF logViewWPF = null;


		private static Tools.PerfMon.Token VisualLogToken = new Tools.PerfMon.Token("LogWindow");

		public static Action<int, string, string, Guid> MessageHandler { get; set; }

		/// <summary>
		/// Feeds every live consumer, in this order: the remoting notification, MessageHandler, the
		/// WPF view, then the WinForms view.
		/// </summary>
		private static void VisualLog(VLevel level, string module, string message, Guid source, bool popupShown) {
			using (VisualLogToken.MeasureCpu) {

				Remoting4Server.Notify_Zalrafen_Log(ToLogLevel(level), module, message);

				if (MessageHandler != null) {
					try {
						// Handler exceptions are swallowed, so a failing subscriber cannot break
						// the logging call.
						MessageHandler((int)level, module, message, source);
					} catch (Exception) {
					}
				}


				if (logViewWPF != null) {
					// The null check is repeated under the lock because SetLogView can swap or
					// clear the view between the check and the call.
					lock (typeof(VLog)) {
						if (logViewWPF != null) {
							logViewWPF.AddItem(level, module, message, source, popupShown);
						}
					}
				}
				if (logView != null) {
					lock (typeof(VLog)) {
						if (logView != null) {
							logView.AddItem(level, module, message, source, popupShown);
						}
					}
				}

			}
		}

		/// <summary>
		/// {1,-7} left-pads the level name to 7 characters, the length of "Warning", so message
		/// columns line up. The normal format shows tenths of a second, the debug format
		/// milliseconds.
		/// </summary>
		private static string FormatNorm = "{0:HH:mm:ss.f} {1,-7}: {2}";
		private static string FormatDbg = "{0:HH:mm:ss.fff} {1,-7}: {2}";
		private static string Format = FormatNorm;

		private static HttpClient httpClient = null;

		private static void Write(VLevel level, string message) {
			if (level == VLevel.Info) {
				InfoMsgCount++;
				// The equality test makes the switch happen exactly once, on the 30th Info message
				// with the default delay. Until then MaxWriteLevel stays at Debug, so early
				// start-up detail is written even if a lower delayed level was requested.
				// InfoMsgCount keeps counting after the switch but never matches again.
				if (InfoMsgCount == WriteInfoLevelDelay) {
					MaxWriteLevel = MaxWriteLevelDelayed;
				}
			}

			// This level filter covers only the file, the console and the replay list. VisualLog
			// is called separately by each public method, so live views and MessageHandler get
			// every message they are given, whatever MaxWriteLevel is.
			if (level <= MaxWriteLevel) {

				if (output != null) {
					try {
						output.WriteLine(Format, DateTime.Now, level.ToString(), message);
						output.Flush();
					} catch (ObjectDisposedException) {
						output = null;
					} catch { }
				}
				// Messages are kept for replay when there is no file writer (never set, or dropped
				// after disposal), when neither live view is set, or when exactly one of the two
				// views is set (the XOR). The list is capped at 1000 entries, and later messages
				// are not added to it. It is never cleared here, so the same entries are replayed
				// to each file or view set later.
				if (null == output || (logView == null && logViewWPF == null
					|| ((logView == null) ^ (logViewWPF == null)))) {
					// We keep the lists if...
					//    the output is not set (or is closed)
					//    only View of the two are set
					if (PreInitLogs.Count < 1000)
						PreInitLogs.Add(new Tuple<DateTime, string, string>(DateTime.Now, level.ToString(), message));
				}


				if (outputVisual != null) {
					try {
						outputVisual.WriteLine("{0,-7}: {1}", level.ToString(), message);
						outputVisual.Flush();
					} catch (ObjectDisposedException) {
						// Same rule for the console writer. Once it is disposed, console echo
						// stops for the rest of the process.
						outputVisual = null;
					} catch { }
				}
			}

			var httpC = httpClient;
			if (httpC != null) {
				for (int i = 0; i < 5; i++) {
					PostLog(message + " " + i);
				}


			}
		}

		/// <summary>The remoting's level of a log level: fatal counts as error, all debug levels as debug.</summary>
		private static Zalrafen.Remoting4.LogLevel ToLogLevel(VLevel level) {
			if (level == VLevel.None) return Zalrafen.Remoting4.LogLevel.None;
			if (level <= VLevel.Error) return Zalrafen.Remoting4.LogLevel.Error;
			if (level <= VLevel.Warning) return Zalrafen.Remoting4.LogLevel.Warning;
			if (level <= VLevel.Info) return Zalrafen.Remoting4.LogLevel.Info;
			return Zalrafen.Remoting4.LogLevel.Debug;
		}

		private static void PostLog(string message) {
			var mpContent = new MultipartFormDataContent();
			mpContent.Add(new StringContent("1", Encoding.UTF8), "timestamp_text");
			mpContent.Add(new StringContent("1", Encoding.UTF8), "level_text");
			mpContent.Add(new StringContent("1", Encoding.UTF8), "sourceApp_text");
			mpContent.Add(new StringContent(message, Encoding.UTF8), "message_text");

			var responste = httpClient.PostAsync("http://localhost:" + Ports.VMS2 + "/log/1.0/log", mpContent);
			responste.ConfigureAwait(false);
			responste.ContinueWith(t => {
				mpContent.Dispose();
				if (t.Status == Tasks.TaskStatus.RanToCompletion)
					t.Result.Dispose();
			});
		}

		#region Popup
		private class StoredPopup {
			public VLevel level;
			public string module;
			public string message;
			public Exception ex;
		}

		static ConcurrentQueue<StoredPopup> DeferredPopups = new ConcurrentQueue<StoredPopup>();

		private static UserFeedbackForm userFeedbackForm;

		/// <summary>
		/// The static constructor routes binary-formatter messages into this log. Popups are
		/// allowed only in Design, and only when the sender asks for them.
		/// </summary>
		static VLog() {
			Zalrafen.Native.Net.Reference();

			VBinaryFormatter.MessageHandler = new Action<VBINMessageLevel, string, string, bool>((VBINMessageLevel level, string module, string message, bool popupInDesigner) => {
				switch (level) {
					case VBINMessageLevel.Debug:
						Debug(module, message);
						break;
					case VBINMessageLevel.Info:
						Info(module, message, popupInDesigner ? VPopup.DesignOnly : VPopup.Never);
						break;
					case VBINMessageLevel.Warning:
						Warning(module, message, popupInDesigner ? VPopup.DesignOnly : VPopup.Never);
						break;
					case VBINMessageLevel.Error:
						Error(module, message, popupInDesigner ? VPopup.DesignOnly : VPopup.Never);
						break;
				}
			});

			IInfoExtensions.RegisterToExceedChange((DetailsCopy)null, new EventHandler<ExceedEventArgs>((object s, ExceedEventArgs e) => {
				bool anyExceeded = false;
				bool checkAll = true;
				// For a specific detail, the handler reports it only if that detail is exceeded,
				// and reports only that detail. Without a detail, every exceeded detail is
				// reported. The link to solve licence issues is added only if something was found.
				if (e.ExceededDetail != null) {
					if (!e.ExceededDetail.Values.IsExceeded)
						return;
					checkAll = false;
				}

				IEnumerable<LicDetailValues> exceeded = IInfoExtensions.GetExceeded(DetailsCopy.Create(false).GetDetailValues());
				foreach (LicDetailValues value in exceeded) {
					if (checkAll && value.Values.IsExceeded || !checkAll && value.Detail == e.ExceededDetail.Detail) {
						anyExceeded |= value.Values.IsExceeded;
						Error("License", value.GetExceededMessage(), VPopup.Never);
					}
				}

				if (anyExceeded) {
					Error("License", string.Format("Follow this link to solve license issues: {0}", IInfoExtensions.GetSolveLicenseIssuesUri(exceeded, "issuesbar")), VPopup.Never);
				}
			}));
		}


		/// <summary>
		/// Pops up a window with an error. To have any effect we need the log
		/// level to be higher than the provided level
		/// </summary>
		/// <param name="level">The level.</param>
		/// <param name="module">The module.</param>
		/// <param name="message">The message.</param>
		/// <param name="ex">The ex.</param>
		private static bool Popup(VLevel level, string module, string message, Exception ex, VPopup popup) {
			if (UserStartupOptions.Testing && !Design) return false;
			if (NoUI) return false;
			if (popup != VPopup.Always) {
				if (maxLevel < level) return false;
			}
			if (popup == VPopup.Never) return false;
			if (popup == VPopup.DesignOnly && !Design) return false;

			// While the engine waits for the end of a scene, non-fatal popups are queued instead
			// of blocking. Fatal ones are always shown at once.
			if (EngineApi.WaitingForEndScene()
				&& level != VLevel.Fatal) {
				DeferredPopups.Enqueue(new StoredPopup { level = level, module = module, message = message, ex = ex });
			} else {
				// Queued popups are shown first, so the dialogs appear in the order they were
				// raised.
				DoDeferredPopups();
				DoPopup(level, module, message, ex);
			}
			return true;
		}

		static void DoPopup(VLevel level, string module, string message, Exception ex) {
			TaskDialogStandardIcon icon = 0;
			string caption = global::SR.VLOG_Log;
			string instruction = global::SR.VLOG_Log_0;

			switch (level) {
				case VLevel.Fatal:
					icon = TaskDialogStandardIcon.Error;
					caption = global::SR.VLOG_Fatal_Error;
					instruction = global::SR.VLOG_Fatal_Error_0;
					break;
				case VLevel.Error:
					icon = TaskDialogStandardIcon.Error;
					caption = global::SR.VLOG_Error;
					instruction = global::SR.VLOG_Error_0;
					break;
				case VLevel.Warning:
					icon = TaskDialogStandardIcon.Warning;
					caption = global::SR.VLOG_Warning;
					instruction = global::SR.VLOG_Warning_0;
					break;
				case VLevel.Info:
					icon = TaskDialogStandardIcon.Information;
					caption = global::SR.VLOG_Information;
					instruction = global::SR.VLOG_Information_0;
					break;
				case VLevel.Debug:
					icon = TaskDialogStandardIcon.None;
					caption = global::SR.VLOG_Debug;
					instruction = global::SR.VLOG_Debug_0;
					break;
				case VLevel.DebugFFmpeg:
					icon = TaskDialogStandardIcon.None;
					caption = global::SR.VLOG_Debug_FFmpeg;
					instruction = global::SR.VLOG_Debug_FFmpeg_0;
					break;
			}


			// Any failure while building, showing or sending the dialog is swallowed, so a popup
			// can never throw out of a logging call.
			try {
				var TaskDialog = new TaskDialog() {
					Icon = icon,
					StartupLocation = TaskDialogStartupLocation.CenterScreen,
					Caption = caption,
					InstructionText = string.Format(instruction, module),
					Text = message,
					StandardButtons = TaskDialogStandardButtons.Ok,
					Cancelable = true,
				};

				// Failing to read the owner handle only loses centring and modal ownership, so it
				// is ignored.
				try {
					if (parentWindow != null)
						TaskDialog.OwnerWindowHandle = parentWindow.Handle;
				} catch { }

				string userDetails = null;
				string userEmail = null;

				// Fatal dialogs replace OK with Cancel and add three links. Both report links
				// close the dialog with Yes, and that result is what triggers the send below. Only
				// the feedback link first asks the user for comments and an email address.
				if (level == VLevel.Fatal) {
					bool IsScriptCrash = IsAsyncScriptCrash(level, module, message, ex);
					if (IsScriptCrash) {
						TaskDialog.Text += ": " + global::SR.VLOG_ScriptCrash;
					}

					TaskDialog.StandardButtons = TaskDialogStandardButtons.Cancel;
					TaskDialog.ExpansionMode = TaskDialogExpandedDetailsLocation.ExpandFooter;

					// Report Feedback Button
					var btnrf = new TaskDialogCommandLink("report", "");
					btnrf.Text = global::SR.VLOG_Report_Feedback;
					btnrf.Default = true;
					btnrf.Click += (sender, e) => {
						userDetails = UserFeedbackCrashDetails(out userEmail);

						if (sender is TaskDialogControl dlg
							&& dlg.HostingDialog is TaskDialog) {
							((TaskDialog)dlg.HostingDialog).Close(TaskDialogResult.Yes);
						}
					};
					TaskDialog.Controls.Add(btnrf);


					// Send report button
					var btnr = new TaskDialogCommandLink("report", "");
					btnr.Text = global::SR.VLOG_Report;
					btnr.Click += (sender, e) => {
						if (sender is TaskDialogControl dlg
							&& dlg.HostingDialog is TaskDialog) {
							((TaskDialog)dlg.HostingDialog).Close(TaskDialogResult.Yes);
						}
					};
					TaskDialog.Controls.Add(btnr);


					// Create Report Button
					var btn = new TaskDialogCommandLink("details", "");
					btn.Text = global::SR.VLOG_Report_View;
					btn.Click += (sender, e) => {
						// The preview omits user details, because they are collected only by the
						// feedback link.
						MessageBox.Show(GenerateErrorReport(level, module, message, null, null, ex));
					};
					TaskDialog.Controls.Add(btn);
				}

				if (ex != null) {
					TaskDialog.DetailsCollapsedLabel = global::SR.VLOG_Report_Show_Error_Details;
					TaskDialog.DetailsExpanded = false;
					TaskDialog.DetailsExpandedLabel = global::SR.VLOG_Report_Hide_Error_Details;
					TaskDialog.DetailsExpandedText = GetExceptionMessages(ex);
				}

				// Raised just before the blocking Show, so listeners can prepare for a modal
				// dialog.
				if (OnShowingPopup != null) {
					OnShowingPopup(typeof(VLog), EventArgs.Empty);
				}
				var res = TaskDialog.Show();
				if (res == TaskDialogResult.Yes) {
					if (QualityFeedback(GenerateErrorReport(level, module, message, userDetails, userEmail, ex))) {
						System.Windows.Forms.MessageBox.Show(parentWindow, global::SR.VLOG_Report_Thank_you_for_contribution, global::SR.VLOG_Report_Module, MessageBoxButtons.OK, MessageBoxIcon.None);
					} else {
						System.Windows.Forms.MessageBox.Show(parentWindow, global::SR.VLOG_Report_Error_sending_report, global::SR.VLOG_Report_Module, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Shows and empties all queued popups. It is public so the render loop can flush them once
		/// the scene has ended.
		/// </summary>
		public static void DoDeferredPopups() {
			StoredPopup p;
			while (DeferredPopups.TryDequeue(out p)) {
				VLog.DoPopup(p.level, p.module, p.message, p.ex);
			}
		}

		/// <summary>
		/// Writes the exception, then recurses into the inner exception inside the same element, so
		/// the XML nests one level per inner exception. ToString and StackTrace are guarded
		/// separately because either one can throw.
		/// </summary>
		static void WriteException(XmlTextWriter xml, System.Exception ex, bool inner) {
			if (ex != null) {
				xml.WriteStartElement(inner ? "InnerException" : "Exception");
				xml.WriteAttributeString("Type", ex.GetType().FullName);

				string strToString = "";
				string strStack = "";
				try {
					strToString = ex.ToString();
				} catch (System.Exception ex2) {
					strToString = "Error calling Exception.ToString(): " + ex2.ToString();
				}
				try {
					strStack = ex.StackTrace;
				} catch (System.Exception ex3) {
					strStack = "Error calling Exception.StackTrace: " + ex3.ToString();
				}

				xml.WriteElementString("StackTrace", "", strStack);
				xml.WriteElementString("ToString", "", strToString);

				WriteException(xml, ex.InnerException, true);

				xml.WriteEndElement();
			}
		}

		static string GenerateErrorReport(VLevel level, string module, string message, string userComment, string userEmail, Exception ex) {
			StringWriter buffer = new StringWriter();
			XmlTextWriter xml = new XmlTextWriter(buffer);
			xml.Formatting = Formatting.Indented;

			// Only the outermost exception message is appended to the text. The full chain is
			// written in the Exception element.
			if (ex != null)
				message = string.Format("{0}: {1}", message, ex.Message);

			xml.WriteStartElement("Report");
			xml.WriteAttributeString("Level", level.ToString());
			xml.WriteAttributeString("Date", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));

			string id = LicInfo.GetProductString(typeof(VLog));
			string ver = LicInfo.GetProductString(typeof(VLog), true);

			xml.WriteAttributeString("ID", id);
			xml.WriteAttributeString("Version", ver);

			xml.WriteStartElement("Module");
			if (module != null)
				xml.WriteString(module);
			xml.WriteEndElement();

			xml.WriteStartElement("Message");
			if (message != null)
				xml.WriteString(message);
			xml.WriteEndElement();

			xml.WriteStartElement("UserDetails");
			// The Email attribute is written only when a comment exists, so an email address
			// without a comment is dropped.
			if (userComment != null) {
				xml.WriteAttributeString("Email", userEmail);
				xml.WriteString(userComment);
			}
			xml.WriteEndElement();

			xml.WriteStartElement("OS");
			// A failure to read the OS information writes ERROR rather than aborting the report.
			try { xml.WriteString(LicInfo.OS.ToString()); } catch { xml.WriteString("ERROR"); }
			xml.WriteEndElement();

			WriteException(xml, ex, false);


			xml.WriteEndElement();
			xml.Flush();
			return buffer.ToString();
		}

		/// <summary>
		/// The form is created once and reused. The upload runs off the UI thread, and its result
		/// is reported with a popup that is always shown. A reply without SUCCESS counts as a
		/// failure.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static void UserFeedback(bool? mood) {
			try {
				if (userFeedbackForm == null)
					userFeedbackForm = new UserFeedbackForm();

				if (userFeedbackForm.ShowDialog(parentWindow, mood) == DialogResult.OK) {

					string subject;
					var xml = userFeedbackForm.GetXML(out subject);

					Task.Run(() => {
						if (xml != null) {
							var wc = new WebClient();
							var ver = LicInfo.GetProductString(typeof(VLog));
							wc.Headers["ver"] = ver;
							wc.Headers["subject"] = subject;

							var reqString = UTF8Encoding.UTF8.GetBytes(xml);
							var resByte = wc.UploadData("https://support.example/support/productfeedback.php", "POST", reqString);
							string resString = new StreamReader(new MemoryStream(resByte)).ReadToEnd();

							if (resString.IndexOf("SUCCESS") < 0)
								throw new Exception("Server error: " + resString);
						}
					}).ContinueWith(t => {
						if (t.IsFaulted) {
							Error(global::SR.Feedback_Module, global::SR.E20077, t.Exception.InnerException, VPopup.Always);
						} else {
							VLog.Info(global::SR.Feedback_Module, global::SR.VLOG_Report_Thank_you_for_contribution, VPopup.Always);
						}
					});

				}
			} catch (Exception ex) {
				VLog.Error(global::SR.Feedback_Module, global::SR.E20077, ex, VPopup.DesignOnly);
			}
		}

		/// <summary>
		/// Returns null, with a null email, when the user cancels or the form fails.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static string UserFeedbackCrashDetails(out string userEmail) {
			try {
				if (userFeedbackForm == null)
					userFeedbackForm = new UserFeedbackForm();


				if (userFeedbackForm.ShowDialogCrashDetails(parentWindow) == DialogResult.OK) {
					var comment = userFeedbackForm.GetUserTextAndEmail(out userEmail);

					return comment;
				}
			} catch (Exception ex) {
				VLog.Error(global::SR.Feedback_Module, "Error getting user feedback!", ex, VPopup.DesignOnly);
			}

			userEmail = null;
			return null;
		}

		/// <summary>
		/// Returns true only if the server reply contains SUCCESS. Any exception returns false, so
		/// the caller can show the send-error message.
		/// </summary>
		private static bool QualityFeedback(string message) {
			try {
				var wc = new WebClient();

				var ver = LicInfo.GetProductString(typeof(VLog), false);
				string comp = Names.CompanyName;
				string prod = VRenderer.DesignMode ? Names.ProductDS : Names.ProductRT;

				wc.Headers["ver"] = ver + " " + prod + " " + comp;
				wc.Headers["verstr"] = ver;
				wc.Headers["id"] = Guid.Empty.ToString("N");

				var reqString = UTF8Encoding.UTF8.GetBytes(message);
				var resByte = wc.UploadData("https://support.example/support/qualityfeedback.php", "POST", reqString);
				string resString = new StreamReader(new MemoryStream(resByte)).ReadToEnd();

				return (resString.IndexOf("SUCCESS") >= 0);
			} catch (Exception) { }
			return false;
		}


		/// <summary>
		/// Works on the lower-cased report text. It treats a script frame, a thread start, a
		/// thread-pool dispatch or a task execution frame anywhere in the stack as a script crash.
		/// </summary>
		internal static bool IsAsyncScriptCrash(VLevel level, string module, string message, Exception ex) {
			var report = VLog.GenerateErrorReport(level, module, message, null, null, ex).ToLower();

			bool isScriptCrash = report.Contains("at script.");
			bool hasThreadStart = report.Contains("at system.threading.threadhelper.threadstart()");
			hasThreadStart |= report.Contains("at system.threading.threadpoolworkqueue.dispatch()");
			bool taskStart = report.Contains("at system.threading.tasks.task.execute()");

			return isScriptCrash || hasThreadStart || taskStart;
		}
		#endregion
	}
}
