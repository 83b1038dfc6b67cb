/*
 * Keeps a process-wide registry of loaded scenes and of the users holding them, and gives each
 * user a remoting and scripting surface over that registry. The nested static SceneManager indexes
 * each SceneHandle four ways (by identity, by instance id, by scene object and in a flat list)
 * under a lock on its own type. It hooks each scene's events and tracks user links, so a handle is
 * removed and its scene disposed when its last user releases it. SceneUserBase instances other
 * than RemoteScene users register as weakly referenced root users, so static broadcasts can drive
 * each user's lazily created scheduler, each handle's scheduler and the registered port
 * schedulers. Most IRemoteScene entry points first run CheckProject, then either forward to the
 * handle found by instance id or dispatch to protected virtuals, while scene events fan out
 * through OnSceneEvent.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Serialization;

using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.Codec;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using Zalrafen.Remoting4;      // V4
using Zalrafen.Remoting2;
using Zalrafen.Remoting2.Scheduling;

using SceneModel = Zalrafen.Remoting4.SceneModel;
using Templates = Zalrafen.Remoting4.Templates;

#endregion

namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// Base for objects that hold scenes. Each instance owns its list of handles, a fixed user type
  /// and an optional scheduler. The handles themselves are also SceneUserBase objects: the remoting
  /// wrappers cast them to it, and ReleaseScene passes a handle as the user of its nested scenes.
  /// So one handle can be both a scene and a user of other scenes.
  /// </summary>
  public class SceneUserBase : MarshalByRefObject, ISceneUser, IScriptScene, IDisposable, ISchedulerCallbacks, IRemoteScene
  {
    /// <summary>
    /// Public static delegate fields, not events, so any code can assign or replace them.
    /// OnSceneModelInvalidated, OnSceneStatusChanged and OnSceneEvent null-check them before
    /// invoking.
    /// </summary>
    public static SceneModelInvalidatedEventHandler SceneModelInvalidated;
    public static SceneStatusChangedEventHandler SceneStatusChanged;
    public static SceneEventHandler SceneEvent;

    /// <summary>
    /// Set once in the constructor. RemoteScene users are kept out of rootUsers, DesignerUser and
    /// RemotingUser select root users by this value, and UnloadRemoteScenes uses it to decide which
    /// users release a scene.
    /// </summary>
    private SceneUserType userType;
    /// <summary>
    /// Handles this user currently holds. The list is changed by SceneManager's InternalUseScene
    /// and InternalUnuseScene under the SceneManager type lock, and it reaches SceneManager through
    /// the ISceneUser.Scenes property.
    /// </summary>
    private List<ISceneHandle> scenes;
    /// <summary>
    /// Stays null until the Scheduler property first creates it. ProcessScheduledCommands and the
    /// recording and playback helpers skip users whose scheduler was never created.
    /// </summary>
    private Scheduler scheduler;

    #region SceneManager
    
    /// <summary>
    /// Static registry shared by all users. Index changes are made inside
    /// lock(typeof(SceneManager)), and SyncObject exposes that same Type object. The add and remove
    /// helpers raise their events after their own lock block. IngestScene and LoadScene call them
    /// inside an outer lock on the same Type, and monitors are re-entrant, so handlers can still
    /// run with the lock held.
    /// </summary>
    protected static class SceneManager
    {
      #region scene handle refs
      /// <summary>
      /// Identity maps to a list because several handles may share one identity; FindScene reports
      /// how many there are. The dictionaries use the default ordinal string comparer, so
      /// identities differing only in case are separate keys.
      /// </summary>
      private static Dictionary<string, List<SceneHandle>> sceneRefsByIdentity = new Dictionary<string, List<SceneHandle>>();
      /// <summary>
      /// Exactly one handle per instance id. Dictionary.Add throws ArgumentException on a duplicate
      /// id, and CreateInstanceId checks against this map to avoid producing one.
      /// </summary>
      private static Dictionary<string, SceneHandle> sceneRefsByInstanceId = new Dictionary<string, SceneHandle>();
      private static List<SceneHandle> allScenes = new List<SceneHandle>();
      /// <summary>
      /// Only handles that currently have a scene appear here. scene_Disposed uses this map to get
      /// from a disposing scene back to its handle, and SetScene rewrites the entry when the scene
      /// behind a handle changes.
      /// </summary>
      private static Dictionary<VScene, SceneHandle> sceneRefsByScene = new Dictionary<VScene, SceneHandle>();

      /// <summary>
      /// Registers a handle in all four indexes, subscribes to its scene's events, recounts
      /// licensed nodes and raises SceneAdded. A handle without a scene skips the scene map and the
      /// hooks. A duplicate instance id or scene object makes the corresponding Dictionary.Add
      /// throw.
      /// </summary>
      private static SceneHandle InternalAddSceneHandle(SceneHandle sceneRef)
      {
        lock (typeof(SceneManager))
        {
          // index addition
          InternalGetSceneList(sceneRef.Identity, true).Add(sceneRef);
          sceneRefsByInstanceId.Add(sceneRef.InstanceId, sceneRef);
          if (sceneRef.Scene != null) sceneRefsByScene.Add(sceneRef.Scene, sceneRef);
          allScenes.Add(sceneRef);

          // Does nothing for a null scene, so sceneless handles from CreateSceneHandle register
          // without hooks until SetScene attaches a scene.
          InternalHookScene(sceneRef.Scene);

          // update node count
          UpdateLicensedNodes();
        }

        // Raised once per registered handle, after this method's lock block. Whether the handle
        // already has users at this point depends on the caller; IngestScene and LoadScene call
        // InternalUseScene only afterwards.
        OnSceneEvent(SceneEventType.SceneAdded, sceneRef, null, null, null);

        return sceneRef;
      }

      /// <summary>
      /// Reverse of InternalAddSceneHandle. Entries that are not present are tolerated, because
      /// List.Remove and Dictionary.Remove return false instead of throwing. An identity key whose
      /// list becomes empty is deleted, which keeps AllIdentities and RenameScene's existence check
      /// accurate.
      /// </summary>
      private static void InternalRemoveSceneHandle(SceneHandle sceneRef)
      {
        lock (typeof(SceneManager))
        {
          // index removal
          List<SceneHandle> sceneList = InternalGetSceneList(sceneRef.Identity, false);
          if (sceneList != null)
          {
            sceneList.Remove(sceneRef);
            if (sceneList.Count == 0) sceneRefsByIdentity.Remove(sceneRef.Identity);
          }

          sceneRefsByInstanceId.Remove(sceneRef.InstanceId);

          if (sceneRef.Scene != null)
          {
            // Cuts the scene's link back to the handle. From now on scene_EventFired and
            // scene_MethodCalled would resolve a null handle for this scene; the unhook below
            // stops those callbacks.
            sceneRef.Scene.SceneHandle = null;
            sceneRefsByScene.Remove(sceneRef.Scene);
          }
          allScenes.Remove(sceneRef);

          // sceneRef.Scene still refers to the same object, so the delegates added at registration
          // are the ones removed here.
          InternalUnhookScene(sceneRef.Scene);

          // update node count
          UpdateLicensedNodes();
        }

        OnSceneEvent(SceneEventType.SceneRemoved, sceneRef, null, null, null);
      }

      /// <summary>
      /// Returns the identity's list, or creates and stores an empty one when create is true. With
      /// create false, an unknown identity yields null, so callers must null-check. IngestScene and
      /// the stream overload of LoadScene lower-case and trim identities before they reach this
      /// lookup.
      /// </summary>
      private static List<SceneHandle> InternalGetSceneList(string identity, bool create)
      {
        lock (typeof(SceneManager))
        {
          List<SceneHandle> list;
          if (!sceneRefsByIdentity.TryGetValue(identity, out list) && create)
          {
            list = new List<SceneHandle>();
            sceneRefsByIdentity.Add(identity, list);
          }
          return list;
        }
      }

      /// <summary>
      /// Holds only identities that still have at least one handle, because
      /// InternalRemoveSceneHandle, RenameScene and _UndoRedoUnsetScene delete keys whose list has
      /// become empty.
      /// </summary>
      public static string[] AllIdentities
      {
        get
        {
          lock (typeof(SceneManager))
          {
            // we need a new list instance with a snapshot of the current references
            List<string> allRefs = new List<string>(sceneRefsByIdentity.Keys);
            // return the snapshot
            return allRefs.ToArray();
          }
        }
      }
      #endregion

      #region Scene Callbacks

      /// <summary>
      /// Subscribes four static handlers. Delegates to a static method compare equal when they name
      /// the same method, which is why the separate instances built in InternalUnhookScene remove
      /// these. Hooking one scene twice would deliver its callbacks twice, so each hook needs
      /// exactly one matching unhook.
      /// </summary>
      private static void InternalHookScene(VScene scene)
      {
        if (scene != null)
        {
          scene.Disposed += new EventHandler(scene_Disposed);
          scene.MethodCalled += new MethodCalledEventHandler(scene_MethodCalled);
          scene.EventFired += new EventFiredEventHandler(scene_EventFired);
          scene.SiteModified += new EventHandler(SceneOnSiteModified);
        }
      }

      private static void InternalUnhookScene(VScene scene)
      {
        if (scene != null)
        {
          scene.Disposed -= new EventHandler(scene_Disposed);
          scene.MethodCalled -= new MethodCalledEventHandler(scene_MethodCalled);
          scene.EventFired -= new EventFiredEventHandler(scene_EventFired);
          scene.SiteModified -= new EventHandler(SceneOnSiteModified);
        }
      }

      /// <summary>
      /// Handles a managed scene disposed outside ReleaseScene: the handle is unregistered and its
      /// status set to Busy plus Disposed. Along the ReleaseScene path the handle is removed and
      /// the handlers unhooked before Dispose runs, so this handler does not run for released
      /// scenes. A scene that has no entry in sceneRefsByScene only gets its handlers removed.
      /// </summary>
      private static void scene_Disposed(object sender, EventArgs e)
      { // sender is the scene
        SceneHandle sceneHandle;
        if (sceneRefsByScene.TryGetValue((VScene)sender, out sceneHandle))
        {
          InternalRemoveSceneHandle(sceneHandle);
          // The status is set after removal, so SceneRemoved listeners still see the previous
          // status. The two flag values are OR-ed as uint and cast back, giving one SceneStatus
          // with both bits set.
          sceneHandle.SceneStatus = (SceneStatus)((uint)SceneStatus.Busy | (uint)SceneStatus.Disposed);
        }
        else InternalUnhookScene(sender as VScene);
      }

      /// <summary>
      /// Only VScene sources are forwarded. The handle is taken from the scene's SceneHandle
      /// back-reference; when that is null, OnSceneEvent skips per-user delivery and only the
      /// static SceneEvent delegate sees the event.
      /// </summary>
      private static void scene_EventFired(IRenderItem renderItem, VEvent vEvent, EventArgs e)
      {
        VScene scene = renderItem as VScene;
        if (scene != null) OnSceneEvent(SceneEventType.EventFired, scene.SceneHandle, null, vEvent, e);
      }

      /// <summary>
      /// Same routing as scene_EventFired, with the VMethod passed as data.
      /// </summary>
      private static void scene_MethodCalled(IRenderItem renderItem, VMethod vMethod, EventArgs e)
      {
        VScene scene = renderItem as VScene;
        if (scene != null) OnSceneEvent(SceneEventType.MethodCalled, scene.SceneHandle, null, vMethod, e);
      }

      /// <summary>
      /// Any site modification triggers the same licensed-node recount that adding, removing and
      /// swapping scenes do.
      /// </summary>
      private static void SceneOnSiteModified(object sender, EventArgs e)
      {
        UpdateLicensedNodes();
      }
      #endregion

      #region Node Counting
      /// <summary>
      /// Asks MachineManager.LocalInternal to recount licensed nodes. The add, remove, SetScene and
      /// _UndoRedoSetScene paths call it while holding the SceneManager lock.
      /// </summary>
      static void UpdateLicensedNodes()
      {
          MachineManager.LocalInternal.UpdateLicensedNodes();
      }
      #endregion

      /// <summary>
      /// Sums LicensedNodes over handles whose scene is valid. AddOrUpdate stores the first count
      /// for a key and adds later ones to it; for example, two scenes reporting 3 and 2 for the
      /// same detail give 5. The whole pass runs under the registry lock, so the set of scenes
      /// cannot change mid-sum.
      /// </summary>
      internal static ConcurrentDictionary<License.Flow.LicDetail, int> MMCallback(MachineManagerInternal mm)
      {
          lock (typeof(SceneManager))
          {
              var ret = new ConcurrentDictionary<License.Flow.LicDetail, int>();
              foreach (var sh in allScenes.Where(sh => sh.SceneValid))
              {
                  foreach (var kvp in sh.Scene.LicensedNodes)
                      ret.AddOrUpdate(kvp.Key, d => kvp.Value, (d, v) => v + kvp.Value);
              }
              return ret;
          }
      }
      #region Use Count

      /// <summary>
      /// Links user and handle in both directions. Each side is added only if absent, so repeated
      /// use does not count up: a single InternalUnuseScene removes the link whatever number of
      /// uses preceded it. UserUseScene is raised even when both links already existed.
      /// </summary>
      private static void InternalUseScene(ISceneHandle sceneHandle, ISceneUser sceneUser)
      {
        lock (typeof(SceneManager))
        {
          if (!sceneUser.Scenes.Contains(sceneHandle)) sceneUser.Scenes.Add(sceneHandle);
          if (!sceneHandle.Users.Contains(sceneUser)) sceneHandle.Users.Add(sceneUser);
        }

        OnSceneEvent(SceneEventType.UserUseScene, sceneHandle, sceneUser, null, null);
      }

      /// <summary>
      /// Removes both links. It returns true when the handle has no users left, which ReleaseScene
      /// treats as the signal to tear the handle down. Removing a link that does not exist is a
      /// no-op, so the event is still raised, and the result can be true for a user that never held
      /// the handle.
      /// </summary>
      private static bool InternalUnuseScene(ISceneHandle sceneHandle, ISceneUser sceneUser)
      {
        bool res = false;
        lock (typeof(SceneManager))
        {
          sceneUser.Scenes.Remove(sceneHandle);
          sceneHandle.Users.Remove(sceneUser);
          res = (sceneHandle.Users.Count == 0);
        }

        // The departing user has already left scene.Users here, so OnSceneEvent has a separate
        // branch that still notifies it for UserUnuseScene.
        OnSceneEvent(SceneEventType.UserUnuseScene, sceneHandle, sceneUser, null, null);
        return res;
      }
      #endregion

      /// <summary>
      /// Read without taking the lock, so the count can change right after it is read.
      /// </summary>
      internal static int AllScenesCount => allScenes.Count;

      /// <summary>
      /// Builds a fresh array under the lock. A handle is included when its UsedBy shares at least
      /// one bit with filter, so RemoteRoot | RemoteScene matches either kind. onlyValidScene drops
      /// handles whose scene is not valid, and internal scenes are left out unless
      /// includeAutoLayouts is true.
      /// </summary>
      public static ISceneHandle[] GetAllScenes(SceneUserType filter, bool onlyValidScene, bool includeAutoLayouts)
      {
        List<ISceneHandle> list = new List<ISceneHandle>();
        lock (typeof(SceneManager))
        {
          foreach (SceneHandle sh in allScenes)
          {
            if (onlyValidScene && !sh.SceneValid) continue;
            // do not add internal scenes unless explicitly requested
            if (sh.IsInternalScene && !includeAutoLayouts) continue;
            if ((sh.UsedBy & filter) != 0) list.Add(sh);
          }
        }
        return list.ToArray();
      }

      /// <summary>
      /// Drives one clock value through every scheduler. First each live root user is processed
      /// under the SceneUserBase type lock, then each handle. Collected weak references are skipped
      /// but not pruned.
      /// </summary>
      public static void ProcessScheduledCommands(ulong time)
      {
        lock (typeof(SceneUserBase))
        {
          foreach (WeakReference weakRef in rootUsers)
          {
            SceneUserBase sceneUser = weakRef.Target as SceneUserBase;
            if (sceneUser != null) sceneUser.ProcessScheduledCommands(time);
          }
        }

        SceneHandle[] scenes;
        // Handles are copied under the registry lock and processed outside it. Scheduled commands
        // that load or release scenes therefore neither change the array being walked nor run with
        // the registry lock held.
        lock (typeof(SceneManager)) scenes = allScenes.ToArray();
        int count = scenes.Length;
        for (int sceneIdx = 0; sceneIdx < count; sceneIdx++) scenes[sceneIdx].ProcessScheduledCommands(time);
      }

      /// <summary>
      /// Uses the same two-phase broadcast as ProcessScheduledCommands: root users under the
      /// SceneUserBase lock, then a snapshot of the handles. The per-user method does nothing when
      /// no scheduler exists. The Stop, Clear, Preview and playback broadcasts below follow this
      /// pattern.
      /// </summary>
      internal static void StartSchedulerCommandRecording()
      {
        lock (typeof(SceneUserBase))
        {
          foreach (WeakReference weakRef in rootUsers)
          {
            SceneUserBase sceneUser = weakRef.Target as SceneUserBase;
            if (sceneUser != null) sceneUser.StartSchedulerCommandRecording();
          }
        }

        SceneHandle[] scenes;
        lock (typeof(SceneManager)) scenes = allScenes.ToArray();
        int count = scenes.Length;
        for (int sceneIdx = 0; sceneIdx < count; sceneIdx++) scenes[sceneIdx].StartSchedulerCommandRecording();
      }

      /// <summary>
      /// Port schedulers have a lock of their own, separate from both type locks, so registering
      /// one never waits for the scene registry or the root-user list.
      /// </summary>
      static private object PSLLock = new object();
      /// <summary>
      /// Holds strong references: a port scheduler stays registered, and keeps receiving
      /// broadcasts, until UnregisterPortScheduler is called with it.
      /// </summary>
      static private List<IPortScheduler> portSchedulerList = new List<IPortScheduler>();
      /// <summary>
      /// Broadcasts only to the registered port schedulers. StartAllSchedulerCommandRecordings
      /// calls this after the user and handle pass.
      /// </summary>
      internal static void StartPortSchedulerCommandRecording()
      {
        lock (PSLLock)
        {
          foreach (IPortScheduler PS in portSchedulerList)
          {
            PS.StartCommandRecording();
          }
        }
      }

      /// <summary>
      /// Counterpart of StartSchedulerCommandRecording, with the same order: users first, then
      /// handles.
      /// </summary>
      internal static void StopSchedulerCommandRecording()
      {
        lock (typeof(SceneUserBase))
        {
          foreach (WeakReference weakRef in rootUsers)
          {
            SceneUserBase sceneUser = weakRef.Target as SceneUserBase;
            if (sceneUser != null) sceneUser.StopSchedulerCommandRecording();
          }
        }

        SceneHandle[] scenes;
        lock (typeof(SceneManager)) scenes = allScenes.ToArray();
        int count = scenes.Length;
        for (int sceneIdx = 0; sceneIdx < count; sceneIdx++) scenes[sceneIdx].StopSchedulerCommandRecording();
      }
      /// <summary>
      /// Port-scheduler half of stopping recordings, under PSLLock.
      /// </summary>
      internal static void StopPortSchedulerCommandRecording()
      {
        lock (PSLLock)
        {
          foreach (IPortScheduler PS in portSchedulerList)
          {
            PS.StopCommandRecording();
          }
        }
      }


      /// <summary>
      /// Clears recorded commands for users, then handles; ClearPortSchedulerCommandRecording does
      /// the same for port schedulers.
      /// </summary>
      internal static void ClearSchedulerRecordedCommands()
      {
        lock (typeof(SceneUserBase))
        {
          foreach (WeakReference weakRef in rootUsers)
          {
            SceneUserBase sceneUser = weakRef.Target as SceneUserBase;
            if (sceneUser != null) sceneUser.ClearSchedulerRecordedCommands();
          }
        }

        SceneHandle[] scenes;
        lock (typeof(SceneManager)) scenes = allScenes.ToArray();
        int count = scenes.Length;
        for (int sceneIdx = 0; sceneIdx < count; sceneIdx++) scenes[sceneIdx].ClearSchedulerRecordedCommands();
      }
      /// <summary>
      /// Port-scheduler half of clearing, under PSLLock.
      /// </summary>
      internal static void ClearPortSchedulerCommandRecording()
      {
        lock (PSLLock)
        {
          foreach (IPortScheduler PS in portSchedulerList)
          {
            PS.ClearRecordedCommands();
          }
        }
      }

      /// <summary>
      /// Preview has no port-scheduler counterpart, so only users and handles receive the enabled
      /// flag.
      /// </summary>
      internal static void AllSchedulerPreviewRecordedCommands(bool enabled)
      {
        lock (typeof(SceneUserBase))
        {
          foreach (WeakReference weakRef in rootUsers)
          {
            SceneUserBase sceneUser = weakRef.Target as SceneUserBase;
            if (sceneUser != null) sceneUser.PreviewSchedulerRecordedCommands(enabled);
          }
        }

        SceneHandle[] scenes;
        lock (typeof(SceneManager)) scenes = allScenes.ToArray();
        int count = scenes.Length;
        for (int sceneIdx = 0; sceneIdx < count; sceneIdx++) scenes[sceneIdx].PreviewSchedulerRecordedCommands(enabled);
      }

      /// <summary>
      /// Starts playback for users, then handles; port schedulers are started separately by
      /// StartPortSchedulerCommandPlayback.
      /// </summary>
      internal static void StartSchedulerCommandPlayback()
      {
        lock (typeof(SceneUserBase))
        {
          foreach (WeakReference weakRef in rootUsers)
          {
            SceneUserBase sceneUser = weakRef.Target as SceneUserBase;
            if (sceneUser != null) sceneUser.StartSchedulerCommandPlayback();
          }
        }

        SceneHandle[] scenes;
        lock (typeof(SceneManager)) scenes = allScenes.ToArray();
        int count = scenes.Length;
        for (int sceneIdx = 0; sceneIdx < count; sceneIdx++) scenes[sceneIdx].StartSchedulerCommandPlayback();
      }
      /// <summary>
      /// Port-scheduler half of starting playback, under PSLLock.
      /// </summary>
      internal static void StartPortSchedulerCommandPlayback()
      {
        lock (PSLLock)
        {
          foreach (IPortScheduler PS in portSchedulerList)
          {
            PS.StartCommandPlayback();
          }
        }
      }

      /// <summary>
      /// Stops playback for users, then handles.
      /// </summary>
      internal static void StopSchedulerCommandPlayback()
      {
        lock (typeof(SceneUserBase))
        {
          foreach (WeakReference weakRef in rootUsers)
          {
            SceneUserBase sceneUser = weakRef.Target as SceneUserBase;
            if (sceneUser != null) sceneUser.StopSchedulerCommandPlayback();
          }
        }

        SceneHandle[] scenes;
        lock (typeof(SceneManager)) scenes = allScenes.ToArray();
        int count = scenes.Length;
        for (int sceneIdx = 0; sceneIdx < count; sceneIdx++) scenes[sceneIdx].StopSchedulerCommandPlayback();
      }
      /// <summary>
      /// Port-scheduler half of stopping playback, under PSLLock.
      /// </summary>
      internal static void StopPortSchedulerCommandPlayback()
      {
        lock (PSLLock)
        {
          foreach (IPortScheduler PS in portSchedulerList)
          {
            PS.StopCommandPlayback();
          }
        }
      }

      /// <summary>
      /// A null argument is ignored. Duplicates are not checked, so a scheduler registered twice
      /// receives each broadcast twice and needs two unregistrations.
      /// </summary>
      internal static void RegisterPortScheduler(IPortScheduler portScheduler)
      {
        if (portScheduler != null)
        {
          lock (PSLLock)
          {
            portSchedulerList.Add(portScheduler);
          }
        }
      }
      /// <summary>
      /// Removes a single occurrence; a scheduler that was never registered, or null, leaves the
      /// list unchanged.
      /// </summary>
      internal static void UnregisterPortScheduler(IPortScheduler portScheduler)
      {
        if (portScheduler != null)
        {
          lock (PSLLock)
          {
            portSchedulerList.Remove(portScheduler);
          }
        }
      }

      #region Scene Management

      /// <summary>
      /// Puts a scene that already exists under management instead of reading one. The checks run
      /// in this order: null scene, scene already bound to a handle, null identity, then a user
      /// whose Scenes is not an IList, which is also reported as ArgumentNullException. The
      /// identity is lower-cased with the invariant culture and trimmed, so " Intro " becomes
      /// "intro".
      /// </summary>
      [SuppressMessage("Microsoft.Globalization", "CA1309:UseOrdinalStringComparison", MessageId = "System.String.CompareOrdinal(System.String,System.String)")]
      [Localizable(false)]
      public static ISceneHandle IngestScene(VScene scene, string identity, ISceneUser sceneUser)
      {
        if (scene == null) throw new ArgumentNullException("scene");
        if (scene.SceneHandle != null) throw new InvalidOperationException("scene is already managed");
        if (identity == null) throw new ArgumentNullException("identity");
        if (sceneUser == null || sceneUser.Scenes as System.Collections.IList == null)
          throw new ArgumentNullException("sceneUser");

        // validate the identity in case we are loading from a stream
        identity = identity.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
        // An identity that is only whitespace is rejected after trimming, never stored as an empty
        // key.
        if (identity == "") throw new ArgumentException("invalid identity", "identity");

        lock (typeof(SceneManager))
        {
          // Registration and the first use share one outer lock, so no other thread sees the
          // handle registered but not yet bound to its user.
          SceneHandle sceneRef = new SceneHandle(identity, scene, sceneUser);
          // add to managed refs
          InternalAddSceneHandle(sceneRef);
          InternalUseScene(sceneRef, sceneUser);
          return sceneRef;
        }
      }

      /// <summary>
      /// Produces ids made of '?' followed by four random capitals, for example "?KQAZ", retrying
      /// while the id is already registered. That gives 26^4 = 456,976 possible ids. The id is only
      /// checked, not reserved; it becomes taken when a handle carrying it is added. FindScene
      /// recognises this five-character '?' form.
      /// </summary>
      public static string CreateInstanceId()
      {
        lock (typeof(SceneManager))
        {
          if (instanceRND == null)
          {
            // The Random is seeded once with the current millisecond (0..999), and it and the
            // shared char buffer are only used under the lock.
            DateTime now = DateTime.Now;
            instanceRND = new Random(now.Millisecond);
            instanceCHR = new char[5];
          }
          string id;
          do
          {
            instanceCHR[0] = '?';
            instanceCHR[1] = (char)instanceRND.Next(instanceMinChar, instanceMaxChar);
            instanceCHR[2] = (char)instanceRND.Next(instanceMinChar, instanceMaxChar);
            instanceCHR[3] = (char)instanceRND.Next(instanceMinChar, instanceMaxChar);
            instanceCHR[4] = (char)instanceRND.Next(instanceMinChar, instanceMaxChar);
            id = new string(instanceCHR);
          } while (sceneRefsByInstanceId.ContainsKey(id));
          return id;
        }
      }

      private static Random instanceRND;
      /// <summary>
      /// Random.Next treats its upper bound as exclusive, so the maximum is 'Z' + 1 to let 'Z'
      /// itself be drawn.
      /// </summary>
      private const int instanceMinChar = 'A';
      private const int instanceMaxChar = 'Z' + 1;
      private static char[] instanceCHR;

      /// <summary>
      /// Forces the ".vzs" extension. Path.ChangeExtension replaces an existing extension or
      /// appends one, so ".../intro.vrs" and ".../intro" both become ".../intro.vzs".
      /// </summary>
      public static Uri ValidateSceneUri(Uri sceneUri)
      {
        return UriEx.FromAbsoluteUri(Path.ChangeExtension(sceneUri.AbsoluteUri, "vzs"));
      }

      /// <summary>
      /// Outside Designer mode this behaves like the one-argument overload and reports
      /// SceneFormat.None. In Designer mode the format is VBin, or Internal for internal-scheme
      /// scenes, and the extension becomes ".vrs" when Persistence identifies a 2008 file,
      /// otherwise ".vzs".
      /// </summary>
      public static Uri ValidateSceneUri(Uri sceneUri, UriManager uriManager, out SceneFormat sceneFormat)
      {
        sceneFormat = SceneFormat.None;
        if (VCommonRemoting2.Mode != ZalrafenMode.Designer)
          return UriEx.FromAbsoluteUri(Path.ChangeExtension(sceneUri.AbsoluteUri, "vzs"));

        sceneFormat = SceneFormat.VBin;
        if (ZalrafenInternalSchemeManager.IsInternalScene(sceneUri))        
            sceneFormat = SceneFormat.Internal;

        // The 2008 check is made on the URI as passed in, before its extension is changed.
        bool is2008 = Persistence.IsZalrafen2008(uriManager, sceneUri);

        return is2008 ?
            UriEx.FromAbsoluteUri(Path.ChangeExtension(sceneUri.AbsoluteUri, "vrs"))
            : UriEx.FromAbsoluteUri(Path.ChangeExtension(sceneUri.AbsoluteUri, "vzs"));
      }

      /// <summary>
      /// Accepts either an instance id or an identity, after normalising the argument with
      /// SceneTools.GetIdentity. Null or empty input returns null with instancesCount 0.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
      public static T FindScene<T>(string instanceId_or_identity, out int instancesCount) where T : class
      {
        instancesCount = 0;
        instanceId_or_identity = SceneTools.GetIdentity(instanceId_or_identity);

        if (instanceId_or_identity == null || instanceId_or_identity == "") return null;

        // A five-character value starting with '?' is treated as an instance id and upper-cased,
        // so "?kqaz" finds "?KQAZ". instancesCount is 1 whenever the id is registered, even if the
        // handle is not a T and null is returned.
        if (instanceId_or_identity.Length == 5 && instanceId_or_identity[0] == '?')
        {
          lock (typeof(SceneManager))
          {
            SceneHandle scene;
            if (sceneRefsByInstanceId.TryGetValue(instanceId_or_identity.ToUpperInvariant(), out scene)) instancesCount = 1;
            return scene as T;
          }
        }
        else
        {
          lock (typeof(SceneManager))
          {
            List<SceneHandle> list;
            // For an identity, instancesCount is the number of handles sharing it, while the
            // result is the first of them assignable to T.
            if (sceneRefsByIdentity.TryGetValue(instanceId_or_identity, out list)) instancesCount = list.Count;
            else return null;
            foreach (SceneHandle s in list)
              if (s is T) return s as T;
            return null;
          }
        }
      }

      /// <summary>
      /// Reads only the model stored in the file's metadata section; no scene is deserialized or
      /// registered. The URI is used as given, without the extension adjustment LoadScene applies,
      /// and the read stream is disposed when the method returns.
      /// </summary>
      public static SceneModel.SceneModel LoadSceneModel(Uri sceneUri, UriManager uriManager)
      {
         if (sceneUri == null) throw new ArgumentNullException("SceneUri");
         if (uriManager == null) throw new ArgumentNullException("UriManager");
         string identity = SceneTools.GetIdentity(sceneUri);
         if (identity == null) throw new ArgumentException("invalid URI", "sceneUri");

         using (Stream s = uriManager.GetReadStream(sceneUri))
         {
            Stream mdStream = Metadata.GetMetadataStream(s);
            if (mdStream == null)
               throw new IOException("Scene Model doesn't exist");
            else
               return SceneModel.SceneModel.FromStream(mdStream, identity);
         }
      }

    /// <summary>
    /// Weak references to scenes loaded while UserStartupOptions.Testing is set.
    /// FIT_GetUndeadScenes reports the names of those whose targets are still alive.
    /// </summary>
    internal static List<WeakReference> _sceneLife_ = new List<WeakReference>();
    /// <summary>
    /// Test-only tracking. It forces a full collection so unreferenced scenes lose their targets,
    /// removes those dead entries, then records the new scene. Any exception is swallowed, so
    /// tracking does not make a load fail.
    /// </summary>
    static void FIT_TrackSceneMemLeak(VScene scene)
    {
        if (!UserStartupOptions.Testing) return;
        try
        {
            GC.Collect();
            var count = _sceneLife_.Count;
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (var i = count - 1; i >= 0; i--)
            {
                if (_sceneLife_[i].Target == null)
                    _sceneLife_.RemoveAt(i);
            }
            _sceneLife_.Add(new WeakReference(scene));
        }
        catch (Exception)
        {
        }
    }

      /// <summary>
      /// Takes the identity from the URI before the extension is adjusted, so the .vzs or .vrs
      /// choice does not affect it. The stream overload does the reading and registration, and the
      /// adjusted URI is stored on the handle afterwards.
      /// </summary>
      public static ISceneHandle LoadScene(Uri sceneUri, UriManager uriManager, ISceneUser sceneUser)
      {
        if (sceneUri == null) throw new ArgumentNullException("SceneUri");
        if (uriManager == null) throw new ArgumentNullException("UriManager");
        string identity = SceneTools.GetIdentity(sceneUri);
        if (identity == null) throw new ArgumentException("invalid URI", "sceneUri");
        SceneFormat sceneFormat;
        // change file extension if necessary
        sceneUri = ValidateSceneUri(sceneUri, uriManager, out sceneFormat);
        using (Stream s = uriManager.GetReadStream(sceneUri))
        {
          // Uri is assigned after registration, so SceneAdded and UserUseScene handlers run before
          // this assignment.
          ISceneHandle sceneHandle = LoadScene(s, identity, sceneFormat, sceneUser);
          if (sceneHandle != null) sceneHandle.Uri = sceneUri;
          return sceneHandle;
        }
      }

      /// <summary>
      /// Passes SceneFormat.VBin, so this overload reads with VBinaryFormatter.
      /// </summary>
      public static ISceneHandle LoadScene(Stream stream, string identity, ISceneUser sceneUser)
      {
        return LoadScene(stream, identity, SceneFormat.VBin, sceneUser);
      }

      /// <summary>
      /// Reads, registers and binds a new scene in that order. Formats without the VBin flag go
      /// through Persistence.ReadArchive, while VBin uses VBinaryFormatter. If reading fails or
      /// yields null, the exception propagates after the progress item is finished and nothing is
      /// registered. Afterwards, in editor mode, template metadata is copied in from the same
      /// stream.
      /// </summary>
      public static ISceneHandle LoadScene(Stream stream, string identity, SceneFormat sceneFormat, ISceneUser sceneUser)
      {
        if (stream == null) throw new ArgumentNullException("stream");
        if (identity == null) throw new ArgumentNullException("identity");
        if (sceneUser == null || sceneUser.Scenes as System.Collections.IList == null)
          throw new ArgumentNullException("sceneUser");

        // validate the identity in case we are loading from a stream
        identity = identity.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
        if (identity == "") throw new ArgumentException("invalid identity", "identity");

        VScene scene = null;
        ProgressItem progress = new ProgressItem(SR.Scene_Progress_ReadingSceneFile, ProgressType.Percentage, 1);
        VLog.Info("Scene Manager", string.Format("Loading scene {0}", identity));
        try
        {
          if (!sceneFormat.HasFlag(SceneFormat.VBin))
            scene = Persistence.ReadArchive(
              stream,
              null,       // no UriManager needed
              false,
              null,       // no uri collection event handler needed
              null,       // archive extension not needed
              progress,
              null) as VScene;
          else
          {
            VBinaryFormatter serializer = new VBinaryFormatter("Scene");
            scene = (VScene)serializer.Deserialize(stream);
          }
          // Turns a read that yields no VScene into an IOException, so later steps can rely on a
          // scene being present.
          if (scene == null) throw new IOException("scene could not be loaded");
        }
        finally { progress.Finish(); }

        SceneHandle sceneRef = new SceneHandle(identity, scene, sceneUser);
        if (scene != null)
        {
          // Deserialized is the flag that GetLoadValidateProgress counts as the first half of load
          // progress.
          sceneRef.SceneStatus = SceneStatus.Deserialized;
          FIT_TrackSceneMemLeak(scene);
        }

        // Layering happens before registration, so SceneAdded listeners receive a scene that is
        // already layered.
        Layers.LayerManager.MakeLayeredScene(scene);

        // grab the model to force the creation of the new instance id
        SceneModel.SceneModel model = scene.SceneModel;

        lock (typeof(SceneManager))
        {
          // add to managed refs
          InternalAddSceneHandle(sceneRef);
          // bind to sceneUser
          InternalUseScene(sceneRef, sceneUser);
        }

        // Instantiate scene variables
        SceneUserBase.ImportMetaDataFromSceneModel(sceneRef, stream);
        return sceneRef;
      }

      /// <summary>
      /// Creates and registers a handle that has no scene yet, to be filled later through
      /// LoadScene(handle, ...) or a queued load command. The URI is normalised by the one-argument
      /// ValidateSceneUri, so it ends in ".vzs" in every mode, and the identity is taken from the
      /// normalised URI.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
      public static ISceneHandle CreateSceneHandle(Uri sceneUri, ISceneUser sceneUser)
      {
        if (sceneUri == null) throw new ArgumentNullException("SceneUri");
        sceneUri = ValidateSceneUri(sceneUri);
        string identity = SceneTools.GetIdentity(sceneUri);
        if (identity == null) throw new ArgumentException("invalid URI", "sceneUri");

        // now create the ref with new scene
        ISceneHandle sceneRef = CreateSceneHandle(identity, sceneUser);
        if (sceneRef != null) sceneRef.Uri = sceneUri;

        return sceneRef;
      }

      /// <summary>
      /// Registers a sceneless handle. It enters the identity, instance-id and flat indexes but not
      /// the scene map until SetScene attaches a scene. This method itself neither lower-cases nor
      /// trims the identity.
      /// </summary>
      public static ISceneHandle CreateSceneHandle(string identity, ISceneUser sceneUser)
      {
        if (identity == null) throw new ArgumentNullException("identity");
        if (sceneUser == null || sceneUser.Scenes as System.Collections.IList == null)
          throw new ArgumentNullException("sceneUser");

        SceneHandle sceneRef = new SceneHandle(identity, null, sceneUser);
        // add to managed refs
        InternalAddSceneHandle(sceneRef);
        // bind to sceneUser
        InternalUseScene(sceneRef, sceneUser);
        return sceneRef;
      }

      /// <summary>
      /// Fills an existing handle that has no scene yet; a handle that already holds a scene raises
      /// InvalidOperationException. The adjusted URI is chosen the same way as in the URI overload
      /// of LoadScene.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
      public static void LoadScene(ISceneHandle sceneHandle, Uri sceneUri, UriManager uriManager)
      {
        if (sceneHandle == null) throw new ArgumentNullException("SceneUri");
        if (sceneHandle.Scene != null) throw new InvalidOperationException("Scene already loaded");
        if (sceneUri == null) throw new ArgumentNullException("SceneUri");
        if (uriManager == null) throw new ArgumentNullException("UriManager");

        SceneFormat sceneFormat;
        // change file extension if necessary
        sceneUri = ValidateSceneUri(sceneUri, uriManager, out sceneFormat);

        using (Stream s = uriManager.GetReadStream(sceneUri))
        {
          // Stored before reading so that the failure message built in the inner LoadScene can
          // name the file.
          sceneHandle.Uri = sceneUri;
          LoadScene(sceneHandle, s, sceneFormat);
        }
      }

        /// <summary>
        /// Public entry fixed to the VBin format.
        /// </summary>
        public static void LoadScene(ISceneHandle sceneHandle, Stream sceneStream)
        {
            LoadScene(sceneHandle, sceneStream, SceneFormat.VBin);
        }

      /// <summary>
      /// Attaches a freshly read scene to the handle through SetScene, then layers it and creates
      /// its model. The stream is closed in finally whether or not loading succeeds, including a
      /// stream the caller also wraps in using.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
      static void LoadScene(ISceneHandle sceneHandle, Stream sceneStream, SceneFormat sceneFormat)
      {
        if (sceneHandle == null) throw new ArgumentNullException("SceneUri");
        if (sceneHandle.Scene != null) throw new InvalidOperationException("Scene already loaded");
        if (sceneStream == null) throw new ArgumentNullException("SceneStream");
        ProgressItem progress = new ProgressItem(SR.Scene_Progress_LoadingScene, ProgressType.Percentage, 1,
          new SceneProgress((SceneHandle)sceneHandle, false));
        try
        {
          try
          {
            VScene scene;
            if (!sceneFormat.HasFlag(SceneFormat.VBin))
                scene = Persistence.ReadArchive(
                    sceneStream,
                    null,		// no UriManager needed
                    false,
                    null,		// no uri collection event handler needed
                    sceneFormat,
                    progress,
                    null) as VScene;
            else
            {
                VBinaryFormatter serializer = new VBinaryFormatter("Scene");
                serializer.Context = new StreamingContext(StreamingContextStates.All, sceneFormat);
                scene = (VScene)serializer.Deserialize(sceneStream);
            }
            SetScene(sceneHandle, scene);

            Layers.LayerManager.MakeLayeredScene(scene);

            SceneModel.SceneModel model = scene.SceneModel;
            FIT_TrackSceneMemLeak(scene);
          }
          catch (Exception ex)
          {
            // The message combines the handle's Uri, or an empty string when it has none, with the
            // original exception's message.
            string msg = string.Format(CultureInfo.CurrentCulture, SR.E21127, sceneHandle.Uri == null ? "" : sceneHandle.Uri.ToString(), ex.Message);
            VLog.Error(SR.Scene_Module, msg);
            // Marks the handle Busy plus DeserializeFailed. The rethrown plain Exception carries
            // only the formatted message, not the original exception object.
            if (sceneHandle is SceneHandle)
              ((SceneHandle)sceneHandle).SceneStatus = SceneStatus.Busy | SceneStatus.DeserializeFailed;
            throw new Exception(msg);
          }

          // Instantiate scene variables
          SceneUserBase.ImportMetaDataFromSceneModel(sceneHandle, sceneStream);
        }
        finally
        {
          // Finishing the progress item comes first, so the progress is closed before the stream
          // is.
          progress.Finish();
          sceneStream.Close();
        }
      }

      /// <summary>
      /// Refuses to save while the W_LockedTrial license symptom is active by throwing a plain
      /// Exception. Otherwise Persistence.WriteScene does the work, and the URI and manager are
      /// passed on without checks here.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
      public static void SaveScene(ISceneHandle sceneHandle, Uri sceneUri, UriManager uriManager, PublishContext publishContent, Atalasoft.Imaging.AtalaImage snapShot)
      {
        if (sceneHandle == null) throw new ArgumentNullException("sceneHandle");

        if (License.Flow.IInfoExtensions.IsActive(License.Flow.LicSymptom.W_LockedTrial))
        {
          throw new Exception(SR.E21128);
        }
        Persistence.WriteScene(sceneUri, uriManager, sceneHandle, snapShot, publishContent);
      }

      /// <summary>
      /// Binds the new user before unbinding the old one, so the handle's user set is not empty in
      /// between. Transferring never releases the scene, even if fromUser was its only user,
      /// because InternalUnuseScene's result is not acted on. A transfer to the same user does
      /// nothing.
      /// </summary>
      public static void TransferScene(ISceneHandle sceneHandle, ISceneUser fromUser, ISceneUser toUser)
      {
        if (sceneHandle != null && fromUser != toUser)
          lock (typeof(SceneManager))
          {
            // Either user may be null: a null toUser only unbinds, and a null fromUser only binds.
            if (toUser != null) InternalUseScene(sceneHandle, toUser);
            if (fromUser != null) InternalUnuseScene(sceneHandle, fromUser);
          }
      }

      /// <summary>
      /// Collects the scenes to dispose while the registry lock is held, then disposes them after
      /// it is released. Because children are queued before their parent, the reverse loop disposes
      /// the parent first; nested handles A &gt; [B, C] are queued as B, C, A and disposed as A, C,
      /// B.
      /// </summary>
      public static void ReleaseScene(ISceneHandle sceneHandle, ISceneUser sceneUser)
      {
        // dispose queue of scenes (used to not release the lock below when calling dispose which can call events...)
        List<VScene> disposeScenes = new List<VScene>();

        ReleaseScene(sceneHandle, sceneUser, disposeScenes);

        // Iterates from the end, so the last-queued scene is disposed first.
        for (int i = disposeScenes.Count; --i >= 0; ) disposeScenes[i].Dispose();
      }

      /// <summary>
      /// Releases one user's hold on a handle and, when that was the last user, tears the handle
      /// down with its nested scenes. Null arguments, or a user that does not hold the handle,
      /// return without any effect.
      /// </summary>
      private static void ReleaseScene(ISceneHandle sceneHandle, ISceneUser sceneUser, List<VScene> scenesToDispose)
      {
        if (sceneHandle == null || sceneUser == null) return;
        // This membership test runs before the lock is taken.
        if (!sceneUser.Scenes.Contains(sceneHandle)) return;

        string releaseIdentity = null;

        lock (typeof(SceneManager))
        {
          // When other users remain, only this link is dropped and the scene stays loaded.
          if (InternalUnuseScene(sceneHandle, sceneUser))
          {
            releaseIdentity = sceneHandle.Identity;

            // the scene's no more needed if no other users exist here - clear the current scene if connected to port
            if (sceneHandle.Port != null)
            {
              // Clears the current scene of a controllable port before the handle goes away; ports
              // that are not Controllable are left unchanged.
              if (sceneHandle.Port.Controllable) sceneHandle.Port.SetCurrentScene(VCommonRemoting2.Renderer, null);
            }

            // release scene users before releasing itself
            // the list gets modified and cannot be used as an collection for an iterator
            // so we copy the list to an array
            int scenesCount = sceneHandle.Scenes.Count;
            // The handle's nested handles are copied first because each recursive release removes
            // an entry from sceneHandle.Scenes.
            if (scenesCount > 0)
            {
              ISceneHandle[] scenes = new ISceneHandle[scenesCount];
              sceneHandle.Scenes.CopyTo(scenes, 0);
              // The handle is passed as the user, so a nested scene that is also used elsewhere
              // only loses this link.
              for (int i = 0; i < scenesCount; i++) ReleaseScene(scenes[i], sceneHandle, scenesToDispose);
            }
            InternalRemoveSceneHandle((SceneHandle)sceneHandle);

            // Queued for disposal after removal; the public overload disposes the queued scenes
            // once this lock is released.
            if (sceneHandle.SceneValid) scenesToDispose.Add(sceneHandle.Scene);
          }
        }

        if (releaseIdentity != null) VLog.Info("Scene Manager", string.Format("Releasing scene {0}", releaseIdentity));
      }

      /// <summary>
      /// Moves a handle from its old identity list to a new one. If the new identity equals the
      /// current one ordinally, nothing happens, so a change of case alone does proceed. The rename
      /// fails when the handle is not registered or another handle already has the new identity.
      /// The new identity is stored as given, and SceneRenamed is raised after the lock.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
      public static void RenameScene(ISceneHandle sceneRef, string newIdentity)
      {
        if (sceneRef == null) throw new ArgumentNullException("sceneRef");
        if (newIdentity == null || newIdentity == "")
          throw new ArgumentNullException("newIdentity", "invalid scene name (null or empty)");

        lock (typeof(SceneManager))
        {
          // String.Equals with two strings compares ordinally and case-sensitively.
          if (String.Equals(sceneRef.Identity, newIdentity)) return;

          if (!allScenes.Contains((SceneHandle)sceneRef))
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Scene {0} not existent", sceneRef.Identity));
          // Any existing handle under the new identity blocks the rename; an identity list left
          // empty does not, because empty lists are deleted.
          if (InternalGetSceneList(newIdentity, false) != null && InternalGetSceneList(newIdentity, false).Count > 0)
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Scene {0} already exists", newIdentity));


          List<SceneHandle> oldSceneList = InternalGetSceneList(sceneRef.Identity, false);
          oldSceneList.Remove((SceneHandle)sceneRef);
          if (oldSceneList.Count == 0) sceneRefsByIdentity.Remove(sceneRef.Identity);

          ((SceneHandle)sceneRef).Identity = newIdentity;

          List<SceneHandle> newSceneList = InternalGetSceneList(sceneRef.Identity, true);
          newSceneList.Add((SceneHandle)sceneRef);
          if (sceneRef.SceneValid)
            sceneRef.Scene.InvalidateModel();
        }

        OnSceneEvent(SceneEventType.SceneRenamed, sceneRef, null, null, null);
      }

      /// <summary>
      /// Removes a handle from every index and unhooks its scene, but does not raise SceneRemoved
      /// or recount licensed nodes, so _UndoRedoSetScene can restore the same handle. A handle
      /// without a scene stays registered, and the unhook is then a no-op.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
      internal static void _UndoRedoUnsetScene(ISceneHandle sceneRef)
      {
        if (sceneRef == null) throw new ArgumentNullException("sceneRef");

        lock (typeof(SceneManager))
        {
          InternalUnhookScene(sceneRef.Scene);
          if (sceneRef.Scene != null)
          {
            List<SceneHandle> sceneList = InternalGetSceneList(sceneRef.Identity, false);
            if (sceneList != null)
            {
              sceneList.Remove((SceneHandle)sceneRef);
              if (sceneList.Count == 0) sceneRefsByIdentity.Remove(sceneRef.Identity);
            }
            sceneRef.Scene.SceneHandle = null;
            sceneRefsByScene.Remove(sceneRef.Scene);
            sceneRefsByInstanceId.Remove(sceneRef.InstanceId);
            allScenes.Remove((SceneHandle)sceneRef);
          }
        }
      }

      /// <summary>
      /// Counterpart of _UndoRedoUnsetScene. It assigns the scene, re-adds the handle to all four
      /// indexes, hooks the scene, recounts nodes and raises SceneInstanceChanged. The adds assume
      /// the handle was taken out first: on a handle still registered, the instance-id
      /// Dictionary.Add throws for the duplicate key.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
      internal static void _UndoRedoSetScene(ISceneHandle sceneRef, VScene scene)
      {
        if (sceneRef == null) throw new ArgumentNullException("sceneRef");
        if (scene == null) throw new ArgumentNullException("scene");

        if (sceneRef.Scene == scene) return;

        lock (typeof(SceneManager))
        {
          // add to managed
          ((SceneHandle)sceneRef).Scene = scene;
          if (sceneRef.Scene != null)
          {
            InternalGetSceneList(sceneRef.Identity, true).Add((SceneHandle)sceneRef);
            sceneRef.Scene.SceneHandle = sceneRef;
            sceneRefsByScene.Add(sceneRef.Scene, (SceneHandle)sceneRef);
            sceneRefsByInstanceId.Add(sceneRef.InstanceId, (SceneHandle)sceneRef);
            allScenes.Add((SceneHandle)sceneRef);
          }
          InternalHookScene(sceneRef.Scene);

          // update node count
          UpdateLicensedNodes();
        }

        OnSceneEvent(SceneEventType.SceneInstanceChanged, sceneRef, null, null, null);
      }

      /// <summary>
      /// Swaps the scene behind a handle while the handle keeps its place in the identity,
      /// instance-id and flat indexes; only the scene map and the event hooks change. The previous
      /// scene loses its back-reference and hooks but is not disposed here. Passing the scene
      /// already attached returns without an event.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
      internal static void SetScene(ISceneHandle sceneRef, VScene scene)
      {
        if (sceneRef == null) throw new ArgumentNullException("sceneRef");
        if (scene == null) throw new ArgumentNullException("scene");

        if (sceneRef.Scene == scene) return;

        lock (typeof(SceneManager))
        {
          // remove from managed
          InternalUnhookScene(sceneRef.Scene);
          // Handles created by CreateSceneHandle have no previous scene, so this branch is skipped
          // for their first scene.
          if (sceneRef.Scene != null)
          {
            sceneRef.Scene.SceneHandle = null;
            sceneRefsByScene.Remove(sceneRef.Scene);
          }

          // add to managed
          ((SceneHandle)sceneRef).Scene = scene;
          if (sceneRef.Scene != null)
          {
            sceneRef.Scene.SceneHandle = sceneRef;
            sceneRefsByScene.Add(sceneRef.Scene, (SceneHandle)sceneRef);
          }
          InternalHookScene(sceneRef.Scene);

          // update node count
          UpdateLicensedNodes();
        }

        OnSceneEvent(SceneEventType.SceneInstanceChanged, sceneRef, null, null, null);
      }

      /// <summary>
      /// Validated public form of InternalUseScene. Repeated calls leave a single link.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
      public static void UseScene(ISceneHandle sceneHandle, ISceneUser sceneUser)
      {
        if (sceneHandle == null) throw new ArgumentNullException("sceneHandle");
        if (sceneUser == null) throw new ArgumentNullException("sceneUser");
        InternalUseScene(sceneHandle, sceneUser);
      }

      /// <summary>
      /// Drops only the link: unlike ReleaseScene, the handle stays registered and its scene is not
      /// disposed, even when no users remain.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
      public static void UnuseScene(ISceneHandle sceneHandle, ISceneUser sceneUser)
      {
        if (sceneHandle == null) throw new ArgumentNullException("sceneHandle");
        if (sceneUser == null) throw new ArgumentNullException("sceneUser");
        InternalUnuseScene(sceneHandle, sceneUser);
      }

      /// <summary>
      /// Passes the device loss to each valid scene and lowers a handle's Validated state from
      /// Fully to Partially; handles in other states keep theirs. The scene callbacks run while the
      /// registry lock is held.
      /// </summary>
      public static void NotifyDeviceLost(VRenderer renderer, VDevice device)
      {
        lock (typeof(SceneManager))
        {
          foreach (ISceneHandle sceneRef in allScenes)
          {
            if (sceneRef.SceneValid) ((IRenderItem)sceneRef.Scene).DeviceLost(renderer, device);
            // Applied whether or not the scene is valid.
            if (sceneRef.Validated == Validated.Fully) sceneRef.Validated = Validated.Partially;
          }
        }
      }

      /// <summary>
      /// The Created, Reset and Destroying notifications reach only valid scenes and leave
      /// validation state untouched.
      /// </summary>
      public static void NotifyDeviceCreated(VRenderer renderer, VDevice device)
      {
        lock (typeof(SceneManager))
        {
          foreach (ISceneHandle sceneRef in allScenes)
            if (sceneRef.SceneValid) ((IRenderItem)sceneRef.Scene).DeviceCreated(renderer, device);
        }
      }

      public static void NotifyDeviceReset(VRenderer renderer, VDevice device)
      {
        lock (typeof(SceneManager))
        {
          foreach (ISceneHandle sceneRef in allScenes)
            if (sceneRef.SceneValid) ((IRenderItem)sceneRef.Scene).DeviceReset(renderer, device);
        }
      }

      public static void NotifyDeviceDestroying(VRenderer renderer, VDevice device)
      {
        lock (typeof(SceneManager))
        {
          foreach (ISceneHandle sceneRef in allScenes)
            if (sceneRef.SceneValid) ((IRenderItem)sceneRef.Scene).DeviceDestroying(renderer, device);
        }
      }

      /// <summary>
      /// Revalidates pipe indexes of valid scenes under the lock, then raises a single
      /// PipeIndiciesChanged event with no handle, which only the static SceneEvent delegate
      /// receives.
      /// </summary>
      public static void NotifyPipeIndexChanged()
      {
        lock (typeof(SceneManager))
        {
          foreach (ISceneHandle sceneRef in allScenes)
          {
            if (!sceneRef.SceneValid) continue;
            ((SceneHandle)sceneRef).ValidatePipeIndex();
          }
        }

        OnSceneEvent(SceneEventType.PipeIndiciesChanged, null, null, null, null);
      }
      #endregion

      /// <summary>
      /// A scene that throws is logged at debug level and skipped, so the remaining scenes are
      /// still enabled.
      /// </summary>
      internal static void StartPerformanceLogging()
      {
        lock (typeof(SceneManager))
        {
          foreach (ISceneHandle sceneRef in allScenes)
          {
            try
            {
              if (sceneRef.SceneValid) sceneRef.Scene.PerfLogEnable();
            }
            catch (Exception ex)
            {
              string msg = string.Format(CultureInfo.CurrentCulture, SR.E21621, sceneRef.Identity, ex.Message);
              VLog.Debug(SR.Scene_Module, msg);
            }
          }
        }
      }
      /// <summary>
      /// Same per-scene error isolation as StartPerformanceLogging.
      /// </summary>
      internal static void StopPerformanceLogging()
      {
        lock (typeof(SceneManager))
        {
          foreach (ISceneHandle sceneRef in allScenes)
          {
            try
            {
              if (sceneRef.SceneValid) sceneRef.Scene.PerfLogDisable();
            }
            catch (Exception ex)
            {
              string msg = string.Format(CultureInfo.CurrentCulture, SR.E21622, sceneRef.Identity, ex.Message);
              VLog.Debug(SR.Scene_Module, msg);
            }
          }
        }
      }
      /// <summary>
      /// Same per-scene error isolation; only valid scenes are reset.
      /// </summary>
      internal static void ResetPerformanceLogging()
      {
        lock (typeof(SceneManager))
        {
          foreach (ISceneHandle sceneRef in allScenes)
          {
            try
            {
              if (sceneRef.SceneValid) sceneRef.Scene.PerfLogReset();
            }
            catch (Exception ex)
            {
              string msg = string.Format(CultureInfo.CurrentCulture, SR.E21623, sceneRef.Identity, ex.Message);
              VLog.Debug(SR.Scene_Module, msg);
            }
          }
        }
      }

      /// <summary>
      /// Sets PerfLogAutoMode on scenes registered at the time of the call; scenes registered later
      /// are not affected by it.
      /// </summary>
      internal static void EnableAutoPerformanceLogging()
      {
        lock (typeof(SceneManager))
        {
          foreach (ISceneHandle sceneRef in allScenes)
          {
            try
            {
              if (sceneRef.SceneValid) sceneRef.Scene.PerfLogAutoMode = true;
            }
            catch (Exception ex)
            {
              string msg = string.Format(CultureInfo.CurrentCulture, SR.E21624, sceneRef.Identity, ex.Message);
              VLog.Debug(SR.Scene_Module, msg);
            }
          }
        }
      }
    }
    #endregion

    #region Scene Management

    /// <summary>
    /// The same Type object SceneManager locks on, so code locking SyncObject is serialised with
    /// registry changes.
    /// </summary>
    internal static object SyncObject = typeof(SceneManager);

    /// <summary>
    /// Copies Description, Category, Keywords and ChannelIds from the templates in the file's
    /// stored scene model onto the loaded scene. It returns false unless the machine manager is
    /// initialised and in Editor mode, and also on a null argument. It returns true when any value
    /// changed. Any exception, including the IOException thrown here when the metadata holds no
    /// model, results in false.
    /// </summary>
    internal static bool ImportMetaDataFromSceneModel(ISceneHandle scene, Stream stream)
    {
        if (!MachineManager.IsInitialized) return false;
        if (MachineManager.LocalInternal.Mode != MachineMode.Editor) return false;

        if (scene == null) return false;
        if (stream == null) return false;

        try
        {
            var mdStream = Metadata.GetMetadataStream(stream);
            if (mdStream == null)
                throw new IOException("Scene Model doesn't exist");
            else
            {
                var sceneModel = SceneModel.SceneModel.FromStream(mdStream, scene.Identity);
                if (sceneModel == null) return false;
                var sceneTemplates = new Templates.SceneTemplates(sceneModel);
                // For a handle without a scene both target arguments are null, and the recursive
                // helper then returns false at once.
                return ImportMetaDataFromSceneModel(
                    scene.Scene?.MainContainer,
                    scene.Scene?.SceneTemplates,
                    sceneTemplates,
                    delegate(
                      VModuleMainContainer mmc,
                      Templates.TemplateHost host, Templates.Template src, Templates.Template tgt)
                      {
                        // Each field is compared before it is assigned, so the result is true only
                        // when a value actually differed. Animation hosts update the matching
                        // animation state, and the scene host updates the main container; other
                        // hosts change nothing.
                        bool sucessful = false;
                        Templates.AnimationTemplates animTempl = host as Templates.AnimationTemplates;
                        if (animTempl != null)
                        {
                            Templates.Internal.IAnimationReference animModel;
                            SceneModel.State stateModel;
                            if (animTempl.TryGetState(tgt.ID, out animModel, out stateModel))
                            {
                                Animation.Animation animation = animModel.AnimationModel.Tag as Animation.Animation;
                                if (animation != null)
                                {
                                    Animation.State animState = animation.Logic.States[stateModel.ID, false];
                                    if (animState != null)
                                    {
                                        // The states to update are found through the template's ID
                                        // and the state model's ID, so a template without a state
                                        // in the animation logic is left alone.
                                        if (animState.Description != src.Description)
                                        {
                                            animState.Description = src.Description;
                                            sucessful = true;
                                        }
                                        if (animState.Category != src.Category)
                                        {
                                            animState.Category = src.Category;
                                            sucessful = true;
                                        }
                                        // Keywords are compared as arrays after converting the
                                        // source list, and a null source clears the target's
                                        // keywords.
                                        if (!VArray<string>.ArrayEquals(animState.Keywords, src.Keywords?.ToArray()))
                                        {
                                            animState.Keywords = src.Keywords?.ToArray();
                                            sucessful = true;
                                        }
                                        if (!VArray<int>.ArrayEquals(animState.ChannelIds, src.ChannelIds))
                                        {
                                            // Cloning gives the scene its own array, so later
                                            // edits to the model's ChannelIds do not reach it.
                                            animState.ChannelIds = (int[])src.ChannelIds?.Clone();
                                            sucessful = true;
                                        }
                                    }
                                }
                            }
                        }
                        else if (host is Templates.SceneTemplates)
                        {
                            // The scene host writes to the main container passed down from the top
                            // call, whichever nested host is being visited.
                            if (mmc != null)
                            {
                                if (mmc.Description != src.Description)
                                {
                                    mmc.Description = src.Description;
                                    sucessful = true;
                                }
                                if (mmc.Category != src.Category)
                                {
                                    mmc.Category = src.Category;
                                    sucessful = true;
                                }
                                if (!VArray<string>.ArrayEquals(mmc.Keywords, src.Keywords?.ToArray()))
                                {
                                    mmc.Keywords = src.Keywords?.ToArray();
                                    sucessful = true;
                                }
                                if (!VArray<int>.ArrayEquals(mmc.ChannelIds, src.ChannelIds))
                                {
                                    mmc.ChannelIds = (int[])src.ChannelIds?.Clone();
                                    sucessful = true;
                                }
                            }
                        }
                        return sucessful;
                    }
                );
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the source and target template trees in parallel. Each source template is matched to a
    /// target template by AbsoluteUri and passed to transferMetaData. Then each source sub-host is
    /// paired with the target sub-host of the same AbsoluteUri and visited recursively. The result
    /// is true if any visited pair changed.
    /// </summary>
    private static bool ImportMetaDataFromSceneModel(
        VModuleMainContainer mmc,
        Templates.TemplateHost tgtHost,
        Templates.TemplateHost srcHost,
        Func<VModuleMainContainer, Templates.TemplateHost, Templates.Template, Templates.Template, bool> transferMetaData)
    {
        bool ret=false;
        Templates.Template tgtTemplateItem;
        if (tgtHost != null && srcHost != null)
        {
            foreach (var srcTemplateItem in srcHost.Templates)
            {
                // Source templates without a matching target are skipped without error.
                if (tgtHost.Templates.TryGetValue(srcTemplateItem.AbsoluteUri, false, true, out tgtTemplateItem))
                {
                    bool changed = transferMetaData(mmc, tgtHost, srcTemplateItem, tgtTemplateItem);
                    if (changed) ret=true;
                }
            }

            foreach (var src in srcHost.Hosts)
            {
                // A target lookup that yields null ends that branch, because the recursive call
                // then fails its null check and returns false.
                var tgt = tgtHost.Hosts[src.AbsoluteUri, false];
                if (ImportMetaDataFromSceneModel(mmc, tgt, src, transferMetaData)) ret=true;
            }
        }
        return ret;
    }

    /// <summary>
    /// Invoked only when a delegate is assigned.
    /// </summary>
    internal static void OnSceneModelInvalidated(ISceneHandle scene)
    {
      if (SceneModelInvalidated != null) SceneModelInvalidated(scene);
    }

    internal static void OnSceneStatusChanged(ISceneHandle scene)
    {
      if (SceneStatusChanged != null) SceneStatusChanged(scene);
    }

    /// <summary>
    /// Project-level events carry no handle, so only the static SceneEvent delegate receives them.
    /// </summary>
    internal static void OnProjectEventFired(VEvent vEvent, EventArgs e)
    {
      OnSceneEvent(SceneEventType.EventFired, null, null, vEvent, e);
    }

    /// <summary>
    /// Fans an event out in a fixed order: SceneUserBase users of the handle, then the departing
    /// user for UserUnuseScene, then the handle itself, and last the static SceneEvent delegate.
    /// Events without a handle skip the first three steps. Users that are not SceneUserBase get
    /// nothing here. Handlers must not add or remove users of the same handle while being notified,
    /// because scene.Users is being enumerated.
    /// </summary>
    protected static void OnSceneEvent(SceneEventType eventType, ISceneHandle scene, ISceneUser user, object data, object data2)
    {
      if (scene != null)
      {
        foreach (ISceneUser sceneUser in scene.Users)
          if (sceneUser is SceneUserBase) ((SceneUserBase)sceneUser).NotifyUserAboutSceneEvent(eventType, scene, data, data2);
        // Needed because InternalUnuseScene removes the user before raising the event.
        if (eventType == SceneEventType.UserUnuseScene && user is SceneUserBase)
          ((SceneUserBase)user).NotifyUserAboutSceneEvent(eventType, scene, data, data2);

        // A handle is also a SceneUserBase and receives its own scene-side notification.
        if (scene is SceneUserBase) ((SceneUserBase)scene).NotifySceneAboutSceneEvent(eventType, data, data2);
      }
      // Reached for every event, with or without a handle.
      if (SceneEvent != null) SceneEvent(eventType, scene, user, data, data2);
    }

    /// <summary>
    /// Empty hooks in the base; subclasses override them to react to scene events.
    /// </summary>
    protected virtual void NotifySceneAboutSceneEvent(SceneEventType eventType, object data, object data2)
    {
    }

    internal virtual void NotifyUserAboutSceneEvent(SceneEventType eventType, ISceneHandle sceneHandle, object data, object data2)
    {
    }


    /// <summary>
    /// Releases valid, non-internal remote scenes that are not on a port by having each RemoteRoot
    /// or RemoteScene user release them. A scene that is also held by a user of another type stays
    /// loaded.
    /// </summary>
    public static void UnloadRemoteScenes()
    {
      foreach (ISceneHandle sceneRef in SceneManager.GetAllScenes((SceneUserType.RemoteRoot | SceneUserType.RemoteScene), true, false))
      {
        if (!sceneRef.IsInternalScene && sceneRef.SceneValid && sceneRef.Port == null)
        {
          // The users are copied first because each release removes its user from sceneRef.Users.
          ISceneUser[] users = sceneRef.Users.ToArray();
          foreach (ISceneUser user in users)
          {
            if (user.UserType == SceneUserType.RemoteRoot || user.UserType == SceneUserType.RemoteScene)
              user.ReleaseScene(sceneRef);
          }
        }
      }
    }

    /// <summary>
    /// The one- and two-argument forms pass includeAutoLayouts as true, so internal scenes are
    /// included; the one-argument form also includes handles without a valid scene.
    /// </summary>
    public static ISceneHandle[] GetAllScenes(SceneUserType filter)
    {
      return GetAllScenes(filter, false);
    }

    public static ISceneHandle[] GetAllScenes(SceneUserType filter, bool onlyValidScene)
    {
      return SceneManager.GetAllScenes(filter, onlyValidScene, true);
    }

    public static ISceneHandle[] GetAllScenes(SceneUserType filter, bool onlyValidScene, bool includeAutoLayouts)
    {
      return SceneManager.GetAllScenes(filter, onlyValidScene, includeAutoLayouts);
    }

    /// <summary>
    /// Non-generic form returning the first ISceneHandle for an instance id or identity.
    /// </summary>
    public static ISceneHandle FindScene(string instanceId_or_identity, out int instancesCount)
    {
      return SceneManager.FindScene<ISceneHandle>(instanceId_or_identity, out instancesCount);
    }

    /// <summary>
    /// One less than the registered handle count; for example, 4 registered handles give 3.
    /// </summary>
    internal static int NummberOfScenesInMemory { get { return SceneManager.AllScenesCount - 1; } }

    /// <summary>
    /// Returns null outside testing mode. Otherwise it lists names of tracked scenes whose targets
    /// are still alive; no collection is forced here, so scenes merely waiting for collection are
    /// included.
    /// </summary>
    internal static string[] FIT_GetUndeadScenes()
    {
        if (!UserStartupOptions.Testing) return null;
        List<WeakReference> weaks = SceneManager._sceneLife_;
        List<string> names = new List<string>();
        foreach(WeakReference w in weaks)
        {
            if (w.Target != null)
                names.Add(((VScene)w.Target).Name);
        }
        return names.ToArray();
    }
    /// <summary>
    /// Returns null when no UriManager is set. The identity is resolved with GetSceneUri, which
    /// rejects ".." segments.
    /// </summary>
    public static SceneModel.SceneModel LoadSceneModel(string identity)
    {
      if (VCommonRemoting2.UriManager == null) return null;
      return SceneManager.LoadSceneModel(GetSceneUri(identity), VCommonRemoting2.UriManager);
    }

    internal static ConcurrentDictionary<License.Flow.LicDetail, int> MMCallback(MachineManagerInternal mm)
    {
        return SceneManager.MMCallback(mm);
    }
    #endregion

    #region SceneUserBase Interface Implementation

    /// <summary>
    /// Explicit member returning the type fixed at construction.
    /// </summary>
    SceneUserType ISceneUser.UserType { get { return userType; } }

    /// <summary>
    /// Returns the live list itself, which SceneManager changes under its lock; GetLoadedScenes
    /// takes that lock before copying it.
    /// </summary>
    public ICollection<ISceneHandle> Scenes { get { return scenes; } }

    public ISceneHandle CreateSceneHandle(Uri sceneUri)
    {
      return SceneManager.CreateSceneHandle(sceneUri, this);
    }

    public ISceneHandle CreateSceneHandle(string identity)
    {
      return SceneManager.CreateSceneHandle(identity, this);
    }

    /// <summary>
    /// The loading entry points are virtual so subclasses can wrap them. Each passes this instance
    /// as the user, so a new handle starts out bound to it.
    /// </summary>
    public virtual ISceneHandle LoadScene(Uri sceneUri, UriManager uriManager)
    {
      return SceneManager.LoadScene(sceneUri, uriManager, this);
    }

    protected virtual ISceneHandle LoadScene(Stream stream, string identity)
    {
      return SceneManager.LoadScene(stream, identity, this);
    }


    public virtual void LoadScene(ISceneHandle sceneHandle, Uri sceneUri, UriManager uriManager)
    {
      SceneManager.LoadScene(sceneHandle, sceneUri, uriManager);
    }

    public virtual void LoadScene(ISceneHandle sceneHandle, Stream sceneStream)
    {
      SceneManager.LoadScene(sceneHandle, sceneStream);
    }




    /// <summary>
    /// Releasing a handle this user does not hold does nothing.
    /// </summary>
    public virtual void ReleaseScene(ISceneHandle sceneHandle)
    {
      SceneManager.ReleaseScene(sceneHandle, this);
    }

    /// <summary>
    /// Routed to a protected virtual that returns null in the base.
    /// </summary>
    Nullable<int> ISceneUser.GetPipeIndex(Nullable<int> bestFound)
    {
      return GetPipeIndex(bestFound);
    }
    protected virtual Nullable<int> GetPipeIndex(Nullable<int> bestFound)
    {
      return null;
    }
    #endregion

    #region Utility Methods

    /// <summary>
    /// Releases the first entry until the list is empty; a successful release removes that entry. A
    /// failure is logged and the loop continues with whatever entry is then first.
    /// </summary>
    public void ReleaseAll()
    {
      while (scenes.Count > 0)
      {
        ISceneHandle sceneRef = scenes[0];
        try
        {
          ReleaseScene(sceneRef);
        }
        catch (Exception e)
        {
          VLog.Error("Remoting", string.Format(CultureInfo.CurrentCulture, "Release of scene failed", sceneRef.Identity), e);
        }
      }
    }

    /// <summary>
    /// Like ReleaseAll, but first clears each handle's port, including one that is not
    /// Controllable, before releasing.
    /// </summary>
    internal void UnloadAll()
    {
      while (scenes.Count > 0)
      {
        ISceneHandle sceneRef = scenes[0];
        try
        {
          // ReleaseScene clears only controllable ports and only when the last user leaves; this
          // clears unconditionally.
          if (sceneRef.Port != null)
            sceneRef.Port.SetCurrentScene(VCommonRemoting2.Renderer, null);
          ReleaseScene(sceneRef);
        }
        catch (Exception e)
        {
          VLog.Error("Remoting", string.Format(CultureInfo.CurrentCulture, "Release of scene failed", sceneRef.Identity), e);
        }
      }
    }
    #endregion

    #region CTor, Dispose, utils
    /// <summary>
    /// Joins rootUsers at construction, except for RemoteScene users, so static scheduler
    /// broadcasts reach the instance from the start. The weak reference does not keep it alive.
    /// </summary>
    protected SceneUserBase(SceneUserType userType)
    {
      this.userType = userType;
      scenes = new List<ISceneHandle>();
      this.AddRootUser();
    }

    /// <summary>
    /// Returning null gives the remoted object an unlimited lease, so it stays reachable until
    /// Dispose disconnects it.
    /// </summary>
    public override Object InitializeLifetimeService()
    {
      return null;
    }

    /// <summary>
    /// Runs only when Dispose was not called; it leaves the root-user list and releases held scenes
    /// with disposing false.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "Zalrafen.Kernel.Sys.SceneUserBase+SceneManager.scene_Disposed(System.Object,System.EventArgs)")]
    ~SceneUserBase()
    {
      RemoveRootUser();
      Dispose(false);
    }

    /// <summary>
    /// Order matters: leaving rootUsers first stops broadcasts from reaching the instance, then
    /// held scenes are released and the scheduler disposed, then the object is disconnected from
    /// remoting with any error ignored, and finalisation is suppressed last.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed")]
    public void Dispose()
    {
      RemoveRootUser();
      Dispose(true);
      try { RemotingServices.Disconnect(this); }
      catch { }
      GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Next clock value ProcessScheduledCommands expects. ulong.MaxValue means nothing has been
    /// processed yet, and the first call clamps it down to its time.
    /// </summary>
    private ulong lastTime = ulong.MaxValue;

    /// <summary>
    /// Releases all held scenes and disposes the scheduler if one exists; subclasses extend it by
    /// overriding.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      ReleaseAll();
      if (scheduler != null)
        scheduler.Dispose();
    }

    /// <summary>
    /// Weak references to users other than RemoteScene ones, guarded by
    /// lock(typeof(SceneUserBase)). Entries whose targets were collected stay in the list and are
    /// skipped by readers.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
    private static List<WeakReference> rootUsers = new List<WeakReference>();
    /// <summary>
    /// Snapshot taken under the lock. An element is null where the target has been collected, so
    /// callers must null-check.
    /// </summary>
    public static SceneUserBase[] RootUsers
    {
      get
      {
        lock (typeof(SceneUserBase))
        {
          SceneUserBase[] userArray = new SceneUserBase[rootUsers.Count];
          for (int i = 0; i < rootUsers.Count; i++) userArray[i] = (SceneUserBase)rootUsers[i].Target;
          return userArray;
        }
      }
    }

    /// <summary>
    /// First live root user whose type is Designer, or null when there is none.
    /// </summary>
    public static SceneUserBase DesignerUser
    {
      get
      {
        for (int i = 0; i < rootUsers.Count; i++)
        {
          SceneUserBase user = rootUsers[i].Target as SceneUserBase;
          if (rootUsers[i].IsAlive && user.userType == SceneUserType.Designer) return user;
        }
        return null;
      }
    }

    /// <summary>
    /// First live root user whose type is RemoteRoot, or null when there is none.
    /// </summary>
    public static SceneUserBase RemotingUser
    {
      get
      {
        for (int i = 0; i < rootUsers.Count; i++)
        {
          SceneUserBase user = rootUsers[i].Target as SceneUserBase;
          if (rootUsers[i].IsAlive && user.userType == SceneUserType.RemoteRoot) return user;
        }
        return null;
      }
    }

    /// <summary>
    /// Adds one entry per instance, which RemoveRootUser matches by reference.
    /// </summary>
    private void AddRootUser()
    {
      if (userType != SceneUserType.RemoteScene) lock (typeof(SceneUserBase)) rootUsers.Add(new WeakReference(this));
    }

    /// <summary>
    /// Removes the first entry whose target is this instance and stops there.
    /// </summary>
    private void RemoveRootUser()
    {
      if (userType != SceneUserType.RemoteScene)
        lock (typeof(SceneUserBase))
          for (int i = 0; i < rootUsers.Count; i++)
            if (rootUsers[i].Target == this) { rootUsers.RemoveAt(i); break; }
    }

    /// <summary>
    /// Also the default Identity of users that are not scenes, for example "SceneUser Designer".
    /// </summary>
    public override string ToString()
    {
      return string.Format(CultureInfo.CurrentCulture, "SceneUser {0}", userType);
    }
    #endregion

    #region Notify Methods

    /// <summary>
    /// Static entry points that forward renderer device notifications to the registry.
    /// </summary>
    public static void NotifyDeviceLost(VRenderer renderer, VDevice device)
    {
      SceneManager.NotifyDeviceLost(renderer, device);
    }
    public static void NotifyDeviceReset(VRenderer renderer, VDevice device)
    {
      SceneManager.NotifyDeviceReset(renderer, device);
    }
    public static void NotifyDeviceCreated(VRenderer renderer, VDevice device)
    {
      SceneManager.NotifyDeviceCreated(renderer, device);
    }
    public static void NotifyDeviceDestroying(VRenderer renderer, VDevice device)
    {
      SceneManager.NotifyDeviceDestroying(renderer, device);
    }

    /// <summary>
    /// Routed through OnSceneEvent, so the handle's users and the handle are notified before the
    /// static delegate.
    /// </summary>
    public static void NotifyNeedSaveChanged(ISceneHandle sceneHandle)
    {
      OnSceneEvent(SceneEventType.SceneNeedSaveChanged, sceneHandle, null, null, null);
    }

    /// <summary>
    /// Carries no handle: only the static SceneEvent delegate receives the payload.
    /// </summary>
    public static void NotifyUndefined(object data)
    {
      OnSceneEvent(SceneEventType.Undefined, null, null, data, null);
    }
    #endregion

    #region Helper methods

    /// <summary>
    /// Maps an identity to its ".vzs" file in the Scenes data pool. Internal-scheme identities get
    /// a URI with the "internal" scheme built from the pool name instead. ".." segments are
    /// rejected first, so "a/../b" throws.
    /// </summary>
    public static Uri GetSceneUri(string identity)
    {
      CheckPoolRelativePath(identity);
      if (ZalrafenInternalSchemeManager.IsInternalScene(identity))
      {
        return new Uri(string.Format("{0}://{1}/{2}.vzs", "internal", DataPoolEx.Scenes, identity));
      }

      return UriEx.FromDataPool(DataPoolEx.Scenes, identity + ".vzs");
    }

    /// <summary>
    /// Splits on both separators and compares trimmed segments, so " .. " and "x\.." are both
    /// caught, while null passes. The ArgumentException names "identity" whatever the caller's
    /// parameter is called.
    /// </summary>
    private static void CheckPoolRelativePath(string relativePoolPath)
    {
      if (relativePoolPath == null) return;
      foreach (string segment in relativePoolPath.Split('/', '\\'))
        if (segment.Trim() == "..")
          throw new ArgumentException("invalid scene identity", "identity");
    }

    /// <summary>
    /// Registers an existing scene with this instance as its user, then stores the given uri on the
    /// new handle; a null uri is stored as is.
    /// </summary>
    public ISceneHandle IngestScene(VScene scene, string identity, Uri uri)
    {
      var handle = SceneManager.IngestScene(scene, identity, this);
      if (handle != null)
        handle.Uri = uri;
      return handle;
    }

    /// <summary>
    /// Thin wrapper, subject to the same license check as SceneManager.SaveScene.
    /// </summary>
    protected void SaveScene(ISceneHandle sceneHandle, Uri sceneUri, UriManager uriManager, PublishContext publishContext, AtalaImage snapShot)
    {
      SceneManager.SaveScene(sceneHandle, sceneUri, uriManager, publishContext, snapShot);
    }
    #endregion

    #region IScheduler members

    /// <summary>
    /// Public entry for the clock tick that drives all schedulers.
    /// </summary>
    public static void ProcessAllScheduledCommands(ulong time)
    {
      SceneManager.ProcessScheduledCommands(time);
    }

    /// <summary>
    /// Catches up clock value by clock value under lock(this), processing from lastTime through
    /// time inclusive. Nothing happens while the scheduler runs asynchronously or does not exist.
    /// </summary>
    public virtual void ProcessScheduledCommands(ulong time)
    {
      if (scheduler != null && !scheduler.IsAsyncRunning())
      {
        lock (this)
        {
          // A repeated or earlier time, or the MaxValue start state, resets lastTime to time, so
          // that single value is processed again or for the first time.
          if (lastTime > time) lastTime = time;
          // Caps the backlog at 101 values. With lastTime 500 and time 1000, lastTime becomes 900,
          // values 900 to 1000 are processed and lastTime ends at 1001. After the previous step
          // lastTime is at most time, so the unsigned subtraction cannot wrap.
          if (time - lastTime > 100) lastTime = time - 100;

          // A do-while, so at least one value is processed per call.
          do
          {
            scheduler.Process(lastTime);
            lastTime++;
          } while (lastTime <= time);
        }
      }
    }
    
    /// <summary>
    /// Creates the scheduler on first access under lock(this), passing this instance, which
    /// implements ISchedulerCallbacks. Subclasses go through this property, while the broadcast
    /// helpers read the field and skip users that never created one.
    /// </summary>
    protected Scheduler Scheduler
    {
      get
      {
        lock (this)
        {
          if (scheduler == null)
          {
            scheduler = new Scheduler(this);
          }
          return scheduler;
        }
      }
    }

    /// <summary>
    /// Users and handles first, then port schedulers; Stop, Clear and the playback pairs below
    /// follow the same order.
    /// </summary>
    internal static void StartAllSchedulerCommandRecordings()
    {
      SceneManager.StartSchedulerCommandRecording();
      SceneManager.StartPortSchedulerCommandRecording();
    }

    internal static void StopAllSchedulerCommandRecordings()
    {
      SceneManager.StopSchedulerCommandRecording();
      SceneManager.StopPortSchedulerCommandRecording();
    }

    internal static void ClearAllSchedulerRecordedCommands()
    {
      SceneManager.ClearSchedulerRecordedCommands();
      SceneManager.ClearPortSchedulerCommandRecording();
    }

    /// <summary>
    /// Preview reaches only users and handles; port schedulers are not previewed.
    /// </summary>
    internal static void AllSchedulerPreviewRecordedCommands(bool enable)
    {
      SceneManager.AllSchedulerPreviewRecordedCommands(enable);
    }

    internal static void StartAllSchedulerCommandPlaybacks()
    {
      SceneManager.StartSchedulerCommandPlayback();
      SceneManager.StartPortSchedulerCommandPlayback();
    }

    internal static void StopAllSchedulerCommandPlaybacks()
    {
      SceneManager.StopSchedulerCommandPlayback();
      SceneManager.StopPortSchedulerCommandPlayback();
    }

    /// <summary>
    /// Each per-user recording and playback method takes lock(this), the lock
    /// ProcessScheduledCommands holds while processing. A mode change therefore waits for a
    /// catch-up loop already running on this user, and the method does nothing when no scheduler
    /// was created.
    /// </summary>
    protected void StartSchedulerCommandRecording()
    {
      lock (this)
      {
        if (scheduler != null) scheduler.StartCommandRecording();
      }
    }

    protected void StopSchedulerCommandRecording()
    {
      lock (this)
      {
        if (scheduler != null) scheduler.StopCommandRecording();
      }
    }

    protected void ClearSchedulerRecordedCommands()
    {
      lock (this)
      {
        if (scheduler != null) scheduler.ClearRecordedCommands();
      }
    }

    protected void PreviewSchedulerRecordedCommands(bool enabled)
    {
      lock (this)
      {
        if (scheduler != null) scheduler.PreviewRecordedCommands(enabled);
      }
    }

    protected void StartSchedulerCommandPlayback()
    {
      lock (this)
      {
        if (scheduler != null) scheduler.StartCommandPlayback();
      }
    }

    protected void StopSchedulerCommandPlayback()
    {
      lock (this)
      {
        if (scheduler != null) scheduler.StopCommandPlayback();
      }
    }
    #endregion

    #region Port Scheduler Management
    internal static void RegisterPortScheduler(IPortScheduler portScheduler)
    {
      SceneManager.RegisterPortScheduler(portScheduler);
    }
    internal static void UnregisterPortScheduler(IPortScheduler portScheduler)
    {
      SceneManager.UnregisterPortScheduler(portScheduler);
    }
    #endregion

    #region Scheduler Handlers

    /// <summary>
    /// Explicit callbacks routed to protected virtual hooks that do nothing in the base.
    /// </summary>
    void ISchedulerCallbacks.Finished(ScheduledCommand cmd, ulong time)
    {
      CmdFinished(cmd, time);
    }

    protected virtual void CmdFinished(ScheduledCommand cmd, ulong time) { }

    void ISchedulerCallbacks.Failed(ScheduledCommand cmd, ulong time)
    {
      CmdFailed(cmd, time);
    }

    protected virtual void CmdFailed(ScheduledCommand cmd, ulong time) { }
    #endregion

    #region Performance log management
    internal static void StartPerformanceLogging()
    {
      SceneManager.StartPerformanceLogging();
    }
    internal static void StopPerformanceLogging()
    {
      SceneManager.StopPerformanceLogging();
    }
    internal static void ResetPerformanceLogging()
    {
      SceneManager.ResetPerformanceLogging();
    }
    internal static void EnableAutoPerformanceLogging()
    {
      SceneManager.EnableAutoPerformanceLogging();
    }
    #endregion

    #region IScriptScene

    /// <summary>
    /// The setter ignores its value; subclasses may override both accessors.
    /// </summary>
    public virtual string Identity { get { return ToString(); } set { } }

    /// <summary>
    /// Target for calls made without an instance id. The base returns null, and the wrappers then
    /// report SceneDeleted.
    /// </summary>
    public virtual IRemoteScene GetLocalSceneObject()
    {
      return null;
    }

    /// <summary>
    /// Shared prologue of the remoting entry points. It logs the formatted call at debug level, and
    /// reports InternalException when no project is loaded or no renderer exists. With an instance
    /// id, which FindScene also accepts as an identity, it looks up the handle and returns true so
    /// the caller re-invokes itself on it with a null id. Otherwise it returns false with
    /// GetLocalSceneObject() as forward.
    /// </summary>
    protected bool CheckProject(out IRemoteScene forward, string instanceId, string format, params object[] args)
    {
      forward = null;

      if (VLog.IsDebugLevel)
        VLog.Debug("Remoting", string.Format(CultureInfo.CurrentCulture, format, args));

      // first: neither design time nor the control room expect methods to be called without an existing scene
      if (!VCommonRemoting2.ProjectLoaded || VCommonRemoting2.Renderer == null)
        VCommonRemoting2.Exception(SolbeDoremotingError.InternalException, format, args);

      // Returns true even when the lookup yields null, after reporting SceneDeleted for it.
      if (instanceId != null)
      {
        int count;
        forward = SceneManager.FindScene<IRemoteScene>(instanceId, out count);
        if (forward == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, format, args);
        return true;
      }
      else
      {
        forward = GetLocalSceneObject();
        return false;
      }
    }

    /// <summary>
    /// Formats a scheduling time for log text: ulong.MaxValue prints "NOW-WAIT", zero prints "NOW",
    /// and any other value its invariant-culture number, so 1500 prints "1500".
    /// </summary>
    [Localizable(false)]
    protected static string TIME(ulong time)
    {
      if (time == ulong.MaxValue) return "NOW-WAIT";
      if (time == ulong.MinValue) return "NOW";
      return time.ToString(CultureInfo.InvariantCulture);
    }
    #endregion

    #region IRemoteScene implementation

    /// <summary>
    /// Reads the cluster clock rate and divider when a renderer and clock exist, leaving both 0
    /// otherwise, and packs them with the remoting assembly version, the local machine's name and
    /// ids, the mode and the product string.
    /// </summary>
    ZalrafenInfo IRemoteScene.ZalrafenInfo
    {
      get
      {
        IRemoteScene forward;
        CheckProject(out forward, null, "Get Zalrafen Info");
        int rate = 0, divider = 0;
        if (VCommonRemoting2.Renderer != null && VCommonRemoting2.Renderer.ClusterClock != null)
          VCommonRemoting2.Renderer.ClusterClock.GetRate(out rate, out divider);


        return new ZalrafenInfo(
          typeof(VCommonRemoting2).Assembly.GetName().Version,
          MachineManager.Local.Name,
          MachineManager.Local.ID,
          MachineManager.Local.GroupID,
          VCommonRemoting2.Mode,
          License.LicInfo.GetProductString((object)this),
          rate,
          divider
          );
      }
    }

    /// <summary>The files of a data pool of the project, as paths relative to the pool ('/' between folders).</summary>
    string[] IRemoteScene.GetFiles(DataPool pool)
    {
      var files = new List<string>();
      // AbsolutePath is unescaped, so "%20" becomes a space, and the leading '/' is trimmed.
      foreach (ZalrafenUri uri in VCommonRemoting2.UriManager.GetDataPoolItems(pool))
        files.Add(Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
      return files.ToArray();
    }

    /// <summary>
    /// Returns the renderer's cluster frame counter. If reading it throws, the error is reported
    /// through VCommonRemoting2.Exception, and 0 is returned should that call return.
    /// </summary>
    ulong IRemoteScene.Now
    {
      get
      {
        IRemoteScene forward;
        CheckProject(out forward, null, "Now");

        try
        {
          return VCommonRemoting2.Renderer.ClusterFrameCounter;
        }
        catch (Exception ex)
        {
          VCommonRemoting2.Exception(ex, "Now");
        }
        return 0;
      }
    }

    /// <summary>
    /// Captures the renderer's device image and returns it encoded as PNG bytes. Not allowed in
    /// render-to-disk mode.
    /// </summary>
    byte[] IRemoteScene.Snapshot(int width, int height, Filter filter)
    {
      if (VCommonRemoting2.IsRenderToDiskMode)
        VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "This operation is not allowed in Render-To-Disk mode!");

      IRemoteScene forward;
      CheckProject(out forward, null, "Snapshot {0}x{1} filter {2}", width, height, filter);

      if (VCommonRemoting2.Renderer != null)
      {
        // Negative sizes become 0, and sizes larger than the capture are cut to its size, so
        // 4000x300 on a 1920x1080 capture becomes 1920x300.
        if (width < 0) width = 0;
        if (height < 0) height = 0;
        try
        {
          AtalaImage image = VCommonRemoting2.Renderer.Device.SnapshotAI(null);
          try
          {
            if (width > image.Width) width = image.Width;
            if (height > image.Height) height = image.Height;

            // Resampling happens only when both sizes are positive and at least one differs from
            // the capture, so passing 0 for either returns the full-size image.
            if (width > 0 && height > 0)
            {
              if (width != image.Width || height != image.Height)
              {
                ResampleMethod resampleMethod = ResampleMethod.LinearInterpolation;
                // Low selects bilinear, High selects high-quality bicubic, and any other filter
                // value keeps linear interpolation.
                switch (filter)
                {
				  case Filter.Low:
                    resampleMethod = ResampleMethod.BilinearInterpolation;
                    break;
                  case Filter.High:
                    resampleMethod = ResampleMethod.HighQualityBicubic;
                    break;
                }
                ResampleCommand resample = new ResampleCommand(new Size(width, height), resampleMethod);
                image = AtalaImageProcessing.ApplyImageCommand(image, resample, false);
              }
            }

            MemoryStream ms = new MemoryStream();
            image.Save(ms, new PngEncoder(), null);
            ms.Flush();
            return ms.GetBuffer();
          }
          finally { if (image != null) image.Dispose(); }
        }
        catch (Exception ex)
        {
          VCommonRemoting2.Exception(ex, "Snapshot failed");
        }
      }
      return null;
    }

    /// <summary>
    /// With useAvailableInMemory, an in-memory scene of this user with the same identity that is
    /// not on a port is returned before any file load. Otherwise the scene is loaded from file
    /// anew.
    /// </summary>
    uint IRemoteScene.LoadScene(string instanceId, string identity, bool useAvailableInMemory, out IRemoteScene scene, IAsyncHandler asyncEventhandler)
    {
        LoadFlags loadFlags = useAvailableInMemory ? LoadFlags.LoadIfAvailable | LoadFlags.ExcludeBusy | LoadFlags.LoadFile : LoadFlags.LoadFile;
        bool isNew;
        return LoadSceneWithFlags(instanceId, identity, loadFlags, out scene, out isNew, asyncEventhandler);
    }

    /// <summary>
    /// Checks in order: forwarding to the handle named by instanceId, this user's own handles when
    /// LoadIfAvailable is set, and a file load when LoadFile is set. isNew is true only on the file
    /// path. Async loads create an empty handle at once and return the queued load command's id,
    /// while synchronous loads and in-memory hits return 0. Errors are reported through
    /// VCommonRemoting2.Exception, and 0 is returned.
    /// </summary>
    internal uint LoadSceneWithFlags(string instanceId, string identity, LoadFlags loadFlags, out IRemoteScene scene, out bool isNew, IAsyncHandler asyncEventhandler)
    {
      isNew = false;
      if (VCommonRemoting2.IsRenderToDiskModeButTimelineR2D)
        VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "This operation is not allowed in Render-To-Disk mode!");

      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "Load Scene {0} {1}", identity, asyncEventhandler != null ? " Async" : ""))
        // RECURSION !!! Forward to one of the current scenes
        return ((SceneUserBase)forward).LoadSceneWithFlags(null, identity, loadFlags, out scene, out isNew, asyncEventhandler);

      scene = null;
      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "LoadScene");

      try
      {
        identity = SceneTools.GetIdentity(identity);
        Uri sceneUri = GetSceneUri(identity);


        // Searches only this user's handles, not the whole registry, under the registry lock.
        if ((loadFlags & LoadFlags.LoadIfAvailable) != 0)
        {
          lock (typeof(SceneManager))
          {
            foreach (ISceneHandle sh in this.Scenes)
            {
              if (sh.SceneValid && sh.Identity == identity)
              {
                // Without ExcludeBusy any matching handle is reused; with it, only a handle that
                // is not attached to a port.
                if ((loadFlags & LoadFlags.ExcludeBusy) == 0 || sh.Port == null)
                {
                  scene = (IRemoteScene)sh;
                  if (asyncEventhandler != null && VLog.IsDebugLevel)
                    VLog.Debug("Remote", string.Format("Async LoadScene({0}) executed synchroneously because existing in-memory scene returned!", identity));
                  return 0;
                }
              }
            }
          }
        }

        // Reached when no in-memory handle was returned. LoadIfAvailable without LoadFile then
        // throws "scene not found", and no flag at all throws "invalid load flags"; both go to the
        // catch below.
        if ((loadFlags & LoadFlags.LoadFile) != 0)
        {
          isNew = true;
          // The handle is returned before its scene exists; the queued command loads it when the
          // scheduler reaches it.
          if (asyncEventhandler != null)
          {
            ISceneHandle sceneHandle = CreateSceneHandle(sceneUri);
            scene = (IRemoteScene)sceneHandle;
            return ((SceneHandle)sceneHandle).InsertLoadCmd(this, sceneUri, asyncEventhandler);
          }
          else
          {
            ISceneHandle sceneRef = LoadScene(sceneUri, VCommonRemoting2.UriManager);
            scene = (IRemoteScene)sceneRef;
            return 0;
          }
        }
        else if ((loadFlags & LoadFlags.LoadIfAvailable) != 0)
          throw new ArgumentException("scene not found");
        throw new ArgumentException("invalid load flags");
      }
      catch (Exception ex)
      {
        VCommonRemoting2.Exception(ex, "Load Scene {0} {1}", identity, asyncEventhandler != null ? " Async" : "");
        return 0;
      }
    }

    /// <summary>
    /// Copies this user's handles under the registry lock.
    /// </summary>
    IRemoteScene[] IRemoteScene.GetLoadedScenes(string instanceId)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "GetLoadedScenes"))
        // RECURSION !!! Forward to the current scenes
        return forward.GetLoadedScenes(null);

      try
      {
        lock (typeof(SceneManager))
        {
          int count = this.Scenes.Count;
          ISceneHandle[] scenes = new ISceneHandle[count];
          this.Scenes.CopyTo(scenes, 0);
          IRemoteScene[] sceneRefs = new IRemoteScene[count];
          // Entries that are not IRemoteScene become null rather than being dropped, so the array
          // length equals the handle count.
          for (int i = 0; i < count; i++) sceneRefs[i] = scenes[i] as IRemoteScene;
          return sceneRefs;
        }
      }
      catch (Exception ex)
      {
        VCommonRemoting2.Exception(ex, "GetLoadedScenes");
        return null;
      }
    }

    /// <summary>
    /// Validated entry point; the work is a CmdSetSyncPoint queued on the target's scheduler. Not
    /// allowed in render-to-disk mode.
    /// </summary>
    uint IRemoteScene.SyncPoint(string instanceId, int tag, ulong when, IAsyncHandler asyncEventhandler)
    {
      if (VCommonRemoting2.IsRenderToDiskMode)
        VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "This operation is not allowed in Render-To-Disk mode!");

      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "SyncPoint ({0}) [{1}]", tag, TIME(when)))
        // RECURSION !!! Forward to one of the current scenes
        return forward.SyncPoint(null, tag, when, asyncEventhandler);

      if (forward as SceneUserBase == null)
        VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "SyncPoint ({0}) [{1}]", tag, TIME(when));

      return ((SceneUserBase)forward).SyncPoint(tag, when, asyncEventhandler);
    }

    /// <summary>
    /// Queues a sync-point command for time when, creating the scheduler if needed, and returns the
    /// command id, which the command later passes back to the async handler.
    /// </summary>
    protected virtual uint SyncPoint(int tag, ulong when, IAsyncHandler asyncEventhandler)
    {
      uint cmdId;
      // VRenderer.IsMainThread is passed so Insert knows whether the caller is on the main render
      // thread.
      Scheduler.Insert(new CmdSetSyncPoint(this, when, tag, asyncEventhandler), VRenderer.IsMainThread, out cmdId);
      return cmdId;
    }


    /// <summary>
    /// Like the other IRemoteScene wrappers below, it forwards when an instance id is given and
    /// otherwise dispatches to the protected virtual of the local scene object.
    /// </summary>
    Zalrafen.Remoting2.SceneInfo IRemoteScene.GetSceneInfo(string instanceId)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "GetSceneInfo"))
        // RECURSION !!! Forward to one of the current scenes
        return forward.GetSceneInfo(null);

      if (forward as SceneUserBase == null)
        VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "GetSceneInfo");

      return ((SceneUserBase)forward).GetSceneInfo();
    }

    /// <summary>
    /// The base reports UnsupportedBySceneObject; the default SceneInfo is returned only if that
    /// report returns.
    /// </summary>
    protected virtual Zalrafen.Remoting2.SceneInfo GetSceneInfo()
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "object doesn't support scene info");
      return new Zalrafen.Remoting2.SceneInfo();
    }

    SceneStatus IRemoteScene.GetSceneStatus(string instanceId)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "GetSceneStatus"))
        // RECURSION !!! Forward to one of the current scenes
        return forward.GetSceneStatus(null);

      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "GetSceneStatus");

      return ((SceneUserBase)forward).GetSceneStatus();
    }

    protected virtual SceneStatus GetSceneStatus()
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "object doesn't support scene status");
      return SceneStatus.None;
    }


    /// <summary>
    /// Forwarding returns right away; the local path passes the handler and flag to the protected
    /// virtual.
    /// </summary>
    void IRemoteScene.EnableEvents(string instanceId, ISceneEventHandler handler, bool enable)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, enable ? "EnableEvents" : "DisableEvents"))
      {
        // RECURSION !!! Forward to one of the current scenes
        forward.EnableEvents(null, handler, enable);
        return;
      }

      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "GetSceneStatus");

      ((SceneUserBase)forward).EnableEvents(handler, enable);
    }

    protected virtual void EnableEvents(ISceneEventHandler handler, bool enable)
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "object doesn't support events");
    }

    /// <summary>
    /// The interface form drops the port components that the internal overload also returns.
    /// </summary>
    PortInfo[] IRemoteScene.GetPorts(string instanceId)
    {
      VComponent[] portComponents;
      return GetPorts(instanceId, out portComponents);
    }

    internal PortInfo[] GetPorts(string instanceId, out VComponent[] portComponents)
    {
      portComponents = null;
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "GetPorts"))
      {
        // RECURSION !!! Forward to one of the current scenes
        return ((SceneUserBase)forward).GetPorts(null, out portComponents);
      }

      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "GetPorts");

      return ((SceneUserBase)forward).GetPorts(out portComponents);
    }

    protected virtual PortInfo[] GetPorts(out VComponent[] portComponents)
    {
      portComponents = null;
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support ports");
      return null;
    }

    /// <summary>
    /// withAttributes selects whether attribute keys and values are filled; the flag is forwarded
    /// unchanged.
    /// </summary>
    int IRemoteScene.GetExternals(string instanceId, out string[] names, out ExternalType[] types, bool withAttributes, out string[][] attrKeys, out object[][] attrValues)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "GetExternals {0}", withAttributes ? "with attr" : ""))
        // RECURSION !!! Forward to one of the current scenes
        return forward.GetExternals(null, out names, out types, withAttributes, out attrKeys, out attrValues);

      if (forward as SceneUserBase == null)
        VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "GetExternals {0}", withAttributes ? "with attr" : "");

      return ((SceneUserBase)forward).GetExternals(out names, out types, withAttributes, out attrKeys, out attrValues);
    }

    protected virtual int GetExternals(out string[] names, out ExternalType[] types, bool withAttributes, out string[][] attrKeys, out object[][] attrValues)
    {
      names = null;
      types = null;
      attrKeys = null;
      attrValues = null;
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support externals");
      return 0;
    }

    /// <summary>
    /// Returns the scene on the given port of the target object.
    /// </summary>
    IRemoteScene IRemoteScene.GetScene(string instanceId, int port)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "GetScene on port {0}", port))
        // RECURSION !!! Forward to one of the current scenes
        return forward.GetScene(null, port);

      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "GetScene on port {0}", port);

      return ((SceneUserBase)forward).GetScene(port);
    }

    protected virtual IRemoteScene GetScene(int port)
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support ports");
      return null;
    }

    /// <summary>
    /// Schedules setting a port's scene at time when. Not allowed in render-to-disk mode except for
    /// timeline render-to-disk.
    /// </summary>
    uint IRemoteScene.SetScene(string instanceId, int port, IRemoteScene scene, ulong when, IAsyncHandler asyncEventhandler)
    {
      if (VCommonRemoting2.IsRenderToDiskModeButTimelineR2D)
        VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "This operation is not allowed in Render-To-Disk mode!");

      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "SetScene on port {0} [{1}]", port, TIME(when)))
        // RECURSION !!! Forward to one of the current scenes
        return forward.SetScene(null, port, scene, when, asyncEventhandler);

      if (forward as SceneUserBase == null)
        VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "SetScene on port {0} [{1}]", port, TIME(when));

      return ((SceneUserBase)forward).SetScene(port, scene, when, asyncEventhandler);
    }

    protected virtual uint SetScene(int port, IRemoteScene scene, ulong when, IAsyncHandler asyncEventhandler)
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support ports");
      return 0;
    }

    /// <summary>
    /// Reads whether a port is active on the target object.
    /// </summary>
    bool IRemoteScene.GetPortActive(string instanceId, int port)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "GetPortActive {0}", port))
        // RECURSION !!! Forward to one of the current scenes
        return forward.GetPortActive(null, port);

      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "GetPortActive {0}", port);

      return ((SceneUserBase)forward).GetPortActive(port);
    }

    protected virtual bool GetPortActive(int port)
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support ports");
      return false;
    }

    /// <summary>
    /// Schedules a port activation change at time when, with the same render-to-disk restriction as
    /// SetScene.
    /// </summary>
    uint IRemoteScene.SetPortActive(string instanceId, int port, bool active, ulong when, IAsyncHandler asyncEventhandler)
    {
      if (VCommonRemoting2.IsRenderToDiskModeButTimelineR2D)
        VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "This operation is not allowed in Render-To-Disk mode!");

      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "SetPortActive {0} [{1}]", port, TIME(when)))
        // RECURSION !!! Forward to one of the current scenes
        return forward.SetPortActive(null, port, active, when, asyncEventhandler);

      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "GetPortActive {0}", port);

      return ((SceneUserBase)forward).SetPortActive(port, active, when, asyncEventhandler);
    }

    protected virtual uint SetPortActive(int port, bool active, ulong when, IAsyncHandler asyncEventhandler)
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support ports");
      return 0;
    }

    /// <summary>
    /// Reports the scene and port number the target object is attached to.
    /// </summary>
    bool IRemoteScene.GetPort(string instanceId, out IRemoteScene scene, out int port)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "GetPort"))
        // RECURSION !!! Forward to one of the current scenes
        return forward.GetPort(null, out scene, out port);

      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "GetPort");

      return ((SceneUserBase)forward).GetPort(out scene, out port);
    }

    protected virtual bool GetPort(out IRemoteScene scene, out int port)
    {
      scene = null;
      port = -1;
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support ports");
      return false;
    }

    // legacy get and set
    void IRemoteScene.Get(string instanceId, string[] properties, out object[] values)
    {
      // The interface form passes legacy as true, with no time and no async handler.
      values = Get(true, instanceId, null, properties, null);
    }

    /// <summary>
    /// Forwards with the same legacy flag, time and handler; the target's GetRemoting4 does the
    /// work.
    /// </summary>
    internal object[] Get(bool legacy, string instanceId, Nullable<long> when, string[] properties, IAsyncHandler asyncHandler)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "Get Properties"))
        // RECURSION !!! Forward to one of the current scenes
        return ((SceneUserBase)forward).Get(legacy, null, when, properties, asyncHandler);

      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "Get Properties");

      return ((SceneUserBase)forward).GetRemoting4(legacy, when, properties, asyncHandler);
    }

    protected virtual object[] GetRemoting4(bool legacy, Nullable<long> when, string[] properties, IAsyncHandler asyncEventhandler)
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support values");
      return null;
    }

    // legacy get and set
    uint IRemoteScene.Set(string instanceId, string[] properties, object[] values, string[] methods, int[] args, ulong when, IAsyncHandler asyncEventhandler)
    {
      // The interface form passes legacy as true.
      return Set(true, instanceId, properties, values, methods, args, when, asyncEventhandler);
    }

    /// <summary>
    /// Forwards properties, methods and arguments unchanged; the target's SetRemoting4 does the
    /// work.
    /// </summary>
    internal uint Set(bool legacy, string instanceId, string[] properties, object[] values, string[] methods, int[] args, ulong when, IAsyncHandler asyncEventhandler)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "Set Properties, Invoke Methods [{0}]", TIME(when)))
        // RECURSION !!! Forward to one of the current scenes
        return ((SceneUserBase)forward).Set(legacy, null, properties, values, methods, args, when, asyncEventhandler);

      if (forward as SceneUserBase == null)
        VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "Set Properties, Invoke Methods [{0}]", TIME(when));

      return ((SceneUserBase)forward).SetRemoting4(legacy, properties, values, methods, args, when, asyncEventhandler);
    }

    protected virtual uint SetRemoting4(bool legacy, string[] properties, object[] values, string[] methods, int[] args, ulong when, IAsyncHandler asyncEventhandler)
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support values");
      return 0;
    }

    /// <summary>
    /// Schedules validation at time when, with the same render-to-disk restriction as SetScene.
    /// </summary>
    uint IRemoteScene.Validate(string instanceId, ulong when, IAsyncHandler asyncEventhandler)
    {
      if (VCommonRemoting2.IsRenderToDiskModeButTimelineR2D)
        VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "This operation is not allowed in Render-To-Disk mode!");

      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "Validate [{0}]", TIME(when)))
        // RECURSION !!! Forward to one of the current scenes
        return forward.Validate(null, when, asyncEventhandler);

      if (forward as SceneUserBase == null)
        VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "Validate [{0}]", TIME(when));

      return ((SceneUserBase)forward).Validate(when, asyncEventhandler);
    }

    protected virtual uint Validate(ulong when, IAsyncHandler asyncEventhandler)
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support validation");
      return 0;
    }

    /// <summary>
    /// Schedules a release at time when, with the same render-to-disk restriction.
    /// </summary>
    uint IRemoteScene.ReleaseScene(string instanceId, ulong when, IAsyncHandler asyncEventhandler)
    {
      if (VCommonRemoting2.IsRenderToDiskModeButTimelineR2D)
        VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "This operation is not allowed in Render-To-Disk mode!");

      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "Release"))
        // RECURSION !!! Forward to one of the current scenes
        return forward.ReleaseScene(null, when, asyncEventhandler);

      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "Release");

      return ReleaseScene(when, asyncEventhandler);
    }

    protected virtual uint ReleaseScene(ulong when, IAsyncHandler asyncEventhandler)
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support release");
      return 0;
    }

    /// <summary>
    /// Unlike the other wrappers, it reports nothing when no local object exists; the base
    /// GetSceneModel returns null.
    /// </summary>
    public SceneModel.SceneModel GetSceneModel(string instanceId)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "GetSceneModel"))
        // RECURSION !!! Forward to one of the current scenes
        return ((SceneUserBase)forward).GetSceneModel(null);

      return GetSceneModel();
    }

    protected virtual SceneModel.SceneModel GetSceneModel()
    {
      return null;
    }

    /// <summary>
    /// The base returns 0 without acting on its arguments; subclasses override it.
    /// </summary>
    public virtual uint AnimControl(Animation.IAnimation animation, int connection_or_state = 0, Nullable<bool> direction = null, double duration = 0, Templates.TemplateData data = null)
    {
      return 0;
    }

    /// <summary>
    /// Template-based Set with object arguments; it uses the same forwarding pattern and dispatches
    /// to the protected eight-argument Set.
    /// </summary>
    internal uint Set(string instanceId, int port, Uri template, string[] properties, object[] values, string[] methods, object[] args, ulong when, IAsyncHandler asyncEventhandler)
    {
      IRemoteScene forward;
      if (CheckProject(out forward, instanceId, "Set"))
        // RECURSION !!! Forward to one of the current scenes
        return ((SceneUserBase)forward).Set(null, port, template, properties, values, methods, args, when, asyncEventhandler);

      if (forward as SceneUserBase == null) VCommonRemoting2.Exception(SolbeDoremotingError.SceneDeleted, "Set");

      return ((SceneUserBase)forward).Set(port, template, properties, values, methods, args, when, asyncEventhandler);
    }

    protected virtual uint Set(int port, Uri template, string[] properties, object[] values, string[] methods, object[] args, ulong when, IAsyncHandler asyncEventhandler)
    {
      VCommonRemoting2.Exception(SolbeDoremotingError.UnsupportedBySceneObject, "Object does not support Set command");
      return 0;
    }
    #endregion

    #region IScriptScene implementation

    /// <summary>
    /// Same relative file list as the remoting GetFiles.
    /// </summary>
    string[] IScriptScene.GetFiles(DataPool pool)
    {
      return (((IRemoteScene)this).GetFiles(pool));
    }

    /// <summary>
    /// The root path reported by the current UriManager.
    /// </summary>
    string IScriptScene.WorkingDirectory
    {
      get
      {
        return VCommonRemoting2.UriManager.GetSolbeDorootPath();
      }
    }

    /// <summary>
    /// Builds the data-pool URI and asks the UriManager for a local file-system path using
    /// KeepFilename.Scripting; the file and byte counts it outputs are not returned.
    /// </summary>
    string IScriptScene.GetAbsoluteFilePath(DataPool pool, string relativePoolPath)
    {
      long files, bytes;
      return VCommonRemoting2.UriManager.GetLocalFSPath(
        UriEx.FromDataPool(pool, relativePoolPath), out files, out bytes, KeepFilename.Scripting, false);
    }

    ulong IScriptScene.Now
    {
      get { return ((IRemoteScene)this).Now; }
    }

    /// <summary>
    /// Returns null for a null or empty identity. Errors are logged under "Script", and null is
    /// returned when no handle was obtained. On both paths the file extension is chosen by
    /// ValidateSceneUri.
    /// </summary>
    IScriptScene IScriptScene.LoadScene(string identity, bool loadAsync, bool useAvailableInMemory)
    {
      IScriptScene scene = null;
      if (String.IsNullOrEmpty(identity)) return null;

      Uri sceneUri = UriEx.FromDataPool(DataPoolEx.Scenes, identity);
      ISceneHandle sceneHandle = null;
      try
      {
        CheckPoolRelativePath(identity);
        // Loads and validates at once unless async was requested from the main thread; in that
        // case an empty handle is created and load and validate commands are queued.
        if (!loadAsync || !VRenderer.IsMainThread)
        {
          sceneHandle = LoadScene(sceneUri, VCommonRemoting2.UriManager);
          // Prepares the AbsTrees, validates against the renderer's device and pre-validates free
          // trees in that order. Only then is the status set to Deserialized plus ValidateDone,
          // which GetLoadValidateProgress reports as 1.
          sceneHandle.Scene.AbsTreeManager.PrepareAbsTrees(1, AbsBBValidationType.All);
          sceneHandle.Scene.Phase_Validate(VCommonRemoting2.Renderer, VCommonRemoting2.Renderer.Device);
          sceneHandle.Scene.AbsTreeManager.PreValidateFreeTrees(VCommonRemoting2.Renderer, null);
          ((SceneHandle)sceneHandle).SceneStatus = SceneStatus.Deserialized | SceneStatus.ValidateDone;
        }
        else
        {
          // The validate command is queued for ulong.MinValue, which TIME prints as "NOW".
          sceneHandle = CreateSceneHandle(sceneUri);
          ((SceneHandle)sceneHandle).InsertLoadCmd(this, sceneUri, null);
          ((SceneHandle)sceneHandle).InsertValidateCmd(ulong.MinValue, 1, null);
        }
      }
      catch (Exception ex)
      {
        string msg = string.Format(CultureInfo.CurrentCulture, "Could not load scene {0}: {1}", identity, ex.Message);
        VLog.Error("Script", msg);
      }

      // use-able scene handle? -> create the script scene object
      if (sceneHandle != null)
      {
        // The load or create call already bound this user, so no second link is added, but
        // UserUseScene is raised again.
        SceneManager.UseScene(sceneHandle, this);
        scene = (IScriptScene)sceneHandle;
      }

      return scene;
    }

    /// <summary>
    /// Follows the same thread rule as LoadScene; errors are logged rather than thrown.
    /// </summary>
    void IScriptScene.ReleaseScene(IScriptScene scene, bool releaseAsync)
    {
      if (scene == null) return;
      try
      {
        // Releases synchronously unless async was requested from the main thread; in that case a
        // release command is queued for time zero.
        if (!releaseAsync || !VRenderer.IsMainThread)
          ReleaseScene((ISceneHandle)scene);
        else
          ((SceneHandle)scene).InsertReleaseCmd(this, ulong.MinValue, null);
      }
      catch (Exception ex)
      {
        string msg = string.Format(CultureInfo.CurrentCulture, "Could not release scene {0}: {1}", ((ISceneHandle)scene).Identity, ex.Message);
        VLog.Error("Script", msg);
      }
    }

    /// <summary>
    /// Copies under the registry lock; entries that are not IScriptScene become null, and a failure
    /// is logged and yields null.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    IScriptScene[] IScriptScene.GetLoadedScenes()
    {
      try
      {
        lock (typeof(SceneManager))
        {
          int count = this.Scenes.Count;
          ISceneHandle[] scenes = new ISceneHandle[count];
          this.Scenes.CopyTo(scenes, 0);
          IScriptScene[] sceneRefs = new IScriptScene[count];
          for (int i = 0; i < count; i++) sceneRefs[i] = scenes[i] as IScriptScene;
          return sceneRefs;
        }
      }
      catch (Exception ex)
      {
        string msg = string.Format(CultureInfo.CurrentCulture, "Could not retrieve loaded scenes: {0}", ex.Message);
        VLog.Error("Script", msg);
        return null;
      }
    }

    /// <summary>
    /// Maps a handle's status to 0..1: a null scene gives 0, and both Deserialized and ValidateDone
    /// give 1.
    /// </summary>
    float IScriptScene.GetLoadValidateProgress(IScriptScene scene, out SceneStatus sceneStatus)
    {
      if (scene == null)
      {
        sceneStatus = SceneStatus.None;
        return 0;
      }
      sceneStatus = ((SceneHandle)scene).SceneStatus;

      if ((sceneStatus & (SceneStatus.Deserialized | SceneStatus.ValidateDone)) == (SceneStatus.Deserialized | SceneStatus.ValidateDone))
        return 1;

      // The ValidateStepMask bits over 510 give up to 0.5, and Deserialized adds 0.5. A masked
      // value of 51 gives 0.1 alone and 0.6 once deserialized.
      float visuProgress = ((float)(sceneStatus & SceneStatus.ValidateStepMask)) / (2 * 255f);
      if ((sceneStatus & SceneStatus.Deserialized) != 0) visuProgress += 1 / 2f;
      return visuProgress;
    }


    Zalrafen.Remoting2.SceneInfo IScriptScene.GetSceneInfo()
    {
      return GetSceneInfo();
    }

    SceneStatus IScriptScene.GetSceneStatus()
    {
      return GetSceneStatus();
    }

    PortInfo[] IScriptScene.GetPorts()
    {
      VComponent[] portComponents;
      return GetPorts(out portComponents);
    }

    int IScriptScene.GetExternals(out string[] names, out ExternalType[] types)
    {
      string[][] attrKeys;
      object[][] attrValues;
      return GetExternals(out names, out types, false, out attrKeys, out attrValues);
    }

    int IScriptScene.GetExternals(out string[] names, out ExternalType[] types, out string[][] attrKeys, out object[][] attrValues)
    {
      return GetExternals(out names, out types, true, out attrKeys, out attrValues);
    }

    /// <summary>
    /// Script accessors call the local virtuals directly, with legacy semantics, no time and no
    /// async handler, without going through CheckProject.
    /// </summary>
    void IScriptScene.Get(string[] properties, out object[] values)
    {
      values = GetRemoting4(true, null, properties, null);
    }

    /// <summary>
    /// Returns the first value of the result array.
    /// </summary>
    object IScriptScene.Get(string property)
    {
      Object[] values = GetRemoting4(true, null, new string[] { property }, null);
      return values[0];
    }

    /// <summary>
    /// Script writes and invocations are scheduled for ScheduledCommand.NEXTFRAME with no async
    /// handler.
    /// </summary>
    void IScriptScene.Set(string[] properties, object[] values, string[] methods, int[] args)
    {
      SetRemoting4(true, properties, values, methods, args, Zalrafen.Remoting2.Scheduling.ScheduledCommand.NEXTFRAME, null);
    }

    void IScriptScene.Invoke(string[] methods, int[] args)
    {
      SetRemoting4(true, null, null, methods, args, Zalrafen.Remoting2.Scheduling.ScheduledCommand.NEXTFRAME, null);
    }

    void IScriptScene.Invoke(string method, int arg)
    {
      SetRemoting4(true, null, null, new string[] { method }, new int[] { arg }, Zalrafen.Remoting2.Scheduling.ScheduledCommand.NEXTFRAME, null);
    }

    void IScriptScene.Invoke(string method)
    {
      SetRemoting4(true, null, null, new string[] { method }, null, Zalrafen.Remoting2.Scheduling.ScheduledCommand.NEXTFRAME, null);
    }

    /// <summary>
    /// Casts the port's remoting scene to its script interface.
    /// </summary>
    IScriptScene IScriptScene.GetScene(int port)
    {
      IRemoteScene scene = GetScene(port);
      return (IScriptScene)scene;
    }

    /// <summary>
    /// Schedules the port change for NEXTFRAME.
    /// </summary>
    void IScriptScene.SetScene(int port, IScriptScene scene)
    {
      SetScene(port, (IRemoteScene)scene, Zalrafen.Remoting2.Scheduling.ScheduledCommand.NEXTFRAME, null);
    }

    bool IScriptScene.GetPortActive(int port)
    {
      return GetPortActive(port);
    }

    void IScriptScene.SetPortActive(int port, bool active)
    {
      SetPortActive(port, active, Zalrafen.Remoting2.Scheduling.ScheduledCommand.NEXTFRAME, null);
    }

    /// <summary>
    /// Converts the port's scene to a script scene only when one was returned; otherwise scene
    /// stays null.
    /// </summary>
    bool IScriptScene.GetPort(out IScriptScene scene, out int port)
    {
      scene = null;
      IRemoteScene s;
      bool ret = GetPort(out s, out port);
      if (s != null) scene = (IScriptScene)s;
      return ret;
    }
    #endregion


    #region SceneUserBase.CmdSetSyncPoint
    /// <summary>
    /// Scheduled command that, when executed, reports its command id, execution time and tag to the
    /// async handler. Exceptions from the handler are swallowed.
    /// </summary>
    class CmdSetSyncPoint : ScheduledCommand
    {
      private int tag;
      private IAsyncHandler asyncHandler;

      public CmdSetSyncPoint(SceneUserBase THIS, ulong time, int tag, IAsyncHandler asyncHandler)
        : base(time, false)
      {
        this.tag = tag;
        this.asyncHandler = asyncHandler;
      }

      /// <summary>
      /// Without a handler, executing the command has no effect.
      /// </summary>
      protected override void ExecuteCommand(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        if (asyncHandler != null)
        {
          try { asyncHandler.SyncPoint(this.CmdID, time, tag); }
          catch { }
        }
      }
    }
    #endregion
  }
}
