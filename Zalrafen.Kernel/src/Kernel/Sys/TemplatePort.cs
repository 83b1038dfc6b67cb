/*
 * Exposes template playback as a scene port. The Data text and the transition switches are cached
 * during validation, and a changed Data value can cue a new template automatically. Progress
 * reported back through NotifyTakeInfoEvent drives the Cued, Taken, Presented and Cancelled events
 * and the Count, Current, Duration and Description outputs. CUE cancels any running action
 * processor, requests a template under a fresh take ID and keeps the processor only if it reports
 * no errors. TAKE and the notifications act only on that ID, and CUE and Sync read the cached
 * values from the last validation rather than the live properties.
 */
using System;
using System.Windows.Forms;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Remoting4;
using Zalrafen.Remoting4.Templates;

namespace Zalrafen.Kernel.Sys
{
	[CustomVerbs("Zalrafen.Designer.Wizards.TemplatePortCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	[MetaData]
	public class TemplatePort : ScenePortBase
	{
		#region Variables

		protected VString _Data;
		protected VInt32 _Automatic;
		protected VBoolean _JumpIn;
		protected VBoolean _JumpOut;
		protected VBoolean _SingleTake;
		protected VBoolean _Release;
		protected VBoolean _WithDeactivation;
		protected VBoolean _IgnoreCurrentState;
		protected VBoolean _Async;

		VStaticMethod _Cue;
		VStaticMethod _Take;

		protected VInt32 _Count;
		protected VInt32 _Current;
		protected VSingle _Duration;
		protected VString _Description;

		protected VStaticEvent _Cued;
		protected VStaticEvent _Taken;
		protected VStaticEvent _Presented;
		protected VStaticEvent _Failed;
		protected VStaticEvent _Cancelled;
		#endregion

		#region Overrides

		/// <inheritdoc />
		public override PortFlags PortFlags
		{
			// Adds the Templates flag to whatever flags the base port already reports.
			get { return base.PortFlags | PortFlags.Templates; }
		}

		/// <inheritdoc/>
		public override bool Controllable
		{
			get
			{
				return true;
			}
		}

		protected override BGroup InputGroups
		{
			get
			{
				// Groups A and B carry the editable settings; Z lets ValidateComponent2 refresh
				// the read-only outputs without re-parsing Data.
				return base.InputGroups |
						  BGroup.A |
						  BGroup.B |
						  BGroup.Z;
			}
		}

		public override string HeDisplayName
		{
			get { return ExtendWithOrdinal(base.HeDisplayName, Ordinal); }
		}

		#endregion

		#region Constructors

		public TemplatePort(VSite site, string name)
			: base(site, name)
		{
			// Data is registered in both group A and group B; ValidateComponent2 re-parses it
			// under A and rebuilds the transition options under A or B.
			_Data = new VString(BGroup.A | BGroup.B, this, "");
			// Defaults to Cue and Take, so a new Data value cues on its own and the cue is taken
			// as soon as index 0 is reported.
			_Automatic = new VInt32(BGroup.B, this, (int)(TemplateAutomaticMode.Cue | TemplateAutomaticMode.Take));
			_JumpIn = new VBoolean(BGroup.B, this, false);
			_JumpOut = new VBoolean(BGroup.B, this, false);
			_SingleTake = new VBoolean(BGroup.B, this, false);
			_Release = new VBoolean(BGroup.B, this, false);
			_WithDeactivation = new VBoolean(BGroup.B, this, false);
			_IgnoreCurrentState = new VBoolean(BGroup.B, this, false);
			_Async = new VBoolean(BGroup.B, this, true);

			_Cue = new VStaticMethod(BGroup.B, this, "Cue", "CUE");
			_Take = new VStaticMethod(BGroup.B, this, "Take", "TAKE");

			_Data.Favored = true;
			_Cue.Favored = true;
			_Take.Favored = true;

			// These group z values are outputs only; ValidateComponent2 rewrites them from the
			// action processor and raises z when any of them changes.
			_Count = new VInt32(BGroup.z, this, 0);
			// -1 is the "nothing reported yet" index, matching the private current field after a
			// cue or a cancel.
			_Current = new VInt32(BGroup.z, this, -1);
			_Duration = new VSingle(BGroup.z, this, 0);
			_Description = new VString(BGroup.z, this, "");

			_Cued = new VStaticEvent(BGroup.z, this, "Cued", "Template", Zalrafen.Kernel.MetaData.Nodes.TemplatePort_Event_Cued, "*");
			_Taken = new VStaticEvent(BGroup.z, this, "Taken", "Template", Zalrafen.Kernel.MetaData.Nodes.TemplatePort_Event_Taken, "*");
			_Presented = new VStaticEvent(BGroup.z, this, "Presented", "Template", Zalrafen.Kernel.MetaData.Nodes.TemplatePort_Event_Presented, "*");
			_Failed = new VStaticEvent(BGroup.z, this, "Failed", "Template", Zalrafen.Kernel.MetaData.Nodes.TemplatePort_Event_Failed, "*");
			_Cancelled = new VStaticEvent(BGroup.z, this, "Cancelled", "Template", Zalrafen.Kernel.MetaData.Nodes.TemplatePort_Event_Cancelled, "*");

			_Count.Favored = true;
			_Current.Favored = true;
			_Description.Favored = true;
		}

		#endregion

		#region Properties

		[VBindable]
		[System.ComponentModel.Category("Template")]
		[System.ComponentModel.DefaultValue("")]
		[TextEditor(VTextType.PlainMultiLine, false)]
		[System.ComponentModel.Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		public string Data
		{
			get { return _Data.Value; }
			set { _Data.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.Category("Template")]
		[System.ComponentModel.DefaultValue(TemplateAutomaticMode.Cue|TemplateAutomaticMode.Take)]
		public TemplateAutomaticMode Automatic
		{
			get { return (TemplateAutomaticMode)_Automatic.Value; }
			set {_Automatic.SetValue((int)value); }
		}

		[VBindable]
		[System.ComponentModel.Category("Template")]
		[System.ComponentModel.DefaultValue(false)]
		public bool JumpIn
		{
			get { return _JumpIn.Value; }
			set { _JumpIn.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.Category("Template")]
		[System.ComponentModel.DefaultValue(false)]
		public bool JumpOut
		{
			get { return _JumpOut.Value; }
			set { _JumpOut.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.Category("Template")]
		[System.ComponentModel.DefaultValue(false)]
		public bool SingleTake
		{
			get { return _SingleTake.Value; }
			set { _SingleTake.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.Category("Template")]
		[System.ComponentModel.DefaultValue(false)]
		public bool Release
		{
			get { return _Release.Value; }
			set { _Release.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.Category("Template")]
		[System.ComponentModel.DefaultValue(false)]
		public bool WithDeactivation
		{
			get { return _WithDeactivation.Value; }
			set { _WithDeactivation.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.Category("Template")]
		[System.ComponentModel.DefaultValue(false)]
		public bool IgnoreCurrentState
		{
			get { return _IgnoreCurrentState.Value; }
			set { _IgnoreCurrentState.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.Category("Template")]
		[System.ComponentModel.DefaultValue(true)]
		public bool Async
		{
			get { return _Async.Value; }
			set { _Async.SetValue(value); }
		}

		[VCategory("Template")]
		protected void CUE(object sender, EventArgs e)
		{
			// Any previous template is cancelled before a new one is requested, so only one take
			// ID is live at a time.
			Cancel();

			try
			{
				// A fresh ID per cue lets TAKE and NotifyTakeInfoEvent ignore processors and
				// notifications left over from earlier cues.
				var id = Guid.NewGuid();
				var flags = transitionOptions;

				// Uses the cached options and parsed data from the last validation; data may be
				// null, a Uri or a trimmed string.
				var ap = ((IScenePort)this).Template(flags, data, id);

				// A processor with errors is not activated or stored, so its ID never becomes
				// takeID.
				if (ap != null && !ap.TakeInfo.HasErrors)
				{
					((IScenePort)this).ActivateActionProcessor(ap);
					actionProcessor = ap;
					takeID = id;
					current = -1;
				}

				// Runs whether or not the new processor was accepted.
				ProcessActionProcessor();
			}
			catch (Exception ex)
			{
				// Failures are reported through the Failed event and a log entry with no popup, so
				// the exception does not reach the caller.
				_Failed.EnqueueFire(EventArgs.Empty);
				VLog.Error(this, "Cue failed", ex, VPopup.Never);
			}
		}

		[VCategory("Template")]
		protected void TAKE(object sender, EventArgs e)
		{
			// Only takes when the base port's current processor belongs to this port's latest cue;
			// otherwise the call does nothing.
			if (CurrentActionProcessor != null && CurrentActionProcessor.TakeInfo.ID == takeID)
			{
				try
				{
					((IScenePort)this).Take(takeID);
				}
				catch (Exception ex)
				{
					_Failed.EnqueueFire(EventArgs.Empty);
					VLog.Error(this, "Take failed", ex, VPopup.Never);
				}
			}
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Template")]
		public int Count
		{
			get { return _Count.Value; }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Template")]
		public int Current
		{
			get { return _Current.Value; }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Template")]
		public float Duration
		{
			get { return _Duration.Value; }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Template")]
		public string Description
		{
			get { return _Description.Value; }
		}

		#endregion

		#region Serialization

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			// Serialize base Object
			base.Serialize(serializer, context);
			// Version 5; Deserialize must read the same fields in the same order.
			serializer.WriteVersion(5);

			serializer.Write(_Data);
			serializer.Write(_Automatic);
			serializer.Write(_JumpIn);
			serializer.Write(_JumpOut);
			serializer.Write(_SingleTake);
			serializer.Write(_Release);
			serializer.Write(_WithDeactivation);
			serializer.Write(_IgnoreCurrentState);
			serializer.Write(_Async);
			serializer.Write(_Cue);
			serializer.Write(_Take);
			serializer.Write(_Count);
			serializer.Write(_Current);
			serializer.Write(_Duration);
			serializer.Write(_Description);
			serializer.Write(_Cued);
			serializer.Write(_Taken);
			serializer.Write(_Presented);
			serializer.Write(_Failed);
			serializer.Write(_Cancelled);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			// Deserialize base Object
			base.Deserialize(deserializer, context);
			var version = deserializer.ReadVersion(5);

			// Stores the stream version so it can be looked up after the whole graph has been
			// read.
			deserializer.AddLateData(this, "TemplatePortVersion", version);

			_Data = (VString)deserializer.ReadObject();
			_Automatic = (VInt32)deserializer.ReadObject();
			_JumpIn = (VBoolean)deserializer.ReadObject();
			_JumpOut = (VBoolean)deserializer.ReadObject();
			_SingleTake = (VBoolean)deserializer.ReadObject();
			_Release = (VBoolean)deserializer.ReadObject();

			// Streams older than version 3 lack WithDeactivation and IgnoreCurrentState, so both
			// fall back to false as in the constructor.
			_WithDeactivation = version < 3 ? new VBoolean(BGroup.B, this, false) : (VBoolean)deserializer.ReadObject();
			_IgnoreCurrentState = version < 3 ? new VBoolean(BGroup.B, this, false) : (VBoolean)deserializer.ReadObject();
			// Async only exists from version 4 on; older streams get the constructor default of
			// true.
			_Async = version >= 4 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.B, this, true);

			_Cue = (VStaticMethod)deserializer.ReadObject();
			_Take = (VStaticMethod)deserializer.ReadObject();
			_Count = (VInt32)deserializer.ReadObject();
			_Current = (VInt32)deserializer.ReadObject();
			_Duration = (VSingle)deserializer.ReadObject();
			_Description = (VString)deserializer.ReadObject();
			_Cued = (VStaticEvent)deserializer.ReadObject();
			_Taken = (VStaticEvent)deserializer.ReadObject();
			_Presented = (VStaticEvent)deserializer.ReadObject();
			_Failed = (VStaticEvent)deserializer.ReadObject();
			_Cancelled = (VStaticEvent)deserializer.ReadObject();
		}

		#endregion

		#region Implementation


		/// <summary>
		/// Snapshots taken in ValidateComponent2; setting the public properties has no effect here
		/// until groups A or B are validated.
		/// </summary>
		TransitionOptions transitionOptions;
		TemplateAutomaticMode autoMode;
		bool async;

		/// <summary>
		/// Parsed form of Data: null for blank text, a Uri for an absolute URI, otherwise the
		/// trimmed string.
		/// </summary>
		private object data;
		private Guid takeID;

		IActionProcessor actionProcessor;
		/// <summary>
		/// Last take index reported for takeID; -1 when none.
		/// </summary>
		int current;

		/// <summary>
		/// Only asks the processor to cancel; the fields are cleared later by Canceled when a
		/// negative index is reported.
		/// </summary>
		private void Cancel()
		{
			if (actionProcessor != null)
				actionProcessor.Cancel();
		}

		private void Canceled()
		{
			actionProcessor = null;
			takeID = Guid.Empty;
			current = -1;
		}

		protected override bool Sync
		{
			// Follows the cached async flag, so a change to Async only alters synchronous
			// behaviour after the next group A or B validation.
			get { return !async; }
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			var triggerCue = false;
			// Re-parses Data only when group A is being validated.
			if (groups.HasFlag(BGroup.A))
			{
				var d = Data;
				object n = null;
				if (!string.IsNullOrWhiteSpace(d))
				{
					try
					{
						var uri = new Uri(d.Trim());
						if (uri.IsAbsoluteUri)
							n = uri;
					}
					catch (Exception)
					{
						// Text the Uri constructor rejects, such as "Lower Third", is passed on as
						// the trimmed string.
						n = d.Trim();
					}
				}

				// object.Equals compares by value, so re-validating the same text does not trigger
				// a new cue.
				if (!object.Equals(data, n))
				{
					data = n;
					triggerCue = true;
				}
			}

			if (groups.HasFlag(BGroup.A) || groups.HasFlag(BGroup.B))
			{
				// Rebuilt from scratch each time, so a cleared checkbox also clears its flag.
				var options = (TransitionOptions)0;

				if (_JumpIn.Value)
					options |= TransitionOptions.JumpIn;
				if (_JumpOut.Value)
					options |= TransitionOptions.JumpOut;
				if (_SingleTake.Value)
					options |= TransitionOptions.SingleTake;
				if (_Release.Value)
					options |= TransitionOptions.Release;
				if (_WithDeactivation.Value)
					options |= TransitionOptions.WithDeactivation;
				if (_IgnoreCurrentState.Value)
					options |= TransitionOptions.IgnoreCurrentState;

				this.transitionOptions = options;
				this.autoMode = Automatic;
				this.async = Async;
			}

			// Runs after the options are rebuilt, so an automatic cue uses the settings from this
			// same validation.
			if (triggerCue && autoMode.HasFlag(TemplateAutomaticMode.Cue))
				CUE(this, EventArgs.Empty);

			if (groups.HasFlag(BGroup.A) || groups.HasFlag(BGroup.B) || groups.HasFlag(BGroup.Z))
			{
				// With no processor, Count is 0 and no index is in range, so Duration becomes 0
				// and Description becomes empty.
				var c = actionProcessor != null ? actionProcessor.TakeInfo.Count : 0;
				if (_Count.SetValue(c))
					groups |= BGroup.z;

				if (_Current.SetValue(current))
					groups |= BGroup.z;

				// Only an index within 0..Count-1 has details; for example, with Count 3 and
				// current 3, ti is null and Duration falls back to 0.
				var ti = current >= 0 && current < c ? (TakeDetails?)actionProcessor.TakeInfo[current] : null;

				if (_Duration.SetValue(ti != null ? ti.Value.Duration : 0))
					groups |= BGroup.z;

				if (_Description.SetValue(ti != null ? ti.Value.Message : ""))
					groups |= BGroup.z;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}


		internal override void NotifyTakeInfoEvent(TakeInfo takeInfo, int index)
		{
			// Notifications for any other take ID only reach the base implementation.
			if (takeInfo.ID == takeID)
			{
				current = index;

				// Index 0 means the template is cued; an automatic take is started from here when
				// the mode includes Take.
				if (current == 0)
				{
					_Cued.EnqueueFire(EventArgs.Empty);

					if (autoMode.HasFlag(TemplateAutomaticMode.Take))
						TAKE(this, EventArgs.Empty);
				}
				else if (index < 0)
				{
					// A negative index resets takeID, current and the processor before Cancelled
					// fires, so later notifications for the old ID are ignored.
					Canceled();
					_Cancelled.EnqueueFire(EventArgs.Empty);

				}
				else
				{
					// Positive indices are steps taken; the index is passed along with the event.
					_Taken.EnqueueFire(new VEventArgsInt32(current));

					// The step equal to Count is the last one: with Count 3, indices 1 and 2 fire
					// Taken, and 3 fires both Taken and Presented.
					if (actionProcessor != null && current == actionProcessor.TakeInfo.Count)
						_Presented.EnqueueFire(new VEventArgsInt32(current));
				}
			}
			// The base port is notified for every take ID, including IDs this port ignores.
			base.NotifyTakeInfoEvent(takeInfo, index);
		}
		#endregion
	}
}
