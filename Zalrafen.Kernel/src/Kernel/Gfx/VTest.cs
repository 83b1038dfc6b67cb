/*
 * Drives scene-based integration tests against a VRenderer through one static instance. Open
 * stores the renderer and creates the scene user and the input interaction recorder, and every
 * method that calls CheckIfReady fails until then. A test loads a scene or cues a template, may
 * set properties, trigger node methods, register node events or record simulated touch input, and
 * then requests snapshots. Each snapshot request goes through CreateAndSaveSnapshotCore, which
 * groups property bundles by frame, runs DoSnapshots to record a render-to-disk stream starting at
 * cluster frame 1000, and then reads the comparison statistics, throwing on image differences or
 * on newly created references. Clock helpers and frame-counter polling loops keep the calling
 * thread in step with the renderer by sleeping 10 ms between checks, and load, scene and
 * render-to-disk timings add up in fields until they are reset or logged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Shapes;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using System.Threading;
using Zalrafen.Remoting2;
using Zalrafen.Video;
using Zalrafen.Kernel.Sys;
using Zalrafen.TestInterface;
using Zalrafen.Kernel.Layers;

/// <summary>
/// VTest interface implementation for internal use.
/// </summary>

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Implements IVTest on a single instance whose fields carry the state shared between calls:
    /// the active scene or cued template, the render-to-disk stream handle, the snapshot settings
    /// and the accumulated timings.
    /// </summary>
    public class VTest : Zalrafen.TestInterface.IVTest
    {
        /// <summary>
        /// Set by Open and cleared by Close; CheckIfReady throws while it is false.
        /// </summary>
        private bool opened = false;
        /// <summary>
        /// CueTemplate releases the active scene first only while this is true; CueAndTakeTemplate
        /// clears it and CueTemplate sets it again.
        /// </summary>
        private bool needCleanup = true;
        /// <summary>
        /// Renderer passed to Open; most methods dereference it, so they work only between Open and
        /// Close.
        /// </summary>
        private VRenderer renderer = null;
        private Zalrafen.Kernel.Sys.TesterSceneUser testSceneUser = null;
        /// <summary>
        /// Handle returned by testSceneUser.LoadScene; ReleaseActiveScene sets it back to null.
        /// </summary>
        private Zalrafen.Kernel.Sys.ISceneHandle activeScene = null;
        /// <summary>
        /// Result of the last CueTemplate call; DoSnapshots takes it once the recording stream and
        /// scene are set up.
        /// </summary>
        private Zalrafen.Kernel.Sys.IActionProcessor activeActionProcessor = null;
        /// <summary>
        /// Render-to-disk stream created by DoSnapshots; a value of zero or below means no valid
        /// stream, which SnapshotNextFrame and StopRenderToDiskDevice check before using it.
        /// </summary>
        private int activeStreamHandle = 0;
        private Zalrafen.TestInterface.VTestInteraction vtInteraction = null;
        /// <summary>
        /// Set by ActivateInteraction; the next DoSnapshots turns the recorded device input into
        /// playback while it is true.
        /// </summary>
        private bool activateInteraction = false;
        /// <summary>
        /// Frame stamp of the last input bundle built by GetEventBungles, relative to CCSTART;
        /// DoSnapshots refuses to run when it lies beyond the last captured frame.
        /// </summary>
        private int lastInteractionFrame = 0;

        /// <summary>
        /// When true, DoSnapshots times the recording from the release of clock control until the
        /// last frame is reached.
        /// </summary>
        private bool measureSceneTime = false;
        /// <summary>
        /// When true, LoadScene adds its duration to loadTime.
        /// </summary>
        private bool measureLoadTime = false;

        /// <summary>
        /// Milliseconds from Stopwatch.ElapsedMilliseconds, summed over calls and reset to zero by
        /// SetSceneTimeMeasuring.
        /// </summary>
        private long sceneTime = 0;
        private long loadTime = 0;

        /// <summary>
        /// Summed by CheckSnapshotsCompareStats from the stream statistic after each run;
        /// LogTimeStatistics multiplies each value by 1000 when it prints them.
        /// </summary>
        private float r2d_renderTime = 0;
        private float r2d_encodeTime = 0;
        private float r2d_diskTime = 0;

        /// <summary>
        /// Passed to the stream as a rational rate of captureFPS * 1000 over 1000, so 60 becomes
        /// 60000/1000.
        /// </summary>
        private int captureFPS = 60;

        //Snapshot settings...
        string snapshotFolder = null;
        /// <summary>
        /// Picks the reference image extension, png or bmp, both when counting missing references
        /// and when copying new ones.
        /// </summary>
        bool pngForReference = true;
        /// <summary>
        /// Picks the codec of the stream and of StartSnap2D: PNG when true, BMP when false.
        /// </summary>
        bool pngForTestee = true;
        /// <summary>
        /// When true, DoSnapshots counts missing reference files first and copies the freshly
        /// captured local images into the Reference folder afterwards.
        /// </summary>
        bool createReferenceIfMissing = true;
        bool useReferenceRasterizer = true;
        /// <summary>
        /// Defaults used when neither SetGlobalParameters nor SetSnapshotSize has been called.
        /// </summary>
        int imageWidth = 1280;
        int imageHeight = 720;
        /// <summary>
        /// Passed unchanged to StartSnap2D as the tolerance for the image comparison.
        /// </summary>
        int allowedPixelFails = 0;
        int allowedPixelDelta = 0;

        /// <summary>
        /// Optional sink for test messages; when it is null, WriteToTestLog writes to VLog.Debug
        /// instead.
        /// </summary>
        Action<string> LogMessage = null;
        /// <summary>
        /// Gates the extra VLog.Debug tracing in DoSnapshots.
        /// </summary>
        bool logTesting = false;

        /// <summary>
        /// Parameter signature (object, EventArgs) that TriggerMethod requires of the reflected
        /// handler method.
        /// </summary>
        private static Type[] Args = new Type[] { typeof(object), typeof(System.EventArgs) };

        /// <summary>
        /// Singelton
        /// </summary>
        public static VTest Singleton = new VTest();

        /// <summary>
        /// Private constructor for singleton
        /// </summary>
        private VTest()
        {
        }

        /// <summary>
        /// Open the VTest interface (there can be only one)
        /// This method must be called before any other VTest interace methods.
        /// </summary>
        /// <param name="renderer"></param>
        static public void Open(VRenderer renderer)
        {
            // All checks run before any field is written, so a failed Open leaves the instance
            // closed.
            if (!UserStartupOptions.Testing)
                throw new InvalidOperationException("This class can only be used in Intergration Tests Mode!");

            if (renderer == null)
                throw new System.NullReferenceException("VRenderer not specified!");
            if (renderer.RenderLayoutManager == null)
                throw new System.NullReferenceException("RenderLayoutManager is null!");

            Singleton.renderer = renderer;
            Singleton.testSceneUser = new Zalrafen.Kernel.Sys.TesterSceneUser();
            Singleton.vtInteraction = new VTestInteraction();
            // Set last, so CheckIfReady passes only once the renderer, scene user and interaction
            // recorder exist.
            Singleton.opened = true;
        }


        /// <summary>
        /// Close the VTest object. Must be called once global cleanup has been done.
        /// </summary>
        static public void Close()
        {
            // Clears the opened flag first so later calls fail fast; this must follow a successful
            // Open, because a second Close finds testSceneUser already null.
            Singleton.opened = false;
            Singleton.renderer = null;
            // Releases every scene this user still holds before disposing it.
            Singleton.testSceneUser.ReleaseAll();
            Singleton.testSceneUser.Dispose();
            Singleton.testSceneUser = null;
        }

        public static bool IsOpened
        {
            get { return Singleton.opened; }
        }

        /// <summary>
        /// Reports false whenever the instance is closed, whatever SetLightingModel stored.
        /// </summary>
        public static bool IsPixelLightingForced
        {
            get { return IsOpened && Singleton.pixelLightingForced; }
        }


        /// <summary>
        /// Guard at the top of most public methods; it only checks the opened flag, not the scene
        /// state.
        /// </summary>
        private void CheckIfReady()
        {
            if (!this.opened)
                throw new TestImplementationException("VTest instance not initialized yet! Call VTest.Open() first.");

        }


        /// <summary>
        /// Lists the items of a data pool folder.
        /// </summary>
        /// <param name="dataPool">Ventux URL scheme data pool item (like 'scene', 'resourcepool', etc.)</param>
        /// <param name="folderPath">Sub folder path to be listed (empty means root folder of the data pool).</param>
        /// <returns></returns>
        /// 
        public Uri[] GetDataPoolFolderItems(string dataPool, string folderPath)
        {
            CheckIfReady();

            DataPoolEx dpe;
            // The name must match a DataPoolEx member as written, because this overload is
            // case-sensitive; the error message lists every valid member name.
            if (!Enum.TryParse<DataPoolEx>(dataPool, out dpe))
                throw new TestImplementationException(string.Format("Invalid DataPool '{0}'. Use one of {1}", dataPool, string.Join(", ", Enum.GetNames(typeof(DataPoolEx)))));

            // Delegates the listing to the scheme manager registered under the "zalrafen" key.
            return this.renderer.UriManager.SchemeManagers["zalrafen"].GetDataPoolFolderItems(folderPath, dpe);
        }

        public System.Uri GetUri(string dataPool, string relativePath)
        {
            CheckIfReady();

            DataPoolEx dpe;
            if (!Enum.TryParse<DataPoolEx>(dataPool, out dpe))
                throw new TestImplementationException(string.Format("Invalid DataPool '{0}'. Use one of {1}", dataPool, string.Join(", ", Enum.GetNames(typeof(DataPoolEx)))));

            // Builds the URI without touching the renderer, but still requires Open because of
            // CheckIfReady.
            return UriEx.FromDataPool(dpe, relativePath);

        }

        /// <summary>
        /// Cue and Take templates
        /// </summary>
        /// <param name="portIndex"></param>
        /// <param name="data"></param>
        /// <param name="jump"></param>
        /// <param name="release"></param>
        /// <param name="timeoutSecs"></param>
        /// 
        public void CueTemplate(int portIndex, object data, bool jump, bool release, double timeoutSecs)
        {
            CheckIfReady();

            // After CueAndTakeTemplate has cleared needCleanup, the next cue keeps the running
            // scene instead of releasing it; later cues release again.
            if (this.needCleanup)
            {
                this.ReleaseActiveScene();
            }

            // Stored so that DoSnapshots can take the cued template after the recording stream and
            // scene are set up.
            this.activeActionProcessor = this.renderer.RenderLayoutManager.FIT_CueTemplate(portIndex, data, jump, release, timeoutSecs);
            this.needCleanup = true;
        }

        public void CueAndTakeTemplate(int portIndex, object data, bool jump, bool release, double timeoutSecs)
        {
            CheckIfReady();
            // Always releases first, which also releases clock control and clears activeScene and
            // activeActionProcessor.
            this.ReleaseActiveScene();

            this.needCleanup = false;

            //Clock standstill
            ulong haltFrame = 980;
            // HaltClusterClock blocks until the renderer reports frame 980 as valid, so the cue
            // below happens on a stopped clock.
            ulong prerun = 2;
            this.HaltClusterClock(haltFrame, prerun, true);

            //Prepare scene by cueing...
            IActionProcessor ap = this.renderer.RenderLayoutManager.FIT_CueTemplate(portIndex, data, jump, release, timeoutSecs);

            // Takes the template right away while the clock stands still, so the take lands at
            // frame 980.
            ap.ScenePort.Take(ap.TakeInfo.ID);

            // Blocks until the renderer reports frame 980 + 5 = 985; the clock stays controlled
            // until ReleaseClusterClock or ReleaseActiveScene. The action processor stays local,
            // so a snapshot of this state needs CreateAndSaveSnapshotFromCurrentScene, which skips
            // the scene-or-template check.
            this.ContinueClusterClock(5);
        }

        /// <summary>
        /// Configures cluster standard parameters drfor snapshot testing
        /// </summary>
        /// <param name="snapshotFolder">Snapshot folder</param>
        /// <param name="usePNGforRefImages">Create PNG snapshots for refrence images? If false, use BMP</param>
        /// <param name="usePNGforTestImages">Create PNG snapshots for testing images? If false, use BMP</param>
        /// <param name="createRefImageIfMissing">Create reference images if they are missing</param>
        /// <param name="referenceRasterizer">Use Zalrafen reference rasterizer for 2D elements</param>
        /// <param name="imageWidth">Resolution: image width</param>
        /// <param name="imageHeight">Resolution: image height</param>
        /// <param name="logTesting">Log testing images</param>
        public void SetGlobalParameters(string snapshotFolder, bool usePNGforRefImages = true, bool usePNGforTestImages = true, bool createRefImageIfMissing = true, bool referenceRasterizer = true, int imageWidth = 1280, int imageHeight = 720, bool logTesting = false)
        {
            // No CheckIfReady here, so the parameters can be set before Open; the folder is
            // created at once.
            if (string.IsNullOrWhiteSpace(snapshotFolder))
                throw new TestImplementationException("Invalid Snapshot Folder specified!");

            if (!System.IO.Directory.Exists(snapshotFolder))
                System.IO.Directory.CreateDirectory(snapshotFolder);

            this.snapshotFolder = snapshotFolder;
            this.pngForTestee = usePNGforTestImages;
            this.pngForReference = usePNGforRefImages;
            this.createReferenceIfMissing = createRefImageIfMissing;
            this.imageWidth = imageWidth;
            this.imageHeight = imageHeight;
            this.useReferenceRasterizer = referenceRasterizer;
            this.logTesting = logTesting;
        }

        public void SetSnapshotSize(int width, int height)
        {
            // Only this setter rejects sizes of zero or below; SetGlobalParameters stores width
            // and height as given.
            if (width <= 0 || height <= 0)
                throw new TestImplementationException("Invalid Snapshot size");

            this.imageWidth = width;
            this.imageHeight = height;
        }

        public void GetSnapshotSize(out int width, out int height)
        {
            width = this.imageWidth;
            height = this.imageHeight;
        }

        /// <summary>
        /// Stored without checks and passed unchanged to StartSnap2D on the next snapshot run.
        /// </summary>
        public void SetPixelParameters(int allowedPixelFailures, int allowedPixelDelta)
        {
            this.allowedPixelFails = allowedPixelFailures;
            this.allowedPixelDelta = allowedPixelDelta;
        }

        public void GetPixelParameters(out int allowedPixelFailures, out int allowedPixelDelta)
        {
            allowedPixelFailures = this.allowedPixelFails;
            allowedPixelDelta = this.allowedPixelDelta;
        }

        public void SetValidationParameters(bool forceSyncValidation)
        {
            CheckIfReady();
            // Forwards to the renderer, so it requires Open.
            this.renderer.FIT_SetSyncValidation(forceSyncValidation);
        }


        /// <summary>
        /// Passing null returns logging to the VLog.Debug fallback.
        /// </summary>
        public void SetTestResultsLog(Action<string> logMessage)
        {
            this.LogMessage = logMessage;
        }


        /// <summary>
        /// Store the enforced pixel lighting setting for scenes.
        /// </summary>
        /// <param name="usePixelLighting">True or false for enforced pixel lighting settings.</param>
        private bool pixelLightingForced = false;
        /// <summary>
        /// Only stored here; others read it through IsPixelLightingForced, which reports it only
        /// while the instance is open.
        /// </summary>
        public void SetLightingModel(bool usePixelLighting)
        {
            this.pixelLightingForced = usePixelLighting;
        }


        /// <summary>
        /// Set options for Zalrafen Replay Performance System
        /// </summary>
        public void SetPerformanceTestParameters(ReplayPerfLevel level, ReplayPerfFlags flag)
        {
            // Static engine call that needs no Open.
            EngineApi.SetReplayPerfSetting(level, flag);
        }


        public void SetSceneTimeMeasuring(bool measureTime)
        {
            // Switching the measuring on or off also discards the time gathered so far.
            measureSceneTime = measureTime;
            sceneTime = 0;
        }

        public void SetLoadTimeMeasuring(bool measureTime)
        {
            measureLoadTime = measureTime;
            loadTime = 0;
        }

        private void WriteToTestLog(string msg)
        {
            // Null or empty messages are dropped without logging.
            if (msg == null || msg.Length == 0)
                return;

            if (this.LogMessage != null)
                LogMessage(msg);
            else
                VLog.Debug("TESTING", msg);
        }

        /// <summary>
        /// Load and activate a scene for test
        /// </summary>
        /// <param name="sceneName">Scene name (relative path from Zalrafen.vem's scene folder. e.g. 'ICT/TestScene' for 'scenes/ICT/TestScene.vzs'</param>
        public void LoadScene(string sceneName, bool prevalidate = false)
        {
            CheckIfReady();

            if (string.IsNullOrWhiteSpace(sceneName))
                throw new TestImplementationException("Scene name is null or empty.");

            // The stopwatch runs only while load timing is on, and it then covers release, URI
            // resolution, loading and any prevalidation.
            Stopwatch sw = new System.Diagnostics.Stopwatch();
            if (measureLoadTime)
                sw.Restart();

            // The previous scene is released first, so at most one test scene is held at a time.
            this.ReleaseActiveScene();

            // Lowercased before the suffix test, so any casing of the extension is stripped:
            // "ICT/TestScene.VZS" becomes "ict/testscene".
            sceneName = sceneName.ToLower();
            if (sceneName.EndsWith(".vzs"))
                sceneName = sceneName.Remove(sceneName.Length - 4, 4);

            var uri = Zalrafen.Kernel.Sys.SceneUserBase.GetSceneUri(sceneName);
            this.activeScene = this.testSceneUser.LoadScene(uri, renderer.UriManager);
            // Runs the scene's tree preparation, value generation and validation phases in this
            // order before the first render.
            if (prevalidate)
            {
                var sc = activeScene.Scene;
                sc.AbsTreeManager.PrepareAbsTrees(1, AbsBBValidationType.All, true);
                sc.Phase_GenerateValues(renderer, renderer.Device);
                sc.Phase_Validate(renderer, renderer.Device);
                sc.AbsTreeManager.PreValidateFreeTrees(Zalrafen.Kernel.CModel.VCommonRemoting2.Renderer, null, 1);
            }
            if (measureLoadTime)
            {
                sw.Stop();
                // Added to the running total rather than replacing it, so several loads add up
                // until SetLoadTimeMeasuring resets them.
                loadTime += sw.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Order matters: clock control is released, the scene is removed from layout layer 0, and
        /// only then is the handle released and the fields cleared.
        /// </summary>
        public void ReleaseActiveScene()
        {
            CheckIfReady();

            //Release renderer control
            this.ReleaseClusterClock();

            //Remove scene from renderer layer
            this.renderer.RenderLayoutManager.SetScene(null, 0);

            //Release scene handle (and scene itself if just user)
            this.testSceneUser.ReleaseScene(this.activeScene);
            this.activeScene = null;
            this.activeActionProcessor = null;

            // Resets per-scene test state, so after a release the snapshot count check falls back
            // to the number of requested frames and no interaction is played back.
            activateInteraction = false;
            ExpectedSnapshots = 0;
        }

        public string[] TestSceneMemoryLeak()
        {
            // Returns the names reported by FIT_GetUndeadScenes; no Open is needed.
            return SceneUserBase.FIT_GetUndeadScenes();
        }

        public string GetLocalFSPathUnchecked(Uri uri)
        {
            // Needs the renderer set by Open, although it does not call CheckIfReady.
            return this.renderer.UriManager.GetLocalFSPathUnchecked(uri);
        }

        public void SnapshotAllScenes(string scenesSubFolder, int snapshotFrameIndex = 5)
        {
            CheckIfReady();

            // Builds root/scenes/subfolder and checks it exists before asking the scene user for
            // the files.
            string scenesFolder = System.IO.Path.Combine(System.IO.Path.Combine(UriManagerEx.GetSolbeDorootPath(this.renderer.UriManager), "scenes"), scenesSubFolder);
            if (!System.IO.Directory.Exists(scenesFolder))
                throw new Zalrafen.TestInterface.TestImplementationException("Invalid scenes folder specified!");

            // Each entry returned here goes to LoadScene, which lowercases it and strips a ".vzs"
            // suffix.
            var scenes = this.testSceneUser.GetFiles(Zalrafen.Remoting2.DataPool.Scenes, scenesSubFolder);

            List<System.Exception> errorList = new List<Exception>();
            // Load, snapshot and release run in separate try blocks, so a failure in one step is
            // recorded and the remaining steps and scenes still run; the release always runs so
            // the next load starts clean.
            foreach (var s in scenes)
            {
                bool loadSuccess = false;
                try
                {
                    LoadScene(s);
                    loadSuccess = true;
                }
                catch (System.Exception e)
                {
                    string err = string.Format("Load/Activate failed for scene '{0}': {1}", s, e.Message);
                    WriteToTestLog(err);
                    errorList.Add(new System.Exception(err, e));
                }
                try
                {
                    // A snapshot is attempted only when the load succeeded.
                    if (loadSuccess)
                    {
                        string snapshotName = VTestContext.CreateSnapshotName(s, "AllScenes");
                        // One frame per scene, named from the scene entry and the "AllScenes" tag.
                        CreateAndSaveSnapshot(snapshotName, new int[] { snapshotFrameIndex });
                    }
                }
                catch (System.Exception e)
                {
                    string err = string.Format("Snapshot failed for scene '{0}': {1}", s, e.Message);
                    WriteToTestLog(err);
                    errorList.Add(new System.Exception(err, e));
                }
                try
                {
                    ReleaseActiveScene();
                }
                catch (System.Exception e)
                {
                    string err = string.Format("Release failed for scene '{0}': {1}", s, e.Message);
                    WriteToTestLog(err);
                    errorList.Add(new System.Exception(err, e));
                }
            }
            // All failures of all scenes are thrown together as one AggregateException whose
            // message lists each error on its own line.
            if (errorList.Count > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine(String.Format("Following {0} errors occured:", errorList.Count));
                foreach (var e in errorList)
                    sb.AppendLine(e.Message);

                throw new AggregateException(sb.ToString(), errorList.ToArray());
            }
        }

        public void CreateAndSaveSnapshotRange(string snapshotName, int startFrame, int endFrame, List<VTestPropertyBundle> propBundleList = null)
        {
            // Both bounds are inclusive and must not be negative.
            if (startFrame < 0 || endFrame < 0)
                throw new TestImplementationException("Start and End frame indices cannot have negativ values");

            if (startFrame > endFrame)
                throw new TestImplementationException("End frame index must be higher or equal Start frame index");

            // For startFrame 3 and endFrame 6 the array becomes [3, 4, 5, 6]; equal bounds give a
            // single frame.
            int[] frames = new int[endFrame - startFrame + 1];
            int index = 0;
            for (int i = startFrame; i <= endFrame; i++)
                frames[index++] = i;

            CreateAndSaveSnapshot(snapshotName, propBundleList, frames);
        }

        public void CreateAndSaveSnapshotFromCurrentScene(string snapshotName, bool disableSceneEvent, params int[] frameIndices)
        {
            // Skips the scene-or-template check, so it can capture whatever the renderer shows,
            // and turns disableSceneEvent into the allowSceneEvent flag.
            CreateAndSaveSnapshotCore(frameIndices, snapshotName, null, null, !disableSceneEvent, false);
        }

        public void CreateAndSaveSnapshot(string snapshotName, params int[] frameIndices)
        {
            CreateAndSaveSnapshotCore(frameIndices, snapshotName, null, null, true);
        }

        public void CreateAndSaveSnapshot(string snapshotName, bool allowSceneEvent, params int[] frameIndices)
        {
            CreateAndSaveSnapshotCore(frameIndices, snapshotName, null, null, allowSceneEvent);
        }

        public void CreateAndSaveSnapshot(string snapshotName, List<VTestPropertyBundle> propBundleList = null, params int[] frameIndices)
        {
            CreateAndSaveSnapshotCore(frameIndices, snapshotName, null, propBundleList, true);
        }

        /// <summary>
        /// Passes no frame indices, so the core captures frame 5 and puts nameAddon into the name.
        /// </summary>
        public void CreateAndSaveSnapshot(string snapshotName, string nameAddon)
        {
            CreateAndSaveSnapshotCore(null, snapshotName, nameAddon, null, true);
        }

        public void CreateAndSaveSnapshot(int snapshotIndex, string snapshotName)
        {
            // The index is zero-padded to three digits: 7 becomes "007", so the name becomes
            // "Name_(007)_".
            CreateAndSaveSnapshotCore(null, snapshotName, snapshotIndex.ToString("000"), null, true);
        }

        /// <summary>
        /// Validates the request, builds the name, groups property bundles by frame, runs
        /// DoSnapshots and checks the comparison statistics; any failure surfaces as an exception.
        /// </summary>
        private void CreateAndSaveSnapshotCore(int[] frameIndices, string snapshotName, string nameAddon, List<VTestPropertyBundle> propBundleList, bool allowSceneEvent = true, bool checkSceneOrTemplate = true)
        {
            CheckIfReady();

            //Sanity...
            if (checkSceneOrTemplate
                && this.activeActionProcessor == null
                && this.activeScene == null)
                throw new TestImplementationException("No Scene activated and no template cued for Snapshot!");

            if (string.IsNullOrWhiteSpace(this.snapshotFolder))
                throw new TestImplementationException("No valid Snapshot folder specified!");

            // Frame indices may be omitted only when a name addon is given.
            if (frameIndices == null && string.IsNullOrWhiteSpace(nameAddon))
                throw new TestImplementationException("Frame index value for Snapshot must be 0 for current or larger 0 for a specific frame index!");

            if (string.IsNullOrWhiteSpace(snapshotName))
                throw new TestImplementationException(string.Format("'{0}' is an invalid Snapshot Name!", snapshotName == null ? "" : snapshotName));


            //Create Name
            if (frameIndices == null) //&& nameAddon is filled!
            {
                // "Logo" with addon "007" becomes "Logo_(007)_"; the stream appends the padded
                // frame number, e.g. "Logo_(007)_0005.png".
                snapshotName = string.Format("{0}_({1})_", snapshotName, nameAddon);
            }


            //Do it
            if (frameIndices == null)
                frameIndices = new int[] { 5 };

            // Sorts the caller's array in place so the first element is the smallest and the last
            // the largest, which DoSnapshots uses as the recording length; an empty array fails at
            // the index access below.
            Array.Sort(frameIndices);
            if (frameIndices[0] < 0)
                throw new TestImplementationException(string.Format("Frame index array contains negative values!"));


            //Process property bundles. Note that specified frame numbers are NOT relative to the begin of snpahots, but of the global ClusterFrames, thus add CCSTART to each bundle frame.
            var pbDict = this.ProcessPropertyBundles(propBundleList);
            // Alpha is always kept for these snapshots.
            DoSnapshots(this.captureFPS, this.imageWidth, this.imageHeight, true, this.snapshotFolder, snapshotName, allowSceneEvent, frameIndices, pbDict);
            // A positive ExpectedSnapshots overrides the count; otherwise frames {2, 5, 9} expect
            // exactly 3 processed images.
            CheckSnapshotsCompareStats(ExpectedSnapshots > 0 ? ExpectedSnapshots : frameIndices.Length);

            return;
        }

        /// <summary>
        /// Cluster frame at which the wait in DoSnapshots ends early; zero means run to the last
        /// requested frame.
        /// </summary>
        private ulong immediateRenderStop = 0;
        /// <summary>
        /// Sequential number given to each SnapshotNextFrame capture; DoSnapshots resets it to zero
        /// for each run.
        /// </summary>
        private int immediateFrameIndex = 0;
        /// <summary>
        /// Numbers of the SnapshotNextFrame captures, copied to the Reference folder together with
        /// the regular frames.
        /// </summary>
        private List<int> immediateFramesCaptured = null;

        /// <summary>
        /// This method must be invoked TWICE for every snapshot which needs to be captured.
        /// When it is invoked for the first time, it registers the snapshot and image request.
        /// When it is invoked for the SECOND time, it captures the snapshot and saves it.
        /// 
        /// It is used for cases where frame dependent behaviors must be tested, like thumbnail drawing
        /// which do not work on state but on events.
        /// </summary>
        /// <param name="clusterFrame">Frame where snapshot should be registered and captured.</param>
        public void SnapshotNextFrame(ulong clusterFrame, bool stopR2D = false)
        {
            // Same value as the class constant CCSTART, which this local shadows.
            const ulong CCSTART = 1000;

            // Only works while DoSnapshots has an active stream open.
            if (activeStreamHandle <= 0)
                throw new TestImplementationException("No stream handle for R2D device created yet!");

            if (this.immediateFramesCaptured == null)
                this.immediateFramesCaptured = new List<int>();

            // Stores the running number 0, 1, 2 and so on, not the cluster frame.
            this.immediateFramesCaptured.Add(this.immediateFrameIndex++);

            // The stream counts frames from the recording start, so cluster frame 1012 becomes
            // stream frame 12.
            VideoPipe.SnapshotR2DImageImmediately(this.activeStreamHandle, clusterFrame - CCSTART);
            if (stopR2D)
            {
                // Requests an immediate stop and records the frame, so the wait loop in
                // DoSnapshots ends there instead of at the last requested frame.
                VideoPipe.SetRenderToDiskControl(activeStreamHandle, VideoPipe.RenderToDiskControl.EFC | VideoPipe.RenderToDiskControl.Immediate);
                this.immediateRenderStop = clusterFrame;
            }
        }

        /// <summary>
        /// Cluster frame at which recording begins; requested frame indices, property bundle frames
        /// and input time codes are all offset by it.
        /// </summary>
        private const ulong CCSTART = 1000;
        /// <summary>
        /// Width of the frame number in snapshot file names: frame 5 becomes "0005".
        /// </summary>
        private const int FILENUMDIGITS = 4;


        /// <summary>
        /// Takes clock control at frame 999, waits for the renderer, sets up input playback, the
        /// stream and the scene, starts recording, releases the clock, waits for the last frame,
        /// stops the stream, then copies missing reference images.
        /// </summary>
        private void DoSnapshots(int captureFPS, int imageWidth, int imageHeight, bool keepAlpha, string snapshotFolder, string snapshotName, bool allowSceneEvent, int[] framesToCapture, Dictionary<ulong, List<VTestPropertyBundle>> propBundleDict)
        {
            //Set to timecode from one second past start
            ulong ccStart = CCSTART - 1;

            //Number of frames to record
            int recordFrames = framesToCapture[framesToCapture.Length - 1] + 1;

            //Reset return value (in case method is used multiple times without app close, like integration testing)
            int framesNotInReference = 0;

            //Reset immediate snapshots
            immediateRenderStop = 0;
            // Immediate-capture state belongs to one run, so numbering restarts at zero.
            immediateFrameIndex = 0;
            this.immediateFramesCaptured?.Clear();

            Stopwatch sw = new Stopwatch();

            string testeeFolder;
            string referenceFolder;

            // When the renderer cannot be prepared for testing, nothing is recorded and the method
            // returns without error.
            if (renderer.FIT_InitRendererForTesting(ccStart))
            {
                //Define Video Format for R2D
                VideoPipe.RenderToDiskFileFormat codecIDs = VideoPipe.RenderToDiskFileFormat.PNG; //acutally saved format
                // The stream codec and the StartSnap2D codec both come from this one choice.
                if (!this.pngForTestee)
                    codecIDs = VideoPipe.RenderToDiskFileFormat.BMP;

                //Take clock contol and prerun enough frames to relax PixelEngine
                ulong preruns = 1; //numbers of frames rendered before replaying snapshot
                // Stops the clock at 999 with one prerun frame before the recording starts.
                renderer.FIT_TakeClusterClockControl(ccStart, preruns);

                //Wait until renderer is ready to render start frame...
                Stopwatch initSW = System.Diagnostics.Stopwatch.StartNew();
                int limiter = 0;
                // Polls every 10 ms; after more than 6000 polls, about a minute of sleeping, the
                // run is aborted.
                while (renderer.FIT_ShouldRender())
                {
                    Thread.Sleep(10);

                    if (limiter++ > 6000)
                        throw new System.Exception(String.Format("Snapshot initialization failed! Renderer could not reach start frame!"));
                }
                if (logTesting)
                    VLog.Debug("TESTING", string.Format("Renderer needed {0} ms to run to requested frame [{1}].", initSW.ElapsedMilliseconds, ccStart));


                //Reset clock to start communication with renderer at correct frame number
                renderer.FIT_ResetRoundTrip();

                //Set scene property bundles for test
                if (this.activeScene != null && propBundleDict != null)
                    this.activeScene.Scene.FIT_SetScheduledPropertyTestData(propBundleDict);

                // Installs the recorded input before the range check below, which compares the
                // frame of the last input bundle with the last captured frame.
                this.ActivateInteractionInternal();

                // If the last input lies at frame 40 but the last capture is at frame 30, the run
                // throws, because the touch release would never be played.
                if (this.activateInteraction && this.lastInteractionFrame > framesToCapture[framesToCapture.Length - 1])
                    throw new TestImplementationException("Touch events are scheduled beyond last rendered frame: Touch will not be released!");


                //Disable scene events after interaction file has been read
                renderer.RenderLayoutManager.DisableSceneEvents();

                // Opens the stream at the snapshot size with 32-bit BGRA buffers and kept alpha
                // output.
                this.activeStreamHandle = Zalrafen.Kernel.Sys.MachineManager.LocalInternal.InitializeR2DStream(imageWidth, imageHeight, captureFPS * 1000, 1000,
                    false, VideoPipe.RgbBufferFormat.BGRA32, codecIDs, VideoPipe.StreamInfo.AlphaOutputEnum.Keep, false);

                // The scene goes onto layout layer 0 only now, and its event callbacks stay on
                // until the recording has stopped.
                if (this.activeScene != null)
                {
                    this.renderer.RenderLayoutManager.SetScene(activeScene, 0);
                    this.activeScene.Scene.FIT_AllowEventCallbacks = true; //All tests need to get all events (e.g. snapshot at stop frame)
                }

                // Events come back here only when allowed; the finally block below enables them
                // once setup ends either way.
                if (allowSceneEvent)
                    renderer.RenderLayoutManager.EnableSceneEvents();

                if (this.activeStreamHandle <= 0)
                    throw new System.Exception("Couldn't create valid Render-To-Disk output stream");

                try
                {
                    //Ck if snapshot folder is valid and create if not
                    if (System.IO.Directory.Exists(this.snapshotFolder) == false)
                        System.IO.Directory.CreateDirectory(this.snapshotFolder);

                    //Set subfolders and create them
                    testeeFolder = System.IO.Path.Combine(this.snapshotFolder, "Local");
                    // Captured images go to "Local" and reference images to "Reference" below the
                    // snapshot folder.
                    if (System.IO.Directory.Exists(testeeFolder) == false)
                        System.IO.Directory.CreateDirectory(testeeFolder);

                    referenceFolder = System.IO.Path.Combine(this.snapshotFolder, "Reference");
                    if (System.IO.Directory.Exists(referenceFolder) == false)
                        System.IO.Directory.CreateDirectory(referenceFolder);


                    //Set Render Frame now, to match own prerun (only for the script part, not the rendering!)
                    if (!ActivateForRender(0))
                        throw new System.Exception(String.Format("Render-To-Disk failed. Could not re-configure Renderer for playout."));


                    //Perform scene take if scene or template was cued before
                    if (this.activeActionProcessor != null)
                    {
                        // The cued template is taken only after the stream and scene are ready, so
                        // the take falls inside the recording.
                        this.activeActionProcessor.ScenePort.Take(this.activeActionProcessor.TakeInfo.ID);
                    }


                    //Create valid reference snapshots where necessary, if flag is cleared
                    long? actFrame;
                    // Counts requested frames without a reference file; only then does the copy
                    // step after recording run.
                    if (this.createReferenceIfMissing == true)
                    {
                        string ext = "png";
                        if (this.pngForReference == false)
                            ext = "bmp";

                        foreach (var f in framesToCapture)
                        {
                            // Snapshot "Logo", frame 5 and png give "Reference/Logo0005.png".
                            string refFile = System.IO.Path.Combine(referenceFolder, string.Format("{0}{1:" + "".PadLeft(FILENUMDIGITS, '0') + "}.{2}", snapshotName, f, ext));
                            if (System.IO.File.Exists(refFile) == false)
                                framesNotInReference++;
                        }
                    }

                    //Start test or reference snapshot
                    VideoPipe.StartSnap2D(activeStreamHandle, snapshotName, testeeFolder, referenceFolder,
                        FILENUMDIGITS, (long)CCSTART, 0, recordFrames, keepAlpha, codecIDs, false, framesToCapture, this.allowedPixelFails, this.allowedPixelDelta, true);

                    // Both conditions are needed: polling continues until render-to-disk runs and
                    // FIT_Begin returns a frame, each Begin paired with End; after more than 100
                    // tries the stream is stopped and the run fails.
                    int limiter2 = 0;
                    actFrame = null;
                    while (!Zalrafen.Kernel.Sys.MachineManager.LocalInternal.RenderToDiskIsRunning || actFrame == null)
                    {
                        //We need both checks to insure FIT_Begin will return the correct frame number. Early checks yield incorrect values...
                        actFrame = Zalrafen.Kernel.Sys.MachineManager.LocalInternal.FIT_Begin();
                        Zalrafen.Kernel.Sys.MachineManager.LocalInternal.End();

                        if (limiter2++ > 100)
                        {
                            VideoPipe.StopR2D(this.activeStreamHandle);
                            throw new System.Exception(String.Format("Test snapshot init failed. Could not activate Video Pipeline for playout."));
                        }
                    }

                    if (this.logTesting)
                        VLog.Debug("TESTING", string.Format("Starting snapshots for {0} at frame {1}", snapshotName, actFrame));


                    // Releasing clock control lets frames advance into the recording; scene timing
                    // starts right after, so setup time is excluded.
                    renderer.FIT_ReleaseClusterClockControl();

                    //Remove all loading time from scene timing
                    if (measureSceneTime)
                        sw.Restart();
                }
                finally
                {
                    // Ensures scene events are enabled again even when setup throws.
                    renderer.RenderLayoutManager.EnableSceneEvents();
                }

                // recordFrames is the last requested frame + 1, so frames {2, 5, 9} record 10
                // frames and the wait ends at cluster frame 1010, at the immediate stop frame if
                // that comes first, or when the renderer is disposed.
                ulong endFrame = (ulong)recordFrames + CCSTART;

                //Wait until R2D has reached its last frame...
                while (!renderer.IsDisposed && renderer.ClusterFrameCounter < endFrame && (this.immediateRenderStop == 0 || renderer.ClusterFrameCounter < this.immediateRenderStop))
                    Thread.Sleep(10);

                //Stop scene timing
                if (measureSceneTime)
                {
                    // Scene time adds up across runs until SetSceneTimeMeasuring resets it.
                    sw.Stop();
                    sceneTime += sw.ElapsedMilliseconds;
                }

                if (this.logTesting)
                {
                    // Logged after the wait, so it may be a few frames past the end frame.
                    ulong currentFrame = renderer.ClusterFrameCounter;
                    VLog.Debug("TESTING", string.Format("Stopping snapshots at frame {0}", currentFrame));
                }

                //Stop render to disk
                VideoPipe.StopR2D(this.activeStreamHandle);

                //Wait until R2D has written all snapshots, performed test oder reference comparison (to the most num of 10 ms...)
                while (!Zalrafen.Kernel.Sys.MachineManager.LocalInternal.RenderToDiskIsStopped)
                    Thread.Sleep(10);


                //Reset scene event flag...
                if (this.activeScene != null)
                    this.activeScene.Scene.FIT_AllowEventCallbacks = false;


                //After R2D finish, copy new reference images to working directory, if necessary
                if (this.createReferenceIfMissing == true && framesNotInReference > 0)
                {
                    // Runs only when reference files were missing before the recording.
                    if (this.logTesting)
                        VLog.Debug("TESTING", string.Format("Copying reference images for: {0}", snapshotName));

                    string ext = "png";
                    // The local function captures ext as a variable, so the bmp assignment made
                    // after its definition is still seen by every call.
                    void CopyToReference(int frameIndex)
                    {
                        string fileName = string.Format("{0}{1:" + "".PadLeft(FILENUMDIGITS, '0') + "}.{2}", snapshotName, frameIndex, ext);
                        string testFile = System.IO.Path.Combine(testeeFolder, fileName);
                        string refFile = System.IO.Path.Combine(referenceFolder, fileName);
                        // Copies only when the local image exists and no reference exists, so
                        // existing references are never overwritten.
                        if (System.IO.File.Exists(testFile) == true && System.IO.File.Exists(refFile) == false)
                        {
                            try
                            {
                                System.IO.File.Copy(testFile, refFile);
                            }
                            catch (Exception ex)
                            {
                                // Copy failures are logged and do not stop the remaining copies.
                                WriteToTestLog(String.Format("TESTING ERROR: Image Copy Failed! Could not copy '{0}' to '{1}' : {2}", testFile, refFile, ex.Message));
                            }
                        }
                        else
                        {
                            if (this.logTesting)
                                VLog.Debug("TESTING", string.Format("Copying local images to Reference folder failed because local image does not exist: {0}", testFile));
                        }
                    }
                    if (this.pngForReference == false)
                        ext = "bmp";

                    foreach (var f in framesToCapture)
                        CopyToReference(f);

                    // Immediate captures are numbered 0, 1 and so on, and those numbers are used
                    // as the frame part of their file names.
                    if (this.immediateFramesCaptured?.Count > 0)
                        foreach (var f in this.immediateFramesCaptured)
                            CopyToReference(f);
                }
            }
        }

        /// <summary>
        /// Reads the comparison results and timings of the last stream, adds the timings to the
        /// running totals, and throws when the count is off, when images differ, or when references
        /// were created.
        /// </summary>
        private void CheckSnapshotsCompareStats(int framesCount)
        {
            int actualProcessed;
            int comparedToWrong;
            string[] compareHadFailure;

            // The failure list holds paths of images that differed from or had no reference.
            VideoPipe.GetCompareTestStatistic(activeStreamHandle, out actualProcessed, out comparedToWrong, out compareHadFailure);

            Tuple<long, float, float, float> stats; // StopTimeStamp_ns, StopCheckRTDTime_ms, StopCheckRTDTime_ms, StopCheckEncodeTime_ms
            bool validStats = VideoPipe.GetR2DStatistic(activeStreamHandle, out stats);
            // Item2 is taken as the total time, Item3 as disk time and Item4 as encode time.
            float totalTime = stats.Item2;
            float diskTime = stats.Item3;
            float encodeTime = stats.Item4;

            if (diskTime > 0)
                r2d_diskTime += diskTime;

            if (encodeTime > 0)
                r2d_encodeTime += encodeTime;

            // With total 2.0, disk 0.5 and encode 0.3, render time grows by 1.2; if either part is
            // zero, the whole total counts as render time.
            if (diskTime > 0 && encodeTime > 0)
                r2d_renderTime += (totalTime - diskTime - encodeTime);
            else
                r2d_renderTime += totalTime;

            //Check valid test number and results
            if (framesCount != actualProcessed)
                throw new TestImplementationException(string.Format("NUMBER OF REQUESTED TEST FRAMES ({0}) DOES NOT MATCH NUMBER OF ACTUALLY PROCESSED FRAMES ({1})!", framesCount, actualProcessed));

            // Differences take precedence: when any image differs, the new-reference branch below
            // is not reached.
            if (comparedToWrong > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (var i in compareHadFailure)
                {
                    // Drops the first three characters and turns backslashes into slashes, e.g.
                    // "X:\a\Local\b.png" becomes "a/Local/b.png", then builds a local and a
                    // reference link by swapping "/Local/" for "/Reference/".
                    string localPath = i.Remove(0, 3).Replace(@"\", "/");
                    string localImage = @"http://203.0.113.10:19666/ict/" + Uri.EscapeUriString(localPath);
                    string refImage = @"http://203.0.113.10:19666/ict/" + Uri.EscapeUriString(localPath.Replace("/Local/", "/Reference/"));

                    sb.AppendFormat("\nLocal: {0}\nReference: {1}\n", localImage, refImage);
                }

                throw new ImageCompareException(string.Format("Image Compare shows differences in {0} of {1} images: {2}", comparedToWrong, actualProcessed, sb.ToString()));
            }

            // With no differences, remaining entries mean references were created, which still
            // fails the test so they get checked by hand.
            if (compareHadFailure != null && compareHadFailure.Length > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (var i in compareHadFailure)
                {
                    string localPath = i.Remove(0, 3).Replace(@"\", "/");
                    string refImage = @"http://203.0.113.10:19666/ict/" + Uri.EscapeUriString(localPath.Replace("/Local/", "/Reference/"));

                    sb.AppendFormat("NEW REFERENCE: {0}\n", refImage);
                }
                throw new NewReferenceImageException(string.Format("{0} New Reference images created. Please verify their correctness: {1}\n", compareHadFailure.Length, sb.ToString()));
            }
        }

        /// <summary>
        /// Deactivates and reactivates the current render item with the given delay, retrying on
        /// exceptions, and renders one frame on success.
        /// </summary>
        private bool ActivateForRender(int delay)
        {
            //Make sure everything is ready for render...
            int limiter = 5;
            bool success = false;
            // The post-decrement allows six attempts with 500 ms between failures; after the sixth
            // failure the counter is negative and the loop stops without sleeping.
            while (limiter-- >= 0)
            {
                try
                {
                    if (this.renderer.CurrentRenderItem != null)
                        this.renderer.CurrentRenderItem.Deactivated(this.renderer);
                    if (this.renderer.CurrentRenderItem != null)
                        this.renderer.CurrentRenderItem.Activated(renderer, delay);

                    success = true;
                }
                catch
                {
                    if (limiter < 0) break;
                    System.Threading.Thread.Sleep(500);
                    continue;
                }
                break;
            }

            if (success)
            {
                this.renderer.Render();
            }

            return success;
        }

        /// <summary>
        /// Concat with test folder, if this hadn'T been done yet
        /// </summary>
        /// <param name="snapshotFileName"></param>
        /// <returns></returns>
        private string CreateFullSnapshotName(string snapshotFileName)
        {
            // Path.Combine returns snapshotFileName unchanged when it is already rooted.
            return System.IO.Path.Combine(this.snapshotFolder, snapshotFileName);
        }


        /// <summary>
        /// When positive, replaces the requested frame count in the processed-image check, e.g.
        /// when SnapshotNextFrame adds captures; ReleaseActiveScene resets it to 0.
        /// </summary>
        public int ExpectedSnapshots { get; set; } = 0;

        private Dictionary<ulong, List<VTestPropertyBundle>> ProcessPropertyBundles(List<VTestPropertyBundle> propBundleList)
        {
            // Null tells DoSnapshots to schedule no property data.
            if (propBundleList == null || propBundleList.Count == 0)
                return null;

            Dictionary<ulong, List<VTestPropertyBundle>> propBundleDict = new Dictionary<ulong, List<VTestPropertyBundle>>();

            //Sort by Snapshot frame index (relative number)
            propBundleList.Sort((VTestPropertyBundle b1, VTestPropertyBundle b2) =>
            {
                return b1.When.CompareTo(b2.When);
            });

            //First add all bundles from list to frame specific HashSets
            int bundleCount = propBundleList.Count;
            for (int i = 0; i < bundleCount; i++)
            {
                var bundle = propBundleList[i];

                //Verify 00000... Guid not that to not get NullRef...
                if (!bundle.NodeId.ToString("N").StartsWith("00000000"))
                {
                    //Check if node and property in scene
                    var node = this.activeScene.Scene.GetNodeByGUID(bundle.NodeId);
                    if (node == null)
                        throw new TestImplementationException(string.Format("Node not found for specified Guid: {0}", bundle.NodeId.ToString()));

                    //Check if method or property for node
                    if (!bundle.IsMethod)
                    {
                        var prop = node.Properties[bundle.Name];
                        if (prop == null)
                            throw new TestImplementationException(string.Format("Node of type {0} does not have a property named '{1}'", node.GetType().ToString(), bundle.Name));

                        var pd = (VPropertyDescriptor)prop;
                        var vp = pd.VProperty;
                        if (vp.IsBound)
                            throw new TestImplementationException(string.Format("Cannot set value on property '{0}' of Node {1} because it is bound to another node!", bundle.Name, node.GetType().ToString()));
                    }
                    else
                    {
                        var meth = node.Methods[bundle.Name];
                        if (meth == null)
                            throw new TestImplementationException(string.Format("Node of type {0} does not have a method named '{1}'", node.GetType().ToString(), bundle.Name));

                    }
                }

                //Note that specified frame numbers are NOT relative to the begin of snpahots, but of the global ClusterFrames, thus add CCSTART to each bundle frame.
                bundle.When += CCSTART;
                // When is changed on the caller's object: a bundle at 12 becomes 1012, and
                // handling the same list again would add another 1000.
                ulong snapIndex = bundle.When;

                // Bundles are grouped by absolute frame, so two bundles at relative frame 12 share
                // the list under key 1012.
                if (!propBundleDict.TryGetValue(snapIndex, out var hashSet))
                {
                    hashSet = new List<VTestPropertyBundle>();
                    propBundleDict.Add(snapIndex, hashSet);
                }

                hashSet.Add(bundle); //Does not even check if item is already contained in HS (which shouldn't happen anyway)...
            }

            return propBundleDict;
        }


        /// <summary>
        /// Change simple public properties only (no UnitProperties)
        /// </summary>
        /// <param name="nodeID">Node ID to change property value</param>
        /// <param name="propertyName">Property name of published property</param>
        /// <param name="propertyValue">Value of property. Must be of same type as published property and must have a matching settable property in Zalrafen.Kernel.CModel.</param>
        public void SetPropertyValue(Guid nodeID, string propertyName, object propertyValue)
        {
            CheckIfReady();

            //Check if any valid scene is existing for test...
            if (this.activeScene == null)
                throw new TestImplementationException("No Scene actived to set property value!");

            if (nodeID == Guid.Empty)
                throw new TestImplementationException("Empty Guid is not a valid node identifier!");

            if (string.IsNullOrWhiteSpace(propertyName))
                throw new TestImplementationException("Property Name is null or contains only whitespaces!");


            var node = this.activeScene.Scene.GetNodeByGUID(nodeID);
            if (node == null)
                throw new TestImplementationException(string.Format("Node not found for specified Guid: {0}", nodeID.ToString()));

            // An exception from the indexer is reported the same way as a missing property.
            PropertyDescriptor pd = null;
            try
            {
                pd = node.Properties[propertyName];
            }
            catch (Exception ex)
            {
                throw new TestImplementationException(string.Format("Node of type {0} does not have a property named '{1}'", node.GetType().ToString(), propertyName));
            }

            if (pd == null)
                throw new TestImplementationException(string.Format("Node of type {0} does not have a property named '{1}'", node.GetType().ToString(), propertyName));

            // The cast assumes every property descriptor of a node is a VPropertyDescriptor.
            var vpd = (VPropertyDescriptor)pd;
            var prop = vpd.VProperty;
            // Bound properties are rejected because their value comes from another node.
            if (prop.IsBound)
                throw new TestImplementationException(string.Format("Cannot set value on property '{0}' of Node {1} because it is bound to another node!", propertyName, node.GetType().ToString()));

            try
            {
                // A value of the wrong type fails here, and the error names the value and its
                // type.
                prop.Value = propertyValue;
            }
            catch (Exception ex)
            {
                throw new TestImplementationException(string.Format("Cannot set value '{0}' of type {1} on property '{2}' of Node {3}: {4}", propertyValue, propertyValue?.GetType().ToString(), propertyName, node.GetType().ToString(), ex.Message));
            }

            // Marks the property changed so the scene picks up the new value.
            prop.Invalidate();

            //Verify cluster clock is continuing for the valid edit to pick up...
            if (!renderer.FIT_IsClusterClockControlled)
            {
                // With a free-running clock, waits until at least one more frame has started; with
                // a controlled clock it returns at once and the change shows on the next
                // ContinueClusterClock.
                ulong start = renderer.ClusterFrameCounter;
                while (start == renderer.ClusterFrameCounter)
                    System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Get simple public properties only (no UnitProperties)
        /// </summary>
        /// <param name="nodeID">Node ID to change property value</param>
        /// <param name="propertyName">Property name of published property</param>
        public object GetPropertyValue(Guid nodeID, string propertyName)
        {
            CheckIfReady();

            //Check if any valid scene is existing for test...
            if (this.activeScene == null)
                throw new TestImplementationException("No Scene actived to set property value!");

            if (nodeID == Guid.Empty)
                throw new TestImplementationException("Empty Guid is not a valid node identifier!");

            if (string.IsNullOrWhiteSpace(propertyName))
                throw new TestImplementationException("Property Name is null or contains only whitespaces!");


            var node = this.activeScene.Scene.GetNodeByGUID(nodeID);
            if (node == null)
                throw new TestImplementationException(string.Format("Node not found for specified Guid: {0}", nodeID.ToString()));

            PropertyDescriptor pd = null;
            try
            {
                pd = node.Properties[propertyName];
            }
            catch (Exception ex)
            {
                throw new TestImplementationException(string.Format("Node of type {0} does not have a property named '{1}'", node.GetType().ToString(), propertyName));
            }

            if (pd == null)
                throw new TestImplementationException(string.Format("Node of type {0} does not have a property named '{1}'", node.GetType().ToString(), propertyName));

            var vpd = (VPropertyDescriptor)pd;
            var prop = vpd.VProperty;
            // Bound properties are rejected for reads too, so only unbound values can be read
            // here.
            if (prop.IsBound)
                throw new TestImplementationException(string.Format("Cannot set value on property '{0}' of Node {1} because it is bound to another node!", propertyName, node.GetType().ToString()));

            try
            {
                // Exceptions from the getter are wrapped into a TestImplementationException with
                // the node type and message.
                return prop.Value;
            }
            catch (Exception ex)
            {
                throw new TestImplementationException(string.Format("Cannot get value on property '{0}' of Node {1}: {2}", propertyName, node.GetType().ToString(), ex.Message));
            }
        }

        /// <summary>
        /// Invoke public methods only (no UnitMethods with scope script...)
        /// </summary>
        /// <param name="nodeID">Node ID to change property value</param>
        /// <param name="methodName">PE Method name, not implementation or PE display name</param>
        /// <param name="argument">Integer as argument only! If null, argument is EventArgs.empty</param>
        public void TriggerMethod(Guid nodeID, string methodName, int? argument)
        {
            CheckIfReady();

            //Check if any valid scene is existing for test...
            if (this.activeScene == null)
                throw new TestImplementationException("No Scene actived to trigger method!");

            if (nodeID == Guid.Empty)
                throw new TestImplementationException("Empty Guid is not a valid node identifier!");

            if (string.IsNullOrWhiteSpace(methodName))
                throw new TestImplementationException("Method Name is null or contains only whitespaces!");


            var node = this.activeScene.Scene.GetNodeByGUID(nodeID);
            if (node == null)
                throw new TestImplementationException(string.Format("Node not found for specified Guid: {0}", nodeID.ToString()));

            VMethod meth = null;
            MethodInfo miMethod = null;
            string methodImplementation = null;
            try
            {
                meth = node.Methods[methodName];
            }
            catch (Exception ex)
            {
                throw new TestImplementationException(string.Format("Node of type {0} does not have a method named '{1}'", node.GetType().ToString(), methodName));
            }

            if (meth == null)
                throw new TestImplementationException(string.Format("Node of type {0} does not have a method named '{1}'", node.GetType().ToString(), methodName));

            try
            {
                //Get method name
                methodImplementation = ((VStaticMethod)meth).MethodName;

                //Invoke method
                miMethod = node.GetType().GetMethod(methodImplementation, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Args, null);
            }
            catch (Exception ex)
            {
                throw new TestImplementationException(string.Format("Cannot retrieve MethodInfo for method implementation named '{0}' (PE Method name: '{1}') for node {2}: {3}", methodImplementation, methodName, node.GetType().ToString(), ex.Message));
            }

            try
            {
                // The sender is this VTest instance; an integer argument is wrapped in
                // VEventArgsInt32, and null sends EventArgs.Empty.
                miMethod.Invoke(node, new object[] { this, argument.HasValue ? new VEventArgsInt32(argument.Value) : System.EventArgs.Empty });
            }
            catch (Exception ex)
            {
                throw new TestImplementationException(string.Format("Cannot trigger Method '{0}' with argument '{1}' on Node {2}: {3}", methodName, argument, node.GetType().ToString(), ex.Message));
            }


            //Verify cluster clock is continuing for the valid change to pick up...
            if (!renderer.FIT_IsClusterClockControlled)
            {
                // Same frame wait as in SetPropertyValue, so the triggered change is picked up
                // before returning on a free-running clock.
                ulong start = renderer.ClusterFrameCounter;
                while (start == renderer.ClusterFrameCounter)
                    System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Method to register a specific scene node event to get notified when it is invoked.
        /// Args are ignored. This is intended to be used for C#/NET events. If a ZalrafenEventArgs event
        /// is used, the event arguments must be provided to the VTest event handler via a separate
        /// event handler for that Node
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="methodName"></param>
        /// 
        public void RegisterNodeEvent(Guid nodeID, string eventName)
        {
            CheckIfReady();

            //Check if any valid scene is existing for test...
            if (this.activeScene == null)
                throw new TestImplementationException("No Scene actived to trigger method!");

            if (nodeID == Guid.Empty)
                throw new TestImplementationException("Empty Guid is not a valid node identifier!");

            if (string.IsNullOrWhiteSpace(eventName))
                throw new TestImplementationException("Event Name is null or contains only whitespaces!");


            var node = this.activeScene.Scene.GetNodeByGUID(nodeID);
            if (node == null)
                throw new TestImplementationException(string.Format("Node not found for specified Guid: {0}", nodeID.ToString()));

            VEvent meth = null;
            try
            {
                // A lookup exception is swallowed and caught by the null check below.
                meth = node.Events[eventName];
            }
            catch (Exception ex)
            {
            }

            if (meth == null)
                throw new TestImplementationException(string.Format("Node of type {0} does not have a event named '{1}'", node.GetType().ToString(), eventName));


            // The scene is told to report this node event; reports go out through
            // FireRegisteredNodeEvent.
            this.activeScene.Scene.FIT_RegisterOnNodeEvent(nodeID, eventName);
        }

        /// <summary>
        /// Raised by FireRegisteredNodeEvent with node id, event name, frame and integer argument.
        /// </summary>
        public event ZalrafenEventEventHandler NodeFiredEvent;

        public void FireRegisteredNodeEvent(Guid nodeID, String eventName, ulong frameIndex, int eventArg)
        {
            // Logged even when no handler is subscribed.
            Zalrafen.Kernel.VLog.Debug("TESTING", string.Format("Event '{0}' fired for node with ID {1} at frame {2}.", eventName, nodeID, frameIndex));
            NodeFiredEvent?.Invoke(nodeID, eventName, frameIndex, eventArg);
        }

        /// <summary>
        /// Pauses the clock not the renderer or the scene
        /// </summary>
        /// <param name="clusterFrameNumber"></param>
        /// <param name="prerun"></param>
        /// <param name="renderWithFixedClock"></param>
        public void HaltClusterClock(ulong clusterFrameNumber, ulong prerun, bool renderWithFixedClock = false)
        {
            CheckIfReady();

            // Waits with no timeout until the renderer reports exactly the requested frame as
            // valid.
            this.renderer.FIT_TakeClusterClockControl(clusterFrameNumber, prerun, renderWithFixedClock);

            //Returns null if no new render
            //Wait until renderer is ready for frame
            while (!this.renderer.FrameValid.HasValue || this.renderer.FrameValid.Value != clusterFrameNumber)
                System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// Continue the stopped clock
        /// </summary>
        /// <param name="clusterFramesToRun"></param>
        public void ContinueClusterClock(ulong clusterFramesToRun)
        {
            CheckIfReady();

            // Requires a clock previously halted with HaltClusterClock.
            if (!this.renderer.FIT_IsClusterClockControlled)
                throw new TestImplementationException("ClusterClock is not controlled but running normally!");

            if (!this.renderer.FrameValid.HasValue)
                throw new TestImplementationException("ClusterClock is not stopped but still running!");

            //Wait for renderer to work off current frame, then set new frame value
            ulong currentFrame = this.renderer.FrameValid.Value; //At this point, there is no new sync count since first RenderFrame, so last frame should be the one we began at
            this.renderer.FIT_ContinueClusterClock(clusterFramesToRun);

            //Returns null if no new render
            //Wait until renderer has reached new frame...
            while (!this.renderer.FrameValid.HasValue || this.renderer.FrameValid.Value != (currentFrame + clusterFramesToRun))
                System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// Release clocl control
        /// </summary>
        public void ReleaseClusterClock()
        {
            CheckIfReady();

            // Called by ReleaseActiveScene too, so each release returns the clock to normal
            // running.
            this.renderer.FIT_ReleaseClusterClockControl();
        }

        /// <summary>
        /// Override the render setup file.
        /// </summary>
        public void SetRenderSetup(string renderSetupFile)
        {
            CheckIfReady();

            //Set & wait for renderer to sync
            var mi = Zalrafen.Kernel.Sys.MachineManager.Local;

            // The override is set on the machine's dispatcher thread; the caller then waits for
            // one frame advance so the renderer sees it.
            mi.Dispatcher.Invoke(() =>
            {
                mi.RSOverride = renderSetupFile;
            });
            ulong start = renderer.ClusterFrameCounter;
            while (start == renderer.ClusterFrameCounter)
                System.Threading.Thread.Sleep(10);
        }

        public void SetRenderSetupMode(RenderSetupMode mode, uint machineID)
        {
            CheckIfReady();

            // Mode and machine id share one signed value: Default gives 0, BuiltIn the negated id
            // (3 becomes -3), FromFile the id itself; other modes change nothing.
            if (mode == RenderSetupMode.Default)
            {
                SetMachineID(0);
            }
            else if(mode == RenderSetupMode.BuiltIn)
            {
                SetMachineID(-(int)machineID);
            }
            else if (mode == RenderSetupMode.FromFile)
            {
                SetMachineID((int)machineID);
            }
        }

        public void SetMachineID(int? id)
        {
            CheckIfReady();

            var mi = Zalrafen.Kernel.Sys.MachineManager.Local;

            mi.Dispatcher.Invoke(() =>
            {
                // Null is passed through; like SetRenderSetup, it returns after the cluster frame
                // counter has moved on.
                mi.IDOverride = id;
            });
            ulong start = renderer.ClusterFrameCounter;
            while (start == renderer.ClusterFrameCounter)
                System.Threading.Thread.Sleep(10);

        }

        /// <summary>
        /// Open a new simulated input device
        /// </summary>
        public VTestInputDevice OpenInputDevice(InputDeviceTypes deviceType)
        {
            // Uses the recorder made by Open; inputs added to the device are turned into playback
            // bundles by the next snapshot run.
            return vtInteraction.StartNewInput(deviceType);
        }

        public void ActivateInteraction()
        {
            // Only sets the flag; the bundles are built and installed by the next DoSnapshots.
            activateInteraction = true;
        }

        private void ActivateInteractionInternal()
        {
            if (activateInteraction)
            {
                // Reset so the range check in DoSnapshots sees only this run's input.
                lastInteractionFrame = 0;

                // The cluster clock rate converts frame stamps into time codes.
                var inputRecordings = GetEventBungles(this.vtInteraction, renderer.ClusterClock.FPS);

                if (inputRecordings != null)
                    Zalrafen.Kernel.VLog.Debug("TESTING", string.Format("Setting {0} Event Bundles for Interaction scene test.", inputRecordings.Count));
                else
                    Zalrafen.Kernel.VLog.Debug("TESTING", string.Format("Interaction for scene test was activated but no Event Bundles are available."));

                // Null recordings are passed on when no device exists.
                renderer.InputManager.FIT_SetInputRecordings(inputRecordings);
                renderer.InputManager.FIT_ActivateInputPlayback();
            }
        }

        public void DeactivateInteraction()
        {
            this.renderer.InputManager.FIT_SetInputRecordings(null);
            this.activateInteraction = false;
        }

        public void ResetInputDevices()
        {
            // Clears the recorded devices, then removes any installed playback and the activation
            // flag.
            this.vtInteraction.Clear();
            this.DeactivateInteraction();
        }


        /// <summary>
        /// Show Input & Time Code diagnostics on project?
        /// </summary>
        public void ToggleInputDiagnostics(bool show)
        {
            // The flag is inverted twice: show true gives unset false, and SetRenderOption then
            // sets the flag.
            SetRenderOption(VRenderFlags.InputDiag, !show);
        }

        /// <summary>
        /// Show Performance Statistics on project?
        /// </summary>
        public void TogglePerformanceStatistics(bool show)
        {
            SetRenderOption(VRenderFlags.ShowStats, !show);
        }

        /// <summary>
        /// Return ordered list of EventBundles for Zalrafen Input system, based on the VTestInputDevice interatction devices list
        /// </summary>
        /// <param name="vti"></param>
        /// <param name="fps"></param>
        /// <returns></returns>
        private List<EventBundle> GetEventBungles(VTestInteraction vti, double fps)
        {
            // Builds the playback list by merging all devices' inputs in frame order.
            if (vti == null)
                throw new TestImplementationException("VTestInteraction parameter is null!");

            if (fps < 1)
                throw new TestImplementationException("FPS parameter is invalid!");

            // No devices means null, not an empty list.
            if (vti.InputDevices.Count == 0)
                return null;

            var bundles = new List<EventBundle>();
            bool remainingInputs = true;

            //Prepare devices to be read-only, so no further events can be added...
            vti.CloseDevices();

            // Each pass takes the smallest pending frame over all devices and drains every input
            // at that frame into one bundle: device A at 3 and 7 and device B at 3 give a bundle
            // at 3 with both, then one at 7.
            while (remainingInputs)
            {
                //Get the lowest input time
                int lowestTimeStamp = int.MaxValue;
                foreach (var vtiDevice in vti.InputDevices)
                {
                    if (vtiDevice.GetLowestInputFrame() < lowestTimeStamp)
                        lowestTimeStamp = vtiDevice.GetLowestInputFrame();
                }
                // After the last pass this holds the frame of the final bundle.
                this.lastInteractionFrame = lowestTimeStamp;

                //Convert all events at the lowest stamp into an bundle
                var bundle = new Zalrafen.Kernel.Input.EventBundle();

                //Bundle uses seconds, not ms, so convert FPS to seconds...
                bundle.TimeCode = ((ulong)lowestTimeStamp + CCSTART) / fps;

                //Add all atoms from all devices...
                foreach (var vtiDevice in vti.InputDevices)
                {
                    // Removes this device's inputs one by one while their frame equals the current
                    // lowest stamp.
                    while (vtiDevice.GetLowestInputFrame() == lowestTimeStamp)
                    {
                        var vtInput = vtiDevice.RemoveOldestInput();
                        EventAtom atom = null;

                        // Touch is the only supported input type; any other type aborts the whole
                        // conversion.
                        if (vtInput is VTestTouch)
                        {
                            var vtTouch = vtInput as VTestTouch;
                            atom = new EventAtomTouch(vtiDevice.DeviceType,                   //device, e.g. Touch
                                                            vtiDevice.DeviceID,                     //input id
                                                            vtInput.InputID,                //unique eventid
                                                            1,                              //device index
                                                            vtTouch.TouchType,              //command
                                                            vtTouch.TouchID,                //secondlevel index
                                                            vtTouch.X, vtTouch.Y, vtTouch.Z, vtTouch.Pressure, vtTouch.Angle); //touch-specific infos

                        }
                        else
                            throw new TestImplementationException("Unknown VTestInput type!");

                        if (atom != null)
                            bundle.Add(atom);
                    }
                }

                bundles.Add(bundle);

                //Check if there are remaining inputs
                remainingInputs = false;
                // Stops once no device has inputs left.
                foreach (var vtiDevice in vti.InputDevices)
                {
                    if (vtiDevice.HasInputs())
                    {
                        remainingInputs = true;
                        break;
                    }
                }
            }

            return bundles;
        }

        /// <summary>
        /// IMPORT TEST
        /// </summary>
        /// <param name="filename"></param>
        public void ImportPSD(string filename)
        {
            // Requires an active scene; the layer is added to the scene's main container and then
            // given the file as its asset.
            Zalrafen.Kernel.Layers.LayerPhotoshopImport layer = Zalrafen.Kernel.Layers.LayerManager.AddLayer((VComponent)this.activeScene.Scene.MainContainer, typeof(Zalrafen.Kernel.Layers.LayerPhotoshopImport)) as Zalrafen.Kernel.Layers.LayerPhotoshopImport;

            // new Uri needs an absolute path or URI and throws on a relative one.
            layer.Asset = new Uri(filename);
        }


        /// <summary>
        /// Returns the results of the scene analysis for output lists
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, int> GetSceneOptimizationIssues(out object sceneInfo)
        {
            if (this.activeScene == null)
                throw new TestImplementationException("No scene loaded for optimization.");

            //Collect scene information for optimization...
            var si = this.activeScene.Scene.GetSceneInfo(Zalrafen.Kernel.Sys.VModule.NodesFilters.OptimizeAll);
            sceneInfo = si;

            if (si.ToolboxItemsCounter != null)
            {
                Dictionary<string, int> result = new Dictionary<string, int>();
                foreach (var item in si.ToolboxItemsCounter)
                {
                    // Counts the entries per toolbox item key; null is returned when the scene
                    // info has no counter.
                    result.Add(item.Key, item.Value.Count);
                }

                return result;
            }

            return null;
        }

        public void OptimizeScene(object sceneInfo, bool identAxisToGroup)
        {
            if (this.activeScene == null)
                throw new TestImplementationException("No scene loaded for optimization.");

            if (sceneInfo == null)
                throw new TestImplementationException("SceneInfo structure needed for optimization.");

            // Accepts only the SceneInfo object that GetSceneOptimizationIssues handed out.
            if (!(sceneInfo is Zalrafen.Kernel.Sys.VModule.SceneInfo))
                throw new TestImplementationException("SceneInfo object is of wrong type!");


            this.activeScene.Scene.OptimizeScene((Zalrafen.Kernel.Sys.VModule.SceneInfo)sceneInfo, identAxisToGroup);
        }

        public void WriteToZalrafenLog(string logMsg)
        {
            Zalrafen.Kernel.VLog.Info("TESTING", logMsg);
        }

        public long GetCPUMemoryUsage()
        {
            Process proc = Process.GetCurrentProcess();

            // Private bytes converted to MiB by integer division: 52,428,800 bytes give 50.
            long PermWorkingSet = proc.PrivateMemorySize64 / 1024 / 1024;
            long PermPrivateMemory = (proc.PrivateMemorySize64 >> 20);

            return PermWorkingSet;
        }

        public float GetSceneTime()
        {
            // Returns the accumulated milliseconds as a float.
            return sceneTime;
        }

        public float EvaluateSceneTime(VTestContext.PerformanceToken performanceToken)
        {
            performanceToken.MeasuredTime = sceneTime;
            // The static counter rises with each evaluation, numbering tokens in call order.
            performanceToken.TestIndex = VTestContext.PerformanceToken.TEST_INDEX++;

            return EvaluateSceneTime(performanceToken.ExpectedTime, performanceToken.Tolerance, performanceToken.Name);
        }

        public float EvaluateSceneTime(float expectedTime, float tolerance, [System.Runtime.CompilerServices.CallerMemberName] string methodName = null)
        {
            if (expectedTime <= 0)
                throw new TestImplementationException("Expected Scene Performance Time must be > 0 ms!");

            if (tolerance < 0 || tolerance > 1)
                throw new TestImplementationException("tolerance value for Scene Performance Time evaluation must be in range [0..1] !");

            // With expected 200 ms and tolerance 0.1 the range is [180..220]; a measured 230 ms is
            // a deviation of 15% and counts as degraded.
            float min = expectedTime * (1 - tolerance);
            float max = expectedTime * (1 + tolerance);
            float tol = tolerance * 100;
            float song = sceneTime;
            float diffPerc = ((song - expectedTime) / expectedTime) * 100;

            string stat = string.Format("Performance Time for Test {0}: {1} ms [{2}..{3}]", methodName, song, min, max);
            // Scene timing is switched off and the total reset to zero before the checks, so the
            // measured value is used up even when an exception follows.
            WriteToZalrafenLog(stat);

            //Forces end of scene timing
            SetSceneTimeMeasuring(false);


            //Verify
            if (song < min)
                throw new PerformanceImprovedException(string.Format("{0} ms with {1}% tolerance were expected but test needed only {2} ms (deviation: {3:0.00} %) !", expectedTime, tol, song, diffPerc));

            // Faster and slower results both fail, with separate exception types.
            if (song > max)
                throw new PerformanceDegradedException(string.Format("{0} ms with {1}% tolerance were expected but test needed {2} ms (deviation: {3:0.00} %) !", expectedTime, tol, song, diffPerc));



            return song;
        }

        public void LogTimeStatistics()
        {
            // Load and scene times print in milliseconds as summed; the R2D values are multiplied
            // by 1000.
            string s = string.Format("Cumulated Load Time: {0} ms. Cumulated Scene Time: {1} ms. (R2D Stats: Render = {2} ms, Encode = {3} ms, Disk = {4} ms)",
                loadTime, sceneTime, r2d_renderTime * 1000, r2d_encodeTime * 1000, r2d_diskTime * 1000);

            WriteToZalrafenLog("----------------------------------------------------------------------------------------");
            WriteToZalrafenLog(s);
            WriteToZalrafenLog("----------------------------------------------------------------------------------------");
        }

        private void SetRenderOption(VRenderFlags flag, bool unset)
        {
            // unset true clears the flag and false sets it, on the local machine's render options.
            MachineManager.Local.Options.SetRenderFlags(flag, !unset);
        }

        public void RenderAndWait(ulong framesToRender)
        {
            //Wait until framesToRender frames are rendered...
            ulong start = renderer.ClusterFrameCounter;
            // Waits with no timeout until the counter has moved on by framesToRender; zero returns
            // at once.
            while (this.renderer.ClusterFrameCounter < start + framesToRender)
                System.Threading.Thread.Sleep(10);
        }

        public void StopRenderToDiskDevice()
        {
            // The handle stays stored after the stop.
            if (this.activeStreamHandle > 0)
            {
                VideoPipe.StopR2D(this.activeStreamHandle);
            }
        }
    }
}
