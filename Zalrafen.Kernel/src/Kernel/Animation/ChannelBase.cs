/*
 * Abstract base for animation channels: each channel belongs to one Animation and carries a Guid
 * identity, an optional design tag and a tree node. Subclasses supply the bound members, the
 * style, the key-frame collection for a slice and value setting. The base class keeps the dispose
 * flag and the connect or disconnect state reported through interface notifications. It reads and
 * writes its fields through a versioned custom serializer. CloneChannel fills a fresh instance
 * from CreateCloneInstance with this channel's tree placement, hard-state values, key frames with
 * their glues, and any data item.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using System.Security.Permissions;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Animation
{

	[JuicyObject(typeof(ChannelBase), "Animation", "Channels")]
	public abstract class ChannelBase : IDisposableEx, IVSerializable, IDeserializationCallback, IInterfaceNotification
	{
		#region internal/protected members

		/// <summary>
		/// Set true only while CloneChannel adds the clone to the channel collection, and reset in
		/// a finally block so it is cleared even if AddChannel throws.
		/// </summary>
		internal bool NoStateSync;
	
		/// <summary>
		/// Connecting and Disconnecting mark a transition in progress, and the matching Connected
		/// or Disconnected callback returns it to None.
		/// </summary>
		protected ConnectingState connectingState = ConnectingState.None;
		protected Animation animation	= null;
		private object designTag = null;
		private ChannelTreeNode treeNode = null;
		private bool disposed;
		internal bool needSerialisation;

		internal object lastAnimatedValue;

		#endregion

		protected enum ConnectingState : byte
		{
			None = 0,
			Connecting,
			Disconnecting
		}

		public abstract Zalrafen.Kernel.CModel.IMember Member {get;}
		public abstract Zalrafen.Kernel.CModel.IMember Member2 {get;}

		public abstract ChannelStyle Style {get;}

		internal abstract KeyFrameCollection CreateControlPointCollection(Slice slice);

		/* if this Channel contains a Binding for that Member */
		internal abstract bool IsBindingAttached(Zalrafen.Kernel.CModel.VBinding binding);

		public static bool DeleteAnimChannelOnLostBinding {get; set;}
		public static bool DeleteDataChannelOnLostBinding {get; set;}

		public virtual bool HasStateValues	{get {return true;}}
		public virtual bool IsDataChannel	{get {return false;}}

		[System.ComponentModel.Browsable(false)]
		public System.Guid ID {get { return id; }}
		/// <summary>
		/// Assigned a new Guid by the constructor and replaced on deserialization; CloneChannel
		/// does not copy it, so a clone keeps the id from its own constructor.
		/// </summary>
		System.Guid id;

		public virtual object LastAnimatedValue
		{
			get	{ return lastAnimatedValue; }
		}


		#region properties and methods

		public Animation Animation 
		{
			get { return animation; } 
		}

		public object DesignTag 
		{ 
			get { return designTag; } 
			set { designTag = value; } 
		}


		public ChannelTreeNode TreeNode 
		{ 
			get { return treeNode; } 
		}

		internal void SetTreeNode(ChannelTreeNode ctn)
		{
			this.treeNode = ctn;
		}

		public abstract object SetValue(object value);


		protected ChannelBase(Animation animation)
		{
			if(animation == null) throw new ArgumentNullException("Animation");

			this.animation = animation;
			this.id = Guid.NewGuid();
		}

		public bool IsDisposed {get {return disposed;}}

		#region IDisposable Members

		public event EventHandler Disposed;

		~ChannelBase()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposed flag makes repeated calls do nothing. The Disposed event is raised only on
		/// the explicit path, not from the finalizer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(this.disposed == false)
			{
				this.disposed = true;

				if(disposing)
					if(Disposed != null) 
						Disposed(this, EventArgs.Empty);
			}
		}

		#endregion

		#region IVSerializable Members

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context) 
		{
			this.Serialize(serializer, context);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			this.Deserialize(deserializer, context);
		}

		protected virtual void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			// The version number matches the one Deserialize reads, and the fields must stay in
			// this order: animation, design tag, tree node, then id.
			serializer.WriteVersion(2);
			serializer.Write(this.animation);
			serializer.Write(this.designTag, SkipLevel.Final);
			serializer.Write(this.treeNode);
			serializer.WriteStruct(this.id);
		}

		protected virtual void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			byte version	= deserializer.ReadVersion(2);
				
			animation = (Animation)deserializer.ReadObject();
			designTag = deserializer.ReadObject();
			treeNode = (ChannelTreeNode)deserializer.ReadObject();
			// Streams written below version 2 hold no id, so a version 1 channel gets a new,
			// different ID on every load.
			this.id = version >= 2 ? deserializer.ReadStruct<Guid>() : Guid.NewGuid();
		}

		void IDeserializationCallback.OnDeserialization(object sender)
		{
			// Runs after the whole object graph is read, so the design tag's Owner can point back
			// at this channel before the subclass hook runs.
			if(this.designTag is IDesignTag)
				((IDesignTag)this.designTag).Owner = this;

			OnDeserialization(sender);
		}

		protected virtual void OnDeserialization(object sender)
		{
		}

		#endregion

		public virtual object SetValue(object value, State state)
		{
			return SetValue(value);
		}

		/// <summary>
		/// Only moves ownership to the target animation; subclasses can override it to move more.
		/// </summary>
		internal virtual void MergeTo(Animation target)
		{
			this.animation = target;
		}

		// deletionprotection is for values
		public bool KeepChannel			{get; set;}

		public virtual void OnBindingRemoved(VBinding binding)
		{
		}


		abstract protected void ChangeBinding(ChannelBase toChannel);


		abstract public ChannelBase CreateCloneInstance(Animation forAnimation);

		protected void CloneChannel(ChannelBase cloneCh, IVComponent newTarget)
		{
			// Requires TreeNode to be set; the returned path is edited in place to build the
			// clone's location.
			object[] path = TreeNode.GetPath();
			bool ok = false;
			
			// With no new target the clone is added with a null path. Otherwise the first
			// non-string element, which is the component the path refers to, is replaced by
			// newTarget.
			if(newTarget == null)
			{
				path = null;
				ok = true;
			}
			else
				for(int i = 0; i < path.Length; i++)
				{
					if(!(path[i] is string))
					{
						path[i] = newTarget;
						ok = true;
						break;
					}
				}

			// The path holds only strings, so the last element is replaced by a name that is
			// unique among the siblings. For example, a path whose last element is "Pos" gets a
			// unique name from the parent node derived from "Pos", so the clone sits beside the
			// original.
			if(!ok)
			{
				path[path.Length-1] = TreeNode.ParentNode.GetUniqueName(TreeNode.Name);
				ok = true;
			}

			cloneCh.NoStateSync = true;
			try
			{
				this.Animation.Channels.AddChannel(cloneCh, path);
			}
			finally
			{
				cloneCh.NoStateSync = false;
			}

			// Only states that are not soft states get this channel's value copied onto the clone.
			foreach(State state in this.Animation.Logic.States)
				if(!state.IsSoftState)
					state.Values.CopyValue(this, cloneCh);

			// copy key frames
			foreach(Slice slice in this.Animation.Slices)
			{
				KeyFrameCollection kfsOrg = slice.GetKeyFrameCollection(this);
				KeyFrameCollection kfsTarget = slice.GetKeyFrameCollection(cloneCh);
				if(kfsOrg == null || kfsTarget == null)
					continue;

				// ghash is used as a set of the distinct glues found on these frames. xhash maps
				// each original key frame to its clone so that the glues can be rebuilt between
				// the cloned frames.
				Hashtable ghash = new Hashtable();
				Hashtable xhash = new Hashtable();
				ArrayList nkf = new ArrayList();
				foreach(KeyFrameBase kf in kfsOrg)
				{
					if(kf.Glue != null)
						ghash[kf.Glue] = null;

					KeyFrameBase c = kf.Clone();
					xhash[kf] = c;
					nkf.Add(c);
				}

				kfsTarget.SetKeyFramesInternal((KeyFrameBase[])nkf.ToArray(typeof(KeyFrameBase)));

				foreach(Glue g in ghash.Keys)
				{
					// The state mark is shared with the original glue, and the left and right
					// frames are swapped for their clones through xhash.
					Glue cg = new Glue(g.stateMark, (KeyFrameBase)xhash[g.leftKF], (KeyFrameBase)xhash[g.rightKF]);
					g.stateMark.AddGlueInternal(cloneCh, cg);
				}
			}

			IDataAttributes src = this as IDataAttributes;
			if(src != null)
			{
				Zalrafen.Remoting4.SceneModel.DataItem di = src.GetDataItem();
				if(di != null)
				{
					// The cloned data item has its Tag cleared. Only a DataChannel or
					// DataEventChannel clone receives it.
					di = di.Clone();
					di.Tag = null;

					if(cloneCh is DataChannel)
						((DataChannel)cloneCh).SetDataItem(di);
					else if(cloneCh is DataEventChannel)
						((DataEventChannel)cloneCh).SetDataItem(di);
				}
			}
		}


		#endregion

		#region IInterfaceNotification Members

		public virtual void Connecting(Zalrafen.Kernel.CModel.IInterfaceMember interfaceMember, Zalrafen.Kernel.CModel.IMember peer)
		{
			connectingState = ConnectingState.Connecting;
		}

		public virtual void Connected(Zalrafen.Kernel.CModel.IInterfaceMember interfaceMember, Zalrafen.Kernel.CModel.IMember peer)
		{
			connectingState = ConnectingState.None;
		}

		public virtual void Disconnecting(Zalrafen.Kernel.CModel.IInterfaceMember interfaceMember, Zalrafen.Kernel.CModel.IMember peer)
		{
			connectingState = ConnectingState.Disconnecting;
		}

		public virtual void Disconnected(IInterfaceMember interfaceMember, IMember peer)
		{
			connectingState = ConnectingState.None;
		}

		#endregion

		public virtual void ReleaseReferences()
		{
		}

		public virtual void RestoreReferences(IVComponent targetC)
		{
		}

		public virtual void Mute()
		{
		}


		/// <summary>
		/// Skips the call when there is no owning animation.
		/// </summary>
		internal void OnAnimationChanged(object parameter)
		{
			if(animation != null)
				animation.OnAnimationChanged(parameter);
		}

	}
}
