using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// A scene module: the site of a scene's components, with its main container (the tree's
	/// top), the queue of fired events and called methods, and the phases a frame runs through
	/// (reset, generate values, validate, render).
	/// </summary>
	public class VModule : VSite, IRenderItem
	{
		private VModuleMainContainer mainContainer;
		private ValidationHelper validationHelper;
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
			mainContainer = new VModuleMainContainer(this, "Main");
		}

		/// <summary>The top container of the module; the tree starts at its root.</summary>
		public VModuleMainContainer MainContainer { get { return mainContainer; } }

		/// <summary>The module that references this one, if any.</summary>
		public VModule ParentModule { get; set; }
		/// <summary>The node that references this module, if any.</summary>
		public IVComponent ParentComponent { get; set; }

		public VRenderer Renderer { get { return renderer; } }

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

		/// <summary>Whether <paramref name="o"/> counts as a node of a scene (containers and roots don't).</summary>
		public static bool IsCountedNode(object o)
		{
			return o is VComponent && !(o is IDoNotCount);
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

		#region Phases

		/// <summary>Starts a frame.</summary>
		public virtual void Phase_Reset(VRenderer renderer, VDevice device)
		{
			this.renderer = renderer;
		}

		/// <summary>
		/// Invalidates the per-frame group (Z) of every value generator, then runs the queued
		/// events and methods.
		/// </summary>
		public virtual void Phase_GenerateValues(VRenderer renderer, VDevice device)
		{
			foreach (VComponent c in Components.ToArray())
				if (c is IValueGenerator && !c.IsDisposed)
					c.Invalidate(BGroup.Z);
			ProcessQueue();
		}

		public void Phase_Validate(VRenderer renderer, VDevice device)
		{
			Phase_Validate(renderer, device, null);
		}

		/// <summary>
		/// Validates every invalid component until none is left (a validation may invalidate the
		/// inputs bound to its outputs).
		/// </summary>
		internal virtual void Phase_Validate(VRenderer renderer, VDevice device, ProgressItem progress)
		{
			for (int pass = 0; pass < 64; pass++)
			{
				bool any = false;
				foreach (VComponent c in Components.ToArray())
				{
					if (c.IsDisposed || c.IsValid) continue;
					any = true;
					c.Validate(renderer, device);
				}
				if (!any) break;
			}
		}

		public virtual void Phase_Render(VRenderer renderer, VDevice device, VRenderContext context)
		{
		}

		#endregion

		#region IRenderItem

		public bool IsActivated { get { return isActivated; } }

		public virtual void RendererAttached(VRenderer renderer) { this.renderer = renderer; }
		public virtual void RendererDetached(VRenderer renderer) { if (this.renderer == renderer) this.renderer = null; }
		public virtual void Activated(VRenderer renderer) { Activated(renderer, 0); }
		public virtual void Activated(VRenderer renderer, int delay) { isActivated = true; }
		public virtual void Deactivated(VRenderer renderer) { isActivated = false; }
		public virtual void DeviceCreated(VRenderer renderer, VDevice device) { }
		public virtual void DeviceDestroying(VRenderer renderer, VDevice device) { }
		public virtual void DeviceLost(VRenderer renderer, VDevice device) { }
		public virtual void DeviceReset(VRenderer renderer, VDevice device) { Invalidate(); }
		public virtual void SetSelectedComponents(IVComponent[] components) { }
		public virtual VLink[] DirectSelectedLinks { set { } }
		public virtual void PipeIndexChanged(int? newPipeIndex) { PipeIndex = newPipeIndex; }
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
			serializer.WriteVersion(1);
			serializer.Write(mainContainer);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			mainContainer = (VModuleMainContainer)deserializer.ReadObject();
			queue = new List<QueuedCall>();
		}

		#endregion
	}
}
