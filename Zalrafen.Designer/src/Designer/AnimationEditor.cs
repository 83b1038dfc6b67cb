/*
 * Hosts an AnimationEditControl and keeps the surrounding tool strips, animation drop-down, slice
 * tabs and value boxes in step with the animation it edits. Assigning AnimationContainer rebuilds
 * the drop-down and picks an animation. The private Animation setter moves event subscriptions to
 * the new animation, rebuilds the logic method buttons and calls OnAnimationChanged, which enables
 * buttons and lays out the strips for the current view. Events raised by the edit control
 * (selection, view mode, slices, time grid, moved keyframes) flow back into Update methods that
 * enable and check toolbar items. The position, value and speed boxes capture start values when a
 * drag begins and offset from them while it moves. An optional lock, held in lockedAnimation, pins
 * one animation so that container changes and drop-down clicks cannot replace it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.IO;
using System.Drawing.Printing;
using Zalrafen.Designer.Shared;

using Syncfusion.Windows.Forms.Tools.XPMenus;


namespace Zalrafen.Designer
{
	/// <summary>
	/// Signature of the SetTitle event; OnSetTitle passes the finished title text as the second
	/// argument.
	/// </summary>
	public delegate void AnimEditTitleHandler (object sender,
											  string title);

	internal partial class AnimationEditor : System.Windows.Forms.UserControl, IAnimationEditor, IEditMenuWindow
	{
        /// <summary>
        /// Set once at the start of Dispose and never cleared; UpdateGrid and UpdateZoom test it
        /// before touching tool strip items.
        /// </summary>
        private bool disposed;

		#region Windows-Components
		private System.Windows.Forms.ImageList images;
        /// <summary>
        /// Holds one SliceTab per slice, or a single label-only or placeholder tab. Picking a page
        /// sets animEdit.Slice, and LayoutTabs places animEdit directly below its tab strip.
        /// </summary>
        private TD.SandDock.TabControl tabControl2;

		private System.ComponentModel.IContainer components;
        private PopupMenu treeContextMenu;
        private ParentBarItem pbiTreeContextMenu;
        private BarItem biTreeCtxRename;
        private BarItem biTreeCtxDelete;
        private BarItem biTreeCtxReleaseName;
        private BarItem biTreeCtxCreate;
        /// <summary>
        /// Edits ValueY of all selected spline keyframes together, or the offset of one selected
        /// pause graph-controller keyframe; otherwise it is disabled and empty.
        /// </summary>
        private AnimEditValueControl valueControl;
        /// <summary>
        /// Edits the time position of the selected keyframes; enabled only when every selected
        /// object is a keyframe.
        /// </summary>
        private AnimEditValueControl positionControl;
        /// <summary>
        /// Shows the current animation's GlobalSpeed as a percentage and changes it by dragging or
        /// typing.
        /// </summary>
        private AnimEditValueControl speedControl;
        /// <summary>
        /// Does the actual editing. Most handlers here forward a command to it and then read its
        /// state back to refresh buttons.
        /// </summary>
        private AnimationEditControl animEdit;
        private ParentBarItem pbiTreeCtxCreateChannel;
        private ToolStrip toolsAnimation;
        /// <summary>
        /// Its items are AnimationToolStrip entries built by the AnimationContainer setter, and its
        /// text shows the name of the animation being edited.
        /// </summary>
        private ToolStripDropDownButton tsAnimationDropDown;
        private ToolStripSeparator tsSepAnimation;
        private ToolStrip toolsDiagram;
        private ToolStripButton tsKfNone;
        private ToolStripButton tsKfDirection;
        private ToolStripButton tsKfPosition;
        private ToolStripButton tsKfFull;
        private ToolStripSeparator tsKfSep1;
        private ToolStripButton tsKfBezier;
        private ToolStripButton tsKfLinear;
        private ToolStripButton tsKfConstant;
        /// <summary>
        /// Holds the designer buttons plus the LogicButton and LogicSeparator items that
        /// CreateToolMethods adds for the animation's methods.
        /// </summary>
        private ToolStripDragDrop toolsLogic;
        private ToolStripButton tsLogicStateCreate;
        private ToolStripButton tsLogicStateCreateSoft;
        private ToolStripButton tsLogicCreateAnnotation;
        private ToolStripButton tsLogicAutoConnect;
        private ToolStripButton tsViewTime;
        private ToolStripButton tsViewDiagram;
        private ToolStripButton tsViewLogic;
        private ToolStripSeparator tsSepView;
        private ToolStripButton tsZoomIn;
        private ToolStripButton tsZoomOut;
        private ToolStripButton tsZoomView;
        private ToolStripSeparator tsSepView2;
        private ToolStripButton tsViewValues;
        private ToolStripDropDownButton tsViewGridDropDown;
        private ToolStripMenuItem tsViewGrid10;
        private ToolStripMenuItem tsViewGrid1s;
        private ToolStripMenuItem tsViewGrid25;
        private ToolStripMenuItem tsViewGrid30;
        private ToolStripMenuItem tsViewGrid50;
        private ToolStripMenuItem tsViewGrid60;
        private ToolStrip toolsTime;
        private ToolStripButton tsSliceNew;
        private ToolStripButton tsSliceDelete;
        private ToolStripSeparator tsSepSlice;
        private ToolStripButton tsKfAdd;
        private ToolStripButton tsKfLineup;
        private ToolStripSeparator tsSepKf;
        /// <summary>
        /// The first three drop-down items are fixed; one entry per logic state is appended each
        /// time the drop-down opens.
        /// </summary>
        private ToolStripDropDownButton tsCreateStateMark;
        private ToolStripPanel mainToolStrip;
        private ToolStripMenuItem tsCreateSMNew;
        private ToolStripMenuItem tsCreateSMNewSoft;
        private ToolStripSeparator tsCreateSMSep;
        /// <summary>
        /// Its Tag carries the ChannelTreeNode the menu was opened for, set by
        /// animEdit_TreeNodeContextMenu and read by the click handlers.
        /// </summary>
        private ContextMenuStrip ctxMenu;
        private ToolStripMenuItem ctxCreateFolder;
        private ToolStripMenuItem ctxRename;
        private ToolStripMenuItem ctxDelete;
        private ToolStripMenuItem ctxRelease;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem ctxCreateChannel;
        private ToolStripSeparator tsPlaySep;
        private ToolStripButton tsPlayBackward;
        private ToolStripButton tsPlayForward;
        private Panel editorPanel;
        private ContextMenuStrip contextMenuSlices;
        private ToolStripMenuItem deleteSliceToolStripMenuItem;
        private Label label1;
        /// <summary>
        /// Cleared and refilled by animEdit_ViewModeChanged, so it only ever holds the strips that
        /// belong to the current view mode.
        /// </summary>
        private ToolStripPanel bottomToolStripPanel;
        private ToolStripSeparator tsSepView0;
        private ToolStripSeparator tsKfSep0;
        private ToolStripButton tsViewMonitor;
        private ToolStripSeparator tsSepView3;
        private ToolStripButton tsLogicEditCustomModel;
        private ToolStripButton tsKfResetHandles;
        private ListBarItem lbiTreeCtxChannelTypes;
        /// <summary>
        /// The coupling, reset and interpolation commands are each bound to a diagram toolbar
        /// button and to an item of ctxSplineKeyframe, so enabling or checking a command updates
        /// both places at once.
        /// </summary>
        private UnifiedCommand cmdCouplingFree;
        private UnifiedCommand cmdCouplingDirection;
        private UnifiedCommand cmdCouplingMirrored;
        private UnifiedCommand cmdCouplingFullyLocked;
        private UnifiedCommand cmdKfReset;
        private UnifiedCommand cmdSpline;
        private UnifiedCommand cmdLinear;
        private UnifiedCommand cmdJump;
        /// <summary>
        /// Opened at the mouse position whenever KeyFrameEditor raises SplineKfEdit.
        /// </summary>
        private ContextMenuStrip ctxSplineKeyframe;
        private ToolStripMenuItem miSpline;
        private ToolStripMenuItem miLinear;
        private ToolStripMenuItem miJump;
        private ToolStripSeparator miSep1;
        private ToolStripMenuItem miFree;
        private ToolStripMenuItem miDirection;
        private ToolStripMenuItem miMirrored;
        private ToolStripMenuItem miFullyLocked;
        private ToolStripSeparator miSep2;
        private ToolStripMenuItem miResetHandles;
        /// <summary>
        /// The button part toggles scratching; its two menu items pick the long or short duration.
        /// UpdateAudio sets its image and checks.
        /// </summary>
        private ToolStripSplitButton tsAudioScratch;
        private ToolStripMenuItem tsAudioLong;
        private ToolStripMenuItem tsAudioShort;
        /// <summary>
        /// Check state is driven both by the user and by OnAnimationChanged; noAnimLockEvents tells
        /// the two apart.
        /// </summary>
        private ToolStripButton tsAnimLock;
        /// <summary>
        /// Owns the UnifiedCommand objects and the item-to-command bindings made in
        /// InitializeComponent.
        /// </summary>
        private UnifiedCommandManager commands;
		#endregion

		/// <summary>
		/// The container whose animations are listed. While it is set, its Disposed event and its
		/// component collection's CollectionModified event are subscribed.
		/// </summary>
		private IVContainer animationContainer = null;

		/// <summary>
		/// Re-raised from the edit control's own PerformingAction event with the same action text.
		/// </summary>
		public event PerformingActionHandler PerformingAction;
		/// <summary>
		/// The animation whose events this control is subscribed to. The setter compares against it
		/// to detect a real change and to know what to unsubscribe.
		/// </summary>
		private Animation animation = null;
		/// <summary>
		/// Raises PerformingAction with this control as sender, and does nothing when nobody
		/// subscribed.
		/// </summary>
		private void OnPerformingAction (string action)
		{
			if (this.PerformingAction != null) this.PerformingAction (this, action);
		}
        /// <summary>
        /// Raised with a null action, whatever action text the edit control reported.
        /// </summary>
        public event PerformingActionHandler RevertAction;
        private void OnRevertAction()
        {
            if (this.RevertAction != null) this.RevertAction(this, null);
        }



        /// <summary>
        /// Passes the selection straight to the edit control; this control keeps no copy of it.
        /// </summary>
        public void SetHeCeSelection(IVComponent[] selection)
        {
            animEdit.SetHeCeSelection(selection);
        }

		/// <summary>
		/// Setting the property, even to the same container, rebuilds the drop-down from scratch
		/// and selects an animation again; ContainerComponents_CollectionModified and the lock
		/// handler rely on this.
		/// </summary>
		public IVContainer AnimationContainer 
        {
			set 
			{
                // A null container replacing a null container changes nothing, so the rebuild and
                // the re-selection of the animation are skipped.
                if (this.animationContainer == null && value == null)
                {
                    return;
                }

				// The old container's handlers are removed first, so a container that is replaced
				// no longer triggers rebuilds here.
				if (this.animationContainer != null)
				{
					this.animationContainer.Disposed -=new EventHandler(animationContainer_Disposed);
                    this.animationContainer.Components.CollectionModified -= new EventHandler(ContainerComponents_CollectionModified);
                    // The locked entry is only detached here, not disposed, because it is re-added
                    // below and must keep its lock image and its event subscriptions across a
                    // rebuild.
                    while (this.tsAnimationDropDown.DropDownItems.Count > 0)
                    {
                        if (this.tsAnimationDropDown.DropDownItems[0] == this.lockedAnimation)
                        {
                            this.tsAnimationDropDown.DropDownItems.RemoveAt(0);
                        }
                        else
                        {
                            // Disposing an entry unsubscribes it from its animation's NameChanged
                            // and Disposed events inside AnimationToolStrip.Dispose.
                            this.tsAnimationDropDown.DropDownItems[0].Dispose();
                        }
                    }
                    this.tsAnimationDropDown.DropDownItems.Clear();
				}

				// The field is written before the new subscriptions and before the Animation
				// setter runs, because that setter stores the chosen animation on this container's
				// design-time data.
				this.animationContainer = value;
                
                if (this.animationContainer != null)
				{
					this.animationContainer.Disposed +=new EventHandler(animationContainer_Disposed);
                    this.animationContainer.Components.CollectionModified += new EventHandler(ContainerComponents_CollectionModified);

                    // Without a lock, the drop-down lists every animation in the container, and
                    // the one remembered in the container's design-time data is preferred over the
                    // first one.
                    if (this.lockedAnimation == null)
                    {
                        Animation first = null;
                        // Only components that are Animation instances become entries; other
                        // components in the container are skipped. The first one found is the
                        // fallback choice.
                        foreach (IVComponent c in this.animationContainer.Components)
                        {
                            Animation a = c as Animation;
                            if (a != null)
                            {
                                if (this.lockedAnimation == null || this.lockedAnimation.Animation != a)
                                {
                                    this.tsAnimationDropDown.DropDownItems.Add(new AnimationToolStrip(this, a));

                                    if (first == null)
                                    {
                                        first = a;
                                    }
                                }
                            }
                        }


                        // SelectedAnimation was written by the Animation setter on an earlier
                        // selection, so reopening a container restores the animation shown last.
                        VComponentDT vcdt = VComponentDT.Get(this.animationContainer);
                        Animation vcdtAnim = vcdt.SelectedAnimation;


                        bool use = false;

                        // Every item added in this branch is an AnimationToolStrip, so the typed
                        // foreach cast holds. The search makes sure the remembered animation is
                        // still in the container.
                        foreach (AnimationToolStrip o in this.tsAnimationDropDown.DropDownItems)
                        {
                            if (o.Animation == vcdtAnim)
                            {
                                use = true;
                                break;
                            }
                        }

                        
                        // The remembered animation is used only if it is still in the rebuilt
                        // list; otherwise the first animation is used, or null when the container
                        // has none.
                        if (use && vcdtAnim != null)
                        {
                            this.Animation = vcdtAnim;
                        }
                        else
                        {
                            this.Animation = first;
                        }
                    }
                    else
                    {
                        // With a lock, the locked entry is the only item in the drop-down, and the
                        // locked animation stays selected.
                        this.tsAnimationDropDown.DropDownItems.Add(this.lockedAnimation);
                        this.Animation = this.lockedAnimation.Animation;
                    }
                }
				else
				{
					// With no container the editor shows no animation, which hides the edit
					// control and the main tool strip through the usual refresh path.
					this.Animation = null;
				}
			}
		}

        /// <summary>
        /// Member of IAnimationEditor. The setter casts, so assigning an IAnimation that is not an
        /// Animation throws InvalidCastException; the lock rule of the Animation setter still
        /// applies.
        /// </summary>
        public IAnimation CurrentAnimation 
        {
            get { return this.Animation; }
            set { this.Animation = (Animation)value; }

        }

		/// <summary>
		/// When the container is disposed, the editor drops it, which unsubscribes its events and
		/// clears the shown animation.
		/// </summary>
		void animationContainer_Disposed(object sender, EventArgs e)
		{
			AnimationContainer = null;
		}



        /// <summary>
        /// Any change to the container's components rebuilds the animation list by reassigning the
        /// same container. A disposed site clears the container instead.
        /// </summary>
        void ContainerComponents_CollectionModified(object sender, EventArgs e)
        {
            // Reassigning the same container is the rebuild trigger; the Site check avoids
            // rebuilding from a container that is being torn down.
            if (this.animationContainer != null && !this.animationContainer.Site.IsDisposed)
            {
                this.AnimationContainer = this.animationContainer;
            }
            else
            {
                this.AnimationContainer = null;
            }
        }


		/// <summary>
		/// Receives the title text built by OnSetTitle.
		/// </summary>
		public event AnimEditTitleHandler SetTitle;
		/// <summary>
		/// Called after view mode or slice tab changes. Nothing is built unless someone subscribed,
		/// and the default text is used until both an animation and a slice are present.
		/// </summary>
		public void OnSetTitle ()
		{
			if (SetTitle != null) 
			{
				string str = "Animation Editor - (no Animation)";
                
				if (this.animEdit.Animation != null && this.animEdit.Slice != null)
				{
                    // The title is built as name, view mode, the word "View" and the slice name,
                    // for example "Walk - TimeView - Slice1".
                    str = this.animEdit.Animation.Name + " - " + this.animEdit.ViewMode.ToString() + "View - " + this.animEdit.Slice.Name;
				}

				SetTitle(this, str);
			}		
		}
		#region Attributes


        /// <summary>
        /// Reads go straight to the edit control. Writes are the single point where the shown
        /// animation changes, and the rest of the control is refreshed from here.
        /// </summary>
        private Animation Animation
		{
			get { return this.animEdit.Animation; }
			set
			{
                // While an animation is locked, requests to show any other animation are silently
                // ignored, so container changes and drop-down clicks cannot replace the locked
                // one.
                if (this.lockedAnimation != null && this.lockedAnimation.Animation != value)
                {
                    return;
                }


				// Assigning the animation already shown does nothing, so repeated container
				// rebuilds do not reset buttons, tabs or subscriptions.
				if (this.animation != value)
				{
					// All six subscriptions made below are removed here, so an animation that is
					// no longer shown cannot trigger updates in this editor.
					if (this.animation != null)
					{
						animation.Disposed -= new EventHandler(Animation_Disposed);
						animation.NameChanged -= new EventHandler(Animation_NameChanged);

						this.animation.Slices.SliceAdded -= new SliceEventHandler(Slices_SliceAdded);
						this.animation.Slices.SliceMoved -= new SliceEventHandler(Slices_SliceMoved);
						this.animation.Slices.SliceRemoved -= new SliceEventHandler(Slices_SliceRemoved);
                        this.animation.Channels.Root.CheckTreeNodeSelected -= new CheckTreeNodeSelectedHandler(Root_CheckTreeNodeSelected);
                        this.animation.AnimationChanged -= new AnimationChangedEventHandler(animation_AnimationChanged);
					}

                    // The old animation's method buttons are removed before the switch;
                    // CreateToolMethods adds the new ones once the field holds the new animation.
                    ClearToolMethods();

					this.animation = value;
					// The new animation is given to the edit control before the handlers run,
					// because the handlers below read it back through animEdit.Animation.
					this.animEdit.Animation = value;

					// The same six handlers are attached again for the new animation, mirroring
					// the removals above.
					if (this.animation != null)
					{
						animation.Disposed += new EventHandler(Animation_Disposed);
						animation.NameChanged += new EventHandler(Animation_NameChanged);

       
						this.animation.Slices.SliceAdded += new SliceEventHandler(Slices_SliceAdded);
						this.animation.Slices.SliceMoved += new SliceEventHandler(Slices_SliceMoved);
						this.animation.Slices.SliceRemoved += new SliceEventHandler(Slices_SliceRemoved);
                        this.animation.Channels.Root.CheckTreeNodeSelected += new CheckTreeNodeSelectedHandler(Root_CheckTreeNodeSelected);
                        this.animation.AnimationChanged += new AnimationChangedEventHandler(animation_AnimationChanged);
					}
					else
					{
                        // With no animation the drop-down caption is cleared;
                        // Animation_NameChanged below sets the same empty text again.
                        this.tsAnimationDropDown.Text = "";
					}



                    // Without a container there is no design-time data to update, so the choice is
                    // not remembered.
                    if (this.animationContainer != null)
                    {
                        VComponentDT r = VComponentDT.Get(this.animationContainer);
                        // The choice is stored on the container so that the next rebuild of the
                        // list selects the same animation again.
                        r.SelectedAnimation = value;
                    }

                    // Must run after the field is updated, because CreateToolMethods reads
                    // this.animation.
                    CreateToolMethods();
					
					// Called directly rather than through the event, so the drop-down caption
					// shows the new name at once.
					Animation_NameChanged(this, null);
					this.OnAnimationChanged();
                    // Slice tabs are rebuilt last, after OnAnimationChanged has updated the
                    // buttons and the view layout.
                    this.UpdateSliceTabs();
				}
			}
		}

        /// <summary>
        /// Only a "GlobalSpeed" change is handled; other change notices from the animation leave
        /// this control as it is.
        /// </summary>
        private void animation_AnimationChanged(object sender, object parameter)
        {
            if (Object.Equals(parameter, "GlobalSpeed"))
            {
                UpdateSpeedControl();
            }
        }

		/// <summary>
		/// Clearing the shown animation also unsubscribes from the disposed one through the setter.
		/// </summary>
		void Animation_Disposed(object sender, EventArgs e)
		{
			this.Animation = null;
		}

		/// <summary>
		/// Only LogicButton items start a drag, handing their method to the property editor;
		/// designer buttons are ignored, as is the case of no property editor.
		/// </summary>
		private void toolsLogic_ItemDrag(object sender, System.Windows.Forms.ToolStripItemEventArgs e)
		{
			if (e.Item is AnimationEditor.LogicButton)
			{
				if (VDesigner.PropertyEditor != null)
				{
					VDesigner.PropertyEditor.StartDragDrop(new VMethod[] { ((LogicButton)e.Item).animationMethod });
				}
			}
		}
		#region drawwait text when no Animation exists
		/// <summary>
		/// The text is drawn on this control's own surface, so it is seen only where no child
		/// control covers it. ResizeRedraw, set in the constructor, keeps it centered.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			StringFormat format = new StringFormat(StringFormat.GenericTypographic);
			format.LineAlignment = StringAlignment.Center;
			format.Alignment = StringAlignment.Center;
            e.Graphics.DrawString("No Keyframe Animation Node exists in this Container",
				this.Font, new SolidBrush(this.ForeColor), ClientRectangle,format);
		}

		#endregion

		/// <summary>
		/// Shows "&lt;unnamed&gt;" when the name is null and an empty caption when no animation is
		/// shown.
		/// </summary>
		private void Animation_NameChanged(object sender, EventArgs e)
		{
			if (this.animEdit.Animation == null)
			{
                this.tsAnimationDropDown.Text = "";
			}
			else
			{
				this.tsAnimationDropDown.Text = this.animEdit.Animation.Name ?? "<unnamed>";
			}
		}

		#endregion

		#region Methods

		public void DoAnimation()
		{
		}

		/// <summary>
		/// Refreshes every button that depends on the shown animation, then the view layout and
		/// audio state, and finally raises AnimationChanged.
		/// </summary>
		private void OnAnimationChanged()
		{
			// Setting tsAnimLock.Checked below raises CheckedChanged; this flag makes
			// tsAnimLock_CheckedChanged return early so a refresh is not taken as a user toggling
			// the lock. The finally block clears it even if an update throws.
			this.noAnimLockEvents = true;
			try
			{
				
				if (this.animEdit.Animation != null)
				{
                    // The drop-down is disabled while a lock is active, so only the locked
                    // animation can be shown.
                    this.tsAnimationDropDown.Enabled = (this.lockedAnimation == null); 
                    
                    this.tsAnimLock.Enabled = true;
                    this.tsAnimLock.Checked = this.lockedAnimation != null && this.animEdit.Animation == this.lockedAnimation.Animation;

					// These buttons are only enabled here; the else branch leaves them as they
					// were.
					this.tsViewTime.Enabled = true;
					this.tsViewDiagram.Enabled = true;
					this.tsViewLogic.Enabled = true;
					this.tsViewValues.Enabled = true;
					this.tsViewGridDropDown.Enabled = true;
					this.tsZoomIn.Enabled = true;
					this.tsZoomOut.Enabled = true;
					this.tsZoomView.Enabled = true;
					this.tsPlayForward.Enabled = true;
					this.tsPlayBackward.Enabled = true;
					this.UpdateZoom();
					this.UpdateGrid();
                    this.UpdateCPEdit();
                    // NaN marks that no speed drag is in progress. speedControl_Moving does
                    // nothing until StartMoving has read a start value.
                    this.speedControlStart = float.NaN;
                    this.UpdateSpeedControl();
				}
				else
				{
					// Without an animation the lock cannot be used and is shown unchecked.
					this.tsAnimLock.Enabled = false;
					this.tsAnimLock.Checked = false;
				}
				// Calls the view mode handler so the bottom strips, tab visibility and title match
				// the new animation.
				animEdit_ViewModeChanged(this, null);
			}
			finally
			{
				this.noAnimLockEvents = false;
			}
			
			// Runs after the try block, so it is not covered by the lock-event suppression.
			this.UpdateAudio();

			// Raised last, so listeners see the toolbar state already refreshed.
			if (this.AnimationChanged != null)
			{
				this.AnimationChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Raised by OnAnimationChanged each time the shown animation changes, including the
		/// initial call in the constructor.
		/// </summary>
		public event EventHandler AnimationChanged;

       
		/// <summary>
		/// Builds the designer controls, sets shortcut texts and colors, then runs every refresh
		/// handler once with no animation so the control starts in its empty state.
		/// </summary>
		public AnimationEditor()
		{
			// Resizing repaints the whole control, which keeps the centered text of OnPaint in
			// place.
			SetStyle(ControlStyles.ResizeRedraw,true);
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// These calls adjust only what is displayed on tooltips and menu items; no key
			// handling is set up in this constructor.
			UnifiedCommand.AdjustToolTip(this.tsKfAdd, Keys.Insert);
			this.tsCreateSMNew.ShortcutKeyDisplayString = UnifiedCommand.GetShortCutText(Keys.S);
			this.tsCreateSMNewSoft.ShortcutKeyDisplayString = UnifiedCommand.GetShortCutText(Keys.S | Keys.Shift);

			UnifiedCommand.AdjustToolTip(this.tsPlayBackward, Keys.Space | Keys.Shift);
			UnifiedCommand.AdjustToolTip(this.tsPlayForward, Keys.Space);

			UnifiedCommand.AdjustToolTip(this.tsViewLogic, Keys.L);
			UnifiedCommand.AdjustToolTip(this.tsViewTime, Keys.T);
			UnifiedCommand.AdjustToolTip(this.tsViewDiagram, Keys.D);

			UnifiedCommand.AdjustToolTip(this.tsLogicStateCreate, Keys.S);
			UnifiedCommand.AdjustToolTip(this.tsLogicStateCreateSoft, Keys.S | Keys.Shift);

			this.commands.AdjustToolTips();

			// The image is set in code; InitializeComponent gives this button no image.
			this.tsLogicEditCustomModel.Image = Properties.Resources.contract;
			// The control itself accepts drops; the strips are excluded so drops over them do not
			// reach the strip logic.
			this.toolsLogic.AllowDrop = false;
			this.toolsAnimation.AllowDrop = false;
			this.toolsDiagram.AllowDrop = false;
			this.toolsTime.AllowDrop = false;

			// The editor and the edit control use the shared document colors instead of the
			// designer values.
			this.BackColor = ZalrafenStyle.DocumentBackground;
			this.ForeColor = ZalrafenStyle.DefaultForeColor;

            animEdit.BackColor = ZalrafenStyle.DocumentBackground;
            animEdit.ForeColor = ZalrafenStyle.DefaultForeColor;


            // Edit and Editing are hooked here. The speed box has no Editing handler because its
            // Edit handler parses the typed text on its own.
            this.positionControl.Edit += new LabelEditHandler(positionControl_Edit);
            this.positionControl.Editing += new EventHandler(positionControl_Editing);
            this.valueControl.Edit += new LabelEditHandler(valueControl_Edit);
            this.valueControl.Editing += new EventHandler(valueControl_Editing);
            this.speedControl.Edit += new LabelEditHandler(speedControl_Edit);

            // These calls run with no animation yet, so they disable and hide most items and set
            // the grid caption from the designer defaults.
            UpdateGrid();
			animEdit_ShowPropertyPaneChanged(this, EventArgs.Empty);
			this.animEdit_ViewModeChanged(this, EventArgs.Empty);
			this.animEdit_SliceChanged(this, EventArgs.Empty);
			this.animEdit_AnimationChanged(this, EventArgs.Empty);
			this.OnAnimationChanged();


            // Each entry's Tag holds the CLR type for the channel, which
            // ctxCreateChannelItem_Click reads back.
            this.ctxCreateChannel.DropDownItems.Add("Single", null, ctxCreateChannelItem_Click).Tag = typeof(float);
            this.ctxCreateChannel.DropDownItems.Add("Integer", null, ctxCreateChannelItem_Click).Tag = typeof(int);
            this.ctxCreateChannel.DropDownItems.Add("Boolean", null, ctxCreateChannelItem_Click).Tag = typeof(bool);
            this.ctxCreateChannel.DropDownItems.Add("Double", null, ctxCreateChannelItem_Click).Tag = typeof(double);
            this.ctxCreateChannel.DropDownItems.Add("Event", null, ctxCreateChannelItem_Click).Tag = typeof(VMethod);


            // VDesigner.EditorService is subscribed here, and any refresh of the shown animation
            // rebuilds the logic method buttons.
            VDesigner.EditorService += new EditorServiceHandler(VDesigner_EditorService);

            // A static event, so every editor instance subscribes to it; Dispose removes this
            // instance's handler.
            KeyFrameEditor.SplineKfEdit += new EventHandler(KeyFrameEditor_SplineKfEdit);
		}

        /// <summary>
        /// Opens the spline keyframe menu at the screen mouse position; its items run the same
        /// commands as the diagram toolbar buttons.
        /// </summary>
        private void KeyFrameEditor_SplineKfEdit(object sender, EventArgs e)
        {
            this.ctxSplineKeyframe.Show(MousePosition);
        }

        /// <summary>
        /// Handles editor notifications raised anywhere in the designer; only Refresh notices for
        /// the animation shown here rebuild the logic buttons.
        /// </summary>
        void VDesigner_EditorService(object sender, EditorServiceType type, object obj)
        {
            // Only refreshes of the animation currently shown rebuild the logic buttons.
            if (obj != null && type == EditorServiceType.Refresh && this.animEdit != null && obj == this.animEdit.Animation)
            {
                this.ClearToolMethods();
                this.CreateToolMethods();
            }
        }


        /// <summary>
        /// Does nothing when the strip is not created yet. Only items of the two nested marker
        /// types are removed.
        /// </summary>
        private void ClearToolMethods()
        {
            if (this.toolsLogic != null)
            {
                // Layout is suspended so the strip does not relayout after each single removal.
                this.toolsLogic.SuspendLayout();

                // Items are removed from the end backwards so removals do not shift indices still
                // to be visited. Only the dynamically added method buttons and separators go; the
                // designer buttons stay.
                for (int i = this.toolsLogic.Items.Count - 1; i >= 0; i--)
                {
                    if (this.toolsLogic.Items[i] is LogicButton || this.toolsLogic.Items[i] is LogicSeparator)
                    {
                        this.toolsLogic.Items.RemoveAt(i);
                    }
                }

                this.toolsLogic.ResumeLayout();
            }
        }

        /// <summary>
        /// Adds one LogicButton per VAnimationMethod of the shown animation, with separators. For
        /// methods [StdA, StdB, CustomC] the result is separator, StdA, StdB, separator, CustomC.
        /// For [CustomX, CustomY] it is separator, CustomX, separator, CustomY, since the first
        /// method only moves was from 0 to 1.
        /// </summary>
        private void CreateToolMethods()
        {
            if (this.animEdit != null && this.toolsLogic != null && this.animation != null)
            {
                this.toolsLogic.SuspendLayout();

                // was tracks the separator state: 0 means none added yet, 1 means the separator
                // before the standard methods is in place, and 2 means a second separator has been
                // added before the first non-standard method.
                int was = 0;
                // Methods of other types in the animation's list get no button.
                foreach (VMethod method in this.animation.Methods)
                {
                    if (method is VAnimationMethod)
                    {
                        VAnimationMethod aniMeth = (VAnimationMethod)method;

                        if (was == 0)
                        {
                            this.toolsLogic.Items.Add(new LogicSeparator());
                            was = 1;
                        }
                        else if (was == 1 && !aniMeth.IsStandardMethod)
                        {
                            this.toolsLogic.Items.Add(new LogicSeparator());
                            was = 2;
                        }

                        // Each button keeps its method, which is used both for a click and for a
                        // drag into the property editor.
                        this.toolsLogic.Items.Add(new LogicButton(aniMeth));
                    }
                }

                this.toolsLogic.ResumeLayout();
            }
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            // The flag is set before base disposal so that UpdateGrid and UpdateZoom, reached
            // through late events, return without touching disposed items.
            this.disposed = true;
			// Only a call with disposing true releases managed parts; a finalizer call goes
			// straight to the base class.
			if( disposing )
			{
				// Disposes the designer-created components, including the context menus, image
				// list and command objects.
				if (components != null)
				{
					components.Dispose();
				}
                // KeyFrameEditor.SplineKfEdit is a static event, so without this unsubscribe the
                // disposed editor would stay reachable and keep opening its menu.
                KeyFrameEditor.SplineKfEdit -= new EventHandler(KeyFrameEditor_SplineKfEdit);
			}
			// The base call disposes child controls, including the edit control and the tool
			// strips.
			base.Dispose( disposing );
		}

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode f?r die Designerunterst?tzung -
		/// der Inhalt der Methode darf nicht mit dem Code-Editor ge?ndert werden.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AnimationEditor));
            this.images = new System.Windows.Forms.ImageList(this.components);
            this.tabControl2 = new TD.SandDock.TabControl();
            this.treeContextMenu = new Syncfusion.Windows.Forms.Tools.XPMenus.PopupMenu(this.components);
            this.pbiTreeContextMenu = new Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem();
            this.biTreeCtxCreate = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem();
            this.biTreeCtxRename = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem();
            this.biTreeCtxDelete = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem();
            this.biTreeCtxReleaseName = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem();
            this.pbiTreeCtxCreateChannel = new Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem();
            this.lbiTreeCtxChannelTypes = new Syncfusion.Windows.Forms.Tools.XPMenus.ListBarItem();
            this.toolsAnimation = new System.Windows.Forms.ToolStrip();
            this.tsViewMonitor = new System.Windows.Forms.ToolStripButton();
            this.tsSepView3 = new System.Windows.Forms.ToolStripSeparator();
            this.tsAnimLock = new System.Windows.Forms.ToolStripButton();
            this.tsAnimationDropDown = new System.Windows.Forms.ToolStripDropDownButton();
            this.tsSepView0 = new System.Windows.Forms.ToolStripSeparator();
            this.tsViewTime = new System.Windows.Forms.ToolStripButton();
            this.tsViewDiagram = new System.Windows.Forms.ToolStripButton();
            this.tsViewLogic = new System.Windows.Forms.ToolStripButton();
            this.tsSepView = new System.Windows.Forms.ToolStripSeparator();
            this.tsViewValues = new System.Windows.Forms.ToolStripButton();
            this.tsViewGridDropDown = new System.Windows.Forms.ToolStripDropDownButton();
            this.tsViewGrid10 = new System.Windows.Forms.ToolStripMenuItem();
            this.tsViewGrid1s = new System.Windows.Forms.ToolStripMenuItem();
            this.tsViewGrid25 = new System.Windows.Forms.ToolStripMenuItem();
            this.tsViewGrid30 = new System.Windows.Forms.ToolStripMenuItem();
            this.tsViewGrid50 = new System.Windows.Forms.ToolStripMenuItem();
            this.tsViewGrid60 = new System.Windows.Forms.ToolStripMenuItem();
            this.tsSepAnimation = new System.Windows.Forms.ToolStripSeparator();
            this.tsZoomIn = new System.Windows.Forms.ToolStripButton();
            this.tsZoomOut = new System.Windows.Forms.ToolStripButton();
            this.tsZoomView = new System.Windows.Forms.ToolStripButton();
            this.tsSepView2 = new System.Windows.Forms.ToolStripSeparator();
            this.positionControl = new Zalrafen.Designer.AnimEditValueControl();
            this.valueControl = new Zalrafen.Designer.AnimEditValueControl();
            this.speedControl = new Zalrafen.Designer.AnimEditValueControl();
            this.toolsDiagram = new System.Windows.Forms.ToolStrip();
            this.tsKfSep0 = new System.Windows.Forms.ToolStripSeparator();
            this.tsKfNone = new System.Windows.Forms.ToolStripButton();
            this.tsKfDirection = new System.Windows.Forms.ToolStripButton();
            this.tsKfPosition = new System.Windows.Forms.ToolStripButton();
            this.tsKfFull = new System.Windows.Forms.ToolStripButton();
            this.tsKfResetHandles = new System.Windows.Forms.ToolStripButton();
            this.tsKfSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsKfBezier = new System.Windows.Forms.ToolStripButton();
            this.tsKfLinear = new System.Windows.Forms.ToolStripButton();
            this.tsKfConstant = new System.Windows.Forms.ToolStripButton();
            this.toolsTime = new System.Windows.Forms.ToolStrip();
            this.tsSliceNew = new System.Windows.Forms.ToolStripButton();
            this.tsSliceDelete = new System.Windows.Forms.ToolStripButton();
            this.tsSepSlice = new System.Windows.Forms.ToolStripSeparator();
            this.tsKfAdd = new System.Windows.Forms.ToolStripButton();
            this.tsKfLineup = new System.Windows.Forms.ToolStripButton();
            this.tsSepKf = new System.Windows.Forms.ToolStripSeparator();
            this.tsCreateStateMark = new System.Windows.Forms.ToolStripDropDownButton();
            this.tsCreateSMNew = new System.Windows.Forms.ToolStripMenuItem();
            this.tsCreateSMNewSoft = new System.Windows.Forms.ToolStripMenuItem();
            this.tsCreateSMSep = new System.Windows.Forms.ToolStripSeparator();
            this.tsPlaySep = new System.Windows.Forms.ToolStripSeparator();
            this.tsAudioScratch = new System.Windows.Forms.ToolStripSplitButton();
            this.tsAudioLong = new System.Windows.Forms.ToolStripMenuItem();
            this.tsAudioShort = new System.Windows.Forms.ToolStripMenuItem();
            this.tsPlayBackward = new System.Windows.Forms.ToolStripButton();
            this.tsPlayForward = new System.Windows.Forms.ToolStripButton();
            this.mainToolStrip = new System.Windows.Forms.ToolStripPanel();
            this.ctxMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctxCreateFolder = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxRename = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxDelete = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxRelease = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.ctxCreateChannel = new System.Windows.Forms.ToolStripMenuItem();
            this.editorPanel = new System.Windows.Forms.Panel();
            this.animEdit = new Zalrafen.Designer.AnimationEditControl();
            this.label1 = new System.Windows.Forms.Label();
            this.contextMenuSlices = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.deleteSliceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.bottomToolStripPanel = new System.Windows.Forms.ToolStripPanel();
            this.toolsLogic = new Zalrafen.Designer.ToolStripDragDrop();
            this.tsLogicStateCreate = new System.Windows.Forms.ToolStripButton();
            this.tsLogicStateCreateSoft = new System.Windows.Forms.ToolStripButton();
            this.tsLogicCreateAnnotation = new System.Windows.Forms.ToolStripButton();
            this.tsLogicAutoConnect = new System.Windows.Forms.ToolStripButton();
            this.tsLogicEditCustomModel = new System.Windows.Forms.ToolStripButton();
            this.miSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.miSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.ctxSplineKeyframe = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.miSpline = new System.Windows.Forms.ToolStripMenuItem();
            this.miLinear = new System.Windows.Forms.ToolStripMenuItem();
            this.miJump = new System.Windows.Forms.ToolStripMenuItem();
            this.miFree = new System.Windows.Forms.ToolStripMenuItem();
            this.miDirection = new System.Windows.Forms.ToolStripMenuItem();
            this.miMirrored = new System.Windows.Forms.ToolStripMenuItem();
            this.miFullyLocked = new System.Windows.Forms.ToolStripMenuItem();
            this.miResetHandles = new System.Windows.Forms.ToolStripMenuItem();
            this.commands = new Zalrafen.Designer.Shared.UnifiedCommandManager(this.components);
            this.cmdCouplingFree = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdCouplingDirection = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdCouplingMirrored = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdCouplingFullyLocked = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdKfReset = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdSpline = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdLinear = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdJump = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.toolsAnimation.SuspendLayout();
            this.toolsDiagram.SuspendLayout();
            this.toolsTime.SuspendLayout();
            this.mainToolStrip.SuspendLayout();
            this.ctxMenu.SuspendLayout();
            this.editorPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.animEdit)).BeginInit();
            this.contextMenuSlices.SuspendLayout();
            this.bottomToolStripPanel.SuspendLayout();
            this.toolsLogic.SuspendLayout();
            this.ctxSplineKeyframe.SuspendLayout();
            this.SuspendLayout();
            // 
            // images
            // 
            this.images.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("images.ImageStream")));
            this.images.TransparentColor = System.Drawing.Color.Transparent;
            this.images.Images.SetKeyName(0, "");
            this.images.Images.SetKeyName(1, "");
            this.images.Images.SetKeyName(2, "");
            this.images.Images.SetKeyName(3, "");
            this.images.Images.SetKeyName(4, "");
            this.images.Images.SetKeyName(5, "");
            this.images.Images.SetKeyName(6, "");
            this.images.Images.SetKeyName(7, "");
            this.images.Images.SetKeyName(8, "");
            this.images.Images.SetKeyName(9, "");
            this.images.Images.SetKeyName(10, "");
            this.images.Images.SetKeyName(11, "");
            this.images.Images.SetKeyName(12, "");
            this.images.Images.SetKeyName(13, "");
            this.images.Images.SetKeyName(14, "");
            this.images.Images.SetKeyName(15, "");
            this.images.Images.SetKeyName(16, "");
            this.images.Images.SetKeyName(17, "");
            this.images.Images.SetKeyName(18, "");
            this.images.Images.SetKeyName(19, "");
            this.images.Images.SetKeyName(20, "");
            this.images.Images.SetKeyName(21, "");
            this.images.Images.SetKeyName(22, "");
            this.images.Images.SetKeyName(23, "");
            this.images.Images.SetKeyName(24, "");
            this.images.Images.SetKeyName(25, "");
            this.images.Images.SetKeyName(26, "");
            this.images.Images.SetKeyName(27, "");
            this.images.Images.SetKeyName(28, "");
            this.images.Images.SetKeyName(29, "");
            this.images.Images.SetKeyName(30, "");
            this.images.Images.SetKeyName(31, "");
            this.images.Images.SetKeyName(32, "");
            this.images.Images.SetKeyName(33, "");
            this.images.Images.SetKeyName(34, "");
            this.images.Images.SetKeyName(35, "");
            this.images.Images.SetKeyName(36, "");
            this.images.Images.SetKeyName(37, "");
            this.images.Images.SetKeyName(38, "");
            this.images.Images.SetKeyName(39, "");
            this.images.Images.SetKeyName(40, "");
            // 
            // tabControl2
            // 
            this.tabControl2.Location = new System.Drawing.Point(45, 37);
            this.tabControl2.Name = "tabControl2";
            this.tabControl2.Renderer = new TD.SandDock.Rendering.WhidbeyRenderer();
            this.tabControl2.Size = new System.Drawing.Size(370, 68);
            this.tabControl2.TabIndex = 4;
            this.tabControl2.Visible = false;
            this.tabControl2.VisibleChanged += new System.EventHandler(this.tabControl2_VisibleChanged);
            this.tabControl2.SelectedPageChanged += new System.EventHandler(this.tabControl2_SelectedIndexChanged);
            this.tabControl2.Enter += new System.EventHandler(this.tabControl2_Enter);
            this.tabControl2.Leave += new System.EventHandler(this.tabControl2_Leave);
            // 
            // treeContextMenu
            // 
            this.treeContextMenu.ParentBarItem = this.pbiTreeContextMenu;
            this.pbiTreeContextMenu.Items.AddRange(new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem[] {
            this.biTreeCtxCreate,
            this.biTreeCtxRename,
            this.biTreeCtxDelete,
            this.biTreeCtxReleaseName,
            this.pbiTreeCtxCreateChannel});
            this.pbiTreeContextMenu.SeparatorIndices.AddRange(new int[] {
            4});
            // 
            // biTreeCtxCreate
            // 
            this.biTreeCtxCreate.ID = "Tree.CreateSubFolder";
            this.biTreeCtxCreate.ShortcutText = "Del";
            this.biTreeCtxCreate.Text = "Create Sub Folder";
            this.biTreeCtxCreate.Selected += new System.EventHandler(this.BarItem_Selected);
            // 
            // biTreeCtxRename
            // 
            this.biTreeCtxRename.ID = "Tree.Rename";
            this.biTreeCtxRename.ShortcutText = "F2";
            this.biTreeCtxRename.Text = "Rename";
            this.biTreeCtxRename.Selected += new System.EventHandler(this.BarItem_Selected);
            // 
            // biTreeCtxDelete
            // 
            this.biTreeCtxDelete.ID = "Tree.Delete";
            this.biTreeCtxDelete.Text = "Delete";
            this.biTreeCtxDelete.Selected += new System.EventHandler(this.BarItem_Selected);
            // 
            // biTreeCtxReleaseName
            // 
            this.biTreeCtxReleaseName.ID = "Tree.ReleaseName";
            this.biTreeCtxReleaseName.ShortcutText = "Ctrl+R";
            this.biTreeCtxReleaseName.Text = "Release Name";
            this.biTreeCtxReleaseName.Selected += new System.EventHandler(this.BarItem_Selected);
            // 
            // pbiTreeCtxCreateChannel
            // 
            this.pbiTreeCtxCreateChannel.ID = "Create Channel";
            this.pbiTreeCtxCreateChannel.Items.AddRange(new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem[] {
            this.lbiTreeCtxChannelTypes});
            this.pbiTreeCtxCreateChannel.Style = Syncfusion.Windows.Forms.VisualStyle.Office2003;
            this.pbiTreeCtxCreateChannel.Text = "Create Channel";
            // 
            // toolsAnimation
            // 
            this.toolsAnimation.CanOverflow = false;
            this.toolsAnimation.Dock = System.Windows.Forms.DockStyle.None;
            this.toolsAnimation.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolsAnimation.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsViewMonitor,
            this.tsSepView3,
            this.tsAnimLock,
            this.tsAnimationDropDown,
            this.tsSepView0,
            this.tsViewTime,
            this.tsViewDiagram,
            this.tsViewLogic,
            this.tsSepView,
            this.tsViewValues,
            this.tsViewGridDropDown,
            this.tsSepAnimation,
            this.tsZoomIn,
            this.tsZoomOut,
            this.tsZoomView,
            this.tsSepView2,
            this.positionControl,
            this.valueControl});
            this.toolsAnimation.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.toolsAnimation.Location = new System.Drawing.Point(0, 0);
            this.toolsAnimation.Name = "toolsAnimation";
            this.toolsAnimation.Size = new System.Drawing.Size(653, 25);
            this.toolsAnimation.Stretch = true;
            this.toolsAnimation.TabIndex = 0;
            // 
            // tsViewMonitor
            // 
            this.tsViewMonitor.CheckOnClick = true;
            this.commands.SetCommand(this.tsViewMonitor, null);
            this.tsViewMonitor.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsViewMonitor.Image = ((System.Drawing.Image)(resources.GetObject("tsViewMonitor.Image")));
            this.tsViewMonitor.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsViewMonitor.Name = "tsViewMonitor";
            this.tsViewMonitor.Size = new System.Drawing.Size(23, 22);
            this.tsViewMonitor.Text = "Monitor Timeline and Values";
            this.tsViewMonitor.CheckedChanged += new System.EventHandler(this.tsViewMonitor_CheckedChanged);
            // 
            // tsSepView3
            // 
            this.commands.SetCommand(this.tsSepView3, null);
            this.tsSepView3.Name = "tsSepView3";
            this.tsSepView3.Size = new System.Drawing.Size(6, 25);
            // 
            // tsAnimLock
            // 
            this.tsAnimLock.CheckOnClick = true;
            this.commands.SetCommand(this.tsAnimLock, null);
            this.tsAnimLock.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsAnimLock.Image = global::Zalrafen.Designer.Properties.Resources._lock;
            this.tsAnimLock.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsAnimLock.Name = "tsAnimLock";
            this.tsAnimLock.Size = new System.Drawing.Size(23, 22);
            this.tsAnimLock.Text = "Lock Current Animation to Editor";
            this.tsAnimLock.CheckedChanged += new System.EventHandler(this.tsAnimLock_CheckedChanged);
            // 
            // tsAnimationDropDown
            // 
            this.tsAnimationDropDown.AutoSize = false;
            this.commands.SetCommand(this.tsAnimationDropDown, null);
            this.tsAnimationDropDown.Image = global::Zalrafen.Designer.Properties.Resources.Animation;
            this.tsAnimationDropDown.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.tsAnimationDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsAnimationDropDown.Name = "tsAnimationDropDown";
            this.tsAnimationDropDown.Size = new System.Drawing.Size(180, 20);
            // 
            // tsSepView0
            // 
            this.commands.SetCommand(this.tsSepView0, null);
            this.tsSepView0.Name = "tsSepView0";
            this.tsSepView0.Size = new System.Drawing.Size(6, 25);
            // 
            // tsViewTime
            // 
            this.commands.SetCommand(this.tsViewTime, null);
            this.tsViewTime.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsViewTime.Image = ((System.Drawing.Image)(resources.GetObject("tsViewTime.Image")));
            this.tsViewTime.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsViewTime.Name = "tsViewTime";
            this.tsViewTime.Size = new System.Drawing.Size(23, 22);
            this.tsViewTime.Text = "View Time";
            this.tsViewTime.Click += new System.EventHandler(this.tsView_Click);
            // 
            // tsViewDiagram
            // 
            this.commands.SetCommand(this.tsViewDiagram, null);
            this.tsViewDiagram.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsViewDiagram.Image = ((System.Drawing.Image)(resources.GetObject("tsViewDiagram.Image")));
            this.tsViewDiagram.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsViewDiagram.Name = "tsViewDiagram";
            this.tsViewDiagram.Size = new System.Drawing.Size(23, 22);
            this.tsViewDiagram.Text = "View Diagram";
            this.tsViewDiagram.Click += new System.EventHandler(this.tsView_Click);
            // 
            // tsViewLogic
            // 
            this.commands.SetCommand(this.tsViewLogic, null);
            this.tsViewLogic.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsViewLogic.Image = ((System.Drawing.Image)(resources.GetObject("tsViewLogic.Image")));
            this.tsViewLogic.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsViewLogic.Name = "tsViewLogic";
            this.tsViewLogic.Size = new System.Drawing.Size(23, 22);
            this.tsViewLogic.Text = "View Logic";
            this.tsViewLogic.Click += new System.EventHandler(this.tsView_Click);
            // 
            // tsSepView
            // 
            this.commands.SetCommand(this.tsSepView, null);
            this.tsSepView.Name = "tsSepView";
            this.tsSepView.Size = new System.Drawing.Size(6, 25);
            // 
            // tsViewValues
            // 
            this.commands.SetCommand(this.tsViewValues, null);
            this.tsViewValues.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsViewValues.Image = ((System.Drawing.Image)(resources.GetObject("tsViewValues.Image")));
            this.tsViewValues.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsViewValues.Name = "tsViewValues";
            this.tsViewValues.Size = new System.Drawing.Size(23, 22);
            this.tsViewValues.Text = "Show Values";
            this.tsViewValues.Click += new System.EventHandler(this.tsViewValues_Click);
            // 
            // tsViewGridDropDown
            // 
            this.commands.SetCommand(this.tsViewGridDropDown, null);
            this.tsViewGridDropDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsViewGridDropDown.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsViewGrid10,
            this.tsViewGrid1s,
            this.tsViewGrid25,
            this.tsViewGrid30,
            this.tsViewGrid50,
            this.tsViewGrid60});
            this.tsViewGridDropDown.Image = ((System.Drawing.Image)(resources.GetObject("tsViewGridDropDown.Image")));
            this.tsViewGridDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsViewGridDropDown.Name = "tsViewGridDropDown";
            this.tsViewGridDropDown.Size = new System.Drawing.Size(29, 22);
            this.tsViewGridDropDown.Text = "Grid";
            // 
            // tsViewGrid10
            // 
            this.commands.SetCommand(this.tsViewGrid10, null);
            this.tsViewGrid10.Image = ((System.Drawing.Image)(resources.GetObject("tsViewGrid10.Image")));
            this.tsViewGrid10.Name = "tsViewGrid10";
            this.tsViewGrid10.Size = new System.Drawing.Size(127, 22);
            this.tsViewGrid10.Text = "1.0";
            this.tsViewGrid10.Click += new System.EventHandler(this.tsViewGrid_Click);
            // 
            // tsViewGrid1s
            // 
            this.commands.SetCommand(this.tsViewGrid1s, null);
            this.tsViewGrid1s.Image = ((System.Drawing.Image)(resources.GetObject("tsViewGrid1s.Image")));
            this.tsViewGrid1s.Name = "tsViewGrid1s";
            this.tsViewGrid1s.Size = new System.Drawing.Size(127, 22);
            this.tsViewGrid1s.Text = "1 Second";
            this.tsViewGrid1s.Click += new System.EventHandler(this.tsViewGrid_Click);
            // 
            // tsViewGrid25
            // 
            this.commands.SetCommand(this.tsViewGrid25, null);
            this.tsViewGrid25.Image = ((System.Drawing.Image)(resources.GetObject("tsViewGrid25.Image")));
            this.tsViewGrid25.Name = "tsViewGrid25";
            this.tsViewGrid25.Size = new System.Drawing.Size(127, 22);
            this.tsViewGrid25.Text = "25 Frames";
            this.tsViewGrid25.Click += new System.EventHandler(this.tsViewGrid_Click);
            // 
            // tsViewGrid30
            // 
            this.commands.SetCommand(this.tsViewGrid30, null);
            this.tsViewGrid30.Image = ((System.Drawing.Image)(resources.GetObject("tsViewGrid30.Image")));
            this.tsViewGrid30.Name = "tsViewGrid30";
            this.tsViewGrid30.Size = new System.Drawing.Size(127, 22);
            this.tsViewGrid30.Text = "30 Frames";
            this.tsViewGrid30.Click += new System.EventHandler(this.tsViewGrid_Click);
            // 
            // tsViewGrid50
            // 
            this.commands.SetCommand(this.tsViewGrid50, null);
            this.tsViewGrid50.Image = ((System.Drawing.Image)(resources.GetObject("tsViewGrid50.Image")));
            this.tsViewGrid50.Name = "tsViewGrid50";
            this.tsViewGrid50.Size = new System.Drawing.Size(127, 22);
            this.tsViewGrid50.Text = "50 Frames";
            this.tsViewGrid50.Click += new System.EventHandler(this.tsViewGrid_Click);
            // 
            // tsViewGrid60
            // 
            this.commands.SetCommand(this.tsViewGrid60, null);
            this.tsViewGrid60.Image = ((System.Drawing.Image)(resources.GetObject("tsViewGrid60.Image")));
            this.tsViewGrid60.Name = "tsViewGrid60";
            this.tsViewGrid60.Size = new System.Drawing.Size(127, 22);
            this.tsViewGrid60.Text = "60 Frames";
            this.tsViewGrid60.Click += new System.EventHandler(this.tsViewGrid_Click);
            // 
            // tsSepAnimation
            // 
            this.commands.SetCommand(this.tsSepAnimation, null);
            this.tsSepAnimation.Name = "tsSepAnimation";
            this.tsSepAnimation.Size = new System.Drawing.Size(6, 25);
            // 
            // tsZoomIn
            // 
            this.commands.SetCommand(this.tsZoomIn, null);
            this.tsZoomIn.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsZoomIn.Image = ((System.Drawing.Image)(resources.GetObject("tsZoomIn.Image")));
            this.tsZoomIn.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsZoomIn.Name = "tsZoomIn";
            this.tsZoomIn.Size = new System.Drawing.Size(23, 22);
            this.tsZoomIn.Text = "Zoom In (Mouse Wheel)";
            this.tsZoomIn.Click += new System.EventHandler(this.tsZoom_Click);
            // 
            // tsZoomOut
            // 
            this.commands.SetCommand(this.tsZoomOut, null);
            this.tsZoomOut.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsZoomOut.Image = ((System.Drawing.Image)(resources.GetObject("tsZoomOut.Image")));
            this.tsZoomOut.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsZoomOut.Name = "tsZoomOut";
            this.tsZoomOut.Size = new System.Drawing.Size(23, 22);
            this.tsZoomOut.Text = "Zoom Out (Mouse Wheel)";
            this.tsZoomOut.Click += new System.EventHandler(this.tsZoom_Click);
            // 
            // tsZoomView
            // 
            this.commands.SetCommand(this.tsZoomView, null);
            this.tsZoomView.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsZoomView.Image = ((System.Drawing.Image)(resources.GetObject("tsZoomView.Image")));
            this.tsZoomView.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsZoomView.Name = "tsZoomView";
            this.tsZoomView.Size = new System.Drawing.Size(23, 22);
            this.tsZoomView.Text = "Zoom into View (Dbl-Click Middle Mouse Button)";
            this.tsZoomView.Click += new System.EventHandler(this.tsZoom_Click);
            // 
            // tsSepView2
            // 
            this.commands.SetCommand(this.tsSepView2, null);
            this.tsSepView2.Name = "tsSepView2";
            this.tsSepView2.Size = new System.Drawing.Size(6, 25);
            // 
            // positionControl
            // 
            this.positionControl.AutoSize = false;
            this.positionControl.BackColor = System.Drawing.SystemColors.Window;
            this.commands.SetCommand(this.positionControl, null);
            this.positionControl.Dock = System.Windows.Forms.DockStyle.Right;
            this.positionControl.Enabled = false;
            this.positionControl.Name = "positionControl";
            this.positionControl.Size = new System.Drawing.Size(100, 20);
            this.positionControl.Text = "Pos";
            this.positionControl.TextValue = "0.0";
            this.positionControl.EndMoving += new System.EventHandler(this.positionControl_EndMoving);
            this.positionControl.Moving += new Zalrafen.Designer.MovingEventHandler(this.positionControl_Moving);
            this.positionControl.HotChanged += new System.EventHandler(this.positionControl_HotChanged);
            this.positionControl.StartMoving += new System.EventHandler(this.positionControl_StartMoving);
            // 
            // valueControl
            // 
            this.valueControl.AutoSize = false;
            this.valueControl.BackColor = System.Drawing.SystemColors.Window;
            this.commands.SetCommand(this.valueControl, null);
            this.valueControl.Dock = System.Windows.Forms.DockStyle.Right;
            this.valueControl.Enabled = false;
            this.valueControl.Name = "valueControl";
            this.valueControl.Size = new System.Drawing.Size(100, 20);
            this.valueControl.Text = "Val";
            this.valueControl.TextValue = "0.0";
            this.valueControl.EndMoving += new System.EventHandler(this.valueControl_EndMoving);
            this.valueControl.Moving += new Zalrafen.Designer.MovingEventHandler(this.valueControl_Moving);
            this.valueControl.HotChanged += new System.EventHandler(this.valueControl_HotChanged);
            this.valueControl.StartMoving += new System.EventHandler(this.valueControl_StartMoving);
            // 
            // speedControl
            // 
            this.speedControl.AutoSize = false;
            this.speedControl.BackColor = System.Drawing.SystemColors.Window;
            this.commands.SetCommand(this.speedControl, null);
            this.speedControl.Dock = System.Windows.Forms.DockStyle.Right;
            this.speedControl.Name = "speedControl";
            this.speedControl.Size = new System.Drawing.Size(60, 20);
            this.speedControl.TextValue = "100%";
            this.speedControl.ToolTipText = "GlobalSpeed.\r\nGeneral speed factor for StateMachine connections\r\nand manual playb" +
                "ack (SPACE) in Animation Editor.";
            this.speedControl.EndMoving += new System.EventHandler(this.speedControl_EndMoving);
            this.speedControl.Moving += new Zalrafen.Designer.MovingEventHandler(this.speedControl_Moving);
            this.speedControl.HotChanged += new System.EventHandler(this.speedControl_HotChanged);
            this.speedControl.StartMoving += new System.EventHandler(this.speedControl_StartMoving);
            // 
            // toolsDiagram
            // 
            this.toolsDiagram.CanOverflow = false;
            this.toolsDiagram.Dock = System.Windows.Forms.DockStyle.None;
            this.toolsDiagram.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolsDiagram.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsKfSep0,
            this.tsKfNone,
            this.tsKfDirection,
            this.tsKfPosition,
            this.tsKfFull,
            this.tsKfResetHandles,
            this.tsKfSep1,
            this.tsKfBezier,
            this.tsKfLinear,
            this.tsKfConstant});
            this.toolsDiagram.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.toolsDiagram.Location = new System.Drawing.Point(454, 0);
            this.toolsDiagram.Name = "toolsDiagram";
            this.toolsDiagram.Size = new System.Drawing.Size(199, 25);
            this.toolsDiagram.TabIndex = 0;
            // 
            // tsKfSep0
            // 
            this.commands.SetCommand(this.tsKfSep0, null);
            this.tsKfSep0.Name = "tsKfSep0";
            this.tsKfSep0.Size = new System.Drawing.Size(6, 25);
            // 
            // tsKfNone
            // 
            this.commands.SetCommand(this.tsKfNone, this.cmdCouplingFree);
            this.tsKfNone.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsKfNone.Image = ((System.Drawing.Image)(resources.GetObject("tsKfNone.Image")));
            this.tsKfNone.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsKfNone.Name = "tsKfNone";
            this.tsKfNone.Size = new System.Drawing.Size(23, 22);
            this.tsKfNone.Text = "Free";
            // 
            // tsKfDirection
            // 
            this.commands.SetCommand(this.tsKfDirection, this.cmdCouplingDirection);
            this.tsKfDirection.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsKfDirection.Image = ((System.Drawing.Image)(resources.GetObject("tsKfDirection.Image")));
            this.tsKfDirection.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsKfDirection.Name = "tsKfDirection";
            this.tsKfDirection.Size = new System.Drawing.Size(23, 22);
            this.tsKfDirection.Text = "Direction Locked";
            // 
            // tsKfPosition
            // 
            this.commands.SetCommand(this.tsKfPosition, this.cmdCouplingMirrored);
            this.tsKfPosition.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsKfPosition.Image = ((System.Drawing.Image)(resources.GetObject("tsKfPosition.Image")));
            this.tsKfPosition.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsKfPosition.Name = "tsKfPosition";
            this.tsKfPosition.Size = new System.Drawing.Size(23, 22);
            this.tsKfPosition.Text = "Mirrored";
            // 
            // tsKfFull
            // 
            this.commands.SetCommand(this.tsKfFull, this.cmdCouplingFullyLocked);
            this.tsKfFull.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsKfFull.Image = ((System.Drawing.Image)(resources.GetObject("tsKfFull.Image")));
            this.tsKfFull.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsKfFull.Name = "tsKfFull";
            this.tsKfFull.Size = new System.Drawing.Size(23, 22);
            this.tsKfFull.Text = "Fully Locked";
            // 
            // tsKfResetHandles
            // 
            this.commands.SetCommand(this.tsKfResetHandles, this.cmdKfReset);
            this.tsKfResetHandles.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsKfResetHandles.Image = ((System.Drawing.Image)(resources.GetObject("tsKfResetHandles.Image")));
            this.tsKfResetHandles.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsKfResetHandles.Name = "tsKfResetHandles";
            this.tsKfResetHandles.Size = new System.Drawing.Size(23, 22);
            this.tsKfResetHandles.Text = "Reset Spline Handles";
            // 
            // tsKfSep1
            // 
            this.commands.SetCommand(this.tsKfSep1, null);
            this.tsKfSep1.Name = "tsKfSep1";
            this.tsKfSep1.Size = new System.Drawing.Size(6, 25);
            // 
            // tsKfBezier
            // 
            this.commands.SetCommand(this.tsKfBezier, this.cmdSpline);
            this.tsKfBezier.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsKfBezier.Image = ((System.Drawing.Image)(resources.GetObject("tsKfBezier.Image")));
            this.tsKfBezier.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsKfBezier.Name = "tsKfBezier";
            this.tsKfBezier.Size = new System.Drawing.Size(23, 22);
            this.tsKfBezier.Text = "Spline";
            // 
            // tsKfLinear
            // 
            this.commands.SetCommand(this.tsKfLinear, this.cmdLinear);
            this.tsKfLinear.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsKfLinear.Image = ((System.Drawing.Image)(resources.GetObject("tsKfLinear.Image")));
            this.tsKfLinear.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsKfLinear.Name = "tsKfLinear";
            this.tsKfLinear.Size = new System.Drawing.Size(23, 22);
            this.tsKfLinear.Text = "Linear";
            // 
            // tsKfConstant
            // 
            this.commands.SetCommand(this.tsKfConstant, this.cmdJump);
            this.tsKfConstant.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsKfConstant.Image = ((System.Drawing.Image)(resources.GetObject("tsKfConstant.Image")));
            this.tsKfConstant.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsKfConstant.Name = "tsKfConstant";
            this.tsKfConstant.Size = new System.Drawing.Size(23, 22);
            this.tsKfConstant.Text = "Jump";
            // 
            // toolsTime
            // 
            this.toolsTime.CanOverflow = false;
            this.toolsTime.Dock = System.Windows.Forms.DockStyle.None;
            this.toolsTime.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolsTime.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsSliceNew,
            this.tsSliceDelete,
            this.tsSepSlice,
            this.tsKfAdd,
            this.tsKfLineup,
            this.tsSepKf,
            this.tsCreateStateMark,
            this.tsPlaySep,
            this.tsAudioScratch,
            this.tsPlayBackward,
            this.tsPlayForward,
            this.speedControl});
            this.toolsTime.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.toolsTime.Location = new System.Drawing.Point(0, 0);
            this.toolsTime.Name = "toolsTime";
            this.toolsTime.Size = new System.Drawing.Size(311, 25);
            this.toolsTime.TabIndex = 2;
            // 
            // tsSliceNew
            // 
            this.commands.SetCommand(this.tsSliceNew, null);
            this.tsSliceNew.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsSliceNew.Image = ((System.Drawing.Image)(resources.GetObject("tsSliceNew.Image")));
            this.tsSliceNew.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsSliceNew.Name = "tsSliceNew";
            this.tsSliceNew.Size = new System.Drawing.Size(23, 22);
            this.tsSliceNew.Text = "Create Slice";
            this.tsSliceNew.Click += new System.EventHandler(this.tsSlice_Click);
            // 
            // tsSliceDelete
            // 
            this.commands.SetCommand(this.tsSliceDelete, null);
            this.tsSliceDelete.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsSliceDelete.Image = ((System.Drawing.Image)(resources.GetObject("tsSliceDelete.Image")));
            this.tsSliceDelete.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsSliceDelete.Name = "tsSliceDelete";
            this.tsSliceDelete.Size = new System.Drawing.Size(23, 22);
            this.tsSliceDelete.Text = "Delete current Slice";
            this.tsSliceDelete.Click += new System.EventHandler(this.tsSlice_Click);
            // 
            // tsSepSlice
            // 
            this.commands.SetCommand(this.tsSepSlice, null);
            this.tsSepSlice.Name = "tsSepSlice";
            this.tsSepSlice.Size = new System.Drawing.Size(6, 25);
            // 
            // tsKfAdd
            // 
            this.commands.SetCommand(this.tsKfAdd, null);
            this.tsKfAdd.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsKfAdd.Image = ((System.Drawing.Image)(resources.GetObject("tsKfAdd.Image")));
            this.tsKfAdd.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsKfAdd.Name = "tsKfAdd";
            this.tsKfAdd.Size = new System.Drawing.Size(23, 22);
            this.tsKfAdd.Text = "Add Keyframes";
            this.tsKfAdd.Click += new System.EventHandler(this.tsKfCreate_Click);
            // 
            // tsKfLineup
            // 
            this.commands.SetCommand(this.tsKfLineup, null);
            this.tsKfLineup.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsKfLineup.Image = ((System.Drawing.Image)(resources.GetObject("tsKfLineup.Image")));
            this.tsKfLineup.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsKfLineup.Name = "tsKfLineup";
            this.tsKfLineup.Size = new System.Drawing.Size(23, 22);
            this.tsKfLineup.Text = "Lineup Keyframes";
            this.tsKfLineup.Click += new System.EventHandler(this.tsKfLineup_Click);
            // 
            // tsSepKf
            // 
            this.commands.SetCommand(this.tsSepKf, null);
            this.tsSepKf.Name = "tsSepKf";
            this.tsSepKf.Size = new System.Drawing.Size(6, 25);
            // 
            // tsCreateStateMark
            // 
            this.commands.SetCommand(this.tsCreateStateMark, null);
            this.tsCreateStateMark.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsCreateStateMark.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsCreateSMNew,
            this.tsCreateSMNewSoft,
            this.tsCreateSMSep});
            this.tsCreateStateMark.Image = ((System.Drawing.Image)(resources.GetObject("tsCreateStateMark.Image")));
            this.tsCreateStateMark.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsCreateStateMark.Name = "tsCreateStateMark";
            this.tsCreateStateMark.Size = new System.Drawing.Size(29, 22);
            this.tsCreateStateMark.Text = "Create State Mark";
            this.tsCreateStateMark.DropDownOpening += new System.EventHandler(this.tsCreateStateMark_DropDownOpening);
            // 
            // tsCreateSMNew
            // 
            this.commands.SetCommand(this.tsCreateSMNew, null);
            this.tsCreateSMNew.Name = "tsCreateSMNew";
            this.tsCreateSMNew.Size = new System.Drawing.Size(151, 22);
            this.tsCreateSMNew.Text = "New State";
            this.tsCreateSMNew.Click += new System.EventHandler(this.tsCreateStateMark_Click);
            // 
            // tsCreateSMNewSoft
            // 
            this.commands.SetCommand(this.tsCreateSMNewSoft, null);
            this.tsCreateSMNewSoft.Name = "tsCreateSMNewSoft";
            this.tsCreateSMNewSoft.Size = new System.Drawing.Size(151, 22);
            this.tsCreateSMNewSoft.Text = "New Soft State";
            this.tsCreateSMNewSoft.Click += new System.EventHandler(this.tsCreateStateMark_Click);
            // 
            // tsCreateSMSep
            // 
            this.commands.SetCommand(this.tsCreateSMSep, null);
            this.tsCreateSMSep.Name = "tsCreateSMSep";
            this.tsCreateSMSep.Size = new System.Drawing.Size(148, 6);
            // 
            // tsPlaySep
            // 
            this.commands.SetCommand(this.tsPlaySep, null);
            this.tsPlaySep.Name = "tsPlaySep";
            this.tsPlaySep.Size = new System.Drawing.Size(6, 25);
            // 
            // tsAudioScratch
            // 
            this.commands.SetCommand(this.tsAudioScratch, null);
            this.tsAudioScratch.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsAudioScratch.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsAudioLong,
            this.tsAudioShort});
            this.tsAudioScratch.Image = global::Zalrafen.Designer.Properties.Resources.ScratchNo;
            this.tsAudioScratch.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsAudioScratch.Name = "tsAudioScratch";
            this.tsAudioScratch.Size = new System.Drawing.Size(32, 22);
            this.tsAudioScratch.Text = "Play Audio while scratching";
            this.tsAudioScratch.ButtonClick += new System.EventHandler(this.tsAudio_Click);
            // 
            // tsAudioLong
            // 
            this.commands.SetCommand(this.tsAudioLong, null);
            this.tsAudioLong.Name = "tsAudioLong";
            this.tsAudioLong.Size = new System.Drawing.Size(102, 22);
            this.tsAudioLong.Text = "Long";
            this.tsAudioLong.Click += new System.EventHandler(this.tsAudio_Click);
            // 
            // tsAudioShort
            // 
            this.commands.SetCommand(this.tsAudioShort, null);
            this.tsAudioShort.Name = "tsAudioShort";
            this.tsAudioShort.Size = new System.Drawing.Size(102, 22);
            this.tsAudioShort.Text = "Short";
            this.tsAudioShort.Click += new System.EventHandler(this.tsAudio_Click);
            // 
            // tsPlayBackward
            // 
            this.commands.SetCommand(this.tsPlayBackward, null);
            this.tsPlayBackward.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsPlayBackward.Image = global::Zalrafen.Designer.Properties.Resources.back;
            this.tsPlayBackward.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsPlayBackward.Name = "tsPlayBackward";
            this.tsPlayBackward.Size = new System.Drawing.Size(23, 22);
            this.tsPlayBackward.Text = "Play backwards from current position";
            this.tsPlayBackward.Click += new System.EventHandler(this.tsPlay_Click);
            // 
            // tsPlayForward
            // 
            this.commands.SetCommand(this.tsPlayForward, null);
            this.tsPlayForward.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsPlayForward.Image = global::Zalrafen.Designer.Properties.Resources.play;
            this.tsPlayForward.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsPlayForward.Name = "tsPlayForward";
            this.tsPlayForward.Size = new System.Drawing.Size(23, 22);
            this.tsPlayForward.Text = "Play from current position";
            this.tsPlayForward.Click += new System.EventHandler(this.tsPlay_Click);
            // 
            // mainToolStrip
            // 
            this.mainToolStrip.Controls.Add(this.toolsAnimation);
            this.mainToolStrip.Dock = System.Windows.Forms.DockStyle.Top;
            this.mainToolStrip.Location = new System.Drawing.Point(0, 0);
            this.mainToolStrip.Name = "mainToolStrip";
            this.mainToolStrip.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.mainToolStrip.RowMargin = new System.Windows.Forms.Padding(0);
            this.mainToolStrip.Size = new System.Drawing.Size(653, 25);
            // 
            // ctxMenu
            // 
            this.ctxMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxCreateFolder,
            this.ctxRename,
            this.ctxDelete,
            this.ctxRelease,
            this.toolStripSeparator1,
            this.ctxCreateChannel});
            this.ctxMenu.Name = "contextMenuStrip1";
            this.ctxMenu.Size = new System.Drawing.Size(168, 120);
            this.ctxMenu.Opening += new System.ComponentModel.CancelEventHandler(this.ctxMenu_BeforePopup);
            // 
            // ctxCreateFolder
            // 
            this.commands.SetCommand(this.ctxCreateFolder, null);
            this.ctxCreateFolder.Name = "ctxCreateFolder";
            this.ctxCreateFolder.Size = new System.Drawing.Size(167, 22);
            this.ctxCreateFolder.Text = "Create Sub Folder";
            this.ctxCreateFolder.Click += new System.EventHandler(this.ctxMenu_Click);
            // 
            // ctxRename
            // 
            this.commands.SetCommand(this.ctxRename, null);
            this.ctxRename.Name = "ctxRename";
            this.ctxRename.Size = new System.Drawing.Size(167, 22);
            this.ctxRename.Text = "Rename";
            this.ctxRename.Click += new System.EventHandler(this.ctxMenu_Click);
            // 
            // ctxDelete
            // 
            this.commands.SetCommand(this.ctxDelete, null);
            this.ctxDelete.Name = "ctxDelete";
            this.ctxDelete.Size = new System.Drawing.Size(167, 22);
            this.ctxDelete.Text = "Delete";
            this.ctxDelete.Click += new System.EventHandler(this.ctxMenu_Click);
            // 
            // ctxRelease
            // 
            this.commands.SetCommand(this.ctxRelease, null);
            this.ctxRelease.Name = "ctxRelease";
            this.ctxRelease.Size = new System.Drawing.Size(167, 22);
            this.ctxRelease.Text = "Release Name";
            this.ctxRelease.Click += new System.EventHandler(this.ctxMenu_Click);
            // 
            // toolStripSeparator1
            // 
            this.commands.SetCommand(this.toolStripSeparator1, null);
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(164, 6);
            // 
            // ctxCreateChannel
            // 
            this.commands.SetCommand(this.ctxCreateChannel, null);
            this.ctxCreateChannel.Name = "ctxCreateChannel";
            this.ctxCreateChannel.Size = new System.Drawing.Size(167, 22);
            this.ctxCreateChannel.Text = "Create Channel";
            // 
            // editorPanel
            // 
            this.editorPanel.Controls.Add(this.animEdit);
            this.editorPanel.Controls.Add(this.tabControl2);
            this.editorPanel.Controls.Add(this.label1);
            this.editorPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.editorPanel.Location = new System.Drawing.Point(0, 50);
            this.editorPanel.Name = "editorPanel";
            this.editorPanel.Size = new System.Drawing.Size(653, 281);
            this.editorPanel.TabIndex = 6;
            this.editorPanel.Layout += new System.Windows.Forms.LayoutEventHandler(this.editorPanel_Layout);
            // 
            // animEdit
            // 
            this.animEdit.AllowDrop = true;
            this.animEdit.Animation = null;
            this.animEdit.BackColor = System.Drawing.Color.White;
            this.animEdit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.animEdit.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(122)))), ((int)(((byte)(122)))), ((int)(((byte)(122)))));
            this.animEdit.Location = new System.Drawing.Point(45, 177);
            this.animEdit.Name = "animEdit";
            this.animEdit.ShowPropertyPane = true;
            this.animEdit.Size = new System.Drawing.Size(469, 77);
            this.animEdit.Slice = null;
            this.animEdit.SplitterLPos = 120;
            this.animEdit.SplitterRPos = 80;
            this.animEdit.TabIndex = 1;
            this.animEdit.TimeDisplay = Zalrafen.Designer.AnimEditTimeDisplay.Value;
            this.animEdit.TimeGrid = 0.1;
            this.animEdit.TimeLine = 0;
            this.animEdit.ViewMode = Zalrafen.Designer.AnimEditViewMode.Time;
            this.animEdit.Visible = false;
            this.animEdit.TimeLineChanged += new System.EventHandler(this.animEdit_TimeLineChanged);
            this.animEdit.SliceChanged += new System.EventHandler(this.animEdit_SliceChanged);
            this.animEdit.TimeDisplayChanged += new System.EventHandler(this.animEdit_TimeDisplayChanged);
            this.animEdit.PerformingAction += new Zalrafen.Designer.PerformingActionHandler(this.animEdit_PerformingAction);
            this.animEdit.SelectionChanged += new System.EventHandler(this.animEdit_SelectionChanged);
            this.animEdit.KeyframesMoved += new System.EventHandler(this.animEdit_KeyframesMoved);
            this.animEdit.StateSelected += new System.EventHandler(this.animEdit_StateSelected);
            this.animEdit.ShowPropertyPaneChanged += new System.EventHandler(this.animEdit_ShowPropertyPaneChanged);
            this.animEdit.ViewModeChanged += new System.EventHandler(this.animEdit_ViewModeChanged);
            this.animEdit.RevertAction += new Zalrafen.Designer.PerformingActionHandler(this.animEdit_RevertAction);
            this.animEdit.FreeLogicDoubleClick += new System.Windows.Forms.MouseEventHandler(this.animEdit_FreeLogicDoubleClick);
            this.animEdit.AnimationChanged += new System.EventHandler(this.animEdit_AnimationChanged);
            this.animEdit.TimeGridChanged += new System.EventHandler(this.animEdit_TimeGridChanged);
            this.animEdit.TreeNodeContextMenu += new Zalrafen.Designer.TreeNodeEventHandler(this.animEdit_TreeNodeContextMenu);
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(653, 281);
            this.label1.TabIndex = 5;
            this.label1.Text = resources.GetString("label1.Text");
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.label1.UseMnemonic = false;
            // 
            // contextMenuSlices
            // 
            this.contextMenuSlices.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.deleteSliceToolStripMenuItem});
            this.contextMenuSlices.Name = "contextMenuSlices";
            this.contextMenuSlices.Size = new System.Drawing.Size(135, 26);
            // 
            // deleteSliceToolStripMenuItem
            // 
            this.commands.SetCommand(this.deleteSliceToolStripMenuItem, null);
            this.deleteSliceToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("deleteSliceToolStripMenuItem.Image")));
            this.deleteSliceToolStripMenuItem.Name = "deleteSliceToolStripMenuItem";
            this.deleteSliceToolStripMenuItem.Size = new System.Drawing.Size(134, 22);
            this.deleteSliceToolStripMenuItem.Text = "Delete Slice";
            this.deleteSliceToolStripMenuItem.Click += new System.EventHandler(this.tsKfDelete_Click);
            // 
            // bottomToolStripPanel
            // 
            this.bottomToolStripPanel.Controls.Add(this.toolsTime);
            this.bottomToolStripPanel.Controls.Add(this.toolsLogic);
            this.bottomToolStripPanel.Controls.Add(this.toolsDiagram);
            this.bottomToolStripPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.bottomToolStripPanel.Location = new System.Drawing.Point(0, 25);
            this.bottomToolStripPanel.Name = "bottomToolStripPanel";
            this.bottomToolStripPanel.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.bottomToolStripPanel.RowMargin = new System.Windows.Forms.Padding(0);
            this.bottomToolStripPanel.Size = new System.Drawing.Size(653, 25);
            // 
            // toolsLogic
            // 
            this.toolsLogic.CanOverflow = false;
            this.toolsLogic.Dock = System.Windows.Forms.DockStyle.None;
            this.toolsLogic.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolsLogic.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsLogicStateCreate,
            this.tsLogicStateCreateSoft,
            this.tsLogicCreateAnnotation,
            this.tsLogicAutoConnect,
            this.tsLogicEditCustomModel});
            this.toolsLogic.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.toolsLogic.Location = new System.Drawing.Point(336, 0);
            this.toolsLogic.Name = "toolsLogic";
            this.toolsLogic.Size = new System.Drawing.Size(118, 25);
            this.toolsLogic.TabIndex = 1;
            this.toolsLogic.ItemDrag += new System.Windows.Forms.ToolStripItemEventHandler(this.toolsLogic_ItemDrag);
            // 
            // tsLogicStateCreate
            // 
            this.commands.SetCommand(this.tsLogicStateCreate, null);
            this.tsLogicStateCreate.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsLogicStateCreate.Image = ((System.Drawing.Image)(resources.GetObject("tsLogicStateCreate.Image")));
            this.tsLogicStateCreate.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsLogicStateCreate.Name = "tsLogicStateCreate";
            this.tsLogicStateCreate.Size = new System.Drawing.Size(23, 22);
            this.tsLogicStateCreate.Text = "Create State";
            this.tsLogicStateCreate.Click += new System.EventHandler(this.tsStateCreate_Click);
            // 
            // tsLogicStateCreateSoft
            // 
            this.commands.SetCommand(this.tsLogicStateCreateSoft, null);
            this.tsLogicStateCreateSoft.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsLogicStateCreateSoft.Image = ((System.Drawing.Image)(resources.GetObject("tsLogicStateCreateSoft.Image")));
            this.tsLogicStateCreateSoft.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsLogicStateCreateSoft.Name = "tsLogicStateCreateSoft";
            this.tsLogicStateCreateSoft.Size = new System.Drawing.Size(23, 22);
            this.tsLogicStateCreateSoft.Text = "Create Soft State";
            this.tsLogicStateCreateSoft.Click += new System.EventHandler(this.tsStateCreateSoft_Click);
            // 
            // tsLogicCreateAnnotation
            // 
            this.commands.SetCommand(this.tsLogicCreateAnnotation, null);
            this.tsLogicCreateAnnotation.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsLogicCreateAnnotation.Image = ((System.Drawing.Image)(resources.GetObject("tsLogicCreateAnnotation.Image")));
            this.tsLogicCreateAnnotation.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsLogicCreateAnnotation.Name = "tsLogicCreateAnnotation";
            this.tsLogicCreateAnnotation.Size = new System.Drawing.Size(23, 22);
            this.tsLogicCreateAnnotation.Text = "Create Annotation";
            this.tsLogicCreateAnnotation.Click += new System.EventHandler(this.tsAnnoCreate_Click);
            // 
            // tsLogicAutoConnect
            // 
            this.commands.SetCommand(this.tsLogicAutoConnect, null);
            this.tsLogicAutoConnect.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsLogicAutoConnect.Image = ((System.Drawing.Image)(resources.GetObject("tsLogicAutoConnect.Image")));
            this.tsLogicAutoConnect.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsLogicAutoConnect.Name = "tsLogicAutoConnect";
            this.tsLogicAutoConnect.Size = new System.Drawing.Size(23, 22);
            this.tsLogicAutoConnect.Text = "AutoConnect States";
            this.tsLogicAutoConnect.Click += new System.EventHandler(this.tsAutoConnect_Click);
            // 
            // tsLogicEditCustomModel
            // 
            this.commands.SetCommand(this.tsLogicEditCustomModel, null);
            this.tsLogicEditCustomModel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsLogicEditCustomModel.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsLogicEditCustomModel.Name = "tsLogicEditCustomModel";
            this.tsLogicEditCustomModel.Size = new System.Drawing.Size(23, 22);
            this.tsLogicEditCustomModel.Text = "Edit Custom Model";
            this.tsLogicEditCustomModel.Click += new System.EventHandler(this.tsLogicEditCustomModel_Click);
            // 
            // miSep1
            // 
            this.commands.SetCommand(this.miSep1, null);
            this.miSep1.Name = "miSep1";
            this.miSep1.Size = new System.Drawing.Size(160, 6);
            // 
            // miSep2
            // 
            this.commands.SetCommand(this.miSep2, null);
            this.miSep2.Name = "miSep2";
            this.miSep2.Size = new System.Drawing.Size(160, 6);
            // 
            // ctxSplineKeyframe
            // 
            this.ctxSplineKeyframe.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miSpline,
            this.miLinear,
            this.miJump,
            this.miSep1,
            this.miFree,
            this.miDirection,
            this.miMirrored,
            this.miFullyLocked,
            this.miSep2,
            this.miResetHandles});
            this.ctxSplineKeyframe.Name = "ctxSplineKeyframe";
            this.ctxSplineKeyframe.Size = new System.Drawing.Size(164, 192);
            // 
            // miSpline
            // 
            this.commands.SetCommand(this.miSpline, this.cmdSpline);
            this.miSpline.Name = "miSpline";
            this.miSpline.Size = new System.Drawing.Size(163, 22);
            this.miSpline.Text = "Spline";
            // 
            // miLinear
            // 
            this.commands.SetCommand(this.miLinear, this.cmdLinear);
            this.miLinear.Name = "miLinear";
            this.miLinear.Size = new System.Drawing.Size(163, 22);
            this.miLinear.Text = "Linear";
            // 
            // miJump
            // 
            this.commands.SetCommand(this.miJump, this.cmdJump);
            this.miJump.Name = "miJump";
            this.miJump.Size = new System.Drawing.Size(163, 22);
            this.miJump.Text = "Jump";
            // 
            // miFree
            // 
            this.commands.SetCommand(this.miFree, this.cmdCouplingFree);
            this.miFree.Name = "miFree";
            this.miFree.Size = new System.Drawing.Size(163, 22);
            this.miFree.Text = "Free Handles";
            // 
            // miDirection
            // 
            this.commands.SetCommand(this.miDirection, this.cmdCouplingDirection);
            this.miDirection.Name = "miDirection";
            this.miDirection.Size = new System.Drawing.Size(163, 22);
            this.miDirection.Text = "Direction Locked";
            // 
            // miMirrored
            // 
            this.commands.SetCommand(this.miMirrored, this.cmdCouplingMirrored);
            this.miMirrored.Name = "miMirrored";
            this.miMirrored.Size = new System.Drawing.Size(163, 22);
            this.miMirrored.Text = "Mirrored";
            // 
            // miFullyLocked
            // 
            this.commands.SetCommand(this.miFullyLocked, this.cmdCouplingFullyLocked);
            this.miFullyLocked.Name = "miFullyLocked";
            this.miFullyLocked.Size = new System.Drawing.Size(163, 22);
            this.miFullyLocked.Text = "Fully Locked";
            // 
            // miResetHandles
            // 
            this.commands.SetCommand(this.miResetHandles, this.cmdKfReset);
            this.miResetHandles.Name = "miResetHandles";
            this.miResetHandles.Size = new System.Drawing.Size(163, 22);
            this.miResetHandles.Text = "Reset Handles";
            // 
            // commands
            // 
            this.commands.Commands.AddRange(new Zalrafen.Designer.Shared.UnifiedCommand[] {
            this.cmdCouplingFree,
            this.cmdCouplingDirection,
            this.cmdCouplingMirrored,
            this.cmdCouplingFullyLocked,
            this.cmdKfReset,
            this.cmdSpline,
            this.cmdLinear,
            this.cmdJump});
            // 
            // cmdCouplingFree
            // 
            this.cmdCouplingFree.Checked = false;
            this.cmdCouplingFree.CommandDescription = null;
            this.cmdCouplingFree.CommandName = "Free";
            this.cmdCouplingFree.Execute += new System.EventHandler(this.tsKfCoupling_Click);
            // 
            // cmdCouplingDirection
            // 
            this.cmdCouplingDirection.Checked = false;
            this.cmdCouplingDirection.CommandDescription = null;
            this.cmdCouplingDirection.CommandName = "Direction Locked";
            this.cmdCouplingDirection.Execute += new System.EventHandler(this.tsKfCoupling_Click);
            // 
            // cmdCouplingMirrored
            // 
            this.cmdCouplingMirrored.Checked = false;
            this.cmdCouplingMirrored.CommandDescription = null;
            this.cmdCouplingMirrored.CommandName = "Mirrored";
            this.cmdCouplingMirrored.Execute += new System.EventHandler(this.tsKfCoupling_Click);
            // 
            // cmdCouplingFullyLocked
            // 
            this.cmdCouplingFullyLocked.Checked = false;
            this.cmdCouplingFullyLocked.CommandDescription = null;
            this.cmdCouplingFullyLocked.CommandName = "Fully Locked";
            this.cmdCouplingFullyLocked.Execute += new System.EventHandler(this.tsKfCoupling_Click);
            // 
            // cmdKfReset
            // 
            this.cmdKfReset.Checked = false;
            this.cmdKfReset.CommandDescription = null;
            this.cmdKfReset.CommandName = "Reset";
            this.cmdKfReset.Execute += new System.EventHandler(this.tsKfReset_Click);
            // 
            // cmdSpline
            // 
            this.cmdSpline.Checked = false;
            this.cmdSpline.CommandDescription = null;
            this.cmdSpline.CommandName = "Spline";
            this.cmdSpline.Execute += new System.EventHandler(this.tsInterpolation_Clicked);
            // 
            // cmdLinear
            // 
            this.cmdLinear.Checked = false;
            this.cmdLinear.CommandDescription = null;
            this.cmdLinear.CommandName = "Linear";
            this.cmdLinear.Execute += new System.EventHandler(this.tsInterpolation_Clicked);
            // 
            // cmdJump
            // 
            this.cmdJump.Checked = false;
            this.cmdJump.CommandDescription = null;
            this.cmdJump.CommandName = "Jump";
            this.cmdJump.Execute += new System.EventHandler(this.tsInterpolation_Clicked);
            // 
            // AnimationEditor
            // 
            this.AllowDrop = true;
            this.Controls.Add(this.editorPanel);
            this.Controls.Add(this.bottomToolStripPanel);
            this.Controls.Add(this.mainToolStrip);
            this.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(122)))), ((int)(((byte)(122)))), ((int)(((byte)(122)))));
            this.Name = "AnimationEditor";
            this.Size = new System.Drawing.Size(653, 331);
            this.Load += new System.EventHandler(this.AnimationEditor_Load);
            this.toolsAnimation.ResumeLayout(false);
            this.toolsAnimation.PerformLayout();
            this.toolsDiagram.ResumeLayout(false);
            this.toolsDiagram.PerformLayout();
            this.toolsTime.ResumeLayout(false);
            this.toolsTime.PerformLayout();
            this.mainToolStrip.ResumeLayout(false);
            this.mainToolStrip.PerformLayout();
            this.ctxMenu.ResumeLayout(false);
            this.editorPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.animEdit)).EndInit();
            this.contextMenuSlices.ResumeLayout(false);
            this.bottomToolStripPanel.ResumeLayout(false);
            this.bottomToolStripPanel.PerformLayout();
            this.toolsLogic.ResumeLayout(false);
            this.toolsLogic.PerformLayout();
            this.ctxSplineKeyframe.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion



		private void ControlButton_Click(object sender, System.EventArgs e)
		{
		}


		/// <summary>
		/// Both print handlers call PrintLogic on the edit control; this one passes false and
		/// Print_Click passes true.
		/// </summary>
		private void PrintSetup_Click(object sender, EventArgs e)
		{
			this.animEdit.PrintLogic(false);
		}

		private void Print_Click(object sender, EventArgs e)
		{
			this.animEdit.PrintLogic(true);
		}

		/// <summary>
		/// Bound to the Add Keyframes button; UpdateCPEdit enables it from CanAddControlPoints.
		/// </summary>
		private void tsKfCreate_Click(object sender, EventArgs e)
		{
			this.animEdit.AddControlPoints();
		}

		/// <summary>
		/// Bound to the Lineup Keyframes button, which UpdateCPEdit enables only when a spline
		/// keyframe is selected.
		/// </summary>
		private void tsKfLineup_Click(object sender, EventArgs e)
		{
			animEdit.LineupControlPoints();
		}




		/// <summary>
		/// Shared by the New State and New Soft State items; the sender tells whether the new state
		/// is soft.
		/// </summary>
		private void tsCreateStateMark_Click(object sender, EventArgs e)
		{
			if (this.animEdit.CanCreateMarkerWithNewState)
			{
				this.animEdit.CreateMarkerWithNewState(sender == this.tsCreateSMNewSoft);
			}
		}

		/// <summary>
		/// Rebuilt on every opening, so the list always shows the logic states as they are at that
		/// moment.
		/// </summary>
		private void tsCreateStateMark_DropDownOpening(object sender, EventArgs e)
		{
			// The first three drop-down items (New State, New Soft State, separator) are fixed.
			// Only the per-state entries after them are rebuilt each time the menu opens.
			while (this.tsCreateStateMark.DropDownItems.Count > 3)
			{
				this.tsCreateStateMark.DropDownItems.RemoveAt(3);
			}

			// pos counts the states added and, after the loop, equals the number of state entries.
			int pos = 0;
			foreach (State state in this.animEdit.Animation.Logic.States)
			{
				// The tag holds the state's index in Logic.States, which
				// tsCreateStateMark_Item_Click passes to CreateMarker.
				this.tsCreateStateMark.DropDownItems.Add(state.Name, null, tsCreateStateMark_Item_Click).Tag = pos++;
			}
			
			// The separator is shown only when at least one state entry follows it.
			this.tsCreateSMSep.Visible = pos > 0;
		}

		/// <summary>
		/// Creates a marker for an existing state chosen by the index stored in the clicked item's
		/// tag.
		/// </summary>
		private void tsCreateStateMark_Item_Click(object sender, EventArgs e)
		{
			try
			{
				int pos = (int)((ToolStripItem)sender).Tag;
				// The index comes from the item's tag. A failed cast or a marker error is
				// swallowed so the menu click has no effect.
				if (pos >= 0 && this.animEdit.CanCreateMarkerWithNewState)
				{
					this.animEdit.CreateMarker(pos);
				}
			}
			catch
			{
			}

		}

		/// <summary>
		/// Deletes whatever the edit control has selected; it is the click handler of the slice
		/// context menu item.
		/// </summary>
		private void tsKfDelete_Click(object sender, System.EventArgs e)
		{
			this.animEdit.DeleteSelection();
		}

		/// <summary>
		/// One handler for the three view buttons; the button check marks are updated by
		/// animEdit_ViewModeChanged once the mode changes.
		/// </summary>
		private void tsView_Click(object sender, EventArgs e)
		{
			if (sender == this.tsViewTime)
			{
				this.animEdit.ViewMode = AnimEditViewMode.Time;
			}
			else if (sender == this.tsViewDiagram)
			{
				this.animEdit.ViewMode = AnimEditViewMode.Diagram;	
			}
			else if (sender == this.tsViewLogic)
			{
				this.animEdit.ViewMode = AnimEditViewMode.Logic;
			}
		}

		/// <summary>
		/// Runs after every view mode change and from refreshes; it checks the matching view
		/// button, refreshes zoom and keyframe buttons, rebuilds the bottom strips and updates the
		/// title.
		/// </summary>
		private void animEdit_ViewModeChanged(object sender, EventArgs e)
		{
			this.tsViewTime.Checked = (this.animEdit.ViewMode == AnimEditViewMode.Time);
			this.tsViewDiagram.Checked = (this.animEdit.ViewMode == AnimEditViewMode.Diagram);
			this.tsViewLogic.Checked = (this.animEdit.ViewMode == AnimEditViewMode.Logic);
			UpdateZoom();
			UpdateCPEdit();

            // All strips are removed and only those for the current view are joined back, with
            // layout held until EndInit.
            this.SuspendLayout();
            this.bottomToolStripPanel.BeginInit();

            // Clearing removes the strips from the panel without disposing them, so they can be
            // joined again below.
            this.bottomToolStripPanel.Controls.Clear();

			// With no animation the main strip and the tabs are hidden and the bottom panel stays
			// empty.
			if (this.animEdit.Animation == null)
			{
				this.tabControl2.Visible = false;
				this.mainToolStrip.Visible = false;
			}
			else
			{
				this.mainToolStrip.Visible = true;

				switch (this.animEdit.ViewMode)
				{
					case AnimEditViewMode.Time:
						this.toolsTime.Stretch = true;
                        // Time view shows the time strip alone, stretched across row 1.
                        this.bottomToolStripPanel.Join(this.toolsTime, 1);
                        // The same visibility rule as at the end of UpdateSliceTabs, applied to
                        // the tabs already present.
                        this.tabControl2.Visible = (tabControl2.TabPages.Count > 1 || (tabControl2.TabPages.Count > 0 && ((SliceTab)tabControl2.TabPages[0]).IsLabelOnly));

						break;
					case AnimEditViewMode.Diagram:
						this.toolsTime.Stretch = false;
						this.toolsDiagram.Stretch = false;
						// Layout is run before shrinking, so the strip's items are measured before
						// its size is forced.
						this.toolsTime.PerformLayout();
						// In Diagram view the time strip is shrunk so that it shares one row with
						// the diagram strip instead of stretching across it.
						this.toolsTime.Size = new Size(10,10);
                        this.bottomToolStripPanel.Join(this.toolsDiagram, 0);
                        this.bottomToolStripPanel.Join(this.toolsTime, 0);
                        this.tabControl2.Visible = (tabControl2.TabPages.Count > 1 || (tabControl2.TabPages.Count > 0 && ((SliceTab)tabControl2.TabPages[0]).IsLabelOnly));
						break;
					case AnimEditViewMode.Logic:
						// Logic view shows the logic strip alone, stretched across row 1.
						this.toolsLogic.Stretch = true;
                        this.bottomToolStripPanel.Join(this.toolsLogic, 1);

                        this.tabControl2.Visible = false;
						// Switching to Logic view clears the selection, so keyframes selected in
						// another view are not edited while they are out of sight.
						this.animEdit.ClearSelection();
						break;
				}
			}
            // Ends the init bracket opened above, after all strips have joined.
            this.bottomToolStripPanel.EndInit();
            this.ResumeLayout();

			// The title includes the view mode, so it is rebuilt after every mode change.
			this.OnSetTitle ();
		}

		/// <summary>
		/// Keeps the delete button and the selected tab in step with the edit control's current
		/// slice. Errors, for example a page that is not a SliceTab, are swallowed.
		/// </summary>
		private void animEdit_SliceChanged(object sender, EventArgs e)
		{
			try
			{			
				// Deleting is offered only while more than one slice exists, so an animation
				// always keeps at least one slice.
				this.tsSliceDelete.Enabled = this.animEdit.Slice != null && this.animEdit.Animation != null && this.animEdit.Animation.Slices.Count > 1;

				// Only the matching tab is selected; when no tab holds the slice, the tab
				// selection stays as it was.
				foreach (SliceTab tp in this.tabControl2.TabPages)
				{
					if (tp.Slice == this.animEdit.Slice)
					{
						this.tabControl2.SelectedPage = tp;
						break;
					}
				}
			}
			catch
			{
			}

		}

		/// <summary>
		/// Adding, moving and removing slices all trigger the same three refreshes.
		/// </summary>
		private void Slices_SliceAdded(object sender, ISlice slice)
		{
			UpdateSliceTabs();
			UpdateCPEdit();
			UpdateZoom();
		}

		private void Slices_SliceMoved(object sender, ISlice slice)
		{
			UpdateSliceTabs();
			UpdateCPEdit();
			UpdateZoom();
		}

		private void Slices_SliceRemoved(object sender, ISlice slice)
		{
			UpdateSliceTabs();
			UpdateCPEdit();
			UpdateZoom();
		}

		/// <summary>
		/// Reconciles the tab pages with the animation's slices while reusing existing tabs, then
		/// decides whether the tab strip is shown. Any exception is swallowed, leaving the tabs as
		/// far as they got.
		/// </summary>
		private void UpdateSliceTabs ()
		{
            // The edit control can suppress tab rebuilding while it changes slices itself.
            if (this.animEdit.NoUpdateSliceTabs)
            {
                return;
            }
			try
			{
				// With no animation all tabs go and the edit control itself is hidden.
				Animation a = this.animEdit.Animation;
				if (a == null)
				{					
					this.tabControl2.TabPages.Clear();
					this.tabControl2.Visible = false;
					this.animEdit.Visible = false;
				}
				else
				{
					this.animEdit.Visible = true;

					// The current pages are copied to an array, because the page collection is
					// cleared before the leftovers are disposed.
					int c = this.tabControl2.TabPages.Count;
					SliceTab[] oldtabs = new SliceTab[c];
					for (int i = 0; i < c; i++)
					{
						oldtabs[i] = (SliceTab) this.tabControl2.TabPages[i];
					}

					ArrayList newTabs = new ArrayList();
					// Existing tabs are reused for slices that are still present, so their state
					// survives. Each match is set to null so it cannot be claimed twice, and
					// whatever stays non-null afterwards belongs to a removed slice.
					foreach (Slice slice in a.Slices)
					{
						int found = 0;
						
						// found is declared outside the loop, so after the loop its value tells
						// whether a matching tab was found.
						for (found = 0; found < c; found++)
						{
							if (oldtabs[found] != null && oldtabs[found].Slice == slice)
							{
								newTabs.Add(oldtabs[found]);
								oldtabs[found] = null;
								break;
							}
						}

						// The loop ran to the end without a match, so this slice is new and gets
						// its own tab.
						if (found == c)
						{							
							SliceTab t = new SliceTab(slice, this.animEdit);
							newTabs.Add(t);
						}
	
					}


					// The pages are cleared before the leftover tabs are disposed, so the control
					// never holds a disposed page.
					this.tabControl2.TabPages.Clear();

					// Only tabs whose slice is gone are still in oldtabs at this point.
					for (int i = 0; i < c; i++)
					{
						if (oldtabs[i] != null)
						{
							// animEdit may be parented to an outgoing tab. It is detached first so
							// that disposing the tab does not dispose the editor control with it.
							if (this.animEdit.Parent == oldtabs[i])
							{
								this.animEdit.Parent = null;
							}

							oldtabs[i].Dispose();
						}
					}

					// More than 30 slices are not shown as tabs; a single label-only tab tells the
					// user to pick a slice in Logic view instead.
					if (newTabs.Count > 30)
					{
						// The label-only tab replaces all slice tabs, and the tabs collected in
						// newTabs are not added to the control.
						this.tabControl2.TabPages.Add(new SliceTab(newTabs.Count, this.animEdit));
					}
					else
					{
						this.tabControl2.TabPages.AddRange((SliceTab[])newTabs.ToArray(typeof(SliceTab)));
					}

					// This can only be true when there are no tabs at all, which happens when the
					// animation has no slices. A placeholder tab with a null slice is added in
					// that case.
					if (this.tabControl2.TabPages.Count < 2 && this.tabControl2.TabPages.Count == 0)
					{
                        this.tabControl2.TabPages.Add(new SliceTab(null, this.animEdit));
					}
			    }

				// The strip is shown only outside Logic view, and only when there is more than one
				// tab or the single tab is the label-only tab. One ordinary slice tab alone stays
				// hidden.
				this.tabControl2.Visible = (this.animEdit.ViewMode != AnimEditViewMode.Logic && (tabControl2.TabPages.Count > 1 || (tabControl2.TabPages.Count > 0 && ((SliceTab)tabControl2.TabPages[0]).IsLabelOnly)));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Wired to SelectedPageChanged. The edit menu and the title are refreshed on every page
		/// change.
		/// </summary>
		private void tabControl2_SelectedIndexChanged(object sender, EventArgs e)
		{
            SliceTab st = this.tabControl2.SelectedPage as SliceTab;
            // Label-only and placeholder tabs have a null Slice, which is passed to the edit
            // control as it is.
            if (st != null && this.animEdit.Animation != null)
            {
                this.animEdit.Slice = st.Slice;
            }
            VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
            this.OnSetTitle();
		}

		/// <summary>
		/// Creating a slice needs an animation; the button follows the edit control's animation.
		/// </summary>
		private void animEdit_AnimationChanged(object sender, EventArgs e)
		{
			this.tsSliceNew.Enabled = this.animEdit.Animation != null;
		}

		/// <summary>
		/// The position text is formatted again through animEdit_KeyframesMoved, since the time
		/// display it uses may have changed.
		/// </summary>
		private void animEdit_TimeDisplayChanged(object sender, EventArgs e)
		{
			this.UpdateGrid();
			this.animEdit_KeyframesMoved(this, null);
		}

		/// <summary>
		/// A grid change alone only updates the grid drop-down caption and image.
		/// </summary>
		private void animEdit_TimeGridChanged(object sender, EventArgs e)
		{
			this.UpdateGrid();
		}

		/// <summary>
		/// Shows which grid preset is active by copying the matching menu item's image and text
		/// onto the drop-down button.
		/// </summary>
		private void UpdateGrid()
		{
            // Grid events can still arrive while the control is being disposed.
            if (this.disposed)
            {
                return;
            }

			// These exact double comparisons rely on tsViewGrid_Click storing exactly the same
			// literals. For example, 1.0 / 3 here has to match 1.0/3 there. Any other grid and
			// display pair falls through to "Custom".
			if (this.animEdit.TimeGrid == 0.1 && this.animEdit.TimeDisplay == AnimEditTimeDisplay.Value)
			{
				this.tsViewGridDropDown.Image = this.tsViewGrid10.Image;
                this.tsViewGridDropDown.Text = this.tsViewGrid10.Text;
			}
			else if (this.animEdit.TimeGrid == 1.0 && this.animEdit.TimeDisplay == AnimEditTimeDisplay.Sec10th)
			{
				this.tsViewGridDropDown.Image = this.tsViewGrid1s.Image;
                this.tsViewGridDropDown.Text = this.tsViewGrid1s.Text;
			}
			else if (this.animEdit.TimeGrid == 0.4 && this.animEdit.TimeDisplay == AnimEditTimeDisplay.TimeCode25)
			{
				this.tsViewGridDropDown.Image = this.tsViewGrid25.Image;
                this.tsViewGridDropDown.Text = this.tsViewGrid25.Text;
			}
			else if (this.animEdit.TimeGrid == 0.2 && this.animEdit.TimeDisplay == AnimEditTimeDisplay.TimeCode25f)
			{
				this.tsViewGridDropDown.Image = this.tsViewGrid50.Image;
                this.tsViewGridDropDown.Text = this.tsViewGrid50.Text;
			}
			else if (this.animEdit.TimeGrid == 1.0 / 3 && this.animEdit.TimeDisplay == AnimEditTimeDisplay.TimeCode30)
			{
				this.tsViewGridDropDown.Image = this.tsViewGrid30.Image;
                this.tsViewGridDropDown.Text = this.tsViewGrid30.Text;
			}
			else if (this.animEdit.TimeGrid == 1.0 / 6 && this.animEdit.TimeDisplay == AnimEditTimeDisplay.TimeCode30f)
			{
				this.tsViewGridDropDown.Image = this.tsViewGrid60.Image;
                this.tsViewGridDropDown.Text = this.tsViewGrid60.Text;
			}
			else
			{
				this.tsViewGridDropDown.Image = null;
                this.tsViewGridDropDown.Text = "Custom";
			}
		}

		/// <summary>
		/// One handler for the three zoom buttons, chosen by sender.
		/// </summary>
		private void tsZoom_Click(object sender, System.EventArgs e)
		{
			if (sender == this.tsZoomIn)	this.animEdit.ZoomIn ();
			else if (sender == this.tsZoomOut)	this.animEdit.ZoomOut();
			else if (sender == this.tsZoomView)	this.animEdit.ZoomView();
		}

		/// <summary>
		/// Keeps the Show Values button checked while the property pane is shown.
		/// </summary>
		private void animEdit_ShowPropertyPaneChanged(object sender, EventArgs e)
		{
			this.tsViewValues.Checked = this.animEdit.ShowPropertyPane;
		}

		/// <summary>
		/// Called after view, slice and animation changes, because the zoom abilities depend on the
		/// view and the slice.
		/// </summary>
		private void UpdateZoom ()
		{
            if (this.disposed)
            {
                return;
            }

			this.tsZoomView.Enabled = this.animEdit.CanZoomView;
			this.tsZoomIn.Enabled = this.animEdit.CanZoomInOut;
			this.tsZoomOut.Enabled = this.animEdit.CanZoomInOut;
		}

		/// <summary>
		/// Enables creation buttons from the edit control's abilities and derives the coupling and
		/// interpolation button states from the selected spline keyframes. Any exception leaves the
		/// buttons as far as they were updated.
		/// </summary>
		private void UpdateCPEdit ()
		{
			try
			{
				this.tsKfAdd.Enabled = this.animEdit.CanAddControlPoints;
				this.tsCreateStateMark.Enabled = this.animEdit.CanCreateMarker;
				this.tsLogicStateCreate.Enabled = this.animEdit.CanCreateState;
				this.tsLogicStateCreateSoft.Enabled = this.animEdit.CanCreateState;
				this.tsLogicCreateAnnotation.Enabled = this.animEdit.CanCreateAnnotation;
				this.tsLogicAutoConnect.Enabled = this.animEdit.CanAutoConnect;

				// 100 is outside the enum values tested below, so when no spline keyframe is
				// selected none of the coupling buttons shows as checked.
				SplineHandleMode mode = (SplineHandleMode)100;
				// first becomes true at the first Bezier or ConstGlued keyframe; spline becomes
				// true at any spline keyframe.
				bool first = false;
                bool spline = false;
                // The same out-of-range value stands for "no common interpolation". It is kept
                // when the first keyframe sets nothing, and it is also used when selected
                // keyframes disagree, so then no interpolation command is checked.
                Zalrafen.Kernel.Animation.SplineInterpolationMode imode = (SplineInterpolationMode)100;
				// A null selection skips the loop, leaving every button in its "nothing selected"
				// state.
				object[] o = this.animEdit.Selection;
				if (o != null) 
				{
					for (int i = 0; i < o.Length; i++)
					{
						SplineKeyFrameBase kf = o[i] as SplineKeyFrameBase;
						if (kf != null)
						{
                            spline = true;

                            // The comparison uses the selection index, so the reference mode is
                            // taken only from element 0. If element 0 is not a spline keyframe,
                            // imode keeps the out-of-range value until a mismatch resets it to the
                            // same value.
                            if (i == 0)
                            {
                                imode = kf.Interpolation;
                            }
                            else if (imode != kf.Interpolation)
                            {
                                imode = (SplineInterpolationMode)100;
                            }


							if (kf.Interpolation == SplineInterpolationMode.Bezier ||
								kf.Interpolation == SplineInterpolationMode.ConstGlued)
							{	
								// The first spline-interpolated keyframe sets the mode. Every
								// further one, whatever its own mode, makes the display show Free.
								if (!first)
								{
									mode = kf.HandleMode;
									first = true;
								}
								else
								{
									mode = SplineHandleMode.None;
								}
							}
						}
					}
				}

				// Lineup needs at least one spline keyframe of any interpolation.
				this.tsKfLineup.Enabled = spline;
				// The coupling buttons are enabled only when at least one selected keyframe uses
				// Bezier or ConstGlued interpolation.
				this.tsKfDirection.Enabled = first;
				this.tsKfFull.Enabled = first;
				this.tsKfNone.Enabled = first;
				this.tsKfPosition.Enabled = first;
                this.tsKfResetHandles.Enabled = true;
                

				// Example: two Bezier keyframes, both Direction, give mode Direction and then
				// None, so only Free is checked. One Linear keyframe leaves first false and mode
				// out of range, so none is checked and all four are disabled.
				this.tsKfDirection.Checked = (mode == SplineHandleMode.Direction);
				this.tsKfFull.Checked = (mode == SplineHandleMode.Full);
				this.tsKfNone.Checked = (mode == SplineHandleMode.None);
				this.tsKfPosition.Checked = (mode == SplineHandleMode.Position);

                // The interpolation commands follow whether any spline keyframe is selected;
                // checking them updates both the toolbar buttons and the spline menu items.
                if (spline)
                {
                    this.cmdSpline.Enabled = true;
                    this.cmdLinear.Enabled = true;
                    this.cmdJump.Enabled = true;

                    this.cmdSpline.Checked = (imode == SplineInterpolationMode.Bezier);
                    this.cmdLinear.Checked = (imode == SplineInterpolationMode.Linear);
                    // The Jump command is shown checked for keyframes whose interpolation is
                    // ConstGlued.
                    this.cmdJump.Checked = (imode == SplineInterpolationMode.ConstGlued);

                }
                else
                {
                    this.cmdSpline.Enabled = false;
                    this.cmdLinear.Enabled = false;
                    this.cmdJump.Enabled = false;

                    this.cmdSpline.Checked = false;
                    this.cmdLinear.Checked = false;
                    this.cmdJump.Enabled = false;
                }
			}
			catch {}
		}

		/// <summary>
		/// The property grid always gets an array, empty when nothing is selected, never null.
		/// </summary>
		private void animEdit_SelectionChanged(object sender, EventArgs e)
		{
			// Buttons are refreshed first, before the property grid and the value boxes.
			UpdateCPEdit();

			object[] o = this.animEdit.Selection;
			if (o == null)
			{
				o = new object[0];
			}

			VDesigner.PropertyEditor.SetSelectedObjects(o, false);

			// s counts keyframes and sk counts spline keyframes. The copy loops below cast o[i]
			// for i below the count, which covers the whole selection because the count equals
			// o.Length.
			int s = 0;
			int sk = 0;

			for (int i = 0; i < o.Length; i++)
			{
				if (o[i] is KeyFrameBase) s++;
				if (o[i] is SplineKeyFrameBase) sk++;
			}

			// The position box is enabled only when every selected object is a keyframe. A mixed
			// selection disables it and clears its text.
			if (s > 0 && s == o.Length)
			{
				this.editKF = new KeyFrameBase[s];
				for (int i = 0; i < s; i++)
				{
					this.editKF[i] = (KeyFrameBase)o[i];
				}
				positionControl.Enabled =  true;
				// The box shows the first keyframe's position even when others differ.
				positionControl.TextValue = this.animEdit.FormatTime(editKF[0].Position,false);
			} 
			else
			{
				this.editKF = null;
				positionControl.Enabled =  false;
				positionControl.TextValue = "";
			}
			
			// Both value sources are reset before one of them may be chosen again below.
			this.editSKF = null;
			this.editGCKF = null;

			valueControl.Enabled = false;
			valueControl.TextValue = "";

			// The value box edits all selected spline keyframes together, or else a single scalar
			// graph-controller keyframe. Any other selection leaves it disabled and empty.
			if (sk > 0 && sk == o.Length)
			{
				this.editSKF = new SplineKeyFrameBase[sk];
				for (int i = 0; i < sk; i++)
				{
					this.editSKF[i] = (SplineKeyFrameBase)o[i];
				}
				valueControl.Enabled = true;
				// The value is rounded to 5 places, then shown with at most 3 decimals: 1.23456 is
				// shown as "1.235", and 2.0 as "2".
				valueControl.TextValue = Math.Round(editSKF[0].ValueY, 5).ToString("0.###");
			}
			else if (o.Length == 1 && o[0] is GraphControllerKeyFrame && ((GraphControllerKeyFrame)o[0]).Value.Type == GCKFType.Pause)
			{
				this.editGCKF = (GraphControllerKeyFrame)o[0];
				// The offset captured here is the start value for every later drag of the value
				// box.
				this.editGCKFval = editGCKF.Value.Offset;
				valueControl.Enabled = true;
				valueControl.TextValue = Math.Round(editGCKFval, 5).ToString("0.###");
			}

			// The edit menu is refreshed, since CanDelete depends on the selection.
			VDesigner.ZalrafenDesigner.UpdateEditMenu(this);

			// Raised last, after the property grid and both boxes show the new selection.
			if (SelectionChanged != null) SelectionChanged(this, null);
		}

		/// <summary>
		/// Refreshes the box texts from the captured keyframes, always from the first one.
		/// </summary>
		private void animEdit_KeyframesMoved(object sender, EventArgs e)
		{
			if (this.editKF != null && this.editKF.Length > 0)
			{
				this.positionControl.TextValue = this.animEdit.FormatTime(editKF[0].Position, false);
			}

			if (this.editSKF != null && this.editSKF.Length > 0)
			{
				this.valueControl.TextValue = Math.Round(editSKF[0].ValueY, 5).ToString("0.###");
			}

			// Only one of editSKF and editGCKF is set by animEdit_SelectionChanged, so these two
			// assignments do not compete.
			if (this.editGCKF != null)
			{
				this.valueControl.TextValue = Math.Round(editGCKF.Value.Offset, 5).ToString("0.###");
			}
		}

		/// <summary>
		/// The keyframes under the position box, captured when the selection changes.
		/// </summary>
		KeyFrameBase[] editKF;
		/// <summary>
		/// The spline keyframes under the value box.
		/// </summary>
		SplineKeyFrameBase[] editSKF;
		/// <summary>
		/// The single pause graph-controller keyframe under the value box.
		/// </summary>
		GraphControllerKeyFrame editGCKF;
		/// <summary>
		/// Start positions captured at drag start, in the same order as editKF.
		/// </summary>
		double[] editKFpos;
		/// <summary>
		/// Start values captured at drag start, in the same order as editSKF.
		/// </summary>
		double[] editValY;
		/// <summary>
		/// Start offset of editGCKF, captured when it was selected.
		/// </summary>
		float editGCKFval;

		/// <summary>
		/// Captures every selected keyframe's position. Without keyframes the array is cleared,
		/// which makes Moving and Edit do nothing.
		/// </summary>
		private void positionControl_StartMoving(object sender, EventArgs e)
		{
			if (this.editKF != null)
			{
				this.editKFpos = new double[editKF.Length];

				for (int i = 0; i < editKF.Length; i++)
				{
					editKFpos[i] = editKF[i].Position;
				}
			}
			else
			{
				this.editKFpos = null;
			}
		}

		/// <summary>
		/// Called repeatedly during a drag with the total distance from the start, not with
		/// increments.
		/// </summary>
		private void positionControl_Moving(object sender, int diff)
		{
			if (this.editKFpos != null)
			{
				// Integer division truncates toward zero, so the drag distance moves in steps of
				// 100 units: 250 becomes 200, -150 becomes -100, and anything between -99 and 99
				// becomes 0, which leaves keyframes where they started.
				diff = (diff / 100) * 100;
				double inc = 0;
				// The step per time display uses the same values as the grid presets in
				// tsViewGrid_Click; any other display leaves it 0.
				switch (this.animEdit.TimeDisplay)
				{
					case AnimEditTimeDisplay.Value:
						inc = 0.1;
						break;
					case AnimEditTimeDisplay.Sec10th:
						inc = 1.0;
						break;
					case AnimEditTimeDisplay.TimeCode25:
						inc = 0.4;
						break;
					case AnimEditTimeDisplay.TimeCode25f:
						inc = 0.2;
						break;
					case AnimEditTimeDisplay.TimeCode30:
						inc = 1.0/3.0;
						break;
					case AnimEditTimeDisplay.TimeCode30f:
						inc = 1.0/6.0;
						break;
				}

				for (int i = 0; i < editKFpos.Length; i++)
				{
					// Every keyframe moves by the same amount from the position it had when the
					// drag started, so relative spacing is kept until the lower bound of 0 or grid
					// alignment changes it.
					double v = MinMaxAttribute.Move(editKFpos[i], diff, null, 0, double.MaxValue, inc);
					if (v < 0) v = 0;

					// Snapping happens after the clamp to 0, so the stored position always lies on
					// the current time grid.
					v = this.animEdit.AlignToTimeGrid(v);
					this.editKF[i].Position = v;
				}

				// After the positions change, the timeline is re-evaluated, the diagram redrawn
				// and the box text refreshed.
				this.animEdit.Jump(true);
				this.animEdit.InvalidateDiagram();
				this.animEdit_KeyframesMoved(this,null);
			}
		}

		/// <summary>
		/// Minimum and maximum of the selection are recomputed once at the end rather than on every
		/// move.
		/// </summary>
		private void positionControl_EndMoving(object sender, EventArgs e)
		{
			this.animEdit.UpdateSelectionMinMax();
            this.animEdit.InvalidateDiagram();
		}

		/// <summary>
		/// Applies only when the edit was confirmed and a start snapshot exists, which
		/// positionControl_Editing captures when typing begins.
		/// </summary>
		private void positionControl_Edit(object sender, LabelEditEventArgs e)
		{
			if (e.Result == System.Windows.Forms.DialogResult.OK && editKFpos != null)
			{
				try
				{
					string s = e.LabelText.Trim();
					// An empty entry counts as 0. Negative input is clamped to 0, and all selected
					// keyframes get the same position.
					if (s == "") s = "0";
					// Parsing uses the current culture; text that fails to parse jumps to the
					// catch and no keyframe is changed.
					double d = double.Parse(s);
					if (d < 0) d = 0;

					// Unlike dragging, typed positions are not snapped to the time grid.
					for (int i = 0; i < this.editKFpos.Length; i++)
					{
						this.editKF[i].Position = d;
					}

					this.animEdit.UpdateSelectionMinMax();
					this.animEdit.Jump(true);
					this.animEdit.InvalidateDiagram();
					this.animEdit_KeyframesMoved(this,null);
				}
				catch
				{
				}
			}
		}




		/// <summary>
		/// Captures every selected spline keyframe's value, or clears the array when there are
		/// none.
		/// </summary>
		private void valueControl_StartMoving(object sender, EventArgs e)
		{
			if (this.editSKF != null)
			{
				// The starting values are captured once per drag, so every Moving call offsets
				// from them rather than adding up increments.
				this.editValY = new double[editSKF.Length];

				for (int i = 0; i < editKF.Length; i++)
				{
					editValY[i] = editSKF[i].ValueY;
				}
			}
			else
			{
				this.editValY = null;
			}
		}

		/// <summary>
		/// Spline keyframes take priority; the graph-controller branch runs only when no spline
		/// values were captured.
		/// </summary>
		private void valueControl_Moving(object sender, int diff)
		{

			if (this.editValY != null)
			{
				for (int i = 0; i < editValY.Length; i++)
				{
					// Spline values are dragged in steps of 0.1 with the full double range as
					// bounds, so they may go negative.
					double v = MinMaxAttribute.Move(editValY[i], diff, null, double.MinValue, double.MaxValue, 0.1);
					editSKF[i].ValueY = v;
				}

				this.animEdit.Jump(true);
				this.animEdit.InvalidateDiagram();
				this.animEdit_KeyframesMoved(this,null);
			}
			else if (this.editGCKF != null)
			{
				// Graph-controller scalar values are dragged from their starting value in steps of
				// 0.01 and never go below 0.
				double v = MinMaxAttribute.Move(editGCKFval, diff, null, 0, double.MaxValue, 0.01);
				if (v < 0) v = 0;
				// The keyframe receives a new Pause value built from the dragged offset, converted
				// to float.
				editGCKF.SetValue(new GCKFValue (GCKFType.Pause, (float)v));

				this.animEdit.Jump(true);
				this.animEdit.InvalidateDiagram();
				this.animEdit_KeyframesMoved(this,null);
			}
		}

		/// <summary>
		/// As for the position box, min and max are recomputed only when the drag ends.
		/// </summary>
		private void valueControl_EndMoving(object sender, EventArgs e)
		{
			this.animEdit.UpdateSelectionMinMax();
            this.animEdit.InvalidateDiagram();
		}

		/// <summary>
		/// Typed values go to all spline keyframes at once, or else to the single graph-controller
		/// keyframe; without either, only the refresh calls run.
		/// </summary>
		private void valueControl_Edit(object sender, LabelEditEventArgs e)
		{
			if (e.Result == System.Windows.Forms.DialogResult.OK)
			{
				try
				{
					string s = e.LabelText.Trim();
					if (s == "") s = "0";
					double d = double.Parse(s);

					// The snapshot filled by valueControl_Editing must exist, or the spline branch
					// is skipped.
					if (this.editSKF != null && this.editValY != null)
					{
						for (int i = 0; i < this.editValY.Length; i++)
						{
							this.editSKF[i].ValueY = d;
						}


						this.animEdit.UpdateSelectionMinMax();
					}
					else if (this.editGCKF != null)
					{
						// The same rule as dragging applies: scalar graph-controller values are
						// clamped at 0, while spline keyframe values above may be negative.
						if (d < 0) d = 0;
						editGCKF.SetValue(new GCKFValue (GCKFType.Pause, (float)d));
					}


					this.animEdit.Jump(true);
					this.animEdit.InvalidateDiagram();
					this.animEdit_KeyframesMoved(this,null);
				}
				catch
				{
				}
			}
		}


		/// <summary>
		/// Moving the timeline evaluates the animation at the new time.
		/// </summary>
		private void animEdit_TimeLineChanged(object sender, EventArgs e)
		{
			this.animEdit.Jump(true);
		}

		/// <summary>
		/// Toggles the pane; the button's check mark follows through
		/// animEdit_ShowPropertyPaneChanged.
		/// </summary>
		private void tsViewValues_Click(object sender, System.EventArgs e)
		{
			this.animEdit.ShowPropertyPane = !this.animEdit.ShowPropertyPane;
		}

		/// <summary>
		/// Each preset sets both the display and the grid; UpdateGrid recognises exactly these
		/// pairs.
		/// </summary>
		private void tsViewGrid_Click(object sender, EventArgs e)
		{
			if (sender == this.tsViewGrid10)
			{
				this.animEdit.TimeDisplay = AnimEditTimeDisplay.Value;
				this.animEdit.TimeGrid = 0.1;
			}
			else if (sender == this.tsViewGrid1s)
			{
				this.animEdit.TimeDisplay = AnimEditTimeDisplay.Sec10th;
				this.animEdit.TimeGrid = 1.0;
			}
			else if (sender == this.tsViewGrid25)
			{
				this.animEdit.TimeDisplay = AnimEditTimeDisplay.TimeCode25;
				this.animEdit.TimeGrid = 0.4;
			}
			else if (sender == this.tsViewGrid50)
			{
				this.animEdit.TimeDisplay = AnimEditTimeDisplay.TimeCode25f;
				this.animEdit.TimeGrid = 0.2;
			}
			else if (sender == this.tsViewGrid30)
			{
				this.animEdit.TimeDisplay = AnimEditTimeDisplay.TimeCode30;
				this.animEdit.TimeGrid = 1.0/3;
			}
			else if (sender == this.tsViewGrid60)
			{
				this.animEdit.TimeDisplay = AnimEditTimeDisplay.TimeCode30f;
				this.animEdit.TimeGrid = 1.0/6;
			}
		}

		/// <summary>
		/// One handler for creating and deleting slices. Deletion needs more than one slice and a
		/// Yes answer.
		/// </summary>
		private void tsSlice_Click(object sender, EventArgs e)
		{
			if (sender == this.tsSliceNew && this.animEdit.Animation != null)
			{
				// The new slice becomes the edited slice right away; the tabs follow through the
				// SliceAdded event.
				Slice slice = this.animEdit.Animation.AddSlice();
				this.animEdit.Slice = slice;
			}
			else if (sender == this.tsSliceDelete && this.animEdit.Animation != null && this.animEdit.Slice != null && this.animEdit.Animation.Slices.Count > 1)
			{
				if (MessageBox.Show(this, "Delete selected Slice?", "Question", 
					MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) 
					== DialogResult.Yes)
				{			
					try
					{
						Slice slice = this.animEdit.Slice;
						int index = this.animEdit.Animation.Slices.IndexOf(slice);

						// A slice that is no longer in the animation is reported as an error
						// instead of being deleted.
						if (index < 0)
						{
							throw new AnimationException("selected slice does not exist in animation");
						}

						// slice.Dispose is expected to take the slice out of Slices; the check
						// below logs an error if it did not.
						slice.Dispose();

						if (this.animEdit.Animation.Slices.Contains(slice))
						{
							throw new AnimationException("slice wasn't deleted");
						}

						// After a deletion the slice before the deleted one is selected; deleting
						// the first slice selects the new first slice. For example, with slices 0
						// to 3, deleting 2 selects 1, and deleting 0 selects the former slice 1,
						// now at index 0.
						index = index - 1;
						if (index < 0)
						{
							index = 0;
						}

						// Keeps the index inside the shrunken list; with an empty list it becomes
						// -1 and no slice is selected.
						if (index >= this.animEdit.Animation.Slices.Count)
						{
							index = this.animEdit.Animation.Slices.Count - 1;
						}

						this.animEdit.Slice = index >= 0 ? this.animEdit.Animation.Slices[index] : null;
					}
					catch (Exception ex)
					{
						// Failures are logged and shown in a popup; the slice selection is left
						// unchanged.
						VLog.Error("AE", "Could not delete Slice", ex, VPopup.Always);
					}
				}
			}
		}


		/// <summary>
		/// Double-clicking empty logic space creates a state at the mouse point; Shift alone, with
		/// no other modifier, makes it soft.
		/// </summary>
		private void animEdit_FreeLogicDoubleClick(object sender, MouseEventArgs e)
		{
			try
			{
                this.animEdit.CreateState(new Point (e.X, e.Y), Control.ModifierKeys == Keys.Shift);
			}
			catch (Exception ex)
			{
				VLog.Error("AE", "Could not create State", ex, VPopup.Always);
			}
		}

		/// <summary>
		/// The Create State button makes a soft state when only Shift is held.
		/// </summary>
		private void tsStateCreate_Click(object sender, EventArgs e)
		{
			this.animEdit.CreateState(Control.ModifierKeys == Keys.Shift);
		}

        /// <summary>
        /// The soft variant always makes a soft state, whatever keys are held.
        /// </summary>
        private void tsStateCreateSoft_Click(object sender, EventArgs e)
        {
            this.animEdit.CreateState(true);
        }

        /// <summary>
        /// Creates an annotation with placeholder text and the system info color.
        /// </summary>
        private void tsAnnoCreate_Click(object sender, EventArgs e)
        {
            Point p = this.animEdit.LogicPos;
            // LogicPos is negated to give the point where the annotation is created.
            p.X = -p.X;
            p.Y = -p.Y;

            this.animEdit.CreateAnnotaion("Type here...", p, SystemColors.Info);
        }

		/// <summary>
		/// Raised at the end of animEdit_SelectionChanged.
		/// </summary>
		public event EventHandler SelectionChanged;
		/// <summary>
		/// Returns the edit control's selection array itself, which may be null.
		/// </summary>
		public object[] Selection {   get { return this.animEdit.Selection; } }

		/// <summary>
		/// Allows a link drop of properties or methods only when a container is set and none of the
		/// dragged items belongs to the shown animation.
		/// </summary>
		protected override void OnDragOver(DragEventArgs drgevent)
		{
			drgevent.Effect = DragDropEffects.None;
			
			if (this.animationContainer != null)
			{
				if (drgevent.Data.GetDataPresent(typeof (DragDropProperty)))
				{
					// The loop returns at the first owned item, so a single one refuses the whole
					// drag.
					DragDropProperty list = (DragDropProperty)drgevent.Data.GetData(typeof (DragDropProperty));
					foreach (VPropertyDescriptor descr in list.PropertyDescriptors)
                            {
                                // A drag of properties that belong to the current animation itself
                                // is refused, and the effect stays None.
                                if (descr.VProperty.Owner == this.animEdit.Animation)
                                {
                                    return;
                                }
                            }
					drgevent.Effect = DragDropEffects.Link;
				}
				else if (drgevent.Data.GetDataPresent(typeof (DragDropMethod)))
				{
					DragDropMethod list = (DragDropMethod)drgevent.Data.GetData(typeof (DragDropMethod));
					foreach (VMethod method in list.Methods)
                            {
                                // The same rule applies to methods owned by the current animation.
                                if (method.Owner == this.animEdit.Animation)
                                {
                                    return;
                                }
                            }
					drgevent.Effect = DragDropEffects.Link;
				}
			}
		}

		/// <summary>
		/// Creates a new animation in the container and binds the dropped properties or methods to
		/// it.
		/// </summary>
		protected override void OnDragDrop(DragEventArgs drgevent)
		{
            Animation animation;
			if (this.animationContainer != null)
			{
				if (drgevent.Data.GetDataPresent (typeof (DragDropProperty)) || 
					drgevent.Data.GetDataPresent (typeof (DragDropMethod)))
				{
					try
					{
                        // Each drop creates a new animation in the container, and the dropped
                        // properties or methods are bound to that new animation.
                        animation = (VDesigner.ToolBox.CreateInstance(System.Guid.Empty, typeof(Animation), animationContainer, "")) as Animation;
						if (drgevent.Data.GetDataPresent (typeof (DragDropProperty)))
						{
							BindToSourceHelper bind = new BindToSourceHelper((DragDropProperty)drgevent.Data.GetData(typeof(DragDropProperty)), null, null);
							bind.DragDrop(animation, drgevent, true);

							// The Refresh notice names the new animation; VDesigner_EditorService
							// here rebuilds buttons only if that animation is the one shown.
							VDesigner.NotifyEditors(this, EditorServiceType.Refresh, animation);
						}
						else if (drgevent.Data.GetDataPresent (typeof (DragDropMethod)))
						{
							BindToSourceHelper bind = new BindToSourceHelper((DragDropMethod)drgevent.Data.GetData(typeof(DragDropMethod)), null, null);
							bind.DragDrop(animation, drgevent, true);

							VDesigner.NotifyEditors(this, EditorServiceType.Refresh, animation);
						}
					}
					catch (Exception e)
					{
						// A failure in creation or binding is logged and shown in a popup.
						VLog.Error("AE", "Binding failed", e, VPopup.Always);
					}
				}
			}
		}

		/// <summary>
		/// Resets the handles of every selected spline keyframe; other selected objects are
		/// skipped.
		/// </summary>
		private void tsKfReset_Click(object sender, System.EventArgs e)
		{
			object[] o = this.animEdit.Selection;
			
			for (int i = 0; i < o.Length; i++)
			{
				SplineKeyFrameBase kf = o[i] as SplineKeyFrameBase;
				if (kf != null)
				{
                    kf.ResetHandles();
				}
			}

			this.UpdateCPEdit();
			this.animEdit.Invalidate();
		}

		/// <summary>
		/// Maps each coupling command to a handle mode: Free to None, Direction Locked to
		/// Direction, Fully Locked to Full, Mirrored to Position. An unknown sender keeps None.
		/// </summary>
		private void tsKfCoupling_Click(object sender, System.EventArgs e)
		{
			SplineHandleMode mode = SplineHandleMode.None;

			if (sender == this.cmdCouplingDirection)	mode = SplineHandleMode.Direction;
			else if (sender == this.cmdCouplingFree)	mode = SplineHandleMode.None;
			else if (sender == this.cmdCouplingFullyLocked)	mode = SplineHandleMode.Full;
			else if (sender == this.cmdCouplingMirrored)	mode = SplineHandleMode.Position;			

			object[] o = this.animEdit.Selection;
			
			for (int i = 0; i < o.Length; i++)
			{
				SplineKeyFrameBase kf = o[i] as SplineKeyFrameBase;
				if (kf != null)
				{
					kf.HandleMode = mode;
				}
			}

			this.UpdateCPEdit();
			this.animEdit.Invalidate();
		}


		private void xpToolBar1_SizeChanged(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Sets up and shows the channel tree context menu for the given node at the current mouse
		/// position; a null node shows nothing.
		/// </summary>
		private void animEdit_TreeNodeContextMenu(object sender, ChannelTreeNode treeNode)
		{
			if (treeNode != null)
			{
                // The root node has no parent and cannot be renamed or deleted. New folders can
                // only go under nodes that are not channels.
                this.ctxRename.Enabled = treeNode.ParentNode != null;
				// Release is offered only for nodes whose name object implements INameObject.
				this.ctxRelease.Enabled = treeNode.NameObject != null && treeNode.NameObject is INameObject;
				this.ctxDelete.Enabled = treeNode.ParentNode != null;
				this.ctxCreateFolder.Enabled = treeNode.Channel == null;
				// The node is stored for ctxMenu_Click and ctxCreateChannelItem_Click.
				this.ctxMenu.Tag = treeNode;

				this.ctxMenu.Show(this.animEdit, this.animEdit.PointToClient(Control.MousePosition)); 
			}
		}

		/// <summary>
		/// Runs the chosen tree action on the node stored when the menu opened.
		/// </summary>
		private void ctxMenu_Click(object sender, EventArgs e)
		{
			ChannelTreeNode tn = this.ctxMenu.Tag as ChannelTreeNode;
			// The tag is cleared on use, so a later click cannot act on a node from an earlier
			// menu.
			this.ctxMenu.Tag = null;

			if (tn != null)
			{
				try
				{
					if (sender == this.ctxCreateFolder)
					{
						this.animEdit.TreeNodeCreate(tn);
					}
					else if (sender == this.ctxDelete)
					{
						this.DeleteTreeNode(tn, true);
					}
					else if (sender == this.ctxRelease)
					{
						this.animEdit.TreeNodeReleaseName(tn);
					}
					else if (sender == this.ctxRename)
					{
						this.animEdit.TreeNodeRename(tn);
					}
				}
				catch (Exception ex)
				{
					// Any failure of the tree action is logged and shown in a popup.
					VLog.Error("AE", "Operation failed", ex, VPopup.Always);
				}
			}
		}

		/// <summary>
		/// Deletes a tree node other than the root; ask controls whether a node with channels needs
		/// confirmation.
		/// </summary>
		private void DeleteTreeNode(ChannelTreeNode treeNode, bool ask)
		{
			if (treeNode != null && treeNode.ParentNode != null)
			{

			    // A confirmation is asked only when the node contains channels; empty folders are
			    // deleted at once.
			    if (ask && treeNode.HasChannels &&
				    MessageBox.Show(this, "Do you really want to delete all Channels ?", 
				    "Delete Channels ?", 
				    MessageBoxButtons.YesNo, 
				    MessageBoxIcon.Question, 
				    MessageBoxDefaultButton.Button1) != DialogResult.Yes)
			    {
				    return;
			    }

   				// Reached when no confirmation was needed or the user answered Yes.
   				this.animEdit.TreeNodeDelete (treeNode);
			}
		}

		private void animEdit_StateSelected(object sender, EventArgs e)
		{
		}

		#region IEditMenuWindow Member

		/// <summary>
		/// Of the edit menu members, only Delete is supported; undo, redo, cut, copy and paste
		/// report false and do nothing.
		/// </summary>
		public bool CanUndo
		{
			get { return false; }
		}

		public void Undo()
		{
		}

		public bool CanRedo
		{
			get { return false; }
		}

		public void Redo()
		{

		}

		public bool CanCut
		{
			get { return false; }
		}

		public bool CanCopy
		{
			get { return false; }
		}

		public bool CanPaste
		{
			get { return false; }
		}

		/// <summary>
		/// Checks the same three cases in the same order as Delete: the focused tab strip, a
		/// focused tree node, then the edit control's selection.
		/// </summary>
		public bool CanDelete
		{
			get 
            {
                if (this.tabControl2.Focused)
                {
                    return true;
                }
                else if (this.animEdit.TreeFocus != null)
                {
                    return true;
                }
                else
                {
                    return this.animEdit.CanDeleteSelection;
                }
            
            }
		}

		public void Cut()
		{

		}

		public void Copy()
		{

		}

		/// <summary>
		/// Deletes according to focus, matching the order used by CanDelete.
		/// </summary>
		public void Delete()
		{
            if (this.tabControl2.Focused)
            {
                SliceTab st = this.tabControl2.SelectedPage as SliceTab;
                // Delete from the tab strip acts only when the selected tab is the edit control's
                // current slice. Label-only and placeholder tabs do nothing.
                if (st != null && st.Slice == this.animEdit.Slice)
                {
                    // Reuses the toolbar handler, so the same slice-count check and confirmation
                    // apply.
                    this.tsSlice_Click(this.tsSliceDelete, EventArgs.Empty);
                }
            }
            else if (this.animEdit.TreeFocus != null)
            {				
				// Deletion from the tree asks for confirmation when the node holds channels.
				this.DeleteTreeNode(this.animEdit.TreeFocus, true);
            }
            else
            {
                this.animEdit.DeleteSelection();
            }
		}

		public void Paste()
		{
		}

		#endregion

        /// <summary>
        /// Starting a text edit captures the current keyframes, because positionControl_Edit
        /// applies values only when the captured array exists.
        /// </summary>
        private void positionControl_Editing(object sender, EventArgs e)
        {
            this.positionControl_StartMoving(this, e);
        }

        /// <summary>
        /// Captures the value snapshot that valueControl_Edit needs before it applies typed text.
        /// </summary>
        private void valueControl_Editing(object sender, EventArgs e)
        {
            this.valueControl_StartMoving(this, e);
        }

		/// <summary>
		/// Entering or leaving the tab strip changes what CanDelete reports, so the edit menu is
		/// refreshed.
		/// </summary>
		private void tabControl2_Enter(object sender, EventArgs e)
		{
            VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
		}

		private void tabControl2_Leave(object sender, EventArgs e)
		{
            VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
		}



        /// <summary>
        /// Creates a channel of the type stored in the clicked item's tag, under the node the
        /// context menu was opened for.
        /// </summary>
        private void ctxCreateChannelItem_Click(object sender, EventArgs e)
        {
            ToolStripItem item = sender as ToolStripItem;
            if (item == null)
            {
                return;
            }


            // The target node comes from the tag set when the context menu opened. Channels can
            // only be created under folder nodes, which have no channel.
            ChannelTreeNode tn = this.ctxMenu.Tag as ChannelTreeNode;
            this.ctxMenu.Tag = null;


			// item.Tag holds the CLR type assigned when the menu was built in the constructor, for
			// example typeof(float) for "Single".
			if (tn != null && this.animEdit.Animation != null && tn.Channel == null)
			{
				// A tag that is not a Type gives null here, which is passed to ChannelFactory as
				// it is.
				Type t = item.Tag as Type;
                string name = item.Text;

                // The item text is the base name, and the node turns it into a name that is unique
                // among its children, for example "Single" becomes "Single1" if the name is
                // already taken.
                name = tn.GetUniqueName(name);                

                // The channel path is the node's path followed by the new unique name.
                ArrayList path = new ArrayList(tn.GetPath());
                path.Add(name);

				// Whether the node belongs to the data tree is passed along with the animation,
				// type and path.
				ChannelFactory.CreateChannel(this.animEdit.Animation, tn.IsDataTree, t, path.ToArray());
				this.animEdit.Invalidate();
			}
        }

        /// <summary>
        /// Before the menu opens, channel creation is enabled only for a folder node.
        /// </summary>
        private void ctxMenu_BeforePopup(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ChannelTreeNode tn = this.ctxMenu.Tag as ChannelTreeNode;

            this.ctxCreateChannel.Enabled = tn != null && tn.Channel == null;
        }

        /// <summary>
        /// Forwards the edit control's action to this control's PerformingAction listeners.
        /// </summary>
        private void animEdit_PerformingAction(object sender, string action)
        {
            this.OnPerformingAction(action);
        }

		/// <summary>
		/// The action text from the edit control is not passed on; OnRevertAction raises
		/// RevertAction with null.
		/// </summary>
		private void animEdit_RevertAction(object sender, string action)
		{
			this.OnRevertAction();
		}


        /// <summary>
        /// Subscribed on the animation's channel root; the answer comes from the edit control.
        /// </summary>
        private bool Root_CheckTreeNodeSelected(ChannelTreeNode treeNode, Animation animation)
        {
            return this.animEdit.CheckTreeNodeSelected(treeNode,animation);
        }

        /// <summary>
        /// True only while OnAnimationChanged updates the lock button.
        /// </summary>
        private bool noAnimLockEvents;

        /// <summary>
        /// Runs once when the control is loaded, after the constructor has built all items.
        /// </summary>
        private void AnimationEditor_Load(object sender, EventArgs e)
        {
            // The fill dock is set again on load, and the monitor state is pushed to the edit
            // control once.
            editorPanel.Dock = DockStyle.Fill;
            tsViewMonitor_CheckedChanged(this, e);


            // The menu items reuse the toolbar images so both show the same icons.
            this.miSpline.Image = this.tsKfBezier.Image;
            this.miLinear.Image = this.tsKfLinear.Image;
            this.miJump.Image = this.tsKfConstant.Image;
            this.miResetHandles.Image = this.tsKfResetHandles.Image;

            this.miFree.Image = this.tsKfNone.Image;
            this.miDirection.Image = this.tsKfDirection.Image;
            this.miMirrored.Image = this.tsKfPosition.Image;
            this.miFullyLocked.Image = this.tsKfFull.Image;

        }

        #region Audio

        /// <summary>
        /// Changes the scratch duration of the shown animation and refreshes the audio button;
        /// without an animation nothing happens.
        /// </summary>
        private void tsAudio_Click(object sender, EventArgs e)
        {
            if (this.Animation != null)
            {
                if (sender == this.tsAudioScratch)
                {
                    // The split button toggles between off (0) and the short duration of 0.75. The
                    // drop-down items choose 0.75 or 2 directly.
                    if (this.Animation.ScratchTime == 0)
                    {
                        this.Animation.ScratchTime = AudioScratchDuration;
                    }
                    else
                    {
                        this.Animation.ScratchTime = 0;
                    }
                }
                else if (sender == this.tsAudioShort)
                {
                    this.Animation.ScratchTime = AudioScratchDuration;
                }
                else if (sender == this.tsAudioLong)
                {
                    this.Animation.ScratchTime = 2;
                }

                UpdateAudio();
            }
        }

        /// <summary>
        /// Shows scratch on or off on the split button and checks the menu item matching the
        /// current duration.
        /// </summary>
        private void UpdateAudio()
        {
            if (this.Animation != null)
            {
                this.tsAudioScratch.Enabled = true;

                // Any duration other than 0, 0.75 or 2 shows the scratch icon with neither menu
                // item checked.
                if (this.Animation.ScratchTime == 0)
                {
                    this.tsAudioScratch.Image = Properties.Resources.ScratchNo;
                    this.tsAudioShort.Checked = false;
                    this.tsAudioLong.Checked = false;
                }
                else if (this.Animation.ScratchTime == AudioScratchDuration)
                {
                    this.tsAudioScratch.Image = Properties.Resources.Scratch;
                    this.tsAudioShort.Checked = true;
                    this.tsAudioLong.Checked = false;
                }
                else if (this.Animation.ScratchTime == 2)
                {
                    this.tsAudioScratch.Image = Properties.Resources.Scratch;
                    this.tsAudioShort.Checked = false;
                    this.tsAudioLong.Checked = true;
                }
                else
                {
                    this.tsAudioScratch.Image = Properties.Resources.Scratch;
                    this.tsAudioShort.Checked = false;
                    this.tsAudioLong.Checked = false;
                }
            }
            else
            {
                this.tsAudioScratch.Enabled = false;
            }
        }

        /// <summary>
        /// The short scratch duration; it has no setter, so it stays 0.75.
        /// </summary>
        private float audioScratchDuration = 0.75f;
        public float AudioScratchDuration
        {
            get { return this.audioScratchDuration; }
        }

        #endregion

        #region Playback

        /// <summary>
        /// Plays from the current position forwards or backwards; PlayManual is told whether to run
        /// backwards.
        /// </summary>
        private void tsPlay_Click(object sender, EventArgs e)
        {
            if (sender == this.tsPlayForward)
            {
                this.animEdit.PlayManual(false);
            }
            else if (sender == this.tsPlayBackward)
            {
                this.animEdit.PlayManual(true);
            }
        }

        #endregion

        private void framesToolStripMenuItem1_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Shows the hint for the tree menu item being selected, or clears it when the sender is
        /// not a BarItem; nothing happens without a hint service.
        /// </summary>
        private void BarItem_Selected(object sender, EventArgs e)
        {
            BarItem bi = sender as BarItem;

            if (VDesigner.DynamicHint != null)
            {
                if (bi != null)
                {
                    // The hint key is "AE." followed by the bar item ID, for example
                    // "AE.Tree.Rename".
                    VDesigner.DynamicHint.SetHint("AE." + bi.ID);  
                }
                else
                {
                    VDesigner.DynamicHint.Clear();
                }
            }
        }




        /// <summary>
        /// A change in the tab strip's visibility changes where the edit control starts.
        /// </summary>
        private void tabControl2_VisibleChanged(object sender, EventArgs e)
        {
            this.LayoutTabs();
        }

        /// <summary>
        /// Any layout of the editor panel places the tabs and the edit control again.
        /// </summary>
        private void editorPanel_Layout(object sender, LayoutEventArgs e)
        {
            this.LayoutTabs();
        }

        /// <summary>
        /// Places the tab strip at the top of the editor panel and the edit control below it,
        /// filling the rest.
        /// </summary>
        private void LayoutTabs()
        {
            int tabsHeight;
            if (!this.tabControl2.Visible)
            {
                tabsHeight = 0;
            }
            else
            {
                // Only the height of the tab strip area is used.
                Rectangle b = this.tabControl2.TabStripBounds;
                // One extra pixel below the tab strip sets where the edit control begins.
                tabsHeight = b.Height + 1;
            }

            int animVPos = tabsHeight;
            int animWidth = this.editorPanel.Width;
            int animHeight = this.editorPanel.Height;

            // The extra 10 pixels let the tab control extend behind the top of animEdit, which is
            // placed at animVPos.
            this.tabControl2.Bounds = new Rectangle (0, 0, animWidth, animVPos + 10); // Make it larger, so that the shadow does not wrap at the bottom
            // Example: a tab strip 20 pixels high gives animVPos 21. In a 653 by 281 panel, the
            // tab control gets 653 by 31 at the top and animEdit is placed at 21 with a height of
            // 260. Hidden tabs give animVPos 0.
            this.animEdit.Bounds = new Rectangle (0, animVPos, animWidth, animHeight - animVPos);
        }



        /// <summary>
        /// Sets the interpolation of every selected spline keyframe from the command that was run;
        /// the Jump command sets Const.
        /// </summary>
        private void tsInterpolation_Clicked(object sender, EventArgs e)
        {
            SplineInterpolationMode mode;

            if (sender == cmdSpline) mode = SplineInterpolationMode.Bezier;
            else if (sender == cmdLinear) mode = SplineInterpolationMode.Linear;
            else if (sender == cmdJump) mode = SplineInterpolationMode.Const;
            else return;

            object[] o = this.animEdit.Selection;

            // A null selection skips the loop, and only the refresh runs.
            for (int i = 0; o != null && i < o.Length; i++)
            {
                SplineKeyFrameBase kf = o[i] as SplineKeyFrameBase;
                // Keyframes with ConstGlued interpolation keep their mode; the interpolation commands
                // do not change them.
                if (kf != null && kf.Interpolation != SplineInterpolationMode.ConstGlued)
                {
                    kf.Interpolation = mode;
                }
            }

            this.UpdateCPEdit();
            this.animEdit.Invalidate();
        }



        /// <summary>
        /// Shows the position box hint while the mouse is over it and clears it when it leaves.
        /// </summary>
        private void positionControl_HotChanged(object sender, EventArgs e)
        {
            if (VDesigner.DynamicHint != null)
            {
                if (positionControl.Hot)
                {
                    VDesigner.DynamicHint.SetHint("AE.PositionEdit");
                }
                else
                {
                    VDesigner.DynamicHint.Clear();
                }
            }
        }

        /// <summary>
        /// The same hint handling for the value box.
        /// </summary>
        private void valueControl_HotChanged(object sender, EventArgs e)
        {
            if (VDesigner.DynamicHint != null)
            {
                if (valueControl.Hot)
                {
                    VDesigner.DynamicHint.SetHint("AE.ValueEdit");
                }
                else
                {
                    VDesigner.DynamicHint.Clear();
                }
            }
        }




        /// <summary>
        /// Kept between clicks so the dialog is created only once.
        /// </summary>
        private AutoConnectOptionsForm autoConnectOptionsForm;
        private void tsAutoConnect_Click(object sender, EventArgs e)
        {
            if (this.autoConnectOptionsForm == null)
            {
                this.autoConnectOptionsForm = new AutoConnectOptionsForm();
            }

            // The options dialog is created once and reused, so its settings persist between uses.
            // Slice tabs are refreshed afterwards because auto-connect can change slices.
            if (this.autoConnectOptionsForm.ShowDialog(VDesigner.ZalrafenDesigner.MainForm) == DialogResult.OK)
            {
                this.animEdit.AutoConnect(this.autoConnectOptionsForm.Options);
                this.UpdateSliceTabs();
            }
        }




        private partial class AnimationToolStrip : ToolStripMenuItem
        {
            /// <summary>
            /// The editor whose Animation property a click sets and whose lock field this entry may
            /// clear.
            /// </summary>
            private AnimationEditor editor;
            private Animation animation;
            /// <summary>
            /// The animation this entry stands for; the editor compares it when rebuilding the
            /// drop-down and in the lock checks.
            /// </summary>
            public Animation Animation
            {
                get { return this.animation; }
            }

            /// <summary>
            /// An entry of the animation menu: shows the animation's name and follows its renames; a
            /// click opens it in the editor; it goes away with the animation.
            /// </summary>
            public AnimationToolStrip(AnimationEditor editor, Animation animation)
            {
                this.editor = editor;
                this.animation = animation;
                // A null name is shown as "<unnamed>", as in the editor's drop-down caption.
                this.Text = animation.Name ?? "<unnamed>";
                this.animation.NameChanged += new EventHandler(this.animation_NameChanged);
                this.animation.Disposed += new EventHandler(this.animation_Disposed);
                this.Click += new EventHandler(this.AnimationToolStrip_Click);
            }

            private void animation_NameChanged(object sender, EventArgs e)
            {
                this.Text = this.animation.Name ?? "<unnamed>";
            }

            /// <summary>
            /// Removes this entry's handlers from the animation, so a disposed entry no longer
            /// follows renames or disposal.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    this.animation.NameChanged -= new EventHandler(this.animation_NameChanged);
                    this.animation.Disposed -= new EventHandler(this.animation_Disposed);
                }
                base.Dispose (disposing);
            }

            private void animation_Disposed(object sender, EventArgs e)
            {
                // If the locked animation is disposed, the lock is dropped before this item is
                // disposed, so the editor no longer refers to a dead entry.
                if (this == this.editor.lockedAnimation)
                {
                    this.editor.lockedAnimation = null;
                }
                this.Dispose();
            }

            /// <summary>
            /// The editor's lock rule still applies, so clicking another animation while one is
            /// locked changes nothing.
            /// </summary>
            private void AnimationToolStrip_Click(object sender, EventArgs e)
            {
                this.editor.Animation = this.animation;
            }
        }


		/// <summary>
		/// A marker type so ClearToolMethods removes only the separators it added.
		/// </summary>
		private class LogicSeparator : ToolStripSeparator
		{
			public LogicSeparator()
			{
			}

		}
        /// <summary>
        /// A button for one animation method; the editor recognises it by type when clearing and
        /// when dragging.
        /// </summary>
        private class LogicButton : ToolStripButton
		{
			/// <summary>
			/// Read by toolsLogic_ItemDrag to start a drag of this method.
			/// </summary>
			public VAnimationMethod animationMethod;
			public LogicButton (VAnimationMethod animationMethod)
			{
				this.animationMethod = animationMethod;
				this.Click += new EventHandler(LogicButton_Click);
				this.Text = this.animationMethod.Name;
				// The method's name becomes the text and, with image-only display, the tooltip.
				this.Image = this.animationMethod.Image;
				this.DisplayStyle = ToolStripItemDisplayStyle.Image;
			}

			private void LogicButton_Click(object sender, EventArgs e)
			{
				// The method is queued, not called directly. The 0 is passed to EnqueueCall as
				// given.
				this.animationMethod.EnqueueCall (this, EventArgs.Empty, 0);
			}
		}

        private partial class SliceTab : TD.SandDock.TabPage
        {
            /// <summary>
            /// True only for the tab made by the count constructor, which shows a message instead
            /// of a slice.
            /// </summary>
            public bool IsLabelOnly;
            public Zalrafen.Kernel.Animation.Slice Slice;
            public AnimationEditControl AnimEdit;

            /// <summary>
            /// Builds the label-only tab whose text gives the slice count, for example "42 Slices -
            /// please use Logic View to select Slice".
            /// </summary>
            public SliceTab(int count, AnimationEditControl animEdit)
                : base(string.Format ("{0} Slices - please use Logic View to select Slice", count))
            {
                IsLabelOnly = true;
                AnimEdit = animEdit;
            }

            /// <summary>A tab for one slice, named after it; a null slice gives an empty placeholder tab.</summary>
            public SliceTab(Zalrafen.Kernel.Animation.Slice slice, AnimationEditControl animEdit)
                : base(slice != null ? slice.Name : "")
            {
                Slice = slice;
                AnimEdit = animEdit;
                if (slice != null)
                    slice.NameChanged += new EventHandler(slice_NameChanged);
            }

            /// <summary>
            /// Removes the rename handler from the slice, if one was attached.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && this.Slice != null)
                {
                    this.Slice.NameChanged -= new EventHandler(slice_NameChanged);
                }

                base.Dispose(disposing);
            }

            /// <summary>
            /// Keeps the tab caption equal to the slice name after a rename.
            /// </summary>
            private void slice_NameChanged(object sender, EventArgs e)
            {
                this.Text = this.Slice.Name;
            }
        }

        /// <summary>
        /// A tab control whose visibility is derived from RealVisible and its page count,
        /// recomputed after layout and whenever a child control is added or removed.
        /// </summary>
        internal class TabsOnly : Syncfusion.Windows.Forms.Tools.TabControlAdv
        {
            /// <summary>
            /// The requested visibility, kept apart from Visible, which UpdateVisibility
            /// overwrites.
            /// </summary>
            private bool realVisible;

            public TabsOnly()
            {
            }

            public bool RealVisible
            {
                get { return this.realVisible; }
                set 
                { 
                    this.realVisible = value;
                    this.UpdateVisibility();
                }
            }

            private void UpdateVisibility()
            {
                // The tabs are visible only if they have been asked to be and there are at least
                // two pages.
                this.Visible = this.realVisible && this.TabPages != null && this.TabPages.Count > 1;
            }





		    /// <summary>
		    /// After the base class positions the tab panel, the control's height follows the
		    /// panel's height.
		    /// </summary>
		    protected override void SetTabPanelBounds( System.Drawing.RectangleF tabPanelBounds )
		    {
			    base.SetTabPanelBounds( tabPanelBounds );
			    // The control takes the height of its tab panel. A zero height is ignored, so the
			    // control does not collapse.
			    int h = (int)tabPanelBounds.Height;
			    if (h > 0)
			    {
				    this.Height = h;
			    }
		    }

            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                this.UpdateVisibility();
            }

            protected override void OnControlAdded(ControlEventArgs e)
            {
                base.OnControlAdded(e);
                this.UpdateVisibility();
            }

            protected override void OnControlRemoved(ControlEventArgs e)
            {
                base.OnControlRemoved(e);
                this.UpdateVisibility();
            }
        }


        /// <summary>
        /// Passes the monitor button state to the edit control; the load handler calls it once to
        /// push the initial state.
        /// </summary>
        private void tsViewMonitor_CheckedChanged(object sender, EventArgs e)
        {
            this.animEdit.Monitor = this.tsViewMonitor.Checked;
        }

        /// <summary>
        /// Opens the property editor's custom model editor for the shown animation; without an
        /// animation or a property editor nothing happens.
        /// </summary>
        private void tsLogicEditCustomModel_Click(object sender, EventArgs e)
        {
            if (this.animEdit.Animation != null && VDesigner.PropertyEditor != null)
            {
                VDesigner.PropertyEditor.ShowCustomModelEditor(this.animEdit.Animation);
            }
        }

        private void fdToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }





        #region AnimationSelection
        /// <summary>
        /// The drop-down entry of the locked animation, or null when no lock is active. The
        /// Animation setter refuses other animations while it is set.
        /// </summary>
        private AnimationToolStrip lockedAnimation;

        /// <summary>
        /// Turns the lock on or off from the button, ignoring changes made by OnAnimationChanged,
        /// by a disabled button or after disposal.
        /// </summary>
        private void tsAnimLock_CheckedChanged(object sender, EventArgs e)
        {
            if (this.noAnimLockEvents || !this.tsAnimLock.Enabled || this.IsDisposed)
            {
                return;
            }

            // Any earlier locked entry is disposed first. Reassigning the container then rebuilds
            // the drop-down so that it holds only the new locked entry.
            if (tsAnimLock.Checked && this.Animation != null)
            {
                if (this.lockedAnimation != null)
                {
                    this.lockedAnimation.Dispose();
                }

                // A new entry is made for the shown animation with the lock image. Reassigning the
                // container then makes it the only drop-down entry.
                this.lockedAnimation = new AnimationToolStrip (this, Animation);
                this.lockedAnimation.Image = Properties.Resources._lock;
                this.AnimationContainer = this.animationContainer;
                // lockedAnimation was just set, so the drop-down is disabled while the lock holds.
                this.tsAnimationDropDown.Enabled = (this.lockedAnimation == null);
            }

            // Unchecking disposes the entry and clears the lock before the rebuild, so every
            // animation is listed again.
            if (!tsAnimLock.Checked)
            {
                if (this.lockedAnimation != null)
                {
                    this.lockedAnimation.Dispose();
                }

                this.lockedAnimation = null;
                this.AnimationContainer = this.animationContainer;
                // After unlocking, the container is rebuilt with every animation, and the
                // drop-down is enabled only when an animation is shown.
                this.tsAnimationDropDown.Enabled = this.Animation != null && this.lockedAnimation == null;
            }
        }




        #endregion



        #region SpeedControl
        /// <summary>
        /// Ending a drag marks that no drag is running and shows the stored speed rounded.
        /// </summary>
        private void speedControl_EndMoving(object sender, EventArgs e)
        {
            this.speedControlStart = float.NaN;
            this.UpdateSpeedControl();
        }

        private void speedControl_HotChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Does nothing until speedControl_StartMoving has read a start value.
        /// </summary>
        private void speedControl_Moving(object sender, int diff)
        {
            if (!float.IsNaN(this.speedControlStart))
            {
                // Speed is dragged in steps of 1 from the start value, with 0 as the lower bound.
                double d = MinMaxAttribute.Move(this.speedControlStart, diff, null, 0, double.MaxValue, 1);

                if (this.animation != null)
                {
                    // The new speed goes to the animation, and other editors are asked to repaint
                    // it.
                    this.animation.GlobalSpeed = (float)d;
                    VDesigner.NotifyEditors(this, EditorServiceType.Repaint, this.animation);
                }
            }
        }

        /// <summary>
        /// The speed at drag start, or NaN when no drag is running.
        /// </summary>
        private float speedControlStart;
        private void speedControl_StartMoving(object sender, EventArgs e)
        {
            if (this.animation != null)
            {
                try
                {
                    // The percent sign is replaced with a space before parsing, so "100%" is read
                    // as 100. A parse failure leaves the previous start value in place.
                    float f = float.Parse(this.speedControl.TextValue.Replace('%', ' '));
                    this.speedControlStart = f;
                }
                catch
                {
                }
            }
            else
            {
                this.speedControlStart = float.NaN;
            }
        }

        /// <summary>
        /// Typed text is read like the drag start: "150%" becomes "150 ", which parses as 150. Text
        /// that does not parse is ignored.
        /// </summary>
        private void speedControl_Edit(object sender, LabelEditEventArgs e)
        {
            if (this.animation != null)
            {
                try
                {
                    float f = float.Parse(e.LabelText.Replace('%', ' '));
                    this.animation.GlobalSpeed = f;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shows the shown animation's speed and enables the box; without an animation the box is
        /// disabled and keeps its last text.
        /// </summary>
        private void UpdateSpeedControl()
        {
            if (this.animation != null)
            {
                this.speedControl.Enabled = true;
                float f = this.animation.GlobalSpeed;
                // The speed is shown rounded to one decimal place, so 87.26 is displayed as
                // "87.3%".
                f = (float)Math.Round((double)f,1);
                // The rounded speed is formatted with the current culture and a percent sign
                // appended, for example "100%".
                this.speedControl.TextValue = string.Format("{0}%", f);
            }
            else
            {
                this.speedControl.Enabled = false;
            }
        }
        #endregion

		#endregion
    }
}
