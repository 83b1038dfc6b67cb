/*
 * Runs a slide presentation over an ordered list of outgoing link lists, one slide per list, and
 * tracks which slide is current. Keyboard, mouse, bound methods and the slides' own animation
 * events move the current index. JumpAll and JumpTo push each slide's animation into a begin, end
 * or presented state. When a world animation is among the components, the world is also moved
 * between the states tied to slides. Slide changes driven by animation events go through a timed
 * Transition that is advanced on each Z-group validation. Pivots and per-slide state lookups are
 * rebuilt through a nesting BeginUpdate/EndUpdate counter.
 */
namespace Zalrafen.Kernel.Sys
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using System.Windows.Forms;
	
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.Animation;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.Input;
    using static Zalrafen.Designer.Shared.UIStyle;

    [CustomVerbs("Zalrafen.Designer.Wizards.SlideManagerCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData]
    public class SlideManager : VLinkableContainer, IFinalDeserializationCallback, IValueGenerator, ISlideManager, IInputEventReceiver, IManagedCategories
	{
        /// <summary>
        /// Pivot components found among this container's children, rebuilt by UpdateInternal; null
        /// until the first update runs.
        /// </summary>
        private ArrayList pivots;
        /// <summary>
        /// First Animation component among the children, treated as the world animation whose
        /// states slides map to; null when there is none.
        /// </summary>
        private Animation worldAnim;
        private SlideManagerVisibleMode visibleMode;
        private bool autoDeactivate;
        private bool inputsEnabled;
        private bool wrap;
        private float worldSpeed;
        /// <summary>
        /// Index last pushed into _Current; Deserialize sets it to -1 so the next Z validation
        /// republishes Current.
        /// </summary>
        private int lastCurrent;

        private VInt32 _VisibleMode;
        protected VBoolean _AutoDeactivate;
        protected VBoolean _InputsEnabled;
        protected VBoolean _Wrap;
        protected VSingle _WorldSpeed;
        protected VInt32 _Current;
        protected VArray<string> _SlideNames;

        private VStaticMethod _Reset;
        private VStaticMethod _NextSlide;
        private VStaticMethod _PrevSlide;
        private VStaticMethod _Begin;
        private VStaticMethod _End;
        private VStaticMethod _Present;
        private VStaticMethod _Next;
        private VStaticMethod _Prev;

        /// <summary>
        /// Set only by the constructor and cleared in OnParentChanged, so the five default slides
        /// are added once, on the first parent assignment.
        /// </summary>
        private bool createdByCTR;
        /// <summary>
        /// Nesting depth of BeginUpdate calls; UpdateInternal runs only when EndUpdate brings it
        /// back to zero.
        /// </summary>
        private int updating;
        /// <summary>
        /// Pending animation-driven slide change; it is rendered on each Z validation and cleared
        /// by itself once both of its parts have started.
        /// </summary>
        private Transition currentTransition;
        /// <summary>
        /// Ranges from -1 (before the first slide) to LinkLists.Count (past the last slide), as
        /// clamped by JumpTo.
        /// </summary>
        private int currentSlideIndex;
        private ISlideManagerSlide currentSlide;

        [global::System.ComponentModel.Browsable(false)]
        public VSlideManagerPivot[] Pivots
		{
			// Returns a fresh array copy on each call, or an empty array when no update has run or
			// no pivots exist.
			get 
			{
				if (this.pivots == null || this.pivots.Count == 0)
				    return new VSlideManagerPivot[] { };

                return (VSlideManagerPivot[])this.pivots.ToArray(typeof(VSlideManagerPivot));
			}
		}

		/// <summary>
		/// Builds one line saying whether a world animation exists, then one line per pivot with
		/// its position and name.
		/// </summary>
		public override string GetToolTip()
		{
			System.Text.StringBuilder ret = new System.Text.StringBuilder();

			ret.Append(MetaData.Nodes.SlideManager_WorldAnimation + " " + (this.worldAnim !=  
				null ? SR.General_yes : SR.General_no) + "\n");

            if (this.pivots != null)
            {
                for (int i = 0; i < this.pivots.Count; i++)
                {
                    ret.Append(string.Format("{0} {1} {2}",
                        MetaData.Nodes.SlideManager_Pivot, i, ((VSlideManagerPivot)this.pivots[i]).Name)
                        + "\n");
                }
            }

			return ret.ToString();
		}

        [global::System.ComponentModel.Browsable(false)]
        public Zalrafen.Kernel.Animation.State[] States
		{
			// Copies the world animation's states into a new array; empty when there is no world
			// animation or it has no states.
			get
			{
				if (this.worldAnim == null)
					return new Zalrafen.Kernel.Animation.State[] { };

				int count = this.worldAnim.Logic.States.Count;

				if (count <= 0)
					return new Zalrafen.Kernel.Animation.State[] { };

				State[] ret = new State[count];
                
                this.worldAnim.Logic.States.CopyTo(ret, 0);

				return ret;
			}
		}

		
		/// <summary>
		/// The position of the double-clicked output among LinkLists is its slide index, so that
		/// slide is presented and all others are set to begin or end around it.
		/// </summary>
		public override bool OutputDoubleClicked(ILinkList output)
		{
			int index = this.LinkLists.IndexOf(output);

			if (index >= 0)
			{
				JumpAll(index, StateType.PresentedDefault);
			}

			return base.OutputDoubleClicked (output);
		}


		protected override BGroup InputGroups
		{
			get
			{
				// A covers visibility mode, B covers the option flags and world speed, and Z
				// covers the per-frame transition and published outputs.
				return BGroup.A|BGroup.B|BGroup.Z;
			}
		}

        public override bool CanHaveOutputProxies
        {
            get { return false; }
        }

        /// <summary>
        /// Copies changed bound values into plain fields read at run time, then, for Z, advances
        /// any transition and publishes Current and SlideNames. BGroup.b, the group those two
        /// outputs were built with, is added to the returned groups only when a value actually
        /// changed.
        /// </summary>
        protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				this.visibleMode = this.VisibleMode;
				// A new visibility mode changes which slides count as visible, so pivots must
				// recompute blocking.
				InvalidateBlocking();
			}

			if ((groups & BGroup.B) != 0)
			{
				this.autoDeactivate = _AutoDeactivate.Value;
				this.inputsEnabled = _InputsEnabled.Value;
				this.wrap = _Wrap.Value;
				this.worldSpeed = _WorldSpeed.Value;
				// Negative speeds are clamped to zero; AnimationEvent treats zero as no timed
				// world playback and falls back to a direct world jump.
				if (this.worldSpeed < 0)		this.worldSpeed = 0;
			}

			if ((groups & BGroup.Z) != 0)
			{
				// Each validation pass moves the transition on, since Render compares elapsed
				// renderer time with its start offsets.
				if (this.currentTransition != null)
					this.currentTransition.Render();

				if (this.lastCurrent != this.currentSlideIndex)
				{
					this.lastCurrent = this.currentSlideIndex;

					this._Current.SetValue(this.lastCurrent);
					groups |= BGroup.b;
				}

                List<string> slideNames = new List<string>();

                // One name per link list, in slide order, with null for lists that have no slide,
                // so positions line up with slide indices.
                foreach (VSlideManagerLinkList lst in LinkLists)
                {
                    if (lst != null && lst.Slide != null)
                    {
                        slideNames.Add(lst.Slide.Name);
                    }
                    else
                    {
                        slideNames.Add(null);
                    }
                }

                // SetValue reports whether the array changed, so bindings are refreshed only on a
                // real difference.
                if (this._SlideNames.SetValue(slideNames.ToArray()))
                {
                    groups |= BGroup.b;
                }
			}

			return groups;
		}

		[VCategory("Options")]
		[VBindable]
		[global::System.ComponentModel.DefaultValue(SlideManagerVisibleMode.CurrentOnly)]
		[Visual(VisualFlag.DesignerExposed)]
		public SlideManagerVisibleMode VisibleMode
		{
			get { return (SlideManagerVisibleMode) this._VisibleMode.Value; }
			set { this._VisibleMode.SetValue((int) value); }
		}

		[VCategory("Options")]
		[global::System.ComponentModel.DefaultValue(true)]
		public bool AutoDeactivate
		{
			get { return this._AutoDeactivate.Value; }
			set { this._AutoDeactivate.SetValue(value); }
		}

		[VCategory("Options")]
		[global::System.ComponentModel.DefaultValue(true)]
		public bool InputsEnabled
		{
			get { return this._InputsEnabled.Value; }
			set { this._InputsEnabled.SetValue(value); }
		}

		[VCategory("Options")]
		[global::System.ComponentModel.DefaultValue(true)]
		public bool Wrap
		{
			get { return this._Wrap.Value; }
			set { this._Wrap.SetValue(value); }
		}
		
		[VCategory("Options")]
		[global::System.ComponentModel.DefaultValue((float)10)]
		[MinMax(0f)]
		public float WorldSpeed
		{
			get { return this._WorldSpeed.Value; }
			set { this._WorldSpeed.SetValue(value); }
		}


		[VCategory("Slide")]
		[VBindable(VBindableSupport.Source)]
		public int Current
		{
			get { return this._Current.Value; }
		}

        [global::System.ComponentModel.Browsable(false)]
		public int CurrentSlideIndex
		{
			get { return this.currentSlideIndex; }
		}

		[VCategory("Slide")]
		[VBindable(VBindableSupport.Source)]
		public string[] SlideNames
		{
			get { return this._SlideNames.Value; }
		}

        void ISlideManager.Reset()
        {
            RESET(null,null);
        }
        /// <summary>
        /// Walks from a slide index in steps of +1 or -1 to the next slide that exists and is
        /// active. ok is true only when one is found; otherwise from is returned unchanged. Example
        /// with 3 slides, from 2, step +1: without wrap, 3 is out of range, so 2 is returned with
        /// ok false; with wrap, the index becomes 0, and if slide 0 is active, 0 is returned.
        /// Inactive or missing slides are skipped, and checkedCount stops the walk after count
        /// slides have been tested.
        /// </summary>
        private int GetNextIndex(int from, int step, out bool ok)
        {
            ok = false;

            int count = LinkLists.Count;
            int nextIndex = from + step;
            int checkedCount = 0;

            // If from is outside 0..count-1, for example -1, wrapping can cycle without ever
            // reaching from again. The loop then ends once every slide has been checked.
            while (nextIndex != from)
            {
                if (nextIndex < 0)
                {
                    if (this.wrap)
                    {
                        nextIndex = count - 1;
                        // With no link lists, wrapping to count - 1 would give -1 forever, so the
                        // walk stops here.
                        if (count == 0) return from;
                    }
                    else
                    {
                        return from;
                    }
                }
                else if (nextIndex >= count)
                {
                    if (this.wrap)
                    {
                        nextIndex = 0;
                        if (count == 0) return from;
                    }
                    else
                    {
                        return from;
                    }
                }
                else
                {
                    VSlideManagerLinkList lst = (VSlideManagerLinkList)LinkLists[nextIndex];

                    if (lst != null)
                    {
                        if (lst.Slide != null && lst.Slide.Active)
                        {
                            ok = true;
                            return nextIndex;
                        }
                    }

                    nextIndex += step;
                    if (++checkedCount >= count) return from;
                }
            }

            return from;
        }


        [VCategory("Presentation")]
        [Zalrafen.Designer.Shared.ManagedIcon("AppIcons.Misc.Control_Reset")]
        private void RESET(object sender, EventArgs e)
        {
            int begin = 0;

            if (e is VEventArgsInt32)
            {
                begin = ((VEventArgsInt32)e).Arg;
                JumpAll(begin, StateType.PresentedDefault);
            }
            else
            {
                JumpAll(begin, StateType.BeginDefault);
            }
        }

        void ISlideManager.NextSlide() {  NEXTSLIDE(null, null); }
		[VCategory("Presentation")]
        [Zalrafen.Designer.Shared.ManagedIcon("AppIcons.Misc.Control_NextSlide")]
		private void NEXTSLIDE(object sender, EventArgs e )
		{
            // ok is ignored, so at the last slide without wrap the current slide is presented
            // again.
            bool ok; JumpAll(GetNextIndex(currentSlideIndex, 1, out ok), StateType.PresentedDefault);
		}


        void ISlideManager.PrevSlide() { PREVSLIDE(null, null); }
        [VCategory("Presentation")]
        [Zalrafen.Designer.Shared.ManagedIcon("AppIcons.Misc.Control_PrevSlide")]
        private void PREVSLIDE(object sender, EventArgs e)
		{
            bool ok; JumpAll(GetNextIndex(currentSlideIndex, -1, out ok), StateType.PresentedDefault);
		}

        void ISlideManager.Begin() { BEGIN(null, null); }
        [VCategory("CurrentSlide")]
        [Zalrafen.Designer.Shared.ManagedIcon("AppIcons.AnimationEditor.AnimationMethodeBegin")]
        private void BEGIN(object sender, EventArgs e)
		{
			JumpAll(this.currentSlideIndex, StateType.BeginDefault);
		}

        void ISlideManager.End() { END(null, null); }
        [VCategory("CurrentSlide")]
        [Zalrafen.Designer.Shared.ManagedIcon("AppIcons.AnimationEditor.AnimationMethodeEnd")]
        private void END(object sender, EventArgs e)
		{
            JumpAll(this.currentSlideIndex, StateType.EndDefault);
		}

        void ISlideManager.Present() { PRESENT(null, null); }
        [VCategory("CurrentSlide")]
        [Zalrafen.Designer.Shared.ManagedIcon("AppIcons.AnimationEditor.AnimationMethodePresent")]
        private void PRESENT(object sender, EventArgs e)
		{
            JumpAll(this.currentSlideIndex, StateType.PresentedDefault);
		}

        void ISlideManager.Next() { NEXT(null, null); }
        [VCategory("CurrentSlide")]
        [Zalrafen.Designer.Shared.ManagedIcon("AppIcons.AnimationEditor.AnimationMethodNext")]
        private void NEXT(object sender, EventArgs e)
		{
            // While the current slide has an animation, Next steps inside that animation; its
            // end-targeted event later brings the slide change through AnimationEvent.
            if (this.currentSlide != null &&
                this.currentSlide.Animation != null)
            {
                if (!((IAnimation)this.currentSlide.Animation).Next())
                {
                    VLog.Warning(this, "The slide's animation did not contain a Next method for the current state.", VPopup.Never);
                }
            }
            else if (this.currentSlideIndex < 0)
            {
                bool ok; JumpAll(GetNextIndex(-1, 1, out ok), StateType.BeginDefault);

                if (this.currentSlide != null &&
                    this.currentSlide.Animation != null &&
                    !((IAnimation)this.currentSlide.Animation).Next())
                {
                    VLog.Warning(this, "The slide's animation did not contain a Next method for the current state.", VPopup.Never);
                }
            }
            else if (this.currentSlide != null)
            {
                VLog.Error(this, "Tried to exectue Next but the current slide does not contain a keyframe animation.", VPopup.Never);
            }
            else
            {
                VLog.Error(this, "Tried to execute Next but no current slide is set. Reset the slide presentation", VPopup.Never);
            }
		}

        /// <summary>
        /// Puts every slide before current at its end state and every slide after it at its begin
        /// state, then puts current into the requested state. Example with 4 slides and JumpAll(2,
        /// PresentedDefault): slides 0 and 1 end, slide 3 begins, and slide 2 is presented. JumpTo
        /// also sets the current index, so the call for current must come last to leave it as the
        /// final value.
        /// </summary>
        internal void JumpAll(int current, StateType state)
        {
            int count = LinkLists.Count;

            for (int i = 0; i < count; i++)
            {
                if (i < current)
                {
                    JumpTo(i, StateType.EndDefault);
                }
                else if (i > current)
                {
                    JumpTo(i, StateType.BeginDefault);
                }
            }

            JumpTo(current, state);
        }

        void ISlideManager.Prev() { PREV(null, null); }
        [VCategory("CurrentSlide")]
        [Zalrafen.Designer.Shared.ManagedIcon("AppIcons.AnimationEditor.AnimationMethodpPrev")]
		private void PREV(object sender, EventArgs e)
		{
            if (this.currentSlide != null &&
                this.currentSlide.Animation != null)
            {
                if (!((IAnimation)this.currentSlide.Animation).Prev())
                {
                    VLog.Warning(this, "The slide's animation did not contain a Prev method for the current state.", VPopup.Never);
                }
            }
            else if (this.currentSlideIndex >= this.LinkLists.Count)
            {
                bool ok; JumpAll(GetNextIndex(this.LinkLists.Count, -1, out ok), StateType.EndDefault);

                if (this.currentSlide != null &&
                    this.currentSlide.Animation != null &&
                    !((IAnimation)this.currentSlide.Animation).Prev())
                {
                    VLog.Warning(this, "The slide's animation did not contain a Prev method for the current state.", VPopup.Never);
                }
            }
            else if (this.currentSlide != null)
            {
                VLog.Error(this, "Tried to exectue Prev but the current slide does not contain a keyframe animation.", VPopup.Never);
            }
            else
            {
                VLog.Error(this, "Tried to execute Prev but no current slide is set. Reset the slide presentation", VPopup.Never);
            }
		}

        /// <summary>
        /// Creates the bound option values and the eight bound methods, each with its validation
        /// group and default.
        /// </summary>
        public SlideManager(VSite site, string name) : base(site, name)
		{
            this.createdByCTR = true;

            this._VisibleMode = new VInt32(BGroup.A, this, (int)SlideManagerVisibleMode.CurrentOnly);
            this._AutoDeactivate = new VBoolean(BGroup.B, this, true);
            this._InputsEnabled = new VBoolean(BGroup.B, this, true);
            this._WorldSpeed = new VSingle(BGroup.B, this, 10f);
            this._WorldSpeed.Favored = true;
            this._Current = new VInt32(BGroup.b, this, 0);
			this._Wrap = new VBoolean(BGroup.B, this, false);
            this._SlideNames = new VArray<string>(BGroup.b, this, null);

            // Each bound method names one of the private handlers below by string, so renaming a
            // handler would break the binding.
            this._Reset			= new VStaticMethod(BGroup.A, this, "Reset",			"RESET", true);
            this._NextSlide		= new VStaticMethod(BGroup.A, this, "NextSlide",		"NEXTSLIDE", true);
            this._PrevSlide		= new VStaticMethod(BGroup.A, this, "PrevSlide",		"PREVSLIDE", true);
            this._Begin			= new VStaticMethod(BGroup.A, this, "Begin",			"BEGIN", true);
            this._Next			= new VStaticMethod(BGroup.A, this, "Next",				"NEXT", true);
            this._Prev			= new VStaticMethod(BGroup.A, this, "Prev",				"PREV", true);
            this._Present		= new VStaticMethod(BGroup.A, this, "Present",			"PRESENT", true);
            this._End			= new VStaticMethod(BGroup.A, this, "End",				"END", true);

			// Child additions and removals can change the world animation and the pivots, so they
			// trigger an update.
			this.Components.CollectionModified += this.Components_CollectionModified;
		}


		protected override void OnParentChanged()
		{
			base.OnParentChanged ();

			// The outer Begin/EndUpdate pair makes UpdateInternal run once, after all five slides
			// are added, rather than once per slide.
			this.BeginUpdate();

			if (this.createdByCTR)
			{
				this.createdByCTR = false;

				this.Site.BeginUpdate();
				this.Site.BeginUpdateLinks();

                // AddSlide needs Parent to add the slide container, which is why defaults are
                // created here and not in the constructor.
                this.AddSlide(true);
                this.AddSlide(true);
                this.AddSlide(true);
                this.AddSlide(true);
                this.AddSlide(true);

				this.Site.EndUpdateLinks();
				this.Site.EndUpdate();
			}

			this.EndUpdate();
		}

		/// <summary>
		/// The write order here must match the read order in Deserialize exactly; new fields go at
		/// the end with a version bump.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);
            serializer.WriteVersion(3, Zalrafen6.V6_04, "SlideManager", false);

			serializer.Write(this._VisibleMode);
			serializer.Write(this._AutoDeactivate);
			serializer.Write(this._InputsEnabled);
			serializer.Write(this._WorldSpeed);
			serializer.Write(this._Current);

			serializer.Write(this._Reset);
			serializer.Write(this._NextSlide);
			serializer.Write(this._PrevSlide);
			serializer.Write(this._Begin);
			serializer.Write(this._End);
			serializer.Write(this._Present);
			serializer.Write(this._Next);
			serializer.Write(this._Prev);

			serializer.Write(this.worldAnim);
			serializer.Write(this._Wrap);
            serializer.Write(this._SlideNames);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);
            // Version 3 adds SlideNames; older streams get a fresh empty value instead of a read.
            byte version = deserializer.ReadVersion(3);
		
			this._VisibleMode = (VInt32) deserializer.ReadObject();
			this._AutoDeactivate = (VBoolean) deserializer.ReadObject();
			this._InputsEnabled = (VBoolean) deserializer.ReadObject();
			this._WorldSpeed = (VSingle) deserializer.ReadObject();
			this._Current = (VInt32) deserializer.ReadObject();
			
			this._Reset	   = (VStaticMethod) deserializer.ReadObject();
			this._NextSlide = (VStaticMethod) deserializer.ReadObject();
			this._PrevSlide = (VStaticMethod) deserializer.ReadObject();
			this._Begin	   = (VStaticMethod) deserializer.ReadObject();
			this._End      = (VStaticMethod) deserializer.ReadObject();
			this._Present  = (VStaticMethod) deserializer.ReadObject();
			this._Next	   = (VStaticMethod) deserializer.ReadObject();
			this._Prev	   = (VStaticMethod) deserializer.ReadObject();

			this.worldAnim = (Animation)      deserializer.ReadObject();
			this._Wrap     = (VBoolean)       deserializer.ReadObject();
            if (version < 3)
            {
                this._SlideNames = new VArray<string>(BGroup.b, this, null);
            }
            else
            {
                this._SlideNames = (VArray <string>)      deserializer.ReadObject();
            }

            this.lastCurrent = -1;
        }

        /// <summary>
        /// The event hookups do not survive serialization, so the component and state listeners are
        /// attached again here.
        /// </summary>
        protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization (sender);

			this.Components.CollectionModified += this.Components_CollectionModified;
			
			HookAnimation();
		}

		void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
		{
            // Update runs after the whole graph is deserialized, so pivots and slide links are
            // there to be looked up.
            Update();

            SetupIcons();
        }

        
		/// <summary>
		/// Returns the slide's position among LinkLists, or -1 when it is null or not linked.
		/// Entries of other types still count toward the position.
		/// </summary>
		internal int GetSlideIndex(VSlideManagerSlide sms)
		{
			if (sms == null ||
				this.LinkLists == null ||
                this.LinkLists.Count == 0)
					return -1;

			int index = 0;

			foreach (object lst in this.LinkLists)
			{
				if (lst is VSlideManagerLinkList &&
					((VSlideManagerLinkList) lst).Slide == sms)
					return index;

				index++;
			}

			return -1;
		}
        
        public ISlideManagerSlide AddSlide(bool withSlideContainer)
        {
            return InsertSlide(this.LinkLists.Count, withSlideContainer);
        }

        /// <summary>
        /// Inserts a new link list at the given position and, when asked, creates a slide container
        /// in the parent and links it. Returns the new slide, or null when no container was asked
        /// for. Site updates are bracketed so links and icons are refreshed once.
        /// </summary>
        public ISlideManagerSlide InsertSlide(int index, bool withSlideContainer)
        {
            this.Site.BeginUpdate();

            try
            {
                VSlideManagerLinkList lst = (VSlideManagerLinkList)this.LinkLists.InsertLinkList(new VSlideManagerLinkList(this), index);

                VSlideManagerSlide retS = null;

                if (withSlideContainer)
                {
                    this.Site.BeginUpdateLinks();
                    retS = new VSlideManagerSlide(this.Site, "");
                    this.Parent.Components.Add(retS);
                    lst.LinkTo(retS);
                    this.Site.EndUpdateLinks();
                }

                SetupIcons();
                return retS;
            }
            finally
            {
                this.Site.EndUpdate();
            }
        }

        public void RemoveSlide()
        {
            if (LinkLists.Count > 0)
            {
                RemoveSlide(LinkLists.Count - 1);
            }
        }

        /// <summary>
        /// Throws on an index outside 0..Count-1 and refuses to remove a slide that still has more
        /// than one link or more than one child component.
        /// </summary>
        public void RemoveSlide(int index)
        {
            if (index < 0 || index >= this.LinkLists.Count)
            {
                throw new IndexOutOfRangeException();
            }

            VSlideManagerLinkList lst = (VSlideManagerLinkList)LinkLists[index];

            if (lst.Count > 1 || 
                (lst.Slide != null && lst.Slide.Components.Count > 1))
            {
                throw new InvalidOperationException("Slide not empty");
            }

            // The slide reference is taken before the link list is disposed; the slide itself is
            // disposed afterwards.
            IDisposable disposable = lst.Slide as IDisposable;

            lst.Dispose();

            if (disposable != null)
            {
                disposable.Dispose();
            }

            SetupIcons();
        }


        public void BeginUpdate()
        {
            updating++;
        }

        /// <summary>
        /// Clamping to zero keeps an extra EndUpdate from leaving the counter negative.
        /// UpdateInternal then runs whenever the depth is zero or below.
        /// </summary>
        public void EndUpdate()
        {
            updating--;
            if (updating <= 0)
            {
                updating = 0;
                UpdateInternal();
            }
        }

        /// <summary>
        /// Forces an immediate rebuild when no batch is open. Inside a batch (depth n &gt; 0), the
        /// counter goes to n+1 and back to n, so the rebuild waits for the outer EndUpdate.
        /// </summary>
        public void Update()
        {
            BeginUpdate();
            EndUpdate();
        }

        /// <summary>
        /// Rebuilds the pivot list from the children and clears each pivot's slides. Each slide
        /// then looks up its pivot and its world state by index.
        /// </summary>
        private void UpdateInternal()
        {
            this.pivots = new ArrayList();
            foreach (IVComponent comp in this.Components)
            {
                VSlideManagerPivot pivot = comp as VSlideManagerPivot;

                if (pivot != null)
                {
                    this.pivots.Add(pivot);
                    pivot.RemoveAllSlides();
                }
            }

            int count = LinkLists.Count;
            for (int i = 0; i < count; i++)
            {
                // Link lists without a slide are skipped, leaving that index unassigned in the
                // pivots.
                if (((VSlideManagerLinkList)LinkLists[i]).Slide != null)
                {
                    ((VSlideManagerLinkList)LinkLists[i]).Slide.LookupPivot(i, this.pivots);
                    ((VSlideManagerLinkList)LinkLists[i]).Slide.LookupState(i, this.States);
                }
            }
        }

        /// <summary>
        /// Reacts only to the current slide's animation reaching a targeted end (step +1) or begin
        /// (step -1); other slides and event types are ignored. It finds the next active slide,
        /// pre-positions its animation, and schedules a Transition. The world part starts after the
        /// slide's duration plus the current ease. The slide part follows after the world
        /// connection time and the next ease.
        /// </summary>
        internal void AnimationEvent(ISlideManagerSlide slide, AnimEventType eventType, EventArgs e)
        {
            if (slide == this.currentSlide)
            {
                int step = 0;
                if (eventType == AnimEventType.EndTargeted)		step = +1;
                if (eventType == AnimEventType.BeginTargeted)	step = -1;

                if (step != 0)
                {
                    // Both targeted event types are expected to carry DurationEventArgs; end is
                    // the remaining duration of the current animation.
                    DurationEventArgs de = (DurationEventArgs)e;

                    double end   = de.Duration;
                    double start = 0;

                    StateConnection con = null;
                    bool backConnection = false;

                    ISlideManagerSlide nextSlide = null;

                    int nextIndex = this.currentSlideIndex;

                    double nextSlideEaseFactor, currentSlideEaseFactor;

                    if (this.worldAnim != null)
                    {
                        State currentState = this.currentSlide.State;
                        State nextState = null;

                        bool hasNextSlide;

                        nextIndex = GetNextIndex(this.currentSlideIndex, step, out hasNextSlide);
                        if (hasNextSlide)
                        {
                            nextSlide = ((VSlideManagerLinkList)this.LinkLists[nextIndex]).Slide;

                            if (nextSlide != null)
                            {
                                nextState = nextSlide.State;

                                if (nextSlide.Animation != null)
                                {
                                    // The next slide is prepared at its begin when going forward,
                                    // or at its end when going back, so Transition can step it
                                    // from there.
                                    nextSlide.Animation.JumpToStateType(step == +1 ? StateType.BeginDefault : StateType.EndDefault);
                                    InvalidateBlocking();
                                }
                            }
                        }

                        if (this.worldSpeed > 0 &&
                            currentState != null &&
                            nextState != null)
                        {
                            // backConnection reports whether the found connection runs from
                            // nextState back to currentState, so it must be played in reverse.
                            con = this.worldAnim.Logic.Connections.Find(currentState, nextState, out backConnection);

                            // Connection length divided by world speed gives the world travel
                            // time, for example a duration of 10 at speed 10 gives 1.
                            if (con != null)
                                start = (con.Duration / this.worldSpeed);
                        }
                    }
                    else
                    {
                        bool hasNextSlide;

                        nextIndex = GetNextIndex(this.currentSlideIndex, step, out hasNextSlide);

                        if (hasNextSlide)
                        {
                            nextSlide = ((VSlideManagerLinkList)this.LinkLists[nextIndex]).Slide;

                            if (nextSlide != null)
                            {
                                if (nextSlide.Animation != null)
                                {
                                    nextSlide.Animation.JumpToStateType(step == +1 ? StateType.BeginDefault : StateType.EndDefault);
                                    InvalidateBlocking();
                                }
                            }
                        }

                        start = 0;
                        con = null;
                    }

                    if (step > 0)
                    {
                        currentSlideEaseFactor = this.currentSlide != null ? this.currentSlide.EaseOut : 0;
                        nextSlideEaseFactor = nextSlide != null ? nextSlide.EaseIn : 0;
                    }
                    else
                    {
                        currentSlideEaseFactor = this.currentSlide != null ? this.currentSlide.EaseIn : 0;
                        nextSlideEaseFactor = nextSlide != null ? nextSlide.EaseOut : 0;
                    }

                    // Example: duration 2, current EaseOut 0.5, travel 1, next EaseIn 0.25 gives a
                    // world start at 2.5 and a slide start at 2 + 0.5 + 1 + 0.25 = 3.75, both
                    // measured from now.
                    this.currentTransition = new Transition(this, end + currentSlideEaseFactor, end + currentSlideEaseFactor + start + nextSlideEaseFactor, con,
                        backConnection, this.worldSpeed, nextSlide, step, nextIndex);

                    // Rendering once right away lets zero offsets take effect in the same call
                    // instead of waiting for the next validation.
                    this.currentTransition.Render();
                }
            }
        }


		private void HookAnimation()
		{
			if (this.worldAnim != null)
				this.worldAnim.Logic.States.Modified += this.States_Modified;
		}
        
		private void UnhookAnimation()
		{
			if (this.worldAnim != null)
				this.worldAnim.Logic.States.Modified -= this.States_Modified;
		}

		/// <summary>
		/// The first Animation child becomes the world animation. Listeners move to the new one
		/// only when it changes, then pivots and states are rebuilt.
		/// </summary>
		private void Components_CollectionModified(object sender, EventArgs e)
		{
			Animation ani = null;
			foreach (IVComponent comp in this.Components)
			{
				if (comp is Animation) { ani = (Animation) comp; break; }
			}

			if (this.worldAnim != ani)
			{
				UnhookAnimation();
				this.worldAnim = ani;
				HookAnimation();
			}

			Update();
		}

		private void States_Modified(object sender, EventArgs e)
		{
			Update();
		}

		/// <summary>
		/// Shared across all instances; the lookup is tried once, and if it throws, any image still
		/// null disables icon setting for good.
		/// </summary>
		static bool triedImages = false;
		static System.Drawing.Image ON = null;
		static System.Drawing.Image PREP = null;
		static System.Drawing.Image OFF = null;

        /// <summary>
        /// In design mode only, marks each link list as current (ON), visible (PREP) or hidden
        /// (OFF) according to the visibility mode.
        /// </summary>
        private void SetupIcons()
        {
            if (!VCommonRemoting2.DesignMode)
                return;

            if (!triedImages)
            {
                triedImages = true;
                try
                {
                    ON =  IconManager.LookupImage("AppIcons.HE.SM_ON");
                    OFF = IconManager.LookupImage("AppIcons.HE.SM_OFF");
                    PREP = IconManager.LookupImage("AppIcons.HE.SM_PREP");
                }
                catch { }
            }
            if (ON != null && OFF != null && PREP != null)
            {
                for (int i = 0; i < LinkLists.Count; i++)
                {
                    LinkLists[i].Image = i == this.currentSlideIndex ? ON : 
                        GetVisibility(i) ? PREP : OFF;
                }
            }
        }

		/// <summary>
		/// A slide not found in LinkLists gets index -1 and therefore counts as visible.
		/// </summary>
		internal bool GetVisibility(ISlideManagerSlide slide)
		{
			int foundSlideIndex = -1;
			for (int i = 0; i < LinkLists.Count; i++)
			{
				if (((VSlideManagerLinkList)LinkLists[i]).Slide == slide)
				{
					foundSlideIndex = i;
					break;
				}
			}

			return this.GetVisibility(foundSlideIndex);
		}

		/// <summary>
		/// Negative indices are always visible. Example for CurrentAndNeighbors with current 2:
		/// indices 1, 2 and 3 are visible, others are not. Unknown modes give false.
		/// </summary>
		internal bool GetVisibility(int slideIndex)
		{
			if (slideIndex < 0)
				return true;
			
			switch (this.visibleMode)
			{
                case SlideManagerVisibleMode.All:
                    return true;
                
                case SlideManagerVisibleMode.CurrentOnly:
                    return slideIndex == currentSlideIndex;
				
                case SlideManagerVisibleMode.CurrentAndNeighbors:
                    return slideIndex == this.currentSlideIndex ||
                            slideIndex == this.currentSlideIndex+1 ||
                            slideIndex == this.currentSlideIndex-1;

                default:
                    return false;
			}
		}

		/// <summary>
		/// Makes slideIndex current and sets the slide's animation to stateType, moving the world
		/// to the slide's state first. Indices below 0 clamp to -1 and prepare slide 0 at begin.
		/// Indices at or past Count clamp to Count and prepare the last slide at end. Any running
		/// transition is discarded.
		/// </summary>
		private void JumpTo(int slideIndex, StateType stateType)
		{
            this.currentSlideIndex = slideIndex;
			
			if (this.currentSlideIndex < 0)
			{
                this.currentSlideIndex = -1;
                this.currentSlide = null;
				SetNextToBegin();
				this.currentTransition = null;
			}
			else if (this.currentSlideIndex >= LinkLists.Count)
			{
				this.currentSlideIndex = LinkLists.Count;
                this.currentSlide = null;
                SetPrevToEnd();
				this.currentTransition = null;
			}
			else
			{
                VSlideManagerLinkList lst = (VSlideManagerLinkList)LinkLists[this.currentSlideIndex];
				
				if (lst.Slide != null)
				{
                    this.currentSlide = lst.Slide;
					// set information
                    if (lst.Slide.State != null)
                    {
                        // The world is jumped directly to the slide's state without playback, so
                        // JumpAll leaves the world at the current slide's state.
                        lst.Slide.State.Logic.Animation.JumpToState(lst.Slide.State);
                    }

					if (lst.Slide.Animation != null)
					{
						// A slide animation without a state of the requested type only logs a
						// warning; the index still changes.
						if (!lst.Slide.Animation.JumpToStateType(stateType))
						{
							VLog.Warning(lst.Slide as VSlideManagerSlide, string.Format(SR.E20857, stateType.ToString("G"), slideIndex), VPopup.Never);
						}
					}
                    else if (lst.Slide is VSlideManagerSlide)
					{
						VLog.Error(lst.Slide as VSlideManagerSlide, string.Format(SR.E20858, stateType.ToString("G"), slideIndex), VPopup.Never);
					}
				}

				this.currentTransition = null;
			}
			
			InvalidateBlocking();
		}


		/// <summary>
		/// With index -1, this readies slide 0 at its begin state so a following Next starts
		/// cleanly.
		/// </summary>
		private void SetNextToBegin()
		{
			int nextIndex = this.currentSlideIndex + 1;

			if (nextIndex >= 0 && nextIndex < LinkLists.Count)
			{
                VSlideManagerLinkList lst = (VSlideManagerLinkList)LinkLists[nextIndex];

				if (lst.Slide != null &&
					lst.Slide.Animation != null)
				{
					lst.Slide.Animation.JumpToStateType(StateType.BeginDefault);
					InvalidateBlocking();
				}
			}
		}


		/// <summary>
		/// With index Count, this readies the last slide at its end state so a following Prev
		/// starts cleanly.
		/// </summary>
		private void SetPrevToEnd()
		{
			int prevIndex = this.currentSlideIndex - 1;

			if (prevIndex >= 0 && prevIndex < LinkLists.Count)
			{
                VSlideManagerLinkList lst = (VSlideManagerLinkList)LinkLists[prevIndex];

				if (lst.Slide != null &&
					lst.Slide.Animation != null)
				{
					lst.Slide.Animation.JumpToStateType(StateType.EndDefault);
					InvalidateBlocking();
				}
			}
		}

		/// <summary>
		/// Pivots recompute which slides block; icons are refreshed with them, but only once pivots
		/// exist.
		/// </summary>
		private void InvalidateBlocking()
		{
			if (this.pivots != null)
			{
				int count = this.pivots.Count;
				for (int i = 0; i < count; i++)
				{
					((VSlideManagerPivot) this.pivots[i]).InvalidateBlocking();
				}

                SetupIcons();
            }
		}

		/// <summary>
		/// Maps unmodified keys and the left mouse button onto the presentation methods. It always
		/// returns false, so the event is never marked as consumed here. Input is ignored when
		/// disabled, or when auto-deactivate is on and the parent reports itself as blocked.
		/// </summary>
		public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
		{
			if (!this.inputsEnabled)
				return false;
			
			if (this.autoDeactivate && this.Parent != null)
			{
				if (this.Parent.ContainerAbsBlocked)
					return false;
			}

			if (atom.DeviceType == DeviceTypes.Keyboard && atom.ID == "KeyDown")
			{
				KeyEventArgs ke = new KeyEventArgs((Keys) ((EventAtomInt) atom).Value);

				// Any held modifier (Shift, Ctrl, Alt) disables the slide keys, so combinations
				// reach other receivers untouched.
				if (ke.Modifiers == 0)
				{
                    switch (ke.KeyCode)
                    {
                        case Keys.Back:
                        case Keys.Left:
                        case Keys.Up:
                        case Keys.BrowserBack:
                            ((ISlideManager)this).Prev();
                            break;

                        case Keys.Space:
                        case Keys.Right:
                        case Keys.Down:
                        case Keys.BrowserForward:
                            ((ISlideManager)this).Next();
                            break;

                        // Keys.Prior and Keys.Next are Page Up and Page Down, which skip whole
                        // slides instead of animation steps.
                        case Keys.Prior:
                            ((ISlideManager)this).PrevSlide();
                            break;

                        case Keys.Next:
                            ((ISlideManager)this).NextSlide();
                            break;

                        case Keys.Home:
                        case Keys.R:
                        case Keys.BrowserHome:
                            ((ISlideManager)this).Reset();
                            break;
                    }
				}
			}
			else if (atom.DeviceType == DeviceTypes.Mouse && atom.ID == "ButtonDown")
			{
				MouseButtons mb = (MouseButtons) ((EventAtomInt) atom).Value;

				if ((mb & MouseButtons.Left) != 0)
                    ((ISlideManager)this).Next();
			}

			return false;
		}



        /// <summary>
        /// Category order shown in the property grid, returned as is by GetSortedCats.
        /// </summary>
        [global::System.ComponentModel.Localizable(false)]
        static string[] SORTED = new string[]
            {
            "CurrentSlide",
            "Options",
            "Presentation",
            "State"
            };
        public bool CanSort { get { return true; } }
        public string[] GetSortedCats()
        {
            return SORTED;
        }

        /// <summary>
        /// Null leaves the default collapse behaviour for every category.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        /// <summary>
        /// Holds one animation-driven slide change. Two start times are counted from construction:
        /// one for the world move and one for stepping the next slide. Each part fires once. The
        /// owning manager's currentTransition is cleared when both have fired.
        /// </summary>
        private class Transition
        {
            private SlideManager slideManager;
            private double startWorldAt;
            private double startSlideAt;
            private StateConnection connection;
            private bool backward;
            private double worldSpeed;
            private ISlideManagerSlide nextSlide;
            private int step;
            private int newIndex;
            private double started;
            private bool worldStarted;
            private bool nextSlideStarted;

            /// <summary>
            /// With no next slide, the slide part is marked as done up front, so only the world
            /// part can still run.
            /// </summary>
            public Transition(SlideManager slideManager, double startWorldAt, double startSlideAt, StateConnection connection,
                bool backward, double worldSpeed, ISlideManagerSlide nextSlide, int step, int newIndex)
            {
                this.slideManager = slideManager;
                this.startWorldAt = startWorldAt;
                this.startSlideAt = startSlideAt;
                this.connection = connection;
                this.backward = backward;
                this.worldSpeed = worldSpeed;
                this.nextSlide = nextSlide;
                this.step = step;
                this.newIndex = newIndex;

                if (nextSlide == null)
                    this.nextSlideStarted = true;

                this.started = VRenderer.RendererUpTime;
            }

            public void Render()
            {
                // Elapsed time is measured on the renderer clock from construction, matching the
                // offsets computed in AnimationEvent.
                double elapsed = VRenderer.RendererUpTime - this.started;

                if (!this.worldStarted && elapsed >= this.startWorldAt)
                {
                    this.worldStarted = true;

                    // With a connection, the world plays along it at the configured speed. Without
                    // one, which includes speed zero, it jumps straight to the next slide's state.
                    if (this.connection != null)
                    {
                        try
                        {
                            ((IAnimation)this.connection.Slice.Animation).StartPlaying(this.connection, this.backward, this.worldSpeed);
                        }
                        catch (Exception ex)
                        {
                            VLog.Error(this.slideManager, "Couldn't start World Transition", ex, VPopup.Never);
                        }
                    }
                    else if (this.nextSlide != null)
                    {
                        try
                        {
                            if (this.nextSlide.State != null && this.slideManager.worldAnim != null)
                                this.slideManager.worldAnim.JumpToState(this.nextSlide.State);
                        }
                        catch (Exception ex)
                        {
                            VLog.Error(this.slideManager, "Couldn't perform World Jump", ex, VPopup.Never);
                        }
                    }
                }

                // The current index and slide change only here, so until startSlideAt passes, the
                // old slide stays current for input and visibility.
                if (!this.nextSlideStarted && elapsed >= this.startSlideAt)
                {
                    this.nextSlideStarted = true;
                    this.slideManager.currentSlideIndex = this.newIndex;

                    if (this.nextSlide != null)
                    {
                        this.slideManager.currentSlide = this.nextSlide;

                        if (this.nextSlide.Animation != null)
                        {
                            // The next slide was prepared at its begin or end, so one Next or Prev
                            // moves it into its first or last step.
                            if (this.step > 0)
                                ((IAnimation)this.nextSlide.Animation).Next();
                            else if (this.step < 0)
                                ((IAnimation)this.nextSlide.Animation).Prev();
                        }
                    }

                    this.slideManager.InvalidateBlocking();
                }

                // Clearing itself stops further Render calls from ValidateComponent2.
                if (this.worldStarted && this.nextSlideStarted)
                    this.slideManager.currentTransition = null;
            }
        }

        /// <summary>
        /// Event kinds reported to AnimationEvent; only EndTargeted and BeginTargeted start a slide
        /// change there.
        /// </summary>
        internal enum AnimEventType { EndReached, EndTargeted, BeginReached, BeginTargeted, Presented }
	}
}
