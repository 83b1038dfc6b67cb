using System;
using System.Runtime.Remoting;
using System.Collections;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;


namespace Zalrafen.Kernel.Remoting
{
	#region ZalrafenSceneHelper
	/// <summary>
	/// Small helper code handling scene handling in a remote enviroment.
	/// 
	/// Get a sceneHelper object from the <see cref="SolbeDoremoteHelper" /> object and use it
	/// to read or set properties from the related scene.
	/// </summary>
	public class ZalrafenSceneHelper : MarshalByRefObject, IZalrafenEventHandler
	{
		private IZalrafenScene scene;
		
		/// <summary>
		/// This is the stack of open batches. New commands go to the top one.
		/// </summary>
		private Stack batches;
		/// <summary>
		/// This is used when no batch is open. It is never on the stack, so every command added to
		/// it is sent at once.
		/// </summary>
		private Batch immediate;

		/// <summary>
		/// The Hashtable is used as a set of subscribed event names. Its values are always null.
		/// </summary>
		private Hashtable subscriptions;

		/// <summary>
		/// The remote scene interface this helper object works on.
		/// </summary>
		public IZalrafenScene Scene
		{
			get { return this.scene; }
		}

		/// <summary>
		/// Creates a new helper object from an remote scene.
		/// </summary>
		/// <param name="scene">The remote scene reference.</param>
		public ZalrafenSceneHelper(IZalrafenScene scene)
		{
			if (scene == null)
				throw new ArgumentNullException("scene");

			this.scene = scene;

			this.batches = new Stack();
			this.immediate = new Batch(this);
			this.subscriptions = new Hashtable();
		}

		/// <summary>
		/// This releases remote subscriptions. Exceptions are swallowed because the server may be
		/// gone, and a throwing finalizer would end the process.
		/// </summary>
		~ZalrafenSceneHelper()
		{
			try
			{
				this.UnsubscribeAllEvents();
			}
			catch { }
		}


		// batch stuff

		private Batch GetBatch()
		{
			// With no batch open, commands go to the immediate batch and are sent right away.
			return (batches.Count > 0) ? (Batch)batches.Peek() : immediate;
		}

		/// <summary>
		/// The server holds this object as the event handler. A null lease keeps the remoting
		/// reference from expiring while callbacks are expected.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// Never expire lifetime of this object and thus remote object
			return null;
		}

		/// <summary>
		/// Begins a batch <see cref="ZalrafenSceneHelper" /> commands.
		/// 
		/// By doing so all following changes will be buffered into a batch and executed
		/// all at once on <see cref="EndBatch()" />. This will improve performance and avoid
		/// temporarily error states, like different array sizes.
		/// </summary>
		public void BeginBatch()
		{
			lock (this)
				batches.Push(new Batch(this));
		}

		/// <summary>
		/// Finishes a batch <see cref="ZalrafenSceneHelper" /> commands.
		/// 
		/// Executes all previously issued commands by using one remote call and committing all changes at once.
		/// </summary>
		public void EndBatch()
		{
			// The lock is re-entered in the overload. Monitor locks are reentrant, so this does
			// not deadlock.
			lock (this)
				EndBatch(false);
		}

		/// <summary>
		/// Finishes a batch <see cref="ZalrafenSceneHelper" /> commands.
		/// 
		/// Executes all previously issued commands by using one remote call and committing all changes at once.
		/// </summary>
		/// <param name="cancel">If set ignores all previous calls, restoring initial state.</param>
		public void EndBatch(bool cancel)
		{
			lock (this)
			{
				// Ending with no open batch is a no-op.
				if (batches.Count > 0)
				{
					Batch b = (Batch)batches.Pop();
					// On cancel the popped batch and all of its sub-batches are discarded unsent.
					if ( ! cancel)
					{
						// A nested batch is attached to its parent, so everything is sent in one
						// call when the outermost batch ends. For example, Begin, Set a, Begin,
						// Set b, End, Set c, End sends a, c, b: a parent's own entries come before
						// its sub-batches.
						if (batches.Count > 0)
							((Batch)batches.Peek()).AddSubBatch(b);
						else
							b.Purge();
					}
				}
			}
		}

		public void FlushCurrentBatch()
		{
			lock (this)
			{
				if (batches.Count > 0)
				{
					Batch b = (Batch)batches.Peek();
					// The forced purge sends the top batch together with its sub-batches and
					// empties it. The batch stays open and collects the commands that follow.
					b.Purge(true);
				}
			}
		}

		public void FlushAllBatches()
		{
			lock (this)
			{
				// Stack.ToArray lists the top first. Walking it backwards sends the outermost
				// batch first and the innermost last.
				object[] batchArray = this.batches.ToArray();
				for (int i = batchArray.Length -1; i >=0; --i)
				{
					Batch batch = (Batch)batchArray[i];
					batch.Purge(true);
				}
			}
		}


		/// <summary>
		/// Cancels all previously issued batch commands and returns to the default state.
		/// </summary>
		public void CancelAll()
		{
			lock(this)
				while (batches.Count > 0)
					EndBatch(true);
		}


		/// <summary>
		/// Validates all reading and writing connections with the scene. 
		/// </summary>
		public void Validate()
		{
			this.scene.Validate();
		}

		// scene access

		public VExternalInfo[] GetExternals()
		{
			return this.scene.GetExternals();
		}

		public object GetProperty(String name)
		{
			// Reads bypass the batches and go straight to the remote scene.
			return this.scene.GetProperty(name);
		}

		public object[] GetProperties(String[] names)
		{
			return this.scene.GetProperties(names);
		}

		/// <summary>
		/// Unloads the scene.
		/// </summary>
		public void UnloadScene()
		{
			this.scene.UnloadScene();
		}

		#region Event Registration

		/// <summary>
		/// Subscribes to the scene's event on the client part.
		/// </summary>
		/// <param name="name">The event's name.</param>
		/// <remarks>
		/// One can subscribe more than one event per scene instance.
		/// 
		/// Subscribing to an event which was already subscribed does not add
		/// the event twice, it will just be ignored.
		/// 
		/// Event names are their part name with a leading '@'. Leading and 
		/// trailing whitespaces are ignored.
		/// </remarks>
		public void SubscribeEvent(string name)
		{
			// Null names and names already subscribed are ignored. Keys are compared exactly as
			// given.
			lock (this)
				if (name != null && ! this.subscriptions.ContainsKey(name))
				{
					// The callback channel must be listening before the server gets this handler,
					// or it cannot call back. The name is recorded only after the remote subscribe
					// succeeds, so a failure can be retried.
					Zalrafen.Kernel.Remoting.SolbeDoremoteHelper.InitTcpServer();
					this.scene.SubscribeEvent(name, this);
					this.subscriptions.Add(name, null);
				}
		}
		/// <summary>
		/// Unsubscribes from the scene's event on the client part.
		/// </summary>
		/// <param name="name">The event's name.</param>
		/// <remarks>
		/// Unsubscribing from an event which was not subscribe to will just be ignored.
		/// </remarks>
		public void UnsubscribeEvent(string name)
		{
			lock (this)
				if (name != null && this.subscriptions.ContainsKey(name))
				{
					// The remote side is unsubscribed first. If that throws, the name stays
					// recorded and can be retried.
					this.scene.UnsubscribeEvent(name, this);
					this.subscriptions.Remove(name);
				}
		}

		public void UnsubscribeAllEvents()
		{
			lock (this)
			{
				int c = this.subscriptions.Count;
				if (c > 0)
				{
					// The keys are copied first because UnsubscribeEvent removes from the
					// Hashtable, and changing it while enumerating would throw.
					string[] keys = new string[c];
					this.subscriptions.Keys.CopyTo(keys, 0);
					for (int i = 0; i < c; ++i)
						UnsubscribeEvent(keys[i]);
				}
			}
		}

		public event ZalrafenEventHandler Callback;
		/// <summary>
		/// The server calls this through the marshalled handler reference, and it raises Callback.
		/// </summary>
		void IZalrafenEventHandler.Callback(string senderName)
		{
			this.OnCallback(senderName);
		}
		protected virtual void OnCallback(string senderName)
		{
			if (this.Callback != null)
				this.Callback(this, senderName);
		}

		#endregion

		/// <summary>
		/// Sets a Scene property to the given value.
		/// 
		/// Use one of the methods of this instance to fetch the available
		/// properties.
		/// </summary>
		/// <param name="name">The name of the property to set.</param>
		/// <param name="value">The value the property should be set to.</param>
		public void SetProperty(String name, object value)
		{
			// With no batch open this is sent immediately as a single remote call.
			lock (this)
				this.GetBatch().SetProperty(name, value);
		}
		
		/// <summary>
		/// Sets a list of Scene properties in one transaction.
		/// 
		/// Use one of the methods of this instance to fetch the available
		/// properties.
		/// </summary>
		/// <param name="names">List of property names this method sets.</param>
		/// <param name="values">The list of values the properties should be set.</param>
		/// <remarks>
		/// Missing values are set to null.
		/// </remarks>
		public void SetProperties(String[] names, object[] values)
		{
			lock (this)
				this.GetBatch().SetProperties(names, values);
		}


		/// <summary>
		/// Activates the Scene.
		/// </summary>
		public void Activate()
		{
			lock (this)
				this.GetBatch().Activate();
		}
		
		/// <summary>
		/// Invokes the given Scene method.
		/// 
		/// Use one of the methods of this instance to fetch the available
		/// Methods.
		/// </summary>
		/// <param name="name">The Method Name called on the Scene.</param>
		public void InvokeMethod(String name)
		{
			lock (this)
				this.GetBatch().InvokeMethod(name);
		}

		/// <summary>
		/// Invokes the given Scene methods.
		/// 
		/// Use one of the methods of this instance to fetch the available
		/// Methods.
		/// </summary>
		/// <param name="names">The list of Method Names called on the Scene.</param>
		public void InvokeMethods(String[] names)
		{
			lock (this)
				this.GetBatch().InvokeMethods(names);
		}


		/// <summary>
		/// Private object to be manipulated "at the same time", merged and passed over
		/// to IZalrafenScene's SetPropertiesAndInvokeMethods()
		/// 
		/// Is pushed onto the Batches stack in BeginBatch() and popped on EndBatch()
		/// </summary>
		private class Batch
		{
			private ZalrafenSceneHelper helper;

			private bool activateScene = false;

			private ArrayList sub = new ArrayList();
			/// <summary>
			/// Names and values are parallel lists: the value for names[i] is always values[i].
			/// </summary>
			private ArrayList names = new ArrayList();
			private ArrayList values = new ArrayList();
			private ArrayList methods = new ArrayList();

			public Batch(ZalrafenSceneHelper helper)
			{
				this.helper = helper;
			}

			public void AddSubBatch(Batch batch)
			{
				this.sub.Add(batch);
			}

			public bool Purge()
			{
				return Purge(false);
			}

			public bool Purge(bool force)
			{
				// An open batch on the stack only accumulates commands. It sends only when forced,
				// or when it is the immediate batch or has been popped.
				if (force || ! helper.batches.Contains(this))
				{
					// Need to remerge sub batches every time, because batches may be added/removed after one batch has purged
					MergeSubBatches(this, this);
					// Names, values, methods and the activate flag all go in one remote call, even
					// when some lists are empty.
					helper.scene.SetPropertiesAndInvokeMethods(
						(String[])this.names.ToArray(typeof(String)), 
						this.values.ToArray(), 
						(String[])this.methods.ToArray(typeof(String)), 
						this.activateScene);
					// The lists are cleared only after the call succeeds. If the call throws, the
					// entries stay queued and are sent again on the next purge.
					this.names.Clear();
					this.values.Clear();
					this.methods.Clear();
					this.sub.Clear();
					this.activateScene = false;
					return true;
				}
				return false;
			}

			private void MergeSubBatches(Batch src, Batch dst)
			{
				// The root batch is its own target, so its own entries are skipped here to avoid
				// adding them twice.
				if (src != dst)
				{
					dst.names.AddRange(src.names);
					dst.values.AddRange(src.values);
					dst.methods.AddRange(src.methods);
					// Activation is sticky. If any merged sub-batch activated, the whole merged
					// call activates.
					if (src.activateScene)
						dst.activateScene = true;
				}

				// Sub-batches are flattened depth-first into the same target, with each batch's
				// own entries before its children.
				foreach (Batch x in src.sub)
					x.MergeSubBatches(x, dst);
			}


			public void Activate()
			{
				this.activateScene = true;
				// Inside an open batch this only sets the flag, and activation is sent when the
				// batch is sent.
				Purge();
			}

			private bool SetPropertyInternal(String name, object value)
			{
				// Null names are skipped silently and do not trigger a send.
				if (name != null)
				{
					this.names.Add(name);
					this.values.Add(value);
					return true;
				}
				return false;
			}

			public void SetProperty(String name, object value)
			{
				if (SetPropertyInternal(name, value))
					Purge();
			}

			public void SetProperties(String[] names, object[] values)
			{
				// A null names array sets nothing. For example, names {a, b, c} with values {1}
				// queue a=1, b=null, c=null.
				int c = names == null ? 0 : names.Length;
				bool needPurge = false;
				for (int i = 0; i < c; ++i)
					needPurge |= SetPropertyInternal(names[i], null != values 
						&& i < values.Length ? values[i] : null);

				// One purge covers the whole list, so in immediate mode all properties go in a
				// single call.
				if (needPurge)
					Purge();
			}

			private bool InvokeMethodInternal(String name)
			{
				if (name != null)
				{
					this.methods.Add(name);
					return true;
				}
				return false;
			}

			public void InvokeMethod(String name)
			{
				if (InvokeMethodInternal(name))
					Purge();
			}

			public void InvokeMethods(String[] names)
			{
				int c = names == null ? 0 : names.Length;
				bool needPurge = false;
				for (int i = 0; i < c; ++i)
					needPurge |= InvokeMethodInternal(names[i]);

				if (needPurge)
					Purge();
			}
		}

	}
	#endregion

	#region ZalrafenSceneHandle


	/// <summary>
	/// Class handling an asynchronous Scene load and its returns.
	/// </summary>
	public class ZalrafenSceneHandle
	{
		private IZalrafenSceneHandle sceneHandle;
		/// <summary>
		/// This is in thousandths: 500 means 50%, which ProgressF reports as 0.5.
		/// </summary>
		private int _progress;
		private ZalrafenSceneHelper scene;
		private Exception asyncException;

		/// <summary>
		/// The current Progress, based on 1000=100%. DEPRECATED, use ProgressF.
		/// </summary>
		public int Progress
		{
			get 
			{
				// Check if access works
				var test = this.Scene;
				return _progress;
			}
		}

		/// <summary>
		/// The current Progress, between 0.0 and 1.0
		/// </summary>
		public float ProgressF
		{
			get { return Progress / 1000.0f; }
		}

		/// <summary>
		/// The fully loaded scene object, if the loading is already complete, in all other cases
		/// will return NULL.
		/// </summary>
		public ZalrafenSceneHelper Scene
		{
			get 
			{
				if (this.scene != null)
					return this.scene;

				// A load failure is remembered and rethrown on every later access. There is no
				// retry.
				if (this.asyncException != null)
					throw this.asyncException;

				// With a null handle, Scene is always null and Progress stays 0.
				if (this.sceneHandle == null)
					return null;

				try
				{
					IZalrafenScene scene = this.sceneHandle.GetScene(out this._progress);
					// Until the scene is returned, this stays null and the server is polled again
					// on the next access.
					if (scene != null)
						this.scene = new ZalrafenSceneHelper(scene);
					return this.scene;
				}
				catch (Exception e)
				{
					this.asyncException = e;
					throw this.asyncException;
				}
			}
		}

		/// <summary>
		/// Creates a new ZalrafenSceneHandle from an IZalrafenSceneHandle.
		/// </summary>
		/// <param name="sceneHandle">The IZalrafenSceneHandle containing the remote reference. Can be null.</param>
		public ZalrafenSceneHandle(IZalrafenSceneHandle sceneHandle)
		{
			this.sceneHandle = sceneHandle;
			this.scene = null;
			this.asyncException = null;
			this._progress = 0;
		}
	}

	#endregion
}
