/*
 * Hosts a second scene, the module, inside the port's site. The port loads or adopts a scene
 * handle, hooks the module's abs trees under its own connect nodes, forwards render-item calls to
 * it, and relays interface properties, methods and events across the boundary. A scene becomes
 * live in order: SetScene or LoadModule sets sceneHandle, SetModule binds module and interfaces,
 * PrepareModule sets parent links and moduleRI, PrepareAbsTrees reserves trees, and ActivateModule
 * connects and activates. ValidateComponent2 runs each pass: it advances any action processor,
 * then moves inputs, methods, outputs and events when connected, or queues forced validations when
 * blocked. Asynchronous loads and forced validations are tracked by command id and finished in
 * IAsyncHandler4.Finished.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;

using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

using System.Threading;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Animation;

using Zalrafen.Remoting2;

using Zalrafen.Remoting4;
using Zalrafen.Remoting4.SceneModel;
using Zalrafen.Remoting4.Templates;
using Zalrafen.Remoting4.Templates.Internal;

namespace Zalrafen.Kernel.Sys
{
  [MetaData]
  public abstract partial class ScenePortBase : VLinkable, IInputEventReceiver,
    IRenderItem, IScenePort, IValueGenerator, IInterfaceNotification, IAsyncHandler4, IAsyncHandler, IFinalDeserializationCallback
	{
  	/// <summary>
  	/// Registers the scenes this port uses. It is created in the constructor and again after
  	/// deserialization, and disposed with the port.
  	/// </summary>
  	protected PortSceneUser portSceneUser;

    /// <summary>
    /// Holds property and attribute objects in alternating order, read in Deserialize.
    /// OnDeserialization consumes them in pairs and then nulls the list.
    /// </summary>
    private ArrayList _deser;

    protected int ordinal;
    protected System.Uri sceneUri;
    protected VModule module;
    protected ISceneHandle sceneHandle;
    protected IRenderItem moduleRI;
    protected bool loadAsync;
    /// <summary>
    /// Number of connect nodes currently connected to a module tree. Rendering, input and
    /// validation of the module are skipped while it is 0.
    /// </summary>
    protected int anyConnected;
    /// <summary>
    /// Set once trees have been reserved for the connect nodes. The connect methods do nothing
    /// while it is false.
    /// </summary>
    protected bool readyForConnection;

    /// <summary>
    /// Map pending command ids to the scene handle they were issued for, so Finished can recognise
    /// stale results.
    /// </summary>
    private Dictionary<uint, ISceneHandle> asyncLoadCommands;
    private Dictionary<uint, ISceneHandle> asyncForcedValidations;
    /// <summary>
    /// Consumed by the next ValidateComponent2. If the port is blocked at that point, an
    /// asynchronous validate command is issued instead of a direct validation.
    /// </summary>
    protected bool forceSceneValidation;
    /// <summary>
    /// Set by Finished when a forced validation of the current scene completes. The blocked path of
    /// ValidateComponent2 then pushes outputs and events once.
    /// </summary>
    private bool transferOutputsAfterForcedValidation;

    /// <summary>
    /// Each method and its args are enqueued together and dequeued together, so the two queues stay
    /// in step.
    /// </summary>
    private Queue<VPortInterfaceMethod> calledInterfaceMethods;
    private Queue<EventArgs> calledInterfaceMethodArgs;
    private Queue<VPortInterfaceEvent> receivedEvents;
    private Queue<EventArgs> receivedEventArgs;

    private bool activated;
    private PortScheduler scheduler;

    public abstract bool Controllable { get; }

    public virtual PortFlags PortFlags
    {
      get { return default(PortFlags); }
    }

    protected override BGroup InputGroups
    {
      get { return BGroup.Z | BGroup.IFC; }
    }

    public virtual bool ManualBlocked()
    {
      return false;
    }

    /// <summary>
    /// For example, ("Port", 0) gives "Port (0, Default)" and ("Port", 3) gives "Port (3)".
    /// </summary>
    internal static string ExtendWithOrdinal(string name, int oridinal)
    {
      return string.Format("{0} ({1})", name, oridinal == 0 ? "0, Default" : oridinal.ToString());
    }

  	#region Serialization
    
		/// <summary>
		/// Writes version 2, the async flag, then a VProperty and ExposeAttributes pair for each
		/// port interface property, ended by a null marker that Deserialize reads up to.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2);
			serializer.Write(loadAsync);

			foreach (PropertyDescriptor pd in Properties)
			{
				VPortInterfacePropertyDescriptor vpd = pd as VPortInterfacePropertyDescriptor;

				if (vpd != null)
				{
          serializer.Write(vpd.VProperty);
          serializer.Write(vpd.ExposeAttributes);
				}
			}

			serializer.WriteNull();
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			this.loadAsync = deserializer.ReadBoolean();

			// The node and tree lists are reset here, before the pairs are read, so the port
			// starts with no connect nodes.
			connectNodeList = new List<AbsNodeConnect>();
			mainTrees = new List<AbsTree>(8);
			_deser = new ArrayList();

      VProperty property = null;
			while ((property = (VProperty)deserializer.ReadObject()) != null)
			{
        ExposeAttributes attr = (ExposeAttributes)deserializer.ReadObject();
        _deser.Add(property);
        _deser.Add(attr);
			}
		}

		protected override void OnDeserialization(object sender)
		{
      // Reattache to event
      Sources.Modified += this.Sources_Modified;

			// Sources.Modified is subscribed again here, and the scene user and scheduler are
			// recreated before the stored property pairs are used.
			base.OnDeserialization(sender);

			this.portSceneUser = new PortSceneUser(this);
      this.scheduler = new PortScheduler(this);

			if (_deser != null && _deser.Count > 0)
			{
				for (int i = 0; i < _deser.Count; i++)
				{
					VProperty property = (VProperty)_deser[i];
					// The pre-increment reads the attributes that belong to the property just
					// taken, keeping the pairs in step.
					ExposeAttributes attr = (ExposeAttributes)_deser[++i];

					VPortInterfacePropertyDescriptor pd = new VPortInterfacePropertyDescriptor(attr.Name, this, property);
          property.SetVPD(pd);
          pd.ExposeAttributes = attr;
					Properties.Add(pd);
				}
			}

			_deser = null;
		}
  	#endregion

    /// <summary>
    /// Position of this port among its site module's scene ports, or -1 without a site. A
    /// non-module site throws on the cast.
    /// </summary>
    public int Ordinal
    { get { return (this.Site == null) ? -1 : ((VModule) Site).ScenePorts.IndexOf(this); } }

    /// <summary>
    /// Scene users are notified in the finally block, even if moving the index fails.
    /// </summary>
    public int OrdinalIncrease()
    {
      try
      {
        VComponentList list = ((VModule) Site).ScenePorts;
        return list.IncreaseIndex(this);
      }
      finally { SceneUserBase.NotifyUndefined(this); }
    }

    public int OrdinalDecrease()
    {
      try
      {
        VComponentList list = ((VModule) Site).ScenePorts;
        return list.DecreaseIndex(this);
      }
      finally { SceneUserBase.NotifyUndefined(this); }
    }

	  /// <summary>
    /// Creates a new VScenePort.
    /// </summary>
    public ScenePortBase(VSite site, string name)
      : base(site, name)
    {
      this.loadAsync = false;
      this.Sources.Modified += this.Sources_Modified;
      this.portSceneUser = new PortSceneUser(this);
      scheduler = new PortScheduler(this);
    }

    /// <summary>
    /// Any change to the port's sources marks it undefined for scene users.
    /// </summary>
    void Sources_Modified(object sender, EventArgs e)
    {
      SceneUserBase.NotifyUndefined(this);
    }

    protected override void OnNameChanged()
    {
      SceneUserBase.NotifyUndefined(this);

			base.OnNameChanged();
		}

		internal override void AddReferer(VLink link)
		{
			base.AddReferer(link);
		}

		internal override void RemoveReferer(VLink link)
		{
			base.RemoveReferer(link);
		}


    /// <summary>
    /// Disposes this port.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
      // Clears nodes and trees, unhooks the source event and releases the module before disposing
      // the scene user and scheduler.
      if (disposing)
      {
        this.connectNodeList.Clear();
        this.mainTrees.Clear();

        this.Sources.Modified -= this.Sources_Modified;

	      this.UnsetModule();
        if (this.portSceneUser != null)
        {
          this.portSceneUser.Dispose();
        }
	      this.portSceneUser = null;

        this.scheduler.Dispose();
      }

      base.Dispose(disposing);
    }

	  #region Scene Loading
    public System.Uri SceneUri
    { get { return sceneUri; } }

    /// <summary>
    /// Async loading only applies on the renderer's main thread. Elsewhere loads run synchronously
    /// even with loadAsync set.
    /// </summary>
    protected bool LoadAsynchronous
    {
      get { return loadAsync && VRenderer.IsMainThread; }
    }

    /// <summary>
    /// The tree count is the number of connect nodes, with a minimum of 1. The status is set to
    /// Validated and Loaded after the block whether or not the validation steps ran.
    /// </summary>
    private void ValidateModule(VRenderer renderer, ISceneHandle sh, bool recycleFreeTrees)
    {
      if (sh != null && sh.SceneValid && sh.Scene.AbsTreeManager != null)
      {
        int treeCount = 1;
        if (connectNodeList != null && connectNodeList.Count > 1)
          treeCount = connectNodeList.Count;

        sh.Scene.AbsTreeManager.PrepareAbsTrees(treeCount, GetLocalBBValidationType(), recycleFreeTrees);
        sh.Scene.Phase_GenerateValues(renderer, renderer.Device);
        sh.Scene.Phase_Validate(renderer, renderer.Device);
        sh.Scene.AbsTreeManager.PreValidateFreeTrees(renderer, null);
      }

      ((SceneHandle)sh).SceneStatus = Zalrafen.Remoting2.SceneStatus.Validated | Zalrafen.Remoting2.SceneStatus.Loaded;
    }

    /// <summary>
    /// Loads a scene and sets it as the current scene of this VScenePort.
    /// </summary>
    /// <param name="uri">the Scene URI To Load, can be "port:scene/{name} or a valid URI"</param>
    /// <remarks>If this VScenePort links to a VScenePort, this link will be destroyed.</remarks>
    protected virtual bool LoadModule(System.Uri uri, VRenderer renderer)
    {
      // Trees of the previous module are returned and the module is unset before the new URI is
      // loaded. A load failure is logged, and SetModule then finds no handle and returns false.
      if (this.module != null && this.module.AbsTreeManager != null)
      {
        this.DisconnectFromMainAbsTreeAll();
        this.module.AbsTreeManager.ReturnAbsTreesAll();
      }

      this.readyForConnection = false;
      this.UnsetModule();
      this.sceneUri = uri;

      bool isscheme = false;
      try
      {
        // A null URI or the "unsaved" scheme counts as no scene: nothing is loaded and sceneHandle
        // ends up null.
        if (uri != null && !string.Equals(uri.Scheme, "unsaved", StringComparison.InvariantCultureIgnoreCase))
          isscheme = true;
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Load failed due invalid URI: " +ex.Message, VPopup.Never); 
      }

      if (isscheme)
      {
        try
        {
          try
          {
            // aquire a VisionModule Assembly from UriManager and load it
            this.sceneHandle = this.portSceneUser.LoadScene(uri, renderer.UriManager);
            
            ((SceneHandle)this.sceneHandle).SceneStatus = Zalrafen.Remoting2.SceneStatus.Loaded;
          }
          catch (Exception ex)
          {
            VLog.Error(this, $"Error loading scene {uri.ToString()}", ex, VPopup.Never);
            this.sceneHandle = null;
          }

          // validate the newly loaded scene
          if (sceneHandle != null && sceneHandle.Scene != null && !VRenderer.IsMainThread)
            this.ValidateModule(renderer, this.sceneHandle, false);

          bool ret = this.SetModule();

          return ret;
        }
        catch (Exception e)
        {
          VLog.Error(this, "Loading Scene/Module failed.", e, VPopup.Never);
          return false;
        }
      }

      this.sceneHandle = null;
      return false;
    }

    /// <summary>
    /// A scene held by a non-controllable port is refused. Otherwise its previous port drops it
    /// first, then the old module is torn down and the new handle bound. sceneUri is cleared
    /// because the scene was not loaded by URI here.
    /// </summary>
    protected virtual bool SetScene(ISceneHandle scenehandle, VRenderer renderer)
    {
      if (scenehandle != null && scenehandle.Port is ScenePortBase && !scenehandle.Port.Controllable)
        return false;

      if (scenehandle != null)
        portSceneUser.UseScene(scenehandle);

      // stop taking actions on the current scene:
      if (scenehandle != null && scenehandle.Port != null)
        scenehandle.Port.SetCurrentScene(renderer, null);

      if (this.module != null && this.module.AbsTreeManager != null)
      {
        this.DisconnectFromMainAbsTreeAll();
        this.module.AbsTreeManager.ReturnAbsTreesAll();
      }

      this.readyForConnection = false;
      UnsetModule(renderer);
      this.sceneUri = null;
      this.sceneHandle = scenehandle;

      return SetModule();
    }

    /// <summary>
    /// Loads a scene and sets it as the current scene of this VScenePort.
    /// </summary>
    /// <param name="uri">the Scene URI To Load, can be "port:scene/{name} or a valid URI"</param>
    /// <remarks>If this VScenePort links to a VScenePort, this link will be destroyed.</remarks>
    protected virtual bool LoadModuleAsync(System.Uri uri, VRenderer renderer)
    {
      if (this.module != null && this.module.AbsTreeManager != null)
      {
        this.DisconnectFromMainAbsTreeAll();
        this.module.AbsTreeManager.ReturnAbsTreesAll();
      }

      this.readyForConnection = false;
      this.UnsetModule();
      this.sceneUri = uri;

      if (uri != null)
      {
        try // aquire a VisionModule Assembly from UriManager and load it
        {
          lock (this)
          {
            if (asyncLoadCommands == null)
              this.asyncLoadCommands = new Dictionary<uint, ISceneHandle>();

            this.sceneHandle = this.portSceneUser.CreateSceneHandle(uri);
            uint cmdID = ((SceneHandle) this.sceneHandle).InsertLoadCmd(this.portSceneUser, uri, this);

            // The command id is recorded under the port lock, so Finished cannot run on the same
            // id before it is in the map.
            asyncLoadCommands.Add(cmdID, sceneHandle);
          }
        }
        catch (Exception e)
        {
          if (VLog.IsErrorLevel)
            VLog.Error(this, "Async Load failed", e, VPopup.Never);
          
          this.sceneHandle = null;
          return false;
        }
        
        return true;
      }

      this.sceneHandle = null;
      return false;
    }

    /// <summary>
    /// A load result counts only if its handle is still the port's current scene; earlier loads are
    /// ignored. The follow-up validate command is issued outside the lock, with no handler.
    /// </summary>
    void IAsyncHandler4.Finished(uint cmdID, ulong when, object result)
    {
      ISceneHandle handle = null;
      lock (this)
      {
        if (asyncLoadCommands != null && asyncLoadCommands.TryGetValue(cmdID, out handle))
        {
          asyncLoadCommands.Remove(cmdID);
          if (handle != this.sceneHandle)
            handle = null;
        }

        ISceneHandle handle2; // tis a forced validation
        if (asyncForcedValidations != null && asyncForcedValidations.TryGetValue(cmdID, out handle2))
        {
          asyncForcedValidations.Remove(cmdID);
          if (handle2 == this.sceneHandle)
          {
            this.transferOutputsAfterForcedValidation = true;
          }
        }
      }

      if (handle != null)
      {
        ((SceneHandle) handle).InsertValidateCmd(0, this.connectNodeList.Count, this.GetLocalBBValidationType(), null, null);
      }
    }

    void IAsyncHandler4.Cancelled(ulong time)
    {
    }

    /// <summary>
    /// Logs the error and forgets the load command id, so a later Finished for it is ignored.
    /// </summary>
    void IAsyncHandler.ASyncError(uint cmdID, ulong time, SolbeDoremotingException ex)
    {
      lock (this)
      {
        VLog.Error(this, "Async scene load failed", ex, VPopup.Never);

        if (asyncLoadCommands != null)
          this.asyncLoadCommands.Remove(cmdID);
      }
    }

    void IAsyncHandler.SyncPoint(uint cmdID, ulong when, int tag)
    {
      // ignore this thing here
    }

    /// <summary>
    /// Unsets the current loaded scene. This VScenePort will not play any visual output.
    /// </summary>
    protected virtual bool UnsetModule()
    {
      return this.UnsetModule(null);
    }

    /// <summary>
    /// Unsets the current loaded scene. This VScenePort will not play any visual output.
    /// </summary>
    protected virtual bool UnsetModule(VRenderer renderer)
    {
      if (this.module != null)
      {
        try
        {
					if (this.moduleRI != null)
						this.moduleRI.Deactivated(renderer);

          this.module.ExternalsModified -= this.Module_ExternalsModified;
          this.module.ParentComponent = null;
          this.module.ParentModule = null;

          if (module.AbsTreeManager != null)
          {
            this.module.AbsTreeManager.AbsTreesInvalideted -= this.AbsTreesInvalideted;
            this.module.AbsTreeManager.AbsTreesRevalidated -= this.AbsTreesRevalidated;
          }
          
          // unregister interface members from module
          this.DisconnectInterfaces();

          ((SceneHandle) this.sceneHandle).Port = null;

          // The release has to match how the scene was loaded, so async mode queues a release
          // command instead of releasing directly.
          if (!this.LoadAsynchronous)
          {
            this.portSceneUser.ReleaseScene(((VScene) this.module).SceneHandle);
          }
          else
          {
            ((SceneHandle) ((VScene) this.module).SceneHandle).InsertReleaseCmd(this.portSceneUser, 0, null);
          }

          this.module = null;
        }
        catch (Exception e)
        {
          VLog.Error(this, "Unloading Module failed", e, VPopup.Never);
          return false;
        }
      }
      else if (this.LoadAsynchronous && sceneHandle != null)
      {
        ((SceneHandle) this.sceneHandle).Port = null;
        ((SceneHandle) this.sceneHandle).InsertReleaseCmd(this.portSceneUser, 0, null);
      }

      return true;
    }

    /// <summary>
    /// Activates the current loaded scene. This VScenePort will play its output.
    /// </summary>
    /// <returns></returns>
    protected virtual bool SetModule()
    {
      // Binds the module only when the handle holds a valid scene. Otherwise it returns false and
      // module stays null.
      if (sceneHandle != null && sceneHandle.SceneValid)
      {
        ((SceneHandle) this.sceneHandle).Port = this;
        this.module = sceneHandle.Scene;
        this.module.AbsTreeManager.AbsTreesInvalideted += this.AbsTreesInvalideted;
        this.module.AbsTreeManager.AbsTreesRevalidated += this.AbsTreesRevalidated;

        // register interface
        this.ConnectInterfaces();

        return true;
      }

      return false;
    }

	  /// <summary>
	  /// Returns 1 when Validated and Loaded are both set. Otherwise it returns the progress bits
	  /// divided by 510, plus 0.5 when Loaded is set. For example, progress bits of 102 with Loaded
	  /// give 0.2 + 0.5 = 0.7.
	  /// </summary>
	  protected float GetLoadValidateProgress(out SceneStatus sceneStatus)
    {
      if (this.sceneHandle == null) 
      {
        sceneStatus = default(SceneStatus);
        return 0.0f;
      }
      
      sceneStatus = ((SceneHandle) this.sceneHandle).SceneStatus;
      if ((sceneStatus & (SceneStatus.Validated | SceneStatus.Loaded)) == (SceneStatus.Validated | SceneStatus.Loaded))
        return 1f;
      
      float ret = (float) (sceneStatus & SceneStatus.ProgressMask) / 510f;

      if ((sceneStatus & SceneStatus.Loaded) != 0)
        ret += 0.5f;

      return ret;
    }

    /// <summary>
    /// Defaults to None while the port has no abs nodes.
    /// </summary>
    protected AbsBBValidationType GetLocalBBValidationType()
    {
      var vt = AbsBBValidationType.None;
      if (this.absNodes != null)
        vt = this.absNodes.BBValidationLayer;
      return vt;
    }

    /// <summary>
    /// Calls the externals handler once right away, so the site module sees the new module's
    /// externals without waiting for a change.
    /// </summary>
    protected virtual bool PrepareModule()
    {
      if (this.module == null || this.sceneHandle == null) 
        return false;

      try
      {
        this.module.ExternalsModified += this.Module_ExternalsModified;
        this.module.ParentModule = this.Site as VModule;
        this.module.ParentComponent = this;

        this.moduleRI = this.module;

        this.Module_ExternalsModified(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Preparing Module failed", ex, VPopup.Never);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Reserves one tree per connect node, then marks the port ready so the connect methods will
    /// attach them.
    /// </summary>
    protected virtual bool PrepareAbsTrees()
    {
      if (this.module == null || this.sceneHandle == null)
        return false;

      try
      {
        var vt = this.GetLocalBBValidationType();

        foreach (AbsNodeConnect conNode in this.connectNodeList)
          this.module.AbsTreeManager.ReserveAbsTree(vt);

        this.readyForConnection = true;
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Activating Module failed", ex, VPopup.Never);
        return false;
      }

      return true;
    }

    /// <summary>
    /// A null connectNode connects every node, otherwise only that one. It returns false if nothing
    /// ends up connected or there is no render item to activate.
    /// </summary>
    internal virtual bool ActivateModule(VRenderer renderer, AbsNodeConnect connectNode = null)
    {
      if (this.module == null) 
        return false;

      try
      {
        if (connectNode == null) // assume complete activation
          this.ConnectToMainAbsTreeAll();
        else // assume mono activation by connect node
          this.ConnectToMainAbsTree(connectNode);

        if (anyConnected == 0)
          return false;
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Activating Module failed", ex, VPopup.Never);
        return false;
      }

      try
      {
        if (this.moduleRI != null)
        {
          this.moduleRI.Activated(renderer);
          this.activated = true;
          return true;
        }
        return false;
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Activating Module in Renderer failed", ex, VPopup.Never);
        return false;
      }
    }

    /// <summary>
    /// Returns true only when the last connection is removed and the module is deactivated. For a
    /// single node, an unchanged count means that node was not connected.
    /// </summary>
    internal virtual bool DeactivateModule(VRenderer renderer, AbsNodeConnect connectNode)
    {
      if (this.module == null) 
        return false;

      try
      {
        if (connectNode == null) // assume complete activation
        {
          this.DisconnectFromMainAbsTreeAll();
          if (anyConnected > 0) return false;
        }
        else // assume mono activation by connect node
        {
          int c = anyConnected;
          this.DisconnectFromMainAbsTree(connectNode);
          if (c == anyConnected) return false;
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Deactivating Module failed", ex, VPopup.Never);
        return false;
      }

      try
      {
        if (this.moduleRI != null && anyConnected == 0)
        {
          this.moduleRI.Deactivated(renderer);
          this.activated = false;

          return true;
        }
        return false;
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Deactivating Module in Renderer failed", ex, VPopup.Never);
        return false;
      }
    }

    /// <summary>
    /// The module's tree manager fires this when its trees become invalid. All connections are
    /// dropped until AbsTreesRevalidated reserves and connects them again.
    /// </summary>
    protected void AbsTreesInvalideted(object sender, EventArgs e)
    {
      if (this.module == null) return;
      this.readyForConnection = false;
      this.DisconnectFromMainAbsTreeAll();
      this.module.AbsTreeManager.ReturnAbsTreesAll();
    }

    protected void AbsTreesRevalidated(object sender, EventArgs e)
    {
      if (this.module == null) return;
      this.PrepareAbsTrees();
      this.ConnectToMainAbsTreeAll();
    }

    protected virtual void Module_ExternalsModified(object sender, EventArgs e)
    {
      VModule vm = this.Site as VModule;
      if (vm != null)
      {
        vm.OnExternalsModified();
      }
    }
	  #endregion

	  #region Nodes
    protected List<AbsNodeConnect> connectNodeList = new List<AbsNodeConnect>();
    protected List<AbsTree> mainTrees = new List<AbsTree>(8);

    protected virtual AbsNodeConnectBase.ConnectModes ConnectionMode
    { get { return AbsNodeConnectBase.ConnectModes.HierarchyExtension; } }

    /// <summary>
    /// Called for each parent tree during an abs scan. A new tree is recorded, and a known tree
    /// whose generation changed drops all connections and connect nodes. The blocking connect node
    /// from the context is then added, and in design mode or sync loading it is connected at once.
    /// Returns true only when a module is set.
    /// </summary>
    protected override bool AbsScanDown(AbsTree parentTree, AbsScanContext context, int depth)
    {
      if (!mainTrees.Contains(parentTree))
      {
				mainTrees.Add(parentTree);
        readyForConnection = false;
      }
      else if (parentTree.Generation != treeGeneration) // this AbsTree invalideted, reset all connections
      {
        if (this.module != null) this.module.AbsTreeManager.ReturnAbsTreesAll();
        this.connectNodeList.Clear();
        anyConnected = 0;
        this.readyForConnection = false;
      }

      if (context != null)
      {
				AbsNodeConnect connectNode = (AbsNodeConnect) context.PeekBlocking();
				connectNode.State = context.GetCurrentContextState();
				connectNode.ParentAbsTree = parentTree;

				connectNodeList.Add(connectNode);

        if (this.module != null)
        {
          // In async mode connecting waits for PrepareAbsTrees and the connect methods, because
          // the module may still be loading.
          if (this.DesignMode || !LoadAsynchronous)
          {
            this.module.AbsTreeManager.ReserveAbsTree(this.GetLocalBBValidationType());

            AbsTree pAT = this.module.AbsTreeManager.GetTreeForConnection();

						readyForConnection = true;

						if (connectNode != null && pAT != null)
						{
							connectNode.Connect(pAT, ConnectionMode);
							anyConnected++;
						}
          }
        }
      }

      if (this.module != null) return true;
      return false;
    }

	  protected override AbsNodeBase CreateAbsNode()
    {
      return new AbsNodeConnect(this);
    }

    /// <summary>
    /// Skips nodes that are not ready, already connected or blocked, so anyConnected counts each
    /// node once.
    /// </summary>
    protected virtual void ConnectToMainAbsTree(AbsNodeConnect connectNode)
    {
      if (this.readyForConnection && connectNode != null && !connectNode.Connected && connectNode.BlockFlags == 0)
      {
        AbsTree pAT = this.module.AbsTreeManager.GetTreeForConnection();

        connectNode.Connect(pAT, ConnectionMode);
        anyConnected++;
      }
    }

    protected virtual void ConnectToMainAbsTreeAll()
    {
      if (this.readyForConnection && connectNodeList != null)
      {
        for (int i = 0; i < connectNodeList.Count; i++)
        {
          if (!connectNodeList[i].Connected && connectNodeList[i].BlockFlags == 0)
          {
            AbsTree pAT = this.module.AbsTreeManager.GetTreeForConnection();
            connectNodeList[i].Connect(pAT, ConnectionMode);
            anyConnected++;
          }
        }
      }
    }

    protected virtual void DisconnectFromMainAbsTree(AbsNodeConnect connectNode)
    {
      if (connectNode != null && connectNode.Connected)
      {
        this.module.AbsTreeManager.ReturnAbsTreeFromConnection(connectNode.InnerAbsTree);
	      connectNode.Disconnect();
	      anyConnected--;
      }                  
    }
    
    /// <summary>
    /// Each connected node returns its inner tree to the module's manager before disconnecting,
    /// keeping reservations and anyConnected in step.
    /// </summary>
    protected virtual void DisconnectFromMainAbsTreeAll()
    {
      if (this.module == null || this.module.AbsTreeManager == null)
        return;

      if (connectNodeList != null)
      {
        for (int i = 0; i < connectNodeList.Count; i++)
        {
          if (connectNodeList[i].Connected)
          {
            this.module.AbsTreeManager.ReturnAbsTreeFromConnection(connectNodeList[i].InnerAbsTree);
            connectNodeList[i].Disconnect();
            anyConnected--;
          }
        }
      }
    }
	  #endregion

	  #region Drawing
    protected virtual bool Sync
    { get { return false; } }

    /// <summary>
    /// Uses the local machine's renderer. Nothing happens without an action processor or renderer.
    /// </summary>
    protected void ProcessActionProcessor()
    {
      var r = MachineManager.LocalInternal.Renderer;
      if (actionProcessor != null && r != null)
        actionProcessor.Process(r, Sync);
    }

    /// <summary>
    /// Runs only for passes that include the IFC or Z groups. The action processor goes first, so
    /// scene changes it makes take effect before interface data is moved.
    /// </summary>
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      // handle all the actions that are queued up on the action processor
      if ((groups & BGroup.IFC) != 0 || (groups & BGroup.Z) != 0)
      {
        ProcessActionProcessor();

        // The force request is consumed on every such pass, whether or not it leads to a
        // validation.
        bool forced = forceSceneValidation;
        forceSceneValidation = false;

        // Connected and unblocked: inputs are pushed (IFC passes only), calls are queued, the
        // module is validated, then outputs and events are pulled back.
        if (anyConnected > 0 && moduleRI != null && !AllAbsBlocked)
        {
          transferOutputsAfterForcedValidation = false;
          if ((groups & BGroup.IFC) != 0)
            TransferInterfaceInputs();

          TransferInterfaceMethods();

          moduleRI.Phase_Validate(renderer, device);

          if (sceneHandle != null)
            ((SceneHandle)sceneHandle).SceneStatus = Zalrafen.Remoting2.SceneStatus.Validated | Zalrafen.Remoting2.SceneStatus.Loaded;

          TransferInterfaceOutputs(ref groups);
          TransferInterfaceEvents();
        }
        else if (moduleRI is VScene)
        {
          if (transferOutputsAfterForcedValidation)
          {
            transferOutputsAfterForcedValidation = false;
            TransferInterfaceOutputs(ref groups);
            TransferInterfaceEvents();
            OnValidatedWhileBlocked();
          }

          if ((groups & BGroup.IFC) != 0)
            TransferInterfaceInputs();

          TransferInterfaceMethods();

          if (forced)
          {
            SceneHandle sh = sceneHandle as SceneHandle;
            if (sh != null)
            {
              lock (this)
              {
                var id = sh.InsertValidateCmd(0, connectNodeList.Count, GetLocalBBValidationType(), this, this);
                if (asyncForcedValidations == null)
                  asyncForcedValidations = new Dictionary<uint, ISceneHandle>();
                asyncForcedValidations.Add(id, sh);
              }
            }
          }
        }

        // forceValidation is set by interface connect and disconnect notifications and adds ifc to
        // this pass's groups.
        if (forceValidation)
          groups |= BGroup.ifc;

        forceValidation = false;
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    protected virtual void OnValidatedWhileBlocked()
    {
    }

    /// <summary>
    /// Fires queued module events from the port in arrival order, each with its own args.
    /// </summary>
    private void TransferInterfaceEvents()
    {
      if (receivedEvents != null)
      {
        while (receivedEvents.Count > 0)
        {
          var ev = receivedEvents.Dequeue();
          var args = receivedEventArgs.Dequeue();

          // too late to use the sender tracking, but better than nothing
          ev.EnqueueFire(args);
        }
      }
    }

    /// <summary>
    /// Copies each connected output from the module into the port property, adding ifc to groups
    /// only when the value changed.
    /// </summary>
    private void TransferInterfaceOutputs(ref BGroup groups)
    {
      foreach (PropertyDescriptor pd in Properties)
      {
        VPortInterfacePropertyDescriptor vpd = pd as VPortInterfacePropertyDescriptor;

        if (null != vpd && vpd.VProperty.InterfaceMemberType == VInterfaceMemberType.PropertyOutput && null != vpd.Connection)
        {
          object opn = vpd.Connection.PropertyDescriptor.GetValue(vpd.Connection.Owner);
          if (!object.Equals(vpd.VProperty.Value, opn))
          {
            vpd.VProperty.Value = opn;
            groups |= BGroup.ifc; // validate
          }
        }
      }
    }

    /// <summary>
    /// Forwards queued calls to the connected module method. Calls on unconnected methods are
    /// dropped.
    /// </summary>
    private void TransferInterfaceMethods()
    {
      if (calledInterfaceMethods != null)
      {
        while (calledInterfaceMethods.Count > 0)
        {
          var meth = calledInterfaceMethods.Dequeue();
          var args = calledInterfaceMethodArgs.Dequeue();

          if (meth.ConnectedTo != null)
            moduleRI.EnqueueCall((VMethod)meth.ConnectedTo, this, args, 0);
        }
      }
    }

	  /// <summary>
	  /// Every connected input is copied into the module on each IFC pass, changed or not.
	  /// </summary>
	  private void TransferInterfaceInputs()
    {
      foreach (PropertyDescriptor pd in Properties)
      {
        VPortInterfacePropertyDescriptor vpd = pd as VPortInterfacePropertyDescriptor;

        if (null != vpd && vpd.VProperty.InterfaceMemberType == VInterfaceMemberType.PropertyInput && null != vpd.Connection)
        {
          object opn = vpd.VProperty.Value;
          vpd.Connection.PropertyDescriptor.SetValue(vpd.Connection.Owner, opn);
        }
      }
    }

    protected void ClearCalledMethods()
    {
      if (calledInterfaceMethods != null)
      {
        calledInterfaceMethods.Clear();
        calledInterfaceMethodArgs.Clear();
      }
    }

    /// <summary>
    /// Calls are only queued here and reach the module during the next ValidateComponent2. Non-port
    /// methods are ignored.
    /// </summary>
    public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e)
    {
      VPortInterfaceMethod portMethod = method as VPortInterfaceMethod;
      if (portMethod == null)
        return;

      if (calledInterfaceMethods == null)
      {
        calledInterfaceMethods = new Queue<VPortInterfaceMethod>();
        calledInterfaceMethodArgs = new Queue<EventArgs>();
      }

      calledInterfaceMethods.Enqueue(portMethod);
      calledInterfaceMethodArgs.Enqueue(e);
    }

    protected void ClearReceivedEvents()
    {
      if (receivedEvents != null)
      {
        receivedEvents.Clear();
        receivedEventArgs.Clear();
      }
    }

    /// <summary>
    /// Events from any render item other than the current module are ignored, so a replaced module
    /// cannot post into the queue.
    /// </summary>
    internal void InnerEventFired(VPortInterfaceEvent vPortInterfaceEvent, EventArgs e, IRenderItem renderItem)
    {
      if (moduleRI != renderItem)
        return;

      if (receivedEvents == null)
      {
        receivedEvents = new Queue<VPortInterfaceEvent>();
        receivedEventArgs = new Queue<EventArgs>();
      }

      receivedEvents.Enqueue(vPortInterfaceEvent);
      receivedEventArgs.Enqueue(e);
    }
    #endregion

    #region IRenderItem
    public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
    {
      // Input goes to the module only when it is connected and unblocked, and the module decides
      // if it was handled.
      return module != null && anyConnected > 0 && !AllAbsBlocked && module.OnInputEvent(renderer, device, atom);
    }

    public event MethodCalledEventHandler MethodCalled;
    public event EventFiredEventHandler EventFired;

    /// <summary>
    /// True when the port has no abs nodes at all, so an unplaced port counts as blocked.
    /// </summary>
    protected virtual bool AllAbsBlocked
    {
      get { return absNodes == null || absNodes.AllBlocked; }
    }

    public void RendererAttached(VRenderer renderer)
    {
      if (moduleRI != null && !AllAbsBlocked)
        moduleRI.RendererAttached(renderer);
    }

    public void RendererDetached(VRenderer renderer)
    {
      if (moduleRI != null && !AllAbsBlocked)
        moduleRI.RendererDetached(renderer);
    }

    public void Activated(VRenderer renderer)
    {
      Activated(renderer, 0);
    }

    /// <summary>
    /// The activated flag is set even when the module is blocked or missing.
    /// </summary>
    public void Activated(VRenderer renderer, int delay)
    {
      if (moduleRI != null && !AllAbsBlocked && !moduleRI.IsActivated)
        moduleRI.Activated(renderer, delay);

      activated = true;
    }

    public void Deactivated(VRenderer renderer)
    {
      if (moduleRI != null && !AllAbsBlocked && moduleRI.IsActivated)
        moduleRI.Deactivated(renderer);

      activated = false;
    }

    public bool IsActivated
    {
      get { return activated; }
    }

    public void DeviceCreated(VRenderer renderer, VDevice device)
    {
      if (moduleRI != null && !AllAbsBlocked)
        moduleRI.DeviceCreated(renderer, device);
    }

    public void DeviceDestroying(VRenderer renderer, VDevice device)
    {
      if (moduleRI != null && !AllAbsBlocked)
        moduleRI.DeviceDestroying(renderer, device);
    }

    public void DeviceLost(VRenderer renderer, VDevice device)
    {
      if (moduleRI != null && !AllAbsBlocked)
        moduleRI.DeviceLost(renderer, device);
    }

    public void DeviceReset(VRenderer renderer, VDevice device)
    {
      if (moduleRI != null && !AllAbsBlocked)
        moduleRI.DeviceReset(renderer, device);
    }

    public void EnqueueCall(VMethod method, object sender, EventArgs e, int delay)
    {
      if (moduleRI != null && !AllAbsBlocked)
        moduleRI.EnqueueCall(method, sender, e, delay);
    }

    public void EnqueueFire(VEvent vEvent, EventArgs e, int delay)
    {
      if (moduleRI != null && !AllAbsBlocked)
        moduleRI.EnqueueFire(vEvent, e, delay);
    }

    public void Phase_Reset(VRenderer renderer, VDevice device)
    {
      if (anyConnected > 0 && moduleRI != null && !AllAbsBlocked)
        moduleRI.Phase_Reset(renderer, device);
    }

    public void Phase_GenerateValues(VRenderer renderer, VDevice device)
    {
      if (anyConnected > 0 && moduleRI != null && !AllAbsBlocked)
        moduleRI.Phase_GenerateValues(renderer, device);
    }

    /// <summary>
    /// The module's Phase_Validate is called from ValidateComponent2 instead.
    /// </summary>
    public void Phase_Validate(VRenderer renderer, VDevice device)
    {
    }

    public void Phase_Render(VRenderer renderer, VDevice device, VRenderContext context)
    {
      if (anyConnected > 0 && moduleRI != null && !AllAbsBlocked)
        moduleRI.Phase_Render(renderer, device, context);
    }

    public void SetSelectedComponents(IVComponent[] components)
    {
      if (moduleRI != null && !AllAbsBlocked)
        moduleRI.SetSelectedComponents(components);
    }

    public VLink[] DirectSelectedLinks
    {
      set
      {
        if (moduleRI != null && !AllAbsBlocked)
          moduleRI.DirectSelectedLinks = value;
      }
    }

    public void PipeIndexChanged(int? newPipeIndex)
    {
    }

    public void Connected()
    {
      if (moduleRI != null && !AllAbsBlocked)
        moduleRI.Connected();
    }

    /// <summary>
    /// Unlike the other forwards, this one is not gated by the blocked state.
    /// </summary>
    public void Disconnected()
    {
      if (moduleRI != null)
        moduleRI.Disconnected();
    }
    #endregion

    #region IScenePort
    /// <summary>
    /// Assumes the site is a scene and throws otherwise.
    /// </summary>
    ISceneHandle IScenePort.PortHost
    {
      get { return ((VScene) Site).SceneHandle; }
    }

    Image IScenePort.Image
    {
      get { return Icon; }
    }

    int IScenePort.Ordinal
    {
      get { return Ordinal; }
    }

    string IScenePort.Name
    {
      get { return Name; }
    }

    ISceneHandle IScenePort.GetCurrentScene()
    {
      return sceneHandle;
    }

    protected void CheckControllable()
    {
      if (!Controllable)
        throw new InvalidOperationException(string.Format(SR.E21618, HeDisplayName));
    }

    /// <summary>
    /// Setting the same handle again does nothing. Both scenes' validation locks are held, old then
    /// new, while the scene is swapped, prepared and given trees. Activation is left to the caller.
    /// </summary>
    void IScenePort.SetCurrentScene(VRenderer renderer, ISceneHandle sceneHandle)
    {
      CheckControllable();

      if (((IScenePort)this).CheckForRecursion(sceneHandle))
        throw new InvalidOperationException(SR.E21619);

      if (this.sceneHandle != sceneHandle)
      {
        object oldLock = this.sceneHandle != null ? this.sceneHandle.Scene.InternalValidationLock : null;
        object newLock = sceneHandle != null ? sceneHandle.Scene.InternalValidationLock : null;

        if (oldLock != null)
          Monitor.Enter(oldLock);
        if (newLock != null)
          Monitor.Enter(newLock);

        try
        {
          SetScene(sceneHandle, renderer);
          PrepareModule();
          PrepareAbsTrees();
        }
        finally
        {
          if (oldLock != null)
            Monitor.Exit(oldLock);
          if (newLock != null)
            Monitor.Exit(newLock);
        }
      }
    }

    /// <summary>
    /// Walks up through the ports of the enclosing host scenes. It returns true if the given scene
    /// is the host or any ancestor host, which would show a scene inside itself.
    /// </summary>
    bool IScenePort.CheckForRecursion(ISceneHandle sceneHandle)
    {
      if (sceneHandle == null)
        return false;

      ISceneHandle host = ((VScene) Site).SceneHandle;
      if (host == sceneHandle)
        return true;

      IScenePort hostPort = host.Port;
      if (hostPort == null)
        return false;

      return hostPort.CheckForRecursion(sceneHandle);
    }

    bool IScenePort.Active
    {
      get { return !__blocked; }
    }

    [Localizable(false)]
    void IScenePort.Activate(VRenderer renderer)
    {
      CheckControllable();
      ActivateModule(renderer, null);
    }

    [Localizable(false)]
    void IScenePort.Deactivate(VRenderer renderer)
    {
      CheckControllable();
      DeactivateModule(renderer, null);
    }

    public virtual void NotifySceneRenamed(ISceneHandle sceneHandle)
    {
    }

    public virtual CameraInfo DefaultCameraOverride
    {
      get { return null; }
    }
    #endregion

    #region Descriptor
    /// <summary>
    /// Adds the module's main-container properties whose interface status is Free to the port's own
    /// properties.
    /// </summary>
    protected override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
    {
      PropertyDescriptorCollection pdc = base.GetProperties(attributes);

      if (this.module != null)
      {
        PropertyDescriptorCollection pdc2 = TypeDescriptor.GetProperties(this.module.MainContainer, attributes);

        foreach (PropertyDescriptor pd in pdc2)
        {
          VPropertyDescriptor vpd = pd as VPropertyDescriptor;

          if (vpd != null)
          {
            if (vpd == null || vpd.VProperty.InterfaceMemberStatus == VInterfaceMemberStatus.Free)
            {
              pdc.Add(pd);
            }
          }
        }
      }

      return pdc;
    }

    /// <summary>
    /// Appends the module's events, leaving out those already connected to a port interface event
    /// so none appears twice.
    /// </summary>
    public override VEvent[] GetEvents()
    {
      VEvent[] baseEvents = base.GetEvents();

      if (this.module == null)
        return baseEvents;
      List<VEvent> retList = new List<VEvent>(baseEvents);

      List<VEvent> moduleEvents = new List<VEvent>(this.module.MainContainer.GetEvents());
      if (moduleEvents.Count > 0)
      {
        foreach (VEvent boundEvent in retList)
        {
          VPortInterfaceEvent vpie = boundEvent as VPortInterfaceEvent;
          if (vpie != null && vpie.InterfaceMemberStatus == VInterfaceMemberStatus.Connected)
            moduleEvents.Remove(vpie.ConnectedTo as VEvent);
        }
      }

      if (moduleEvents.Count > 0)
        retList.AddRange(moduleEvents);
      return retList.ToArray();
    }

     /// <summary>
     /// Appends the module's methods, leaving out those already connected to a port interface
     /// method so none appears twice.
     /// </summary>
     public override VMethod[] GetMethods()
    {
      VMethod[] OldMethods = base.GetMethods();

      if (this.module == null)
        return OldMethods;
      List<VMethod> NewMethods = new List<VMethod>(OldMethods);

      List<VMethod> RestMethods = new List<VMethod>(this.module.MainContainer.GetMethods());
      if (RestMethods.Count > 0)
      {
        foreach (VMethod MethodCandid in NewMethods)
        {
          VPortInterfaceMethod vpim = MethodCandid as VPortInterfaceMethod;
          if (vpim != null && vpim.InterfaceMemberStatus == VInterfaceMemberStatus.Connected)
          {
            if (RestMethods.Contains(vpim.ConnectedTo as VMethod))
              RestMethods.Remove(vpim.ConnectedTo as VMethod);
          }
        }
      }

      if (RestMethods.Count > 0)
        NewMethods.AddRange(RestMethods);
      return NewMethods.ToArray();
    }

    #endregion

    #region Interface
    /// <summary>
    /// Pending calls and events are cleared first so they are not delivered to a later module. Each
    /// port interface member is then disconnected.
    /// </summary>
    public void DisconnectInterfaces()
    {
      ClearCalledMethods();
      ClearReceivedEvents();

			foreach (PropertyDescriptor pd in Properties)
			{
				VPortInterfacePropertyDescriptor vpd = pd as VPortInterfacePropertyDescriptor;

				if (null != vpd)
				{
					vpd.VProperty.Disconnect();
				}
			}

			foreach (VMethod method in Methods)
			{
				VPortInterfaceMethod vpim = method as VPortInterfaceMethod;
				if (null != vpim)
				{
					vpim.Disconnect();
				}
			}

      foreach (VEvent evt in Events)
      {
        VPortInterfaceEvent vpie = evt as VPortInterfaceEvent;
        if (null != vpie)
        {
          vpie.Disconnect();
        }
      }

      Invalidate(BGroup.IFC);
    }

    /// <summary>
    /// Links each exposed property, method and event of the module to matching unconnected port
    /// interface members. A property links only to its first match, while methods and events link
    /// to every match. Errors are logged and rethrown.
    /// </summary>
    public void ConnectInterfaces()
    {
      if (this.module != null)
      {
				foreach (PropertyDescriptor pd in this.module.MainContainer.Properties)
				{
					VExposurePropertyDescriptor vpd = pd as VExposurePropertyDescriptor;

					if (vpd != null)
					{
						InterfaceMatch[] matches = InterfaceMatch.FindPossibleMatch(null, vpd.VProperty, vpd.Name);

						if (null != matches)
						{
							foreach (InterfaceMatch match in matches)
							{
                if (!match.AlreadyConnected && match.AtMember is IInterfaceMember)
                {
					        try
                  {
                    ((IInterfaceMember)match.AtMember).Connect(vpd.Next, false);
                  }
                  catch (Exception ex)
                  {
                    VLog.Error(this, $"re-populating port interface '{vpd.Name}' failed", ex, VPopup.Never);
                    throw;
                  }
                  break;
                }
							}
						}
					}
				}

				foreach (VMethod method in this.module.MainContainer.Methods)
				{
					VExposedMethod vpd = method as VExposedMethod;

					InterfaceMatch[] matches = InterfaceMatch.FindPossibleMatch(null, vpd, vpd.Name);

					if (null != matches)
					{
						foreach (InterfaceMatch match in matches)
						{
              if (!match.AlreadyConnected && match.AtMember is IInterfaceMember)
              {
					      try
                {
                  ((IInterfaceMember)match.AtMember).Connect(vpd.BaseMethod, false);
                }
                catch (Exception ex)
                {
                  VLog.Error(this, $"re-populating port interface '{vpd.Name}' failed", ex, VPopup.Never);
                  throw;
                }
              }
						}
					}
				}

        foreach (VEvent evt in this.module.MainContainer.Events)
        {
          VExposedEvent vpe = evt as VExposedEvent;

          InterfaceMatch[] matches = InterfaceMatch.FindPossibleMatch(null, vpe, vpe.Name);

          if (null != matches)
          {
            foreach (InterfaceMatch match in matches)
            {
              if (!match.AlreadyConnected && match.AtMember is IInterfaceMember)
              {
					      try
                {
                  ((IInterfaceMember)match.AtMember).Connect(vpe.BaseEvent, false);
                }
                catch (Exception ex)
                {
                  VLog.Error(this, $"re-populating port interface '{vpe.Name}' failed", ex, VPopup.Never);
                  throw;
                }
              }
            }
          }
        }
      }

      Invalidate(BGroup.IFC);
    }

    /// <summary>
    /// Consumed by ValidateComponent2, which adds ifc to that pass.
    /// </summary>
    private bool forceValidation = false;

    void IInterfaceNotification.Connecting(IInterfaceMember interfaceMember, IMember peer)
    {
      forceValidation = true;
      OnInterfaceConnecting(interfaceMember, peer);
    }

    protected virtual void OnInterfaceConnecting(IInterfaceMember interfaceMember, IMember peer)
    {
    }

    void IInterfaceNotification.Connected(IInterfaceMember interfaceMember, IMember peer)
    {
      forceValidation = true;
      OnInterfaceConnected(interfaceMember, peer);
    }

    protected virtual void OnInterfaceConnected(IInterfaceMember interfaceMember, IMember peer)
    {
    }

    void IInterfaceNotification.Disconnecting(IInterfaceMember interfaceMember, IMember peer)
    {
      forceValidation = true;
      OnInterfaceDisconnecting(interfaceMember, peer);
    }

    protected virtual void OnInterfaceDisconnecting(IInterfaceMember interfaceMember, IMember peer)
    {
    }

    void IInterfaceNotification.Disconnected(IInterfaceMember interfaceMember, IMember peer)
    {
      forceValidation = true;
      OnInterfaceDisconnected(interfaceMember, peer);
    }

    protected virtual void OnInterfaceDisconnected(IInterfaceMember interfaceMember, IMember peer)
    {
    }
    #endregion

    #region Serialization

    void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
    {
      OnFinalDeserialization(sender, context);
    }

    protected virtual void OnFinalDeserialization(object sender, StreamingContext context)
    {
    }

    #endregion

    /// <summary>
    /// Called from the action processor with each take index, takeInfo.Count when the stack
    /// completes, and -1 when it is cancelled.
    /// </summary>
    internal virtual void NotifyTakeInfoEvent(TakeInfo takeInfo, int index)
    {
    }
  }
}
