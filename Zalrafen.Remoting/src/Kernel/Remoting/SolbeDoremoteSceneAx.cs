using System;

using System.Runtime.InteropServices;


namespace Zalrafen.Kernel.Remoting
{
	/// <summary>
	/// This is the COM-visible wrapper around one ZalrafenSceneHelper. Scene events reach COM
	/// clients through the Callback event.
	/// </summary>
	[
	System.Runtime.InteropServices.Guid("6FB958DB-AB19-4d0c-ADA7-F6A9D5428065"),
	System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.AutoDual),
	System.Runtime.InteropServices.ComVisible(true),
	ProgId("Zalrafen.Remoting.Scene")
	]
	public class SolbeDoremoteSceneAx : IDisposable
	{
		private ZalrafenSceneHelper sceneHelper;
		private ZalrafenSceneCallbackAx callback;

		/// <summary>
		/// COM creation needs this public parameterless constructor. An instance made this way has
		/// no sceneHelper, so every scene member throws NullReferenceException.
		/// </summary>
		public SolbeDoremoteSceneAx() { }

		internal SolbeDoremoteSceneAx(IZalrafenScene scene)
		{
			this.sceneHelper = new ZalrafenSceneHelper(scene);
			// This bridges the helper's (sender, name) event to the COM delegate, which only takes
			// the name.
			this.sceneHelper.Callback += new ZalrafenEventHandler(sceneHelper_Callback);
		}

		private void sceneHelper_Callback(object sender, string senderName)
		{
			// The field is null until a COM client adds a handler. Events received before that are
			// dropped.
			if (this.callback != null)
				this.callback(senderName);
		}
		void IDisposable.Dispose()
		{
			if (this.sceneHelper != null)
				this.sceneHelper.Callback -= new ZalrafenEventHandler(sceneHelper_Callback);
		}



		#region Batch

		/// <summary>
		/// Prepares Scene access for batch operations.
		/// </summary>
		/// <remarks>
		/// This method works recursive!
		/// </remarks>
		public void BeginBatch()
		{
			// Every BeginBatch must be matched by an EndBatch, or by CancelAllBatches, before
			// nested commands are sent.
			this.sceneHelper.BeginBatch();
		}

		/// <summary>
		/// Tells Scene interface to execute and apply all changes.
		/// </summary>
		/// <param name="cancel">If true all changes are cancelled.</param> 
		/// <remarks>
		/// This method works recursive.
		/// </remarks>
		public void EndBatch(bool cancel)
		{
			this.sceneHelper.EndBatch(cancel);
		}


		/// <summary>
		/// Executes the pending calls of the current batch if not already
		/// performed deeper down the hierarchy.
		/// </summary>
		/// <remarks>
		/// Calling this method without an active batch -- i.e. outside of Begin/EndBatch -- is 
		/// allowed, but has no effect (since there are no current batches).
		/// 
		/// I.e. calling FlushCurrentBatch() between BeginBatch() and EndBatch() will evaluate 
		/// all following calls up to the FlushCurrentBatch() call immediately and all following
		/// operations (after the FlushCurrentBatch() call) up to the EndBatch() will form a new 
		/// batch.
		/// </remarks>
		public void FlushCurrentBatch()
		{
			// Without an open batch this does nothing. Commands issued outside a batch are already
			// sent immediately.
			this.sceneHelper.FlushCurrentBatch();
		}

		/// <summary>
		/// Executes the pending calls of all active batch levels
		/// if not already performed deeper down the hierarchy.
		/// </summary>
		/// <remarks>
		/// Calling this method without any active batches is allowed, 
		/// but will have no effect.
		/// </remarks>
		public void FlushAllBatches()
		{
			this.sceneHelper.FlushAllBatches();
		}

		/// <summary>
		/// Cancels all active and pending batches.
		/// </summary>
		public void CancelAllBatches()
		{
			// This drops every open batch, including nested ones, without sending any of their
			// queued commands.
			this.sceneHelper.CancelAll();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Get property value.
		/// </summary>
		/// <param name="name">Name of the property to read. Method-Name for methods!</param>
		/// <returns>The property value. Null if property not found.</returns>
		public object GetProperty(String name)
		{
			// Reads are never batched. Inside an open batch this returns the value from before any
			// queued SetProperty.
			return this.sceneHelper.GetProperty(name);
		}

		/// <summary>
		/// Gets numerous properties values
		/// </summary>
		/// <param name="names">An array with all property names to be read. Method-Name for methods! </param>
		/// <returns>An array containing the properties values. Property fields in the array are null if a property was not found.</returns>
		public object[] GetProperties(String[] names)
		{
			return this.sceneHelper.GetProperties(names);
		}

		/// <summary>
		/// Removes the scene from the camera set and the render list.
		/// </summary>
		/// <remarks>
		/// Useful for dynamic projection planes.
		/// </remarks>
		public void UnloadScene()
		{
			// This is sent immediately, even inside an open batch.
			this.sceneHelper.UnloadScene();
		}

		/// <summary>
		/// Sets a scene property.
		/// </summary>
		/// <param name="name">The property name.</param>
		/// <param name="value">The value.</param>
		public void SetProperty(string name, object value)
		{
			this.sceneHelper.SetProperty(name, value);
		}

		/// <summary>
		/// Sets multiple properties.
		/// </summary>
		/// <param name="names">An array with the property names.</param>
		/// <param name="values">An array with the property values which will be set to all properties. Array can be null or empty if all properties need null too.
		/// <p>If the values array is smaller than the properties the last properties will be set to null.</p></param>
		/// <remarks>
		/// Performs update an all nodes in one operation for better performance.
		/// </remarks>
		public void SetProperties(string[] names, object[] values)
		{
			// Values beyond the length of names are ignored, and missing values become null.
			this.sceneHelper.SetProperties(names, values);
		}

		/// <summary>
		/// Activates the scene. Typically required to initiate an action (i.e. play a video).
		/// </summary>
		public void Activate()
		{
			this.sceneHelper.Activate();
		}

		/// <summary>
		/// Invokes a scene's method by giving its name.
		/// </summary>
		/// <param name="name">The name of the method to be activated.</param>
		public void InvokeMethod(string name)
		{
			this.sceneHelper.InvokeMethod(name);
		}

		/// <summary>
		/// Invokes a scene's n methods by giving their names.
		/// </summary>
		/// <param name="names">An string array with the names of the methods to be activated.</param>
		/// <remarks>Performs update an all nodes in one operation for better performance.</remarks>
		public void InvokeMethods(string[] names)
		{
			this.sceneHelper.InvokeMethods(names);
		}

		/// <summary>
		/// Gets all external values of the scene.
		/// 
		/// Will return an array of VExternalInfo instances.
		/// </summary>
		/// <returns>The external value descriptions.</returns>
		public VExternalInfo[] GetExternals()
		{
			return this.sceneHelper.GetExternals();
		}

		#endregion

		#region Event Registration

		/// <summary>
		/// Subscribes events on the client side to Callback.
		/// </summary>
		/// <param name="name">The event name.</param>
		public void SubscribeEvent(String name)
		{
			// The first subscription in the process starts the local callback TCP server on the
			// callback port.
			this.sceneHelper.SubscribeEvent(name);
		}

		/// <summary>
		/// Unsubscribes a registered event.
		/// </summary>
		/// <param name="name">The event name.</param>
		public void UnsubscribeEvent(String name)
		{
			this.sceneHelper.UnsubscribeEvent(name);
		}

		/// <summary>
		/// Unsubscribes all events registered by this object.
		/// </summary>
		public void UnsubscribeAllEvents()
		{
			this.sceneHelper.UnsubscribeAllEvents();
		}

		#endregion

		#region COM Callbacks

		/// <summary>
		/// Event is sent to the client object if the scene changed one or more instances of properties 
		/// subscribed with <see cref="SubscribeEvent" />.
		/// 
		/// event parameter is the senderName of the changed property (i.e. @foo).
		/// </summary>
		public event ZalrafenSceneCallbackAx Callback
		{
			// Handlers are stored in a private field and invoked from sceneHelper_Callback with
			// only the sender name.
			add { this.callback += value; }
			remove { this.callback -= value; }
		}

		#endregion
	}
}
