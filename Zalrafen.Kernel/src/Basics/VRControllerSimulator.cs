/*
 * Simulates a VR controller as a scene component: either it publishes its own world transform and
 * trigger state to the pipe's VR touch manager, or, in Client mode, it takes both from the latest
 * VR touch input. ValidateComponent2 copies property values into plain fields when group A
 * changes. It also drives TriggerPressed and queues TriggerBegin and TriggerEnd on each change.
 * The nested ABS node reads those fields in Validate2 whenever world, view or inactive state is
 * invalid, and writes touch data under an internal id. In Client mode it also sets
 * touchedByServer, which a later Z validation copies into TriggerPressed.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Input;
using Vector3 = SlimDX.Vector3;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;

namespace Zalrafen.Basics
{
	[MetaData]
	/// <summary>
	/// Virtual 3D position in space, that can be used for touch detection in 3D space.
	/// </summary>
	public class VRControllerSimulator : VSingleLinkable,
      IValueGenerator, IGlobalComponent, IManagedCategories, IDoNotOptimize
	{
		#region Private Members
		/// <summary>
		/// Working copies of the property values, refreshed only when group A is validated and read
		/// by the ABS node; passive mirrors Client, touchedByServer is written by the ABS node, and
		/// wasTriggered keeps the last TriggerPressed for edge detection.
		/// </summary>
		bool passive = false;
		bool touched = false;
		bool touchedByServer = false;
		VStaticEvent _TriggerBegin;
		VStaticEvent _TriggerEnd;
		bool wasTriggered = false;

		TouchGroup touchGroups;
		TouchMethodEnum touchMethod;
		float range;
		float gravity;
		int id = 0;
		#endregion

		/// <summary>
		/// Equals 1024, so internal ids are user ids shifted above 1023, for example user id 5
		/// becomes 1029.
		/// </summary>
		static int U2I_OFFSET = 0b10000000000;

		/// <summary>
		/// Only the upper bound is checked: 1023 maps to 2047, while 1024 or more throws.
		/// </summary>
		public static int UserToInternalID(int userID)
		{
			if (userID >= U2I_OFFSET)
				throw new ArgumentOutOfRangeException("Parameter userID must be < 1024 !");
			return userID + U2I_OFFSET;
		}

		/// <summary>
		/// Inverse of UserToInternalID, for example 1029 gives 5; values below 1024 throw.
		/// </summary>
		public static int InternalToUserID(int internalID)
		{
			if (internalID < U2I_OFFSET)
				throw new ArgumentOutOfRangeException("Parameter internalID must be >= 1024 !");
			return internalID - U2I_OFFSET;
		}

		/// <summary>
		/// A carries the touch and mode settings read in ValidateComponent2, and Z is the group
		/// that repeats the client-mode update there.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A | BGroup.Z;
			}
		}

		public override bool CanCollapseContent
		{
			get
			{
				return true;
			}
		}

    #region Properties

		protected VInt32 _Id;
		[Sort(19, 0)]
		[VCategory("Touch")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 1023)]
    public int Id
    {
      get { return _Id.Value; }
      set { _Id.SetValue(value); }
		}

		protected VInt32 _TouchGroups;
		[Sort(20, 0)]
		[VCategory("Touch")]
		[System.ComponentModel.DefaultValue(TouchGroup.ALL)]
		[MinMax((int)TouchGroup.None, (int)TouchGroup.ALL)]
		public TouchGroup TouchGroups
		{
			get { return (TouchGroup)_TouchGroups.Value; }
			set { _TouchGroups.SetValue((int)value); }
		}

		protected VInt32 _TouchMethod;
		[Sort(21, 0)]
		[VCategory("Touch")]
		[System.ComponentModel.DefaultValue(TouchMethodEnum.OBB)]
		public TouchMethodEnum TouchMethod
		{
			get { return (TouchMethodEnum)_TouchMethod.Value; }
			set { _TouchMethod.SetValue((int)value); }
		}

		protected VBoolean _TouchTrigger;
		[Sort(22, 0)]
		[VCategory("Touch")]
		[System.ComponentModel.DefaultValue(false)]
		public bool TouchTrigger
		{
			get { return _TouchTrigger.Value; }
			set {_TouchTrigger.SetValue(value); }
		}

		protected VSingle _TouchRange;
		[Sort(23, 0)]
		[VCategory("Touch")]
		[System.ComponentModel.DefaultValue(2.0f)]
		public float TouchRange
		{
			get { return _TouchRange.Value; }
			set { _TouchRange.SetValue(value); }
		}

		protected VSingle _TouchGravity;
		[Sort(24, 0)]
		[VCategory("Touch")]
		[System.ComponentModel.DefaultValue(0.1f)]
		public float TouchGravity
		{
			get { return _TouchGravity.Value; }
			set { _TouchGravity.SetValue(value); }
		}


    protected VBoolean _Client;
    [Sort(1, 0)]
    [VCategory("Mode")]
    [System.ComponentModel.DefaultValue(false)]
    public bool Client
    {
      get { return _Client.Value; }
      set { _Client.SetValue(value); }
    }

		protected VBoolean _TriggerPressed;
		[VBindable(VBindableSupport.Source)]
		[Sort(1, 0)]
		[VCategory("Touch")]
		public bool TriggerPressed
		{
			get { return _TriggerPressed.Value; }
			set { _TriggerPressed.SetValue(value); }
		}

    #endregion

		#region Constructor
		/// <summary>
		/// Settings are created in group A so that changing them triggers the A branch of
		/// validation; TriggerPressed and both events live in group a, which validation adds to its
		/// result when TriggerPressed changes.
		/// </summary>
		public VRControllerSimulator(VSite site, string name)
		  : base(site, name)
		{
			_Id = new VInt32( BGroup.A, this, 0);
			_TouchMethod = new VInt32(BGroup.A, this, (int)TouchMethodEnum.OBB);
			_TouchGroups = new VInt32(BGroup.A, this, (int)TouchGroup.ALL);
			_TouchTrigger = new VBoolean(BGroup.A, this, false);
			_TouchRange = new VSingle(BGroup.A, this, 2.0f);
			_TouchGravity = new VSingle(BGroup.A, this, 0.1f);
			_Client = new VBoolean(BGroup.A, this, false);

			_TriggerPressed = new VBoolean(BGroup.a, this, false);

			_TriggerBegin = new VStaticEvent(BGroup.a, this, "TriggerBegin", "Touch", "", "*");
			_TriggerEnd = new VStaticEvent(BGroup.a, this, "TriggerEnd", "Touch", "", "*");
		}
		#endregion

		#region Serialization
		/// <summary>
		/// The write order after version 1 is the layout Deserialize reads back, item by item, so
		/// both lists must stay in step.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			/*0*/serializer.Write(this._Id);
			/*1*/serializer.Write(this._TouchMethod);
			/*2*/serializer.Write(this._TouchTrigger);
			/*3*/serializer.Write(this._TouchRange);
			/*4*/serializer.Write(this._TouchGravity);
			/*5*/serializer.Write(this._TouchGroups);
		    /*6*/serializer.Write(_Client);

		    /*7*/serializer.Write(_TriggerPressed);
			/*8*/serializer.Write(_TriggerBegin);
			/*9*/serializer.Write(_TriggerEnd);
		}

		/// <summary>
		/// Reads the same ten objects in the exact order Serialize wrote them; each cast assumes
		/// that order.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
          _Id = (VInt32)deserializer.ReadObject();
			_TouchMethod = (VInt32)deserializer.ReadObject();
			_TouchTrigger = (VBoolean)deserializer.ReadObject();
			_TouchRange = (VSingle)deserializer.ReadObject();
			_TouchGravity = (VSingle)deserializer.ReadObject();
			_TouchGroups = (VInt32)deserializer.ReadObject();
          _Client = (VBoolean)deserializer.ReadObject();
			_TriggerPressed = (VBoolean)deserializer.ReadObject();
			_TriggerBegin = (VStaticEvent)deserializer.ReadObject();
			_TriggerEnd = (VStaticEvent)deserializer.ReadObject();
		}
		#endregion

		#region Validation
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// Clamping keeps UserToInternalID from throwing later, for example an Id of 2000
				// is used as 1023, giving internal id 2047.
				id = VMath.ClipToBounds(_Id.Value, 0, 1023);

				passive = _Client.Value;
				touched = _TouchTrigger.Value;
				touchGroups = (TouchGroup)_TouchGroups.Value;
				touchMethod = (TouchMethodEnum)_TouchMethod.Value;
				range = _TouchRange.Value;
				gravity = _TouchGravity.Value;

				// A client follows the state reported by touch input, and otherwise the
				// TouchTrigger setting is used; when SetValue reports a change, group a is added
				// to the returned groups.
				if (this._TriggerPressed.SetValue(passive ? this.touchedByServer : this.touched))
					groups |= BGroup.a;
			}

			if ((groups & BGroup.Z) != 0)
			{
				if(_Client.Value)
				{
					// Invalidating World makes the ABS node run Validate2 again, so the latest
					// touch is polled on each Z pass.
					if (absNodes != null)
						absNodes.Invalidate(AbsGroup.World);
					if (this._TriggerPressed.SetValue(this.touchedByServer))
						groups |= BGroup.a;
				}
			}

			if((groups & (BGroup.A| BGroup.Z)) != 0)
			{
				// Edge detection: false to true queues TriggerBegin, true to false queues
				// TriggerEnd, and a steady state fires nothing.
				if (wasTriggered != _TriggerPressed.Value)
				{
					if (wasTriggered)
						this._TriggerEnd.EnqueueFire(EventArgs.Empty);
					else
						this._TriggerBegin.EnqueueFire(EventArgs.Empty);
					wasTriggered = _TriggerPressed.Value;
				}
			}

			return groups;
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}
		#endregion

		#region ABS-Node Class
		/// <summary>
		/// Render-side node that feeds the touch manager and can replace the inherited world
		/// transform with a teleported or client-supplied matrix.
		/// </summary>
		class ABS : AbsNode, IAbsWorld, IAbsView
		{
			VRControllerSimulator sim;

			bool teleported = false;
			Matrix passivWorld = Matrix.Identity;
			Matrix teleportedWorld = Matrix.Identity;

			/// <summary>
			/// Internal id registered on the previous pass, so that changing Id removes the old
			/// simulated controller before writing under the new one.
			/// </summary>
			int? lastID = null;

			public ABS(VRControllerSimulator sim)
			  : base(sim)
			{
				this.sim = sim;
			}

			/// <summary>
			/// Three cases: the inherited world when local and not teleported, teleportedWorld when
			/// local and teleported, and passivWorld in Client mode.
			/// </summary>
			Matrix IAbsWorld.WorldMatrix
			{
				get
				{
					if (!sim.passive)
					{
						if (!teleported)
							return this.World.WorldMatrix;
						else
							return teleportedWorld;
					}
					else
						return passivWorld;
				}
			}

      public GeoSystem GetGeoSystem { get { return World.GetGeoSystem; } }

			void IAbsWorld.ApplyWorld(VDevice device)
			{
				if (!sim.passive)
				{
					if (!teleported)
						this.World.ApplyWorld(device);
					else
						device.GfxState.SetMs2Ws(ref teleportedWorld);
				}
				else
					device.GfxState.SetMs2Ws(ref passivWorld);
			}

			public Matrix ViewMatrix { get { return View.ViewMatrix; } }
			public Vector3 ViewDirection { get { return View.ViewDirection; } }
			public Vector3 ViewPosition { get { return View.ViewPosition; } }
			public Matrix ViewOrigin { get { return View.ViewOrigin; } }
			public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup) { View.ApplyView(device, allowedSetup); }

			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked && (InvalidGroups & (AbsGroup.World | AbsGroup.View | AbsGroup.Inactive)) != 0)
				{
					if (!Inactive)
					{
						// sim.id was already clamped to 0..1023 during component validation, so
						// this conversion stays in range.
						int internalID = VRControllerSimulator.UserToInternalID( sim.id );
						var notifier = MachineManager.LocalInternal[sim.Site.PipeIndexPositive].vrTouchManager;

						if (lastID.HasValue && lastID.Value != internalID)
							notifier.RemoveSimController(lastID.Value);
						lastID = internalID;

						if (!sim.passive)
						{
							Matrix world = this.World.WorldMatrix;
							Matrix view = this.View.ViewOrigin;

							// With an identity view origin the world matrix is used unchanged;
							// otherwise it is multiplied by the inverse origin to express it
							// relative to that origin, and the result is kept for rendering as
							// teleportedWorld.
							if (!view.IsIdentity)
							{
								view = Matrix.Invert(view);
								world = world * view;

								teleported = true;
								teleportedWorld = world;
							}
							else
								teleported = false;

							var trackerInfo = new TrackedDeviceInfo();
                            trackerInfo.matrix = Matrix44A.FromSlim(ref world);
                            // Bit 0 carries the TouchTrigger setting, and the triggermask of 1
                            // below selects exactly that bit.
                            trackerInfo.buttonsPressed = (UInt32)(sim.touched ? 1 : 0);

							var options = new VrTouchConfig();
							options.gravity = sim.gravity;
							options.group = sim.touchGroups;
							options.method = sim.touchMethod;
							options.range = sim.range;
							options.triggermask = (uint)(1);

							notifier.Write(
								internalID,
								options,
								trackerInfo,
								false);
						}
						else
						{
							// Input may be keyed by either form of the id, so the internal id is
							// tried first and then the user id, for example 1029 and then 5.
							var touch = renderer.InputManager.GetLatestVRTouch(internalID);
							if (touch.IsEmpty)
								touch = renderer.InputManager.GetLatestVRTouch(InternalToUserID(internalID));

							if (!touch.IsEmpty)
							{
								passivWorld = touch.TouchMatrix;

								var trackerInfo = new TrackedDeviceInfo();
								Matrix touchMatrix = touch.TouchMatrix;
                                trackerInfo.matrix = Matrix44A.FromSlim(ref touchMatrix);
                                trackerInfo.buttonsPressed = touch.ButtonsPressed;

                                VrTouchConfig options = new VrTouchConfig();
								options.gravity = touch.Gravity;
								options.group = (TouchGroup)touch.TouchGroups;
								options.method = touch.IntersectMode;
								options.range = touch.Range;
								options.triggermask = touch.TriggerButtonMask;

								// Any pressed button inside the trigger mask counts, for example
								// pressed 0b110 with mask 0b010 gives true.
								sim.touchedByServer = (trackerInfo.buttonsPressed & options.triggermask) != 0;

								notifier.Write(
									internalID,
									options,
									trackerInfo,
									true);
							}
						}
					}

					// While teleported the world is invalidated again on every pass, so the
					// origin-relative matrix is recomputed whenever Validate2 next runs.
					if ((InvalidGroups & AbsGroup.InactiveWorld) != 0 || teleported)
						this.InvalidateWorld();
				}
			}
			/// <summary>
			/// In Client mode or when teleported, this node itself is pushed as the world, so its
			/// IAbsWorld members supply the replacement matrix; otherwise the inherited setup
			/// applies. Restore below must take the same branch so that each push is matched.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (sim.passive || teleported)
				{
					device.VRS.World.Setup(this);
					return true;
				}
				else
					return base.Setup(renderer, device, context);
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (sim.passive || teleported)
					device.VRS.World.Restore();
				else
					base.Restore(renderer, device, context);
			}
		}
		#endregion

		#region IValueGenerator Member

		public void Activate(VRenderer renderer, int delay) { 
		}

		/// <summary>
		/// Writes an empty config and a default tracker state under the last clamped id; nothing is
		/// written when the pipe has no touch manager.
		/// </summary>
		public void Deactivate()
		{
			var notifier = MachineManager.LocalInternal[Site.PipeIndexPositive].vrTouchManager;
			if (notifier != null)
			{
				notifier.Write(
					UserToInternalID(id),
					VrTouchConfig.Empty,
					default(TrackedDeviceInfo),
					true);
			}
		}
		#endregion

		#region IGlobalComponent Members

		public void DeviceReset(VRenderer renderer) { }
		public void DeviceCreated(VRenderer renderer) { }
		public void SceneHierarchyModified() { }
		#endregion

		#region IManagedCategories Members
		/// <summary>
		/// Order in which the property categories are listed, with Touch before Mode.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static readonly string[] SORTED = new string[]
			{
				"Touch",
                "Mode",
			};
		public bool CanSort { get { return true; } }
		public string[] GetSortedCats() { return SORTED; }
		public string[] GetDefaultCollapsed() { return null; }
		#endregion

		/// <summary>
		/// Gives hierarchy logic as the reason this component opts out of optimization through
		/// IDoNotOptimize.
		/// </summary>
		public OptimzationBanReason GetReason()
		{
			return OptimzationBanReason.HierarchyLogic;
		}
	}

}
