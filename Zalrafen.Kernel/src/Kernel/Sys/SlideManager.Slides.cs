/*
 * Defines two slide kinds that a SlideManager drives, each holding a pivot reference, a state
 * reference and ease-in/ease-out values. VSlideScenePort finds its manager from the links pointing
 * at it and resolves pivot and state against that manager's lists, by object or by saved name. It
 * also forwards its animation's begin, end and present events to the manager. The manager calls
 * back through ISlideManagerSlide: LookupState and LookupPivot check or reassign the references,
 * and the explicit EaseIn/EaseOut return values cached during validation of group B.
 * VSlideModuleRef carries the same pivot, state, ease and Active inputs, but its interface members
 * return null or do nothing.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Runtime.Serialization;
using System.IO.Compression;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Drawing.Design;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.Animation;
using State = Zalrafen.Kernel.Animation.State;

namespace Zalrafen.Kernel.Sys
{
	#region Slide Types
	/*	-–––––––––––––––––––––––––––––––––––––––––––––––––––––––––
		- Combined Types ALT - StateRef, PivotRef, Slide, ModuleRef
		-–––––––––––––––––––––––––––––––––––––––––––––––––––––––––*/

	[MetaData]
	public class VSlideModuleRef : VModuleRef, ISlideManagerSlide
	{
		#region Implementation

		private SlideManager slideManager;

		private VSlideManagerPivot pivot;
		private Zalrafen.Kernel.Animation.State state;

		readonly VObject _Pivot;
		readonly VObject _State;
		protected readonly VSingle _EaseIn;
		protected readonly VSingle _EaseOut;
		protected readonly VBoolean _Active;
		VStaticMethod _JumpPresent;
		VStaticMethod _JumpBegin;


		/// <summary>
		/// Combines the inherited input groups with A, which holds the pivot and state object slots
		/// and the jump methods created in the constructor, and B, which holds the ease values and
		/// Active.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return base.InputGroups |
					BGroup.A |  // Pivot ref etc
					BGroup.B;  // EaseIn/out, Active
			}
		}

		[Localizable(false)]
		public override string HeDisplayName
		{
			get
			{
				// Example: a base name "Slide" with pivot "P1" and no state gives "Slide @ P1,-".
				return string.Format("{0} @ {1},{2}", base.HeDisplayName, pivot != null ? pivot.Name : "-", state != null ? state.Name : "-");
			}
		}

		[VBindable(VBindableSupport.None)]
		[VCategory("Animation")]
		[DefaultValue(null)]
		[Editor("Zalrafen.Designer.Wizards.PivotTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[Visual(VisualFlag.Repaint)]
		public VSlideManagerPivot Pivot
		{
			get { return pivot; }
			// Only a real change invalidates group A and, when a manager is attached, asks it to
			// Update; assigning the same pivot again does nothing.
			set
			{
				if (pivot != value)
				{
					pivot = value;
					Invalidate(BGroup.A);
					if (slideManager != null)
						slideManager.Update();
				}
			}
		}

		[VBindable(VBindableSupport.None)]
		[VCategory("Animation")]
		[DefaultValue(null)]
		[Editor("Zalrafen.Designer.Wizards.StateTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[Visual(VisualFlag.Repaint)]
		public State State
		{
			get { return state; }
			set
			{
				if (state != value)
				{
					state = value;
					Invalidate(BGroup.A);
					if (slideManager != null)
						slideManager.Update();
				}
			}
		}

		[Browsable(false)]
		public SlideManager SlideManager
		{
			get
			{
				return slideManager;
			}
		}

		private void SetSlideManager(SlideManager slideManager)
		{
			if (this.slideManager != slideManager)
			{
				this.slideManager = slideManager;
			}
		}

		/// <summary>
		/// Backed by the _EaseIn value object rather than a plain field; MinMax allows negative
		/// values and uses a step of 0.1.
		/// </summary>
		[VCategory("Transition")]
		[DefaultValue(0f)]
		[MinMax(-Single.MaxValue, Single.MaxValue, 0.1f)]
		public float EaseIn
		{
			get { return _EaseIn.Value; }
			set { _EaseIn.SetValue(value); }
		}

		[VCategory("Transition")]
		[DefaultValue(0f)]
		[MinMax(-Single.MaxValue, Single.MaxValue, 0.1f)]
		public float EaseOut
		{
			get { return _EaseOut.Value; }
			set { _EaseOut.SetValue(value); }
		}

		[VCategory("Slide")]
		[DefaultValue(true)]
		public bool Active
		{
			get { return _Active.Value; }
			set	{ _Active.SetValue(value); }
		}


		/// <summary>
		/// Pivot and State are typed object slots in group A with null defaults, and the ease
		/// values live in group B; all four are marked Favored. Active starts true, matching its
		/// DefaultValue.
		/// </summary>
		public VSlideModuleRef(VSite site, string name)
			: base(site, name)
		{
			_Pivot = new VObject(BGroup.A, this, typeof(VSlideManagerPivot), null);
			_State = new VObject(BGroup.A, this, typeof(State), null);

			_Pivot.Favored = true;
			_State.Favored = true;

			_Active = new VBoolean(BGroup.B, this, true);

			_JumpPresent = new VStaticMethod(BGroup.A, this, "JumpPresent", "JumpPresent");
			_JumpBegin = new VStaticMethod(BGroup.A, this, "JumpBegin", "JumpBegin");

			_EaseIn = new VSingle(BGroup.B, this, 0);
			_EaseOut = new VSingle(BGroup.B, this, 0);

			_EaseIn.Favored = true;
			_EaseOut.Favored = true;
		}

		internal override void ScanBack(ScanBackHandler scanBack, ScanBackMode mode, object stateObject)
		{
			
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Writes only the base data plus version marker 4, so Deserialize must read the same
			// marker at the same position, after the base data.
			serializer.WriteVersion(4);
			
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

            deserializer.ReadVersion(4);
			
		}

		/// <summary>
		/// Order in which property categories are listed; unlike the scene port's list, it includes
		/// Data.
		/// </summary>
		public override string[] GetSortedCats()
		{
			return new string[] 
			{ 
				"Scene", 
				"Animation", 
				"Transition", 
				"Data", 
				"Slide", 
				"Misc", 
				"State"
			};
		}

		#endregion

        #region ISlideManagerSlide Members

        public Zalrafen.Kernel.Animation.Animation Animation
        {
            get { return null; }
        }

        public VComponentList Components
        {
            get { return null; }
        }

        public void LookupState(int index, State[] states)
        {
        }

        public void LookupPivot(int index, ArrayList pivots)
        {
        }

        #endregion
    }

	/*	-–––––––––––––––––––––––––––––––––––––––––––––––––––––––––
	   	- VSlideScenePort
	   	-–––––––––––––––––––––––––––––––––––––––––––––––––––––––––*/

	[MetaData]
	public class VSlideScenePort : ScenePort, ISlideManagerSlide
	{
		#region Implementation

		private SlideManager slideManager;

		private VSlideManagerPivot pivot;
		/// <summary>
		/// Holds a pivot's name while it cannot be resolved, either after a name-only load or after
		/// leaving a manager, so SetSlideManager can look it up later. It is cleared once a new
		/// manager has been searched.
		/// </summary>
		private string pivotName;
		private State state;
		private string stateName;

		/// <summary>
		/// The first Animation found among the slide's components; its events stay hooked for as
		/// long as it is held here.
		/// </summary>
		private Zalrafen.Kernel.Animation.Animation animation;

		VObject _Pivot;
		VObject _State;
		protected VSingle _EaseIn;	// Need to be recreated at deserialize, so not readonly
		protected VSingle _EaseOut; // -"-

		VStaticMethod _JumpPresent;
		VStaticMethod _JumpBegin;
		/// <summary>
		/// Snapshot of _EaseIn taken when ValidateComponent2 validates group B; the interface
		/// EaseIn returns this value rather than the live one.
		/// </summary>
		float easeIn;
		float easeOut;

		Zalrafen.Kernel.Animation.Animation ISlideManagerSlide.Animation
		{
			get { return animation; }
		}

		public VSlideScenePort(VSite site,	string name)
			: base(site, name)
		{
			_Pivot = new VObject(BGroup.A, this, typeof(VSlideManagerPivot), null);
			_State = new VObject(BGroup.A, this, typeof(State), null);

			_Pivot.Favored = true;
			_State.Favored = true;

			_JumpPresent = new VStaticMethod(BGroup.A, this, "JumpPresent", "JumpPresent");
			_JumpBegin = new VStaticMethod(BGroup.A, this, "JumpBegin", "JumpBegin");

			_EaseIn = new VSingle(BGroup.B, this, 0);
			_EaseOut = new VSingle(BGroup.B, this, 0);

			_EaseIn.Favored = true;
			_EaseOut.Favored = true;

			_Lock.SetValue(true);

			CreateAnimationControlInterface();
		}

		/// <summary>
		/// Pivot and state are written as objects when there is no SelectionContext, or when the
		/// manager is itself selected. Otherwise only their names are written, so a copy taken
		/// without its manager can resolve them by name later. The write order must match the read
		/// order in Deserialize.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			SelectionContext ss = context.Context as SelectionContext;

			serializer.WriteVersion(2);

			serializer.Write(_EaseIn);
			serializer.Write(_EaseOut);
			serializer.Write(_JumpPresent);
			serializer.Write(_JumpBegin);

			if (ss != null)
			{
				if (null != slideManager && ss.Selection.IsSelected(slideManager) != SelectionMode.None)
				{
					serializer.Write(pivot);
					serializer.Write(state);
				}
				else
				{
					serializer.Write(pivot != null ? pivot.Name : null);
					serializer.Write(state != null ? state.Name : null);
				}
			}
			else
			{
				serializer.Write(pivot);
				serializer.Write(state);
			}
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(2);

			// In version 2, we write everything except _Links
			_EaseIn = (VSingle)deserializer.ReadObject();
			_EaseOut = (VSingle)deserializer.ReadObject();
			_JumpPresent = (VStaticMethod)deserializer.ReadObject();
			_JumpBegin = (VStaticMethod)deserializer.ReadObject();

			// Pivot and state may each come back as a name or as an object, mirroring the two
			// Serialize paths; a null read matches neither type and leaves the field unchanged.
			object pos_or_pivot = deserializer.ReadObject();
			if (pos_or_pivot is string)
			{
				pivotName = (string)pos_or_pivot;
			}
			else if (pos_or_pivot is VSlideManagerPivot)
				pivot = (VSlideManagerPivot)pos_or_pivot;

			pos_or_pivot = deserializer.ReadObject();
			if (pos_or_pivot is string)
			{
				stateName = (string)pos_or_pivot;
			}
			else if (pos_or_pivot is State)
				state = (State)pos_or_pivot;
			// _Pivot and _State are not part of the stream, so fresh empty slots are created here.
			_Pivot = new VObject(BGroup.A, this, typeof(VSlideManagerPivot), null);
			_State = new VObject(BGroup.A, this, typeof(State), null);

		}

		/// <summary>
		/// Runs after the object graph is loaded. It hooks any animation already held, then
		/// resolves the manager from the links, which also turns stored names into pivot and state
		/// objects.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			HookAnimation();
			FindSlideManager();
		}

		protected override BGroup InputGroups
		{
			get
			{
				return base.InputGroups |
					BGroup.A |  // Pivot ref etc
					BGroup.B;  // EaseIn/out
			}
		}

		[Localizable(false)]
		public override string HeDisplayName
		{
			get
			{
				return ExtendWithOrdinal(string.Format("{0} @ {1},{2}", BaseHeDisplayName, pivot != null ? pivot.Name : "-", state != null ? state.Name : "-"), Ordinal);
			}
		}

		[VBindable(VBindableSupport.None)]
		[VCategory("Animation")]
		[DefaultValue(null)]
		[Editor("Zalrafen.Designer.Wizards.PivotTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[Visual(VisualFlag.Repaint)]
		public VSlideManagerPivot Pivot
		{
			get { return pivot; }
			set
			{
				if (pivot != value)
				{
					pivot = value;
					Invalidate(BGroup.A);
					if (slideManager != null)
						slideManager.Update();
				}
			}
		}

		[VBindable(VBindableSupport.None)]
		[VCategory("Animation")]
		[DefaultValue(null)]
		[Editor("Zalrafen.Designer.Wizards.StateTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[Visual(VisualFlag.Repaint)]
		public State State
		{
			get { return state; }
			set
			{
				if (state != value)
				{
					state = value;
					Invalidate(BGroup.A);
					if (slideManager != null)
						slideManager.Update();
				}
			}
		}

		[Browsable(false)]
		public SlideManager SlideManager
		{
			get
			{
				return slideManager;
			}
		}

		/// <summary>
		/// When the manager changes, the old manager's pivot and state are reduced to their names,
		/// then looked up by name in the new manager's Pivots and States. Example: pivot "Left"
		/// moved to a manager with pivots Right and Left gets that manager's "Left"; with only
		/// "Right" it falls back to "Right", the first entry; with no pivots it stays null. Once a
		/// new manager is set, names are cleared whether or not they matched.
		/// </summary>
		private void SetSlideManager(SlideManager slideManager)
		{
			if (this.slideManager != slideManager)
			{
				if (null != this.slideManager)
				{
					if (null != pivot)
						pivotName = pivot.Name;
					pivot = null;

					if (null != state)
						stateName = state.Name;
					state = null;
				}

				this.slideManager = slideManager;

				if (null != this.slideManager)
				{
					if (null != pivotName)
					{
						foreach (VSlideManagerPivot pv in this.slideManager.Pivots)
						{
							if (pv.Name == pivotName)
							{
								pivotName = null;
								pivot = pv;
								break;
							}
						}

						if (null == pivot && this.slideManager.Pivots.Length > 0)
						{
							pivotName = null;
							pivot = this.slideManager.Pivots[0];
						}

						pivotName = null;
					}
					if (null != stateName)
					{
						foreach (State s in this.slideManager.States)
						{
							if (s.Name == stateName)
							{
								stateName = null;
								state = s;
								break;
							}
						}

						if (null == state && this.slideManager.States.Length > 0)
						{
							stateName = null;
							state = this.slideManager.States[0];
						}

						stateName = null;
					}
				}
			}
		}

		[VCategory("Transition")]
		[DefaultValue(0f)]
		[MinMax(-Single.MaxValue, Single.MaxValue, 0.1f)]
		public float EaseIn
		{
			get { return _EaseIn.Value; }
			set { _EaseIn.SetValue(value); }
		}

		[VCategory("Transition")]
		[DefaultValue(0f)]
		[MinMax(-Single.MaxValue, Single.MaxValue, 0.1f)]
		public float EaseOut
		{
			get { return _EaseOut.Value; }
			set { _EaseOut.SetValue(value); }
		}

		/// <summary>
		/// Locates this slide as the index of its first link's LinkList in the manager's LinkLists,
		/// then jumps all to the presented default state. Any exception, including one from an
		/// empty Links list, is logged as a warning without a popup.
		/// </summary>
		[ManagedIcon("AppIcons.AnimationEditor.AnimationMethodePresent")]
		private void JumpPresent(object sender, EventArgs e)
		{
			try
			{
				if (slideManager != null)
					slideManager.JumpAll(slideManager.LinkLists.IndexOf(Links[0].LinkList), StateType.PresentedDefault);
			}
			catch (Exception ex)
			{
				VLog.Warning(this, "Couldn't perform slide based Jump to Present", ex, VPopup.Never);
			}
		}

		[ManagedIcon("AppIcons.AnimationEditor.AnimationMethodeBegin")]
		private void JumpBegin(object sender, EventArgs e)
		{
			try
			{
				if (null != slideManager)
					slideManager.JumpAll(slideManager.LinkLists.IndexOf(Links[0].LinkList), StateType.BeginDefault);
			}
			catch (Exception ex)
			{
				VLog.Warning(this, "Couldn't perform slide based Jump to Begin", ex, VPopup.Never);
			}
		}

		/// <summary>
		/// When diving in and both a pivot and a manager are set, scanning goes into the pivot
		/// instead of the base scene port; otherwise the base behaviour applies.
		/// </summary>
		internal override void ScanBack(ScanBackHandler scanBack, ScanBackMode mode, object stateObject)
		{
			if (null != pivot && null != slideManager && (mode & ScanBackMode.DiveIn) != 0)
				pivot.ScanBack(scanBack, mode, stateObject);
			else
				base.ScanBack(scanBack, mode, stateObject);
		}

		/// <summary>
		/// Ease values are copied only when group B is being validated, so the manager reads the
		/// values from the last such validation.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.B) != 0)
			{
				easeIn = _EaseIn.Value;
				easeOut = _EaseOut.Value;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		/// <summary>
		/// With no manager the slide is never blocked; with one, it is blocked whenever the manager
		/// reports it as not visible.
		/// </summary>
		public override bool ManualBlocked()
		{
			if (null == slideManager)
				return false;

			return !slideManager.GetVisibility(this);
		}

		/// <summary>
		/// Scans every incoming link. Exactly one SlideManager source becomes the manager, and none
		/// clears it to null. A second SlideManager source throws InvalidOperationException before
		/// SetSlideManager runs, so the previous manager is kept.
		/// </summary>
		private void FindSlideManager()
		{
			SlideManager foundSlideManager = null;

			foreach (VLink vl in Links)
			{
				if (vl.Source is SlideManager)
				{
					if (null == foundSlideManager)
						foundSlideManager = (SlideManager)vl.Source;
					else
						throw new InvalidOperationException(SR.E20863);
				}
			}

			SetSlideManager(foundSlideManager);
		}

		/// <summary>
		/// Re-run whenever a link is added or removed, so the manager always follows the current
		/// wiring.
		/// </summary>
		internal override void AddReferer(VLink linkToAdd)
		{
			base.AddReferer(linkToAdd);
			FindSlideManager();
		}

		internal override void RemoveReferer(VLink linkToRemove)
		{
			base.RemoveReferer(linkToRemove);
			FindSlideManager();
		}

		/// <summary>
		/// Must be paired with UnhookAnimation on the same instance before the field changes;
		/// otherwise the old animation keeps calling into this slide.
		/// </summary>
		private void HookAnimation()
		{
			if (null != animation)
			{
				animation.BeginReached += animation_BeginReached;
				animation.BeginTargeted += animation_BeginTargeted;
				animation.EndReached += animation_EndReached;
				animation.EndTargeted += animation_EndTargeted;
				animation.Presented += animation_Presented;
			}
		}

		private void UnhookAnimation()
		{
			if (null != animation)
			{
				animation.BeginReached -= animation_BeginReached;
				animation.BeginTargeted -= animation_BeginTargeted;
				animation.EndReached -= animation_EndReached;
				animation.EndTargeted -= animation_EndTargeted;
				animation.Presented -= animation_Presented;
			}
		}

		/// <summary>
		/// Re-detects the animation and notifies the manager before the base preparation runs.
		/// </summary>
		protected override bool PrepareModule()
		{
			Components_CollectionModified(this, null);
			return base.PrepareModule();
		}

		/// <summary>
		/// Takes the first Animation among the components, or null if there is none. On a change it
		/// unhooks the old animation, stores the new one and hooks it. The manager is told to
		/// Update even when nothing changed.
		/// </summary>
		private void Components_CollectionModified(object sender, EventArgs e)
		{
			Zalrafen.Kernel.Animation.Animation anim = null;

			foreach (IVComponent comp in ((ISlideManagerSlide)this).Components)
			{
				if (comp is Zalrafen.Kernel.Animation.Animation)
				{
					anim = ((Zalrafen.Kernel.Animation.Animation)comp);
					break;
				}
			}

			if (animation != anim)
			{
				UnhookAnimation();

				animation = anim;

				HookAnimation();
			}

			if (null != slideManager)
				slideManager.Update();
		}

		/// <summary>
		/// Each animation event is forwarded to the manager with this slide as the source and the
		/// matching AnimEventType; events are dropped while no manager is attached.
		/// </summary>
		void animation_BeginTargeted(object sender, DurationEventArgs de)
		{
			if (null != slideManager)
				slideManager.AnimationEvent(this, SlideManager.AnimEventType.BeginTargeted, de);
		}

		void animation_EndTargeted(object sender, DurationEventArgs de)
		{
			if (null != slideManager)
				slideManager.AnimationEvent(this, SlideManager.AnimEventType.EndTargeted, de);
		}

		void animation_BeginReached(object sender, EventArgs e)
		{
			if (null != slideManager)
				slideManager.AnimationEvent(this, SlideManager.AnimEventType.BeginReached, e);
		}

		void animation_EndReached(object sender, EventArgs e)
		{
			if (null != slideManager)
				slideManager.AnimationEvent(this, SlideManager.AnimEventType.EndReached, e);
		}

		void animation_Presented(object sender, EventArgs e)
		{
			if (null != slideManager)
				slideManager.AnimationEvent(this, SlideManager.AnimEventType.Presented, e);
		}

		/// <summary>
		/// One line each for manager, state, pivot and animation. Manager and animation show the Ok
		/// text, state and pivot show their names, and any missing item shows " - ".
		/// </summary>
		public override string GetToolTip()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			
			sb.Append(Zalrafen.Kernel.MetaData.Nodes.SlideManager_SlideManager + " " + (null == slideManager ? " - " : SR.General_Ok) + "\n");
			sb.Append(Zalrafen.Kernel.MetaData.Nodes.SlideManager_State + " " + (null == state ? " - " : state.Name) + "\n");
			sb.Append(Zalrafen.Kernel.MetaData.Nodes.SlideManager_Pivot + " " + (null == pivot ? " - " : pivot.Name) + "\n");
			sb.Append(Zalrafen.Kernel.MetaData.Nodes.SlideManager_Animation + " " + (null == animation ? " - " : SR.General_Ok) + "\n");

			return sb.ToString();
		}

		public override string[] GetSortedCats()
		{
			return new string[] 
			{ 
				"Scene", 
				"Animation", 
				"Transition", 
				"Slide", 
				"Misc", 
				"State"
			};
		}

		#endregion

		#region ISlideManagerSlide Members

		float ISlideManagerSlide.EaseIn
		{
			get { return easeIn; }
		}

		float ISlideManagerSlide.EaseOut
		{
			get { return easeOut; }
		}

		/// <summary>
		/// Clears the state only when it is missing from the manager's states; unlike LookupPivot,
		/// it never picks a replacement.
		/// </summary>
		void ISlideManagerSlide.LookupState(int index, State[] states)
		{
			if (null != state && Array.IndexOf(states, state) == -1)
				state = null;
		}

		/// <summary>
		/// A null pivot, or one not in the list, is replaced by slide index modulo the pivot count:
		/// with 3 pivots, index 4 gets pivots[1]. With no pivots the pivot becomes null. Whatever
		/// pivot results then registers this slide through AddSlide.
		/// </summary>
		void ISlideManagerSlide.LookupPivot(int index, ArrayList pivots)
		{
			if (null == pivot || !pivots.Contains(pivot))
			{
				int count = pivots.Count;

				if (count == 0)
					pivot = null;
				else
					pivot = (VSlideManagerPivot)pivots[index % count];
			}

			if (null != pivot)
				pivot.AddSlide(this);
		}

		bool ISlideManagerSlide.Active
		{
			// True only when the slide is not blocked and a module is loaded.
			get { return !__blocked && module != null; }
		}

		VComponentList ISlideManagerSlide.Components
		{
			// Without a module this returns an empty list, so Components_CollectionModified can
			// iterate it without a null check.
			get { if (null != module) return module.MainContainer.Components; else return new VComponentList(false); }
		}

		#endregion
	}
	#endregion
}
