/*
 * Holds process-wide startup settings in static properties, most of them filled once by
 * ParseStartupArguments from the command line. Some getters combine several flags, so a stored
 * value can be masked by another option, such as the splash screen by no-UI. Pipe role options are
 * forwarded to PipeTools. SwitchProject, HandleNoProjectOption and TrySceneStartup later rewrite
 * StartFile, GUID and the runtime mode to decide which file or project actually opens.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Remoting2;
using Zalrafen.Utilities;
using Zalrafen.Video;

namespace Zalrafen.Kernel.Sys
{
    public static class UserStartupOptions
    {
        public static bool Initialized { get; private set; }
        private static bool testing;
        public static bool DesignMode { get; private set; }

        public static string StartUpArguments { get; private set; } = string.Empty;
        public static string StartFile { get; private set; }
        public static Guid GUID { get; private set; }
        public static string VMSAssets { get; private set; }
        public static string DirectorDefault { get; private set; } = "default";

        private static bool splash = true;

        public static bool SplashScreen
        {
            // -noui hides the splash screen even when -nosplash was not given.
            get { return splash && !noUI; }
            private set { splash = value; }
        }

        private static bool noUI = false;

        public static bool NoUI => noUI;

        public static bool? AppendLog { get; private set; }

        public static bool? KeepLogs { get; private set; }

        public static int MaxLogBackup { get; private set; }

        public static bool ForceWindowed { get; private set; }

        public static bool KillProcess { get; private set; }

        public static bool VPRModeRuntime { get; private set; }

        private static bool cluster = false;
        /// <summary>
        /// DesignMode comes from the parse call, so -cluster has no effect in design mode.
        /// </summary>
        public static bool ClusterPreview => !DesignMode && cluster;

        public static bool Statistics { get; private set; }

        public static bool InputDiag { get; private set; }

        public static bool LogDropFrame { get; private set; }

        private static bool editOverride = false;
        /// <summary>
        /// Only takes effect when a .vpr start file put the program into VPR runtime mode.
        /// </summary>
        public static bool EditOverride => editOverride && VPRModeRuntime;

        public static bool ForDirector { get; private set; }

        public static bool ForNRCS { get; private set; }

        public static bool NoProject { get; private set; }

        public static bool ShowPublishContextMenu { get; private set; }

        public static bool Warmup { get; private set; }

        public static bool RelaunchPresenter { get; private set; }

        public static bool LogPerformance { get; private set; }

        public static bool ATU { get; private set; }

        public static bool MotionAccel2Hover { get; private set; }

        public static bool CSI { get; private set; }

        public static bool RTrace { get; private set; }

        public static bool NoSave { get; private set; }

        public static bool UIAdds { get; private set; }

        public static bool LicDebug { get; private set; }

        public static bool Testing
        {
            get { return testing; }
            private set
            {
                testing = value;
                // Keeps UriManager's testing mode in step with this flag.
                UriManager.TestingMode = testing;
            }
        }

        private static bool refrast = false;
        /// <summary>
        /// -refrast counts only together with -testing.
        /// </summary>
        public static bool ReferenceRasterizer => Testing && refrast;

        private static string avConfigFile = null;

        public static string FIT_AVConfigFile
        {
            get
            {
                // Both config-file paths are hidden unless testing is on, even if -avc: or -vmc:
                // was given.
                if (Testing)
                    return UserStartupOptions.avConfigFile;

                return null;
            }
        }

        private static string machConfigFile = null;

        public static string FIT_MachineConfigFile
        {
            get
            {
                if (Testing)
                    return UserStartupOptions.machConfigFile;

                return null;
            }
        }

        public static bool NoScripts { get; private set; }

        [Localizable(false)]
        public static void ParseStartupArguments(string[] args, bool designMode)
        {
            // Null or empty args leave every default in place and Initialized false.
            if (args == null || args.Length == 0)
                return;

            // Joins the raw args with single spaces, so {"a.vpr", "-win"} becomes "a.vpr -win";
            // args has at least one element here, which Aggregate needs.
            StartUpArguments = args.Aggregate((current, next) => current + " " + next);
            // Set before the loop so that -warmup can see design mode.
            DesignMode = designMode;

            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Matching is case-insensitive; options that copy a value take it from
                    // args[i], so that value keeps its original case.
                    var arg = args[i].ToLowerInvariant();

                    if (arg == "-win")
                        ForceWindowed = true;
                    else if (arg == "-al")
                        AppendLog = true;
                    else if (arg.StartsWith("-kl"))
                    {
                        KeepLogs = true;
                        int maxBackups;
                        // -kl alone turns log keeping on without touching MaxLogBackup; -kl:5 also
                        // sets it to 5, and a non-number after the colon is ignored.
                        if (arg.StartsWith("-kl:") && int.TryParse(arg.Substring(4), out maxBackups))
                            MaxLogBackup = maxBackups;
                    }
                    else if (arg == "-timelinedebug") { }
                    else if (arg == "-stats")
                        Statistics = true;
                    else if (arg == "-diag")
                        InputDiag = true;
                    else if (arg == "-kill")
                        KillProcess = true;
                    else if (arg == "-df")
                        LogDropFrame = true;
                    else if (arg == "-warmup")
                        Warmup = !DesignMode;
                    else if (arg == "-relaunchpresenter")
                        RelaunchPresenter = true;
                    else if (arg.StartsWith("-logwrite") || arg.StartsWith("-log"))
                    {
                        // the old -logwrite options are not supported anymore
                    }
                    else if (arg.StartsWith("-perflog"))
                        LogPerformance = true;
                    else if (arg == "-nosplash")
                        SplashScreen = false;
                    else if (arg == "-csi")
                        CSI = true;
                    else if (arg == "-rtrace")
                        RTrace = true;
                    else if (arg == "-noui")
                    {
                        // Writes the field directly and also switches VLog to no-UI mode.
                        splash = false;
                        noUI = true;
                        VLog.NoUI = true;
                    }
                    else if (arg == "-cluster")
                        cluster = true;
                    else if (arg == "-override")
                        editOverride = true;
                    else if (arg == "-director")
                    {
                        SplashScreen = false;
                        ForDirector = true;
                    }
                    else if (arg == "-nrcs")
                    {
                        SplashScreen = false;
                        ForNRCS = true;
                    }
                    else if (arg == "-noproject")
                        NoProject = true;
                    else if (arg == "-pcmenu")
                        ShowPublishContextMenu = true;
                    else if (arg == "-atu")
                        ATU = true;
                    else if (arg == "-ma2h")
                        MotionAccel2Hover = true;
                    else if (arg == "-noscripts")
                        NoScripts = true;
                    else if (arg == "-nosave")
                        NoSave = true;
                    else if (arg == "-uiadd")
                        UIAdds = true;
                    else if (arg == "-licdebug")
                        LicDebug = true;
                    else if (arg == "-testing")
                        Testing = true;
                    else if (arg == "-refrast")
                        UserStartupOptions.refrast = true;
                    else if (arg.StartsWith("-avc:") && arg.Length > 5)
                        UserStartupOptions.avConfigFile = args[i].Substring(5);
                    else if (arg.StartsWith("-vmc:") && arg.Length > 5)
                        UserStartupOptions.machConfigFile = args[i].Substring(5);
                    else if (arg == "-pro" || arg == "-bc" || arg == "-professional" || arg == "-broadcast")
                        VLog.Warning("Zalrafen", "Edition startup arguments -pro -bc -professional -broadcast not supported anymore!", VPopup.Never);
                    else if (arg.StartsWith("-default:") && arg.Length > 9)
                    {
                        // A leading slash is ensured: "-default:news" gives "/news", while
                        // "-default:/news" stays as it is.
                        DirectorDefault = args[i].Substring(9);
                        if (!DirectorDefault.StartsWith("/"))
                            DirectorDefault = "/" + DirectorDefault;
                    }
                    else if (arg.StartsWith("-vmsassets:"))
                        VMSAssets = arg.Substring(11);
                    else
                    {
                        // Example "-pipe2preview": the digits "2" give index 2, the rest "preview"
                        // sets Preview on slot 2, and continue skips the file checks below. Any
                        // other suffix, or no digits, falls through.
                        if (arg.ToLower().StartsWith("-pipe"))
                        {
                            var str = arg.ToLower().Substring("-pipe".Length);
                            int pipeIndex = -1;

                            if (int.TryParse(new string(str.TakeWhile(c => char.IsDigit(c)).ToArray()), out pipeIndex))
                            {
                                str = str.Substring(pipeIndex.ToString().Length);

                                switch (str)
                                {
                                    case "preview":
                                        PipeTools.SetPipeFlags(pipeIndex, PipeFlags.Preview);
                                        continue;
                                    case "program":
                                        PipeTools.SetPipeFlags(pipeIndex, PipeFlags.Program);
                                        continue;
                                }
                            }
                        }

                        // Unknown dash options get a warning but still run through the file and
                        // GUID checks below.
                        if (arg.StartsWith("-"))
                            VLog.Warning("Zalrafen", $"unknown option {arg}", VPopup.Never);

                        // Without a style, each override stays "?", so only the fixed extensions
                        // match ordinary file names.
                        string scene = "?";
                        string vpr = "?";
                        string project = "?";
                        var style = DataPoolManager.CStyle;
                        if (style != null)
                        {
                            scene = style.GetExtensionOverride(DataPool.Scenes.ToString()) ?? "?";
                            vpr = style.GetExtensionOverride(DataPool.ScenesBundle.ToString()) ?? "?";
                            project = style.GetExtensionOverride(DataPool.Project.ToString()) ?? "?";
                        }

                        // The order decides the mode: bundle files turn VPR runtime on, and
                        // project and scene files turn it off.
                        if (arg.ToLower().EndsWith(".vpr") || arg.ToLower().EndsWith(vpr))
                        {
                            StartFile = arg;
                            VPRModeRuntime = true;
                        }
                        else if (arg.ToLower().EndsWith(".vzp") || arg.ToLower().EndsWith(project))
                        {
                            StartFile = arg;
                            VPRModeRuntime = false;
                        }
                        else if (arg.ToLower().EndsWith(".vzs") || arg.ToLower().EndsWith(scene))
                        {
                            StartFile = arg;
                            VPRModeRuntime = false;
                        }
                        else if (arg.ToLower().EndsWith(".vzp") || arg.ToLower().EndsWith(".vpa") || arg.ToLower().EndsWith(".vpt"))
                            StartFile = arg;
                        else
                        {
                            Guid _guid;
                            // Any remaining argument is tried as a project GUID; text that doesn't
                            // parse is dropped without a message.
                            if (Guid.TryParse(arg, out _guid))
                                GUID = _guid;
                        }
                    }
                }

                // Reached only when the loop finishes; an exception leaves Initialized false but
                // keeps the options parsed before it.
                Initialized = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A GUID wins over a file name, a .vzp name becomes the start file, and anything else,
        /// null included, clears both and leaves Initialized false. Every branch turns NoProject
        /// off.
        /// </summary>
        internal static void SwitchProject(string filenameOrGuid)
        {
            Guid guid;
            if (filenameOrGuid != null && Guid.TryParse(filenameOrGuid, out guid))
            {
                GUID = guid;
                StartFile = null;
                NoProject = false;
                Initialized = true;
            }
            else if (filenameOrGuid != null && filenameOrGuid.ToLower().EndsWith(".vzp"))
            {
                GUID = Guid.Empty;
                StartFile = filenameOrGuid;
                NoProject = false;
                Initialized = true;
            }
            else
            {
                GUID = Guid.Empty;
                StartFile = null;
                NoProject = false;
                Initialized = false;
            }
        }

        public static void HandleNoProjectOption()
        {
            // Runs only when -noproject was given and no start file is set.
            if (string.IsNullOrWhiteSpace(StartFile) && NoProject)
            {
                // The temp directory is found through GetTempFileName, and {0:00} numbers the
                // copies: i = 0 gives default00.vpr and i = 3 gives default03.vpr.
                var path = Path.Combine(Path.GetDirectoryName(Path.GetTempFileName()), "default{0:00}.vpr");
                using (var src = typeof(UserStartupOptions).Assembly.GetManifestResourceStream("Internal.Presentations.default.vpr"))
                {
                    int i = 0;
                    // Tries names in order until one can be created and filled; an IOException,
                    // for example from a locked default00.vpr, moves on to default01.vpr, and any
                    // other exception is rethrown.
                    while (true)
                    {
                        try
                        {
                            var dstPath = string.Format(path, i);
                            using (var dst = File.Create(dstPath))
                            {
                                IOUtils.CopyStream(src, dst);
                            }
                            // The written copy becomes the start file, opened in VPR runtime mode.
                            StartFile = dstPath;
                            VPRModeRuntime = true;
                            return;
                        }
                        catch (IOException)
                        {
                        }
                        catch
                        {
                            throw;
                        }
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// For a scene start file, looks for an enclosing project and, if there is one, starts that
        /// project with the scene as its default. Example: C:\P\Scenes\News\Main.vzs climbs to
        /// C:\P\Scenes and searches C:\P for the project file; DirectorDefault becomes
        /// "/News/Main", the path after the Scenes folder without its extension and with forward
        /// slashes.
        /// </summary>
        internal static void TrySceneStartup()
        {
            if (StartFile != null && System.IO.File.Exists(StartFile))
            {
                DataPool? ext;

                ext = DataPoolManager.GetDataPool(StartFile);
                if (ext == DataPool.Scenes)
                {
                    var fullPath = Path.GetFullPath(StartFile);

                    var temp = Path.GetDirectoryName(fullPath);

                    // Climbs toward the root until a folder named Scenes is found, ignoring case,
                    // or the path runs out.
                    while (temp != null && !string.Equals(Path.GetFileName(temp), "Scenes", StringComparison.InvariantCultureIgnoreCase))
                        temp = Path.GetDirectoryName(temp);

                    if (temp == null)
                        return;   // no parent directory found

                    var projectPath = Path.GetDirectoryName(temp);

                    if (projectPath == null)
                        return;   // project path not found

                    string projectExtension = null;
                    if (DataPoolManager.TryGetPrimarySingleExtension(DataPool.Project, out projectExtension))
                    {
                        // No match leaves StartFile unchanged, while more than one match makes
                        // SingleOrDefault throw out of this method.
                        var project = Directory.GetFiles(projectPath, "*." + projectExtension).SingleOrDefault();
                        if (project != null)
                        {
                            StartFile = project;
                            VPRModeRuntime = false;

                            var extension = Path.GetExtension(fullPath);
                            var relativeScenePath = fullPath.Substring(temp.Length, fullPath.Length - extension.Length - temp.Length).Replace('\\', '/');
                            DirectorDefault = relativeScenePath;
                        }
                    }
                }
            }
        }

    }
}
