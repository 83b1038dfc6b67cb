using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// A scene module: the site of a scene's components, with its main container (the tree's
	/// top), the queue of fired events and called methods, and the phases a frame runs through
	/// (reset, generate values, validate, render).
	/// </summary>
	public class VModule : VSite, IRenderItem, IInputEventReceiver
	{
		private VModuleMainContainer mainContainer;
		protected ValidationHelper validationHelper = new ValidationHelper();
		private bool isActivated;

		private struct QueuedCall
		{
			public VMethod Method;
			public VEvent Event;
			public object Sender;
			public EventArgs Args;
			public int Delay;
		}

		[NonSerialized]
		private List<QueuedCall> queue = new List<QueuedCall>();
		[NonSerialized]
		private VRenderer renderer;

		public event MethodCalledEventHandler MethodCalled;
		public event EventFiredEventHandler EventFired;

		public VModule()
		{
			HookComponents();
			mainContainer = new VModuleMainContainer(this, "Main");
		}

		/// <summary>The top container of the module; the tree starts at its root.</summary>
		public VModuleMainContainer MainContainer { get { return mainContainer; } }

		/// <summary>The module that references this one, if any.</summary>
		public VModule ParentModule { get; set; }
		/// <summary>The node that references this module, if any.</summary>
		public IVComponent ParentComponent { get; set; }
		/// <summary>How deep the module is nested: 1 for a scene no other module references, 2 for one it references, and so on.</summary>
		public int? SceneLevel
		{
			get
			{
				int level = 1;
				for (VModule m = ParentModule; m != null; m = m.ParentModule) level++;
				return level;
			}
		}

		public VRenderer Renderer { get { return renderer; } }

		/// <summary>The scene the Designer shows in its renderer; null when none is.</summary>
		public static VModule DesignerActiveModule { get; set; }

		/// <summary>The part of this module the Designer renders alone (the render point); null renders all of it.</summary>
		public VLinkable RenderPoint { get; set; }

		/// <summary>The macro recording this module's input events while a playout captures them; null when none does.</summary>
		public VMacro Macro { get; set; }

		/// <summary>The scene's data (the animation holding the scene's data channels), if it has one.</summary>
		public Zalrafen.Kernel.Animation.Animation SceneData { get { return FindAnimation(true); } }

		/// <summary>The scene's main animation, if it has one.</summary>
		public Zalrafen.Kernel.Animation.Animation MainAnimation { get { return FindAnimation(false); } }

		private Zalrafen.Kernel.Animation.Animation FindAnimation(bool sceneData)
		{
			foreach (VComponent c in Components)
			{
				var a = c as Zalrafen.Kernel.Animation.Animation;
				if (a != null && (sceneData ? a.IsSceneData : a.IsMainAnimation)) return a;
			}
			return null;
		}

		public virtual ValidationHelper ValidationHelper
		{
			get
			{
				if (validationHelper == null) validationHelper = new ValidationHelper();
				return validationHelper;
			}
		}

		#region Queue

		/// <summary>Queues <paramref name="method"/>; it is called in the next GenerateValues phase (after <paramref name="delay"/> frames).</summary>
		public void EnqueueCall(VMethod method, object sender, EventArgs e, int delay)
		{
			var s = method as VStaticMethod;
			if (s != null && s.Immediate && delay <= 0)
			{
				method.Invoke(sender, e, this, MethodCalled);
				return;
			}
			lock (queue)
				queue.Add(new QueuedCall { Method = method, Sender = sender, Args = e, Delay = delay });
		}

		/// <summary>Queues the firing of <paramref name="vEvent"/>.</summary>
		public void EnqueueFire(VEvent vEvent, EventArgs e, int delay)
		{
			lock (queue)
				queue.Add(new QueuedCall { Event = vEvent, Sender = vEvent.Owner, Args = e, Delay = delay });
		}

		/// <summary>Runs the queued calls that are due; calls they queue run in the same pass.</summary>
		protected void ProcessQueue()
		{
			for (int guard = 0; guard < 1000; guard++)
			{
				QueuedCall[] due;
				lock (queue)
				{
					if (queue.Count == 0) return;
					var rest = new List<QueuedCall>();
					var now = new List<QueuedCall>();
					foreach (var q in queue)
					{
						if (q.Delay > 0)
						{
							var d = q;
							d.Delay--;
							rest.Add(d);
						}
						else now.Add(q);
					}
					queue.Clear();
					queue.AddRange(rest);
					if (now.Count == 0) return;
					due = now.ToArray();
				}
				foreach (var q in due)
				{
					if (q.Event != null)
					{
						if (q.Event.IsDisposed) continue;
						EventFired?.Invoke(this, q.Event, q.Args);
						q.Event.Fire(q.Sender, q.Args, this, MethodCalled);
					}
					else if (q.Method != null && !q.Method.IsDisposed)
						q.Method.Invoke(q.Sender, q.Args, this, MethodCalled);
				}
			}
		}

		#endregion

		/// <summary>Whether <paramref name="o"/> counts as a node of a scene (containers, roots and the scene's own data don't).</summary>
		public static bool IsCountedNode(object o)
		{
			return o is VComponent && !(o is IDoNotCount) && !((o as Zalrafen.Kernel.Animation.Animation)?.IsSceneData ?? false);
		}

		/// <summary>The number of nodes of the module, as the licence counts them.</summary>
		public int Flow_LLNCount
		{
			get
			{
				int n = 0;
				foreach (VComponent c in Components)
					if (IsCountedNode(c)) n++;
				return n;
			}
		}

		/// <summary>Finds again which kinds of sources feed each component.</summary>
		public void CalcSourceTypes()
		{
			var all = Components.ToArray();
			foreach (VComponent c in all) c.SourceTypeAll = VSourceType.None;
			// Source types flow along the bindings; repeat until nothing changes.
			for (int pass = 0; pass <= all.Length; pass++)
			{
				bool changed = false;
				foreach (VComponent c in all)
				{
					var before = new VSourceType[all.Length];
					for (int i = 0; i < all.Length; i++) before[i] = all[i].SourceTypeAll;
					c.CalcSourceType();
					for (int i = 0; i < all.Length && !changed; i++) changed = before[i] != all[i].SourceTypeAll;
				}
				if (!changed) break;
			}
		}

		#region Component lists

		[NonSerialized]
		private VComponentList scenePorts = new VComponentList(false);
		[NonSerialized]
		private VComponentList uriLoaders = new VComponentList(false);
		[NonSerialized]
		private VComponentList hookedComponents;

		/// <summary>The scene ports of the module, in the order of their ordinals.</summary>
		public VComponentList ScenePorts { get { return scenePorts; } }

		/// <summary>The components that load files (IUriLoader).</summary>
		public VComponentList UriLoaders { get { return uriLoaders; } }

		/// <summary>The files the scene's components load, for publishing or packing.</summary>
		public UriCollection GetUriCollection(UriManager uriManager, object context)
		{
			return new UriCollection(uriManager, UriLoaders, context);
		}

		/// <summary>What a scene is made of: its components by toolbox item, and how many of each kind.</summary>
		public class SceneInfo
		{
			/// <summary>Item name to the ArrayList of the components of that item.</summary>
			public System.Collections.Hashtable ToolboxItemsCounter = new System.Collections.Hashtable();
			/// <summary>Item name to its toolbox category.</summary>
			public System.Collections.Hashtable ToolboxItemsCategory = new System.Collections.Hashtable();
			/// <summary>Nodes of the scene tree (linkables), content nodes (the others), and both.</summary>
			public int HierarchyNodes, ContentNodes, AllNodes;
			/// <summary>Nodes of the professional edition; the kernel's nodes carry no edition, so none are counted.</summary>
			public int ProfessionalNodes;
		}

		/// <summary>Counts the components of this module by toolbox item; those without meta data or hidden in statistics are left out.</summary>
		public SceneInfo GetSceneInfo()
		{
			var info = new SceneInfo();
			foreach (VComponent c in Components)
			{
				Zalrafen.Kernel.MetaData.MetaDataItem mdi;
				if (!Zalrafen.Kernel.MetaData.MetaDataManager.TryGetMetaData(c, out mdi) || mdi.HideInStats) continue;
				string name = mdi.Toolbox?.Name ?? mdi.DisplayName ?? c.GetType().Name;
				var list = (System.Collections.ArrayList)info.ToolboxItemsCounter[name];
				if (list == null)
				{
					info.ToolboxItemsCounter[name] = list = new System.Collections.ArrayList();
					info.ToolboxItemsCategory[name] = mdi.Category ?? "";
				}
				list.Add(c);
				info.AllNodes++;
				if (c is VLinkable) info.HierarchyNodes++;
				else info.ContentNodes++;
			}
			return info;
		}

		/// <summary>Keeps ScenePorts and UriLoaders in step with the components of the site.</summary>
		private void HookComponents()
		{
			if (hookedComponents == Components) return;
			if (hookedComponents != null)
			{
				hookedComponents.ItemAdded -= Components_ItemAdded;
				hookedComponents.ItemRemoved -= Components_ItemRemoved;
			}
			hookedComponents = Components;
			if (hookedComponents == null) return;
			hookedComponents.ItemAdded += Components_ItemAdded;
			hookedComponents.ItemRemoved += Components_ItemRemoved;
			foreach (VComponent c in hookedComponents.ToArray())
				Components_ItemAdded(hookedComponents, c);
		}

		private void Components_ItemAdded(VComponentList list, VComponent item)
		{
			if (item is IScenePort && !scenePorts.Contains(item)) scenePorts.Add(item);
			if (item is IUriLoader && !uriLoaders.Contains(item)) uriLoaders.Add(item);
			if (item is IClusterAction) ClusterActionManager.InitTransactionBundle(this, item.ID, ClusterPortAddress);
		}

		private void Components_ItemRemoved(VComponentList list, VComponent item)
		{
			scenePorts.Remove(item);
			uriLoaders.Remove(item);
			if (item is IClusterAction) ClusterActionManager.RemoveTransactionBundle(this, item.ID, ClusterPortAddress);
		}

		#region Cluster

		/// <summary>
		/// Where the module's cluster nodes are addressed on every machine of the cluster: the pipe
		/// the module plays in, so that the same scene on the same pipe of each machine answers.
		/// </summary>
		private string ClusterPortAddress { get { return PipeIndexPositive.ToString(); } }

		/// <summary>Starts a cluster-wide event of <paramref name="node"/>; it completes once every machine took part.</summary>
		public void InvokeClusterEvent(IVComponent node, int? eventArg)
		{
			ClusterActionManager.InitTransactionBundle(this, node.ID, ClusterPortAddress);
			ClusterActionManager.SendSyncedClusterEvent(node.ID, ClusterPortAddress, eventArg);
		}

		/// <summary>Fires the event at <paramref name="eventIndex"/> of <paramref name="node"/> on every machine, <paramref name="delay"/> frames on (sent by the master).</summary>
		public void InvokeClusterEvent(IVComponent node, int delay, int? eventArg, int eventIndex)
		{
			ClusterActionManager.SendClusterEvent(node.ID, ClusterPortAddress, delay, eventArg, eventIndex);
		}

		/// <summary>Sets the values of <paramref name="node"/> on every machine, <paramref name="delay"/> frames on (sent by the master).</summary>
		public void SendClusterValue(IVComponent node, int delay, object[] args)
		{
			ClusterActionManager.SendClusterValues(node.ID, ClusterPortAddress, delay, args);
		}

		/// <summary>How many frames a cluster event of <paramref name="node"/> may take, and after how many frames it is carried out.</summary>
		public void UpdateClusterEventParams(IVComponent node, int timeoutFrames, int delay)
		{
			ClusterActionManager.InitTransactionBundle(this, node.ID, ClusterPortAddress);
			ClusterActionManager.UpdateTransactionParams(node.ID, ClusterPortAddress, (ulong)timeoutFrames, delay);
		}

		private IClusterAction FindClusterNode(Guid nodeID)
		{
			foreach (VComponent c in Components.ToArray())
				if (c.ID == nodeID && !c.IsDisposed && c is IClusterAction a) return a;
			return null;
		}

		/// <summary>The cluster event of the node came to <paramref name="status"/> (<paramref name="lateness"/> frames after it was due).</summary>
		internal void UpdateClusterEventNode(Guid nodeID, TransactionStatus status, int lateness, int? eventArg)
		{
			FindClusterNode(nodeID)?.Notify(status, eventArg);
		}

		/// <summary>The master fired the event at <paramref name="eventIndex"/> of the node.</summary>
		internal void UpdateClusterValueNode(Guid nodeID, int eventIndex, int lateness, int? eventArg)
		{
			FindClusterNode(nodeID)?.InvokeEvent(eventIndex, eventArg);
		}

		/// <summary>The master sent values for the node, from <paramref name="startIndex"/> of <paramref name="args"/> on.</summary>
		internal void UpdateClusterValueNode(Guid nodeID, int startIndex, int lateness, object[] args)
		{
			FindClusterNode(nodeID)?.SetValues(startIndex, args);
		}

		#endregion

		/// <summary>Raised when the externalized (published) members of the module changed.</summary>
		public event EventHandler ExternalsModified;

		public void OnExternalsModified()
		{
			ExternalsModified?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Whether the module runs in the designer.</summary>
		public bool DesignMode { get { return VRenderer.DesignMode; } }

		/// <summary>Whether a component of the module depends on bounding boxes.</summary>
		public bool BBDependantExists
		{
			get
			{
				foreach (VComponent c in Components)
					if (c is IBoundingBoxDependant && !c.IsDisposed) return true;
				return false;
			}
		}

		/// <summary>The bounding box validations the components of the module need.</summary>
		public AbsBBValidationType BBDependantType
		{
			get
			{
				AbsBBValidationType t = AbsBBValidationType.None;
				foreach (VComponent c in Components)
				{
					var d = c as IBoundingBoxDependant;
					if (d != null && !c.IsDisposed) t |= d.GetBBValidationType();
				}
				return t;
			}
		}

		/// <summary>The context under which IUriLoader.GetURIs is asked for the files to optimize.</summary>
		public static readonly object OptimizationContext = new object();

		/// <summary>The file of <paramref name="uri"/> to optimize, bound or not; null without one.</summary>
		public static Uri[] OptimizeUriLoader(VUri uri)
		{
			if (uri == null || uri.Value == null) return null;
			return new Uri[] { uri.Value };
		}

		#endregion

		#region Abs trees

		[NonSerialized]
		private AbsTreeManager absTreeManager;
		[NonSerialized]
		private AbsTree absTree;
		[NonSerialized]
		private AbsRootNode absRootNode;
		[NonSerialized]
		private uint generation;
		[NonSerialized]
		internal bool moduleValidated;

		/// <summary>The pool of abs trees of this module, one for each place that shows it.</summary>
		public AbsTreeManager AbsTreeManager
		{
			get
			{
				if (absTreeManager == null && !IsDisposed && !IsDisposing)
					absTreeManager = new AbsTreeManager(this);
				return absTreeManager;
			}
		}

		/// <summary>The root of the module's own tree (a layout scene renders it itself); null without one.</summary>
		public AbsRootNode AbsRootNode { get { return absRootNode; } }

		/// <summary>The module's own tree; null without one.</summary>
		public AbsTree AbsTree { get { return absTree; } }

		/// <summary>The 3D layer a scene port extends its parent's hierarchy into, while connected so.</summary>
		public Layer3D TreeExtensionPoint { get; set; }

		/// <summary>Set while validating when the structure the trees were scanned from changed.</summary>
		public bool RebuildAbsTreeDueValidation { get; set; }

		/// <summary>Counts the changes of the module's structure.</summary>
		public uint Generation { get { return generation; } }

		/// <summary>Builds the module's own tree, whose root sets up the render pipe (layout scenes).</summary>
		public void CreateLayoutSceneAbsTree()
		{
			if (absRootNode == null) absRootNode = new AbsRootNode();
			if (absTree == null) absTree = new AbsTree(this, absRootNode);
			else absTree.RecreateAbsTree(this, absRootNode, absTree.BBValidationType);
			if (isActivated) absTree.ActivateRenderSetup(PipeIndex);
		}

		/// <summary>
		/// Takes a free tree of the pool as the module's own tree; with <paramref name="validate"/>
		/// it is validated at once.
		/// </summary>
		public void TransfereAbsTreeFromManager(bool validate)
		{
			AbsTreeManager m = AbsTreeManager;
			if (m == null) return;
			if (absTree != null && isActivated) absTree.DeactivateRenderSetup();
			absTree = m.GetTreeForTransfere(DesignMode ? AbsBBValidationType.All : AbsBBValidationType.Runtime);
			absRootNode = absTree.RootNode as AbsRootNode;
			if (validate && renderer != null) absTree.ValidateAbs(renderer, renderer.Device);
		}

		/// <summary>The number of items a validation of the module goes through.</summary>
		public int GetNumberOfValidationItems()
		{
			return Components.Count;
		}

		/// <summary>The structure changed: the trees are scanned again.</summary>
		public override void InvalidateModel()
		{
			base.InvalidateModel();
			if (IsDisposing || IsDisposed) return;
			RebuildAbsTrees();
		}

		private void RebuildAbsTrees()
		{
			generation++;
			if (absTreeManager != null) absTreeManager.NotifyModuleChanged();
			if (absTree != null && absRootNode != null) absTree.RecreateAbsTree(this, absRootNode, absTree.BBValidationType);
		}

		#endregion

		#region Performance log

		private class PerfEntry
		{
			public long Ticks;
			public long RenderTicks;
			public int Count;
		}

		[NonSerialized]
		private Dictionary<object, PerfEntry> perfLog;
		[NonSerialized]
		private Stopwatch perfWatch;
		[NonSerialized]
		private int perfFramesToLog, perfFramesLogged;
		[NonSerialized]
		private bool perfLogEnabled;

		/// <summary>Prepares the log for <paramref name="framesToLog"/> frames (used in auto mode).</summary>
		public void PerfLogInitialize(int framesToLog)
		{
			perfFramesToLog = framesToLog;
			perfFramesLogged = 0;
			perfLog = new Dictionary<object, PerfEntry>();
			perfWatch = new Stopwatch();
		}

		public void PerfLogEnable()
		{
			if (perfLog == null) PerfLogInitialize(60);
			perfLogEnabled = true;
		}

		public void PerfLogDisable()
		{
			perfLogEnabled = false;
		}

		public void PerfLogReset()
		{
			if (perfLog != null) perfLog.Clear();
			perfFramesLogged = 0;
		}

		/// <summary>In auto mode the log runs for the initialized number of frames, then stops.</summary>
		public bool PerfLogAutoMode { get; set; }

		/// <summary>The time logged for <paramref name="o"/> in milliseconds (validation and render).</summary>
		public double PerfLogGetMilliseconds(object o)
		{
			PerfEntry e;
			if (perfLog == null || o == null || !perfLog.TryGetValue(o, out e)) return 0;
			return (e.Ticks + e.RenderTicks) * 1000.0 / Stopwatch.Frequency;
		}

		public void PerfMeasureStart(VRenderer renderer)
		{
			if (!perfLogEnabled && !PerfLogAutoMode) return;
			if (perfWatch == null) PerfLogInitialize(60);
			perfWatch.Restart();
		}

		/// <summary>Charges the time since PerfMeasureStart to <paramref name="o"/>, as rendering or validation.</summary>
		public void PerfMeasureStopH(object o, bool render)
		{
			if (perfWatch == null || !perfWatch.IsRunning) return;
			perfWatch.Stop();
			if (o == null) return;
			PerfEntry e;
			if (!perfLog.TryGetValue(o, out e)) perfLog[o] = e = new PerfEntry();
			if (render) e.RenderTicks += perfWatch.ElapsedTicks; else e.Ticks += perfWatch.ElapsedTicks;
			e.Count++;
		}

		private void PerfLogFrameDone()
		{
			if (!PerfLogAutoMode || perfFramesToLog <= 0) return;
			if (++perfFramesLogged >= perfFramesToLog)
			{
				PerfLogAutoMode = false;
				perfLogEnabled = false;
			}
		}

		#endregion

		#region Input

		/// <summary>Hands the input event to the components of the module until one takes it.</summary>
		public virtual bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
		{
			foreach (VComponent c in Components.ToArray())
			{
				var r = c as IInputEventReceiver;
				if (r != null && !c.IsDisposed && r.OnInputEvent(renderer, device, atom)) return true;
			}
			return false;
		}

		#endregion

		#region Phases

		/// <summary>Starts a frame.</summary>
		/// <remarks>The module's nested render items (its scene ports) take the phase on to the scenes they show.</remarks>
		public virtual void Phase_Reset(VRenderer renderer, VDevice device)
		{
			this.renderer = renderer;
			foreach (VComponent c in Components.ToArray())
				if (c is IRenderItem && !c.IsDisposed)
					((IRenderItem)c).Phase_Reset(renderer, device);
		}

		/// <summary>
		/// Invalidates the per-frame group (Z) of every value generator, then runs the queued
		/// events and methods; the nested render items (scene ports) generate their scenes' values.
		/// </summary>
		public virtual void Phase_GenerateValues(VRenderer renderer, VDevice device)
		{
			foreach (VComponent c in Components.ToArray())
				if (c is IValueGenerator && !c.IsDisposed)
					c.Invalidate(BGroup.Z);
			ProcessQueue();
			foreach (VComponent c in Components.ToArray())
				if (c is IRenderItem && !c.IsDisposed)
					((IRenderItem)c).Phase_GenerateValues(renderer, device);
		}

		public void Phase_Validate(VRenderer renderer, VDevice device)
		{
			Phase_Validate(renderer, device, null);
		}

		/// <summary>
		/// Validates every invalid component until none is left (a validation may invalidate the
		/// inputs bound to its outputs). The expressions that the validation queued are compiled
		/// then; their nodes take the compiled methods in the next pass.
		/// </summary>
		internal virtual void Phase_Validate(VRenderer renderer, VDevice device, ProgressItem progress)
		{
			for (int pass = 0; pass < 64; pass++)
			{
				bool any = false;
				foreach (VComponent c in Components.ToArray())
				{
					// The progress goes through the items once (GetNumberOfValidationItems).
					if (pass == 0 && progress != null) progress.Increase();
					if (c.IsDisposed || c.IsValid) continue;
					any = true;
					c.Validate(renderer, device);
				}
				if (!any && !Zalrafen.Basics.ExpressionBase.RG.Compile(renderer, this)) break;
			}
			moduleValidated = true;
			if (RebuildAbsTreeDueValidation)
			{
				RebuildAbsTreeDueValidation = false;
				RebuildAbsTrees();
			}
			if (absTree != null) absTree.ValidateAbs(renderer, device);
		}

		/// <summary>Renders the module's own tree, if it has one.</summary>
		public virtual void Phase_Render(VRenderer renderer, VDevice device, VRenderContext context)
		{
			if (absRootNode != null) absRootNode.Render(renderer, device, context);
			PerfLogFrameDone();
		}

		#endregion

		#region IRenderItem

		public bool IsActivated { get { return isActivated; } }

		public virtual void RendererAttached(VRenderer renderer) { this.renderer = renderer; }
		public virtual void RendererDetached(VRenderer renderer) { if (this.renderer == renderer) this.renderer = null; }
		public virtual void Activated(VRenderer renderer) { Activated(renderer, 0); }
		/// <summary>
		/// The module starts playing: its global components (layers, animations, scene events) start with it.
		/// A module that plays already goes on as it is (a port showing its scene again).
		/// </summary>
		public virtual void Activated(VRenderer renderer, int delay)
		{
			if (isActivated) return;
			isActivated = true;
			if (absTree != null) absTree.ActivateRenderSetup(PipeIndex);
			foreach (VComponent c in Components.ToArray())
				if (c is CModel.IGlobalComponent g && !c.IsDisposed) g.Activate(renderer, delay);
		}
		public virtual void Deactivated(VRenderer renderer)
		{
			isActivated = false;
			if (absTree != null && absRootNode != null) absTree.DeactivateRenderSetup();
			foreach (VComponent c in Components.ToArray())
				if (c is CModel.IGlobalComponent g && !c.IsDisposed) g.Deactivate();
		}
		public virtual void DeviceCreated(VRenderer renderer, VDevice device) { }
		public virtual void DeviceDestroying(VRenderer renderer, VDevice device) { }
		public virtual void DeviceLost(VRenderer renderer, VDevice device) { }
		public virtual void DeviceReset(VRenderer renderer, VDevice device) { Invalidate(); }
		public virtual void SetSelectedComponents(IVComponent[] components) { }
		public virtual VLink[] DirectSelectedLinks { set { } }
		public virtual void PipeIndexChanged(int? newPipeIndex)
		{
			var clusterNodes = Components.ToArray().Where(c => c is IClusterAction).ToArray();
			foreach (VComponent c in clusterNodes) ClusterActionManager.RemoveTransactionBundle(this, c.ID, ClusterPortAddress);
			PipeIndex = newPipeIndex;
			foreach (VComponent c in clusterNodes) ClusterActionManager.InitTransactionBundle(this, c.ID, ClusterPortAddress);
			if (isActivated && absTree != null && absRootNode != null)
			{
				absTree.DeactivateRenderSetup();
				absTree.ActivateRenderSetup(newPipeIndex);
			}
		}
		public virtual void Connected() { }
		public virtual void Disconnected() { }

		/// <summary>Invalidates every component of the module.</summary>
		public void Invalidate()
		{
			foreach (VComponent c in Components.ToArray())
				c.Invalidate(BGroup.All);
		}

		#endregion

		#region Serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2);
			serializer.Write(mainContainer);
			serializer.Write(scenePorts);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			int version = Convert.ToInt32(deserializer.ReadVersion(2));
			mainContainer = (VModuleMainContainer)deserializer.ReadObject();
			queue = new List<QueuedCall>();
			scenePorts = version >= 2 ? (VComponentList)deserializer.ReadObject() : new VComponentList(false);
			uriLoaders = new VComponentList(false);
			hookedComponents = null;
		}

		/// <summary>The component lists are complete now: ScenePorts and UriLoaders follow them again.</summary>
		protected override void OnFinalDeserialization(object sender, StreamingContext context)
		{
			base.OnFinalDeserialization(sender, context);
			HookComponents();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (absTree != null && isActivated && absRootNode != null) absTree.DeactivateRenderSetup();
				if (absTreeManager != null) absTreeManager.Dispose();
				absTreeManager = null;
				absTree = null;
				absRootNode = null;
			}
			base.Dispose(disposing);
		}

		#endregion
	}
}
