/*
 * Wraps one VScene as a remotely controllable scene. The handle tracks the scene's users, status,
 * port assignment and pipe index, and turns remote requests into commands of Cmd subclasses that
 * it inserts into the Scheduler, some through Transactions. Threaded commands such as load,
 * validate and release run on a delegate thread and mark the handle Busy while they work. Their
 * completion or failure is passed to the caller's IAsyncHandler in CmdFinished and CmdFailed.
 * Trigger and take-info events are gathered by ScheduleEvent and ScheduleTakeInfoEvent, then
 * flushed on each ProcessScheduledCommands call to one ClientEventProcessor per registered
 * handler, and each processor delivers them on its own thread. Property reads and writes resolve
 * names through the scene model, in legacy external-path form or the newer form, and report
 * per-item errors in an array parallel to the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Zalrafen.Remoting2;
using Zalrafen.Remoting2.Scheduling;
using Zalrafen.Remoting4.SceneModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Remoting4.Templates;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using System.Threading;
using Scheduler = Zalrafen.Remoting2.Scheduling.Scheduler;


namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// The handle is itself a scene user of type RemoteScene, so it takes part in user bookkeeping
  /// and pipe-index resolution like any other user, and it fills in the Get/Set hooks that
  /// SceneUserBase declares.
  /// </summary>
  class SceneHandle : SceneUserBase, ISceneHandle
  {
    /// <summary>
    /// Name given at construction; GetDisplayName prefers uri when one is set, and the
    /// internal-scene checks test this string.
    /// </summary>
    string              identity;
    VScene              scene;
    string              instanceId;
    /// <summary>
    /// Users holding this scene; exposed unchanged through Users and read under the SceneManager
    /// type lock in UsedBy.
    /// </summary>
    List<ISceneUser>    users;
    Validated           validated;
    /// <summary>
    /// Unsaved-changes marker, shown as '*' by ToString and GetDisplayName.
    /// </summary>
    bool                needSave;
    SceneStatus         sceneStatus;
    
    public SceneStatus SceneStatus
    {
      get
      {
        return sceneStatus;
      }
      internal set
      {
        // Assigning the current value does nothing.
        if (value != sceneStatus)
        {
          // Only the bits above the low four are compared, so a change confined to the low four
          // bits updates the field without raising the event; for example 0x12 to 0x13 raises
          // nothing, while 0x12 to 0x22 raises it.
          bool sceneStatusToggled = (((uint)sceneStatus & ~0xFu) != ((uint)value & ~0xFu));
          sceneStatus = value;
          if (sceneStatusToggled)
            OnSceneStatusChanged(this);
        }
      }
    }
    protected bool      disposed;
    /// <summary>
    /// When set, this takes precedence over the port host as the source of the pipe index in
    /// GetPipeIndex.
    /// </summary>
    int?                layoutChIndex;
    System.Uri          uri;
    IScenePort          port;
    /// <summary>
    /// Stays -1 unless the assigned port is a component sited in a VScene that has a handle; see
    /// the Port setter.
    /// </summary>
    int                 portOrdinal = -1;
    string              portSceneID;
    bool                isInternalScene;
    /// <summary>
    /// Null whenever no client handler is registered, which ScheduleEvent uses to skip queuing
    /// events; guarded by sceneEventProcessorsLock.
    /// </summary>
    List<ClientEventProcessor> sceneEventProcessors;

    /// <summary>
    /// The handle attaches itself to its scene and takes a fresh instance id from SceneManager; the
    /// users list starts empty.
    /// </summary>
    public SceneHandle(string identity, VScene scene, ISceneUser sceneUser)
      : base(SceneUserType.RemoteScene)
    {
      this.identity = identity;
      // Computed once from the constructor identity; a later Identity change does not update it,
      // unlike IsInternal, which tests on every call.
      this.isInternalScene = ZalrafenInternalSchemeManager.IsInternalScene(this.identity);

      // The Scene setter subscribes to the scene's Disposed event, so disposing the VScene later
      // disposes this handle as well.
      Scene       = scene;
      this.instanceId = SceneManager.CreateInstanceId();
      // The IID is the instance id with its first character dropped.
      IID         = (Zalrafen.Remoting4.IID)instanceId.Substring(1);

      // Back-link from the scene to this handle; the Port setter and GetPort go from a VScene to
      // its handle through it.
      if (this.Scene != null)
        this.Scene.SceneHandle = this;

      users = new List<ISceneUser>();
    }



    void Scene_Disposed(object sender, System.EventArgs e)
    {
      // This is the path by which disposing the scene also disposes the handle.
      Dispose();
    }

    protected override void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          // Setting Scene to null also unsubscribes from the old scene's Disposed event, so that
          // event cannot call back into a disposed handle.
          Scene               = null;
          // Goes through the SceneStatus setter, so status listeners are told of the release when
          // the upper status bits change.
          SceneStatus         = (SceneStatus)(SceneStatusFlags.Invalid | SceneStatusFlags.Released);
          // Each processor is disposed, which ends its delivery thread, and the list is dropped so
          // later ScheduleEvent calls stop queuing client events.
          lock (sceneEventProcessorsLock)
          {
            if (sceneEventProcessors != null)
            {
              foreach (ClientEventProcessor p in sceneEventProcessors)
                p.Dispose();
              sceneEventProcessors = null;
            }
          }
        }

        // Base disposal runs only on the first call, guarded by disposed.
        base.Dispose(disposing);
      }
      // Set whether or not disposing is true, so a second call does nothing.
      disposed = true;
    }

    /// <summary>
    /// CmdFinished hands the finished command to IAsyncHandler4.Finished; this extracts the values
    /// a CmdGet read and gives null for any other command type.
    /// </summary>
    internal static object GetResultFromCommand(ScheduledCommand cmd)
    {
      if (cmd is CmdGet)
        return ((CmdGet)cmd).values;
      else
        return null;
    }

    /// <summary>
    /// Registers this handle as a user of the other scene; the bookkeeping is done by SceneManager.
    /// </summary>
    public void UseScene(ISceneHandle sceneHandle)
    {
      SceneManager.UseScene(sceneHandle, this);
    }

    public override string ToString()
    {
      // Layout is instance id, '*' or a space for NeedSave, the quoted identity, then the combined
      // user types from UsedBy.
      return string.Format("Scene {0}{1} \"{2}\" {3}", this.instanceId, needSave ? '*' : ' ', identity, this.UsedBy);
    }

    public static void TransferScene(ISceneHandle sceneHandle, ISceneUser fromUser, ISceneUser toUser)
    {
      // Moves the scene from one user to another; the bookkeeping is done by SceneManager.
      SceneManager.TransferScene(sceneHandle, fromUser, toUser);
    }


    public int? LayoutChannelIndex
    {
      get
      {
        return layoutChIndex;
      }
      set
      {
        if (value != layoutChIndex)
        {
          layoutChIndex = value;
          // Only a real change raises the pipe-index notification, so setting the same value twice
          // does not trigger a re-resolution.
          SceneManager.NotifyPipeIndexChanged();
        }
      }
    }


    public System.Collections.Generic.ICollection<ISceneUser> Users
    {
      // Returns the live list, not a copy; GetPipeIndex casts it back to List.
      get { return users; }
    }

    public SceneUserType UsedBy
    {
      get
      {
        // Locks on the SceneManager type, so this read is serialized with any other code that
        // takes that lock.
        lock (typeof(SceneManager))
        {
          // ORs together the types of all users; with no users the result is None.
          SceneUserType used = SceneUserType.None;
          foreach (var user in this.users)
          {
            used |= user.UserType;
          }
          return used;
        }
      }
    }

    public override string Identity
    {
      get
      {
        return identity;
      }
      set
      {
        identity = value;
      }
    }

    public bool IsInternal
    {
      get
      {
        // Re-evaluated on every call from the current identity, unlike the IsInternalScene flag.
        return ZalrafenInternalSchemeManager.IsInternalScene(this.identity);
      }
    }

    public System.Uri Uri
    {
      get
      {
        return uri;
      }
      set
      {
        uri = value;
      }
    }

    /// <summary>
    /// Builds a display name from the local path of uri when set, otherwise identity, optionally
    /// trimmed to the file name without extension and optionally marked '*' when unsaved. With uri
    /// unset, identity "shows/intro.scn", withFolder false and NeedSave true, the result is
    /// "intro*".
    /// </summary>
    public string GetDisplayName(bool withFolder, bool withNeedSave)
    {
      string identity = this.identity;
      if (uri != null)
        identity = System.UriEx.DisplayPathLocal(uri);
      if (!withFolder)
        identity = System.IO.Path.GetFileNameWithoutExtension(identity);
      if (withNeedSave && NeedSave)
        identity += "*";

      // The internal-scene test runs on the name built so far, not on the stored identity, and
      // removes every "~~~" from it.
      if(ZalrafenInternalSchemeManager.IsInternalScene(identity))
        identity = identity.Replace("~~~", "");

      return identity;
    }

    public VScene Scene
    {
      get
      {
        return scene;
      }
      set
      {
        // The old scene is unhooked only when it is being replaced by a different one.
        if (scene != null && this.scene != value)
        {
          scene.Disposed -= new System.EventHandler(this.Scene_Disposed);
        }
        scene       = value;
        if (scene != null)
        {
          scene.Disposed += new System.EventHandler(this.Scene_Disposed);
        }
      }
    }

    public string InstanceId
    {
      get
      {
        return instanceId;
      }
    }

    public Zalrafen.Remoting4.IID IID
    {
      get;
      private set;
    }

    public bool NeedSave
    {
      get
      {
        return needSave;
      }
      set
      {
        needSave = value;
      }
    }

    public bool SceneValid
    {
      get 
      {
        // Valid means a scene is attached and not yet disposed; the indexers, Generation and
        // GetSceneModel fall back to a default for an invalid scene, while CheckInstance reports
        // an error instead.
        return (scene != null && !scene.IsDisposed);
      }
    }

    public Validated Validated
    {
      get
      {
        return validated;
      }
      set
      {
        validated = value;
      }
    }

    public uint Generation
    {
      get
      {
        // 0 stands for no valid scene.
        if (!SceneValid)
          return 0;

        return scene.Generation;
      }
    }

    // IRemoteScene
    public IScenePort this [int portIndex]
    {
      get
      {
        // Gives null for an invalid scene or an index outside 0..Count-1 instead of throwing; the
        // count check and the read happen under the port collection's SyncRoot so both see the
        // same list.
        if (!SceneValid)
          return null;
        lock (((System.Collections.ICollection)scene.ScenePorts).SyncRoot)
        {
          if ((portIndex < 0) || (portIndex >= scene.ScenePorts.Count))
            return null;
          return (IScenePort) scene.ScenePorts[portIndex];
        }
      }
    }

    // IRemoteScene
    public IScenePort this [string portName]
    {
      get
      {
        if (!SceneValid)
          return null;

        lock (((System.Collections.ICollection)scene.ScenePorts).SyncRoot)
        {
          // Linear search by exact, case-sensitive name; the first match wins and no match gives
          // null.
          foreach (IScenePort port in scene.ScenePorts)
          {
            if (port.Name == portName)
              return port;
          }
        }
        return null;
      }
    }

    public IScenePort Port
    {
      get
      {
        return port;
      }
      set
      {
        // Every assignment recomputes the port's ordinal and the instance id of the scene that
        // owns the port.
        port = value;
        if (port != null)
        {
          portOrdinal = -1;
          portSceneID = null;
          // Ordinal and owner id are only known when the port is a component sited in a VScene
          // that already has a handle; otherwise they stay -1 and null.
          if (port is Kernel.CModel.IVComponent)
          {
            var sc = ((Kernel.CModel.IVComponent)port).Site as VScene;
            if (sc != null && sc.SceneHandle != null)
            {
              portOrdinal = port.Ordinal;
              portSceneID = sc.SceneHandle.InstanceId;
            }
          }
        }

        // Both notifications are raised on each assignment, even when the same port is set again.
        OnSceneStatusChanged(this);
        SceneManager.NotifyPipeIndexChanged();
      }
    }   

    public int PortOrdinal
    {
      get
      {
        return portOrdinal;
      }
    }

    public string PortSceneID
    {
      get
      {
        return portSceneID;
      }
    }

    public bool IsLayoutScene //(with respect to scene users, not internal layout scene!!!)
    {
      get { return (this.UsedBy & SceneUserType.Renderer) != 0; }
    }

    public bool IsInternalScene
    {
      get { return this.isInternalScene; }
      set { this.isInternalScene = value; }
    }

    public bool IsRuntimeScene
    {
      // True only for a uri whose extension is .vrs in any letter case; a scene without a uri is
      // never a runtime scene.
      get { return this.uri != null && string.Equals(System.IO.Path.GetExtension(this.uri.OriginalString), ".vrs", StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Cache for GetPipeIndex(null); ValidatePipeIndex clears it.
    /// </summary>
    bool pipeIndexValid;
    int? pipeIndex;
    public int? PipeIndex
    {
      get
      {
        if (pipeIndexValid)
          return pipeIndex;

        // Passing null asks for an absolute index: an own index comes back unchanged, while one
        // resolved from users comes back in the relative, negative form described at GetPipeIndex.
        pipeIndex = ((ISceneUser)this).GetPipeIndex(null);
        // int.MaxValue marks users that disagree; it is reported as null and not cached, so the
        // next read resolves again.
        if (pipeIndex == int.MaxValue)
        {
          return null; // resolve conflict
        }
        // An undefined (null) result is cached as well, until ValidatePipeIndex runs.
        pipeIndexValid = true;
        return pipeIndex;
      }
    }

    /// <summary>
    /// Forces a fresh resolution and hands the new index to the scene through its IRenderItem
    /// interface, when the scene is valid.
    /// </summary>
    internal void ValidatePipeIndex()
    {
      pipeIndexValid = false;
      var newPi = this.PipeIndex;
      if (this.SceneValid)
        ((IRenderItem)this.scene).PipeIndexChanged(newPi);
    }


    /// <summary>
    /// Encoding used throughout: non-negative is absolute, other negative values are relative with
    /// absolute n stored as -(n+1), int.MaxValue means conflict, and int.MinValue marks not yet
    /// known inside the user loop. Callers may pass only null or a negative value.
    /// </summary>
    protected override int? GetPipeIndex(int? bestFound)
    {
      if ((bestFound != null) && (bestFound.Value >= 0))
        throw new InvalidOperationException("Calling this method with non-negative value is not allowed!");

      int? myPipeIndex = null;
      // An own source wins: the layout channel index first, then whatever the host of the assigned
      // port resolves to.
      if (LayoutChannelIndex != null)
        myPipeIndex = LayoutChannelIndex.Value;
      else if (this.Port != null && Port.PortHost != null)
        myPipeIndex = Port.PortHost.GetPipeIndex(bestFound);

      if (myPipeIndex != null)
      {
        // Top-level request: the own value goes back unconverted.
        if (bestFound == null)
          return myPipeIndex; // want abs value

        if (myPipeIndex.Value == int.MaxValue)
          return myPipeIndex; // conflict


        // Nested request: absolute 3 is handed back as relative -4.
        if (myPipeIndex.Value >= 0) // abs value
          return -(myPipeIndex.Value + 1);

        // relative undefined value  => neither of user should define relative undefined for any other item in pipe!
        return myPipeIndex;
      }

      // No own source: the index is derived from the users of this scene, who must all agree.
      var users = (List<ISceneUser>) this.Users;
      if (users != null)
      {
        // Starts from the caller's value, or int.MinValue as the undefined marker; the current
        // value is passed down so each user sees what has been found so far.
        int? calculatedPipeIndex = bestFound ?? int.MinValue;

        foreach (ISceneUser user in users)
        {
          // Each user's answer is normalized to relative form before comparison, so absolute 2
          // becomes -3.
          int? curPI = user.GetPipeIndex(calculatedPipeIndex);
          if (curPI != null)
          {

            // converting absolute to relative index           
            if (curPI.Value >= 0)
              curPI = -(curPI.Value + 1);

            // The first defined answer sets the value. Users answering 2 and 2 give -3; answering
            // 2 and 5 give -3 against -6, which becomes int.MaxValue and ends the scan.
            if (calculatedPipeIndex == int.MinValue) // undefined
            {
              calculatedPipeIndex = curPI;              
            }
            else // defined -> some base value has to be present
            {
              // This also applies when the caller passed a value: every user must then match it.
              if (curPI != calculatedPipeIndex)
              {
                calculatedPipeIndex = int.MaxValue;
                break;
              }              
            }
          }
        }

        // Still int.MinValue means no user defined anything, so the result falls through to null.
        if (calculatedPipeIndex != int.MinValue)
          return calculatedPipeIndex;
      }

      // still undefined ... (might be defined later)
      return null;
    }


    internal void OnAnimationEvent(string animation, string ev)
    {
      // Raised as an AnimationStateChanged scene event carrying this handle, the animation name
      // and the event name.
      OnSceneEvent(SceneEventType.AnimationStateChanged, this, null, animation, ev);
    }

    protected override void NotifySceneAboutSceneEvent(SceneEventType eventType, object data, object data2)
    {
      base.NotifySceneAboutSceneEvent(eventType, data, data2);
    }

    internal override void NotifyUserAboutSceneEvent(SceneEventType eventType, ISceneHandle sceneHandle, object data, object data2)
    {

      // Fans out to each user that is a SceneUserBase, passing this handle rather than the
      // sceneHandle argument, then notifies the scene, and finally runs the base handling.
      foreach (var user in Users)
      {
        if (user is SceneUserBase)
          ((SceneUserBase) user).NotifyUserAboutSceneEvent(eventType, this, data, data2);
      }

      this.NotifySceneAboutSceneEvent(eventType, data, data2);

      base.NotifyUserAboutSceneEvent(eventType, sceneHandle, data, data2);
    }


    /// <summary>
    /// scheduledEvents and scheduledEventArgs are parallel lists filled together under the
    /// scheduledEvents lock, so entry i of one belongs to entry i of the other.
    /// </summary>
    readonly List<string> scheduledEvents = new List<string>();
    readonly List<int> scheduledEventArgs = new List<int>();
    /// <summary>
    /// Keyed by take-info ID, so a second event for the same take before the next flush overwrites
    /// the earlier index; also guarded by the scheduledEvents lock.
    /// </summary>
    readonly Dictionary<Guid, int> scheduledTakeInfoEvents = new Dictionary<Guid, int>();
    /// <summary>
    /// Guards the sceneEventProcessors list and the reference to it.
    /// </summary>
    readonly object sceneEventProcessorsLock = new object();

    internal void ScheduleEvent(Zalrafen.Remoting4.SceneModel.Trigger trigger, System.EventArgs e)
    {
      // Stays null when the renderer's cluster frame counter cannot be read; any exception from
      // that read is swallowed.
      long? clusterFrameCounter = null;
      try
      {
        var cfc = CModel.VCommonRemoting2.Renderer.ClusterFrameCounter;
        clusterFrameCounter = (long)cfc;
      }
      catch (Exception)
      {
      }
      CModel.VCommonRemoting.EventFired(trigger, e);
      // Only checks under the lock whether any client is listening; the event itself is queued
      // after that lock is released.
      bool doSend = false;
      lock (sceneEventProcessorsLock)
      {
        if (sceneEventProcessors != null)
          doSend = true;
      }
      if (doSend)
      {
        var info = DataItemHelper.GetDataItemTag(trigger);
        
        // Clients receive the trigger under its legacy external path.
        var name           = info.LegacyExternalPath;
        lock (scheduledEvents)
        {
          scheduledEvents.Add(name);
          // Non-integer event arguments are queued for clients as 0.
          scheduledEventArgs.Add((e is CModel.VEventArgsInt32 ? ((CModel.VEventArgsInt32)e).Arg : 0));
        }
      }

      // Port host IID and ordinal are sent only when this scene is assigned to a port.
      Zalrafen.Remoting4.IID? iid = null;
      int? portOrdinal = null;
      if (port != null)
      {
        iid = port.PortHost.IID;
        portOrdinal = port.Ordinal;
      }

      // Unlike the client queue, this notification goes out whether or not a client handler is
      // registered, and a non-integer argument is sent as null instead of 0.
      CModel.Remoting4Server.Notify_IID_DataItem(IID, DataItemHelper.GetDataItemTag(trigger).ASyncAddress, 
                                                   (e is CModel.VEventArgsInt32 ? ((CModel.VEventArgsInt32)e).Arg : null), 
                                                   clusterFrameCounter, iid, portOrdinal);
    }

    /// <summary>
    /// Callback for animation with account of TakeInfo.
    /// </summary>
    internal void ScheduleTakeInfoEvent(Remoting4.Templates.TakeInfo takeInfo, int takeInfoIndex)
    {
      // A take info without an ID is ignored.
      if (takeInfo == null || takeInfo.ID == Guid.Empty)
        return;

      long? clusterFrameCounter = null;
      try
      {
        var cfc = CModel.VCommonRemoting2.Renderer.ClusterFrameCounter;
        clusterFrameCounter = (long)cfc;
      }
      catch (Exception)
      {
      }

      // The Remoting4 notification is sent at once; the client copy waits for the next
      // ProcessScheduledCommands.
      CModel.Remoting4Server.Notify_TakeInfo(takeInfo, takeInfoIndex, clusterFrameCounter);
      lock (this.scheduledEvents)
      {
        this.scheduledTakeInfoEvents[takeInfo.ID] = takeInfoIndex;
      }      
    }


    public override void ProcessScheduledCommands(ulong time)
    {
      // Snapshot and clearing happen under one lock, so each queued event reaches clients in at
      // most one flush.
      lock (scheduledEvents)
      {
        // The arrays stay null when nothing is queued, and processors still receive a frame in
        // that case.
        string[] events = null;
        int[] args = null;
        int count = scheduledEvents.Count;
        if (count > 0)
        {
          events = scheduledEvents.ToArray();
          args = scheduledEventArgs.ToArray();
        }

        Guid[] takeInfoIDs = null;
        int[] takeInfoIndices = null;
        int countTakeInfo = scheduledTakeInfoEvents.Count;
        if (countTakeInfo > 0)
        {
          takeInfoIDs = new Guid[countTakeInfo];
          takeInfoIndices = new int[countTakeInfo];
          int currTakeInfo = 0;
          // Copies the dictionary into two parallel arrays in the dictionary's enumeration order.
          foreach (var de in scheduledTakeInfoEvents)
          {
            takeInfoIDs[currTakeInfo] = de.Key;
            takeInfoIndices[currTakeInfo] = de.Value;
            ++currTakeInfo;
          }
        }

        lock (sceneEventProcessorsLock)
        {
          if ((sceneEventProcessors != null) && (sceneEventProcessors.Count > 0))
          {
            // SendCallbacks only enqueues; delivery runs on each processor's own thread, so this
            // loop does not wait for clients.
            foreach (var p in sceneEventProcessors)
              p.SendCallbacks(time, events, args, takeInfoIDs, takeInfoIndices);
          }
        }
        // Cleared even when no processor exists, so events queued while nobody listened are
        // dropped.
        scheduledEvents.Clear();
        scheduledEventArgs.Clear();
        scheduledTakeInfoEvents.Clear();
      }

      // PROCESS SCHEDULED CMDS
      if (SceneValid)
      {
        var ports = scene.ScenePorts;
        // Each port of the scene runs its own scheduler at the same time, cast to long.
        for (int i=0, n=ports.Count; i<n; i++) (ports[i] as IScenePort).Scheduler.Process((long)time);
      }

      // The handle's own queued commands are processed after events and port schedulers.
      base.ProcessScheduledCommands(time);
    }

    void CheckInstance()
    {
      // Reports InvalidScene with the identity through the remoting error channel when the scene
      // is missing or disposed.
      if (!SceneValid)
        CModel.VCommonRemoting2.Exception(SolbeDoremotingError.InvalidScene, "{0}", this.Identity);
    }

    /// <summary>
    /// Background validation is not allowed for Renderer into layout output!
    /// </summary>
    internal bool BackgroundValidationAllowed()
    {
      SceneUserType us = UsedBy;

      // Refused while a renderer uses the scene, and likewise while the scene is assigned to a
      // port.
      if (IsLayoutScene && ((us & SceneUserType.Renderer) != 0)) return false;
      if (Port != null) return false;

      return true;
    }
    /// <summary>
    /// Instatiate Load Cmd by user
    /// </summary>
    public uint InsertLoadCmd(ISceneUser toSceneUser, System.Uri sceneUri, IAsyncHandler asyncHandler)
    {
      // A null source schedules nothing and returns 0 as the command id.
      if (sceneUri == null)
        return 0;

      uint cmdId;
      // The load command runs threaded; its id comes back through the out parameter.
      Scheduler.Insert(new CmdLoadScene(this, toSceneUser, sceneUri, this, asyncHandler), VRenderer.IsMainThread, out cmdId);
      return cmdId;
    }

    /// <summary>
    /// Instatiate Load Cmd by user
    /// </summary>
    public uint InsertLoadCmd(ISceneUser toSceneUser, System.IO.Stream sceneStream, IAsyncHandler asyncHandler)
    {
      if (sceneStream == null)
        return 0;

      uint cmdId;
      Scheduler.Insert(new CmdLoadScene(this, toSceneUser, sceneStream, this, asyncHandler), VRenderer.IsMainThread, out cmdId);
      return cmdId;
    }

    internal static ISceneHandle GetSceneFromLoadCommand(object cmd)
    {
      // Returns the handle a CmdLoadScene was created for, or null for any other object.
      var lc = cmd as CmdLoadScene;
      if (lc == null)
        return null;

      return lc.sceneHandle;
    }

    protected override void CmdFinished(ScheduledCommand cmd, ulong time)
    {
      // Only handlers implementing IAsyncHandler4 hear of completion; exceptions thrown by the
      // handler are swallowed so base.CmdFinished still runs.
      Cmd r = cmd as Cmd;
      if (r != null)
      {
        if (r.AsyncHandler is CModel.IAsyncHandler4)
        {
          try
          {
            ((CModel.IAsyncHandler4)r.AsyncHandler).Finished(r.CmdID, time, cmd);
          }
          catch { }
        }
      }
      base.CmdFinished(cmd, time);
    }

    protected override void CmdFailed(ScheduledCommand cmd, ulong time)
    {
      // Exceptions thrown by the handler are swallowed so base.CmdFailed still runs.
      Cmd r = cmd as Cmd;
      if (r != null)
      {
        if (r.AsyncHandler != null)
        {
          try
          {
            // Non-remoting exceptions are wrapped as UnexpectedException so clients only ever
            // receive SolbeDoremotingException. A failure with no exception reports nothing.
            if (r.Exception is SolbeDoremotingException)
              r.AsyncHandler.ASyncError(r.CmdID, time, (SolbeDoremotingException)r.Exception);
            else if (r.Exception != null)
              r.AsyncHandler.ASyncError(r.CmdID, time, new SolbeDoremotingException(SolbeDoremotingError.UnexpectedException, r.Exception));
          }
          catch { }
        }
      }
      base.CmdFailed(cmd, time);
    }

    public override IRemoteScene GetLocalSceneObject()
    {
      return this;
    }

    protected override Zalrafen.Remoting2.SceneInfo GetSceneInfo()
    {
      return new Zalrafen.Remoting2.SceneInfo(Identity, InstanceId);
    }

    protected override SceneStatus GetSceneStatus()
    {
      return SceneStatus;
    }

    protected override void EnableEvents(ISceneEventHandler handler, bool enable)
    {
      // Registers or unregisters a client event handler; a null handler does nothing.
      if (handler == null)
        return;

      lock(sceneEventProcessorsLock)
      {
        int count = sceneEventProcessors != null ? sceneEventProcessors.Count : 0;
        if (enable)
        {
          for (int i = 0; i < count; ++i)
          {
            // A handler already present, compared by reference, is not added twice, so repeated
            // enabling is harmless to the list.
            if (sceneEventProcessors[i].EventHandler == handler)
              return; // already known
          }
          if (sceneEventProcessors == null)
            sceneEventProcessors = new List<ClientEventProcessor>();
          // Each new registration starts a ClientEventProcessor with its own delivery thread.
          sceneEventProcessors.Add(new ClientEventProcessor(this, handler));
        }
        else
        {
          for (int i = 0; i < count; ++i)
          {
            if (sceneEventProcessors[i].EventHandler == handler)
            {
              // The processor is disposed before removal so its thread ends; when the last one
              // goes the list becomes null again, which stops ScheduleEvent from queuing.
              sceneEventProcessors[i].Dispose();
              sceneEventProcessors.RemoveAt(i);
              
              if (sceneEventProcessors.Count == 0)
                sceneEventProcessors = null;
              return;
            }
          }
        }
      }
    }

    protected override PortInfo[] GetPorts(out CModel.VComponent[] portComponents)
    {
      portComponents = null;
      CheckInstance();
      // Two attempts: if reading the port list throws, the read is retried once after 20 ms, and a
      // second failure is reported as UnexpectedException with a null result.
      for (int i = 0; i < 2; ++i)
      {
        try
        {
          int count         = this.Scene.ScenePorts.Count;
          PortInfo[] infos  = new PortInfo[count];
          portComponents    = new CModel.VComponent[count];
          for (int c = 0; c < count; ++c)
          {
            portComponents[c] = this.Scene.ScenePorts[c];
            // Each PortInfo carries the port's name and its index in ScenePorts.
            infos[c]          = new PortInfo(portComponents[c].Name, c);
          }
          return infos;
        }
        catch (System.Exception)
        {
          if (i == 1)
          {
            CModel.VCommonRemoting2.Exception(SolbeDoremotingError.UnexpectedException, "GetPorts failed!");
            return null;
          }
          else
            System.Threading.Thread.Sleep(20);
        }
      }

      return base.GetPorts(out portComponents);
    }

    protected override int GetExternals(out string[] names, out ExternalType[] types, bool withAttributes, 
                                        out string[][] attrKeys, out object[][] attrValues)
    {
      // The command is inserted as immediate and blocking, so its names and types are read right
      // after Insert; attribute outputs are always null.
      CheckInstance();
      uint dummy;
      var cmd = new CmdGetExternals(this, withAttributes);
      Scheduler.Insert(cmd, VRenderer.IsMainThread, out dummy);
      names       = cmd.names;
      types       = cmd.types;
      attrKeys    = null;
      attrValues  = null;
      return names.Length;      
    }

    protected override IRemoteScene GetScene(int port)
    {
      CheckInstance();
      // Locks the handle; any failure reading the port, such as an index out of range, is reported
      // as NotFound.
      lock (this)
      {
        try 
        {
          return ((IScenePort)this.Scene.ScenePorts[port]).GetCurrentScene() as IRemoteScene;
        }
        catch
        {
          CModel.VCommonRemoting2.Exception(SolbeDoremotingError.NotFound, "GetScene in port {0}", port);
          return null;
        }
      }
    }

    protected override uint SetScene(int port, IRemoteScene scene, ulong when, IAsyncHandler asyncEventhandler)
    {
      CheckInstance();
      uint cmdID;
      // Queued at the requested time; the port is changed when CmdSetScene executes.
      Scheduler.Insert(new CmdSetScene(this, port, scene, when, asyncEventhandler), VRenderer.IsMainThread, out cmdID);
      return cmdID;
    }

    protected override bool GetPortActive(int port)
    {
      CheckInstance();
      lock (this)
      {
        try
        {
          // Same locking and NotFound reporting as GetScene.
          return ((IScenePort)this.Scene.ScenePorts[port]).Active;
        }
        catch
        {
          CModel.VCommonRemoting2.Exception(SolbeDoremotingError.NotFound, "GetPortActive {0}", port);
          return false;
        }
      }
    }

    protected override uint SetPortActive(int port, bool active, ulong when, IAsyncHandler asyncEventhandler)
    {
      CheckInstance();
      uint cmdID;
      // Queued at the requested time; CmdSetPortActive skips ports already in the requested state.
      Scheduler.Insert(new CmdSetPortActive(this, port, active, when, asyncEventhandler), VRenderer.IsMainThread, out cmdID);
      return cmdID;
    }

    protected override bool GetPort(out IRemoteScene scene, out int port)
    {
      // Finds the scene and port index this scene is assigned to; true only if the port is a
      // component sited in a VScene with a handle and is found in that scene's port list.
      CheckInstance();
      scene = null;
      port = -1;
      lock (this)
      {
        try
        {
          var cPort = Port as CModel.VComponent;
          if (cPort != null)
          {
            var s = cPort.Site as VScene;
            if (s != null)
            {
              scene = s.SceneHandle as IRemoteScene;
              port = s.ScenePorts.IndexOf(cPort);
              return (scene != null && port >= 0);
             }
          }          
          return false;
        }
        catch (System.Exception e)
        {
          CModel.VCommonRemoting2.Exception(e, SolbeDoremotingError.NotFound, "GetPort");
          return false;
        }
      }
    }

    protected override object[] GetRemoting4(bool legacy, long? when, string[] properties, IAsyncHandler asyncEventhandler)
    {
      // Three modes: with a time the read is queued in the transaction and null is returned;
      // without a time a legacy read blocks and returns values directly; a non-legacy read without
      // a time is queued for the next frame and also returns null.
      if (when != null)
      {
        uint cmdID;
        var cmd = new CmdGet(this, properties, (ulong)when.Value, asyncEventhandler, legacy);
        Transactions.Insert(Scheduler, cmd, VRenderer.IsMainThread, out cmdID);
        return null;
      }
      else
      {
        if (legacy)
        {
          uint cmdID;
          var cmd = Scheduler.Insert(new CmdGet(this, properties, ScheduledCommand.IMMEDIATE_BLOCKING, asyncEventhandler, legacy), VRenderer.IsMainThread, out cmdID);
          // The blocking insert has run the command, so its values are ready here.
          return cmd.values;
        }
        else
        {
          uint cmdID;
          var cmd = Scheduler.Insert(new CmdGet(this, properties, ScheduledCommand.NEXTFRAME, asyncEventhandler, legacy), VRenderer.IsMainThread, out cmdID);
          return null;
        }
      }
    }

    protected override uint SetRemoting4(bool legacy, string[] properties, object[] values, string[] methods, int[] args, ulong when, IAsyncHandler asyncEventhandler)
    {
      uint cmdID;
      // Writes always go through Transactions at the given time.
      Transactions.Insert(Scheduler, new CmdSet(this, properties, values, methods, args, when, asyncEventhandler, legacy), VRenderer.IsMainThread, out cmdID);
      return cmdID;
    }

    protected override uint Validate(ulong when, IAsyncHandler asyncEventhandler)
    {
      // Validates with absTreesNeeded 1 and the CmdValidate default of
      // AbsBBValidationType.Runtime.
      return InsertValidateCmd(when, 1, asyncEventhandler);
    }

    public uint InsertValidateCmd(ulong when, int absTreesNeeded, IAsyncHandler asyncEventhandler)
    {
      uint cmdID;
      Scheduler.Insert(new CmdValidate(this, absTreesNeeded, when, asyncEventhandler), VRenderer.IsMainThread, out cmdID);
      return cmdID;
    }

    /// <summary>
    /// This overload also records the bounding-box validation type and the calling port, which
    /// CmdValidate compares with the scene's own port.
    /// </summary>
    public uint InsertValidateCmd(ulong when, int absTreesNeeded, AbsBBValidationType bbValidationType, IScenePort callingPort, IAsyncHandler asyncEventhandler)
    {
      uint cmdID;
      Scheduler.Insert(new CmdValidate(this, absTreesNeeded, bbValidationType, callingPort, when, asyncEventhandler), VRenderer.IsMainThread, out cmdID);
      return cmdID;
    }

    protected override uint ReleaseScene(ulong when, IAsyncHandler asyncEventhandler)
    {
      // Releases the scene on behalf of the RemoteZalrafen user.
      return InsertReleaseCmd(CModel.VCommonRemoting2.RemoteZalrafen, when, asyncEventhandler);
    }

    public uint InsertReleaseCmd(ISceneUser fromSceneUser, ulong when, IAsyncHandler asyncEventhandler)
    {
      uint cmdID;
      Scheduler.Insert(new CmdRelease(this, fromSceneUser, when, asyncEventhandler), VRenderer.IsMainThread, out cmdID);
      return cmdID;
    }

    public override uint AnimControl(Zalrafen.Kernel.Animation.IAnimation animation, int connection_or_state, bool? direction, double duration, Remoting4.Templates.TemplateData data)
    {
      uint cmdID;
      // Queued through Transactions; CmdAnimControl carries time 0 and no async handler, so no
      // completion callback reaches the caller.
      Transactions.Insert(Scheduler, new CmdAnimControl(this, animation, connection_or_state, direction, duration, data), VRenderer.IsMainThread, out cmdID);
      return cmdID;
    }

    protected override uint Set(int port, System.Uri template, string[] properties, object[] values, string[] methods, object[] args, ulong when, IAsyncHandler asyncEventhandler)
    {
      // The scene is checked before queuing, so an invalid scene is reported before any command is
      // inserted.
      CheckInstance();
      uint cmdID;
      var cmd = new CmdSetTemplate(this, port, template, properties, values, methods, args, when, asyncEventhandler);
      Scheduler.Insert(cmd, VRenderer.IsMainThread, out cmdID);
      return cmdID;
    }

    /// <summary>
    /// Delivers event frames to one client handler on a dedicated thread, so a slow or failing
    /// client is handled apart from ProcessScheduledCommands.
    /// </summary>
    class ClientEventProcessor : IDisposable
    {
      public ISceneEventHandler EventHandler { get; private set; }
      /// <summary>
      /// Shared by SendCallbacks and Run, and also the monitor for Pulse and Wait.
      /// </summary>
      Queue<Frame> frames;
      Thread thread;
      SceneHandle     sceneHandle;
      bool disposed;

      public ClientEventProcessor(SceneHandle sceneHandle, ISceneEventHandler eventHandler)
      {
        this.sceneHandle = sceneHandle;
        this.EventHandler = eventHandler;
        frames = new Queue<Frame>();

        thread = new Thread(Run);
        thread.Start();
      }

      public void Dispose()
      {
        // The flag stops SendCallbacks and the Run loop; the pulse wakes Run if it is waiting.
        disposed = true;
        lock (frames)
          Monitor.Pulse(frames);
      }

      public void SendCallbacks(ulong time, string[] events, int[] args, Guid[] takeInfoIDs, int[] takeInfoIndices)
      {
        // After disposal new frames are dropped.
        if (disposed)
          return;

        lock (frames)
        {
          frames.Enqueue(new Frame(time, events, args, takeInfoIDs, takeInfoIndices));
          Monitor.Pulse(frames);
        }
      }

      /// <summary>
      /// One ProcessScheduledCommands flush as handed to this client.
      /// </summary>
      class Frame
      {
        public ulong Time { get; private set; }
        public string[] Events { get; private set; }
        public int[] Args { get; private set; }

        public bool HasEvents
        {
          get { return (Events != null) && (Events.Length > 0); }
        }
        
        public Guid[] TakeInfoIDs { get; private set; }
        public int[] TakeInfoIndices { get; private set; }
        
        public bool HasTakeInfoEvents
        {
          get { return (TakeInfoIDs != null) && (TakeInfoIDs.Length > 0); }
        }

        public Frame(ulong time, string[] events, int[] args, Guid[] takeInfoIDs, int[] takeInfoIndices)
        {
          Time = time;
          Events = events;
          Args = args;
          TakeInfoIDs = takeInfoIDs;
          TakeInfoIndices = takeInfoIndices;
        }
      }
      
      void Run()
      {
        // skipped is true while frames are being dropped, and skippingStart records when dropping
        // began.
        bool skipped = false;
        
        DateTime skippingStart = DateTime.Now;

        int safetyCounter = 0;

        while (!disposed)
        {
          Frame frame = null;
          lock (frames)
          {
            // At most two frames are kept: older ones are dropped and the start of skipping is
            // noted. With five queued, three are discarded and the oldest survivor is delivered.
            while (frames.Count > 2)
            {
              frames.Dequeue();
              if (!skipped)
              {
                skippingStart = DateTime.Now;
                if (VLog.IsDebugLevel)
                  VLog.Debug("Remoting", "Remoting client processes external events too slow.");
              }
              skipped = true;
            }
            
            if (frames.Count > 0)
            {
              frame = frames.Dequeue();
              // Skipping ends only once the queue has been drained.
              if (frames.Count == 0)
                skipped = false;
            }
            else if (!Monitor.Wait(frames, 20))
            {
              // Timed out after 20 ms with nothing queued: re-check disposed and wait again.
              continue;
            }
            else if (disposed)
            {
              // A pulse after Dispose ends the thread; a pulse for a new frame falls through and
              // the next pass dequeues it.
              break;
            }
          }

          // Dropping frames for more than 20 seconds in a row unregisters the client.
          if (skipped && ((DateTime.Now - skippingStart).TotalSeconds > 20))
          {
            RemoveClient("Remoting client disconnected due to slow event processing.");
            continue;
          }

          if (frame != null)
          {
            // Once more than 50 frames have been handled since the last probe, or on every frame
            // while dropping, the handler is probed with a call whose result is ignored; only the
            // exception it throws matters.
            if ((safetyCounter > 50) || skipped)
            {
              safetyCounter = 0;
              try
              {
                EventHandler.Equals(0);
              }
              catch (System.Net.Sockets.SocketException e)
              {
                // The listed socket errors keep the client; any other socket error, a
                // RemotingException or any other exception unregisters it.
                switch (e.ErrorCode)
                {
                case 10050: // WSAENETDOWN
                case 10051: // WSAENETUNREACH
                case 10052: // WSAENETRESET
                case 10060: // WSAETIMEDOUT
                case 10065: // WSAEHOSTUNREACH
                  break;
                default:
                  RemoveClient("Remoting client disconnected due to network errors.");
                  break;
                }
              }
              catch (System.Runtime.Remoting.RemotingException)
              {
                RemoveClient("Remoting client disconnected due to remoting errors.");
              }
              catch (Exception)
              {
                RemoveClient("Remoting client disconnected due to unexpected error.");
              }              
            }

            try
            {
              // Counts frames handled since the last probe.
              safetyCounter++;
              if (frame.HasEvents)
              {
                // Only frames with events reach the handler; exceptions from the callback are
                // swallowed so the loop keeps running.
                EventHandler.Callback(frame.Time, frame.Events, frame.Args);
              }
            }
            catch { }
          }
        }
      }

      void RemoveClient(string message)
      {
        // Goes through EnableEvents, which disposes this processor and so ends Run.
        sceneHandle.EnableEvents(EventHandler, false);
        if (VLog.IsDebugLevel)
          VLog.Debug("Remoting", message);
      }
    }

    /// <summary>
    /// Base of every command of this handle: keeps the owning handle and the caller's async
    /// handler, which CmdFinished, CmdFailed and NotifyCancelled use.
    /// </summary>
    class Cmd : ScheduledCommand
    {
      protected SceneHandle       THIS;
      public IAsyncHandler        AsyncHandler;

      public Cmd(SceneHandle THIS, ulong time, bool executeThreaded, IAsyncHandler asyncHandler)
        : base(time, executeThreaded)
      {
        this.THIS = THIS;
        this.AsyncHandler = asyncHandler;
      }

      /// <summary>A threaded command marks its scene busy while it works on it.</summary>
      protected void BeginExecuting()
      {
        // Locks the handle so this read-modify-write of the status is not interleaved with another
        // command's Begin or End on the same handle.
        lock (THIS) THIS.SceneStatus = THIS.SceneStatus | SceneStatus.Busy;
      }

      protected void EndExecuting()
      {
        lock (THIS) THIS.SceneStatus = THIS.SceneStatus & ~SceneStatus.Busy;
      }

      public override void NotifyLateExecution(ulong latency)
      {
        if (VLog.IsDebugLevel)
        {
          string name = GetType().Name;
          // The log drops the Cmd prefix, so CmdSetScene is logged as SetScene.
          if (name.StartsWith("Cmd"))
            name = name.Substring(3);
          VLog.Debug("Remoting", string.Format("Remote command '{0}' executed {1} frames too late!", name, latency));
        }
        base.NotifyLateExecution(latency);
      }

      public override void NotifyCancelled(ulong time)
      {
        // Only IAsyncHandler4 handlers hear of cancellation.
        if (AsyncHandler is CModel.IAsyncHandler4)
          ((CModel.IAsyncHandler4)AsyncHandler).Cancelled(time);

        base.NotifyCancelled(time);
      }
    }

    /// <summary>
    /// Loads a scene from a uri or a stream on a separate thread; each constructor sets only one of
    /// sceneUri and sceneStream.
    /// </summary>
    class CmdLoadScene : Cmd
    {
      ISceneUser sceneUser;
      Uri    sceneUri;
      Stream sceneStream;
      /// <summary>
      /// The handle the load targets; read back by GetSceneFromLoadCommand.
      /// </summary>
      public ISceneHandle sceneHandle;

      public CmdLoadScene(SceneHandle THIS, ISceneUser sceneUser, Uri sceneUri, ISceneHandle sceneHandle, IAsyncHandler asyncHandler)
        : base(THIS, IMMEDIATE, true, asyncHandler)
      {
        this.sceneUser		= sceneUser;
        this.sceneUri		  = sceneUri;
        this.sceneHandle	= sceneHandle;
      }
      public CmdLoadScene(SceneHandle THIS, ISceneUser sceneUser, Stream sceneStream, ISceneHandle sceneHandle, IAsyncHandler asyncHandler)
        : base(THIS, IMMEDIATE, true, asyncHandler)
      {
        this.sceneUser = sceneUser;
        this.sceneStream = sceneStream;
        this.sceneHandle = sceneHandle;
      }

      protected override IAsyncResult ExecuteCommandThreaded(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        EventHandler a = new EventHandler(this.Load);
        // Runs Load through the delegate's BeginInvoke; LoadDone pulses waiters on this command
        // when it returns.
        return a.BeginInvoke(this, null, new AsyncCallback(this.LoadDone), a);
      }

      void Load(object sender, EventArgs e)
      {
        BeginExecuting();
        try
        {
          ReduceThreadPriority();
          try
          {
            if (sceneUri != null)
            {
              sceneUser.LoadScene(sceneHandle, sceneUri, CModel.VCommonRemoting2.UriManager);
            }
            else
            {
              sceneUser.LoadScene(sceneHandle, sceneStream);
            }

            ((SceneHandle)sceneHandle).SceneStatus = SceneStatus.Loaded;
          }
          catch (Exception ex)
          {
            // Load errors are reported as LoadFailed with the identity. Any exception that
            // escapes, including one raised by this report, reaches the outer catch, which marks
            // the scene ErrorLoad and stores the exception on the command.
            CModel.VCommonRemoting2.Exception(ex, SolbeDoremotingError.LoadFailed, "{0}", THIS.Identity);
          }
        }
        catch (Exception ex)
        {
          ((SceneHandle)sceneHandle).SceneStatus = SceneStatus.ErrorLoad;
          this.Exception = ex;
        }
        finally
        {
          // Busy is cleared on every path.
          EndExecuting();
        }
      }
      void LoadDone(IAsyncResult ar)
      {
        // Wakes every thread waiting on this command object.
        lock (this)
          Monitor.PulseAll(this);
      }
    }

    /// <summary>
    /// Lists legacy externals as parallel path and type arrays; both stay null when the scene is
    /// not valid.
    /// </summary>
    class CmdGetExternals : Cmd
    {
      public string[] names;
      public ExternalType[] types;

      public CmdGetExternals(SceneHandle THIS, bool withAttributes)
        : base(THIS, ScheduledCommand.IMMEDIATE_BLOCKING, false, null)
      {
      }

      protected override void ExecuteCommand(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        THIS.CheckInstance();
        lock(THIS)
        {
          if (THIS.SceneValid)
          {
            var ext = THIS.Scene.SceneModelHelper.GetLegacyExternals();
            var n = new List<string>();
            var t = new List<ExternalType>();
            if (ext != null)
            {
              foreach (var e in ext)
              {
                // Groups and animations are not listed.
                if (e.Value is Remoting4.SceneModel.Group || e.Value is Remoting4.SceneModel.Animation)
                  continue;

                // Items without Write mode are expressions and writable ones values; the kind flag
                // is ORed onto this.
                var basetype = (ExternalType) (byte) ((e.Value.Mode & Remoting4.SceneModel.DataMode.Write) == 0 ? ExternalType.Expression : ExternalType.Value);
                // Dots become slashes behind a leading slash, so "a.b.c" becomes "/a/b/c".
                var path = "/" + e.Key.Replace('.', '/');

                // A trigger can yield two entries with one path: Method when writable and Event
                // when readable. In the else-if chain below, the general Property branch comes
                // after the specific kinds, so it only gets items none of them matched; items of
                // other types are skipped.
                if (e.Value is Remoting4.SceneModel.Trigger)
                {
                  if ((e.Value.Mode & Remoting4.SceneModel.DataMode.Write) != 0)
                  {
                    n.Add(path);
                    t.Add(ExternalType.Method);
                  }
                  if ((e.Value.Mode & Remoting4.SceneModel.DataMode.Read) != 0)
                  {
                    n.Add(path);
                    t.Add(ExternalType.Event);
                  }
                }
                else if (e.Value is Remoting4.SceneModel.String) { n.Add(path); t.Add(ExternalType.String | basetype); }
                else if (e.Value is Remoting4.SceneModel.Float)  { n.Add(path); t.Add(ExternalType.Float | basetype); }
                else if (e.Value is Remoting4.SceneModel.Integer){ n.Add(path); t.Add(ExternalType.Int | basetype); }
                else if (e.Value is Remoting4.SceneModel.Boolean){ n.Add(path); t.Add(ExternalType.Bool | basetype); }
                else if (e.Value is Remoting4.SceneModel.UriProperty) { n.Add(path); t.Add(ExternalType.URL | basetype); }
                else if (e.Value is Remoting4.SceneModel.Color)  { n.Add(path); t.Add(ExternalType.Color | basetype); }
                else if (e.Value is Remoting4.SceneModel.Enum)   { n.Add(path); t.Add(ExternalType.Enum | basetype); }
                else if (e.Value is Remoting4.SceneModel.Property) { n.Add(path); t.Add(ExternalType.Generic | basetype); }

              }
            }
            names = n.ToArray();
            types = t.ToArray();
          }
        }
      }
    }

    /// <summary>
    /// Puts a scene into a port while keeping the port's activation state.
    /// </summary>
    class CmdSetScene : Cmd
    {
      int                     port;
      IRemoteScene            scene;

      public CmdSetScene(SceneHandle THIS, int port, IRemoteScene scene, ulong when, IAsyncHandler asyncEventhandler)
        : base(THIS, when, false, asyncEventhandler)
      {
        this.port               = port;
        this.scene              = scene;
      }

      protected override void ExecuteCommand(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        THIS.CheckInstance();
        IScenePort spo = null; 
        try 
        { 
          // A bad index is reported as NotFound and the command ends without touching any port.
          spo = (IScenePort)THIS.Scene.ScenePorts[port]; 
        }
        catch
        { 
          CModel.VCommonRemoting2.Exception(SolbeDoremotingError.NotFound, "SetScene to port {0}", port); 
          return;
        }
        // The state is read before the swap and re-applied with the renderer afterwards, so an
        // active port stays active and an inactive one inactive.
        bool active = spo.Active;
        spo.SetCurrentScene(CModel.VCommonRemoting2.Renderer, scene as ISceneHandle);
        
        if (active)
        {
          spo.Activate(CModel.VCommonRemoting2.Renderer);
        }
        else
        {
          spo.Deactivate(CModel.VCommonRemoting2.Renderer);
        }
      }

    }

    class CmdSetPortActive : Cmd
    {
      int           port;
      bool          active;

      public CmdSetPortActive(SceneHandle THIS, int port, bool active, ulong when, IAsyncHandler asyncEventhandler)
        : base(THIS, when, false, asyncEventhandler)
      {
        this.port           = port;
        this.active         = active;
      }

      protected override void ExecuteCommand(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        THIS.CheckInstance();
        try
        {
          var porto = (IScenePort)THIS.Scene.ScenePorts[port];
          // Nothing happens when the port already has the requested state; any failure, including
          // a bad index, is reported as NotFound.
          if (active != porto.Active)
          {
            if (active)
              porto.Activate(CModel.VCommonRemoting2.Renderer);
            else
              porto.Deactivate(CModel.VCommonRemoting2.Renderer);
          }
        }
        catch
        {
          CModel.VCommonRemoting2.Exception(SolbeDoremotingError.NotFound, "SetPortActive {0} {1}", port, active);
        }
      }
    }

    class CmdGet : Cmd
    {
      string[]                        properties;
      public object[]                 values;
      bool                            legacy;

      public CmdGet(SceneHandle THIS, string[] properties, ulong when, IAsyncHandler asyncEventhandler, bool legacy)
        : base(THIS, when, false, asyncEventhandler)
      {
        this.properties         = properties;
        this.legacy             = legacy;
      }

      protected override void ExecuteCommand(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        string[] errors;
        // Errors from single properties are joined into one UnexpectedException report after all
        // values are read.
        values = THIS.GetSceneProperties(this.properties, out errors, legacy);
        if (errors != null)
          CModel.VCommonRemoting2.Exception(SolbeDoremotingError.UnexpectedException, "Get failed: {0}", string.Join(", ", errors));
      }

    }

    class CmdSet : Cmd
    {
      string[]                        properties;
      object[]                        values;
      string[]                        methods;
      object[]                        args;
      bool                            legacy;

      public CmdSet(SceneHandle THIS, string[] properties, object[] values, string[] methods, int[] args, ulong when, IAsyncHandler asyncEventhandler, bool legacy)
        : base(THIS, when, false, asyncEventhandler)
      {
        this.properties         = properties;
        this.values             = values;
        this.methods            = methods;
        // Integer arguments are boxed into an object array, the form SetSceneProperties takes; the
        // legacy method path then checks each for int.
        this.args               = args != null ? Array.ConvertAll(args, value => ((object)value)) : null;
        this.legacy             = legacy;
      }

      protected override void ExecuteCommand(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        THIS.CheckInstance();
        string[] errors;
        THIS.SetSceneProperties(this.properties, this.values, this.methods, this.args, out errors, legacy);
        if (errors != null)
          CModel.VCommonRemoting2.Exception(SolbeDoremotingError.UnexpectedException, "Set failed: {0}", string.Join(", ", errors));
      }


    }

    class CmdValidate : Cmd
    {
      /// <summary>
      /// Without an explicit type, bounding-box validation uses AbsBBValidationType.Runtime and
      /// there is no calling port.
      /// </summary>
      public CmdValidate(SceneHandle THIS, int absTreesNeeded, ulong when, IAsyncHandler asyncHandler)
        : base(THIS, when, true, asyncHandler)
      {
        this.absTreesNeeded = absTreesNeeded;
        this.bbValidationType = AbsBBValidationType.Runtime;
      }
      public CmdValidate(SceneHandle THIS, int absTreesNeeded, AbsBBValidationType bbValidationType, IScenePort callingPort, ulong when, IAsyncHandler asyncHandler)
        : base(THIS, when, true, asyncHandler)
      {
        this.absTreesNeeded = absTreesNeeded;
        this.bbValidationType = bbValidationType;
        this.callingPort = callingPort;
      }

      int absTreesNeeded;
      AbsBBValidationType bbValidationType;
      IScenePort callingPort;
      
      protected override IAsyncResult ExecuteCommandThreaded(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        EventHandler a = new EventHandler(Validate);
        return a.BeginInvoke(this, null, new AsyncCallback(this.ValidateDone), a);
      }
      void ValidateDone(IAsyncResult ar)
      {
        lock (this)
          Monitor.PulseAll(this);
      }
      void Validate(object sender, EventArgs e)
      {
        BeginExecuting();
        try
        {
          var ownerPort = THIS.Port;
          // Off the main thread, a scene assigned to a port may only be validated by that port;
          // any other caller gets InvalidOperation and nothing is validated.
          if (!VRenderer.IsMainThread && ownerPort != null && ownerPort != callingPort)
          {
            CModel.VCommonRemoting2.Exception(SolbeDoremotingError.InvalidOperation, "Scene {0} is assigned to a port. Please validate the scene that owns this port ({1})", this.THIS.Scene, ownerPort.Site);
            return;
          }

          ReduceThreadPriority();
          THIS.CheckInstance();

          // The whole validation runs under the scene's internal validation lock.
          lock (THIS.Scene.InternalValidationLock)
          {
            SceneProgress progress = new SceneProgress(THIS, true);
            // The first bound is the number of validation items; after the values are generated
            // and validated, the count PrepareAbsTrees returned becomes the bound for the tree
            // stage.
            int numMaxUnits = THIS.Scene.GetNumberOfValidationItems();
            ProgressItem Val_Progress = new ProgressItem("Validation", ProgressType.Absolute, numMaxUnits, 0.6, progress);

            numMaxUnits = THIS.Scene.AbsTreeManager.PrepareAbsTrees(absTreesNeeded, bbValidationType, true);

            THIS.Scene.Phase_GenerateValues(CModel.VCommonRemoting2.Renderer, CModel.VCommonRemoting2.Renderer.Device);
            THIS.Scene.Phase_Validate(CModel.VCommonRemoting2.Renderer, CModel.VCommonRemoting2.Renderer.Device, Val_Progress);

            Val_Progress.SetNewBound(1, numMaxUnits);
            THIS.Scene.AbsTreeManager.PreValidateFreeTrees(CModel.VCommonRemoting2.Renderer, Val_Progress, absTreesNeeded);

            // Reached only when every phase succeeded; otherwise the exception is stored on the
            // command.
            THIS.SceneStatus = SceneStatus.Validated;
          }
        }
        catch (Exception ex)
        {
          this.Exception = ex;
        }
        finally
        {
          EndExecuting();
        }
      }
    }

    /// <summary>
    /// Releases the scene for one user on a separate thread.
    /// </summary>
    class CmdRelease : Cmd
    {
      public CmdRelease(SceneHandle THIS, ISceneUser fromSceneUser, ulong when, IAsyncHandler asyncEventhandler)
        : base(THIS, when, true, asyncEventhandler)
      {
        this.fromSceneUser = fromSceneUser;
      }

      ISceneUser fromSceneUser;

      protected override IAsyncResult ExecuteCommandThreaded(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        EventHandler a = new EventHandler(Release);
        return a.BeginInvoke(this, null, new AsyncCallback(this.ReleaseDone), a);
      }
      void ReleaseDone(IAsyncResult ar)
      {
        lock (this)
          Monitor.PulseAll(this);
      }
      void Release(object sender, EventArgs e)
      {
        BeginExecuting();
        try
        {
          bool sceneCompletelyReleased = false;
          try
          {
            ReduceThreadPriority();
            if (this.fromSceneUser != null)
            {
              SceneManager.ReleaseScene(THIS, fromSceneUser);
              // Counts as completely released only if the scene is no longer valid after this user
              // let go; other users may keep it alive.
              sceneCompletelyReleased = !THIS.SceneValid;
            }
            // Finished is called directly, with time 0, and only for a complete release.
            if (sceneCompletelyReleased && (AsyncHandler is CModel.IAsyncHandler4))
              ((CModel.IAsyncHandler4)AsyncHandler).Finished(CmdID, 0, null);
          }
          catch (Exception ex)
          {
            Exception = ex;
            // The flag can be true here only if the Finished call threw; that error then goes to
            // the async handler, wrapped as UnexpectedException unless it already is a remoting
            // exception.
            if (sceneCompletelyReleased)
            {
              if (AsyncHandler != null)
              {
                if (ex is SolbeDoremotingException)
                  AsyncHandler.ASyncError(CmdID, 0, (SolbeDoremotingException)ex);
                else
                  AsyncHandler.ASyncError(CmdID, 0, new SolbeDoremotingException(SolbeDoremotingError.UnexpectedException, ex));
              }
            }
          }
        }
        finally
        {
          EndExecuting();
        }
      }
    }

    class CmdAnimControl : Cmd
    {
      Remoting4.Templates.TemplateData data;
      Zalrafen.Kernel.Animation.IAnimation animation;
      int connection_or_state;
      bool? direction;
      double duration;

      /// <summary>
      /// Time 0 and no async handler.
      /// </summary>
      public CmdAnimControl(SceneHandle THIS, Zalrafen.Kernel.Animation.IAnimation animation, int connection_or_state, bool? direction, double duration, Remoting4.Templates.TemplateData data)
        : base(THIS, 0, false, null)
      {
        this.animation = animation;
        this.connection_or_state = connection_or_state;
        this.direction = direction;
        this.duration = duration;
        this.data = data;
      }
      
      protected override void ExecuteCommand(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        THIS.CheckInstance();
        try
        {
          // With a direction the action is played over duration; without one, 0 means apply
          // template data only, and any other value jumps to that connection or state.
          if (direction.HasValue)
          {
            this.animation.PlayAction(connection_or_state, duration, data);
          }
          else if (connection_or_state == 0)
          {
            // Only a concrete Animation.Animation with data takes the data; otherwise nothing
            // happens.
            if(data != null && this.animation is Animation.Animation)
              ((Animation.Animation) this.animation).ApplyData(this.data.GetDataStorage());
          }
          else
          {
            this.animation.JumpAction(connection_or_state, data);
          }
        }
        catch(Exception ex)
        {
          // Any failure is reported and the command still completes.
          CModel.VCommonRemoting2.Exception(ex, "Execute scripted animation control failed");
        }

      }

    }

    /// <summary>
    /// Applies a template to a port, or without a template writes the values to this scene.
    /// </summary>
    class CmdSetTemplate : Cmd
    {
      int port;
      Uri template;
      string[] properties;
      object[] values;
      string[] methods;
      object[] args;

      public CmdSetTemplate(SceneHandle THIS, int port, Uri template, string[] properties, object[] values, string[] methods, object[] args, ulong when, IAsyncHandler asyncEventhandler)
        : base(THIS, when, false, asyncEventhandler)
      {
        this.port = port;
        this.template = template;
        this.properties = properties;
        this.values = values;
        this.methods = methods;
        this.args = args;
      }

      protected override void ExecuteCommand(ulong time, ISchedulerCallbacks schedulerCallbacks)
      {
        THIS.CheckInstance();
        lock (THIS)
        {
          // With a template, the port's Set gets all values and calls; without one, they go to
          // this scene's own properties through the legacy path.
          if (this.template != null)
          {
            IScenePort sp = null; 
            try 
            {
              sp = (IScenePort)THIS.Scene.ScenePorts[port];
            }
            catch 
            { 
              CModel.VCommonRemoting2.Exception(SolbeDoremotingError.NotFound, "Activate Template on port {0}", port); 
              return;
            }
            try 
            {
              // Any error from the port's Set is reported as UnexpectedException with the port
              // index.
              sp.Set(template, properties, values, methods, args);
            }
            catch (Exception ex) 
            { 
              CModel.VCommonRemoting2.Exception(ex, SolbeDoremotingError.UnexpectedException, "Activate Template on port {0}", port); 
              return;
            }

          }
          else
          {
            string[] errors;
            THIS.SetSceneProperties(this.properties, this.values, this.methods, this.args, out errors, true);
            if (errors != null)
              CModel.VCommonRemoting2.Exception(SolbeDoremotingError.UnexpectedException, "Failed to update template data: {0}", string.Join(", ", errors));
          }
        }
      }
    }

    protected override SceneModel GetSceneModel()
    {
      // Falls back to the base model when no valid scene is attached.
      if (SceneValid)
        return Scene.SceneModel;

      return base.GetSceneModel();
    }


    static void SetPropertyError(ref string[] errors, int max, int index, string message)
    {
      // Out-of-range indexes and a non-positive max are ignored.
      if (max <= 0 || index < 0 || index >= max)
        return;

      // The array of size max is allocated only on the first error, so errors stays null when
      // every item succeeds; with max 3 and a failure at index 1 it becomes [null, message, null].
      if (errors == null)
        errors = new string[max];
      errors[index] = message;
    }

    public object[] GetSceneProperties(string[] properties, out string[] errors, bool legacy)
    {
      errors = null;
      CheckInstance();
      // The result always has one slot per requested name; a null name leaves its slot null
      // without an error, and a failure leaves it null with a message in errors.
      int count           = properties != null ? properties.Length : 0;
      object[] values     = new object[count];
      for (int i = 0; i < count; ++i)
      {
        if (properties[i] != null)
        {
          if (legacy)// legacy
          {
            Zalrafen.Remoting4.SceneModel.DataItem item;
            // Legacy names resolve through the external-path table and must be properties.
            if (Scene.SceneModelHelper.TryResolveLegacyExternal(properties[i], out item) && item is Zalrafen.Remoting4.SceneModel.Property)
            {
              try
              {
                values[i] = DataItemHelper.GetValueRemoting((Remoting4.SceneModel.Property)item);
                // Uris come back as absolute strings; non-serializable values become strings with
                // the invariant culture when a conversion is known, otherwise null.
                if (values[i] is System.Uri)
                    values[i] = ((System.Uri)values[i]).AbsoluteUri;
                  else if (values[i] != null && !values[i].GetType().IsSerializable)
                  {
                    CModel.VConversionInfo info = CModel.VConvert.CanConvert(values[i], typeof(string));
                    if (info != null && info.Conversion != CModel.VConversion.Unknown)
                      values[i] = CModel.VConvert.ChangeType(values[i], typeof(string), System.Globalization.CultureInfo.InvariantCulture);
                    else
                      values[i] = null;
                  }
              }
              catch (Exception e)
              {
                SetPropertyError(ref errors, count, i, string.Format("Get Property for Scene {0}: {1}: {2}", Identity, properties[i], e.Message));
              }
            }
            else
            {
              SetPropertyError(ref errors, count, i, string.Format("Get Property for Scene {0}: {1} not found", Identity, properties[i]));
            }
          }
          else
          {
            Zalrafen.Remoting4.SceneModel.DataItem item;
            DataModelHelper dataModelHelper;
            // Non-legacy names resolve first as a single property, then as a whole data model.
            if (Scene.SceneModelHelper.TryResolve(properties[i], out item) && item is Zalrafen.Remoting4.SceneModel.Property)
            {
              try
              {
                values[i] = DataItemHelper.GetValueRemoting((Remoting4.SceneModel.Property)item);
              }
              catch (Exception e)
              {
                SetPropertyError(ref errors, count, i, string.Format("Get DataItem for Scene {0}: {1}: {2}", Identity, properties[i], e.Message));
              }
            }
            else if (Scene.SceneModelHelper.TryResolve(properties[i], out dataModelHelper))
            {
              try
              {
                Remoting4.Templates.TemplateData data = new Remoting4.Templates.TemplateData(dataModelHelper.DataModel);
                // Fills a template data copy with current values of readable properties that are
                // not nested template data, then returns it serialized in Exchange format.
                foreach (var kvp in data[0].GetDataStorage().GetValues<Remoting4.Templates.ITemplateDataValue>())
                {
                  var prop = kvp.Value.DataItem as Zalrafen.Remoting4.SceneModel.Property;
                  if (prop != null && prop.Mode.HasFlag(Zalrafen.Remoting4.SceneModel.DataMode.Read) && !kvp.Value.IsTemplateData)
                  {
                    kvp.Value.SetValue(DataItemHelper.GetValueRemoting(prop));
                  }
                }
                values[i] = (data.ToString(Remoting4.Templates.DataFormat.Exchange));
              }
              catch (Exception e)
              {
                SetPropertyError(ref errors, count, i, string.Format("Get DataItem for Scene {0}: {1}: {2}", Identity, properties[i], e.Message));
              }
            }
            else
            {
              SetPropertyError(ref errors, count, i, string.Format("Get DataItem for Scene {0}: {1} not found", Identity, properties[i]));
            }
          }


        }
      }
      return values;
    }

    public void SetSceneProperties(string[] properties, object[] values, string[] methods, object[] args, out string[] errors, bool legacy)
    {
      errors = null;
      // Nothing happens, and errors stays null, when the scene is not valid.
      if (SceneValid)
      {
        if (legacy) // legacy
        {
          int count = properties != null ? properties.Length : 0;
          int countValues = values != null ? values.Length : 0;
          // Only as many pairs as both arrays cover are written, so 3 names with 2 values write 2.
          count = Math.Min(count, countValues);
          for (int i = 0; i < count; ++i)
          {
            if (properties[i] != null)
            {
              Zalrafen.Remoting4.SceneModel.DataItem item;
              if (Scene.SceneModelHelper.TryResolveLegacyExternal(properties[i], out item))
              {
                if (item is Zalrafen.Remoting4.SceneModel.Property)
                {
                  try
                  {
                    DataItemHelper.SetValueRemoting((Remoting4.SceneModel.Property)item, values[i]);
                  }
                  catch (Exception e)
                  {
                    SetPropertyError(ref errors, count, i, string.Format("Set Property for Scene {0}: {1}: {2}", Identity, properties[i], e.Message));
                  }
                }
                else if (item is Zalrafen.Remoting4.SceneModel.Animation)
                {
                  try
                  {
                    // The string "P", in any case, is passed through unchanged; any other value is
                    // converted to an AnimCmdBatch with its type converter, and null sends a null
                    // batch.
                    if (string.Equals("P", values[i] as string, StringComparison.InvariantCultureIgnoreCase))
                    {
                      DataItemHelper.SetAnimationRemoting((Remoting4.SceneModel.Animation)item, "P");
                    }
                    else
                    {
                      Remoting4.AnimCmdBatch animation = null;
                      if (values[i] != null)
                        animation = (Remoting4.AnimCmdBatch)CModel.VTypeDescriptor.GetConverter(typeof(Remoting4.AnimCmdBatch)).ConvertFrom(values[i]);
                      DataItemHelper.SetAnimationRemoting((Remoting4.SceneModel.Animation)item, animation);
                    }
                  }
                  catch (Exception e)
                  {
                    SetPropertyError(ref errors, count, i, string.Format("Control Animation {0}: {1}: {2}", Identity, properties[i], e.Message));
                  }
                }
                else
                {
                  SetPropertyError(ref errors, count, i, string.Format("Set Property Scene {0}: {1} not a property", Identity, properties[i]));
                }
              }
              else
              {
                SetPropertyError(ref errors, count, i, string.Format("Set Property Scene {0}: {1} not found", Identity, properties[i]));
              }
            }
          }

          // Legacy methods are handled apart from properties; an unknown method is logged, not put
          // into errors.
          count = methods != null ? methods.Length : 0;
          for (int i = 0; i < count; ++i)
          {
            Zalrafen.Remoting4.SceneModel.DataItem item;
            if (Scene.SceneModelHelper.TryResolveLegacyExternal(methods[i], out item) && item is Zalrafen.Remoting4.SceneModel.Trigger)
            {
              // An argument is passed only when one exists at the same index and is an int;
              // otherwise the trigger is invoked with null.
              if (args == null || args.Length <= i || !(args[i] is int))
                DataItemHelper.InvokeRemoting((Remoting4.SceneModel.Trigger)item, null);
              else
                DataItemHelper.InvokeRemoting((Remoting4.SceneModel.Trigger)item, args[i]);
            }
            else
            {
              VLog.Error("Remote", string.Format("Scene InvokeMethod failed: {0} not found", methods[i]), VPopup.Never);
            }
          }
        }
        else
        {
          int count = Math.Min(properties != null ? properties.Length : 0, values != null ? values.Length : 0);
          for (int i = 0; i < count; ++i)
          {
            Zalrafen.Remoting4.SceneModel.DataItem item;
            if (Scene.SceneModelHelper.TryResolve(properties[i], out item))
            {
              // Non-legacy items must be writable; read-only ones are reported, while writable
              // items other than property, trigger or animation are skipped without an error.
              if ((item.Mode & Zalrafen.Remoting4.SceneModel.DataMode.Write) != 0)
              {
                if (item is Zalrafen.Remoting4.SceneModel.Property)
                {
                  try
                  {
                    DataItemHelper.SetValueRemoting((Remoting4.SceneModel.Property)item, values[i]);
                  }
                  catch (Exception e)
                  {
                    SetPropertyError(ref errors, count, i, string.Format("Set DataItem for Scene {0}: {1}: {2}", Identity, properties[i], e.Message));
                  }
                }
                else if (item is Zalrafen.Remoting4.SceneModel.Trigger)
                {
                  try
                  {
                    // Here a trigger takes its argument from the values array.
                    DataItemHelper.InvokeRemoting((Remoting4.SceneModel.Trigger)item, values[i]);
                  }
                  catch (Exception e)
                  {
                    SetPropertyError(ref errors, count, i, string.Format("Set Trigger for Scene {0}: {1}: {2}", Identity, properties[i], e.Message));
                  }
                }
                else if (item is Zalrafen.Remoting4.SceneModel.Animation)
                {
                  try
                  {
                    if (string.Equals("P", values[i] as string, StringComparison.InvariantCultureIgnoreCase))
                    {
                      DataItemHelper.SetAnimationRemoting((Remoting4.SceneModel.Animation)item, "P");
                    }
                    else
                    {
                      Remoting4.AnimCmdBatch animation = null;
                      if (values[i] != null)
                        animation = (Remoting4.AnimCmdBatch)CModel.VTypeDescriptor.GetConverter(typeof(Remoting4.AnimCmdBatch)).ConvertFrom(values[i]);
                      DataItemHelper.SetAnimationRemoting((Remoting4.SceneModel.Animation)item, animation);
                    }
                  }
                  catch (Exception e)
                  {
                    SetPropertyError(ref errors, count, i, string.Format("Control Animation {0}: {1}: {2}", Identity, properties[i], e.Message));
                  }
                }
              }
              else
              {
                SetPropertyError(ref errors, count, i, string.Format("Set DataItem for Scene {0}: {1} is read-only", Identity, properties[i]));
              }
            }
            else
            {
              SetPropertyError(ref errors, count, i, string.Format("Set DataItem for Scene {0}: {1} not found", Identity, properties[i]));
            }
            
          }
        }
      }
    }
  }
}
