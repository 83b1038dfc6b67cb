/*
 * Draws a unit rectangle and forwards mouse, touch and keyboard events that land on it to a
 * receiver, either over UDP to the IP and Port properties or over ANC with the site's pipe index.
 * OnInputEvent checks the enabled state and the Interaction flags, then remaps positions to 0..1
 * rectangle coordinates through the ConvertPosition delegate, which the ABS node installs when it
 * is created. Send queues the remapped atoms in eaStorage, and the next Z pass of
 * ValidateComponent2 sends them. Separately, the ABS touch handlers bind each touch to one of a
 * growable list of output slots (TouchN Active, X, Y, Pressure properties) and set
 * hasUpdatedValues, which the Z pass turns into a z-group update. When ScreenAligned is set, the
 * node supplies fixed orthographic view, projection and world matrices in place of the inherited
 * ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using static Zalrafen.DeviceIO.OSCBaseOut;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Its category-sort members (CanSort, GetSortedCats, GetDefaultCollapsed), GetReason and
	/// OnInputEvent are defined below, and IsGestureActive is overridden to return true
	/// unconditionally.
	/// </summary>
	[MetaData]
	[CustomVerbs("Zalrafen.Designer.Wizards.InteractionRectCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	public class InteractionRect : GestureBase, IValueGenerator, IManagedCategories, IInputEventReceiver, IDoNotOptimize
	{
		/// <summary>
		/// One output slot: four dynamic properties published on the component plus the touch
		/// currently bound to them.
		/// </summary>
		private class TouchPropertySet
		{
			/// <summary>
			/// Null marks the slot as free; AddTouch only picks slots whose ActiveTouch is null,
			/// and RemoveTouch sets it back to null.
			/// </summary>
			public Touch2D ActiveTouch { get; set; }
			public VDynamicPropertyDescriptor IsActive { get; set; }
			public VDynamicPropertyDescriptor X { get; set; }
			public VDynamicPropertyDescriptor Y { get; set; }
			public VDynamicPropertyDescriptor Pressure { get; set; }

			/// <summary>
			/// Writes the defaults straight into the property values. OnDeserialization calls it
			/// after recreating each slot, so a restored slot starts inactive at 0,0 with zero
			/// pressure.
			/// </summary>
			public void ResetValues()
			{
				IsActive.VProperty.Value = false;
				X.VProperty.Value = 0f;
				Y.VProperty.Value = 0f;
				Pressure.VProperty.Value = 0f;
			}
		}

		#region Properties
		/// <summary>
		/// Stored as an int; 0 is the first enum member, UDP, which matches the DefaultValue of 0.
		/// </summary>
		protected VInt32 _InteractionReceiver;
		[VBindable]
		[VCategory("Behavior")]
		[Sort(1, 0)]
		[DefaultValue(0)]
		public InteractionReceivers InteractionReceiver
		{
			get { return (InteractionReceivers)_InteractionReceiver.Value; }
			set { _InteractionReceiver.SetValue((int)value); }
		}

		/// <summary>
		/// Passed as the receiver id to both SendViaUDP and SendViaANC; MinMax sets only a lower
		/// bound of 0.
		/// </summary>
		private VInt32 _ReceiverID;
		[VCategory("Behavior")]
		[Sort(2, 0)]
		[DefaultValue(0)]
		[MinMax(0)]
		public int ReceiverID
		{
			get { return _ReceiverID.Value; }
			set { _ReceiverID.SetValue(value); }
		}

		/// <summary>
		/// A null value is stored as an empty string. When the text is empty or whitespace,
		/// ValidateComponent2 does not request a net writer.
		/// </summary>
		protected VString _IP;
		[VCategory("Behavior")]
		[DefaultValue("225.225.225.1")]
		[Sort(3, 0)]
		[TextEditor(VTextType.PlainSingleLine, false)]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		public string IP
		{
			get { return _IP.Value; }
			set
			{
				if (value == null)
					value = "";
				_IP.SetValue(value);
			}
		}

		/// <summary>
		/// Limited to the valid UDP port range 1..65535 and passed to NetWriterPS together with IP.
		/// </summary>
		protected VInt32 _Port;
		[VCategory("Behavior")]
		[DefaultValue(19344)]
		[MinMax(1, 65535)]
		[Sort(4, 0)]
		public int Port
		{
			get { return _Port.Value; }
			set { _Port.SetValue(value); }
		}

		/// <summary>
		/// Read through the cached screenAligned field. It chooses between the fixed screen-space
		/// matrices and the inherited transforms in ABS, and between the screen-space and
		/// plane-mapping branches of ConvertPosition.
		/// </summary>
		protected VBoolean _ScreenAligned;
		[VCategory("Behavior")]
		[Sort(5, 0)]
		[DefaultValue(false)]
		public bool ScreenAligned
		{
			get { return _ScreenAligned.Value; }
			set { _ScreenAligned.SetValue(value); }
		}

		/// <summary>
		/// Bit mask. Each of the Mouse, Touch and Keyboard bits enables one branch of OnInputEvent.
		/// TouchHasBegun also skips id assignment when the value is exactly Mouse and nothing else.
		/// </summary>
		private VInt32 _Interaction;
		[VBindable]
		[VCategory("Edit")]
		[Sort(2, 0)]
		[DefaultValue(InteractiveWebBrowser.InteractionFlags.Mouse | InteractiveWebBrowser.InteractionFlags.Touch | InteractiveWebBrowser.InteractionFlags.Keyboard)]
		public InteractiveWebBrowser.InteractionFlags Interaction
		{
			get { return (InteractiveWebBrowser.InteractionFlags)_Interaction.Value; }
			set { _Interaction.SetValue((int)value); }
		}

		/// <summary>
		/// Copied to recyclingMode in the A pass. Only Cycle and First assign slots; for any other
		/// value AddTouch returns null.
		/// </summary>
		protected VInt32 _ControlRecyclingMode;
		[VCategory("Control")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(TouchRipples.RecyclingMode.First)]
		public TouchRipples.RecyclingMode ControlRecyclingMode
		{
			get { return (TouchRipples.RecyclingMode)_ControlRecyclingMode.Value; }
			set { _ControlRecyclingMode.SetValue((int)value); }
		}
		#endregion

		#region Encapsulation
		/// <summary>
		/// Maps a bound touch to its slot. CanAddTouch keeps its count no larger than the number of
		/// slots.
		/// </summary>
		private Dictionary<Touch2D, TouchPropertySet> activeTouches;
		/// <summary>
		/// Slot list in creation order; position n-1 holds the slot named Touchn.
		/// </summary>
		private List<TouchPropertySet> touchPropertySets;

		/// <summary>
		/// True only when fewer touches are bound than there are slots and this touch is not
		/// already bound. Because each bound touch occupies a distinct slot, the count test implies
		/// that a free slot exists.
		/// </summary>
		private bool CanAddTouch(Touch2D touch)
		{
			return activeTouches.Count < touchPropertySets.Count && !activeTouches.ContainsKey(touch);
		}

		/// <summary>
		/// Picks a free slot according to recyclingMode, binds it to the touch and records the pair
		/// in activeTouches. Returns null when no slot is free or the mode is neither Cycle nor
		/// First.
		/// </summary>
		private TouchPropertySet AddTouch(Touch2D touch)
		{
			TouchPropertySet touchPropertySet = null;

			switch (recyclingMode)
			{
				case TouchRipples.RecyclingMode.Cycle:
					for (int i = 0; i < touchPropertySets.Count; i++)
					{
						// The search starts just after the last slot handed out and wraps around.
						// Example: with 3 slots and lastRecycleIndex 1, it tries 2, then 0, then
						// 1, and stores the chosen index so the next search starts after it.
						int recycleIndex = (i + 1 + lastRecycleIndex) % touchPropertySets.Count;

						var currentTouchPropertySet = touchPropertySets[recycleIndex];

						if (currentTouchPropertySet.ActiveTouch == null)
						{
							lastRecycleIndex = recycleIndex;
							touchPropertySet = currentTouchPropertySet;
							break;
						}
					}

					break;
				case TouchRipples.RecyclingMode.First:
					// First mode always reuses the lowest-index free slot.
					touchPropertySet = touchPropertySets.FirstOrDefault(x => x.ActiveTouch == null);
					break;
				default:
					return null;
			}

			if (touchPropertySet == null)
				return null;

			touchPropertySet.ActiveTouch = touch;
			activeTouches[touch] = touchPropertySet;

			return touchPropertySet;
		}

		/// <summary>
		/// Returns null for a touch that has no slot.
		/// </summary>
		private TouchPropertySet GetTouch(Touch2D touch)
		{
			if (!activeTouches.ContainsKey(touch)) return null;

			return activeTouches[touch];
		}

		/// <summary>
		/// Set whenever slot property values change. The next Z pass of ValidateComponent2 clears
		/// it and adds BGroup.z to the groups passed to the base.
		/// </summary>
		private bool hasUpdatedValues;
		/// <summary>
		/// Starts at 0, so with more than one slot the first Cycle search begins at index 1. With a
		/// single slot, (0+1+0)%1 gives index 0.
		/// </summary>
		private int lastRecycleIndex;
		/// <summary>
		/// Clears IsActive and frees the slot. X, Y and Pressure keep their last values. Returns
		/// the freed slot, or null if the touch was not bound.
		/// </summary>
		private TouchPropertySet RemoveTouch(Touch2D touch)
		{
			var touchPropertySet = GetTouch(touch);
			if (touchPropertySet == null) return null;

			((touchPropertySet.IsActive.VProperty as VBoolean)).SetValue(false);
			touchPropertySet.ActiveTouch = null;
			hasUpdatedValues = true;

			activeTouches.Remove(touch);

			return touchPropertySet;
		}

		private void RemoveAllTouches()
		{
			// The keys are copied to a list first, because RemoveTouch removes entries from the
			// dictionary and changing a Dictionary while enumerating its Keys throws.
			foreach (var touch in activeTouches.Keys.ToList())
				RemoveTouch(touch);
		}
		#endregion

		/// <summary>
		/// Appends a slot named from the current count (the first call makes Touch1, the next
		/// Touch2) and publishes its four properties. Each property is created in BGroup.z, the
		/// group the Z pass raises after touch updates.
		/// </summary>
		public void AddTouchOutput()
		{
			string name = "Touch" + (touchPropertySets.Count + 1);

			TouchPropertySet set = new TouchPropertySet();

			set.IsActive = new VDynamicPropertyDescriptor(name + "Active", name, false, new VBoolean(BGroup.z, this, false), typeof(bool));
			this.Properties.Add(set.IsActive);
			set.X = new VDynamicPropertyDescriptor(name + "X", name, false, new VSingle(BGroup.z, this, 0f), typeof(float));
			this.Properties.Add(set.X);
			set.Y = new VDynamicPropertyDescriptor(name + "Y", name, false, new VSingle(BGroup.z, this, 0f), typeof(float));
			this.Properties.Add(set.Y);
			set.Pressure = new VDynamicPropertyDescriptor(name + "Pressure", name, false, new VSingle(BGroup.z, this, 0f), typeof(float));
			this.Properties.Add(set.Pressure);

			touchPropertySets.Add(set);
		}

		/// <summary>
		/// Always keeps at least one slot. Removing only the last slot keeps the Touchn names
		/// contiguous.
		/// </summary>
		public void RemoveTouchOutput()
		{
			if (touchPropertySets.Count <= 1) return;

			var set = touchPropertySets[touchPropertySets.Count - 1];

			this.Properties.Remove(set.IsActive);
			this.Properties.Remove(set.X);
			this.Properties.Remove(set.Y);
			this.Properties.Remove(set.Pressure);

			touchPropertySets.Remove(set);
		}

		/// <summary>
		/// Creates every V property with the same default as its DefaultValue attribute, then adds
		/// one touch output so a fresh component has at least one slot.
		/// </summary>
		public InteractionRect(VSite site, string name) : base(site, name)
		{
			_Interaction = new VInt32(BGroup.A, this, (int)(InteractiveWebBrowser.InteractionFlags.Mouse | InteractiveWebBrowser.InteractionFlags.Touch | InteractiveWebBrowser.InteractionFlags.Keyboard));
			_ReceiverID = new VInt32(BGroup.A, this, 0);
			_IP = new VString(BGroup.A, this, "225.225.225.1");
			_Port = new VInt32(BGroup.A, this, 19344);
			_InteractionReceiver = new VInt32(BGroup.A, this, 0);
			_ScreenAligned = new VBoolean(BGroup.A, this, false);
			_ControlRecyclingMode = new VInt32(BGroup.A, this, (int)TouchRipples.RecyclingMode.First);

			_ScreenAligned.Favored = true;

			// Deserialize repeats this call and the collection setup below.
			HideBasePropertiesAndEvents();

			eaStorage = new EventAtomStorage();

			activeTouches = new Dictionary<Touch2D, TouchPropertySet>();
			touchPropertySets = new List<TouchPropertySet>();

			AddTouchOutput();
		}

		#region Private Members
		/// <summary>
		/// Snapshots of the properties, refreshed in the A pass of ValidateComponent2.
		/// OnInputEvent, Send and the ABS node read these instead of the V properties.
		/// </summary>
		private bool enabled;
		/// <summary>
		/// Filled from Site.PipeIndexPositive in the A pass; the ANC send reads its Value.
		/// </summary>
		private int? lastPipeIndex;
		private bool screenAligned;
		private int receiverID;
		private InteractiveWebBrowser.InteractionFlags iaFlags;
		private TouchRipples.RecyclingMode recyclingMode;
		private EventAtomStorage eaStorage;
		private InteractionReceivers iaReceiver;
		/// <summary>
		/// Unit rectangle mesh created in the A pass; FindIntersection and PureRenderRect do
		/// nothing while it is null or invalid.
		/// </summary>
		private VResMesh resRect;
		/// <summary>
		/// Only requested when the IP text is non-empty.
		/// </summary>
		private VResNetWriter resNetWriter;
		#endregion

		#region Serialisation
		/// <summary>
		/// The write order here must match the read order in Deserialize. Each slot is written as a
		/// true marker followed by four descriptor tags, and a final false ends the list, so any
		/// number of slots round-trips.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1, Zalrafen6.V6_05, "Interaction Rect");

			serializer.Write(_ScreenAligned);
			serializer.Write(_Interaction);
			serializer.Write(_ReceiverID);
			serializer.Write(_InteractionReceiver);
			serializer.Write(_IP);
			serializer.Write(_Port);
			serializer.Write(_ControlRecyclingMode);

			foreach (TouchPropertySet set in touchPropertySets)
			{
				serializer.Write(true);
				serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(set.IsActive));
				serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(set.X));
				serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(set.Y));
				serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(set.Pressure));
			}
			serializer.Write(false);
		}

		/// <summary>
		/// Reads the fields back in the order Serialize wrote them. The slot tags are only
		/// collected here and handed over as late data; OnDeserialization turns them into slots.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			short version = deserializer.ReadVersion(1);

			_ScreenAligned = (VBoolean)deserializer.ReadObject();
			_Interaction = (VInt32)deserializer.ReadObject();
			_ReceiverID = (VInt32)deserializer.ReadObject();
			_InteractionReceiver = (VInt32)deserializer.ReadObject();
			_IP = (VString)deserializer.ReadObject();
			_Port = (VInt32)deserializer.ReadObject();
			_ControlRecyclingMode = (VInt32)deserializer.ReadObject();
			// Flat list holding four objects per slot, in the order Active, X, Y, Pressure.
			List<object> touchSerializables = new List<object>();
			while (deserializer.ReadBoolean())
			{
				touchSerializables.Add(deserializer.ReadObject());
				touchSerializables.Add(deserializer.ReadObject());
				touchSerializables.Add(deserializer.ReadObject());
				touchSerializables.Add(deserializer.ReadObject());
			}

			// The "CM" key must match the one OnDeserialization passes to TryGetLateData.
			deserializer.AddLateData(this, "CM", touchSerializables);

			HideBasePropertiesAndEvents();

			eaStorage = new EventAtomStorage();

			// Recreated empty; without late data the component ends up with no slots at all.
			activeTouches = new Dictionary<Touch2D, TouchPropertySet>();
			touchPropertySets = new List<TouchPropertySet>();
		}

		/// <summary>
		/// Walks the late data in steps of four, recreates each slot's descriptors from their tags,
		/// resets the values and publishes the properties, keeping the saved order so the Touchn
		/// names line up with list positions.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			List<object> list;
			if (((IDeserializer)sender).TryGetLateData(this, "CM", out list))
			{
				for (int i = 0; i < list.Count; i += 4)
				{
					TouchPropertySet set = new TouchPropertySet();
					set.IsActive = ((VDynamicPropertyDescriptor.SerialisationTag)list[i]).Create();
					set.X = ((VDynamicPropertyDescriptor.SerialisationTag)list[i + 1]).Create();
					set.Y = ((VDynamicPropertyDescriptor.SerialisationTag)list[i + 2]).Create();
					set.Pressure = ((VDynamicPropertyDescriptor.SerialisationTag)list[i + 3]).Create();
					set.ResetValues();
					touchPropertySets.Add(set);

					this.Properties.Add(set.IsActive);
					this.Properties.Add(set.X);
					this.Properties.Add(set.Y);
					this.Properties.Add(set.Pressure);
				}
			}

			// Puts Interaction back in BGroup.A, the group it was created with in the constructor;
			// iaFlags is only refreshed in the A pass.
			_Interaction.SetBGroup(BGroup.A);
		}
		#endregion

		#region Helpers
		/// <summary>
		/// Hides the inherited behavior-apply and reset properties.
		/// </summary>
		private void HideBasePropertiesAndEvents()
		{
			_BehaviorApply.Hidden = true;

			_ResetOnLoad.Hidden = true;
			_Reset.Hidden = true;
		}
		#endregion

		/// <summary>
		/// The A pass snapshots settings and acquires resources. The Z pass sends queued events and
		/// raises BGroup.z after slot updates. The possibly widened groups are then handed to the
		/// base.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != BGroup.None)
			{
				enabled = _ControlEnabled.Value;

				iaFlags = (InteractiveWebBrowser.InteractionFlags)_Interaction.Value;
				screenAligned = _ScreenAligned.Value;
				receiverID = _ReceiverID.Value;
				iaReceiver = (InteractionReceivers)_InteractionReceiver.Value;
				recyclingMode = (TouchRipples.RecyclingMode)_ControlRecyclingMode.Value;
				lastPipeIndex = Site.PipeIndexPositive;

				int port = _Port.Value;
				string host = _IP.Value;

				// With an empty host the request is skipped and resNetWriter keeps whatever it
				// held before.
				if (null != host && "" != host.Trim())
				{
					// The current writer is passed as the old resource, along with a parameter set
					// built from port and host.
					resNetWriter = (VResNetWriter)renderer.ResourceManager.GetResource(
						this,
						resNetWriter, // Old
						NetWriterRG.SINGLETON,
						new NetWriterPS(port, host)
					);
				}

				// A 1x1 rectangle centered on the origin, so its local coordinates span -0.5..0.5.
				// ConvertPosition adds 0.5 to map this onto 0..1.
				resRect = (VResMesh)renderer.ResourceManager.GetResource(
					this,
					resRect,
					GeoGenerator.RectangleRG.SINGLETON,
					new GeoGenerator.RectanglePS(1.0f, 1.0f, VAlignmentX.Center, VAlignmentY.Center, 1, 1),
					device
				);

				if (absNodes != null)
					absNodes.Invalidate(Zalrafen.Kernel.Sys.AbsGroup.Viewport);
			}

			if ((groups & BGroup.Z) != BGroup.None)
			{
				// Send sets the flag, so the queue goes out at most once per Z pass and only after
				// something was queued.
				if (send)
				{
					if (iaReceiver == InteractionReceivers.UDP)
						eaStorage.SendViaUDP(resNetWriter, renderer.ClusterClock.Time, receiverID);
					else
						eaStorage.SendViaANC(renderer.ClusterClock.Time, receiverID, lastPipeIndex.Value);

					send = false;
				}

				// Raising BGroup.z makes the base process the z group to which the slot properties
				// belong.
				if (hasUpdatedValues)
				{
					hasUpdatedValues = false;
					groups |= BGroup.z;
				}
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		public override bool IsGestureActive
		{
			get
			{
				return true;
			}
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		public bool CanSort
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Category order returned by GetSortedCats.
		/// </summary>
		[Localizable(false)]
		private static readonly string[] SORTED = new string[] { "Behavior", "Video", "Edit", "Control", "State" };

		public string[] GetSortedCats()
		{
			return SORTED;
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		/// <summary>
		/// Only acts when the component is enabled and this renderer is the input server. Returns
		/// false on every path, including after forwarding an event.
		/// </summary>
		public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
		{
			if (!enabled) return false;
			if (!renderer.InputManager.IsInputServer) return false;

			if (atom.DeviceType == DeviceTypes.Mouse && (iaFlags & InteractiveWebBrowser.InteractionFlags.Mouse) != 0)
			{
				if (atom.ID == "Position")
				{
					if (ConvertPosition != null)
					{
						EventAtomPosition ea = atom as EventAtomPosition;

						Viewport viewport = device.ScreenViewport;

						// Normalizes the mouse position to the screen viewport. Example: viewport
						// X 100, width 800, mouse X 500 gives (500-100)/800 = 0.5.
						float baseX = (ea.X - viewport.X) / viewport.Width;
						float baseY = (ea.Y - viewport.Y) / viewport.Height;

						float xx, yy;

						bool valid;

						valid = ConvertPosition(device, false, baseX, baseY, out xx, out yy);

						// Only positions inside the rectangle, 0..1 on both axes, are forwarded.
						if (valid && xx >= 0 && xx <= 1 && yy >= 0 && yy <= 1)
						// If on Mesh
						{
							// The position is copied, so the incoming atom keeps its own coordinates
							// for the other receivers.
							EventAtomPosition ea2 = new EventAtomPosition(ea.DeviceType, ea.DeviceID, ea.ID, ea.TouchGroups, xx, yy, ea.Z);

							Send(ea2);
						}
					}
				}
				else if (atom.ID == "Wheel" || atom.ID == "ButtonDown" || atom.ID == "ButtonUp" || atom.ID == "DoubleClick" || atom.ID == "DoubleClick2" || atom.ID == "Hover" || atom.ID == "IsInside")
				{
					// Button, wheel and hover atoms carry no position and are forwarded only while
					// the inherited _TouchInside flag is set.
					if (_TouchInside.Value)
						Send(atom);
				}
			}

			if (atom.DeviceType == DeviceTypes.Touch && (iaFlags & InteractiveWebBrowser.InteractionFlags.Touch) != 0)
			{
				if (atom.ID == "TouchAdd" || atom.ID == "TouchMove" || atom.ID == "TouchRemove")
				{
					if (ConvertPosition != null)
					{
						EventAtomTouch ea = atom as EventAtomTouch;

						// The touch atom is copied so the incoming atom keeps its own coordinates.
						EventAtomTouch ea2 = new EventAtomTouch(ea.DeviceType, ea.DeviceID, ea.ID, ea.TouchGroups, ea.TouchType, ea.TouchID, ea.X, ea.Y, ea.Z, ea.Pressure, ea.Angle);

						float baseX, baseY;
						
						bool valid;

						// Touch coordinates go in as they arrive, without the viewport
						// normalization applied to mouse positions, and isTouch selects the touch
						// branch of ConvertPosition.
						valid = ConvertPosition(device, true, ea2.X, ea2.Y, out baseX, out baseY);

						if (valid && baseX >= 0 && baseX <= 1 && baseY >= 0 && baseY <= 1)
						// If on Mesh
						{
							ea2.X = baseX;
							ea2.Y = baseY;

							Send(ea2);
						}
					}
				}
			}

			if (atom.DeviceType == DeviceTypes.Keyboard && (iaFlags & InteractiveWebBrowser.InteractionFlags.Keyboard) != 0)
			{
				if (atom.ID == "KeyDown" || atom.ID == "KeyUp" || atom.ID == "KeyPress")
				{
					// Keyboard atoms are forwarded regardless of pointer position.
					Send(atom);
				}
			}

			return false;
		}

		/// <summary>
		/// Maps an input position to 0..1 rectangle coordinates; the return value says whether the
		/// mapping succeeded.
		/// </summary>
		internal delegate bool ConvertPositionDelegate(VDevice device, bool isTouch, float x, float y, out float bx, out float by);

		private bool send;
		/// <summary>
		/// Set by the ABS constructor. Until then OnInputEvent skips all mouse-position and touch
		/// atoms.
		/// </summary>
		private ConvertPositionDelegate ConvertPosition;
		/// <summary>
		/// Queues the atom for the chosen receiver and flags the Z pass to send.
		/// </summary>
		private void Send(EventAtom atom)
		{
			send = true;

			if (iaReceiver == InteractionReceivers.ANC)
				eaStorage.QueueForANC(atom);
			else if (iaReceiver == InteractionReceivers.UDP)
				eaStorage.QueueForUDP(atom);
		}

		public OptimzationBanReason GetReason()
		{
			return OptimzationBanReason.Rendering;
		}

		/// <summary>
		/// UDP is 0 and ANC is 1, matching the int stored in _InteractionReceiver.
		/// </summary>
		public enum InteractionReceivers
		{
			UDP,
			ANC
		}

		/// <summary>
		/// Render node for the rectangle. It draws the mesh, supplies screen-aligned transforms,
		/// converts positions, binds touches to output slots and answers ray hits against the mesh.
		/// </summary>
		protected class ABS : GestureBase.ABS, IAbsWorld, IAbsBaseExt, IAbsBase, IAbsView, IAbsProjection, IAbsViewport, IAbsRenderSetup, IRayIntersection
		{
			/// <summary>
			/// Each touch gets a small integer id. ids mirrors the values in touches so the lowest
			/// free id can be found quickly.
			/// </summary>
			private Dictionary<Touch, int> touches = new Dictionary<Touch, int>();
			private HashSet<int> ids = new HashSet<int>();

			internal InteractionRect iaRect;

			/// <summary>
			/// The orthographic box spans -0.5..0.5, exactly the unit rectangle, so in
			/// screen-aligned mode the rectangle fills the viewport. The view from z=30 looking at
			/// the origin sits within the 1..10000 depth range.
			/// </summary>
			protected SlimDX.Matrix projM = SlimDX.Matrix.OrthoOffCenterRH(-.5f, .5f, -.5f, .5f, 1, 10000);
			protected static SlimDX.Matrix worldM = MatrixEx.Identity;
			protected static SlimDX.Vector3 viewD = new SlimDX.Vector3(0.0f, 0.0f, -1.0f);
			protected static SlimDX.Vector3 viewP = new SlimDX.Vector3(0.0f, 0.0f, 30f);
			protected static SlimDX.Matrix viewM = SlimDX.Matrix.LookAtRH(new SlimDX.Vector3(0.0f, 0.0f, 30f), new SlimDX.Vector3(0.0f, 0.0f, 0.0f), new SlimDX.Vector3(0.0f, 1.0f, 0.0f));

			public ABS(InteractionRect interactiveWebBrowser) : base(interactiveWebBrowser)
			{
				iaRect = interactiveWebBrowser;

				// Hands the owner its position converter; OnInputEvent cannot convert positions
				// before this runs.
				iaRect.ConvertPosition = new ConvertPositionDelegate(ConvertPosition);
			}

			private static SlimDX.Color4 Color4_Zero = new SlimDX.Color4(0, 0, 0, 0);
			private static SlimDX.Color4 Color4_One = new SlimDX.Color4(1, 1, 1, 1);

			/// <summary>
			/// Sets the transforms and draws in one step. It returns false, skipping both, when the
			/// device is neither filtered nor set to render unfiltered.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (!device.IsFiltered && !device.RenderUnfiltered)
					return false;

				SetupRenderRect(renderer, device);

				PureRenderRect(renderer, device);

				return true;
			}

			/// <summary>
			/// Uses the same device test as Setup, so transforms are only restored when they were
			/// set.
			/// </summary>
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (!device.IsFiltered && !device.RenderUnfiltered)
					return;

				RestoreRenderRect(renderer, device);
			}

			protected virtual void SetupRenderRect(VRenderer renderer, VDevice device)
			{
				device.VRS.World.Setup(this);
				device.VRS.View.Setup(this);
				device.VRS.Viewport.Setup(this);
				device.VRS.Projection.Setup(this);
			}

			protected virtual void PureRenderRect(VRenderer renderer, VDevice device)
			{
				// Draws subset 0 only while the mesh resource exists and is valid.
				if (iaRect.resRect != null && iaRect.resRect.IsValid)
				{
					device.VRS.Apply();

					SetCached(device.GfxState, -1);
					iaRect.resRect.DrawSubset(0, 0);
				}
			}

			protected virtual void RestoreRenderRect(VRenderer renderer, VDevice device)
			{
				device.VRS.World.Restore();
				device.VRS.View.Restore();
				device.VRS.Viewport.Restore();
				device.VRS.Projection.Restore();
			}

			/// <summary>
			/// Four cases. For screen-aligned mouse input, the cluster-wide fraction is rescaled to
			/// the pipe viewport. Example: render width 1920, pipe X 960, width 960, x 0.75 gives
			/// 0.75*1920/960 - 960/960 = 0.5. For screen-aligned touch, coordinates pass through
			/// unchanged. Otherwise the point is mapped onto the local XY plane and shifted.
			/// </summary>
			private bool ConvertPosition(VDevice device, bool isTouch, float x, float y, out float bx, out float by)
			{
				if (!isTouch)
				{
					if (iaRect.screenAligned)
					{
						Viewport render_vp = device.RenderSetupClusterViewportP;
						Viewport pipe_vp = RetrieveAbsoluteViewport(false, device, true);

						bx = x * render_vp.Width / pipe_vp.Width - (float)pipe_vp.X / (float)pipe_vp.Width;
						by = y * render_vp.Height / pipe_vp.Height - (float)pipe_vp.Y / (float)pipe_vp.Height;

						return true;
					}
					else
					{
						bool valid;
						SlimDX.Vector3 p;

						valid = MapTouchToLocalPlane(device, x, y, MappingPlane.XY, out p);

						// Shifts local -0.5..0.5 to 0..1 and flips Y, so local y 0.5 (the top
						// edge) becomes 0.
						bx = p.X + 0.5f;
						by = -p.Y + 0.5f;

						return valid;
					};
				}
				else
				{
					if (iaRect.screenAligned)
					{
						bx = x;
						by = y;
						return true;
					}
					else
					{
						bool valid;
						SlimDX.Vector3 p;

						valid = MapTouchToLocalPlane(device, x, y, MappingPlane.XY, out p);

						bx = p.X + 0.5f;
						by = -p.Y + 0.5f;

						return valid;
					};
				}
			}

			/// <summary>
			/// Rejects main touches and any touch whose group shares no bit with GroupFilter.
			/// </summary>
			public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
			{
				if (type == Touch.TouchType.MainTouch)
					return false;

				if ((iaRect.GroupFilter & touchGroup) == TouchGroup.None)
					return false;

				return true;
			}

			public override GestureMappingType GetGestureMappingType()
			{
				if (iaRect.screenAligned)
					return GestureMappingType.ScreenSpace;
				else
					return GestureMappingType.ObjectSpace;
			}

			/// <summary>
			/// Checks the id map filled by TouchHasBegun, not the output slots.
			/// </summary>
			public override bool HasBoundTouch(Touch touch)
			{
				return touches.ContainsKey(touch);
			}

			public bool HasAnyBoundTouch()
			{
				return touches.Count > 0;
			}

			/// <summary>
			/// Binds the touch to an output slot, when one is available, before the base handles
			/// the begin.
			/// </summary>
			public override void HandleTouchBegin(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry)
			{
				TryAddTouch(renderer, teEntry);

				base.HandleTouchBegin(renderer, teEntry);
			}

			public override void HandleTouchUpdate(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry)
			{
				// A touch that found no free slot when it began is retried on every update, so it
				// takes over a slot as soon as one is freed.
				var touchPropertySet = iaRect.GetTouch(teEntry.Touch);
				if (touchPropertySet != null)
				{
					float bx, by;

					ConvertPosition(renderer.Device, true, teEntry.X, teEntry.Y, out bx, out by);

					((touchPropertySet.IsActive.VProperty as VBoolean)).SetValue(true);
					((touchPropertySet.X.VProperty as VSingle)).SetValue(bx);
					((touchPropertySet.Y.VProperty as VSingle)).SetValue(by);
					((touchPropertySet.Pressure.VProperty as VSingle)).SetValue(teEntry.Pressure);
					iaRect.hasUpdatedValues = true;
				}
				else
				{
					TryAddTouch(renderer, teEntry);
				}

				base.HandleTouchUpdate(renderer, teEntry);
			}

			public override void HandleTouchRemove(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
			{
				// RemoveTouch already clears IsActive and sets the update flag; the same is done
				// again for the returned slot.
				var touchPropertySet = iaRect.RemoveTouch(teEntry.Touch);
				if (touchPropertySet != null)
				{
					((touchPropertySet.IsActive.VProperty as VBoolean)).SetValue(false);
					iaRect.hasUpdatedValues = true;
				}

				base.HandleTouchRemove(renderer, teEntry, isCanceled);
			}

			/// <summary>
			/// Binds the touch only when CanAddTouch allows it, then writes the converted position,
			/// pressure and the active flag into the new slot.
			/// </summary>
			private void TryAddTouch(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry)
			{
				if (iaRect.CanAddTouch(teEntry.Touch))
				{
					float bx, by;

					ConvertPosition(renderer.Device, true, teEntry.X, teEntry.Y, out bx, out by);

					var touchPropertySet = iaRect.AddTouch(teEntry.Touch);
					((touchPropertySet.IsActive.VProperty as VBoolean)).SetValue(true);
					((touchPropertySet.X.VProperty as VSingle)).SetValue(bx);
					((touchPropertySet.Y.VProperty as VSingle)).SetValue(by);
					((touchPropertySet.Pressure.VProperty as VSingle)).SetValue(teEntry.Pressure);
					iaRect.hasUpdatedValues = true;
				}
			}

			/// <summary>
			/// Clears the id maps after the base releases its touches; the output slots are not
			/// touched here.
			/// </summary>
			public override void ReleaseAllTouches()
			{
				base.ReleaseAllTouches();

				touches.Clear();
				ids.Clear();
			}

			/// <summary>
			/// Gives a new touch the lowest id from 0 to 31 that is not in use. When all 32 are
			/// taken, the touch gets no id.
			/// </summary>
			protected override void TouchHasBegun(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry)
			{
				if (iaRect == null || iaRect._Interaction.Value == (int)InteractiveWebBrowser.InteractionFlags.Mouse)
					return;

				Touch touch = teEntry.Touch;

				if (touches.ContainsKey(teEntry.Touch))
					return;

				int id;
				for (id = 0; id < 32; id++)
				{
					if (!ids.Contains(id))
						break;
				}

				if (id == 32)
					return;

				touches.Add(touch, id);
				ids.Add(id);
			}

			protected override void TouchHasMoved(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry)
			{
				Touch touch = teEntry.Touch;

				int id;
				touches.TryGetValue(touch, out id);
			}

			/// <summary>
			/// Frees the touch's id so the next new touch can reuse it.
			/// </summary>
			protected override void TouchHasEnded(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
			{
				Touch touch = teEntry.Touch;

				int id;

				if (!touches.TryGetValue(touch, out id))
					return;

				touches.Remove(touch);
				ids.Remove(id);
			}

			#region IAbsBase
			public virtual RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.None)
			{
				return RenderSetup.RenderSetupFlags(currentFlags);
			}
			#endregion

			#region IAbsWorld
			/// <summary>
			/// In screen-aligned mode the fixed identity world matrix replaces the inherited world
			/// transform.
			/// </summary>
			public void ApplyWorld(VDevice device)
			{
				if (iaRect.screenAligned)
					device.GfxState.SetMs2Ws(ref worldM);
				else
					World.ApplyWorld(device);
			}

			public GeoSystem GetGeoSystem
			{
				get
				{
					return World.GetGeoSystem;
				}
			}

			public SlimDX.Matrix WorldMatrix
			{
				get
				{
					if (iaRect.screenAligned)
						return worldM;
					else
						return World.WorldMatrix;
				}
			}
			#endregion

			#region IAbsProjection
			/// <summary>
			/// A NoRenderSetup request is replaced by this node's own render setup flags. The
			/// screen-aligned projection is the fixed projM, and the device then adjusts whichever
			/// matrix is chosen.
			/// </summary>
			public SlimDX.Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
			{
				RenderSetupManipulator use;

				if (allowedSetup.HasFlag(RenderSetupManipulator.NoRenderSetup))
					use = RenderSetupFlags();
				else
					use = allowedSetup;

				SlimDX.Matrix pm = projM;

				if (!iaRect.screenAligned)
					pm = Projection.GetProjectionMatrix(device, use, viewport);

				if (device != null)
					return device.GetTransform(pm, TransformState.Projection, use, viewport);
				else
					return pm;
			}

			/// <summary>
			/// Same flag handling as GetProjectionMatrix, but it sets the transform on the device
			/// instead of returning it.
			/// </summary>
			public void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
			{
				RenderSetupManipulator use;

				if (allowedSetup.HasFlag(RenderSetupManipulator.NoRenderSetup))
					use = RenderSetupFlags();
				else
					use = allowedSetup;

				if (!iaRect.screenAligned)
					Projection.ApplyProjection(device, use);
				else
					device.SetTransformRef(TransformState.Projection, use, ref projM);
			}
			#endregion

			#region IAbsView
			public SlimDX.Matrix ViewMatrix
			{
				get
				{
					if (iaRect.screenAligned)
						return viewM;
					else
						return View.ViewMatrix;
				}
			}

			public SlimDX.Vector3 ViewPosition
			{
				get
				{
					if (iaRect.screenAligned)
						return viewP;
					else
						return View.ViewPosition;
				}
			}

			SlimDX.Matrix IAbsView.ViewOrigin
			{
				get
				{
					if (iaRect.screenAligned)
						return SlimDX.Matrix.Identity;
					else
						return View.ViewOrigin;
				}
			}

			/// <summary>
			/// Same flag handling; in screen-aligned mode the fixed viewM is set on the device.
			/// </summary>
			public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
			{
				RenderSetupManipulator use;

				if (allowedSetup.HasFlag(RenderSetupManipulator.NoRenderSetup))
					use = RenderSetupFlags();
				else
					use = allowedSetup;

				if (iaRect.screenAligned)
					device.SetTransformRef(TransformState.View, use, ref viewM);
				else
					View.ApplyView(device, use);
			}

			public SlimDX.Vector3 ViewDirection
			{
				get
				{
					if (iaRect.screenAligned)
						return viewD;
					else
						return View.ViewDirection;
				}
			}
			#endregion

			#region IAbsViewport
			public Viewport RootViewport
			{
				get
				{
					return Viewport.RootViewport;
				}
			}

			public void ApplyViewport(VDevice device)
			{
				Viewport.ApplyViewport(device);
			}

			public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
			{
				return Viewport.GetViewport(device, inClusterSpace);
			}

			public bool Cleared
			{
				get { return Viewport.Cleared; }
				set { Viewport.Cleared = value; }
			}

			public Viewport ViewportD3D
			{
				get { return Viewport.ViewportD3D; }
			}


			public Zalrafen.Kernel.Layers.LayoutEngine Layoutengine
			{
				get { return Viewport.Layoutengine; }
			}
			#endregion

			#region IRayIntersection
			/// <summary>
			/// x and y are fractions of the cluster viewport. It builds a picking ray, tests it
			/// against the mesh bounding box and, unless onlyBoundingVolumes is set, against the
			/// mesh itself. It returns the projected depth and world position of the hit. Misses
			/// return NaN outputs; exceptions are logged and return zero vectors.
			/// </summary>
			public bool FindIntersection(VDevice device, float x, float y, float closestFoundZ, bool onlyBoundingVolumes, out float zDepth, out SlimDX.Vector3 worldPosition)
			{
				SlimDX.Vector3 screenPosition = new SlimDX.Vector3(float.NaN, float.NaN, float.NaN);
				zDepth = float.NaN;
				worldPosition = new SlimDX.Vector3(float.NaN, float.NaN, float.NaN);

				if (iaRect.resRect == null || !iaRect.resRect.IsValid)
					return false;

				try
				{
					SlimDX.Matrix WorldMatrix = RetrieveAbsoluteWorldMatrix(false);
					SlimDX.Matrix ProjectionMatrix = RetrieveAbsoluteProjectionMatrix(false, device, false, null);
					SlimDX.Matrix ViewMatrix = RetrieveAbsoluteViewMatrix(false);

					Viewport vp;
					// In Render setup mode the cluster preview viewport is the reference size;
					// otherwise the device's cluster viewport is used.
					if (Zalrafen.Kernel.Sys.MachineManager.LocalInternal[iaRect.Site.PipeIndexPositive].RenderSetupMode == Zalrafen.Kernel.Gfx.VRenderSetupMode.Render)
						vp = Zalrafen.Kernel.Sys.MachineManager.LocalInternal[iaRect.Site.PipeIndexPositive].RenderSetup.ClusterPreviewViewport;
					else
						vp = device.RenderSetupClusterViewport;

					var pipe_vp = RetrieveAbsoluteViewport(false, device, true);

					// Converts the fraction to pixels. Example: x 0.25 on a 1920-wide viewport
					// gives 480, which is then required to fall inside the pipe viewport.
					SlimDX.Vector2 coord = new SlimDX.Vector2(x * vp.Width, y * vp.Height);

					if (coord.X < pipe_vp.X || coord.X > (pipe_vp.X + pipe_vp.Width) ||
						coord.Y < pipe_vp.Y || coord.Y > (pipe_vp.Y + pipe_vp.Height))
					{
						return false;
					}

					// Unprojecting the same pixel at depths 0 and 1 with the world matrix included
					// gives the near and far points in the rectangle's object space.
					SlimDX.Vector3 near = Zalrafen.Kernel.Tools.VMath.Unproject(new SlimDX.Vector3(coord.X, coord.Y, 0), pipe_vp, ProjectionMatrix, ViewMatrix, WorldMatrix);
					SlimDX.Vector3 far = Zalrafen.Kernel.Tools.VMath.Unproject(new SlimDX.Vector3(coord.X, coord.Y, 1), pipe_vp, ProjectionMatrix, ViewMatrix, WorldMatrix);

					far -= near;

					// BoundingBox-Test

					float dist = -1;

					SlimDX.Vector3 distanceVector;

					int pass = 0;

					SlimDX.Vector3 bbMin;
					SlimDX.Vector3 bbMax;
					iaRect.resRect.GetBoundingBox(pass, out bbMin, out bbMax);

					if (!SlimDX.BoundingBox.Intersects(new SlimDX.BoundingBox(bbMin, bbMax), new SlimDX.Ray(near, far), out dist))
					{
						screenPosition = new SlimDX.Vector3(float.NaN, float.NaN, float.NaN);
						worldPosition = new SlimDX.Vector3(float.NaN, float.NaN, float.NaN);
						return false;
					}

					// Rescales the hit distance to a fraction of the near-to-far vector, so near +
					// far * dist is the hit point.
					dist /= far.Length();

					distanceVector = near + far * dist;
				
					SlimDX.Matrix mat = SlimDX.Matrix.Multiply(WorldMatrix, SlimDX.Matrix.Multiply(ViewMatrix, ProjectionMatrix));
					screenPosition = SlimDX.Vector3.Project(distanceVector, pipe_vp.X, pipe_vp.Y, pipe_vp.Width, pipe_vp.Height, 0f, 1f, mat);

					// A hit lying behind a closer hit already found, or beyond the far plane, is
					// rejected.
					if (screenPosition.Z > closestFoundZ || screenPosition.Z > 1f)
					{
						screenPosition = new SlimDX.Vector3(float.NaN, float.NaN, float.NaN);
						worldPosition = new SlimDX.Vector3(float.NaN, float.NaN, float.NaN);
						return false;
					}

					if (!onlyBoundingVolumes)
					{
						if (!iaRect.resRect.MeshSubsetIntersected(near, far, pass, 0, out dist))
						{
							screenPosition = new SlimDX.Vector3(float.NaN, float.NaN, float.NaN);
							worldPosition = new SlimDX.Vector3(float.NaN, float.NaN, float.NaN);
							return false;
						}

						distanceVector = near + far * dist;

						screenPosition = SlimDX.Vector3.Project(distanceVector, pipe_vp.X, pipe_vp.Y, pipe_vp.Width, pipe_vp.Height, 0f, 1f, mat);

						if (screenPosition.Z > closestFoundZ || screenPosition.Z > 1f)
						{
							screenPosition = new SlimDX.Vector3(float.NaN, float.NaN, float.NaN);
							worldPosition = new SlimDX.Vector3(float.NaN, float.NaN, float.NaN);
							return false;
						}
					}

					zDepth = screenPosition.Z;
					// The hit was computed in object space, so the world matrix converts it to
					// world space.
					worldPosition = SlimDX.Vector3.TransformCoordinate(distanceVector, WorldMatrix);
				}
				catch (Exception exception)
				{
					string msg = string.Format(SR.E20604, Linkable.Name, exception.Message);
					VLog.Error("", msg, VPopup.Never);
					screenPosition = SlimDX.Vector3.Zero;
					worldPosition = SlimDX.Vector3.Zero;
					return false;
				}

				return true;
			}

			/// <summary>
			/// Hit test for a touch ray. Near-plane touches are never hit. For view rays, the ray
			/// is taken in object space and tested against the bounding box, then against the mesh
			/// unless onlyBoundingVolumes is set.
			/// </summary>
			public bool FindIntersection(VDevice device, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry, float closestFoundZ,
										 bool onlyBoundingVolumes, out float zDepth, out SlimDX.Vector3 worldPosition)
			{
				worldPosition = SlimDX.Vector3.Zero;
				zDepth = float.NaN;

				if (iaRect.resRect == null || !iaRect.resRect.IsValid)
					return false;

				SlimDX.Matrix WorldMatrix = RetrieveAbsoluteWorldMatrix(false);

				if (teEntry.IntersectMode == TouchMethodEnum.NearPlane)
					return false;

				int pass = 0;

				SlimDX.Vector3 bbMin;
				SlimDX.Vector3 bbMax;
				iaRect.resRect.GetBoundingBox(pass, out bbMin, out bbMax);

				if (teEntry.IntersectMode == TouchMethodEnum.ViewRay || teEntry.IntersectMode == TouchMethodEnum.ViewRayRange)
				{
					SlimDX.Vector3 vecFrom, vecDirection;

					teEntry.GetRayVectorsInObjectSpace(ref WorldMatrix, out vecFrom, out vecDirection);

					float range;

					if (!SlimDX.BoundingBox.Intersects(new SlimDX.BoundingBox(bbMin, bbMax), new SlimDX.Ray(vecFrom, vecDirection), out range))
						return false;

					if (!onlyBoundingVolumes && !iaRect.resRect.MeshSubsetIntersected(vecFrom, vecDirection, pass, 0, out range))
						return false;

					// The range is turned into a fraction of the direction vector, and that
					// fraction is what gets compared with teEntry.Range and closestFoundZ and
					// returned as zDepth.
					range /= vecDirection.Length();

					if (teEntry.IntersectMode == TouchMethodEnum.ViewRayRange && range > teEntry.Range)
						return false;

					if (range > closestFoundZ)
						return false;

					zDepth = range;
					worldPosition = SlimDX.Vector3.TransformCoordinate(vecFrom + vecDirection * range, WorldMatrix);
					return true;
				}

				return false;
			}
			#endregion
		}
	}
}
