/*
 * Lets one animation drive another: each keyframe holds a state or a state connection, and
 * SetValue applies the matching state to the controlled animation. Assigning ControlledAnimation
 * hooks the target's events and then runs a test-then-connect pass over every slice's controller
 * keyframes. Clearing it disconnects those keyframes, nulls this channel's value in hard states
 * and unhooks the events. Binding and unbinding of the channel's own property revalidate the
 * target animation's controller property, and events raised by the controlled animation refresh
 * all keyframes. CKFValue is the value a keyframe stores, and StateConnectionItem pairs a
 * connection with a direction.
 */
using System;
using System.Drawing.Design;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using System.ComponentModel;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// Pairs a state connection with a direction so the connection can be listed and identified
	/// under its forward or backward name.
	/// </summary>
	public struct StateConnectionItem
	{
		public StateConnection Connection;
		public bool Reverse;

		public StateConnectionItem(StateConnection Connection, bool Reverse)
		{
			this.Connection = Connection;
			this.Reverse = Reverse;
		}

		/// <summary>
		/// For ConnectionID 5, the forward item reports 5 and the reversed item reports -5.
		/// </summary>
		public int ID
		{
			// A reversed connection reports its ID negated, so both directions have distinct IDs;
			// no connection gives 0.
			get { return Connection != null ? (Reverse ? -Connection.ConnectionID : Connection.ConnectionID) : 0; }
		}

		public string Name
		{
			get { return Connection != null ? (Reverse ? Connection.NameBackward : Connection.NameForeward) : null; }
		}

		/// <summary>
		/// A missing connection shows as "&lt;null&gt;"; otherwise the direction's name is shown,
		/// and that name may itself be null.
		/// </summary>
		public override string ToString()
		{
			if (Connection == null) return "<null>";
			return Name;
		}

	}

	/// <summary>
	/// Event data that carries a single duration value, read through the Duration property.
	/// </summary>
	public class DurationEventArgs : EventArgs
	{
		private double duration;
		public double Duration { get { return duration; } }

		public DurationEventArgs(double duration)
		{
			this.duration = duration;
		}
	}

	/// <summary>
	/// The channel is its own controller value: CreateVProperty wraps this instance in a
	/// VController, and SetValue assigns it back to that property before applying any state.
	/// </summary>
	public class AnimationControllerChannel : PropertyChannel, IAnimationController, IControllerInterface
	{

		public void InvalidateModel()
		{ }

		public AnimationControllerChannel(Animation animation)
			: base(animation, typeof(IAnimationController))
		{ }
	
		/// <summary>
		/// Only the peer that is this channel's own property triggers the restore; every other peer
		/// goes straight to the base handling.
		/// </summary>
		public override void Connected(IInterfaceMember interfaceMember, IMember peer)
		{
			if (peer == this.VProperty)
			{
				IVComponent c = interfaceMember.Binding.TargetC;

				// Through a scene port the real owning component behind the port is restored, not
				// the port itself.
				if (interfaceMember.Binding is VPropertyBinding
					&& c is IScenePort)
				{
					VPropertyBinding b = (VPropertyBinding)interfaceMember.Binding;

					VPortInterfacePropertyDescriptor pd =
						b.TargetP.PropertyDescriptor
							as VPortInterfacePropertyDescriptor;

					// If the port descriptor or its connection is missing, no restore happens for
					// that port, but the base handling still runs.
					if (pd != null)
					{
						VProperty connection = pd.Connection;
						if (connection != null)
						{
							RestoreReferences(connection.RealProp.Owner);
						}
					}
				}
				else
					RestoreReferences(c);
			}
			
			base.Connected(interfaceMember, peer);
		}

		/// <summary>
		/// Only Animation targets revalidate their controller property; any other component is
		/// passed to the base alone.
		/// </summary>
		public override void RestoreReferences(IVComponent targetC)
		{
			Animation a = targetC as Animation;
			if (a != null)
				a.ValidateControllerProperty();

			base.RestoreReferences(targetC);
		}

		internal void ___RestoreReferences(bool silentError = false)
		{
			if (this.controlledAnimation != null)
			{
				// The first pass only tests every slice's keyframes; the second pass connects only
				// if all tests passed, so a failure leaves nothing half connected.
				for (int i = 0; i < 2; i++)
				{
					// Connect
					// Test

					bool ok = true;

					// Slices whose collection for this channel is not a
					// ControllerKeyFrameCollection are skipped in both passes.
					for (int j = 0, slices = this.animation.Slices.Count; j < slices; j++)
					{
						ControllerKeyFrameCollection kfc = this.animation.Slices[j].GetKeyFrameCollection(this) as ControllerKeyFrameCollection;
						if (kfc != null)
						{
							if (!kfc.Connect(true, i == 0 /* test */))
								ok = false;
						}
					}

					// The result is checked only after the test pass, so failures reported during
					// the connect pass do not stop the loop. An early return also skips the
					// keyframe refresh below.
					if (i == 0 && !ok)
					{
						// Topology-change callers pass silentError to log without a normal popup.
						VLog.Error(this.animation, global::SR.E20007, silentError ? VPopup.No : VPopup.Normal);
						return;
					}
				}
			}

			// Also reached when nothing is controlled, so keyframes always refresh.
			UpdateAllKeyFrames();
		}

		public override void Disconnected(IInterfaceMember interfaceMember, IMember peer)
		{
			if (peer == this.VProperty)
				ReleaseReferences();

			base.Disconnected(interfaceMember, peer);
		}

		/// <summary>
		/// The keyframes are released first. The old animation's controller property is then
		/// validated while the field still refers to it, and only after that is the field cleared.
		/// </summary>
		public override void ReleaseReferences()
		{
			___ReleaseReferences();

			// Unhook before clearing the field, otherwise the handlers stay attached to the old
			// animation.
			UnhookAnimation();

			if (this.controlledAnimation is Animation)
				((Animation)this.controlledAnimation).ValidateControllerProperty();

			this.controlledAnimation = null;

			base.ReleaseReferences();
		}

		/// <summary>
		/// Counterpart of ___RestoreReferences: it disconnects every slice's controller keyframes
		/// and clears hard-state values. It leaves controlledAnimation and the event hooks alone,
		/// so the caller must handle them.
		/// </summary>
		internal void ___ReleaseReferences()
		{
			for (int i = 0, slices = this.animation.Slices.Count; i < slices; i++)
			{
				ControllerKeyFrameCollection kfc = this.animation.Slices[i].GetKeyFrameCollection(this) as ControllerKeyFrameCollection;
				if (kfc != null)
					kfc.Disconnect();
			}

			foreach (State state in this.animation.States)
			{
				// Soft states keep their values; only hard states lose this channel's value.
				if (!state.IsSoftState)
					state.Values.SetValueToNull(this);
			}
		}

		/// <summary>
		/// Creates an empty channel for another animation; nothing from this channel is copied.
		/// </summary>
		public override ChannelBase CreateCloneInstance(Animation forAnimation)
		{
			return new AnimationControllerChannel(forAnimation);
		}

		/// <summary>
		/// The clone belongs to the same animation, and CloneChannel copies this channel's data
		/// onto it for the new target.
		/// </summary>
		public override PropertyChannel Clone(IVComponent newTarget)
		{
			AnimationControllerChannel clone = new AnimationControllerChannel(this.Animation);
			CloneChannel(clone, newTarget);
			return clone;
		}

		public override ChannelStyle Style { get { return ChannelStyle.Animation; } }

		/// <summary>
		/// vAnimCtrl is not written by Serialize, so it is recovered from the base property. The
		/// animation read in Deserialize is hooked only here, after the base has finished.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			this.vAnimCtrl = this.VProperty as VController<IAnimationController>;
			if (this.vAnimCtrl != null) this.vAnimCtrl.SetValueByOwner(this);

			this.HookAnimation();
		}

		/// <summary>
		/// Version 1 layout is the base data followed by exactly one object, the controlled
		/// animation or a null.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			SelectionContext sc = context.Context as SelectionContext;
			// When serializing a selection, a controlled animation in the same container that is
			// not itself selected is written as null.
			if (sc != null && this.controlledAnimation != null && ((VComponent)this.controlledAnimation).Parent == sc.Selection.Container)
			{
				if (sc.Selection.IsSelected((VComponent)this.controlledAnimation) == SelectionMode.None)
				{
					serializer.WriteNull();
					return;
				}
			}

			serializer.Write(this.controlledAnimation);
		}

		/// <summary>
		/// The field is assigned without hooking events or connecting keyframes; hooking is left to
		/// OnDeserialization.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			controlledAnimation = (IAnimation)deserializer.ReadObject();
		}

		protected override void ChangeBinding(ChannelBase toChannel)
		{
			base.ChangeBinding(toChannel);
		}

		/// <summary>
		/// Bindings whose target is not an Animation change nothing here.
		/// </summary>
		protected override void OnBindingChanged(VPropertyBinding b)
		{
			Animation a = b.TargetC as Animation;
			if (a != null)
			{
				a.ValidateControllerProperty();
				this.UpdateAllKeyFrames();
			}
		}

		/// <summary>
		/// vAnimCtrl is set by CreateVProperty or by OnDeserialization. A null controlledAnimation
		/// means no animation is being driven.
		/// </summary>
		VController<IAnimationController> 	vAnimCtrl;
		IAnimation							controlledAnimation;


		protected override VProperty CreateVProperty()
		{
			this.vAnimCtrl = new VController<IAnimationController>(BGroup.b, this.Animation, this);
			return this.vAnimCtrl;
		}

		internal override KeyFrameCollection CreateControlPointCollection(Slice slice)
		{
			return new ControllerKeyFrameCollection(this, slice);
		}

		/// <summary>
		/// Returns what the keyframe should hold. For a CKFValue with a connection and Reverse
		/// true, the controlled animation is sent to Mark2's state and the connection itself is
		/// returned. A CKFValue with only a state applies that state and returns the State.
		/// </summary>
		public override object SetValue(object value)
		{
			if (value != KeyFrameBase.NOVALUE)
			{
				// Make sure interface property is set to our value!
				this.vAnimCtrl.Value = this;

				if (value is CKFValue)
				{
					CKFValue s = (CKFValue)value;
					if (s.StateConnection != null)
					{
						if (controlledAnimation != null)
							controlledAnimation.ApplyState(s.Reverse ? s.StateConnection.Mark2.State : s.StateConnection.Mark1.State, true);

						return s.StateConnection;
					}
					else if (s.State != null)
					{
						if (controlledAnimation != null)
							controlledAnimation.ApplyState(s.State, true);

						return s.State;
					}
					else
						return new CKFValue(null, null, false);
				}
				else if (value is State)
				{
					if (controlledAnimation != null)
						controlledAnimation.ApplyState((State)value, true);
					return value;
				}
			}
			// NOVALUE and unrecognized values give an empty keyframe value.
			return new CKFValue(null, null, false);
		}

		public override string ToString()
		{
			return this.Animation.Name??"";
		}

		/// <summary>
		/// Each call adds one subscription per event, so it pairs with one UnhookAnimation on the
		/// same animation.
		/// </summary>
		private void HookAnimation()
		{
			if (this.controlledAnimation != null)
			{
				this.controlledAnimation.Disposed += new EventHandler(controlledAnimation_Disposed);
				this.controlledAnimation.ConnectionsChanged += new EventHandler(controlledAnimation_ConnectionsChanged);
				this.controlledAnimation.StatesModified += new EventHandler(controlledAnimation_StatesModified);

				if (this.controlledAnimation is Animation)
				{
					((Animation)this.controlledAnimation).Logic.StateTopologyChanged +=
						new EventHandler(Logic_StateTopologyChanged);
				}
			}
		}

		/// <summary>
		/// Removal with fresh delegate instances works because delegates compare equal when they
		/// share the same target and method.
		/// </summary>
		private void UnhookAnimation()
		{
			if (this.controlledAnimation != null)
			{
				this.controlledAnimation.Disposed -= new EventHandler(controlledAnimation_Disposed);
				this.controlledAnimation.ConnectionsChanged -= new EventHandler(controlledAnimation_ConnectionsChanged);
				this.controlledAnimation.StatesModified -= new EventHandler(controlledAnimation_StatesModified);

				if (this.controlledAnimation is Animation)
				{
					((Animation)this.controlledAnimation).Logic.StateTopologyChanged -=
						new EventHandler(Logic_StateTopologyChanged);
				}
			}
		}

		/// <summary>
		/// Only null-to-animation and animation-to-null changes are allowed. Switching directly
		/// between two animations throws, so callers must clear the property first; assigning the
		/// current value is a no-op.
		/// </summary>
		public IAnimation ControlledAnimation
		{
			get { return this.controlledAnimation; }
			set
			{
				if (this.controlledAnimation == value)
					return;

				VScene scene = this.animation != null ? this.animation.Site as VScene : null;
				// Connecting and disconnecting change keyframes and state values; the scene's save
				// flag is put back afterwards so this does not mark it modified.
				bool? saveScene = scene != null ? scene.NeedSave : null;

				try
				{
					if (this.controlledAnimation == null && value != null)
					{
						// New connect
						this.controlledAnimation = value;
						this.HookAnimation();
						this.___RestoreReferences();
					}
					else if (this.controlledAnimation != null && value == null)
					{
						// Disconnect
						this.___ReleaseReferences();
						this.UnhookAnimation();
						this.controlledAnimation = null;
					}
					else
						throw new System.InvalidOperationException(global::SR.E20008);
				}
				finally
				{
					if (saveScene != null)
					{
						scene = this.animation.Site as VScene;
						if (scene != null)
							scene.NeedSave = saveScene.Value;
					}
				}
			}
		}

		AnimationControllerType IAnimationController.ControllerType	{ get { return AnimationControllerType.Embedded; } }

		/// <summary>
		/// Exceptions are swallowed per slice so that one failing collection does not stop the
		/// others from refreshing.
		/// </summary>
		public void UpdateAllKeyFrames()
		{
			foreach (Slice s in this.Animation.Slices)
			{
				try
				{
					ControllerKeyFrameCollection col = s.GetKeyFrameCollection(this) as ControllerKeyFrameCollection;
					if (col != null)
						col.UpdateAllKeyFrames();
				}
				catch { }
			}
		}

		/// <summary>
		/// Assigning null runs the disconnect branch of the setter: keyframes are released, the
		/// events are unhooked and the field is cleared.
		/// </summary>
		void controlledAnimation_Disposed(object sender, EventArgs e)
		{
			// The disposed animation is released so its events no longer reach this channel.
			this.ControlledAnimation = null;
			try
			{
				UpdateAllKeyFrames();
			}
			catch { }
		}

		/// <summary>
		/// Any change to the controlled animation's connections refreshes every slice's keyframes.
		/// </summary>
		void controlledAnimation_ConnectionsChanged(object sender, EventArgs e)
		{
			UpdateAllKeyFrames();
		}

		void controlledAnimation_StatesModified(object sender, EventArgs e)
		{
			UpdateAllKeyFrames();
		}

		void Logic_StateTopologyChanged(object sender, EventArgs e)
		{
			// Silent because topology changes happen during editing and would otherwise pop up
			// errors.
			this.___RestoreReferences(true);
		}
	}


	/// <summary>
	/// Value stored in a controller keyframe. When Disconnected is set, that text takes precedence
	/// over State and StateConnection in both IsEmpty and ToString.
	/// </summary>
	public struct CKFValue
	{
		public State State;
		public StateConnection StateConnection;
		public bool Reverse;

		public string Disconnected;

		/// <summary>
		/// An empty Disconnected string is empty; any other Disconnected text counts as a value
		/// even without a state.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				if (Disconnected != null)
					return Disconnected == "";

				return this.State == null && this.StateConnection == null;
			}
		}

		public CKFValue(string disconnected)
		{
			this.State = null;
			this.StateConnection = null;
			this.Disconnected = disconnected;
			this.Reverse = false;
		}

		public CKFValue(State state)
		{
			this.State = state;
			this.StateConnection = null;
			this.Disconnected = null;
			this.Reverse = false;
		}
		public CKFValue(State state, StateConnection stateConnection, bool reverse)
		{
			this.State = state;
			this.StateConnection = stateConnection;
			this.Disconnected = null;
			this.Reverse = reverse;
		}

		/// <summary>
		/// Resets the value to the same fields a default struct has, so IsEmpty becomes true.
		/// </summary>
		public void Clear()
		{
			this.State = null;
			this.StateConnection = null;
			this.Disconnected = null;
			this.Reverse = false;
		}

		/// <summary>
		/// Display precedence is Disconnected text first, then the connection's name for its
		/// direction, then the state's name, and otherwise the empty-keyframe label.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		public override string ToString()
		{
			if (Disconnected != null)
			{
				if (Disconnected == "") return global::SR.ANIM_ControlKeyFrame_Empty;
				// Disconnected holds either one part or three parts separated by '¶'; any other
				// count displays as "?".
				string[] parts = Disconnected.Split(new char[] { '¶' });
				// For example, "Walk¶1¶2" displays as "Walk (1,2)", while "Walk¶1" displays as
				// "?".
				if (parts.Length == 1)
					return string.Format("{0}", parts[0]);
				else if (parts.Length == 3)
					return string.Format("{0} ({1},{2})", parts[0], parts[1], parts[2]);
				else
					return "?";
			}
			else if (this.StateConnection != null)
			{
				return (Reverse ? StateConnection.NameBackward : StateConnection.NameForeward);
			}
			else if (this.State != null)
			{
				return this.State.Name;
			}
			else
			{
				return global::SR.ANIM_ControlKeyFrame_Empty;
			}
		}
	}
}
